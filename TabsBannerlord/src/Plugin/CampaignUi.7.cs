/*
 * Draws the campaign map screen on each GUI pass and turns mouse and key input on it into camera
 * moves, selections and party orders. DrawMapScreen lays out the map rectangle and runs input
 * through HandleMapInput. On repaint it configures and renders the 3D map view and draws markers
 * over it. It then draws the side bars and at most one panel, picked by a fixed priority chain.
 * Camera state (_pan in world coordinates, _zoom and _mapYaw) is clamped by ConfigureMapView
 * before each render, and a map failure stores _mapError, drops the view and pauses the clock
 * until Retry clears the error. Pick and Act share the "site:" id prefix to tell discoveries from
 * parties and settlements, and PanelMask packs the open overlays into bits so panel sounds can be
 * chosen from what changed between passes.
 */
using System;
using BepInEx;
using TabsBannerlord.Core;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Data;
using TabsBannerlord.Core.Local;
using TabsBannerlord.Core.Map;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.Tutorial;
using TabsBannerlord.Modding;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>The campaign map itself: pan, zoom, click a settlement to inspect and travel to it.</summary>
    internal sealed partial class CampaignUi
    {
        // Which overlays are up, packed one bit each, with a bit for the current screen.
        int PanelMask()
        {
            // Addition binds tighter than the shift, so the screen sets bit 16 plus its enum
            // value: a screen whose value is 2 sets bit 18. The overlay flags below use bits 0 to
            // 15 and 24 to 31.
            int m = 1 << 16 + (int)Screen;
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
            // Four panels share bit 29, so switching between them while one stays open leaves the
            // mask unchanged. Bits 27 and 31 below are shared in the same way.
            if (TournamentPanelOpen || _scoutsOpen || ModWindowOpen || _cultureOpen) m |= 1 << 29;
            if (SettlementStatsOpen) m |= 1 << 15;
            if (_familyOpen) m |= 1 << 24;
            if (SuccessionOpen) m |= 1 << 25;
            if (PlayerSexPromptOpen) m |= 1 << 26;
            if (_journalOpen || HideoutAssaultOpen || _tutorialChooserOpen || _tutorialPromptOpen) m |= 1 << 27;
            if (StoryOpen || MeetingOpen) m |= 1 << 31;
            // The last three bits read campaign state, so they stay clear when no campaign is
            // loaded.
            if (C != null)
            {
                if (SettlementMenuOpen) m |= 1 << 11;
                if (C.State.Player.Activity == PlayerActivity.InEncounter) m |= 1 << 12;
                if (!C.State.Player.LastReportSeen && C.State.Player.LastReport != null) m |= 1 << 13;
            }
            return m;
        }

        void PlayPanelSounds()
        {
            int m = PanelMask();
            // A negative stored mask is treated as having nothing to compare against. The sound
            // lookup is skipped, but the new mask is still stored below.
            if (_lastPanelMask >= 0)
            {
                var s = UiSounds.ForPanelChange(_lastPanelMask, m);
                if (s != null) PlayUi(s.Value);
            }
            _lastPanelMask = m;
        }

        internal void Fill(Rect r, Color c)
        {
            // The tint is restored after drawing so it does not carry into whatever is drawn next;
            // the _white texture tinted by GUI.color gives a solid fill.
            var prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, _white);
            GUI.color = prev;
        }

        internal static Color Hex(string hex)
        {
            // Any string Unity cannot parse as an HTML colour yields gray instead of failing.
            return ColorUtility.TryParseHtmlString(hex, out var c) ? c : Color.gray;
        }

        // The map is drawn every frame. Parsing each "#RRGGBB" string and measuring each label once
        // keeps those frames free of repeated work and garbage.
        internal Color CachedHex(string hex)
        {
            // A null key cannot go into the dictionary, so null returns gray without caching; a
            // string that fails to parse is cached as gray like any other.
            if (hex == null) return Color.gray;
            Color c;
            if (!_hexColors.TryGetValue(hex, out c)) _hexColors[hex] = c = Hex(hex);
            return c;
        }

        internal float MapLabelWidth(string name)
        {
            // Null shares the empty string's cache entry.
            name = name ?? "";
            float w;
            if (!_mapLabelWidths.TryGetValue(name, out w))
                _mapLabelWidths[name] = w = Mathf.Clamp(_mapTag.CalcSize(new GUIContent(name)).x + 12, 104, 280);
            return w;
        }

        internal Vector2 WorldToScreen(Vec2 p)
        {
            // Results are relative to the map rectangle, not the window, which matches the GUI
            // group the markers are drawn in. Without a view the returned point lies far outside
            // any map, so MapPointVisible rejects it.
            if (_mapView != null) return _mapView.Project(p, 0.12f);
            return new Vector2(-100000, -100_000);
        }

        internal bool MapPointVisible(Vector2 p)
        {
            // Takes map-local coordinates and allows a 48 pixel margin past each edge, so markers
            // centred just outside the map still draw their visible part.
            return p.x > -48 && p.y > -48 && p.x < _mapRect.width + 48 && p.y < _mapRect.height + 48;
        }

        void PrepareMapView()
        {
            // After a failure nothing is rebuilt until _mapError is cleared by the Retry button in
            // DrawMapScreen.
            if (C == null || !string.IsNullOrEmpty(_mapError)) return;
            try
            {
                // The view is built on first need and then reused. Any exception while building or
                // configuring it goes to MapViewFailed.
                if (_mapView == null) _mapView = new CampaignMapView(C.World);
                ConfigureMapView();
            }
            catch (Exception ex) { MapViewFailed(ex); }
        }

        void ConfigureMapView()
        {
            if (_mapView == null) return;
            // Pan is clamped first, and the minimum zoom depends on the current map size, so a
            // resized window can tighten the zoom range. Only then are the clamped values pushed
            // to the view.
            _pan = _mapView.ClampFocus(_pan);
            _zoom = Mathf.Clamp(_zoom, _mapView.MinimumZoom(_mapRect.size), _mapView.MaximumZoom);
            _mapView.Configure(_pan, _zoom, _mapYaw, _mapRect.size, _scale);
        }

        void MapViewFailed(Exception ex)
        {
            // A non-empty message stops PrepareMapView from using a view and makes DrawMapScreen
            // show the error panel with its Retry button.
            _mapError = ex.Message;
            _p.Log.LogError("[map] 3D campaign map failed: " + ex);
            // The view is disposed and cleared so that a retry constructs a fresh one.
            if (_mapView != null) _mapView.Dispose();
            _mapView = null;
            C.ForcePause("The campaign map could not be drawn");
        }

        internal void ZoomMap(float multiplier)
        {
            if (_mapView == null) return;
            // Zoom changes are multiplicative; the scroll wheel passes 0.88 or 1.14 per notch. The
            // same bounds as in ConfigureMapView apply.
            _zoom = Mathf.Clamp(_zoom * multiplier, _mapView.MinimumZoom(_mapRect.size), _mapView.MaximumZoom);
        }

        internal void RotateMap(float degrees)
        {
            // Repeat wraps the angle into 0..360: 350 plus 15 gives 5, and 0 minus 15 gives 345.
            _mapYaw = Mathf.Repeat(_mapYaw + degrees, 360f);
        }

        void DrawMapScreen(float w, float h)
        {
            // The campaign object can be gone by the time this draws. Settle onto the start screen.
            if (C == null) { Screen = UiScreen.Start; return; }
            // A non-negative ReturningSince hands the whole screen to DrawReturning.
            if (_p.ReturningSince >= 0) { DrawReturning(w, h); return; }
            Fill(new Rect(0, 0, w, h), Night);
            // The map fills the window, less a 12 pixel margin on each side.
            _mapRect = new Rect(12, 12, w - 24, h - 24);
            PrepareMapView();
            // The captivity box is reserved only while the player is captive. Otherwise it is an
            // empty rect that contains no point, so input checks against it pass.
            _captivityArea = C.State.Player.Activity == PlayerActivity.Captive
                ? new Rect(w / 2 - 330, 230, 660, 172) : default(Rect);
            UpdateToastArea(w);

            // The tutorial is checked once per repaint.
            if (Event.current.type == EventType.Repaint) TutorialTick();

            _mapPointerOverUi = IsPointerOverMapUi(Event.current.mousePosition);

            HandleOverlayKeys();

            HandleMapInput();
            // Configuring after input means pans, zooms and rotations from this event are clamped
            // and applied before the view renders.
            ConfigureMapView();

            // Inside the group all positions, mouse positions included, are relative to _mapRect,
            // which is why WorldToScreen returns map-local points.
            _skin.TableFrame(_mapRect, 12);
            GUI.BeginGroup(_mapRect);
            Fill(new Rect(0, 0, _mapRect.width, _mapRect.height), new Color(0.14f, 0.21f, 0.24f));
            if (_mapView != null)
            {
                try
                {
                    // IMGUI also calls this for layout and input events; the costly view update
                    // and render run only on repaint, each timed separately.
                    if (Event.current.type == EventType.Repaint)
                    {
                        var frame = PerfMonitor.Start();
                        UpdateMapLighting();
                        UpdateMapParties();
                        UpdateMapEffects();
                        PerfMonitor.Stop(PerfMonitor.Part.MapUpdate, frame);
                        // When NeedsRender is false, the texture from an earlier render is drawn
                        // again below.
                        if (_mapView.NeedsRender)
                        {
                            frame = PerfMonitor.Start();
                            _mapView.Render();
                            PerfMonitor.Stop(PerfMonitor.Part.MapRender, frame);
                        }
                    }
                }
                catch (Exception ex) { MapViewFailed(ex); }
                // A failure in the block above nulls _mapView, so the view is checked again before
                // its texture is used.
                if (_mapView != null)
                {
                    GUI.DrawTexture(new Rect(0, 0, _mapRect.width, _mapRect.height), _mapView.Texture,
                        ScaleMode.StretchToFill, false);
                    // Overlays are drawn over the texture in this order, so parties sit above
                    // settlements and the path lies below both.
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
                // A 580 by 180 note centred in the map.
                var panel = new Rect(_mapRect.width / 2 - 290, _mapRect.height / 2 - 90, 580, 180);
                Document(panel, PaperKind.Note);
                GUI.Label(new Rect(panel.x + 20, panel.y + 18, 540, 30), "The 3D map could not be drawn", _heading);
                GUI.Label(new Rect(panel.x + 20, panel.y + 55, 540, 55), _mapError, _muted);
                // The mouse position is group-local here, so the map's offset is added back before
                // testing against the screen-space toast area.
                bool retryEnabled = !IsModalOpenForInput()
                    && !_toastArea.Contains(Event.current.mousePosition + _mapRect.position);
                if (Button(new Rect(panel.x + 190, panel.y + 125, 200, 36), "Retry map", retryEnabled, true))
                {
                    // Clearing the error lets the next PrepareMapView build a new view.
                    _mapError = "";
                }
            }
            OnWood();
            DrawMapTitle();
            DrawQuestTracker();
            GUI.EndGroup();

            bool savedEnabled = GUI.enabled;
            // True when the pointer is over the toast area. The controls below are then disabled,
            // so a click meant for a toast does not also hit them.
            bool mapInputFree = _toastArea.Contains(Event.current.mousePosition);
            GUI.enabled = savedEnabled && !IsModalOpenForInput() && !mapInputFree;

            try
            {
                DrawResourceBar(w);
                DrawSidePanel(w, h);
                // The side panel and the map tools can leave the mode or drop the campaign while
                // they draw. Returning here keeps the rest of the pass away from a missing
                // campaign, and the finally restores GUI.enabled either way.
                if (!_p.ModeEntered || C == null) return;
                DrawMapTools(w, h);
                if (!_p.ModeEntered || C == null) return;
                DrawExploreButton();
                DrawCaptivity(w);
            }
            finally { GUI.enabled = savedEnabled; }

            // Difficulty choices close together with the save dialog.
            if (!_saveOpen) _difficultyOpen = false;
            // Read before UpdateMeeting and the panel chain run, so the clock drawn later follows
            // the state from before those draws.
            bool savedState = ClockOverSettlementMenu;
            UpdateMeeting();

            // While the weapon sheet is up, every panel below is disabled. The sheet itself is
            // drawn last with input restored.
            bool wep = WeaponSheetOpen;
            GUI.enabled = savedEnabled && !mapInputFree
                && !wep;

            // Only the first true branch draws, so this chain is a priority order. Succession
            // comes first unless the save dialog is open, then an unread report, then an
            // encounter, and so on down to the crime gate.
            if (SuccessionOpen && !_saveOpen) DrawSuccession(w, h);
            else if (!C.State.Player.LastReportSeen && C.State.Player.LastReport != null)
                DrawReport(w, h);
            else if (C.State.Player.Activity == PlayerActivity.InEncounter)
            {
                // A conversation tied to the encounter is shown in its place.
                if (_talk != null && _talk.EncounterId.Length > 0) DrawConversation(w, h);
                else DrawEncounter(w, h);
            }
            else if (C.EventPending || _storyKind == "event")
            {
                // The branch also holds while _storyKind is "event", so the story stays up after
                // C.EventPending clears; the hideout branch below does the same with "hideout".
                ShowPendingEvent();
                DrawStory(w, h);
            }
            else if (C.HideoutChiefPending.Length > 0 || _storyKind == "hideout")
            {
                ShowHideoutChief();
                DrawStory(w, h);
            }
            else if (HideoutAssaultOpen) DrawHideoutAssault(w, h);
            else if (SiegeConfirmationOpen) DrawSiegeConfirmation(w, h);
            else if (_tutorialPromptOpen) DrawTutorialPrompt(w, h);
            else if (_tutorialChooserOpen) DrawTutorialChooser(w, h);
            else if (_saveOpen) DrawSaveDialog(w, h);
            else if (PlayerSexPromptOpen) DrawPlayerSexPrompt(w, h);
            else if (_talk != null) DrawConversation(w, h);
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
            else if (ModWindowOpen) BannerlordApi.DrawWindow(this, w, h);
            else if (_cultureOpen) DrawCulturePanel(w, h);
            else if (SettlementMenuOpen) DrawSettlement(w, h);
            else if (CrimeGateOpen) DrawCrimeGate(w, h);

            // Drawn after the open panel so the clock sits on top of the settlement menu.
            if (savedState && _p.ModeEntered && C != null) NavigationPanel.DrawMapClock();

            // The tutorial card follows the same toast and weapon-sheet rules as the panels but
            // ignores modals.
            GUI.enabled = savedEnabled && !mapInputFree && !wep;
            if (_p.ModeEntered && C != null) DrawTutorialCard(w, h);
            GUI.enabled = savedEnabled;
            // Drawn after GUI.enabled is restored, so the sheet stays usable over everything else.
            if (wep) DrawWeaponSheet(w, h);
            ReleaseIdleWeaponPreview();
            // Toasts are drawn last, on top and with input enabled, which is what the toast-area
            // checks above protect.
            DrawToasts(w);
        }

        void HandleMapInput()
        {
            Event e = Event.current;
            // A zero-height toast area means there are no toasts, and it is skipped explicitly.
            bool toastsProtected = _toastArea.height > 0 && _toastArea.Contains(e.mousePosition);
            // Wheel, drag and clicks act on the map only when the pointer is inside it and not
            // over a modal, a toast, the captivity box or other map UI.
            bool overMap = _mapView != null && _mapRect.Contains(e.mousePosition)
                && !IsModalOpenForInput() && !toastsProtected && !_captivityArea.Contains(e.mousePosition)
                && !IsPointerOverMapUi(e.mousePosition);

            if (e.type == EventType.ScrollWheel && overMap)
            {
                Vec2 before;
                Vector2 local = e.mousePosition - new Vector2(_mapRect.x, _mapRect.y);
                // The world point under the cursor is picked before zooming so the zoom can be
                // anchored on it.
                bool picked = _mapView.TryPick(local, out before);
                // A positive delta (scrolling down) zooms out by 0.88, and scrolling up zooms in
                // by 1.14.
                ZoomMap(e.delta.y > 0 ? 0.88f : 1.14f);
                ConfigureMapView();
                // After zooming, the same screen point is picked again and the pan is shifted by
                // the world difference, up to three times, since one shift may not put the point
                // back exactly. A failed first or later pick ends the correction.
                for (int i = 0; picked && i < 3 && _mapView.TryPick(local, out var after); i++)
                {
                    _pan += new Vector2((float)(before.X - after.X), (float)(before.Y - after.Y));
                    ConfigureMapView();
                }
                e.Use();
            }
            // Middle-button dragging pans the map. A drag starts only over the map and is
            // cancelled whenever the pointer leaves it.
            if (e.type == EventType.MouseDown && e.button == 2 && overMap) { _dragging = true; e.Use(); }
            if (!overMap) _dragging = false;
            if (e.type == EventType.MouseDrag && e.button == 2 && _dragging)
            {
                _pan += _mapView.PanDelta(e.delta);
                e.Use();
            }
            // Releasing the middle button anywhere ends the drag.
            if (e.type == EventType.MouseUp && e.button == 2) _dragging = false;

            // W/S/A/D and the arrows pan, Q/E rotate, Space pauses, C centres on the player and the
            // number keys pick a speed.
            if (e.type == EventType.KeyDown && !IsModalOpenForInput())
            {
                // Only handled keys are consumed, so other keys stay available to the rest of the
                // GUI.
                bool push = true;
                // Panning keys need a view to turn a 60 pixel screen step into a world offset;
                // rotation, pause, centring and speed keys do not. Key 3 sets the fastest speed
                // directly, and only while captive, without the waiting that ChooseSpeed adds.
                if (_mapView != null && (e.keyCode == KeyCode.W || e.keyCode == KeyCode.UpArrow))
                    _pan += _mapView.PanDelta(new Vector2(0, 60));
                else if (_mapView != null && (e.keyCode == KeyCode.S || e.keyCode == KeyCode.DownArrow))
                    _pan += _mapView.PanDelta(new Vector2(0, -60));
                else if (_mapView != null && (e.keyCode == KeyCode.A || e.keyCode == KeyCode.LeftArrow))
                    _pan += _mapView.PanDelta(new Vector2(60, 0));
                else if (_mapView != null && (e.keyCode == KeyCode.D || e.keyCode == KeyCode.RightArrow))
                    _pan += _mapView.PanDelta(new Vector2(-60, 0));
                else if (e.keyCode == KeyCode.Q) RotateMap(-15);
                else if (e.keyCode == KeyCode.E) RotateMap(15);
                else if (e.keyCode == KeyCode.Space) TogglePause();
                else if (e.keyCode == KeyCode.C) CenterOnPlayer();
                else if (e.keyCode == KeyCode.Alpha1) ChooseSpeed(TimeSpeed.Normal);
                else if (e.keyCode == KeyCode.Alpha2) ChooseSpeed(TimeSpeed.Fast);
                else if (e.keyCode == KeyCode.Alpha3 && C.State.Player.Activity == PlayerActivity.Captive)
                    C.SetSpeed(TimeSpeed.Fastest);
                else push = false;
                if (push) e.Use();
            }

            // Left clicks over the map select; right clicks order the party there.
            if (e.type == EventType.MouseDown && overMap && (e.button == 0 || e.button == 1))
            {
                // Converted to map-local coordinates, the space that Pick and WorldToScreen use.
                Vector2 local = e.mousePosition - new Vector2(_mapRect.x, _mapRect.y);
                string hit = Pick(local);

                // A left click on a discovery opens its journal entry.
                if (e.button == 0 && hit != null && hit.StartsWith("site:", StringComparison.Ordinal))
                { OpenJournal(2, hit.Substring(5)); }
                else if (e.button == 0) _selected = hit ?? "";
                else
                {
                // A second right click on the same spot soon after the first also speeds the clock up.
                bool second = Time.unscaledTime - _lastRightClickTime < DoubleClickSeconds
                    && Vector2.Distance(local, _lastRightClickAt) < 10f;
                // After a double click the time is reset to -1, so a third click starts a new pair
                // instead of counting as another second click.
                _lastRightClickTime = second ? -1f : Time.unscaledTime;
                _lastRightClickAt = local;
                Vec2 world;
                bool acted = false;
                // A picked world point is preferred. If the pick fails but a marker was hit, Act
                // still runs with the player's position as the world point; with neither, nothing
                // is ordered.
                if (_mapView.TryPick(local, out world)) acted = Act(hit, world);
                else if (hit != null) acted = Act(hit, C.State.PlayerParty.Position);
                // Speeding up needs both a quick second click within 10 pixels and an order that
                // succeeded.
                if (second && acted) C.SetSpeed(TimeSpeed.Fast);
                }
                e.Use();
            }
        }

        internal bool IsModalOpenForInput()
        {
            // The settlement menu counts as modal for map input, even though the clock may still
            // be drawn over it.
            return ModalOpenBesidesSettlement() || SettlementMenuOpen;
        }

        /// <summary>
        /// True only when the settlement menu is the sole modal, which is when DrawMapScreen draws
        /// the clock after it.
        /// </summary>
        internal bool ClockOverSettlementMenu => SettlementMenuOpen && !ModalOpenBesidesSettlement();

        internal bool ModalOpenBesidesSettlement()
        {
            // Besides the panel flags, campaign states that force a panel in DrawMapScreen's chain
            // count as modal: a pending event, a pending hideout chief, an encounter and an unread
            // report.
            return _partyOpen || _charactersOpen || _saveOpen || _tutorialPromptOpen || _tutorialChooserOpen
                || _inspectorOpen || _helpOpen || _historyOpen || _economyOpen || _realmOpen
                    || _smithyOpen || _stableOpen || _encyclopediaOpen || SettlementStatsOpen || SiegeConfirmationOpen
                        || TournamentPanelOpen || _scoutsOpen || ModWindowOpen || _cultureOpen
                            || _familyOpen || SuccessionOpen || PlayerSexPromptOpen || _talk != null
                            || _journalOpen || StoryOpen || MeetingOpen
                        || HideoutAssaultOpen || CrimeGateOpen
                    || (C != null && (C.EventPending
                        || C.HideoutChiefPending.Length > 0
                        || C.State.Player.Activity == PlayerActivity.InEncounter
                        || (!C.State.Player.LastReportSeen && C.State.Player.LastReport != null)));
        }

        // Starting the clock in a settlement or while idle first has the party wait there.
        internal void ChooseSpeed(TimeSpeed speed)
        {
            // In a settlement the party is first told to wait there. If that fails, the message is
            // shown and the clock is left as it was.
            if (C.State.Player.Activity == PlayerActivity.InSettlement)
            {
                var wait = C.WaitInSettlement();
                if (!wait.Ok) { NotifyCommand(wait); return; }
                _settlementDismissed = true;
            }
            else if (C.State.Player.Activity == PlayerActivity.Idle)
            {
                // An idle party is ordered to wait in place in the same way; any other activity
                // only changes the speed.
                var wait = C.WaitHere();
                if (!wait.Ok) { NotifyCommand(wait); return; }
            }
            C.SetSpeed(speed);
        }

        internal void CenterOnPlayer()
        {
            var player = C.State.PlayerParty;
            // Pan is kept in world coordinates, so centring copies the party's position, and
            // ConfigureMapView clamps it on the next pass. A missing player party leaves the pan
            // alone.
            if (player != null) _pan = new Vector2((float)player.Position.X, (float)player.Position.Y);
        }

        // Space resumes the speed the player last ran at.
        void TogglePause()
        {
            // A last running speed of Paused falls back to Normal.
            var resume = C.State.Clock.LastRunningSpeed == TimeSpeed.Paused ? TimeSpeed.Normal : C.State.Clock.LastRunningSpeed;
            // An idle party always goes through ChooseSpeed, even when the clock is already
            // running, so it gets a wait order before time flows.
            if (C.State.Player.Activity == PlayerActivity.Idle)
            {
                ChooseSpeed(resume);
                return;
            }
            if (C.State.Clock.Speed == TimeSpeed.Paused) C.SetSpeed(resume);
            else C.ForcePause("Paused");
        }

        string Pick(Vector2 local)
        {
            // Three passes in priority order: parties within 12 pixels, then settlements within
            // 14, then known sites within 12. A hit in an earlier pass wins even when a marker
            // from a later pass is closer.
            string best = null;
            float bestD = 12f;
            foreach (var q in C.State.Parties)
            {
                // These are the same filters as in UpdateMapParties, so only parties shown on the
                // map can be picked.
                if (q.Kind == PartyKind.Discovery) continue;
                if (q.State == PartyState.Inactive || q.State == PartyState.Defeated || q.State == PartyState.Disbanding) continue;
                if (!C.IsKnownToPlayer(q)) continue;
                if (C.HiddenOnMap(q)) continue;
                // Pick against where the party is shown, not where it truly is.
                Vec2 shown = PartyDisplayPosition(q);
                float d = Vector2.Distance(WorldToScreen(shown), local);
                // When a figure is drawn, a point 12 pixels above its head also counts, and the
                // nearer of the two distances is used.
                if (PartyFigureHead(q, out var head))
                    d = Math.Min(d, Vector2.Distance(head - new Vector2(0, 12), local));
                if (d < bestD) { bestD = d; best = q.Id; }
            }
            if (best != null) return best;
            bestD = 14f;
            foreach (var s in C.State.Settlements)
            {
                if (!SettlementMarkerShown(s)) continue;
                float d = Vector2.Distance(WorldToScreen(s.Position), local);
                if (d < bestD) { bestD = d; best = s.Id; }
            }
            if (best != null) return best;
            const float HitSite = 12;
            bestD = HitSite;
            foreach (var s in C.KnownSites())
            {
                float d = Vector2.Distance(WorldToScreen(s.Position), local);
                // The prefix lets callers tell a site from parties and settlements; they strip it
                // with Substring(5), its length.
                if (d < bestD) { bestD = d; best = "site:" + s.Id; }
            }
            return best;
        }

        // Orders the player's party toward what was right-clicked: a discovery or hideout is walked to,
        // a settlement entered, a hostile party engaged and a friendly one followed; else the point itself.
        bool Act(string hit, Vec2 world)
        {
            // Site ids arrive prefixed. A hideout is walked to with MoveTo rather than
            // GoToSettlement, so it is tested before the general settlement case.
            var site = hit != null && hit.StartsWith("site:", StringComparison.Ordinal) ? C.Site(hit.Substring(5)) : null;
            var settlementHit = hit == null ? null : C.State.Settlements.Get(hit);
            CommandResult order;
            if (site != null) order = C.MoveTo(site.Position);
            else if (settlementHit != null && settlementHit.Type == SettlementType.Hideout) order = C.MoveTo(settlementHit.Position);
            else if (hit != null && C.State.Settlements.Contains(hit)) order = C.GoToSettlement(hit);
            else if (hit != null && C.State.Parties.Contains(hit))
            {
                var q = C.State.Parties.Get(hit);
                bool hostile = C.State.AreHostile(C.State.PlayerParty, q);
                order = hostile ? C.EngageParty(hit) : C.FollowParty(hit);
                // _meetPartyId is kept only for a successful follow of a friendly party.
                _meetPartyId = !hostile && order.Ok ? hit : "";
            }
            else order = C.MoveTo(world);
            // Any order not aimed at a party clears it.
            if (hit == null || !C.State.Parties.Contains(hit)) _meetPartyId = "";
            _settlementDismissed = false;
            if (!string.IsNullOrEmpty(order.Message))
                _toasts.Add((order.Message, Time.unscaledTime + 4, null));
            return order.Ok;
        }

        // Other parties are drawn where the player last sighted them; the player's own party, caravans
        // and military parties at their true position. A siege camp may move the shown point.
        internal Vec2 PartyDisplayPosition(Party p)
        {
            Vec2 truth;
            if (p.Id == C.State.PlayerPartyId || C.IsPlayerCaravan(p) || C.IsPlayerMilitaryParty(p)) truth = p.Position;
            else
            {
                Sighting note;
                // A party with no sighting falls back to its true position.
                truth = C.State.PlayerSightings.TryGetValue(p.Id, out note) ? note.Position : p.Position;
            }
            // SiegeCampDisplay may swap in a parked point. Picking, party markers and the hero
            // figure all take their position from here, so the three agree.
            return SiegeCampDisplay(p, truth, out var parked) ? parked : truth;
        }

        void UpdateMapParties()
        {
            // Party markers are rebuilt between BeginParties and EndParties on each repaint, using
            // the same filters as Pick.
            _mapView.BeginParties();
            _heroOnMap = false;
            var figures = ChoosePartyFigures();
            int figureCount = 0;
            // Refilled from scratch with the ids that get a figure on this pass.
            _partyFiguresShown.Clear();
            foreach (var q in C.State.Parties)
            {
                if (q.Kind == PartyKind.Discovery) continue;
                if (q.State == PartyState.Inactive || q.State == PartyState.Defeated || q.State == PartyState.Disbanding) continue;
                if (!C.IsKnownToPlayer(q)) continue;
                if (C.HiddenOnMap(q)) continue;
                bool player = q.Id == C.State.PlayerPartyId;
                if (player && C.State.PlayerHero != null)
                {
                    if (_mapHero == null) _mapHero = new MapHeroFigure();
                    // The figure walks only while time flows and the party is moving along a path.
                    bool marching = C.IsTimeFlowing && q.State == PartyState.Mobile && q.Order.HasPath;
                    var mapSiege = C.PlayerSiege;
                    var mapCamp = mapSiege == null ? null : C.State.Settlements.Get(mapSiege.SettlementId);
                    var truth = PartyDisplayPosition(q);
                    // The party counts as camped when a player siege exists and its shown point
                    // differs from its true one by more than 0.01.
                    bool camped = mapCamp != null && Vec2.Distance(truth, q.Position) > 0.01;
                    // The hero faces the next waypoint, else the besieged settlement when camped,
                    // else its own position.
                    Vec2 facing = q.Order.HasPath ? q.Order.Path[q.Order.PathIndex]
                        : camped ? mapCamp.Position : q.Position;
                    _heroOnMap = _mapHero.Show(_mapView, C, C.State.PlayerHero, truth,
                        marching, facing, _mapYaw, Time.unscaledDeltaTime, camped);
                    // When the hero figure shows, the plain player marker is skipped; when it does
                    // not, the player falls through to a marker.
                    if (_heroOnMap) continue;
                }
                // figureCount is passed by reference, so ShowPartyFigure can track the figures
                // placed this pass. A party not given a figure gets a marker instead.
                if (!player && figures.Contains(q.Id) && ShowPartyFigure(q, ref figureCount)) _partyFiguresShown.Add(q.Id);
                else
                {
                    bool yours = C.IsPlayerCaravan(q) || C.IsPlayerMilitaryParty(q);
                    C.State.PlayerSightings.TryGetValue(q.Id, out var sight);
                    var qc = C.State.Clans.Get(q.ClanId);
                    // Markers take the clan's colour, or gray without a clan. The last argument is
                    // true for the player, its caravans and military parties, and parties
                    // currently in sight.
                    _mapView.ShowParty(q.Id, PartyDisplayPosition(q), qc == null ? Color.gray : CachedHex(qc.Color),
                        player, player || yours || (sight != null && sight.CurrentlyVisible));
                }
            }
            // A hero figure from an earlier pass is hidden when it was not shown this time.
            if (!_heroOnMap) _mapHero?.Hide();
            SettlePartyFigures();
            _mapView.EndParties();
        }

        void DrawPlayerPath()
        {
            var p = C.State.PlayerParty;
            // Draws only when the player party has a path. It is called inside the map group, so
            // positions are map-local.
            if (p == null || !p.Order.HasPath) return;
            Vec2 from = p.Position;
            var pale = new Color(1, 0.95f, 0.55f, 0.9f);
            // Starts at the current waypoint index, from the party's own position, and walks each
            // remaining leg.
            for (int i = p.Order.PathIndex; i < p.Order.Path.Count; i++)
            {
                Vec2 to = p.Order.Path[i];
                double run = Vec2.Distance(from, to);
                // The dot count is the leg length times _zoom over 8, clamped to 1..400: a leg 10
                // long at zoom 4 gives 5 dots.
                int dots = Math.Max(1, Math.Min(400, (int)(run * _zoom / 8)));
                // Dots start at s = 1, so a leg's start point, which is the previous leg's end, is
                // not drawn twice.
                for (int s = 1; s <= dots; s++)
                {
                    Vector2 q2 = WorldToScreen(Vec2.Lerp(from, to, (double)s / dots));
                    // Dots more than 4 pixels outside the map are skipped.
                    if (q2.x < -4 || q2.y < -4 || q2.x > _mapRect.width + 4 || q2.y > _mapRect.height + 4) continue;
                    Fill(new Rect(q2.x - 1.5f, q2.y - 1.5f, 3, 3), pale);
                }
                from = to;
            }
            // The goal gets a larger 8 pixel marker in a deeper yellow.
            Vector2 dot = WorldToScreen(p.Order.PathGoal);
            Fill(new Rect(dot.x - 4, dot.y - 4, 8, 8), new Color(1, 0.85f, 0.2f));
        }

        // Hideouts show once known; villages only when zoomed in, selected or the player is in them.
        bool SettlementMarkerShown(Settlement s)
        {
            // A hideout shows only once known, whatever the zoom.
            if (s.Type == SettlementType.Hideout) return C.HideoutKnown(s);
            // Every type other than a village always shows.
            return s.Type != SettlementType.Village || _zoom >= VillageMarkerZoom
                || _selected == s.Id || PlayerIsIn(s);
        }
    }
}
