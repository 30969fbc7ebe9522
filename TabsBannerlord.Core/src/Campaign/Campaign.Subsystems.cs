/*
 * Gives the campaign a single front for its many game layers. It forwards smithing,
 * crafting-order, siege-AI and equipment calls to subsystem objects, and exposes those subsystems
 * as properties that create each one the first time it is read. The constructor takes the content
 * database and saved state, registers custom factions, and resolves the world and its navigation
 * grid. It then runs a fixed chain of Ensure calls that fill defaults into the state before
 * anything reads it. Events queue through Raise and leave through DrainEvents, and the clock is
 * paused, resumed and sped up through a few speed rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.Campaign
{
    public sealed partial class Campaign
    {
        // ---------------------------------------------------------------- smithing & crafting

        /// <summary>The smithing layer's model record — the defaults first, in
        /// case a field was added by a newer build than the save.</summary>
        public void EnsureSmithingFields()
        {
            // Reading this.SmithingSystem creates the smithing subsystem if it does not exist yet,
            // so this call also brings that object into being. The constructor calls this once per
            // load, after the notable fields and before the horse fields.
            this.SmithingSystem.EnsureSmithingFields();
        }

        /// <summary>The heroes of the party fit to work the forge.</summary>
        public IEnumerable<Hero> PartySmiths()
        {
            // The sequence is whatever SmithingSystem.PartySmiths produces, handed back without
            // copying or filtering here.
            return this.SmithingSystem.PartySmiths();
        }

        /// <summary>Has the hero taken the perk?</summary>
        public bool HasHeroPerk(Hero hero, string perkId)
        {
            // The perk check, including what happens for an unknown perk id, is decided entirely
            // by SmithingSystem.
            return this.SmithingSystem.HasHeroPerk(hero, perkId);
        }

        /// <summary>A hero's most smithing stamina.</summary>
        public double SmithingMaxStamina(Hero hero)
        {
            // SmithingMaxStamina and SmithingStamina are separate calls, so a screen showing both
            // reads the current value and the ceiling independently.
            return this.SmithingSystem.SmithingMaxStamina(hero);
        }

        /// <summary>A hero's current smithing stamina.</summary>
        public double SmithingStamina(Hero hero)
        {
            return this.SmithingSystem.SmithingStamina(hero);
        }

        /// <summary>
        /// Internal, so only code in this assembly can run the smithing subsystem's hourly step; it
        /// takes no arguments and returns nothing.
        /// </summary>
        internal void HourlySmithing()
        {
            this.SmithingSystem.HourlySmithing();
        }

        // ---------------------------------------------------------------- smithy work

        /// <summary>Why the player could not smith now, or the empty string.</summary>
        public string SmithyReason() => this.SmithingSystem.SmithyReason();

        /// <summary>Why one hero could not smith, or the empty string.</summary>
        // ReSharper disable once MemberCanBePrivate.Global
        public string SmithReason(string heroId) => this.SmithingSystem.SmithReason(heroId);

        /// <summary>How much of one material the party carries.</summary>
        public int MaterialCount(Party party, SmithingMaterial m)
        {
            // The count comes from SmithingSystem for the given party and material; this method
            // keeps no count of its own.
            return this.SmithingSystem.MaterialCount(party, m);
        }

        internal void AddMaterial(Party party, SmithingMaterial m, int delta)
        {
            // The delta is forwarded unchanged; its sign and any limit on the resulting count are
            // handled by SmithingSystem.AddMaterial.
            this.SmithingSystem.AddMaterial(party, m, delta);
        }

        /// <summary>The recipes the given smith knows.</summary>
        public IEnumerable<RefiningRecipe> KnownRecipes(Hero smith)
        {
            // The recipe list depends on the smith passed in, so two heroes can get different
            // results.
            return this.SmithingSystem.KnownRecipes(smith);
        }

        /// <summary>Why the hero could not refine this recipe, or the empty
        /// string.</summary>
        // ReSharper disable once MemberCanBePrivate.Global
        public string RefineReason(string heroId, string recipeId) => this.SmithingSystem.RefineReason(heroId, recipeId);

        /// <summary>Pay the materials and receive the product of a recipe.</summary>
        public CommandResult Refine(string heroId, string recipeId)
        {
            // The CommandResult built by SmithingSystem is returned as is, so success, failure and
            // message text all come from there.
            return this.SmithingSystem.Refine(heroId, recipeId);
        }

        /// <summary>What an item would break back into when smelted.</summary>
        public SortedDictionary<SmithingMaterial, int> SmeltingPreview(string itemId)
        {
            // The preview is a SortedDictionary keyed by material, so callers that walk it see the
            // materials in the dictionary's key order.
            return this.SmithingSystem.SmeltingPreview(itemId);
        }

        /// <summary>Is this something a forge can smelt?</summary>
        public bool CanSmelt(string itemId)
        {
            // CanSmelt takes only the item id, while SmeltReason below also takes a hero; the
            // first asks about the item alone.
            return this.SmithingSystem.CanSmelt(itemId);
        }

        /// <summary>Why the hero could not smelt this item, or the empty string.</summary>
        public string SmeltReason(string heroId, string itemId)
        {
            return this.SmithingSystem.SmeltReason(heroId, itemId);
        }

        /// <summary>Melt an item down into its materials.</summary>
        public CommandResult Smelt(string heroId, string itemId)
        {
            // The result of the melt, including any change to party materials, is decided by
            // SmithingSystem.Smelt.
            return this.SmithingSystem.Smelt(heroId, itemId);
        }

        // ---------------------------------------------------------------- research & forging

        /// <summary>May this part be hammered into a blade now?</summary>
        public bool PartUnlocked(string partId)
        {
            // The unlock test takes only a part id, so it does not vary by hero.
            return this.SmithingSystem.PartUnlocked(partId);
        }

        /// <summary>The research a weapon class has acquired.</summary>
        public int ResearchPoints(WeaponClass c)
        {
            // ResearchPoints and ResearchNeeded are separate reads that callers can compare to
            // show progress toward the next threshold.
            return this.SmithingSystem.ResearchPoints(c);
        }

        /// <summary>The research a weapon class needs.</summary>
        public int ResearchNeeded(WeaponClass c)
        {
            return this.SmithingSystem.ResearchNeeded(c);
        }

        /// <summary>
        /// Internal; the list of strings SmithingSystem returns for the added points is passed
        /// straight back to the caller.
        /// </summary>
        internal List<string> AddResearch(WeaponClass c, int points)
        {
            return this.SmithingSystem.AddResearch(c, points);
        }

        /// <summary>What a blade of this design would be.</summary>
        public WeaponDesignPreview PreviewWeapon(string heroId, WeaponClass c, System.Collections.Generic.IList<string> partIds, bool forOrder = false)
        {
            // forOrder defaults to false and is forwarded as given, so a plain preview and an
            // order preview are the same call with a flag.
            return this.SmithingSystem.PreviewWeapon(heroId, c, partIds, forOrder);
        }

        /// <summary>Forge a blade of this design.</summary>
        public CommandResult Forge(string heroId, WeaponClass c, System.Collections.Generic.IList<string> partIds, string name, ForgingWork work = null)
        {
            // work defaults to null and reaches SmithingSystem.Forge unchanged; the name string is
            // forwarded as well.
            return this.SmithingSystem.Forge(heroId, c, partIds, name, work);
        }

        // ---------------------------------------------------------------- crafting orders

        /// <summary>The crafting orders filed at a settlement.</summary>
        public System.Collections.Generic.IEnumerable<CraftingOrderState> OrdersAt(string settlementId)
        {
            // Orders are looked up by settlement id, while Order below looks one up by its own id.
            return this.SmithingSystem.OrdersAt(settlementId);
        }

        /// <summary>One order by id.</summary>
        public CraftingOrderState Order(string orderId)
        {
            return this.SmithingSystem.Order(orderId);
        }

        internal CraftingOrderState CreateOrder(Settlement town, int slot, RandomStream rng)
        {
            // The caller supplies the random stream, so any draws for the new order come from
            // whatever state that stream is in.
            return this.SmithingSystem.CreateOrder(town, slot, rng);
        }

        /// <summary>The crafting orders' daily turnover.</summary>
        internal void DailySmithingOrders()
        {
            // Internal, like CreateOrder, so the daily order turnover can only be run from within
            // this assembly.
            this.SmithingSystem.DailySmithingOrders();
        }

        /// <summary>What a made weapon is worth against its order.</summary>
        public static OrderEvaluation EvaluateOrder(CraftingOrderState order, WeaponStats delivered, long deliveredValue)
        {
            // The fully qualified type name reaches the static SmithingSystem.EvaluateOrder rather
            // than the same-named instance property, so this static method needs no Campaign
            // instance.
            return global::TabsBannerlord.Core.Campaign.SmithingSystem.EvaluateOrder(order, delivered, deliveredValue);
        }

        /// <summary>Why the player could not deliver this order, as designed, or the empty string.</summary>
        public string OrderReason(string heroId, string orderId, System.Collections.Generic.IList<string> partIds)
        {
            // The reason depends on the chosen part ids as well as the hero and order, so a
            // different design can change the answer.
            return this.SmithingSystem.OrderReason(heroId, orderId, partIds);
        }

        /// <summary>Forge a weapon and deliver it against the order.</summary>
        public CommandResult CompleteOrder(string heroId, string orderId, System.Collections.Generic.IList<string> partIds, string name, ForgingWork work = null)
        {
            // Like Forge, but against an order id; the optional work object is forwarded as null
            // when omitted.
            return this.SmithingSystem.CompleteOrder(heroId, orderId, partIds, name, work);
        }

        // ---------------------------------------------------------------- AI: operational lords

        internal void LordSiegeOptions(Party party, Clan clan, double strength, List<(Party, double, double)> hostiles, List<AiOption> options)
        {
            // The caller's hostiles and options lists are handed over by reference, so any change
            // the siege AI makes to options is seen by the caller.
            this.SiegeAiSystem.LordSiegeOptions(party, clan, strength, hostiles, options);
        }

        // ---------------------------------------------------------------- equipment

        /// <summary>The equipment inventory's model record — the defaults
        /// first, in case a field was added by a newer build than the save.</summary>
        public void EnsureEquipmentFields()
        {
            // The constructor calls this once per load, right after the economy fields. At the
            // latest, that call is what first creates the equipment subsystem.
            this.EquipmentSystem.EnsureEquipmentFields();
        }

        /// <summary>The number of one item the party carries.</summary>
        public int EquipmentCount(Party party, string itemId)
        {
            // EquipmentCount reads a party's inventory; EquipmentStock below reads a settlement's
            // stock for the same item id.
            return this.EquipmentSystem.EquipmentCount(party, itemId);
        }

        /// <summary>The number of one item in a settlement's equipment stock.</summary>
        public int EquipmentStock(Settlement settlement, string itemId)
        {
            return this.EquipmentSystem.EquipmentStock(settlement, itemId);
        }

        /// <summary>The weight the party's equipment amounts to.</summary>
        public double EquipmentWeight(Party party)
        {
            // The weight figure is computed by EquipmentSystem for the whole party, not per item.
            return this.EquipmentSystem.EquipmentWeight(party);
        }

        /// <summary>What the ledger knows of an item id.</summary>
        public OwnedItemInfo ItemInfo(string id)
        {
            // The ledger lookup takes any id string; the OwnedItemInfo returned is
            // EquipmentSystem's answer.
            return this.EquipmentSystem.ItemInfo(id);
        }

        internal string EquipmentCommandReason()
        {
            // Internal and argument-free, unlike EquipmentHeroReason, so it can only speak to the
            // equipment command as a whole, not to one hero.
            return this.EquipmentSystem.EquipmentCommandReason();
        }

        /// <summary>Why one hero could not take an item now, or the empty
        /// string.</summary>
        public string EquipmentHeroReason(string heroId)
        {
            // Per-hero counterpart of EquipmentCommandReason; the hero is identified by id string.
            return this.EquipmentSystem.EquipmentHeroReason(heroId);
        }

        // ---------------------------------------------------------------- archetypes

        /// <summary>The unit types the hero may change to.</summary>
        public List<UnitDef> HeroArchetypes(string heroId)
        {
            // Returns the list EquipmentSystem builds for the hero id; the caller receives a List
            // it can index.
            return this.EquipmentSystem.HeroArchetypes(heroId);
        }

        /// <summary>The equipment slots changing to the archetype would hand
        /// back.</summary>
        public List<EquipmentSlot> ArchetypeReturns(string heroId, string unitId)
        {
            // Lists the slots whose items a change of archetype would hand back, without making
            // the change.
            return this.EquipmentSystem.ArchetypeReturns(heroId, unitId);
        }

        /// <summary>Why the player could not change this companion to the unit
        /// now, or the empty string.</summary>
        public string ArchetypeChangeReason(string heroId, string unitId)
        {
            // Meant to be read alongside ChangeHeroArchetype, which takes the same two ids.
            return this.EquipmentSystem.ArchetypeChangeReason(heroId, unitId);
        }

        /// <summary>Change a companion's archetype to the unit.</summary>
        public CommandResult ChangeHeroArchetype(string heroId, string unitId)
        {
            // The change and its CommandResult come from EquipmentSystem; no checks are run here
            // first.
            return this.EquipmentSystem.ChangeHeroArchetype(heroId, unitId);
        }

        // ---------------------------------------------------------------- loadouts

        /// <summary>The display name of a troop role.</summary>
        public static string RoleName(TroopRole role)
        {
            // Static, reached through the fully qualified type name so it does not resolve to the
            // EquipmentSystem property.
            return global::TabsBannerlord.Core.Campaign.EquipmentSystem.RoleName(role);
        }

        /// <summary>An item's weapon role — null for an item that is no weapon.</summary>
        public TroopRole? WeaponRole(string itemId)
        {
            // A null result means the item has no weapon role, as the summary states; callers must
            // test HasValue.
            return this.EquipmentSystem.WeaponRole(itemId);
        }

        /// <summary>The slot an item occupies.</summary>
        public EquipmentSlot? EquipmentSlotOf(string itemId)
        {
            // Nullable as well, so an item with no slot comes back as null rather than a default
            // slot.
            return this.EquipmentSystem.EquipmentSlotOf(itemId);
        }

        /// <summary>Is this item one the off hand may carry?</summary>
        public bool IsOffHandWeapon(string itemId)
        {
            return this.EquipmentSystem.IsOffHandWeapon(itemId);
        }

        /// <summary>Does the hero wield a weapon in each hand?</summary>
        public bool DualWields(Hero hero)
        {
            // Takes a Hero object rather than an id, unlike the equip and unequip calls below.
            return this.EquipmentSystem.DualWields(hero);
        }

        /// <summary>Why the player could not put an item on, as chosen,
        /// or the empty string.</summary>
        public string EquipmentEquipReason(string heroId, string itemId, bool offHand = false)
        {
            // offHand defaults to false and is forwarded, so the same item can get different
            // answers for the main and off hand.
            return this.EquipmentSystem.EquipmentEquipReason(heroId, itemId, offHand);
        }

        /// <summary>Put an item on the hero, in the off hand if asked.</summary>
        public CommandResult EquipHeroItem(string heroId, string itemId, bool offHand = false)
        {
            // Same parameters as EquipmentEquipReason, so a caller can ask and then act with
            // identical arguments.
            return this.EquipmentSystem.EquipHeroItem(heroId, itemId, offHand);
        }

        /// <summary>Why the player could not take off what the slot wears, or
        /// the empty string.</summary>
        public string EquipmentUnequipReason(string heroId, EquipmentSlot slot)
        {
            // Slot-based rather than item-based: the slot names what is taken off.
            return this.EquipmentSystem.EquipmentUnequipReason(heroId, slot);
        }

        /// <summary>Take off what the slot wears.</summary>
        public CommandResult UnequipHeroItem(string heroId, EquipmentSlot slot)
        {
            // Pairs with EquipmentUnequipReason and takes the same hero id and slot.
            return this.EquipmentSystem.UnequipHeroItem(heroId, slot);
        }

        // ---------------------------------------------------------------- market

        /// <summary>The equipment market's quote for buying or selling an item.</summary>
        public EquipmentTradeQuote QuoteEquipmentTrade(string itemId, bool buying)
        {
            // One method serves both directions; buying chooses which side of the market quote is
            // returned.
            return this.EquipmentSystem.QuoteEquipmentTrade(itemId, buying);
        }

        /// <summary>Buy or sell one item at the current settlement.</summary>
        public CommandResult TradeEquipment(string itemId, bool buying)
        {
            // Takes no settlement or party argument; the summary places the trade at the current
            // settlement.
            return this.EquipmentSystem.TradeEquipment(itemId, buying);
        }

        // ---------------------------------------------------------------- dropping

        /// <summary>Why the player could not drop these from the company now, or
        /// the empty string.</summary>
        public string EquipmentDropReason(string itemId, int count)
        {
            // The count is forwarded unchecked, so EquipmentSystem decides how zero, negative or
            // excessive counts are answered.
            return this.EquipmentSystem.EquipmentDropReason(itemId, count);
        }

        /// <summary>Drop items from the company's stores.</summary>
        public CommandResult DropEquipment(string itemId, int count)
        {
            // Same arguments as EquipmentDropReason, so the reason can be asked first with
            // identical input.
            return this.EquipmentSystem.DropEquipment(itemId, count);
        }

        // ---------------------------------------------------------------- helpers

        /// <summary>Set one item's count in an inventory.</summary>
        internal static void SetEquipmentCount(SortedDictionary<string, int> inventory, string id, int count)
        {
            // Static helper reached by full type name; it writes into the dictionary passed in,
            // not into any inventory chosen here.
            global::TabsBannerlord.Core.Campaign.EquipmentSystem.SetEquipmentCount(inventory, id, count);
        }

        // ---------------------------------------------------------------- subsystems

        internal AbilitiesSystem AbilitiesSystem
        {
            // Each subsystem property uses this pattern: the first read builds the object with
            // this campaign, stores it in its field, and every later read returns that same
            // instance.
            get { return _abilitiesSystem ?? (_abilitiesSystem = new AbilitiesSystem(this)); }
        }

        internal AiSystem AiSystem
        {
            get { return _aiSystem ?? (_aiSystem = new AiSystem(this)); }
        }

        internal AiArmiesSystem AiArmiesSystem
        {
            get { return _aiArmiesSystem ?? (_aiArmiesSystem = new AiArmiesSystem(this)); }
        }

        internal AllegianceSystem AllegianceSystem
        {
            get { return _allegianceSystem ?? (_allegianceSystem = new AllegianceSystem(this)); }
        }

        internal ArmyMergeSystem ArmyMergeSystem
        {
            get { return _armyMergeSystem ?? (_armyMergeSystem = new ArmyMergeSystem(this)); }
        }

        internal CaravansSystem CaravansSystem
        {
            get { return _caravansSystem ?? (_caravansSystem = new CaravansSystem(this)); }
        }

        internal CargoConsequencesSystem CargoConsequencesSystem
        {
            get { return _cargoConsequencesSystem ?? (_cargoConsequencesSystem = new CargoConsequencesSystem(this)); }
        }

        internal ClanAllegianceSystem ClanAllegianceSystem
        {
            get { return _clanAllegianceSystem ?? (_clanAllegianceSystem = new ClanAllegianceSystem(this)); }
        }

        internal ClanArmySystem ClanArmySystem
        {
            get { return _clanArmySystem ?? (_clanArmySystem = new ClanArmySystem(this)); }
        }

        internal ClanArmyDynamicsSystem ClanArmyDynamicsSystem
        {
            get { return _clanArmyDynamicsSystem ?? (_clanArmyDynamicsSystem = new ClanArmyDynamicsSystem(this)); }
        }

        internal CompanionRecoverySystem CompanionRecoverySystem
        {
            get { return _companionRecoverySystem ?? (_companionRecoverySystem = new CompanionRecoverySystem(this)); }
        }

        internal CompanionsSystem CompanionsSystem
        {
            get { return _companionsSystem ?? (_companionsSystem = new CompanionsSystem(this)); }
        }

        internal ContractsSystem ContractsSystem
        {
            get { return _contractsSystem ?? (_contractsSystem = new ContractsSystem(this)); }
        }

        internal ConversationsSystem ConversationsSystem
        {
            get { return _conversationsSystem ?? (_conversationsSystem = new ConversationsSystem(this)); }
        }

        internal CouncilSystem CouncilSystem
        {
            get { return _councilSystem ?? (_councilSystem = new CouncilSystem(this)); }
        }

        internal CouncilDiplomacySystem CouncilDiplomacySystem
        {
            get { return _councilDiplomacySystem ?? (_councilDiplomacySystem = new CouncilDiplomacySystem(this)); }
        }

        internal CourtshipSystem CourtshipSystem
        {
            get { return _courtshipSystem ?? (_courtshipSystem = new CourtshipSystem(this)); }
        }

        internal CreationLooksSystem CreationLooksSystem
        {
            get { return _creationLooksSystem ?? (_creationLooksSystem = new CreationLooksSystem(this)); }
        }

        internal CrimeSystem CrimeSystem
        {
            get { return _crimeSystem ?? (_crimeSystem = new CrimeSystem(this)); }
        }

        internal DailySystem DailySystem
        {
            get { return _dailySystem ?? (_dailySystem = new DailySystem(this)); }
        }

        internal DeveloperSystem DeveloperSystem
        {
            get { return _developerSystem ?? (_developerSystem = new DeveloperSystem(this)); }
        }

        internal DeveloperDiplomacySystem DeveloperDiplomacySystem
        {
            get { return _developerDiplomacySystem ?? (_developerDiplomacySystem = new DeveloperDiplomacySystem(this)); }
        }

        internal DiplomacySystem DiplomacySystem
        {
            get { return _diplomacySystem ?? (_diplomacySystem = new DiplomacySystem(this)); }
        }

        internal DiplomacyConsequencesSystem DiplomacyConsequencesSystem
        {
            get { return _diplomacyConsequencesSystem ?? (_diplomacyConsequencesSystem = new DiplomacyConsequencesSystem(this)); }
        }

        internal DiscoveriesSystem DiscoveriesSystem
        {
            get { return _discoveriesSystem ?? (_discoveriesSystem = new DiscoveriesSystem(this)); }
        }

        internal EconomySystem EconomySystem
        {
            get { return _economySystem ?? (_economySystem = new EconomySystem(this)); }
        }

        internal ElectionsSystem ElectionsSystem
        {
            get { return _electionsSystem ?? (_electionsSystem = new ElectionsSystem(this)); }
        }

        internal EncountersSystem EncountersSystem
        {
            get { return _encountersSystem ?? (_encountersSystem = new EncountersSystem(this)); }
        }

        internal EncyclopediaSystem EncyclopediaSystem
        {
            get { return _encyclopediaSystem ?? (_encyclopediaSystem = new EncyclopediaSystem(this)); }
        }

        internal EnterprisesSystem EnterprisesSystem
        {
            get { return _enterprisesSystem ?? (_enterprisesSystem = new EnterprisesSystem(this)); }
        }

        /// <summary>
        /// Every equipment method in this class goes through this property, so they all share one
        /// EquipmentSystem instance.
        /// </summary>
        internal EquipmentSystem EquipmentSystem
        {
            get { return _equipmentSystem ?? (_equipmentSystem = new EquipmentSystem(this)); }
        }

        internal EquipmentBattlesSystem EquipmentBattlesSystem
        {
            get { return _equipmentBattlesSystem ?? (_equipmentBattlesSystem = new EquipmentBattlesSystem(this)); }
        }

        internal FamiliesSystem FamiliesSystem
        {
            get { return _familiesSystem ?? (_familiesSystem = new FamiliesSystem(this)); }
        }

        internal FeastsSystem FeastsSystem
        {
            get { return _feastsSystem ?? (_feastsSystem = new FeastsSystem(this)); }
        }

        internal GovernanceSystem GovernanceSystem
        {
            get { return _governanceSystem ?? (_governanceSystem = new GovernanceSystem(this)); }
        }

        internal GovernorsSystem GovernorsSystem
        {
            get { return _governorsSystem ?? (_governorsSystem = new GovernorsSystem(this)); }
        }

        internal HeroBondsSystem HeroBondsSystem
        {
            get { return _heroBondsSystem ?? (_heroBondsSystem = new HeroBondsSystem(this)); }
        }

        /// <summary>
        /// The constructor calls EnsureHeroAttributes on this property directly, so this subsystem
        /// exists by the end of construction.
        /// </summary>
        internal HeroDevelopmentSystem HeroDevelopmentSystem
        {
            get { return _heroDevelopmentSystem ?? (_heroDevelopmentSystem = new HeroDevelopmentSystem(this)); }
        }

        internal HideoutsSystem HideoutsSystem
        {
            get { return _hideoutsSystem ?? (_hideoutsSystem = new HideoutsSystem(this)); }
        }

        internal HorseLifeSystem HorseLifeSystem
        {
            get { return _horseLifeSystem ?? (_horseLifeSystem = new HorseLifeSystem(this)); }
        }

        internal HorseMarketsSystem HorseMarketsSystem
        {
            get { return _horseMarketsSystem ?? (_horseMarketsSystem = new HorseMarketsSystem(this)); }
        }

        internal HorsesSystem HorsesSystem
        {
            get { return _horsesSystem ?? (_horsesSystem = new HorsesSystem(this)); }
        }

        internal KeepSystem KeepSystem
        {
            get { return _keepSystem ?? (_keepSystem = new KeepSystem(this)); }
        }

        internal KingdomArmySystem KingdomArmySystem
        {
            get { return _kingdomArmySystem ?? (_kingdomArmySystem = new KingdomArmySystem(this)); }
        }

        internal KingdomArmyAiSystem KingdomArmyAiSystem
        {
            get { return _kingdomArmyAiSystem ?? (_kingdomArmyAiSystem = new KingdomArmyAiSystem(this)); }
        }

        internal KingdomsSystem KingdomsSystem
        {
            get { return _kingdomsSystem ?? (_kingdomsSystem = new KingdomsSystem(this)); }
        }

        internal LegendsSystem LegendsSystem
        {
            get { return _legendsSystem ?? (_legendsSystem = new LegendsSystem(this)); }
        }

        internal MerchantCaravansSystem MerchantCaravansSystem
        {
            get { return _merchantCaravansSystem ?? (_merchantCaravansSystem = new MerchantCaravansSystem(this)); }
        }

        internal MilitaryAiSystem MilitaryAiSystem
        {
            get { return _militaryAiSystem ?? (_militaryAiSystem = new MilitaryAiSystem(this)); }
        }

        internal MilitaryBudgetsSystem MilitaryBudgetsSystem
        {
            get { return _militaryBudgetsSystem ?? (_militaryBudgetsSystem = new MilitaryBudgetsSystem(this)); }
        }

        internal MilitaryPartiesSystem MilitaryPartiesSystem
        {
            get { return _militaryPartiesSystem ?? (_militaryPartiesSystem = new MilitaryPartiesSystem(this)); }
        }

        internal MilitaryRecoverySystem MilitaryRecoverySystem
        {
            get { return _militaryRecoverySystem ?? (_militaryRecoverySystem = new MilitaryRecoverySystem(this)); }
        }

        internal MilitaryTransfersSystem MilitaryTransfersSystem
        {
            get { return _militaryTransfersSystem ?? (_militaryTransfersSystem = new MilitaryTransfersSystem(this)); }
        }

        internal MovementSystem MovementSystem
        {
            get { return _movementSystem ?? (_movementSystem = new MovementSystem(this)); }
        }

        internal NamedCustodySystem NamedCustodySystem
        {
            get { return _namedCustodySystem ?? (_namedCustodySystem = new NamedCustodySystem(this)); }
        }

        internal NotablesSystem NotablesSystem
        {
            get { return _notablesSystem ?? (_notablesSystem = new NotablesSystem(this)); }
        }

        internal PactsSystem PactsSystem
        {
            get { return _pactsSystem ?? (_pactsSystem = new PactsSystem(this)); }
        }

        internal PartyFoodSystem PartyFoodSystem
        {
            get { return _partyFoodSystem ?? (_partyFoodSystem = new PartyFoodSystem(this)); }
        }

        internal PartySizesSystem PartySizesSystem
        {
            get { return _partySizesSystem ?? (_partySizesSystem = new PartySizesSystem(this)); }
        }

        internal PlayerSystem PlayerSystem
        {
            get { return _playerSystem ?? (_playerSystem = new PlayerSystem(this)); }
        }

        internal PoliciesSystem PoliciesSystem
        {
            get { return _policiesSystem ?? (_policiesSystem = new PoliciesSystem(this)); }
        }

        internal PoliticsSystem PoliticsSystem
        {
            get { return _politicsSystem ?? (_politicsSystem = new PoliticsSystem(this)); }
        }

        internal PrisonerRansomsSystem PrisonerRansomsSystem
        {
            get { return _prisonerRansomsSystem ?? (_prisonerRansomsSystem = new PrisonerRansomsSystem(this)); }
        }

        internal PrisonersSystem PrisonersSystem
        {
            get { return _prisonersSystem ?? (_prisonersSystem = new PrisonersSystem(this)); }
        }

        internal ProgressionSystem ProgressionSystem
        {
            get { return _progressionSystem ?? (_progressionSystem = new ProgressionSystem(this)); }
        }

        internal QuestsSystem QuestsSystem
        {
            get { return _questsSystem ?? (_questsSystem = new QuestsSystem(this)); }
        }

        internal QuestChainsSystem QuestChainsSystem
        {
            get { return _questChainsSystem ?? (_questChainsSystem = new QuestChainsSystem(this)); }
        }

        internal QuestsLordSystem QuestsLordSystem
        {
            get { return _questsLordSystem ?? (_questsLordSystem = new QuestsLordSystem(this)); }
        }

        internal RaidAiSystem RaidAiSystem
        {
            get { return _raidAiSystem ?? (_raidAiSystem = new RaidAiSystem(this)); }
        }

        internal RaidsSystem RaidsSystem
        {
            get { return _raidsSystem ?? (_raidsSystem = new RaidsSystem(this)); }
        }

        internal RebellionsSystem RebellionsSystem
        {
            get { return _rebellionsSystem ?? (_rebellionsSystem = new RebellionsSystem(this)); }
        }

        internal RescuedTroopsSystem RescuedTroopsSystem
        {
            get { return _rescuedTroopsSystem ?? (_rescuedTroopsSystem = new RescuedTroopsSystem(this)); }
        }

        internal ServiceSystem ServiceSystem
        {
            get { return _serviceSystem ?? (_serviceSystem = new ServiceSystem(this)); }
        }

        internal SettlementFoodSystem SettlementFoodSystem
        {
            get { return _settlementFoodSystem ?? (_settlementFoodSystem = new SettlementFoodSystem(this)); }
        }

        internal SettlementStatsSystem SettlementStatsSystem
        {
            get { return _settlementStatsSystem ?? (_settlementStatsSystem = new SettlementStatsSystem(this)); }
        }

        /// <summary>
        /// In this class only LordSiegeOptions reads this property.
        /// </summary>
        internal SiegeAiSystem SiegeAiSystem
        {
            get { return _siegeAiSystem ?? (_siegeAiSystem = new SiegeAiSystem(this)); }
        }

        internal SiegeBattlesSystem SiegeBattlesSystem
        {
            get { return _siegeBattlesSystem ?? (_siegeBattlesSystem = new SiegeBattlesSystem(this)); }
        }

        internal SiegeCaptureSystem SiegeCaptureSystem
        {
            get { return _siegeCaptureSystem ?? (_siegeCaptureSystem = new SiegeCaptureSystem(this)); }
        }

        internal SiegeWorksSystem SiegeWorksSystem
        {
            get { return _siegeWorksSystem ?? (_siegeWorksSystem = new SiegeWorksSystem(this)); }
        }

        internal SiegesSystem SiegesSystem
        {
            get { return _siegesSystem ?? (_siegesSystem = new SiegesSystem(this)); }
        }

        internal SkillTrainingSystem SkillTrainingSystem
        {
            get { return _skillTrainingSystem ?? (_skillTrainingSystem = new SkillTrainingSystem(this)); }
        }

        /// <summary>
        /// Backs every smithing, research and crafting-order method above; those calls share one
        /// instance and whatever state it keeps.
        /// </summary>
        internal SmithingSystem SmithingSystem
        {
            get { return _smithingSystem ?? (_smithingSystem = new SmithingSystem(this)); }
        }

        internal SmithingDeveloperSystem SmithingDeveloperSystem
        {
            get { return _smithingDeveloperSystem ?? (_smithingDeveloperSystem = new SmithingDeveloperSystem(this)); }
        }

        internal StoryEventsSystem StoryEventsSystem
        {
            get { return _storyEventsSystem ?? (_storyEventsSystem = new StoryEventsSystem(this)); }
        }

        internal SuccessionSystem SuccessionSystem
        {
            get { return _successionSystem ?? (_successionSystem = new SuccessionSystem(this)); }
        }

        /// <summary>
        /// The constructor calls EnsureTutorialFields on this property directly, near the end of
        /// the Ensure chain.
        /// </summary>
        internal TutorialSystem TutorialSystem
        {
            get { return _tutorialSystem ?? (_tutorialSystem = new TutorialSystem(this)); }
        }

        internal TournamentsSystem TournamentsSystem
        {
            get { return _tournamentsSystem ?? (_tournamentsSystem = new TournamentsSystem(this)); }
        }

        internal ScoutingSystem ScoutingSystem
        {
            get { return _scoutingSystem ?? (_scoutingSystem = new ScoutingSystem(this)); }
        }

        internal TownVisitSystem TownVisitSystem
        {
            get { return _townVisitSystem ?? (_townVisitSystem = new TownVisitSystem(this)); }
        }

        internal UnderworldSystem UnderworldSystem
        {
            get { return _underworldSystem ?? (_underworldSystem = new UnderworldSystem(this)); }
        }

        internal VillageBattlesSystem VillageBattlesSystem
        {
            get { return _villageBattlesSystem ?? (_villageBattlesSystem = new VillageBattlesSystem(this)); }
        }

        internal VillageRecoverySystem VillageRecoverySystem
        {
            get { return _villageRecoverySystem ?? (_villageRecoverySystem = new VillageRecoverySystem(this)); }
        }

        internal WanderersSystem WanderersSystem
        {
            get { return _wanderersSystem ?? (_wanderersSystem = new WanderersSystem(this)); }
        }

        internal WardrobeSystem WardrobeSystem
        {
            get { return _wardrobeSystem ?? (_wardrobeSystem = new WardrobeSystem(this)); }
        }

        /// <summary>
        /// Set only by the constructor here, since the setter is private; the whole campaign reads
        /// and writes through this one state object.
        /// </summary>
        public CampaignState State { get; private set; }

        /// <summary>A field position to use in place of the resolved one.</summary>
        public FieldSite FieldSiteOverride { get; set; }

        /// <summary>An authored range scaled to the world being walked: the
        /// continent reads it three times as long.</summary>
        internal double StrategicRange(double authoredRange)
        {
            // Only the world whose id is "world.continent" is scaled; for example an authored
            // range of 10 becomes 30 there and stays 10 in any other world.
            return this.World.Id == "world.continent"
                ? authoredRange * 3d : authoredRange;
        }

        /// <summary>The clock minutes still pending.</summary>
        public double BacklogMinutes { get { return State.Clock.PendingMinutes; } }

        // ---------------------------------------------------------------- renown

        private double _renownSeen = double.NaN;

        // ---------------------------------------------------------------- events

        private readonly List<CampaignEvent> _events = new List<CampaignEvent>();

        /// <summary>
        /// The order of steps matters. Content and State are stored first, custom content is
        /// registered before the world is resolved, and World must exist before the NavGrid is
        /// built from it. The Ensure chain must run before anything reads the state.
        /// </summary>
        public Campaign(ContentDatabase content, CampaignState state)
        {
            // A null content database throws ArgumentNullException before any other work is done.
            Content = content ?? throw new ArgumentNullException(nameof(content));
            // A null state throws the same way, so no later line has to guard against a missing
            // state.
            State = state ?? throw new ArgumentNullException(nameof(state));
            // [custom factions] before everything: the save's custom ledger
            // reattaches here, exactly once, for every load path.
            CustomFactions.Register(content, state.CustomContent, true);
            // Rules are taken from the content database once and kept for the life of this
            // campaign.
            Rules = content.Rules;
            // World is resolved from both content and saved state, so the same content can yield a
            // different world per save; StrategicRange reads its Id later.
            World = ProceduralWorld.Resolve(content, state);
            // The navigation grid is built from the resolved World, which is why this line must
            // follow the one above.
            Nav = new NavGrid(World);
            EnsureCompanions();
            // Progression layer first: the heroes' levels and vitals back what
            // the player sheet and the heal clock read.
            EnsureHeroProgressionFields();
            // Called on the subsystem directly rather than through a Campaign wrapper, right after
            // the progression fields are ensured.
            HeroDevelopmentSystem.EnsureHeroAttributes();
            EnsureEconomyFields();
            EnsureEquipmentFields();
            EnsureWardrobeFields();
            EnsureEnterpriseFields();
            EnsureContractFields();
            EnsureCaravanFields();
            EnsureNotableFields();
            EnsureSmithingFields();
            EnsureHorseFields();
            EnsureGovernanceFields();
            EnsureBudgetFields();
            EnsureServiceFields();
            EnsureDiplomacyFields();
            EnsureDeveloperChoice();
            EnsureSiegeFields();
            EnsurePoliticsFields();
            EnsureClanAllegianceFields();
            EnsureVillageRecoveryFields();
            EnsureMilitaryPartyFields();
            EnsureClanArmyFields();
            EnsureOutlawPartySizes();
            EnsureLordUnitVariety();
            EnsureMerchantCaravans();
            EnsureClanCaravanFields();
            EnsureAbilityFields();
            EnsureTournamentFields();
            EnsureWandererFields();
            EnsureFamilyFields();
            EnsureCrimeFields();
            // Sits between the crime fields and the rebellion fields, so the Ensure steps after it
            // run with settings already normalised.
            Difficulty.Normalise(Settings);
            EnsureRebellionFields();
            EnsureKingdomArmyFields();
            EnsureQuestFields();
            EnsureStoryEventFields();
            EnsureHideoutFields();
            EnsureLegendFields();
            EnsureScoutingFields();
            EnsureLordHorsesOnLoad();
            // Like the attribute step, this one calls the subsystem directly instead of a Campaign
            // wrapper.
            TutorialSystem.EnsureTutorialFields();
            // The garrison fields are the last defaults filled before reconciliation.
            this.GarrisonsSystem.EnsureGarrisonFields();
            // Runs last, after every Ensure step, so reconciling military parties works on a state
            // whose layers all have their defaults filled.
            ReconcileMilitaryParties();
        }

        public void Raise(CampaignEventKind kind, string text, bool forcePause, params string[] links)
        {
            // The event records whether it forced a pause, so a consumer of DrainEvents can tell
            // pausing events apart.
            var ev = new CampaignEvent { Kind = kind, Text = text, ForcesPause = forcePause };
            // Null or empty link strings are dropped; for example links ("a", "", null) leave
            // Links holding only "a".
            ev.Links.AddRange(links.Where(l => !string.IsNullOrEmpty(l)));
            // Queued before the pause and the handler call, so the event is in the queue even if a
            // handler throws.
            _events.Add(ev);
            // Pausing happens before EventRaised fires, so handlers already see a paused clock
            // with the event text as the pause reason.
            if (forcePause) ForcePause(text);
            // The null-conditional call means raising with no subscribers just queues the event.
            EventRaised?.Invoke(this, ev);
        }

        public List<CampaignEvent> DrainEvents()
        {
            // The renown check runs before the copy, so any event it raises joins this drain. Any
            // exception it throws is swallowed so the queued events are still returned.
            try { WatchRenown(); } catch (Exception) { /* a reading failure never outranks the events */ }
            // A copy is returned and the queue then cleared, so the caller owns the list and later
            // raises never change it. An empty queue yields an empty list, not null.
            var list = new List<CampaignEvent>(_events);
            _events.Clear();
            return list;
        }

        // ---------------------------------------------------------------- time control

        /// <summary>Frozen while the fight runs: during a battle, and during
        /// an encounter.</summary>
        public bool IsBattleFrozen =>
            State.Player.Activity == PlayerActivity.InBattle ||
            State.Player.Activity == PlayerActivity.InEncounter;

        /// <summary>Is time allowed to move?</summary>
        public bool IsTimeFlowing
        {
            // First any blocker stops time: a paused clock, a battle or encounter, a pending heir,
            // an ended line, a pending event, or a non-empty HideoutChiefPending. Only then does
            // the activity decide.
            get
            {
                if (State.Clock.Speed == TimeSpeed.Paused || IsBattleFrozen || AwaitingHeir ||
                    LineEnded || EventPending || HideoutChiefPending.Length > 0)
                    return false;
                // Only the five activities below let time run; any other activity, or any added
                // later, falls to the default and freezes time.
                switch (State.Player.Activity)
                {
                    case PlayerActivity.Travelling:
                    case PlayerActivity.Waiting:
                    case PlayerActivity.Captive:
                    case PlayerActivity.Raiding:
                    case PlayerActivity.Besieging: return true;
                    // InBattle and InEncounter never reach here as true, since IsBattleFrozen has
                    // already returned false for them above.
                    default: return false;
                }
            }
        }

        /// <summary>
        /// Rapid is turned into Fast unless the player is captive; for example Rapid while
        /// travelling stores Fast, while Rapid in captivity stays Rapid.
        /// </summary>
        public void SetSpeed(TimeSpeed speed)
        {
            // Only captivity may run at rapid speed.
            if (speed == TimeSpeed.Rapid && State.Player.Activity != PlayerActivity.Captive)
                speed = TimeSpeed.Fast;
            // The clamped speed is stored even when it is Paused, so SetSpeed(Paused) pauses
            // without changing the pause reason.
            State.Clock.Speed = speed;
            // Only a running speed is remembered as the last running speed and clears the pause
            // reason. Pausing this way keeps both as they were, so ResumeIfPaused can return to
            // the previous speed.
            if (speed != TimeSpeed.Paused)
            {
                State.Clock.LastRunningSpeed = speed;
                State.Clock.PauseReason = "";
            }
        }

        /// <summary>
        /// ForcePause leaves LastRunningSpeed untouched, so a later resume returns to the speed in
        /// use before the forced pause.
        /// </summary>
        public void ForcePause(string reason)
        {
            State.Clock.Speed = TimeSpeed.Paused;
            // A null reason is stored as the empty string, so PauseReason never holds null from
            // this path.
            State.Clock.PauseReason = reason ?? "";
        }

        /// <summary>
        /// Does nothing unless the clock is paused. It goes through SetSpeed, so a remembered Rapid
        /// becomes Fast if the player is no longer captive. A remembered Paused, where no running
        /// speed has been stored, resumes at Normal.
        /// </summary>
        internal void ResumeIfPaused()
        {
            if (State.Clock.Speed == TimeSpeed.Paused)
                SetSpeed(State.Clock.LastRunningSpeed == TimeSpeed.Paused
                    ? TimeSpeed.Normal : State.Clock.LastRunningSpeed);
        }
    }
}
