/*
 * Handles campaign-map keyboard shortcuts and draws the overlays on top of the 3D map: the clock,
 * the camera controls, the navigation toolbar, the mod button row and the field guide card. The
 * panel keeps no state of its own. It reads everything through the host CampaignUi, and its
 * buttons and keys act by setting host flags or calling host methods, which the next GUI pass then
 * shows. Each layout rect is rebuilt from the host's _mapRect on every access. IsPointerOverMapUi
 * tests the pointer against those same rects, so any HUD piece that moves should move there too.
 */
using System;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin;

/// <summary>
/// Companion to CampaignUi that holds only a host reference; it is built with the host and used
/// through it.
/// </summary>
internal sealed class NavigationPanel
{
    private readonly CampaignUi Ui;
    internal NavigationPanel(CampaignUi host) => Ui = host;

    /// <summary>
    /// Each forwarding property reads the host member at the moment it is accessed, so it sees
    /// changes made elsewhere in the same frame. None has a setter, so writes must go through Ui
    /// directly.
    /// </summary>
    Campaign C => Ui.C;
    bool SettlementMenuOpen => Ui.SettlementMenuOpen;
    bool _charactersOpen => Ui._charactersOpen;
    bool _economyOpen => Ui._economyOpen;
    string _encSearch => Ui._encSearch;
    bool _encyclopediaOpen => Ui._encyclopediaOpen;
    string _familyEducationChildId => Ui._familyEducationChildId;
    bool _familyOpen => Ui._familyOpen;
    GUIStyle _heading => Ui._heading;
    bool _helpOpen => Ui._helpOpen;
    bool _historyOpen => Ui._historyOpen;
    bool _inspectorOpen => Ui._inspectorOpen;
    bool _journalOpen => Ui._journalOpen;
    GUIStyle _muted => Ui._muted;
    BannerlordPlugin _p => Ui._p;
    bool _partyOpen => Ui._partyOpen;
    bool _realmOpen => Ui._realmOpen;
    bool _saveOpen => Ui._saveOpen;
    string _selected => Ui._selected;
    UiSkin _skin => Ui._skin;
    GUIStyle _small => Ui._small;
    bool _smithyOpen => Ui._smithyOpen;
    bool _stableOpen => Ui._stableOpen;
    Conversation _talk => Ui._talk;

