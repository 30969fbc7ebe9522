/*
 * Runs the player's family actions: courting nobles met at a settlement, proposing, arranging
 * marriages for clan members, fixing the player's sex once, and toggling family rules. Each
 * command has a matching Reason method that returns an empty string when it is allowed or a
 * message otherwise. The command calls that method first and fails with its text, so the two must
 * stay in step. Courtship records live in State.Families.Courtships, keyed by the courted hero and
 * the player as suitor. A courtship goes from talks (Court, CourtResult) to a win, then to
 * Propose, which pays the marriage gift and marries.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    using Content;

    /// <summary>Courtship, marriage and arranging marriages, plus the player's own sex.</summary>
    internal sealed class CourtshipSystem
    {
        /// <summary>
        /// Host passed to the constructor; every state read and helper call goes through it.
        /// </summary>
        private readonly Campaign C;
        internal CourtshipSystem(Campaign host) { C = host; }

        private CampaignState State { get { return C.State; } }

        /// <summary>The settlement the player is visiting, if it is one where nobles can be met.</summary>
        public Settlement MeetingPlace()
        {
            Party party = State.PlayerParty;
            // Both the party and the player's activity must say "in settlement"; if either
            // disagrees, no one can be met.
            if (party == null || party.State != PartyState.InSettlement || State.Player.Activity != PlayerActivity.InSettlement)
                return null;
            Settlement at = State.Settlements.Get(party.CurrentSettlementId);
            if (at != null && at.Type != SettlementType.Hideout) return at;
            return null;
        }

        /// <summary>The nobles the player can try to court or arrange here: grown lords of
        /// other clans in parties at the settlement or staying there on their own.</summary>
        public System.Collections.Generic.List<Hero> NoblesHere()
        {
            Settlement at = MeetingPlace();
            // Collects hero ids first so that a hero found both in a party and as a lone resident
            // is added once; the Contains checks keep it free of duplicates.
            var result = new System.Collections.Generic.List<string>();
            if (at == null) return new System.Collections.Generic.List<Hero>();
            foreach (Party p in State.Parties)
            {
                if (p.State != PartyState.InSettlement || p.CurrentSettlementId != at.Id) continue;
                // The player's own party is skipped so that the player and companions are not
                // listed.
                if (p.Id == State.PlayerPartyId) continue;
                foreach (string heroId in p.Troops.Heroes) if (!result.Contains(heroId)) result.Add(heroId);
            }
            // Only heroes outside any party and staying at this settlement are added here; heroes
            // in parties were gathered above.
            foreach (Hero h in State.Heroes)
                if (h.State == HeroState.Active && h.SettlementId == at.Id && string.IsNullOrEmpty(h.PartyId) && !result.Contains(h.Id))
                    result.Add(h.Id);
            // The IsBandit == false test also drops heroes whose clan lookup returns null, since
            // null == false is false. Sorting by name and then id gives a stable order even when
            // two nobles share a name.
            return result.Select(id => State.Heroes.Get(id)).Where(h => h != null && h.State == HeroState.Active
                && h.ClanId != State.PlayerClanId && h.Occupation == HeroOccupation.Lord && C.IsGrown(h)
                && State.Clans.Get(h.ClanId)?.IsBandit == false)
                .OrderBy(h => h.Name, StringComparer.Ordinal).ThenBy(h => h.Id, StringComparer.Ordinal).ToList();
        }

        public CourtshipState CourtshipOf(string heroId)
        {
            var list = State.Families?.Courtships;
            // Returns null when Families or Courtships is null, or when the player has not courted
            // this hero.
            return list?.FirstOrDefault(c => c.HeroId == heroId && c.SuitorId == State.PlayerHeroId);
        }

        public System.Collections.Generic.List<CourtshipState> PlayerCourtships()
        {
            return State.Families?.Courtships?.Where(c => c.SuitorId == State.PlayerHeroId).ToList()
                ?? new System.Collections.Generic.List<CourtshipState>();
        }

        public long MarriageGiftFor(Hero noble)
        {
            // A null noble looks up the clan by an empty id, and the gift follows the tier of
            // whatever that lookup returns.
            return Families.MarriageGift(Campaign.ClanTier(State.Clans.Get(noble?.ClanId ?? "")));
        }

        internal string FamilyCommandReason()
        {
            // Checks run in order and the first failure wins, so heir choice and an ended line are
            // reported before any "not free" message.
            if (C.AwaitingHeir) return "Choose your heir first.";
            if (C.LineEnded) return "Your line has ended.";
            CommandResult free = C.RequireFree();
            if (!free.Ok) return free.Message;
            if (State.PlayerHero == null || State.PlayerHero.State != HeroState.Active) return "You're not free to do this.";
            return "";
        }

        /// <summary>Shared checks for anything done with someone who is here.</summary>
        internal string NobleHereReason(Hero noble, bool mustJoinYou)
        {
            // Membership is tested against NoblesHere, so every filter there applies: same
            // settlement, grown lord, not of the player's clan, not a bandit.
            if (noble == null || !NoblesHere().Any(h => h.Id == noble.Id)) return "That person is not here.";
            if (C.IsSettlementBesieged(MeetingPlace())) return "Not while this place is under siege.";
            if (!C.HasKeepAccess(MeetingPlace()))
                return "You need to get into the keep to meet " + noble.Name + ": bribe the guards, or come as a member of the realm.";
            if (C.HeroBusy(noble)) return noble.Name + " is busy with their duties just now.";
            Clan clan = State.Clans.Get(noble.ClanId);
            if (clan != null && State.AreHostile(State.PlayerClan, clan)) return "Your realm is at war with " + clan.Name + ".";
            // With mustJoinYou set, the noble would leave their clan, so a clan leader refuses.
            if (mustJoinYou && clan?.LeaderHeroId == noble.Id)
                return noble.Name + " leads " + clan.Name + " and will not leave it to marry.";
            return "";
        }

        public string CourtReason(string heroId)
        {
            string why = FamilyCommandReason();
            if (why.Length > 0) return why;
            Hero noble = State.Heroes.Get(heroId);
            why = NobleHereReason(noble, true);
            if (why.Length > 0) return why;
            Hero player = State.PlayerHero;
            why = C.MarriageReason(player, noble);
            if (why.Length > 0)
                return why.Replace(player.Name + " is", "You are").Replace(player.Name + "'s", "Your");
            int rel = C.ClanRelation(State.PlayerClanId, noble.ClanId);
            // Courting is allowed down to -10 relation, but AgreementReason needs at least 0 to
            // marry. Between -10 and -1 the player can win favour but not yet propose.
            if (rel < -10)
                return "Relations with " + State.Clans.Get(noble.ClanId)?.Name + " are too poor (" + rel + ") for a courtship.";
            CourtshipState state = CourtshipOf(heroId);
            if (state != null && state.Refused && state.RefusedUntilDay > State.Clock.Day)
                return noble.Name + " isn't interested in you for now (try again on day " + (state.RefusedUntilDay + 1) + ").";
            if (state != null && state.Won) return "You have won " + noble.Name + "'s favour: ask for their hand.";
            // A LastTalkDay below zero marks a courtship never talked in yet; otherwise two days
            // must pass, e.g. talked on day 10 means wait until day 12. At a feast it can be tried
            // every day.
            int wait = C.FeastsSystem.CourtshipBonus(noble) > 0 ? 1 : 2;
            if (state != null && state.LastTalkDay >= 0 && State.Clock.Day - state.LastTalkDay < wait)
                return "You spoke with " + noble.Name + " recently. Give it "
                    + (wait - (State.Clock.Day - state.LastTalkDay)) + " day(s).";
            return "";
        }

        public CommandResult Court(string heroId)
        {
            string why = CourtReason(heroId);
            if (why.Length > 0) return CommandResult.Fail(why);
            Hero noble = State.Heroes.Require(heroId);
            CourtshipState state = CourtshipOf(heroId);
            // With no record, or a refused one whose waiting time has passed, a fresh courtship is
            // started, and any old entries for this pair are removed first.
            if (state == null || state.Refused)
            {
                State.Families.Courtships.RemoveAll(c => c.HeroId == heroId && c.SuitorId == State.PlayerHeroId);
                state = new CourtshipState { HeroId = heroId, SuitorId = State.PlayerHeroId, StartedDay = State.Clock.Day };
                State.Families.Courtships.Add(state);
            }
            // A feast at the meeting place makes it likelier, up to 0.95.
            double chance = Math.Min(0.95, Families.CourtshipChance(State.PlayerHero.Skill("charm"),
                C.ClanRelation(State.PlayerClanId, noble.ClanId)) + C.FeastsSystem.CourtshipBonus(noble));
            // Draws from the "families" random stream; CourtResult can also be called directly
            // with a chosen outcome.
            return CourtResult(heroId, State.Random.Get("families").Chance(chance));
        }

        internal CommandResult CourtResult(string heroId, bool good)
        {
            Hero noble = State.Heroes.Require(heroId);
            CourtshipState state = CourtshipOf(heroId);
            // Repeats Court's record setup because CourtResult can be called without Court.
            if (state == null || state.Refused)
            {
                State.Families.Courtships.RemoveAll(c => c.HeroId == heroId && c.SuitorId == State.PlayerHeroId);
                state = new CourtshipState { HeroId = heroId, SuitorId = State.PlayerHeroId, StartedDay = State.Clock.Day };
                State.Families.Courtships.Add(state);
            }
            // Set on every talk, good or bad; CourtReason's wait is measured from this day.
            state.LastTalkDay = State.Clock.Day;
            // Each talk grants 15 charm experience, whatever the outcome.
            C.GrantSkillExperience(State.PlayerHero, "charm", 15d, true);
            string summary;
            if (good)
            {
                state.Progress++;
                summary = state.Won
                    ? noble.Name + " is fond of you. Ask for their hand when you're ready."
                    : "Your conversation with " + noble.Name + " goes well ("
                      + state.Progress + " of " + 3 + ").";
            }
            else
            {
                state.Failures++;
                // The third bad talk ends the courtship for 28 days, e.g. failing on day 10 sets
                // RefusedUntilDay to 38. Progress and failures then reset, so a later courtship
                // starts from zero.
                if (state.Failures >= 3)
                {
                    state.RefusedUntilDay = State.Clock.Day + 28;
                    state.Progress = 0;
                    state.Failures = 0;
                    summary = noble.Name + " has lost interest in you.";
                }
                else
                {
                    summary = "Your conversation with " + noble.Name + " goes poorly ("
                              + (3 - state.Failures) + " more and they lose interest).";
                }
            }
            State.AddLog(LogCategory.Info, summary, noble.Id);
            State.Touch();
            return CommandResult.Success(summary);
        }

        public string ProposeReason(string heroId)
        {
            string why = FamilyCommandReason();
            if (why.Length > 0) return why;
            Hero noble = State.Heroes.Get(heroId);
            why = NobleHereReason(noble, true);
            if (why.Length > 0) return why;
            Hero player = State.PlayerHero;
            why = C.MarriageReason(player, noble);
            if (why.Length > 0)
                return why.Replace(player.Name + " is", "You are").Replace(player.Name + "'s", "Your");
            CourtshipState state = CourtshipOf(heroId);
            // A missing record counts as zero progress in the message.
            if (state == null || !state.Won)
                return "Win " + noble.Name + "'s favour first (" + (state?.Progress ?? 0)
                       + " of " + 3 + " good conversations).";
            return AgreementReason(noble);
        }

        internal string AgreementReason(Hero noble)
        {
            Clan clan = State.Clans.Get(noble.ClanId);
            int rel = C.ClanRelation(State.PlayerClanId, noble.ClanId);
            // The clan leader's name is used when known; otherwise a generic title.
            if (rel < 0)
                return (State.Heroes.Get(clan?.LeaderHeroId ?? "")?.Name ?? "Their clan's leader")
                       + " won't agree while relations between your clans are " + rel + " (needs " + 0 + ").";
            long gift = MarriageGiftFor(noble);
            // The gift is checked against the player clan's gold here; PayMarriageGift itself does
            // not check.
            if (State.PlayerClan.Gold < gift)
                return "The marriage gift to " + clan?.Name + " is " + gift.ToString("N0") + " denars.";
            return "";
        }

        internal void PayMarriageGift(Hero noble)
        {
            long gift = MarriageGiftFor(noble);
            Clan clan = State.Clans.Get(noble.ClanId);
            State.Transact(State.PlayerClan, -gift, LedgerAccount.Marriage, "Marriage gift to " + clan?.Name, false);
            // The player clan is always debited, but the noble's clan is credited only if it
            // exists.
            if (clan != null) State.Transact(clan, gift, LedgerAccount.Marriage, "Marriage gift from " + State.PlayerClan.Name, false);
        }

        public CommandResult Propose(string heroId)
        {
            string why = ProposeReason(heroId);
            if (why.Length > 0) return CommandResult.Fail(why);
            Hero noble = State.Heroes.Require(heroId);
            Hero player = State.PlayerHero;
            // The gift is read before payment so the message can quote the amount paid.
            long gift = MarriageGiftFor(noble);
            PayMarriageGift(noble);
            // As in ArrangeMarriage, the third argument is the hero who joins the other's clan, as
            // the messages report; here the noble joins the player's clan.
            C.Marry(player, noble, noble);
            JoinFamilyToPlayerParty(noble);
            string text = "You and " + noble.Name + " are married. " + noble.Name
                          + " joins your clan and your party (marriage gift " + gift.ToString("N0") + " denars).";
            State.Touch();
            return CommandResult.Success(text);
        }

        /// <summary>If the player still has a party, the new family member joins it.</summary>
        internal void JoinFamilyToPlayerParty(Hero h)
        {
            // Runs after Marry, so it depends on the hero already being in the player's clan.
            if (h.ClanId != State.PlayerClanId || h.State != HeroState.Active) return;
            Party player = State.PlayerParty;
            if (player == null || player.State == PartyState.Destroyed || player.State == PartyState.Disbanded) return;
            C.JoinCompanionToPlayerParty(h);
        }

        // --- arranging marriages for a member of the clan -----------------------

        public System.Collections.Generic.List<Hero> MarriageableFamily()
        {
            // Only unmarried, grown, active family of the player's clan, not the player;
            // ArrangeReason uses this list as its check.
            return State.Heroes.Where(h => h.ClanId == State.PlayerClanId && !h.IsPlayer && h.IsFamily
                    && h.State == HeroState.Active && C.IsGrown(h) && C.SpouseOf(h) == null)
                .OrderBy(h => h.Name, StringComparer.Ordinal).ToList();
        }

        public string ArrangeReason(string memberId, string nobleId)
        {
            string why = FamilyCommandReason();
            if (why.Length > 0) return why;
            Hero member = State.Heroes.Get(memberId);
            if (member == null || !MarriageableFamily().Any(h => h.Id == memberId))
                return "Pick a grown, unmarried member of the family.";
            Hero noble = State.Heroes.Get(nobleId);
            // Daughters marry the suitor; sons bring home the noblewoman.
            Hero suitor = member.Sex == HeroSex.Male ? noble : member;
            // The clan-leader refusal applies only when the noble is the one who would leave their
            // clan.
            why = NobleHereReason(noble, suitor == noble);
            if (why.Length > 0) return why;
            why = C.MarriageReason(member, noble);
            if (why.Length > 0) return why;
            // A member who would leave the clan must not still lead a party of their own other
            // than the player's.
            if (suitor == member && State.Parties.Any(p => p.LeaderHeroId == member.Id && p.Id != State.PlayerPartyId
                    && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded))
                return member.Name + " leads a party; call them back first.";
            if (suitor == member && C.HeroBusy(member)) return member.Name + " is busy with their duties just now.";
            return AgreementReason(noble);
        }

        public CommandResult ArrangeMarriage(string memberId, string nobleId)
        {
            string why = ArrangeReason(memberId, nobleId);
            if (why.Length > 0) return CommandResult.Fail(why);
            Hero member = State.Heroes.Require(memberId);
            Hero noble = State.Heroes.Require(nobleId);
            Hero suitor = member.Sex == HeroSex.Male ? noble : member;
            long gift = MarriageGiftFor(noble);
            Clan suitorClan = State.Clans.Get(noble.ClanId);
            PayMarriageGift(noble);
            C.Marry(member, noble, suitor);
            if (suitor == noble) JoinFamilyToPlayerParty(noble);
            string text = suitor != noble
                ? member.Name + " and " + noble.Name + " are married; " + member.Name + " joins " + suitorClan?.Name
                  + " (marriage gift " + gift.ToString("N0") + " denars)."
                : member.Name + " and " + noble.Name + " are married; " + noble.Name
                  + " joins your clan and your party (marriage gift " + gift.ToString("N0") + " denars).";
            State.Touch();
            return CommandResult.Success(text);
        }

        // --- the player's own sex ------------------------------------------------

        public bool PlayerSexChoiceNeeded
        {
            get
            {
                return State.Families != null && State.Families.Started && !State.Families.PlayerSexChosen
                       && State.PlayerHero != null;
            }
        }

        public CommandResult SetPlayerSex(HeroSex sex)
        {
            if (sex == HeroSex.Unspecified) return CommandResult.Fail("Choose a man or a woman.");
            if (!PlayerSexChoiceNeeded) return CommandResult.Fail("Your character's sex is already decided.");
            Hero player = State.PlayerHero;
            // Once the player has a spouse or any child, the sex is locked even if it was never
            // chosen.
            if (C.SpouseOf(player) != null || System.Linq.Enumerable.Any(C.ChildrenOf(player)))
                return CommandResult.Fail("It can no longer change.");
            player.Sex = sex;
            State.Families.PlayerSexChosen = true;
            State.Touch();
            return CommandResult.Success(sex == HeroSex.Female ? "Your character is a woman." : "Your character is a man.");
        }

        /// <summary>
        /// Changes the shared campaign settings in place; an unknown rule key fails before anything
        /// is changed or logged.
        /// </summary>
        public CommandResult SetFamilyRule(string rule, bool on)
        {
            TabsBannerlord.Core.State.CampaignSettings s = C.Settings;
            string label;
            switch (rule)
            {
                case "aging": s.PeopleAge = on; label = "People grow older"; break;
                case "oldage": s.OldAgeDeaths = on; label = "Deaths of old age"; break;
                case "births": s.Births = on; label = "Children are born"; break;
                case "marriage": s.LordsMarry = on; label = "Lords and ladies marry"; break;
                default: return CommandResult.Fail("Unknown family rule.");
            }
            State.AddLog(LogCategory.Info, label + (on ? ": on." : ": off."));
            State.Touch();
            return CommandResult.Success(label + (on ? " (on)." : " (off)."));
        }
    }
}
