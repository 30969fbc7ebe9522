/*
 * Builds the campaign encyclopedia from live campaign state and content. It produces category
 * tables as rows with text facets and numeric sort values, filters and searches them, and builds
 * detail pages that are reached by link. EncyclopediaEntries turns each category into rows through
 * the per-kind entry builders, and the static EncyclopediaFilter and EncyclopediaFacets then work
 * on any set of those rows. EncyclopediaPage parses a link and sends it to a page builder, which
 * fills named sections through the shared helpers at the end. What the player may see is limited
 * by KnowsHero, CanSeeInto, party sightings and HideoutKnown, and NoteHeroesMet grows the met-hero
 * set that KnowsHero reads. Apart from that set, the only writes are to the bookmark list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>The encyclopedia tree (§23.5): heroes, clans, kingdoms, settlements, units, concepts.</summary>
    internal sealed class EncyclopediaSystem
    {
        /// <summary>
        /// The host campaign. Every piece of state, content and world data is read through it, and
        /// several rules (relations, ages, visibility of hideouts and parties) are delegated back
        /// to it.
        /// </summary>
        private readonly Campaign C;
        internal EncyclopediaSystem(Campaign host) { C = host; }

        #region Host surface
        /// <summary>
        /// These are expression-bodied properties, so each access reads through the host again
        /// rather than keeping a copy. If the host swaps its state or content object, the next call
        /// sees the new one.
        /// </summary>
        private ContentDatabase Content => C.Content;
        private static IReadOnlyList<EncyclopediaCategory> EncyclopediaCategories => Campaign.EncyclopediaCategories;
        private static CultureInfo Inv => Campaign.Inv;
        private CampaignState State => C.State;
        private WorldDef World => C.World;
        #endregion

        #region Encyclopedia

        /// <summary>The sort keys a category's tables offer, default first.</summary>
        public static IReadOnlyList<string> EncyclopediaSorts(EncyclopediaCategory category)
        {
            // Each label here is used as a key into a row's Numbers by EncyclopediaFilter, so it
            // must match the key the entry builder writes exactly. Hero skill labels come from
            // Campaign.SkillName in SkillIds.All order, which is the same call
            // EncyclopediaHeroEntry uses. Hero rows also carry an Age number that is not offered
            // as a sort. Concepts, and any category not listed, sort by name only.
            switch (category)
            {
                case EncyclopediaCategory.Heroes:
                    return new[] { "Name", "Level" }.Concat(SkillIds.All.Select(Campaign.SkillName)).ToArray();
                case EncyclopediaCategory.Clans:
                    return new[] { "Name", "Tier", "Renown", "Members", "Fiefs", "Relation" };
                case EncyclopediaCategory.Kingdoms:
                    return new[] { "Name", "Clans", "Fiefs", "Wars" };
                case EncyclopediaCategory.Settlements:
                    return new[] { "Name", "Prosperity", "Loyalty", "Security", "Militia", "Food" };
                case EncyclopediaCategory.Units:
                    // "Recruit cost" and "Wage" must keep this exact spelling and case to match
                    // EncyclopediaUnitEntry's Numbers keys. A mismatch would make every row lack
                    // the value, so every row would tie and fall back to title order.
                    return new[] { "Name", "Tier", "Recruit cost", "Wage", "Attack", "Defense", "Health" };
                default:
                    return new[] { "Name" };
            }
        }

        /// <summary>Every entry in a category, as filterable rows. Heroes include the notables; settlements
        /// leave out hideouts you do not know of; units are every template; concepts are always there.</summary>
        public List<EncyclopediaEntry> EncyclopediaEntries(EncyclopediaCategory category)
        {
            // Rows are rebuilt from current state on every call with no caching, so they always
            // reflect the present world but cost a full pass over the category each time.
            switch (category)
            {
                case EncyclopediaCategory.Heroes:
                    // Notables are listed in the Heroes category and use Heroes links, after all
                    // proper heroes. A null notable list is treated as empty, so a state without
                    // notables still lists its heroes.
                    return State.Heroes.Select(EncyclopediaHeroEntry)
                        .Concat((State.Notables ?? new List<NotableState>()).Select(EncyclopediaNotableEntry)).ToList();
                case EncyclopediaCategory.Clans:
                    return State.Clans.Select(EncyclopediaClanEntry).ToList();
                case EncyclopediaCategory.Kingdoms:
                    return State.Kingdoms.Select(EncyclopediaKingdomEntry).ToList();
                case EncyclopediaCategory.Settlements:
                    // Settlements are listed only when the host's HideoutKnown test accepts them.
                    // That test is the single gate that keeps unknown hideouts out of tables and,
                    // through this method, out of search.
                    return State.Settlements.Where(C.HideoutKnown).Select(EncyclopediaSettlementEntry).ToList();
                case EncyclopediaCategory.Units:
                    // Every template, whether or not you could hire one.
                    return Content.Units.Select(EncyclopediaUnitEntry).ToList();
                default:
                    // The default branch covers Concepts and any category value not named above,
                    // and draws on the fixed concept list rather than campaign state.
                    return EncyclopediaConcepts.All.Select(EncyclopediaConceptEntry).ToList();
            }
        }

        /// <summary>Search and facet filter, sorted. Name order by default; in a numeric sort an entry
        /// without the value counts as the lowest.</summary>
        public static List<EncyclopediaEntry> EncyclopediaFilter(IEnumerable<EncyclopediaEntry> entries, EncyclopediaQuery query)
        {
            // A null query behaves like a default query: no search text, no filters and name
            // order.
            query = query ?? new EncyclopediaQuery();
            // The search text is trimmed, so a search of only spaces matches everything, just like
            // an empty one.
            string search = (query.Search ?? "").Trim();
            // Within one facet key the chosen values are alternatives (OR), and across keys every
            // key must match (AND). An empty value set puts no limit on that key. For example,
            // Culture {A, B} with Status {Alive} keeps living heroes of A or B. A row that lacks a
            // facet key that does have values is dropped.
            IEnumerable<EncyclopediaEntry> kept = entries.Where(e =>
                (search.Length == 0 || Contains(e.Title, search) || Contains(e.Subtitle, search))
                && query.Filters.All(f => f.Value.Count == 0 || (e.Facets.TryGetValue(f.Key, out string v) && f.Value.Contains(v))));
            IOrderedEnumerable<EncyclopediaEntry> ordered;
            // An empty, null or "Name" sort orders by title without regard to case. Any other
            // value is treated as a numeric key.
            if (query.Sort == "Name" || string.IsNullOrEmpty(query.Sort))
            {
                ordered = query.Descending ? kept.OrderByDescending(e => e.Title, StringComparer.OrdinalIgnoreCase)
                    : kept.OrderBy(e => e.Title, StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                // A row without the number gets negative infinity, so it comes first when
                // ascending and last when descending. Because of this, unmet heroes in a skill
                // sort, hideouts in a prosperity sort and the player's own clan in a relation sort
                // all gather at the low end.
                Func<EncyclopediaEntry, double> key = e => e.Numbers.TryGetValue(query.Sort, out double n) ? n : double.NegativeInfinity;
                ordered = query.Descending ? kept.OrderByDescending(key) : kept.OrderBy(key);
                // Rows with equal numbers are put in title order so the list does not depend on
                // the order of the source collections.
                ordered = ordered.ThenBy(e => e.Title, StringComparer.OrdinalIgnoreCase);
            }
            // The final tie-break on the link uses ordinal comparison. Links are unique per row,
            // so two rows with the same title (two notables of one name, say) still keep a fixed
            // order.
            return ordered.ThenBy(e => e.Link, StringComparer.Ordinal).ToList();
        }

        /// <summary>The facets a set of entries offers, with the distinct values each takes.</summary>
        public static SortedDictionary<string, List<string>> EncyclopediaFacets(IEnumerable<EncyclopediaEntry> entries)
        {
            // Ordinal sorted containers keep keys and values in a fixed order for display, and the
            // set collapses repeated values. Ten heroes of one culture give that culture once.
            var sets = new SortedDictionary<string, SortedSet<string>>(StringComparer.Ordinal);
            foreach (EncyclopediaEntry e in entries)
            {
                foreach (KeyValuePair<string, string> f in e.Facets)
                {
                    // The value set for a key is made the first time the key is seen, and later
                    // rows add to that same set.
                    if (!sets.TryGetValue(f.Key, out SortedSet<string> values)) sets[f.Key] = values = new SortedSet<string>(StringComparer.Ordinal);
                    values.Add(f.Value);
                }
            }
            var result = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            // Each sorted set is copied into a list in its sorted order, so callers get a plain
            // list without access to the sets used while counting.
            foreach (KeyValuePair<string, SortedSet<string>> f in sets) result[f.Key] = f.Value.ToList();
            return result;
        }

        /// <summary>Every entry in any category whose title holds the text, titles starting with it first.</summary>
        public List<EncyclopediaEntry> EncyclopediaSearch(string text, int max = 40)
        {
            // The text is trimmed before the prefix test as well as the contains test, so " ar"
            // ranks the same as "ar".
            text = (text ?? "").Trim();
            // Stops early on empty text. An empty string is found at index 0 of any title, so
            // without this every entry of every category would match.
            if (text.Length == 0) return new List<EncyclopediaEntry>();
            // Rows are built for every category on each call and filtered by title only. Subtitles
            // are ignored here, unlike EncyclopediaFilter. Titles that start with the text rank
            // first, so "ar" puts "Arwa" before "Marcus". The result is capped at max, and any max
            // below 1 is treated as 1.
            return EncyclopediaCategories.SelectMany(EncyclopediaEntries)
                .Where(e => Contains(e.Title, text))
                .OrderBy(e => e.Title.StartsWith(text, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(e => e.Title, StringComparer.OrdinalIgnoreCase).ThenBy(e => e.Link, StringComparer.Ordinal)
                .Take(Math.Max(1, max)).ToList();
        }

        /// <summary>Does the text hold the part, ignoring case. A null text holds nothing; the part is
        /// already tidied by the caller.</summary>
        internal static bool Contains(string text, string part) => (text ?? "").IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Builds a hero's table row. The clan may be absent (for example, a wanderer), in which
        /// case colour and symbol are empty and the row is not the player's.
        /// </summary>
        internal EncyclopediaEntry EncyclopediaHeroEntry(Hero h)
        {
            Clan clan = State.Clans.Get(h.ClanId);
            var entry = new EncyclopediaEntry
            {
                Category = EncyclopediaCategory.Heroes, Link = EncyclopediaLinks.For(EncyclopediaCategory.Heroes, h.Id),
                Title = h.Name, Subtitle = HeroDescription(h, clan), Color = clan?.Color ?? "", Symbol = clan?.Symbol ?? "",
                Yours = clan != null && clan.Id == State.PlayerClanId
            };
            // These four facet keys are shared with notable rows, so hero and notable rows filter
            // together in one table.
            entry.Facets["Status"] = HeroStatusName(h);
            entry.Facets["Occupation"] = HeroOccupationName(h, clan);
            entry.Facets["Culture"] = CultureName(h.CultureId);
            entry.Facets["Standing"] = Standing(clan);
            entry.Numbers["Level"] = h.Level;
            // Age is set only for heroes with a specified sex, the same test HeroPage uses before
            // showing an Age row.
            if (h.Sex != HeroSex.Unspecified) entry.Numbers["Age"] = C.HeroYears(h);
            // Skill numbers are written only for heroes the player knows. For others the key is
            // missing, so a skill sort puts them at the low end and cannot reveal the hidden
            // values by ranking.
            if (KnowsHero(h)) foreach (string skill in SkillIds.All) entry.Numbers[Campaign.SkillName(skill)] = h.Skill(skill);
            return entry;
        }

        /// <summary>
        /// Builds a notable's row. The notable has no clan of its own, so colour, symbol and
        /// standing come from whoever owns its home settlement, or are left empty or "Unaffiliated"
        /// when there is none.
        /// </summary>
        internal EncyclopediaEntry EncyclopediaNotableEntry(NotableState n)
        {
            Settlement settlement = State.Settlements.Get(n.SettlementId);
            Clan clan = State.Clans.Get(settlement?.OwnerClanId ?? "");
            var entry = new EncyclopediaEntry
            {
                Category = EncyclopediaCategory.Heroes, Link = EncyclopediaLinks.For(EncyclopediaCategory.Heroes, n.Id),
                Title = n.Name, Subtitle = n.Occupation + (settlement == null ? "" : " of " + settlement.Name), Color = clan?.Color ?? "", Symbol = clan?.Symbol ?? ""
            };
            entry.Facets["Status"] = n.IsAlive ? "Alive" : "Dead";
            entry.Facets["Occupation"] = "Notable";
            entry.Facets["Culture"] = CultureName(n.CultureId);
            entry.Facets["Standing"] = clan == null ? "Unaffiliated" : Standing(clan);
            // Level is fixed at 0 instead of being left out, so in a Level sort notables rank as
            // the lowest real level rather than as missing values.
            entry.Numbers["Level"] = 0;
            return entry;
        }

        /// <summary>
        /// Builds a clan's row. Bandit clans are marked "Outlaws" in the subtitle, kind and kingdom
        /// facets, whatever their kingdom id.
        /// </summary>
        internal EncyclopediaEntry EncyclopediaClanEntry(Clan clan)
        {
            Kingdom kingdom = State.Kingdoms.Get(clan.KingdomId);
            var entry = new EncyclopediaEntry
            {
                Category = EncyclopediaCategory.Clans, Link = EncyclopediaLinks.For(EncyclopediaCategory.Clans, clan.Id),
                Title = clan.Name, Subtitle = clan.IsBandit ? "Outlaws" : kingdom != null ? kingdom.Name : "Independent clan",
                Color = clan.Color, Symbol = clan.Symbol, EmblemColor = clan.EmblemColor ?? "", Yours = clan.Id == State.PlayerClanId
            };
            entry.Facets["Status"] = clan.IsEliminated ? "Eliminated" : "Active";
            entry.Facets["Kind"] = clan.IsBandit ? "Outlaws" : "Noble clan";
            entry.Facets["Kingdom"] = clan.IsBandit ? "Outlaws" : kingdom != null ? kingdom.Name : "Independent";
            entry.Facets["Culture"] = CultureName(clan.CultureId);
            entry.Facets["Standing"] = Standing(clan);
            // Bandit clans are given tier 0 rather than a tier computed from renown.
            entry.Numbers["Tier"] = clan.IsBandit ? 0 : Campaign.ClanTier(clan);
            entry.Numbers["Renown"] = clan.Renown;
            // Counts every clan member who is not dead, so prisoners and children are included.
            entry.Numbers["Members"] = ClanMembers(clan).Count(h => h.State != HeroState.Dead);
            // Fiefs are settlements owned by the clan other than hideouts, so villages are
            // counted.
            entry.Numbers["Fiefs"] = State.Settlements.Count(s => s.OwnerClanId == clan.Id && s.Type != SettlementType.Hideout);
            // The player's own clan gets negative infinity here, so it drops to the bottom of a
            // relation sort instead of showing a relation with itself.
            entry.Numbers["Relation"] = clan.Id == State.PlayerClanId ? double.NegativeInfinity : C.ClanRelation(State.PlayerClanId, clan.Id);
            return entry;
        }

        /// <summary>
        /// Builds a kingdom's row with object initialisers. The standing facet is worked out inline
        /// here rather than through Standing, with the player's own kingdom first, then war, then
        /// peace.
        /// </summary>
        internal EncyclopediaEntry EncyclopediaKingdomEntry(Kingdom k) => new EncyclopediaEntry
        {
            Category = EncyclopediaCategory.Kingdoms, Link = EncyclopediaLinks.For(EncyclopediaCategory.Kingdoms, k.Id),
            Title = k.Name, Subtitle = CultureName(k.CultureId) + " kingdom", Color = k.Color, Symbol = k.Symbol,
            Yours = State.PlayerClan?.KingdomId == k.Id,
            Facets = { ["Status"] = k.IsEliminated ? "Eliminated" : "Active",
                ["Standing"] = State.PlayerClan?.KingdomId == k.Id ? "Your kingdom" : State.AtWar(State.FactionOf(State.PlayerClan), k.Id) ? "At war with you" : "At peace",
                ["Culture"] = CultureName(k.CultureId) },
            Numbers = { ["Clans"] = KingdomClans(k).Count(), ["Fiefs"] = State.Settlements.Count(s => s.Type != SettlementType.Hideout && State.Clans.Get(s.OwnerClanId)?.KingdomId == k.Id),
                ["Wars"] = WarsOf(k.Id).Count() }
        };

        /// <summary>
        /// Builds a settlement's row. Owner and kingdom may each be missing. The kingdom facet then
        /// reads "Unowned" when there is no owner and "Independent" when the owner has no kingdom.
        /// </summary>
        internal EncyclopediaEntry EncyclopediaSettlementEntry(Settlement s)
        {
            Clan owner = State.Clans.Get(s.OwnerClanId);
            Kingdom kingdom = State.Kingdoms.Get(owner?.KingdomId ?? "");
            var entry = new EncyclopediaEntry
            {
                Category = EncyclopediaCategory.Settlements, Link = EncyclopediaLinks.For(EncyclopediaCategory.Settlements, s.Id),
                Title = s.Name, Subtitle = SettlementTypeName(s.Type) + (owner == null ? "" : " · " + owner.Name),
                Color = owner?.Color ?? "", Symbol = owner?.Symbol ?? "", Yours = owner != null && owner.Id == State.PlayerClanId
            };
            entry.Facets["Type"] = SettlementTypeName(s.Type);
            entry.Facets["Culture"] = CultureName(s.CultureId);
            // Hideouts get "Outlaws" for standing and kingdom whoever owns them, so they group
            // together in the facet lists.
            entry.Facets["Standing"] = s.Type == SettlementType.Hideout ? "Outlaws" : Standing(owner);
            entry.Facets["Kingdom"] = s.Type == SettlementType.Hideout ? "Outlaws" : kingdom != null ? kingdom.Name : owner == null ? "Unowned" : "Independent";
            // Hideouts get no numbers at all, so any numeric sort puts them at the low end.
            if (s.Type != SettlementType.Hideout)
            {
                entry.Numbers["Prosperity"] = s.Prosperity; entry.Numbers["Loyalty"] = s.Loyalty; entry.Numbers["Security"] = s.Security;
                entry.Numbers["Militia"] = s.Militia; entry.Numbers["Food"] = C.SettlementFood(s);
            }
            return entry;
        }

        /// <summary>
        /// Builds a unit template's row from content data alone, with no campaign state. The
        /// culture is looked up twice, once for colour and once for symbol, and a missing culture
        /// gives empty strings.
        /// </summary>
        internal EncyclopediaEntry EncyclopediaUnitEntry(UnitDef u) => new EncyclopediaEntry
        {
            Category = EncyclopediaCategory.Units, Link = EncyclopediaLinks.For(EncyclopediaCategory.Units, u.Id), Title = u.Name,
            Subtitle = "Tier " + u.Tier + " " + RoleName(u.Role).ToLowerInvariant() + " · " + CultureName(u.Culture),
            Color = Content.Cultures.Get(u.Culture)?.Color ?? "", Symbol = Content.Cultures.Get(u.Culture)?.Symbol ?? "",
            Facets = { ["Culture"] = CultureName(u.Culture), ["Tier"] = "Tier " + u.Tier, ["Role"] = RoleName(u.Role), ["Mount"] = u.Mounted ? "Mounted" : "On foot" },
            Numbers = { ["Tier"] = u.Tier, ["Recruit cost"] = u.RecruitCost, ["Wage"] = u.DailyWage, ["Attack"] = u.Attack, ["Defense"] = u.Defense, ["Health"] = u.Health }
        };

        /// <summary>
        /// Static, because concept rows depend only on the concept definition: title, topic, and
        /// the topic again as the single facet.
        /// </summary>
        internal static EncyclopediaEntry EncyclopediaConceptEntry(EncyclopediaConceptDef c) => new EncyclopediaEntry
        {
            Category = EncyclopediaCategory.Concepts, Link = EncyclopediaLinks.For(EncyclopediaCategory.Concepts, c.Id),
            Title = c.Title, Subtitle = c.Topic, Facets = { ["Topic"] = c.Topic }
        };

        /// <summary>One page by its link, or null for a link that leads nowhere.</summary>
        public EncyclopediaPage EncyclopediaPage(string link)
        {
            // A link that does not parse gives null straight away. So does a well-formed link
            // whose id no longer resolves (a hero removed, a unit gone), so callers treat null as
            // "leads nowhere".
            if (!EncyclopediaLinks.TryParse(link, out EncyclopediaCategory category, out string id)) return null;
            switch (category)
            {
                case EncyclopediaCategory.Heroes:
                    // A hero id is tried before the notable list, so if a hero and a notable ever
                    // share an id, the hero's page wins.
                    Hero hero = State.Heroes.Get(id); if (hero != null) return HeroPage(hero);
                    NotableState notable = State.Notables?.FirstOrDefault(x => x.Id == id); return notable != null ? NotablePage(notable) : null;
                case EncyclopediaCategory.Clans:
                    Clan clan = State.Clans.Get(id); return clan != null ? ClanPage(clan) : null;
                case EncyclopediaCategory.Kingdoms:
                    Kingdom kingdom = State.Kingdoms.Get(id); return kingdom != null ? KingdomPage(kingdom) : null;
                case EncyclopediaCategory.Settlements:
                    Settlement settlement = State.Settlements.Get(id); return settlement != null ? SettlementPage(settlement) : null;
                case EncyclopediaCategory.Units:
                    UnitDef unit = Content.Units.Get(id); return unit != null ? UnitPage(unit) : null;
                default:
                    // The default branch handles concept links and any other parsed category.
                    EncyclopediaConceptDef concept = EncyclopediaConcepts.Get(id); return concept != null ? ConceptPage(concept) : null;
            }
        }

        /// <summary>
        /// Common page header. Null strings become empty, so builders can pass clan?.Color and
        /// similar values straight in.
        /// </summary>
        internal EncyclopediaPage NewPage(EncyclopediaCategory category, string id, string title, string subtitle, string color = "", string symbol = "") => new EncyclopediaPage
        {
            Category = category, Link = EncyclopediaLinks.For(category, id), Title = title ?? "", Subtitle = subtitle ?? "",
            Color = color ?? "", Symbol = symbol ?? ""
        };

        /// <summary>
        /// Builds a hero's page: information rows, family, skills and abilities. The visibility
        /// rules (met or not, own clan or not) decide which rows appear and what they reveal.
        /// </summary>
        internal EncyclopediaPage HeroPage(Hero h)
        {
            Clan clan = State.Clans.Get(h.ClanId);
            Kingdom kingdom = State.Kingdoms.Get(clan?.KingdomId ?? "");
            EncyclopediaPage page = NewPage(EncyclopediaCategory.Heroes, h.Id, h.Name, HeroDescription(h, clan), clan?.Color, clan?.Symbol);
            // Whereabouts also gives the map target. An empty target means there is nothing on the
            // map to point at.
            string where = HeroWhereabouts(h, out string mapTarget);
            page.MapTarget = mapTarget;

            EncyclopediaSection info = page.Section("Information");
            if (clan != null) info.Row("Clan", clan.Name, ClanLink(clan));
            // Kingdom is shown only for non-bandit clans. A kingdom row is linked only when the
            // kingdom resolves, and otherwise reads "Independent" with no link.
            if (clan != null && !clan.IsBandit) info.Row("Kingdom", kingdom != null ? kingdom.Name : "Independent", kingdom == null ? "" : KingdomLink(kingdom));
            info.Row("Culture", CultureName(h.CultureId));
            // A dead hero shows age at death, cause and a 1-based day. Age 40 with DeathDay 99
            // reads "Died at 40, day 100", with the cause in brackets before the day if one is
            // set. A negative DeathDay leaves out the day, and a living child gets " (a child)".
            if (h.Sex != HeroSex.Unspecified)
                info.Row("Age", h.State == HeroState.Dead ? "Died at " + C.HeroYears(h) + (string.IsNullOrEmpty(h.DeathCause) ? "" : " (" + h.DeathCause + ")") + (h.DeathDay >= 0 ? ", day " + (h.DeathDay + 1).ToString(Inv) : "") :
                    C.HeroYears(h).ToString(Inv) + (C.IsChild(h) ? " (a child)" : ""),
                    "", "A year is " + 84 + " days; children come of age at " + 18 + ".");
            info.Row("Occupation", HeroOccupationName(h, clan));
            info.Row("Level", h.Level.ToString(Inv));
            // Health is shown only for active heroes below full health, rounded to a whole
            // percent. Health 0.456 reads "Alive · 46% health".
            info.Row("Status", HeroStatusName(h) + (h.State == HeroState.Active && h.Health < 0.999 ? $" · {h.Health * 100:0}% health" : ""));
            info.Row("Whereabouts", where, "", "What you know: parties out of sight show where you last saw them, and lords inside settlements only where you can see in.");

            Party own = State.Parties.Get(h.PartyId);
            // The Leads row needs the hero to be the party's leader, the party to still exist and
            // the hero to be active. A captive hero whose PartyId still points at a party does not
            // show it.
            if (own != null && own.LeaderHeroId == h.Id && own.State != PartyState.Destroyed && own.State != PartyState.Disbanded && h.State == HeroState.Active)
                info.Row("Leads", own.Name + " · " + PartyStrengthText(own), "", "Fighters: exact for your own parties, otherwise the estimate from your last sighting.");
            // Only settlements of the player's clan are searched, so governors of other clans'
            // fiefs are never shown here. The first match is used.
            Settlement gov = State.Settlements.FirstOrDefault(s => s.Management?.GovernorHeroId == h.Id && s.OwnerClanId == State.PlayerClanId);
            if (gov != null) info.Row("Governor of", gov.Name, SettlementLink(gov));
            // The relation row is left out for bandits, for the player's own clan and for the
            // dead.
            if (clan != null && !clan.IsBandit && clan.Id != State.PlayerClanId && h.State != HeroState.Dead)
                info.Row("Relation", Signed(C.ClanRelation(State.PlayerClanId, clan.Id)), "", "Relation between your clan and theirs.");
            HorseState horse = C.LordHorse(h);
            // The horse is shown only to someone who knows the hero, like the skills. The quality,
            // breed and any injury are lower-cased into one phrase.
            if (horse != null && KnowsHero(h)) info.Row("Horse", horse.Name + ", " + Campaign.HorseQuality(horse).ToLowerInvariant() + " " + C.BreedName(horse).ToLowerInvariant() + (horse.Injury == HorseInjury.None ? "" : " (" + Horses.InjuryName(horse.Injury).ToLowerInvariant() + ")"), "", "The horse " + h.Name + " rides into battle. Capture them and it is yours.");
            QuestState quest = C.DelegatedQuestOf(h.Id);
            // A delegated quest is shown only for heroes of the player's clan. The due minute is
            // turned into a 1-based day: minute 5000 gives 5000/1440 = 3, plus 1, so "day 4".
            if (quest != null && h.ClanId == State.PlayerClanId) info.Row("Away on", quest.Title, "", "Back about day " + (quest.DelegateDueMinute / 1440 + 1) + ".");

            FamilySection(page, h);

            // The Skills section is always added. For an unmet hero every value reads "N/A", and
            // the section text says how to meet them.
            bool met = KnowsHero(h);
            EncyclopediaSection skills = page.Section("Skills", met ? "" : "You have not met " + h.Name + ". Meet them to learn their skills: in the same settlement, when your parties meet, or with them in your party or your cells.");
            foreach (string skill in SkillIds.All)
                skills.Row(Campaign.SkillName(skill), met ? h.Skill(skill).ToString(Inv) : "N/A", "", met ? "" : "Unknown until you meet them.");
            // Ability ids are shown by their defined names when the known-ability table has them.
            // Otherwise the raw id is shown, so an unknown ability still appears.
            List<string> abilities = (h.Abilities ?? new List<string>()).Select(a => State.Abilities?.Known != null && State.Abilities.Known.TryGetValue(a, out AbilityDef def) ? def.Name : a).ToList();
            if (abilities.Count > 0)
            {
                EncyclopediaSection special = page.Section("Special abilities");
                foreach (string a in abilities) special.Row("", a, "", "");
            }
            // The hero's own description becomes the summary only when it has non-blank text, and
            // the page is otherwise left with no summary.
            if (!string.IsNullOrWhiteSpace(h.Description)) page.Summary = h.Description;
            return page;
        }

        /// <summary>
        /// Builds a notable's page. It is much thinner than a hero page: it has no family or
        /// skills, and its colours come from the home settlement's owner.
        /// </summary>
        internal EncyclopediaPage NotablePage(NotableState n)
        {
            Settlement settlement = State.Settlements.Get(n.SettlementId);
            Clan clan = State.Clans.Get(settlement?.OwnerClanId ?? "");
            EncyclopediaPage page = NewPage(EncyclopediaCategory.Heroes, n.Id, n.Name,
                n.Occupation + (settlement == null ? "" : " of " + settlement.Name), clan?.Color, clan?.Symbol);
            page.Summary = "A notable of " + (settlement?.Name ?? "a settlement") + ", who offers its volunteers and work.";
            EncyclopediaSection info = page.Section("Information");
            info.Row("Occupation", n.Occupation, "concept:notables");
            if (settlement != null) info.Row("Home", settlement.Name, SettlementLink(settlement));
            info.Row("Culture", CultureName(n.CultureId));
            info.Row("Status", n.IsAlive ? "Alive" : "Dead");
            // Relation is shown only for living notables. The help text gives the relation steps
            // at which more volunteers appear.
            if (n.IsAlive) info.Row("Relation", Signed(n.PlayerRelation), "concept:notables", "Get on with them and more volunteers come, at 0, 10 and 20.");
            if (n.IsAlive && settlement != null)
            {
                // Volunteer places are the home's recruit slots whose provider is this notable.
                // The row is left out when there are none.
                int volunteers = settlement.Recruits.Count(r => r.ProviderId == n.Id);
                if (volunteers > 0) info.Row("Volunteer places", volunteers.ToString(Inv), "concept:notables");
                // The map target is set only for a living notable with a known home, so dead
                // notables have nothing to show on the map.
                page.MapTarget = settlement.Id;
            }
            // The succession links go both ways. The predecessor is found by this notable's
            // PredecessorId, and the successor is the first notable that names this one as its
            // predecessor.
            NotableState before = State.Notables?.FirstOrDefault(x => x.Id == n.PredecessorId);
            NotableState after = State.Notables?.FirstOrDefault(x => x.PredecessorId == n.Id);
            if (before != null) info.Row("Succeeded", before.Name, EncyclopediaLinks.For(EncyclopediaCategory.Heroes, before.Id));
            if (after != null) info.Row("Succeeded by", after.Name, EncyclopediaLinks.For(EncyclopediaCategory.Heroes, after.Id));
            return page;
        }

        /// <summary>
        /// Builds a clan's page. The player's own clan shows treasury and influence but no
        /// relation, and bandit clans skip the noble rows but list their known hideouts.
        /// </summary>
        internal EncyclopediaPage ClanPage(Clan clan)
        {
            Kingdom kingdom = State.Kingdoms.Get(clan.KingdomId);
            Hero leader = State.Heroes.Get(clan.LeaderHeroId); bool mine = clan.Id == State.PlayerClanId;
            // The subtitle's order of precedence is bandit, then eliminated, then kingdom member,
            // then independent. An eliminated clan that still has a kingdom id therefore reads as
            // no more.
            EncyclopediaPage page = NewPage(EncyclopediaCategory.Clans, clan.Id, clan.Name,
                clan.IsBandit ? "Outlaws" : clan.IsEliminated ? "A clan that is no more" : kingdom != null ? "A clan of " + kingdom.Name : "An independent clan",
                clan.Color, clan.Symbol);
            page.EmblemColor = clan.EmblemColor ?? "";
            EncyclopediaSection info = page.Section("Information");
            if (leader != null) info.Row("Leader", leader.Name, HeroLink(leader));
            // Kingdom, tier, renown and relation are shown only for non-bandit clans. Bandits get
            // just the culture row in the else branch.
            if (!clan.IsBandit)
            {
                info.Row("Kingdom", kingdom != null ? kingdom.Name : "Independent", kingdom == null ? "" : KingdomLink(kingdom));
                info.Row("Culture", CultureName(clan.CultureId));
                info.Row("Tier", Campaign.ClanTier(clan).ToString(Inv), "", "Clan tiers come from renown; see Clans, renown and tiers.");
                info.Row("Renown", clan.Renown.ToString("0", Inv));
                if (!mine) info.Row("Relation", Signed(C.ClanRelation(State.PlayerClanId, clan.Id)), "", "Relation between your clan and this one.");
            }
            else { info.Row("Culture", CultureName(clan.CultureId)); }
            if (mine) { info.Row("Treasury", clan.Gold.ToString("N0", Inv) + " denars"); info.Row("Influence", clan.Influence.ToString("0", Inv)); }
            if (clan.IsEliminated) info.Row("Status", "Eliminated");

            // Members are ordered leader first, then the living before the dead, then by name
            // without regard to case.
            List<Hero> members = ClanMembers(clan).OrderBy(h => h.Id != clan.LeaderHeroId ? 1 : 0).ThenBy(h => h.State == HeroState.Dead ? 1 : 0).ThenBy(h => h.Name, StringComparer.OrdinalIgnoreCase).ToList();
            if (members.Count > 0)
            {
                EncyclopediaSection family = page.Section("Members");
                // The label is "Leader" for the leader, the occupation for living members, and
                // otherwise the status (Dead, Prisoner, Child or Inactive). The test against
                // "Alive" depends on the exact text HeroStatusName returns.
                foreach (Hero h in members) family.Row(h.Id == clan.LeaderHeroId ? "Leader" : HeroStatusName(h) == "Alive" ? HeroOccupationName(h, clan) : HeroStatusName(h), h.Name, HeroLink(h));
            }
            // Fiefs are listed towns first, then castles, then everything else (villages), by name
            // within each group. Hideouts are left out.
            List<Settlement> fiefs = State.Settlements.Where(s => s.OwnerClanId == clan.Id && s.Type != SettlementType.Hideout).OrderBy(s => s.Type == SettlementType.Town ? 0 : s.Type == SettlementType.Castle ? 1 : 2).ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
            if (fiefs.Count > 0)
            {
                EncyclopediaSection fiefSection = page.Section("Fiefs");
                foreach (Settlement s in fiefs) fiefSection.Row(SettlementTypeName(s.Type), s.Name, SettlementLink(s));
            }
            if (clan.IsBandit)
            {
                // Only hideouts that HideoutKnown accepts are listed. A hideout belongs to this
                // gang either through its bandit clan id or through ownership, and abandoned ones
                // are still listed with their own label.
                var hideouts = State.Settlements.Where(s => s.Type == SettlementType.Hideout && C.HideoutKnown(s) && (s.BanditClanId == clan.Id || s.OwnerClanId == clan.Id)).OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
                if (hideouts.Count > 0) { EncyclopediaSection h = page.Section("Hideouts"); foreach (Settlement s in hideouts) h.Row(s.HideoutActive ? "Hideout" : "Abandoned hideout", s.Name, SettlementLink(s)); }
            }
            // Siege defenders and villagers are left out, and so are destroyed or disbanded
            // parties. The rest appear if the clan is the player's, if the party is known or has
            // been sighted, or if it is a lord's party with a leader. The estimate shown for an
            // unsighted lord party is then "strength unknown".
            List<Party> parties = State.Parties.Where(p => p.ClanId == clan.Id && p.Kind != PartyKind.SiegeDefender && p.Kind != PartyKind.Villager && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Id, StringComparer.Ordinal).Where(p => mine || C.IsKnownToPlayer(p) || State.PlayerSightings.ContainsKey(p.Id) || p.Kind == PartyKind.Lord && !string.IsNullOrEmpty(p.LeaderHeroId)).ToList();
            if (parties.Count > 0)
            {
                EncyclopediaSection army = page.Section("Parties");
                foreach (Party p in parties) { Hero leadHero = State.Heroes.Get(p.LeaderHeroId); army.Row(PartyStrengthText(p), p.Name, leadHero == null ? "" : HeroLink(leadHero), "Fighters: exact for your own parties, otherwise the estimate from your last sighting."); }
            }
            // The wars and truces of the clan's faction are added, which may be its kingdom's, so
            // a kingdom clan's page repeats the kingdom's wars.
            AddWars(page, State.FactionOf(clan));
            return page;
        }

        /// <summary>
        /// Builds a kingdom's page. The ruler is the leader of the ruling clan, so both rows
        /// disappear if the ruling clan does not resolve.
        /// </summary>
        internal EncyclopediaPage KingdomPage(Kingdom k)
        {
            Clan rulerClan = State.Clans.Get(k.RulerClanId); Hero ruler = State.Heroes.Get(rulerClan?.LeaderHeroId ?? "");
            EncyclopediaPage page = NewPage(EncyclopediaCategory.Kingdoms, k.Id, k.Name,
                k.IsEliminated ? "A fallen kingdom" : CultureName(k.CultureId) + " kingdom", k.Color, k.Symbol);
            EncyclopediaSection info = page.Section("Information");
            if (ruler != null) info.Row("Ruler", ruler.Name, HeroLink(ruler));
            if (rulerClan != null) info.Row("Ruling clan", rulerClan.Name, ClanLink(rulerClan));
            info.Row("Culture", CultureName(k.CultureId));
            // When politics data or this kingdom's policy record is missing, the enum's default
            // value is used and named by PolicyName.
            RealmPolicy policy = State.Politics?.KingdomPolicies?.FirstOrDefault(x => x.KingdomId == k.Id)?.Policy ?? default(RealmPolicy);
            info.Row("Policy", PolicyName(policy), "concept:council");
            if (k.IsEliminated) info.Row("Status", "Eliminated");
            else info.Row("Standing", State.PlayerClan?.KingdomId == k.Id ? "Your kingdom" : State.AtWar(State.FactionOf(State.PlayerClan), k.Id) ? "At war with you" : "At peace with you");
            var laws = C.LawsInForce(k.Id);
            // Each law is labelled by its group. If the law table has no entry for it, the label
            // is empty, while the name still comes from KingdomLaws.Name.
            if (laws.Count > 0) { EncyclopediaSection inForce = page.Section("Policies in force"); foreach (KingdomLaw law in laws) inForce.Row(KingdomLaws.Get(law)?.Group ?? "", KingdomLaws.Name(law), "concept:council"); }
            // Clans are ordered ruling clan first, then by renown from high to low, then by name.
            // The eliminated and bandit clans that KingdomClans leaves out are never listed.
            List<Clan> clans = KingdomClans(k).OrderBy(c => c.Id == k.RulerClanId ? 0 : 1).ThenByDescending(c => c.Renown).ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
            if (clans.Count > 0)
            {
                EncyclopediaSection clanSection = page.Section("Clans");
                foreach (Clan c in clans) clanSection.Row(c.Id == k.RulerClanId ? "Ruling clan" : "Tier " + Campaign.ClanTier(c), c.Name, ClanLink(c));
            }
            // Towns and castles are listed one per row with towns first, while villages are only
            // counted into one "Villages" row to keep the section short.
            List<Settlement> fiefs = State.Settlements.Where(s => s.Type != SettlementType.Hideout && State.Clans.Get(s.OwnerClanId)?.KingdomId == k.Id).ToList();
            if (fiefs.Count > 0)
            {
                EncyclopediaSection fiefSection = page.Section("Fiefs");
                foreach (Settlement s in fiefs.Where(s => s.Type != SettlementType.Village).OrderBy(s => s.Type == SettlementType.Town ? 0 : 1).ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
                    fiefSection.Row(SettlementTypeName(s.Type), s.Name, SettlementLink(s));
                int villages = fiefs.Count(s => s.Type == SettlementType.Village);
                if (villages > 0) fiefSection.Row("Villages", villages.ToString(Inv));
            }
            AddWars(page, k.Id);
            return page;
        }

        /// <summary>Adds a faction's war list to a page, each one linking to its own.</summary>
        internal void AddWars(EncyclopediaPage page, string faction)
        {
            // A faction with no id adds neither the Wars nor the Truces section.
            if (string.IsNullOrEmpty(faction)) return;
            var wars = WarsOf(faction).ToList();
            // The Wars section is added even at peace, with text in place of rows, so every
            // faction page shows its war status.
            EncyclopediaSection war = page.Section("Wars", wars.Count == 0 ? "At peace with everyone." : "");
            foreach (Campaign.WarRecord w in wars) war.Row("Since " + DayText(w.SinceMinute), FactionName(w.Other), FactionLink(w.Other));
            // Truces still holding, with the days they have left.
            var truces = (State.Diplomacy?.Truces ?? new List<DiplomaticTruce>())
                .Where(t => (t.A == faction || t.B == faction) && t.EndsDay > State.Clock.Day).ToList();
            if (truces.Count > 0)
            {
                EncyclopediaSection truce = page.Section("Truces");
                foreach (DiplomaticTruce t in truces)
                {
                    // The faction can be on either side of the truce, and the other side is the
                    // partner shown.
                    string other = t.A == faction ? t.B : t.A;
                    // Days left is end day minus today. Ending on day 12 with today 10 reads "2
                    // days left", and ending on day 11 reads "1 day left".
                    long left = t.EndsDay - State.Clock.Day;
                    truce.Row(left + (left == 1 ? " day left" : " days left"), FactionName(other), FactionLink(other));
                }
            }
        }

        /// <summary>
        /// Builds a settlement's page. The flags for village, fortified (town or castle) and
        /// hideout choose which information and statistics rows and which extra sections appear.
        /// </summary>
        internal EncyclopediaPage SettlementPage(Settlement s)
        {
            Clan owner = State.Clans.Get(s.OwnerClanId);
            Kingdom kingdom = State.Kingdoms.Get(owner?.KingdomId ?? "");
            bool isVillage = s.Type == SettlementType.Village;
            bool fortified = s.Type == SettlementType.Town || s.Type == SettlementType.Castle;
            bool hideout = s.Type == SettlementType.Hideout;
            EncyclopediaPage page = NewPage(EncyclopediaCategory.Settlements, s.Id, s.Name,
                SettlementTypeName(s.Type) + (owner == null || hideout ? "" : " of " + owner.Name), owner?.Color, owner?.Symbol);
            page.MapTarget = s.Id;
            // The world location with the same id gives the descriptive summary. A missing world,
            // location list or entry leaves it empty, and a generic line is used for hideouts
            // only.
            string description = World?.Locations?.FirstOrDefault(l => l.Id == s.Id)?.Description ?? "";
            page.Summary = description.Length > 0 ? description :
                hideout ? "A refuge where outlaws shelter between raids." : "";

            EncyclopediaSection info = page.Section("Information");
            info.Row("Type", SettlementTypeName(s.Type));
            if (!hideout && owner != null) info.Row("Owner", owner.Name, ClanLink(owner));
            // Like the row builder, an unowned settlement reads "Unowned" and a kingdomless owner
            // reads "Independent". A link is given only when a kingdom resolves.
            if (!hideout) info.Row("Kingdom", kingdom != null ? kingdom.Name : owner == null ? "Unowned" : "Independent", kingdom == null ? "" : KingdomLink(kingdom));
            if (hideout)
            {
                // The gang is the hideout's bandit clan, or its owner when no bandit clan id is
                // set.
                Clan gang = State.Clans.Get(string.IsNullOrEmpty(s.BanditClanId) ? s.OwnerClanId : s.BanditClanId);
                if (gang != null) info.Row("Outlaws", gang.Name, ClanLink(gang));
                info.Row("Status", s.HideoutActive ? "Occupied" : "Abandoned");
                HideoutRecord died = C.Hideout(s.Id);
                // The gang estimate needs both an occupied hideout and a hideout record from the
                // host, while the times-cleared count needs only the record.
                if (s.HideoutActive && died != null) info.Row("Gang", C.HideoutGangEstimate(s.Id), "concept:hideouts");
                if (died != null && died.TimesCleared > 0) info.Row("Cleared", died.TimesCleared + (died.TimesCleared == 1 ? " time" : " times"));
            }
            info.Row("Culture", CultureName(s.CultureId));
            if (isVillage)
            {
                VillageProductDef product = C.VillageProduct(s);
                if (product != null) info.Row("Produces", product.Name);
                Settlement home = State.Settlements.Get(s.BoundTo);
                if (home != null) info.Row("Bound to", home.Name, SettlementLink(home));
            }
            // The wall level is shown as at least 1, so a stored level of 0 reads "Level 1".
            if (fortified) info.Row("Walls", "Level " + System.Math.Max(1, s.WallLevel), "concept:sieges");

            if (!hideout)
            {
                EncyclopediaSection stats = page.Section("Statistics");
                // For villages the same Prosperity value is shown under the label "Hearths".
                stats.Row(isVillage ? "Hearths" : "Prosperity", s.Prosperity.ToString("0", Inv), "concept:settlements");
                stats.Row("Loyalty", s.Loyalty.ToString("0", Inv), "concept:settlements");
                stats.Row("Security", s.Security.ToString("0", Inv), "concept:settlements");
                stats.Row("Militia", s.Militia.ToString(Inv), "concept:settlements");
                // Fortified places count defenders for a siege, and villages count defenders for a
                // raid, each with its own help text.
                if (fortified) stats.Row("Defenders", C.SiegeDefenders(s).ToString(Inv), "", "Fit garrison, militia and defending parties inside.");
                else stats.Row("Defenders", C.RaidDefenders(s).ToString(Inv), "", "Fit militia and garrison who'd fight off a raid.");
                stats.Row("Food", C.SettlementFood(s).ToString("0", Inv), "concept:food");
                // Hardship is shown only for towns that have management data, as the tier name
                // with the raw value in brackets and its effects as help.
                if (s.Type == SettlementType.Town && s.Management != null) stats.Row("Hardship", Campaign.HardshipTier(s.Management.Hardship) + " (" + s.Management.Hardship.ToString("0", Inv) + ")", "concept:settlements", Campaign.HardshipEffects(s.Management.Hardship));
                // The raid damage row appears only for villages with recovery data and damage
                // above zero.
                if (isVillage && (s.VillageRecovery?.Damage ?? 0) > 0) stats.Row("Raid damage", s.VillageRecovery.Damage.ToString(Inv), "concept:raids");
            }
            if (fortified)
            {
                // For towns and castles, the villages bound to them are listed by name and
                // labelled with each one's product, or "Village" if no product is known.
                var villages = State.Settlements.Where(v => v.Type == SettlementType.Village && v.BoundTo == s.Id).OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase).ToList();
                if (villages.Count > 0)
                {
                    EncyclopediaSection bound = page.Section("Villages");
                    foreach (Settlement v in villages) bound.Row(C.VillageProduct(v)?.Name ?? "Village", v.Name, SettlementLink(v));
                }
            }
            // Only living notables who live here are listed, each with the player's relation in
            // the help text.
            List<NotableState> notables = (State.Notables ?? new List<NotableState>()).Where(n => n.IsAlive && n.SettlementId == s.Id).OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase).ToList();
            if (notables.Count > 0)
            {
                EncyclopediaSection notableSection = page.Section("Notables");
                foreach (NotableState n in notables) notableSection.Row(n.Occupation, n.Name, EncyclopediaLinks.For(EncyclopediaCategory.Heroes, n.Id),
                    "Their relation with you: " + Signed(n.PlayerRelation) + ".");
            }
            // The governor row is added to the Information section even though it is built after
            // Statistics, so it appears at the end of Information. It is shown only for the
            // player's clan's settlements.
            Hero governor = s.OwnerClanId == State.PlayerClanId ? State.Heroes.Get(s.Management?.GovernorHeroId ?? "") : null;
            if (governor != null) info.Row("Governor", governor.Name, HeroLink(governor));
            SiegeState siege = C.SiegeForSettlement(s.Id);
            TournamentState tournament = s.Type == SettlementType.Town ? C.TournamentAt(s.Id) : null;
            // The "Now" section is added only when something is happening: a siege here, or a
            // tournament (towns only).
            if (siege != null || tournament != null)
            {
                EncyclopediaSection now = page.Section("Now");
                // The besieger is named by its clan when one resolves, else by the party, else
                // "Besieged". It links to the clan page or, with no clan, to the sieges concept.
                if (siege != null) { Party besiegers = State.Parties.Get(siege.BesiegerPartyId); Clan besieger = State.Clans.Get(besiegers?.ClanId ?? ""); now.Row("Under siege", besieger?.Name ?? besiegers?.Name ?? "Besieged", besieger == null ? "concept:sieges" : ClanLink(besieger)); }
                if (tournament != null) now.Row("Tournament", "Prize: " + (tournament.Prize?.Name ?? "a prize") + " · ends " + DayText(tournament.EndMinute), "concept:tournaments");
            }
            return page;
        }

        /// <summary>
        /// Builds a unit template's page from content alone: information, upkeep, battle ratings,
        /// how to get it, upgrades both ways, and the whole troop tree.
        /// </summary>
        internal EncyclopediaPage UnitPage(UnitDef u)
        {
            CultureDef culture = Content.Cultures.Get(u.Culture);
            EncyclopediaPage page = NewPage(EncyclopediaCategory.Units, u.Id, u.Name,
                "Tier " + u.Tier + " " + RoleName(u.Role).ToLowerInvariant() + " · " + CultureName(u.Culture),
                culture?.Color, culture?.Symbol);
            EncyclopediaSection info = page.Section("Information");
            info.Row("Culture", CultureName(u.Culture));
            info.Row("Tier", u.Tier.ToString(Inv));
            info.Row("Role", RoleName(u.Role));
            info.Row("Rarity", u.Rarity.ToString());
            info.Row("Mount", u.Mounted ? "Mounted" : "On foot");
            if (!string.IsNullOrEmpty(u.TabsFaction)) info.Row("TABS faction", u.TabsFaction);
            // The battle places row appears only when the unit takes up more than one place.
            if (u.Slots > 1) info.Row("Battle places", u.Slots.ToString(Inv), "concept:battles", "This troop takes up several places on the field.");

            EncyclopediaSection cost = page.Section("Upkeep");
            cost.Row("Recruit cost", u.RecruitCost.ToString(Inv) + " denars");
            // The wage is shown with at most one decimal and the food use with at most two, so 2.5
            // reads "2.5" and 3.0 reads "3".
            cost.Row("Daily wage", u.DailyWage.ToString("0.#", Inv) + " denars");
            cost.Row("Food a day", u.FoodUse.ToString("0.##", Inv));
            cost.Row("Map speed", "×" + u.MapSpeed.ToString("0.##", Inv));

            EncyclopediaSection strength = page.Section("Battle ratings", "For auto-resolve and judging strength on the map. In a played battle it's just its TABS unit.");
            strength.Row("Attack", u.Attack.ToString("0.##", Inv));
            strength.Row("Defense", u.Defense.ToString("0.##", Inv));
            strength.Row("Health", u.Health.ToString("0.##", Inv));
            if (u.Ranged > 0) strength.Row("Ranged", u.Ranged.ToString("0.##", Inv));

            // All the ways to get it, in one place: each culture's volunteers, then every other route.
            EncyclopediaSection where = page.Section("How to get");
            List<CultureDef> fromVillages = Content.Cultures.Where(c => c.VillageRecruits.Any(w => w.Unit == u.Id)).OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
            List<CultureDef> fromTowns = Content.Cultures.Where(c => c.TownRecruits.Any(w => w.Unit == u.Id)).OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // Repeated access kinds are merged. A volunteer kind with matching cultures gives one
            // row per culture, and any other kind, or a volunteer kind with no culture offering
            // the unit, gives one generic row.
            foreach (AccessKind a in u.Access.Distinct())
            {
                if (a == AccessKind.VillageRecruit && fromVillages.Count > 0)
                    foreach (CultureDef c in fromVillages) where.Row("Village volunteers", c.Name + " villages", "concept:notables", "");
                else if (a == AccessKind.TownRecruit && fromTowns.Count > 0)
                    foreach (CultureDef c in fromTowns) where.Row("Town volunteers", c.Name + " towns", "concept:notables", "");
                else where.Row("", AccessName(a));
            }
            // Any recruitment the access list didn't already mention, village or town.
            if (!u.Access.Contains(AccessKind.VillageRecruit)) foreach (CultureDef c in fromVillages) where.Row("Village volunteers", c.Name + " villages", "concept:notables");
            // Town volunteers are added through the same fallback as the village case just above.
            if (!u.Access.Contains(AccessKind.TownRecruit)) foreach (CultureDef c in fromTowns) where.Row("Town volunteers", c.Name + " towns", "concept:notables");
            // If the unit has no access kinds and no culture recruits it, the empty section is
            // removed instead of being shown bare.
            if (where.Rows.Count == 0) page.Sections.Remove(where);

            // Each upgrade row gives XP, gold and any settlement needed. Targets that do not
            // resolve in content are skipped without a row.
            if (u.Upgrades.Count > 0)
            {
                EncyclopediaSection next = page.Section("Upgrades to");
                foreach (UpgradeDef up in u.Upgrades)
                {
                    UnitDef target = Content.Units.Get(up.To);
                    if (target != null) next.Row(up.Xp + " XP · " + up.Gold + " denars" + (string.IsNullOrEmpty(up.RequiresSettlement) ? "" : " · at a " + up.RequiresSettlement), target.Name, UnitLink(target));
                }
            }
            // Upgrade sources are every unit that upgrades into this one, lowest tier first.
            List<UnitDef> from = UpgradeSources(u.Id);
            if (from.Count > 0)
            {
                EncyclopediaSection previous = page.Section("Upgraded from");
                foreach (UnitDef f in from) previous.Row("Tier " + f.Tier, f.Name, UnitLink(f));
            }
            // One seen set is shared across all roots. A unit reachable from two roots is expanded
            // under the first and only marked "(above)" under the second.
            EncyclopediaSection tree = page.Section("Troop tree");
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (UnitDef root in TreeRoots(u)) AddTree(tree, root, 0, seen);
            // A tree of one row holds only the unit itself and says nothing, so the section is
            // removed.
            if (tree.Rows.Count <= 1) page.Sections.Remove(tree);
            return page;
        }

        /// <summary>
        /// Builds a concept page: an untitled section holding the concept text, then "See also"
        /// links.
        /// </summary>
        internal EncyclopediaPage ConceptPage(EncyclopediaConceptDef c)
        {
            EncyclopediaPage page = NewPage(EncyclopediaCategory.Concepts, c.Id, c.Title, c.Topic);
            page.Section("", c.Text);
            // See-also ids that do not resolve to a concept are dropped, so a section is added
            // only when at least one resolves.
            var see = c.See.Select(EncyclopediaConcepts.Get).Where(x => x != null).ToList();
            if (see.Count > 0)
            {
                EncyclopediaSection also = page.Section("See also");
                foreach (EncyclopediaConceptDef other in see) also.Row(other.Topic, other.Title, EncyclopediaLinks.For(EncyclopediaCategory.Concepts, other.Id));
            }
            return page;
        }

        /// <summary>What upgrades into the given unit, lowest tier first.</summary>
        internal List<UnitDef> UpgradeSources(string unitId) => Content.Units.Where(x => x.Upgrades.Any(up => up.To == unitId)).OrderBy(x => x.Tier).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>The recruitable bases of a troop's tree: where you would look for it.</summary>
        internal List<UnitDef> TreeRoots(UnitDef unit)
        {
            // Walks the upgrade graph backwards, from the unit to anything that upgrades into it,
            // until it reaches units with no sources. Those are the roots. If A and C both upgrade
            // into B, and B upgrades into D, the roots of D are A and C.
            var roots = new List<UnitDef>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var stack = new Stack<UnitDef>();
            stack.Push(unit);
            while (stack.Count > 0)
            {
                UnitDef u = stack.Pop();
                // The seen set stops cycles and stops a unit that is reachable along two paths
                // from being expanded twice.
                if (!seen.Add(u.Id)) continue;
                List<UnitDef> previous = UpgradeSources(u.Id);
                // A unit with no upgrade sources is a root. The contains check guards against
                // adding the same object twice.
                if (previous.Count == 0) { if (!roots.Contains(u)) roots.Add(u); }
                else foreach (UnitDef p in previous) stack.Push(p);
            }
            // Roots are ordered by tier and then by name, so the lowest troops' trees come first
            // on the page.
            return roots.OrderBy(r => r.Tier).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Adds one unit and, recursively, its upgrades as tree rows. Depth is passed to each row,
        /// and the shared seen set marks units already listed.
        /// </summary>
        internal void AddTree(EncyclopediaSection tree, UnitDef u, int depth, HashSet<string> seen)
        {
            // Recursion stops past depth 8, so at most nine levels are drawn however long a chain
            // the content defines.
            if (depth > 8) return;
            // A unit already listed gets one row marked "(above)" and is not expanded again. This
            // keeps shared branches and cycles from repeating or running on without end.
            bool loops = seen.Contains(u.Id);
            seen.Add(u.Id);
            tree.Row("Tier " + u.Tier, u.Name + (loops ? " (above)" : ""), UnitLink(u), "", depth);
            if (loops) return;
            foreach (UpgradeDef up in u.Upgrades) { UnitDef next = Content.Units.Get(up.To); if (next != null) AddTree(tree, next, depth + 1, seen); }
        }

        /// <summary>Where a hero is, as far as the player can know it, with the map target to show, if any.</summary>
        public string HeroWhereabouts(Hero h, out string mapTarget)
        {
            // Checks run in order: dead, inactive, captive, in a live party, travelling wanderer,
            // then resting in a settlement. Each step reveals only what the player's own clan,
            // faction, presence or sightings allow, and the map target is left empty whenever the
            // place is unknown.
            mapTarget = "";
            if (h == null) return "Unknown";
            if (h.State == HeroState.Dead) return "Dead";
            if (h.State == HeroState.Inactive)
            {
                Settlement home = State.Settlements.Get(h.SettlementId);
                // An inactive hero's home is shown for the player's own clan, or when the player
                // can see into it. Otherwise children read "Growing up at home" and others "Away".
                if (home != null && (h.ClanId == State.PlayerClanId || CanSeeInto(home))) { mapTarget = home.Id; return "Growing up in " + home.Name; }
                return C.IsChild(h) ? "Growing up at home" : "Away";
            }
            bool own = h.ClanId == State.PlayerClanId;
            if (h.State == HeroState.Captive)
            {
                Party captor = State.Parties.Get(h.CaptorPartyId); Settlement holding = State.Settlements.Get(h.CaptorSettlementId);
                // A prisoner's place is shown when the player's own party holds them, when a party
                // of the player's clan does, or when they are held in a settlement the player can
                // see into. Anything else reads as unknown.
                if (captor != null && captor.Id == State.PlayerPartyId) { mapTarget = captor.Id; return "Your prisoner"; }
                if (captor != null && captor.ClanId == State.PlayerClanId) { mapTarget = captor.Id; return "Prisoner of " + captor.Name; }
                if (holding != null && CanSeeInto(holding)) { mapTarget = holding.Id; return "Prisoner in " + holding.Name; }
                return "Held prisoner; where, you do not know";
            }

            Party party = State.Parties.Get(h.PartyId);
            if (party != null && party.State != PartyState.Destroyed && party.State != PartyState.Disbanded)
            {
                // In the player's own party, the player hero reads "Leading your party" and
                // everyone else "In your party".
                if (party.Id == State.PlayerPartyId) { mapTarget = party.Id; return own && h.IsPlayer ? "Leading your party" : "In your party"; }
                Settlement inside = party.State == PartyState.InSettlement ? State.Settlements.Get(party.CurrentSettlementId) : null;
                // Privy parties (the player's clan, the player's caravans and military parties,
                // and kingdom armies) are always placed exactly. Anyone else's party falls back to
                // the player's last sighting.
                bool privy = own || C.IsPlayerCaravan(party) || C.IsPlayerMilitaryParty(party) || C.IsKingdomArmyParty(party);
                if (inside != null)
                {
                    if (privy || CanSeeInto(inside)) { mapTarget = inside.Id; return "In " + inside.Name; }
                    // The party is inside a settlement the player cannot see into, so its last
                    // sighting is shown instead.
                    return LastSeen(party, out mapTarget);
                }
                if (privy) { mapTarget = party.Id; return "With " + party.Name + " near " + NearestPlaceName(party.Position); }
                return LastSeen(party, out mapTarget);
            }

            // A wanderer on the road shows the route. A missing origin is left out, and a missing
            // destination reads "another town".
            WandererPlan plan = C.IsWanderer(h) ? C.WandererPlan(h.Id) : null;
            if (plan != null && plan.Travelling)
            {
                Settlement from = State.Settlements.Get(plan.FromId), to = State.Settlements.Get(plan.DestinationId);
                return "On the road " + (from == null ? "" : "from " + from.Name + " ") + "to " + (to?.Name ?? "another town");
            }
            Settlement spot = State.Settlements.Get(h.SettlementId);
            if (spot != null)
            {
                // A companion with no clan is a wanderer waiting in a tavern and is always shown
                // there, whoever can see into the settlement.
                if (h.Occupation == HeroOccupation.Companion && string.IsNullOrEmpty(h.ClanId)) { mapTarget = spot.Id; return "In the tavern at " + spot.Name; }
                if (own || CanSeeInto(spot)) { mapTarget = spot.Id; return "In " + spot.Name; }
            }
            return "Whereabouts unknown";
        }

        /// <summary>The place a party was last seen, or that you have lost it.</summary>
        internal string LastSeen(Party party, out string mapTarget)
        {
            // Without a sighting the party's place is unknown, with no map target. With any
            // sighting the party itself becomes the target.
            mapTarget = "";
            if (!State.PlayerSightings.TryGetValue(party.Id, out Sighting sighting)) return "Whereabouts unknown";
            mapTarget = party.Id;
            // A sighting still in view is reported as current. Otherwise the place is given with
            // how long ago it was seen.
            if (sighting.CurrentlyVisible) return "With " + party.Name + " near " + NearestPlaceName(sighting.Position) + " (in sight)";
            return "Last seen near " + NearestPlaceName(sighting.Position) + ", " + AgoText(sighting.SeenAtMinute);
        }

        /// <summary>Whether the player knows the hero's details: the player, a member of their clan, any hero
        /// with full information on, or one they have met.</summary>
        public bool KnowsHero(Hero h) => h != null && (h.IsPlayer || (!string.IsNullOrEmpty(h.ClanId) && h.ClanId == State.PlayerClanId) || State.Settings.FullInformation || (State.MetHeroes?.Contains(h.Id) ?? false));

        /// <summary>Records the heroes the player meets now: the player party and its prisoners, the parties of
        /// a pending encounter, a captor's party, and those in the same settlement.</summary>
        internal void NoteHeroesMet()
        {
            // Creates the met set on first use. Ids are only ever added, so once met a hero stays
            // known.
            State.MetHeroes ??= new SortedSet<string>(StringComparer.Ordinal);
            // Only ids found among the heroes are recorded, so notable ids and stale party
            // references are ignored.
            void Meet(string id) { if (!string.IsNullOrEmpty(id) && State.Heroes.Contains(id)) State.MetHeroes.Add(id); }
            void MeetParty(Party p)
            {
                if (p == null || p.State == PartyState.Destroyed || p.State == PartyState.Disbanded) return;
                Meet(p.LeaderHeroId);
                foreach (string id in p.Troops.Heroes) Meet(id);
            }

            Party mine = State.PlayerParty;
            // The player's own party counts in full, including the heroes it holds prisoner.
            if (mine != null) { MeetParty(mine); foreach (string id in mine.Prisoners.Heroes) Meet(id); }
            Encounter fought = State.Encounters.Get(State.Player.PendingEncounterId);
            // Every party of a pending encounter counts as met, on either side.
            if (fought != null) foreach (string id in fought.AllParties) MeetParty(State.Parties.Get(id));
            // While the player is captive, the captor's party counts as met.
            if (State.Player.Activity == PlayerActivity.Captive) MeetParty(State.Parties.Get(State.Player.CaptorPartyId));
            // While the player's party is inside a settlement, every party in the same settlement
            // counts as met. So does every active hero there whose party is missing, destroyed or
            // disbanded, such as lords waiting in town.
            if (mine != null && mine.State == PartyState.InSettlement && !string.IsNullOrEmpty(mine.CurrentSettlementId))
            {
                string home = mine.CurrentSettlementId;
                foreach (Party p in State.Parties)
                    if (p.State == PartyState.InSettlement && p.CurrentSettlementId == home) MeetParty(p);
                foreach (Hero h in State.Heroes)
                    if (h.State == HeroState.Active && h.SettlementId == home && (State.Parties.Get(h.PartyId) == null ||
                        State.Parties.Get(h.PartyId).State == PartyState.Destroyed || State.Parties.Get(h.PartyId).State == PartyState.Disbanded)) State.MetHeroes.Add(h.Id);
            }
        }

        /// <summary>Whether you can see into a settlement well enough to find a lord in it:
        /// you are there, or it belongs to your faction.</summary>
        internal bool CanSeeInto(Settlement s)
        {
            // A null settlement is never visible.
            if (s == null) return false;
            // Being inside the settlement is enough, whoever owns it.
            if (State.PlayerParty?.CurrentSettlementId == s.Id && State.PlayerParty.State == PartyState.InSettlement) return true;
            Clan owner = State.Clans.Get(s.OwnerClanId);
            // Otherwise the owner must share the player's faction. An unowned settlement, or a
            // player with no clan, gives false.
            return owner != null && State.PlayerClan != null && State.FactionOf(owner) == State.FactionOf(State.PlayerClan);
        }

        /// <summary>How many fighters a party has, as the player is allowed to know it (§23.5).</summary>
        public string PartyStrengthText(Party p)
        {
            // There are three levels of knowledge: an exact count for the player's own and
            // allied-command parties, an estimate from the last sighting with a "~" prefix, and
            // otherwise "strength unknown".
            if (p == null) return "";
            if (p.Id == State.PlayerPartyId || p.ClanId == State.PlayerClanId || C.IsPlayerCaravan(p) || C.IsPlayerMilitaryParty(p) || C.IsKingdomArmyParty(p)) return C.PartyCombatants(p) + " fighters";
            if (State.PlayerSightings.TryGetValue(p.Id, out Sighting s)) return "~" + s.EstimatedStrength + " fighters";
            return "strength unknown";
        }

        internal string NearestPlaceName(Vec2 position)
        {
            // A linear scan over all settlements except hideouts. The strict comparison keeps the
            // first of equally near places, and with no settlements it returns "the wilds".
            Settlement best = null;
            double bestDistance = double.MaxValue;
            foreach (Settlement s in State.Settlements)
            {
                if (s.Type == SettlementType.Hideout) continue;
                double d = Vec2.Distance(s.Position, position);
                if (d < bestDistance) { bestDistance = d; best = s; }
            }
            return best?.Name ?? "the wilds";
        }

        internal string AgoText(long minute)
        {
            // Minutes since the sighting, with a future time clamped to 0. Under 60 reads "just
            // now", 90 reads "1 hour ago", 150 reads "2 hours ago", and 3000 reads "2 days ago".
            long age = Math.Max(0, State.Clock.Minute - minute);
            if (age < 60) return "just now";
            if (age < 1440) { long hours = age / 60; return hours + (hours == 1 ? " hour ago" : " hours ago"); }
            long days = age / 1440; return days + (days == 1 ? " day ago" : " days ago");
        }

        /// <summary>
        /// Turns a campaign minute into a 1-based day. Minute 0 is "day 1" and minute 2000 is "day
        /// 2", since 2000/1440 is 1.
        /// </summary>
        internal static string DayText(long minute) => "day " + (minute / 1440 + 1).ToString(Inv);

        /// <summary>Your bookmarked pages, oldest first.</summary>
        public IReadOnlyList<string> EncyclopediaBookmarks => State.EncyclopediaBookmarks ?? (State.EncyclopediaBookmarks = new List<string>());

        /// <summary>
        /// Reads without creating the list, so a state with no bookmarks answers false and stays
        /// unchanged.
        /// </summary>
        public bool IsEncyclopediaBookmark(string link) => State.EncyclopediaBookmarks?.Contains(link) ?? false;

        /// <summary>
        /// Removal comes first, so a bookmark whose page no longer exists can still be removed.
        /// Only adding checks that the link opens a page, which builds the whole page, and that the
        /// cap of 60 is not reached. Each change marks the state touched.
        /// </summary>
        public CommandResult ToggleEncyclopediaBookmark(string link)
        {
            State.EncyclopediaBookmarks ??= new List<string>();
            List<string> b = State.EncyclopediaBookmarks;
            if (b.Remove(link)) { State.Touch(); return CommandResult.Success("Bookmark removed."); }
            if (EncyclopediaPage(link) == null) return CommandResult.Fail("That page isn't in the encyclopedia.");
            if (b.Count >= 60) return CommandResult.Fail("You can keep up to " + 60 + " bookmarks. Remove one first.");
            b.Add(link);
            State.Touch();
            return CommandResult.Success("Bookmarked.");
        }

        /// <summary>
        /// Includes every member, dead or alive. Callers filter by state where they need to.
        /// </summary>
        internal IEnumerable<Hero> ClanMembers(Clan clan) => State.Heroes.Where(h => h.ClanId == clan.Id);

        /// <summary>
        /// Eliminated and bandit clans are left out, so kingdom clan counts and lists show only
        /// active noble members.
        /// </summary>
        internal IEnumerable<Clan> KingdomClans(Kingdom k) => State.Clans.Where(c => c.KingdomId == k.Id && !c.IsEliminated && !c.IsBandit);

        /// <summary>The wars a faction is fighting against factions that still exist, by enemy name.</summary>
        internal IEnumerable<Campaign.WarRecord> WarsOf(string faction) => State.Stances.Where(s => s.Stance == Stance.War && (s.A == faction || s.B == faction))
            .Select(s => new Campaign.WarRecord { Other = s.A == faction ? s.B : s.A, SinceMinute = s.SinceMinute }).Where(w => FactionExists(w.Other)).OrderBy(w => FactionName(w.Other), StringComparer.OrdinalIgnoreCase);

        /// <summary>Whether a faction id is still a living kingdom or clan.</summary>
        internal bool FactionExists(string id)
        {
            // A kingdom id is checked first, and a kingdom's own eliminated flag decides, without
            // looking for a clan with the same id.
            Kingdom kingdom = State.Kingdoms.Get(id);
            if (kingdom != null) return !kingdom.IsEliminated;
            Clan clan = State.Clans.Get(id);
            return clan != null && !clan.IsEliminated;
        }

        /// <summary>
        /// Prefers a kingdom name, then a clan name, and falls back to the raw id so a war or truce
        /// row always has a label.
        /// </summary>
        internal string FactionName(string id) => State.Kingdoms.Get(id)?.Name ?? State.Clans.Get(id)?.Name ?? id;

        /// <summary>
        /// Links to a kingdom if the id is one, else to a clan, else returns empty, which callers
        /// show as an unlinked row.
        /// </summary>
        internal string FactionLink(string id) => State.Kingdoms.Contains(id) ? EncyclopediaLinks.For(EncyclopediaCategory.Kingdoms, id) : State.Clans.Contains(id) ? EncyclopediaLinks.For(EncyclopediaCategory.Clans, id) : "";

        // ---------- Helpers shared by the encyclopedia pages above ----------

        internal string Standing(Clan clan)
        {
            // Precedence is no clan, then the player's own clan, then outlaws, then the same
            // faction as the player, then hostile, then peace. Bandit clans therefore never read
            // as at war, even when hostile.
            if (clan == null) return "Unaffiliated";
            if (clan.Id == State.PlayerClanId) return "Your clan";
            if (clan.IsBandit) return "Outlaws";
            Clan mine = State.PlayerClan;
            if (mine != null && State.FactionOf(clan) == State.FactionOf(mine)) return "Your kingdom";
            if (mine != null && State.AreHostile(mine, clan)) return "At war with you";
            return "At peace";
        }

        /// <summary>
        /// Maps hero state to a label. Inactive heroes split into "Child" or "Inactive" by age, and
        /// any state not named here reads "Alive".
        /// </summary>
        internal string HeroStatusName(Hero h)
            => h.State == HeroState.Dead ? "Dead" : h.State == HeroState.Captive ? "Prisoner" : h.State == HeroState.Inactive ? C.IsChild(h) ? "Child" : "Inactive" : "Alive";

        /// <summary>Adds a hero's family to their page, each person linking to their own.</summary>
        internal void FamilySection(EncyclopediaPage page, Hero h)
        {
            // The dead show their age at death and children their current age, so "Name (died at
            // 52)" or "Name (9)". Living adults show the name alone.
            string Who(Hero l) => l.Name + (l.State == HeroState.Dead ? " (died at " + C.HeroYears(l) + ")" : C.IsChild(l) ? " (" + C.HeroYears(l) + ")" : "");
            EncyclopediaSection family = page.Section("Family");
            Hero spouse = State.Heroes.Get(h.SpouseId);
            // A spouse is shown when the host still pairs them with this hero or when this hero is
            // dead, so a widow's page keeps the late spouse.
            if (spouse != null && (C.SpouseOf(h) != null || h.State == HeroState.Dead))
                family.Row(Families.Noun(spouse.Sex, "Husband", "Wife", "Spouse"), Who(spouse), HeroLink(spouse));
            // Former spouses whose ids do not resolve are skipped. Those in the divorced list read
            // "Former", and the rest are taken as widowed and read "Late".
            foreach (Hero former in (h.FormerSpouseIds ?? new List<string>()).Select(id => State.Heroes.Get(id)).Where(x => x != null))
                family.Row((h.DivorcedIds?.Contains(former.Id) ?? false ? "Former " : "Late ") + Families.Noun(former.Sex, "husband", "wife", "spouse"), Who(former), HeroLink(former));
            // A parent whose id matches the father id is "Father", and any other parent the host
            // returns is labelled "Mother".
            foreach (Hero parent in C.ParentsOf(h)) family.Row(parent.Id == h.FatherId ? "Father" : "Mother", Who(parent), HeroLink(parent));
            // Children and siblings are listed oldest first, by birth day and then by id for a
            // fixed order among twins.
            foreach (Hero child in C.ChildrenOf(h).OrderBy(c => c.BornDay).ThenBy(c => c.Id, StringComparer.Ordinal))
                family.Row(Families.Noun(child.Sex, "Son", "Daughter", "Child"), Who(child), HeroLink(child));
            foreach (Hero sibling in C.SiblingsOf(h).OrderBy(c => c.BornDay).ThenBy(c => c.Id, StringComparer.Ordinal))
                family.Row(Families.Noun(sibling.Sex, "Brother", "Sister", "Sibling"), Who(sibling), HeroLink(sibling));
            // A coming child is shown for heroes of the player's clan or heroes the player knows.
            // The days left never go below 0, even when the due day has passed.
            if (h.ChildDueDay >= 0 && h.State != HeroState.Dead && (h.ClanId == State.PlayerClanId || KnowsHero(h)))
                family.Row("Expecting", "A child, due in " + Math.Max(0, h.ChildDueDay - State.Clock.Day) + " days");
            // A family with no rows keeps its section and shows text in its place, so every hero
            // page has a family section.
            if (family.Rows.Count == 0) family.Text = "No family known.";
        }

        /// <summary>
        /// Companions with no clan read "Wanderer", and companions in a clan read "Family" or
        /// "Companion". Any hero who is not a companion, notable or bandit boss reads "Lady" or
        /// "Lord" by sex.
        /// </summary>
        internal string HeroOccupationName(Hero h, Clan clan) => h.IsPlayer ? "You"
            : h.Occupation == HeroOccupation.Companion ? (clan == null ? "Wanderer" : h.IsFamily ? "Family" : "Companion")
            : h.Occupation == HeroOccupation.Notable ? "Notable" : h.Occupation == HeroOccupation.BanditBoss ? "Outlaw leader" : h.Sex == HeroSex.Female ? "Lady" : "Lord";

        /// <summary>
        /// Precedence is the player, then a ruler of a standing kingdom, then a clan leader (with
        /// "Chief of" for bandits), then a wanderer or clanless hero, then the player's family,
        /// then a dead lord, then "occupation of clan".
        /// </summary>
        internal string HeroDescription(Hero h, Clan clan)
        {
            if (h.IsPlayer) return "You" + (clan == null ? "" : ", leader of " + clan.Name);
            Kingdom kingdom = State.Kingdoms.Get(clan?.KingdomId ?? "");
            if (clan != null && kingdom != null && kingdom.RulerClanId == clan.Id && clan.LeaderHeroId == h.Id && !kingdom.IsEliminated) return "Ruler of " + kingdom.Name;
            if (clan != null && clan.LeaderHeroId == h.Id) return (clan.IsBandit ? "Chief of " : "Leader of ") + clan.Name;
            string occupation = HeroOccupationName(h, clan);
            if (occupation == "Wanderer") return "Wanderer";
            if (clan == null) return occupation;
            if (clan.Id == State.PlayerClanId && occupation == "Family") return "Your family" + (C.IsChild(h) ? " (a child)" : "");
            if (h.State == HeroState.Dead && h.Occupation == HeroOccupation.Lord) return "Former head of " + clan.Name;
            return occupation == "Companion" && clan.Id == State.PlayerClanId ? "Your companion" : occupation + " of " + clan.Name;
        }

        /// <summary>
        /// An empty id reads "None". An id with no culture in content is shown raw rather than
        /// being hidden.
        /// </summary>
        internal string CultureName(string id) => string.IsNullOrEmpty(id) ? "None" : Content.Cultures.Get(id)?.Name ?? id;

        /// <summary>
        /// Uses the enum member names as shown text, so renaming a member changes table facets and
        /// subtitles.
        /// </summary>
        internal static string SettlementTypeName(SettlementType t) => t.ToString();

        internal static string RoleName(TroopRole role) => role.ToString();

        /// <summary>
        /// Only the two named policies get their own text, and every other value reads "Balanced".
        /// </summary>
        internal static string PolicyName(RealmPolicy p) => p == RealmPolicy.WarLevy ? "War Levy" : p == RealmPolicy.LocalCharters ? "Local Charters" : "Balanced";

        /// <summary>
        /// Any access kind not listed reads "Not yet available to you".
        /// </summary>
        internal static string AccessName(AccessKind a)
        {
            switch (a)
            {
                case AccessKind.VillageRecruit: return "Volunteers in villages";
                case AccessKind.TownRecruit: return "Volunteers in towns";
                case AccessKind.Upgrade: return "Upgrading another troop";
                case AccessKind.Mercenary: return "Hired as a mercenary";
                case AccessKind.Bandit: return "Found among outlaws";
                case AccessKind.Discovery: return "Found on the map";
                case AccessKind.Quest: return "A quest reward";
                case AccessKind.LordOnly: return "Only in lords' parties";
                default: return "Not yet available to you";
            }
        }

        /// <summary>
        /// Positive values get a plus sign and zero does not: 5 reads "+5", 0 reads "0" and -3
        /// reads "-3", always in invariant culture.
        /// </summary>
        internal static string Signed(int value) => value > 0 ? "+" + value.ToString(Inv) : value.ToString(Inv);

        /// <summary>
        /// Each link helper takes a non-null object and reads its id. Callers check for null before
        /// calling.
        /// </summary>
        internal static string HeroLink(Hero h) => EncyclopediaLinks.For(EncyclopediaCategory.Heroes, h.Id);
        internal static string ClanLink(Clan c) => EncyclopediaLinks.For(EncyclopediaCategory.Clans, c.Id);
        internal static string KingdomLink(Kingdom k) => EncyclopediaLinks.For(EncyclopediaCategory.Kingdoms, k.Id);
        internal static string SettlementLink(Settlement s) => EncyclopediaLinks.For(EncyclopediaCategory.Settlements, s.Id);
        internal static string UnitLink(UnitDef u) => EncyclopediaLinks.For(EncyclopediaCategory.Units, u.Id);
        #endregion
    }
}
