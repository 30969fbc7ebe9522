/*
 * Reports the player clan's renown gains and adds a long list of one-line forwards into subsystem
 * objects: quests, equipment, kingdom policies, military parties, conversation, kingdom armies,
 * clan allegiance, movement, encyclopedia and hero bonds. Only the renown members have logic of
 * their own. NextClanTier and RenownStanding read the ClanTierRenown threshold table against the
 * tier that PartySizesSystem reports. WatchRenown compares the clan's renown with a baseline kept
 * in _renownSeen, _renownPartySeen and _renownCompanionsSeen, raising events and writing a
 * politics log line. Every other member passes its arguments, defaults and out values through
 * unchanged and returns the subsystem's result.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign;

/// <summary>Campaign orchestrator.</summary>
public sealed partial class Campaign
{
    // Subsystem partial classes use these helpers directly all over; these short forwards keep
    // those call sites short.
    internal static long Round10(double v) { return QuestsNotableSystem.Round10(v); }
    /// <summary>
    /// This static form takes the campaign explicitly and goes to QuestsNotableSystem. The instance
    /// QuestLog further down goes to QuestsSystem instead, so the two overloads reach different
    /// subsystems.
    /// </summary>
    internal static void QuestLog(Campaign c, QuestState q, string text) { QuestsNotableSystem.QuestLog(c, q, text); }

    /// <summary>
    /// No arguments are passed on, so the consequences system has to work out for itself what
    /// changed in diplomacy.
    /// </summary>
    public void OnDiplomacyChanged()
    {
        DiplomacyConsequencesSystem.OnDiplomacyChanged();
    }

    /// <summary>The clan's next tier and the renown it needs; -1 and 0 when there is none.</summary>
    public static (int Tier, double Renown) NextClanTier(Clan clan)
    {
        // ClanTierRenown is indexed by tier, so the next tier's threshold sits at index t + 1. For
        // example, with a three-entry table, tier 2 has no next entry and the method returns (-1,
        // 0).
        int t = ClanTier(clan);
        (int Tier, int Renown) next = t + 1 < ClanTierRenown.Length ? (t + 1, ClanTierRenown[t + 1]) : (-1, 0);
        // The table holds ints, and the threshold is widened to double so callers can compare it
        // directly with Clan.Renown.
        return (next.Tier, (double)next.Renown);
    }

    /// <summary>A compact standing line: renown, the clan's tier, and the next threshold.</summary>
    public static string RenownStanding(Clan clan)
    {
        // A null clan yields an empty string rather than an exception, so callers can splice the
        // result into text without checking.
        if (clan == null) return "";
        (int Tier, double Renown) next = Campaign.NextClanTier(clan);
        // The invariant culture keeps '.' as the decimal separator whatever the machine's locale
        // is. The result is built into player-facing text and the log.
        System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
        // "0.#" keeps at most one decimal and drops a trailing zero, so a renown of 12.34 prints
        // as "12.3" and 12.0 prints as "12".
        string standing = $"{clan.Renown.ToString("0.#", inv)} renown, clan tier {Campaign.ClanTier(clan)}";
        // Example: renown 12.34 at tier 1 with a next threshold of 150 gives "12.3 renown, clan
        // tier 1; tier 2 at 150". When NextClanTier returns -1, the text ends in "(the highest)".
        return next.Tier >= 0
            ? $"{standing}; tier {next.Tier} at {next.Renown.ToString("0", inv)}"
            : $"{standing} (the highest)";
    }

    /// <summary>
    /// Compares the player clan's renown with the baseline from the previous call. Any gain of at
    /// least 0.5 raises an Info event. A second "fame grows" event and log line follow only when
    /// the gain unlocked something: a tier, the oath, kingdom founding, a larger party cap or more
    /// companion places.
    /// </summary>
    internal void WatchRenown()
    {
        // Both values come through State?., so a missing State yields nulls, and the early return
        // on a null clan covers that case too.
        Clan clan = State?.PlayerClan;
        Party player = State?.PlayerParty;
        if (clan == null) return;
        // A NaN baseline or a fall below it (beyond a 1e-9 tolerance for rounding) only resets all
        // three baselines. Renown that was lost or set lower is never reported as a gain later.
        if (double.IsNaN(_renownSeen) || clan.Renown < _renownSeen - 1e-9)
        {
            _renownSeen = clan.Renown;   // first look, or renown fell/was set lower: no report
            // With no player party, the stored party cap is 0. The party-size perk further down
            // stays quiet while this stored value is 0.
            _renownPartySeen = player == null ? 0 : PartySizeLimit(player);
            _renownCompanionsSeen = CompanionLimit();
            return;
        }
        double earned = clan.Renown - _renownSeen;
        // _renownSeen is left unchanged on this return, so small gains add up. From a baseline of
        // 10.0, renown 10.3 is skipped, and a later 10.6 is reported as +0.6.
        if (earned < 0.5) return;   // small or negligible gains: stay quiet
        // The old baseline is kept before it is overwritten, because the perk checks below test
        // whether thresholds were crossed between it and the current renown.
        double before = _renownSeen;
        _renownSeen = clan.Renown;
        // This event goes out for every reported gain, before any perks are worked out, and its
        // flag argument is false.
        Raise(CampaignEventKind.Info, $"Renown +{earned.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}. {Campaign.RenownStanding(clan)}.", false, clan.Id);
        // What the fame just bought: the clan tier crossed (hideout assaults take more men, rarer
        // troops follow), the rulers' willingness to take the oath, founding a kingdom, and the
        // party size cap and companion allowance it raises.
        List<string> perks = new List<string>();
        // The earlier tier is recomputed from the saved renown with TierOf, because the clan
        // object only describes the current state. The current tier comes from ClanTier.
        int tierBefore = TierOf(before), tierNow = Campaign.ClanTier(clan);
        // The tier perk fires only when the tier went up. A gain large enough to skip several
        // tiers produces one line that names only the new tier.
        if (tierNow > tierBefore) perks.Add($"clan tier {tierNow}: hideout assaults take more men, and some legendary units will now follow you");
        // Fires only on the crossing itself and only while the clan has no KingdomId. For example,
        // 95 → 105 for an unaligned clan adds the oath line, while 105 → 110 adds nothing.
        if (before < 100 && clan.Renown >= 100 && string.IsNullOrEmpty(clan.KingdomId)) perks.Add("rulers will now take your oath as a vassal");
        // Same crossing rule at 200. A single gain from below 100 to 200 or more adds both this
        // line and the oath line.
        if (before < 200 && clan.Renown >= 200 && string.IsNullOrEmpty(clan.KingdomId)) perks.Add("enough renown to found a kingdom of your own");
        int partyNow = player == null ? 0 : PartySizeLimit(player);
        // The _renownPartySeen > 0 guard stops a baseline of 0 (no player party when it was taken)
        // from being reported as a cap increase when a party reappears.
        if (partyNow > _renownPartySeen && _renownPartySeen > 0) perks.Add($"party size {partyNow}");
        int companionsNow = CompanionLimit();
        // Unlike the party cap, this check has no zero guard, so any rise over the stored
        // companion limit is reported.
        if (companionsNow > _renownCompanionsSeen) perks.Add($"{companionsNow} companion places");
        // Both baselines are refreshed whether or not a perk fired. A cap that fell is therefore
        // adopted silently, and a later rise is measured from the lower value.
        _renownPartySeen = partyNow;
        _renownCompanionsSeen = companionsNow;
        if (perks.Count > 0)
        {
            string line = $"Your fame grows: {string.Join("; ", perks)}.";
            // Only the event text gets its first character upper-cased; the log receives line as
            // built. The flag passed to Raise is true only when the tier rose.
            Raise(CampaignEventKind.Info, char.ToUpperInvariant(line[0]) + line.Substring(1), tierNow > tierBefore, clan.Id);
            // State cannot be null here, because clan was read through it and the method returned
            // early when clan was null.
            State.AddLog(LogCategory.Politics, line, clan.Id);
        }
    }

    /// <summary>Clan tier for a renown amount: the highest threshold reached.</summary>
    private static int TierOf(double renown)
    {
        // Starts at tier 0, so renown below every threshold, including below the first entry,
        // still counts as tier 0.
        int t = 0;
        // Keeps the last index whose threshold is reached rather than stopping at the first miss.
        // With thresholds {0, 50, 150}, renown 120 sets t to 0, then 1, fails at 150, and returns
        // 1.
        for (int i = 0; i < ClanTierRenown.Length; i++) if (renown >= ClanTierRenown[i]) t = i;
        return t;
    }

    /// <summary>
    /// NextClanTier and RenownStanding both build on this result, which comes from PartySizesSystem
    /// rather than from TierOf.
    /// </summary>
    public static int ClanTier(Clan clan) => PartySizesSystem.ClanTier(clan);

    /// <summary>An AI lord's party, not the player's.</summary>
    public bool IsAiLordParty(Party p) => PartySizesSystem.IsAiLordParty(p);

    /// <summary>
    /// The size limit for AI lord parties is kept apart from PartySizeLimit, which WatchRenown uses
    /// for the player's party.
    /// </summary>
    internal int AiLordPartySizeLimit(Party p) => PartySizesSystem.AiLordPartySizeLimit(p);

    /// <summary>
    /// Static, keyed only by hero id, so the result does not depend on the campaign's current party
    /// state.
    /// </summary>
    public static double LordTemperament(string heroId) => PartySizesSystem.LordTemperament(heroId);

    /// <summary>
    /// Delegates to PartySizesSystem and passes the clan through unchanged.
    /// </summary>
    public bool ClanAtWar(Clan clan) => PartySizesSystem.ClanAtWar(clan);

    /// <summary>
    /// extraDaily is the added daily upkeep being tested at clan level; LordCanGrowParty below asks
    /// the same question for one party.
    /// </summary>
    public bool ClanCanGrowParty(Clan clan, double extraDaily) => PartySizesSystem.ClanCanGrowParty(clan, extraDaily);

    /// <summary>
    /// Produces the raw value that LordMusterName turns into a label.
    /// </summary>
    public static double LordMuster(string heroId) => PartySizesSystem.LordMuster(heroId);

    /// <summary>
    /// Takes the number that LordMuster returns, so the two are used together.
    /// </summary>
    public static string LordMusterName(double muster) => PartySizesSystem.LordMusterName(muster);

    /// <summary>
    /// Gives a single party's share of upkeep, as distinct from the clan-wide question in
    /// ClanCanGrowParty.
    /// </summary>
    internal double LordUpkeepShare(Party p) => PartySizesSystem.LordUpkeepShare(p);

    /// <summary>Whether a lord's estate stands to afford <paramref name="extraDaily"/> more upkeep.</summary>
    public bool LordCanGrowParty(Party p, double extraDaily) => PartySizesSystem.LordCanGrowParty(p, extraDaily);

    /// <summary>The size a lord's party grows toward.</summary>
    public int AiLordRecruitTarget(Party p) => PartySizesSystem.AiLordRecruitTarget(p);

    #region Quest system

    /// <summary>
    /// Delegates to the quest subsystem. The Ensure... name matches EnsureClanAllegianceFields
    /// further down.
    /// </summary>
    public void EnsureQuestFields() { QuestsSystem.EnsureQuestFields(); }

    /// <summary>The quests that are open right now.</summary>
    public IEnumerable<QuestState> ActiveQuests { get { return QuestsSystem.ActiveQuests; } }

    /// <summary>
    /// Looks up one quest by its id, next to ActiveQuests, which lists the open ones.
    /// </summary>
    public QuestState Quest(string id) { return QuestsSystem.Quest(id); }

    /// <summary>The registered quest template ids.</summary>
    public static IEnumerable<string> QuestTemplateIds { get { return QuestsSystem.QuestTemplateIds; } }

    /// <summary>
    /// Keyed by giver id, next to QuestWorkReason, which is also keyed by giver id.
    /// </summary>
    internal QuestState OpenQuestFrom(string giverId) { return QuestsSystem.OpenQuestFrom(giverId); }

    /// <summary>Why the player may not ask this giver for work right now, or "".</summary>
    public string QuestWorkReason(string giverId) { return QuestsSystem.QuestWorkReason(giverId); }

    /// <summary>Developer/demo hook: open a named quest from the catalogue with a chosen giver.</summary>
    public CommandResult DeveloperOfferQuest(string templateId, string giverId, out string questId)
        { return QuestsSystem.DeveloperOfferQuest(templateId, giverId, out questId); }

    /// <summary>Developer/demo hook: surface quest-authored sites.</summary>
    public CommandResult DeveloperRevealSites() { return QuestsSystem.DeveloperRevealSites(); }

    /// <summary>
    /// questId is an out value filled by the quest subsystem and handed back unchanged, along with
    /// its CommandResult.
    /// </summary>
    public CommandResult AskForWork(string giverId, out string questId) { return QuestsSystem.AskForWork(giverId, out questId); }

    /// <summary>
    /// Takes no quest or giver, unlike QuestWorkReason.
    /// </summary>
    internal string QuestActionReason() { return QuestsSystem.QuestActionReason(); }

    /// <summary>
    /// talkingToHeroId defaults to "" and is forwarded as is, so the quest subsystem sees ""
    /// whenever no hero is named.
    /// </summary>
    public StoryPrompt QuestPrompt(string questId, string talkingToHeroId = "") { return QuestsSystem.QuestPrompt(questId, talkingToHeroId); }

    /// <summary>
    /// Uses the same "" default for talkingToHeroId as QuestPrompt, so a prompt and the option
    /// chosen from it can be issued with matching arguments.
    /// </summary>
    public CommandResult ChooseQuestOption(string questId, string optionId, string talkingToHeroId = "") { return QuestsSystem.ChooseQuestOption(questId, optionId, talkingToHeroId); }

    /// <summary>
    /// Returns the subsystem's CommandResult directly, with no extra checks here.
    /// </summary>
    public CommandResult AbandonQuest(string questId) { return QuestsSystem.AbandonQuest(questId); }

    /// <summary>
    /// Passes the id on, and the subsystem decides which quest TrackedQuest reports.
    /// </summary>
    public CommandResult TrackQuest(string questId) { return QuestsSystem.TrackQuest(questId); }

    /// <summary>
    /// Read through on every access; nothing is cached on this side.
    /// </summary>
    public QuestState TrackedQuest { get { return QuestsSystem.TrackedQuest; } }

    /// <summary>
    /// Instance overload routed to QuestsSystem, in contrast to the static QuestLog near the top,
    /// which goes to QuestsNotableSystem.
    /// </summary>
    internal void QuestLog(QuestState q, string text) { QuestsSystem.QuestLog(q, text); }

    /// <summary>
    /// relationPenalty defaults to 0 and is forwarded, so callers that leave it out pass an
    /// explicit 0.
    /// </summary>
    internal void EndQuest(QuestState q, QuestStatus status, string result, int relationPenalty = 0) { QuestsSystem.EndQuest(q, status, result, relationPenalty); }

    /// <summary>
    /// The market settlement is optional, and its null default is passed on unchanged. The bool
    /// result comes straight from the quest subsystem.
    /// </summary>
    internal bool HoldQuestEscrow(QuestState q, long amount, Clan clan, Settlement market = null) { return QuestsSystem.HoldQuestEscrow(q, amount, clan, market); }

    /// <summary>
    /// Counterpart of HoldQuestEscrow, also routed to QuestsSystem.
    /// </summary>
    internal void RefundQuestEscrow(QuestState q) { QuestsSystem.RefundQuestEscrow(q); }

    /// <summary>Move gold between two towns' market gold; returns what moved.</summary>
    internal long MoveMarketGold(Settlement from, Settlement to, long amount) { return QuestsSystem.MoveMarketGold(from, to, amount); }

    /// <summary>
    /// Returns the quest subsystem's bool, and reason is forwarded verbatim.
    /// </summary>
    internal bool PlayerPaysMarket(Settlement s, long amount, string reason) { return QuestsSystem.PlayerPaysMarket(s, amount, reason); }

    /// <summary>
    /// Static helper forwarded like Round10, so subsystem code can call it through the Campaign
    /// type.
    /// </summary>
    internal static double Clamp100(double v) { return QuestsSystem.Clamp100(v); }

    /// <summary>
    /// Daily and hourly quest ticks are separate entry points, and both are internal.
    /// </summary>
    internal void DailyQuests() { QuestsSystem.DailyQuests(); }

    /// <summary>
    /// Delegates to the hourly quest tick, which stays separate from DailyQuests.
    /// </summary>
    internal void HourlyQuests() { QuestsSystem.HourlyQuests(); }

    /// <summary>
    /// Hands the encounter, outcome and report to the quest subsystem together, in one call.
    /// </summary>
    public void RecordQuestBattle(Encounter encounter, BattleResult result, BattleReport report) { QuestsSystem.RecordQuestBattle(encounter, result, report); }

    /// <summary>
    /// Only the raided village is passed on.
    /// </summary>
    internal void RecordQuestRaid(Settlement village) { QuestsSystem.RecordQuestRaid(village); }


    /// <summary>
    /// open is forwarded as is and selects which journal entries the subsystem builds.
    /// </summary>
    public List<JournalEntry> JournalEntries(bool open) { return QuestsSystem.JournalEntries(open); }

    /// <summary>
    /// Delegates to the quest subsystem and passes the party id through unchanged.
    /// </summary>
    internal string KnownPartyWhereabouts(string partyId) { return QuestsSystem.KnownPartyWhereabouts(partyId); }

    /// <summary>
    /// Returns the list built by the quest subsystem for the given quest id.
    /// </summary>
    public List<string> QuestPlacesFor(string questId) { return QuestsSystem.QuestPlacesFor(questId); }

    /// <summary>
    /// Takes no location argument; the quest subsystem determines what "here" means.
    /// </summary>
    public List<QuestState> QuestsWithDecisionHere() { return QuestsSystem.QuestsWithDecisionHere(); }

    /// <summary>
    /// Delegates to the quest subsystem with the given map position.
    /// </summary>
    internal Settlement NearestHideout(Vec2 near) { return QuestsSystem.NearestHideout(near); }

    /// <summary>
    /// min and max are the distance bounds forwarded with the centre; the caller supplies the
    /// random stream.
    /// </summary>
    internal Vec2 QuestSpotNear(Vec2 centre, double min, double max, RandomStream rng) { return QuestsSystem.QuestSpotNear(centre, min, max, rng); }

    /// <summary>
    /// The caller's RandomStream is passed through, so the randomness is drawn from the caller's
    /// stream.
    /// </summary>
    internal Party SpawnQuestBand(Vec2 near, string name, int size, List<string> units, RandomStream rng) { return QuestsSystem.SpawnQuestBand(near, name, size, units, rng); }

    /// <summary>
    /// Static and expression-bodied, so it can be called without a Campaign instance.
    /// </summary>
    internal static bool PartyGone(Party p) => QuestsSystem.PartyGone(p);

    /// <summary>
    /// Takes a minimum tier, matching TakeTroops below.
    /// </summary>
    internal int HandableTroops(int minTier) { return QuestsSystem.HandableTroops(minTier); }

    /// <summary>
    /// into defaults to null and is forwarded, so a roster is given only when the caller supplies
    /// one.
    /// </summary>
    internal List<string> TakeTroops(int count, int minTier, TroopRoster into = null) { return QuestsSystem.TakeTroops(count, minTier, into); }

    /// <summary>
    /// Delegates to the quest subsystem and returns the count it reports.
    /// </summary>
    internal int JoinPlayer(string unitId, int count) { return QuestsSystem.JoinPlayer(unitId, count); }

    /// <summary>
    /// Skill lookups for quests are read from the quest subsystem.
    /// </summary>
    internal int Skill(string skill) { return QuestsSystem.Skill(skill); }

    /// <summary>
    /// Read through on every access.
    /// </summary>
    internal string PlayerFirstName { get { return QuestsSystem.PlayerFirstName; } }

    /// <summary>
    /// Quest sites, relic weapons and culture soldiers go to QuestChainsSystem, not QuestsSystem,
    /// even though they sit in the quest region.
    /// </summary>
    internal DiscoverySite NewQuestSite(QuestState q, SiteKind kind, string name, Vec2 near, double min, double max, RandomStream rng)
        { return QuestChainsSystem.NewQuestSite(q, kind, name, near, min, max, rng); }

    /// <summary>
    /// The caller supplies the random stream.
    /// </summary>
    internal string GiveRelicWeapon(string name, RandomStream rng) { return QuestChainsSystem.GiveRelicWeapon(name, rng); }

    /// <summary>
    /// rare and maxTier are passed together to QuestChainsSystem.
    /// </summary>
    internal UnitDef CultureSoldier(string cultureId, int maxTier, bool rare) { return QuestChainsSystem.CultureSoldier(cultureId, maxTier, rare); }

    #endregion

    /// <summary>The combat stats one hero's equipped kit adds on top of his troop line.</summary>
    public EquipmentCombatStats HeroEquipmentStats(Hero hero, HeroEquipmentState loadout = null)
        { return EquipmentBattlesSystem.HeroEquipmentStats(hero, loadout); }

    /// <param name="selected">The hero's chosen loadout for the fight.</param>
    public static EquipmentCombatStats LoadoutCombatStats(CampaignState state, Func<string, UnitDef> unitDef,
        UnitDef basis, HeroEquipmentState selected)
        { return EquipmentBattlesSystem.LoadoutCombatStats(state, unitDef, basis, selected); }

    /// <summary>A working copy of a hero's loadout.</summary>
    public static HeroEquipmentState CopyHeroLoadout(HeroEquipmentState loadout)
        { return EquipmentBattlesSystem.CopyHeroLoadout(loadout); }

    #region Equipment between parties

    /// <summary>Why a reunion is refused, or "".</summary>
    internal string EquipmentReunionReason(Party source, Party target) { return EquipmentBattlesSystem.EquipmentReunionReason(source, target); }

    /// <summary>
    /// Delegates to the equipment subsystem, alongside EquipmentReunionReason above.
    /// </summary>
    internal void ReuniteEquipment(Party source, Party target) { EquipmentBattlesSystem.ReuniteEquipment(source, target); }

    /// <summary>
    /// Returns the subsystem's string result.
    /// </summary>
    internal string SeizeEquipment(Party source, Party captor) { return EquipmentBattlesSystem.SeizeEquipment(source, captor); }

    #endregion

    #region Kingdom policies

    /// <summary>Whether the kingdom has enacted a policy right now.</summary>
    public bool LawInForce(string kingdomId, KingdomLaw law) { return PoliciesSystem.LawInForce(kingdomId, law); }

    /// <summary>
    /// Returns a list, whereas LawInForce answers for one policy.
    /// </summary>
    public List<KingdomLaw> LawsInForce(string kingdomId) { return PoliciesSystem.LawsInForce(kingdomId); }

    /// <summary>
    /// Checks a policy through a settlement rather than a kingdom id.
    /// </summary>
    internal bool LawAt(Settlement s, KingdomLaw law) { return PoliciesSystem.LawAt(s, law); }

    /// <summary>
    /// Returns a factor straight from the policy subsystem.
    /// </summary>
    public double LawTaxFactor(Settlement s) { return PoliciesSystem.LawTaxFactor(s); }

    /// <summary>
    /// Adds to the forecast object the caller passes in, so any additions show up in the caller's
    /// StatForecast.
    /// </summary>
    internal void AddLawLoyalty(StatForecast f, Settlement s) { PoliciesSystem.AddLawLoyalty(f, s); }

    /// <summary>
    /// Delegates to the policy subsystem.
    /// </summary>
    public double LawSecurity(Settlement s) { return PoliciesSystem.LawSecurity(s); }

    /// <summary>
    /// Writes into the passed StatForecast in the same way as AddLawLoyalty.
    /// </summary>
    internal void AddLawProsperity(StatForecast f, Settlement s) { PoliciesSystem.AddLawProsperity(f, s); }

    /// <summary>
    /// Delegates to the policy subsystem.
    /// </summary>
    public double LawMilitiaFactor(Settlement s) { return PoliciesSystem.LawMilitiaFactor(s); }

    /// <summary>
    /// Delegates to the policy subsystem.
    /// </summary>
    public double LawGarrisonWageFactor(Settlement s) { return PoliciesSystem.LawGarrisonWageFactor(s); }

    /// <summary>
    /// Takes a party, not a settlement.
    /// </summary>
    public double LawPartySizeFactor(Party p) { return PoliciesSystem.LawPartySizeFactor(p); }

    /// <summary>
    /// Takes a party, not a settlement.
    /// </summary>
    public double LawFoodFactor(Party p) { return PoliciesSystem.LawFoodFactor(p); }

    /// <summary>
    /// Needs both the clan and a kingdom id.
    /// </summary>
    public double LawInfluence(Clan clan, string kingdomId) { return PoliciesSystem.LawInfluence(clan, kingdomId); }

    /// <summary>
    /// Delegates to the policy subsystem.
    /// </summary>
    public double LawBattleInfluenceFactor(Clan clan) { return PoliciesSystem.LawBattleInfluenceFactor(clan); }

    /// <summary>
    /// Delegates to the policy subsystem.
    /// </summary>
    internal int LawBallotMultiplier(KingdomDecision decision, string clanId) { return PoliciesSystem.LawBallotMultiplier(decision, clanId); }

    /// <summary>What the player spends to introduce a policy.</summary>
    public int PlayerProposalCost() { return PoliciesSystem.PlayerProposalCost(); }

    /// <summary>
    /// Takes the clan being executed.
    /// </summary>
    public int ExecutionInfluenceCost(Clan clan) { return PoliciesSystem.ExecutionInfluenceCost(clan); }

    /// <summary>
    /// Internal daily tick for policy income.
    /// </summary>
    internal void DailyLawIncome() { PoliciesSystem.DailyLawIncome(); }

    /// <summary>Why a policy cannot be proposed right now; "" when it can.</summary>
    public string ProposeLawReason(KingdomLaw law, bool repeal) { return PoliciesSystem.ProposeLawReason(law, repeal); }

    /// <summary>
    /// repeal is forwarded with the policy, so proposing and repealing share one entry point, as in
    /// ProposeLawReason.
    /// </summary>
    public CommandResult ProposeLaw(KingdomLaw law, bool repeal) { return PoliciesSystem.ProposeLaw(law, repeal); }

    /// <summary>
    /// Delegates to the policy subsystem.
    /// </summary>
    internal string LawDecisionStaleReason(KingdomDecision decision) { return PoliciesSystem.LawDecisionStaleReason(decision); }

    /// <summary>
    /// effect is an out value filled by the policy subsystem.
    /// </summary>
    internal void ApplyLawDecision(KingdomDecision decision, out string effect) { PoliciesSystem.ApplyLawDecision(decision, out effect); }

    /// <summary>
    /// reason is an out value returned alongside the bool.
    /// </summary>
    internal bool CouncilLawPreference(KingdomDecision decision, Clan clan, out string reason) { return PoliciesSystem.CouncilLawPreference(decision, clan, out reason); }

    /// <summary>
    /// Internal daily tick for policy proposals.
    /// </summary>
    internal void DailyLawProposals() { PoliciesSystem.DailyLawProposals(); }

    /// <summary>
    /// Although it sits in the policy region, this and the members down to DailyMilitaryParties
    /// forward to MilitaryRecoverySystem and MilitaryAiSystem.
    /// </summary>
    public void ReconcileMilitaryParties() { MilitaryRecoverySystem.ReconcileMilitaryParties(); }

    /// <summary>
    /// Delegates to MilitaryRecoverySystem.
    /// </summary>
    internal bool MilitaryPartyReserved(string partyId) => MilitaryRecoverySystem.MilitaryPartyReserved(partyId);

    /// <summary>
    /// Returns the bool from MilitaryRecoverySystem directly.
    /// </summary>
    public bool TrimMilitaryPartyHistory() => MilitaryRecoverySystem.TrimMilitaryPartyHistory();

    /// <summary>
    /// Delegates to MilitaryAiSystem.
    /// </summary>
    internal IEnumerable<Settlement> MilitaryFriendlySettlements(Party party) => MilitaryAiSystem.MilitaryFriendlySettlements(party);

    /// <summary>
    /// Takes both the party and its MilitaryPartyState record.
    /// </summary>
    public Settlement MilitaryRecallSettlement(Party party, MilitaryPartyState record) { return MilitaryAiSystem.MilitaryRecallSettlement(party, record); }

    /// <summary>
    /// hostiles and options are lists passed by reference, so any changes the military AI makes to
    /// options are visible to the caller afterwards.
    /// </summary>
    internal void MilitaryOptions(Party party, Clan clan, double strength, List<(Party, double, double)> hostiles, List<Campaign.AiOption> options) { MilitaryAiSystem.MilitaryOptions(party, clan, strength, hostiles, options); }

    /// <summary>
    /// Delegates to MilitaryAiSystem.
    /// </summary>
    internal void MilitarySettlementArrival(Party party, Settlement settlement) { MilitaryAiSystem.MilitarySettlementArrival(party, settlement); }

    /// <summary>
    /// Delegates to MilitaryAiSystem.
    /// </summary>
    public void DailyMilitaryParties() { MilitaryAiSystem.DailyMilitaryParties(); }

    #endregion

    #region Conversation and relationships (intelligence surfaced as talk)

    /// <summary>
    /// The public name differs from its target, ScoutingSystem.Range; the bounds are passed through
    /// in the same order.
    /// </summary>
    public static string ScoutRange(int low, int high) { return ScoutingSystem.Range(low, high); }

    /// <summary>
    /// Delegates to ScoutingSystem.
    /// </summary>
    internal void HourlyScouting() { ScoutingSystem.HourlyScouting(); }

    /// <summary>
    /// Delegates to CompanionRecoverySystem.
    /// </summary>
    public void RecoverSeparatedCompanions() { CompanionRecoverySystem.RecoverSeparatedCompanions(); }

    /// <summary>
    /// Takes the hero, a starting position and a reason text.
    /// </summary>
    internal void ShelterCompanion(Hero hero, Vec2 from, string reason) { CompanionRecoverySystem.ShelterCompanion(hero, from, reason); }

    /// <summary>
    /// Delegates to ConversationsSystem.
    /// </summary>
    public static Campaign.Personality PersonalityOf(Hero h) { return ConversationsSystem.PersonalityOf(h); }

    /// <summary>
    /// Delegates to ConversationsSystem.
    /// </summary>
    public static string DescribePersonality(Hero h) { return ConversationsSystem.DescribePersonality(h); }

    /// <summary>
    /// Keyed by hero id.
    /// </summary>
    public string TalkReason(string heroId) { return ConversationsSystem.TalkReason(heroId); }

    /// <summary>
    /// Keyed by hero id, like TalkReason.
    /// </summary>
    public Conversation StartConversation(string heroId) { return ConversationsSystem.StartConversation(heroId); }

    /// <summary>
    /// Identifies the person by town role and index rather than by hero id.
    /// </summary>
    public Conversation StartTownConversation(string role, int person) { return ConversationsSystem.StartTownConversation(role, person); }

    /// <summary>
    /// Delegates to ConversationsSystem.
    /// </summary>
    public void ChooseConversationOption(Conversation c, string optionId) { ConversationsSystem.ChooseConversationOption(c, optionId); }

    /// <summary>
    /// Delegates to ConversationsSystem.
    /// </summary>
    public string EncounterTalkReason() { return ConversationsSystem.EncounterTalkReason(); }

    /// <summary>
    /// Delegates to ConversationsSystem.
    /// </summary>
    public Conversation StartEncounterTalk() { return ConversationsSystem.StartEncounterTalk(); }

    /// <summary>
    /// Delegates to ConversationsSystem.
    /// </summary>
    public void CloseBarter(Conversation c) { ConversationsSystem.CloseBarter(c); }

    /// <summary>
    /// Static helper forwarded to ConversationsSystem.
    /// </summary>
    internal static string First(Hero h) { return ConversationsSystem.First(h); }

    /// <summary>
    /// Delegates to ConversationsSystem.
    /// </summary>
    internal int HeroRelation(Hero h) { return ConversationsSystem.HeroRelation(h); }

    /// <summary>
    /// Delegates to ConversationsSystem.
    /// </summary>
    internal bool HeroIsEnemy(Hero h) { return ConversationsSystem.HeroIsEnemy(h); }

    /// <summary>
    /// The params array is handed over whole.
    /// </summary>
    internal static T Pick<T>(Random r, params T[] options) { return ConversationsSystem.Pick(r, options); }

    /// <summary>
    /// Static and keyed only by the string.
    /// </summary>
    internal static int StableSeed(string key) { return ConversationsSystem.StableSeed(key); }

    /// <summary>
    /// Takes the conversation and a topic string.
    /// </summary>
    internal Random TalkRandom(Conversation c, string topic) { return ConversationsSystem.TalkRandom(c, topic); }

    /// <summary>
    /// Static helper forwarded to ConversationsSystem.
    /// </summary>
    internal static string Cap(string s) { return ConversationsSystem.Cap(s); }

    /// <summary>
    /// mapTarget is an out value filled by ConversationsSystem. HeroWhereabouts in the encyclopedia
    /// region goes to EncyclopediaSystem instead.
    /// </summary>
    internal string HeroWhereaboutsForTalk(Hero other, out string mapTarget) { return ConversationsSystem.HeroWhereaboutsForTalk(other, out mapTarget); }

    /// <summary>
    /// Static helper forwarded to ConversationsSystem.
    /// </summary>
    internal static string SkillWord(string id) { return ConversationsSystem.SkillWord(id); }

    /// <summary>
    /// Takes the role and the settlement.
    /// </summary>
    public static string TownRoleName(string role, Settlement s) { return ConversationsSystem.TownRoleName(role, s); }

    #endregion

    #region Kingdom armies

    /// <summary>
    /// Delegates to KingdomArmyAiSystem.
    /// </summary>
    internal bool KingdomArmyAwaitingRelease(Party party) => KingdomArmyAiSystem.KingdomArmyAwaitingRelease(party);

    /// <summary>
    /// Has the same shape as MilitaryOptions, and the options list is again shared by reference
    /// with the kingdom army AI.
    /// </summary>
    internal void KingdomArmyOptions(Party party, Clan clan, double strength, List<(Party, double, double)> hostiles, List<Campaign.AiOption> options) { KingdomArmyAiSystem.KingdomArmyOptions(party, clan, strength, hostiles, options); }

    /// <summary>
    /// Delegates to KingdomArmyAiSystem.
    /// </summary>
    internal void KingdomArmySettlementArrival(Party party, Settlement settlement) { KingdomArmyAiSystem.KingdomArmySettlementArrival(party, settlement); }

    #endregion

    #region Clan allegiance

    /// <summary>
    /// Delegates to ClanAllegianceSystem.
    /// </summary>
    public void EnsureClanAllegianceFields() { ClanAllegianceSystem.EnsureClanAllegianceFields(); }

    /// <summary>
    /// Returns a long from ClanAllegianceSystem.
    /// </summary>
    public long ClanAllegianceCooldown(string clanId) { return ClanAllegianceSystem.ClanAllegianceCooldown(clanId); }

    /// <summary>Quote a clan's price and odds.</summary>
    public ClanRecruitmentQuote QuoteClanRecruitment(string targetClanId) { return ClanAllegianceSystem.QuoteClanRecruitment(targetClanId); }

    /// <summary>
    /// expectedQuote defaults to null and is forwarded with the target clan id.
    /// </summary>
    public CommandResult RecruitClan(string targetClanId, ClanRecruitmentQuote expectedQuote = null) { return ClanAllegianceSystem.RecruitClan(targetClanId, expectedQuote); }

    /// <summary>
    /// Delegates to ClanAllegianceSystem.
    /// </summary>
    internal void ClearClanIndependentDiplomacy(string clanId) { ClanAllegianceSystem.ClearClanIndependentDiplomacy(clanId); }

    /// <summary>Records a clan allegiance event.</summary>
    internal void RecordClanAllegiance(Clan clan, string former, string sponsor, ClanAllegianceChange kind, long payment = 0) { ClanAllegianceSystem.RecordClanAllegiance(clan, former, sponsor, kind, payment); }

    /// <summary>
    /// Takes both the target clan id and a kingdom id.
    /// </summary>
    public string ClanExpulsionStaleReason(string targetClanId, string kingdomId) { return ClanAllegianceSystem.ClanExpulsionStaleReason(targetClanId, kingdomId); }

    /// <summary>
    /// Takes the same pair of ids as ClanExpulsionStaleReason.
    /// </summary>
    public string CouncilExpulsionReason(string targetClanId, string kingdomId) { return ClanAllegianceSystem.CouncilExpulsionReason(targetClanId, kingdomId); }

    /// <summary>
    /// Returns ClanAllegianceSystem's CommandResult.
    /// </summary>
    public CommandResult ApplyCouncilExpulsion(KingdomDecision decision) { return ClanAllegianceSystem.ApplyCouncilExpulsion(decision); }

    /// <summary>
    /// Delegates to ClanAllegianceSystem.
    /// </summary>
    public string ClanDefectionReason(string clanId) { return ClanAllegianceSystem.ClanDefectionReason(clanId); }

    /// <summary>
    /// Public daily tick for clan allegiance.
    /// </summary>
    public void DailyClanAllegiance() { ClanAllegianceSystem.DailyClanAllegiance(); }

    #endregion

    #region Movement and sight

    /// <summary>
    /// Public, whereas ComputeUnaccompaniedSpeed below is internal.
    /// </summary>
    public SpeedBreakdown ComputeSpeed(Party p) { return MovementSystem.ComputeSpeed(p); }

    /// <summary>
    /// Delegates to MovementSystem.
    /// </summary>
    internal SpeedBreakdown ComputeUnaccompaniedSpeed(Party p) { return MovementSystem.ComputeUnaccompaniedSpeed(p); }

    /// <summary>
    /// Delegates to MovementSystem.
    /// </summary>
    public double SightRange(Party p) { return MovementSystem.SightRange(p); }

    /// <summary>
    /// Takes no party, unlike NightSight.
    /// </summary>
    public double PlayerNightSight() { return MovementSystem.PlayerNightSight(); }

    /// <summary>
    /// The scouting value is passed in by the caller.
    /// </summary>
    public double NightSight(Party p, int scouting) { return MovementSystem.NightSight(p, scouting); }

    /// <summary>
    /// targetId and reason default to "" and are forwarded as given; the bool comes from
    /// MovementSystem.
    /// </summary>
    public bool SetMoveOrder(Party p, OrderKind kind, Vec2 point, string targetId = "", string reason = "") { return MovementSystem.SetMoveOrder(p, kind, point, targetId, reason); }

    /// <summary>
    /// Delegates to MovementSystem.
    /// </summary>
    public void ClearOrder(Party p) { MovementSystem.ClearOrder(p); }

    /// <summary>
    /// Moves by the hours given and returns the segments MovementSystem produces.
    /// </summary>
    internal List<MoveSegment> MoveParties(double hours) { return MovementSystem.MoveParties(hours); }

    /// <summary>
    /// Delegates to MovementSystem.
    /// </summary>
    public bool CanEnter(Party p, Settlement s) { return MovementSystem.CanEnter(p, s); }

    /// <summary>
    /// Delegates to MovementSystem.
    /// </summary>
    internal void TryEnterSettlement(Party p, Settlement s) { MovementSystem.TryEnterSettlement(p, s); }

    /// <summary>
    /// Delegates to MovementSystem.
    /// </summary>
    internal void LeaveSettlementInternal(Party p) { MovementSystem.LeaveSettlementInternal(p); }

    /// <summary>
    /// Delegates to MovementSystem.
    /// </summary>
    public bool CanSee(Party observer, Party target) { return MovementSystem.CanSee(observer, target); }

    /// <summary>
    /// Delegates to MovementSystem.
    /// </summary>
    internal void UpdateVisibility() { MovementSystem.UpdateVisibility(); }

    /// <summary>
    /// Delegates to MovementSystem.
    /// </summary>
    public static int EstimateCount(int n) { return MovementSystem.EstimateCount(n); }

    /// <summary>
    /// Delegates to MovementSystem.
    /// </summary>
    internal void ExpireSightings() { MovementSystem.ExpireSightings(); }

    /// <summary>
    /// Delegates to MovementSystem.
    /// </summary>
    public bool IsKnownToPlayer(Party p) { return MovementSystem.IsKnownToPlayer(p); }

    /// <summary>
    /// Delegates to MovementSystem.
    /// </summary>
    public bool IsPlayerCaravan(Party p) { return MovementSystem.IsPlayerCaravan(p); }

    #endregion

    #region Encyclopedia

    /// <summary>
    /// Static and keyed only by category.
    /// </summary>
    public static IReadOnlyList<string> EncyclopediaSorts(EncyclopediaCategory category) { return EncyclopediaSystem.EncyclopediaSorts(category); }

    /// <summary>
    /// Instance method, unlike the static EncyclopediaFilter and EncyclopediaFacets.
    /// </summary>
    public List<EncyclopediaEntry> EncyclopediaEntries(EncyclopediaCategory category) { return EncyclopediaSystem.EncyclopediaEntries(category); }

    /// <summary>
    /// Static; works on any entries passed in.
    /// </summary>
    public static List<EncyclopediaEntry> EncyclopediaFilter(IEnumerable<EncyclopediaEntry> entries, EncyclopediaQuery query) { return EncyclopediaSystem.EncyclopediaFilter(entries, query); }

    /// <summary>
    /// Builds facets from the entries passed in.
    /// </summary>
    public static SortedDictionary<string, List<string>> EncyclopediaFacets(IEnumerable<EncyclopediaEntry> entries) { return EncyclopediaSystem.EncyclopediaFacets(entries); }

    /// <summary>
    /// max defaults to 40 and is forwarded.
    /// </summary>
    public List<EncyclopediaEntry> EncyclopediaSearch(string text, int max = 40) { return EncyclopediaSystem.EncyclopediaSearch(text, max); }

    /// <summary>
    /// Keyed by link.
    /// </summary>
    public EncyclopediaPage EncyclopediaPage(string link) { return EncyclopediaSystem.EncyclopediaPage(link); }

    /// <summary>
    /// mapTarget is an out value filled by EncyclopediaSystem.
    /// </summary>
    public string HeroWhereabouts(Hero h, out string mapTarget) { return EncyclopediaSystem.HeroWhereabouts(h, out mapTarget); }

    /// <summary>
    /// Delegates to EncyclopediaSystem.
    /// </summary>
    public bool KnowsHero(Hero h) { return EncyclopediaSystem.KnowsHero(h); }

    /// <summary>
    /// Delegates to EncyclopediaSystem.
    /// </summary>
    internal void NoteHeroesMet() { EncyclopediaSystem.NoteHeroesMet(); }

    /// <summary>
    /// Delegates to EncyclopediaSystem.
    /// </summary>
    public string PartyStrengthText(Party p) { return EncyclopediaSystem.PartyStrengthText(p); }

    /// <summary>
    /// Read through to EncyclopediaSystem on every access.
    /// </summary>
    public IReadOnlyList<string> EncyclopediaBookmarks { get { return EncyclopediaSystem.EncyclopediaBookmarks; } }

    /// <summary>
    /// Keyed by link, as ToggleEncyclopediaBookmark is.
    /// </summary>
    public bool IsEncyclopediaBookmark(string link) { return EncyclopediaSystem.IsEncyclopediaBookmark(link); }

    /// <summary>
    /// Returns EncyclopediaSystem's CommandResult.
    /// </summary>
    public CommandResult ToggleEncyclopediaBookmark(string link) { return EncyclopediaSystem.ToggleEncyclopediaBookmark(link); }

    #endregion

    #region Hero bonds

    /// <summary>
    /// detail defaults to "" and is forwarded with the kind.
    /// </summary>
    public void RememberHero(Hero h, string kind, string detail = "") { HeroBondsSystem.RememberHero(h, kind, detail); }

    /// <summary>
    /// Keyed by hero id.
    /// </summary>
    public IReadOnlyList<HeroMemoryState> MemoriesOf(string heroId) { return HeroBondsSystem.MemoriesOf(heroId); }

    #endregion

}
