/*
 * Draws the developer siege-test screen with Unity's immediate-mode GUI and edits a draft roster
 * that the host window owns. DrawDeveloperSiegeTab lays out the mode tabs, the fortress line, one
 * panel per side, a unit browser and a footer, and starts the test from that footer. Both side
 * panels and the browser change the same DeveloperSiegeSetup through Adjust, which caps a side at
 * 200 troops. Scroll positions, the selected mode, the browser culture, the mix size, the hour and
 * cached styles all live on the CampaignUi host. The panel reads them through read-only forwarding
 * properties and writes them back through the host directly.
 */
namespace TabsBannerlord.Plugin;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Diagnostics;

/// <summary>
/// The developer siege-test screen: its layout and its roster editing.
/// Reaches the host window's styles, colours and session state through
/// <see cref="Ui"/> — a window-scoped object.
/// </summary>
internal sealed class DeveloperSiegePanel
{
    /// <summary>
    /// The host window that every forwarding property below reads from. Because those properties
    /// have no setters, every change of state goes through this reference (for example
    /// this.Ui._siegeMode).
    /// </summary>
    private readonly CampaignUi Ui;

    internal DeveloperSiegePanel(CampaignUi host)
    {
        this.Ui = host;
    }

    private int _developerTroops => this.Ui._developerTroops;

    private GUIStyle _heading => this.Ui._heading;

    private GUIStyle _iconText => this.Ui._iconText;

    private GUIStyle _label => this.Ui._label;

    private GUIStyle _muted => this.Ui._muted;

    private BannerlordPlugin _p => this.Ui._p;

    private string _siegeBrowserCulture => this.Ui._siegeBrowserCulture;

    /// <summary>
    /// One scroll position per side, indexed 0 for the player and 1 for the enemy. Assigning an
    /// element writes into the host's own array, so the position persists between frames.
    /// </summary>
    private Vector2[] _siegeClanScroll => this.Ui._siegeClanScroll;

    private GUIStyle _siegeCount => this.Ui._siegeCount;

    private CampaignUi.SiegeTestMode _siegeMode => this.Ui._siegeMode;

    private Vector2[] _siegeRosterScroll => this.Ui._siegeRosterScroll;

    private DeveloperSiegeSetup _siegeSetup => this.Ui._siegeSetup;

    private GUIStyle _small => this.Ui._small;

    /// <summary>
    /// The draft roster for the siege test; created on first use from the
    /// default setup.
    /// </summary>
    internal DeveloperSiegeSetup SiegeSetup
    {
        get
        {
            // The setup is created lazily on the host field, because this class's property is
            // read-only. Later reads reuse that object, so roster edits survive across frames.
            if (this._siegeSetup == null)
            {
                this.Ui._siegeSetup = DeveloperSiegeScenario.DefaultSetup(this._p.Content, false, 20, 771, false);
            }
            // Defend and CampOnly are recomputed from the selected tab on every read, so they
            // always follow the current mode. In Attack mode both are false.
            this._siegeSetup.Defend = this._siegeMode == CampaignUi.SiegeTestMode.Defend;
            this._siegeSetup.CampOnly = this._siegeMode == CampaignUi.SiegeTestMode.Camp;
            return this._siegeSetup;
        }
    }

