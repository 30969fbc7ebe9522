/*
 * Builds a fixed smithing catalogue when the type is first used, then answers every forging
 * question with static functions that read it. Class rows are combined with the Layouts tables to
 * generate ten parts for each used slot, and those parts are indexed by id. A design is a list of
 * part ids. DesignReason validates it, Stats and TierScore turn it into numbers, and CraftingCost,
 * SmeltingYield, Value and CombatRatings price and rate it. Anvil play runs Setup, then WorkReason
 * and WorkScore, then QualityFor and Finished. Static initialisers run in textual order, so
 * Layouts and TierWords must come before Parts, and Parts before PartsById; Rows, Classes and
 * ClassDef all index by the WeaponClass value, so the row order must follow the enum.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Content
{
    /// <summary>
    /// The smithing catalogue: weapon classes, their parts, materials and refining recipes, and
    /// the numbers forging runs on. A design is always four part ids indexed by PartSlot, "" for
    /// a slot the class does not use. The campaign side lives in SmithingSystem.
    /// </summary>
    public static class Smithing
    {
        // How a class shares its stats out over its four slots: rows are length, weight, handling
        // and the class's three stats (see Stats for what each stat means per family).
        private static readonly Dictionary<string, double[][]> Layouts = new Dictionary<string, double[][]>(StringComparer.Ordinal)
        {
            ["sword"] = new[] { new[] { .78, .03, .15, .04 }, new[] { .55, .15, .15, .15 }, new[] { .15, .2, .45, .2 }, new[] { 1.0, 0, 0, 0 }, new[] { 1.0, 0, 0, 0 }, new[] { 0.0, 0, 0, 0 } },
            ["hafted"] = new[] { new[] { .22, 0, .72, .06 }, new[] { .5, 0, .35, .15 }, new[] { .15, 0, .6, .25 }, new[] { 1.0, 0, 0, 0 }, new[] { 1.0, 0, 0, 0 }, new[] { 0.0, 0, 0, 0 } },
            ["polearm"] = new[] { new[] { .12, 0, .83, .05 }, new[] { .3, 0, .6, .1 }, new[] { .1, 0, .7, .2 }, new[] { 1.0, 0, 0, 0 }, new[] { 1.0, 0, 0, 0 }, new[] { 0.0, 0, 0, 0 } },
            ["shield"] = new[] { new[] { 1.0, 0, 0, 0 }, new[] { .6, .15, .1, .15 }, new[] { .3, .2, .2, .3 }, new[] { .55, .25, .2, 0 }, new[] { 1.0, 0, 0, 0 }, new[] { 0.0, 0, 0, 1 } },
            ["bow"] = new[] { new[] { .94, .03, 0, .03 }, new[] { .7, .15, .05, .1 }, new[] { .4, .3, .2, .1 }, new[] { .75, 0, .25, 0 }, new[] { .3, .4, .2, .1 }, new[] { 0.0, 0, 0, 0 } },
            ["crossbow"] = new[] { new[] { .45, .05, .5, 0 }, new[] { .3, .2, .45, .05 }, new[] { .2, .5, .2, .1 }, new[] { .75, 0, 0, .25 }, new[] { .2, .3, .4, .1 }, new[] { 0.0, 0, 0, 0 } },
            ["ammo"] = new[] { new[] { .1, 0, .85, .05 }, new[] { .3, .15, .45, .1 }, new[] { .25, .25, .25, .25 }, new[] { 1.0, 0, 0, 0 }, new[] { 0, .7, .2, .1 }, new[] { 0.0, 0, 0, 0 } },
        };

        /// <summary>
        /// One catalogue row: the public class definition, plus what only part generation needs.
        /// That is the naming noun, the key into Layouts, the shape pairs per slot, and the tier-1
        /// totals that MakePart shares out. Each Layouts table has six rows of four slot shares,
        /// ordered length, weight, handling, S1, S2, S3. For length, weight and handling, the
        /// shares of the used slots sum to 1, so a design of tier-1 first-shape parts adds back to
        /// the row's totals, up to rounding.
        /// </summary>
        private sealed class ClassRow
        {
            public WeaponClassDef Def;
            public string Noun, Layout;
            public string[] Shapes;
            public double L, W, H, S1, S2, S3;
        }

        // Tier-1 figures per class: length (cm), weight (kg), handling, and three stats. Melee:
        // swing and thrust damage. Thrown and ammunition: missile damage and accuracy. Bows and
        // crossbows: draw and accuracy. Shields: hit points, width (cm) and bash.
        private static readonly ClassRow[] Rows =
        {
            Row(WeaponClass.OneHandedSword, "One-handed sword", "Sword", WeaponFamily.Melee, false, DamageKind.Cut, DamageKind.Pierce, DamageKind.None, 45, "sword", "Blade|Guard|Grip|Pommel", "Broad,Tapered|Cross,Swept|Wrapped,Corded|Disc,Pear", 95, 1.2, 85, 28, 18, 0),
            Row(WeaponClass.TwoHandedSword, "Two-handed sword", "Greatsword", WeaponFamily.Melee, true, DamageKind.Cut, DamageKind.Pierce, DamageKind.None, 70, "sword", "Blade|Guard|Grip|Pommel", "Long,Bastard|Cross,Winged|Wrapped,Corded|Wheel,Faceted", 130, 2.2, 75, 40, 24, 0),
            Row(WeaponClass.Dagger, "Dagger", "Dagger", WeaponFamily.Melee, false, DamageKind.Cut, DamageKind.Pierce, DamageKind.None, 25, "sword", "Blade|Guard|Grip|Pommel", "Leaf,Needle|Cross,Ring|Wrapped,Bone|Ball,Disc", 40, 0.5, 100, 16, 20, 0),
            Row(WeaponClass.OneHandedAxe, "One-handed axe", "Axe", WeaponFamily.Melee, false, DamageKind.Cut, DamageKind.None, DamageKind.None, 35, "hafted", "Head||Haft|Butt", "Bearded,Broad||Wrapped,Ringed|Knobbed,Capped", 75, 1.4, 78, 32, 0, 0),
            Row(WeaponClass.TwoHandedAxe, "Two-handed axe", "Greataxe", WeaponFamily.Melee, true, DamageKind.Cut, DamageKind.None, DamageKind.None, 60, "hafted", "Head||Haft|Butt", "Broad,Crescent||Wrapped,Ringed|Spike,Capped", 115, 2.8, 65, 46, 0, 0),
            Row(WeaponClass.Mace, "Mace", "Mace", WeaponFamily.Melee, false, DamageKind.Blunt, DamageKind.None, DamageKind.None, 30, "hafted", "Head||Haft|Pommel", "Club,Spiked||Wrapped,Ringed|Knobbed,Ball", 70, 1.6, 76, 26, 0, 0),
            Row(WeaponClass.TwoHandedMace, "Two-handed mace", "Great Mace", WeaponFamily.Melee, true, DamageKind.Blunt, DamageKind.None, DamageKind.None, 55, "hafted", "Head||Haft|Butt", "Maul,Spiked||Wrapped,Ringed|Knobbed,Capped", 105, 3.2, 62, 40, 0, 0),
            Row(WeaponClass.Pike, "Pike", "Pike", WeaponFamily.Melee, true, DamageKind.None, DamageKind.Pierce, DamageKind.None, 40, "polearm", "Head||Shaft|Butt", "Leaf,Awl||Plain,Ringed|Spike,Capped", 380, 3.4, 55, 0, 30, 0),
            Row(WeaponClass.TwoHandedPolearm, "Two-handed polearm", "Polearm", WeaponFamily.Melee, true, DamageKind.Cut, DamageKind.Pierce, DamageKind.None, 60, "polearm", "Head||Shaft|Butt", "Glaive,Halberd||Plain,Ringed|Spike,Capped", 220, 3.0, 60, 42, 26, 0),
            Row(WeaponClass.Javelin, "Javelin", "Javelins", WeaponFamily.Thrown, false, DamageKind.None, DamageKind.None, DamageKind.Pierce, 25, "polearm", "Head||Shaft|Butt", "Leaf,Barbed||Plain,Wrapped|Capped,Nub", 120, 1.2, 70, 34, 70, 0),
            Row(WeaponClass.ThrowingKnife, "Throwing knives", "Knives", WeaponFamily.Thrown, false, DamageKind.None, DamageKind.None, DamageKind.Pierce, 20, "hafted", "Blade||Grip|Pommel", "Leaf,Needle||Wrapped,Bone|Ring,Nub", 28, 0.3, 95, 18, 85, 0),
            Row(WeaponClass.ThrowingAxe, "Throwing axes", "Throwing Axes", WeaponFamily.Thrown, false, DamageKind.None, DamageKind.None, DamageKind.Cut, 25, "hafted", "Head||Haft|Butt", "Bearded,Broad||Wrapped,Plain|Knobbed,Capped", 50, 0.9, 80, 30, 72, 0),
            Row(WeaponClass.Shield, "Shield", "Shield", WeaponFamily.Shield, false, DamageKind.Blunt, DamageKind.None, DamageKind.None, 30, "shield", "Board|Rim|Facing|Boss", "Round,Heater|Laced,Riveted|Leather,Felted|Flat,Conical", 70, 3.5, 80, 180, 60, 6),
            Row(WeaponClass.Bow, "Bow", "Bow", WeaponFamily.Bow, false, DamageKind.None, DamageKind.None, DamageKind.Pierce, 45, "bow", "Stave|Grip|String|Tips", "Hunting,Recurve|Wrapped,Carved|Hemp Cord,Sinew|Nub,Bone Ears", 120, 1.0, 80, 50, 75, 0),
            Row(WeaponClass.Crossbow, "Crossbow", "Crossbow", WeaponFamily.Crossbow, false, DamageKind.None, DamageKind.None, DamageKind.Pierce, 70, "crossbow", "Prod|Lock|Stock|String", "Wooden,Composite|Stirrup,Windlass|Carved,Bound|Hemp Cord,Sinew", 85, 3.5, 45, 70, 85, 0),
            Row(WeaponClass.Arrows, "Arrows", "Arrows", WeaponFamily.Ammo, false, DamageKind.None, DamageKind.None, DamageKind.Pierce, 15, "ammo", "Head|Fletching|Shaft|Nock", "Leaf,Needle|Straight,Spiral|Plain,Ringed|Plain,Capped", 75, 0.3, 0, 4, 3, 0),
            Row(WeaponClass.Bolts, "Bolts", "Bolts", WeaponFamily.Ammo, false, DamageKind.None, DamageKind.None, DamageKind.Pierce, 18, "ammo", "Head|Fletching|Shaft|Nock", "Leaf,Needle|Straight,Spiral|Plain,Ringed|Plain,Capped", 35, 0.4, 0, 6, 3, 0),
        };

        /// <summary>
        /// Builds a row from flat arguments. slotNames and shapes are each four '|'-separated
        /// entries indexed by PartSlot value. An empty entry, as in "Head||Haft|Butt", marks a slot
        /// the class does not use, and each shape entry holds two comma-separated shapes.
        /// </summary>
        private static ClassRow Row(WeaponClass c, string name, string noun, WeaponFamily family, bool twoHanded,
            DamageKind swing, DamageKind thrust, DamageKind missile, double baseValue, string layout, string slotNames,
            string shapes, double l, double w, double h, double s1, double s2, double s3)
        {
            // Split keeps empty entries, and every row passes three '|', so names always has four
            // items and names[i] lines up with slot i.
            string[] names = slotNames.Split('|');
            // Slots lists only the named slots, in slot order. For an axe that is 0, 2 and 3, and
            // Parts generates parts for those alone.
            return new ClassRow
            {
                Def = new WeaponClassDef
                {
                    Class = c, Name = name, TwoHanded = twoHanded, Family = family, Thrown = family == WeaponFamily.Thrown,
                    Swing = swing, Thrust = thrust, Missile = missile, BaseValue = baseValue, SlotNames = names,
                    Slots = Enumerable.Range(0, 4).Where(i => names[i].Length > 0).Select(i => (PartSlot)i).ToArray(),
                },
                Noun = noun, Layout = layout, Shapes = shapes.Split('|'), L = l, W = w, H = h, S1 = s1, S2 = s2, S3 = s3,
            };
        }

        /// <summary>Every class, entry i being WeaponClass i.</summary>
        public static readonly List<WeaponClassDef> Classes = Rows.Select(r => r.Def).ToList();

        /// <summary>
        /// Values outside the list give null, which the methods below treat as an unknown class.
        /// </summary>
        public static WeaponClassDef ClassDef(WeaponClass c) => (int)c >= 0 && (int)c < Classes.Count ? Classes[(int)c] : null;

        /// <summary>
        /// Name prefixes for tiers 1 to 5, read at tier - 1.
        /// </summary>
        private static readonly string[] TierWords = { "Crude", "Plain", "Sturdy", "Fine", "Noble" };

        /// <summary>
        /// Every part: each used slot of each class has two shapes at each tier 1 to 5. The
        /// tier-1 parts of the first shape are known from the start.
        /// </summary>
        public static readonly List<SmithingPartDef> Parts = Rows.SelectMany(r => r.Def.Slots.SelectMany(slot =>
            Enumerable.Range(1, 5).SelectMany(t => Enumerable.Range(0, 2).Select(k => MakePart(r, slot, t, k))))).ToList();

        /// <summary>
        /// Ids stay unique because they combine class, slot name, shape index and tier.
        /// ToDictionary would throw during type initialisation if two parts ever shared an id.
        /// </summary>
        private static readonly Dictionary<string, SmithingPartDef> PartsById = Parts.ToDictionary(p => p.Id, StringComparer.Ordinal);

        /// <summary>
        /// Each stat is the row's tier-1 total times this slot's layout share, then scaled by tier
        /// and shape. One-handed sword blade, tier 1, first shape: length 95 × .78 = 74.1, weight
        /// 1.2 × .55 = 0.66, handling 85 × .15 = 12.75, cut 28 and pierce 18. The id is
        /// "part.onehandedsword.blade.0.1" and the name "Crude Broad Blade".
        /// </summary>
        private static SmithingPartDef MakePart(ClassRow r, PartSlot slot, int tier, int k)
        {
            int i = (int)slot;
            double[][] lay = Layouts[r.Layout];
            WeaponClassDef d = r.Def;
            // Shapes[i] is this slot's pair, and k picks the first or the second shape.
            string shape = r.Shapes[i].Split(',')[k];
            // Each tier adds 12% to what the part gives and takes 3% off its weight; the second
            // shape is a heavier take, harder hitting and slower in the hand.
            double grade = 1 + 0.12 * (tier - 1), heavy = k == 1 ? 1.08 : 1;
            // Take the same blade at tier 3 in the second shape. grade is 1.24 and weight drops
            // 6%, so it weighs 0.66 × 0.94 × 1.1 ≈ 0.682 and handles 12.75 × 1.24 / 1.08 ≈ 14.64.
            // Only tier-1 first-shape parts are given by default.
            var p = new SmithingPartDef
            {
                Id = "part." + d.Class.ToString().ToLowerInvariant() + "." + d.SlotNames[i].ToLowerInvariant() + "." + k + "." + tier,
                Name = TierWords[tier - 1] + " " + shape + " " + d.SlotNames[i],
                Class = d.Class, Slot = slot, Tier = tier, ShapeIndex = k, Shape = shape, GivenByDefault = tier == 1 && k == 0,
                Length = Math.Round(r.L * lay[0][i] * (k == 1 ? 1.05 : 1), 1),
                Weight = Math.Round(r.W * lay[1][i] * (1 - 0.03 * (tier - 1)) * (k == 1 ? 1.1 : 1), 3),
                Handling = Math.Round(r.H * lay[2][i] * grade / heavy, 2),
            };
            // The slot's share of the class's three stats at this tier, before the shape factor.
            // The family decides which part fields they fill.
            double s1 = r.S1 * lay[3][i] * grade, s2 = r.S2 * lay[4][i] * grade, s3 = r.S3 * lay[5][i] * grade;
            switch (d.Family)
            {
                // S1 feeds the class's swing kind and S2 its thrust kind. AddDamage ignores a kind
                // of None, so axe and mace parts carry no pierce.
                case WeaponFamily.Melee: AddDamage(p, d.Swing, s1 * heavy); AddDamage(p, d.Thrust, s2 * heavy); break;
                case WeaponFamily.Thrown:
                // S1 is missile damage and S2 accuracy. The heavier shape hits harder but is less
                // accurate.
                case WeaponFamily.Ammo: AddDamage(p, d.Missile, s1 * heavy); p.Accuracy = Math.Round(s2 / heavy, 2); break;
                case WeaponFamily.Bow:
                // Launchers keep draw rather than damage; Stats turns the summed draw into damage
                // and missile speed.
                case WeaponFamily.Crossbow: p.Draw = Math.Round(s1 * heavy, 2); p.Accuracy = Math.Round(s2 / heavy, 2); break;
                // Toughness becomes hit points. Breadth is width, shrunk 10% for the second shape,
                // and it skips the heavy factor. S3 is bash, which the shield layout gives to slot
                // 3 alone.
                case WeaponFamily.Shield: p.Toughness = Math.Round(s1 * heavy, 2); p.Breadth = Math.Round(s2 * (k == 1 ? 0.9 : 1), 1); p.Blunt = Math.Round(s3 * heavy, 2); break;
            }
            // Metal pieces take the metal of their tier (Thamaskene for a tier-5 main piece);
            // hafts, staves and boards take hardwood, wraps and facings hides, strings flax.
            SmithingMaterial metal = tier == 5 && i == 0 ? SmithingMaterial.Thamaskene : (SmithingMaterial)((int)SmithingMaterial.CrudeIron + tier - 1);
            // Materials go by slot name, and the first branch that matches wins: string flax,
            // fletching wool, facing or a bow grip hides, then the wooden pieces, then a tier-1
            // rim, and all else metal. A prod is wood below tier 3 and metal from then on. metal
            // is CrudeIron advanced by tier - 1, taking the metals to run in tier order as
            // MaterialNames lists them, so tier 4 is Steel. The metal main piece in slot 0 takes 3
            // on two-handed classes and 2 otherwise, except for ammo and throwing knives; every
            // other metal piece takes 1.
            string noun = d.SlotNames[i];
            if (noun == "String") p.Materials[SmithingMaterial.Flax] = 1;
            else if (noun == "Fletching") p.Materials[SmithingMaterial.Wool] = 1;
            else if (noun == "Facing" || (noun == "Grip" && d.Family == WeaponFamily.Bow)) p.Materials[SmithingMaterial.Hides] = 1;
            else if (noun == "Grip" || noun == "Haft" || noun == "Shaft" || noun == "Board" || noun == "Stave" || noun == "Stock" || noun == "Tips"
                || (noun == "Nock") || (noun == "Prod" && tier < 3))
            {
                // Large wooden pieces (boards, staves, stocks, prods and polearm shafts) take 2
                // hardwood and the rest 1. A first-shape grip also takes a hide. Bow grips never
                // reach this branch, since the hides branch above catches them.
                p.Materials[SmithingMaterial.Hardwood] = noun == "Board" || noun == "Stave" || noun == "Stock" || noun == "Prod" || (noun == "Shaft" && r.Layout == "polearm") ? 2 : 1;
                if (noun == "Grip" && k == 0) p.Materials[SmithingMaterial.Hides] = 1;
            }
            else if (noun == "Rim" && tier == 1) p.Materials[SmithingMaterial.Hides] = 1;
            else p.Materials[metal] = i == 0 && d.Family != WeaponFamily.Ammo && d.Class != WeaponClass.ThrowingKnife ? (d.TwoHanded ? 3 : 2) : 1;
            return p;
        }

        /// <summary>
        /// Adds rather than assigns, after rounding to two places, so two calls with the same kind
        /// would sum. A kind of None adds nothing.
        /// </summary>
        private static void AddDamage(SmithingPartDef p, DamageKind kind, double v)
        {
            v = Math.Round(v, 2);
            if (kind == DamageKind.Cut) p.Cut += v;
            else if (kind == DamageKind.Pierce) p.Pierce += v;
            else if (kind == DamageKind.Blunt) p.Blunt += v;
        }

        /// <summary>
        /// Reads the field AddDamage filled for a kind. None reads 0, so Stats sums zero for a kind
        /// the class lacks.
        /// </summary>
        private static double Damage(SmithingPartDef p, DamageKind kind) =>
            kind == DamageKind.Cut ? p.Cut : kind == DamageKind.Pierce ? p.Pierce : kind == DamageKind.Blunt ? p.Blunt : 0;

        /// <summary>Null for an unknown id.</summary>
        public static SmithingPartDef Part(string id) => id != null && PartsById.TryGetValue(id, out var p) ? p : null;

        /// <summary>
        /// A linear scan over every part. It yields ten parts for a used slot (five tiers, two
        /// shapes) and none for an unused one.
        /// </summary>
        public static IEnumerable<SmithingPartDef> PartsFor(WeaponClass c, PartSlot slot) => Parts.Where(p => p.Class == c && p.Slot == slot);

        /// <summary>The parts a design holds, skipping empty slots and unknown ids.</summary>
        public static IEnumerable<SmithingPartDef> DesignParts(IList<string> parts) =>
            (parts ?? new string[0]).Select(Part).Where(p => p != null);

        /// <summary>
        /// The enum name, the one form TryParseClass accepts back.
        /// </summary>
        public static string ClassKey(WeaponClass c) => c.ToString();

        /// <summary>
        /// Enum.TryParse also accepts numeric text and comma lists. IsDefined rejects numbers with
        /// no member, and the ToString comparison rejects anything but the exact member name, so
        /// "3" or "pike" fail. A null key is parsed as "" and fails.
        /// </summary>
        public static bool TryParseClass(string key, out WeaponClass c) =>
            Enum.TryParse(key ?? "", false, out c) && Enum.IsDefined(typeof(WeaponClass), c) && c.ToString() == key;

        public static bool IsCraftedId(string id) => id != null && id.StartsWith("crafted.", StringComparison.Ordinal);

        /// <summary>Shields, bows, crossbows and their missiles: four parts, no blade and hilt.</summary>
        public static bool IsArms(WeaponClass c)
        {
            // An unknown class falls back to Melee, so it never counts as arms.
            WeaponFamily f = ClassDef(c)?.Family ?? WeaponFamily.Melee;
            return f == WeaponFamily.Shield || f == WeaponFamily.Bow || f == WeaponFamily.Crossbow || f == WeaponFamily.Ammo;
        }

        /// <summary>"" when the design is whole: each used slot holds a part of the class made for
        /// that slot, and unused slots are empty.</summary>
        public static string DesignReason(WeaponClass c, IList<string> parts)
        {
            // Slots are checked in order and the first problem is returned, so the message always
            // concerns the earliest bad slot.
            WeaponClassDef def = ClassDef(c);
            if (def == null) return "Unknown weapon class.";
            if (parts == null) return "Choose the parts.";
            for (int i = 0; i < 4; i++)
            {
                // A short list or a null entry reads as an empty slot. Entries past the fourth are
                // never looked at.
                string id = i < parts.Count ? parts[i] ?? "" : "";
                if (!def.Uses((PartSlot)i))
                {
                    // An unused slot must stay empty. Any id there fails, even a valid part of
                    // this class.
                    if (id.Length > 0) return "A " + def.Name.ToLowerInvariant() + " takes no part in that slot.";
                    continue;
                }
                if (id.Length == 0) return "Choose a " + def.SlotNames[i].ToLowerInvariant() + ".";
                SmithingPartDef part = Part(id);
                if (part == null) return "Unknown part.";
                // The part must belong to this class and sit in the slot it was made for. A dagger
                // grip in a sword's grip slot fails.
                if (part.Class != c || part.Slot != (PartSlot)i) return part.Name + " doesn't fit a " + def.Name.ToLowerInvariant() + ".";
            }
            return "";
        }

        /// <summary>The weapon a design makes, at common quality.</summary>
        public static WeaponStats Stats(WeaponClass c, IList<string> parts)
        {
            // Tolerant of bad input: unknown ids and empty slots are skipped. An unknown class is
            // handled as melee with no swing or thrust, leaving only length, weight and handling.
            // Run DesignReason first to know the figures describe a whole design.
            WeaponClassDef def = ClassDef(c);
            var ps = DesignParts(parts).ToList();
            // Handling is the parts' sum, capped at 120.
            double l = ps.Sum(p => p.Length), w = ps.Sum(p => p.Weight), h = Math.Min(120, ps.Sum(p => p.Handling));
            var s = new WeaponStats { Length = Math.Round(l, 1), Weight = Math.Round(w, 2) };
            switch (def?.Family ?? WeaponFamily.Melee)
            {
                case WeaponFamily.Melee:
                    // Heavier and longer weapons swing and thrust slower.
                    s.Handling = h;
                    // Tier-1 first-shape one-handed sword: weight 1.2 and length 95 give swing
                    // speed 120 - 9.6 - 11.4 = 99, with 28 cut. Thrust speed is 115 - 7.2 - 4.75 =
                    // 103.05, with 18 pierce.
                    if (def != null && def.Swing != DamageKind.None)
                    { s.SwingKind = def.Swing; s.SwingDamage = ps.Sum(p => Damage(p, def.Swing)); s.SwingSpeed = Clamp(120 - 8 * w - 0.12 * l, 30, 120); }
                    if (def != null && def.Thrust != DamageKind.None)
                    { s.ThrustKind = def.Thrust; s.ThrustDamage = ps.Sum(p => Damage(p, def.Thrust)); s.ThrustSpeed = Clamp(115 - 6 * w - 0.05 * l, 30, 120); }
                    break;
                // def is never null here, because only the Melee fallback covers an unknown class.
                // A tier-1 javelin weighs 1.2, which gives missile speed 28.4 and range 42.6.
                case WeaponFamily.Thrown:
                    s.Handling = h; s.MissileKind = def.Missile; s.MissileDamage = ps.Sum(p => Damage(p, def.Missile));
                    s.MissileSpeed = Clamp(32 - 3 * w, 12, 32); s.Accuracy = Clamp(ps.Sum(p => p.Accuracy), 0, 100); s.Range = s.MissileSpeed * 1.5;
                    break;
                case WeaponFamily.Bow:
                case WeaponFamily.Crossbow:
                    // Tier-1 first-shape bow: draw 50 gives damage 40, speed 75 and range 120. Its
                    // summed handling becomes draw speed, and Handling stays unset.
                    double draw = ps.Sum(p => p.Draw);
                    s.MissileKind = def.Missile; s.MissileDamage = draw * 0.8; s.MissileSpeed = Clamp(45 + 0.6 * draw, 30, 95);
                    s.Accuracy = Clamp(ps.Sum(p => p.Accuracy), 0, 100); s.DrawSpeed = h; s.Range = s.MissileSpeed * 1.6;
                    break;
                case WeaponFamily.Ammo:
                    // Ammunition gets damage and accuracy only, with accuracy unclamped; speed and
                    // range stay unset.
                    s.MissileKind = def.Missile; s.MissileDamage = ps.Sum(p => Damage(p, def.Missile)); s.Accuracy = ps.Sum(p => p.Accuracy);
                    break;
                case WeaponFamily.Shield:
                    // A shield's bash is reported as blunt swing damage. With no bash the swing
                    // kind stays None.
                    s.Handling = h; s.HitPoints = ps.Sum(p => p.Toughness); s.Breadth = ps.Sum(p => p.Breadth);
                    s.SwingDamage = ps.Sum(p => p.Blunt); s.SwingKind = s.SwingDamage > 0 ? DamageKind.Blunt : DamageKind.None;
                    break;
            }
            return Rounded(s);
        }

        /// <summary>
        /// Bounds are inclusive. A NaN v passes through Math.Min and Math.Max as NaN.
        /// </summary>
        private static double Clamp(double v, double lo, double hi) => Math.Max(lo, Math.Min(hi, v));

        /// <summary>
        /// Rounds every derived field to two places on the object passed in and returns that
        /// object. Stats rounds Length and Weight where it sets them.
        /// </summary>
        private static WeaponStats Rounded(WeaponStats s)
        {
            s.SwingDamage = Math.Round(s.SwingDamage, 2); s.SwingSpeed = Math.Round(s.SwingSpeed, 2);
            s.ThrustDamage = Math.Round(s.ThrustDamage, 2); s.ThrustSpeed = Math.Round(s.ThrustSpeed, 2);
            s.Handling = Math.Round(s.Handling, 2); s.MissileDamage = Math.Round(s.MissileDamage, 2);
            s.MissileSpeed = Math.Round(s.MissileSpeed, 2); s.Accuracy = Math.Round(s.Accuracy, 2);
            s.HitPoints = Math.Round(s.HitPoints, 2); s.Breadth = Math.Round(s.Breadth, 2);
            s.DrawSpeed = Math.Round(s.DrawSpeed, 2); s.Range = Math.Round(s.Range, 2);
            return s;
        }

        /// <summary>Mean tier of the design's parts; 1 for an empty design.</summary>
        public static double AveragePartTier(IList<string> parts)
        {
            var ps = DesignParts(parts).ToList();
            // Only known parts are averaged, so empty slots don't pull the tier down. Difficulty
            // maps this linearly: an average of 3 gives 125.
            return ps.Count == 0 ? 1 : ps.Average(p => p.Tier);
        }

        /// <summary>How hard the design is to forge: 25 for all tier-1 parts, 225 for tier 5.</summary>
        public static int Difficulty(IList<string> parts) => (int)Math.Round(AveragePartTier(parts) * 50 - 25);

        /// <summary>
        /// The design's tier, 1 to 5: the parts' tiers weighted by how much of the weapon's
        /// power each slot carries. The stats come from those same parts.
        /// </summary>
        public static double TierScore(WeaponClass c, WeaponStats stats, IList<string> parts)
        {
            // Each part weighs 0.25 plus its slot's S1 share, so the slot carrying the main stat
            // dominates. On a one-handed sword the blade weighs 1.25 and each other part 0.25. A
            // tier-5 blade on tier-1 fittings therefore scores (6.25 + 0.75) / 2 = 3.5.
            WeaponClassDef def = ClassDef(c);
            var row = def == null ? null : Rows[(int)c];
            double sum = 0, weights = 0;
            foreach (SmithingPartDef p in DesignParts(parts))
            {
                // An unknown class gives every part the same 0.25, which is a plain mean.
                double weight = 0.25 + (row == null ? 0 : Layouts[row.Layout][3][(int)p.Slot]);
                sum += p.Tier * weight; weights += weight;
            }
            // A design with no known parts scores 1.
            return weights <= 0 ? 1 : Clamp(sum / weights, 1, 5);
        }

        /// <summary>
        /// Rounds half up, then clamps to 1–6: 3.5 gives tier 4 and 3.49 gives 3.
        /// </summary>
        public static int WeaponTier(double score) => (int)Clamp(Math.Floor(score + 0.5), 1, 6);

        // What quality does to damage and hit points, and to price, from Poor to Legendary.
        private static readonly double[] QualityFactor = { 0.85, 0.92, 1, 1.08, 1.16, 1.3 };
        /// <summary>
        /// Both tables are read through Q at the quality's numeric value. Index 2 is Common, which
        /// leaves damage and price unchanged.
        /// </summary>
        private static readonly double[] PriceFactor = { 0.5, 0.75, 1, 1.4, 2, 3 };

        /// <summary>
        /// Pins any out-of-range quality onto the tables, so a value beyond Legendary is read as
        /// Legendary.
        /// </summary>
        private static int Q(WeaponQuality q) => Math.Max(0, Math.Min(5, (int)q));

        /// <summary>
        /// An unknown class is priced from a base of 30, and tier scores below 1 count as 1. A
        /// Common one-handed sword of tier score 3 is worth 45 × 3^1.6 ≈ 45 × 5.80 ≈ 261.
        /// </summary>
        public static long Value(WeaponClass c, double tierScore, WeaponQuality quality) =>
            Math.Max(1, (long)Math.Round((ClassDef(c)?.BaseValue ?? 30) * Math.Pow(Math.Max(1, tierScore), 1.6) * PriceFactor[Q(quality)]));

        /// <summary>The raw stats after quality, and the edge and tip perks (+2% swing or thrust).</summary>
        public static WeaponStats Finished(WeaponStats raw, WeaponQuality quality, bool edgePerk, bool tipPerk)
        {
            // Only damage and hit points scale with quality; speeds, handling and accuracy stay as
            // designed. A null raw is treated as an empty weapon.
            WeaponStats s = (raw ?? new WeaponStats()).Copy();
            double f = QualityFactor[Q(quality)];
            // The perks compound with quality. A Masterwork with Keen Edge swings for 1.16 × 1.02
            // ≈ 1.183 times the raw damage.
            s.SwingDamage *= f * (edgePerk ? 1.02 : 1);
            s.ThrustDamage *= f * (tipPerk ? 1.02 : 1);
            s.MissileDamage *= f;
            s.HitPoints *= f;
            return Rounded(s);
        }

        /// <summary>"" for common work, else the grade, as in "Fine Sword".</summary>
        public static string QualityName(WeaponQuality q) => q == WeaponQuality.Common ? "" : q.ToString();

        /// <summary>
        /// Names the weapon from the shape of its Blade-slot part plus the class noun, so a Broad
        /// part on a one-handed sword gives "Broad Sword". With no such part it falls back to the
        /// class name, and an unknown class gives "".
        /// </summary>
        public static string DefaultName(WeaponClass c, IList<string> parts)
        {
            WeaponClassDef def = ClassDef(c);
            if (def == null) return "";
            SmithingPartDef main = DesignParts(parts).FirstOrDefault(p => p.Slot == PartSlot.Blade);
            return main == null ? def.Name : main.Shape + " " + Rows[(int)c].Noun;
        }

        // --- materials -------------------------------------------------------

        public static readonly SmithingMaterial[] AllMaterials = (SmithingMaterial[])Enum.GetValues(typeof(SmithingMaterial));

        /// <summary>
        /// Display names indexed by the material's numeric value. MaterialName falls back to the
        /// enum name past the end.
        /// </summary>
        private static readonly string[] MaterialNames =
            { "Hardwood", "Iron Ore", "Charcoal", "Crude Iron", "Wrought Iron", "Iron", "Steel", "Fine Steel", "Thamaskene Steel", "Hides", "Flax", "Wool" };
        /// <summary>
        /// Prices indexed by numeric value. MaterialValue clamps the index to the last entry, but
        /// cargo materials take their trade-good price instead.
        /// </summary>
        private static readonly long[] RefinedValues = { 0, 0, 12, 25, 50, 90, 160, 280, 480 };

        public static string MaterialName(SmithingMaterial m) => (int)m >= 0 && (int)m < MaterialNames.Length ? MaterialNames[(int)m] : m.ToString();

        /// <summary>Raw materials are market cargo; refined ones are kept with the equipment.</summary>
        public static bool IsCargoMaterial(SmithingMaterial m) =>
            m == SmithingMaterial.Hardwood || m == SmithingMaterial.IronOre || m == SmithingMaterial.Hides || m == SmithingMaterial.Flax || m == SmithingMaterial.Wool;

        /// <summary>
        /// A range test, so it counts CrudeIron, Thamaskene and every value between them.
        /// SmeltingYield keeps exactly these.
        /// </summary>
        public static bool IsMetal(SmithingMaterial m) => m >= SmithingMaterial.CrudeIron && m <= SmithingMaterial.Thamaskene;

        /// <summary>A cargo material's trade good id, or "material.&lt;name&gt;" for the rest.</summary>
        public static string MaterialItemId(SmithingMaterial m)
        {
            // Cargo materials map onto trade-good ids. The rest get an id built from the display
            // name, so Crude Iron becomes "material.crude_iron".
            switch (m)
            {
                case SmithingMaterial.Hardwood: return TradeGoods.Timber;
                case SmithingMaterial.IronOre: return TradeGoods.Ore;
                case SmithingMaterial.Hides: return TradeGoods.Hides;
                case SmithingMaterial.Flax: return TradeGoods.Flax;
                case SmithingMaterial.Wool: return TradeGoods.Wool;
                default: return "material." + MaterialName(m).ToLowerInvariant().Replace(' ', '_');
            }
        }

        /// <summary>The refined material an equipment id stands for; cargo goods are not materials here.</summary>
        public static bool TryMaterialForItem(string id, out SmithingMaterial material)
        {
            // When nothing matches, FirstOrDefault yields the enum's zero value, so the return
            // repeats both tests on the result rather than trusting it. Ids of cargo goods always
            // give false.
            material = AllMaterials.FirstOrDefault(m => !IsCargoMaterial(m) && MaterialItemId(m) == id);
            return id != null && !IsCargoMaterial(material) && MaterialItemId(material) == id;
        }

        /// <summary>
        /// A cargo material whose trade good TradeGoods does not know is priced at 10.
        /// </summary>
        public static long MaterialValue(SmithingMaterial m) =>
            IsCargoMaterial(m) ? TradeGoods.Get(MaterialItemId(m))?.BasePrice ?? 10 : RefinedValues[Math.Min((int)m, RefinedValues.Length - 1)];

        /// <summary>The design's materials, plus one charcoal for the fire.</summary>
        public static SortedDictionary<SmithingMaterial, int> CraftingCost(IList<string> parts)
        {
            // Parts that use the same material add up. A tier-1 first-shape one-handed sword costs
            // 1 charcoal, 4 crude iron (2 blade, 1 guard, 1 pommel), and 1 hardwood and 1 hide for
            // the grip.
            var cost = new SortedDictionary<SmithingMaterial, int> { [SmithingMaterial.Charcoal] = 1 };
            foreach (SmithingPartDef p in DesignParts(parts))
                foreach (var m in p.Materials) cost[m.Key] = (cost.TryGetValue(m.Key, out int n) ? n : 0) + m.Value;
            return cost;
        }

        /// <summary>Smelting gives back the metal of the parts; wood, hides and cloth burn.</summary>
        public static SortedDictionary<SmithingMaterial, int> SmeltingYield(IList<string> parts)
        {
            // Only the metal entries come back, in full. The same sword smelts to 4 crude iron,
            // and the charcoal is not returned.
            var yield = new SortedDictionary<SmithingMaterial, int>();
            foreach (SmithingPartDef p in DesignParts(parts))
                foreach (var m in p.Materials.Where(m => IsMetal(m.Key)))
                    yield[m.Key] = (yield.TryGetValue(m.Key, out int n) ? n : 0) + m.Value;
            return yield;
        }

        /// <summary>An outfitter's weapon or shield smelts like a design of its class made of
        /// first-shape parts at its tier.</summary>
        public static bool KitSmelting(string itemId, out WeaponClass taught, out SortedDictionary<SmithingMaterial, int> yield)
        {
            // taught falls back to OneHandedSword when the item is unknown or has no class, so
            // read it only after a true return.
            EquipmentDef item = EquipmentCatalog.Find(itemId);
            taught = item?.Class ?? WeaponClass.OneHandedSword;
            yield = null;
            // Only items in the Weapon or Shield slot that carry a weapon class smelt here.
            if (item?.Class == null || (item.Slot != EquipmentSlot.Weapon && item.Slot != EquipmentSlot.Shield)) return false;
            WeaponClass c = item.Class.Value;
            // Picks the first-shape part at the item's tier for each used slot and "" for the
            // rest, then smelts that design.
            var parts = Enumerable.Range(0, 4).Select(i => ClassDef(c).Uses((PartSlot)i)
                ? PartsFor(c, (PartSlot)i).First(p => p.Tier == item.Tier && p.ShapeIndex == 0).Id : "").ToList();
            yield = SmeltingYield(parts);
            return true;
        }

        // --- refining --------------------------------------------------------

        public static readonly List<RefiningRecipe> Recipes = new List<RefiningRecipe>
        {
            Recipe("recipe.charcoal", "Make charcoal", "", SmithingMaterial.Hardwood, 3, SmithingMaterial.Charcoal, 2),
            Recipe("recipe.crude_iron", "Smelt iron ore", "", SmithingMaterial.IronOre, 1, SmithingMaterial.CrudeIron, 2, SmithingMaterial.Charcoal),
            Recipe("recipe.wrought_iron", "Refine wrought iron", "", SmithingMaterial.CrudeIron, 2, SmithingMaterial.WroughtIron, 1, SmithingMaterial.Charcoal),
            Recipe("recipe.iron", "Refine iron", "", SmithingMaterial.WroughtIron, 2, SmithingMaterial.Iron, 1, SmithingMaterial.Charcoal),
            Recipe("recipe.steel", "Refine steel", "perk.smith.steel", SmithingMaterial.Iron, 2, SmithingMaterial.Steel, 1, SmithingMaterial.Charcoal),
            Recipe("recipe.fine_steel", "Refine fine steel", "perk.smith.steel2", SmithingMaterial.Steel, 2, SmithingMaterial.FineSteel, 1, SmithingMaterial.Charcoal),
            Recipe("recipe.thamaskene", "Refine Thamaskene steel", "perk.smith.steel3", SmithingMaterial.FineSteel, 2, SmithingMaterial.Thamaskene, 1, SmithingMaterial.Charcoal),
        };

        /// <summary>
        /// Each recipe consumes a count of one material, plus one fuel when given, and yields a
        /// count of one material. Steel, for example, takes 2 iron and 1 charcoal and yields 1
        /// steel and 1 crude iron.
        /// </summary>
        private static RefiningRecipe Recipe(string id, string name, string perk, SmithingMaterial input, int inputs,
            SmithingMaterial output, int outputs, SmithingMaterial? fuel = null)
        {
            var r = new RefiningRecipe { Id = id, Name = name, RequiredPerk = perk };
            r.Inputs[input] = inputs;
            // Charcoal-making passes no fuel, so only its hardwood is used up.
            if (fuel.HasValue) r.Inputs[fuel.Value] = 1;
            r.Outputs[output] = outputs;
            // Refining steel leaves some crude iron behind.
            if (perk.Length > 0) r.Outputs[SmithingMaterial.CrudeIron] = 1;
            return r;
        }

        /// <summary>The recipe as a smith with these perks works it: the charcoal and iron
        /// perks make each batch yield 3.</summary>
        public static RefiningRecipe EffectiveRecipe(RefiningRecipe recipe, Func<string, bool> hasPerk)
        {
            // Only these two recipe ids can be boosted, each by its own perk. Any other recipe, or
            // a smith without the perk, gets the catalogue instance back.
            SmithingMaterial? boosted = recipe.Id == "recipe.charcoal" && hasPerk("perk.smith.charcoal") ? SmithingMaterial.Charcoal
                : recipe.Id == "recipe.crude_iron" && hasPerk("perk.smith.iron") ? SmithingMaterial.CrudeIron : (SmithingMaterial?)null;
            if (boosted == null) return recipe;
            // The copy gets new dictionaries, so the boost never changes the shared entry in
            // Recipes.
            var copy = new RefiningRecipe { Id = recipe.Id, Name = recipe.Name, RequiredPerk = recipe.RequiredPerk,
                Inputs = new SortedDictionary<SmithingMaterial, int>(recipe.Inputs), Outputs = new SortedDictionary<SmithingMaterial, int>(recipe.Outputs) };
            // Sets the count rather than adding to it, so a boosted batch yields exactly 3.
            copy.Outputs[boosted.Value] = 3;
            return copy;
        }

        // --- stamina, experience and research ---------------------------------

        public static double MaximumStamina(int skill) => 100 + Math.Max(0, Math.Min(300, skill)) / 2.0;
        /// <summary>
        /// Maximum stamina grows by half a point per skill point over 0–300, so 100 to 250.
        /// Regeneration has no upper cap: 4 an hour at skill 0 and 9 at skill 300.
        /// </summary>
        public static double StaminaPerHour(int skill) => 4 + Math.Max(0, skill) / 60.0;
        public static double RefineStamina(bool practicalPerk) => practicalPerk ? 5 : 10;
        public static double SmeltStamina(bool practicalPerk) => practicalPerk ? 5 : 10;
        /// <summary>
        /// A tier-3 forge costs 10 + 24 = 34 stamina, or 17 with the practical perk. Tiers below 1
        /// count as 1.
        /// </summary>
        public static double ForgingStamina(int tier, bool practicalPerk) => (10 + 8 * Math.Max(1, tier)) * (practicalPerk ? 0.5 : 1);

        /// <summary>
        /// Counts every input unit, fuel included: steel (2 iron + 1 charcoal) gives 12 xp, and
        /// charcoal (3 hardwood) also 12.
        /// </summary>
        public static double RefiningXp(RefiningRecipe recipe) => 4 * recipe.Inputs.Values.Sum();
        public static double SmeltingXp(long value) => Math.Min(60, 5 + value / 20.0);
        /// <summary>
        /// Both grow with value up to a cap. A weapon worth 261 gives 36.1 forging xp; the 200 cap
        /// is reached at value 1900, and smelting's 60 at 1100.
        /// </summary>
        public static double ForgingXp(long value) => Math.Min(200, 10 + value / 10.0);
        /// <summary>
        /// The larger of the weapon's and the order's value counts, and success adds 50%.
        /// </summary>
        public static double OrderXp(long weaponValue, long orderValue, bool success) =>
            ForgingXp(Math.Max(weaponValue, orderValue)) * (success ? 1.5 : 1);

        /// <summary>
        /// Integer division comes before the floor of 1, so value 39 gives 1 and 40 gives 2; the
        /// perk doubles after the floor.
        /// </summary>
        public static int SmeltingResearch(long value, bool curiousPerk) => (int)Math.Max(1, value / 20) * (curiousPerk ? 2 : 1);
        /// <summary>A free build teaches more than an order worked to someone else's design.</summary>
        public static int ForgingResearch(long value, bool curiousPerk, bool freeBuild) =>
            (int)Math.Max(1, value / (freeBuild ? 10 : 15)) * (curiousPerk ? 2 : 1);
        /// <summary>
        /// Each part already unlocked adds 8 to the cost of the next, starting from 20.
        /// </summary>
        public static int ResearchForNextPart(int partsInClass, int partsUnlocked) => 20 + 8 * Math.Max(0, partsUnlocked);

        // --- the anvil -------------------------------------------------------

        /// <summary>Least score for Inferior, Common, Fine, Masterwork and Legendary: grade i reads entry i-1.</summary>
        public static readonly double[] QualityThresholds = { 0.2, 0.4, 0.65, 0.82, 0.94 };

        /// <summary>
        /// Takes the highest grade whose threshold the score reaches, starting from grade 0, then
        /// caps it at the ceiling. A score of 0.7 reaches Fine (0.65) but not Masterwork (0.82),
        /// and under a Common ceiling it becomes Common. Below 0.2 the result is grade 0.
        /// </summary>
        public static WeaponQuality QualityFor(double score, WeaponQuality ceiling)
        {
            int q = 0;
            for (int i = 1; i <= QualityThresholds.Length; i++) if (score >= QualityThresholds[i - 1]) q = i;
            return (WeaponQuality)Math.Min(q, (int)ceiling);
        }

        /// <summary>1 for a blow inside the perfect core, falling to 0 at the window's edge.
        /// Both widths are whole widths around the target.</summary>
        public static double HitAccuracy(double offset, double window, double perfect)
        {
            // core and edge are halves because offsets are distances from the target. The tiny
            // floor on edge keeps the division finite when the window is no wider than the perfect
            // core. Window 0.22 and perfect 0.066 give core 0.033 and edge 0.11, so an offset of
            // 0.0715 scores 0.5.
            double core = perfect / 2, edge = Math.Max(core + 1e-9, window / 2);
            // A negative offset falls inside the core and scores 1.
            return offset <= core ? 1 : offset >= edge ? 0 : 1 - (offset - core) / (edge - core);
        }

        /// <summary>
        /// The session for a smith of this skill on a design of this difficulty and part tiers:
        /// skill over difficulty widens the windows, slows the work and raises the best grade;
        /// masterwork needs parts averaging tier 3.5, legendary 4.5 (4 with the Legendary Smith
        /// perk). Alone, a smith makes a steady grade from skill, never better than Common.
        /// </summary>
        public static ForgingSetup Setup(int skill, int difficulty, double averagePartTier, Func<string, bool> hasPerk)
        {
            // The ceiling reads the raw margin, while window, heat band, speed, quench and auto
            // score read it clamped to -100..150. Past a margin of 150, extra skill only affects
            // the ceiling.
            int margin = skill - difficulty;
            double m = Clamp(margin, -100, 150);
            // Margin thresholds: 100 for Legendary, 40 for Masterwork, 0 for Fine, -40 for Common,
            // and Inferior below that.
            var ceiling = margin >= 100 ? WeaponQuality.Legendary : margin >= 40 ? WeaponQuality.Masterwork
                : margin >= 0 ? WeaponQuality.Fine : margin >= -40 ? WeaponQuality.Common : WeaponQuality.Inferior;
            // Part tiers then cap the skill's ceiling. An average below 3.5 allows at most Fine,
            // and below 4.5 (4 with the perk) at most Masterwork.
            if (averagePartTier < 3.5 && ceiling > WeaponQuality.Fine) ceiling = WeaponQuality.Fine;
            if (averagePartTier < (hasPerk("perk.smith.legendary") ? 4 : 4.5) && ceiling > WeaponQuality.Masterwork) ceiling = WeaponQuality.Masterwork;
            // Master Smith widens the window by 25% after the clamp, so it can reach 0.5.
            double window = Clamp(0.22 + m * 0.0012, 0.1, 0.4) * (hasPerk("perk.smith.master") ? 1.25 : 1);
            // The heat band is centred on 0.62. A margin of 25 gives a band of 0.24, so heat runs
            // 0.50 to 0.74.
            double band = Clamp(0.22 + m * 0.0008, 0.12, 0.34);
            // Skill 150 against difficulty 125 with part tiers averaging 3 gives margin 25 and a
            // Fine ceiling. It also gives 7 blows, a 0.25 window with a 0.075 core, speed 0.85, a
            // 0.225 quench window and an auto score of 0.5. Math.Round rounds halves to even, so
            // averages 2.5 and 3.5 give 6 and 8 blows.
            var s = new ForgingSetup
            {
                Margin = margin, Ceiling = ceiling,
                Strikes = 4 + (int)Math.Round(averagePartTier),
                Window = window, Perfect = window * 0.3, Speed = Clamp(0.9 - m * 0.002, 0.5, 1.3),
                HeatLow = 0.62 - band / 2, HeatHigh = 0.62 + band / 2, Cooling = 0.15 + 0.02 * averagePartTier, HeatSeconds = 6,
                QuenchCentre = 0.6, QuenchWindow = Clamp(0.2 + m * 0.001, 0.1, 0.32), QuenchSpeed = 0.4,
                Bonus = hasPerk("perk.smith.experienced") ? 0.05 : 0,
                AutoScore = Clamp(0.4 + m / 250, 0.05, 0.6),
            };
            // Working alone is capped at the lower of Common and the ceiling. AutoScore tops out
            // at 0.6, below Fine's threshold anyway.
            s.AutoQuality = QualityFor(s.AutoScore, (WeaponQuality)Math.Min((int)ceiling, (int)WeaponQuality.Common));
            return s;
        }

        /// <summary>Why this anvil work can't be taken as done, "" when it can (or when there is none).</summary>
        public static string WorkReason(ForgingWork work, ForgingSetup setup)
        {
            // Missing work or setup is not an error here; WorkScore scores missing work with the
            // auto score.
            if (work == null || setup == null) return "";
            // Every reading must be a fraction from 0 to 1 and not NaN. Heat, blow count, blows
            // and quench are checked in that order, and the first failure is returned.
            bool Bad(double v) => double.IsNaN(v) || v < 0 || v > 1;
            if (Bad(work.Heat)) return "The heat is out of range.";
            // The number of blows must equal Strikes exactly, neither more nor fewer.
            if (work.StrikeOffsets == null || work.StrikeOffsets.Count != setup.Strikes) return "The work needs " + setup.Strikes + " hammer blows.";
            if (work.StrikeOffsets.Any(Bad)) return "A hammer blow is out of range.";
            if (Bad(work.QuenchOffset)) return "The quench is out of range.";
            return "";
        }

        /// <summary>0 to 1: heat 20%, hammer 65%, quench 15%, plus the smith's bonus. Without
        /// work, the score the smith makes alone.</summary>
        public static double WorkScore(ForgingWork work, ForgingSetup setup)
        {
            // setup must not be null. Heat counts as given, up to 1. The hammer score is the mean
            // over setup.Strikes, not over the blows given, so missing blows count as 0. Perfect
            // work scores 0.2 + 0.65 + 0.15 = 1, and the clamp keeps the Experienced bonus from
            // passing 1.
            if (work == null) return setup.AutoScore;
            double hammer = (work.StrikeOffsets ?? new List<double>()).Sum(o => HitAccuracy(o, setup.Window, setup.Perfect)) / Math.Max(1, setup.Strikes);
            // The quench's perfect core is 40% of its window.
            double quench = HitAccuracy(work.QuenchOffset, setup.QuenchWindow, setup.QuenchWindow * 0.4);
            return Clamp(0.20 * Math.Min(1, work.Heat) + 0.65 * hammer + 0.15 * quench + setup.Bonus, 0, 1);
        }

        // --- orders ----------------------------------------------------------

        /// <summary>The skill band each of a smithy's low order slots draws from.</summary>
        public static readonly int[] OrderBandLow = { 0, 50, 100, 150 };

        /// <summary>
        /// Eleven labels whose positions match OrderStatValues. Only the labels change with family:
        /// a shield's handling reads as Speed, ammunition damage as Extra damage, and a crossbow's
        /// draw speed as Reload speed.
        /// </summary>
        public static string[] OrderStatNames(WeaponClassDef def) => new[]
        {
            "Swing damage", "Swing speed", "Thrust damage", "Thrust speed", def?.Family == WeaponFamily.Shield ? "Speed" : "Handling",
            def?.Family == WeaponFamily.Ammo ? "Extra damage" : "Damage", "Missile speed", "Accuracy", "Hit points", "Width",
            def?.Family == WeaponFamily.Crossbow ? "Reload speed" : "Draw speed",
        };

        /// <summary>The stats an order is judged on, in OrderStatNames order; 0 where the weapon has none.</summary>
        public static double[] OrderStatValues(WeaponClassDef def, WeaponStats s) => s == null ? new double[11] : new[]
        {
            s.SwingDamage, s.SwingSpeed, s.ThrustDamage, s.ThrustSpeed, s.Handling, s.MissileDamage, s.MissileSpeed,
            s.Accuracy, s.HitPoints, s.Breadth, s.DrawSpeed,
        };

        // --- battle ratings --------------------------------------------------

        // The troop ratings a weapon of each tier stands for, as the tiers of troops have them.
        private static readonly double[] AttackByTier = { 1.3, 1.95, 2.6, 4.5, 8 };
        /// <summary>
        /// Both tables hold ratings at tiers 1 to 5; ByTier interpolates between neighbouring
        /// entries.
        /// </summary>
        private static readonly double[] RangedByTier = { 1.5, 1.9, 2.3, 2.6, 3 };

        private static double ByTier(double[] table, double score)
        {
            // t runs from 0 to 4. i stops at 3 so i + 1 stays inside the table, and a score of 5
            // lands exactly on the last entry. A score of 3.5 gives 2.6 + (4.5 - 2.6) × 0.5 = 3.55
            // attack.
            double t = Clamp(score, 1, 5) - 1;
            int i = Math.Min(3, (int)t);
            return table[i] + (table[i + 1] - table[i]) * (t - i);
        }

        /// <summary>A forged weapon's ratings for the troop carrying it: melee classes set the
        /// attack, ranged ones the ranged rating; defense stays the troop's own.</summary>
        public static void CombatRatings(UnitDef basis, WeaponClass c, double tierScore, WeaponQuality quality,
            out double attack, out double defense, out double ranged)
        {
            WeaponClassDef def = ClassDef(c);
            double f = QualityFactor[Q(quality)];
            // With no basis troop, defense and whichever rating is left untouched default to 1.
            defense = basis?.Defense ?? 1;
            // Thrown and launcher classes set ranged and keep the troop's attack. Every other
            // class, an unknown one included, sets attack and zeroes ranged.
            if (def != null && (def.Thrown || def.Launcher))
            {
                attack = basis?.Attack ?? 1;
                ranged = Math.Round(ByTier(RangedByTier, tierScore) * f, 4);
            }
            else
            {
                // Two-handed classes get 15% more attack, so a Common two-handed weapon of tier
                // score 3 rates 2.6 × 1.15 = 2.99.
                attack = Math.Round(ByTier(AttackByTier, tierScore) * f * (def != null && def.TwoHanded ? 1.15 : 1), 4);
                ranged = 0;
            }
        }

        /// <summary>A forged shield raises defense by 12% to 24% with its tier; forged missiles
        /// raise a ranged rating by 5% a tier. Quality scales both.</summary>
        public static void OffhandRatings(CraftedWeaponState shield, CraftedWeaponState ammo, ref double defense, ref double ranged)
        {
            // Only a shield-family item raises defense, by 1 + (0.09 + 0.03 × tier) × quality
            // factor. A Common tier-3 shield multiplies defense by 1.18.
            if (shield != null && ClassDef(shield.Class)?.Family == WeaponFamily.Shield)
                defense = Math.Round(defense * (1 + (0.09 + 0.03 * Clamp(shield.TierScore, 1, 5)) * QualityFactor[Q(shield.Quality)]), 4);
            // Missiles help only a troop that already has a ranged rating; Common tier-3 missiles
            // multiply it by 1.15.
            if (ammo != null && ranged > 0 && ClassDef(ammo.Class)?.Family == WeaponFamily.Ammo)
                ranged = Math.Round(ranged * (1 + 0.05 * Clamp(ammo.TierScore, 1, 5) * QualityFactor[Q(ammo.Quality)]), 4);
        }

        // --- perks -----------------------------------------------------------

        /// <summary>The smithing perks, two to a level; a hero holds one of each pair.</summary>
        public static readonly List<HeroPerkDef> Perks = new List<HeroPerkDef>
        {
            Perk("charcoal", "Charcoal Maker", 25, "Making charcoal gives 3 charcoal a batch instead of 2."),
            Perk("iron", "Iron Maker", 25, "Smelting iron ore gives 3 crude iron instead of 2."),
            Perk("curious_smelter", "Curious Smelter", 50, "Smelting teaches twice the research."),
            Perk("steel", "Steel Maker", 50, "Can refine iron into steel."),
            Perk("curious_smith", "Curious Smith", 75, "Forging teaches twice the research."),
            Perk("steel2", "Steel Maker II", 75, "Can refine steel into fine steel."),
            Perk("experienced", "Experienced Smith", 100, "+5% to the score of work at the anvil. Notables whose orders are filled well think better of you."),
            Perk("steel3", "Steel Maker III", 100, "Can refine fine steel into Thamaskene steel. Lords whose orders are filled well think better of your clan."),
            Perk("practical_refiner", "Practical Refiner", 125, "Refining takes half the stamina."),
            Perk("practical_smelter", "Practical Smelter", 125, "Smelting takes half the stamina."),
            Perk("artisan", "Artisan", 175, "Forged weapons sell for 65% of their value instead of 30%."),
            Perk("practical_smith", "Practical Smith", 175, "Forging takes half the stamina."),
            Perk("edge", "Keen Edge", 250, "Weapons this hero forges deal 2% more swing damage."),
            Perk("tip", "Keen Point", 250, "Weapons this hero forges deal 2% more thrust damage."),
            Perk("master", "Master Smith", 300, "Hammer blows at the anvil have a quarter wider window."),
            Perk("legendary", "Legendary Smith", 300, "Legendary work needs parts averaging tier 4 instead of 4.5."),
        };

        /// <summary>
        /// Perks of one level share the group "smith" plus that level, which is what pairs them.
        /// Ids get the "perk.smith." prefix that EffectiveRecipe, Setup and the steel recipes
        /// check.
        /// </summary>
        private static HeroPerkDef Perk(string id, string name, int level, string description) => new HeroPerkDef
        {
            Id = "perk.smith." + id, Name = name, Skill = "smithing", RequiredSkill = level,
            Group = "smith" + level.ToString(CultureInfo.InvariantCulture), Description = description,
        };
    }
}
