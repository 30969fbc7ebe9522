/*
 * Draws the new-campaign "Advanced settings" panel and its four tabs: battle maps, troop names,
 * hero names and world dials. It also draws the notice shown on the way back from a battle. The
 * pages edit the working objects `_newAdvanced`, `_newTroopNaming` and `_newHeroNames` directly,
 * and the footer summary reads them back every frame. Troop names go through `TroopNames`. The two
 * name dictionaries are cached behind string keys, so they are rebuilt only when the naming choice
 * changes. Leaving the page by Done or Esc always goes through `CloseCreationAdvanced`, which
 * clears keyboard focus and re-applies the naming being chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>The campaign UI's advanced-settings pages: which battle maps are on,
    /// what the troops on both sides are called, and the world's own dials.</summary>
    internal sealed partial class CampaignUi
    {
        #region Advanced game settings (the troop naming page)

        /// <summary>The cultures in play for the chosen start: the continent's realms' or the scenario's
        /// clans', else every culture there is; the character's own first, and "" (plain pools) last.</summary>
        private List<string> CreationCulturesInPlay()
        {
            // A scenario list can be empty, and then no scenario is chosen. Otherwise the index is
            // clamped into range, so an out-of-range `_creationScenario` of 5 with three scenarios
            // picks index 2.
            List<ScenarioDef> scenarios = CreationScenarios();
            ScenarioDef scenario = scenarios.Count == 0 ? null
                : scenarios[Mathf.Clamp(_creationScenario, 0, scenarios.Count - 1)];

            List<string> inPlay = null;
            // The continent start takes its cultures from the realm plan. A missing plan, or one
            // with no realms, leaves the list null so the fallback below applies.
            if (scenario != null && scenario.Id == "scenario.continent")
            {
                RealmPlan plan = CreationRealmPlan();
                inPlay = plan == null || plan.Realms == null
                    ? null : plan.Realms.Select(x => x.Culture).ToList();
            }
            else if (scenario != null)
            {
                // Bandit clans are left out, so their cultures count as in play only if some other
                // clan has them.
                inPlay = scenario.Clans.Where(c => !c.IsBandit).Select(c => c.Culture).ToList();
            }
            // If neither source names any culture, every culture in the content is used.
            if (inPlay == null || inPlay.Count == 0)
                inPlay = _p.Content.Cultures.Select(c => c.Id).ToList();
            // Empty culture ids are dropped, and repeats are collapsed, so three realms of one
            // culture give a single entry.
            inPlay = inPlay.Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
            // `Remove` succeeds only if the character's culture is in play. Only then is it moved
            // to the front; a culture that isn't in play is never added.
            if (inPlay.Remove(_creationCulture)) inPlay.Insert(0, _creationCulture);
            // The empty entry for the plain pools is added after the filter above, so it is not
            // stripped, and it is always last.
            inPlay.Add("");
            return inPlay;
        }

        /// <summary>Shows the troops under the naming the advanced settings page is choosing.</summary>
        internal void ShowCreationTroopNames()
        {
            // Passes `TroopNames.Apply` a `Copy()` of the naming the page is editing, not the
            // field itself.
            TroopNames.Apply(_p.Content, _newTroopNaming.Copy());
        }

        /// <summary>The campaign's own naming back, after the advanced settings were left.</summary>
        internal void ShowCampaignTroopNames()
        {
            // With no campaign, state or settings loaded, the null-conditional chain passes null
            // to `Apply`.
            TroopNames.Apply(_p.Content, C?.State?.Settings?.TroopNaming);
        }

        /// <summary>The names the chosen pattern alone gives each troop, recomputed only when the pattern changes.</summary>
        private Dictionary<string, string> AdvancedPatternNames()
        {
            // A null pattern is keyed as "", so switching between null and empty doesn't trigger a
            // rebuild.
            string key = _newTroopNaming.Pattern ?? "";
            // Only the pattern makes up this key, so editing renames never rebuilds these
            // pattern-only names.
            if (key != _advancedNamesKey || _advancedPatternNames == null)
            {
                _advancedNamesKey = key;
                _advancedPatternNames = TroopNames.Names(_p.Content, new TroopNaming { Pattern = key });
            }
            return _advancedPatternNames;
        }

        /// <summary>The names the whole naming choice (pattern and renames) gives, recomputed only when it changes.</summary>
        private Dictionary<string, string> AdvancedNames()
        {
            // The key is the pattern followed by one "key=value" line per rename. Pattern "P" with
            // one rename a→b gives "P\na=b", so changing any rename's text changes the key and
            // forces a rebuild.
            string key = _newTroopNaming.Pattern + "\n" + string.Join("\n",
                _newTroopNaming.Renames.Select(kv => kv.Key + "=" + kv.Value).ToArray());
            if (key != _advancedFullKey || _advancedNames == null)
            {
                _advancedFullKey = key;
                _advancedNames = TroopNames.Names(_p.Content, _newTroopNaming);
            }
            return _advancedNames;
        }

        /// <summary>Leaves the advanced settings and sees the character page's troops as they now are.</summary>
        internal void CloseCreationAdvanced()
        {
            // Clears keyboard focus so no text field on the page keeps it once the page is gone.
            GUI.FocusControl(null);
            _creationAdvancedOpen = false;
            // Re-applies the naming chosen on the page, so the character page shows troops under
            // it.
            ShowCreationTroopNames();
        }

        /// <summary>Whether a map's scene is in this install of TABS (taken as yes where that isn't known).
        /// Maps that aren't there are listed but can't be switched on.</summary>
        private bool MapInstalled(BattleMapDef map)
        {
            // A map counts as installed when there is no install table at all, or when its id
            // isn't in the table. Only an explicit false entry makes it missing.
            return _advancedInstalled == null || !_advancedInstalled.TryGetValue(map.Id, out var here) || here;
        }

        /// <summary>How many of the battle maps the settings would put on.</summary>
        internal int CreationMapsOn()
        {
            // A map counts only if it is both switched on and installed, so an uninstalled map
            // left on adds nothing.
            return BattleMapChoice.ListedMaps(_p.Content)
                .Count(m => BattleMapChoice.IsOn(_newAdvanced, m) && MapInstalled(m));
        }
        #endregion

        #region UI

        /// <summary>A one-line summary of the advanced settings, echoed at the foot of the advanced page.</summary>
        internal string CreationAdvancedSummary()
        {
            List<BattleMapDef> maps = BattleMapChoice.ListedMaps(_p.Content);
            int mapsOn = maps.Count(m => BattleMapChoice.IsOn(_newAdvanced, m));
            // When no style's pattern equals the trimmed pattern, the label comes back null, and
            // the next line reads it as the player's own pattern.
            string style = TroopNames.Styles.FirstOrDefault(s => s.Pattern == (_newTroopNaming.Pattern ?? "").Trim()).Label;
            if (style == null) style = "Your own pattern";
            // A plain pattern overrides any style label.
            if (TroopNames.IsPlainPattern(_newTroopNaming.Pattern)) style = "TABS names";
            // Renames that are blank or whitespace don't count as renamed.
            int renamed = _newTroopNaming.Renames.Values.Count(v => !string.IsNullOrWhiteSpace(v));
            // Only cultures whose hero names `HeroNames.IsCustom` reports as custom are counted,
            // and the phrasing picks none, one or many.
            int heroCultures = _newHeroNames.HeroNames.Count(kv => HeroNames.IsCustom(_newHeroNames, kv.Key));
            return mapsOn + " of " + maps.Count + " battle maps on. Troop names: " + style
                + (renamed > 0 ? ", " + renamed + " renamed" : "")
                + ". Hero names: " + (heroCultures == 0 ? "each culture's own." : heroCultures == 1 ? "your own for one culture."
                    : "your own for " + heroCultures + " cultures.")
                + " " + WorldSettings.Summary(_newAdvanced);
        }

        /// <summary>The advanced settings page: battle maps, troop names, hero names and the world's own dials.
        /// Done, or Esc, closes it.</summary>
        internal void DrawCreationAdvanced(float w, float h)
        {
            Event e = Event.current;
            // Esc is checked before anything is drawn. `e.Use()` consumes it so no other control
            // reacts, and the return skips drawing the page for that event.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                CloseCreationAdvanced();
                e.Use();
                return;
            }

            Dim(w, h);
            // The panel keeps at least 20 px of margin on each side and grows to no more than 1240
            // × 820.
            Rect panel = Center(w, h, Mathf.Min(w - 40f, 1240f), Mathf.Min(h - 40f, 820f));
            Document(panel, PaperKind.Codex);
            PanelHeading(panel, "New campaign", "Advanced settings", "Chosen here and fixed once the campaign begins.");

            // the page's tabs: which battle maps are fought on, the troops' and heroes' names and the world's own dials
            if (_advancedLine == null) { _advancedLine = NoWrap(_label); _advancedSmallLine = NoWrap(_small); }
            (UiIcon page, string name, string blurb)[] pages =
            {
                (UiIcon.Map,   "Battle maps", "Which maps field battles, ambushes and hideout raids are fought on."),
                (UiIcon.Party, "Troop names", "A naming style for every troop type, and your own names for any of them."),
                (UiIcon.Crown, "Hero names",  "Each culture's men's and women's names and its houses' surnames, for its lords, their families and its wanderers."),
                (UiIcon.Settings, "World",    "How aggressive the AI is, how fast the economy moves, how many bandits roam, how old the world's lords are, and the calendar.")
            };
            for (int n = 0; n < pages.Length; n++)
            {
                // Tabs are laid right to left from the panel's right edge, 200 wide at a 212
                // pitch. With four tabs the last one ends at `panel.xMax - 32`.
                Rect tabR = new Rect(panel.xMax - 32f - (pages.Length - n) * 212 + 12f, panel.y + 40f, 200f, 40f);
                // Clicking the tab already open does nothing. Switching tabs also clears focus, so
                // a text field on the old tab doesn't stay focused.
                if (IconButton(tabR, pages[n].page, pages[n].name, pages[n].blurb, true, n == _creationAdvancedTab)
                    && n != _creationAdvancedTab)
                {
                    _creationAdvancedTab = n;
                    GUI.FocusControl(null);
                }
            }

            // The content area starts 132 px below the panel top, leaving room for the heading and
            // tabs, and stops 100 px above the bottom for the footer.
            Rect area = new Rect(panel.x + 32f, panel.y + 132f, panel.width - 64f, panel.height - 132f - 100f);
            // Any tab index other than 0, 1 or 2 falls through to the World page.
            if (_creationAdvancedTab == 0) DrawAdvancedMaps(area);
            else if (_creationAdvancedTab == 1) DrawAdvancedNames(area);
            else if (_creationAdvancedTab == 2) DrawAdvancedHeroNames(area);
            else DrawAdvancedWorld(area);
            PanelFooter(panel);
            // The summary and the Done button share one footer line, 64 px above the panel's
            // bottom edge.
            float fy = panel.yMax - 64f;
            GUI.Label(new Rect(panel.x + 32f, fy, panel.width - 300f, 44f), CreationAdvancedSummary(), _small);
            if (IconButton(new Rect(panel.xMax - 212f, fy, 180f, 44f), UiIcon.Check, "Done",
                "Back to your character. [Esc]", true, true))
                CloseCreationAdvanced();
        }

        /// <summary>The notice shown while TABS clears the battlefield on the way back to the campaign.</summary>
        internal void DrawReturning(float w, float h)
        {
            TableBackdrop(w, h);
            Rect notice = Center(w, h, 720f, 150f);
            Document(notice, PaperKind.Proclamation);
            // `_title` is a shared style, so its alignment is saved, changed only for this title,
            // and restored straight after.
            TextAnchor upright = _title.alignment;
            _title.alignment = TextAnchor.MiddleCenter;
            Title(new Rect(notice.x + 30f, notice.y + 30f, notice.width - 60f, 48f), "Back to the campaign…", false);
            _title.alignment = upright;
            // Time waited is never negative. The seconds appear only from one second on, and "0"
            // formatting rounds 2.6 to "3".
            float waited = Mathf.Max(0f, Time.unscaledTime - _p.ReturningSince);
            TextAnchor smallUpright = _small.alignment;
            _small.alignment = TextAnchor.MiddleCenter;
            GUI.Label(new Rect(notice.x + 30f, notice.y + 86f, notice.width - 60f, 30f),
                "TABS is clearing away the battlefield" + (waited >= 1f ? " (" + waited.ToString("0") + " s)" : "") + ".", _small);
            _small.alignment = smallUpright;
        }

        /// <summary>The world's own dials: the AI, the economy, the bandits, the ages of its lords, and
        /// the calendar.</summary>
        private void DrawAdvancedWorld(Rect area)
        {
            CampaignSettings s = _newAdvanced;
            // Five rows with four 10 px gaps share the height, up to 104 px each. An area 400 px
            // high gives rows of (400 − 40) / 5 = 72 px.
            float rowH = Mathf.Min(104f, (area.height - 40f) / 5f);
            float y = area.y;
            // Each call hands out the next row and moves `y` down, so rows appear in the order
            // `Row()` is called.
            Rect Row()
            {
                Rect r = new Rect(area.x, y, area.width, rowH);
                y += rowH + 10f;
                return r;
            }

            // Each dial stores −1, 0 or 1. The three names and tips map to those values in order,
            // and the lambda writes the pick back into `_newAdvanced`.
            WorldRow(Row(), UiIcon.Sword, "AI aggression",
                "How readily lords attack, raid and besiege, and realms go to war.", WorldSettings.AggressionNames,
                new[]
                {
                    "Lords attack only with a clear edge, flee sooner and raid and besiege less; realms want a bigger advantage before war, and peace lasts longer.",
                    "As the game has always been.",
                    "Lords attack at worse odds, stand their ground longer and raid and besiege more; realms go to war more readily and fight longer."
                },
                s.AiAggression, v => s.AiAggression = v);
            WorldRow(Row(), UiIcon.Trade, "Economy pace",
                "How fast prosperity and hearths change, and how much villages produce.", WorldSettings.EconomyNames,
                new[]
                {
                    "Half as fast: towns and villages grow and decline slowly, and villages produce less.",
                    "As the game has always been.",
                    "Three quarters faster: towns and villages grow and decline quickly, and villages produce more."
                },
                s.EconomyPace, v => s.EconomyPace = v);
            WorldRow(Row(), UiIcon.Skull, "Bandits",
                "How often hideouts send out bandit parties, and how many each keeps on the roads.", WorldSettings.BanditNames,
                new[]
                {
                    "Half as often, and half as many at once: quieter roads.",
                    "As the game has always been.",
                    "Seven tenths more often, and half as many again at once: dangerous roads, and more to hunt."
                },
                s.Bandits, v => s.Bandits = v);
            WorldRow(Row(), UiIcon.Crown, "World age",
                "How old the world's lords are when the campaign begins (your own age is chosen with your character).", WorldSettings.AgeNames,
                new[]
                {
                    "Clan leaders about ten years younger and other lords a few: few grown heirs, long reigns ahead.",
                    "As the game has always been.",
                    "Clan leaders about twelve years older and other lords eight: grown heirs, and successions before long."
                },
                s.WorldAge, v => s.WorldAge = v);

            // the calendar: which year the campaign begins in, or none at all (count the days). A year is 84 days.
            Rect calendar = Row();
            // The calendar row copies `WorldRow`'s layout, so it lines up with the dials above it.
            Surface(calendar);
            Icon(new Rect(calendar.x + 18f, calendar.y + rowH * 0.5f - 16f, 32f, 32f), UiIcon.Clock, Brass);
            GUI.Label(new Rect(calendar.x + 64f, calendar.y + 12f, calendar.width - 700f, 24f), "Calendar", _label);
            GUI.Label(new Rect(calendar.x + 64f, calendar.y + 38f, calendar.width - 700f, rowH - 44f),
                "Count the days, or years from a starting year (a year is " + 84 + " days).", _small);
            // Three 188 px controls sit at a 200 px pitch from the row's right edge, the same
            // slots `WorldRow` uses for its buttons.
            float cx = calendar.xMax - 600f - 6f;
            Rect days = new Rect(cx, calendar.y + rowH * 0.5f - 20f, 188f, 40f);
            // Any start year of 0 or below counts as counting days, and choosing it stores exactly
            // 0.
            if (Button(days, "Count days", true, s.StartYear <= 0))
            {
                s.StartYear = 0;
                GUI.FocusControl(null);
            }
            Hint(days, "The clock shows \"Day 12\", as the game always has.");
            Rect year = new Rect(cx + 200f, calendar.y + rowH * 0.5f - 20f, 188f, 40f);
            // This only acts when days were being counted. It starts at year 1084 and fills the
            // text field with that year, so clicking it again while years are counted keeps the
            // year already set.
            if (Button(year, "Count years", true, s.StartYear > 0) && s.StartYear <= 0)
            {
                s.StartYear = 1084;
                _startYearText = s.StartYear.ToString();
            }
            Hint(year, "The clock shows the year and the day of it: \"1084, day 12\".");
            // the year itself: a whole year, counted from one
            if (s.StartYear > 0)
            {
                // The text is refilled from the stored year only while the field isn't focused, so
                // a field the player has emptied stays empty while they type.
                if (string.IsNullOrEmpty(_startYearText) && GUI.GetNameOfFocusedControl() != "StartYear")
                    _startYearText = s.StartYear.ToString();
                GUI.SetNextControlName("StartYear");
                // The field takes at most four characters.
                _startYearText = GUI.TextField(new Rect(cx + 400f, calendar.y + rowH * 0.5f - 20f, 188f, 40f), _startYearText ?? "", 4, _field);
                // Only a whole number of at least 1 changes the year. Text like "0", "-5" or ""
                // leaves the last valid year in place.
                if (int.TryParse(_startYearText, out int parsedYear) && parsedYear >= 1)
                    s.StartYear = Mathf.Min(parsedYear, 9999);
                Hint(new Rect(cx + 400f, calendar.y + rowH * 0.5f - 20f, 188f, 40f), "The year the campaign begins in (1 to " + 9999 + ").");
            }
        }

        /// <summary>One of the world's dials: its icon, title and text, and a choice of three settings.</summary>
        private void WorldRow(Rect row, UiIcon icon, string title, string text, string[] names, string[] tips, int value, Action<int> set)
        {
            Surface(row);
            Icon(new Rect(row.x + 18f, row.y + row.height * 0.5f - 16f, 32f, 32f), icon, Brass);
            GUI.Label(new Rect(row.x + 64f, row.y + 12f, row.width - 700f, 24f), title, _label);
            GUI.Label(new Rect(row.x + 64f, row.y + 38f, row.width - 700f, row.height - 44f), text, _small);
            // Button n stands for the value n − 1. The stored value, passed through
            // `WorldSettings.Clamp`, is compared with that to mark the current choice, and a click
            // sets n − 1 and clears focus.
            for (int n = 0; n < names.Length; n++)
            {
                // Buttons are placed from the right. With three names the first sits at `row.xMax
                // - 606`, and each is 188 wide at a 200 px pitch.
                Rect b = new Rect(row.xMax - (names.Length - n) * 200f - 6f, row.y + row.height * 0.5f - 20f, 188f, 40f);
                if (Button(b, names[n], true, WorldSettings.Clamp(value) == n - 1)) { set(n - 1); GUI.FocusControl(null); }
                Hint(b, tips[n]);
            }
        }

        /// <summary>The battle maps page: every listed map in its group, each switched on or off with a click.</summary>
        private void DrawAdvancedMaps(Rect area)
        {
            List<BattleMapDef> maps = BattleMapChoice.ListedMaps(_p.Content);
            // The count includes only installed maps that are switched on, so the warning below
            // shows whenever no usable map is left.
            int mapsOn = CreationMapsOn();
            GUI.Label(new Rect(area.x, area.y, area.width - 420f, 44f),
                "Field battles, bandit ambushes and hideout raids are fought on the maps switched on here, each where the ground suits it. Sieges, tournaments and town visits keep their own battlefields.", _small);
            if (IconButton(new Rect(area.xMax - 404f, area.y + 2f, 196f, 40f), UiIcon.Back, "Defaults",
                "Every map as it comes: all on but the simulation arenas.", true, false))
            {
                // A freshly constructed `CampaignSettings` supplies each map's default on/off
                // state, which is copied map by map onto the page's settings.
                CampaignSettings fresh = new CampaignSettings();
                foreach (BattleMapDef map in maps)
                    BattleMapChoice.Set(_newAdvanced, map, BattleMapChoice.IsOn(fresh, map));
            }
            if (IconButton(new Rect(area.xMax - 196f, area.y + 2f, 196f, 40f), UiIcon.Plus, "All on",
                "Switch every map on, the simulation arenas too.", true, false))
            {
                foreach (BattleMapDef map in maps)
                    BattleMapChoice.Set(_newAdvanced, map, true);
            }
            // Shown whenever no installed map is on; nothing here stops the player from leaving
            // the page.
            if (mapsOn == 0)
                GUI.Label(new Rect(area.x, area.y + 46f, area.width, 22f), "Switch on at least one map: there would be nowhere to fight.", _italic);

            // the groups in their set order, any others after them by name
            List<IGrouping<string, BattleMapDef>> groups = maps
                .GroupBy(m => BattleMapChoice.GroupOf(m))
                .OrderBy(g => Array.IndexOf(MapGroupOrder, g.Key) < 0 ? MapGroupOrder.Length : Array.IndexOf(MapGroupOrder, g.Key))
                .ThenBy(g => g.Key, StringComparer.Ordinal)
                .ToList();

            // The scroll view starts 72 px down, below the intro text and the warning line.
            Rect view = new Rect(area.x, area.y + 72f, area.width, area.height - 72f);
            float inner = view.width - 18f;
            // 18 px is kept for the scrollbar, and the rest splits into three columns with two 10
            // px gaps.
            float cardW = (inner - 20f) / 3f;
            // Each group takes a 40 px heading, 64 px per row of three cards and 8 px after. Seven
            // maps give 3 rows, so 40 + 192 + 8 = 240 px.
            float contentH = groups.Sum(g => 40f + Mathf.Ceil(g.Count() / 3f) * 64f + 8f);
            // The content rect is at least as tall as the view.
            _advancedMapScroll = GUI.BeginScrollView(view, _advancedMapScroll, new Rect(0f, 0f, inner, Math.Max(view.height, contentH)));
            float y = 0f;
            foreach (IGrouping<string, BattleMapDef> group in groups)
            {
                List<BattleMapDef> list = group.ToList();
                // Like the footer count on this page, a group's count leaves out maps that aren't
                // installed.
                int groupOn = list.Count(m => BattleMapChoice.IsOn(_newAdvanced, m) && MapInstalled(m));
                SectionLabel(new Rect(0f, y + 8f, inner - 260f, 22f), MapGroupName(group.Key) + " · " + groupOn + " of " + list.Count + " on");
                // The group's All on and All off buttons also switch the setting for maps that
                // aren't installed.
                if (Button(new Rect(inner - 252f, y + 4f, 120f, 30f), "All on", true, false))
                {
                    foreach (BattleMapDef map in list)
                        BattleMapChoice.Set(_newAdvanced, map, true);
                }
                if (Button(new Rect(inner - 124f, y + 4f, 120f, 30f), "All off", true, false))
                {
                    foreach (BattleMapDef map in list)
                        BattleMapChoice.Set(_newAdvanced, map, false);
                }
                y += 40f;
                for (int n = 0; n < list.Count; n++)
                {
                    // Card n goes in column n % 3 and row n / 3. Cards are 54 px high on a 64 px
                    // pitch, leaving a 10 px gap between rows.
                    Rect cell = new Rect(n % 3 * (cardW + 10f), y + n / 3 * 64f, cardW, 54f);
                    DrawAdvancedMapCard(cell, list[n]);
                }
                // Moves past the group's rows using the same sum as `contentH`, so the scroll
                // extent matches the drawn height.
                y += Mathf.Ceil(list.Count / 3f) * 64f + 8f;
            }
            GUI.EndScrollView();
        }

        /// <summary>A map group's heading.</summary>
        private static string MapGroupName(string group)
        {
            // Known group keys get a heading; any other key is shown as it stands.
            switch (group)
            {
                case "Bannerlord": return "The Bannerlord battlefield";
                case "TABS": return "TABS's own maps";
                case "Simulation": return "TABS's simulation arenas";
                case "Mods": return "Mods' battlefields";
                default: return group;
            }
        }

        /// <summary>One map's card: click to switch it on or off, unless it isn't installed.</summary>
        private void DrawAdvancedMapCard(Rect cell, BattleMapDef map)
        {
            // An uninstalled map is drawn as off even if the settings have it on.
            bool installed = MapInstalled(map);
            bool on = installed && BattleMapChoice.IsOn(_newAdvanced, map);
            Surface(cell, on);
            if (on) Fill(new Rect(cell.x + 2f, cell.y + 6f, 4f, cell.height - 12f), UiSkin.Vermilion);
            // Hover highlighting shows only while the GUI is enabled and the map is installed.
            bool hover = GUI.enabled && installed && cell.Contains(Event.current.mousePosition);
            string ground = MapGround(map);
            // The tooltip lists the name, any restrictions, the ground, and whether a click
            // switches the map on or off, or why it can't.
            string tip = map.Name + "\n" + (string.IsNullOrEmpty(map.Restrictions) ? "" : map.Restrictions + "\n")
                + "Where: " + ground + ".\n"
                + (!installed ? "Not in your copy of TABS, so it can't be used." : on ? "On. Click to leave it out." : "Off. Click to fight on it too.");
            // An invisible full-card button carries the tooltip and catches clicks. A click on an
            // uninstalled map is ignored.
            if (GUI.Button(cell, new GUIContent("", tip), GUIStyle.none) && installed)
            {
                PlayUi(UiSound.Click);
                BattleMapChoice.Set(_newAdvanced, map, !on);
            }
            Icon(new Rect(cell.x + 14f, cell.y + (cell.height - 22f) / 2f, 22f, 22f), on ? UiIcon.Checked : UiIcon.Unchecked,
                on || hover ? UiSkin.Vermilion : Muted);
            float x = cell.x + 48f;
            float width = cell.width - 58f;
            // Name and ground are fitted to the card width with the no-wrap styles, so long text
            // stays on one line.
            GUI.Label(new Rect(x, cell.y + 6f, width, 24f), FitLine(map.Name, _advancedLine, width), _advancedLine);
            GUI.Label(new Rect(x, cell.y + 29f, width, 20f),
                FitLine(installed ? TabsBannerlord.Plugin.ThemePanel.Calm(ground) : "Not in your copy of TABS", _advancedSmallLine, width), _advancedSmallLine);
        }

        /// <summary>Where a map is fought on, in words: its ground, or any ground when it suits most or none is given.</summary>
        private static string MapGround(BattleMapDef map)
        {
            // Maps in the Bannerlord group are described as fought anywhere, whatever biomes they
            // list.
            if (BattleMapChoice.GroupOf(map) == "Bannerlord")
                return "anywhere, built from the campaign map where the armies meet";
            // "mountain" becomes "mountains" for reading, and repeats are dropped after that.
            List<string> biomes = map.Biomes.Select(b => b == "mountain" ? "mountains" : b).Distinct().ToList();
            // Eight or more distinct biomes read as any ground, and so does a map with no biomes.
            if (biomes.Count >= 8) return "any ground";
            if (biomes.Count != 0) return string.Join(", ", biomes.ToArray());
            return "any ground";
        }
        #endregion
    }
}
