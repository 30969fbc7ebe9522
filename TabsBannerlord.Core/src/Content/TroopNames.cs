using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TabsBannerlord.Core.Content
{
    // Which troop's name shows. A pattern renames every troop the same way, and the player renames
    // single troops by hand on top of it.
    public static class TroopNames
    {
        /// <summary>
        /// Each constant is a whole pattern. Format also accepts {rank}, {grade}, {tier} and {role}
        /// in any mix a player types.
        /// </summary>
        public const string TabsNames = "{name}";
        public const string CultureFirst = "{culture} {name}";
        public const string Ranks = "{culture} {rank}";
        public const string GradeFirst = "{grade} {name}";

        public const int MaxLength = 40;

        // Each option's pattern, its name, and what it does, where the screen lists them.
        public static readonly (string Pattern, string Label, string Detail)[] Styles =
        {
            (TabsNames, "TABS names",
             "Every troop keeps TABS's own name: Squire, Ice Archer, Halfling."),
            (CultureFirst, "Culture first",
             "The troop's culture before its TABS name: Wobblish Squire, Frostfolk Ice Archer."),
            (Ranks, "Bannerlord ranks",
             "The culture and a rank for the troop's role and tier, as in Bannerlord: Wobblish Recruit, Frostfolk Skirmisher, Harvestfolk Lancer. Two troops that would share a name keep their TABS names in brackets."),
            (GradeFirst, "Grade first",
             "A word for the troop's tier before its TABS name: Green Peasant, Seasoned Berserker, Legendary Mammoth.")
        };

        // One word for each tier from 1 to 6.
        static readonly string[] GradeWords = { "Green", "Trained", "Seasoned", "Veteran", "Elite", "Legendary" };

        static readonly Dictionary<TroopRole, string[]> RankWords = new Dictionary<TroopRole, string[]>
        {
            { TroopRole.Infantry, new[] { "Recruit", "Footman", "Infantryman", "Sergeant", "Vanguard", "Champion" } },
            { TroopRole.Ranged, new[] { "Levy", "Skirmisher", "Marksman", "Sharpshooter", "Deadeye", "Master Marksman" } },
            { TroopRole.Cavalry, new[] { "Scout", "Rider", "Light Cavalry", "Heavy Cavalry", "Lancer", "Knight" } },
            { TroopRole.Support, new[] { "Aide", "Attendant", "Adept", "Sage", "Master", "Grand Master" } },
            { TroopRole.Monster, new[] { "Beast", "Brute", "Behemoth", "Monster", "Colossus", "Titan" } },
            { TroopRole.Siege, new[] { "Crew", "Sapper", "Engineer", "Siege Engine", "Great Engine", "War Machine" } }
        };

        /// <summary>
        /// Only these six tokens are replaced. Any other braced word stays as typed. Case is
        /// ignored, so {Name} works too.
        /// </summary>
        static readonly Regex Token = new Regex(@"\{(name|culture|rank|grade|tier|role)\}",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex Spaces = new Regex(@"\s+", RegexOptions.CultureInvariant);
        /// <summary>
        /// Removes only the last bracketed part at the end of the name, with the spaces around it.
        /// "A (B) (C)" loses just "(C)", and nested brackets do not match.
        /// </summary>
        static readonly Regex Bracketed = new Regex(@"\s*\([^()]*\)\s*$", RegexOptions.CultureInvariant);

        // The pattern that changes nothing: none at all, or {name} alone.
        public static bool IsPlainPattern(string pattern) =>
            string.IsNullOrWhiteSpace(pattern) || pattern.Trim() == TabsNames;

        // Tiers outside 1..6 take the nearest word rather than no name.
        public static string Grade(int tier) => GradeWords[Math.Max(1, Math.Min(GradeWords.Length, tier)) - 1];

        // A role without rank words of its own takes the infantry's.
        public static string Rank(TroopRole role, int tier)
        {
            string[] words;
            if (!RankWords.TryGetValue(role, out words))
                words = RankWords[TroopRole.Infantry];
            // Tier 0 or below takes the first word and tier 9 the sixth, so an odd tier never
            // throws.
            return words[Math.Max(1, Math.Min(words.Length, tier)) - 1];
        }

        // The culture's adjective for {culture}: the definition's own one if it has one, otherwise the
        // culture's name with whatever was bracketed off it ("Swadian (Trained)" reads "Swadian").
        public static string CultureWord(CultureDef culture)
        {
            if (culture == null)
                return "";
            if (!string.IsNullOrWhiteSpace(culture.Adjective))
                return culture.Adjective.Trim();
            return Bracketed.Replace(culture.Name ?? "", "").Trim();
        }

        // One unit's troop name under a pattern. A unit without a culture keeps its own name unless the
        // pattern contains {name}.
        public static string Format(string pattern, UnitDef unit, ContentDatabase content)
        {
            string own = unit.OriginalName;
            if (IsPlainPattern(pattern))
                return own;
            if (string.IsNullOrEmpty(unit.Culture) && pattern.IndexOf(TabsNames, StringComparison.OrdinalIgnoreCase) < 0)
                return own;
            string formatted = Token.Replace(pattern, match =>
            {
                switch (match.Groups[1].Value.ToLowerInvariant())
                {
                    case "name": return own;
                    // With no content or no such culture this gives "", so "{culture} {name}"
                    // becomes " Squire" until the spaces are collapsed below.
                    case "culture": return CultureWord(content == null ? null : content.Cultures.Get(unit.Culture));
                    case "rank": return Rank(unit.Role, unit.Tier);
                    case "grade": return Grade(unit.Tier);
                    case "tier": return unit.Tier.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // Only "role" reaches here, since the regex matches no other token.
                    default: return unit.Role.ToString();
                }
            });
            // Empty tokens leave double or edge spaces behind; these are squeezed to single spaces
            // and trimmed.
            formatted = Spaces.Replace(formatted, " ").Trim();
            // TrimEnd after cutting, so a cut at a space leaves no trailing space.
            if (formatted.Length > MaxLength)
                formatted = formatted.Substring(0, MaxLength).TrimEnd();
            // A pattern whose tokens all came out empty falls back to the unit's own name rather
            // than a blank one.
            return formatted.Length == 0 ? own : formatted;
        }

        // Every unit's chosen name under a pattern, and the player's own renames on top. Returned rather
        // than applied, so the settings screen can show exactly what a pattern does for every unit.
        public static Dictionary<string, string> Names(ContentDatabase content, TroopNaming naming)
        {
            // Keys are unit ids, compared exactly.
            var names = new Dictionary<string, string>(StringComparer.Ordinal);
            if (content == null)
                return names;
            string pattern = naming == null ? null : naming.Pattern;
            foreach (UnitDef unit in content.Units)
                names[unit.Id] = Format(pattern, unit, content);
            // Under a plain pattern every name is the unit's own, so there is nothing to tell
            // apart.
            if (!IsPlainPattern(pattern))
            {
                // Troops formatted to the same name are told apart by their own names in brackets.
                foreach (var group in names.GroupBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                {
                    var clashing = group.Select(kv => (Id: kv.Key, Name: kv.Value, Definition: content.Units.Get(kv.Key))).Where(x => x.Definition != null).ToList();
                    // If every clashing troop has the same original name, brackets would not tell
                    // them apart, so the group is left as it is.
                    if (clashing.Select(x => x.Definition.OriginalName).Distinct(StringComparer.OrdinalIgnoreCase).Count() < 2)
                        continue;
                    foreach (var item in clashing)
                    {
                        // A troop whose formatted name already is its original name stays
                        // untagged. The others get its name in brackets.
                        if (string.Equals(item.Name, item.Definition.OriginalName, StringComparison.OrdinalIgnoreCase))
                            continue;
                        string tag = " (" + item.Definition.OriginalName + ")";
                        // Keep the whole name when the tag fits, otherwise shorten it to make room.
                        string stem = item.Name.Length + tag.Length > MaxLength
                            ? item.Name.Substring(0, Math.Max(1, MaxLength - tag.Length)).TrimEnd() : item.Name;
                        names[item.Id] = stem + tag;
                    }
                }
            }
            // Player renames come last, so they win over both the pattern and the bracket tags.
            // Blank renames and ids not in the content are ignored.
            if (naming != null && naming.Renames != null)
                foreach (KeyValuePair<string, string> rename in naming.Renames)
                {
                    string name = Clean(rename.Value);
                    if (name.Length > 0 && names.ContainsKey(rename.Key))
                        names[rename.Key] = name;
                }
            return names;
        }

        /// <summary>
        /// Collapses whitespace, trims and caps at MaxLength. Null gives "".
        /// </summary>
        public static string Clean(string name)
        {
            string cleaned = Spaces.Replace(name ?? "", " ").Trim();
            return cleaned.Length <= MaxLength ? cleaned : cleaned.Substring(0, MaxLength).TrimEnd();
        }

        // Names the loaded content's troops. Renaming a custom faction's troop that has no base name yet
        // writes a shallow copy of it, because the content database's units are shared.
        public static void Apply(ContentDatabase content, TroopNaming naming)
        {
            if (content == null)
                return;
            // A plain naming is stored as null, so Reapply then does nothing.
            content.TroopNaming = naming != null && !naming.IsPlain ? naming : null;
            Dictionary<string, string> names = Names(content, content.TroopNaming);
            // Listed first because Replace changes content.Units during the loop.
            foreach (UnitDef unit in content.Units.ToList())
            {
                string name;
                string chosen = names.TryGetValue(unit.Id, out name) ? name : unit.OriginalName;
                // A unit already showing the chosen name keeps its BaseName as it is.
                if (string.Equals(chosen, unit.Name, StringComparison.Ordinal))
                    continue;
                if (unit.BaseName == null && CustomFactions.IsCustom(unit.Id))
                {
                    UnitDef copy = unit.ShallowCopy();
                    // BaseName holds the name from before the first rename. Later Apply calls find
                    // this copy and edit it in place.
                    copy.BaseName = unit.Name;
                    copy.Name = chosen;
                    content.Units.Replace(copy);
                }
                else
                {
                    if (unit.BaseName == null)
                        unit.BaseName = unit.Name;
                    unit.Name = chosen;
                    // Going back to the base name clears BaseName, so the unit counts as not
                    // renamed.
                    if (string.Equals(unit.Name, unit.BaseName, StringComparison.Ordinal))
                        unit.BaseName = null;
                }
            }
        }

        // Re-runs Apply with the naming the database already holds.
        internal static void Reapply(ContentDatabase content)
        {
            if (content != null && content.TroopNaming != null)
                Apply(content, content.TroopNaming);
        }
    }
}
