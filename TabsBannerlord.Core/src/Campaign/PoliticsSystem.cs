/*
 * Keeps kingdom politics state: it creates missing politics collections, decides which clans sit
 * on a kingdom's council, grants capped influence daily and after won battles, stores one clamped
 * relation record per clan pair, handles player gifts, and turns a kingdom's realm policy into tax
 * and loyalty factors. Reason methods return an empty string when an action is allowed and a
 * player-facing message otherwise. Command methods check that reason first and fail with it.
 * EnsurePoliticsFields should run before the daily and relation methods, which return early while
 * Politics or its lists are missing or uninitialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Constitutional governance and faction-clan opinions.
    /// </summary>
    internal sealed class PoliticsSystem
    {
        /// <summary>
        /// Host campaign; State is read through it on every access, so it follows whatever state
        /// the host holds.
        /// </summary>
        private readonly Campaign C;
        internal PoliticsSystem(Campaign host) { C = host; }
        private CampaignState State { get { return C.State; } }

        // ---------- state shape ----------
        public void EnsurePoliticsFields()
        {
            // Tracks whether anything was created, so Touch runs only on a real change and
            // repeated calls cost nothing.
            bool changed = false;
            if (State.Politics == null) { State.Politics = new PoliticsState(); changed = true; }
            PoliticsState p = State.Politics;
            if (p.Decisions == null) { p.Decisions = new List<KingdomDecision>(); changed = true; }
            if (p.KingdomPolicies == null) { p.KingdomPolicies = new List<KingdomPolicyState>(); changed = true; }
            if (p.Relations == null) { p.Relations = new List<ClanRelationState>(); changed = true; }
            if (p.Laws == null) { p.Laws = new List<KingdomLawState>(); changed = true; }
            if (p.NextLawProposalDay == null) { p.NextLawProposalDay = new SortedDictionary<string, long>(StringComparer.Ordinal); changed = true; }
            if (!p.Initialized)
            {
                // Stamping today means the first daily influence grant comes on a later day, not
                // on the day of setup.
                p.Initialized = true; p.LastInfluenceDay = State.Clock.Day; changed = true;
            }
            if (changed) State.Touch();
        }
        internal bool LivingPoliticalClan(Clan clan)
        {
            // A clan is political only if its leader hero exists, still belongs to it, and is
            // neither dead nor inactive.
            if (clan == null || clan.IsBandit || clan.IsEliminated) return false;
            Hero lord = State.Heroes.Get(clan.LeaderHeroId);
            return lord != null && lord.ClanId == clan.Id && lord.State != HeroState.Dead && lord.State != HeroState.Inactive;
        }
        public IEnumerable<Clan> CouncilMembers(string kingdomId)
        {
            Kingdom kingdom = State.Kingdoms.Get(kingdomId);
            // A kingdom without a service ruler has no council.
            if (kingdom == null || kingdom.IsEliminated || C.ServiceRuler(kingdomId) == null) return Enumerable.Empty<Clan>();
            // Other clans need only be living political members; the player clan also needs an
            // initialized vassal or ruler service in this kingdom. Ordinal ordering by id keeps
            // the member order stable.
            return State.Clans.Where(c => c.KingdomId == kingdomId && LivingPoliticalClan(c) && (c.Id != State.PlayerClanId || (State.ClanService != null && State.ClanService.Initialized && State.ClanService.KingdomId == kingdomId && (State.ClanService.Kind == ClanServiceKind.Vassal || State.ClanService.Kind == ClanServiceKind.Ruler)))).OrderBy(c => c.Id, StringComparer.Ordinal);
        }

        // ---------- player political actor ----------
        public string PlayerCouncilReason()
        {
            string shared = PlayerPoliticalActorReason();
            if (shared.Length > 0) return shared;
            if (State.Politics == null || !State.Politics.Initialized) return "The council can't sit right now.";
            if (!CouncilMembers(State.PlayerClan.KingdomId).Any(c => c.Id == State.PlayerClanId)) return "Only sworn vassals and rulers sit on the council.";
            // Blocked while the player has a pending encounter or the kingdom is reserved by
            // diplomacy.
            return string.IsNullOrEmpty(State.Player.PendingEncounterId) && !C.DiplomacyFactionReserved(State.PlayerClan.KingdomId) ? "" : "Wait for your kingdom's fighting to finish.";
        }
        internal string PlayerPoliticalActorReason()
        {
            string cargo = C.CargoCommandReason(); if (cargo.Length > 0) return cargo;
            Clan clan = State.PlayerClan; Hero lord = State.PlayerHero;
            // The leader must be able to fight, lead the clan and lead the player party.
            if (!LivingPoliticalClan(clan) || lord == null || !lord.CanFight || lord.Id != clan.LeaderHeroId || State.PlayerParty.LeaderHeroId != lord.Id) return "Your clan leader has to be fit and free to lead.";
            return "";
        }
        public void AddPoliticalInfluence(Clan clan, double amount)
        {
            // Ignores non-finite or non-positive amounts, and clans whose influence is invalid or
            // already at the 1000 cap.
            if (clan == null || double.IsNaN(amount) || double.IsInfinity(amount) || amount <= 0.0 || double.IsNaN(clan.Influence) || double.IsInfinity(clan.Influence) || clan.Influence < 0.0 || clan.Influence >= 1000.0) return;
            // A negative perk value is treated as zero; e.g. 2 influence with a 0.25 perk becomes
            // 2.5.
            amount *= 1.0 + Math.Max(0.0, C.ClanPerk(clan, TabsBannerlord.Core.Content.PerkEffect.Influence));
            // E.g. 999.0 plus 2.5 stops at 1000.
            clan.Influence = Math.Min(1000.0, clan.Influence + amount); State.Touch();
        }
        public void DailyPoliticalInfluence()
        {
            // LastInfluenceDay limits the grant to once per day, however often this is called.
            if (State.Politics == null || !State.Politics.Initialized || State.Politics.LastInfluenceDay >= State.Clock.Day) return;
            State.Politics.LastInfluenceDay = State.Clock.Day;
            // Each council member gets 1 plus its law bonus, before law income and proposals run.
            foreach (Kingdom kingdom in State.Kingdoms) foreach (var clan in CouncilMembers(kingdom.Id)) AddPoliticalInfluence(clan, 1.0 + C.LawInfluence(clan, kingdom.Id));
            C.DailyLawIncome(); C.DailyLawProposals(); State.Touch();
        }
        public void RecordPoliticalBattleInfluence(Encounter encounter, BattleResult result, BattleReport report)
        {
            // Needs the encounter to be the stored, committed one, with result and report agreeing
            // on the same victory.
            if (encounter == null || result == null || report == null || State.Encounters.Get(encounter.Id) != encounter || encounter.Phase != EncounterPhase.Committed || !State.CommittedEncounters.Contains(encounter.Id) || result.EncounterId != encounter.Id || report.EncounterId != encounter.Id || result.EndKind != BattleEndKind.Victory || result.Winner == WinnerSide.None || report.Winner != result.Winner || report.EndKind != result.EndKind || encounter.Manifest == null || result.Outcomes == null) return;
            BattleSide winner = result.Winner == WinnerSide.Attacker ? BattleSide.Attacker : BattleSide.Defender;
            // Counts downed combatants on the losing side of the manifest.
            double enemyDowned = result.Outcomes.Count(o => o.Outcome == CombatOutcome.Downed && encounter.Manifest.Get(o.Id) != null && encounter.Manifest.Get(o.Id).Side != winner);
            // Winning parties that fought, of player, lord or siege-defender kind, are summed per
            // clan; only clans on their kingdom's council stay.
            var fought = report.Parties.Where(p => p.Side == winner && p.Fought > 0).Select(p => new { Report = p, Party = State.Parties.Get(p.PartyId) }).Where(p => p.Party != null && (p.Party.Kind == PartyKind.Player || p.Party.Kind == PartyKind.Lord || p.Party.Kind == PartyKind.SiegeDefender)).GroupBy(p => p.Party.ClanId).Select(g => new { Clan = State.Clans.Get(g.Key), Fought = g.Sum(p => (double)p.Report.Fought) }).Where(g => g.Clan != null && CouncilMembers(g.Clan.KingdomId).Any(c => c.Id == g.Clan.Id)).ToList();
            double totalFought = fought.Sum(g => g.Fought);
            // The event id is added only when there is something to award; a second call for the
            // same encounter then stops here.
            if (enemyDowned <= 0.0 || fought.Count == 0 || !State.AppliedEventIds.Add("politics.battle:" + encounter.Id)) return;
            // E.g. 12 enemies downed gives 2.4; 40 or more gives the cap of 5.
            double score = Math.Min(5.0, enemyDowned / 5.0);
            // The score is split by share of fighting; a clan with 30 of 40 fought gets 2.4 × 0.75
            // = 1.8, times its law factor. The player's line reports the gain actually applied
            // after the cap.
            foreach (var part in fought) { double before = part.Clan.Influence; AddPoliticalInfluence(part.Clan, score * part.Fought / totalFought * C.LawBattleInfluenceFactor(part.Clan)); if (part.Clan.Id == State.PlayerClanId && part.Clan.Influence > before) report.Lines.Add("Council influence +" + (part.Clan.Influence - before).ToString("0.##") + "."); }
        }

        // ---------- restricted faction-clan opinions ----------
        internal ClanRelationState ClanRelationRecord(string a, string b)
        {
            // The lookup ignores argument order, so (a, b) and (b, a) find the same record.
            return State.Politics?.Relations?.FirstOrDefault(r => r != null && ((r.A == a && r.B == b) || (r.A == b && r.B == a)));
        }
        /// <summary>
        /// Equal or empty ids and pairs without a record give 0.
        /// </summary>
        public int ClanRelation(string a, string b) { return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) && a != b ? ClanRelationRecord(a, b)?.Value ?? 0 : 0; }
        public void AdjustClanRelation(string a, string b, int delta)
        {
            if (a == b || delta == 0 || !State.Clans.Contains(a) || !State.Clans.Contains(b) || State.Clans.Get(a).IsBandit || State.Clans.Get(b).IsBandit || State.Politics?.Relations == null) return;
            // The player's perk bonus applies only to gains.
            if (delta > 0 && (a == State.PlayerClanId || b == State.PlayerClanId)) delta += C.RelationPerkBonus();
            ClanRelationState record = ClanRelationRecord(a, b); int before = record != null ? record.Value : 0;
            // Long arithmetic avoids overflow before clamping to -100..100; e.g. 95 plus 10 gives
            // 100, and an unchanged value returns without touching state.
            int next = (int)Math.Max(-100L, Math.Min(100L, (long)before + delta)); if (before == next) return;
            // A new record stores the ordinally smaller id as A, so there is one record per pair;
            // records are created only when the value changes.
            if (record == null) { record = new ClanRelationState { A = string.CompareOrdinal(a, b) < 0 ? a : b, B = string.CompareOrdinal(a, b) < 0 ? b : a }; State.Politics.Relations.Add(record); }
            // Charm is trained by the gain after clamping, not by the requested delta.
            record.Value = next; if (next > before && (a == State.PlayerClanId || b == State.PlayerClanId)) C.TrainCharm(next - before); State.Touch();
        }
        public string ClanGiftReason(string targetClanId, long amount)
        {
            string shared = PlayerPoliticalActorReason(); if (shared.Length > 0) return shared;
            if (State.Politics == null || !State.Politics.Initialized) return "Clan relations are unavailable.";
            Clan target = State.Clans.Get(targetClanId); if (!LivingPoliticalClan(target) || target.Id == State.PlayerClanId) return "Pick another noble clan.";
            // Only these two gift sizes are accepted.
            if (amount != 100L && amount != 500L) return "Offer 100 or 500 denars.";
            if (State.PlayerClan.Gold < amount) return "You can't afford the gift.";
            // Refuses a gift that would overflow the target's gold.
            if (target.Gold < 0L || target.Gold > long.MaxValue - amount) return "This clan can't take the gift.";
            if (ClanRelation(State.PlayerClanId, target.Id) >= 100) return "They couldn't think better of you if they tried.";
            // A pair without a record counts as never gifted (-1).
            if ((ClanRelationRecord(State.PlayerClanId, target.Id)?.LastGiftDay ?? -1L) >= State.Clock.Day) return "You've already sent them a gift today.";
            // Both clans' factions must be free of diplomacy reservations.
            if (C.DiplomacyFactionReserved(State.FactionOf(State.PlayerClan)) || C.DiplomacyFactionReserved(State.FactionOf(target))) return "Wait for the fighting involving these factions to finish.";
            return "";
        }
        public CommandResult GiveClanGift(string targetClanId, long amount)
        {
            string reason = ClanGiftReason(targetClanId, amount); if (reason.Length > 0) return CommandResult.Fail(reason);
            Clan target = State.Clans.Require(targetClanId);
            State.Transact(State.PlayerClan, -amount, LedgerAccount.Other, "Gift to " + target.Name, false); State.Transact(target, amount, LedgerAccount.Other, "Gift from " + State.PlayerClan.Name, false);
            // 100 denars gives +2 and 500 gives +10 before perks; the gift day is stamped on the
            // pair's record after the adjustment.
            AdjustClanRelation(State.PlayerClanId, target.Id, amount == 100L ? 2 : 10); ClanRelationRecord(State.PlayerClanId, target.Id).LastGiftDay = State.Clock.Day;
            string text = "Sent " + amount + " denars to " + target.Name + ". Clan relation is now " + ClanRelation(State.PlayerClanId, target.Id) + ".";
            State.AddLog(LogCategory.Politics, text, State.PlayerClanId, target.Id); State.Touch(); return CommandResult.Success(text);
        }

        /// <summary>
        /// A missing or eliminated kingdom gives Balanced; a kingdom with no policy entry gives the
        /// enum's default value.
        /// </summary>
        public RealmPolicy RealmPolicyFor(string kingdomId) { Kingdom kingdom = State.Kingdoms.Get(kingdomId); if (kingdom == null || kingdom.IsEliminated) return RealmPolicy.Balanced; var policy = State.Politics?.KingdomPolicies?.FirstOrDefault(p => p.KingdomId == kingdomId)?.Policy; return policy.GetValueOrDefault(); }
        /// <summary>
        /// The policy is resolved through the settlement's owning clan to that clan's kingdom.
        /// </summary>
        internal RealmPolicy RealmPolicyAt(Settlement settlement) { return RealmPolicyFor(State.Clans.Get(settlement == null ? null : settlement.OwnerClanId)?.KingdomId); }
        /// <summary>
        /// LocalCharters lowers the factor to 0.9, WarLevy raises it to 1.15, and any other policy
        /// gives 1.0.
        /// </summary>
        public double RealmPolicyTaxFactor(Settlement settlement) { return RealmPolicyAt(settlement) == RealmPolicy.LocalCharters ? 0.9 : (RealmPolicyAt(settlement) == RealmPolicy.WarLevy ? 1.15 : 1.0); }
        /// <summary>
        /// LocalCharters adds 0.5 loyalty, WarLevy subtracts 0.5, and any other policy adds
        /// nothing.
        /// </summary>
        public double RealmPolicyLoyaltyChange(Settlement settlement) { return RealmPolicyAt(settlement) == RealmPolicy.LocalCharters ? 0.5 : (RealmPolicyAt(settlement) == RealmPolicy.WarLevy ? -0.5 : 0.0); }
    }
}
