/*
 * Handles clans changing kingdoms: the player ruler recruiting a clan, a council voting a clan
 * out, and clans seceding on their own. A recruitment is priced and checked as a quote;
 * RecruitClan builds a fresh quote and can require it to match one shown earlier. Expulsion and
 * secession both end in LeaveNpcKingdom. Every move writes a per-clan record whose cooldown blocks
 * the next move for seven days. EnsureClanAllegianceFields must run first, because recording
 * dereferences the records list without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class ClanAllegianceSystem
    {
        private readonly global::TabsBannerlord.Core.Campaign.Campaign C;
        internal ClanAllegianceSystem(global::TabsBannerlord.Core.Campaign.Campaign host) { C = host; }
        private CampaignState State => C.State;

        /// <summary>
        /// Fills in only the parts that are missing and touches state only when something changed.
        /// LastAiDay starts at the current day, so the first weekly AI pass comes seven days later.
        /// </summary>
        public void EnsureClanAllegianceFields()
        {
            bool changed = false;
            if (State.ClanAllegiance == null) { State.ClanAllegiance = new ClanAllegianceState(); changed = true; }
            if (State.ClanAllegiance.Records == null) { State.ClanAllegiance.Records = new List<ClanAllegianceRecord>(); changed = true; }
            if (!State.ClanAllegiance.Initialized) { State.ClanAllegiance.Initialized = true; State.ClanAllegiance.LastAiDay = State.Clock.Day; changed = true; }
            if (changed) State.Touch();
        }

        /// <summary>
        /// A clan with no record falls back to today and gets 0. With CooldownUntilDay 12 on day 9,
        /// the result is 3. A cooldown that has already passed gives 0, never a negative number.
        /// </summary>
        public long ClanAllegianceCooldown(string clanId)
        {
            long until = State.ClanAllegiance?.Records?.FirstOrDefault(r => r.ClanId == clanId)?.CooldownUntilDay ?? State.Clock.Day;
            return Math.Max(0L, until - State.Clock.Day);
        }

        /// <summary>
        /// Hideouts don't count as holdings. Ordinal Id order keeps HoldingIds stable, and the
        /// quote comparison needs that because it checks the list element by element.
        /// </summary>
        internal IEnumerable<Settlement> ClanAllegianceHoldings(string clanId)
        {
            return State.Settlements.Where(s => s.Type != SettlementType.Hideout && s.OwnerClanId == clanId)
                                    .OrderBy(s => s.Id, StringComparer.Ordinal);
        }

        /// <summary>
        /// The leader must exist and be able to fight, and must not be held by any party or
        /// settlement.
        /// </summary>
        internal bool FreeClanNegotiator(Clan clan)
        {
            Hero leader = State.Heroes.Get(clan?.LeaderHeroId);
            return C.LivingPoliticalClan(clan) && leader != null && leader.CanFight
                   && string.IsNullOrEmpty(leader.CaptorPartyId) && string.IsNullOrEmpty(leader.CaptorSettlementId);
        }

        internal bool IsRulingClan(Clan clan)
        {
            return clan != null && State.Kingdoms.Any(k => !k.IsEliminated && k.RulerClanId == clan.Id);
        }

        /// <summary>
        /// An empty string means the player may recruit. Court problems come first, then all three
        /// subsystems must be initialized. The player clan must also be serving as ruler of its own
        /// kingdom and be that kingdom's current ServiceRuler.
        /// </summary>
        internal string RecruitmentAuthorityReason()
        {
            string court = C.KingdomCourtReason();
            if (court.Length > 0) return court;
            if (State.ClanAllegiance == null || !State.ClanAllegiance.Initialized
                || State.Politics == null || !State.Politics.Initialized
                || State.Diplomacy == null || !State.Diplomacy.Initialized)
                return "Clan allegiance is unavailable.";
            if (State.ClanService.Kind != ClanServiceKind.Ruler
                || State.ClanService.KingdomId != State.PlayerClan.KingdomId
                || C.ServiceRuler(State.PlayerClan.KingdomId)?.Id != State.PlayerClanId)
                return "Only a ruler can offer vassalage.";
            return "";
        }

        public ClanRecruitmentQuote QuoteClanRecruitment(string targetClanId) => QuoteClanRecruitment(targetClanId, false, null);

        /// <summary>
        /// Prices and sides are filled in whenever the clan exists, even if the quote is refused.
        /// Gold is the payment override if given, otherwise 1000 plus 100 per castle and 500 per
        /// other holding, so a castle and one other holding cost 1600. Required relation is 10 for
        /// an independent clan. A kingdom clan needs 20 if landless or 30 if landed, plus half of
        /// any positive relation with its ruler.
        /// </summary>
        internal ClanRecruitmentQuote QuoteClanRecruitment(string targetClanId, bool ignoreRelation, long? payment)
        {
            var quote = new ClanRecruitmentQuote
            {
                ClanId = targetClanId ?? "", SponsorClanId = State.PlayerClanId,
                ToKingdomId = State.PlayerClan?.KingdomId ?? "", InfluenceCost = 20
            };
            Clan target = State.Clans.Get(targetClanId);
            if (target != null)
            {
                quote.LeaderHeroId = target.LeaderHeroId;
                quote.FromKingdomId = target.KingdomId;
                List<Settlement> holdings = ClanAllegianceHoldings(target.Id).ToList();
                quote.HoldingIds = holdings.Select(s => s.Id).ToList();
                quote.GoldCost = payment ?? 1000 + holdings.Sum(s => s.Type == SettlementType.Castle ? 100L : 500L);
                quote.CooldownDays = ClanAllegianceCooldown(target.Id);
                quote.Relation = C.ClanRelation(State.PlayerClanId, target.Id);
                Clan fromRuler = C.ServiceRuler(target.KingdomId);
                quote.RequiredRelation = string.IsNullOrEmpty(target.KingdomId) ? 10
                    : (holdings.Count == 0 ? 20 : 30) + Math.Max(0, C.ClanRelation(target.Id, fromRuler?.Id) / 2);
                // War starts only for a landed clan whose old kingdom exists, isn't eliminated,
                // isn't the player's kingdom and isn't already at war with it.
                quote.StartsWar = holdings.Count > 0
                    && State.Kingdoms.Get(target.KingdomId)?.IsEliminated == false
                    && target.KingdomId != quote.ToKingdomId
                    && !State.AtWar(target.KingdomId, quote.ToKingdomId);
                // Applies only to an independent clan at war with the player's kingdom. Recruiting
                // ends that war because ClearClanIndependentDiplomacy removes the clan's stances.
                quote.EndsWar = string.IsNullOrEmpty(target.KingdomId) && State.AtWar(target.Id, quote.ToKingdomId);
            }
            // If authority fails, that reason is returned and none of the checks below run.
            quote.Reason = RecruitmentAuthorityReason();
            if (quote.Reason.Length > 0) return quote;
            // The first failing check sets Reason and the later ones are skipped, so the order
            // decides which message the player sees. Relation, gold and influence are only checked
            // once the diplomatic checks pass. ignoreRelation and RecruitPersuaded each bypass
            // just the relation check.
            if (target == null || target.Id == State.PlayerClanId || target.IsPlayerClan || !FreeClanNegotiator(target))
                quote.Reason = "Pick a noble clan whose leader is fit and free.";
            else if (IsRulingClan(target))
                quote.Reason = "A ruling clan can't be recruited.";
            else if (target.KingdomId == quote.ToKingdomId)
                quote.Reason = "Already one of yours.";
            else if (!string.IsNullOrEmpty(target.KingdomId) && !State.Kingdoms.Contains(target.KingdomId))
                quote.Reason = "Can't tell where this clan stands right now.";
            else if (quote.CooldownDays > 0)
                quote.Reason = "This clan can't switch sides for another " + quote.CooldownDays + " days.";
            else if (C.DiplomacyFactionReserved(State.FactionOf(target)) || C.DiplomacyFactionReserved(quote.ToKingdomId)
                     || C.DiplomacyFactionReserved(target.Id))
                quote.Reason = "Wait for the fighting involving these factions to finish.";
            else if (string.IsNullOrEmpty(target.KingdomId)
                     && State.Diplomacy.Truces.Any(t => t.EndsDay > State.Clock.Day && (t.A == target.Id || t.B == target.Id)))
                quote.Reason = "Wait for this clan's truces to run out first.";
            else if (string.IsNullOrEmpty(target.KingdomId)
                     && State.Stances.Any(s => s.Stance == Stance.War
                         && ((s.A == target.Id && s.B != quote.ToKingdomId && C.KnownDiplomacyFaction(s.B))
                             || (s.B == target.Id && s.A != quote.ToKingdomId && C.KnownDiplomacyFaction(s.A)))))
                quote.Reason = "This clan has wars to settle first.";
            else if (quote.HoldingIds.Count > 0 && !string.IsNullOrEmpty(target.KingdomId)
                     && C.TruceDaysRemaining(target.KingdomId, quote.ToKingdomId) > 0)
                quote.Reason = "Taking this landed clan would break your truce with its kingdom.";
            else if (quote.StartsWar && C.Allied(target.KingdomId, quote.ToKingdomId))
                quote.Reason = "Taking this landed clan would break your alliance with its kingdom.";
            else if (quote.Relation < quote.RequiredRelation && !ignoreRelation && !C.RecruitPersuaded(target.Id))
                quote.Reason = "This clan requires " + quote.RequiredRelation + " relation with you (currently " + quote.Relation + ").";
            else if (State.PlayerClan.Gold < quote.GoldCost)
                quote.Reason = "Your clan needs " + quote.GoldCost + " denars for the signing payment.";
            else if (target.Gold < 0 || target.Gold > long.MaxValue - quote.GoldCost)
                quote.Reason = "This clan can't take the signing payment.";
            else if (double.IsNaN(State.PlayerClan.Influence) || double.IsInfinity(State.PlayerClan.Influence)
                     || State.PlayerClan.Influence < 20)
                quote.Reason = "Recruiting a clan costs " + 20 + " influence.";
            return quote;
        }

        /// <summary>
        /// Compares identity, sides, both costs, the war flags and HoldingIds in order. Relation,
        /// RequiredRelation and CooldownDays are not compared, so a relation change alone does not
        /// count as a changed offer. A null holdings list on either side counts as a mismatch.
        /// </summary>
        public bool ClanRecruitmentOfferMatches(ClanRecruitmentQuote expected, ClanRecruitmentQuote current)
        {
            return expected != null && current != null
                   && expected.ClanId == current.ClanId && expected.LeaderHeroId == current.LeaderHeroId
                   && expected.SponsorClanId == current.SponsorClanId
                   && expected.FromKingdomId == current.FromKingdomId && expected.ToKingdomId == current.ToKingdomId
                   && expected.GoldCost == current.GoldCost && expected.InfluenceCost == current.InfluenceCost
                   && expected.StartsWar == current.StartsWar && expected.EndsWar == current.EndsWar
                   && expected.HoldingIds != null && current.HoldingIds != null
                   && expected.HoldingIds.SequenceEqual(current.HoldingIds);
        }

        public CommandResult RecruitClan(string targetClanId, ClanRecruitmentQuote expectedQuote = null)
            => RecruitClan(targetClanId, expectedQuote, null);

        /// <summary>
        /// The quote is always rebuilt from current state, so an offer that has since become
        /// invalid fails here. The old ruler is looked up before KingdomId changes. Diplomacy is
        /// cleared before the clan joins, which is what ends an independent clan's war. The 20
        /// influence taken matches the quote's InfluenceCost. Relations move +10 with the player
        /// clan and -20 with the old ruler, if there is one.
        /// </summary>
        internal CommandResult RecruitClan(string targetClanId, ClanRecruitmentQuote expectedQuote, long? payment)
        {
            ClanRecruitmentQuote quote = QuoteClanRecruitment(targetClanId, false, payment);
            if (!quote.Ok) return CommandResult.Fail(quote.Reason);
            if (expectedQuote != null && !ClanRecruitmentOfferMatches(expectedQuote, quote))
                return CommandResult.Fail("The offer changed. Check it again.");
            Clan target = State.Clans.Require(targetClanId);
            Clan fromRuler = C.ServiceRuler(quote.FromKingdomId);
            State.Transact(State.PlayerClan, -quote.GoldCost, LedgerAccount.Other, "Signing payment to " + target.Name);
            State.Transact(target, quote.GoldCost, LedgerAccount.Other, "Vassalage signing payment from " + State.PlayerClan.Name);
            State.PlayerClan.Influence -= 20;
            ClearClanIndependentDiplomacy(target.Id);
            target.KingdomId = quote.ToKingdomId;
            target.Influence = 0;
            if (quote.StartsWar) State.SetStance(quote.FromKingdomId, quote.ToKingdomId, Stance.War);
            RecordClanAllegiance(target, quote.FromKingdomId, quote.SponsorClanId, ClanAllegianceChange.Recruited, quote.GoldCost);
            C.AdjustClanRelation(target.Id, State.PlayerClanId, 10);
            if (fromRuler != null) C.AdjustClanRelation(target.Id, fromRuler.Id, -20);
            string text = target.Name + " joined " + State.Kingdoms.Require(quote.ToKingdomId).Name
                          + ", keeping its holdings and warbands. " + quote.GoldCost + " denars changed hands; its influence in the old kingdom is gone."
                          + (quote.StartsWar ? " Its former kingdom is now at war with yours." : "")
                          + (quote.EndsWar ? " Its rebellion against your kingdom has ended." : "");
            State.AddLog(LogCategory.Politics, text, target.Id, quote.ToKingdomId, quote.FromKingdomId);
            C.OnDiplomacyChanged();
            C.Raise(CampaignEventKind.Info, text, false, target.Id, quote.ToKingdomId);
            State.Touch();
            return CommandResult.Success(text);
        }

        /// <summary>
        /// Removes every stance and truce in which the clan is either side, whatever the other
        /// party is.
        /// </summary>
        internal void ClearClanIndependentDiplomacy(string clanId)
        {
            State.Stances.RemoveAll(s => s.A == clanId || s.B == clanId);
            State.Diplomacy.Truces.RemoveAll(t => t.A == clanId || t.B == clanId);
        }

        /// <summary>
        /// Keeps one record per clan and overwrites it on each move. Each call restarts the
        /// seven-day cooldown. Departures pass no payment, so theirs is stored as 0.
        /// </summary>
        internal void RecordClanAllegiance(Clan clan, string former, string sponsor,
                                           ClanAllegianceChange kind, long payment = 0)
        {
            ClanAllegianceRecord record = State.ClanAllegiance.Records.FirstOrDefault(r => r.ClanId == clan.Id);
            if (record == null)
            {
                record = new ClanAllegianceRecord { ClanId = clan.Id };
                State.ClanAllegiance.Records.Add(record);
            }
            record.PreviousKingdomId = former;
            record.KingdomId = clan.KingdomId;
            record.SponsorClanId = sponsor;
            record.Kind = kind;
            record.ChangedDay = State.Clock.Day;
            record.CooldownUntilDay = State.Clock.Day + 7;
            record.SigningPayment = payment;
        }

        /// <summary>
        /// Returns the checks that can go stale between a vote and its application. An empty string
        /// means the move is still valid. Secession reuses these checks with the clan's current
        /// kingdom.
        /// </summary>
        public string ClanExpulsionStaleReason(string targetClanId, string kingdomId)
        {
            if (State.ClanAllegiance == null || !State.ClanAllegiance.Initialized) return "Clan allegiance is unavailable.";
            Clan ruler = C.ServiceRuler(kingdomId);
            if (!C.LivingPoliticalClan(ruler)) return "The kingdom has nobody in charge right now.";
            Clan target = State.Clans.Get(targetClanId);
            if (target == null || target.Id == State.PlayerClanId || target.IsPlayerClan || !FreeClanNegotiator(target))
                return "Pick a noble clan whose leader is fit and free.";
            if (target.KingdomId != kingdomId) return "This clan isn't in that kingdom any more.";
            if (IsRulingClan(target)) return "You can't expel the ruling clan.";
            long cooldown = ClanAllegianceCooldown(target.Id);
            return cooldown <= 0 ? "" : "This clan can't switch sides for another " + cooldown + " days.";
        }

        public string CouncilExpulsionReason(string targetClanId, string kingdomId)
        {
            string stale = ClanExpulsionStaleReason(targetClanId, kingdomId);
            if (stale.Length > 0) return stale;
            return C.DiplomacyFactionReserved(kingdomId) || C.DiplomacyFactionReserved(targetClanId)
                ? "Wait for the fighting involving these factions to finish." : "";
        }

        /// <summary>
        /// The decision must be listed in Politics.Decisions, be a resolved and passed expulsion,
        /// and still have the same ruler it was voted under. It also must not already be marked
        /// applied. The marker is added before the clan leaves, so the same decision can't be
        /// applied twice. Council members other than the target and the ruler lose 5 relation with
        /// the ruler.
        /// </summary>
        public CommandResult ApplyCouncilExpulsion(KingdomDecision decision)
        {
            if (decision == null || State.Politics?.Decisions.Contains(decision) != true
                || decision.Kind != KingdomDecisionKind.ClanExpulsion
                || decision.Status != KingdomDecisionStatus.Resolved || !decision.Passed
                || C.ServiceRuler(decision.KingdomId)?.Id != decision.RulerClanId
                || State.AppliedEventIds.Contains("politics.expulsion:" + decision.Id))
                return CommandResult.Fail("The council hasn't voted to expel them.");
            string reason = CouncilExpulsionReason(decision.TargetClanId, decision.KingdomId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Clan target = State.Clans.Require(decision.TargetClanId);
            State.AppliedEventIds.Add("politics.expulsion:" + decision.Id);
            List<Clan> others = C.CouncilMembers(decision.KingdomId).Where(c => c.Id != target.Id && c.Id != decision.RulerClanId).ToList();
            foreach (Clan council in others) C.AdjustClanRelation(council.Id, decision.RulerClanId, -5);
            return LeaveNpcKingdom(target, ClanAllegianceChange.Expelled);
        }

        /// <summary>
        /// A missing clan fails inside the stale check with the pick-a-clan message. Once that
        /// check passes, the ruler has been confirmed by LivingPoliticalClan. Relation must be -40
        /// or lower; at -39 the clan stays.
        /// </summary>
        public string ClanDefectionReason(string clanId)
        {
            Clan clan = State.Clans.Get(clanId);
            string stale = ClanExpulsionStaleReason(clanId, clan?.KingdomId ?? "");
            if (stale.Length > 0) return stale;
            Clan ruler = C.ServiceRuler(clan.KingdomId);
            if (C.ClanRelation(clan.Id, ruler.Id) > -40) return "Clans consider secession only at -40 relation or worse with their ruler.";
            return C.DiplomacyFactionReserved(clan.KingdomId) || C.DiplomacyFactionReserved(clan.Id)
                ? "The clan will see its kingdom's fights through before thinking of leaving." : "";
        }

        /// <summary>
        /// The old kingdom and its ruler are read before KingdomId is cleared, because both are
        /// needed afterwards. A landed clan ends at war with its old kingdom, a landless one at
        /// peace. Expulsion costs 30 relation with the ruler, secession 10. Raise gets true only
        /// when the player's clan belongs to the old kingdom.
        /// </summary>
        internal CommandResult LeaveNpcKingdom(Clan clan, ClanAllegianceChange kind)
        {
            string oldId = clan.KingdomId;
            Clan ruler = C.ServiceRuler(oldId);
            bool hadLand = ClanAllegianceHoldings(clan.Id).Any();
            ClearClanIndependentDiplomacy(clan.Id);
            clan.KingdomId = "";
            clan.Influence = 0;
            State.SetStance(clan.Id, oldId, hadLand ? Stance.War : Stance.Peace);
            RecordClanAllegiance(clan, oldId, ruler.Id, kind);
            C.AdjustClanRelation(clan.Id, ruler.Id, kind == ClanAllegianceChange.Expelled ? -30 : -10);
            string text = clan.Name + (kind == ClanAllegianceChange.Expelled ? " was expelled from " : " seceded from ")
                          + State.Kingdoms.Require(oldId).Name + ", keeping its people and holdings. "
                          + (hadLand ? "It kept its land, so now it's at war with its old kingdom." : "Having no land, the clan left in peace.");
            State.AddLog(LogCategory.Politics, text, clan.Id, oldId);
            C.OnDiplomacyChanged();
            C.Raise(CampaignEventKind.Warning, text, State.PlayerClan?.KingdomId == oldId, clan.Id, oldId);
            State.Touch();
            return CommandResult.Success(text);
        }

        /// <summary>
        /// Runs at most once every seven days: with LastAiDay 10, day 16 is skipped and day 17
        /// runs. LastAiDay moves forward even when nobody leaves. At most one clan secedes per
        /// pass, the first eligible one in ordinal Id order.
        /// </summary>
        public void DailyClanAllegiance()
        {
            ClanAllegianceState state = State.ClanAllegiance;
            if (state == null || !state.Initialized || State.Clock.Day - state.LastAiDay < 7) return;
            state.LastAiDay = State.Clock.Day;
            State.Touch();
            foreach (Clan clan in State.Clans.OrderBy(c => c.Id, StringComparer.Ordinal))
                if (ClanDefectionReason(clan.Id).Length == 0) { LeaveNpcKingdom(clan, ClanAllegianceChange.Seceded); break; }
        }

    }
}