    /// <summary>
    /// Reads Event.current and reacts only to KeyDown. Escape closes one thing per press, in
    /// priority order. Each other key is checked first as "close the open panel", then as "open it
    /// if no modal takes input", so one key toggles its panel. K and J are ignored while the realm
    /// or stable name field has focus, and N is ignored while the encyclopedia is typing, so those
    /// letters can still be typed.
    /// </summary>
    internal void HandleOverlayKeys()
    {
        Event e = Event.current;
        if (e.type != EventType.KeyDown) return;
        if (e.keyCode == KeyCode.Escape)
        {
            // An unread battle report blocks Escape entirely. Returning here skips e.Use, so the
            // key press stays unconsumed.
            if (!C.State.Player.LastReportSeen && C.State.Player.LastReport != null) return;
            if (C.InDisguise) return;
            // A conversation ends first. Otherwise DismissStory is tried, and the long else-if
            // chain runs only when it returns false. The first open item in the chain wins.
            // Pending events, a hideout chief choice, succession and the player sex prompt return
            // without using the key. Several panels step back one level before closing: difficulty
            // before save, the education child before family, the search text before the
            // encyclopedia. With nothing open, the save menu opens on the active slot.
            if (_talk != null) Ui.EndConversation();
            else if (!Ui.DismissStory())
            if (Ui.MeetingOpen) Ui.CloseMeeting();
            else if (C.EventPending || C.HideoutChiefPending.Length > 0) return;
            else if (Ui.HideoutAssaultOpen) Ui.CloseHideoutAssault();
            else if (Ui.NamePromptOpen) Ui.CloseNamePrompt();
            else if (Ui._tutorialChooserOpen) Ui._tutorialChooserOpen = false;
            else if (Ui._tutorialPromptOpen) { Ui._tutorialPromptOpen = false; Ui.Announce("No tutorial. You can start it any time from the Escape menu."); }
            else if (Ui.CrimeGateOpen) C.LeaveGate();
            else if (_saveOpen) { if (Ui._difficultyOpen) Ui._difficultyOpen = false; else Ui._saveOpen = false; }
            else if (Ui.SuccessionOpen || Ui.PlayerSexPromptOpen) return;
            else if (Ui.SiegeConfirmationOpen) Ui.DismissSiegeConfirmation();
            else if (_journalOpen) Ui.CloseJournal();
            else if (_familyOpen) { if (_familyEducationChildId.Length > 0) Ui._familyEducationChildId = Ui._familyEducationStageId = ""; else Ui.CloseFamily(); }
            else if (_economyOpen) Ui._economyOpen = false;
            else if (_realmOpen) { if (!Ui.DismissRealmConfirmation()) Ui.ResetRealmView(); }
            else if (_partyOpen) Ui._partyOpen = false;
            else if (_charactersOpen) { if (Ui.WardrobeOpen) Ui.CloseWardrobe(); else if (!Ui.DismissHeroRetrainingReview()) Ui._charactersOpen = false; }
            else if (_inspectorOpen) Ui._inspectorOpen = false;
            else if (_helpOpen) Ui._helpOpen = false;
            else if (_historyOpen) Ui._historyOpen = false;
            else if (_smithyOpen) { if (Ui.AnvilOpen) Ui.CancelAnvil(); else Ui._smithyOpen = false; }
            else if (_stableOpen) Ui.ResetStableView();
            else if (_encyclopediaOpen) { if (!string.IsNullOrEmpty(_encSearch)) { Ui._encSearch = ""; GUI.FocusControl(null); } else Ui.CloseEncyclopedia(); }
            else if (Ui.SettlementStatsOpen) Ui._statsSettlementId = "";
            else if (Ui.TournamentPanelOpen) { if (C.PlayerTournament == null) Ui.CloseTournament(); } // closes only after the prize
            else if (Ui._scoutsOpen) Ui.ScoutsPanel.Close();
            else if (Ui.ModWindowOpen) TabsBannerlord.Modding.BannerlordApi.OpenWindow.Close();
            else if (SettlementMenuOpen) Ui._settlementDismissed = true;
            else { Ui._saveName = _p.ActiveSlot; Ui._saveOpen = true; }
            // Reached on every Escape path that did not return early, so other handlers do not see
            // the same press.
            e.Use();
        }
        else if (_economyOpen && e.keyCode == KeyCode.I) { Ui._economyOpen = false; e.Use(); }
        else if (_realmOpen && e.keyCode == KeyCode.K && GUI.GetNameOfFocusedControl() != "RealmKingdomName") { Ui.ResetRealmView(); e.Use(); }
        else if (!Ui.IsModalOpenForInput() && e.keyCode == KeyCode.P) { Ui._partyOpen = true; e.Use(); }
        else if (!Ui.IsModalOpenForInput() && e.keyCode == KeyCode.H) { Ui.OpenCharacters(); e.Use(); }
        else if (!Ui.IsModalOpenForInput() && e.keyCode == KeyCode.I) { Ui.OpenEconomy(); e.Use(); }
        else if (!Ui.IsModalOpenForInput() && e.keyCode == KeyCode.K) { Ui.OpenRealm(); e.Use(); }
        else if (_stableOpen && e.keyCode == KeyCode.J && GUI.GetNameOfFocusedControl() != "StableHorseName") { Ui.ResetStableView(); e.Use(); }
        else if (!Ui.IsModalOpenForInput() && e.keyCode == KeyCode.J) { Ui.OpenStable(); e.Use(); }
        else if (_encyclopediaOpen && e.keyCode == KeyCode.N && !Ui.EncyclopediaTyping) { Ui.CloseEncyclopedia(); e.Use(); }
        else if (!Ui.IsModalOpenForInput() && e.keyCode == KeyCode.N) { Ui.OpenEncyclopedia(null); e.Use(); }
        else if (!Ui.IsModalOpenForInput() && e.keyCode == KeyCode.F1) { Ui._helpOpen = true; e.Use(); }
        else if (_journalOpen && e.keyCode == KeyCode.L) { Ui.CloseJournal(); e.Use(); }
        else if (!Ui.IsModalOpenForInput() && e.keyCode == KeyCode.L) { Ui.OpenJournal(); e.Use(); }
        else if (_familyOpen && e.keyCode == KeyCode.F) { Ui.CloseFamily(); e.Use(); }
        else if (!Ui.IsModalOpenForInput() && e.keyCode == KeyCode.F) { Ui.OpenFamily(CampaignUi.FamilyOrigin.Map); e.Use(); }
    }

