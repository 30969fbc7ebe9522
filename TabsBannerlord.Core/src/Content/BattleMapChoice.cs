/*
 * Decides which battle maps the player can toggle and whether each one is on. It works from the
 * campaign settings' MapsOff and MapsOn id lists, laid over each map's OffByDefault flag. Set
 * records only a map's departure from its default. IsOn reads that record back, and MapsOff wins
 * if an id is in both lists. ListedMaps and CountOn apply the same Listed and IsOn tests across
 * the content database's maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Content
{
    // Which of a campaign's maps the encounters draw battlefields from. Turning a map on or off is kept
    // in the campaign's settings. Siege maps are not listed and are always on.
    public static class BattleMapChoice
    {
        public const string Bannerlord = "Bannerlord";
        public const string Tabs       = "TABS";
        public const string Simulation = "Simulation";
        public const string Mods       = "Mods";

        /// <summary>
        /// A map's own trimmed group wins when set. Otherwise it is Mods when it has a prefab and
        /// TABS when it has none, which includes a null map.
        /// </summary>
        public static string GroupOf(BattleMapDef map)
        {
            if (!string.IsNullOrWhiteSpace(map == null ? null : map.Group))
                return map.Group.Trim();
            return string.IsNullOrEmpty(map == null ? null : map.Prefab) ? Tabs : Mods;
        }

        // Maps the player may choose: those used by some encounter other than a siege.
        public static bool Listed(BattleMapDef map)
        {
            return map != null && !map.GenericStandIn && !map.EncounterKinds.Contains(EncounterKind.Siege)
                   && map.EncounterKinds.Count > 0;
        }

        public static bool IsOn(CampaignSettings settings, BattleMapDef map)
        {
            if (!Listed(map))
                return true;
            // MapsOff is checked first, so an id found in both lists reads as off.
            if (settings != null && settings.MapsOff != null && settings.MapsOff.Contains(map.Id)) return false;
            if (settings != null && settings.MapsOn != null && settings.MapsOn.Contains(map.Id)) return true;
            return !map.OffByDefault;
        }

        public static void Set(CampaignSettings settings, BattleMapDef map, bool on)
        {
            if (settings == null || map == null)
                return;
            if (settings.MapsOff == null) settings.MapsOff = new List<string>();
            if (settings.MapsOn == null) settings.MapsOn = new List<string>();
            // Removing the id from both lists first keeps each id in at most one list, at most
            // once.
            settings.MapsOff.RemoveAll(id => id == map.Id);
            settings.MapsOn.RemoveAll(id => id == map.Id);
            // Only a departure from the default is stored. For example, a map with OffByDefault
            // true goes into MapsOn when turned on, and into neither list when turned off.
            if (on == map.OffByDefault)
                (on ? settings.MapsOn : settings.MapsOff).Add(map.Id);
            // Ordinal sorting keeps the stored lists in the same order however the toggles were
            // made.
            settings.MapsOff.Sort(StringComparer.Ordinal);
            settings.MapsOn.Sort(StringComparer.Ordinal);
        }

        public static List<BattleMapDef> ListedMaps(ContentDatabase content)
        {
            return content == null ? new List<BattleMapDef>() : content.BattleMaps.Where(Listed).ToList();
        }

        public static int CountOn(CampaignSettings settings, ContentDatabase content)
        {
            return ListedMaps(content).Count(m => IsOn(settings, m));
        }
    }
}
