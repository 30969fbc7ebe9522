/*
 * Draws the campaign map screen on every IMGUI event and turns mouse and keyboard input on the map
 * into camera moves and campaign commands. DrawMapScreen lays out the frame and handles input
 * first. It updates and renders the 3-D map texture only on Repaint and paints markers over it. It
 * then draws the side panels, then at most one overlay picked from an else-if priority chain, and
 * finally the tutorial card, weapon sheet and toasts. HandleMapInput, Pick and Act share _pan,
 * _dragging and _selected. ModalOpenBesidesSettlement decides which sheets block map input.
 */
using System;
using System.Linq;
using UnityEngine;
using Content = TabsBannerlord.Core.Content;
using S = TabsBannerlord.Core.State;
using State = TabsBannerlord.Core.State;
using U = TabsBannerlord.Core.Common;

namespace TabsBannerlord.Plugin
{
	internal sealed partial class CampaignUi
    {
        /// <summary>
        /// Map rotation angle handed to the hero figure on each party update, so its facing matches
        /// the turned map.
        /// </summary>
        private float _mapYaw;

        /// <summary>
        /// Runs for every IMGUI event, not once per frame. Layout and input therefore run on each
        /// event, while heavy map updates, rendering and marker painting are limited to Repaint.
        /// Without a loaded campaign it switches back to the start screen and draws nothing.
        /// </summary>
        private void DrawMapScreen(float w, float h)
        {
            if (C == null) { Screen = UiScreen.Start; return; }
            Fill(new Rect(0, 0, w, h), Night);
            // The map fills the screen inset by 12 px on each side, e.g. a 1920x1080 screen gives
            // a 1896x1056 map rect at (12,12).
            _mapRect = new Rect(12, 12, w - 24, h - 24);
            PrepareMapView(); // first: yaw/bearings changes coalesce into this frame's texture
            // While captive, a 660x172 box centred horizontally at y=230 is kept free of map
            // clicks. Otherwise it is a zero-size rect, whose Contains never matches.
            _captivityArea = C.State.Player.Activity == State.PlayerActivity.Captive
                ? new Rect(w / 2 - 330, 230, 660, 172) : default;
            UpdateToastArea(w); // the toasts belong to this frame's layout
            // Limited to Repaint so the tutorial advances once per frame rather than once per
            // event.
            if (Event.current.type == EventType.Repaint) TutorialTick();
            // Set before HandleMapInput so clicks on map widgets do not fall through to the map;
            // DrawSettlements also reads it to suppress hover tooltips.
            _mapPointerOverUi = IsPointerOverMapUi(Event.current.mousePosition);
            // Overlay keys are handled before map input, and ConfigureMapView runs after it, so
            // this event's zoom, pan or turn already applies to the drawn view.
            HandleOverlayKeys();
            HandleMapInput();
            ConfigureMapView();
            _skin.TableFrame(_mapRect, 12);
            // Inside the group, coordinates are relative to the map rect, so markers and the
            // failure card use map-local positions.
            GUI.BeginGroup(_mapRect);
            Fill(new Rect(0, 0, _mapRect.width, _mapRect.height),
                new Color(.14f, .21f, .24f)); // off-map backdrop
            if (_mapView != null)
            {
                try
                {
                    // The timed update and the render happen only on Repaint; MapUpdate and
                    // MapRender are measured separately.
                    if (Event.current.type == EventType.Repaint)
                    {
                        long perfStart = PerfMonitor.Start();
                        UpdateMapLighting(); UpdateMapParties(); UpdateMapEffects();
                        PerfMonitor.Stop(PerfMonitor.Part.MapUpdate, perfStart);
                        // Redraw only changed chunks (also draws the first frame).
                        if (_mapView.NeedsRender)
                        {
                            perfStart = PerfMonitor.Start();
                            _mapView.Render();
                            PerfMonitor.Stop(PerfMonitor.Part.MapRender, perfStart);
                        }
                    }
                }
                catch (Exception e) { MapViewFailed(e); }
            }
            if (_mapView != null)
            {
                // The rendered texture is stretched over the whole map area with alpha blending
                // off.
                GUI.DrawTexture(new Rect(0, 0, _mapRect.width, _mapRect.height), _mapView.Texture, ScaleMode.StretchToFill, false);
                // Markers are painted in this order, so parties end up on top of sites,
                // settlements, the path and the night-sight layer.
                if (Event.current.type == EventType.Repaint)
                { DrawNightSight(); DrawPlayerPath(); DrawSettlements(); DrawSitesAndQuestMarker(); DrawParties(); }
            }
            // Failure overlay: if the 3-D view could not be created or
            // drawn, show the reason and a Retry button instead of a black
            // map.
            if (!string.IsNullOrEmpty(_mapError))
            {
                // A 580x180 card centred in the map area.
                var cardMap = new Rect(_mapRect.width / 2 - 290, _mapRect.height / 2 - 90, 580, 180);
                Document(cardMap, PaperKind.Note);
                GUI.Label(new Rect(cardMap.x + 20, cardMap.y + 18, 540, 30),
                    "The 3D map could not be drawn", _heading);
                GUI.Label(new Rect(cardMap.x + 20, cardMap.y + 55, 540, 55), _mapError, _muted);
                // The mouse position is group-local here, so the map rect's offset is added back
                // before testing the screen-space toast area.
                bool interactable = !IsModalOpenForInput() && !_toastArea.Contains(
                    Event.current.mousePosition + _mapRect.position);
                // Clearing the message removes the card on the next event.
                if (Button(new Rect(cardMap.x + 190, cardMap.y + 125, 200, 36), "Retry map", interactable))
                    _mapError = "";
            }
            // Drawn after the map texture and the card, so title and tracker stay on top inside
            // the group.
            OnWood(); DrawMapTitle();
            DrawQuestTracker();
            GUI.EndGroup();
            // The caller's enabled state is kept so the finally block and later steps can restore
            // it.
            bool panelsEnabled = GUI.enabled;
            // The panels do not react while the pointer is over the toasts.
            bool toastArea = _toastArea.Contains(Event.current.mousePosition);
            // Panels are disabled while any modal is open or the pointer is over the toasts.
            GUI.enabled = panelsEnabled && !IsModalOpenForInput() && !toastArea;
            try
            {
                DrawResourceBar(w); DrawSidePanel(w, h);
                // Rechecked after each group of panels, so nothing more draws once the mode is
                // left or the campaign is gone. The return skips the overlays and toasts for this
                // event, while finally still restores GUI.enabled.
                if (!_p.ModeEntered || C == null) return;
                DrawMapTools(w, h);
                if (!_p.ModeEntered || C == null) return;
                DrawExploreButton(); DrawCaptivity(w);
            }
            finally { GUI.enabled = panelsEnabled; }
            // The difficulty choice lives inside the save dialog and is closed whenever that
            // dialog is.
            if (!_saveOpen) _difficultyOpen = false;
            // Taken before the overlay chain runs, so the clock drawn below reflects the sheets
            // open at the start of this pass.
            bool menuClockRequested = ClockOverSettlementMenu;
            UpdateMeeting();
            // Read once, so the enabled state and the final sheet drawing agree even if an overlay
            // changes the flag.
            bool weaponSheet = WeaponSheetOpen;
            // The overlays stay inactive under the toasts and while the weapon
            // sheet is open.
            GUI.enabled = panelsEnabled && !toastArea && !weaponSheet;
            // Only the first true branch draws. For example, with both the journal and the party
            // screen flagged open, only the journal is shown, and an unread report is shown before
            // a running encounter.
            if (SuccessionOpen && !_saveOpen) DrawSuccession(w, h);
            else if (!C.State.Player.LastReportSeen && C.State.Player.LastReport != null) DrawReport(w, h);
            else if (C.State.Player.Activity == State.PlayerActivity.InEncounter)
            {
                // A conversation that belongs to the encounter takes its place.
                if (_talk != null && _talk.EncounterId.Length > 0)
                    DrawConversation(w, h);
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
            else if (ModWindowOpen) Modding.BannerlordApi.DrawWindow(this, w, h);
            else if (SettlementMenuOpen) DrawSettlement(w, h);
            else if (CrimeGateOpen) DrawCrimeGate(w, h);
            // Drawn after the overlay so the clock sits over the settlement menu, and only while
            // the mode and campaign still exist.
            if (menuClockRequested && _p.ModeEntered && C != null) NavigationPanel.DrawMapClock();
            // Tutorial widgets sit above any open sheet.
            GUI.enabled = panelsEnabled && !toastArea && !weaponSheet;
            // Drawn after the overlay chain, so the tutorial card lies above any open sheet.
            if (_p.ModeEntered && C != null) DrawTutorialCard(w, h);
            GUI.enabled = panelsEnabled;
            // Painted over every sheet, so the preview is never behind an
            // open screen.
            if (weaponSheet) DrawWeaponSheet(w, h);
            // Called on every event, whether or not the weapon sheet is open.
            ReleaseIdleWeaponPreview();
            // Toasts come last and so sit above everything else on the screen.
            DrawToasts(w);
        }

        /// <summary>
        /// The over flag gates wheel zoom, middle-button dragging and left or right clicks. Keys
        /// only require that no modal is open.
        /// </summary>
        private void HandleMapInput()
        {
            Event e = Event.current;
            // Nothing beneath the toasts: overlapping clicks (and hover)
            // belong to the cards.
            bool overToast = _toastArea.height > 0 && _toastArea.Contains(e.mousePosition);
            // The pointer counts as over the map only when a view exists and nothing is on top of
            // it: no modal, no toast card, no captivity box and no map widget.
            bool over = _mapView != null && _mapRect.Contains(e.mousePosition) && !IsModalOpenForInput()
                        && !overToast && !_captivityArea.Contains(e.mousePosition)
                        && !IsPointerOverMapUi(e.mousePosition);
            // A positive wheel delta passes 0.88 to ZoomMap and any other delta passes 1.14.
            if (e.type == EventType.ScrollWheel && over)
            {
                Vector2 local = e.mousePosition - _mapRect.position;
                // The ground point under the cursor is taken before zooming so it can be kept
                // there afterwards.
                TabsBannerlord.Core.Common.Vec2 focus; bool picked = _mapView.TryPick(local, out focus);
                ZoomMap(e.delta.y > 0 ? 0.88f : 1.14f);
                ConfigureMapView();
                // Keep what was under the cursor under it: pan by the
                // ground offset and pick again, a few times.
                for (int i = 0; picked && i < 3 && _mapView.TryPick(local, out TabsBannerlord.Core.Common.Vec2 now); i++)
                {
                    _pan += new Vector2((float)(focus.X - now.X), (float)(focus.Y - now.Y));
                    ConfigureMapView();
                }
                // Consumed so no other control also scrolls.
                e.Use();
            }
            // A middle press starts a drag only over the map, and leaving the map cancels it.
            if (e.type == EventType.MouseDown && e.button == 2 && over) { _dragging = true; e.Use(); }
            if (!over) _dragging = false;
            if (e.type == EventType.MouseDrag && e.button == 2 && _dragging)
            {
                _pan += _mapView.PanDelta(e.delta); // the map plane keeps straight with the cursor, at any zoom/angle
                e.Use();
            }
            // Releasing the middle button anywhere ends the drag.
            if (e.type == EventType.MouseUp && e.button == 2) _dragging = false;
            // Camera keys: W/A/S/D and the arrows pan, Q/E turn the map;
            // Space, C and 1-3 control time and the view. Never over a modal.
            if (e.type == EventType.KeyDown && !IsModalOpenForInput())
            {
                // Keys that match nothing are left unconsumed so other handlers still receive
                // them.
                bool handled = true;
                // Pan keys need a map view and move by the same conversion as a 60-pixel cursor
                // drag. The remaining keys work without a view.
                if (_mapView != null && (e.keyCode == KeyCode.W || e.keyCode == KeyCode.UpArrow))
                    _pan += _mapView.PanDelta(new Vector2(0, 60));
                else if (_mapView != null && (e.keyCode == KeyCode.S || e.keyCode == KeyCode.DownArrow))
                    _pan += _mapView.PanDelta(new Vector2(0, -60));
                else if (_mapView != null && (e.keyCode == KeyCode.A || e.keyCode == KeyCode.LeftArrow))
                    _pan += _mapView.PanDelta(new Vector2(60, 0));
                else if (_mapView != null && (e.keyCode == KeyCode.D || e.keyCode == KeyCode.RightArrow))
                    _pan += _mapView.PanDelta(new Vector2(-60, 0));
                else if (e.keyCode == KeyCode.Q) RotateMap(-15f);
                else if (e.keyCode == KeyCode.E) RotateMap(15f);
                else if (e.keyCode == KeyCode.Space) { TogglePause(); }
                else if (e.keyCode == KeyCode.C) CenterOnPlayer();
                else if (e.keyCode == KeyCode.Alpha1) ChooseSpeed(State.TimeSpeed.Slow);
                else if (e.keyCode == KeyCode.Alpha2) ChooseSpeed(State.TimeSpeed.Normal);
                else if (e.keyCode == KeyCode.Alpha3 && C.State.Player.Activity == State.PlayerActivity.Captive) C.SetSpeed(State.TimeSpeed.Fast);
                else handled = false;
                if (handled) e.Use();
            }
            // Left and right presses over the map are consumed even when nothing is hit.
            if ((e.type == EventType.MouseDown) && over)
            {
                if (e.button == 0 || e.button == 1) // left = inspect, right = go
                {
                    Vector2 local = e.mousePosition - new Vector2(_mapRect.x, _mapRect.y);
                    string hit = Pick(local);
                    // A hit on a discovery site opens journal page 2 at the site id, with the
                    // five-character prefix stripped. Any other left click selects the hit, or
                    // clears the selection when nothing is there.
                    if (e.button == 0 && hit != null && hit.StartsWith("site:", StringComparison.Ordinal))
                        OpenJournal(2, hit.Substring(5));               // discovery notes
                    else if (e.button == 0) _selected = hit ?? "";
                    else
                    {
                        // Two right clicks count as a double click when they come within 0.4 s and
                        // 10 px of each other. After one is found, the stored time becomes -1, so
                        // a third click cannot pair with the second.
                        bool doubleClick = Time.unscaledTime - _lastRightClickTime < 0.4f
                                           && Vector2.Distance(local, _lastRightClickAt) < 10f;
                        _lastRightClickTime = doubleClick ? -1f : Time.unscaledTime;
                        _lastRightClickAt = local;
                        TabsBannerlord.Core.Common.Vec2 world;
                        bool ok = false;
                        // If no ground point is found but a marker was hit, the party's own
                        // position stands in as the ground target. With neither, no command is
                        // sent.
                        bool picked = _mapView.TryPick(local, out world);
                        if (picked || hit != null)  // without a ground spot, a picked target is reached from the party's own position
                            ok = Act(hit, picked ? world : C.State.PlayerParty.Position);
                        // A double right-click on an accepted target also
                        // sets the normal speed.
                        if (doubleClick && ok)
                            C.SetSpeed(State.TimeSpeed.Normal);
                    }
                    e.Use();
                }
            }
        }

        /// <summary>
        /// Like ModalOpenBesidesSettlement, but the settlement menu also counts, so map clicks and
        /// keys stop while it is open.
        /// </summary>
        internal bool IsModalOpenForInput()
        {
            return ModalOpenBesidesSettlement() || SettlementMenuOpen;
        }

        // The big campaign clock belongs to the settlement menu; an unrelated
        // modal that sits over that menu owns its own UI, so the clock yields
        // until that modal is dismissed.
        internal bool ClockOverSettlementMenu { get { return SettlementMenuOpen && !ModalOpenBesidesSettlement(); } }
        /// <summary>
        /// Lists every sheet flag except the settlement menu. It is kept apart so
        /// ClockOverSettlementMenu can tell the settlement menu from sheets stacked over it.
        /// </summary>
        internal bool ModalOpenBesidesSettlement()
        {
            return _partyOpen || _charactersOpen || _saveOpen || _tutorialPromptOpen || _tutorialChooserOpen || _inspectorOpen || _helpOpen || _historyOpen || _economyOpen || _realmOpen || _smithyOpen || _stableOpen || _encyclopediaOpen || SettlementStatsOpen || SiegeConfirmationOpen
                || TournamentPanelOpen || _scoutsOpen || ModWindowOpen || _familyOpen || SuccessionOpen || PlayerSexPromptOpen || _talk != null
                || _journalOpen || StoryOpen || MeetingOpen || HideoutAssaultOpen || CrimeGateOpen
                // Pending events, encounters and unread reports count as modal
                // too, as long as a campaign is loaded.
                || (C != null && (C.EventPending || C.HideoutChiefPending.Length > 0
                    || C.State.Player.Activity == State.PlayerActivity.InEncounter
                    || !C.State.Player.LastReportSeen && C.State.Player.LastReport != null));
        }

        /// <summary>
        /// If waiting fails, the result is reported through NotifyCommand and the speed stays
        /// unchanged. A successful wait in a settlement also marks the settlement menu as
        /// dismissed.
        /// </summary>
        internal void ChooseSpeed(State.TimeSpeed speed)
        {
            // A player in a settlement waits there, a standing player waits
            // in place, before the speed is set.
            if (C.State.Player.Activity == State.PlayerActivity.InSettlement)
            { var waited = C.WaitInSettlement(); if (!waited.Ok) { NotifyCommand(waited); return; } _settlementDismissed = true; }
            else if (C.State.Player.Activity == State.PlayerActivity.Standing)
            { var stopped = C.WaitHere(); if (!stopped.Ok) { NotifyCommand(stopped); return; } }
            C.SetSpeed(speed);
        }

        internal void CenterOnPlayer()
        {
            var player = C.State.PlayerParty;
            // The pan takes the player's world X and Y directly, so _pan holds world coordinates,
            // as the zoom correction above also assumes. Without a player party, the camera stays
            // put.
            if (player != null) _pan = new Vector2((float)player.Position.X, (float)player.Position.Y);
        }

        // A standing player starts waiting at the last running speed; a paused
        // clock resumes at it; otherwise the clock is paused.
        private void TogglePause()
        {
            // A paused last speed resumes as Slow; e.g. last running speed Normal resumes at
            // Normal.
            var resume = C.State.Clock.LastRunningSpeed == State.TimeSpeed.Paused ? State.TimeSpeed.Slow : C.State.Clock.LastRunningSpeed;
            if (C.State.Player.Activity == State.PlayerActivity.Standing) ChooseSpeed(resume);
            else if (C.State.Clock.Speed == State.TimeSpeed.Paused) C.SetSpeed(resume);
            else C.ForcePause("Paused");
        }

        // The nearest party under the cursor, else the nearest settlement,
        // else the nearest known discovery site ("site:" + id).
        private string Pick(Vector2 local)
        {
            // The search goes in tiers. Any party within 12 px wins over a closer settlement (14
            // px limit), and settlements win over discovery sites (12 px limit).
            string best = null;
            float bestDistance = 12f;
            foreach (var p in C.State.Parties)
            {
                // Same filter as UpdateMapParties, so only parties that are drawn can be picked.
                if (p.Kind == S.PartyKind.Garrison || p.State == S.PartyState.Prisoner || p.State == S.PartyState.Destroyed
                    || p.State == S.PartyState.InSettlement || !C.IsKnownToPlayer(p) || C.HiddenOnMap(p)) continue;
                float distance = Vector2.Distance(WorldToScreen(PartyDisplayPosition(p)), local);
                // A point 12 px below the figure's head also counts, so clicking the upper body of
                // a figure picks its party.
                if (PartyFigureHead(p, out Vector2 head))
                    distance = Math.Min(distance, Vector2.Distance(head - new Vector2(0, 12), local));
                // The strict comparison keeps the earlier party when two are equally close.
                if (distance < bestDistance) { bestDistance = distance; best = p.Id; }
            }
            if (best != null) return best;
            bestDistance = 14f;
            foreach (var s in C.State.Settlements)
            {
                if (!SettlementMarkerShown(s)) continue;
                float distance = Vector2.Distance(WorldToScreen(s.Position), local);
                if (distance < bestDistance) { bestDistance = distance; best = s.Id; }
            }
            if (best != null) return best;
            bestDistance = 12f;
            foreach (var site in C.KnownSites())
            {
                float distance = Vector2.Distance(WorldToScreen(site.Position), local);
                if (distance < bestDistance) { bestDistance = distance; best = "site:" + site.Id; }
            }
            return best;
        }

        // Right-click command: travel to a site, hideout or ground spot, go to a
        // settlement, or engage/follow a party.
        private bool Act(string hit, TabsBannerlord.Core.Common.Vec2 world)
        {
            TabsBannerlord.Core.Campaign.CommandResult result;
            // The target is tried in order: discovery site, hideout (travelled to as a position
            // rather than entered), other settlement, party, and otherwise the ground point.
            var site = hit != null && hit.StartsWith("site:", StringComparison.Ordinal) ? C.Site(hit.Substring(5)) : null;
            var settlement = hit != null ? C.State.Settlements.Get(hit) : null;
            if (site != null) result = C.MoveTo(site.Position);
            else if (settlement != null && settlement.Type == Content.SettlementType.Hideout) result = C.MoveTo(settlement.Position);
            else if (hit != null && C.State.Settlements.Contains(hit)) result = C.GoToSettlement(hit);
            else if (hit != null && C.State.Parties.Contains(hit))
            {
                var party = C.State.Parties.Get(hit);
                bool hostile = C.State.AreHostile(C.State.PlayerParty, party);
                // Hostile parties are engaged and others followed. A followed party is remembered
                // for a meeting only when the follow order was accepted.
                result = hostile ? C.EngageParty(hit) : C.FollowParty(hit);
                _meetPartyId = !hostile && result.Ok ? hit : "";
            }
            else result = C.MoveTo(world);
            // Any target that is not a party clears the remembered meeting party.
            if (hit == null || !C.State.Parties.Contains(hit)) _meetPartyId = "";
            _settlementDismissed = false;
            if (!string.IsNullOrEmpty(result.Message))
                _toasts.Add((result.Message, Time.unscaledTime + 4f, null));
            return result.Ok;
        }

        // Where a party is drawn: the player's own parties where they are,
        // others where they were last seen.
        internal TabsBannerlord.Core.Common.Vec2 PartyDisplayPosition(State.Party p)
        {
            TabsBannerlord.Core.Common.Vec2 orderTarget;
            TabsBannerlord.Core.Common.Vec2 shown;
            // The player's own parties use their true position, other parties their last sighting,
            // and unsighted parties their true position.
            if (p.Id == C.State.PlayerPartyId || C.IsPlayerCaravan(p) || C.IsPlayerMilitaryParty(p)) shown = p.Position;
            else if (C.State.PlayerSightings.TryGetValue(p.Id, out State.Sighting seen)) shown = seen.Position;
            else shown = p.Position;
            // A besieger is drawn at its siege camp.
            return SiegeCampDisplay(p, shown, out orderTarget) ? orderTarget : shown;
        }

        // Parties known to the player: the player's hero figure, a few party
        // figures, and dots for the rest.
        private void UpdateMapParties()
        {
            // Parties are rebuilt between BeginParties and EndParties on every update; the scene
            // is drawn only at EndParties.
            _mapView.BeginParties();
            _heroOnMap = false;
            var figures = ChoosePartyFigures();
            int shown = 0; _partyFiguresShown.Clear();
            // The player's own party is skipped while it is inside a settlement, like any other
            // party.
            foreach (var p in C.State.Parties) if (p.Kind != S.PartyKind.Garrison && p.State != S.PartyState.Prisoner
                && p.State != S.PartyState.Destroyed && p.State != S.PartyState.InSettlement
                && C.IsKnownToPlayer(p) && !C.HiddenOnMap(p))
            {
                bool player = p.Id == C.State.PlayerPartyId;
                if (player && C.State.PlayerHero != null)
                {
                    _mapHero ??= new MapHeroFigure();
                    // The hero animates as moving only while time flows, the party is mobile and
                    // it has a path.
                    bool moving = C.IsTimeFlowing && p.State == S.PartyState.Mobile && p.Order.HasPath;
                    var siege = C.PlayerSiege; var besieged = siege == null ? null : C.State.Settlements.Get(siege.SettlementId);
                    var shownAt = PartyDisplayPosition(p);
                    // Only while the player besieges a settlement is a shown position that differs
                    // from the real one by more than 0.01 read as being drawn at the siege camp.
                    bool atCamp = besieged != null && U.Vec2.Distance(shownAt, p.Position) > 0.01;
                    // The hero faces its next path point. Without a path, it faces the besieged
                    // settlement when at camp, or else its own position.
                    var heroHeading = p.Order.HasPath ? p.Order.Path[p.Order.PathIndex] : atCamp ? besieged.Position : p.Position;
                    _heroOnMap = _mapHero.Show(_mapView, C, C.State.PlayerHero,
                        shownAt, moving, heroHeading, _mapYaw, Time.unscaledDeltaTime, atCamp);
                    // If the figure could not be shown, the player's party falls through to a
                    // plain dot, since the figure branch below excludes the player.
                    if (_heroOnMap) continue; // else: the dot below
                }
                // ShowPartyFigure gets the running count by reference; parties it turns down are
                // drawn as dots instead.
                if (!player && figures.Contains(p.Id) && ShowPartyFigure(p, ref shown))
                    _partyFiguresShown.Add(p.Id);
                else
                {
                bool ours = C.IsPlayerCaravan(p) || C.IsPlayerMilitaryParty(p);
                C.State.PlayerSightings.TryGetValue(p.Id, out var seen);
                var faction = C.State.Clans.Get(p.ClanId);
                // The dot takes its clan colour, or gray without a clan. The final flag is set for
                // the player, the player's own parties and parties seen right now.
                _mapView.ShowParty(p.Id, PartyDisplayPosition(p), faction != null ? CachedHex(faction.Color) : Color.gray, player,
                    player || ours || seen != null && seen.CurrentlyVisible);
                }
            }
            // The hero figure is hidden on any update where it was not shown.
            if (!_heroOnMap) _mapHero?.Hide();
            SettlePartyFigures();
            _mapView.EndParties(); // and only now draw the prepared scene
        }

        private void DrawPlayerPath()
        {
            // Draws nothing without a player party or path. Dots start at the party's current
            // position and follow each remaining leg.
            var p = C.State.PlayerParty; if (p == null || !p.Order.HasPath) return;
            Color line = new Color(1f, .95f, .55f, .9f); var from = p.Position;  // dots along each remaining leg
            for (int i = p.Order.PathIndex; i < p.Order.Path.Count; i++)
            {
                var end = p.Order.Path[i];
                // Dots are spaced about 8/_zoom world units apart, clamped to 1..400 per leg. E.g.
                // a leg of length 20 at zoom 4 gives 10 dots.
                var count = Math.Max(1, Math.Min(400, (int)(U.Vec2.Distance(from, end) * _zoom / 8.0)));
                for (int j = 1; j <= count; j++)
                {
                    Vector2 q = WorldToScreen(U.Vec2.Lerp(from, end, j / (double)count));
                    // Dots more than 4 px outside the map area are skipped.
                    if (q.x < -4 || q.y < -4 || q.x > _mapRect.width + 4 || q.y > _mapRect.height + 4) continue;
                    Fill(new Rect(q.x - 1.5f, q.y - 1.5f, 3, 3), line);
                }
                from = end;
            }

            // An 8x8 square marks the final goal of the path.
            Vector2 destination = WorldToScreen(p.Order.PathGoal);
            Fill(new Rect(destination.x - 4, destination.y - 4, 8, 8), new Color(1f, .85f, .2f));
        }

        /// <summary>
        /// Hideouts show only once known. Villages show only at VillageMarkerZoom or closer, when
        /// selected, or while the player is inside. Towns and castles always show.
        /// </summary>
        private bool SettlementMarkerShown(S.Settlement s)
        {
            if (s.Type == Content.SettlementType.Hideout) return C.HideoutKnown(s);
            return s.Type != Content.SettlementType.Village || _zoom >= VillageMarkerZoom || _selected == s.Id || PlayerIsIn(s);
        }

        /// <summary>
        /// Layers for each settlement are painted in order: glow, enemy frame, token, icon, enemy
        /// badge, here marks, village product, selection ring, siege marker, label.
        /// </summary>
        private void DrawSettlements()
        {
            foreach (var s in C.State.Settlements)
            {
                if (!SettlementMarkerShown(s)) continue;
                Vector2 p = WorldToScreen(s.Position); if (!MapPointVisible(p)) continue;
                var faction = C.State.Clans.Get(s.OwnerClanId); Color color = faction != null ? CachedHex(faction.Color) : new Color(.45f, .3f, .15f);
                // Towns and castles are drawn larger.
                float size = s.Type == Content.SettlementType.City || s.Type == Content.SettlementType.Castle ? 28 : 24;
                bool hostile = SettlementAtWar(s, faction), here = PlayerIsIn(s);
                if (here) DrawHereGlow(p, size);
                if (hostile) DrawEnemySettlementFrame(p, size);
                _skin.Token(new Rect(p.x - size / 2 - 4, p.y - size / 2 - 4, size + 8, size + 8),
                    here ? HereGold : color);
                UiIcon type = s.Type == Content.SettlementType.City ? UiIcon.City : s.Type == Content.SettlementType.Castle ? UiIcon.Castle : s.Type == Content.SettlementType.Hideout ? UiIcon.Hideout : UiIcon.Village;
                string name = s.Type == Content.SettlementType.City ? "Town" : s.Type == Content.SettlementType.Castle ? "Castle" : s.Type == Content.SettlementType.Hideout ? "Hideout" : "Village";
                string hereNote = (hostile ? "\nAt war with you" : "") + (here ? "\nYou are here" : "");
                var iconArea = new Rect(p.x - size / 2, p.y - size / 2, size, size);
                // Hover tooltips are suppressed while the pointer is over map widgets.
                bool iconHover = !_mapPointerOverUi && iconArea.Contains(Event.current.mousePosition);
                Icon(iconArea, type,
                    here ? HereLight : Color.Lerp(color, Paper, BeyondSightShade), iconHover ? s.Name + " · " + name + "\n" + (faction?.Name ?? "Independent") + hereNote : null);
                if (hostile) DrawEnemySettlementBadge(p, size);
                if (here) DrawHereMarks(p, size);
                if (s.Type == Content.SettlementType.Village) DrawVillageProduct(s, p, size);
                if (_selected == s.Id) _skin.Ring(new Rect(p.x - 21, p.y - 21, 42, 42), Brass);
                DrawSiegeMapMarker(s, p, size);
                // Labels show from zoom 10, always for towns, for hostile castles, and for the
                // selected settlement or the one the player is in.
                bool label = _zoom >= 10f || s.Type == Content.SettlementType.City
                             || hostile && s.Type == Content.SettlementType.Castle || _selected == s.Id || here;
                if (label)
                {
                    float width = MapLabelWidth(s.Name);
                    var labelArea = new Rect(p.x - width / 2f, p.y + size / 2f + 5, width, 24);
                    bool labelHover = !_mapPointerOverUi && labelArea.Contains(Event.current.mousePosition);
                    // The label carries a tooltip only while hovered, and hostile settlements use
                    // the enemy label style.
                    GUI.Label(labelArea,
                        labelHover ? new GUIContent(s.Name, name + " · " + (faction?.Name ?? "Independent") + hereNote) : new GUIContent(s.Name), hostile ? _mapEnemyTag : _mapTag);
                }
            }
        }
    }
}
