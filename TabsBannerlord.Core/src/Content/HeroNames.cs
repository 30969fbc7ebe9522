/*
 * Keeps per-culture lists of men's names, women's names and surnames in the campaign settings'
 * HeroNames dictionary, keyed by culture id. Families and Wanderers supply the fallbacks where the
 * player chose nothing. Player text goes through Parse, then Set or SetSurnames. Those two store
 * only non-default lists and remove a culture whose three lists are all empty. For, Surnames and
 * HouseSurname read the lists with blank entries filtered out. SexOf searches every culture's
 * first names to tell a hero's sex from his name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Content
{
    // One culture's name lists, men's and women's first names and the culture's surnames. An empty list
    // means TABS's list for what the player has not chosen.
    public sealed class HeroNameLists
    {
        public List<string> Men = new List<string>();
        public List<string> Women = new List<string>();
        public List<string> Surnames = new List<string>();

        /// <summary>
        /// Null lists count as empty here, so a culture whose lists are all null or empty reports
        /// nothing chosen.
        /// </summary>
        public bool Any =>
            (Men == null ? 0 : Men.Count) > 0 ||
            (Women == null ? 0 : Women.Count) > 0 ||
            (Surnames == null ? 0 : Surnames.Count) > 0;

        /// <summary>
        /// Each list is new, so editing the copy never touches the settings it came from; a null
        /// list comes back empty.
        /// </summary>
        public HeroNameLists Copy()
        {
            return new HeroNameLists
            {
                Men = new List<string>(Men ?? new List<string>()),
                Women = new List<string>(Women ?? new List<string>()),
                Surnames = new List<string>(Surnames ?? new List<string>())
            };
        }
    }

    // First names and surnames for the heroes a culture generates, as the player chose them per culture,
    // with TABS's own lists where the player chose none.
    public static class HeroNames
    {
        public const int MaxNames = 120;
        public const int MaxLength = 24;

        private static readonly Regex Spaces = new Regex(@"\s+", RegexOptions.CultureInvariant);

        // TABS's own list for a sex.
        public static IList<string> Defaults(string cultureId, HeroSex sex)
        {
            // Any sex other than Female, including Unspecified, gets the men's list.
            return Families.FirstNames(cultureId, sex == HeroSex.Female ? HeroSex.Female : HeroSex.Male);
        }

        public static IList<string> For(CampaignSettings settings, string cultureId, HeroSex sex)
        {
            List<string> own = Own(settings, cultureId, sex);
            // An own list that is missing, empty or all blank yields the defaults, so For never
            // hands back an empty player list.
            return own != null && own.Count > 0 ? own : Defaults(cultureId, sex);
        }

        static List<string> Own(CampaignSettings settings, string cultureId, HeroSex sex)
        {
            HeroNameLists lists;
            if (settings == null || settings.HeroNames == null ||
                !settings.HeroNames.TryGetValue(cultureId ?? "", out lists) || lists == null)
                return null;
            List<string> own = sex == HeroSex.Female ? lists.Women : lists.Men;
            // Gives null when the culture has no entry, and otherwise a filtered new list that may
            // be empty; callers treat both as no choice.
            return own == null ? null : own.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        }

        public static bool IsCustom(CampaignSettings settings, string cultureId)
        {
            // True when the men's, women's or surname list has at least one non-blank entry.
            return (Own(settings, cultureId, HeroSex.Male) != null && Own(settings, cultureId, HeroSex.Male).Count > 0)
                || (Own(settings, cultureId, HeroSex.Female) != null && Own(settings, cultureId, HeroSex.Female).Count > 0)
                || Surnames(settings, cultureId).Count > 0;
        }

        // The surnames the player supplied for the culture.
        public static List<string> Surnames(CampaignSettings settings, string cultureId)
        {
            HeroNameLists lists;
            if (settings == null || settings.HeroNames == null ||
                !settings.HeroNames.TryGetValue(cultureId ?? "", out lists) || lists == null || lists.Surnames == null)
                return new List<string>();
            return lists.Surnames.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        }

        // A minor house's surname from its culture's supplied ones, peers distinct among themselves until
        // the supplied ones run out, starting where the hash points. Falls back to the wanderers' surnames
        // for a culture the player has supplied none.
        public static string HouseSurname(CampaignSettings settings, string cultureId, ulong hash, ICollection<string> taken)
        {
            List<string> supplied = Surnames(settings, cultureId);
            if (supplied.Count == 0)
                return Wanderers.Surname(cultureId, hash);
            // For example, hash 7 with 3 supplied surnames starts at index 1, then tries 2 and 0,
            // skipping any already taken.
            int start = (int)(hash % (ulong)supplied.Count);
            for (int i = 0; i < supplied.Count; i++)
            {
                string surname = supplied[(start + i) % supplied.Count];
                if (taken == null || !taken.Contains(surname))
                    return surname;
            }
            // Once every supplied surname is taken, peers share the one the hash points to.
            return supplied[start];
        }

        // Replaces just one culture's surnames, leaving its names alone. A culture left with no lists is
        // removed.
        public static void SetSurnames(CampaignSettings settings, string cultureId, List<string> names)
        {
            if (settings == null || string.IsNullOrEmpty(cultureId))
                return;
            if (settings.HeroNames == null)
                settings.HeroNames = new SortedDictionary<string, HeroNameLists>(StringComparer.Ordinal);
            HeroNameLists lists;
            if (!settings.HeroNames.TryGetValue(cultureId, out lists) || lists == null)
                settings.HeroNames[cultureId] = lists = new HeroNameLists();
            // The caller's list is copied, so later edits to it do not reach the settings. Blank
            // entries are kept here and only filtered out on read.
            lists.Surnames = new List<string>(names ?? new List<string>());
            if (!lists.Any)
                settings.HeroNames.Remove(cultureId);
        }

        // One name per line, comma or semicolon, kept in order without repeats.
        public static List<string> Parse(string text)
        {
            // Duplicates are matched ignoring case, so of "Anna" and "anna" only the first
            // spelling seen is kept.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var names = new List<string>();
            foreach (string raw in (text ?? "").Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Whitespace runs collapse to one space before the length cap. The duplicate check
                // then uses the shortened name, so two long names sharing their first 24
                // characters keep only one.
                string name = Spaces.Replace(raw, " ").Trim();
                if (name.Length > MaxLength)
                    name = name.Substring(0, MaxLength).TrimEnd();
                if (name.Length == 0 || !seen.Add(name))
                    continue;
                names.Add(name);
                // Any names past MaxNames distinct entries are dropped.
                if (names.Count >= MaxNames)
                    break;
            }
            return names;
        }

        public static string Format(IEnumerable<string> names)
        {
            // Joining with a comma lets Parse read the text back into the same list, since comma
            // is one of its separators.
            return string.Join(", ", names == null ? new string[0] : names.ToArray());
        }

        // Replaces one culture's list for one sex. An empty or default list writes nothing.
        public static void Set(CampaignSettings settings, string cultureId, HeroSex sex, List<string> names)
        {
            if (settings == null || string.IsNullOrEmpty(cultureId))
                return;
            if (settings.HeroNames == null)
                settings.HeroNames = new SortedDictionary<string, HeroNameLists>(StringComparer.Ordinal);
            HeroNameLists lists;
            if (!settings.HeroNames.TryGetValue(cultureId, out lists) || lists == null)
                settings.HeroNames[cultureId] = lists = new HeroNameLists();
            // A list equal in content and order to the defaults is stored as empty, which For
            // reads back as the defaults. A reordered default list counts as the player's own.
            bool dflt = names == null || names.Count == 0 || names.SequenceEqual(Defaults(cultureId, sex));
            if (sex == HeroSex.Female)
                lists.Women = dflt ? new List<string>() : new List<string>(names);
            else
                lists.Men = dflt ? new List<string>() : new List<string>(names);
            // Once all three lists are empty the entry goes, so IsCustom reads false for that
            // culture.
            if (!lists.Any)
                settings.HeroNames.Remove(cultureId);
        }

        public static SortedDictionary<string, HeroNameLists> Copy(SortedDictionary<string, HeroNameLists> lists)
        {
            // Cultures whose lists are null or all empty are left out. Each kept entry goes
            // through Copy, so the result shares no list with the source.
            return new SortedDictionary<string, HeroNameLists>(
                (lists ?? new SortedDictionary<string, HeroNameLists>())
                    .Where(kv => kv.Value != null && kv.Value.Any)
                    .ToDictionary(kv => kv.Key, kv => kv.Value.Copy()),
                StringComparer.Ordinal);
        }

        // A hero's sex by his name: the player's own lists first, the longest matching first name winning,
        // then the seeded names.
        public static HeroSex SexOf(CampaignSettings settings, string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return HeroSex.Unspecified;
            if (settings != null && settings.HeroNames != null)
            {
                string best = null;
                HeroSex sex = HeroSex.Unspecified;
                foreach (HeroNameLists lists in settings.HeroNames.Values)
                {
                    if (lists == null)
                        continue;
                    foreach (var list in new[] { Tuple.Create(lists.Men, HeroSex.Male), Tuple.Create(lists.Women, HeroSex.Female) })
                    {
                        foreach (string first in list.Item1 ?? new List<string>())
                        {
                            // Only a strictly longer first name can replace the current best.
                            // Among equal-length matches the first one found wins, and men's lists
                            // are searched before women's.
                            if (string.IsNullOrEmpty(first) || (best != null && first.Length <= best.Length))
                                continue;
                            // A first name matches the whole name, or its start followed by a
                            // space. For example, "Ann" matches "Ann Smith" but not "Anna". With
                            // both "Ann" and "Ann Marie" listed, "Ann Marie Smith" takes the sex
                            // of "Ann Marie".
                            if (string.Equals(name, first, StringComparison.OrdinalIgnoreCase) ||
                                name.StartsWith(first + " ", StringComparison.OrdinalIgnoreCase))
                            {
                                best = first;
                                sex = list.Item2;
                            }
                        }
                    }
                }
                // When nothing in the player's lists matches, the seeded names decide.
                if (sex != HeroSex.Unspecified)
                    return sex;
            }
            return Families.SexOfName(name);
        }
    }
}
