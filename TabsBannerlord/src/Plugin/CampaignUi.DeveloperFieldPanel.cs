/*
 * Draws the open-field battle test page of the developer tools and starts a test battle from it.
 * One DeveloperFieldSetup holds the site and both sides' troops, and it is kept on the host
 * CampaignUi in _fieldSetup. The host also keeps the troop count, the hour, the map-ground choice
 * and which view is open, so all of these outlast this panel object. DrawDeveloperFieldTab draws
 * the header and footer, and between them either the armies, through the siege panel's side
 * editors, or DrawBattlefield. DrawBattlefield's Amount and Toggle helpers write into the site's
 * fields by ref. The fight button hands the plugin a copy of the setup that carries the normalized
 * site.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Diagnostics;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    // The open-field developer tab: pick a built battlefield - ground, region, river, hill, shore,
    // village, camp and the rest - and fight on it. Its own class, as the other developer pages
    // are.
    internal sealed class DeveloperFieldPanel
    {
        /// <summary>
        /// The host that owns every style, helper and piece of state this panel reads or writes.
        /// </summary>
        private readonly CampaignUi Ui;

        internal DeveloperFieldPanel(CampaignUi host)
        {
            Ui = host;
        }

        /// <summary>
        /// Shorthands onto the host, so the drawing code below reads the same as it would inside
        /// CampaignUi.
        /// </summary>
        private BannerlordPlugin _p => Ui._p;
        private GUIStyle _small => Ui._small;
        private GUIStyle _muted => Ui._muted;
        private GUIStyle _heading => Ui._heading;
        private GUIStyle _label => Ui._label;

        // One battlefield on the table: the site being built and the troops each side brings.
        // Changing Mix size refills both sides with their usual mix.
        internal DeveloperFieldSetup Setup
        {
            get
            {
                // The setup is built on first read from the content and the current troop count.
                // It is then kept on the host, so edits survive closing and reopening the page.
                if (Ui._fieldSetup == null)
                {
                    Ui._fieldSetup = DeveloperFieldScenario.DefaultSetup(_p.Content, Ui._developerTroops);
                }
                return Ui._fieldSetup;
            }
        }

        internal bool DrawDeveloperFieldTab(Rect r)
        {
            DeveloperFieldSetup setup = Setup;
            // The side editors and the mix refill below both use this list. With no clans nothing
            // can be set up, so only a note is drawn, and false tells the caller that no battle
            // began.
            List<ClanStartDef> clans = DeveloperSiegeScenario.Clans(_p.Content);
            if (clans.Count == 0)
            {
                GUI.Label(new Rect(r.x, r.y, r.width, 40f), "The continent scenario is unavailable, so there are no clans to test with.", _muted);
                return false;
            }
            // Both side buttons write setup.Defend, and each is lit from its own reading of it, so
            // exactly one shows as selected.
            if (Ui.TabButton(new Rect(r.x, r.y, 170f, 36f), UiIcon.Sword, "You attack", "You start at the south end and advance; the enemy lord holds the north (with the village or camp, if any).", true, !setup.Defend))
            {
                setup.Defend = false;
            }
            if (Ui.TabButton(new Rect(r.x + 178f, r.y, 170f, 36f), UiIcon.Shield, "You defend", "The enemy lord attacks from the south; you hold the north end (with the village or camp, if any).", true, setup.Defend))
            {
                setup.Defend = true;
            }
            // _fieldArmiesView lives on the host and picks which body the table below draws.
            if (Ui.TabButton(new Rect(r.x + 400f, r.y, 170f, 36f), UiIcon.Map, "Battlefield", "The ground, region and features.", true, !Ui._fieldArmiesView))
            {
                Ui._fieldArmiesView = false;
            }
            if (Ui.TabButton(new Rect(r.x + 578f, r.y, 170f, 36f), UiIcon.Party, "Armies", "Both sides' clans and troops.", true, Ui._fieldArmiesView))
            {
                Ui._fieldArmiesView = true;
            }
            // Normalized() gives the site as it will be fought. The name and seed shown here
            // belong to this same value, which the fight button passes on.
            FieldSite site = setup.Site.Normalized();
            Ui.IconValue(new Rect(r.x + 770f, r.y + 6f, r.width - 770f, 26f), UiIcon.Flag, site.Name + " · seed " + site.Seed,
                "The battlefield's name as the battle will show it, and the seed that places its trees, rocks, river bends and houses.", Ui.Muted);

            float tableY = r.y + 50f;
            // The table takes the rect less the 50 px header above and the 76 px footer strip
            // below.
            float tableH = r.height - 50f - 76f;
            if (Ui._fieldArmiesView)
            {
                // The siege panel's unit browser needs a DeveloperSiegeSetup, so a throwaway one
                // is made each frame. It points at this setup's own two side objects, not copies
                // of them.
                DeveloperSiegeSetup troopView = new DeveloperSiegeSetup { Player = setup.Player, Enemy = setup.Enemy };
                Ui.DeveloperSiegePanel.DrawSiegeTestSide(new Rect(r.x, tableY, 372f, tableH), 0, setup.Player, clans, true);
                Ui.DeveloperSiegePanel.DrawSiegeTestSide(new Rect(r.x + 384f, tableY, 372f, tableH), 1, setup.Enemy, clans, true);
                Ui.DeveloperSiegePanel.DrawSiegeUnitBrowser(new Rect(r.x + 768f, tableY, r.width - 768f, tableH), troopView);
            }
            else
            {
                DrawBattlefield(new Rect(r.x, tableY, r.width, tableH), setup);
            }

            float lower = r.yMax - 64f;
            Ui.SectionLabel(new Rect(r.x, lower - 2f, 120f, 18f), "Mix size");
            // Mix size choices. The lit button is the one equal to the host's _developerTroops.
            int[] sizes = { 20, 50, 100 };
            for (int i = 0; i < sizes.Length; i++)
            {
                // Button i sits 66·i px in, so the 100 button starts at 132 px.
                if (Ui.Button(new Rect(r.x + i * 66, lower + 20f, 60f, 34f), sizes[i].ToString(), true, Ui._developerTroops == sizes[i]))
                {
                    Ui._developerTroops = sizes[i];
                    // Refill both sides to their clans' usual mix at the chosen size, as the siege
                    // test does: a recommendation to fetch in the editors, not a cap.
                    foreach (DeveloperSiegeSide side in new[] { setup.Player, setup.Enemy })
                    {
                        // A side whose clan id matches no clan in the list keeps the troops it
                        // had.
                        ClanStartDef clan = clans.FirstOrDefault(c => c.Id == side.ClanId);
                        if (clan != null)
                        {
                            side.Troops = DeveloperSiegeScenario.FactionMix(_p.Content, clan.Culture, sizes[i], 1);
                        }
                    }
                }
            }
            Ui.Hint(new Rect(r.x, lower + 20f, 192f, 34f), "Refill both sides with their clans' usual mix of this many troops, counting the commander (three quarters infantry, a quarter archers).");
            GUI.Label(new Rect(r.x + 212f, lower + 18f, 220f, 40f), "F9 · End battle test\nF8 · Back here afterwards", _muted);
            // The fight button needs all four of these, plus an empty setup reason.
            bool canFight = _p.CfgDeveloperTools.Value && _p.Enabled && TabsAdapter.DatabaseReady && _p.DeveloperSceneReady;
            // An empty string means the setup can be fought. Any text both disables the fight
            // button and becomes its tooltip.
            string reason = DeveloperFieldScenario.SetupReason(_p.Content, setup);
            // The note shows the first blocking message in the order written. It falls back to the
            // setup reason and then to the plugin's last notice, or an empty string when there is
            // none.
            string fightNote = !_p.CfgDeveloperTools.Value ? "Developer tools are disabled in the plugin settings."
                : !TabsAdapter.DatabaseReady ? "Waiting for the TABS unit database…"
                : !_p.DeveloperSceneReady ? "Waiting for TABS to return to the main menu…"
                : reason.Length > 0 ? reason
                : _p.Notice ?? "";
            GUI.Label(new Rect(r.x + 440f, lower + 14f, r.width - 440f - 300f, 48f), fightNote, _small);
            if (Ui.IconButton(new Rect(r.xMax - 290f, lower + 12f, 290f, 46f), UiIcon.Flag, "Fight on this battlefield",
                reason.Length > 0 ? reason : "A disposable battle on " + site.Name + ". Your campaign and saves stay unchanged.",
                canFight && reason.Length == 0, true))
            {
                // The battle gets a copy carrying the normalized site. The page's own setup keeps
                // the raw choices so editing can go on.
                DeveloperFieldSetup fight = setup.Copy();
                fight.Site = site;
                // StartDeveloperField returns true only when the battle started. Returning true
                // then lets DeveloperPanel stop drawing this frame; on false the page simply
                // stays.
                if (_p.StartDeveloperField(fight, Ui._fieldHour))
                {
                    return true;
                }
            }
            return false;
        }

        // The battlefield builder: ground, colours, amounts and seed on the left; features, time of
        // day and a summary of the battlefield these choices build on the right.
        private static readonly string[] GroundNames = { "Grass", "Snow", "Desert", "Marsh", "Ash" };
        /// <summary>
        /// These are display names by index: GroundNames parallels DeveloperFieldScenario.Grounds
        /// and FlavorNames parallels Flavors. TimeHours gives the hour for the TimeNames entry at
        /// the same index, so Dusk is 19.
        /// </summary>
        private static readonly string[] FlavorNames = { "None", "Golden", "Autumn", "Blossom", "Volcanic" };
        private static readonly string[] TimeNames = { "Dawn", "Day", "Dusk", "Night" };
        private static readonly int[] TimeHours = { 6, 12, 19, 23 };

        private void DrawBattlefield(Rect r, DeveloperFieldSetup setup)
        {
            // The controls edit the raw stored site, and the summary at the bottom normalizes it
            // only for display.
            FieldSite s = setup.Site;
            Rect left = new Rect(r.x, r.y, 560f, r.height);
            Ui.Surface(left, false);
            float x = left.x + 14f;
            float y = left.y + 10f;
            // The inner width leaves a 14 px margin on each side.
            float iw = left.width - 28f;

            Ui.SectionLabel(new Rect(x, y, iw, 18f), "Ground");
            y += 22f;
            for (int i = 0; i < GroundNames.Length; i++)
            {
                // Button i selects Grounds[i], so GroundNames must list the same grounds in the
                // same order.
                if (Ui.Button(new Rect(x + i * 104, y, 98f, 28f), GroundNames[i], true, s.Ground == DeveloperFieldScenario.Grounds[i]))
                {
                    s.Ground = DeveloperFieldScenario.Grounds[i];
                }
            }
            y += 38f;
            Ui.SectionLabel(new Rect(x, y, iw, 18f), "Region colours");
            Ui.Hint(new Rect(x, y, iw, 18f), "Golden grass, autumn woods, cherry blossom or volcanic ash, as in the continent's regions.");
            y += 22f;
            for (int i = 0; i < FlavorNames.Length; i++)
            {
                // A null Flavor compares as an empty string here.
                if (Ui.Button(new Rect(x + i * 104, y, 98f, 28f), FlavorNames[i], true, (s.Flavor ?? "") == DeveloperFieldScenario.Flavors[i]))
                {
                    s.Flavor = DeveloperFieldScenario.Flavors[i];
                }
            }
            y += 42f;
            // Each Amount call returns the y under its row, so these three rows stack 32 px apart.
            y = Amount(x, y, iw, "Hills", "How rolling the ground is (the deployment strips stay gentler).", ref s.Relief);
            y = Amount(x, y, iw, "Woods", "How thick the woods are on the flanks and around the field.", ref s.Trees);
            y = Amount(x, y, iw, "Rocks", "How many boulders stand on the flanks.", ref s.Rocks);
            y += 6f;
            Ui.SectionLabel(new Rect(x, y, iw, 18f), "Seed");
            Ui.Hint(new Rect(x, y, iw, 18f), "Places the trees, rocks, river bends, hill and houses. The same seed and choices always build the same battlefield.");
            if (Ui.Button(new Rect(x + 120f, y - 4f, 34f, 26f), "-", true, false))
            {
                // The seed never goes below zero.
                s.Seed = Math.Max(0, s.Seed - 1);
            }
            GUI.Label(new Rect(x + 160f, y - 4f, 80f, 26f), s.Seed.ToString(), _label);
            if (Ui.Button(new Rect(x + 240f, y - 4f, 34f, 26f), "+", true, false))
            {
                s.Seed += 1;
            }
            if (Ui.Button(new Rect(x + 284f, y - 4f, 120f, 26f), "New seed", true, false))
            {
                // Range with int bounds excludes the upper one, so a new seed runs from 0 to
                // 99999.
                s.Seed = UnityEngine.Random.Range(0, 100000);
            }
            y += 34f;
            Ui.Divider(x, y, iw);
            y += 10f;
            Ui.SectionLabel(new Rect(x, y, iw, 18f), "Roll a battlefield");
            y += 22f;
            if (Ui.IconButton(new Rect(x, y, 170f, 30f), UiIcon.Help, "Random", "Every choice rolled at random.", true, false))
            {
                // This replaces the whole site and discards every choice made on this page.
                setup.Site = DeveloperFieldScenario.RandomSite(UnityEngine.Random.Range(0, int.MaxValue));
            }
            GUI.Label(new Rect(x + 184f, y + 4f, iw - 184f, 22f), "or read one from a real place on the continent:", _small);
            y += 36f;
            for (int i = 0; i < MapGroundNames.Length; i++)
            {
                // Five buttons per row: i % 5 is the column and i / 5 the row, so Desert (i = 7)
                // sits in column 2 of row 1.
                Rect b = new Rect(x + (i % 5) * 104, y + (i / 5) * 32, 98f, 28f);
                if (Ui.Button(b, MapGroundNames[i], true, Ui._fieldMapGround == i))
                {
                    Ui._fieldMapGround = i;
                }
                Ui.Hint(b, "Pick a spot of " + MapGroundNames[i].ToLowerInvariant() + " on the map for \"From the map\".");
            }
            // This skips two rows of 32 px plus a gap, enough for the ten map-ground buttons.
            y += 68f;
            if (Ui.IconButton(new Rect(x, y, 240f, 30f), UiIcon.Map, "From the map",
                "A random spot of the chosen ground on a continent, read the way a campaign battle there would be (its river, road, woods, hills, shore and region).", true, false))
            {
                try
                {
                    // The encounter kind follows the current features: a village reads as a
                    // settlement defence, otherwise a camp reads as a hideout raid, otherwise as a
                    // field battle.
                    setup.Site = DeveloperFieldScenario.SiteFromMap(_p.Content, DeveloperFieldScenario.MapGrounds[Ui._fieldMapGround],
                        UnityEngine.Random.Range(0, 100000),
                        s.Village ? EncounterKind.SettlementDefense : s.Camp ? EncounterKind.HideoutRaid : EncounterKind.FieldBattle);
                    _p.Notice = "Read from the map: " + setup.Site.Name + ".";
                }
                catch (Exception e)
                {
                    // On failure setup.Site is left as it was and the message goes to the plugin's
                    // notice.
                    _p.Notice = "Could not read a battlefield from the map: " + e.Message;
                }
            }

            // Features, on the right.
            Rect right = new Rect(left.xMax + 12f, r.y, r.width - left.width - 12f, r.height);
            Ui.Surface(right, false);
            x = right.x + 14f;
            y = right.y + 10f;
            iw = right.width - 28f;
            Ui.SectionLabel(new Rect(x, y, iw, 18f), "Features");
            y += 24f;
            // The width is split into three columns with two 6 px gaps.
            float half = (iw - 12f) / 3f;
            Toggle(new Rect(x, y, half, 28f), "River", "A river across the middle of the field. Its channel is too deep to cross except at the bridge or ford.", ref s.River);
            // Bridge and Ford can be toggled only with a river, and Hill and Shore only without
            // one. A disabled toggle keeps its stored value but is drawn unlit.
            Toggle(new Rect(x + half + 6f, y, half, 28f), "Bridge", "A timber bridge (stone where people build in stone) on the road.", ref s.Bridge, s.River);
            Toggle(new Rect(x + 2f * (half + 6f), y, half, 28f), "Ford", "A shallow, walkable ford away from the bridge.", ref s.Ford, s.River);
            y += 34f;
            Toggle(new Rect(x, y, half, 28f), "Road", "A dirt road from end to end (over the bridge, if there is one).", ref s.Road);
            Toggle(new Rect(x + half + 6f, y, half, 28f), "Hill", "A hill on a flank or a low rise in the middle (not with a river).", ref s.Hill, !s.River);
            Toggle(new Rect(x + 2f * (half + 6f), y, half, 28f), "Shore", "A beach and the sea along one flank (not with a river).", ref s.Coast, !s.River);
            y += 34f;
            Toggle(new Rect(x, y, half, 28f), "Village", "Houses, crop fields and fences at the north end and on the flanks, as in a village raid.", ref s.Village);
            // Village and camp exclude each other, and the one clicked last wins. Turning Camp on
            // clears Village after Camp's toggle. Turning Village on clears Camp before Camp's
            // button is drawn.
            if (s.Village)
            {
                s.Camp = false;
            }
            Toggle(new Rect(x + half + 6f, y, half, 28f), "Outlaw camp", "Tents, stakes, a fire and a banner at the north end, as in a hideout raid.", ref s.Camp);
            if (s.Camp)
            {
                s.Village = false;
            }
            // Ruins can be toggled only when there is neither a village nor a camp.
            Toggle(new Rect(x + 2f * (half + 6f), y, half, 28f), "Ruins", "Broken stone walls on one flank (not with a village or camp).", ref s.Ruins, !s.Village && !s.Camp);
            y += 34f;
            Toggle(new Rect(x, y, half, 28f), "Stone houses", "Stone and plaster houses and a stone bridge; off, timber cabins and a log bridge.", ref s.StoneBuildings);
            y += 40f;
            GUI.Label(new Rect(x, y, 90f, 26f), "Hill on the", _small);
            string[] hillSides = { "left", "middle", "right" };
            for (int i = 0; i < 3; i++)
            {
                // i − 1 maps left, middle and right to HillSide −1, 0 and 1. These buttons respond
                // only while Hill is on.
                if (Ui.Button(new Rect(x + 96f + i * 74, y, 70f, 26f), hillSides[i], s.Hill, s.HillSide == i - 1))
                {
                    s.HillSide = i - 1;
                }
            }
            y += 32f;
            GUI.Label(new Rect(x, y, 90f, 26f), "Sea on the", _small);
            string[] coastSides = { "left", "right" };
            for (int i = 0; i < 2; i++)
            {
                // CoastSide is −1 for left and 1 for right. Middle is never offered.
                if (Ui.Button(new Rect(x + 96f + i * 74, y, 70f, 26f), coastSides[i], s.Coast, s.CoastSide == (i == 0 ? -1 : 1)))
                {
                    s.CoastSide = i == 0 ? -1 : 1;
                }
            }
            y += 32f;
            GUI.Label(new Rect(x, y, 90f, 26f), "Time of day", _small);
            Ui.Hint(new Rect(x, y, 90f, 26f), "The hour the test is fought at: dawn (06:00) and dusk (19:00) have a low, warm sun; night (23:00) is moonlit, with lamps at the houses and the camp fire. Campaign battles use the campaign clock.");
            for (int i = 0; i < TimeNames.Length; i++)
            {
                if (Ui.Button(new Rect(x + 96f + i * 74, y, 70f, 26f), TimeNames[i], true, Ui._fieldHour == TimeHours[i]))
                {
                    Ui._fieldHour = TimeHours[i];
                }
            }
            y += 40f;

            Ui.Divider(x, y, iw);
            y += 10f;
            // The heading and summary describe the normalized site, the same one the fight button
            // would send.
            FieldSite shown = s.Normalized();
            GUI.Label(new Rect(x, y, iw, 28f), shown.Name, _heading);
            y += 30f;
            // IndexOf maps the stored ground back through Grounds to its display name.
            List<string> summary = new List<string> { GroundNames[Array.IndexOf(DeveloperFieldScenario.Grounds, shown.Ground)].ToLowerInvariant() + " ground" };
            if (shown.Flavor.Length > 0)
            {
                summary.Add(FlavorNames[Array.IndexOf(DeveloperFieldScenario.Flavors, shown.Flavor)].ToLowerInvariant() + " colours");
            }
            summary.Add("hills " + Percent(shown.Relief) + ", woods " + Percent(shown.Trees) + ", rocks " + Percent(shown.Rocks));
            if (shown.River)
            {
                // With a river the text names the bridge and the ford together, or just the
                // bridge, or otherwise "a ford".
                summary.Add("river with " + (shown.Bridge && shown.Ford ? "a bridge and a ford" : shown.Bridge ? "a bridge" : "a ford"));
            }
            if (shown.Road)
            {
                summary.Add("road");
            }
            if (shown.Hill)
            {
                summary.Add(shown.HillSide == 0 ? "a rise in the middle" : "a hill on the " + (shown.HillSide < 0 ? "left" : "right"));
            }
            if (shown.Coast)
            {
                summary.Add("sea on the " + (shown.CoastSide < 0 ? "left" : "right"));
            }
            if (shown.Village)
            {
                summary.Add((shown.StoneBuildings ? "stone" : "timber") + " village");
            }
            if (shown.Camp)
            {
                summary.Add("outlaw camp");
            }
            if (shown.Ruins)
            {
                summary.Add("ruins");
            }
            // An hour missing from TimeHours falls back to the first name, while the printed hour
            // is still the real one, so 15 would read "dawn (15:00)".
            summary.Add(TimeNames[Math.Max(0, Array.IndexOf(TimeHours, Ui._fieldHour))].ToLowerInvariant() + " (" + Ui._fieldHour.ToString("00") + ":00)");
            GUI.Label(new Rect(x, y, iw, 60f), string.Join(" · ", summary.ToArray()) + ".", _small);
            y += 64f;
            GUI.Label(new Rect(x, y, iw, right.yMax - y - 8f),
                "Check: deploying on the ground; units going round trees, rocks and houses; crossing at the bridge and ford and not wading into the channel; the hill and shore edges; frame rate with large armies. The log (BepInEx\\LogOutput.log) has the build report: triangles, obstacles and walkable path nodes.", _muted);
        }

        // One labelled percentage with a bar and steppers; returns the y under it.
        private float Amount(float x, float y, float w, string label, string tip, ref double value)
        {
            GUI.Label(new Rect(x, y, 90f, 26f), label, _label);
            Ui.Hint(new Rect(x, y, 90f, 26f), tip);
            // The minus button is enabled only above 0, and the plus button only below 1.
            if (Ui.Button(new Rect(x + 96f, y, 34f, 26f), "-", value > 0, false))
            {
                // Steps are 0.1, rounded to one decimal so repeated steps don't drift. For
                // example, 0.7 + 0.1 comes out as exactly 0.8 rather than 0.7999…, and the result
                // is clamped to 0..1.
                value = Math.Max(0, Math.Round(value - 0.1, 1));
            }
            Rect barR = new Rect(x + 136f, y + 8f, 280f, 10f);
            Ui.Fill(barR, new Color(Ui.Muted.r, Ui.Muted.g, Ui.Muted.b, 0.25f));
            // The brass fill covers the value's share of the 280 px bar, clamped to 0..1, so 0.8
            // fills 224 px.
            Ui.Fill(new Rect(barR.x, barR.y, barR.width * (float)Math.Max(0, Math.Min(1, value)), barR.height), Ui.Brass);
            if (Ui.Button(new Rect(x + 422f, y, 34f, 26f), "+", value < 1, false))
            {
                value = Math.Min(1, Math.Round(value + 0.1, 1));
            }
            GUI.Label(new Rect(x + 462f, y, 70f, 26f), Percent(value), _small);
            return y + 32f;
        }

        /// <summary>
        /// Each click flips the flag. The button shows as lit only while it is both on and enabled.
        /// </summary>
        private void Toggle(Rect r, string label, string tip, ref bool value, bool enabled = true)
        {
            if (Ui.Button(r, label, enabled, value && enabled))
            {
                value = !value;
            }
            Ui.Hint(r, tip);
        }

        private static string Percent(double v)
        {
            // Rounds to a whole percent, so 0.8 shows "80%".
            return Math.Round(v * 100).ToString() + "%";
        }

        // Ground and dressing buttons also read a spot of ground off the continent, so a
        // developer can use the colours and look of the place without walking to it.
        private static readonly string[] MapGroundNames = { "Plains", "Forest", "Hills", "River", "Bridge", "Road", "Snow", "Desert", "Marsh", "Shore" };
    }
}
