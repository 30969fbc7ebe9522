/*
 * Defines role tags for people placed in a built scene and packs a role with a hero id as
 * "role|heroId"; Split reverses that by cutting at the first bar.
 */
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    // One place that names the classes of person who can be stood where we build a scene, instead of each
    // call site inventing its own strings.
    public static class TownVisitRoles
    {
        public const string Hero = "visit.hero";
        public const string Guard = "visit.guard";
        public const string Merchant = "visit.merchant";
        public const string Worker = "visit.worker";
        public const string Priest = "visit.priest";
        public const string Bard = "visit.bard";
        public const string Drill = "visit.drill";
        public const string Folk = "visit.folk";
        public const string Child = "visit.child";
        public const string Hidden = "visit.hidden";
        public const string Noble = "visit.noble";
        public const string Companion = "visit.companion";
        public const string Lord = "visit.lord";
        public const string KeepGuard = "visit.keepguard";
        public const string Steward = "visit.steward";
        public const string Prisoner = "visit.prisoner";
        public const string GaolGuard = "visit.gaolguard";
        public const string Watch = "visit.watch";
        public const string Gang = "visit.gang";
        public const string GangLeader = "visit.gangleader";
        public const string Follower = "visit.follower";
        public const string Condemned = "visit.condemned";
        public const string Executioner = "visit.executioner";
        public const string Crowd = "visit.crowd";

        /// <summary>
        /// Joins role and hero id with a bar, the separator Split looks for.
        /// </summary>
        public static string Named(string role, string heroId) { return role + "|" + heroId; }

        // "visit.noble|hero.7" -> role "visit.noble", hero "hero.7" (empty when the tag names no one).
        public static string Split(string group, out string heroId)
        {
            // Set first so the out parameter is assigned on every return path, staying empty
            // unless a bar is found.
            heroId = "";
            // Null or empty input gives an empty role and an empty hero id.
            if (string.IsNullOrEmpty(group)) return "";
            int bar = group.IndexOf('|');
            // No bar: the whole tag is the role, as with the plain constants.
            if (bar < 0) return group;
            // Everything after the first bar, including any further bars, becomes the hero id;
            // "visit.noble|" yields an empty one.
            heroId = group.Substring(bar + 1);
            return group.Substring(0, bar);
        }
    }
}
