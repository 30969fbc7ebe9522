/*
 * Holds the lazy accessors that the Campaign wrapper files forward through. Each getter checks its
 * backing field and constructs the system with this Campaign only when the field is null, then
 * stores it. Later reads of the same accessor return that stored object. Nothing is built when the
 * Campaign is created; each system appears on the first read of its accessor. ClanCaravansSystem
 * uses the same pattern, but its accessor is declared with the clan caravan wrappers.
 */
namespace TabsBannerlord.Core.Campaign {
    /// <summary>Lazy per-domain system accessors: each `_xSystem ?? (_xSystem = new XSystem(this))` memoized member on Campaign.</summary>
    public sealed partial class Campaign {
        /// <summary>
        /// If a constructor throws, the assignment never happens, so _abilitiesSystem stays null
        /// and the next read tries to build again. The same holds for every accessor here.
        /// </summary>
        internal AbilitiesSystem AbilitiesSystem {
            get { return _abilitiesSystem ?? (_abilitiesSystem = new AbilitiesSystem(this)); }
        }

        internal AiSystem AiSystem {
            get { return _aiSystem ?? (_aiSystem = new AiSystem(this)); }
        }

        internal AiArmiesSystem AiArmiesSystem {
            get { return _aiArmiesSystem ?? (_aiArmiesSystem = new AiArmiesSystem(this)); }
        }

        /// <summary>
        /// AllegianceSystem and ClanAllegianceSystem are distinct types with separate fields, so
        /// each has its own instance.
        /// </summary>
        internal AllegianceSystem AllegianceSystem {
            get { return _allegianceSystem ?? (_allegianceSystem = new AllegianceSystem(this)); }
        }

        internal ArmyMergeSystem ArmyMergeSystem {
            get { return _armyMergeSystem ?? (_armyMergeSystem = new ArmyMergeSystem(this)); }
        }

        /// <summary>
        /// CaravanFor in the clan caravan wrappers also reads this, so a caravan lookup can create
        /// this system even before any other caravan call.
        /// </summary>
        internal CaravansSystem CaravansSystem {
            get { return _caravansSystem ?? (_caravansSystem = new CaravansSystem(this)); }
        }

        internal CargoConsequencesSystem CargoConsequencesSystem {
            get { return _cargoConsequencesSystem ?? (_cargoConsequencesSystem = new CargoConsequencesSystem(this)); }
        }

        /// <summary>
        /// This is read when DailyClanAllegiance runs, so that call can be what first constructs
        /// it.
        /// </summary>
        internal ClanAllegianceSystem ClanAllegianceSystem {
            get { return _clanAllegianceSystem ?? (_clanAllegianceSystem = new ClanAllegianceSystem(this)); }
        }

        /// <summary>
        /// ClanArmySystem and ClanArmyDynamicsSystem each get their own instance, and the clan army
        /// wrappers split their calls between the two.
        /// </summary>
        internal ClanArmySystem ClanArmySystem {
            get { return _clanArmySystem ?? (_clanArmySystem = new ClanArmySystem(this)); }
        }

        internal ClanArmyDynamicsSystem ClanArmyDynamicsSystem {
            get { return _clanArmyDynamicsSystem ?? (_clanArmyDynamicsSystem = new ClanArmyDynamicsSystem(this)); }
        }

        internal CompanionRecoverySystem CompanionRecoverySystem {
            get { return _companionRecoverySystem ?? (_companionRecoverySystem = new CompanionRecoverySystem(this)); }
        }

        /// <summary>
        /// This property has the same name as its type. By the C# rule for that case,
        /// CompanionsSystem.X in the wrapper files binds to this property when X is an instance
        /// member, and to the type when X is static.
        /// </summary>
        internal CompanionsSystem CompanionsSystem {
            get { return _companionsSystem ?? (_companionsSystem = new CompanionsSystem(this)); }
        }

        /// <summary>
        /// Static wrappers such as IsCargoContract reach the ContractsSystem type directly, so they
        /// work even if this getter has never run.
        /// </summary>
        internal ContractsSystem ContractsSystem {
            get { return _contractsSystem ?? (_contractsSystem = new ContractsSystem(this)); }
        }

        /// <summary>
        /// Calls to the static conversation helpers never trigger this construction; only reads of
        /// this property do.
        /// </summary>
        internal ConversationsSystem ConversationsSystem {
            get { return _conversationsSystem ?? (_conversationsSystem = new ConversationsSystem(this)); }
        }

        /// <summary>
        /// CouncilSystem and CouncilDiplomacySystem have separate backing fields and getters, so
        /// each is built on its own first read.
        /// </summary>
        internal CouncilSystem CouncilSystem {
            get { return _councilSystem ?? (_councilSystem = new CouncilSystem(this)); }
        }

        internal CouncilDiplomacySystem CouncilDiplomacySystem {
            get { return _councilDiplomacySystem ?? (_councilDiplomacySystem = new CouncilDiplomacySystem(this)); }
        }

        internal CourtshipSystem CourtshipSystem {
            get { return _courtshipSystem ?? (_courtshipSystem = new CourtshipSystem(this)); }
        }

