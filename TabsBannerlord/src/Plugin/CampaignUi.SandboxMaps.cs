/*
 * Provides CampaignUi's forwarding surface and the full sandbox maps screen. Nearly every member
 * is a one-line forward to a panel object (theme, icons, battle, economy, characters and others),
 * so callers reach all panels through CampaignUi alone. The sandbox screen is the exception.
 * OpenSandboxMaps switches Screen. DrawSandboxMaps then runs on each IMGUI event: it edits the
 * _sandboxOptions object through tab and toggle buttons laid out on a five-column grid, and keeps
 * a lazily built SandboxMapPreview rendering those options. The preview is released by
 * DisposeSandboxPreview before either exit path (Escape or Back) calls _p.ExitMode, while "Play in
 * sandbox" hands the options to _p.LaunchSandbox.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Persistence;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;
using TabsBannerlord.SiegePresentation;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class CampaignUi
    {
        /// <summary>
        /// Each forwarder passes its arguments unchanged to the panel and returns the panel's
        /// result. Optional parameters declare their defaults here and always pass them explicitly,
        /// so callers of CampaignUi get these defaults, not whatever the panel method declares.
        /// </summary>
        internal void OnWood() => ThemePanel.OnWood();
        internal void OnPaper() => ThemePanel.OnPaper();
        internal void Document(Rect r, PaperKind kind = PaperKind.Charter, Color? ribbon = null) => ThemePanel.Document(r, kind, ribbon);
        internal void Board(Rect r, bool brackets = true) => ThemePanel.Board(r, brackets);
        internal void Surface(Rect r, bool elevated = false) => ThemePanel.Surface(r, elevated);
        internal void Divider(float x, float y, float width) => ThemePanel.Divider(x, y, width);
        internal void Outline(Rect r, Color color, float weight = 1f) => ThemePanel.Outline(r, color, weight);
        internal void SectionLabel(Rect r, string text) => ThemePanel.SectionLabel(r, text);
        internal void DocTitle(Rect r, string title, UiIcon? icon = null, string tooltip = null, float lead = 48f) => ThemePanel.DocTitle(r, title, icon, tooltip, lead);
        internal void Title(Rect r, string text, bool tight = false) => ThemePanel.Title(r, text, tight);
        internal void TextExtent(Rect r, string text, GUIStyle style, out float x, out float width, out float top, out float baseline) => ThemePanel.TextExtent(r, text, style, out x, out width, out top, out baseline);
        internal void PanelHeading(Rect r, string eyebrow, string title, string subtitle = null) => ThemePanel.PanelHeading(r, eyebrow, title, subtitle);
        internal void PanelFooter(Rect r) => ThemePanel.PanelFooter(r);
        internal void StatCard(Rect r, string label, string value, string detail = null) => ThemePanel.StatCard(r, label, value, detail);
        internal void ViewBackdrop(Rect view) => ThemePanel.ViewBackdrop(view);
        internal void DrawTooltip(float w, float h) => ThemePanel.DrawTooltip(w, h);
        /// <summary>
        /// Dispose calls only ThemePanel.Dispose. It does not touch _sandboxPreview, which is
        /// released through DisposeSandboxPreview instead.
        /// </summary>
        public void Dispose() => ThemePanel.Dispose();
        internal void ResetCreationLooks() => CreationLooksPanel.ResetCreationLooks();
        internal double CreationSize() => CreationLooksPanel.CreationSize();
        internal HeroEquipmentState CreationLooksForOptions() => CreationLooksPanel.CreationLooksForOptions();
        internal void DrawCreationLooks(Rect r) => CreationLooksPanel.DrawCreationLooks(r);
        internal void ClearHeroRetrainingReview() => CharacterDevelopmentPanel.ClearHeroRetrainingReview();
        internal bool DismissHeroRetrainingReview() => CharacterDevelopmentPanel.DismissHeroRetrainingReview();
        internal void DrawCharacterSkills(Hero hero, float contentWidth, bool recruitment) => CharacterDevelopmentPanel.DrawCharacterSkills(hero, contentWidth, recruitment);
        /// <summary>
        /// Static panel members are reached through the namespace-qualified type name, so the call
        /// goes to the type's static member rather than to a same-named member of CampaignUi.
        /// </summary>
        internal float CharacterSkillsHeight() => TabsBannerlord.Plugin.CharacterDevelopmentPanel.CharacterSkillsHeight();
        internal void DrawHeroRetraining(Hero hero, float contentWidth, float y, bool recruitment) => CharacterDevelopmentPanel.DrawHeroRetraining(hero, contentWidth, y, recruitment);
        internal Rect Center(float w, float h, float pw, float ph) => PanelsPanel.Center(w, h, pw, ph);
        internal void Dim(float w, float h) => PanelsPanel.Dim(w, h);
        internal void TableBackdrop(float w, float h) => PanelsPanel.TableBackdrop(w, h);
        internal bool CampaignDevTools => PanelsPanel.CampaignDevTools;
        internal bool CampaignInspector => PanelsPanel.CampaignInspector;
        internal void CommandFeedback(CommandResult result) => PanelsPanel.CommandFeedback(result);
        internal void PanelFeedback(Rect r, string fallback = "") => PanelsPanel.PanelFeedback(r, fallback);
        internal void DrawStart(float w, float h) => PanelsPanel.DrawStart(w, h);
        internal void DrawLoad(float w, float h) => PanelsPanel.DrawLoad(w, h);
        internal void DrawSettlement(float w, float h) => PanelsPanel.DrawSettlement(w, h);
        internal void DrawEncounter(float w, float h) => PanelsPanel.DrawEncounter(w, h);
        internal void DrawDeployment(float w, float h) => PanelsPanel.DrawDeployment(w, h);
        internal void DrawBattleHud(float w, float h) => PanelsPanel.DrawBattleHud(w, h);
        internal void DrawBattleFeed(BattleSession battle, float w, float h) => PanelsPanel.DrawBattleFeed(battle, w, h);
        internal void DrawReport(float w, float h) => PanelsPanel.DrawReport(w, h);
        internal static string Trim(string s, int n) => TabsBannerlord.Plugin.PanelsPanel.Trim(s, n);
        internal void DrawPartyScreen(float w, float h) => PanelsPanel.DrawPartyScreen(w, h);
        internal void DrawSaveDialog(float w, float h) => PanelsPanel.DrawSaveDialog(w, h);
        /// <summary>
        /// Asks Unity to open DiscordInvite in the browser. If that throws, it logs a warning with
        /// the exception message and puts the invite text into _p.Notice, so the player can still
        /// read the link on screen.
        /// </summary>
        internal void OpenDiscord()
        {
            try { Application.OpenURL(DiscordInvite); }
            catch (Exception e) { _p.Log.LogWarning("[ui] could not open the Discord link: " + e.Message); _p.Notice = "Couldn't open your browser. The Discord invite is " + DiscordInvite; }
        }
        internal void DrawInspector(float w, float h) => PanelsPanel.DrawInspector(w, h);
        internal bool CanFocusEconomyTarget(string id) => ObjectivesPanel.CanFocusEconomyTarget(id);
        internal void FocusEconomyTarget(string id) => ObjectivesPanel.FocusEconomyTarget(id);
        internal static Rect BattleOrdersRect(BattleSession b, float h) => TabsBannerlord.Plugin.BattleOrdersPanel.BattleOrdersRect(b, h);
        internal bool BattlePointerOverUi() => BattleOrdersPanel.BattlePointerOverUi();
        internal float FeedLineHeight(string line) => BattleOrdersPanel.FeedLineHeight(line);
        internal Rect BattleFeedRect(BattleSession battle, float w, float h) => BattleOrdersPanel.BattleFeedRect(battle, w, h);
        internal void DrawBattleOrders(BattleSession b, float w, float h) => BattleOrdersPanel.DrawBattleOrders(b, w, h);
        internal void DrawBattleOrderFeedback(BattleSession b, float h) => BattleOrdersPanel.DrawBattleOrderFeedback(b, h);
        internal string PerfOverlayText() => BattleOrdersPanel.PerfOverlayText();
        internal Rect PerfOverlayRect(float w, string text) => BattleOrdersPanel.PerfOverlayRect(w, text);
        internal void DrawPerfOverlay(float w, string text) => BattleOrdersPanel.DrawPerfOverlay(w, text);
        internal bool RaidHudVisible => RaidsPanel.RaidHudVisible;
        internal Rect RaidHudRect => RaidsPanel.RaidHudRect;
        internal static string RaidTime(long minutes) => TabsBannerlord.Plugin.RaidsPanel.RaidTime(minutes);
        internal string RaidStakes(Settlement settlement) => RaidsPanel.RaidStakes(settlement);
        internal void DrawRaidHud() => RaidsPanel.DrawRaidHud();
        internal void DrawVillageRecoverySummary(Rect r, Settlement settlement, bool hostile) => RaidsPanel.DrawVillageRecoverySummary(r, settlement, hostile);
        internal void DrawVillageRecovery(Rect r, Settlement settlement) => RaidsPanel.DrawVillageRecovery(r, settlement);
        internal void ResetPrisonerView() => PrisonersPanel.ResetPrisonerView();
        internal void OpenPrisoners() => PrisonersPanel.OpenPrisoners();
        internal void DrawPrisonerSummary(Rect r, Party party) => PrisonersPanel.DrawPrisonerSummary(r, party);
        internal void DrawPrisonerRoster(Rect r, Party party) => PrisonersPanel.DrawPrisonerRoster(r, party);
        internal bool DeploymentPointerOverUi() => BattleDeploymentPanel.DeploymentPointerOverUi();
        internal void DrawBattleDeployment(BattleSession battle, float w, float h) => BattleDeploymentPanel.DrawBattleDeployment(battle, w, h);
        internal void ResetEquipmentView() => EquipmentPanel.ResetEquipmentView();
        internal void OpenEquipmentShop() => EquipmentPanel.OpenEquipmentShop();
        internal bool DrawCharacterTabs(Rect r, Hero hero) => EquipmentPanel.DrawCharacterTabs(r, hero);
        internal void DrawCharacterGearProfile(Rect r, Hero hero, bool recruitment) => EquipmentPanel.DrawCharacterGearProfile(r, hero, recruitment);
        internal void ResetEconomyView() => EconomyPanel.ResetEconomyView();
        internal void OpenEconomy(int tab = 0) => EconomyPanel.OpenEconomy(tab);
        internal void DrawEconomy(float w, float h) => EconomyPanel.DrawEconomy(w, h);
        internal static UiIcon EconomyGoodIcon(string goodId) => TabsBannerlord.Plugin.EconomyPanel.EconomyGoodIcon(goodId);
        internal static string EconomyDate(long minute) => TabsBannerlord.Plugin.EconomyPanel.EconomyDate(minute);
        internal static string EconomySigned(long value) => TabsBannerlord.Plugin.EconomyPanel.EconomySigned(value);
        internal void EconomyEmpty(float width, UiIcon icon, string text) => EconomyPanel.EconomyEmpty(width, icon, text);
        internal bool DeveloperCampaignTools => DeveloperPanel.DeveloperCampaignTools;
        internal void OpenDeveloperTools() => DeveloperPanel.OpenDeveloperTools();
        internal void HandleDeveloperShortcut() => DeveloperPanel.HandleDeveloperShortcut();
        internal void DrawDeveloperTools(float w, float h) => DeveloperPanel.DrawDeveloperTools(w, h);
        /// <summary>
        /// Only the Siege and Field developer tabs count as test tabs.
        /// </summary>
        internal static bool IsTestTab(DeveloperTab tab) => tab == DeveloperTab.Siege || tab == DeveloperTab.Field;
        /// <summary>
        /// Builds the DeveloperFieldPanel on first access and caches it in _developerFieldPanel, so
        /// later calls reuse the same instance. The panel is given this CampaignUi.
        /// </summary>
        internal DeveloperFieldPanel DeveloperFieldPanel => _developerFieldPanel ?? (_developerFieldPanel = new DeveloperFieldPanel(this));
        internal bool DrawDeveloperFieldTab(Rect r) => DeveloperFieldPanel.DrawDeveloperFieldTab(r);
        internal void ResetCharacterView() => CharactersPanel.ResetCharacterView();
        internal void OpenCharacters(bool recruitment = false) => CharactersPanel.OpenCharacters(recruitment);
        internal void DrawCharacters(float w, float h) => CharactersPanel.DrawCharacters(w, h);
        internal void PerkWaitingMark(Rect r, string tooltip) => CharactersPanel.PerkWaitingMark(r, tooltip);
        internal static string PerkWaitingTip(Hero hero) => TabsBannerlord.Plugin.CharactersPanel.PerkWaitingTip(hero);
        internal static UiIcon CharacterSkillIcon(string skill) => TabsBannerlord.Plugin.CharactersPanel.CharacterSkillIcon(skill);
        internal static string CharacterSkillName(string skill) => TabsBannerlord.Plugin.CharactersPanel.CharacterSkillName(skill);
        internal static string CharacterSkillEffect(string skill) => TabsBannerlord.Plugin.CharactersPanel.CharacterSkillEffect(skill);
        internal bool TournamentPanelOpen => TournamentsPanel.TournamentPanelOpen;
        internal void OpenTournament() => TournamentsPanel.OpenTournament();
        internal void CloseTournament() => TournamentsPanel.CloseTournament();
        internal static string Days(long minutes) => TabsBannerlord.Plugin.TournamentsPanel.Days(minutes);
        internal void DrawTournamentPanel(float w, float h) => TournamentsPanel.DrawTournamentPanel(w, h);
        internal void DrawTournamentHud(BattleSession b, float w, float h) => TournamentsPanel.DrawTournamentHud(b, w, h);
        internal bool PlayerIsIn(Settlement s) => HereMarkerPanel.PlayerIsIn(s);
        internal void DrawHereGlow(Vector2 pos, float size) => HereMarkerPanel.DrawHereGlow(pos, size);
        internal void DrawHereMarks(Vector2 pos, float size) => HereMarkerPanel.DrawHereMarks(pos, size);
        internal List<ScenarioDef> CreationScenarios() => CharacterCreationPanel.CreationScenarios();
        internal PlayerStartDef CreationStart(ScenarioDef scenario) => CharacterCreationPanel.CreationStart(scenario);
        internal void OpenNewCharacterCreator() => CharacterCreationPanel.OpenNewCharacterCreator();
        internal void DisposeCreationPreview() => CharacterCreationPanel.DisposeCreationPreview();
        internal void DrawNewGame(float w, float h) => CharacterCreationPanel.DrawNewGame(w, h);
        internal void DrawCreationFigure(Rect view, bool buttons) => CharacterCreationPanel.DrawCreationFigure(view, buttons);
        internal void DrawFocusPips(Rect r, int fromStages, int fromHand) => CharacterCreationPanel.DrawFocusPips(r, fromStages, fromHand);
        internal static UiIcon CreationUnitIcon(UnitDef unit) => TabsBannerlord.Plugin.CharacterCreationPanel.CreationUnitIcon(unit);
        internal void EnsureIconStyles() => IconsPanel.EnsureIconStyles();
        internal void Hint(Rect r, string tooltip) => IconsPanel.Hint(r, tooltip);
        internal void Icon(Rect r, UiIcon icon, Color? tint = null, string tooltip = null) => IconsPanel.Icon(r, icon, tint, tooltip);
        internal bool IconButton(Rect r, UiIcon icon, string text, string tooltip, bool enabled = true, bool accent = false) => IconsPanel.IconButton(r, icon, text, tooltip, enabled, accent);
        internal bool BlueButton(Rect r, UiIcon icon, string text, string tooltip) => IconsPanel.BlueButton(r, icon, text, tooltip);
        internal bool TabButton(Rect r, UiIcon icon, string text, string tooltip, bool enabled = true, bool selected = false) => IconsPanel.TabButton(r, icon, text, tooltip, enabled, selected);
        internal void IconValue(Rect r, UiIcon icon, string value, string tooltip = null, Color? tint = null) => IconsPanel.IconValue(r, icon, value, tooltip, tint);
        internal void IconStatCard(Rect r, UiIcon icon, string value, string label, string tooltip = null) => IconsPanel.IconStatCard(r, icon, value, label, tooltip);
        internal void ProgressBar(Rect r, float fraction, Color? tint = null) => IconsPanel.ProgressBar(r, fraction, tint);
        internal UiIcon UnitIcon(string unitId) => IconsPanel.UnitIcon(unitId);
        internal void OpenStable(string heroId = "") => StablePanel.OpenStable(heroId);
        internal void ResetStableView() => StablePanel.ResetStableView();
        internal void DrawStablePanel(float w, float h) => StablePanel.DrawStablePanel(w, h);
        internal void DisposeWeaponPreview() => SmithingPanel.DisposeWeaponPreview();
        internal void ReleaseIdleWeaponPreview() => SmithingPanel.ReleaseIdleWeaponPreview();
        internal void ResetSmithyView() => SmithingPanel.ResetSmithyView();
        internal void DrawSmithyPanel(float w, float h) => SmithingPanel.DrawSmithyPanel(w, h);
        internal void DrawSmithWeaponModel(Rect view) => SmithingPanel.DrawSmithWeaponModel(view);
        internal void ResetRealmView() => RealmPanel.ResetRealmView();
        internal void OpenRealm() => RealmPanel.OpenRealm();
        internal void DrawRealm(float w, float h) => RealmPanel.DrawRealm(w, h);
        internal void DrawDeveloperDiplomacyTab(Rect body) => DeveloperDiplomacyPanel.DrawDeveloperDiplomacyTab(body);
        internal bool DismissKingdomArmyConfirmation() => KingdomArmyPanel.DismissKingdomArmyConfirmation();
        internal void DrawKingdomArmy(Rect r) => KingdomArmyPanel.DrawKingdomArmy(r);
        internal void DrawKingdomArmyCallConfirmation(Rect r) => KingdomArmyPanel.DrawKingdomArmyCallConfirmation(r);
        internal void PrepareReportView(BattleReport report) => RescuedTroopsPanel.PrepareReportView(report);
        internal void DrawReportTabs(Rect r, BattleReport report) => RescuedTroopsPanel.DrawReportTabs(r, report);
        internal void DrawReportSummary(Rect body, BattleReport report) => RescuedTroopsPanel.DrawReportSummary(body, report);
        internal void DrawRescuedTroops(Rect body, BattleReport report) => RescuedTroopsPanel.DrawRescuedTroops(body, report);
        /// <summary>
        /// Calls SuspendMap before switching Screen to the sandbox maps screen. It does not create
        /// the preview; DrawSandboxMaps builds it on first draw.
        /// </summary>
        internal void OpenSandboxMaps()
        {
            SuspendMap();
            Screen = UiScreen.SandboxMaps;
        }
        /// <summary>
        /// The null-conditional call lets this run when no preview exists, or twice in a row.
        /// Clearing the field makes the next DrawSandboxMaps build a fresh SandboxMapPreview.
        /// </summary>
        internal void DisposeSandboxPreview()
        {
            _sandboxPreview?.Dispose();
            _sandboxPreview = null;
        }
        internal void DrawSandboxMaps(float w, float h)
        {
            Event e = Event.current;
            // Escape is consumed with Use so no later handler sees the same key press. The preview
            // is released before ExitMode, and the return skips the rest of this pass so nothing
            // is drawn for a screen being left.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { e.Use(); DisposeSandboxPreview(); _p.ExitMode(); return; }
            TableBackdrop(w, h);
            var o = _sandboxOptions;
            // The panel is a fixed 1240 by 780 rectangle centred in the w by h view. All positions
            // below are offsets from its edges.
            Rect r = Center(w, h, 1240f, 780f);
            Document(r, PaperKind.Charter, UiSkin.Lapis);
            PanelHeading(r, "Bannerlord maps", "Play the mod's battlefields in TABS's sandbox",
                "Pick a map and how it looks. It opens in TABS's own sandbox: place units, set gold and start the battle as usual.");
            float x = r.x + 32f;
            // Content starts 136 units below the panel top, leaving room for the heading block
            // drawn above.
            float y = r.y + 136f;
            SectionLabel(new Rect(x, y, 260f, 22f), "MAP");
            // One tab per SandboxKinds entry, stacked at a 52-unit pitch (44-unit button plus
            // 8-unit gap). The highlighted tab is the one equal to o.Kind, and clicking any tab
            // sets o.Kind for the rest of this pass.
            for (int i = 0; i < SandboxKinds.Length; i++)
            {
                var (kind, icon, text) = SandboxKinds[i];
                if (TabButton(new Rect(x, y + 30f + i * 52f, 260f, 44f), icon, SandboxMapOptions.Name(kind), text, true, o.Kind == kind)) o.Kind = kind;
            }
            // The live preview follows the options every frame while the
            // screen is open, so the toggles below change it too.
            float ox = r.x + 316f;
            // The right-hand column runs from ox to 32 units inside the panel's right edge. For a
            // panel at x 0, ox is 316 and pw is 1240 - 32 - 316 = 892.
            float pw = r.xMax - 32f - ox;
            Rect view = new Rect(ox, y, pw, 270f);
            // The preview is created once and reused across passes. Want is given the current
            // options on every event, not just Repaint, so a click earlier in this pass is seen
            // before rendering.
            if (_sandboxPreview == null) _sandboxPreview = new SandboxMapPreview();
            _sandboxPreview.Want(o);
            // Rendering and texture drawing happen only on Repaint, because IMGUI also calls the
            // draw code for layout and input events. The render size is the view size times
            // _scale, rounded to whole pixels: 892 by 270 at _scale 1.5 gives 1338 by 405.
            if (e.type == EventType.Repaint)
            {
                _sandboxPreview.Render(Mathf.RoundToInt(view.width * _scale), Mathf.RoundToInt(view.height * _scale));
                // A darker rectangle 2 units larger on every side is filled first to frame the
                // preview. When there is no texture yet, a plain light fill stands in its place.
                Fill(new Rect(view.x - 2f, view.y - 2f, view.width + 4f, view.height + 4f), new Color(0.25f, 0.18f, 0.1f, 0.8f));
                if (_sandboxPreview.Texture != null) GUI.DrawTexture(view, _sandboxPreview.Texture, ScaleMode.StretchToFill, false);
                else Fill(view, new Color(0.62f, 0.76f, 0.88f));
            }
            // Only one status line is shown over the bottom of the preview. A non-empty Error
            // takes precedence over the drawing message, which appears while the preview is
            // pending or has no texture.
            if (_sandboxPreview.Error.Length > 0)
                GUI.Label(new Rect(view.x + 12f, view.yMax - 30f, view.width - 24f, 24f), _sandboxPreview.Error, _small);
            else if (_sandboxPreview.Pending || _sandboxPreview.Texture == null)
                GUI.Label(new Rect(view.x + 12f, view.yMax - 30f, view.width - 24f, 24f), "Drawing the map…", _small);
            // The look options start below the preview, separated by the medium spacing token.
            y = view.yMax + Tokens.Space.md;
            SectionLabel(new Rect(ox, y, pw, 22f), "HOW IT LOOKS");
            // Five equal columns with four gaps between them fill pw, so pw = 5 * col + 4 * md.
            // With pw 892 and a gap of 8, col is (892 - 32) / 5 = 172.
            float col = (pw - Tokens.Space.md * 4f) / 5f;
            // n counts grid cells handed out in this pass. It is local, so every event restarts
            // the layout at cell 0.
            int n = 0;
            // Cell n sits in column n % 5 and row n / 5, with rows 42 units apart (34-unit button
            // plus 8-unit gap) starting xl below y. For example, n = 7 lands in column 2 of row 1.
            // Each call advances n, so call order decides placement.
            Rect NextCell()
            {
                Rect cell = new Rect(ox + (n % 5) * (col + Tokens.Space.md), y + Tokens.Space.xl + (n / 5) * 42f, col, 34f);
                n++;
                return cell;
            }
            // Always consumes one cell. It returns the flipped value when clicked and the
            // unchanged value otherwise, so callers assign the result straight back to their bool.
            bool Toggle(UiIcon icon, string text, string tip, bool on)
            {
                return TabButton(NextCell(), icon, text, tip, true, on) ? !on : on;
            }
            // Highlights the button when field already equals value, and writes value on click.
            // Several Option calls on the same field therefore act as one radio group.
            // EqualityComparer lets the same helper compare bools, ints and enums.
            void Option<T>(UiIcon icon, string text, string tip, T value, ref T field)
            {
                if (TabButton(NextCell(), icon, text, tip, true, EqualityComparer<T>.Default.Equals(field, value))) field = value;
            }
            // Rounds n up to the next multiple of five, so the next cell opens a new row unless n
            // is already at a row start. For example, 0 stays 0, 3 becomes 5, 5 stays 5 and 11
            // becomes 15.
            void NewRow()
            {
                n = (n + 4) / 5 * 5;
            }
            // Every kind except Field gets materials and winter. Siege then adds the siege mode,
            // and other kinds get a layout button in that slot instead.
            if (o.Kind != SandboxMapKind.Field)
            {
                // Stone and Log fort both write o.Timber with opposite values, so exactly one of
                // the pair is highlighted. They occupy cells 0 and 1.
                Option(UiIcon.Castle, "Stone", "Stone walls and houses, as in most realms.", false, ref o.Timber);
                Option(UiIcon.Village, "Log fort", "Timber palisades and log houses, as in the northern realms.", true, ref o.Timber);
                // Winter takes cell 2.
                o.Snow = Toggle(UiIcon.Moon, "Winter", "Snow on the ground and roofs.", o.Snow);
                // For a siege, cells 3 and 4 hold the WorkingSiege pair, filling the first row
                // exactly so n is 5. For other kinds, cell 3 holds New layout and n ends at 4.
                if (o.Kind == SandboxMapKind.Siege)
                {
                    // Working siege and Scenery only form a radio pair on o.WorkingSiege. The
                    // value also chooses the closing sentence of the note further down.
                    Option(UiIcon.Siege, "Working siege", "Troops climb the ladders and towers, and the ram batters the gate down. Blue attacks.", true, ref o.WorkingSiege);
                    Option(UiIcon.Castle, "Scenery only", "The walls, ladders, towers and ram are just scenery: troops find their way through breaches (and the gate is shut).", false, ref o.WorkingSiege);
                }
                else if (TabButton(NextCell(), UiIcon.Play, "New layout", "Lay the streets and houses out afresh.", true, false))
                    o.Seed = o.Seed * 7919 + 13 & 0x7fff;
            }
            // The siege pieces always start on their own row under the look options.
            if (o.Kind == SandboxMapKind.Siege)
            {
                // After the look row n is already 5, so this NewRow leaves it at 5 and the siege
                // pieces fill cells 5 to 10.
                NewRow();
                // Six toggles fill a five-column row plus one. Breaches, towers and Ram take row
                // 1, and Artillery wraps to cell 10, the start of row 2, leaving n at 11.
                o.LeftBreach = Toggle(UiIcon.Warning, "West breach", "The western wall is broken through.", o.LeftBreach);
                o.RightBreach = Toggle(UiIcon.Warning, "East breach", "The eastern wall is broken through.", o.RightBreach);
                o.LeftTower = Toggle(UiIcon.SiegeTower, "West tower", "A siege tower against the western wall (not where it's breached).", o.LeftTower);
                o.RightTower = Toggle(UiIcon.SiegeTower, "East tower", "A siege tower against the eastern wall (not where it's breached).", o.RightTower);
                o.Ram = Toggle(UiIcon.BatteringRam, "Ram", "A battering ram at the gate.", o.Ram);
                o.Artillery = Toggle(UiIcon.Trebuchet, "Artillery", "A catapult, two ballistas and a trebuchet in the siege camp (scenery).", o.Artillery);
            }
            // The Field layout runs Grass to Ash in cells 0 to 4 and Hill to Camp in 5 to 9.
            // Autumn lands in cell 10 and New layout in cell 11.
            if (o.Kind == SandboxMapKind.Field)
            {
                // The five ground buttons are one radio group on o.Ground. When o.Ground holds
                // none of these values, none of them is highlighted.
                Option(UiIcon.Village, "Grass", "Green country.", FieldGround.Grass, ref o.Ground);
                Option(UiIcon.Moon, "Snow", "Snowfields.", FieldGround.Snow, ref o.Ground);
                Option(UiIcon.Sun, "Sand", "Dry, sandy country.", FieldGround.Sand, ref o.Ground);
                Option(UiIcon.GoodFish, "Swamp", "Wet marshland.", FieldGround.Swamp, ref o.Ground);
                Option(UiIcon.Skull, "Ash", "Burnt, ashen ground.", FieldGround.Ash, ref o.Ground);
                o.Hill = Toggle(UiIcon.Map, "Hill", "A hill on one flank.", o.Hill);
                o.River = Toggle(UiIcon.GoodFish, "River", "A river across the field, with a bridge.", o.River);
                o.Village = Toggle(UiIcon.Village, "Village", "A village on the field.", o.Village);
                o.Ruins = Toggle(UiIcon.Ruins, "Ruins", "Old ruins on the field.", o.Ruins);
                o.Camp = Toggle(UiIcon.Flag, "Camp", "An army's camp of tents.", o.Camp);
                // The current flavour is read before the toggle overwrites o.Flavor, so the button
                // shows Autumn as on only when Flavor is already Autumn.
                bool autumn = o.Flavor == FieldFlavor.Autumn;
                // Autumn is shown through the on/off toggle. After this line Flavor is only ever
                // Autumn or None, and any other flavour is written back as None on every pass.
                o.Flavor = Toggle(UiIcon.GoodGrapes, "Autumn", "Autumn woods.", autumn) ? FieldFlavor.Autumn : FieldFlavor.None;
                // The seed step multiplies by 7919 and adds 13, then masks with 0x7fff; the mask
                // binds last, keeping the result between 0 and 32767. Seed 1 becomes 7932, and
                // seed 5 becomes 39608 & 0x7fff = 6840. The button is never shown as selected.
                if (TabButton(NextCell(), UiIcon.Play, "New layout", "Lay the woods, rocks and features out afresh.", true, false))
                    o.Seed = o.Seed * 7919 + 13 & 0x7fff;
            }
            // Light is offered only for Siege and Field. Other kinds keep whatever Hour they
            // already have. An Hour other than 12, 19 or 23 leaves none of these buttons
            // highlighted.
            if (o.Kind == SandboxMapKind.Siege || o.Kind == SandboxMapKind.Field)
            {
                // This NewRow gives the light buttons their own row. For a siege, n goes from 11
                // to 15, and for a field from 12 to 15, so in both cases the light row is row 3.
                NewRow();
                // Day, Dusk and Night form a radio group on o.Hour, using the hours 12, 19 and 23.
                Option(UiIcon.Sun, "Day", "Noon light.", 12, ref o.Hour);
                Option(UiIcon.Clock, "Dusk", "Evening light, torches lit.", 19, ref o.Hour);
                Option(UiIcon.Moon, "Night", "Night, torches lit.", 23, ref o.Hour);
            }
            // The note opens with a fixed sentence about sides and pathing, and the branch below
            // appends its ending.
            string note = "Blue places at the south, red at the north. Troops find their way round walls and houses";
            // The closing sentence depends on the kind and, for sieges, on WorkingSiege, so it
            // matches the toggles above.
            note += o.Kind == SandboxMapKind.Siege ? (o.WorkingSiege ? "; blue climbs the ladders and towers and the ram breaks the gate." : ", through breaches only.") : ".";
            // The note sits 128 units above the panel bottom, beneath the option grid and above
            // the feedback strip.
            GUI.Label(new Rect(ox, r.yMax - 128f, pw, 26f), note, _small);
            // A null Notice is shown as an empty string, so PanelFeedback always gets a non-null
            // string.
            PanelFeedback(new Rect(r.x + 32f, r.yMax - 100f, r.width - 64f, 30f), _p.Notice ?? "");
            // The footer is drawn before the buttons so they appear on top of it.
            PanelFooter(r);
            // Back takes the same path as Escape: release the preview, leave the mode, and return
            // before anything else is drawn.
            if (IconButton(new Rect(r.x + 24f, r.yMax - 64f, 200f, 44f), UiIcon.Back, "Back to TABS", "Back to TABS's main menu. [Escape]"))
            {
                DisposeSandboxPreview();
                _p.ExitMode();
                return;
            }
            // The accent-styled Play button sits at the right of the footer. It hands the current
            // options object o to _p.LaunchSandbox, and its tooltip names the map through o.Label.
            if (IconButton(new Rect(r.xMax - 24f - 280f, r.yMax - 64f, 280f, 44f), UiIcon.Play, "Play in sandbox", "Open " + o.Label + " in TABS's sandbox.",
                true, true))
                _p.LaunchSandbox(o);
        }
        /// <summary>
        /// The remaining members forward to the settings, navigation and military budget panels in
        /// the same way as the forwarders above.
        /// </summary>
        internal void OpenGameSettings() => GameSettingsPanel.OpenGameSettings();
        internal void UpdateGameSettings() => GameSettingsPanel.UpdateGameSettings();
        internal void DrawGameSettingsScreen(float w, float h) => GameSettingsPanel.DrawGameSettingsScreen(w, h);
        internal void HandleOverlayKeys() => NavigationPanel.HandleOverlayKeys();
        internal Rect MapResourcesRect => NavigationPanel.MapResourcesRect;
        internal Rect MapSelectionRect => NavigationPanel.MapSelectionRect;
        internal Rect MapClockRect => NavigationPanel.MapClockRect;
        internal bool IsPointerOverMapUi(Vector2 pointer) => NavigationPanel.IsPointerOverMapUi(pointer);
        internal void DrawMapTools(float w, float h) => NavigationPanel.DrawMapTools(w, h);
        internal void DrawHelp(float w, float h) => NavigationPanel.DrawHelp(w, h);
        internal void DrawMilitaryBudget(Rect r, MilitaryPartyState record) => MilitaryBudgetsPanel.DrawMilitaryBudget(r, record);
    }
}