    /// <summary>
    /// Sits 12 px inside the map's top-right corner: it starts at xMax - 760 and is 748 wide, so
    /// its right edge is xMax - 12.
    /// </summary>
    internal Rect MapResourcesRect => new(Ui._mapRect.xMax - 760, Ui._mapRect.y + 12, 748, 40);
    /// <summary>
    /// Height is capped at 470, or at the map height minus 128 if that is smaller. For example, a
    /// 500 px tall map gives 372.
    /// </summary>
    internal Rect MapSelectionRect => new(Ui._mapRect.xMax - 326, Ui._mapRect.y + 64, 314, Math.Min(470, Ui._mapRect.height - 128));
    /// <summary>
    /// The base width of 496 fits twelve 36 px buttons at a 40 px pitch. Each optional developer
    /// button adds 40, so with both flags on the width is 576, matching the toolbar drawn in
    /// DrawMapTools.
    /// </summary>
    internal Rect MapNavigationRect => new(Ui._mapRect.x + 12, Ui._mapRect.yMax - 56, 496 + (Ui.CampaignInspector ? 40 : 0) + (Ui.CampaignDevTools ? 40 : 0), 44);
    /// <summary>
    /// The clock is 370 wide while captive to fit the fourth, rapid-time button, and 330 otherwise.
    /// It is centred on the map but pushed right to stay 12 px clear of the navigation bar. For
    /// example, on a 1000 px map at x = 0 the centred x is 335, while the navigation bar ends at
    /// 508, so x becomes 520.
    /// </summary>
    internal Rect MapClockRect { get {
        float clockWidth = C != null && C.State.Player.Activity == PlayerActivity.Captive ? 370 : 330;
        return new(Math.Max(Ui._mapRect.center.x - clockWidth / 2, MapNavigationRect.xMax + 12), Ui._mapRect.yMax - 56, clockWidth, 44);
    } }
    /// <summary>
    /// The mod button row sits 50 px above the navigation toolbar and shares its left edge. Its
    /// width comes from the modding API.
    /// </summary>
    internal Rect MapModButtonsRect => new(MapNavigationRect.x, MapNavigationRect.y - 50, TabsBannerlord.Modding.BannerlordApi.MapButtonsWidth(Ui), 44);
    /// <summary>
    /// Occupies the bottom-right corner, on the same 44 px row as the clock and the navigation bar.
    /// </summary>
    internal Rect MapCameraRect => new(Ui._mapRect.xMax - 236, Ui._mapRect.yMax - 56, 224, 44);
    // Everything drawn over the 3D map except the transparent centre.
    internal bool IsPointerOverMapUi(Vector2 pointer) => MapResourcesRect.Contains(pointer) || MapNavigationRect.Contains(pointer)
        || TabsBannerlord.Modding.BannerlordApi.HasMapButtons && MapModButtonsRect.Contains(pointer)
        || MapClockRect.Contains(pointer) || MapCameraRect.Contains(pointer)
        || Ui.RaidHudVisible && Ui.RaidHudRect.Contains(pointer) || Ui.SiegeHudVisible && Ui.SiegeHudRect.Contains(pointer)
        || C?.TrackedQuest != null && Ui.MapTrackerRect.Contains(pointer) || Ui.ExploreVisible && Ui.MapExploreRect.Contains(pointer)
        || (!string.IsNullOrEmpty(_selected) && MapSelectionRect.Contains(pointer))
        || Ui.TutorialCardOver(pointer);

