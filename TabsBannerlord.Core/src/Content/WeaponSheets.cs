using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Content
{
    /// <summary>
    /// A weapon shown as a sheet: a title and a one-line summary, then a stat list in fixed units.
    /// </summary>
    public sealed class WeaponSheetLine
    {
        /// <summary>What the stat is, e.g. "Accuracy".</summary>
        public string Label = "";
        /// <summary>The value with its unit already written in, e.g. "8.5 kg".</summary>
        public string Value = "";
        /// <summary>0..1 position within the fixed range, or -1 for a stat with no range of its own (weight).</summary>
        public double Bar = -1;
        /// <summary>A line of help text about the stat, or "" when it needs none.</summary>
        public string Tip = "";
    }

    public sealed class WeaponSheet
    {
        public string Id = "";
        public string Name = "";
        /// <summary>The display name of the weapon class.</summary>
        public string ClassName = "";
        public WeaponClass? Class;
        public WeaponFamily Family;
        /// <summary>How the weapon is held, e.g. "Two-handed" or "Off hand".</summary>
        public string Hands = "";
        /// <summary>What the weapon is for, one sentence.</summary>
        public string Use = "";
        /// <summary>Quality name for crafted ware, "" for bought pieces.</summary>
        public string Quality = "";
        public int Tier;
        public double Weight;
        /// <summary>Where it comes from, e.g. "Bought" or "Forged".</summary>
        public string Origin = "";
        public List<WeaponSheetLine> Lines = new List<WeaponSheetLine>();
        /// <summary>When a pair is carried, the second weapon's name and its own lines.</summary>
        public string SecondName = "";
        public List<WeaponSheetLine> SecondLines = new List<WeaponSheetLine>();
        /// <summary>Loose notes under the sheet.</summary>
        public List<string> Notes = new List<string>();
        public string Summary
        {
            get
            {
                // The summary lists at most the first three lines that have a bar, so weight (bar
                // -1) is never among them.
                var bars = Lines.Where(l => l.Bar >= 0).Take(3).Select(l => l.Label.ToLowerInvariant() + " " + l.Value);
                return ClassName
                    + (Hands.Length > 0 ? " · " + Hands.ToLowerInvariant() : "")
                    + (Tier > 0 ? " · tier " + Tier : "")
                    + (Lines.Count > 0 ? " · " + string.Join(", ", bars.ToArray()) : "");
            }
        }
    }

    /// <summary>
    /// Turns the mod's smithing stat model and its equipment data into weapon sheets.
    /// </summary>
    public static class WeaponSheets
    {
        /// <summary>
        /// What the smithing model gives this class at this tier when it is assembled with its own pieces.
        /// Parts are chosen by tier and, for the blade slot, by the requested shape.
        /// </summary>
        /// <param name="shape">The blade slot's profile to ask for, or "" for any.</param>
        public static WeaponStats TypicalStats(WeaponClass c, int tier, string shape = "")
        {
            // Tier is clamped before the key is built, so out-of-range tiers share the tier 1 or
            // tier 5 cache entry.
            tier = Math.Max(1, Math.Min(5, tier));
            string key = c + "|" + tier + "|" + shape;
            // The cache is shared static state; the lock covers the lookup, the build and the
            // store together.
            lock (Typical)
            {
                WeaponStats hit;
                // Callers get a copy so that changing a returned sheet's stats never alters the
                // cached value.
                if (Typical.TryGetValue(key, out hit)) return hit.Copy();
                var def = Smithing.ClassDef(c);
                // Slots the class does not use stay "", giving Smithing.Stats a fixed four-entry
                // array indexed by PartSlot.
                var chosen = new string[4];
                for (int each = 0; each < 4; each++) chosen[each] = "";
                foreach (PartSlot slot in def.Slots)
                {
                    var candidates = Smithing.PartsFor(c, slot).ToList();
                    SmithingPartDef pick = null;
                    if (slot == PartSlot.Blade && !string.IsNullOrEmpty(shape))
                    {
                        // A shape request only steers the blade slot (a shield's board, a bow's
                        // stave); other slots always take the nearest tier.
                        pick = candidates
                            .Where(p => string.Equals(p.Shape, shape, StringComparison.OrdinalIgnoreCase))
                            .OrderBy(p => Math.Abs(p.Tier - tier))
                            .FirstOrDefault();
                    }
                    // When no part has the requested shape, the choice falls back to nearest tier
                    // as if no shape were asked for.
                    if (pick == null)
                    {
                        // Ties on tier distance go to the lowest ShapeIndex, so the pick is the
                        // same on every run.
                        pick = candidates.OrderBy(p => Math.Abs(p.Tier - tier)).ThenBy(p => p.ShapeIndex).FirstOrDefault();
                    }
                    chosen[(int)slot] = (pick != null ? pick.Id : null) ?? "";
                }
                WeaponStats result = Smithing.Stats(c, chosen);
                Typical[key] = result;
                return result.Copy();
            }
        }
        /// <summary>
        /// Keyed by class, clamped tier and shape; entries are never evicted.
        /// </summary>
        private static readonly Dictionary<string, WeaponStats> Typical = new Dictionary<string, WeaponStats>(StringComparer.Ordinal);
        public static string HandsOf(WeaponClassDef def)
        {
            switch (def.Family)
            {
                case WeaponFamily.Shield: return "Off hand";
                case WeaponFamily.Bow: return "Two hands (bow)";
                case WeaponFamily.Crossbow: return "Two hands (crossbow)";
                case WeaponFamily.Ammo: return "Quiver";
                case WeaponFamily.Thrown: return "One hand, thrown";
                default: return def.TwoHanded ? "Two-handed" : "One-handed";
            }
        }

        /// <summary>
        /// What the weapon is for, one sentence each.
        /// </summary>
        public static string UseOf(WeaponClassDef def)
        {
            switch (def.Family)
            {
                case WeaponFamily.Shield:
                    return "Blocks blows and arrows; leaves the other hand free for a one-handed or thrown weapon.";
                case WeaponFamily.Bow:
                    return "Shoots arrows: quick to draw, best at range. Takes both hands, so no shield.";
                case WeaponFamily.Crossbow:
                    return "Shoots bolts: hard-hitting and accurate, slow to reload. Takes both hands, so no shield.";
                case WeaponFamily.Ammo:
                    return "Ammunition: adds its damage and accuracy to the launcher it is shot from.";
                case WeaponFamily.Thrown:
                    return "Thrown at close range; leaves the other hand free for a shield.";
            }
            if (!def.TwoHanded) return "Quick and handy in one hand: the other hand can carry a shield or a second weapon.";
            if (def.Class == WeaponClass.Pike) return "A long thrusting weapon that keeps enemies at bay, cavalry above all. Two hands, so no shield.";
            return "Heavy blows and long reach, held in both hands, so no shield.";
        }

        private static string Kind(DamageKind k)
        {
            // Cut is treated as the default kind and left unwritten; other kinds are appended,
            // e.g. "42 pierce".
            return k != DamageKind.Cut ? " " + k.ToString().ToLowerInvariant() : "";
        }

        /// <summary>
        /// Builds the stat list for a class and a set of stats. The bar is each stat against a fixed range
        /// for its unit, so the same value reads the same on every sheet.
        /// </summary>
        public static List<WeaponSheetLine> StatLines(WeaponClassDef def, WeaponStats s)
        {
            var lines = new List<WeaponSheetLine>();
            if (s == null) return lines;
            switch (def.Family)
            {
                case WeaponFamily.Shield:
                    // Each divisor is the top of that stat's fixed range: 150 hit points reads as
                    // a half bar on every shield.
                    lines.Add(L("Hit points", s.HitPoints.ToString("0"), s.HitPoints / 300.0, "How much punishment it takes before it breaks."));
                    lines.Add(L("Speed", s.Handling.ToString("0"), s.Handling / 120.0, "How quickly it is raised to block."));
                    lines.Add(L("Width", s.Breadth.ToString("0") + " cm", s.Breadth / 100.0, "Wider shields cover more."));
                    // A shield shows Bash only when it has swing damage.
                    if (s.SwingDamage > 0) lines.Add(L("Bash", s.SwingDamage.ToString("0.#") + Kind(s.SwingKind), s.SwingDamage / 40.0));
                    break;
                case WeaponFamily.Bow:
                case WeaponFamily.Crossbow:
                    lines.Add(L("Damage", s.MissileDamage.ToString("0.#") + Kind(s.MissileKind), s.MissileDamage / 90.0, "Damage of each shot."));
                    lines.Add(L("Missile speed", s.MissileSpeed.ToString("0"), s.MissileSpeed / 95.0, "Faster missiles are harder to dodge and drop less."));
                    lines.Add(L("Accuracy", s.Accuracy.ToString("0"), s.Accuracy / 100.0));
                    lines.Add(L(def.Family == WeaponFamily.Crossbow ? "Reload speed" : "Draw speed", s.DrawSpeed.ToString("0"), s.DrawSpeed / 120.0));
                    lines.Add(L("Range", s.Range.ToString("0") + " m", s.Range / 160.0));
                    break;
                case WeaponFamily.Ammo:
                    lines.Add(L("Extra damage", "+" + s.MissileDamage.ToString("0.#") + Kind(s.MissileKind), s.MissileDamage / 20.0));
                    lines.Add(L("Extra accuracy", "+" + s.Accuracy.ToString("0"), s.Accuracy / 20.0));
                    break;
                case WeaponFamily.Thrown:
                    lines.Add(L("Damage", s.MissileDamage.ToString("0.#") + Kind(s.MissileKind), s.MissileDamage / 90.0));
                    lines.Add(L("Missile speed", s.MissileSpeed.ToString("0"), s.MissileSpeed / 32.0));
                    lines.Add(L("Accuracy", s.Accuracy.ToString("0"), s.Accuracy / 100.0));
                    lines.Add(L("Handling", s.Handling.ToString("0"), s.Handling / 120.0));
                    break;
                default:
                    // Melee weapons show only the attacks they have, so a thrust-only spear has no
                    // swing lines.
                    if (s.SwingDamage > 0)
                    {
                        lines.Add(L("Swing damage", s.SwingDamage.ToString("0.#") + Kind(s.SwingKind), s.SwingDamage / 120.0, "Damage of a swing at full speed."));
                        lines.Add(L("Swing speed", s.SwingSpeed.ToString("0"), s.SwingSpeed / 120.0));
                    }
                    if (s.ThrustDamage > 0)
                    {
                        lines.Add(L("Thrust damage", s.ThrustDamage.ToString("0.#") + Kind(s.ThrustKind), s.ThrustDamage / 90.0, "Damage of a thrust."));
                        lines.Add(L("Thrust speed", s.ThrustSpeed.ToString("0"), s.ThrustSpeed / 120.0));
                    }
                    lines.Add(L("Handling", s.Handling.ToString("0"), s.Handling / 120.0, "How quickly it recovers and changes direction."));
                    break;
            }
            // Length is left off for ammunition and shields; polearms call it reach.
            if (s.Length > 0 && def.Family != WeaponFamily.Ammo && def.Family != WeaponFamily.Shield)
            {
                lines.Add(L(def.Class == WeaponClass.Pike || def.Class == WeaponClass.TwoHandedPolearm ? "Reach" : "Length", s.Length.ToString("0") + " cm", s.Length / 300.0));
            }
            // Weight has no fixed range, so its bar is -1 and it stays out of the summary.
            lines.Add(L("Weight", s.Weight.ToString("0.##") + " kg", -1));
            return lines;
        }

        /// <summary>The lines for an equipment ware. Null when there is no item.</summary>
        public static WeaponSheet For(EquipmentDef item, Func<string, UnitDef> unitDef = null)
        {
            if (item == null) return null;
            var sheet = new WeaponSheet
            {
                Id = item.Id,
                Name = item.Name,
                Weight = item.Weight,
                Origin = "Bought"
            };
            var unit = unitDef != null ? unitDef(item.SourceUnitId) : null;
            if (unit != null)
            {
                // When the main-hand piece comes with a second class, the note says both pieces
                // are carried together.
                sheet.Notes.Add("Carried as the " + unit.Name + " carries it"
                    + (item.Hand == EquipmentHand.Main && item.SecondClass.HasValue ? ", both pieces together." : "."));
            }
            if (!item.Class.HasValue)
            {
                // Items without a weapon class get no stat lines; Gear still adds an empty note.
                sheet.ClassName = item.Slot == EquipmentSlot.Outfit ? "Outfit" : "Gear";
                sheet.Notes.Add(item.Slot == EquipmentSlot.Outfit
                    ? "Clothing only: it changes how the hero looks, not how they fight."
                    : "");
                return sheet;
            }
            var def = Smithing.ClassDef(item.Class.Value);
            sheet.Class = item.Class;
            sheet.Family = def.Family;
            sheet.ClassName = def.Name;
            sheet.Tier = item.Tier;
            // A main-hand piece says one-handed even if its class is two-handed; a paired piece
            // says shield or two of a kind before falling back to the class's own hands.
            sheet.Hands = item.Hand == EquipmentHand.Main ? "One-handed"
                : item.Hand == EquipmentHand.Off ? "Off hand"
                : item.SecondClass == WeaponClass.Shield ? "One-handed, with a shield"
                : item.SecondClass == item.Class ? "One in each hand"
                : HandsOf(def);
            sheet.Use = UseOf(def);
            sheet.Lines = StatLines(def, TypicalStats(item.Class.Value, item.Tier,
                item.Class == WeaponClass.Shield || def.Family >= WeaponFamily.Bow ? item.Shape : ""));
            if (item.SecondClass.HasValue)
            {
                var second = Smithing.ClassDef(item.SecondClass.Value);
                sheet.SecondName = second.Name;
                sheet.SecondLines = StatLines(second, TypicalStats(item.SecondClass.Value, item.Tier,
                    item.SecondClass == WeaponClass.Shield ? item.Shape : ""));
            }
            if (item.Hand == EquipmentHand.Main)
            {
                sheet.Notes.Add("Leaves the off hand to the hero's own gear, a shield or a second one-handed weapon.");
            }
            if (item.ShieldDefense > 0)
            {
                // P0 shows the fraction as a whole percent, so 0.15 reads "+15 %" (spacing depends
                // on the current culture).
                sheet.Notes.Add("On its own: +" + item.ShieldDefense.ToString("P0") + " defence in campaign battles. Needs a free hand.");
            }
            return sheet;
        }

        /// <summary>The lines for a ware the mod smithed.</summary>
        public static WeaponSheet For(CraftedWeaponState w)
        {
            if (w == null) return null;
            var def = Smithing.ClassDef(w.Class);
            var sheet = new WeaponSheet
            {
                Id = w.Id,
                Name = w.Name,
                Class = w.Class,
                Family = def.Family,
                ClassName = def.Name,
                Tier = w.Tier,
                Quality = w.Quality.ToString(),
                Hands = HandsOf(def),
                Use = UseOf(def),
                Origin = "Forged",
                Weight = w.Stats != null ? w.Stats.Weight : 0,
                Lines = StatLines(def, w.Stats)
            };
            sheet.Notes.Add("Forged"
                + (w.Quality == WeaponQuality.Common ? "" : ", " + w.Quality.ToString().ToLowerInvariant() + " quality")
                + ": worth about " + w.Value.ToString("N0") + " denars.");
            return sheet;
        }

        private static WeaponSheetLine L(string label, string value, double bar, string tip = "")
        {
            // Bars clamp to 0..1 so values past the fixed range fill the bar; any negative means
            // no bar and is stored as -1.
            return new WeaponSheetLine { Label = label, Value = value, Bar = bar < 0 ? -1 : Math.Max(0, Math.Min(1, bar)), Tip = tip };
        }
    }
}
