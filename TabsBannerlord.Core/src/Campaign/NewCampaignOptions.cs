/*
 * Two plain data holders with public mutable fields and no methods, so no call order is imposed.
 * The options object starts with empty strings, a seed of 1 and the player name "Commander". The
 * plan object groups a scenario with realm specs and custom content.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Everything the new-campaign wizard collects, in one options bag.
    /// </summary>
    public sealed class NewCampaignOptions
    {
        public string ScenarioId = "";
        public string StartId = "";
        public ulong Seed = 1UL;
        public string PlayerName = "Commander";
        public string PlayerCulture = "";
        public string PlayerHeroUnit = "";
        public HeroSex PlayerSex;
        public int StartingAge;
        /// <summary>
        /// Ordinal comparison keeps key order culture-independent and case-sensitive, so "Youth"
        /// sorts before "adult" because 'Y' (0x59) precedes 'a' (0x61).
        /// </summary>
        public SortedDictionary<string, string> LifeStages =
            new SortedDictionary<string, string>(StringComparer.Ordinal);
        public SortedDictionary<string, int> CreationFocus =
            new SortedDictionary<string, int>(StringComparer.Ordinal);
        public string StartSettlementId = "";
        public string ClanName = "";
        public string BannerColor = "";
        public string BannerSymbol = "";
        public string BannerEmblemColor = "";
        public string BackgroundId = "";
        public string TrainingId = "";
        public string TraitId = "";
        /// <summary>
        /// Looks and the enum PlayerSex get default values unless set.
        /// </summary>
        public HeroEquipmentState Looks;
        /// <summary>Realm ids the player takes direct control of.</summary>
        public List<string> Realms = new List<string>();
        public List<CustomFactionDef> CustomFactions = new List<CustomFactionDef>();
        public CampaignSettings Settings = new CampaignSettings();
        public string CampaignId = "";
        public bool DeveloperTools;
    }

    public sealed class RealmPlan
    {
        /// <summary>
        /// Scenario starts null, while the realm list and Custom are created non-null.
        /// </summary>
        public ScenarioDef Scenario;
        public List<RealmSpec> Realms = new List<RealmSpec>();
        public CustomContentState Custom = new CustomContentState();
    }
}