    /// <summary>
    /// Draws the clock readout and the speed buttons inside MapClockRect.
    /// </summary>
    internal void DrawMapClock()
    {
        ClockState clock = C.State.Clock;
        // The tooltip is chosen in this order: a modal that pauses input, then flowing time (shown
        // in hours once the backlog passes 60 minutes), then an explicit pause with its optional
        // reason. The last case, "awaiting orders", covers a speed other than Paused while time is
        // not flowing.
        string speedTip = Ui.IsModalOpenForInput() ? "Paused while this menu is open" : C.IsTimeFlowing ? C.BacklogMinutes > 60 ? $"Catching up: {C.BacklogMinutes / 60:0} hours" : "Time advancing" : clock.Speed == TimeSpeed.Paused ? string.IsNullOrEmpty(clock.PauseReason) ? "Paused" : $"Paused / {clock.PauseReason}" : "Paused / awaiting orders";
        // The last argument of each speed button comes from this value. Pause gets true whenever
        // time is not running or a modal is open. Play, Fast and Rapid get true only when time
        // runs at that exact speed.
        bool speedEnabled = !Ui.IsModalOpenForInput() && C.IsTimeFlowing;
        Rect timebar = MapClockRect;
        Ui.Board(timebar, true);
        _skin.Recess(new Rect(timebar.x + 8, timebar.y + 7, 186, 30));
        Ui.IconValue(new Rect(timebar.x + 14, timebar.y + 8, 178, 28), Ui.ClockIcon(), C.FormatTime(clock.Minute), speedTip + "\n" + Ui.DayNightLine());
        // Pause goes through ForcePause with a fixed reason. The Normal and Fast buttons go
        // through Ui.ChooseSpeed. The captive Rapid button calls C.SetSpeed directly.
        if (Ui.IconButton(new Rect(timebar.x + 202, timebar.y + 6, 36, 32), UiIcon.Pause, "", "Pause (Space)", true, !speedEnabled)) C.ForcePause("Paused");
        // Speed buttons explain that the party is idle: the player is staying put.
        string staying = C.State.Player.Activity == PlayerActivity.InSettlement ? "\nYou stay here while time passes." : "";
        if (Ui.IconButton(new Rect(timebar.x + 242, timebar.y + 6, 36, 32), UiIcon.Play, "", "Normal speed (1)" + staying, true, speedEnabled && clock.Speed == TimeSpeed.Normal)) Ui.ChooseSpeed(TimeSpeed.Normal);
        if (Ui.IconButton(new Rect(timebar.x + 282, timebar.y + 6, 36, 32), UiIcon.Fast, "", "Fast speed (2)" + staying, true, speedEnabled && clock.Speed == TimeSpeed.Fast)) Ui.ChooseSpeed(TimeSpeed.Fast);
        // The captivity check comes first, so the Rapid button is not drawn at all unless the
        // player is captive.
        if (C.State.Player.Activity == PlayerActivity.Captive && Ui.IconButton(new Rect(timebar.x + 322, timebar.y + 6, 36, 32), UiIcon.Clock, "", "Pass the days of captivity quickly: a day a second (3)", true, speedEnabled && clock.Speed == TimeSpeed.Rapid)) C.SetSpeed(TimeSpeed.Rapid);
    }

