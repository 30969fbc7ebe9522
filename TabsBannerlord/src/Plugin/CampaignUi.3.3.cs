/*
 * Runs the campaign interface: it picks which screen to draw on each IMGUI pass, reports whether
 * any panel blocks the map, and owns the 3D campaign map view and its camera. Draw sets a scaled
 * GUI matrix and skin, hands off to the current screen's drawer, then restores all GUI state in a
 * finally block. OpenMap resets panel, scroll and camera state only when a different campaign
 * object arrives. On each repaint the open/closed state of every panel is packed into a bitmask,
 * and changes to that mask pick a sound. The button helpers play click or refusal sounds.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Combat;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.GameMode;
using TabsBannerlord.Core.State;
using TabsBannerlord.Modding;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    sealed partial class CampaignUi
    {
        public CampaignUi(BannerlordPlugin plugin)
        {
            _p = plugin;
        }

        /// <summary>
        /// Any screen other than the map counts as modal. Because &amp;&amp; binds tighter than ||,
        /// the final parenthesised group is one more alternative and is evaluated only when C is
        /// non-null.
        /// </summary>
        public bool IsModalOpen => Screen != UiScreen.Map
               || _partyOpen || _charactersOpen || _saveOpen || _inspectorOpen || _helpOpen
               || _historyOpen || _economyOpen || _realmOpen || _smithyOpen || _stableOpen || _encyclopediaOpen || SettlementStatsOpen
               || SiegeConfirmationOpen
               || TournamentPanelOpen
               || _scoutsOpen || ModWindowOpen || _familyOpen || SuccessionOpen || PlayerSexPromptOpen || _talk != null
               || CrimeGateOpen
               || _journalOpen || StoryOpen || MeetingOpen || HideoutAssaultOpen
               || C != null
               && (C.EventPending || C.HideoutChiefPending.Length > 0
               || C.State.Player.Activity == PlayerActivity.Captive
               || !C.State.Player.LastReportSeen && C.State.Player.LastReport != null
               || SettlementMenuOpen);
        internal bool ModWindowOpen => BannerlordApi.OpenWindow != null;
        /// <summary>
        /// Dismissing the settlement menu hides it while the player stays in the settlement.
        /// PushNotification clears the dismissal when a battle event arrives.
        /// </summary>
        internal bool SettlementMenuOpen => C != null
            && C.State.Player.Activity == PlayerActivity.InSettlement && !_settlementDismissed;

        public void OpenStartScreen()
        {
            SuspendMap();
            ClearHeroRetrainingReview();
            Screen = UiScreen.Start;
            // The ??= only replaces null, so any notice already set survives the return to the
            // start screen.
            _p.Notice ??= "";
            PendingTutorialChapters = null;
            AskTutorialAfterIntro = false;
            _tutorialPromptOpen = false;
        }

        public void OpenMap()
        {
            Screen = UiScreen.Map;
            // Reopening the map for the same campaign keeps open panels, scroll positions and
            // camera. Only a new campaign instance tears down the old map view and clears the
            // per-campaign UI state.
            if (C != null && !ReferenceEquals(C, _viewCampaign))
            {
                _mapView?.Dispose();
                _mapView = null;
                _mapError = "";
                _viewCampaign = C;
                _selected = "";
                _partyOpen = _charactersOpen = _saveOpen = _inspectorOpen = _helpOpen
                    = _historyOpen = _settlementDismissed = _smithyOpen = _tournamentOpen = false;
                _journalOpen = _scoutsOpen = false;
                CloseHideoutAssault();
                CloseStory();
                _statsSettlementId = "";
                ResetCharacterView();
                ResetSmithyView();
                ResetStableView();
                ResetPrisonerView();
                ResetEconomyView();
                ResetRealmView();
                ResetSiegeView();
                ResetEncyclopediaView();
                ResetEncyclopediaHistory();
                ResetFamilyView();
                _toasts.Clear();
                _rosterFilter = _panelFeedback = "";
                _partyScroll = _settlementScroll = _reportScroll = _logScroll = Vector2.zero;
                _saveName = _p.ActiveSlot;
                _saveList = null;
                // The starting zoom is 28 for worlds with a generation version above 0 and 18
                // otherwise. ConfigureMapView later clamps it to the view's limits.
                _zoom = C.World.GenerationVersion > 0 ? 28f : 18f;
                _mapYaw = 0f;
                var player = C.State.PlayerParty;
                // Centres the camera on the player party. If there is none, the previous pan is
                // kept.
                if (player != null) _pan = new Vector2(
                    (float)player.Position.X, (float)player.Position.Y);
            }
        }

        public void OpenBattleHud()
        {
            SuspendMap();
            ClearHeroRetrainingReview();
            Screen = UiScreen.BattleHud;
        }

        public void SuspendMap()
        {
            _dragging = false;
            _mapView?.Suspend();
        }

        public void PushNotification(CampaignEvent e)
        {
            // Pause-forcing events stay on screen for 8 seconds and others for 5. Expiry uses
            // unscaled time, so pausing the game does not freeze toasts.
            _toasts.Add((e.Text, Time.unscaledTime + (e.ForcesPause ? 8f : 5f),
                e.Links.FirstOrDefault()));
            // Keeps at most five toasts: adding a sixth drops the oldest, at index 0.
            if (_toasts.Count > 5) _toasts.RemoveAt(0);
            if (e.Kind == CampaignEventKind.Battle) _settlementDismissed = false;
        }

        public void Draw()
        {
            var evt = Event.current.type;
            // During a real battle, as opposed to a town visit, every event except repaint, mouse
            // button and scroll wheel returns before any drawing or state handling.
            if (Screen == UiScreen.BattleHud && _p.ActiveBattle is { IsTownVisit: false }
                && evt != EventType.Repaint && evt != EventType.MouseDown && evt != EventType.MouseUp
                && evt != EventType.ScrollWheel) return;
            // Releases resources that belong to other screens: the map view, the
            // character-creation preview and the retraining review.
            if (Screen != UiScreen.Map) SuspendMap();
            if (Screen != UiScreen.NewGame && _creationPreview != null) DisposeCreationPreview();
            if (!_charactersOpen || Screen != UiScreen.Map) ClearHeroRetrainingReview();
            EnsureStyles();
            var saved = GUI.matrix;
            var savedColor = GUI.color;
            var savedEnabled = GUI.enabled;
            var savedSkin = GUI.skin;
            if (_guiSkin != null) GUI.skin = _guiSkin;
            OnWood();
            _docKind = PaperKind.Note;
            // fit is the largest factor at which the RefW×RefH canvas fits the window. The
            // configured scale is clamped to 0.6–2 but can never exceed fit. For example, fit 1.5
            // with a setting of 0.8 gives 1.2, while a setting of 1.5 still gives 1.5. The result
            // is floored at 0.1.
            float fit = Mathf.Min(UnityEngine.Screen.width / RefW, UnityEngine.Screen.height / RefH);
            _scale = Mathf.Max(0.1f, Mathf.Min(fit, fit * Mathf.Clamp(_p.CfgUiScale.Value, 0.6f, 2f)));
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(_scale, _scale, 1));
            // w and h are the canvas size in unscaled units, which every drawer lays out against.
            float w = UnityEngine.Screen.width / _scale;
            float h = UnityEngine.Screen.height / _scale;
            try
            {
                HandleDeveloperShortcut();
                switch (Screen)
                {
                    case UiScreen.Start:
                    {
                        // The tutorial chooser sits over a start menu drawn with GUI disabled, so
                        // only the chooser accepts input. The caller's enabled state is then
                        // restored.
                        if (_tutorialChooserOpen)
                        {
                            var restoreChooserMenuState = GUI.enabled;
                            GUI.enabled = false;
                            DrawStart(w, h);
                            GUI.enabled = restoreChooserMenuState;
                            DrawTutorialChooser(w, h);
                        }
                        else DrawStart(w, h);
                        break;
                    }
                    case UiScreen.NewGame: DrawNewGame(w, h); break;
                    case UiScreen.Load: DrawLoad(w, h); break;
                    case UiScreen.Map: DrawMapScreen(w, h); break;
                    case UiScreen.Deployment: DrawDeployment(w, h); if (_p.IsPractice) DrawPracticeHints(w, h); break;
                    case UiScreen.BattleHud: DrawBattleHud(w, h); if (_p.IsPractice) DrawPracticeHints(w, h); break;
                    case UiScreen.Developer: DrawDeveloperTools(w, h); break;
                    case UiScreen.GameSettings: DrawGameSettingsScreen(w, h); break;
                    case UiScreen.Mods: ModsPanel.Draw(w, h); break;
                }
                DrawTooltip(w, h);
                // Limited to Repaint so that a panel change plays its sound once per frame, not
                // once per IMGUI event.
                if (Event.current.type == EventType.Repaint) PlayPanelSounds();
                if (_menuBackdrop != null && _menuBackdrop.Idle)
                {
                    _menuBackdrop.Dispose();
                    _menuBackdrop = null;
                }
            }
            catch (Exception ex)
            {
                // Each error message is logged and reported only once. A drawer that throws every
                // frame therefore doesn't flood the log.
                if (_lastUiError != ex.Message)
                {
                    _lastUiError = ex.Message;
                    _p.Log.LogError($"[ui] {Screen} screen error: {ex}");
                    _p.Notice = $"Interface error on the {Screen} screen: {ex.GetType().Name} — {ex.Message} (details in " + @"BepInEx\LogOutput.log)";
                }
                // A deployment screen that fails before any battle exists would otherwise fail
                // again every frame. The plan is dropped, the encounter recovered and the UI sent
                // back to the map.
                if (Screen == UiScreen.Deployment && _p.ActiveBattle == null)
                {
                    _plan = null;
                    C?.RecoverPlayerEncounter("the deployment screen failed");
                    Screen = UiScreen.Map;
                }
            }
            finally
            {
                // Runs after both success and failure, so a throwing drawer cannot leave the
                // scaled matrix, a tint, a disabled state or the custom skin behind.
                GUI.matrix = saved;
                GUI.color = savedColor;
                GUI.enabled = savedEnabled;
                GUI.skin = savedSkin;
            }
        }

        void EnsureStyles()
        {
            // Style setup runs once, with a non-null _box taken as the sign that it has already
            // happened.
            if (_box != null) return;
            _white = Solid(Color.white);
            InitializeTheme();
        }

        Texture2D Solid(Color c)
        {
            // Builds a 1×1 solid texture that is hidden from the scene and kept across scene
            // loads. Each one is recorded in _uiTextures.
            var t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c);
            t.Apply();
            _uiTextures.Add(t);
            return t;
        }

        internal bool Button(Rect r, string text, bool enabled = true, bool accent = false)
        {
            bool prev = GUI.enabled;
            // Runs before GUI.enabled changes so it sees whether the surrounding UI was enabled.
            DenyIfPressed(r, prev, enabled);
            GUI.enabled = prev && enabled;
            bool clicked = GUI.Button(r, text, accent ? _accentButton : _button);
            GUI.enabled = prev;
            if (clicked) PlayUi(accent ? UiSound.ButtonAccent : UiSound.Button);
            return clicked;
        }

        internal void PlayUi(UiSound sound) => _p.UiAudio?.Request(sound);

        internal bool UiButton(Rect r, GUIContent content, GUIStyle style)
        {
            bool clicked = GUI.Button(r, content, style);
            if (clicked) PlayUi(UiSound.Button);
            return clicked;
        }

        internal void DenyIfPressed(Rect r, bool parentEnabled, bool enabled)
        {
            var e = Event.current;
            // The refusal sound plays only for a left-button press inside a button that is
            // disabled on its own while its parent is enabled. This stops the refusal sound from
            // firing for a whole greyed-out area.
            if (parentEnabled && !enabled && e != null && e.type == EventType.MouseDown
                && e.button == 0 && r.Contains(e.mousePosition))
                PlayUi(UiSound.Forbidden);
        }

        int PanelMask()
        {
            // The current screen takes a bit at MaxPartyFigures plus its enum value, and panels
            // take fixed lower or higher bits. Several panels share bits 27, 29 and 31, so moving
            // between panels in one group leaves the mask unchanged.
            int m = 1 << (MaxPartyFigures + (int)Screen);
            if (_partyOpen) m |= 1 << 0;
            if (_charactersOpen) m |= 1 << 1;
            if (_saveOpen) m |= 1 << 2;
            if (_inspectorOpen) m |= 1 << 3;
            if (_helpOpen) m |= 1 << 4;
            if (_historyOpen) m |= 1 << 5;
            if (_economyOpen) m |= 1 << 6;
            if (_realmOpen) m |= 1 << 7;
            if (SiegeConfirmationOpen) m |= 1 << 8;
            if (_realmFoundingOpen) m |= 1 << 9;
            if (_realmLeaveConfirmation) m |= 1 << 10;
            if (_smithyOpen) m |= 1 << 14;
            if (_stableOpen) m |= 1 << 28;
            if (_encyclopediaOpen) m |= 1 << 30;
            if (TournamentPanelOpen || _scoutsOpen || ModWindowOpen) m |= 1 << 29;
            if (SettlementStatsOpen) m |= 1 << 15;
            if (_familyOpen) m |= 1 << 24;
            if (SuccessionOpen) m |= 1 << 25;
            if (PlayerSexPromptOpen) m |= 1 << 26;
            if (_journalOpen || HideoutAssaultOpen || _tutorialChooserOpen || _tutorialPromptOpen) m |= 1 << 27;
            if (StoryOpen || MeetingOpen) m |= 1 << 31;
            if (C != null)
            {
                if (SettlementMenuOpen) m |= 1 << 11;
                if (C.State.Player.Activity == PlayerActivity.Captive) m |= 1 << 12;
                if (!C.State.Player.LastReportSeen && C.State.Player.LastReport != null) m |= 1 << 13;
            }
            return m;
        }

        void PlayPanelSounds()
        {
            int mask = PanelMask();
            // A negative last mask means no earlier frame, so the first call only records the
            // state without playing a sound.
            if (_lastPanelMask >= 0
                && UiSounds.ForPanelChange(_lastPanelMask, mask) is { } sound)
                PlayUi(sound);
            _lastPanelMask = mask;
        }

        internal void Fill(Rect r, Color c)
        {
            var saved = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, _white);
            GUI.color = saved;
        }

        internal static Color Hex(string hex)
        { return ColorUtility.TryParseHtmlString(hex, out var c) ? c : Color.gray; }

        /// <summary>Content is immutable while drawing, so CSS strings can be
        /// parsed once and reused every frame without changing inputs.</summary>
        internal Color CachedHex(string hex)
        {
            if (hex == null) return Color.gray;
            // Results are cached per string, including the gray fallback for strings that fail to
            // parse.
            if (!_hexColors.TryGetValue(hex, out var color)) _hexColors[hex] = color = Hex(hex);
            return color;
        }

        internal float MapLabelWidth(string name)
        {
            name ??= "";
            // The width is the measured text width plus 12 units of padding, clamped to 104–280
            // and cached per name. For example, text 50 wide gives 62, which becomes 104.
            if (!_mapLabelWidths.TryGetValue(name, out float width)) _mapLabelWidths[name] =
                width = Mathf.Clamp(_mapTag.CalcSize(new GUIContent(name)).x + 12f,
                    104f, 280f);
            return width;
        }

        internal Vector2 WorldToScreen(Vec2 p)
        {
            // With no map view, the point is placed far off screen so that MapPointVisible rejects
            // it.
            if (_mapView != null) return _mapView.Project(p, 0.12f);
            return new Vector2(-100000, -100000);
        }

        /// <summary>
        /// Allows a 48-unit margin so that markers partly past the map edge are still drawn.
        /// </summary>
        internal bool MapPointVisible(Vector2 p) => p.x > -48 && p.y > -48
            && p.x < _mapRect.width + 48f && p.y < _mapRect.height + 48f;

        void PrepareMapView()
        {
            // After a map failure no rebuild is attempted. OpenMap clears _mapError only when a
            // new campaign is shown.
            if (C == null || !string.IsNullOrEmpty(_mapError)) return;
            try
            {
                _mapView ??= new CampaignMapView(C.World);
                ConfigureMapView();
            }
            catch (Exception ex) { MapViewFailed(ex); }
        }

        void ConfigureMapView()
        {
            if (_mapView == null) return;
            // Pan and zoom are clamped to the view's limits before the view is configured, so
            // stored values never drift outside them.
            _pan = _mapView.ClampFocus(_pan);
            _zoom = Mathf.Clamp(_zoom, _mapView.MinimumZoom(_mapRect.size), _mapView.MaximumZoom);
            _mapView.Configure(_pan, _zoom, _mapYaw, _mapRect.size, _scale);
        }

        void MapViewFailed(Exception ex)
        {
            _mapError = ex.Message;
            _p.Log.LogError("[map] 3D campaign map failed: " + ex);
            _mapView?.Dispose();
            _mapView = null;
            // Pauses the campaign so time does not pass while the map cannot be drawn.
            C.ForcePause("The campaign map could not be drawn");
        }

        internal void ZoomMap(float multiplier)
        {
            if (_mapView == null) return;
            // A multiplier above 1 zooms one way and below 1 the other, within the same bounds
            // ConfigureMapView applies.
            _zoom = Mathf.Clamp(_zoom * multiplier, _mapView.MinimumZoom(_mapRect.size), _mapView.MaximumZoom);
        }

        /// <summary>
        /// Mathf.Repeat wraps the yaw into 0–360, so 350 plus 20 becomes 10.
        /// </summary>
        internal void RotateMap(float degrees) => _mapYaw = Mathf.Repeat(_mapYaw + degrees, 360f);
    }
}
