using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Common;

namespace TabsBannerlord.Core.Content
{
    public sealed class PlayerStartDef
    {
        public StartKind Kind;
        public double Renown = 0;
        public string Id = "", Name = "", Description = "";
        public string Culture = "", StartLocation = "", Kingdom = "", ClanName = "";
        /// <summary>
        /// A start with no values given begins with 1000 gold and 10 food.
        /// </summary>
        public int Gold = 1000; public double Food = 10;
        public string HeroUnit = ""; // optional custom hero unit
        public List<RosterEntryDef> Troops = new List<RosterEntryDef>();
        public List<string> OwnedSettlements = new List<string>();
        public List<GarrisonStartDef> Garrisons = new List<GarrisonStartDef>();
    }

    /// <summary>Declared pairwise diplomatic stance. War = at war, otherwise neutral.</summary>
    public sealed class StanceDef
    {
        public string A = "", B = "";
        /// <summary>
        /// A stance defaults to war, so a declared pair with no War value is treated as at war, not
        /// neutral.
        /// </summary>
        public bool War = true;
    }

    public sealed class CompanionDef
    {
        public string Id = "", Name = "", Culture = "", Unit = "", Settlement = "", Description = "";
        /// <summary>
        /// HireCost is a long while DailyWage is an int, so a hire cost can exceed the int range
        /// that wages are held to.
        /// </summary>
        public long HireCost; public int DailyWage;
        /// <summary>
        /// Ordinal ordering keeps skill iteration order fixed regardless of the current culture, so
        /// the same data always enumerates skills in the same sequence.
        /// </summary>
        public SortedDictionary<string, int> Skills = new SortedDictionary<string, int>(StringComparer.Ordinal);
    }

    public sealed class ScenarioDef : IEntity
    {
        public string Id { get; set; } = "";
        public string Name = "", Description = "", World = "";
        public List<KingdomStartDef> Kingdoms = new List<KingdomStartDef>();
        public List<ClanStartDef> Clans = new List<ClanStartDef>();
        public List<StanceDef> Stances = new List<StanceDef>();
        public List<PlayerStartDef> PlayerStarts = new List<PlayerStartDef>();
        public List<GarrisonStartDef> Garrisons = new List<GarrisonStartDef>();
        public List<CompanionDef> Companions = new List<CompanionDef>();
        public int VillagerPartiesPerVillage = 1;
    }
    public sealed class EntryZoneDef
    {
        public string Id = "", Side = "Attacker";  // "Attacker" or "Defender"
        public double X, Z;                 // map-unit position of the squad spawn
        /// <summary>
        /// Spawn radius in map units around X and Z, defaulting to 6 when the data gives none.
        /// </summary>
        public double Radius = 6;
        public double FacingDegrees;        // initial facing
    }
    public sealed class BattleMapDef : IEntity
    {
        public string Id { get; set; } = "";
        public string Name = "";
        public int ContentVersion = 1;
        public List<string> TabsMapMatch = new List<string>();
        public List<string> Biomes = new List<string>();
        public List<EncounterKind> EncounterKinds = new List<EncounterKind>();
        public int MaxActiveUnits = 150;
        public bool GenericStandIn = true;
        public List<EntryZoneDef> EntryZones = new List<EntryZoneDef>();
        public string Restrictions = "";
        public string Prefab = "";
        /// <summary>The group the map is listed under; empty lets BattleMapChoice decide.</summary>
        public string Group = "";
        /// <summary>Listed maps start switched off unless the player turns them on.</summary>
        public bool OffByDefault;
    }

    /// <summary>Content pack manifest.</summary>
    public sealed class ContentPackInfo
    {
        public string Id = "", Name = "", Description = "", Author = "";
        public int Version = 1;
        public List<string> Requires = new List<string>();   // pack ids that must load first
    }

    /// <summary>Everything a content pack defines: its manifest plus its texts.</summary>
    public sealed class ModContent
    {
        public ContentPackInfo Pack = new ContentPackInfo();
        /// <summary>
        /// Text keys match case-sensitively and by exact characters, so keys differing only in case
        /// are distinct entries.
        /// </summary>
        public Dictionary<string, string> Texts = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>Outcome of loading a single pack: either loaded with its id, or rejected with a reason.</summary>
    public sealed class ModLoadResult
    {
        /// <summary>
        /// Id and Error default to empty strings, so a result is never left with null text
        /// whichever outcome it reports.
        /// </summary>
        public bool Loaded; public string Id = "", Error = "";
    }

    public sealed class EncyclopediaConceptDef
    {
        /// <summary>
        /// See starts as an empty array, not null, so callers can enumerate it without a null check
        /// when the data omits it.
        /// </summary>
        public string Id = "", Title = "", Topic = "", Text = ""; public string[] See = new string[0];
    }
}