    /// <summary>
    /// Draw order: raid and siege HUDs, the camera board, the clock, mod buttons, then the
    /// navigation toolbar.
    /// </summary>
    internal void DrawMapTools(float w, float h)
    {
        Ui.DrawRaidHud();
        Ui.DrawSiegeHud();
        Rect rect = MapCameraRect;
        Ui.Board(rect, true);
        if (Ui.IconButton(new Rect(rect.x + 6, rect.y + 6, 36, 32), UiIcon.Center, "", "Centre on your warband (C)")) Ui.CenterOnPlayer();
        // The zoom factors 1/1.2 and 1.2 are reciprocals of each other.
        if (Ui.IconButton(new Rect(rect.x + 50, rect.y + 6, 36, 32), UiIcon.Minus, "", "Zoom out (mouse wheel)")) Ui.ZoomMap(1f / 1.2f);
        if (Ui.IconButton(new Rect(rect.x + 94, rect.y + 6, 36, 32), UiIcon.Plus, "", "Zoom in (mouse wheel)")) Ui.ZoomMap(1.2f);
        // Each rotation button turns the map by 15 degrees, negative for left.
        if (Ui.IconButton(new Rect(rect.x + 138, rect.y + 6, 36, 32), UiIcon.Back, "", "Rotate left (Q)")) Ui.RotateMap(-15);
        if (Ui.IconButton(new Rect(rect.x + 182, rect.y + 6, 36, 32), UiIcon.Play, "", "Rotate right (E)")) Ui.RotateMap(15);
        // The clock is skipped here when the host reports that it is placed over the settlement
        // menu.
        if (!Ui.ClockOverSettlementMenu) DrawMapClock();
        if (TabsBannerlord.Modding.BannerlordApi.HasMapButtons) TabsBannerlord.Modding.BannerlordApi.DrawMapButtons(Ui, MapModButtonsRect);
        // The travel navigation belongs at the foot of the map, not behind the mandatory simulation clock panel.
        Rect toolbar = MapNavigationRect;
        Ui.Board(toolbar, true);
        // Buttons start 10 px inside the board and step 40 px each, 36 wide with a 4 px gap.
        float toolX = toolbar.x + 10;
        float toolY = toolbar.y + 6;
        if (Ui.IconButton(new Rect(toolX, toolY, 36, 32), UiIcon.Party, "", "Party (P)")) Ui._partyOpen = true;
        if (Ui.IconButton(new Rect(toolX + 40, toolY, 36, 32), UiIcon.Hero, "", "Characters and companions (H)")) Ui.OpenCharacters();
        if (Ui.IconButton(new Rect(toolX + 80, toolY, 36, 32), UiIcon.Chronicle, "", "Campaign chronicle")) Ui._historyOpen = true;
        if (Ui.IconButton(new Rect(toolX + 120, toolY, 36, 32), UiIcon.Save, "", "Save / load (Escape)")) { Ui._saveName = _p.ActiveSlot; Ui._saveOpen = true; }
        // Waiting inside a settlement counts as being able to enter, the same as being in it.
        bool canEnter = C.State.Player.Activity == PlayerActivity.InSettlement || C.WaitingInSettlement;
        // One slot does two jobs. If the player can enter, it stops any settlement wait and clears
        // the dismissal so the settlement menu shows again. Otherwise it orders a six-hour wait
        // and reports the result. A captive player passes false as the fifth argument.
        if (Ui.IconButton(new Rect(toolX + 160, toolY, 36, 32), canEnter ? UiIcon.Village : UiIcon.Clock, "", canEnter ? "Open settlement" + (C.WaitingInSettlement ? " (stops waiting)" : "") : "Wait six hours", C.State.Player.Activity != PlayerActivity.Captive)) { if (C.WaitingInSettlement) C.Stop(); if (canEnter) Ui._settlementDismissed = false; else Ui.NotifyCommand(C.Wait(6)); }
        if (Ui.IconButton(new Rect(toolX + 200, toolY, 36, 32), UiIcon.Stop, "", "Cancel travel, waiting or raiding", C.State.Player.Activity != PlayerActivity.Captive)) Ui.NotifyCommand(C.Stop());
        if (Ui.IconButton(new Rect(toolX + 240, toolY, 36, 32), UiIcon.Help, "", "Controls (F1)")) Ui._helpOpen = true;
        if (Ui.IconButton(new Rect(toolX + 280, toolY, 36, 32), UiIcon.Trade, "", "Cargo, trade, workshops and contracts (I)")) Ui.OpenEconomy(0);
        if (Ui.IconButton(new Rect(toolX + 320, toolY, 36, 32), UiIcon.Crown, "", "Clan and kingdom (K)")) Ui.OpenRealm();
        if (Ui.IconButton(new Rect(toolX + 360, toolY, 36, 32), UiIcon.Horse, "", "Stable: your horses, riders, markets and stud farms (J)")) Ui.OpenStable();
        if (Ui.IconButton(new Rect(toolX + 400, toolY, 36, 32), UiIcon.Book, "", "Encyclopedia: heroes, clans, kingdoms, settlements, troops and concepts (N)")) Ui.OpenEncyclopedia();
        if (Ui.IconButton(new Rect(toolX + 440, toolY, 36, 32), UiIcon.Quest, "", "Journal: quests, contracts, places you have found and random events (L)")) Ui.OpenJournal();
        if (Ui.CampaignInspector && Ui.IconButton(new Rect(toolX + 480, toolY, 36, 32), UiIcon.Info, "", "AI inspector")) Ui._inspectorOpen = true;
        // Shifts 40 px right when the inspector button occupies slot 480, matching the extra width
        // added in MapNavigationRect.
        if (Ui.CampaignDevTools && Ui.IconButton(new Rect(toolX + 480 + (Ui.CampaignInspector ? 40 : 0), toolY, 36, 32), UiIcon.Engineering, "", "Siege test tools (F8)")) Ui.OpenDeveloperTools();
    }
    /// <summary>
    /// Dims the screen and centres a 960×670 card. Key bindings go on the left, the first-journey
    /// tips on the right, and the battle controls along the bottom.
    /// </summary>
    internal void DrawHelp(float w, float h)
    {
        Ui.Dim(w, h);
        Rect card = Ui.Center(w, h, 960, 670);
        Ui.Document(card, PaperKind.Codex);
        Ui.PanelHeading(card, "Field guide", "Command your campaign", "Travel, build your warband, and return from battle with your survivors.");
        Ui.SectionLabel(new(card.x + 24, card.y + 128, 420, 20), "On the campaign map");
        // keys and actions are parallel arrays of eight entries. The loop runs over keys.Length,
        // so any entry added to one array needs a matching entry in the other.
        string[] keys = ["Left click", "Right click", "Wheel / zoom buttons", "Middle drag / WASD", "Q / E / C", "Space / 1 / 2", "P / H / I / K / J / F1", "N / F / L"];
        string[] actions = ["Inspect a settlement or known party", "Travel, enter a settlement or intercept", "Zoom the 3D map", "Pan the map", "Rotate left / right / centre on warband", "Pause / normal speed / fast speed", "Party / heroes / trade / clan / stable / controls", "Encyclopedia / family / journal"];
        for (int i = 0; i < keys.Length; i++)
        {
            // Rows are 38 px apart starting at 164. The eighth row sits at 430, with its divider
            // at 465, just above the paragraph at 474.
            float y = card.y + 164 + i * 38;
            GUI.Label(new(card.x + 24, y, 166, 34), keys[i], _heading);
            GUI.Label(new(card.x + 200, y + 2, 322, 34), actions[i], _muted);
            Ui.Divider(card.x + 24, y + 35, 496);
        }
        Rect journey = new(card.x + 552, card.y + 128, 384, 404);
        Ui.Surface(journey);
        Ui.SectionLabel(new(journey.x + 20, journey.y + 18, 344, 20), "Your first journey");
        // The steps sit at offsets 54, 160 and 266, 106 px apart, leaving room for a title plus a
        // body of up to 64 px.
        HelpJourneyStep(journey, 54, UiIcon.Village, "Visit a village", "Recruit volunteers and buy food goods for your journey.");
        HelpJourneyStep(journey, 160, UiIcon.Food, "Keep your warband supplied", "Watch food and wages in the resource bar. Hover any symbol for details.");
        HelpJourneyStep(journey, 266, UiIcon.Scout, "Choose your battles", "Scout enemy strength before committing. Reserves enter automatically.");
        GUI.Label(new(card.x + 24, card.y + 474, 496, 96), "Escape closes a menu, or opens Save on the map. Time only moves while you travel or wait; menus pause it. Orders don't pause a battle, so use slow motion.", _muted);
        // The retreat-all and slow-motion entries show the keys currently configured in the plugin
        // settings, not fixed names.
        GUI.Label(new(card.x + 24, card.y + 580, 630, 60), $"Battle: 1–6 groups / 0 all / F1 hold / F2 attack / F3 move / F4 retreat / F5 charge\nF6 advance / F7 fall back / F8 follow / F11 face · formations, fire and siege orders on the panel\n{_p.CfgRetreatAll.Value}: retreat all / {_p.CfgSlowMotion.Value}: slow motion / normal TABS possession", _small);
        // Escape also closes this card; the button agrees with it.
        if (Ui.IconButton(new(card.xMax - 244, card.yMax - 68, 220, 44), UiIcon.Back, "Return to map", "Close the field guide (Escape)", true, true)) Ui._helpOpen = false;
    }
    /// <summary>
    /// Puts a 30 px brass icon at the left, with the title beside it and the body 38 px below the
    /// title. Both text blocks span card.width - 82, which keeps a 20 px right margin.
    /// </summary>
    internal void HelpJourneyStep(Rect card, float offset, UiIcon icon, string title, string text)
    {
        Ui.Icon(new(card.x + 20, card.y + offset, 30, 30), icon, Ui.Brass);
        GUI.Label(new(card.x + 62, card.y + offset + 2, card.width - 82, 42), title, _heading);
        GUI.Label(new(card.x + 62, card.y + offset + 38, card.width - 82, 64), text, _muted);
    }
}