        internal CreationLooksSystem CreationLooksSystem {
            get { return _creationLooksSystem ?? (_creationLooksSystem = new CreationLooksSystem(this)); }
        }

        internal CrimeSystem CrimeSystem {
            get { return _crimeSystem ?? (_crimeSystem = new CrimeSystem(this)); }
        }

        /// <summary>
        /// A DailySystem instance exists only after this getter has been read once.
        /// </summary>
        internal DailySystem DailySystem {
            get { return _dailySystem ?? (_dailySystem = new DailySystem(this)); }
        }

        /// <summary>
        /// DeveloperSystem and DeveloperDiplomacySystem each receive this Campaign and are kept in
        /// separate fields.
        /// </summary>
        internal DeveloperSystem DeveloperSystem {
            get { return _developerSystem ?? (_developerSystem = new DeveloperSystem(this)); }
        }

        internal DeveloperDiplomacySystem DeveloperDiplomacySystem {
            get { return _developerDiplomacySystem ?? (_developerDiplomacySystem = new DeveloperDiplomacySystem(this)); }
        }

        internal DiplomacySystem DiplomacySystem {
            get { return _diplomacySystem ?? (_diplomacySystem = new DiplomacySystem(this)); }
        }

        internal DiplomacyConsequencesSystem DiplomacyConsequencesSystem {
            get { return _diplomacyConsequencesSystem ?? (_diplomacyConsequencesSystem = new DiplomacyConsequencesSystem(this)); }
        }

        internal DiscoveriesSystem DiscoveriesSystem {
            get { return _discoveriesSystem ?? (_discoveriesSystem = new DiscoveriesSystem(this)); }
        }

        /// <summary>
        /// Every read after the first returns the same stored EconomySystem.
        /// </summary>
        internal EconomySystem EconomySystem {
            get { return _economySystem ?? (_economySystem = new EconomySystem(this)); }
        }

        internal ElectionsSystem ElectionsSystem {
            get { return _electionsSystem ?? (_electionsSystem = new ElectionsSystem(this)); }
        }

        internal EncountersSystem EncountersSystem {
            get { return _encountersSystem ?? (_encountersSystem = new EncountersSystem(this)); }
        }

        internal EncyclopediaSystem EncyclopediaSystem {
            get { return _encyclopediaSystem ?? (_encyclopediaSystem = new EncyclopediaSystem(this)); }
        }

        internal EnterprisesSystem EnterprisesSystem {
            get { return _enterprisesSystem ?? (_enterprisesSystem = new EnterprisesSystem(this)); }
        }

        /// <summary>
        /// EquipmentSystem and EquipmentBattlesSystem are separate instances. So are
        /// HorseLifeSystem, HorseMarketsSystem and HorsesSystem further down.
        /// </summary>
        internal EquipmentSystem EquipmentSystem {
            get { return _equipmentSystem ?? (_equipmentSystem = new EquipmentSystem(this)); }
        }

        internal EquipmentBattlesSystem EquipmentBattlesSystem {
            get { return _equipmentBattlesSystem ?? (_equipmentBattlesSystem = new EquipmentBattlesSystem(this)); }
        }

        internal FamiliesSystem FamiliesSystem {
            get { return _familiesSystem ?? (_familiesSystem = new FamiliesSystem(this)); }
        }

        internal GovernanceSystem GovernanceSystem {
            get { return _governanceSystem ?? (_governanceSystem = new GovernanceSystem(this)); }
        }

        internal GovernorsSystem GovernorsSystem {
            get { return _governorsSystem ?? (_governorsSystem = new GovernorsSystem(this)); }
        }

        internal HeroBondsSystem HeroBondsSystem {
            get { return _heroBondsSystem ?? (_heroBondsSystem = new HeroBondsSystem(this)); }
        }

        internal HeroDevelopmentSystem HeroDevelopmentSystem {
            get { return _heroDevelopmentSystem ?? (_heroDevelopmentSystem = new HeroDevelopmentSystem(this)); }
        }

        internal HideoutsSystem HideoutsSystem {
            get { return _hideoutsSystem ?? (_hideoutsSystem = new HideoutsSystem(this)); }
        }

        internal HorseLifeSystem HorseLifeSystem {
            get { return _horseLifeSystem ?? (_horseLifeSystem = new HorseLifeSystem(this)); }
        }

        internal HorseMarketsSystem HorseMarketsSystem {
            get { return _horseMarketsSystem ?? (_horseMarketsSystem = new HorseMarketsSystem(this)); }
        }

        internal HorsesSystem HorsesSystem {
            get { return _horsesSystem ?? (_horsesSystem = new HorsesSystem(this)); }
        }

        internal KeepSystem KeepSystem {
            get { return _keepSystem ?? (_keepSystem = new KeepSystem(this)); }
        }

        /// <summary>
        /// Like every accessor above, this passes this, so the new KingdomArmySystem is tied to the
        /// Campaign whose getter built it.
        /// </summary>
        internal KingdomArmySystem KingdomArmySystem {
            get { return _kingdomArmySystem ?? (_kingdomArmySystem = new KingdomArmySystem(this)); }
        }
    }
}
