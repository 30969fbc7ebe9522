/*
 * Draws the campaign interface on every IMGUI pass. Draw scales a fixed reference canvas to fit
 * the window and sends each event to the current screen. It restores the GUI matrix, colour,
 * enabled flag and skin even when a screen throws. The map screen builds a 3D map view, renders it
 * on repaint, and passes input to it only when no panel, modal, toast or captivity box is under
 * the pointer; it then draws at most one modal from a fixed priority chain. Pick turns a click
 * into a party, settlement or "site:" id, and Act turns a right-click into a campaign command
 * whose message becomes a toast.
 */
using System;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class CampaignUi
    {
        /// <summary>
        /// Runs once per GUI event, and everything below draws under a scaled matrix, so the w and
        /// h handed to screens are canvas units rather than pixels.
        /// </summary>
        public void Draw()
        {
            var eventType = Event.current.type;
            // During a field battle that is not a town visit, the HUD handles only repaint, mouse
            // press, mouse release and scroll events; Layout, key, drag and every other event
            // return here before any state is touched.
            if (Screen == UiScreen.BattleHud && _p.ActiveBattle != null && !_p.ActiveBattle.IsTownVisit
                && eventType != EventType.Repaint && eventType != EventType.MouseDown && eventType != EventType.MouseUp && eventType != EventType.ScrollWheel)
                return;
            // Leaving a screen releases what belonged to it: the map is suspended, the sandbox and
            // creation previews are disposed once their screen is no longer current, and the hero
            // retraining review is cleared unless the characters panel is open on the map.
            if (Screen != UiScreen.Map) SuspendMap();
            if (Screen != UiScreen.SandboxMaps && _sandboxPreview != null) DisposeSandboxPreview();
            if (Screen != UiScreen.NewGame && _creationPreview != null) DisposeCreationPreview();
            if (!_charactersOpen || Screen != UiScreen.Map) ClearHeroRetrainingReview();
            EnsureStyles();
            // The GUI state saved here is put back in the finally block, so a screen that changes
            // the matrix, colour, enabled flag or skin, or that throws, leaves nothing behind for
            // later OnGUI code.
            var oldMatrix = GUI.matrix;
            var oldColor = GUI.color;
            bool oldEnabled = GUI.enabled;
            var oldSkin = GUI.skin;
            if (_guiSkin != null) GUI.skin = _guiSkin;
            OnWood();
            _docKind = PaperKind.Note;
            // Fit the fixed reference canvas WHOLLY inside the window (min of width/height ratio), not
            // by height alone. Fit by height, a window narrower than 16:9 (e.g. 1490x841 in fullscreen)
            // could never contain it — it overflowed ~17% off the right edge. Fitting both dimensions
            // keeps everything (whole window, clamped modals) on screen, and it still matches the
            // game's scale at 16:9.
            float fitScale = Mathf.Min(UnityEngine.Screen.width / RefW, UnityEngine.Screen.height / RefH);
            // The configured scale is clamped to 0.6–2 and can only shrink the fitted canvas,
            // never enlarge it: with fitScale 0.8, a setting of 1.5 gives min(0.8, 1.2) = 0.8, and
            // a setting of 0.75 gives 0.6. The 0.1 floor keeps the divisions on the next lines
            // away from zero.
            _scale = Mathf.Max(0.1f, Mathf.Min(fitScale, fitScale * Mathf.Clamp(_p.CfgUiScale.Value, 0.6f, 2f)));
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(_scale, _scale, 1f));
            // Every screen lays out against this window size in canvas units; at _scale 0.5, a
            // 1920×1080 window gives w = 3840 and h = 2160.
            float w = UnityEngine.Screen.width / _scale, h = UnityEngine.Screen.height / _scale;
            try
            {
                HandleDeveloperShortcut();
                switch (Screen)
                {
                    case UiScreen.Start:
                        // While the tutorial chooser or the what's-new sheet is up, the start
                        // screen is drawn disabled underneath so its buttons can't be clicked
                        // through the modal. The caller's enabled state is then restored for the
                        // modal drawn on top.
                        if (_tutorialChooserOpen)
                        {
                            bool startEnabled = GUI.enabled;
                            GUI.enabled = false;
                            DrawStart(w, h);
                            GUI.enabled = startEnabled;
                            DrawTutorialChooser(w, h);
                        }
                        else
                        {
                            // The what's-new sheet is left out while a frame capture runs with the
                            // interface hidden, so captured frames show only the start screen.
                            if (WhatsNewOpen && (!FrameCapture.Active || !_p.Capture.HideInterface))
                            {
                                bool startEnabled = GUI.enabled;
                                GUI.enabled = false;
                                DrawStart(w, h);
                                GUI.enabled = startEnabled;
                                DrawWhatsNew(w, h);
                            }
                            else DrawStart(w, h);
                        }
                        break;
                    case UiScreen.NewGame: DrawNewGame(w, h); break;
                    case UiScreen.Load: DrawLoad(w, h); break;
                    case UiScreen.Map: DrawMapScreen(w, h); break;
                    case UiScreen.Deployment: DrawDeployment(w, h); if (_p.IsPractice) DrawPracticeHints(w, h); break;
                    case UiScreen.BattleHud: DrawBattleHud(w, h); if (_p.IsPractice) DrawPracticeHints(w, h); break;
                    case UiScreen.Developer: DrawDeveloperTools(w, h); break;
                    case UiScreen.GameSettings: DrawGameSettingsScreen(w, h); break;
                    case UiScreen.Mods: ModsPanel.Draw(w, h); break;
                    case UiScreen.SandboxMaps: DrawSandboxMaps(w, h); break;
                }
                // The tooltip is drawn after the screen so it lands above it. Panel sounds are
                // evaluated once per frame on Repaint, not once for each event.
                DrawTooltip(w, h);
                if (Event.current.type == EventType.Repaint) PlayPanelSounds();
                // an idle main-menu backdrop is disposed
                if (_menuBackdrop != null && _menuBackdrop.Idle) { _menuBackdrop.Dispose(); _menuBackdrop = null; }
            }
            catch (Exception e)
            {
                // An exception whose message matches the previous one is not logged again, so an
                // error thrown every frame gives one log entry and one notice until the message
                // changes.
                if (_lastUiError != e.Message)
                {
                    _lastUiError = e.Message;
                    _p.Log.LogError("[ui] " + Screen + " screen error: " + e);
                    _p.Notice = "Interface error on the " + Screen + " screen: " + e.GetType().Name + " — " + e.Message
                                + " (details in BepInEx\\LogOutput.log)";
                }
                // a crash on the deployment screen must never strand the player without a way out
                if (Screen == UiScreen.Deployment && _p.ActiveBattle == null)
                {
                    // Before a battle exists, the pending plan is dropped, the player's encounter
                    // is recovered and the screen returns to the map, so the next frame draws a
                    // working screen instead of failing again.
                    _plan = null;
                    C?.RecoverPlayerEncounter("the deployment screen failed");
                    Screen = UiScreen.Map;
                }
            }
            finally
            {
                GUI.matrix = oldMatrix;
                GUI.color = oldColor;
                GUI.enabled = oldEnabled;
                GUI.skin = oldSkin;
            }
        }

        // ---------- base styles ----------------------------------------------------

        private void EnsureStyles()
        {
            // _box marks the one-time setup: once it is set, later calls return at once; on the
            // first call _white is created before InitializeTheme runs.
            if (_box != null) return;
            _white = Solid(Color.white);
            InitializeTheme();
        }

        // one place where textures are created, so the leak guard is unmissable
        private Texture2D Solid(Color c)
        {
            // HideAndDontSave keeps Unity from saving the texture or unloading it with unused
            // assets, so it lives until it is destroyed explicitly; adding it to _uiTextures keeps
            // a handle for that.
            var tex = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            tex.SetPixel(0, 0, c);
            tex.Apply();
            _uiTextures.Add(tex);
            return tex;
        }

        // `enabled: false` greys a control out; a press on it plays the deny sound.
        internal bool Button(Rect r, string text, bool enabled = true, bool accent = false)
        {
            bool parentEnabled = GUI.enabled;
            // The deny check uses the caller's enabled state: a control inside an already disabled
            // region stays silent, and only a control disabled on its own plays the deny sound.
            DenyIfPressed(r, parentEnabled, enabled);
            GUI.enabled = parentEnabled && enabled;
            // GUI.enabled is narrowed for this one control and then put back, so the next controls
            // inherit the caller's state; a click plays Confirm on accent buttons and Click on the
            // others.
            bool clicked = GUI.Button(r, text, accent ? _accentButton : _button);
            GUI.enabled = parentEnabled;
            if (clicked) PlayUi(accent ? TabsBannerlord.Core.Audio.UiSound.Confirm : TabsBannerlord.Core.Audio.UiSound.Click);
            return clicked;
        }

        /// <summary>
        /// With no UI audio present, the null-conditional turns every sound request into a no-op.
        /// </summary>
        internal void PlayUi(TabsBannerlord.Core.Audio.UiSound sound) => _p.UiAudio?.Request(sound);

        internal bool UiButton(Rect r, GUIContent content, GUIStyle style)
        {
            // Unlike Button, this takes the caller's content and style, adds no enabled gating and
            // no deny sound, and always plays Click.
            bool clicked = GUI.Button(r, content, style);
            if (clicked) PlayUi(TabsBannerlord.Core.Audio.UiSound.Click);
            return clicked;
        }

        internal void DenyIfPressed(Rect r, bool parentEnabled, bool enabled)
        {
            var e = Event.current;
            // Only a left-button press inside r, on a control that is disabled while its parent is
            // enabled, plays Deny; the event is not consumed here.
            if (parentEnabled && !enabled && e != null && e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition))
                PlayUi(TabsBannerlord.Core.Audio.UiSound.Deny);
        }

        private int PanelMask()
        {
            // Packs the open panels into one int, so a change between frames shows up as a
            // different mask. Because + binds tighter than <<, the screen bit is 1 <<
            // (MaxPartyFigures + (int)Screen). Some panels share one bit (bit 29 and bit 27 each
            // cover several), so swapping one member of a group for another within one frame
            // leaves the mask unchanged.
            int m = 1 << MaxPartyFigures + (int)Screen;
            if (_partyOpen) m |= 1; if (_charactersOpen) m |= 2;
            if (_saveOpen) m |= 4; if (_inspectorOpen) m |= 8;
            if (_helpOpen) m |= MaxPartyFigures; if (_historyOpen) m |= 32;
            if (_economyOpen) m |= 64; if (_realmOpen) m |= 128;
            if (SiegeConfirmationOpen) m |= 256; if (_realmFoundingOpen) m |= 512;
            // The settlement-menu, encounter and unseen-report bits read campaign state, so they
            // are set only while a campaign exists.
            if (_realmLeaveConfirmation) m |= 1024; if (C != null)
            {
                if (SettlementMenuOpen) m |= 2048;
                if (C.State.Player.Activity == TabsBannerlord.Core.State.PlayerActivity.InEncounter) m |= 4096;
                if (!C.State.Player.LastReportSeen && C.State.Player.LastReport != null) m |= 8192;
            }
            if (_smithyOpen) m |= 1 << 14;
            if (SettlementStatsOpen) m |= 1 << 15;
            if (_stableOpen) m |= 1 << 28;
            if (_encyclopediaOpen) m |= 1 << 30;
            if (TournamentPanelOpen || _scoutsOpen || ModWindowOpen || _cultureOpen) m |= 1 << 29;
            if (_familyOpen) m |= 1 << 24;
            if (SuccessionOpen) m |= 1 << 25;
            if (PlayerSexPromptOpen) m |= 1 << 26;
            if (_journalOpen || HideoutAssaultOpen || _tutorialChooserOpen || _tutorialPromptOpen) m |= 1<<27;
            // int.MinValue is bit 31 alone, so an open story or meeting makes the mask negative.
            if (StoryOpen || MeetingOpen) m |= int.MinValue;
            return m;
        }

        private void PlayPanelSounds()
        {
            int mask = PanelMask();
            // A stored mask is compared only when it is non-negative. ForPanelChange maps the
            // old/new pair to a sound or to null, and the new mask is stored either way for the
            // next repaint.
            if (_lastPanelMask >= 0)
            {
                TabsBannerlord.Core.Audio.UiSound? sound = TabsBannerlord.Core.Audio.UiSounds.ForPanelChange(_lastPanelMask, mask);
                if (sound != null) PlayUi(sound.Value);
            }
            _lastPanelMask = mask;
        }

        internal void Fill(Rect r, Color c)
        {
            // Paints a solid rectangle by tinting the shared 1×1 white texture with GUI.color; the
            // previous colour is restored so the caller's tint is unchanged.
            var old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, _white);
            GUI.color = old;
        }

        // ---------- theme + helpers -------------------------------------------------

        // Colours can come from moddable files, so an unparseable one falls back to gray instead of
        // throwing inside OnGUI.
        internal static Color Hex(string hex)
        {
            return ColorUtility.TryParseHtmlString(hex, out var c) ? c : Color.gray;
        }

        // Hex() cached per string, so per-frame drawing doesn't re-parse the same colours.
        internal Color CachedHex(string hex)
        {
            // A null key can't go into the dictionary, so null returns gray without caching. Every
            // other string, including an unparseable one, keeps its parsed or gray result for the
            // life of this object.
            if (hex == null) return Color.gray;
            if (!_hexColors.TryGetValue(hex, out var color))
                _hexColors[hex] = color = Hex(hex);
            return color;
        }

        /// <summary>Pill width for a map name label, cached per name (no per-frame CalcSize).</summary>
        internal float MapLabelWidth(string name)
        {
            name = name ?? "";
            if (!_mapLabelWidths.TryGetValue(name, out var w))
                _mapLabelWidths[name] = w = Mathf.Clamp(_mapTag.CalcSize(new GUIContent(name)).x + 12f, 104f, 280f);
            return w;
        }

        internal Vector2 WorldToScreen(Vec2 p)
        {
            // Without a map view, every point projects far off the map, so MapPointVisible rejects
            // it and no pick distance comes within range.
            if (_mapView == null) return new Vector2(-100000f, -100000f);
            return _mapView.Project(p, 0.12f);
        }

        internal bool MapPointVisible(Vector2 p)
        {
            // Allows a 48-unit margin past each edge of the map rect, in map-local coordinates, so
            // markers that hang partly over an edge still count as visible.
            return p.x > -48f && p.y > -48f && p.x < _mapRect.width + 48f && p.y < _mapRect.height + 48f;
        }

        /// <summary>Builds the map view once and configures it; a failure is reported, not thrown.</summary>
        private void PrepareMapView()
        {
            // Nothing is built without a campaign, or while a previous failure is held in
            // _mapError. Clearing that message, as the Retry button does, lets the next frame try
            // again.
            if (C == null || !string.IsNullOrEmpty(_mapError)) return;
            try
            {
                // the map view is built once and then reused
                if (_mapView == null) _mapView = new CampaignMapView(C.World);
                ConfigureMapView();
            }
            catch (Exception e) { MapViewFailed(e); }
        }

        private void ConfigureMapView()
        {
            if (_mapView == null) return;
            // Pan and zoom are clamped before every Configure, so values pushed by input, by
            // centring or by a resized rect are pulled back into range. The minimum zoom depends
            // on the current map rect size.
            _pan = _mapView.ClampFocus(_pan);
            _zoom = Mathf.Clamp(_zoom, _mapView.MinimumZoom(_mapRect.size), _mapView.MaximumZoom);
            _mapView.Configure(_pan, _zoom, _mapYaw, _mapRect.size, _scale);
        }

        private void MapViewFailed(Exception ex)
        {
            // The stored message blocks further PrepareMapView attempts and is shown over the map.
            // The view is disposed and set to null so the frame skips its texture, and the
            // campaign is paused while its map can't be seen.
            _mapError = ex.Message;
            _p.Log.LogError("[map] 3D campaign map failed: " + ex);
            _mapView?.Dispose();
            _mapView = null;
            C.ForcePause("The campaign map could not be drawn");
        }

        internal void ZoomMap(float multiplier)
        {
            // min zoom is bounded so the whole world always fills the viewport (no black strips)
            if (_mapView == null) return;
            // Zoom steps multiply the current value and are clamped to the same bounds
            // ConfigureMapView uses.
            _zoom = Mathf.Clamp(_zoom * multiplier, _mapView.MinimumZoom(_mapRect.size), _mapView.MaximumZoom);
        }

        internal void RotateMap(float degrees)
        {
            // Repeat wraps the yaw into 0–360: 350 + 15 gives 5, and 0 − 15 gives 345.
            _mapYaw = Mathf.Repeat(_mapYaw + degrees, 360f);
        }

        // ---------- the main screen ------------------------------------------------

        private void DrawMapScreen(float w, float h)
        {
            // With no campaign loaded, the map screen hands over to the start screen and draws
            // nothing.
            if (C == null) { Screen = UiScreen.Start; return; }
            Fill(new Rect(0, 0, w, h), Night);
            _mapRect = new Rect(12, 12, w - 24, h - 24);
            PrepareMapView();
            // The area is non-empty only while captive. HandleMapInput ignores clicks inside it.
            _captivityArea = C.State.Player.Activity == TabsBannerlord.Core.State.PlayerActivity.Captive
                ? new Rect(w / 2f - 330f, 230f, 660f, 172f)
                : new Rect();
            UpdateToastArea(w);
            if (Event.current.type == EventType.Repaint) TutorialTick();
            // The pointer-over-UI test is taken before input handling, so this frame's map input
            // already respects panels drawn over the map.
            _mapPointerOverUi = IsPointerOverMapUi(Event.current.mousePosition);
            HandleOverlayKeys();
            HandleMapInput();
            // Configuring again after input means this frame's render already shows the pan, zoom
            // and yaw that input just changed.
            ConfigureMapView();
            _skin.TableFrame(_mapRect, 12f);
            // Inside the group, coordinates are map-local: everything up to EndGroup, the error
            // panel included, is placed against the map's own top-left corner.
            GUI.BeginGroup(_mapRect);
            // ocean fallback under the map
            Fill(new Rect(0, 0, _mapRect.width, _mapRect.height), new Color(0.14f, 0.21f, 0.24f));
            if (_mapView != null)
            {
                try
                {
                    // The lighting, party and effect updates run only on Repaint and are timed
                    // apart from the render; the render itself happens only when NeedsRender asks
                    // for it.
                    if (Event.current.type == EventType.Repaint)
                    {
                        long t = PerfMonitor.Start();
                        UpdateMapLighting();
                        UpdateMapParties();
                        UpdateMapEffects();
                        PerfMonitor.Stop(PerfMonitor.Part.MapUpdate, t);
                        if (_mapView.NeedsRender) { t = PerfMonitor.Start(); _mapView.Render(); PerfMonitor.Stop(PerfMonitor.Part.MapRender, t); }
                    }
                }
                catch (Exception ex) { MapViewFailed(ex); }
                // A failure above sets the view to null, so this second check skips the texture
                // and the overlays for the rest of the frame.
                if (_mapView != null)
                {
                    GUI.DrawTexture(new Rect(0, 0, _mapRect.width, _mapRect.height), _mapView.Texture,
                                    ScaleMode.StretchToFill, false);
                    // Overlays are drawn over the rendered texture only on Repaint, in this order,
                    // so parties sit above settlements, sites, the path and night sight.
                    if (Event.current.type == EventType.Repaint)
                    {
                        DrawNightSight();
                        DrawPlayerPath();
                        DrawSettlements();
                        DrawSitesAndQuestMarker();
                        DrawParties();
                    }
                }
            }
            if (!string.IsNullOrEmpty(_mapError))
            {
                var warning = new Rect(_mapRect.width / 2f - 290f, _mapRect.height / 2f - 90f, 580f, 180f);
                Document(warning);
                GUI.Label(new Rect(warning.x + 20, warning.y + 18, 540, 30), "The 3D map could not be drawn", _heading);
                GUI.Label(new Rect(warning.x + 20, warning.y + 55, 540, 55), _mapError, _muted);
                // Mouse positions inside the group are map-local, so the map's offset is added
                // back before testing the toast area, which is held in canvas coordinates.
                bool enabled = !IsModalOpenForInput() && !_toastArea.Contains(Event.current.mousePosition + _mapRect.position);
                // Clearing the error lets PrepareMapView rebuild the view on the next frame.
                if (Button(new Rect(warning.x + 190, warning.y + 125, 200, 36), "Retry map", enabled, true)) _mapError = "";
            }
            OnWood();
            DrawMapTitle();
            DrawQuestTracker();
            GUI.EndGroup();
            // interactive is the caller's enabled state. The bars and panels below are disabled
            // while a modal is open or the pointer is over the toasts, and the finally restores
            // the state even on the early returns.
            bool interactive = GUI.enabled;
            bool toastHover = _toastArea.Contains(Event.current.mousePosition);
            GUI.enabled = interactive && !IsModalOpenForInput() && !toastHover;
            try
            {
                DrawResourceBar(w);
                DrawSidePanel(w, h);
                // Drawing the side panel or the map tools can leave the campaign mode or drop the
                // campaign, so both are checked again before anything that needs them is drawn.
                if (!_p.ModeEntered || C == null) return;
                DrawMapTools(w, h);
                if (!_p.ModeEntered || C == null) return;
                DrawExploreButton();
                DrawCaptivity(w);
            }
            finally { GUI.enabled = interactive; }
            // The difficulty view only exists inside the save dialog, so it is closed whenever
            // that dialog is.
            if (!_saveOpen) _difficultyOpen = false;
            // whether the clock shows over the settlement menu is decided before the meeting update
            bool clockOverSettlement = ClockOverSettlementMenu;
            UpdateMeeting();
            // While the weapon sheet is open, everything beneath it is drawn disabled; the sheet
            // itself is drawn last, with the caller's enabled state.
            bool sheetOpen = WeaponSheetOpen;
            GUI.enabled = interactive && !toastHover && !sheetOpen;
            // Only the first matching branch draws, so at most one modal appears per frame, and
            // the order sets priority. Succession, an unseen report, an active encounter, pending
            // events and hideout chiefs come before panels the player opens; the settlement menu
            // and the crime gate come last. Succession gives way to an open save dialog.
            if (SuccessionOpen && !_saveOpen) DrawSuccession(w, h);
            else if (!C.State.Player.LastReportSeen && C.State.Player.LastReport != null) DrawReport(w, h);
            else if (C.State.Player.Activity == TabsBannerlord.Core.State.PlayerActivity.InEncounter)
            {
                // During an encounter, a conversation tied to an encounter id is shown in place of
                // the encounter panel.
                if (_talk != null && _talk.EncounterId.Length > 0) DrawConversation(w, h, false);
                else DrawEncounter(w, h);
            }
            else if (C.EventPending || _storyKind == "event") { ShowPendingEvent(); DrawStory(w, h); }
            else if (C.HideoutChiefPending.Length > 0 || _storyKind == "hideout") { ShowHideoutChief(); DrawStory(w, h); }
            else if (HideoutAssaultOpen) DrawHideoutAssault(w, h);
            else if (SiegeConfirmationOpen) DrawSiegeConfirmation(w, h);
            else if (_tutorialPromptOpen) DrawTutorialPrompt(w, h);
            else if (_tutorialChooserOpen) DrawTutorialChooser(w, h);
            else if (_saveOpen) DrawSaveDialog(w, h);
            else if (PlayerSexPromptOpen) DrawPlayerSexPrompt(w, h);
            else if (_talk != null) DrawConversation(w, h, false);
            else if (StoryOpen) DrawStory(w, h);
            else if (MeetingOpen) DrawMeeting(w, h);
            else if (_journalOpen) DrawJournal(w, h);
            else if (_familyOpen) DrawFamily(w, h);
            else if (_partyOpen) DrawPartyScreen(w, h);
            else if (_charactersOpen) DrawCharacters(w, h);
            else if (_economyOpen) DrawEconomy(w, h);
            else if (_realmOpen) DrawRealm(w, h);
            else if (_inspectorOpen) DrawInspector(w, h);
            else if (_helpOpen) DrawHelp(w, h);
            else if (_historyOpen) DrawHistory(w, h);
            else if (_smithyOpen) DrawSmithyPanel(w, h);
            else if (_stableOpen) DrawStablePanel(w, h);
            else if (_encyclopediaOpen) DrawEncyclopedia(w, h);
            else if (SettlementStatsOpen) DrawSettlementStatsPanel(w, h);
            else if (TournamentPanelOpen) DrawTournamentPanel(w, h);
            else if (_scoutsOpen) ScoutsPanel.Draw(w, h);
            else if (ModWindowOpen) TabsBannerlord.Modding.BannerlordApi.DrawWindow(this, w, h);
            else if (_cultureOpen) DrawCulturePanel(w, h);
            else if (SettlementMenuOpen) DrawSettlement(w, h);
            else if (CrimeGateOpen) DrawCrimeGate(w, h);
            // The map clock is drawn again above the settlement menu only if no other modal was
            // open when clockOverSettlement was decided.
            if (clockOverSettlement && _p.ModeEntered && C != null) NavigationPanel.DrawMapClock();
            GUI.enabled = interactive && !toastHover && !sheetOpen;
            if (_p.ModeEntered && C != null) DrawTutorialCard(w, h);
            GUI.enabled = interactive;
            if (sheetOpen) DrawWeaponSheet(w, h);   // drawn last, over everything
            ReleaseIdleWeaponPreview();
            // Toasts are drawn after every panel and sheet so they stay on top.
            DrawToasts(w);
        }

        private void HandleMapInput()
        {
            var e = Event.current;
            // A zero-height toast area means no toasts are up, so it never blocks the map.
            bool toastHover = _toastArea.height > 0 && _toastArea.Contains(e.mousePosition);
            // The panels over the map are IMGUI and match the map by rectangle alone, so the rectangle
            // match needs a second predicate (IsPointerOverMapUi). A click or scroll on such a panel
            // would otherwise be handled twice — once by the panel and once right underneath it by
            // the map.
            bool overMap = _mapView != null && _mapRect.Contains(e.mousePosition) && !IsModalOpenForInput()
                           && !toastHover && !_captivityArea.Contains(e.mousePosition)
                           && !IsPointerOverMapUi(e.mousePosition);
            // Scrolling zooms about the cursor. The world point under it is picked first, then
            // _zoom is scaled by 0.88 for a positive delta and by 1.14 otherwise, and the view is
            // reconfigured.
            if (e.type == EventType.ScrollWheel && overMap)
            {
                Vec2 scrollTarget;
                var localScroll = e.mousePosition - _mapRect.position;
                bool targeted = _mapView.TryPick(localScroll, out scrollTarget);
                ZoomMap(e.delta.y > 0 ? 0.88f : 1.14f);
                ConfigureMapView();
                // pin the hit point under the cursor, refining it a few times
                for (int i = 0; targeted && i < 3 && _mapView.TryPick(localScroll, out var now); i++)
                {
                    // Each pass shifts the pan by the gap between the original hit and the point
                    // now under the cursor, then reconfigures. It stops after three passes or at
                    // the first missed pick, and does not run at all if the first pick missed.
                    _pan += new Vector2((float)(scrollTarget.X - now.X), (float)(scrollTarget.Y - now.Y));
                    ConfigureMapView();
                }
                // Using the event keeps later handlers from also acting on the same scroll.
                e.Use();
            }
            // Middle-button dragging starts only over the map and ends on release or as soon as
            // the pointer leaves the map. Each drag delta goes through PanDelta.
            if (e.type == EventType.MouseDown && e.button == 2 && overMap) { _dragging = true; e.Use(); }
            if (!overMap) _dragging = false;
            if (e.type == EventType.MouseDrag && e.button == 2 && _dragging) { _pan += _mapView.PanDelta(e.delta); e.Use(); }
            if (e.type == EventType.MouseUp && e.button == 2) _dragging = false;
            // Keyboard: WASD / arrows pan, Q·E rotate.
            if (e.type == EventType.KeyDown && !IsModalOpenForInput())
            {
                bool handled = true;
                if      (_mapView != null && (e.keyCode == KeyCode.W || e.keyCode == KeyCode.UpArrow))    _pan += _mapView.PanDelta(new Vector2(0, 60f));
                else if (_mapView != null && (e.keyCode == KeyCode.S || e.keyCode == KeyCode.DownArrow))  _pan += _mapView.PanDelta(new Vector2(0, -60f));
                else if (_mapView != null && (e.keyCode == KeyCode.A || e.keyCode == KeyCode.LeftArrow))  _pan += _mapView.PanDelta(new Vector2(60f, 0));
                else if (_mapView != null && (e.keyCode == KeyCode.D || e.keyCode == KeyCode.RightArrow)) _pan += _mapView.PanDelta(new Vector2(-60f, 0));
                else if (e.keyCode == KeyCode.Q) RotateMap(-15f);
                else if (e.keyCode == KeyCode.E) RotateMap(15f);
                else if (e.keyCode == KeyCode.Space) TogglePause();
                // C centres the view on the player party (space = pause, C = centre)
                else if (e.keyCode == KeyCode.C) CenterOnPlayer();
                // speed keys: 1 normal, 2 fast, 3 pass the days (only while captive)
                else if (e.keyCode == KeyCode.Alpha1) ChooseSpeed(TabsBannerlord.Core.State.TimeSpeed.Normal);
                else if (e.keyCode == KeyCode.Alpha2) ChooseSpeed(TabsBannerlord.Core.State.TimeSpeed.Fast);
                else if (e.keyCode == KeyCode.Alpha3 && C.State.Player.Activity == TabsBannerlord.Core.State.PlayerActivity.Captive)
                    C.SetSpeed(TabsBannerlord.Core.State.TimeSpeed.Rapid);
                else handled = false;
                // Alpha3 sets Rapid directly, without ChooseSpeed's waiting step, and only while
                // captive. Only handled keys are consumed, so any other key stays available to
                // other handlers.
                if (handled) e.Use();
            }
            if (e.type == EventType.MouseDown && overMap)
            {
                if (e.button == 0 || e.button == 1)
                {
                    // Clicks are made map-local here so that Pick and TryPick work in the same
                    // space as projected markers.
                    var local = e.mousePosition - new Vector2(_mapRect.x, _mapRect.y);
                    string hit = Pick(local);
                    // A left click on a site opens the journal at tab 2 for that site; any other
                    // left click selects what was hit, or clears the selection to "" on a miss.
                    if (e.button == 0 && hit != null && hit.StartsWith("site:", StringComparison.Ordinal))
                        OpenJournal(2, hit.Substring(5));
                    else if (e.button == 0)
                        _selected = hit ?? "";
                    else
                    {
                        // double right-click = order and run in one motion
                        bool doubleRight = Time.unscaledTime - _lastRightClickTime < DoubleClickSeconds
                                           && Vector2.Distance(local, _lastRightClickAt) < PartyFigureForget;
                        // After a double right-click the stored time resets to -1, so a third
                        // click starts a new pair instead of chaining another double.
                        _lastRightClickTime = doubleRight ? -1f : Time.unscaledTime;
                        _lastRightClickAt = local;
                        var world = new Vec2();
                        bool acted = false;
                        // If the ground under the cursor can't be picked but an object was hit,
                        // Act still runs, using the player's own position as the world point. Act
                        // falls back to that point only for an id that matches no site, settlement
                        // or party.
                        if (_mapView.TryPick(local, out world)) acted = Act(hit, world);
                        else if (hit != null) acted = Act(hit, C.State.PlayerParty.Position);
                        // A double right-click that issued a command also switches time to fast.
                        if (doubleRight && acted) C.SetSpeed(TabsBannerlord.Core.State.TimeSpeed.Fast);
                    }
                    e.Use();
                }
            }
        }

        /// <summary>True while any modal campaign surface is open, the settlement menu included.</summary>
        internal bool IsModalOpenForInput()
        {
            return ModalOpenBesidesSettlement() || SettlementMenuOpen;
        }

        /// <summary>True when the village/town menu is the only modal open — the clock then stays up
        /// over the menu. Any other modal (pause menu, dialogue, panel, ...) is on top and the clock
        /// yields.</summary>
        internal bool ClockOverSettlementMenu
        {
            get { return SettlementMenuOpen && !ModalOpenBesidesSettlement(); }
        }

        /// <summary>Every modal surface EXCEPT the settlement menu, shared by IsModalOpenForInput and
        /// ClockOverSettlementMenu so the two never drift apart.</summary>
        internal bool ModalOpenBesidesSettlement()
        {
            // Covers the panels the player opens and the campaign states that need an answer: a
            // pending event or hideout chief, an active encounter and an unseen report.
            return _partyOpen || _charactersOpen || _saveOpen || _tutorialPromptOpen || _tutorialChooserOpen || _inspectorOpen || _helpOpen || _historyOpen
                || _economyOpen || _realmOpen || _smithyOpen || _stableOpen || _encyclopediaOpen || SettlementStatsOpen || SiegeConfirmationOpen || TournamentPanelOpen
                || _scoutsOpen || ModWindowOpen || _cultureOpen || _familyOpen || SuccessionOpen || PlayerSexPromptOpen || _talk != null || _journalOpen
                || StoryOpen || MeetingOpen || HideoutAssaultOpen || CrimeGateOpen
                || (C != null && (C.EventPending || C.HideoutChiefPending.Length > 0
                                  || C.State.Player.Activity == TabsBannerlord.Core.State.PlayerActivity.InEncounter
                                  || (!C.State.Player.LastReportSeen && C.State.Player.LastReport != null)));
        }

        internal void ChooseSpeed(TabsBannerlord.Core.State.TimeSpeed speed)
        {
            // In a settlement, choosing a speed first waits there (which dismisses the menu), so the
            // speed change runs the world — exactly what pressing a speed key is asking for.
            if (C.State.Player.Activity == TabsBannerlord.Core.State.PlayerActivity.InSettlement)
            {
                var r = C.WaitInSettlement();
                if (!r.Ok) { NotifyCommand(r); return; }
                _settlementDismissed = true;
            }
            else if (C.State.Player.Activity == TabsBannerlord.Core.State.PlayerActivity.Idle)
            {
                // When idle, the party first starts waiting where it stands. A failed wait is
                // reported and the speed stays as it was; any other activity only changes the
                // speed.
                var r = C.WaitHere();
                if (!r.Ok) { NotifyCommand(r); return; }
            }
            C.SetSpeed(speed);
        }

        internal void CenterOnPlayer()
        {
            var p = C.State.PlayerParty;
            // The new pan may lie outside the allowed focus; the next ConfigureMapView clamps it.
            if (p != null) _pan = new Vector2((float)p.Position.X, (float)p.Position.Y);
        }

        private void TogglePause()
        {
            // Resuming uses the last running speed, or Normal when that was itself paused.
            var r = C.State.Clock.LastRunningSpeed == TabsBannerlord.Core.State.TimeSpeed.Paused ? TabsBannerlord.Core.State.TimeSpeed.Normal : C.State.Clock.LastRunningSpeed;
            // while idle, Space means "time on", never pause
            if (C.State.Player.Activity == TabsBannerlord.Core.State.PlayerActivity.Idle)
            {
                ChooseSpeed(r);
                return;
            }
            // Outside idle, Space toggles: a paused clock resumes and a running one is
            // force-paused.
            if (C.State.Clock.Speed == TabsBannerlord.Core.State.TimeSpeed.Paused)
            {
                C.SetSpeed(r);
            }
            else C.ForcePause("Paused");
        }

        /// <summary>The nearest map object under a local point: parties first, settlements second, sites last.</summary>
        private string Pick(Vector2 local)
        {
            // Each category has its own pick radius (12 for parties and sites, VillageMarkerZoom
            // for settlements), and the nearest object inside it wins. Any party in range beats a
            // closer settlement, and a settlement beats a site; null means nothing was hit.
            string best = null;
            float bestDistance = 12f;
            foreach (var p in C.State.Parties)
            {
                // Parties in battle, parties gone from the map, unknown parties and hidden
                // parties can't be picked.
                if (p.State == TabsBannerlord.Core.State.PartyState.Engaged) continue;
                if (p.State == TabsBannerlord.Core.State.PartyState.Destroyed || p.State == TabsBannerlord.Core.State.PartyState.Disbanded) continue;
                if (!C.IsKnownToPlayer(p)) continue;
                if (C.HiddenOnMap(p)) continue;
                var pos = PartyDisplayPosition(p);
                float d = Vector2.Distance(WorldToScreen(pos), local);
                // the head rests above the standing marker — a click on the person selects the party
                if (PartyFigureHead(p, out var head))
                    d = Math.Min(d, Vector2.Distance(head - new Vector2(0f, 12f), local));
                // The distance used is the smaller of the marker distance and the distance to a
                // point 12 units above the figure's head.
                if (d < bestDistance) { bestDistance = d; best = p.Id; }
            }
            if (best != null) return best;
            bestDistance = VillageMarkerZoom;
            foreach (var s in C.State.Settlements)
            {
                if (!SettlementMarkerShown(s)) continue;
                float d = Vector2.Distance(WorldToScreen(s.Position), local);
                if (d < bestDistance) { bestDistance = d; best = s.Id; }
            }
            if (best != null) return best;
            bestDistance = 12f;
            foreach (var site in C.KnownSites())
            {
                float d = Vector2.Distance(WorldToScreen(site.Position), local);
                if (d < bestDistance) { bestDistance = d; best = "site:" + site.Id; }
            }
            return best;
        }

        /// <summary>Right-click: walk to a site or hideout, enter a settlement, engage or follow a party;
        /// empty ground moves to the point.</summary>
        private bool Act(string hit, Vec2 world)
        {
            TabsBannerlord.Core.Campaign.CommandResult r;
            // Site ids carry a "site:" prefix, which is stripped before the lookup.
            var site = hit != null && hit.StartsWith("site:", StringComparison.Ordinal) ? C.Site(hit.Substring(5)) : null;
            var settlement = hit != null ? C.State.Settlements.Get(hit) : null;
            // Sites and hideouts are walked to rather than entered; any other settlement is
            // entered through GoToSettlement.
            if (site != null) r = C.MoveTo(site.Position);
            else if (settlement != null && settlement.Type == TabsBannerlord.Core.Content.SettlementType.Hideout) r = C.MoveTo(settlement.Position);
            else if (hit != null && C.State.Settlements.Contains(hit)) r = C.GoToSettlement(hit);
            else if (hit != null && C.State.Parties.Contains(hit))
            {
                // right-clicking foes = attack; anyone else = follow
                var other = C.State.Parties.Get(hit);
                // _meetPartyId records the party only when the follow order succeeded; engaging a
                // hostile party clears it.
                bool hostile = C.State.AreHostile(C.State.PlayerParty, other);
                r = hostile ? C.EngageParty(hit) : C.FollowParty(hit);
                _meetPartyId = !hostile && r.Ok ? hit : "";
            }
            else r = C.MoveTo(world);
            // Any order not aimed at a party clears the pending meeting target.
            if (hit == null || !C.State.Parties.Contains(hit)) _meetPartyId = "";
            _settlementDismissed = false;   // an order is an intent to act on the town, not a dismissal
            // A non-empty command message becomes a toast that lasts four seconds of unscaled
            // time.
            if (!string.IsNullOrEmpty(r.Message)) _toasts.Add((r.Message, Time.unscaledTime + 4f, null));
            // The Ok flag tells HandleMapInput whether a double right-click should switch time to
            // fast.
            return r.Ok;
        }
    }
}
