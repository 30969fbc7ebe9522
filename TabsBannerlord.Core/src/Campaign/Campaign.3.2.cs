using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign {
  public sealed partial class Campaign {
    // ---------------------------------------------------------------------- diplomacy

    public CommandResult DeveloperAlliance(string kingdomId, bool on) => DeveloperDiplomacySystem.DeveloperAlliance(kingdomId, on);
    /// <summary>
    /// All of these developer commands hand off unchanged to DeveloperDiplomacySystem and return
    /// its result as it comes.
    /// </summary>
    public CommandResult DeveloperTradeAgreement(string kingdomId, bool on) => DeveloperDiplomacySystem.DeveloperTradeAgreement(kingdomId, on);
    public CommandResult DeveloperTributePeace(string kingdomId, bool theyPay) => DeveloperDiplomacySystem.DeveloperTributePeace(kingdomId, theyPay);
    public CommandResult DeveloperAllyCallsYou(string kingdomId) => DeveloperDiplomacySystem.DeveloperAllyCallsYou(kingdomId);
    public CommandResult DeveloperWeakenKingdom(string kingdomId) => DeveloperDiplomacySystem.DeveloperWeakenKingdom(kingdomId);
    public CommandResult DeveloperRulerDies(string kingdomId) => DeveloperDiplomacySystem.DeveloperRulerDies(kingdomId);
    public CommandResult DeveloperCloseCouncilVotes() => DeveloperDiplomacySystem.DeveloperCloseCouncilVotes();
    public CommandResult DeveloperRunAiDiplomacy() => DeveloperDiplomacySystem.DeveloperRunAiDiplomacy();
    // Developer cheats: gather / converge the armies right now.
    public CommandResult DeveloperGatherArmies() => DeveloperDiplomacySystem.DeveloperGatherArmies();
    public CommandResult DeveloperGoToArmy() => DeveloperDiplomacySystem.DeveloperGoToArmy();

    // ---------------------------------------------------------------------- settings

    // the player-facing bundled settings
    public string DifficultyPreset => Difficulty.PresetOf(Settings);

    /// <summary>
    /// Preset names must match Difficulty.Presets exactly, because Contains compares them as given.
    /// </summary>
    public CommandResult SetDifficultyPreset(string preset) {
      // Unknown preset names are rejected before anything changes, so Settings is never left
      // half-applied.
      if (!Difficulty.Presets.Contains(preset)) return CommandResult.Fail("Unknown difficulty.");
      // The preset overwrites the settings in place. DifficultyPreset reads its answer back from
      // those same settings, so a hand-tuned option can make it report something other than the
      // last preset chosen.
      Difficulty.Apply(Settings, preset);
      State.AddLog(TabsBannerlord.Core.State.LogCategory.Info, "Difficulty set to " + preset + ".");
      // Touch runs only after the settings have changed, and on the success path alone.
      State.Touch();
      return CommandResult.Success("Difficulty: " + preset + ".");
    }

    // read the declared choice list, never from duplicated UI or numeric literals
    public CommandResult SetDifficultyOption(string optionId, int index) {
      // Options are matched by Id. If two options share an Id, only the first one can ever be set.
      var option = Difficulty.Options.FirstOrDefault(o => o.Id == optionId);
      // The index must fall inside Values; Labels is then read at the same index, so every option
      // needs at least as many labels as values.
      if (option == null || index < 0 || index >= option.Values.Length) return CommandResult.Fail("Unknown difficulty setting.");
      // Unlike a preset change, a single option change writes no log entry.
      Difficulty.SetOption(Settings, option, index);
      State.Touch();
      return CommandResult.Success(option.Name + ": " + option.Labels[index] + ".");
    }

    // damage dealt TO a combatant by the battle engine, with the difficulty settings.
    public double DifficultyHealthMultiplier(Combatant c) {
      // A missing combatant, and anyone who is neither the player's hero nor in the player's
      // party, takes damage unscaled.
      if (c == null) return 1.0;
      var s = Settings;
      // The player's hero divides by the player-damage setting rather than the troop one, and that
      // check comes first. A setting of 2.0 gives 0.5; the floor of 0.1 caps the result at 10 and
      // keeps a zero setting from dividing by zero.
      if (c.IsHero && c.HeroId == State.PlayerHeroId) return 1.0 / Math.Max(0.1, s.PlayerDamageTaken);
      // The length check stops an empty party id from matching an empty PlayerPartyId, which would
      // make every partyless combatant count as the player's troop.
      if (c.PartyId.Length > 0 && c.PartyId == State.PlayerPartyId) return 1.0 / Math.Max(0.1, s.TroopDamageTaken);
      return 1.0;
    }

    public void EnsureDiplomacyFields() { DiplomacySystem.EnsureDiplomacyFields(); }

    public long TruceDaysRemaining(string a, string b) { return DiplomacySystem.TruceDaysRemaining(a, b); }

    internal bool DiplomacyFactionReserved(string factionId) { return DiplomacySystem.DiplomacyFactionReserved(factionId); }

    internal bool KnownDiplomacyFaction(string factionId) { return DiplomacySystem.KnownDiplomacyFaction(factionId); }

    internal bool HasIndependentDiplomacyObligations() { return DiplomacySystem.HasIndependentDiplomacyObligations(); }

    // the living ruler whose orders a realm's politics run on.
    internal Clan LivingDiplomacyRuler(string kingdomId) { return DiplomacySystem.LivingDiplomacyRuler(kingdomId); }

    // why the player can't open this diplomacy, or empty. One outcome for every diplomatic action.
    internal string PlayerDiplomacyReason(string targetKingdomId) { return DiplomacySystem.PlayerDiplomacyReason(targetKingdomId); }

    public string DeclareKingdomWarReason(string targetKingdomId) { return DiplomacySystem.DeclareKingdomWarReason(targetKingdomId); }

    public CommandResult DeclareKingdomWar(string targetKingdomId) { return DiplomacySystem.DeclareKingdomWar(targetKingdomId); }

    public TradeQuote QuoteKingdomPeace(string targetKingdomId) { return DiplomacySystem.QuoteKingdomPeace(targetKingdomId); }

    public CommandResult MakeKingdomPeace(string targetKingdomId) { return DiplomacySystem.MakeKingdomPeace(targetKingdomId); }

    /// <summary>
    /// An empty payer, an empty recipient and a zero payment are the defaults, so a truce with no
    /// tribute attached needs only the two faction ids.
    /// </summary>
    internal void AddDiplomacyTruce(string a, string b, string payer = "", string recipient = "", long payment = 0) { DiplomacySystem.AddDiplomacyTruce(a, b, payer, recipient, payment); }

    internal string DiplomacyFactionName(string id) { return DiplomacySystem.DiplomacyFactionName(id); }

    internal void FinishDiplomacyChange(string a, string b, string message) { DiplomacySystem.FinishDiplomacyChange(a, b, message); }

    internal void RemoveExpiredPairTruces(string a, string b) { DiplomacySystem.RemoveExpiredPairTruces(a, b); }

    /// <summary>
    /// Moves independent diplomatic standing from one faction id to another.
    /// </summary>
    internal void MigrateIndependentDiplomacy(string oldFactionId, string newFactionId) { DiplomacySystem.MigrateIndependentDiplomacy(oldFactionId, newFactionId); }

    public double KingdomMilitaryStrength(string kingdomId) { return DiplomacySystem.KingdomMilitaryStrength(kingdomId); }

    internal bool DiplomacyFrontier(string a, string b) { return DiplomacySystem.DiplomacyFrontier(a, b); }

    public void DailyDiplomacy() { DiplomacySystem.DailyDiplomacy(); }

    /// <summary>
    /// Consequences of a diplomacy change go to DiplomacyConsequencesSystem rather than
    /// DiplomacySystem.
    /// </summary>
    public void OnDiplomacyChanged() { DiplomacyConsequencesSystem.OnDiplomacyChanged(); }

    // ---------------------------------------------------------------------- discoveries

    // caves, towers, monuments and the like - the overworld points of interest - sit around the
    // map as LOCATIONS you have to go to.
    internal void PlaceDiscoverySites() { DiscoveriesSystem.PlaceDiscoverySites(); }

    /// <summary>
    /// This is static, so it can be called without a campaign instance.
    /// </summary>
    public static string SiteKindName(SiteKind kind) => DiscoveriesSystem.SiteKindName(kind);

    public List<DiscoverySite> KnownSites() => DiscoveriesSystem.KnownSites();

    public DiscoverySite Site(string id) => DiscoveriesSystem.Site(id);

    // the site standing where the party is
    internal DiscoverySite SiteHere() => DiscoveriesSystem.SiteHere();

    public string SiteHereId => DiscoveriesSystem.SiteHereId;

    internal void HourlyDiscoveries() { DiscoveriesSystem.HourlyDiscoveries(); }

    internal int BestScout() { return DiscoveriesSystem.BestScout(); }

    public StoryPrompt SitePrompt(string siteId) => DiscoveriesSystem.SitePrompt(siteId);

    public CommandResult ExploreSite(string siteId, string option) => DiscoveriesSystem.ExploreSite(siteId, option);

    // ---------------------------------------------------------------------- economy

    public void EnsureEconomyFields() { EconomySystem.EnsureEconomyFields(); }

    public string PrimaryVillageGood(Settlement s) { return EconomySystem.PrimaryVillageGood(s); }

    public int CargoCount(Party p, string goodId) { return EconomySystem.CargoCount(p, goodId); }

    public double CargoWeight(Party p) { return EconomySystem.CargoWeight(p); }

    public double CargoCapacity(Party p) { return EconomySystem.CargoCapacity(p); }

    public int MarketStock(Settlement s, string goodId) { return EconomySystem.MarketStock(s, goodId); }

    // you sell at a loss and buy at a premium unless you're good at trade
    public static double TradeRate(bool buying, int tradeSkill, double haggle = 0) => EconomySystem.TradeRate(buying, tradeSkill, haggle);

    public double PlayerHaggle() { return EconomySystem.PlayerHaggle(); }

    // the player's own trading skill
    public int PlayerTradeSkill() { return EconomySystem.PlayerTradeSkill(); }

    // the price per unit at a market - the price MODEL plus the player's trade and haggling skills
    public long CommodityPrice(Settlement s, string goodId, bool buying, int stock, int tradeSkill = 0, double haggle = 0) => EconomySystem.CommodityPrice(s, goodId, buying, stock, tradeSkill, haggle);

    // why the player can't go to market right now
    internal string CargoCommandReason() { return EconomySystem.CargoCommandReason(); }

    // why this settlement's market isn't open to the player, or empty.
    public string MarketAccessReason() { return EconomySystem.MarketAccessReason(); }

    public TradeQuote QuoteTrade(string goodId, int count, bool buying) { return EconomySystem.QuoteTrade(goodId, count, buying); }

    public CommandResult TradeGoods(string goodId, int count, bool buying) { return EconomySystem.TradeGoods(goodId, count, buying); }

    // a whole purchase list (commodity id -> count) bought and paid for in one transaction
    public ShoppingQuote QuoteShoppingList(IEnumerable<KeyValuePair<string, int>> list) { return EconomySystem.QuoteShoppingList(list); }

    /// <summary>
    /// The whole list is bought and paid for in one transaction.
    /// </summary>
    public CommandResult BuyShoppingList(IEnumerable<KeyValuePair<string, int>> list) { return EconomySystem.BuyShoppingList(list); }

    public string CargoDropReason(string goodId, int count) { return EconomySystem.CargoDropReason(goodId, count); }

    public CommandResult DropCargo(string goodId, int count) { return EconomySystem.DropCargo(goodId, count); }

    public void DailyMarkets() { EconomySystem.DailyMarkets(); }

    public void VillageTradeArrival(Party p, Settlement s) { EconomySystem.VillageTradeArrival(p, s); }

    // ---------------------------------------------------------------------- elections

    public double ClaimScore(Clan clan) => ElectionsSystem.ClaimScore(clan);

    // a ruler's death opens a claim
    internal void NoteRulerDeath(Hero h) { ElectionsSystem.NoteRulerDeath(h); }

    internal void DailyElections() { ElectionsSystem.DailyElections(); }

    public string AbdicateReason() => ElectionsSystem.AbdicateReason();

    public CommandResult Abdicate() => ElectionsSystem.Abdicate();

    // whether the ballot an old decision was cast for still is the one faced
    internal string ElectionStaleReason(KingdomDecision decision) => ElectionsSystem.ElectionStaleReason(decision);

    // how each member of a committee of peers actually votes
    internal bool CouncilElectionPreference(
      KingdomDecision decision, Clan clan, out string reason) => ElectionsSystem.CouncilElectionPreference(decision, clan, out reason);

    // the outcome, by the realm's own custom
    internal void ApplyElection(KingdomDecision decision, out string effect) { ElectionsSystem.ApplyElection(decision, out effect); }

    // ---------------------------------------------------------------------- encounters
    //
    // an encounter is two parties and two answers - each side fights (chases the other down), runs
    // (flees), or just is (remains, and waits to be caught).
    public static double ClosestApproach(Vec2 a0, Vec2 a1, Vec2 b0, Vec2 b1, out double t) => EncountersSystem.ClosestApproach(a0, a1, b0, b1, out t);

    public bool IsInterceptable(Party p) => EncountersSystem.IsInterceptable(p);

    internal void DetectEncounters(List<MoveSegment> moves) { EncountersSystem.DetectEncounters(moves); }

    // start (or find) an encounter the initiator chooses
    public Encounter StartEncounter(Party initiator, Party target) => EncountersSystem.StartEncounter(initiator, target);

    internal void ResolveAiEncounter(Encounter enc) { EncountersSystem.ResolveAiEncounter(enc); }

    /// <summary>
    /// disengageParty is optional and defaults to null.
    /// </summary>
    public void CancelEncounter(Encounter enc, string reason, string disengageParty = null) { EncountersSystem.CancelEncounter(enc, reason, disengageParty); }

    internal void PruneEncounters() { EncountersSystem.PruneEncounters(); }

    public Encounter PendingPlayerEncounter => EncountersSystem.PendingPlayerEncounter;

    // ---------------------------------------------------------------------- encyclopedia

    public static IReadOnlyList<string> EncyclopediaSorts(EncyclopediaCategory category) => EncyclopediaSystem.EncyclopediaSorts(category);

    // everything learned so far, of one category
    public List<EncyclopediaEntry> EncyclopediaEntries(EncyclopediaCategory category) => EncyclopediaSystem.EncyclopediaEntries(category);

    public static List<EncyclopediaEntry> EncyclopediaFilter(IEnumerable<EncyclopediaEntry> entries, EncyclopediaQuery query) => EncyclopediaSystem.EncyclopediaFilter(entries, query);

    public static SortedDictionary<string, List<string>> EncyclopediaFacets(IEnumerable<EncyclopediaEntry> entries) => EncyclopediaSystem.EncyclopediaFacets(entries);

    // free search over the company's own knowledge
    public List<EncyclopediaEntry> EncyclopediaSearch(string text, int max = 40) => EncyclopediaSystem.EncyclopediaSearch(text, max);

    // one page, in full
    public EncyclopediaPage EncyclopediaPage(string link) => EncyclopediaSystem.EncyclopediaPage(link);

    // where a hero is to be found, right now. mapTarget is set when the answer is a place the
    // player could go.
    public string HeroWhereabouts(Hero h, out string mapTarget) => EncyclopediaSystem.HeroWhereabouts(h, out mapTarget);

    public bool KnowsHero(Hero h) => EncyclopediaSystem.KnowsHero(h);

    internal void NoteHeroesMet() { EncyclopediaSystem.NoteHeroesMet(); }

    public string PartyStrengthText(Party p) => EncyclopediaSystem.PartyStrengthText(p);

    // ---------------------------------------------------------------------- bookmarks

    // the player's bookmarked encyclopedia pages, as id links
    public IReadOnlyList<string> EncyclopediaBookmarks => EncyclopediaSystem.EncyclopediaBookmarks;

    public bool IsEncyclopediaBookmark(string link) => EncyclopediaSystem.IsEncyclopediaBookmark(link);

    public CommandResult ToggleEncyclopediaBookmark(string link) => EncyclopediaSystem.ToggleEncyclopediaBookmark(link);

    // ---------------------------------------------------------------------- enterprises

    public void EnsureEnterpriseFields() { EnterprisesSystem.EnsureEnterpriseFields(); }

    public string BuyWorkshopReason(string typeId) { return EnterprisesSystem.BuyWorkshopReason(typeId); }

    public CommandResult BuyWorkshop(string typeId) { return EnterprisesSystem.BuyWorkshop(typeId); }

    // why a registered workshop can't take this action right now (else empty)
    public string WorkshopActionReason(string id, string action, long amount = 0) { return EnterprisesSystem.WorkshopActionReason(id, action, amount); }

    public CommandResult SetWorkshopEnabled(string id, bool enabled) { return EnterprisesSystem.SetWorkshopEnabled(id, enabled); }

    public CommandResult FundWorkshop(string id, long amount) { return EnterprisesSystem.FundWorkshop(id, amount); }

    public CommandResult WithdrawWorkshop(string id, long amount) { return EnterprisesSystem.WithdrawWorkshop(id, amount); }

    public CommandResult SellWorkshop(string id) { return EnterprisesSystem.SellWorkshop(id); }

    public string AbandonWorkshopReason(string id) { return EnterprisesSystem.AbandonWorkshopReason(id); }

    // give the holding up.
    public CommandResult AbandonWorkshop(string id) { return EnterprisesSystem.AbandonWorkshop(id); }

    public string RecharterWorkshopReason(string id) { return EnterprisesSystem.RecharterWorkshopReason(id); }

    public CommandResult RecharterWorkshop(string id) { return EnterprisesSystem.RecharterWorkshop(id); }

    public void DailyEnterprises() { EnterprisesSystem.DailyEnterprises(); }

    // ---------------------------------------------------------------------- equipment

    public void EnsureEquipmentFields() { EquipmentSystem.EnsureEquipmentFields(); }

    public int EquipmentCount(Party party, string itemId) { return EquipmentSystem.EquipmentCount(party, itemId); }

    public int EquipmentStock(Settlement settlement, string itemId) { return EquipmentSystem.EquipmentStock(settlement, itemId); }

    public double EquipmentWeight(Party party) { return EquipmentSystem.EquipmentWeight(party); }

    public OwnedItemInfo ItemInfo(string id) { return EquipmentSystem.ItemInfo(id); }

    // why the player can't equip anyone right now - else empty
    internal string EquipmentCommandReason() { return EquipmentSystem.EquipmentCommandReason(); }

    // why a command naming this hero can't run
    public string EquipmentHeroReason(string heroId) { return EquipmentSystem.EquipmentHeroReason(heroId); }

    // the archetypes a hero may switch between (same troop tree), current one included
    public List<UnitDef> HeroArchetypes(string heroId) { return EquipmentSystem.HeroArchetypes(heroId); }

    // the worn gear a specific change would hand over, in slot order
    public List<EquipmentSlot> ArchetypeReturns(string heroId, string unitId) { return EquipmentSystem.ArchetypeReturns(heroId, unitId); }

    // why a specific archetype switch can't be taken right now, else empty
    public string ArchetypeChangeReason(string heroId, string unitId) { return EquipmentSystem.ArchetypeChangeReason(heroId, unitId); }

    // switch a hero between sibling archetypes
    public CommandResult ChangeHeroArchetype(string heroId, string unitId) { return EquipmentSystem.ChangeHeroArchetype(heroId, unitId); }

    public static string RoleName(TroopRole role) => EquipmentSystem.RoleName(role);

    // what a weapon is typed as, or null for non-weapons
    public TroopRole? WeaponRole(string itemId) { return EquipmentSystem.WeaponRole(itemId); }

    // the paper-doll slot a piece is worn in
    public EquipmentSlot? EquipmentSlotOf(string itemId) { return EquipmentSystem.EquipmentSlotOf(itemId); }

    public bool IsOffHandWeapon(string itemId) { return EquipmentSystem.IsOffHandWeapon(itemId); }

    // whether the hero fights two hands at once
    public bool DualWields(Hero hero) { return EquipmentSystem.DualWields(hero); }

    // why the item can't be worn by this hero right now, else empty
    public string EquipmentEquipReason(string heroId, string itemId, bool offHand = false) { return EquipmentSystem.EquipmentEquipReason(heroId, itemId, offHand); }

    // put an owned piece onto a hero
    public CommandResult EquipHeroItem(string heroId, string itemId, bool offHand = false) { return EquipmentSystem.EquipHeroItem(heroId, itemId, offHand); }

    // why the hero can't take this hand's gear off
    public string EquipmentUnequipReason(string heroId, EquipmentSlot slot) { return EquipmentSystem.EquipmentUnequipReason(heroId, slot); }

    public CommandResult UnequipHeroItem(string heroId, EquipmentSlot slot) { return EquipmentSystem.UnequipHeroItem(heroId, slot); }

    public EquipmentTradeQuote QuoteEquipmentTrade(string itemId, bool buying) { return EquipmentSystem.QuoteEquipmentTrade(itemId, buying); }

    public CommandResult TradeEquipment(string itemId, bool buying) { return EquipmentSystem.TradeEquipment(itemId, buying); }

    // why a drop can't happen right now, else empty - shared by the screen
    // and the command
    public string EquipmentDropReason(string itemId, int count) { return EquipmentSystem.EquipmentDropReason(itemId, count); }

    // abandon owned gear
    public CommandResult DropEquipment(string itemId, int count) { return EquipmentSystem.DropEquipment(itemId, count); }

    /// <summary>
    /// Static, and it works on the inventory dictionary the caller passes in rather than on
    /// campaign state.
    /// </summary>
    internal static void SetEquipmentCount(
      SortedDictionary<string, int> inventory, string id, int count) => EquipmentSystem.SetEquipmentCount(inventory, id, count);

    /// <summary>
    /// Leaving out the loadout (null) is allowed; EquipmentBattlesSystem decides what that means.
    /// </summary>
    public EquipmentCombatStats HeroEquipmentStats(Hero hero, HeroEquipmentState loadout = null) => EquipmentBattlesSystem.HeroEquipmentStats(hero, loadout);

    public static EquipmentCombatStats LoadoutCombatStats(
      CampaignState state, Func<string, UnitDef> unitDef, UnitDef basis, HeroEquipmentState selected) => EquipmentBattlesSystem.LoadoutCombatStats(state, unitDef, basis, selected);

    // a deep copy of a loadout
    public static HeroEquipmentState CopyHeroLoadout(HeroEquipmentState loadout) => EquipmentBattlesSystem.CopyHeroLoadout(loadout);

    // why two companies can't share a kit right now, else empty
    internal string EquipmentReunionReason(Party source, Party target) { return EquipmentBattlesSystem.EquipmentReunionReason(source, target); }

    internal void ReuniteEquipment(Party source, Party target) { EquipmentBattlesSystem.ReuniteEquipment(source, target); }

    /// <summary>
    /// Returns a string result, unlike the void reunion call above.
    /// </summary>
    internal string SeizeEquipment(Party source, Party captor) { return EquipmentBattlesSystem.SeizeEquipment(source, captor); }

    // ---------------------------------------------------------------------- families

    public double HeroAge(Hero h) { return FamiliesSystem.HeroAge(h); }

    public int HeroYears(Hero h) { return FamiliesSystem.HeroYears(h); }

    public bool IsChild(Hero h) { return FamiliesSystem.IsChild(h); }

    public bool IsGrown(Hero h) { return FamiliesSystem.IsGrown(h); }

    public Hero SpouseOf(Hero h) { return FamiliesSystem.SpouseOf(h); }

    public IEnumerable<Hero> ChildrenOf(Hero h) { return FamiliesSystem.ChildrenOf(h); }

    public IEnumerable<Hero> ParentsOf(Hero h) { return FamiliesSystem.ParentsOf(h); }

    public IEnumerable<Hero> SiblingsOf(Hero h) { return FamiliesSystem.SiblingsOf(h); }

    public string MarriageReason(Hero a, Hero b) { return FamiliesSystem.MarriageReason(a, b); }

    // how many lords a clan can grow to sustain
    public int LordPartyLimit(Clan clan) { return FamiliesSystem.LordPartyLimit(clan); }

    // the clan's first settlement, for places that need a home (when they have one)
    public Settlement ClanHome(Clan clan) { return FamiliesSystem.ClanHome(clan); }

    public string ClanSurname(Clan clan) { return FamiliesSystem.ClanSurname(clan); }

    // living clan members, for placing a new character somewhere plausible
    public List<Hero> LivingClanMembers(Clan clan) { return FamiliesSystem.LivingClanMembers(clan); }

    // the concrete settings the screens render
    public CampaignSettings Settings => FamiliesSystem.Settings;

    public void EnsureFamilyFields() { FamiliesSystem.EnsureFamilyFields(); }

    public void StartFamilies() { FamiliesSystem.StartFamilies(); }

    internal bool GiveIdentity(Hero h) { return FamiliesSystem.GiveIdentity(h); }

    internal Hero NewKin(
      Clan clan, HeroSex sex, double age, Settlement home, RandomStream rng, ICollection<string> taken, bool grown, string cultureId = null) => FamiliesSystem.NewKin(clan, sex, age, home, rng, taken, grown, cultureId);

    internal void DailyFamilies() { FamiliesSystem.DailyFamilies(); }

    public string EducationReason(string childId, string stageId, string choiceId) { return FamiliesSystem.EducationReason(childId, stageId, choiceId); }

    public CommandResult ChooseEducation(string childId, string stageId, string choiceId) { return FamiliesSystem.ChooseEducation(childId, stageId, choiceId); }

    /// <summary>
    /// Each entry pairs a child with the education stage due for it.
    /// </summary>
    public List<(Hero child, EducationStageDef stage)> EducationDue() { return FamiliesSystem.EducationDue(); }

    internal void Marry(Hero a, Hero b, Hero mover) { FamiliesSystem.Marry(a, b, mover); }

    internal void DisbandLordParty(Party p, string reason) { FamiliesSystem.DisbandLordParty(p, reason); }

    internal bool HeroBusy(Hero h) { return FamiliesSystem.HeroBusy(h); }

    public void HeroDies(Hero h, string cause) { FamiliesSystem.HeroDies(h, cause); }

    internal void AfterHeroDeath(Hero h, string cause) { FamiliesSystem.AfterHeroDeath(h, cause); }

    /// <summary>
    /// Created the first time it is used and cached after that. The clan-line, heir, inheritance
    /// and divorce calls all go through this one instance.
    /// </summary>
    internal FamilyLawSystem FamilyLawSystem => _familyLawSystem ?? (_familyLawSystem = new FamilyLawSystem(this));

    public bool IsNoble(Hero h) { return FamiliesSystem.IsNoble(h); }

    /// <summary>
    /// The exposed name differs from the FamiliesSystem member it calls.
    /// </summary>
    internal void MoveHeroToClan(Hero h, Clan to) { FamiliesSystem.MoveToClan(h, to); }

    // a clan is extinct when nobody of it lives to hold its lands
    public bool ClanLineEnded(Clan clan) { return FamilyLawSystem.LineEnded(clan); }

    public Hero ClanHeir(Clan clan) { return FamilyLawSystem.ClanHeir(clan); }

    internal void InheritExtinctClans() { FamilyLawSystem.InheritExtinctClans(); }

    public Clan DivorceDestination(Hero spouse) { return FamilyLawSystem.DivorceDestination(spouse); }

    public string DivorceReason() { return FamilyLawSystem.DivorceReason(); }

    public CommandResult Divorce() { return FamilyLawSystem.Divorce(); }

    // ---------------------------------------------------------------------- garrisons

    internal GarrisonsSystem GarrisonsSystem => _garrisonsSystem ?? (_garrisonsSystem = new GarrisonsSystem(this));

    // does this settlement's current garrison improve any of its own troops - the precondition
    // for opening the garrison screen
    public bool GarrisonImproves(Settlement s) { return GarrisonsSystem.Improves(s); }

    // the record the screen edits
    public GarrisonOrdersState GarrisonOrders(Settlement s) { return GarrisonsSystem.OrdersOf(s); }

    public int GarrisonDrillXp(Settlement s) { return GarrisonsSystem.DrillXp(s); }

    public List<UpgradeDef> GarrisonPromotions(Settlement s, string unitId) { return GarrisonsSystem.PromotionsFor(s, unitId); }

    public UpgradeDef GarrisonPromotion(Settlement s, string unitId) { return GarrisonsSystem.PromotionFor(s, unitId); }

    // how many more of one kind the settlement will garrison
    public int GarrisonRoom(Settlement s, string unitId) { return GarrisonsSystem.Room(s, unitId); }

    // men committed to this settlement already
    public int GarrisonIncoming(Settlement s) { return GarrisonsSystem.Incoming(s); }

    /// <summary>
    /// Wages come from SettlementBudgetsSystem, not GarrisonsSystem.
    /// </summary>
    internal double GarrisonWagePerHead(Settlement s, string unitId) { return SettlementBudgetsSystem.GarrisonWagePerHead(s, unitId); }

    public GarrisonPartyState GarrisonPartyFor(Party p) { return GarrisonsSystem.RecordFor(p); }

    public GarrisonPartyState GarrisonPartyRecord(string id) { return GarrisonsSystem.Record(id); }

    public bool IsPlayerGarrisonParty(Party p) { return GarrisonsSystem.IsPlayerGarrisonParty(p); }

    /// <summary>
    /// Each result pairs the garrison record with its party.
    /// </summary>
    public IEnumerable<(GarrisonPartyState rec, Party party)> GarrisonPartiesOf(string clanId) { return GarrisonsSystem.PartiesOf(clanId); }
  }
}
