/*
 * Plain data classes for units, cultures, terrain, settlements, worlds and starting setups, filled
 * by builders such as CustomFactions and read by lookups such as DefenderTroops. Units, cultures
 * and locations implement IEntity through their Id property. Links between definitions, such as an
 * upgrade target, a culture's basic troop or a recruit entry, are stored as id strings and
 * resolved through the content database, so renaming an Id breaks every link that names it.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Serialization;

namespace TabsBannerlord.Core.Content
{
    /// <summary>
    /// A troop type; CustomFactions sets its stats from tier tables, and the field defaults apply
    /// to anything a builder leaves unset.
    /// </summary>
    public sealed class UnitDef : IEntity
    {
        public string Id { get; set; } = "";
        public string Name = "";
        public string TabsUnitId = "";
        public string TabsFaction = "";
        public string LooksLike = "";
        public string Culture = "";
        public int Tier = 1;
        public TroopRole Role;
        public UnitRarity Rarity;
        /// <summary>
        /// The TABS cost CustomFactions derives the ratings from; it also orders upgrade targets by
        /// it.
        /// </summary>
        public int TabsCost;
        // Recruitment and economy.
        public List<AccessKind> Access = new List<AccessKind>();
        public int RecruitCost = 10;
        public double DailyWage = 1;
        public double FoodUse = 1;
        /// <summary>
        /// DefenderTroops only lists units whose Slots is exactly 1.
        /// </summary>
        public int Slots = 1;
        public double Workload = 1;
        // Field stats.
        public double MapSpeed = 1;
        /// <summary>
        /// Mounted units are left out of defender lists and are not foot units for CustomFactions.
        /// </summary>
        public bool Mounted;
        public double Attack = 1;
        public double Defense = 1;
        public double Health = 1;
        /// <summary>
        /// Zero for melee units; CustomFactions sets a tier rating only for ranged ones.
        /// </summary>
        public double Ranged;
        /// <summary>
        /// Each entry names its target unit by id; DefenderTroops follows these to walk the upgrade
        /// tree.
        /// </summary>
        public List<UpgradeDef> Upgrades = new List<UpgradeDef>();
        public string Notes = "";
        /// <summary>
        /// The name before troop naming renamed the unit; null while it shows its own name.
        /// </summary>
        [NotSaved] public string BaseName;
        /// <summary>
        /// Falls back to Name whenever BaseName is null.
        /// </summary>
        public string OriginalName => BaseName ?? Name;

        /// <summary>
        /// MemberwiseClone copies fields only, so the copy shares the Access and Upgrades lists
        /// with the original, and adding to either list changes both.
        /// </summary>
        public UnitDef ShallowCopy() => (UnitDef)MemberwiseClone();
    }

    /// <summary>
    /// One upgrade edge: To is the target unit's id; CustomFactions sets Xp from the source tier
    /// and Gold to at least 10.
    /// </summary>
    public sealed class UpgradeDef
    {
        public string To = "";
        public int Xp = 100;
        public int Gold = 10;
        public string RequiresSettlement = "";
    }

    /// <summary>
    /// Weights are relative within a list: DefenderTroops.Split divides by their sum and treats
    /// negatives as zero.
    /// </summary>
    public sealed class WeightedUnit
    {
        public string Unit = "";
        public double Weight = 1;
    }
    public sealed class CultureDef : IEntity
    {
        public string Id { get; set; } = "";
        public string Name = "";
        public string TabsFaction = "";
        /// <summary>
        /// Same grey that CustomFactions uses for an unreadable colour.
        /// </summary>
        public string Color = "#888888";
        public string Symbol = "?";
        /// <summary>The word for {culture} in troop names; empty uses the name.</summary>
        public string Adjective = "";
        /// <summary>Default troop for the culture.</summary>
        public string BasicTroop = "";
        /// <summary>
        /// CustomFactions puts tier-one foot units here and every one of its units in TownRecruits.
        /// </summary>
        public List<WeightedUnit> VillageRecruits = new List<WeightedUnit>();
        public List<WeightedUnit> TownRecruits = new List<WeightedUnit>();
        public List<string> HeroNames = new List<string>();
        public List<string> ClanNames = new List<string>();
        /// <summary>
        /// DefenderTroops leaves this unit out of its defender list.
        /// </summary>
        public string HeroUnit = "";
        public List<WeightedUnit> LordUnits = new List<WeightedUnit>();
    }
    public sealed class TerrainDef
    {
        public TerrainType Type;
        public string Symbol = ".";
        public bool Passable = true;
        /// <summary>Speed multiplier.</summary>
        public double Speed = 1;
        public string Biome = "grassland";
        /// <summary>Visibility multiplier.</summary>
        public double Sight = 1;
    }
    /// <summary>
    /// A settlement with its position and owning culture; Product and WallLevel carry the NotSaved
    /// attribute, unlike its other fields.
    /// </summary>
    public sealed class LocationDef : IEntity
    {
        public string Id { get; set; } = "";
        public string Name = "";
        public SettlementType Type;
        public string Culture = "";
        public string BoundTo = "";
        // Settlement centre.
        public double X;
        public double Y;
        [NotSaved] public string Product = "";
        public double Prosperity = 500;
        public int RecruitSlots = 4;
        public string BanditClan = "";
        [NotSaved] public int WallLevel;
        public string Description = "";
    }
    /// <summary>
    /// An authored world: the map, where its places stand, and the lands around them.
    /// </summary>
    public sealed class WorldDef
    {
        public int GenerationVersion;
        public ulong GenerationSeed;
        public string Id = "";
        public string Name = "";
        public double CellSize = 1;
        public List<string> Rows = new List<string>();
        public List<TerrainDef> Terrain = new List<TerrainDef>();
        public List<LocationDef> Locations = new List<LocationDef>();
        public List<WorldRegionDef> Regions = new List<WorldRegionDef>();
    }
    public sealed class WorldRegionDef
    {
        public string Id = "";
        public string Name = "";
        public string Culture = "";
        public string Biome = "grassland";
        public double X;
        public double Y;
    }
    /// <summary>
    /// A unit id with a count, used for lord and garrison starting troops.
    /// </summary>
    public sealed class RosterEntryDef { public int Count; public string Unit = ""; }
    public sealed class KingdomStartDef
    {
        public string Id = "";
        public string Name = "";
        public string Culture = "";
        public string RulerClan = "";
        public string Color = "#888888";
        public string Symbol = "?";
    }
    public sealed class LordStartDef
    {
        public string Name = "";
        public string Unit = "";
        /// <summary>
        /// Defaults to 20 when a start definition gives no value.
        /// </summary>
        public int PartyTroops = 20;
        public List<RosterEntryDef> Troops = new List<RosterEntryDef>();
    }
    public sealed class ClanStartDef
    {
        public string Id = "";
        public string Name = "";
        public string Kingdom = "";
        public string Culture = "";
        public bool IsBandit;
        public int Gold = 5000;
        public double Renown = 100;
        public string Color = "#888888";
        public string Symbol = "?";
        public List<LordStartDef> Lords = new List<LordStartDef>();
        public List<string> Settlements = new List<string>();
        public List<WeightedUnit> BanditTroops = new List<WeightedUnit>();
    }
    /// <summary>Starting troops of a settlement's garrison.</summary>
    public sealed class GarrisonStartDef { public string Settlement = ""; public List<RosterEntryDef> Troops = new List<RosterEntryDef>(); }
}
