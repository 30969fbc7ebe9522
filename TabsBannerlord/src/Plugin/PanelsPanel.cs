/*
 * Draws the campaign's full-screen pages and pop-up documents with Unity's immediate-mode GUI: the
 * start and load menus, the settlement page, the encounter decision, troop deployment, the
 * in-battle HUD, the battle report, the party roster, the save dialog and the AI inspector. Each
 * Draw method runs once per GUI pass. It lays out fixed-size rects centred on the w×h screen and
 * acts on a click at once, by calling the campaign (C) or the plugin (_p), or by changing
 * CampaignUi's screen and flag fields. The class keeps no state of its own. Every read goes
 * through forwarding properties to the CampaignUi host, and every write assigns Ui's fields
 * directly, so scrolls, tabs, feedback text and deployment counts live on the host between frames.
 * The deployment helpers share one key per troop kind, "hero:" plus a hero id or else the unit id,
 * to tie per-kind counts to combatant ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;
// Hosts the non-map campaign panels (start, load, settlement, encounter, battle deployment
// and HUD, report, party, save dialog, inspector) and the shared centring, masthead and
// toast layout.

namespace TabsBannerlord.Plugin {
    // The ownership boundary behind CampaignUi's host back-references.
    // No new state: these members forward to CampaignUi.
    internal sealed class PanelsPanel {
        /// <summary>
        /// The host that every call is routed through, set once by the constructor.
        /// </summary>
        private readonly CampaignUi Ui;
        internal PanelsPanel(CampaignUi host) { Ui = host; }
        /// <summary>
        /// Read-only forwarders: each property returns the host's member of the same name on every
        /// access, so a value changed through Ui is seen here in the same frame. They have no
        /// setters, which is why the methods below assign Ui's fields by name.
        /// </summary>
        private TabsBannerlord.Core.Campaign.Campaign C => Ui.C;
        private UiScreen Screen => Ui.Screen;
        private GUIStyle _battleFeedLabel => Ui._battleFeedLabel;
        private Dictionary<string, int> _deployCounts => Ui._deployCounts;
        private GUIStyle _field => Ui._field;
        private GUIStyle _heading => Ui._heading;
        private GUIStyle _italic => Ui._italic;
        private GUIStyle _label => Ui._label;
        private GUIStyle _muted => Ui._muted;
        private BannerlordPlugin _p => Ui._p;
        private string _panelFeedback => Ui._panelFeedback;
        private float _panelFeedbackUntil => Ui._panelFeedbackUntil;
        private bool _partyPrisoners => Ui._partyPrisoners;
        private BattlePlan _plan => Ui._plan;
        private ReservePriority _priority => Ui._priority;
        private int _reportTab => Ui._reportTab;
        private string _rosterFilter => Ui._rosterFilter;
        private List<TabsBannerlord.Core.Persistence.SaveInfo> _saveList => Ui._saveList;
        private float _saveListRefreshAt => Ui._saveListRefreshAt;
        private string _saveName => Ui._saveName;
        private Campaign _settlementDetailsCampaign => Ui._settlementDetailsCampaign;
        private string _settlementDetailsId => Ui._settlementDetailsId;
        private int _settlementTab => Ui._settlementTab;
        private UiSkin _skin => Ui._skin;
        private GUIStyle _small => Ui._small;
        private GUIStyle _startSub => Ui._startSub;
        private GUIStyle _startTitle => Ui._startTitle;
        private GUIStyle _title => Ui._title;
        private List<(string text, float until, string hint)> _toasts => Ui._toasts;

        /// <summary>
        /// Centres a pw×ph panel in a w×h screen by splitting the spare room evenly. For a
        /// 1920×1080 screen and a 600×300 panel the rect starts at (660, 390). A panel larger than
        /// the screen gets negative coordinates.
        /// </summary>
        internal Rect Center(float w, float h, float pw, float ph) {
            return new Rect((w - pw) / 2f, (h - ph) / 2f, pw, ph);
        }

        // Dims the whole screen behind a document.
        internal void Dim(float w, float h) {
            _skin.Dim(new Rect(0f, 0f, w, h), 1f);
        }
        // The wooden table behind the start and load menus, over a night fill.
        internal void TableBackdrop(float w, float h) {
            // The night fill goes first, so anything the table top leaves uncovered reads as
            // night. The table top is given the point half way across and 40% down, (960, 432) on
            // a 1920×1080 screen.
            Ui.Fill(new Rect(0f, 0f, w, h), CampaignUi.Night);
            _skin.TableTop(new Rect(0f, 0f, w, h), new Vector2(w * 0.5f, h * 0.4f));
        }

        // The title block on the start page and on the unavailable notice.
        internal void StartMasthead(Rect r) {
            // Both start styles are built lazily on the first draw, from _title and _italic, and
            // are then reused through the host's fields. They must exist before the GUI.Label
            // calls below.
            if (_startTitle == null) Ui._startTitle = new GUIStyle(_title) { alignment = TextAnchor.MiddleCenter, fontSize = 44 };
            if (_startSub == null) Ui._startSub = new GUIStyle(_italic) { alignment = TextAnchor.MiddleCenter, wordWrap = false };
            // The skin's title art is used when it can render the word. Otherwise a plain 44-point
            // centred label takes its place in the same 84-pixel band.
            if (_skin.CanTitle("Bannerlord")) {
                _skin.Title(new Rect(r.x, r.y + 40f, r.width, 84f), "Bannerlord", 80f, Ui.Paper, TextAnchor.MiddleCenter);
            } else {
                GUI.Label(new Rect(r.x, r.y + 40f, r.width, 84f), "Bannerlord", _startTitle);
            }
            // The vertical layout from the rect's top is: title band 40–124, subtitle 124–148,
            // brass rule at 156. DrawStart's first menu row starts below this, at 194 or 228.
            GUI.Label(new Rect(r.x, r.y + 124f, r.width, 24f), "A campaign for Totally Accurate Battle Simulator", _startSub);
            _skin.Rule(new Rect(r.x + 70f, r.y + 156f, r.width - 140f, 16f), new Color(Ui.Brass.r, Ui.Brass.g, Ui.Brass.b, 0.85f));
        }

        // Solo development aids must require an active campaign and an
        // explicit developer setting.
        internal bool CampaignDevTools => _p.Campaign != null && _p.Campaign.State.DeveloperTools;
        /// <summary>
        /// The inspector needs the plugin's developer config value as well as the campaign's own
        /// developer setting.
        /// </summary>
        internal bool CampaignInspector => _p.CfgDeveloper.Value && CampaignDevTools;

        /// <summary>
        /// Keeps the list for three seconds of unscaled time, so the start, load and save pages
        /// don't call _p.Saves.List() on every frame. A list fetched at t=10 is reused until t=13.
        /// Setting Ui._saveList to null, as the save dialog does after writing, forces a fresh call
        /// next time.
        /// </summary>
        internal List<TabsBannerlord.Core.Persistence.SaveInfo> SaveList() {
            if (_saveList == null || Time.unscaledTime >= _saveListRefreshAt) {
                Ui._saveList = _p.Saves.List();
                Ui._saveListRefreshAt = Time.unscaledTime + 3f;
            }
            return _saveList;
        }

        // Shows a command's message on the panel and, unless the economy
        // window is open, as a short toast.
        internal void CommandFeedback(TabsBannerlord.Core.Campaign.CommandResult result) {
            // Both deadlines use unscaled time, so a paused or slowed time scale doesn't hold
            // them. The panel line lasts seven seconds and the toast four.
            Ui._panelFeedback = result.Message;
            Ui._panelFeedbackUntil = Time.unscaledTime + 7f;
            if (!Ui._economyOpen) _toasts.Add((result.Message, Time.unscaledTime + 4f, null));
        }

        internal void PanelFeedback(Rect r, string fallback = "") {
            // Before the deadline this shows the stored message; after it, the fallback. A message
            // set at t=20 shows until t=27, and then the default "" leaves the strip blank.
            GUI.Label(r, Time.unscaledTime < _panelFeedbackUntil ? _panelFeedback : fallback, _small);
        }

        /// <summary>
        /// The start page. When the plugin is disabled it shows a short notice listing
        /// compatibility problems and a way back. Otherwise it shows the main menu, whose height
        /// depends on whether a readable save exists, whether developer tools are on and whether
        /// there is a notice.
        /// </summary>
        internal void DrawStart(float w, float h) {
            // The menu backdrop is created once and kept on the host. Its Draw is handed the table
            // backdrop as a callback.
            if (Ui._menuBackdrop == null) Ui._menuBackdrop = new MenuBackdrop(_p);
            if (!Ui._menuBackdrop.Draw(w, h, () => TableBackdrop(w, h))) {
                // Falls back to the wooden table when the menu backdrop is not drawn.
                TableBackdrop(w, h);
            }
            string notice = _p.Notice ?? "";
            // A notice takes at least 30 pixels, more if it wraps at 460 wide. noticeStrip adds 34
            // for the divider and spacing, so a one-line notice adds 64 to the panel height and no
            // notice adds nothing.
            float noticeH = notice.Length == 0 ? 0f : Mathf.Max(30f, _small.CalcHeight(new GUIContent(notice), 460f));
            float noticeStrip = noticeH > 0f ? noticeH + 34f : 0f;
            if (!_p.Enabled) {
                // At most six compatibility problems are listed, one per line. The content error
                // is appended as a further line when content failed to load.
                string saves = string.Join("\n", _p.CompatibilityProblems.Take(6)) + (_p.Content == null ? "\nContent: " + _p.ContentError : "");
                float saveH = Mathf.Max(60f, _label.CalcHeight(new GUIContent(saves), 460f));
                // Three short problems that measure under 60 pixels, with no notice, give a
                // 600×360 panel.
                Rect rr = Center(w, h, 600f, 300f + saveH + noticeStrip);
                Ui.Document(rr, PaperKind.Charter, UiSkin.Vermilion);
                StartMasthead(rr);
                // px and py are the content origin inside the charter. The rows below step down
                // from py by fixed offsets that grow with saveH, so the button and the notice sit
                // under the problem list.
                float px = rr.x + 70f;
                float py = rr.y + 190f;
                Ui.IconValue(new Rect(px, py, 460f, 30f), UiIcon.Warning, "Campaign unavailable", "Fix these problems to start a campaign.", Ui.Rubric);
                GUI.Label(new Rect(px, py + 40f, 460f, saveH), saves, _label);
                if (Ui.IconButton(new Rect(px, py + 52f + saveH, 460f, 42f), UiIcon.Back, "Back to TABS", "Leave campaign mode.")) _p.ExitMode();
                if (noticeH > 0f) {
                    Ui.Divider(px, py + 110f + saveH, 460f);
                    GUI.Label(new Rect(px, py + 126f + saveH, 460f, noticeH), notice, _small);
                }
                // While the plugin is disabled, none of the menu below is drawn.
                return;
            }
            List<TabsBannerlord.Core.Persistence.SaveInfo> saveList = SaveList();
            // Continue offers the first readable save in the list and skips unreadable ones. With
            // no readable save the Continue button is disabled and the first row starts 34 pixels
            // higher.
            TabsBannerlord.Core.Persistence.SaveInfo continueSave = saveList.FirstOrDefault(s => s.Readable);
            float menuH = continueSave == null ? 194f : 228f;
            float spectateH = CampaignDevTools ? 54f : 0f;  // room for the siege test tools button
            // 516 is the height of the fixed rows and the footer below the first button. For
            // example, with a continue save, developer tools and no notice, the panel is 228 + 516
            // + 54 = 798 high.
            Rect r = Center(w, h, 600f, menuH + 516 + spectateH + noticeStrip);
            Ui.Document(r, PaperKind.Charter, UiSkin.Lapis);
            StartMasthead(r);
            // Days count from 1. A CampaignMinute of 2900 gives 2900 / 1440 = 2 by integer
            // division, shown as day 3. The tooltip carries the save's description and its slot.
            if (continueSave != null) {
                GUI.Label(new Rect(r.x + 70f, r.y + 182f, 460f, 26f), new GUIContent($"Last saved: {continueSave.Header.PlayerName}, day {continueSave.Header.CampaignMinute / 1440 + 1}", continueSave.Header.Description + "\n" + continueSave.Slot), _startSub);
            }
            float bx = r.x + 70f;
            float by = r.y + menuH;
            // Continue is enabled and accented only when a readable save exists, and that is what
            // keeps the click away from a null continueSave.
            if (Ui.IconButton(new Rect(bx, by, 460f, 44f), UiIcon.Play, "Continue", "Load the newest save that works.", continueSave != null, continueSave != null)) _p.LoadCampaign(continueSave.Slot);
            // New campaign takes the accent when there is nothing to continue.
            if (Ui.IconButton(new Rect(bx, by + 54f, 460f, 42f), UiIcon.Plus, "New campaign", "Choose a new campaign start.", true, continueSave == null)) Ui.OpenNewCharacterCreator();
            // Load is disabled only when the list is completely empty; unreadable saves alone
            // still enable it.
            if (Ui.IconButton(new Rect(bx, by + 108f, 460f, 42f), UiIcon.Load, "Load", "Browse manual saves and automatic checkpoints.", saveList.Count > 0, false)) Ui.Screen = UiScreen.Load;
            // Tutorials start from here too, before any campaign exists; the
            // chooser offers the two things a tutorial attaches to.
            if (Ui.IconButton(new Rect(bx, by + 162f, 460f, 42f), UiIcon.Help, "Tutorial", "Optional guided parts (the basics, battles, sieges, kingdoms, the arena, horses, smithing and more), in a new campaign or your latest one.", enabled: true, accent: false)) { Ui.OpenTutorialChooser(); return; }
            // Each button that opens another page returns at once, so the rest of the menu isn't
            // drawn over it in the same pass.
            if (Ui.IconButton(new Rect(bx, by + 216f, 460f, 42f), UiIcon.Info, "What's new", "What each update added, newest first.", enabled: true, accent: false)) { Ui.OpenWhatsNew(); return; }
            by += 108f; // the rows below move down two steps
            // After the shift, by + 162 lands at the original by + 270, just under What's new. The
            // rows below add spectateH, so they move down 54 pixels only when this button is
            // present.
            if (CampaignDevTools && Ui.IconButton(new Rect(bx, by + 162f, 460f, 42f), UiIcon.Engineering, "Siege test tools", "Instant attacking and defending siege battles. [F8]", enabled: true, accent: false)) Ui.OpenDeveloperTools();
            string menuFreeze = GameSettings.AvailabilityReason();
            // An empty AvailabilityReason means settings can open. Any other text disables the
            // button and becomes its tooltip.
            if (Ui.IconButton(new Rect(bx, by + 174f + spectateH, 460f, 42f), UiIcon.Settings, "Game settings", menuFreeze.Length == 0 ? "TABS's settings: video, audio, gameplay and controls." : menuFreeze, enabled: menuFreeze.Length == 0, accent: false)) { Ui.OpenGameSettings(); return; }
            // Order or disable mods at the very start, before a campaign exists.
            int menuMods = ModRegistry.Mods.Count;
            // The label shows the registered mod count, for example "Mods (3)", and plain "Mods"
            // when there are none.
            if (Ui.IconButton(new Rect(bx, by + 228f + spectateH, 460f, 42f), UiIcon.Book, menuMods == 0 ? "Mods" : "Mods (" + menuMods + ")", "Turn mods on or off and set their order.", enabled: true, accent: false)) { Ui.ModsPanel.Open(); return; }
            if (Ui.BlueButton(new Rect(bx, by + 282f + spectateH, 460f, 42f), UiIcon.Chat, "Discord", "Join the TABS: Bannerlord Discord server (opens in your browser).")) Ui.OpenDiscord();
            if (Ui.IconButton(new Rect(bx, by + 336f + spectateH, 460f, 42f), UiIcon.Back, "Back to TABS", "Leave campaign mode.", enabled: true, accent: false)) _p.ExitMode();
            // The notice goes under the last row; its strip height was already added to the panel.
            if (noticeH > 0f) {
                Ui.Divider(bx, by + 394f + spectateH, 460f);
                GUI.Label(new Rect(bx, by + 410f + spectateH, 460f, noticeH), notice, _small);
            }
        }

        /// <summary>
        /// Lists every save, readable or not, as a 100-pixel row in a scroll view. Each row's
        /// button calls _p.LoadCampaign with that slot, labelled Load for readable saves and
        /// Recover for the rest.
        /// </summary>
        internal void DrawLoad(float w, float h) {
            TableBackdrop(w, h);
            Rect r = Center(w, h, 1060, 740);
            Ui.Document(r, PaperKind.Codex);
            Ui.PanelHeading(r, "Saved campaigns", "Continue your story", "Manual saves and automatic checkpoints, newest first.");
            List<TabsBannerlord.Core.Persistence.SaveInfo> saves = SaveList();
            // The content is at least as high as the 490-pixel view, and otherwise 100 pixels per
            // save: seven saves give 700 and a scrollbar.
            Ui._loadScroll = GUI.BeginScrollView(new Rect(r.x + 24, r.y + 132, 1012, 490), Ui._loadScroll, new Rect(0, 0, 988, Math.Max(490, saves.Count * 100)));
            if (saves.Count == 0) GUI.Label(new Rect(24, 24, 920, 90), "No saves yet.\nStart a campaign and one gets made.", _label);
            for (int i = 0; i < saves.Count; i++) {
                TabsBannerlord.Core.Persistence.SaveInfo s = saves[i];
                Rect y = new Rect(0, i * 100, 988, 90);
                Ui.Surface(y);
                // An unreadable save gets a muted warning icon and shows its slot and Problem.
                // Header fields are read only for readable entries.
                Ui.Icon(new Rect(16, y.y + 20, 32, 32), s.Readable ? UiIcon.Save : UiIcon.Warning, s.Readable ? Ui.Brass : Ui.Muted);
                GUI.Label(new Rect(62, y.y + 12, 730, 26), s.Readable ? $"{s.Header.PlayerName} · Day {s.Header.CampaignMinute / 1440 + 1}" : s.Slot + " · Needs recovery", _heading);
                GUI.Label(new Rect(62, y.y + 45, 730, 28), new GUIContent(s.Readable ? (s.Header.Ironman ? "Ironman · " : "") + $"{s.Header.Kind} · {s.Header.Description}" : s.Problem, s.Readable ? s.Slot + "\nSaved " + s.Header.SavedAtUtc : s.Problem), _small);
                if (Ui.IconButton(new Rect(824, y.y + 22, 148, 44), UiIcon.Load, s.Readable ? "Load" : "Recover", s.Readable ? "Load this campaign." : "Attempt backup recovery: " + s.Problem, enabled: true, accent: s.Readable)) _p.LoadCampaign(s.Slot);
            }
            GUI.EndScrollView();
            Ui.PanelFooter(r);
            // Back returns to the map when a campaign is loaded, and to the start page otherwise.
            if (Ui.Button(new Rect(r.x + 24, r.yMax - 64, 180, 44), "Back", true)) Ui.Screen = C != null ? UiScreen.Map : UiScreen.Start;
            GUI.Label(new Rect(r.x + 230, r.yMax - 64, 800, 54), _p.Notice ?? "", _small);
        }

        /// <summary>
        /// The page for the settlement the player party is in. It has a header with treasury,
        /// party, food and garrison or volunteers, a row of tabs that picks one body, and a bottom
        /// bar of actions. The number in Ui._settlementTab is not the tab's place in the row: 0 is
        /// Recruit, 1 Locals, 4 Keep or Nobles, 3 Stats, 2 Manage, 6 Garrison and 5 Underworld.
        /// </summary>
        internal void DrawSettlement(float w, float h) {
            Settlement s = C.State.Settlements.Get(C.State.PlayerParty.CurrentSettlementId);
            // With no settlement found, the page marks itself dismissed, closes the name prompt
            // and draws nothing.
            if (s == null) { Ui._settlementDismissed = true; Ui.CloseNamePrompt(); return; }  // defensive: no arrival snapshot
            // Name prompt input is handled before the page draws. The prompt itself is drawn at
            // the end of this method, over the page.
            Ui.HandleNamePromptInput(w, h);
            bool own = s.OwnerClanId == C.State.PlayerClanId;
            // heavenly is true only for a town or castle owned by the player's clan. It unlocks
            // the Manage and Garrison tabs.
            bool heavenly = own && (s.Type == SettlementType.Castle || s.Type == SettlementType.Town);
            // Open the page on the Recruit tab the first time a settlement is seen.
            if (!ReferenceEquals(_settlementDetailsCampaign, C) || _settlementDetailsId != s.Id) {
                // The check compares the campaign object as well as the id. Loading another
                // campaign therefore resets the tab and all five scroll positions, even at a
                // settlement with the same id.
                Ui._settlementDetailsCampaign = C; Ui._settlementDetailsId = s.Id; Ui._settlementTab = 0;
                Ui._settlementScroll = Ui._settlementLocalScroll = Ui._settlementManageScroll = Ui._statsScroll = Ui._garrisonScroll = Vector2.zero;
            }
            if ((_settlementTab == 2 || _settlementTab == 6) && !heavenly) Ui._settlementTab = 0;  // manage/garrison need an owned town or castle
            Dim(w, h);
            Rect r = Center(w, h, 1100, 760);
            var owner = C.State.Clans.Get(s.OwnerClanId);
            // The document, the pennant and the icon tint share the owner's colour. An unowned
            // settlement uses a fixed brown.
            Ui.Document(r, PaperKind.Proclamation, owner != null ? Ui.CachedHex(owner.Color) : new Color(0.45f, 0.30f, 0.15f));
            UiIcon icon = s.Type == SettlementType.Town ? UiIcon.Trade : s.Type == SettlementType.Castle ? UiIcon.Castle : UiIcon.Home;
            // The owner's banner, with the settlement's icon on it.
            var pennant = _skin.Pennant(new Rect(r.xMax - 494, r.y + 4f, 46f, 86f), owner != null ? Ui.CachedHex(owner.Color) : new Color(0.45f, 0.30f, 0.15f));
            Ui.Icon(pennant, icon, Color.Lerp(owner != null ? Ui.CachedHex(owner.Color) : new Color(0.45f, 0.30f, 0.15f), CampaignUi.Daylight, 0.75f), owner?.Name ?? "Independent");
            // The title tooltip is the description of the world location with the same id, or null
            // when none matches.
            Ui.DocTitle(new Rect(r.x + 74, r.y + 16, 560, 40), s.Name, icon, C.World.Locations.FirstOrDefault(l => l.Id == s.Id)?.Description, 52f);
            GUI.Label(new Rect(r.x + 74, r.y + 57, 500, 24), s.Type + " · " + (owner?.Name ?? "Independent"), _italic);
            Ui.DrawTownVisitButton(r, s);
            Ui.IconValue(new Rect(r.x + 24, r.y + 92, 252, 28), UiIcon.Gold, C.State.PlayerClan.Gold.ToString("N0"), "Your clan treasury");
            // Shows party troops against C.PartySizeLimit for the player party.
            Ui.IconValue(new Rect(r.x + 294, r.y + 92, 252, 28), UiIcon.Party, $"{C.State.PlayerParty.Troops.TotalTroops} / {C.PartySizeLimit(C.State.PlayerParty)}", "Party troops / capacity");
            Ui.IconValue(new Rect(r.x + 564, r.y + 92, 252, 28), UiIcon.Food, C.FoodSupply(C.State.PlayerParty).ToString("0.#"), "Food carried by your party: " + C.FoodSupplyBreakdown(C.State.PlayerParty));
            // The last header value changes meaning. An owner sees the garrison size; anyone else
            // sees how many recruit slots are available.
            Ui.IconValue(new Rect(r.x + 834, r.y + 92, 242, 28), own ? UiIcon.Castle : UiIcon.Recruit, own ? s.Garrison.TotalTroops.ToString() : s.Recruits.Count(slot => slot.Available).ToString(), own ? "Garrison troops" : "Volunteers here, including ones who won't join you yet");
            bool hasLocals = s.Type == SettlementType.Town || s.Type == SettlementType.Castle;
            // A heavenly page shows 7 tabs, other towns and castles 5, and villages 4. The
            // 1052-pixel row is split with 10-pixel gaps, so 7 tabs are (1052 − 60) / 7 ≈ 141.7
            // wide and 4 tabs are 255.5. heavenly implies a town or castle, so Underworld always
            // has a place when Manage does.
            int tabCount = (heavenly ? 6 : 4) + (hasLocals ? 1 : 0);
            float tabW = (1052f - 10 * (tabCount - 1)) / tabCount;
            // Tab(i) positions a button by its place in the row, separate from the stored tab
            // number. Tab(2) sets 4, Tab(4) sets 2, Tab(5) sets 6, and the Underworld button sets
            // 5. Underworld sits at place 6 when the owner tabs are shown and at place 4 when they
            // are not.
            Rect Tab(int i) => new Rect(r.x + 24 + i * (tabW + 10), r.y + 134, tabW, 38);
            if (Ui.TabButton(Tab(0), UiIcon.Recruit, "Recruit", "Volunteers, supplies and settlement services", true, _settlementTab == 0)) Ui._settlementTab = 0;
            if (Ui.TabButton(Tab(1), UiIcon.Diplomacy, "Locals", "Local notable, relations and work", true, _settlementTab == 1)) Ui._settlementTab = 1;
            int nobleCount = C.NoblesHere().Count;
            bool keep = Campaign.HasKeep(s);
            // The Keep/Nobles tooltip has three cases: no keep; a keep the player may enter,
            // either freely (with the reason) or after a bribe; and a keep the guards bar.
            string nobleTip = !keep ? "Lords and ladies of other clans staying here: courtship and marriage" :
                C.HasKeepAccess(s) ? "The keep, where lords and ladies of other clans stay. Go courting. " +
                    (C.KeepFreeAccessReason(s).Length > 0 ? C.KeepFreeAccessReason(s) + " The guards let you in." : "You have bribed the guards for this visit.") :
                "The keep. Its guards only let in the realm's own people, unless you bribe them.";
            // The noble count in the label is hidden at a keep the player can't enter.
            if (Ui.TabButton(Tab(2), keep ? UiIcon.Castle : UiIcon.Hero, (keep ? "Keep" : "Nobles") + (nobleCount > 0 && (!keep || C.HasKeepAccess(s)) ? " (" + nobleCount + ")" : ""), nobleTip, true, _settlementTab == 4)) Ui._settlementTab = 4;
            if (Ui.TabButton(Tab(3), UiIcon.Info, "Stats", "Prosperity, food, militia, walls and bound villages", true, _settlementTab == 3)) Ui._settlementTab = 3;
            if (heavenly && Ui.TabButton(Tab(4), UiIcon.Castle, "Manage", "Policies, improvements and your garrison", true, _settlementTab == 2)) Ui._settlementTab = 2;
            if (heavenly && Ui.TabButton(Tab(5), UiIcon.Shield, "Garrison", "Drill, promotions, recruiting, prisoners, guards and transfers", true, _settlementTab == 6)) Ui._settlementTab = 6;
            if (hasLocals) { if (Ui.TabButton(Tab(heavenly ? 6 : 4), UiIcon.Skull, "Underworld", "Your record with this realm, the dungeon's prisoners and the town's alleys", true, _settlementTab == 5)) Ui._settlementTab = 5; }
            // A stored Underworld tab falls back to Recruit at a village, which has no such tab.
            if (_settlementTab == 5 && !hasLocals) Ui._settlementTab = 0;
            Ui.Fill(new Rect(r.x + 24, r.y + 172, 1052, 1), new Color(Ui.Paper.r, Ui.Paper.g, Ui.Paper.b, 0.6f));
            bool shutIn = C.BesiegedAgainst(C.State.PlayerParty, s);
            // A strip tells the player what being shut in means. It sits
            // under the shortened page when shut in.
            Rect recruitment = new Rect(r.x + 24, r.y + 188, 1052, shutIn ? 384 : 436);
            if (shutIn) DrawShutInStrip(new Rect(r.x + 24, r.y + 580, 1052, 44), s);
            // Each stored number draws its own body. The remaining number, 2 for Manage, falls to
            // the final else and draws the management page.
            if (_settlementTab == 0) Ui.DrawSettlementRecruitment(recruitment, s, C.State.PlayerParty, own, heavenly);
            else if (_settlementTab == 1) Ui.DrawSettlementLocals(recruitment, s);
            else if (_settlementTab == 4) Ui.DrawSettlementNobles(recruitment, s);
            else if (_settlementTab == 3) Ui.DrawSettlementStats(recruitment, s);
            else if (_settlementTab == 5) Ui.DrawSettlementUnderworld(recruitment, s);
            else if (_settlementTab == 6) Ui.DrawSettlementGarrisonOrders(recruitment, s);
            else Ui.DrawSettlementManagement(recruitment, s, C.State.PlayerParty);
            PanelFeedback(new Rect(r.x + 24, r.y + 634, 1052, 30));
            Ui.PanelFooter(r);
            float by = r.yMax - 64;
            float bx = r.x + 24;
            // Next lays buttons out left to right. It returns a 44-high rect at bx and moves bx on
            // by its width plus a 10-pixel gap, so the optional town buttons pack without holes.
            Rect Next(float width) { var q = new Rect(bx, by, width, 44); bx += width + 10f; return q; }
            // Resting calls C.Wait with the hours and then dismisses the page. Map dismisses it
            // without waiting.
            if (Ui.IconButton(Next(128), UiIcon.Clock, "Rest 1 day", "Rest 24 hours.")) { C.Wait(24); Ui._settlementDismissed = true; }
            if (Ui.IconButton(Next(108), UiIcon.Clock, "Rest 6h", "Rest 6 hours.")) { C.Wait(6); Ui._settlementDismissed = true; }
            if (Ui.IconButton(Next(90), UiIcon.Map, "Map", "Look at the map. You stay here.")) Ui._settlementDismissed = true;
            if (s.Type == SettlementType.Town) {
                TournamentState tournament = C.TournamentAt(s.Id);
                // The Arena button is accented only while a tournament is running here, and its
                // tooltip then names the prize.
                if (Ui.IconButton(Next(102), UiIcon.Crown, "Arena", tournament != null ? "A tournament is being held here. Prize: " + tournament.Prize.Name + "." : "The arena. No tournament here now.", enabled: true, accent: tournament != null)) Ui.OpenTournament();
            }
            // Smithing is in every town.
            if (s.Type == SettlementType.Town) {
                string smithReason = C.SmithyReason();
                // Opening the smithy resets its body scroll and clears the panel feedback, so an
                // old message doesn't carry into the smithy.
                if (Ui.IconButton(Next(108), UiIcon.Anvil, "Smithy", smithReason.Length > 0 ? smithReason : "Forge weapons from parts, refine metals, smelt spare weapons and take crafting orders.", enabled: smithReason.Length == 0)) { Ui._smithyOpen = true; Ui._smithBodyScroll = Vector2.zero; Ui._panelFeedback = ""; Ui._panelFeedbackUntil = 0f; }
                // The equipment shop: buying and selling armour and weapons.
                if (Ui.IconButton(Next(136), UiIcon.Sword, "Equipment", "The town's equipment shop: buy and sell weapons, shields and outfits, and equip your heroes.", true)) Ui.OpenEquipmentShop();
            }
            // A horse market; at a ranch the stud farm runs within the same window.
            if (Campaign.HasHorseMarket(s)) {
                string horseReason = C.HorseMarketReason();
                // The tab is set after OpenStable, so the market is the tab shown when the window
                // opens. A non-empty HorseMarketReason disables the button and becomes its
                // tooltip.
                if (Ui.IconButton(Next(108), UiIcon.Horse, "Horses", horseReason.Length > 0 ? horseReason : (Campaign.IsHorseRanch(s) ? "Buy and sell horses at this ranch, and keep a stud farm here." : "Buy and sell horses at this town's horse market."), enabled: horseReason.Length == 0)) { Ui.OpenStable(""); Ui._stableTab = CampaignUi.StableTab.Market; }
            }
            // The right-hand action is Break out while shut in and Leave otherwise. Both use a
            // fixed rect at the right edge, outside the Next sequence.
            if (shutIn) {
                string breakOutReason = C.BreakOutReason();
                if (Ui.IconButton(new Rect(r.xMax - 174, by, 150, 44), UiIcon.Retreat, "Break out", breakOutReason.Length > 0 ? breakOutReason : "Fight your way out through the besiegers' pickets.", enabled: breakOutReason.Length == 0, accent: true)) {
                    var br = C.BreakOutOfSettlement();
                    Ui.CommandFeedback(br);
                    // Once out, reset the arrival card and close the name prompt.
                    if (br.Ok) { Ui._settlementDismissed = false; Ui.CloseNamePrompt(); }
                }
            } else if (Ui.IconButton(new Rect(r.xMax - 174, by, 150, 44), UiIcon.Play, "Leave", "Leave and travel on.", enabled: true, accent: true)) { C.LeaveSettlement(); Ui._settlementDismissed = false; Ui.CloseNamePrompt(); }
            // Drawn last so the prompt lies over the whole page.
            Ui.DrawNamePrompt(w, h);
        }

        // The strip under the settlement tabs when a town or castle is shut in:
        // says who holds the camp, and offers the sally that breaks the siege.
        private void DrawShutInStrip(Rect r, Settlement s) {
            // No siege may be found. Then the besiegers' name and count fall back to "an enemy
            // host" and "?".
            TabsBannerlord.Core.State.SiegeState siege = C.SiegeForSettlement(s.Id);
            TabsBannerlord.Core.State.Party besiegers = siege != null ? C.State.Parties.Get(siege.BesiegerPartyId) : null;
            Ui.Fill(r, new Color(0.36f, 0.10f, 0.07f, 0.16f));
            Ui.Icon(new Rect(r.x + 8, r.y + 8, 28, 28), UiIcon.Siege, Ui.Ink, "Under siege");
            // For example, a camp of 320 against 85 defenders reads "… 320 in the camp against 85
            // defenders." N0 adds thousands separators to larger numbers.
            string who = $"Under siege by {besiegers?.Name ?? "an enemy host"}: {(besiegers != null ? C.PartyCombatants(besiegers).ToString("N0") : "?")} in the camp against {C.SiegeDefenders(s):N0} defenders.";
            // The label stops 236 pixels short of the right edge, leaving room for the 174-wide
            // Sally out button.
            GUI.Label(new Rect(r.x + 46, r.y + 4, r.width - 236, 36), who, _label);
            string sallyReason = C.SallyReason();
            // A non-empty SallyReason disables the button and becomes its tooltip. A click shows
            // C.SallyOut's result as feedback.
            if (Ui.IconButton(new Rect(r.xMax - 180, r.y + 2, 174, 40), UiIcon.Sword, "Sally out", sallyReason.Length > 0 ? sallyReason : "Lead the garrison out against the siege camp. Win, and the siege is broken.", enabled: sallyReason.Length == 0)) Ui.CommandFeedback(C.SallyOut());
        }

        /// <summary>
        /// The decision card for a pending encounter. Any phase other than AwaitingDecision gets a
        /// recovery card. Otherwise the card shows estimates and the choices: fight, auto-resolve,
        /// escape or leave, surrender, and talk. Any choice that ends the card returns at once.
        /// </summary>
        internal void DrawEncounter(float w, float h) {
            Encounter encounter = C.PendingPlayerEncounter;
            if (encounter == null) return;
            Dim(w, h);
            Rect r = Center(w, h, 1000, 700);
            Ui.Document(r, PaperKind.Muster);
            if (encounter.Phase != EncounterPhase.AwaitingDecision) {
                Ui.PanelHeading(r, "Encounter recovery", "Battle preparation interrupted", "The encounter is still waiting on your decision.");
                GUI.Label(new Rect(r.x + 24, r.y + 150, 952, 80), "The battle didn't start. Go back to the encounter to fight, send troops or leave.", _label);
                if (Ui.Button(new Rect(r.x + 24, r.yMax - 72, 340, 48), "Return to the decision", true, true)) {
                    // Clearing _plan first drops any half-prepared battle plan before the campaign
                    // puts the encounter back to its decision.
                    Ui._plan = null;
                    C.RecoverPlayerEncounter("returned from an interrupted battle preparation");
                }
                return;
            }
            BattleSide player = encounter.PlayerSide, enemy = player == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker;
            EncounterOptions options = C.GetEncounterOptions();
            // A party id that no longer resolves contributes an empty name, because String.Join
            // writes null as empty.
            string enemyNames = String.Join(", ", encounter.PartiesOn(enemy).Select(id => C.State.Parties.Get(id)?.Name));
            string allyNames = String.Join(", ", encounter.PartiesOn(player).Where(id => id != C.State.PlayerPartyId).Select(id => C.State.Parties.Get(id)?.Name));
            string sortie = C.SortieOf(encounter);
            // Keep battles are named first, then the three sortie kinds, then attack or defence by
            // the player's side.
            string battleTitle = encounter.IsKeepBattle
                ? (player == BattleSide.Attacker ? "Storm the keep" : "Hold the keep")
                : sortie == "sally" ? "Sally out against the camp"
                : sortie == "breakout" ? "Break through the siege lines"
                : sortie == "breakin" ? "Fight your way to the gate"
                : player == BattleSide.Attacker ? "Prepare your attack" : "Your party is under attack";
            // The biome's enum name is shown in lower case after "Encounter · ".
            Ui.PanelHeading(r, "Encounter · " + encounter.Biome.ToString().ToLowerInvariant(), battleTitle, "Enemy: " + enemyNames);
            Ui.StatCard(new Rect(r.x + 24, r.y + 130, 308, 98), "YOUR SIDE", options.FriendlyTroops.ToString(), "Fit to fight");
            Ui.StatCard(new Rect(r.x + 346, r.y + 130, 308, 98), "ENEMY STRENGTH", "~" + options.EnemyEstimate, "Scouting estimate");
            // P0 shows the estimate as a whole percentage, so 0.63 shows as 63 percent.
            Ui.StatCard(new Rect(r.x + 668, r.y + 130, 308, 98), "VICTORY ESTIMATE", options.WinEstimate.ToString("P0"), "An estimate, not a guarantee");
            GUI.Label(new Rect(r.x + 24, r.y + 246, 952, 50), allyNames.Length > 0 ? "Allies joining you: " + allyNames : "You command your own party. Pick your opening force before you go in.", _muted);
            Ui.Divider(r.x + 24, r.y + 308, 952);
            float y = r.y + 332;
            if (Ui.IconButton(new Rect(r.x + 24, y, 462, 50), UiIcon.Sword, "Deploy & fight", options.CanFight ? "Choose your deployment, then command the battle." : options.FightReason, options.CanFight, true)) {
                // The battle budget comes from the player's setting, when one is set.
                Ui._plan = C.PrepareBattle(_p.CfgBudget.Value > 0 ? (int?)_p.CfgBudget.Value : null);
                // _plan must be set before InitDeployment, which reads its suggested force.
                // Priority and both scrolls are reset so each deployment starts balanced and at
                // the top. The budget passed above is null when the configured value is 0 or less.
                Ui._priority = ReservePriority.Balanced; Ui._deployScroll = Ui._enemyScroll = Vector2.zero; InitDeployment(); _p.Notice = ""; Ui.Screen = UiScreen.Deployment;
                return;
            }
            if (Ui.IconButton(new Rect(r.x + 514, y, 462, 50), UiIcon.Tactics, "Auto-resolve", "Settle it now with your campaign troops. You still take losses.", enabled: options.CanSimulate)) {
                CommitResult auto = C.ChooseAutoResolve();
                // A failed auto-resolve leaves the card up with the error as the notice. A
                // successful one saves.
                if (!auto.Success) _p.Notice = auto.Error; else _p.SaveAfterBattle();
            }
            if (!options.CanFight) GUI.Label(new Rect(r.x + 24, y + 58, 462, 44), options.FightReason, _small);
            GUI.Label(new Rect(r.x + 514, y + 58, 462, 44), options.CanSimulate ? "Losses still apply." : options.FightReason, _small);
            y += 122;
            // The left slot holds one of two buttons. The sacrifice escape appears when leaving
            // troops behind is offered; otherwise Leave appears, disabled with its reason when
            // leaving isn't allowed.
            if (options.CanSacrifice) {
                if (Ui.IconButton(new Rect(r.x + 24, y, 462, 46), UiIcon.Retreat, $"Escape · leave {options.SacrificeCount} troops", "Get away by leaving this many troops behind.")) { C.ChooseSacrifice(); return; }
            } else if (Ui.IconButton(new Rect(r.x + 24, y, 462, 46), UiIcon.Back, "Leave", options.CanLeave ? "Withdraw without fighting." : options.LeaveReason, enabled: options.CanLeave)) { C.ChooseLeave(); return; }
            // Surrender also saves once the choice is made.
            if (Ui.IconButton(new Rect(r.x + 514, y, 462, 46), UiIcon.Flag, "Surrender", "Give up and be taken.", enabled: options.CanSurrender)) { C.ChooseSurrender(); _p.SaveAfterBattle(); return; }
            if (!options.CanLeave) GUI.Label(new Rect(r.x + 24, y + 56, 462, 64), options.LeaveReason, _small);
            GUI.Label(new Rect(r.x + 514, y + 56, 462, 64), options.CanSurrender ? "Give up and be taken." : "Surrender is unavailable for this encounter.", _small);
            y += 124;
            string talkReason = C.EncounterTalkReason();
            // Starting a talk stores the conversation on the host and plays the confirm sound.
            if (Ui.IconButton(new Rect(r.x + 24, y, 462, 46), UiIcon.Diplomacy, "Talk to them", talkReason.Length == 0 ? "Try to talk your way out, pay them off, or make demands of a weaker party." : talkReason, enabled: talkReason.Length == 0)) { Ui._talk = C.StartEncounterTalk(); Ui.PlayUi(UiSound.Confirm); return; }
            GUI.Label(new Rect(r.x + 514, y + 4, 462, 44), talkReason.Length == 0 ? "Persuade, bribe, or demand tribute." : talkReason, _small);
        }

        /// <summary>
        /// Rebuilds _deployCounts from the plan's suggested opening, counting only the player's own
        /// combatants, by kind key. Allies are skipped because BuildPlayerSelection adds them
        /// anyway. A suggestion of three of unit A, one of unit B and the player's hero gives {A:
        /// 3, B: 1, "hero:" + id: 1}.
        /// </summary>
        internal void InitDeployment() {
            _deployCounts.Clear();
            // Start from the suggested opening force, counting the player's own troops by type.
            foreach (int id in _plan.SuggestedInitial) {
                Combatant c = _plan.Manifest.Get(id);
                if (c.PartyId != C.State.PlayerPartyId) continue;
                string key = c.IsHero ? "hero:" + c.HeroId : c.UnitId;
                // TryGetValue leaves n at 0 for a new key, so the first combatant of a kind stores
                // 1.
                _deployCounts.TryGetValue(key, out int n);
                _deployCounts[key] = n + 1;
            }
        }

        /// <summary>
        /// The player's own combatants on the player's side of the manifest, in manifest order.
        /// </summary>
        internal List<Combatant> OwnCombatants() => _plan.Manifest.OnSide(_plan.PlayerSide).Where(c => c.PartyId == C.State.PlayerPartyId).ToList();

        /// <summary>
        /// Suggested initial ids whose party isn't the player's. They go into every selection
        /// unchanged.
        /// </summary>
        internal List<int> AllyInitial() => _plan.SuggestedInitial.Where(id => _plan.Manifest.Get(id).PartyId != C.State.PlayerPartyId).ToList();

        /// <summary>
        /// Turns the per-kind counts into combatant ids. Allies' suggested ids come first. Then,
        /// for each counted kind, it takes the first `count` own combatants of that kind in
        /// ascending Priority. A count above the kind's size takes all of them.
        /// </summary>
        internal List<int> BuildPlayerSelection() {
            // Allies join automatically; the deployment only decides the
            // player's own troops, by type.
            List<int> ids = new List<int>(AllyInitial());
            List<Combatant> own = OwnCombatants().OrderBy(c => c.Priority).ToList();
            // The key is rebuilt exactly as InitDeployment and DrawDeployment build it. A count
            // stored under any other form would match no combatant and add nothing.
            foreach (var kv in _deployCounts) ids.AddRange(own.Where(c => (c.IsHero ? "hero:" + c.HeroId : c.UnitId) == kv.Key).Take(kv.Value).Select(c => c.Id));
            return ids;
        }

        /// <summary>
        /// Counts the slots of the whole selection, allies included, so the "Your opening" figure
        /// and the room checks set allied slots against PlayerSideAllowance. 8 allied slots plus
        /// six two-slot own troops give 20.
        /// </summary>
        internal int SelectedSlots() => BuildPlayerSelection().Sum(id => _plan.Manifest.Get(id).Slots);

        /// <summary>
        /// The deployment page. It has four summary cards, an editable list of the player's troop
        /// kinds with their opening counts, the full enemy roster, reserve-priority buttons and the
        /// launch. A null _plan sends the screen back to the map.
        /// </summary>
        internal void DrawDeployment(float w, float h) {
            TableBackdrop(w, h);  // the screen paints its own background so nothing of the map shows through
            if (_plan == null) { Ui.Screen = UiScreen.Map; return; }
            Rect r = Center(w, h, 1300, 780);
            Ui.Document(r, PaperKind.Muster);
            BattleManifest manifest = _plan.Manifest;
            BattleSide player = _plan.PlayerSide;
            BattleSide enemy = player == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker;
            string mapName = _plan.Map == null ? "No battlefield available" : _plan.Map.Name + (_plan.MapIsStandIn ? " · Generic stand-in battlefield" : "");
            Ui.PanelHeading(r, "Before the battle", "Deploy your warband", mapName);
            // Computed once per pass, before the rows, so every row's room check in this pass uses
            // the selection as it stood when the pass began.
            int selected = SelectedSlots();
            List<Combatant> own = OwnCombatants();
            List<Combatant> enemyAll = manifest.OnSide(enemy).ToList();
            HashSet<int> enemyInitial = new HashSet<int>(_plan.EnemyInitial);
            List<Combatant> allies = manifest.OnSide(player).Where(c => c.PartyId != C.State.PlayerPartyId).ToList();
            // The four cards are: the battle limit shared by both sides, selected slots against
            // the player side's allowance, the enemy opening count with its allocation, and the
            // enemy troops held back.
            Ui.IconStatCard(new Rect(r.x + 24, r.y + 126, 302, 88), UiIcon.Party, _plan.Budget.ToString(), "Battle limit", "Active slots shared across both sides");
            Ui.IconStatCard(new Rect(r.x + 340, r.y + 126, 302, 88), UiIcon.Shield, $"{selected} / {_plan.PlayerSideAllowance}", "Your opening", "Selected slots / your side's allowance");
            Ui.IconStatCard(new Rect(r.x + 656, r.y + 126, 302, 88), UiIcon.Enemy, enemyInitial.Count.ToString(), "Enemy opening", $"{_plan.EnemySideAllowance} allocated slots");
            // Enemy reserves are the full enemy force minus its opening ids.
            Ui.IconStatCard(new Rect(r.x + 972, r.y + 126, 304, 88), UiIcon.Skull, (enemyAll.Count - enemyInitial.Count).ToString(), "Enemy reserves", $"{enemyAll.Count} troops in the full force");
            Ui.SectionLabel(new Rect(r.x + 24, r.y + 234, 616, 24), "Your opening force");
            GUI.Label(new Rect(r.x + 24, r.y + 266, 270, 24), "Troop / formation", _small);
            GUI.Label(new Rect(r.x + 300, r.y + 266, 150, 24), "Opening / total", _small);
            GUI.Label(new Rect(r.x + 494, r.y + 266, 145, 24), "Adjust deployment", _small);
            // Rows group own combatants by the shared kind key, so each hero gets a row of its
            // own.
            var rows = own.GroupBy(c => c.IsHero ? "hero:" + c.HeroId : c.UnitId).ToList();
            // Each row takes 66 pixels, and the content is never shorter than the 300-pixel view.
            Ui._deployScroll = GUI.BeginScrollView(new Rect(r.x + 24, r.y + 298, 638, 300), Ui._deployScroll, new Rect(0, 0, 614, Math.Max(300, rows.Count * 66)));
            int yi = 0;
            foreach (var group in rows) {
                Combatant c = group.First();
                string name = c.IsHero ? C.State.Heroes.Get(c.HeroId)?.Name ?? "Hero" : C.UnitDef(c.UnitId)?.Name ?? c.UnitId;
                _deployCounts.TryGetValue(group.Key, out int count);
                float ry = yi * 66;
                Ui.Surface(new Rect(0, ry, 614, 60));
                Ui.Icon(new Rect(12, ry + 16, 26, 26), c.IsHero ? UiIcon.Hero : Ui.UnitIcon(c.UnitId), Ui.Brass, c.Group + (c.IsHero ? " · Hero" : "") + (c.Slots > 1 ? $" · {c.Slots} slots each" : ""));
                GUI.Label(new Rect(48, ry + 8, 216, 44), new GUIContent(name, c.Group + (c.Slots > 1 ? $" · {c.Slots} slots each" : "")), _label);
                // Shows opening over the kind's total. The tooltip splits it, so 3 of 10 reports 7
                // in reserve.
                GUI.Label(new Rect(276, ry + 9, 124, 24), new GUIContent($"{count} / {group.Count()}", $"{count} in your opening force; {group.Count() - count} in reserve."), _heading);
                Ui.ProgressBar(new Rect(276, ry + 42, 104, 4), group.Count() == 0 ? 0f : (float)count / group.Count());
                if (Ui.IconButton(new Rect(404, ry + 11, 42, 38), UiIcon.Minus, "", "Move one troop into reserve.", count > 0)) _deployCounts[group.Key] = count - 1;
                // Plus and Fill need room for one more of this kind's slots. With an allowance of
                // 40 and 39 selected, a two-slot kind can't be added.
                bool roomForNext = selected + c.Slots <= _plan.PlayerSideAllowance;
                if (Ui.IconButton(new Rect(454, ry + 11, 42, 38), UiIcon.Plus, "", "Add one troop to the opening force.", count < group.Count() && roomForNext)) _deployCounts[group.Key] = count + 1;
                // Fill adds as many as the free slots hold, capped by the kind's size. Allowance
                // 40, 31 selected and 2 slots each give 9 / 2 = 4 more, so a count of 3 becomes 7,
                // or the kind's total if that is smaller.
                if (Ui.Button(new Rect(504, ry + 11, 98, 38), "Fill", count < group.Count() && roomForNext)) _deployCounts[group.Key] = Math.Min(group.Count(), count + Math.Max(0, (_plan.PlayerSideAllowance - selected) / Math.Max(1, c.Slots)));
                yi++;
            }
            if (rows.Count == 0) GUI.Label(new Rect(12, 12, 580, 60), "None of your troops can fight this one. Allies show in your side's allowance.", _muted);
            GUI.EndScrollView();
            Ui.SectionLabel(new Rect(r.x + 690, r.y + 234, 586, 24), "Enemy force · full roster");
            GUI.Label(new Rect(r.x + 702, r.y + 266, 266, 24), "Troop type", _small);
            GUI.Label(new Rect(r.x + 994, r.y + 266, 82, 24), "Total", _small);
            GUI.Label(new Rect(r.x + 1080, r.y + 266, 84, 24), "Opening", _small);
            GUI.Label(new Rect(r.x + 1170, r.y + 266, 86, 24), "Reserve", _small);
            // Enemy kinds are grouped by unit id alone and listed largest first.
            var enemyRows = enemyAll.GroupBy(c => c.UnitId).OrderByDescending(g => g.Count()).ToList();
            Ui._enemyScroll = GUI.BeginScrollView(new Rect(r.x + 690, r.y + 298, 586, 300), Ui._enemyScroll, new Rect(0, 0, 562, Math.Max(300, enemyRows.Count * 48)));
            yi = 0;
            foreach (var group in enemyRows) {
                // The opening count of each kind comes from the plan's EnemyInitial ids; the rest
                // of the kind is reserve.
                int initial = group.Count(c => enemyInitial.Contains(c.Id));
                float ry = yi++ * 48;
                Ui.Surface(new Rect(0, ry, 562, 42));
                Ui.Icon(new Rect(12, ry + 9, 24, 24), Ui.UnitIcon(group.Key), Ui.Muted);
                GUI.Label(new Rect(46, ry + 9, 246, 25), C.UnitDef(group.Key)?.Name ?? group.Key, _label);
                GUI.Label(new Rect(304, ry + 9, 74, 25), group.Count().ToString(), _label);
                GUI.Label(new Rect(390, ry + 9, 76, 25), initial.ToString(), _label);
                GUI.Label(new Rect(480, ry + 9, 70, 25), (group.Count() - initial).ToString(), _label);
            }
            GUI.EndScrollView();
            // Shows "full" once the selection reaches the allowance, and otherwise notes that the
            // remainder joins as reinforcements.
            Ui.IconValue(new Rect(r.x + 24, r.y + 610, 638, 30), selected >= _plan.PlayerSideAllowance ? UiIcon.Check : UiIcon.Skull, selected >= _plan.PlayerSideAllowance ? "Opening force full" : "Remaining troops join as reinforcements", "Reserves come on by themselves as room opens. Take some out to make room in the opening force.");
            Ui.IconValue(new Rect(r.x + 690, r.y + 610, 586, 30), allies.Count > 0 ? UiIcon.Party : UiIcon.Info, allies.Count > 0 ? $"{allies.Count} allied troops" : "Full enemy army shown", allies.Count > 0 ? "Allies command themselves and have their own opening share. You can still take over any of their soldiers." : "Enemy reserves keep coming; this is only part of their army.");
            float actionY = r.y + 654;
            // Auto rebuilds the counts from the suggestion. Clear empties them, leaving only
            // allies in the selection.
            if (Ui.IconButton(new Rect(r.x + 24, actionY, 146, 34), UiIcon.Tactics, "Auto", "Restore the suggested opening force.")) InitDeployment();
            if (Ui.IconButton(new Rect(r.x + 180, actionY, 124, 34), UiIcon.Close, "Clear", "Move all owned troops into reserve.")) _deployCounts.Clear();
            GUI.Label(new Rect(r.x + 330, actionY + 6, 132, 25), "Reserve priority", _small);
            int bi = 0;
            // One button per ReservePriority value, in enum order, 202 pixels apart. A value not
            // named in the label chain is labelled Balanced.
            foreach (ReservePriority p in Enum.GetValues(typeof(ReservePriority))) {
                string label = p == ReservePriority.StrongestFirst ? "Strongest first" : p == ReservePriority.TrainingFirst ? "Training first" : p == ReservePriority.RosterOrder ? "Roster order" : "Balanced";
                if (Ui.Button(new Rect(r.x + 468 + bi * 202, actionY, 190, 34), label, true, p == _priority)) {
                    Ui._priority = p;
                    // The chosen priority is handed to ManifestBuilder.ApplyPriority for the
                    // player's side. BuildPlayerSelection then picks within each kind by combatant
                    // Priority.
                    ManifestBuilder.ApplyPriority(manifest, player, p);
                }
                bi++;
            }
            Ui.Divider(r.x + 24, r.y + 704, 1252);
            // Going back cancels the campaign's preparation and drops the plan before returning to
            // the map.
            if (Ui.Button(new Rect(r.x + 24, r.y + 722, 180, 40), "Back to encounter", true)) { C.CancelPreparation(); Ui._plan = null; Ui.Screen = UiScreen.Map; return; }
            // Validated on every pass. A non-empty reason disables Position troops and is shown in
            // the bottom label in place of the notice.
            string reason = C.ValidateInitialSelection(_plan, BuildPlayerSelection());
            if (Ui.Button(new Rect(r.x + 1040, r.y + 722, 236, 40), "Position troops", string.IsNullOrEmpty(reason), true)) {
                // The plan and the selection are taken into locals before _p.LaunchBattle is
                // called.
                BattlePlan plan = _plan; List<int> initial = BuildPlayerSelection();
                _p.LaunchBattle(plan, initial);
                if (Screen != UiScreen.Deployment) Ui._plan = null;   // kept while the engine loads
                return;
            }
            GUI.Label(new Rect(r.x + 230, r.y + 720, 790, 48), string.IsNullOrEmpty(reason) ? _p.Notice ?? "" : reason, _small);
        }

        /// <summary>
        /// The HUD for the active battle session, chosen in order. A town visit or tournament in
        /// progress gets its own HUD. Deploying, loading or placing, failed, and results each get a
        /// page. Otherwise the live battle boards are drawn. With no active battle the screen
        /// returns to the map.
        /// </summary>
        internal void DrawBattleHud(float w, float h) {
            BattleSession b = _p.ActiveBattle;
            if (b == null) { Ui.Screen = UiScreen.Map; return; }
            if (b.IsTownVisit && b.Phase == BattlePhase.Fighting) { Ui.DrawTownVisitHud(b, w, h); return; }   // the walk round the town, its own HUD
            if (b.IsTournament && (b.Phase == BattlePhase.Fighting || b.Phase == BattlePhase.Results)) { Ui.DrawTournamentHud(b, w, h); return; }  // the staged tournament, its own HUD
            if (b.Phase == BattlePhase.Deploying) { Ui.DrawBattleDeployment(b, w, h); return; }
            if (b.Phase == BattlePhase.Loading || b.Phase == BattlePhase.Placing) {
                TableBackdrop(w, h);  // no paused battle lies under this wait
                Rect p = Center(w, h, 800, 120);
                Ui.Document(p, PaperKind.Proclamation);
                // _title is a shared style, so its alignment is switched only for this title and
                // restored right after. Without the restore, other panels would draw centred
                // titles.
                var old = _title.alignment; _title.alignment = TextAnchor.MiddleCenter;
                Ui.Title(new Rect(p.x + 30, p.y + 36, p.width - 60, 48), b.Status, false);
                _title.alignment = old;
                return;
            }
            if (b.Phase == BattlePhase.Failed) {
                Dim(w, h);
                Rect p = Center(w, h, 700, 220);
                Ui.Document(p, PaperKind.Note);
                // The closing sentence is chosen in order: practice, developer siege, tournament,
                // town visit, then an ordinary battle.
                GUI.Label(new Rect(p.x + 24, p.y + 20, 650, 120), (b.IsTownVisit ? "Your walk round the town could not continue: " : "The battle could not continue: ") + b.FailureReason + (_p.IsPractice ? "\nYour campaign is unchanged." : _p.IsDeveloperSiege ? "\nReturn to the developer test tools. Your campaign is unchanged." : b.IsTournament ? "\nNothing changed; the match will be fought again." : b.IsTownVisit ? "\nNothing in your campaign changed." : "\nNothing happened; you're back at the encounter."), _label);
                // In a developer siege the button uses the plugin's test label and stays disabled
                // until the siege can end.
                if (Ui.Button(new Rect(p.x + 230, p.y + 150, 240, 44), _p.IsDeveloperSiege ? _p.TestReturnLabel : "Return to the map", enabled: !_p.IsDeveloperSiege || _p.CanEndDeveloperSiege, accent: true)) _p.ReturnFromBattle();
                return;
            }
            if (b.Phase == BattlePhase.Results) {
                DrawBattleFeed(b, w, h);
                // The results note is centred horizontally and sits 260 pixels above the bottom,
                // at x = 580 on a 1920-wide screen.
                Rect p = new Rect(w / 2f - 380, h - 260, 760, 120);
                Ui.Document(p, PaperKind.Note);
                // Shows the encounter's summary only after a successful commit, and the session
                // status otherwise.
                GUI.Label(new Rect(p.x + 20, p.y + 12, 720, 60), b.Commit != null && b.Commit.Success ? b.Plan.Encounter.ResultSummary : b.Status, _label);
                if (Ui.IconButton(new Rect(p.x + 250, p.y + 70, 260, 40), _p.IsDeveloperSiege && !_p.IsPractice ? UiIcon.Engineering : UiIcon.Campaign, _p.IsDeveloperSiege && !_p.IsPractice ? "Test tools (Tab)" : "Campaign (Tab)", _p.IsPractice ? "Back to your campaign, just as you left it." : _p.IsDeveloperSiege ? "Discard the test world and set up another siege." : "Back to the campaign to see how it went.", enabled: !_p.IsDeveloperSiege || _p.CanEndDeveloperSiege, accent: true)) _p.ReturnFromBattle();
                return;
            }
            // During a developer siege or practice, an end button sits at the top left. A click
            // returns from the battle before the rest of the HUD is drawn.
            if (_p.IsDeveloperSiege && Ui.IconButton(new Rect(10, 130, 236, 36), UiIcon.Close, _p.IsPractice ? "End practice · F9" : "End test · F9", _p.IsPractice ? "Stop the practice and go back to your campaign, unchanged." : "Stop this test immediately and return to the siege tools. Your campaign is unchanged.", enabled: _p.CanEndDeveloperSiege)) { _p.ReturnFromBattle(); return; }
            // Each board goes through Ui.CachedPanel with a name, a rect, a number and a value
            // that follows what the board shows: slow motion here, the armed cursor order for the
            // orders board, and the overlay text for the performance overlay.
            Ui.CachedPanel("battle bar", BattleBarRect(w), 0.5f, b.SlowMotion, true, () => DrawBattleBar(b, w));
            // The siege band sits under the resource bar, same position and
            // sizes, so both read as one pair of boards at the set's top.
            if (b.IsSiegeBattle) Ui.CachedPanel("siege bar", CampaignUi.SiegeBarRect, 0.5f, null, true, () => DrawSiegeBar(b));
            Ui.CachedPanel("orders", CampaignUi.BattleOrdersRect(b, h), 0.5f, b.CursorOrderArmed, true, () => Ui.DrawBattleOrders(b, w, h));
            Ui.DrawBattleOrderFeedback(b, h);
            Rect feedRect = Ui.BattleFeedRect(b, w, h);
            // The feed is drawn only when its rect has width. Its value joins the line count and
            // the last line, so it changes whenever a line is added.
            if (feedRect.width > 0f) Ui.CachedPanel("feed", feedRect, 1f, b.Feed.Count + "|" + b.Feed[b.Feed.Count - 1], true, () => DrawBattleFeed(b, w, h));
            // The performance overlay, rebuilt by the panel cache when its text changes.
            if (_p.ShowPerfOverlay) {
                string overlayText = Ui.PerfOverlayText();
                Ui.CachedPanel("performance", Ui.PerfOverlayRect(w, overlayText), 5f, overlayText, true, () => Ui.DrawPerfOverlay(w, overlayText));
            }
            // The entry or stalemate choice is drawn over the HUD. Keep going calls KeepWaiting,
            // and Withdraw calls RetreatAll.
            if (b.EntryChoicePending || b.StalemateChoicePending) {
                Rect p = Center(w, h, 640, 170);
                Ui.Document(p, PaperKind.Note);
                GUI.Label(new Rect(p.x + 20, p.y + 14, 600, 70), b.EntryChoicePending ? "Reinforcements can't find a safe way in." : "The fighting has stalled.", _label);
                if (Ui.IconButton(new Rect(p.x + 20, p.y + 104, 280, 44), UiIcon.Play, "Keep going", "Keep waiting.")) b.KeepWaiting();
                if (Ui.IconButton(new Rect(p.x + 340, p.y + 104, 280, 44), UiIcon.Retreat, "Withdraw", "Order your whole side to retreat.", accent: true)) b.RetreatAll();
            }
        }

        // The battle bar's board rect.
        internal static Rect BattleBarRect(float w) { return new Rect(w / 2f - 520f, 8f, 1040, 58); }

        /// <summary>
        /// The top bar. For each side it shows active, incoming, reserve and resolved counts from
        /// the battle's scheduler, the player's on the left half and the enemy's on the right.
        /// Below them is a line about the next enemy reinforcements.
        /// </summary>
        internal void DrawBattleBar(BattleSession b, float w) {
            BattleSide p = b.Plan.PlayerSide, o = p == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker;
            SideStatus ps = b.Scheduler.Status(p), os = b.Scheduler.Status(o);
            Rect r = BattleBarRect(w);
            Ui.Board(r);
            _skin.IronStrap(new Rect(r.center.x - 3f, r.y + 4f, 6f, r.height - 8f));  // an iron strap at the midline
            Ui.Title(new Rect(r.x + 14, r.y + 4, 66, 26), "You", false);
            Ui.Title(new Rect(r.x + 534, r.y + 4, 66, 26), "Enemy", false);
            var icons = new[] { UiIcon.Sword, UiIcon.Play, UiIcon.Clock, UiIcon.Minus };
            string[] labels = { "Active on the field", "Incoming reinforcements", "Waiting in reserve", "Out of action (downed or withdrawn)" };
            // The four arrays line up by index with icons and labels. Index 0 also shows temporary
            // summons, so 20 active with 3 temporary reads "20+3".
            int[] mine = { ps.Active, ps.Incoming, ps.Reserve, ps.Resolved };
            int[] theirs = { os.Active, os.Incoming, os.Reserve, os.Resolved };
            for (int i = 0; i < icons.Length; i++) {
                string pv = mine[i].ToString() + (i == 0 && ps.Temporary > 0 ? "+" + ps.Temporary : "");
                string ev = theirs[i].ToString() + (i == 0 && os.Temporary > 0 ? "+" + os.Temporary : "");
                string temp = i == 0 ? " (troops + temporary summons)" : "";
                // Columns step 104 pixels, from x + 84 for the player and x + 604 for the enemy.
                // The two halves meet at the iron strap at the middle of the 1040-wide bar.
                Ui.IconValue(new Rect(r.x + 84 + i * 104, r.y + 3, 100, 25), icons[i], pv, "Your side: " + labels[i] + temp);
                Ui.IconValue(new Rect(r.x + 604 + i * 104, r.y + 3, 100, 25), icons[i], ev, "Enemy: " + labels[i] + temp);
            }
            // Three cases. A scheduled arrival shows whole seconds, so 12.4 reads "12s".
            // Unscheduled reserves list the next candidate group as count-and-name pairs with the
            // delay. With no reserves left, the line reads "No enemy reserves".
            string reserve = os.NextArrivalIn.HasValue ? $"Enemy reinforcements arriving in {os.NextArrivalIn.Value:0}s" : os.Reserve > 0 ? "Next enemy group (not yet scheduled): " + string.Join(", ", os.NextCandidate.Select(kv => kv.Value + " " + (_p.Campaign.UnitDef(kv.Key)?.Name ?? kv.Key))) + $"  — waiting: {os.Delay}" : "No enemy reserves";
            GUI.Label(new Rect(r.x + 14, r.y + 32, 1010, 22), reserve + (b.SlowMotion ? "      Slow motion" : ""), _small);
        }

        // The band under the resource bar in a siege: the state of the gate,
        // the defences, and the siege engines at work.
        internal void DrawSiegeBar(BattleSession b) {
            // The board uses SiegeBarRect, while the value and the label inside it use fixed
            // screen positions, (20, 83) and (48, 105), not offsets from r.
            Rect r = CampaignUi.SiegeBarRect;
            Ui.Board(r, brackets: false);  // a report, not a control
            // An open gate reads "Gate broken". Integrity 0.734 reads "Gate 73%", plus " · Ram
            // striking" or " · Battering" while the gate is being worked. The defence summary is
            // appended after a wider separator when it isn't empty.
            Ui.IconValue(new Rect(20f, 83f, 440f, 24f),
                UiIcon.Castle,
                (b.SiegeGateOpen ? "Gate broken" : "Gate " + (b.SiegeGateIntegrity * 100).ToString("0") + "%" + (b.SiegeGateWorking ? (b.SiegeHasRam ? " · Ram striking" : " · Battering") : "")) + (string.IsNullOrEmpty(b.SiegeDefenceSummary) ? "" : "  ·  " + b.SiegeDefenceSummary),
                "Ways in: breaches, siege towers pushed to the wall, ladders raised at the wall foot, and the gate once the ram (or crews by hand) breaks it. Troops on Attack crew engines, climb and storm on their own (each group's siege orders choose which engines and ways in it uses). Defenders man the walls, guard ladder tops and throw ladders down when nobody's on them. Beat the defenders to take the place.");
            GUI.Label(new Rect(48f, 105f, 410f, 20f), b.SiegeEngineSummary, _small);
        }

        // The last lines of the battle feed.
        internal void DrawBattleFeed(BattleSession battle, float w, float h) {
            // Results show the last two feed lines and the live battle the last three. Math.Max
            // keeps a short feed whole: a one-line feed skips nothing.
            bool results = battle.Phase == BattlePhase.Results;
            int count = results ? 2 : 3;
            List<string> lines = battle.Feed.Skip(Math.Max(0, battle.Feed.Count - count)).ToList();
            if (lines.Count == 0) { return; }
            const float feedWidth = 336f;  // the text column
            // Heights are measured before drawing, so each label gets its wrapped height and the
            // next starts 6 pixels below it.
            float[] heights = lines.Select(line => Ui.FeedLineHeight(line)).ToArray();  // wraps to the column width
            Rect r = Ui.BattleFeedRect(battle, w, h);
            Ui.Document(r, PaperKind.Note);
            Ui.SectionLabel(new Rect(r.x + 12, r.y + 10, feedWidth, 18), results ? "Battle recap" : "Battle updates");
            float y = r.y + 34;
            for (int i = 0; i < lines.Count; i++) {
                // The tooltip repeats the line in full.
                GUI.Label(new Rect(r.x + 12, y, feedWidth, heights[i]), new GUIContent(lines[i], lines[i]), _battleFeedLabel);
                y += heights[i] + 6;
            }
        }

        /// <summary>
        /// Draws C.State.Player.LastReport when there is one, with the verdict, the player party's
        /// losses and gains, optional rescued-troop tabs and a summary body. Continue calls
        /// C.AcknowledgeReport.
        /// </summary>
        internal void DrawReport(float w, float h) {
            BattleReport report = C.State.Player.LastReport;
            if (report == null) return;
            Ui.PrepareReportView(report);
            Dim(w, h);
            Rect r = Center(w, h, 1240, 730);
            Ui.Document(r, PaperKind.Missive);
            // Capture is checked before victory, so a captured player reads as a defeat. A report
            // with no winner reads "No victor".
            string verdict = report.PlayerCaptured ? "Defeat · taken captive" : report.PlayerWon ? "Victory" : report.Winner == WinnerSide.None ? "No victor" : "Defeat";
            Ui.DocTitle(new Rect(r.x + 72, r.y + 16, 1048, 40), verdict, report.PlayerWon ? UiIcon.Victory : UiIcon.Enemy, null, 50f);
            Ui.Icon(new Rect(r.xMax - 50, r.y + 26, 24, 24), report.Simulated ? UiIcon.Simulate : UiIcon.Info, Ui.Muted, (report.Simulated ? "Auto-resolved battle. " : "Battle report. ") + "Includes reserves who never got on the field.");
            // The player's party row may be missing; each card then shows 0.
            PartyBattleReport player = report.Parties.FirstOrDefault(p => p.PartyId == C.State.PlayerPartyId);
            Ui.IconStatCard(new Rect(r.x + 24, r.y + 76, 286, 80), UiIcon.Skull, (player?.Killed ?? 0).ToString(), "Fallen", "Gone for good");
            Ui.IconStatCard(new Rect(r.x + 326, r.y + 76, 286, 80), UiIcon.Health, (player?.Wounded ?? 0).ToString(), "Wounded", "Your troops that need time to recover");
            Ui.IconStatCard(new Rect(r.x + 628, r.y + 76, 286, 80), UiIcon.Prisoners, (player?.PrisonersTaken ?? 0).ToString(), "Prisoners", "Enemies captured by your party");
            Ui.IconStatCard(new Rect(r.x + 930, r.y + 76, 286, 80), UiIcon.Gold, (player?.Loot ?? 0).ToString("N0"), "Loot", "Denars earned by your party");
            bool hasSpoils = (report.RescuedTroops?.TotalTroops ?? 0) > 0 || report.RescuedRecruited > 0 || report.RescuedReleased > 0;
            // Without spoils the tab is forced back to 0, so the summary shows and no rescued tab
            // is left selected.
            if (!hasSpoils) Ui._reportTab = 0;
            if (hasSpoils) Ui.DrawReportTabs(r, report);
            // With tabs, the body starts 46 pixels lower and is 46 pixels shorter, so it ends at
            // 606 either way.
            Rect body = new Rect(r.x + 24, r.y + (hasSpoils ? 222 : 176), 1192, hasSpoils ? 384 : 430);
            if (_reportTab == 1) Ui.DrawRescuedTroops(body, report); else Ui.DrawReportSummary(body, report);
            PanelFeedback(new Rect(r.x + 24, r.y + 617, 1192, 28));
            Ui.PanelFooter(r);
            int rescued = report.RescuedTroops?.TotalTroops ?? 0;
            // Five rescued troops give "Continue · 5 leave". Without rescued troops, a captured
            // player gets "Continue to recovery".
            string cont = rescued > 0 ? $"Continue · {rescued} leave" : report.PlayerCaptured ? "Continue to recovery" : "Campaign";
            string contTip = rescued > 0 ? $"Continue. The {rescued} you didn't recruit will leave for good." : report.PlayerCaptured ? "Close the report and go on to captivity and recovery." : "Close the report and carry on.";
            if (Ui.IconButton(new Rect(r.xMax - 334, r.yMax - 64, 310, 44), report.PlayerCaptured ? UiIcon.Prisoners : UiIcon.Campaign, cont, contTip, accent: true)) C.AcknowledgeReport();
        }

        /// <summary>
        /// Shortens s to n characters, the last being an ellipsis. Trim("Campaign", 5) gives
        /// "Camp…", and null gives "".
        /// </summary>
        internal static string Trim(string s, int n) => s == null ? "" : s.Length > n ? s.Substring(0, n - 1) + "…" : s;

        /// <summary>
        /// Returns the first reason an upgrade is blocked, or "" when it is allowed. The checks run
        /// in order: captivity, an ongoing encounter or battle, no healthy troop, XP, denars, then
        /// the required settlement. A stack with 30 XP against a 50 XP upgrade gives "Needs 20 more
        /// XP".
        /// </summary>
        internal string UpgradeReason(TabsBannerlord.Core.State.TroopStack stack, TabsBannerlord.Core.Content.UpgradeDef upgrade) {
            if (C.State.Player.Activity == PlayerActivity.Captive) return "Unavailable while captive";
            if (C.State.Player.Activity == PlayerActivity.InEncounter || C.State.Player.Activity == PlayerActivity.InBattle) return "Resolve the encounter first";
            if (stack.Healthy == 0) return "Needs a healthy troop";
            if (stack.Xp < upgrade.Xp) return $"Needs {upgrade.Xp - stack.Xp} more XP";
            // The price comes from C.UpgradePrice for the player party, so it can differ from the
            // upgrade's listed gold.
            long cost = C.UpgradePrice(C.State.PlayerParty, upgrade.Gold);
            if (C.State.PlayerClan.Gold < cost) return $"Needs {cost} denars";
            if (!string.IsNullOrEmpty(upgrade.RequiresSettlement)) {
                var here = C.State.Settlements.Get(C.State.PlayerParty.CurrentSettlementId);
                // The settlement type is compared by its enum name against RequiresSettlement, and
                // the player party must be inside a settlement.
                if (C.State.PlayerParty.State != PartyState.InSettlement || here == null || here.Type.ToString() != upgrade.RequiresSettlement) return "Visit a " + upgrade.RequiresSettlement;
            }
            return "";
        }

        /// <summary>
        /// The roster page. Its Troops tab lists the party's troop stacks, filtered by name, with
        /// release and upgrade buttons. Its Prisoners tab hands both the summary and the list to
        /// the host's prisoner methods.
        /// </summary>
        internal void DrawPartyScreen(float w, float h) {
            Dim(w, h);
            Rect r = Center(w, h, 1180, 770);
            Ui.Document(r, PaperKind.Muster);
            TabsBannerlord.Core.State.Party party = C.State.PlayerParty;
            TabsBannerlord.Core.State.Hero hero = C.State.PlayerHero;
            // A missing party or hero closes the roster.
            if (party == null || hero == null) { Ui._partyOpen = false; return; }
            Ui.PanelHeading(r, "Party and progression", party.Name, $"{hero.Name} · {hero.Health:P0} health · {C.UnitDef(hero.UnitId)?.Name ?? hero.UnitId}");
            // The prisoners tab shows its own summary in place of the party cards.
            if (_partyPrisoners) { Ui.DrawPrisonerSummary(r, party); }
            else {
                Ui.IconStatCard(new Rect(r.x + 24, r.y + 126, 271, 88), UiIcon.Party, $"{party.Troops.TotalTroops} / {C.PartySizeLimit(party)}", "Capacity", "Troops in your party / troop limit");
                // Shows healthy over wounded, not a part of a total.
                Ui.IconStatCard(new Rect(r.x + 311, r.y + 126, 271, 88), UiIcon.Health, $"{party.Troops.TotalHealthy} / {party.Troops.TotalWounded}", "Healthy / wounded", "Ordinary troops ready for battle / recovering");
                Ui.IconStatCard(new Rect(r.x + 598, r.y + 126, 271, 88), UiIcon.Clock, $"{C.DailyWages(party):0}", "Daily wages", "Denars paid from your treasury each day");
                Ui.IconStatCard(new Rect(r.x + 885, r.y + 126, 271, 88), UiIcon.Gold, $"{C.State.PlayerClan.Gold:N0}", "Treasury", "Denars available for upgrades");
            }
            if (Ui.TabButton(new Rect(r.x + 24, r.y + 234, 160, 38), UiIcon.Party, "Troops", "Train and upgrade your troops.", enabled: true, selected: !_partyPrisoners)) Ui._partyPrisoners = false;
            if (Ui.TabButton(new Rect(r.x + 194, r.y + 234, 190, 38), UiIcon.Prisoners, "Prisoners", "Recruit, release or transfer prisoners.", enabled: true, selected: _partyPrisoners)) Ui._partyPrisoners = true;
            if (_partyPrisoners) { Ui.DrawPrisonerRoster(r, party); }
            else {
                // Find a troop type by name, the roster counterpart to the
                // prisoner Find box.
                GUI.Label(new Rect(r.x + 410, r.y + 241, 92, 26), "Find", _label);
                // The search is capped at 50 characters. Any change resets the scroll to the top.
                string newFind = GUI.TextField(new Rect(r.x + 466, r.y + 234, 470, 38), _rosterFilter, 50, _field);
                if (newFind != _rosterFilter) { Ui._rosterFilter = newFind; Ui._partyScroll = Vector2.zero; }
                if (_rosterFilter.Length > 0 && Ui.IconButton(new Rect(r.x + 946, r.y + 234, 42, 38), UiIcon.Close, "", "Clear troop search")) { Ui._rosterFilter = ""; Ui._partyScroll = Vector2.zero; }
                Ui.Icon(new Rect(r.xMax - 54, r.y + 241, 24, 24), UiIcon.Help, Ui.Muted, "Each upgrade trains one healthy troop, using the stack's shared XP and the denars shown.");
                // A case-insensitive substring match on the unit's name, or its id when it has no
                // definition. An empty filter matches every stack, since IndexOf("") returns 0.
                var liveStacks = party.Troops.Stacks.Where(st => (C.UnitDef(st.UnitId)?.Name ?? st.UnitId).IndexOf(_rosterFilter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                // Gives the same height the loop below uses: each stack takes 82 pixels plus 78
                // per row of three upgrade tiles. Four upgrades need 2 rows, so the stack takes
                // 238 pixels.
                float contentH = liveStacks.Sum(st => 82 + ((C.UnitDef(st.UnitId)?.Upgrades.Count ?? 0) + 2) / 3 * 78);
                float height = Math.Max(contentH, 80);
                Ui._partyScroll = GUI.BeginScrollView(new Rect(r.x + 24, r.y + 290, 1132, 346), Ui._partyScroll, new Rect(0, 0, 1108, Math.Max(346, height)));
                float yy = 0f;
                if (liveStacks.Count == 0) {
                    GUI.Label(new Rect(16, 16, 1076, 50), party.Troops.Stacks.Count == 0 ? "Nobody yet. Recruit volunteers in a village or town." : "No troops match your search.", _muted);
                    yy = 80f;
                }
                foreach (var stack in liveStacks) {
                    TabsBannerlord.Core.Content.UnitDef def = C.UnitDef(stack.UnitId);
                    int rows = ((def?.Upgrades.Count ?? 0) + 2) / 3;    // three small upgrade tiles per row below the stack card
                    float rowH = 74 + rows * 78;
                    Ui.Surface(new Rect(0, yy, 1108, rowH));
                    Ui.Icon(new Rect(16, yy + 15, 32, 32), Ui.UnitIcon(stack.UnitId), Ui.Brass, def != null ? $"Tier {def.Tier} · {def.DailyWage} denars per troop per day" : stack.UnitId);
                    GUI.Label(new Rect(62, yy + 10, 360, 28), def?.Name ?? stack.UnitId, _heading);
                    Ui.IconValue(new Rect(62, yy + 42, 160, 23), UiIcon.Gold, def == null ? "—" : def.DailyWage + "/day", "Daily wage per troop");
                    if (def != null) GUI.Label(new Rect(242, yy + 44, 160, 23), "Tier " + def.Tier, _small);
                    Ui.IconValue(new Rect(448, yy + 14, 172, 28), UiIcon.Shield, stack.Healthy.ToString(), "Healthy troops ready for battle");
                    Ui.IconValue(new Rect(640, yy + 14, 180, 28), UiIcon.Health, stack.Wounded.ToString(), "Wounded troops recovering");
                    Ui.IconValue(new Rect(840, yy + 14, 120, 28), UiIcon.Upgrade, stack.Xp.ToString("N0"), "XP shared by this stack");
                    // Release one troop, or the whole stack with Shift held.
                    int relCount = UnityEngine.Event.current.shift ? stack.Total : 1;
                    // The reason is checked for the same count, one or the whole stack, that the
                    // click would release.
                    string relReason = C.TroopReleaseReason(stack.UnitId, relCount);
                    if (Ui.IconButton(new Rect(968, yy + 10, 124, 36), UiIcon.Close, "Release", relReason.Length == 0 ? $"Send one {def?.Name ?? stack.UnitId} home (wounded first). Shift-click: all {stack.Total}." : relReason, enabled: relReason.Length == 0)) CommandFeedback(C.ReleaseTroops(stack.UnitId, UnityEngine.Event.current.shift ? stack.Total : 1));
                    if (def != null) for (int i = 0; i < def.Upgrades.Count; i++) {
                        var upgrade = def.Upgrades[i];
                        TabsBannerlord.Core.Content.UnitDef target = C.UnitDef(upgrade.To);
                        string reason = UpgradeReason(stack, upgrade);
                        // Tile i sits at column i % 3 and row i / 3. The fifth upgrade (i = 4)
                        // goes to x = 380 in the second row.
                        float x = 16 + (i % 3) * 364;
                        float rowY = yy + 72 + (i / 3) * 78;
                        // A training tile: the target's name on the button, and
                        // the xp and denar costs side by side under it.
                        long price = C.UpgradePrice(C.State.PlayerParty, upgrade.Gold);
                        string tip = $"Upgrade one troop to {target?.Name ?? upgrade.To}. Costs {upgrade.Xp} XP and {price} denars.";
                        if (Ui.IconButton(new Rect(x, rowY, 348, 38), UiIcon.Upgrade, target?.Name ?? upgrade.To, reason.Length > 0 ? reason + ". " + tip : tip, enabled: reason.Length == 0)) CommandFeedback(C.UpgradeTroops(stack.UnitId, upgrade.To, 1));
                        // A blocked tile shows its reason under the button; an open tile shows
                        // both costs.
                        if (reason.Length > 0) GUI.Label(new Rect(x, rowY + 44, 348, 28), new GUIContent(reason, tip), _small);
                        else {
                            // Both costs, side by side.
                            Ui.IconValue(new Rect(x + 10, rowY + 44, 144, 26), UiIcon.Upgrade, upgrade.Xp + " XP", "Training XP cost");
                            Ui.IconValue(new Rect(x + 184, rowY + 44, 144, 26), UiIcon.Gold, price.ToString(), "Denar cost");
                        }
                    }
                    yy += rowH + 8;
                }
                GUI.EndScrollView();
            }
            PanelFeedback(new Rect(r.x + 24, r.y + 650, 1132, 28));
            Ui.PanelFooter(r);
            if (Ui.IconButton(new Rect(r.x + 24, r.yMax - 64, 280, 44), UiIcon.Hero, "Heroes", "Your skills, companions and party roles.", true)) Ui.OpenCharacters();
            if (Ui.IconButton(new Rect(r.x + 318, r.yMax - 64, 200, 44), UiIcon.Trade, "Cargo", "Trade goods, workshops and contracts. [I]", true)) Ui.OpenEconomy();
            // Done only clears the host's roster flag.
            if (Ui.IconButton(new Rect(r.xMax - 264, r.yMax - 64, 240, 44), UiIcon.Check, "Done", "Close the party roster.", enabled: true, accent: true)) Ui._partyOpen = false;
        }

        // Save dialog

        internal void DrawIronmanSaveNote(Rect r) {
            // With no active slot, the note reads "Ironman · campaign".
            Ui.IconValue(new Rect(r.x + 24, r.y + 128, 712, 30), UiIcon.Save, "Ironman · " + (_p.ActiveSlot.Length > 0 ? _p.ActiveSlot : "campaign"), "This campaign keeps one save, written automatically.");
            GUI.Label(new Rect(r.x + 24, r.y + 166, 712, 92), "This campaign saves itself: each day, when an encounter begins, before and after battles and when you leave. No manual saves, no going back. Loading another campaign saves this one first.", _small);
        }

        /// <summary>
        /// The save dialog over the campaign. Developer test worlds skip it, and while the
        /// difficulty page is open it draws that page instead. Ironman campaigns see a note in
        /// place of the slot field. Load, the menu exit, tutorial, Discord and Close appear in both
        /// cases.
        /// </summary>
        internal void DrawSaveDialog(float w, float h) {
            // Test worlds are never saved; outside practice, go back to the siege tools.
            if (_p.IsDeveloperSiege) {
                Ui._saveOpen = false;
                if (!_p.IsPractice) Ui.OpenDeveloperTools();
                return;
            }
            // While the difficulty flag is set, the dialog hands the whole pass to
            // Ui.DrawDifficulty.
            if (Ui._difficultyOpen) { Ui.DrawDifficulty(w, h); return; }
            Dim(w, h);
            Rect r = Center(w, h, 760, 500);
            Ui.Document(r, PaperKind.Codex);
            Ui.PanelHeading(r, "Campaign record", "Save your progress", C.IsIronman ? "An Ironman campaign keeps a single record." : "Save by hand, or go back to another campaign.");
            string settingsReason = GameSettings.AvailabilityReason();
            if (Ui.IconButton(new Rect(r.xMax - 224, r.y + 18, 200, 40), UiIcon.Settings, "Game settings", settingsReason.Length == 0 ? "TABS's settings: video, audio, gameplay and controls." : settingsReason, enabled: settingsReason.Length == 0, accent: false)) { Ui.OpenGameSettings(); return; }
            // Setting the flag and returning leaves the next passes to the difficulty page.
            if (Ui.IconButton(new Rect(r.xMax - 436, r.y + 18, 200, 40), UiIcon.Shield, "Difficulty", "Now " + C.DifficultyPreset + ". Damage taken, persuasion, map speed, guards and other lords' parties. Change it at any time.", true)) { Ui._difficultyOpen = true; return; }
            if (C.IsIronman) DrawIronmanSaveNote(r);
            else {
                GUI.Label(new Rect(r.x + 24, r.y + 128, 712, 26), "Save slot name", _label);
                // The typed name is sanitised into a slot. exists compares that slot
                // case-insensitively against the cached list, so the wording and the button switch
                // between create and update as the player types.
                Ui._saveName = GUI.TextField(new Rect(r.x + 24, r.y + 162, 712, 42), _saveName ?? "", 128, _field);
                string slot = TabsBannerlord.Core.Persistence.SaveSystem.SanitizeSlot(_saveName);
                bool named = !string.IsNullOrWhiteSpace(_saveName);
                bool exists = SaveList().Any(s => string.Equals(s.Slot, slot, StringComparison.OrdinalIgnoreCase));
                GUI.Label(new Rect(r.x + 24, r.y + 218, 712, 42), !named ? "Enter a name for this save." : exists ? "This updates the existing save in “" + slot + "”. The last one is kept as a backup." : "A new save will be created in “" + slot + "”.", _small);
                if (Ui.IconButton(new Rect(r.x + 24, r.y + 270, 344, 46), UiIcon.Save, exists ? "Update save" : "Create save", exists ? "Overwrite this slot. The last save is kept as a backup." : "Make a new save.", enabled: named, accent: true)) {
                    // The raw name goes to SaveCampaign, while the notice and ActiveSlot use the
                    // sanitised slot.
                    TabsBannerlord.Core.Persistence.WriteResult result = _p.SaveCampaign(_saveName, TabsBannerlord.Core.Persistence.SaveKind.Manual, "manual save");
                    _p.Notice = result.Success ? "Saved to " + slot + "." : result.Error;
                    if (result.Success) {
                        _p.ActiveSlot = slot;
                        // Clearing the cached list makes the next SaveList call fetch again, so
                        // the new slot appears.
                        Ui._saveList = null;
                        Ui._saveOpen = false;
                    }
                }
            }
            // Load is drawn for ironman campaigns as well.
            if (Ui.IconButton(new Rect(r.x + 392, r.y + 270, 344, 46), UiIcon.Load, "Load", "Browse saved campaigns.", true)) {
                Ui._saveOpen = false;
                Ui._saveList = null;
                Ui.Screen = UiScreen.Load;
            }
            Ui.Divider(r.x + 24, r.y + 336, 712);
            GUI.Label(new Rect(r.x + 24, r.y + 352, 712, 60), _p.Notice ?? "", _small);
            Ui.PanelFooter(r);
            if (Ui.IconButton(new Rect(r.x + 24, r.yMax - 64, 280, 44), UiIcon.Back, "Save and return to menu", "Save and go back to the main menu.", true)) {
                // Saves to the active slot and leaves campaign mode only if the write succeeded. A
                // failure keeps the dialog open with the error in the notice.
                TabsBannerlord.Core.Persistence.WriteResult quit = _p.SaveCampaign(_p.ActiveSlot, TabsBannerlord.Core.Persistence.SaveKind.Manual, "quit");
                if (quit.Success) {
                    Ui._saveOpen = false;
                    Ui._saveList = null;
                    _p.ExitMode();
                    return;
                }
                _p.Notice = "Could not save: " + quit.Error;
            }
            if (Ui.IconButton(new Rect(r.x + 316, r.yMax - 64, 172, 44), UiIcon.Help, C.TutorialActive ? "Tutorial parts" : "Tutorial", "Guided parts: the basics, battles, sieges, kingdoms, the arena, horses, smithing and more. Choose the ones you want.", true)) {
                Ui._saveOpen = false;
                Ui.OpenTutorialChooser();
                return;
            }
            if (Ui.BlueButton(new Rect(r.x + 500, r.yMax - 64, 124, 44), UiIcon.Chat, "Discord", "Join the TABS: Bannerlord Discord server (opens in your browser).")) Ui.OpenDiscord();
            if (Ui.IconButton(new Rect(r.xMax - 124, r.yMax - 64, 100, 44), UiIcon.Close, "Close", "Return to the campaign.", true)) Ui._saveOpen = false;
        }

        // Developer view of each active party's current task and scored alternatives.
        internal void DrawInspector(float w, float h) {
            // Lists every party except destroyed ones and the player's, 80 pixels each. Each entry
            // shows kind, state, troop count, position, AI task and reason on one line, and the
            // scored alternatives on a second.
            Dim(w, h);
            Rect r = Center(w, h, 1100, 700);
            Ui.Document(r, PaperKind.Ledger);
            Ui.PanelHeading(r, "Developer tools", "AI inspector", "Current tasks, decisions and scored alternatives for active parties.");
            List<TabsBannerlord.Core.State.Party> parties = C.State.Parties.Where(p => p.State != PartyState.Destroyed && p.Id != C.State.PlayerPartyId).ToList();
            Ui._inspectorScroll = GUI.BeginScrollView(new Rect(r.x + 24, r.y + 132, 1052, 468), Ui._inspectorScroll, new Rect(0, 0, 1028, Math.Max(468, parties.Count * 80)));
            float y = 0f;
            foreach (var party in parties) {
                // Each alternative shows its task and its score to two decimals, so 0.8167 reads
                // 0.82. The alternatives are joined by " | ".
                string alternatives = string.Join(" | ", party.Ai.Alternatives.Select(a => string.Format("{0} {1:0.00}", a.Task, a.Score)));
                // The oscillation note appears only when the count is above zero.
                string guard = party.Ai.OscillationCount > 0 ? string.Format(" (oscillation guard x{0})", party.Ai.OscillationCount) : "";
                Ui.Surface(new Rect(0, y, 1028, 72));
                GUI.Label(new Rect(12, y + 8, 1004, 60), string.Format("{0} [{1}, {2}] troops {3} at {4} — {5}: {6}{7}\n{8}", party.Name, party.Kind, party.State, party.Troops.TotalTroops, party.Position, party.Ai.Task, party.Ai.Reason, guard, alternatives), _small);
                y += 80;
            }
            GUI.EndScrollView();
            Ui.PanelFooter(r);
            // Close only clears the host's inspector flag.
            if (Ui.Button(new Rect(r.x + 430, r.yMax - 56, 240, 40), "Close", true, true)) Ui._inspectorOpen = false;
        }
    }
}
