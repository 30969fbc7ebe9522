/*
 * Tracks how the companions riding with the player feel about serving him, on an approval scale
 * clamped to -100..100 and kept in the shared bonds state. Deeds elsewhere in the campaign call
 * the CompanionsReact wrappers: each present companion's personality turns the deed into an
 * approval change and, when moved, a spoken remark. A companion can also be given coin, or asked
 * what they want. The request stored that way is later fulfilled by a tournament entry or the
 * daily pass, or lapses after 60 days. The daily pass also warns, and finally dismisses,
 * companions whose approval sinks too low, and now and then adds a line of camp chatter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    // ---- Your companions' opinion of you ------------------------------------

    internal sealed partial class HeroBondsSystem
    {
        /// <summary>The companions riding with the player right now.</summary>
        internal IEnumerable<Hero> PresentCompanions()
            => (State.PlayerParty?.Troops.Heroes ?? new List<string>()).Select(id => State.Heroes.Get(id))
                .Where(h => h != null && C.IsOwnedCompanion(h) && !h.IsFamily && h.State == HeroState.Active
                            && TabsBannerlord.Core.Campaign.Campaign.IsPresentPartyHero(State.PlayerParty, h));

        /// <summary>-100..100: how the player's companions feel about serving the player.</summary>
        public int Approval(Hero h)
            => h != null && State.HeroBonds?.Approval != null && State.HeroBonds.Approval.TryGetValue(h.Id, out int v) ? v : 0;

        /// <summary>
        /// Clamps rather than rejects: a companion at 98 who gains 5 ends at 100, and one at -97
        /// who loses 8 ends at -100.
        /// </summary>
        internal void SetApproval(Hero h, int value) => Bonds.Approval[h.Id] = Math.Max(-100, Math.Min(100, value));

        /// <summary>
        /// Each companion present weighs a deed by their nature: <paramref name="delta"/> gives the
        /// approval change, and whoever is moved says a line from <c>DeedRemarks</c> (approving or
        /// disapproving), kept as their last remark.
        /// </summary>
        internal void CompanionsReact(string deed, Func<TabsBannerlord.Core.Campaign.Campaign.Personality, int> delta, string subject)
        {
            // The named "herobonds" stream is the same one used for requests, camp chat and
            // sparring, so all these draws come from one sequence.
            RandomStream r = State.Random.Get("herobonds");
            bool changed = false;
            foreach (Hero h in PresentCompanions().ToList())
            {
                // A delta of zero means this companion is unmoved: no approval change, no remark,
                // and they do not count towards changed.
                int d = delta(TabsBannerlord.Core.Campaign.Campaign.PersonalityOf(h));
                if (d == 0) continue;
                SetApproval(h, Approval(h) + d);
                changed = true;
                // A deed with no entry in DeedRemarks still changes approval; it only skips the
                // remark and the log line.
                if (!DeedRemarks.TryGetValue(deed, out string[][] remarks)) continue;
                // Row 0 of the remark table holds approving lines and row 1 disapproving ones; the
                // sign of this companion's own delta picks the row.
                string[] pool = remarks[d > 0 ? 0 : 1];
                string remark = pool[r.Range(0, pool.Length)];
                Bonds.LastRemark[h.Id] = remark;
                // Reads as Name (subject): "remark" when a subject is given, for example the
                // raided village or the executed lord.
                State.AddLog(LogCategory.Info, h.Name + (string.IsNullOrEmpty(subject) ? "" : " (" + subject + ")") + ": \"" + remark + "\"", h.Id);
            }
            // Touched once after the loop, and only if at least one approval actually moved.
            if (changed) State.Touch();
        }

        /// <summary>Companions present react to a battle the player won or lost; the brave take a defeat worst.</summary>
        internal void CompanionsReactToBattle(bool won) => CompanionsReact(won ? "victory" : "defeat",
            p => won ? 1 + (p.Valor > 0 ? 1 : 0)
                     : (p.Valor > 0 ? -2 : p.Valor < 0 ? 1 : 0), "");

        /// <summary>Riding with the captain while he puts a village to the sword: the merciful disapprove.</summary>
        internal void CompanionsReactToRaid(Settlement village)
            => CompanionsReact("raid", p => (p.Mercy > 0 ? -5 : p.Mercy < 0 ? 2 : -1)
                                       + (p.Honor > 0 ? -2 : 0), village?.Name ?? "");

        /// <summary>
        /// A merciful and honourable companion loses 8 + 3 = 11. A cruel one without honour gains
        /// 3. One neither merciful nor cruel, and without honour, loses 2.
        /// </summary>
        internal void CompanionsReactToExecution(Hero victim)
            => CompanionsReact("execute", p => (p.Mercy > 0 ? -8 : p.Mercy < 0 ? 3 : -2)
                                                  + (p.Honor > 0 ? -3 : 0), victim?.Name ?? "");

        /// <summary>
        /// The terms can cancel. A companion who is merciful (+2), honourable (+1), calculating
        /// (-2) and stingy (-1) sums to 0, so they say nothing at all.
        /// </summary>
        internal void CompanionsReactToRelease(Hero freed)
            => CompanionsReact("release", p => (p.Mercy > 0 ? 2 : 0)
                                              + (p.Honor > 0 ? 1 : 0)
                                              - (p.Calculating > 0 ? 2 : 0)
                                              - (p.Generosity < 0 ? 1 : 0), freed?.Name ?? "");

        /// <summary>
        /// Generous companions bear hardship better: -1 each day against -3 for everyone else.
        /// </summary>
        internal void CompanionsReactToHardship()
        {
            // HardshipDay holds the last day this fired, so repeated calls on one day cost
            // approval only once.
            if (Bonds.HardshipDay == State.Clock.Day) return;            // once a day
            Bonds.HardshipDay = State.Clock.Day;
            CompanionsReact("hardship", p => p.Generosity > 0 ? -1 : -3, "");
        }

        // ---- Giving a companion something --------------------------------

        /// <summary>Days left before this companion can be given another gift.</summary>
        public long CompanionGiftReasonDays(Hero h)
            => Math.Max(0L, 14 - DaySince(Bonds.GiftDay, h?.Id ?? "", State.Clock.Day));

        /// <summary>
        /// Checks run in order: owned companion, whatever TalkReason reports, the 14-day gift
        /// cooldown, then 100 denars in the clan purse. The first failure is the message, and an
        /// empty string means the gift is allowed.
        /// </summary>
        public string CompanionGiftReason(string heroId)
        {
            Hero h = State.Heroes.Get(heroId ?? "");
            if (h == null || !C.IsOwnedCompanion(h)) return "Only for your companions.";
            if (C.TalkReason(h.Id).Length > 0) return C.TalkReason(h.Id);
            long wait = CompanionGiftReasonDays(h);
            if (wait > 0) return "You gave " + TabsBannerlord.Core.Campaign.Campaign.First(h) + " something recently. Wait " + wait + " more day" + (wait == 1 ? "" : "s") + ".";
            return State.PlayerClan.Gold < 100 ? "You cannot spare " + 100 + " denars." : "";
        }

        /// <summary>
        /// Relies on CompanionGiftReason having passed, so the hero is known to exist. A stingy
        /// companion (Generosity below 0) gains 8 approval, any other gains 5. The 100 denars are
        /// booked to the Wages account, unlike a gift to a lord.
        /// </summary>
        public CommandResult GiveCompanionGift(string heroId)
        {
            string reason = CompanionGiftReason(heroId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero h = State.Heroes.Get(heroId);
            int bonus = 5 + (TabsBannerlord.Core.Campaign.Campaign.PersonalityOf(h).Generosity < 0 ? 3 : 0);
            State.Transact(State.PlayerClan, -100, LedgerAccount.Wages, "A gift to " + h.Name);
            SetApproval(h, Approval(h) + bonus);
            Bonds.GiftDay[h.Id] = State.Clock.Day;
            State.Touch();
            return CommandResult.Success(h.Name + " pockets the coin with a grin. Approval +" + bonus + ".");
        }

        // ---- Things a companion asks for ---------------------------------

        public CompanionRequestState CompanionRequest(Hero h)
            => h != null && State.HeroBonds?.Requests != null && State.HeroBonds.Requests.TryGetValue(h.Id, out CompanionRequestState q) ? q : null;

        /// <summary>
        /// For a visit, the target is looked up by id, and the word "home" stands in when that
        /// settlement is not found.
        /// </summary>
        public string DescribeRequest(CompanionRequestState q)
        {
            if (q == null) return "";
            switch (q.Kind)
            {
                case "visit": return "I'd like to see " + (State.Settlements.Get(q.TargetId)?.Name ?? "home") + " again. Take the company there while I'm with you.";
                case "weapon": return "This old blade of mine won't last. Get me a proper weapon and I'll do the rest.";
                case "tournament": return "I want to test myself in a tournament. Enter one with me in the company.";
                default: return "";
            }
        }

        /// <summary>
        /// Builds every kind of request this companion can currently make, then picks one at random
        /// from the shared stream. Returns null when none fits, and AskCompanionWants then stores
        /// nothing.
        /// </summary>
        internal CompanionRequestState NewRequest(Hero h)
        {
            RandomStream r = State.Random.Get("herobonds");
            var options = new List<CompanionRequestState>();
            // Visiting another town of their own culture.
            Settlement here = C.CurrentSettlement();
            // Only towns of the companion's own culture, other than the one the party is in, and
            // ones the player's party is allowed to enter.
            var towns = State.Settlements.Where(s => s.Type == SettlementType.Town && s.CultureId == h.CultureId && s.Id != here?.Id && C.CanEnter(State.PlayerParty, s)).ToList();
            if (towns.Count > 0) options.Add(new CompanionRequestState { Kind = "visit", TargetId = towns[r.Range(0, towns.Count)].Id });
            if (string.IsNullOrEmpty(h.Loadout?.WeaponId))
            {
                // A weapon of their own, where their kind of soldier can carry one.
                var unit = C.UnitDef(h.UnitId);
                // A weapon is requested only by a companion with no weapon of their own, and only
                // when their unit's archetype is one the equipment catalog supports.
                if (TabsBannerlord.Core.Content.EquipmentCatalog.SupportsArchetype(unit)) options.Add(new CompanionRequestState { Kind = "weapon" });
            }
            // A tournament, when there is one to fight in and he has the heart for it.
            if (C.ActiveTournaments.Any() && TabsBannerlord.Core.Campaign.Campaign.PersonalityOf(h).Valor >= 0)
                options.Add(new CompanionRequestState { Kind = "tournament" });
            // This happens when there is no enterable town of their culture, no weapon need, and
            // no tournament a companion with Valor of 0 or more would enter.
            if (options.Count == 0) return null;
            CompanionRequestState q = options[r.Range(0, options.Count)];
            // AskedDay starts the 60-day clock after which DailyHeroBonds drops the request as
            // neglected.
            q.AskedDay = State.Clock.Day;
            return q;
        }

        /// <summary>"What do you want?" — asks, or re-reads what this companion is still waiting for.</summary>
        public string AskCompanionWants(Hero h)
        {
            // An open request is repeated, not replaced, so asking again never rerolls what the
            // companion wants.
            CompanionRequestState q = CompanionRequest(h);
            if (q != null) return "I haven't forgotten what I asked. " + DescribeRequest(q);
            q = NewRequest(h);
            if (q == null) return "I have all I need, captain. For now.";
            Bonds.Requests[h.Id] = q;
            State.Touch();
            return DescribeRequest(q);
        }

        /// <summary>
        /// Removing the request first stops the same request being paid out twice. The reward is a
        /// fixed +15 approval and 100 hero experience, both logged and raised as an event.
        /// </summary>
        internal void FulfilRequest(Hero h, string how)
        {
            Bonds.Requests.Remove(h.Id);
            SetApproval(h, Approval(h) + 15);
            C.GrantHeroExperience(h, 100);
            string log = h.Name + " is pleased: " + how + " Approval +15.";
            State.AddLog(LogCategory.Info, log, h.Id); C.Raise(CampaignEventKind.Info, log, false, h.Id);
            State.Touch();
        }

        /// <summary>Entering a tournament fulfils a standing tournament request for everyone who enters.</summary>
        internal void NoteCompanionTournament(IEnumerable<string> heroIds)
        {
            // Tolerates a null list and null ids. An unknown id gives a null hero, for which
            // CompanionRequest returns null, so it is skipped.
            foreach (string id in heroIds ?? Enumerable.Empty<string>())
            {
                Hero h = State.Heroes.Get(id ?? "");
                if (CompanionRequest(h)?.Kind == "tournament") FulfilRequest(h, "they fought in the tournament.");
            }
        }

        // ---- The daily word -----------------------------------------------

        internal void DailyHeroBonds()
        {
            // A snapshot taken up front, so a companion dismissed inside the loop does not disturb
            // the enumeration.
            var present = PresentCompanions().ToList();
            // Requests: fulfil the easy ones, and let a neglected one go.
            Settlement here = C.CurrentSettlement();
            foreach (Hero h in present)
            {
                CompanionRequestState q = CompanionRequest(h);
                if (q != null)
                {
                    // Visit requests are met by standing in the target settlement on a daily tick,
                    // and weapon requests once any weapon id is set. Tournament requests are only
                    // met through NoteCompanionTournament. Any unmet request older than 60 days is
                    // dropped at a cost of 3 approval.
                    if (q.Kind == "visit" && here != null && here.Id == q.TargetId) FulfilRequest(h, "you brought them to " + here.Name + ".");
                    else if (q.Kind == "weapon" && !string.IsNullOrEmpty(h.Loadout?.WeaponId)) FulfilRequest(h, "they have a weapon of their own.");
                    else if (State.Clock.Day - q.AskedDay > 60) { Bonds.Requests.Remove(h.Id); SetApproval(h, Approval(h) - 3); State.AddLog(LogCategory.Info, h.Name + " has given up waiting for you to keep your word.", h.Id); }
                }
                // Walking away: a warning once, and then, if nothing changes, the exit.
                int approval = Approval(h);
                // Approval is read after any request change above, so a fulfilment's +15 or a
                // lapse's -3 counts toward today's leaving check.
                long warnedOn;
                // A warning counts only when its stored day is above zero.
                bool warning = Bonds.LeaveWarned.TryGetValue(h.Id, out warnedOn) && warnedOn > 0;
                // The branches are exclusive and run in order: first warning at -60 or below, then
                // clearing the warning once approval recovers above -60, then leaving. Leaving
                // needs -80 or below, at least 3 days after the warning, and a dismissal that is
                // permitted and succeeds. Warned on day 10 at -85, the companion can leave on day
                // 13.
                if (approval <= -60 && !warning)
                {
                    Bonds.LeaveWarned[h.Id] = State.Clock.Day;
                    string line = h.Name + " takes you aside: \"I am not sure I can follow you much longer, captain.\"";
                    State.AddLog(LogCategory.Info, line, h.Id); C.Raise(CampaignEventKind.Warning, line, false, h.Id);
                }
                else if (approval > -60 && warning) Bonds.LeaveWarned.Remove(h.Id);
                else if (approval <= -80 && warning && State.Clock.Day - warnedOn >= 3
                         && C.CompanionDismissalReason(h.Id).Length == 0 && C.DismissCompanion(h.Id).Ok)
                {
                    // The warning and any open request are cleared together, so nothing stale
                    // remains for a companion no longer in the company.
                    Bonds.LeaveWarned.Remove(h.Id); Bonds.Requests.Remove(h.Id);
                    string line = h.Name + " has had enough of your leadership and left the company."; C.Raise(CampaignEventKind.Warning, line, true, h.Id);
                }
            }
            // The odd word in camp: companions talk among themselves, and around the captain.
            if (present.Count > 0 && State.Random.Get("herobonds").Chance(0.12)) CampChat(present);
        }

        /// <summary>
        /// The caller passes the companions present; the list must not be empty, since the speaker
        /// is drawn from it.
        /// </summary>
        internal void CampChat(List<Hero> companions)
        {
            RandomStream r = State.Random.Get("herobonds");
            Hero speaker = companions[r.Range(0, companions.Count)];
            Party pp = State.PlayerParty;
            TabsBannerlord.Core.Campaign.Campaign.Personality mind = TabsBannerlord.Core.Campaign.Campaign.PersonalityOf(speaker);
            string line;
            // With two or more companions, half the time the chat is between two of them.
            // Otherwise the speaker comments on the party's state in a fixed order: food, then
            // wounded, then their own nature.
            if (companions.Count >= 2 && r.Chance(0.5))
            {
                // The other speaker is drawn from the list with the speaker removed, hence the
                // range is one shorter than the full count.
                Hero other = companions.Where(x => x.Id != speaker.Id).ElementAt(r.Range(0, companions.Count - 1));
                TabsBannerlord.Core.Campaign.Campaign.Personality theirs = TabsBannerlord.Core.Campaign.Campaign.PersonalityOf(other);
                // The first matching pairing wins. Any calculating speaker not caught by an
                // earlier line wins at dice, and the shared war stories are the fallback.
                line = mind.Valor > 0 && theirs.Valor < 0 ? speaker.Name + " teases " + other.Name + " for always hanging back in a fight. " + TabsBannerlord.Core.Campaign.Campaign.First(other) + " says somebody has to stay alive to bury the brave."
                    : mind.Generosity < 0 && theirs.Generosity > 0 ? speaker.Name + " grumbles that " + other.Name + " gives away half their pay to beggars."
                    : mind.Honor > 0 && theirs.Honor < 0 ? speaker.Name + " counts the purse twice after " + other.Name + " has been near it."
                    : mind.Calculating > 0 ? speaker.Name + " beats " + other.Name + " at dice again and will not say how."
                    : speaker.Name + " and " + other.Name + " swap stories of old fights late into the night.";
            }
            else if (C.FoodSupply(pp) < C.DailyFoodNeed(pp) * 2) line = speaker.Name + " stares into an empty pot: \"We need to buy food, captain.\"";
            else if (pp.Troops.TotalWounded > pp.Troops.TotalTroops / 3) line = speaker.Name + " looks over the wounded: \"We need rest before the next fight.\"";
            else if (mind.Valor > 0) line = speaker.Name + " sharpens a blade by the fire: \"When do we fight next?\"";
            else if (mind.Generosity > 0) line = speaker.Name + " shares out the last of their own bread among the men.";
            else line = speaker.Name + " hums an old song from home by the fire.";
            // Logged under the speaker's id only; camp chat never changes approval.
            State.AddLog(LogCategory.Info, line, speaker.Id);
            State.Touch();
        }

        /// <summary>What a companion says when asked directly: approval in band, any remark they made before, their nature.</summary>
        internal List<string> CompanionOpinion(Hero h, System.Random r)
        {
            // Approval bands: 50 and up, 15 to 49, -14 to 14, -59 to -15, and -60 or lower. The
            // lowest band starts at the same -60 at which DailyHeroBonds gives its leaving
            // warning.
            var lines = new List<string>();
            int approval = Approval(h);
            lines.Add(approval >= 50 ? TabsBannerlord.Core.Campaign.Campaign.Pick(r, new[] { "I'd follow you anywhere, captain.", "Best captain I've ever served." })
                : approval >= 15 ? TabsBannerlord.Core.Campaign.Campaign.Pick(r, new[] { "You lead well enough. I'm glad I signed on.", "No complaints from me." })
                : approval > -15 ? TabsBannerlord.Core.Campaign.Campaign.Pick(r, new[] { "Can't complain. Can't say I'm cheering, either.", "You're the captain. I follow." })
                : approval > -60 ? TabsBannerlord.Core.Campaign.Campaign.Pick(r, new[] { "Some of what you do sits badly with me.", "I've had better captains, if I'm honest." })
                : TabsBannerlord.Core.Campaign.Campaign.Pick(r, new[] { "I'm close to walking away, captain. Very close.", "I don't know how much more of this I can take." }));
            // The remark kept by CompanionsReact is quoted back, so the companion repeats their
            // last reaction to a deed.
            string remark;
            if (State.HeroBonds?.LastRemark != null && State.HeroBonds.LastRemark.TryGetValue(h.Id, out remark) && !string.IsNullOrEmpty(remark))
                lines.Add("As I said before: \"" + remark + "\"");
            string mind = TabsBannerlord.Core.Campaign.Campaign.DescribePersonality(h);
            // The "+0;-0;0" format always shows the sign, as +12, -7 or 0.
            if (mind.Length > 0) lines.Add("(" + TabsBannerlord.Core.Campaign.Campaign.First(h) + " strikes you as " + mind + ". Approval " + approval.ToString("+0;-0;0", CultureInfo.InvariantCulture) + ".)");
            else lines.Add("(Approval " + approval.ToString("+0;-0;0", CultureInfo.InvariantCulture) + ".)");
            return lines;
        }
    }
}
