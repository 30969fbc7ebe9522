/*
 * Holds the data for starting a campaign: NewCampaignOptions gathers the player's choices with
 * defaults, and RealmPlan carries the chosen scenario together with its realm specs and custom
 * content. Both types are plain data with no methods.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Persistence;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.Util;

namespace TabsBannerlord.Core.Campaign
{
    public sealed class NewCampaignOptions
    {
        /// <summary>
        /// Only PlayerName has a non-empty default; the other string choices start as empty
        /// strings, not null.
        /// </summary>
        public string PlayerName = "Commander";
        public string PlayerCulture = "";
        public string PlayerHeroUnit = "";
        public string ClanName = "";
        public string BackgroundId = "", TrainingId = "", TraitId = "", BannerColor = "", BannerSymbol = "", BannerEmblemColor = "";
        /// <summary>
        /// Ordinal comparison keeps key order and lookups independent of culture, so iterating
        /// these maps gives the same order on every machine.
        /// </summary>
        public SortedDictionary <string, string> LifeStages = new SortedDictionary <string, string> (StringComparer.Ordinal);
        public SortedDictionary <string, int> CreationFocus = new SortedDictionary <string, int> (StringComparer.Ordinal);
        public string ScenarioId = "", StartId = "", StartSettlementId = "";
        public ulong Seed = 1;
        public string CampaignId = "";
        public int StartingAge;
        public HeroEquipmentState Looks;
        public HeroSex PlayerSex;
        public bool DeveloperTools;
        public CampaignSettings Settings = new CampaignSettings();
        /// <summary>
        /// Lists start empty rather than null.
        /// </summary>
        public List <string> Realms = new List <string> ();
        public List <CustomFactionDef> CustomFactions = new List <CustomFactionDef> ();
    }

    // One decision about the scenario and its realms, handed on as one object.
    public sealed class RealmPlan
    {
        public ScenarioDef Scenario;
        public List <RealmSpec> Realms = new List <RealmSpec> ();
        public CustomContentState Custom = new CustomContentState ();
    }
}
