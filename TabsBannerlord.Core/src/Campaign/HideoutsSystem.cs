/*
 * Tracks bandit hideouts on the campaign map: seeding one record per hideout settlement, letting
 * the player's scouts find them, staging a two-part raid, and restocking camps day by day. A raid
 * first pits a hand-picked squad against the guard party (stage "gang"); a win leaves the record
 * at stage "chief" until the player picks duel, fight or release through HideoutPrompt and
 * ChooseHideoutOption, which opens a second encounter (stage "chief"). CompleteHideoutRaid and
 * CancelHideoutEncounter settle each encounter, and ClearHideout empties the camp and schedules a
 * ResettleDay that DailyHideouts later acts on through MoveInGang. The HideoutRecord list in
 * campaign state carries everything between these steps, including Generation, which keys the
 * random streams of each gang.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Bandit hideouts: camps the player can scout and raid, and whose chiefs may be won over.
    /// </summary>
    internal sealed class HideoutsSystem
    {
        /// <summary>
        /// The owning campaign, which supplies state, unit definitions, skills, events and every
        /// other service this class calls.
        /// </summary>
        private readonly Campaign C;
        internal HideoutsSystem(Campaign host) { C = host; }

        private NavGrid Nav { get { return C.Nav; } }
        private static string[] OutlawChiefNames { get { return Campaign.OutlawChiefNames; } }
        private CampaignState State { get { return C.State; } }

        /// <summary>
        /// Repairs null collections in loaded state and seeds hideout records once, calling Touch
        /// only when something was actually changed.
        /// </summary>
        public void EnsureHideoutFields()
        {
            bool changed = false;
            // Older or partial saves can lack any of these containers, so every later method may
            // assume they exist once this has run.
            if (State.Hideouts == null) { State.Hideouts = new HideoutsState(); changed = true; }
            HideoutsState hid = State.Hideouts;
            if (hid.Records == null) { hid.Records = new List<HideoutRecord>(); changed = true; }
            foreach (HideoutRecord r in hid.Records)
            {
                if (r.SquadTroops == null) { r.SquadTroops = new SortedDictionary<string, int>(StringComparer.Ordinal); changed = true; }
                if (r.SquadHeroes == null) { r.SquadHeroes = new List<string>(); changed = true; }
            }
            if (State.Legends == null) { State.Legends = new LegendsState(); changed = true; }
            if (State.Legends.Joined == null)
            {
                State.Legends.Joined = new SortedSet<string>(StringComparer.Ordinal); changed = true;
            }

            // Started makes the seeding below run once per campaign; later calls only repair
            // nulls.
            if (!hid.Started)
            {
                hid.Started = true;
                // Ordered by id so records are created, and gang ids allocated, in the same order
                // on every run.
                foreach (Settlement s in State.Settlements.Where(x => x.Type == SettlementType.Hideout).OrderBy(x => x.Id, StringComparer.Ordinal))
                {
                    if (!hid.Records.Any(r => r.SettlementId == s.Id))
                    {
                        HideoutRecord rec = new HideoutRecord { SettlementId = s.Id };
                        hid.Records.Add(rec);
                        // An active camp gets its gang now; an inactive one is given a resettle
                        // day 28 days ahead, which DailyHideouts checks.
                        if (s.HideoutActive) MoveInGang(rec, s);
                        else rec.ResettleDay = State.Clock.Day + 28L;
                    }
                }
                changed = true;
            }
            if (changed) State.Touch();
        }

        /// <summary>
        /// Returns null when hideout state is not set up or no record matches the settlement id.
        /// </summary>
        public HideoutRecord Hideout(string settlementId)
        {
            return State.Hideouts == null || State.Hideouts.Records == null
                ? null : State.Hideouts.Records.FirstOrDefault(r => r.SettlementId == settlementId);
        }

        /// <summary>
        /// True for null settlements and non-hideouts, so callers can use it as a general
        /// visibility filter; a hideout without a record also counts as known.
        /// </summary>
        public bool HideoutKnown(Settlement s)
        {
            if (s == null || s.Type != SettlementType.Hideout) return true;
            if (State.Settings.FullInformation) return true;
            HideoutRecord rec = Hideout(s.Id);
            return rec == null || rec.Found;
        }

        public bool HideoutKnown(string settlementId) { return HideoutKnown(State.Settlements.Get(settlementId)); }

        /// <summary>
        /// Fills a camp with a new gang and chief; does nothing when the settlement's bandit clan
        /// is missing or has no bandit troops.
        /// </summary>
        internal void MoveInGang(HideoutRecord rec, Settlement s)
        {
            Clan outlaw = State.Clans.Get(s.BanditClanId);
            if (outlaw == null || outlaw.BanditTroops == null || outlaw.BanditTroops.Count == 0) return;
            // Each new gang gets a higher Generation, so this stream and the later cleared and
            // guards streams are keyed differently from the previous gang's.
            rec.Generation++;
            RandomStream rg = new RandomStream("hideout|" + s.Id + "|" + rec.Generation.ToString(CultureInfo.InvariantCulture), State.Random.Seed);

            // The gang waits inside the camp with AI frozen; HideoutGuardOf ties it to this
            // settlement.
            Party gang = new Party
            {
                Id = State.Ids.Allocate("gang"),
                Name = "The gang of " + s.Name,
                Kind = PartyKind.Bandit,
                ClanId = outlaw.Id,
                HomeSettlementId = s.Id,
                Position = s.Position,
                State = PartyState.InSettlement,
                CurrentSettlementId = s.Id,
                Morale = 60,
                AiFrozen = true,
                HideoutGuardOf = s.Id,
                CreatedAtMinute = State.Clock.Minute
            };
            // The number of weighted draws; a negative pick adds nothing, so the gang can hold
            // fewer troops than draws.
            int tries = rg.Range(12, 23);
            List<double> weights = outlaw.BanditTroops.Select(w => w.Weight).ToList();
            for (int i = 0; i < tries; i++)
            {
                int pick = rg.PickWeighted(weights);
                if (pick >= 0) gang.Troops.Add(outlaw.BanditTroops[pick].Unit, 1);
            }
            State.Parties.Add(gang);
            rec.GuardPartyId = gang.Id;
            // A new gang also wipes any leftover raid stage, scheduled resettle (-1 means none)
            // and remembered squad.
            rec.Stage = "";
            rec.ResettleDay = -1;
            rec.SquadTroops.Clear();
            rec.SquadHeroes.Clear();

            // The chief: usually one of the famous outlaws; otherwise an ordinary name.
            HashSet<string> taken = new HashSet<string>(
                State.Hideouts.Records.Where(r => r != rec && r.GuardPartyId.Length > 0).Select(r => r.ChiefUnitId), StringComparer.Ordinal);
            // Famous chiefs are eligible only if their unit exists, they have not already joined
            // the player and no other guarded camp already has them as chief.
            List<LegendDef> pool = Legends.Chiefs.Where(l => C.UnitDef(l.Unit) != null && !State.Legends.Joined.Contains(l.Unit) && !taken.Contains(l.Unit)).ToList();
            // With eligible legends, a 0.55 chance picks one of them; otherwise, or with an empty
            // pool, the chief is an ordinary unit with a name from the fixed list.
            if (pool.Count > 0 && rg.Chance(0.55))
            {
                LegendDef l = pool[rg.Range(0, pool.Count)];
                rec.ChiefUnitId = l.Unit;
                rec.ChiefName = C.UnitDef(l.Unit).Name;
            }
            else
            {
                // The strongest bandit troop wins: highest tier, then highest TabsCost, then
                // lowest id in ordinal order; the first listed troop is used if no unit resolves.
                UnitDef best = outlaw.BanditTroops.Select(w => C.UnitDef(w.Unit)).Where(u => u != null)
                    .OrderByDescending(u => u.Tier).ThenByDescending(u => u.TabsCost).ThenBy(u => u.Id, StringComparer.Ordinal).FirstOrDefault();
                rec.ChiefUnitId = best != null ? best.Id : outlaw.BanditTroops[0].Unit;
                rec.ChiefName = OutlawChiefNames[rg.Range(0, OutlawChiefNames.Length)];
            }
            s.HideoutActive = true;
        }

        /// <summary>
        /// Returns the chief's legend only when it is routed as a chief legend; a null record or id
        /// is looked up as an empty string.
        /// </summary>
        internal LegendDef ChiefLegend(HideoutRecord rec)
        {
            LegendDef l = Legends.For(rec == null ? "" : rec.ChiefUnitId ?? "");
            return l != null && l.Route == LegendRoute.Chief ? l : null;
        }

        /// <summary>
        /// Yields "" when there is no chief; an ordinary chief reads as the name plus the
        /// lowercased unit name, for example "Name, a forest bandit", and a legend uses its Story
        /// text.
        /// </summary>
        public string HideoutChiefDescription(string settlementId)
        {
            HideoutRecord rec = Hideout(settlementId);
            if (rec == null || rec.ChiefUnitId.Length == 0) return "";
            LegendDef l = ChiefLegend(rec);
            if (l == null) return rec.ChiefName + ", a " + ((C.UnitDef(rec.ChiefUnitId) != null ? C.UnitDef(rec.ChiefUnitId).Name : "bandit").ToLowerInvariant());
            return rec.ChiefName + ", " + l.Story;
        }

        /// <summary>Hourly: the player's scouts may find a camp.</summary>
        internal void HourlyHideouts()
        {
            // Discovery only happens while the player party is out on the map and the player is
            // not a captive.
            Party p = State.PlayerParty;
            if (State.Hideouts == null || p == null || p.State != PartyState.Active) return;
            if (State.Player.Activity == PlayerActivity.Captive) return;
            List<HideoutRecord> unfound = State.Hideouts.Records.Where(r => !r.Found).ToList();
            if (unfound.Count == 0) return;
            // Search radius is 70% of sight range but never under 2.5; a sight range of 5 gives
            // 3.5, one of 3 gives 2.1 raised to 2.5.
            double range = Math.Max(2.5, C.SightRange(p) * 0.7);
            int scout = C.BestScout();
            foreach (HideoutRecord rec in unfound.OrderBy(r => r.SettlementId, StringComparer.Ordinal))
            {
                Settlement s = State.Settlements.Get(rec.SettlementId);
                if (s == null || Vec2.Distance(s.Position, p.Position) > range) continue;
                // Per camp in range, chance is 0.35 plus best scout skill over 250, capped at
                // 0.95: skill 100 gives 0.75, skill 150 reaches the cap.
                if (!State.Random.Get("discoveries").Chance(Math.Min(0.95, 0.35 + scout / 250.0))) continue;
                rec.Found = true;
                rec.FoundMinute = State.Clock.Minute;
                // Each find grants 20 scouting experience, and the message depends on whether the
                // camp currently holds a gang.
                C.GrantSkillExperience(State.PlayerHero, "scouting", 20, true);
                string text = s.HideoutActive
                    ? "Your scouts found a bandit hideout: " + s.Name + ". It is marked on your map."
                    : "Your scouts found an abandoned bandit camp: " + s.Name + ".";
                State.AddLog(LogCategory.Travel, text, s.Id);
                C.Raise(CampaignEventKind.Info, text, false, s.Id);
                State.Touch();
            }
        }

        /// <summary>
        /// Marks every hideout found without rolling; refused unless developer tools were on at
        /// campaign creation.
        /// </summary>
        public CommandResult DeveloperRevealHideouts()
        {
            if (!State.DeveloperTools) return CommandResult.Fail("Developer tools were not enabled when this campaign was created.");
            // Seeding first ensures records exist for every hideout before they are revealed.
            if (State.Hideouts == null || !State.Hideouts.Started) EnsureHideoutFields();
            int found = 0;
            foreach (HideoutRecord r in State.Hideouts.Records.Where(x => !x.Found))
            {
                r.Found = true;
                r.FoundMinute = State.Clock.Minute;
                found++;
            }
            State.Touch();
            return CommandResult.Success("Developer: " + found + " hideouts revealed.");
        }

        // ---------------- the assault ----------------

        public int HideoutSquadLimit()
        {
            // Squad size is 8 plus twice the clan tier plus one per 30 Tactics, capped at 24; tier
            // 2 with Tactics 90 gives 8 + 4 + 3 = 15.
            int tier = Campaign.ClanTier(State.PlayerClan);
            return Math.Min(24, 8 + (2 * tier) + C.Skill("tactics") / 30);
        }

        /// <summary>The camp the player is standing beside, if any.</summary>
        public Settlement HideoutHere()
        {
            // Returns the nearest known hideout within 2.0 of the player, ties broken by id, or
            // null when the party is not active on the map.
            Party p = State.PlayerParty;
            if (p == null || p.State != PartyState.Active) return null;
            return State.Settlements.Where(s => s.Type == SettlementType.Hideout && HideoutKnown(s)
                    && Vec2.Distance(s.Position, p.Position) <= 2.0)
                .OrderBy(s => Vec2.Distance(s.Position, p.Position)).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
        }

        /// <summary>
        /// Returns an empty string when an assault may start, otherwise the first blocking reason;
        /// the checks run in order, so camp problems are reported before party problems.
        /// </summary>
        public string HideoutAssaultReason(string settlementId)
        {
            Settlement s = State.Settlements.Get(settlementId);
            HideoutRecord rec = Hideout(settlementId);
            if (s == null || rec == null || s.Type != SettlementType.Hideout) return "That is not a bandit camp.";
            if (!HideoutKnown(s)) return "You haven't found that camp.";
            if (!s.HideoutActive) return s.Name + " is abandoned. A new gang will move in before long.";
            // A camp at stage "chief" is already beaten and is settled through the chief prompt,
            // not a new assault.
            if (rec.Stage == "chief") return "The chief of " + s.Name + " waits for your answer.";
            Party gang = State.Parties.Get(rec.GuardPartyId);
            if (gang == null || gang.State == PartyState.Destroyed || C.PartyCombatants(gang) == 0) return "Nobody is home at " + s.Name + " just now.";
            // A gang already tied to an encounter cannot be attacked a second time.
            if (!string.IsNullOrEmpty(gang.EncounterId)) return "The gang of " + s.Name + " is already fighting.";
            string quest = C.QuestActionReason();
            if (quest.Length > 0) return quest;
            Party player = State.PlayerParty;
            if (player.State != PartyState.Active) return "Leave the settlement first.";
            // A party marching in the clan army may attack only if it is the army's leader.
            if (C.ClanArmyContains(player.Id) && !(State.ClanArmy != null && State.ClanArmy.LeaderPartyId == player.Id)) return "You're marching with an army; its leader decides where it goes.";
            if (Vec2.Distance(player.Position, s.Position) > 2.0) return "Travel to " + s.Name + " first.";
            if (C.PartyCombatants(player) == 0) return "Nobody in your party is fit to fight.";
            return "";
        }

        /// <summary>
        /// Precision depends on best scout skill: 60 or more gives the exact count and full chief
        /// description; 30 to 59 gives a range of plus or minus 3 and the chief's name; below 30,
        /// plus or minus 6 with no chief.
        /// </summary>
        public string HideoutGangEstimate(string settlementId)
        {
            HideoutRecord rec = Hideout(settlementId);
            Party gang = State.Parties.Get(rec == null ? "" : rec.GuardPartyId);
            if (gang == null || gang.State == PartyState.Destroyed) return "Nobody is home.";
            int n = C.PartyCombatants(gang);
            int scout = C.BestScout();
            if (scout >= 60) return n + " outlaws, led by " + HideoutChiefDescription(settlementId) + ".";
            int spread = scout >= 30 ? 3 : 6;
            // The low end never drops below 1; with 4 outlaws and scout 10 the text is "Between 1
            // and 10 outlaws".
            int lo = Math.Max(1, n - spread);
            int hi = n + spread;
            return "Between " + lo + " and " + hi + " outlaws" + (scout >= 30 ? ", led by " + rec.ChiefName : "") + ".";
        }

        /// <summary>
        /// Builds a default squad up to the limit: the player hero first, then other fit heroes by
        /// id, then healthy troops from the strongest stacks.
        /// </summary>
        public void SuggestHideoutSquad(out SortedDictionary<string, int> troops, out List<string> heroes)
        {
            troops = new SortedDictionary<string, int>(StringComparer.Ordinal);
            heroes = new List<string>();
            Party p = State.PlayerParty;
            if (p == null) return;
            int limit = HideoutSquadLimit();
            foreach (string id in p.Troops.Heroes.OrderBy(x => x == State.PlayerHeroId ? 0 : 1).ThenBy(x => x, StringComparer.Ordinal))
            {
                Hero hero = State.Heroes.Get(id);
                if (hero != null && hero.CanFight && heroes.Count < limit) heroes.Add(id);
            }
            // Troops fill the places left after heroes; with limit 10 and 2 heroes, stacks of 5
            // tier-3 and 6 tier-2 healthy troops give 5 and 3.
            int remaining = limit - heroes.Count;
            foreach (TroopStack st in p.Troops.Stacks.Where(x => x.Healthy > 0)
                .OrderByDescending(x => C.UnitDef(x.UnitId) != null ? C.UnitDef(x.UnitId).Tier : 1)
                .ThenByDescending(x => C.UnitDef(x.UnitId) != null ? C.UnitDef(x.UnitId).TabsCost : 0)
                .ThenBy(x => x.UnitId, StringComparer.Ordinal))
            {
                if (remaining <= 0) break;
                int n = Math.Min(remaining, st.Healthy);
                // Takes at most the healthy count of each stack, so wounded soldiers are never
                // suggested.
                troops[st.UnitId] = n;
                remaining -= n;
            }
        }

        /// <summary>
        /// Validates a requested squad against the player party; returns "" when acceptable, and
        /// null lists are read as empty.
        /// </summary>
        public string HideoutSquadReason(IDictionary<string, int> troops, IList<string> heroes)
        {
            Party p = State.PlayerParty;
            if (p == null) return "You have no party.";
            int n = 0;
            foreach (KeyValuePair<string, int> kv in troops ?? new Dictionary<string, int>())
            {
                if (kv.Value < 0) return "A squad cannot hold fewer than none.";
                // Zero entries are ignored rather than checked against the party.
                if (kv.Value == 0) continue;
                TroopStack st = p.Troops.Find(kv.Key);
                if (st == null || st.Healthy < kv.Value) return "You do not have " + kv.Value + " healthy " + (C.UnitDef(kv.Key) != null ? C.UnitDef(kv.Key).Name : kv.Key) + ".";
                n += kv.Value;
            }
            foreach (string id in heroes ?? new List<string>())
            {
                Hero h = State.Heroes.Get(id);
                if (h == null || !p.Troops.Heroes.Contains(id)) return "That hero isn't in your party.";
                if (!h.CanFight) return h.Name + " is too hurt to fight.";
                // Heroes and troops share one limit; each listed hero adds one to the count.
                n++;
            }
            if (n == 0) return "Choose who goes in.";
            int limit = HideoutSquadLimit();
            if (n > limit) return "At most " + limit + " can go in (clan tier and Tactics raise this).";
            return "";
        }

        /// <summary>
        /// Both checks must pass before an encounter opens at stage "gang" against the camp's guard
        /// party.
        /// </summary>
        public CommandResult StartHideoutAssault(string settlementId, IDictionary<string, int> troops, IList<string> heroes)
        {
            string reason = HideoutAssaultReason(settlementId);
            if (reason.Length == 0) reason = HideoutSquadReason(troops, heroes);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Settlement s = State.Settlements.Get(settlementId);
            HideoutRecord rec = Hideout(settlementId);
            Party gang = State.Parties.Get(rec.GuardPartyId);
            Encounter enc = BeginHideoutEncounter(s, gang, "gang", troops, heroes);
            C.Raise(CampaignEventKind.EncounterStarted, "Your squad creeps up on " + s.Name + ".", true, enc.Id, s.Id);
            return CommandResult.Success("");
        }

        /// <summary>
        /// Opens a hideout-raid encounter with the player attacking and the given defenders; stage
        /// records which half of the raid this is for later completion.
        /// </summary>
        internal Encounter BeginHideoutEncounter(Settlement s, Party defenders, string stage,
            IDictionary<string, int> troops, IList<string> heroes)
        {
            Party player = State.PlayerParty;
            Encounter enc = new Encounter
            {
                Id = State.Ids.Allocate("enc"),
                CreatedAtMinute = State.Clock.Minute,
                Kind = EncounterKind.HideoutRaid,
                Position = s.Position,
                Biome = Nav.TerrainAt(s.Position).Biome,
                InitiatorPartyId = player.Id,
                HideoutId = s.Id,
                HideoutStage = stage
            };
            // Only positive troop counts are copied, and duplicate hero ids are dropped.
            foreach (KeyValuePair<string, int> kv in troops ?? new Dictionary<string, int>())
                if (kv.Value > 0) enc.SquadTroops[kv.Key] = kv.Value;
            foreach (string id in heroes ?? new List<string>()) if (!enc.SquadHeroes.Contains(id)) enc.SquadHeroes.Add(id);
            enc.AttackerParties.Add(player.Id);
            enc.DefenderParties.Add(defenders.Id);
            State.Encounters.Add(enc);
            C.ClearOrder(player);
            // Setting both parties Engaged with this encounter id is what makes the "already
            // fighting" check and DailyHideouts' skip apply.
            foreach (Party p in new[] { player, defenders })
            {
                p.State = PartyState.Engaged;
                p.EncounterId = enc.Id;
            }
            enc.PlayerInvolved = true;
            enc.PlayerSide = BattleSide.Attacker;
            // The player is switched into the encounter straight away, and time states are updated
            // to match.
            State.Player.PendingEncounterId = enc.Id;
            State.Player.Activity = PlayerActivity.InEncounter;
            C.UpdatePlayerTimeStates();
            State.Touch();
            return enc;
        }

        /// <summary>Back to their tents.</summary>
        internal void ReturnGangHome(Party p, Settlement s)
        {
            // Destroyed or disbanded parties are left alone; anything else is put back inside the
            // camp as its frozen guard.
            if (p == null || s == null || p.State == PartyState.Destroyed || p.State == PartyState.Disbanded) return;
            p.State = PartyState.InSettlement;
            p.CurrentSettlementId = s.Id;
            p.Position = s.Position;
            p.EncounterId = "";
            p.HideoutGuardOf = s.Id;
            p.HomeSettlementId = s.Id;
            p.AiFrozen = true;
            // Resetting DisengagedUntilMinute and clearing orders leaves no leftover state from
            // the fight.
            p.DisengagedUntilMinute = 0;
            C.ClearOrder(p);
        }

        /// <summary>The player opted out of the fight: the gang goes home, or a waiting chief slips away.</summary>
        internal void CancelHideoutEncounter(Encounter enc)
        {
            // Only hideout-raid encounters are handled; the first defender party that still
            // resolves is treated as the gang.
            if (enc == null || enc.Kind != EncounterKind.HideoutRaid) return;
            Settlement s = State.Settlements.Get(enc.HideoutId);
            HideoutRecord rec = Hideout(enc.HideoutId);
            Party gang = enc.DefenderParties.Select(id => State.Parties.Get(id)).FirstOrDefault(p => p != null);
            // Backing out of a chief fight costs the camp's chief: the chief party is destroyed
            // and the camp cleared as not beaten, so renown is 4 instead of 6.
            if (enc.HideoutStage == "chief")
            {
                if (gang != null) OutcomeCommitter.DestroyParty(C, gang, "the chief fled");
                if (rec != null && s != null) ClearHideout(rec, s, false, rec.ChiefName + " slipped away while you hesitated.");
                return;
            }
            // Backing out of the gang fight just sends the gang back; the camp stays active.
            ReturnGangHome(gang, s);
        }

        /// <summary>
        /// Settles a finished raid by stage; a win is read only from the report, so a null report
        /// counts as a loss.
        /// </summary>
        internal void CompleteHideoutRaid(Encounter enc, BattleResult result, BattleReport report)
        {
            if (enc == null || enc.Kind != EncounterKind.HideoutRaid || string.IsNullOrEmpty(enc.HideoutId)) return;
            Settlement s = State.Settlements.Get(enc.HideoutId);
            HideoutRecord rec = Hideout(enc.HideoutId);
            if (s == null || rec == null) return;
            bool won = report != null && report.PlayerWon;
            Party gang = enc.DefenderParties.Select(id => State.Parties.Get(id)).FirstOrDefault(p => p != null);

            if (enc.HideoutStage == "chief")
            {
                if (won)
                {
                    // A beaten chief is removed, then either joins or pays out, and the camp is
                    // cleared with the chief counted as beaten.
                    if (gang != null && gang.State != PartyState.Destroyed) OutcomeCommitter.DestroyParty(C, gang, "the chief was beaten");
                    string line = WinOverChief(rec);
                    if (report != null) report.Lines.Add(line);
                    if (report != null) report.Lines.Add(ClearHideout(rec, s, true, ""));
                }
                else
                {
                    // A lost chief fight drops back to no stage; the surviving chief party, minus
                    // one chief unit, becomes the camp's guard.
                    rec.Stage = "";
                    if (gang != null && gang.State != PartyState.Destroyed)
                    {
                        gang.Troops.RemoveHealthy(rec.ChiefUnitId, 1);
                        ReturnGangHome(gang, s);
                        rec.GuardPartyId = gang.Id;
                    }
                    else rec.GuardPartyId = "";
                    if (report != null) report.Lines.Add(rec.ChiefName + " holds " + s.Name + ".");
                }
                return;
            }

            // A won gang fight leaves the camp active at stage "chief" with no guard.
            if (won)
            {
                if (gang != null && gang.State != PartyState.Destroyed) OutcomeCommitter.DestroyParty(C, gang, "the gang scattered");
                rec.GuardPartyId = "";
                rec.Stage = "chief";
                rec.SquadTroops.Clear();
                // The sent squad is stored on the record so the chief prompt can later offer only
                // those still fit.
                foreach (KeyValuePair<string, int> kv in enc.SquadTroops) rec.SquadTroops[kv.Key] = kv.Value;
                rec.SquadHeroes = enc.SquadHeroes.ToList();
                if (report != null) report.Lines.Add("The gang of " + s.Name + " is broken. Out of the biggest tent steps their chief: "
                    + HideoutChiefDescription(s.Id) + ".");
            }
            else
            {
                // After a lost gang fight a surviving gang goes home; with no gang left the guard
                // slot is emptied for DailyHideouts to refill.
                if (gang != null && gang.State != PartyState.Destroyed) ReturnGangHome(gang, s);
                else rec.GuardPartyId = "";
                if (report != null) report.Lines.Add("The gang still holds " + s.Name + ".");
            }
        }

        /// <summary>The player beat the chief: either a fighter who throws in with them, or a far less generous purse.</summary>
        internal string WinOverChief(HideoutRecord rec)
        {
            // A legendary chief joins only if the unit exists, has not joined before and the
            // player party is not disbanded; joining adds the unit, marks it joined and gives 5
            // renown.
            LegendDef l = ChiefLegend(rec);
            UnitDef u = C.UnitDef(rec.ChiefUnitId);
            if (l != null && u != null && !State.Legends.Joined.Contains(l.Unit) && State.PlayerParty != null
                && State.PlayerParty.State != PartyState.Disbanded)
            {
                State.PlayerParty.Troops.Add(l.Unit, 1);
                State.Legends.Joined.Add(l.Unit);
                State.PlayerClan.Renown += 5;
                string text = rec.ChiefName + " picks themselves up, looks at you for a long moment, and offers you their "
                    + (u.Role == TroopRole.Monster ? "enormous hand" : "weapon") + ". " + u.Name + " joins your party.";
                State.AddLog(LogCategory.Recruitment, text, rec.SettlementId);
                return text;
            }
            // Otherwise the purse is 150 plus half the unit's TabsCost (100 if unknown) passed
            // through Round10: cost 300 gives 300, an unknown unit 200; renown is +2.
            long gold = Campaign.Round10(150 + (u != null ? u.TabsCost : 100) / 2.0);
            State.Transact(State.PlayerClan, gold, LedgerAccount.Loot, "The purse of " + rec.ChiefName);
            State.PlayerClan.Renown += 2;
            return rec.ChiefName + " is beaten. Their purse holds " + gold + " denars.";
        }

        /// <summary>
        /// Empties the camp, pays its hoard and sets the resettle day; lead text, if given, comes
        /// before the summary.
        /// </summary>
        internal string ClearHideout(HideoutRecord rec, Settlement s, bool chiefBeaten, string lead)
        {
            // Keyed by Generation, so the draws for resettle delay and hoard depend on the gang,
            // not on when it was cleared.
            RandomStream rg = new RandomStream("hideout.cleared|" + s.Id + "|" + rec.Generation.ToString(CultureInfo.InvariantCulture), State.Random.Seed);
            s.HideoutActive = false;
            rec.Stage = "";
            rec.GuardPartyId = "";
            rec.SquadTroops.Clear();
            rec.SquadHeroes.Clear();
            rec.ClearedMinute = State.Clock.Minute;
            // Resettlement is scheduled rg.Range(28, 43) days ahead; DailyHideouts moves a new
            // gang in once that day arrives.
            rec.ResettleDay = State.Clock.Day + rg.Range(28, 43);
            rec.TimesCleared++;
            long gold = Campaign.Round10(250 + rg.Range(0, 350));
            State.Transact(State.PlayerClan, gold, LedgerAccount.Loot, "The hoard of " + s.Name);
            // Clearing gives 6 renown when the chief was beaten and 4 otherwise, plus 60 Tactics
            // experience.
            State.PlayerClan.Renown += chiefBeaten ? 6 : 4;
            C.GrantSkillExperience(State.PlayerHero, "tactics", 60, true);
            int praised = 0;
            // Living notables of non-hideout settlements within distance 30 of the camp each gain
            // 3 relation; ordered by id so changes apply in a fixed order.
            foreach (NotableState nb in (State.Notables ?? new List<NotableState>()).Where(x => x.IsAlive).OrderBy(x => x.Id, StringComparer.Ordinal).ToList())
            {
                Settlement ns = State.Settlements.Get(nb.SettlementId);
                if (ns == null || ns.Type == SettlementType.Hideout || Vec2.Distance(ns.Position, s.Position) > 30) continue;
                C.AdjustNotableRelation(nb.Id, 3, "you cleared " + s.Name);
                praised++;
            }
            string text = (lead.Length > 0 ? lead + " " : "") + s.Name + " is cleared: the gang's hoard of " + gold + " denars is yours"
                + (praised > 0 ? ", and the villages around are grateful" : "") + ".";
            State.AddLog(LogCategory.Battle, text, s.Id);
            C.Raise(CampaignEventKind.Info, text, false, s.Id);
            State.Touch();
            return text;
        }

        /// <summary>The camp whose chief is waiting for an answer, if any.</summary>
        public string HideoutChiefPending
        {
            // Hidden while the player is in an encounter, in battle or captive, so the prompt only
            // appears when the player can answer it.
            get
            {
                if (State.Hideouts == null) return "";
                if (State.Player.Activity == PlayerActivity.InEncounter || State.Player.Activity == PlayerActivity.InBattle
                    || State.Player.Activity == PlayerActivity.Captive) return "";
                return State.Hideouts.Records.FirstOrDefault(r => r.Stage == "chief")?.SettlementId ?? "";
            }
        }

        /// <summary>
        /// Clips the stored squad to who is still available: each troop count is limited to current
        /// healthy numbers, so 6 sent archers with 4 now healthy give 4.
        /// </summary>
        internal SortedDictionary<string, int> SurvivingSquad(HideoutRecord rec, out List<string> heroes)
        {
            Party p = State.PlayerParty;
            SortedDictionary<string, int> troops = new SortedDictionary<string, int>(StringComparer.Ordinal);
            heroes = new List<string>();
            if (p == null) return troops;
            foreach (KeyValuePair<string, int> kv in rec.SquadTroops)
            {
                int n = Math.Min(kv.Value, p.Troops.Find(kv.Key)?.Healthy ?? 0);
                if (n > 0) troops[kv.Key] = n;
            }
            foreach (string id in rec.SquadHeroes)
                if (p.Troops.Heroes.Contains(id) && (State.Heroes.Get(id)?.CanFight ?? false)) heroes.Add(id);
            return troops;
        }

        /// <summary>
        /// Returns null unless the camp is at stage "chief"; a legendary chief's line hints at
        /// recruitment, an ordinary one's at a purse.
        /// </summary>
        public StoryPrompt HideoutPrompt(string settlementId)
        {
            HideoutRecord rec = Hideout(settlementId);
            Settlement s = State.Settlements.Get(settlementId);
            if (rec == null || s == null || rec.Stage != "chief") return null;
            LegendDef l = ChiefLegend(rec);
            StoryPrompt prompt = new StoryPrompt
            {
                Kind = "hideout", SubjectId = s.Id, Title = s.Name, Speaker = rec.ChiefName, SpeakerRole = "Bandit chief",
                Lines = { "Your squad stands among the smoking tents. " + HideoutChiefDescription(s.Id) + ", looks you over." }
            };
            prompt.Lines.Add(l != null ? "\"Not bad. Beat me yourself and I might even work for you.\"" : "\"You'll not have my purse without a fight.\"");
            Hero player = State.PlayerHero;
            // The duel is offered with a blocking Reason when the player hero is missing or hurt.
            prompt.Options.Add(new StoryOption
            {
                Id = "duel", Text = "Face " + rec.ChiefName + " alone.",
                Reason = player == null || !player.CanFight ? "You're too hurt to fight a duel." : "",
                Hint = "You against the chief, one to one." + (l != null ? " Win and they join you." : " Win and their purse is yours.")
            });
            List<string> heroes;
            // The fight option counts surviving troops and heroes together and is blocked when
            // that total is 0.
            int squad = SurvivingSquad(rec, out heroes).Values.Sum() + heroes.Count;
            prompt.Options.Add(new StoryOption
            {
                Id = "fight", Text = "Fight on together. (" + squad + " of your squad)",
                Reason = squad == 0 ? "None of your squad can fight on." : "",
                Hint = "Your survivors against the chief and a few bodyguards."
            });
            prompt.Options.Add(new StoryOption { Id = "release", Text = "Let them run.", Hint = "The camp is yours; the chief gets away." });
            return prompt;
        }

        /// <summary>
        /// Rebuilding the prompt doubles as validation: no prompt means no chief waiting, and only
        /// options listed there can be chosen.
        /// </summary>
        public CommandResult ChooseHideoutOption(string settlementId, string option)
        {
            HideoutRecord rec = Hideout(settlementId);
            Settlement s = State.Settlements.Get(settlementId);
            StoryPrompt prompt = HideoutPrompt(settlementId);
            if (prompt == null) return CommandResult.Fail("Nothing to decide here.");
            StoryOption chosen = prompt.Options.FirstOrDefault(o => o.Id == option);
            if (chosen == null) return CommandResult.Fail("That choice is not open.");
            if (!chosen.Enabled) return CommandResult.Fail(chosen.Reason);
            // Release clears the camp without a fight and without the chief's reward.
            if (option == "release")
                return CommandResult.Success(ClearHideout(rec, s, false, rec.ChiefName + " runs for the woods."));
            Clan outlaw = State.Clans.Get(s.BanditClanId);
            // The chief becomes a new party of one chief unit; a missing bandit clan leaves its
            // ClanId empty.
            Party chief = new Party
            {
                Id = State.Ids.Allocate("gang"), Name = rec.ChiefName, Kind = PartyKind.Bandit, ClanId = outlaw != null ? outlaw.Id : "",
                HomeSettlementId = s.Id, Position = s.Position, State = PartyState.Active, Morale = 70, AiFrozen = true,
                HideoutGuardOf = s.Id, CreatedAtMinute = State.Clock.Minute
            };
            chief.Troops.Add(rec.ChiefUnitId, 1);
            IDictionary<string, int> squadTroops;
            List<string> squadHeroes;
            // A duel sends only the player hero against the lone chief.
            if (option == "duel")
            {
                squadTroops = new Dictionary<string, int>();
                squadHeroes = new List<string> { State.PlayerHeroId };
            }
            else
            {
                squadTroops = SurvivingSquad(rec, out squadHeroes);
                // For a squad fight, a few bodyguards drawn from the clan's weighted troops join
                // the chief; the stream is keyed by Generation.
                RandomStream rg = new RandomStream("hideout.guards|" + s.Id + "|" + rec.Generation.ToString(CultureInfo.InvariantCulture), State.Random.Seed);
                if (outlaw != null)
                {
                    if (outlaw.BanditTroops != null && outlaw.BanditTroops.Count > 0)
                    {
                        List<double> weights = outlaw.BanditTroops.Select(w => w.Weight).ToList();
                        int n = rg.Range(2, 5);
                        for (int i = 0; i < n; i++)
                        {
                            int pick = rg.PickWeighted(weights);
                            if (pick >= 0) chief.Troops.Add(outlaw.BanditTroops[pick].Unit, 1);
                        }
                    }
                }
            }
            State.Parties.Add(chief);
            // Clearing the stage here stops HideoutChiefPending reporting the camp while this
            // second encounter runs.
            rec.Stage = "";
            Encounter enc = BeginHideoutEncounter(s, chief, "chief", squadTroops, squadHeroes);
            C.Raise(CampaignEventKind.EncounterStarted, option == "duel" ? rec.ChiefName + " accepts your challenge." : rec.ChiefName + " calls the last of the gang.", true, enc.Id, s.Id);
            return CommandResult.Success("");
        }

        // ---------------- daily ----------------

        internal void DailyHideouts()
        {
            // Runs each day, in settlement id order, once hideouts have been seeded; camps waiting
            // on a chief decision are left untouched.
            if (State.Hideouts == null || !State.Hideouts.Started) return;
            foreach (HideoutRecord rec in State.Hideouts.Records.OrderBy(r => r.SettlementId, StringComparer.Ordinal))
            {
                Settlement s = State.Settlements.Get(rec.SettlementId);
                if (s == null || rec.Stage == "chief") continue;
                if (!s.HideoutActive)
                {
                    // An abandoned camp regains a gang once its resettle day is reached; -1 means
                    // none is scheduled, and the news is only announced for camps the player has
                    // found.
                    if (rec.ResettleDay >= 0 && State.Clock.Day >= rec.ResettleDay)
                    {
                        MoveInGang(rec, s);
                        if (rec.Found)
                        {
                            string text = "A new gang has moved into " + s.Name + ".";
                            State.AddLog(LogCategory.Info, text, s.Id);
                            C.Raise(CampaignEventKind.Info, text, false, s.Id);
                        }
                        State.Touch();
                    }
                    continue;
                }
                Party gang = State.Parties.Get(rec.GuardPartyId);
                // A gang that is mid-encounter is neither replaced nor grown.
                if (gang != null && !string.IsNullOrEmpty(gang.EncounterId)) continue;
                Clan outlaw = State.Clans.Get(s.BanditClanId);
                if (outlaw == null || outlaw.BanditTroops == null || outlaw.BanditTroops.Count == 0) continue;
                // An active camp whose guard is gone gets a fresh gang of 4 of the clan's first
                // bandit troop.
                if (gang == null || gang.State == PartyState.Destroyed || gang.State == PartyState.Disbanded)
                {
                    gang = new Party
                    {
                        Id = State.Ids.Allocate("gang"), Name = "The gang of " + s.Name, Kind = PartyKind.Bandit, ClanId = outlaw.Id,
                        HomeSettlementId = s.Id, Position = s.Position, State = PartyState.InSettlement, CurrentSettlementId = s.Id,
                        Morale = 60, AiFrozen = true, HideoutGuardOf = s.Id, CreatedAtMinute = State.Clock.Minute
                    };
                    gang.Troops.Add(outlaw.BanditTroops[0].Unit, 4);
                    State.Parties.Add(gang);
                    rec.GuardPartyId = gang.Id;
                    State.Touch();
                    continue;
                }
                // Growth only happens on even days and stops at 22 troops; each growth day adds
                // one weighted draw.
                if (State.Clock.Day % 2 != 0) continue;
                if (gang.Troops.TotalTroops >= 22) continue;
                RandomStream rg = new RandomStream("hideout.grow|" + s.Id + "|" + State.Clock.Day.ToString(CultureInfo.InvariantCulture), State.Random.Seed);
                List<double> weights = outlaw.BanditTroops.Select(w => w.Weight).ToList();
                int pick = rg.PickWeighted(weights);
                if (pick >= 0) gang.Troops.Add(outlaw.BanditTroops[pick].Unit, 1);
                // Each wounded stack heals a third of its wounded, at least 1: 7 wounded heal 2, 2
                // wounded heal 1.
                foreach (TroopStack st in gang.Troops.Stacks.ToList())
                    if (st.Wounded > 0) gang.Troops.Heal(st.UnitId, Math.Max(1, st.Wounded / 3));
                State.Touch();
            }
        }
    }
}
