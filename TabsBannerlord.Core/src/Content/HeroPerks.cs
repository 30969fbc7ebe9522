/*
 * Gathers every hero perk into one sorted list and an id index, both built once when the type
 * initialises. All concatenates the six role perks defined here with the lists from Smithing,
 * Horses and PerkTrees, then orders them by the skill's position in SkillIds.All and by required
 * level. ById and Get serve lookups by id, and Tiers regroups one skill's perks by their Group for
 * display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Content
{
    /// <summary>One hero-level perk: unlocked at a level of its skill.</summary>
    public sealed class HeroPerkDef
    {
        /// <summary>
        /// Key for ById. It must be unique across every source list, since ToDictionary throws on a
        /// repeated id and that would fail type initialisation.
        /// </summary>
        public string Id = "";
        public string Name = "";
        public string Skill = "";
        /// <summary>
        /// Default threshold; the role perks leave it unset, so all six unlock at 25.
        /// </summary>
        public int RequiredSkill = 25;
        /// <summary>
        /// Tiers groups a skill's perks by this string, so perks that share it form one tier.
        /// </summary>
        public string Group = "";
        public string Description = "";
        public List<PerkMod> Mods = new List<PerkMod>();
    }

    /// <summary>
    /// Hero-level perks: the role perks here plus the per-skill perk trees.
    /// </summary>
    public static class HeroPerks
    {
        /// <summary>
        /// Ids of the role perks, shared by the definitions in RolePerks and by lookups such as
        /// Get.
        /// </summary>
        public const string Pathfinder = "perk.scout.pathfinder";
        public const string KeenEye = "perk.scout.keen_eye";
        public const string FieldMedic = "perk.surgeon.field_medic";
        public const string Survivor = "perk.surgeon.survivor";
        public const string Frugal = "perk.quartermaster.frugal";
        public const string Paymaster = "perk.quartermaster.paymaster";

        /// <summary>Every perk in a stable display order: by skill, then required level.</summary>
        public static readonly List<HeroPerkDef> All = RolePerks()
            .Concat(Smithing.Perks)
            .Concat(PerkTrees.SmithingAdditions())
            .Concat(Horses.Perks)
            .Concat(PerkTrees.RidingAdditions())
            .Concat(PerkTrees.All)
            .OrderBy(perk => SkillOrder(perk.Skill))
            .ThenBy(perk => perk.RequiredSkill)
            .ToList();

        /// <summary>
        /// Hero-level perks by id.
        /// </summary>
        public static readonly Dictionary<string, HeroPerkDef> ById = All.ToDictionary(perk => perk.Id, StringComparer.Ordinal);

        /// <summary>
        /// Returns null for a null or unknown id instead of throwing.
        /// </summary>
        public static HeroPerkDef Get(string id)
        {
            HeroPerkDef perk;
            return id != null && ById.TryGetValue(id, out perk) ? perk : null;
        }

        /// <summary>
        /// Skills absent from SkillIds.All sort last via int.MaxValue. OrderBy is stable, so perks
        /// with equal keys keep their concatenation order.
        /// </summary>
        private static int SkillOrder(string skill)
        {
            int index = Array.IndexOf(SkillIds.All, skill);
            return index >= 0 ? index : int.MaxValue;
        }

        /// <summary>
        /// Groups are ordered by their first perk's RequiredSkill, which is the group's lowest
        /// level because All is already sorted by level within each skill. An unknown skill returns
        /// an empty list, and the two scout role perks share the "scout" tier.
        /// </summary>
        public static List<List<HeroPerkDef>> Tiers(string skill)
            => All.Where(perk => perk.Skill == skill)
                .GroupBy(perk => perk.Group)
                .Select(group => group.ToList())
                .OrderBy(group => group[0].RequiredSkill)
                .ToList();

        /// <summary>
        /// Returns a new list on each call; All's initializer calls it once.
        /// </summary>
        private static List<HeroPerkDef> RolePerks() => new List<HeroPerkDef>
        {
            new HeroPerkDef
            {
                Id = Pathfinder,
                Name = "Pathfinder",
                Skill = "scouting",
                Group = "scout",
                Description = "+5% map speed while serving as the party's scout.",
            },
            new HeroPerkDef
            {
                Id = KeenEye,
                Name = "Keen Eye",
                Skill = "scouting",
                Group = "scout",
                Description = "+20% sight range while serving as the party's scout.",
            },
            new HeroPerkDef
            {
                Id = FieldMedic,
                Name = "Field Medic",
                Skill = "medicine",
                Group = "surgeon",
                Description = "+20% daily troop and hero healing while serving as the party's surgeon.",
            },
            new HeroPerkDef
            {
                Id = Survivor,
                Name = "Survivor",
                Skill = "medicine",
                Group = "surgeon",
                Description = "+5 percentage points to troop wound survival, up to 95%, while serving as the party's surgeon.",
            },
            new HeroPerkDef
            {
                Id = Frugal,
                Name = "Frugal",
                Skill = "stewardship",
                Group = "quartermaster",
                Description = "-10% food consumption after skill bonuses while serving as the party's quartermaster.",
            },
            new HeroPerkDef
            {
                Id = Paymaster,
                Name = "Paymaster",
                Skill = "stewardship",
                Group = "quartermaster",
                Description = "-10% party wages while serving as the party's quartermaster.",
            },
        };
    }
}