    /// <summary>
    /// Called on each GUI pass. Returns true only on the frame the start button is clicked and the
    /// plugin accepts the siege; otherwise it returns false, including when no clans exist.
    /// </summary>
    internal bool DrawDeveloperSiegeTab(Rect r)
    {
        DeveloperSiegeSetup setup = this.SiegeSetup;
        List<ClanStartDef> clans = DeveloperSiegeScenario.Clans(this._p.Content);
        // Without clans there is nothing to pick, so only the message is drawn and the rest of the
        // layout is skipped.
        if (clans.Count == 0)
        {
            GUI.Label(new Rect(r.x, r.y, r.width, 40f), "The continent scenario is unavailable, so there are no clans to test with.", this._muted);
            return false;
        }
        string[] labels =
        {
            "Attack fortress",
            "Defend fortress",
            "Construction camp"
        };
        UiIcon[] icons =
        {
            UiIcon.Sword,
            UiIcon.Shield,
            UiIcon.Engineering
        };
        string[] notes =
        {
            "You attack the enemy clan's fortress: a prepared assault with one breach, one deployed tower and a ram.",
            "The enemy clan besieges your clan's fortress. You start positioning in the courtyard; their infantry work the ram.",
            "A prepared camp before the enemy clan's fortress with intact walls. Build engines, advance the map clock, then assault. F8 returns here."
        };
        // The loop index doubles as the SiegeTestMode value, so labels, icons and notes must stay
        // in the enum's numeric order. Tabs sit 214 px apart, so the third ends at 2*214+204 = 632
        // px, just before the fortress line at 660.
        for (int i = 0; i < labels.Length; i++)
        {
            if (this.Ui.TabButton(new Rect(r.x + (float)(i * 214), r.y, 204f, 36f), icons[i], labels[i], notes[i], true, (int)this._siegeMode == i))
            {
                this.Ui._siegeMode = (CampaignUi.SiegeTestMode)i;
            }
        }
        this.DrawSiegeFortressLine(new Rect(r.x + 660f, r.y + 6f, r.width - 660f, 26f), setup, clans);
        // Three columns share the area below the tabs: two 372 px side panels at x and x+384, and
        // the browser from x+768 to the right edge. The height leaves 50 px above for the tabs and
        // 76 px below for the footer.
        float top = r.y + 50f;
        float height = r.height - 50f - 76f;
        this.DrawSiegeTestSide(new Rect(r.x, top, 372f, height), 0, setup.Player, clans);
        this.DrawSiegeTestSide(new Rect(r.x + 384f, top, 372f, height), 1, setup.Enemy, clans);
        this.DrawSiegeUnitBrowser(new Rect(r.x + 768f, top, r.width - 768f, height), setup);
        float footY = r.yMax - 64f;
        this.Ui.SectionLabel(new Rect(r.x, footY - 2f, 120f, 18f), "Mix size");
        // Choosing a size only stores it on the host. The Mix button in each side panel uses it
        // later.
        int[] sizes =
        {
            20,
            50,
            100
        };
        for (int i = 0; i < sizes.Length; i++)
        {
            if (this.Ui.Button(new Rect(r.x + (float)(i * 66), footY + 20f, 60f, 34f), sizes[i].ToString(), true, this._developerTroops == sizes[i]))
            {
                this.Ui._developerTroops = sizes[i];
            }
        }
        this.Ui.Hint(new Rect(r.x, footY + 20f, 192f, 34f), "How many troops a faction mix puts on a side: three quarters infantry and a quarter archers.");
        GUI.Label(new Rect(r.x + 212f, footY + 18f, 220f, 40f), "F8 · Camp tools\nF9 · End battle test", this._muted);
        string[] hourNames =
        {
            "Dawn",
            "Day",
            "Dusk",
            "Night"
        };
        // Parallel to hourNames. A time button is highlighted only when the stored hour equals one
        // of these values exactly.
        int[] hours =
        {
            6,
            12,
            19,
            23
        };
        this.Ui.SectionLabel(new Rect(r.x + 440f, footY - 2f, 160f, 18f), "Time of day");
        for (int i = 0; i < hourNames.Length; i++)
        {
            if (this.Ui.Button(new Rect(r.x + 440f + (float)(i * 66), footY + 20f, 60f, 34f), hourNames[i], true, this.Ui._siegeHour == hours[i]))
            {
                this.Ui._siegeHour = hours[i];
            }
        }
        this.Ui.Hint(new Rect(r.x + 440f, footY + 20f, 258f, 34f), "The hour the test is fought at: dawn (06:00) and dusk (19:00) have a low, warm sun; night (23:00) is moonlit, with torches on the gate, towers and stairs. Campaign sieges use the campaign clock.");
        // Starting requires developer tools, the plugin being enabled, the TABS database being
        // ready and the developer scene being ready.
        bool ready = this._p.CfgDeveloperTools.Value && this._p.Enabled && TabsAdapter.DatabaseReady && this._p.DeveloperSceneReady;
        string reason = DeveloperSiegeScenario.SetupReason(this._p.Content, setup);
        // The footer shows the first blocker in this order: tools off, database, scene, then the
        // setup's own reason, then the plugin notice. If none apply, it is empty.
        string footer = !this._p.CfgDeveloperTools.Value ? "Developer tools are disabled in the plugin settings." : !TabsAdapter.DatabaseReady ? "Waiting for the TABS unit database…" : !this._p.DeveloperSceneReady ? "Waiting for TABS to return to the main menu…" : reason.Length > 0 ? reason : this._p.Notice ?? "";
        GUI.Label(new Rect(r.x + 716f, footY + 14f, r.width - 716f - 300f, 48f), footer, this._small);
        // The button is enabled only when ready and the setup reason is empty; its tooltip shows
        // that reason, or otherwise the mode's note. Because && short-circuits,
        // StartDeveloperSiege runs only on a click, and it receives setup.Copy() with the chosen
        // hour.
        if (this.Ui.IconButton(new Rect(r.xMax - 290f, footY + 12f, 290f, 46f), icons[(int)this._siegeMode], "Start " + labels[(int)this._siegeMode].ToLowerInvariant(), reason.Length > 0 ? reason : notes[(int)this._siegeMode], ready && reason.Length == 0) && this._p.StartDeveloperSiege(setup.Copy(), this.Ui._siegeHour))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// The fortress belongs to the player's clan when defending and to the enemy clan otherwise. If
    /// either the clan or its fortress location cannot be found, nothing is drawn.
    /// </summary>
    internal void DrawSiegeFortressLine(Rect r, DeveloperSiegeSetup setup, List<ClanStartDef> clans)
    {
        string holderId = setup.Defend ? setup.Player.ClanId : setup.Enemy.ClanId;
        ClanStartDef holder = clans.FirstOrDefault((ClanStartDef c) => c.Id == holderId);
        string fortId = DeveloperSiegeScenario.FortressOf(this._p.Content, holderId);
        LocationDef fort = this._p.Content.World("world.continent").Locations.FirstOrDefault((LocationDef l) => l.Id == fortId);
        if (holder == null || fort == null)
        {
            return;
        }
        // The location's own culture takes priority over the clan's. For example, a location with
        // culture "viking" reads "log fort in snow", "tribal" reads "log fort", and any other
        // value reads "stone castle".
        string culture = string.IsNullOrEmpty(fort.Culture) ? holder.Culture : fort.Culture;
        string kind = ((culture == "viking") ? "log fort in snow" : ((culture == "tribal") ? "log fort" : "stone castle"));
        string label = fort.Name + " · " + kind;
        this.Ui.IconValue(r, fort.Type == SettlementType.Castle ? UiIcon.Castle : UiIcon.Fort, label, (setup.Defend ? "Your clan holds " : holder.Name + " holds ") + fort.Name + " (" + fort.Type.ToString().ToLowerInvariant() + ").\nThe fortress's culture sets the battle's fortress: Viking and Tribal clans hold log forts, Viking in snow; everyone else holds a stone castle.", this.Ui.Muted);
    }

    /// <summary>
    /// index selects the player side (0) or the enemy side (1), both for wording and for the scroll
    /// slot. field only changes the hints and the lord suffix, and the tab passes the default
    /// false.
    /// </summary>
    internal void DrawSiegeTestSide(Rect r, int index, DeveloperSiegeSide side, List<ClanStartDef> clans, bool field = false)
    {
        this.Ui.Surface(r);
        float x = r.x + 12f;
        float width = r.width - 24f;
        ClanStartDef clan = clans.FirstOrDefault((ClanStartDef c) => c.Id == side.ClanId);
        this.Ui.SectionLabel(new Rect(x, r.y + 10f, width, 18f), (index == 0) ? "Your side" : "Enemy side");
        this.Ui.Fill(new Rect(x, r.y + 34f, 22f, 22f), (clan == null) ? this.Ui.Muted : this.Ui.CachedHex(clan.Color));
        GUI.Label(new Rect(x + 30f, r.y + 30f, width - 30f, 28f), clan?.Name ?? "Choose a clan", this._heading);
        CultureDef culture = ((clan == null) ? null : this._p.Content.Cultures.Get(clan.Culture));
        GUI.Label(new Rect(x + 30f, r.y + 56f, width - 30f, 20f), (culture == null) ? "" : culture.Name, this._small);
        Rect list = new Rect(x, r.y + 82f, width, 132f);
        // Clans are grouped by kingdom in order of first appearance, so each kingdom heading comes
        // before its own clans.
        List<IGrouping<string, ClanStartDef>> realms = clans.GroupBy((ClanStartDef c) => c.Kingdom).ToList();
        ScenarioDef continent = this._p.Content.Scenarios.Get("scenario.continent");
        // Each kingdom takes a 22 px header plus 22 px per clan. For example, two kingdoms of
        // three clans each give (4+4)*22 = 176 px, scrolled inside the 132 px list.
        float rowsHeight = realms.Sum((IGrouping<string, ClanStartDef> g) => g.Count() + 1) * 22;
        float rowWidth = list.width - 18f;
        this._siegeClanScroll[index] = GUI.BeginScrollView(list, this._siegeClanScroll[index], new Rect(0f, 0f, rowWidth, rowsHeight));
        float ry = 0f;
        foreach (IGrouping<string, ClanStartDef> realm in realms)
        {
            CampaignUi ui = this.Ui;
            Rect r2 = new Rect(2f, ry + 3f, rowWidth, 18f);
            // The heading uses the kingdom's name from the continent scenario and falls back to
            // the raw key when the scenario or kingdom is missing.
            string? name = continent?.Kingdoms.FirstOrDefault((KingdomStartDef k) => k.Id == realm.Key)?.Name;
            ui.SectionLabel(r2, name ?? realm.Key);
            ry += 22f;
            foreach (ClanStartDef c2 in realm)
            {
                Rect rowRect = new Rect(0f, ry, rowWidth, 22f);
                bool selected = c2.Id == side.ClanId;
                if (selected)
                {
                    this.Ui.Fill(rowRect, new Color(this.Ui.Brass.r, this.Ui.Brass.g, this.Ui.Brass.b, 0.2f));
                }
                // An invisible button covers the whole row, so clicking anywhere on it selects the
                // clan. Clicking the already selected clan changes nothing.
                if (this.Ui.UiButton(rowRect, GUIContent.none, GUIStyle.none) && !selected)
                {
                    side.ClanId = c2.Id;
                }
                this.Ui.Fill(new Rect(8f, ry + 5f, 12f, 12f), this.Ui.CachedHex(c2.Color));
                GUI.Label(new Rect(28f, ry + 1f, rowWidth - 30f, 20f), c2.Name, selected ? this._label : this._small);
                ry += 22f;
            }
        }
        GUI.EndScrollView();
        float rosterTop = r.y + 224f;
        this.Ui.Divider(x, rosterTop - 4f, width);
        // The player side always adds " + you". The enemy side adds " + their lord" only in Defend
        // mode or in field mode, where a lord fights with that side.
        string footer = ((index == 0) ? " + you" : ((field || (this._siegeMode == CampaignUi.SiegeTestMode.Defend)) ? " + their lord" : ""));
        this.Ui.SectionLabel(new Rect(x, rosterTop + 4f, width - 150f, 18f), "Troops · " + side.Total + footer);
        if (field)
        {
            this.Ui.Hint(new Rect(x, rosterTop + 4f, width - 150f, 18f), (index == 0) ? "Your warband. Your character fights with them." : "The enemy lord's warband. The lord fights with them.");
        }
        else
        {
            this.Ui.Hint(new Rect(x, rosterTop + 4f, width - 150f, 18f), (index == 0) ? ("Your troops. Your character fights with them." + ((this._siegeMode == CampaignUi.SiegeTestMode.Defend) ? " Defending, half of them garrison the fortress and half are your warband inside." : "")) : ((this._siegeMode == CampaignUi.SiegeTestMode.Defend) ? "The besieging lord's troops. The lord fights with them." : "The fortress's garrison."));
        }
        string culId = clan?.Culture ?? "";
        string capName = ((culture == null) ? "the faction" : DeveloperSiegePanel.SiegeCultureLabel(culture));
        // Mix replaces the side's whole troop list with the faction mix for the chosen size,
        // without going through Adjust. The button is disabled until a clan is chosen.
        if (this.Ui.IconButton(new Rect(r.xMax - 12f - 140f, rosterTop - 2f, 80f, 28f), UiIcon.Recruit, "Mix", "Fill this side with " + capName + "'s usual mix of " + this._developerTroops + " troops (three quarters infantry, a quarter archers), replacing the list.", clan != null))
        {
            side.Troops = DeveloperSiegeScenario.FactionMix(this._p.Content, culId, this._developerTroops);
        }
        if (this.Ui.IconButton(new Rect(r.xMax - 12f - 54f, rosterTop - 2f, 54f, 28f), UiIcon.Close, "", "Remove every troop from this side.", side.Troops.Count > 0))
        {
            side.Troops.Clear();
        }
        Rect roster = new Rect(x, rosterTop + 30f, width, r.yMax - rosterTop - 40f);
        // Only units with a positive count are listed. They are copied into a list first, so the
        // loop never enumerates Troops while its buttons change it.
        List<string> rows = side.Troops.Where((KeyValuePair<string, int> t) => t.Value > 0).Select((KeyValuePair<string, int> t) => t.Key).ToList();
        float rosterWidth = roster.width - 18f;
        // Rows are 34 px apart, and the content is at least as tall as the viewport.
        this._siegeRosterScroll[index] = GUI.BeginScrollView(roster, this._siegeRosterScroll[index], new Rect(0f, 0f, rosterWidth, Math.Max(roster.height, (float)(rows.Count * 34))));
        if (rows.Count == 0)
        {
            GUI.Label(new Rect(4f, 8f, rosterWidth - 8f, 60f), "No troops yet. Add units from the browser on the right, or fill with the clan's mix.", this._small);
        }
        for (int i = 0; i < rows.Count; i++)
        {
            string unitId = rows[i];
            UnitDef unit = this._p.Content.Units.Get(unitId);
            Rect rowRect2 = new Rect(0f, (float)(i * 34), rosterWidth, 30f);
            // Even rows get a faint stripe (alpha 0.07), and odd rows stay clear.
            this.Ui.Fill(rowRect2, new Color(this.Ui.Edge.r, this.Ui.Edge.g, this.Ui.Edge.b, ((i % 2 == 0) ? 0.07f : 0f)));
            this.Ui.Icon(new Rect(4f, rowRect2.y + 6f, 18f, 18f), (unit == null) ? UiIcon.Party : CampaignUi.CreationUnitIcon(unit), this.Ui.Muted);
            this.Ui.EnsureIconStyles();
            // The count controls take the row's last 172 px: -5 at 0, - at 30, the count at 54, +
            // at 88, +5 at 112 and remove at 144, ending at 170.
            float countX = rosterWidth - 172f;
            GUI.Label(new Rect(28f, rowRect2.y + 4f, countX - 32f, 22f), unit?.Name ?? unitId, this._iconText);
            this.Ui.Hint(new Rect(0f, rowRect2.y, countX - 4f, rowRect2.height), DeveloperSiegePanel.SiegeUnitTip(unit, unitId));
            // The count is read before the buttons, so this frame shows the value from before any
            // click.
            int n = side.Troops[unitId];
            if (this.Ui.Button(new Rect(countX, rowRect2.y + 2f, 28f, 26f), "-5", true))
            {
                DeveloperSiegePanel.Adjust(side, unitId, -5);
            }
            if (this.Ui.Button(new Rect(countX + 30f, rowRect2.y + 2f, 22f, 26f), "-", true))
            {
                DeveloperSiegePanel.Adjust(side, unitId, -1);
            }
            // The centred count style is built once from _iconText, after EnsureIconStyles, and is
            // then cached on the host.
            if (this._siegeCount == null)
            {
                this.Ui._siegeCount = new GUIStyle(this._iconText)
                {
                    alignment = TextAnchor.MiddleCenter
                };
            }
            GUI.Label(new Rect(countX + 54f, rowRect2.y + 2f, 34f, 26f), n.ToString(), this._siegeCount);
            if (this.Ui.Button(new Rect(countX + 88f, rowRect2.y + 2f, 22f, 26f), "+", true))
            {
                DeveloperSiegePanel.Adjust(side, unitId, 1);
            }
            if (this.Ui.Button(new Rect(countX + 112f, rowRect2.y + 2f, 28f, 26f), "+5", true))
            {
                DeveloperSiegePanel.Adjust(side, unitId, 5);
            }
            if (this.Ui.IconButton(new Rect(countX + 144f, rowRect2.y + 2f, 26f, 26f), UiIcon.Close, "", "Remove " + (unit?.Name ?? unitId) + " from this side.", true))
            {
                side.Troops.Remove(unitId);
            }
        }
        GUI.EndScrollView();
    }

    /// <summary>
    /// Clamps the new count between 0 and the room left, where the room is 200 minus the side's
    /// total without this unit. For example, with a total of 198, current 10 and delta +5, room =
    /// 200-188 = 12, so next = 12. A result of 0 removes the entry, so the roster never lists zero
    /// counts.
    /// </summary>
    internal static void Adjust(DeveloperSiegeSide side, string unitId, int delta)
    {
        int n;
        int current = ((!side.Troops.TryGetValue(unitId, out n)) ? 0 : n);
        int room = 200 - (side.Total - current);
        int next = Math.Max(0, Math.Min(room, current + delta));
        if (next == 0)
        {
            side.Troops.Remove(unitId);
        }
        else
        {
            side.Troops[unitId] = next;
        }
    }

    /// <summary>
    /// A unit can climb only if it is unmounted, not cavalry, and has a Workload below 3.0.
    /// Otherwise it is flagged as unable to use ladders or towers.
    /// </summary>
    internal static bool SiegeClimbs(UnitDef unit)
    {
        return !unit.Mounted && unit.Role != TroopRole.Cavalry && unit.Workload < 3.0;
    }

    /// <summary>
    /// An id with no unit definition gets a short notice. Otherwise the tip lists name, role, tier,
    /// a mounted flag, any notes and, when SiegeClimbs is false, the climbing warning.
    /// </summary>
    internal static string SiegeUnitTip(UnitDef? unit, string id)
    {
        if (unit == null)
        {
            return id + "\nNot in this mod's content.";
        }
        string climb = DeveloperSiegePanel.SiegeClimbs(unit) ? "" : "\nCannot climb ladders or siege towers: attacking, it waits for a breach or the gate; defending, it holds the ground openings.";
        return unit.Name + " · " + unit.Role.ToString() + " · tier " + unit.Tier + (unit.Mounted ? " · mounted" : "") + (string.IsNullOrEmpty(unit.Notes) ? "" : "\n" + unit.Notes) + climb;
    }

    /// <summary>
    /// A name ending in "(…)" after some text yields the text inside the brackets. For example,
    /// "Northmen (Viking)" gives open = 8 and Substring(10, 17-8-3) = "Viking". Otherwise the label
    /// is TabsFaction if set, and the full name if not.
    /// </summary>
    internal static string SiegeCultureLabel(CultureDef culture)
    {
        string name = culture.Name ?? "";
        int open = name.IndexOf(" (", StringComparison.Ordinal);
        if (open > 0 && name.EndsWith(")", StringComparison.Ordinal))
        {
            return name.Substring(open + 2, name.Length - open - 3);
        }
        return string.IsNullOrEmpty(culture.TabsFaction) ? name : culture.TabsFaction;
    }

    /// <summary>
    /// Only cultures with at least one unit mapped to a TABS unit get a chip. If the stored culture
    /// is not among them, the first one is selected instead.
    /// </summary>
    internal void DrawSiegeUnitBrowser(Rect r, DeveloperSiegeSetup setup)
    {
        this.Ui.Surface(r);
        float x = r.x + 12f;
        float width = r.width - 24f;
        this.Ui.SectionLabel(new Rect(x, r.y + 10f, width, 18f), "Units");
        List<CultureDef> cultures = this._p.Content.Cultures.Where((CultureDef c) => this._p.Content.Units.Any((UnitDef u) => u.Culture == c.Id && !string.IsNullOrEmpty(u.TabsUnitId))).ToList();
        if (cultures.All((CultureDef c) => c.Id != this._siegeBrowserCulture) && cultures.Count > 0)
        {
            this.Ui._siegeBrowserCulture = cultures[0].Id;
        }
        float chipWidth = (width - 12f) / 3f;
        for (int i = 0; i < cultures.Count; i++)
        {
            CultureDef culture = cultures[i];
            string label = DeveloperSiegePanel.SiegeCultureLabel(culture);
            // Chips are laid out three per row: i % 3 gives the column and i / 3 gives the 30 px
            // row.
            Rect chip = new Rect(x + (float)(i % 3) * (chipWidth + 6f), r.y + 34f + (float)(i / 3 * 30), chipWidth, 26f);
            if (this.Ui.Button(chip, label, true, culture.Id == this._siegeBrowserCulture) && culture.Id != this._siegeBrowserCulture)
            {
                this.Ui._siegeBrowserCulture = culture.Id;
                // Switching culture resets the unit list to the top.
                this.Ui._siegeUnitScroll = Vector2.zero;
            }
            this.Ui.Hint(chip, culture.Name);
        }
        // The chip rows are rounded up, so the list starts below them. For example, 7 cultures
        // give (7+2)/3 = 3 rows, which is 90 px plus an 8 px gap.
        float top = r.y + 34f + (float)((cultures.Count + 3 - 1) / 3 * 30) + 8f;
        // Units are sorted by tier, then by role in enum order, then by name ordinally, so the
        // order is the same on every frame.
        List<UnitDef> rows = this._p.Content.Units.Where((UnitDef u) => u.Culture == this._siegeBrowserCulture && !string.IsNullOrEmpty(u.TabsUnitId)).OrderBy((UnitDef u) => u.Tier).ThenBy((UnitDef u) => u.Role)
            .ThenBy((UnitDef u) => u.Name, StringComparer.Ordinal)
            .ToList();
        Rect list = new Rect(x, top, width, r.yMax - top - 10f);
        float rowWidth = list.width - 18f;
        this.Ui._siegeUnitScroll = GUI.BeginScrollView(list, this.Ui._siegeUnitScroll, new Rect(0f, 0f, rowWidth, Math.Max(list.height, (float)(rows.Count * 44))));
        for (int i = 0; i < rows.Count; i++)
        {
            UnitDef unit = rows[i];
            Rect row = new Rect(0f, (float)(i * 44), rowWidth, 40f);
            this.Ui.Surface(row);
            this.Ui.Icon(new Rect(6f, row.y + 10f, 20f, 20f), CampaignUi.CreationUnitIcon(unit));
            this.Ui.EnsureIconStyles();
            GUI.Label(new Rect(32f, row.y + 2f, rowWidth - 32f - 132f, 20f), unit.Name, this._iconText);
            GUI.Label(new Rect(32f, row.y + 20f, rowWidth - 32f - 132f, 18f), "Tier " + unit.Tier + " · " + unit.Role.ToString() + (DeveloperSiegePanel.SiegeClimbs(unit) ? "" : " · no ladders"), this._small);
            this.Ui.Hint(new Rect(0f, row.y, rowWidth - 132f, row.height), DeveloperSiegePanel.SiegeUnitTip(unit, unit.Id));
            // The +5 buttons are disabled once a side reaches 200. Below that, Adjust clamps the
            // addition, so a side at 197 gains only 3.
            if (this.Ui.Button(new Rect(rowWidth - 130f, row.y + 7f, 62f, 26f), "+5 you", setup.Player.Total < 200))
            {
                DeveloperSiegePanel.Adjust(setup.Player, unit.Id, 5);
            }
            if (this.Ui.Button(new Rect(rowWidth - 66f, row.y + 7f, 62f, 26f), "+5 foe", setup.Enemy.Total < 200))
            {
                DeveloperSiegePanel.Adjust(setup.Enemy, unit.Id, 5);
            }
        }
        GUI.EndScrollView();
    }
}
