/*
 * Keeps the campaign's diplomatic agreements (alliances, trade agreements and tribute) and calls
 * to war, and scores how willing a realm is to accept each. Player commands use a quote-then-act
 * pattern: a Quote or Offers method runs every check and decides acceptance. The matching command
 * recomputes that quote and acts only when it is Ok; peace, alliances and trade also need
 * acceptance, while a refused call to war is still recorded. All data lives in the shared state's
 * Diplomacy lists, stances and clan purses, reached through the host campaign, and several methods
 * dereference those lists directly, so EnsurePactFields has to run first on state that may lack
 * them. DailyPacts is the day tick: it expires or pays agreements and expires unanswered calls.
 * Once every seven days it runs AiPacts, which lets AI kingdoms call allies to war and sign new
 * pacts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.Campaign {
/// <summary>PEACE TALKS, ALLIANCES, TRIBUTE AND CALLS TO WAR.
///
///This completes the diplomatic system: peace can carry tribute, the other side
///can say no, alliances and trade agreements are useful, and allied AI realms call each other to war.</summary>
internal sealed class PactsSystem {
    /// <summary>
    /// The host campaign; every state read and every helper for names, strength, relations, truces
    /// and announcements goes through it.
    /// </summary>
    private readonly global::TabsBannerlord.Core.Campaign.Campaign C;

    internal PactsSystem(global::TabsBannerlord.Core.Campaign.Campaign host) { C = host; }

    /// <summary>
    /// Read through the host on each access rather than cached, so it follows whatever state the
    /// host currently holds.
    /// </summary>
    CampaignState State { get { return C.State; } }

    /// <summary>
    /// Fills in pact lists missing from the loaded state and reports through changed whether
    /// anything was written. A negative LastPactAiDay is reset to today, so the weekly AI pass
    /// first runs seven days later rather than on the next tick.
    /// </summary>
    internal void EnsurePactFields(ref bool changed) {
        DiplomacyState data = this.State.Diplomacy;
        if (data.Agreements == null) { data.Agreements = new List<DiplomaticAgreement>(); changed = true; }
        if (data.Calls == null) { data.Calls = new List<CallToWarRequest>(); changed = true; }
        if (data.Captures == null) { data.Captures = new List<WarCapture>(); changed = true; }
        if (data.PendingElections == null) { data.PendingElections = new List<string>(); changed = true; }
        if (data.LastPactAiDay < 0) { data.LastPactAiDay = this.State.Clock.Day; changed = true; }
    }

    /// <summary>
    /// Agreements whose EndsDay is still after today; one ending today already counts as gone,
    /// matching DailyPacts, which removes it when EndsDay &lt;= today. Null entries are skipped,
    /// and null diplomacy data or a null list gives an empty sequence. The query is lazy, so each
    /// enumeration reads the current list and clock.
    /// </summary>
    internal IEnumerable<DiplomaticAgreement> LiveAgreements {
        get {
            return this.State.Diplomacy?.Agreements?.Where(
                (DiplomaticAgreement a) => a != null && a.EndsDay > this.State.Clock.Day)
                ?? Enumerable.Empty<DiplomaticAgreement>();
        }
    }

    /// <summary>
    /// Matches an agreement to a pair regardless of order, so callers need not know that
    /// AddAgreement stores the ordinally smaller id in A.
    /// </summary>
    internal static bool Pair(DiplomaticAgreement x, string a, string b) {
        return (x.A == a && x.B == b) || (x.A == b && x.B == a);
    }

    /// <summary>
    /// A faction is never its own ally, even if a self-pair record existed.
    /// </summary>
    public bool Allied(string a, string b) {
        return a != b && LiveAgreements.Any((DiplomaticAgreement x) => x.Kind == AgreementKind.Alliance && Pair(x, a, b));
    }

    public bool HasTradeAgreement(string a, string b) {
        return a != b && LiveAgreements.Any((DiplomaticAgreement x) =>
            x.Kind == AgreementKind.TradeAgreement && Pair(x, a, b));
    }

    /// <summary>
    /// Returns the first live tribute for the pair in either direction, or null; PayerFactionId on
    /// the result tells which side pays.
    /// </summary>
    public DiplomaticAgreement TributeBetween(string a, string b) {
        return LiveAgreements.FirstOrDefault((DiplomaticAgreement x) => x.Kind == AgreementKind.Tribute && Pair(x, a, b));
    }

    /// <summary>
    /// Sorted by kind and then by ordinal id, so listings come out in a stable order.
    /// </summary>
    public List<DiplomaticAgreement> AgreementsOf(string faction) {
        return LiveAgreements
            .Where((DiplomaticAgreement x) => x.A == faction || x.B == faction)
            .OrderBy((DiplomaticAgreement x) => x.Kind).ThenBy((DiplomaticAgreement x) => x.Id, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Distinct guards against two live alliances for the same pair; ordinal sorting keeps the AI's
    /// walk over allies deterministic.
    /// </summary>
    public List<string> AlliesOf(string faction) {
        return LiveAgreements
            .Where((DiplomaticAgreement x) => x.Kind == AgreementKind.Alliance && (x.A == faction || x.B == faction))
            .Select((DiplomaticAgreement x) => x.A == faction ? x.B : x.A)
            .Distinct().OrderBy((string x) => x, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Oldest first; returns an empty list when the diplomacy data or its call list is null.
    /// </summary>
    public List<CallToWarRequest> PendingCallsTo(string faction) {
        return this.State.Diplomacy?.Calls?
            .Where((CallToWarRequest c) => c.AllyFactionId == faction && c.Status == CallToWarStatus.Pending)
            .OrderBy((CallToWarRequest c) => c.CreatedDay).ToList() ?? new List<CallToWarRequest>();
    }

    /// <summary>
    /// Finds the clan whose gold and relations stand for a faction. For a kingdom this is its
    /// living ruler clan from the host, possibly null. A clan counts only as an independent
    /// faction: eliminated, bandit or kingdom-member clans and unknown ids give null. Callers then
    /// skip payments and treat relation bonds as 0.
    /// </summary>
    internal Clan FactionPurse(string faction) {
        if (this.State.Kingdoms.Get(faction) != null) { return C.LivingDiplomacyRuler(faction); }
        Clan clan = this.State.Clans.Get(faction);
        return clan == null || clan.IsEliminated || clan.IsBandit || !string.IsNullOrEmpty(clan.KingdomId) ? null : clan;
    }

    /// <summary>
    /// A kingdom's strength comes from the host. Otherwise the id is treated as a clan: the
    /// strength of its lord and player parties plus the healthy garrison troops of its towns and
    /// castles, each weighted by unit power. An unknown id yields 0.
    /// </summary>
    public double FactionStrength(string faction) {
        if (this.State.Kingdoms.Get(faction) != null) { return C.KingdomMilitaryStrength(faction); }
        double total = this.State.ActiveParties
            .Where((Party p) => (p.Kind == PartyKind.Lord || p.Kind == PartyKind.Player) && p.ClanId == faction).Sum(C.PartyStrength);
        foreach (Settlement s in this.State.Settlements.Where(
            (Settlement s) => (s.Type == SettlementType.Town || s.Type == SettlementType.Castle) && s.OwnerClanId == faction)) {
            total += s.Garrison.Stacks.Sum((TroopStack x) => x.Healthy * C.UnitPower(x.UnitId));
        }
        return total;
    }

    /// <summary>
    /// Counts wars the faction fights against anyone but except, ignoring stances whose other side
    /// is no longer a known faction.
    /// </summary>
    internal int OtherWars(string faction, string except) {
        return this.State.Stances.Count((StanceRecord s) => s.Stance == Stance.War &&
            ((s.A == faction && s.B != except && C.KnownDiplomacyFaction(s.B)) ||
             (s.B == faction && s.A != except && C.KnownDiplomacyFaction(s.A))));
    }

    /// <summary>
    /// Score in [-1, 1] of how well a is doing against b. The strength share contributes up to 0.7
    /// and each net town capture since the war began adds 0.15. Example: strengths 300 and 100 give
    /// (300-100)/400 = 0.5, times 0.7 = 0.35; two captures by a and none by b add 0.3, for 0.65.
    /// </summary>
    public double WarAdvantage(string a, string b) {
        double sa = FactionStrength(a), sb = FactionStrength(b);
        // Guards the division when both strengths are zero.
        double military = sa + sb <= 0 ? 0 : (sa - sb) / (sa + sb);
        // Converts the stance's start minute into a day to compare with capture days; with no
        // stance record this is day 0, so every stored capture between them counts.
        long since = (this.State.FindStance(a, b)?.SinceMinute ?? 0) / 1440L;
        int captorCount = this.State.Diplomacy?.Captures?.Count(
            (WarCapture c) => c.CaptorFactionId == a && c.LoserFactionId == b && c.Day >= since) ?? 0;
        int loserCount = this.State.Diplomacy?.Captures?.Count(
            (WarCapture c) => c.CaptorFactionId == b && c.LoserFactionId == a && c.Day >= since) ?? 0;
        // Clamped so that a run of captures cannot push the score past ±1.
        return Math.Max(-1, Math.Min(1, military * 0.7 + (captorCount - loserCount) * 0.15));
    }

    /// <summary>Remembering, by calendar day, who took which town from whom.</summary>
    internal void RecordWarCapture(string captorFaction, string loserFaction, string settlementId) {
        // Drops the record when the capture list is missing, a side is empty or a faction takes
        // from itself; a null settlement id is stored as empty.
        if (this.State.Diplomacy?.Captures == null || string.IsNullOrEmpty(captorFaction) ||
            string.IsNullOrEmpty(loserFaction) || captorFaction == loserFaction) { return; }
        this.State.Diplomacy.Captures.Add(new WarCapture {
            CaptorFactionId = captorFaction, LoserFactionId = loserFaction,
            SettlementId = settlementId ?? "", Day = this.State.Clock.Day
        });
        this.State.Touch();
    }

    /// <summary>
    /// Drops captures in both directions, so a later war between the pair starts with an even tally
    /// in WarAdvantage.
    /// </summary>
    internal void ClearWarCaptures(string a, string b) {
        this.State.Diplomacy?.Captures?.RemoveAll((WarCapture c) =>
            (c.CaptorFactionId == a && c.LoserFactionId == b) || (c.CaptorFactionId == b && c.LoserFactionId == a));
    }

    /// <summary>
    /// Example: advantage -0.37 gives 37 / 5 = 7.4, rounded to 7, so 35 a day; 0.05 gives 5, raised
    /// to the minimum of 10. The sign is dropped, so paying and demanding use the same figure.
    /// Math.Round rounds exact halves to even.
    /// </summary>
    internal long TributeFor(double advantage) {
        return Math.Max(10L, Math.Min(100L, (long)Math.Round(Math.Abs(advantage) * 100 / 5.0) * 5L)); // 10..100 denars/day, 5-denar steps
    }

    /// <summary>
    /// How ready faction is to make peace with other: its own disadvantage, plus war length in days
    /// over 150 capped at 0.4 (reached at 60 days), plus 0.15 for each other war. With no stance
    /// the length term is 0. Example: advantage -0.2, a 30-day war and one other war give 0.2 + 0.2
    /// + 0.15 = 0.55.
    /// </summary>
    internal double PeaceWillingness(string faction, string other) {
        StanceRecord stance = this.State.FindStance(faction, other);
        double war = stance == null ? 0
            : Math.Max(0, (this.State.Clock.Minute - stance.SinceMinute) / 1440.0);
        return -WarAdvantage(faction, other) + Math.Min(0.4, war / 150.0) + 0.15 * OtherWars(faction, other);
    }

    /// <summary>
    /// Builds the three peace terms the player could offer, each with acceptance already decided.
    /// Advantage is measured from the player's side to size the tribute, while willingness is
    /// measured from the target's side. Acceptance thresholds are 0.1 for white peace, -0.25 for
    /// the player paying and 0.35 for the player demanding. When a reason blocks the talks,
    /// advantage and willingness stay 0, so the offers still carry the minimum tribute of 10 but
    /// are blocked by their Reason.
    /// </summary>
    public List<PeaceOffer> PeaceOffers(string targetKingdomId) {
        string reason = C.PlayerDiplomacyReason(targetKingdomId);
        string own = this.State.FactionOf(this.State.PlayerClan);
        if (reason.Length == 0 && !this.State.AtWar(own, targetKingdomId)) { reason = "You are already at peace with this kingdom."; }

        double advantage = reason.Length == 0 ? WarAdvantage(own, targetKingdomId) : 0;
        long amount = TributeFor(advantage);
        double willingness = reason.Length == 0 ? PeaceWillingness(targetKingdomId, own) : 0;
        var offers = new List<PeaceOffer> {
            new PeaceOffer {
                Kind = PeaceTermKind.WhitePeace, Days = 0, Reason = reason,
                Accepted = willingness >= 0.1,
                Why = willingness >= 0.1 ? "They are ready to end the war as it stands." : "They think the war still favours them."
            },
            new PeaceOffer {
                Kind = PeaceTermKind.PayTribute, DailyTribute = amount, Days = 28, Reason = reason,
                Accepted = willingness >= -0.25,
                Why = willingness >= -0.25 ? "Your tribute would buy their peace." : "They expect to win more than your tribute."
            },
            new PeaceOffer {
                Kind = PeaceTermKind.DemandTribute, DailyTribute = amount, Days = 28, Reason = reason,
                Accepted = willingness >= 0.35,
                Why = willingness >= 0.35 ? "They are losing badly enough to pay." : "They are not losing badly enough to pay you."
            }
        };
        if (reason.Length == 0) {
            // To offer to pay tribute, the player must hold three days of it up front; only the
            // PayTribute offer is affected.
            if (this.State.PlayerClan.Gold < (long)(amount * 3)) { offers[1].Reason = "Your treasury cannot keep up a tribute of " + amount + " a day."; }
            // Refuses every offer when adding the 28-day tribute length to today would overflow
            // the day counter used by AddAgreement.
            if (this.State.Clock.Day > long.MaxValue - Math.Max(28, 7)) {
                foreach (PeaceOffer o in offers) { o.Reason = "Terms cannot be recorded at this date."; }
            }
        }
        return offers;
    }

    /// <summary>
    /// Recomputes the offers instead of trusting an earlier quote, so terms and acceptance match
    /// the current state.
    /// </summary>
    public CommandResult NegotiatePeace(string targetKingdomId, PeaceTermKind kind) {
        PeaceOffer offer = PeaceOffers(targetKingdomId).FirstOrDefault((PeaceOffer o) => o.Kind == kind);
        if (offer == null) { return CommandResult.Fail("Unknown terms."); }
        if (!offer.Ok) { return CommandResult.Fail(offer.Reason); }
        if (!offer.Accepted) { return CommandResult.Fail(C.DiplomacyFactionName(targetKingdomId) + " refuses: " + offer.Why); }
        string own = this.State.FactionOf(this.State.PlayerClan);
        // WhitePeace passes an empty payer, which MakeNegotiatedPeace takes to mean no tribute.
        string text = MakeNegotiatedPeace(own, targetKingdomId,
            kind == PeaceTermKind.PayTribute ? own : kind == PeaceTermKind.DemandTribute ? targetKingdomId : "", offer.DailyTribute);
        C.TrainDiplomacy(80);
        return CommandResult.Success(text);
    }

    /// <summary>
    /// Shared peace path: sets the stance, adds a truce and clears the pair's capture history. It
    /// drops any old tribute between them before adding a new one, so this path never leaves two
    /// tributes for a pair. The new tribute runs 28 days and DailyPacts collects it. Returns the
    /// announcement that is also published through FinishDiplomacyChange.
    /// </summary>
    internal string MakeNegotiatedPeace(string a, string b, string payer, long dailyTribute) {
        this.State.SetStance(a, b, Stance.Peace);
        C.AddDiplomacyTruce(a, b, "", "", 0);
        ClearWarCaptures(a, b);
        this.State.Diplomacy.Agreements.RemoveAll((DiplomaticAgreement x) => x.Kind == AgreementKind.Tribute && Pair(x, a, b));
        string text = C.DiplomacyFactionName(a) + " and " + C.DiplomacyFactionName(b) + " made peace";
        if (!string.IsNullOrEmpty(payer) && dailyTribute > 0) {
            string recipient = payer == a ? b : a;
            AddAgreement(AgreementKind.Tribute, a, b, 28, payer, recipient, dailyTribute);
            text += "; " + C.DiplomacyFactionName(payer) + " pays " + C.DiplomacyFactionName(recipient) + " " + dailyTribute +
                " denars a day for " + 28 + " days";
        }
        text += ". A " + 7 + "-day truce was signed.";
        C.FinishDiplomacyChange(a, b, text);
        return text;
    }

    /// <summary>
    /// Allocates ids until one is unused in the list, stores the pair in ordinal order so A is the
    /// smaller id, and keeps the list sorted by ordinal id. EndsDay is today plus days, so a 28-day
    /// agreement signed on day 100 is live through day 127 and removed on day 128.
    /// </summary>
    internal DiplomaticAgreement AddAgreement(AgreementKind kind, string a, string b, int days,
        string payer = "", string recipient = "", long daily = 0) {
        string id;
        do { id = this.State.Ids.Allocate("pact"); } while (this.State.Diplomacy.Agreements.Any((DiplomaticAgreement x) => x.Id == id));
        var agreement = new DiplomaticAgreement {
            Id = id, Kind = kind,
            A = string.CompareOrdinal(a, b) < 0 ? a : b,
            B = string.CompareOrdinal(a, b) < 0 ? b : a,
            SignedDay = this.State.Clock.Day, EndsDay = this.State.Clock.Day + days,
            PayerFactionId = payer ?? "", RecipientFactionId = recipient ?? "", DailyAmount = daily
        };
        this.State.Diplomacy.Agreements.Add(agreement);
        this.State.Diplomacy.Agreements.Sort((DiplomaticAgreement x, DiplomaticAgreement y) => string.CompareOrdinal(x.Id, y.Id));
        this.State.Touch();
        return agreement;
    }

    /// <summary>
    /// Signing pacts needs the player's general diplomacy check to pass and the player's faction to
    /// be a kingdom; an independent clan is refused.
    /// </summary>
    internal string PlayerSovereignReason(string targetKingdomId) {
        string reason = C.PlayerDiplomacyReason(targetKingdomId);
        if (reason.Length > 0) { return reason; }
        return this.State.Kingdoms.Get(this.State.FactionOf(this.State.PlayerClan)) != null ? "" : "Only a kingdom can sign this: found or rule one first.";
    }

    /// <summary>
    /// Scores, from faction's side, how much it wants an alliance with other, and sets a reason in
    /// why. Hard refusals return -9 so they fail any threshold. Each shared enemy adds 0.6, the
    /// rulers' relation adds relation/100, a partner at least 80% as strong adds 0.2, and having no
    /// war costs 0.3. Example: one shared enemy, relation 10 and a comparable partner give 0.6 +
    /// 0.1 + 0.2 = 0.9.
    /// </summary>
    internal double AllianceInterest(string faction, string other, out string why) {
        why = "";
        if (Allied(faction, other)) { why = "They are already allies."; return -9; }
        if (this.State.AtWar(faction, other)) { why = "You are at war."; return -9; }
        // Caps each faction at two allies; only faction is checked here, so callers test the other
        // side separately.
        if (AlliesOf(faction).Count >= 2) { why = "They already have " + 2 + " allies."; return -9; }
        if (AlliesOf(faction).Any((string ally) => this.State.AtWar(ally, other))) { why = "They are allied to your enemy."; return -9; }
        var enemies = this.State.Stances.Where((StanceRecord s) => s.Stance == Stance.War && (s.A == faction || s.B == faction))
            .Select((StanceRecord s) => s.A == faction ? s.B : s.A).Where(C.KnownDiplomacyFaction).ToList();
        int shared = enemies.Count((string e) => this.State.AtWar(other, e));
        Clan purse = FactionPurse(faction), theirPurse = FactionPurse(other);
        double bond = purse == null || theirPurse == null ? 0 : C.ClanRelation(purse.Id, theirPurse.Id) / 100.0;
        double humblesYouBonus = FactionStrength(other) >= FactionStrength(faction) * 0.8 ? 0.2 : 0;
        double score = shared * 0.6 + bond + humblesYouBonus - (enemies.Count == 0 ? 0.3 : 0);
        why = shared > 0 ? "You share " + shared + (shared == 1 ? " enemy." : " enemies.")
            : bond < 0 ? "Its ruler dislikes yours." : enemies.Count == 0 ? "They have no war that an ally would help with." : "You share no enemy.";
        // Replaces the reason only when a shared enemy exists and the score reaches 0.5; other
        // passing scores keep the earlier text.
        if (score >= 0.5 && shared > 0) { why = "You share " + shared + (shared == 1 ? " enemy" : " enemies") + " and they welcome a strong friend."; }
        return score;
    }

    /// <summary>
    /// Trade scoring from faction's side: a base of 0.4 plus relation/100, minus 0.5 when one of
    /// faction's allies is at war with other. Both realms must own a town through one of their
    /// clans. Example: relation -30 gives 0.1, below the 0.2 that the player quote requires.
    /// </summary>
    internal double TradeInterest(string faction, string other, out string why) {
        why = "";
        if (this.State.AtWar(faction, other)) { why = "You are at war."; return -9; }
        if (HasTradeAgreement(faction, other)) { why = "They already trade freely with you."; return -9; }
        bool bothHaveTowns = this.State.Settlements.Any((Settlement s) =>
            s.Type == SettlementType.Town && this.State.FactionOf(this.State.Clans.Get(s.OwnerClanId)) == faction) &&
            this.State.Settlements.Any((Settlement s) => s.Type == SettlementType.Town &&
            this.State.FactionOf(this.State.Clans.Get(s.OwnerClanId)) == other);
        if (!bothHaveTowns) { why = "Both realms need towns to trade."; return -9; }
        Clan purse = FactionPurse(faction), theirPurse = FactionPurse(other);
        double bond = purse == null || theirPurse == null ? 0 : C.ClanRelation(purse.Id, theirPurse.Id) / 100.0;
        double score = 0.4 + bond - (AlliesOf(faction).Any((string ally) => this.State.AtWar(ally, other)) ? 0.5 : 0);
        why = score >= 0.2 ? "Their merchants would welcome it." : "Relations are too poor for open trade.";
        return score;
    }

    /// <summary>
    /// Runs the player-side checks, then asks the target's AllianceInterest about the player's
    /// realm. Accepted needs 0.5, lower than the 0.6 that two AI kingdoms need from each other. The
    /// quote object is named reason, and its Reason field serves as the failure gate.
    /// </summary>
    public PactQuote QuoteAlliance(string targetKingdomId) {
        var reason = new PactQuote { Reason = PlayerSovereignReason(targetKingdomId) };
        if (!reason.Ok) { return reason; }
        string own = this.State.FactionOf(this.State.PlayerClan);
        if (Allied(own, targetKingdomId)) { reason.Reason = "You are already allies."; return reason; }
        if (this.State.AtWar(own, targetKingdomId)) { reason.Reason = "Make peace first."; return reason; }
        if (AlliesOf(own).Count >= 2) { reason.Reason = "Your realm already has " + 2 + " allies."; return reason; }
        if (AlliesOf(own).Any((string ally) => this.State.AtWar(ally, targetKingdomId))) { reason.Reason = "One of your allies is at war with them."; return reason; }
        reason.Accepted = AllianceInterest(targetKingdomId, own, out reason.Why) >= 0.5;
        return reason;
    }
    /// <summary>
    /// Signs only an Ok and accepted quote; the alliance runs 84 days and 80 is passed to
    /// TrainDiplomacy.
    /// </summary>
    public CommandResult ProposeAlliance(string targetKingdomId) {
        PactQuote offer = QuoteAlliance(targetKingdomId);
        if (!offer.Ok) { return CommandResult.Fail(offer.Reason); }
        if (!offer.Accepted) { return CommandResult.Fail(C.DiplomacyFactionName(targetKingdomId) + " declines: " + offer.Why); }
        string own = this.State.FactionOf(this.State.PlayerClan);
        AddAgreement(AgreementKind.Alliance, own, targetKingdomId, 84);
        string text = C.DiplomacyFactionName(own) + " and " + C.DiplomacyFactionName(targetKingdomId) +
            " swore an alliance for " + 84 + " days.";
        C.FinishDiplomacyChange(own, targetKingdomId, text);
        C.TrainDiplomacy(80);
        return CommandResult.Success(text);
    }

    /// <summary>
    /// Like QuoteAlliance but for trade, with the target's TradeInterest needing 0.2.
    /// </summary>
    public PactQuote QuoteTradeAgreement(string targetKingdomId) {
        var reason = new PactQuote { Reason = PlayerSovereignReason(targetKingdomId) };
        if (!reason.Ok) { return reason; }
        string own = this.State.FactionOf(this.State.PlayerClan);
        if (HasTradeAgreement(own, targetKingdomId)) { reason.Reason = "You already have a trade agreement."; return reason; }
        if (this.State.AtWar(own, targetKingdomId)) { reason.Reason = "Make peace first."; return reason; }
        reason.Accepted = TradeInterest(targetKingdomId, own, out reason.Why) >= 0.2;
        return reason;
    }
    /// <summary>
    /// Signs an 84-day trade agreement only when the quote is Ok and accepted.
    /// </summary>
    public CommandResult ProposeTradeAgreement(string targetKingdomId) {
        PactQuote offer = QuoteTradeAgreement(targetKingdomId);
        if (!offer.Ok) { return CommandResult.Fail(offer.Reason); }
        if (!offer.Accepted) { return CommandResult.Fail(C.DiplomacyFactionName(targetKingdomId) + " declines: " + offer.Why); }
        string own = this.State.FactionOf(this.State.PlayerClan);
        AddAgreement(AgreementKind.TradeAgreement, own, targetKingdomId, 84);
        string text = C.DiplomacyFactionName(own) + " and " + C.DiplomacyFactionName(targetKingdomId) +
            " signed a trade agreement for " + 84 + " days.";
        C.FinishDiplomacyChange(own, targetKingdomId, text);
        C.TrainDiplomacy(80);
        return CommandResult.Success(text);
    }

    /// <summary>
    /// Adds 0.2 to a town's forecast for each live trade agreement of its owner's faction; other
    /// settlement types and towns whose owner has no faction get nothing.
    /// </summary>
    internal void AddPactProsperity(StatForecast f, Settlement s) {
        if (s == null || s.Type != SettlementType.Town) { return; }
        string faction = this.State.FactionOf(this.State.Clans.Get(s.OwnerClanId));
        if (string.IsNullOrEmpty(faction)) { return; }
        foreach (DiplomaticAgreement agreement in LiveAgreements.Where((DiplomaticAgreement x) =>
            x.Kind == AgreementKind.TradeAgreement && (x.A == faction || x.B == faction))) {
            f.Add("Trade agreement with " + C.DiplomacyFactionName(agreement.A == faction ? agreement.B : agreement.A), 0.2);
        }
    }

    /// <summary>
    /// Scores whether ally will join caller's war on enemy. The ally ruler's dislike of the enemy
    /// ruler adds -relation/100, and odds add (combined/enemy - 1.2) × 0.4, clamped to ±0.5, with
    /// enemy strength floored at 1. Each 2000 denars of payment adds 1 and each other war of the
    /// ally costs 0.3. Example: combined 600 against 300 gives 0.32, and 400 denars add 0.2, for
    /// 0.52, above the 0.2 both callers require.
    /// </summary>
    internal double CallToWarInterest(string ally, string caller, string enemy, long payment, out string why) {
        Clan purse = FactionPurse(ally), theirPurse = FactionPurse(enemy);
        double bond = purse == null || theirPurse == null ? 0 : -C.ClanRelation(purse.Id, theirPurse.Id) / 100.0;
        double combined = FactionStrength(ally) + FactionStrength(caller), target = Math.Max(1, FactionStrength(enemy));
        double odds = Math.Max(-0.5, Math.Min(0.5, (combined / target - 1.2) * 0.4));
        double score = bond + odds + payment / 2000.0 - OtherWars(ally, enemy) * 0.3;
        why = score >= 0.2 ? (payment > 0 ? "The gold and the odds persuade them." : "They like the odds.")
            : odds < 0 ? "They fear the enemy is too strong." : OtherWars(ally, enemy) > 0 ? "They have wars enough of their own." : "It is not worth it to them.";
        return score;
    }

    /// <summary>
    /// Returns the first blocking reason, or empty when the call may be made. A call to the same
    /// ally about the same enemy is refused while one is pending or for 14 days after its creation,
    /// whatever its answer.
    /// </summary>
    internal string CallToWarReason(string caller, string ally, string enemy) {
        if (!Allied(caller, ally)) { return C.DiplomacyFactionName(ally) + " is not your ally."; }
        if (!this.State.AtWar(caller, enemy)) { return "You are not at war with " + C.DiplomacyFactionName(enemy) + "."; }
        if (this.State.AtWar(ally, enemy)) { return C.DiplomacyFactionName(ally) + " is already at war with them."; }
        if (Allied(ally, enemy)) { return C.DiplomacyFactionName(ally) + " is allied with them."; }
        long truce = C.TruceDaysRemaining(ally, enemy);
        if (truce > 0) { return C.DiplomacyFactionName(ally) + " has a truce with them for " + truce + " more days."; }
        if (this.State.Diplomacy.Calls.Any((CallToWarRequest c) => c.CallerFactionId == caller && c.AllyFactionId == ally &&
            c.EnemyFactionId == enemy && (c.Status == CallToWarStatus.Pending || this.State.Clock.Day - c.CreatedDay < 14)))
        { return "You asked them recently."; }
        if (C.DiplomacyFactionReserved(ally) || C.DiplomacyFactionReserved(enemy)) { return "Wait for their battles to finish."; }
        return "";
    }

    /// <summary>
    /// Each check runs only while the quote is still Ok, so Reason holds the first failure.
    /// Negative payments and payments above the player clan's gold are refused, and the ally needs
    /// a purse to receive the gold; AnswerCall later draws it from the caller faction's purse.
    /// </summary>
    public PactQuote QuoteCallToWar(string allyId, string enemyId, long payment) {
        string caller = this.State.FactionOf(this.State.PlayerClan);
        var offer = new PactQuote { Payment = payment, Reason = PlayerSovereignReason(allyId) };
        if (offer.Ok) { offer.Reason = CallToWarReason(caller, allyId, enemyId); }
        if (offer.Ok && (payment < 0 || this.State.PlayerClan.Gold < payment)) { offer.Reason = "Your clan cannot pay " + payment + " denars."; }
        if (offer.Ok && FactionPurse(allyId) == null) { offer.Reason = "They have no ruler to receive it."; }
        if (offer.Ok) { offer.Accepted = CallToWarInterest(allyId, caller, enemyId, payment, out offer.Why) >= 0.2; }
        return offer;
    }
    /// <summary>
    /// A player's call is resolved at once: the request is recorded and answered in the same step,
    /// so even a refusal leaves a declined record that blocks repeats for 14 days and costs 5
    /// relation.
    /// </summary>
    public CommandResult CallAllyToWar(string allyId, string enemyId, long payment) {
        PactQuote offer = QuoteCallToWar(allyId, enemyId, payment);
        if (!offer.Ok) { return CommandResult.Fail(offer.Reason); }
        string caller = this.State.FactionOf(this.State.PlayerClan);
        CallToWarRequest call = NewCall(caller, allyId, enemyId, payment);
        AnswerCall(call, offer.Accepted, offer.Why);
        if (!offer.Accepted) { return CommandResult.Fail(C.DiplomacyFactionName(allyId) + " declines: " + offer.Why); }
        return CommandResult.Success(C.DiplomacyFactionName(allyId) + " joins the war against " + C.DiplomacyFactionName(enemyId) + ".");
    }

    /// <summary>
    /// Creates a pending request that expires five days later, after which DailyPacts expires it if
    /// still unanswered. Ids are allocated until unique in the call list.
    /// </summary>
    internal CallToWarRequest NewCall(string caller, string ally, string enemy, long payment) {
        string id;
        do { id = this.State.Ids.Allocate("call"); } while (this.State.Diplomacy.Calls.Any((CallToWarRequest c) => c.Id == id));
        var call = new CallToWarRequest {
            Id = id, CallerFactionId = caller, AllyFactionId = ally, EnemyFactionId = enemy, Payment = payment,
            CreatedDay = this.State.Clock.Day, ExpiresDay = this.State.Clock.Day + 5,
            Status = CallToWarStatus.Pending
        };
        this.State.Diplomacy.Calls.Add(call);
        this.State.Touch();
        return call;
    }

    /// <summary>
    /// Does nothing unless the call is still pending, so a call cannot be answered twice. Accepting
    /// moves the payment, clears expired truces between ally and enemy, declares war and raises
    /// caller-ally relation by 10; declining costs 5 relation and logs the reason.
    /// </summary>
    internal void AnswerCall(CallToWarRequest call, bool accept, string why) {
        if (call.Status != CallToWarStatus.Pending) { return; }
        call.Status = accept ? CallToWarStatus.Accepted : CallToWarStatus.Declined;
        call.AnsweredDay = this.State.Clock.Day;
        Clan purse = FactionPurse(call.CallerFactionId), ally = FactionPurse(call.AllyFactionId);
        if (accept) {
            long paid = 0;
            if (purse != null && ally != null && call.Payment > 0) {
                // The amount credited to the ally is the negated result of the caller's debit, and
                // nothing is credited when that is not positive; the announcement reports that
                // amount.
                paid = -this.State.Transact(purse, -call.Payment, LedgerAccount.Other, "Payment to " + ally.Name + " for joining the war", true);
                if (paid > 0) { this.State.Transact(ally, paid, LedgerAccount.Other, "Payment from " + purse.Name + " for joining the war", false); }
            }
            C.RemoveExpiredPairTruces(call.AllyFactionId, call.EnemyFactionId);
            this.State.SetStance(call.AllyFactionId, call.EnemyFactionId, Stance.War);
            if (purse != null && ally != null) { C.AdjustClanRelation(purse.Id, ally.Id, 10); }
            C.FinishDiplomacyChange(call.AllyFactionId, call.EnemyFactionId,
                C.DiplomacyFactionName(call.AllyFactionId) + " answered " + C.DiplomacyFactionName(call.CallerFactionId) +
                "'s call and declared war on " + C.DiplomacyFactionName(call.EnemyFactionId) +
                (paid > 0 ? " (" + paid + " denars paid)." : "."));
        } else {
            if (purse != null && ally != null) { C.AdjustClanRelation(purse.Id, ally.Id, -5); }
            this.State.AddLog(LogCategory.Politics, C.DiplomacyFactionName(call.AllyFactionId) + " declined " +
                C.DiplomacyFactionName(call.CallerFactionId) + "'s call to war against " + C.DiplomacyFactionName(call.EnemyFactionId) +
                (string.IsNullOrEmpty(why) ? "." : ": " + why),
                call.CallerFactionId, call.AllyFactionId);
        }
        this.State.Touch();
    }

    /// <summary>
    /// Checks whether the player may answer a pending call addressed to the player's realm.
    /// Declining skips the war and truce checks, so it is allowed in more cases than accepting.
    /// </summary>
    public string AnswerCallToWarReason(string callId, bool accept) {
        CallToWarRequest call = this.State.Diplomacy?.Calls?.FirstOrDefault((CallToWarRequest c) => c.Id == callId);
        if (call == null || call.Status != CallToWarStatus.Pending) { return "That call has already been answered."; }
        string own = this.State.FactionOf(this.State.PlayerClan);
        if (call.AllyFactionId != own) { return "That call was not made to your realm."; }
        string r = PlayerSovereignReason(call.CallerFactionId);
        if (r.Length > 0) { return r; }
        if (accept) {
            if (this.State.AtWar(own, call.EnemyFactionId)) { return "You are already at war with them."; }
            long truce = C.TruceDaysRemaining(own, call.EnemyFactionId);
            if (truce > 0) { return "Your truce with them lasts " + truce + " more days."; }
        }
        return "";
    }

    public CommandResult AnswerCallToWar(string callId, bool accept) {
        string err = AnswerCallToWarReason(callId, accept);
        if (err.Length > 0) { return CommandResult.Fail(err); }
        // First cannot fail here because the check above already found the call.
        CallToWarRequest call = this.State.Diplomacy.Calls.First((CallToWarRequest c) => c.Id == callId);
        AnswerCall(call, accept, accept ? "" : "you refused.");
        return CommandResult.Success(accept ? "You join " + C.DiplomacyFactionName(call.CallerFactionId) + "'s war against " + C.DiplomacyFactionName(call.EnemyFactionId) + "."
            : "You decline. " + C.DiplomacyFactionName(call.CallerFactionId) + " will remember it.");
    }

    // DAY TICK

    internal void DailyPacts() {
        DiplomacyState data = this.State.Diplomacy;
        // Nothing runs until EnsurePactFields has created both lists.
        if (data?.Agreements == null || data.Calls == null) { return; }
        long today = this.State.Clock.Day;
        // Iterates a copy because agreements are removed inside the loop.
        foreach (DiplomaticAgreement agreement in data.Agreements.ToList()) {
            bool missingFaction = !C.KnownDiplomacyFaction(agreement.A) || !C.KnownDiplomacyFaction(agreement.B);
            // War ends alliances and trade agreements but not tribute, which keeps running until
            // its term ends or payments fail.
            bool warBetween = agreement.Kind != AgreementKind.Tribute && this.State.AtWar(agreement.A, agreement.B);
            if (agreement.EndsDay <= today || missingFaction || warBetween) {
                data.Agreements.Remove(agreement);
                // A tribute that simply ran its full term logs a final payment; every other ending
                // logs why it ended.
                if (agreement.Kind != AgreementKind.Tribute || missingFaction || warBetween) {
                    this.State.AddLog(LogCategory.Politics, AgreementName(agreement.Kind) + " between " +
                        C.DiplomacyFactionName(agreement.A) + " and " + C.DiplomacyFactionName(agreement.B) +
                        (agreement.EndsDay <= today ? " came to its end." : missingFaction ? " ended: a party to it is no more." : " ended with war between them."),
                        agreement.A, agreement.B);
                } else {
                    this.State.AddLog(LogCategory.Politics, C.DiplomacyFactionName(agreement.PayerFactionId) + " paid the last of its tribute to " +
                        C.DiplomacyFactionName(agreement.RecipientFactionId) + ".", agreement.A, agreement.B);
                }
                this.State.Touch();
            } else if (agreement.Kind == AgreementKind.Tribute && agreement.DailyAmount > 0) {
                // If either purse is missing, nothing is paid and no missed day is counted, so the
                // tribute just waits until it expires.
                Clan payerPurse = FactionPurse(agreement.PayerFactionId), recipientPurse = FactionPurse(agreement.RecipientFactionId);
                if (payerPurse != null && recipientPurse != null) {
                    long paid = -this.State.Transact(payerPurse, -agreement.DailyAmount, LedgerAccount.Other,
                        "Tribute to " + C.DiplomacyFactionName(agreement.RecipientFactionId), true);
                    if (paid > 0) { this.State.Transact(recipientPurse, paid, LedgerAccount.Other, "Tribute from " + C.DiplomacyFactionName(agreement.PayerFactionId), false); }
                    agreement.PaidTotal += paid;
                    // Any shortfall counts as a missed day and a full payment resets the count, so
                    // only three missed days in a row void the tribute.
                    agreement.MissedDays = paid < agreement.DailyAmount ? agreement.MissedDays + 1 : 0;
                    if (agreement.MissedDays >= 3) {
                        data.Agreements.Remove(agreement);
                        C.AdjustClanRelation(payerPurse.Id, recipientPurse.Id, -20);
                        string text = C.DiplomacyFactionName(agreement.PayerFactionId) + " failed to pay its tribute to " +
                            C.DiplomacyFactionName(agreement.RecipientFactionId) + " for " + 3 +
                            " days; the tribute is void and " + recipientPurse.Name + " is aggrieved.";
                        this.State.AddLog(LogCategory.Politics, text, agreement.A, agreement.B);
                        // The player is warned only when the player's own faction pays or
                        // receives.
                        if (agreement.PayerFactionId == this.State.FactionOf(this.State.PlayerClan) ||
                            agreement.RecipientFactionId == this.State.FactionOf(this.State.PlayerClan)) {
                            C.Raise(CampaignEventKind.Warning, text, false, agreement.A, agreement.B);
                        }
                    }
                    this.State.Touch();
                }
            }
        }
        // Pending calls that reach their expiry day expire unanswered and cost 5 relation, the
        // same as a refusal.
        foreach (CallToWarRequest call in data.Calls.Where((CallToWarRequest c) => c.Status == CallToWarStatus.Pending && c.ExpiresDay <= today).ToList()) {
            call.Status = CallToWarStatus.Expired;
            call.AnsweredDay = today;
            Clan purse = FactionPurse(call.CallerFactionId), ally = FactionPurse(call.AllyFactionId);
            if (purse != null && ally != null) { C.AdjustClanRelation(purse.Id, ally.Id, -5); }
            this.State.Touch();
        }
        // Answered, declined or expired calls are purged once more than 60 days have passed since
        // their answer day; pending ones stay until they expire.
        data.Calls.RemoveAll((CallToWarRequest c) => c.Status != CallToWarStatus.Pending && today - c.AnsweredDay > 60);

        // The AI pass runs at most once every seven days, counted from its last run.
        if (today - data.LastPactAiDay < 7) { return; }
        data.LastPactAiDay = today;
        this.State.Touch();
        AiPacts();
    }

    /// <summary>
    /// Any kind other than trade or alliance is named as tribute.
    /// </summary>
    public static string AgreementName(AgreementKind kind) {
        switch (kind) {
            case AgreementKind.TradeAgreement: return "The trade agreement";
            case AgreementKind.Alliance: return "The alliance";
            default: return "The tribute";
        }
    }

    /// <summary>
    /// Weekly AI diplomacy over kingdoms with a living ruler, excluding the one the player rules,
    /// in ordinal id order so results are repeatable. A kingdom not clearly winning a war
    /// (advantage 0.1 or less) calls each eligible ally. It offers a quarter of its ruler's gold,
    /// capped at 1000 and rounded down to hundreds: 2350 gold offers 500, and 5000 offers 1000.
    /// Afterwards at most one new alliance and one new trade agreement are signed among those
    /// kingdoms.
    /// </summary>
    internal void AiPacts() {
        string own = this.State.FactionOf(this.State.PlayerClan);
        var kingdoms = this.State.Kingdoms.Where((Kingdom k) => C.LivingDiplomacyRuler(k.Id) != null).OrderBy((Kingdom k) => k.Id, StringComparer.Ordinal).ToList();
        foreach (Kingdom k in kingdoms.Where((Kingdom k) => k.RulerClanId != this.State.PlayerClanId)) {
            // The enemy list is materialised first because answering a call can set new war
            // stances while it is being walked.
            foreach (string enemy in this.State.Stances.Where((StanceRecord s) => s.Stance == Stance.War && (s.A == k.Id || s.B == k.Id))
                .Select((StanceRecord s) => s.A == k.Id ? s.B : s.A).Where(C.KnownDiplomacyFaction).ToList().OrderBy((string x) => x, StringComparer.Ordinal)) {
                if (WarAdvantage(k.Id, enemy) > 0.1) { continue; }
                foreach (string ally in AlliesOf(k.Id)) {
                    if (CallToWarReason(k.Id, ally, enemy).Length > 0) { continue; }
                    Clan purse = FactionPurse(k.Id);
                    long payment = Math.Max(0, Math.Min(1000, (purse?.Gold ?? 0) / 4)) / 100 * 100;
                    CallToWarRequest call = NewCall(k.Id, ally, enemy, payment);
                    // A call to the player's realm stays pending for the player only when the
                    // player rules that realm; otherwise the AI answers for it at once.
                    if (ally == own && this.State.Kingdoms.Get(own)?.RulerClanId == this.State.PlayerClanId) {
                        C.Raise(CampaignEventKind.Warning, k.Name + " calls on you, its ally, to join its war against " +
                            C.DiplomacyFactionName(enemy) + (payment > 0 ? " and offers " + payment + " denars" : "") +
                            ". Answer in Realm → Diplomacy within " + 5 + " days.", true, k.Id, enemy);
                    } else {
                        AnswerCall(call, CallToWarInterest(ally, k.Id, enemy, payment, out string why) >= 0.2, why);
                    }
                }
            }
        }
        List<Kingdom> living = kingdoms.Where((Kingdom k) => k.RulerClanId != this.State.PlayerClanId).ToList();
        bool alliance = false, trade = false;
        // Pairs are tried in id order, and the search stops once both an alliance and a trade
        // agreement have been made.
        for (int i = 0; i < living.Count && !(alliance && trade); i++) {
            for (int j = i + 1; j < living.Count && !(alliance && trade); j++) {
                string x = living[i].Id, y = living[j].Id;
                if (C.DiplomacyFactionReserved(x) || C.DiplomacyFactionReserved(y)) { continue; }
                // Both sides must score 0.6. An alliance is tried first, and the else keeps a pair
                // to at most one new pact per pass.
                if (!alliance && AllianceInterest(x, y, out string _) >= 0.6 && AllianceInterest(y, x, out string _) >= 0.6) {
                    AddAgreement(AgreementKind.Alliance, x, y, 84);
                    C.FinishDiplomacyChange(x, y, living[i].Name + " and " + living[j].Name + " swore an alliance for " +
                        84 + " days against their common enemies.");
                    alliance = true;
                } else if (!trade && C.DiplomacyFrontier(x, y) && TradeInterest(x, y, out string _) >= 0.35 && TradeInterest(y, x, out string _) >= 0.35) {
                    AddAgreement(AgreementKind.TradeAgreement, x, y, 84);
                    this.State.AddLog(LogCategory.Politics, living[i].Name + " and " + living[j].Name + " signed a trade agreement for " +
                        84 + " days.", x, y);
                    trade = true;
                }
            }
        }
    }
}
}
