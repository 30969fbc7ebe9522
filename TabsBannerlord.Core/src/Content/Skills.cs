/*
 * Holds a static catalogue of six attributes and nineteen skills, each skill naming its governing
 * attribute by id and listing the weapon classes it covers. Every lookup is a linear,
 * case-sensitive scan over these lists by string id. Get returns null for an unknown id, and the
 * helpers built on it turn that into an empty string, a capitalized id or the "one_handed"
 * fallback rather than throwing. Both lists are readonly only as references: they are public List
 * instances, so callers can still add or remove entries, and every lookup sees the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsBannerlord.Core.Content
{
    /// <summary>
    /// Plain data record; Id is the key the skill definitions use in their Attribute field.
    /// </summary>
    public sealed class AttributeDef { public string Id = ""; public string Name = ""; public string Description = ""; }
    /// <summary>
    /// Attribute holds an AttributeDef id, not a name, so it must match one of the ids in
    /// Attributes for Attribute() and Of() to find it.
    /// </summary>
    public sealed class SkillDef { public string Id = ""; public string Name = ""; public string Attribute = ""; public string Description = ""; public string Learning = ""; public WeaponClass[] Weapons = new WeaponClass[0]; }

    /// <summary>
    /// Native's skills, and the six attributes that govern them.
    /// </summary>
    public static class Skills
    {
        public const int BaseAttribute = 2;
        public const int MaximumAttribute = 10;
        public const int LevelsPerAttribute = 4;

        /// <summary>
        /// Must stay initialized before All only if All ever reads it; as written the two lists are
        /// independent, and the ids here are the strings each skill's Attribute must repeat
        /// exactly.
        /// </summary>
        public static readonly List<AttributeDef> Attributes = new List<AttributeDef>
        {
            new AttributeDef { Id = "vigor", Name = "Vigor", Description = "Strength and a sure hand with melee weapons: One Handed, Two Handed and Polearm." },
            new AttributeDef { Id = "control", Name = "Control", Description = "A steady eye and a cool head with missiles: Bow, Crossbow and Throwing." },
            new AttributeDef { Id = "endurance", Name = "Endurance", Description = "Stamina and toughness: Riding, Athletics and Smithing." },
            new AttributeDef { Id = "cunning", Name = "Cunning", Description = "Wits and nerve: Scouting, Tactics and Roguery." },
            new AttributeDef { Id = "social", Name = "Social", Description = "Dealing with people: Charm, Leadership, Trade and Diplomacy." },
            new AttributeDef { Id = "intelligence", Name = "Intelligence", Description = "Learning and planning: Stewardship, Medicine and Engineering." }
        };

        /// <summary>
        /// Shorthand constructor for the list below; when no weapon classes are passed, params
        /// yields a zero-length array, so skills such as Riding get an empty Weapons array rather
        /// than null.
        /// </summary>
        private static SkillDef S(string id, string name, string attribute, string description, string learning,
            params WeaponClass[] weapons)
        {
            return new SkillDef { Id = id, Name = name, Attribute = attribute, Description = description,
                Learning = learning, Weapons = weapons };
        }

        /// <summary>
        /// Order matters for WeaponSkill, which takes the first skill whose Weapons contains a
        /// class; each class appears in only one entry here, so no two skills compete for it.
        /// </summary>
        public static readonly List<SkillDef> All = new List<SkillDef>
        {
            S("one_handed", "One Handed", "vigor",
              "Swords, axes, maces and daggers held in one hand: a hero fighting with one deals more damage.",
              "Fighting with a one-handed weapon in battle, and kills made with one.",
              WeaponClass.OneHandedSword, WeaponClass.Dagger, WeaponClass.OneHandedAxe, WeaponClass.Mace),
            S("two_handed", "Two Handed", "vigor",
              "Great swords, axes and hammers: a hero fighting with one deals more damage.",
              "Fighting with a two-handed weapon in battle, and kills made with one.",
              WeaponClass.TwoHandedSword, WeaponClass.TwoHandedAxe, WeaponClass.TwoHandedMace),
            S("polearm", "Polearm", "vigor",
              "Spears, pikes, glaives and halberds: a hero fighting with one deals more damage.",
              "Fighting with a polearm in battle, and kills made with one.",
              WeaponClass.Pike, WeaponClass.TwoHandedPolearm),
            S("bow", "Bow", "control", "Bows: a hero shooting one deals more damage.",
              "Shooting a bow in battle, and kills made with one.", WeaponClass.Bow),
            S("crossbow", "Crossbow", "control", "Crossbows: a hero shooting one deals more damage.",
              "Shooting a crossbow in battle, and kills made with one.", WeaponClass.Crossbow),
            S("throwing", "Throwing", "control", "Javelins, throwing axes and knives: a hero throwing them deals more damage.",
              "Throwing weapons in battle, and kills made with them.", WeaponClass.Javelin, WeaponClass.ThrowingAxe, WeaponClass.ThrowingKnife),
            S("riding", "Riding", "endurance",
              "Horses: harder horses to ride, faster travel, and fighting from the saddle.",
              "Riding on the map, fighting mounted, and the stable."),
            S("athletics", "Athletics", "endurance",
              "Running, marching and carrying: its perks bring toughness in battle and a quicker march on foot.",
              "Marching on foot on the map, and fighting on foot."),
            S("smithing", "Smithing", "endurance",
              "Refining, smelting and forging at a smithy.", "Work at the smithy."),
            S("scouting", "Scouting", "cunning",
              "Finding the way and seeing far: sight and speed on the map.", "Serving as the party's scout; travelling the map."),
            S("tactics", "Tactics", "cunning",
              "Winning battles: better odds when a battle is resolved without you fighting it.", "Battles, above all against the odds."),
            S("roguery", "Roguery", "cunning",
              "The underworld: raiding, crime, sneaking into towns and dealing in prisoners.", "Raiding villages, sneaking into towns, the underworld's work, and selling or recruiting prisoners."),
            S("charm", "Charm", "social", "Winning people over: persuasion, courtship and friendships.", "Conversations, persuasion, courtship, gifts and making friends."),
            S("leadership", "Leadership", "social", "Leading soldiers: morale, a larger party and better-trained troops.", "Leading a party, and winning its battles."),
            S("trade", "Trade", "social", "Buying and selling: better prices, and your caravans' bargains.", "Buying and selling goods at a profit."),
            S("diplomacy", "Diplomacy", "social", "Statecraft: the council, war and peace, service and ransoms.", "Council business, war and peace, service and ransoms. Only you learn it."),
            S("stewardship", "Stewardship", "intelligence", "Running a party and a fief: food, wages, party size and a town's prosperity.", "Serving as the party's quartermaster; governing."),
            S("medicine", "Medicine", "intelligence", "Healing the wounded, and keeping the gravely hurt alive.", "Serving as the party's surgeon; healing."),
            S("engineering", "Engineering", "intelligence", "Siege engines, walls and buildings.", "Serving as the party's engineer; sieges and building.")
        };

        /// <summary>
        /// Uses exact string equality, so "Bow" or "bow " finds nothing and yields null.
        /// </summary>
        public static SkillDef Get(string id) => All.FirstOrDefault(s => s.Id == id);

        /// <summary>
        /// Same lookup over the attribute list; an unknown id gives null.
        /// </summary>
        public static AttributeDef Attribute(string id) => Attributes.FirstOrDefault(a => a.Id == id);

        /// <summary>Which attribute governs a skill.</summary>
        public static string AttributeOf(string skill) => Get(skill)?.Attribute ?? "";

        /// <summary>
        /// Lazily filtered, so the result reflects the list as it stands when enumerated; an
        /// unknown attribute gives an empty sequence, not null.
        /// </summary>
        public static IEnumerable<SkillDef> Of(string attribute) => All.Where(s => s.Attribute == attribute);

        /// <summary>
        /// Always returns a non-null display name, whether or not the id is catalogued.
        /// </summary>
        public static string Name(string skill)
        {
            // Reuses Get, so an unknown id falls through to the fallback below.
            var s = Get(skill);
            // A catalogued id returns its stored name, as "polearm" gives "Polearm". An unknown id
            // is upper-cased in its first letter only, as "foo_bar" gives "Foo_bar", with
            // underscores left in place. A null or empty id gives "", which also keeps skill[0]
            // from being read on an empty string.
            return s?.Name ?? (string.IsNullOrEmpty(skill) ? "" : char.ToUpperInvariant(skill[0]) + skill.Substring(1));
        }

        /// <summary>The native skill a weapon class uses; 'one_handed' stands in for a class the catalogue does not attach.</summary>
        public static string WeaponSkill(WeaponClass c) =>
            All.FirstOrDefault(s => s.Weapons.Contains(c))?.Id ?? "one_handed";
    }
}
