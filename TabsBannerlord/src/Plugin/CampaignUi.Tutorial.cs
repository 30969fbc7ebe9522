/*
 * Draws the What's new notes dialog, forwards a set of panel calls to the separate panel objects,
 * and runs the on-map tutorial. The tutorial has four parts here: a per-frame tick that turns open
 * screens into tutorial signals and moves steps along, a one-time prompt, a chapter chooser, and
 * the card on the map. The chooser can fill PendingTutorialChapters before a save loads or a
 * character is made. TutorialTick then starts those chapters once a campaign and map exist. The
 * prompt and chooser flags, the picked-chapter set, the done timer and the card's screen rectangle
 * are shared between these methods, and FitLine caches one-line, ellipsised label text for them
 * all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Persistence;
using TabsBannerlord.Core.State;
using UnityEngine;
using AsyncOperation = UnityEngine.AsyncOperation;

namespace TabsBannerlord.Plugin;

internal sealed partial class CampaignUi
{
    /// <summary>
    /// Opened on request, this lists every release rather than only the pending ones, newest first,
    /// and the asked flag switches the heading and button wording to the "on request" forms.
    /// </summary>
    internal void OpenWhatsNew()
    {
        // Versions compare numerically, so "0.2.10" sorts above "0.2.9"; a string that Version
        // cannot parse counts as 0.0 and falls to the end instead of throwing.
        _whatsNew = WhatsNew.Notes.OrderByDescending(r =>
        { try { return new Version(r.Version); } catch (Exception) { return new Version(0, 0); } }).ToList();
        _whatsNewAsked = true;
        _whatsNewScroll = Vector2.zero;
    }
    /// <summary>
    /// Computes the pending notes lazily on the first read, then keeps the list until it is
    /// reopened or closed, so the save scan runs once and not every frame.
    /// </summary>
    internal bool WhatsNewOpen
    {
        get
        {
            if (_whatsNew == null)
            {
                bool started;
                // Any existing save marks the player as having started; a failure while listing
                // saves is treated as no saves rather than stopping the UI.
                try { started = _p.Saves != null && _p.Saves.List().Count > 0; }
                catch (Exception) { started = false; }
                // A missing last-seen config entry falls back to the same version string used in
                // the heading below.
                _whatsNew = WhatsNew.Pending(_p.CfgLastSeenVersion?.Value ?? "0.3.0", started);
            }
            // Even with notes pending, the dialog stays hidden while the plugin is disabled.
            return _whatsNew.Count > 0 && _p.Enabled;
        }
    }
    private void CloseWhatsNew()
    {
        // An empty list, not null, so WhatsNewOpen does not recompute the pending notes and bring
        // the dialog back.
        _whatsNew = new();
        _whatsNewAsked = false;
        // Without a config entry there is nothing to record, so only the in-memory list is
        // cleared.
        if (_p.CfgLastSeenVersion == null) return;
        _p.CfgLastSeenVersion.Value = "0.3.0";
        // A failed save is only logged; the in-memory value stays set, so the dialog stays closed
        // for this session.
        try { _p.Config.Save(); }
        catch (Exception e) { _p.Log.LogWarning("[ui] could not save the version seen: " + e.Message); }
    }
    internal void DrawWhatsNew(float w, float h)
    {
        // Escape, Enter and keypad Enter close the dialog before anything is drawn, and the key
        // event is consumed so nothing behind the dialog also acts on it.
        Event e = Event.current;
        if (e.type == EventType.KeyDown &&
            (e.keyCode == KeyCode.Escape || e.keyCode == KeyCode.Return ||
             e.keyCode == KeyCode.KeypadEnter))
        { e.Use(); CloseWhatsNew(); return; }
        Dim(w, h);
        const float bw = 636f;
        // First pass: measures the whole list height so the panel and the scroll content can be
        // sized before drawing.
        float listH = 0f;
        foreach (WhatsNew.Release rel in _whatsNew)
        {
            listH += 36f;
            foreach ((string name, string text) in rel.Items)
                listH += 24f + _small.CalcHeight(new GUIContent(text), bw - 20f) + PartyFigureForget;
            listH += 8f;
        }
        // The visible list is capped at the screen height minus 300, leaving room for the 140
        // heading and 92 footer; for example h = 900 with an 800 list gives a 600 view and an 832
        // panel.
        float listViewH = Mathf.Min(listH, h - 300f);
        Rect r = Center(w, h, 720f, 140f + listViewH + 92f);
        Document(r, PaperKind.Codex);
        string source = "0.3.0";
        // The subtitle depends on whether the player asked for the notes and whether more than one
        // release is listed.
        PanelHeading(r, "What's new", "Bannerlord " + source,
            _whatsNewAsked
                ? (_whatsNew.Count > 1 ? "What each update added, newest first."
                                       : "What this version added.")
                : (_whatsNew.Count > 1 ? "Everything new since the version you last played."
                                       : "New in this update."));
        // The notes: headings and bullets, scrolled when there are more than fit.
        Rect list = new(r.x + 32f, r.y + 136f, bw + 18f, listViewH);
        // The vertical scrollbar appears only when the content exceeds the view by more than a
        // pixel, so rounding does not bring one up.
        _whatsNewScroll = GUI.BeginScrollView(list, _whatsNewScroll, new Rect(0f, 0f, bw, listH), false,
                                               listH > listViewH + 1f);
        float yy = 0f;
        foreach (WhatsNew.Release rel in _whatsNew)
        {
            SectionLabel(new Rect(0f, yy + 8f, bw, 20f), "Version " + rel.Version);
            yy += 36f;
            foreach ((string name, string text) in rel.Items)
            {
                Fill(new Rect(2f, yy + 9f, 6f, 6f), Brass);
                GUI.Label(new Rect(18f, yy, bw - 20f, 24f), name, _label);
                float th = _small.CalcHeight(new GUIContent(text), bw - 20f);
                GUI.Label(new Rect(18f, yy + 24f, bw - 20f, th), text, _small);
                yy += 24f + th + 10f;
            }
            yy += 8f;
        }
        GUI.EndScrollView();
        PanelFooter(r);
        // Both labels close the dialog the same way; only the wording differs between the
        // automatic and the requested opening.
        if (IconButton(new Rect(r.xMax - 24f - 200f, r.yMax - 64f, 200f, 44f),
            UiIcon.Check, _whatsNewAsked ? "Close" : "Got it",
            _whatsNewAsked ? "Back to the start screen. (Enter)" : "Close. This won't show again until the next update; the start screen's What's new button brings it back. (Enter)", true, true)) CloseWhatsNew();
    }
    /// <summary>
    /// From here to DrawEncyclopedia the members only forward to the panel objects, so callers can
    /// keep going through CampaignUi.
    /// </summary>
    internal bool SettlementStatsOpen => SettlementStatsPanel.SettlementStatsOpen;
    internal void DrawSettlementStatsPanel(float w, float h) => SettlementStatsPanel.DrawSettlementStatsPanel(w, h);
    internal void DrawSettlementStats(Rect r, global::TabsBannerlord.Core.State.Settlement s) => SettlementStatsPanel.DrawSettlementStats(r, s);
    internal float DrawSelectionStats(global::TabsBannerlord.Core.State.Settlement s, float x, float y, float bw)
        => SettlementStatsPanel.DrawSelectionStats(s, x, y, bw);
    internal void ResetRealmDiplomacyView() => DiplomacyPanel.ResetRealmDiplomacyView();
    internal void SelectRealmTab(int tab) => DiplomacyPanel.SelectRealmTab(tab);
    internal bool DismissRealmConfirmation() => DiplomacyPanel.DismissRealmConfirmation();
    internal void BeginRealmAction(RealmAction action, string target) => DiplomacyPanel.BeginRealmAction(action, target);
    internal void DrawRealmFounding(Rect r) => DiplomacyPanel.DrawRealmFounding(r);
    internal void DrawRealmDiplomacy(Rect r) => DiplomacyPanel.DrawRealmDiplomacy(r);
    internal void DrawRealmActionConfirmation(Rect r) => DiplomacyPanel.DrawRealmActionConfirmation(r);
    internal void RealmConfirmationFact(Rect r, float y, UiIcon icon,
        string text, string tooltip) => DiplomacyPanel.RealmConfirmationFact(r, y, icon, text, tooltip);
    internal float DrawDeploymentQueue(BattleSession battle, float x, float y, int selectedCount)
        => DeploymentOrdersPanel.DrawDeploymentQueue(battle, x, y, selectedCount);
    internal float DrawFireButtons(BattleSession battle, float x, float y,
        List<string> groups, string applies)
        => DeploymentOrdersPanel.DrawFireButtons(battle, x, y, groups, applies);
    internal float DrawSiegeToggles(BattleSession battle, float x, float y,
        List<string> groups, string applies)
        => DeploymentOrdersPanel.DrawSiegeToggles(battle, x, y, groups, applies);
    internal void DisposeEncyclopediaPreview() => EncyclopediaPanel.DisposeEncyclopediaPreview();
    internal void ResetEncyclopediaView() => EncyclopediaPanel.ResetEncyclopediaView();
    internal void ResetEncyclopediaHistory() => EncyclopediaPanel.ResetEncyclopediaHistory();
    internal void OpenEncyclopedia(string link = null) => EncyclopediaPanel.OpenEncyclopedia(link);
    internal bool EncyclopediaTyping => EncyclopediaPanel.EncyclopediaTyping;
    internal static string AppliesTo(List<string> groups) =>
        global::TabsBannerlord.Plugin.DeploymentOrdersPanel.AppliesTo(groups);
    internal void DrawEncyclopedia(float w, float h) => EncyclopediaPanel.DrawEncyclopedia(w, h);
    // Whether a tutorial dialog (prompt or chapter list) is on screen.
    internal bool TutorialDialogOpen => _tutorialPromptOpen || _tutorialChooserOpen;
    /// <summary>
    /// The card rectangle is reset to zero width on every draw and set only while the card can be
    /// clicked, so a hidden or blocked card never counts as under the pointer.
    /// </summary>
    internal bool TutorialCardOver(Vector2 pointer)
        => _tutorialCardRect.width > 0f && _tutorialCardRect.Contains(pointer);
    /// <summary>
    /// Always replaces the prompt with the chooser; the current picks are kept unless a tutorial is
    /// running.
    /// </summary>
    internal void OpenTutorialChooser()
    {
        _tutorialPromptOpen = false;
        _tutorialChooserOpen = true;
        // Opened from inside a tutorial (the card's Parts button), limited to the
        // parts still left to play, since the rest have been done already.
        if (C != null && C.State.Tutorial != null && C.State.Tutorial.Active
            && C.State.Tutorial.Chapters.Count > 0)
        {
            // Inside a running tutorial the picks are replaced by its remaining chapters, so the
            // chooser opens showing what is still to come.
            _tutorialPicks.Clear();
            foreach (string id in C.State.Tutorial.Chapters) _tutorialPicks.Add(id);
        }
    }

    /// <summary>
    /// A chapter's icon name is parsed into UiIcon; a null chapter or an unknown name gets the Help
    /// icon.
    /// </summary>
    private static UiIcon ChapterIcon(TutorialChapterDef chapter)
        => chapter != null && Enum.TryParse(chapter.Icon, out UiIcon ic) ? ic : UiIcon.Help;
    /// <summary>
    /// Called each frame; it prompts, starts pending chapters, reports open screens and moves
    /// finished steps on.
    /// </summary>
    private void TutorialTick()
    {
        // Nothing runs without a campaign, during the intro, or in a developer siege, so pending
        // chapters wait for the map.
        if (C == null || _p.Intro != null || _p.IsDeveloperSiege) return;
        // The flag is cleared first so the prompt is offered only once; it is skipped when
        // chapters are already pending, when never-ask is set or when a tutorial already runs.
        if (AskTutorialAfterIntro)
        {
            AskTutorialAfterIntro = false;
            if (PendingTutorialChapters == null && !_p.CfgTutorialNeverAsk.Value && !C.TutorialActive)
                _tutorialPromptOpen = true;
        }
        // Start whatever the player chose while the start screen held (New
        // campaign from the tutorial chooser), once there's a map to be on.
        if (PendingTutorialChapters != null)
        {
            // Cleared before starting so a failed start is announced once, not retried every
            // frame.
            var chosen = PendingTutorialChapters;
            PendingTutorialChapters = null;
            CommandResult r = C.StartTutorial(chosen);
            if (!r.Ok) Announce(r.Message);
        }
        // With no tutorial running, the done timer is reset so a later start does not inherit an
        // old timestamp.
        if (!C.TutorialActive) { _tutorialDoneSeen = -1f; return; }
        // The panel screens the lesson can finish on (the saves list, the realm).
        if (_partyOpen) C.TutorialSignal("party");
        if (_charactersOpen) C.TutorialSignal("characters");
        if (_journalOpen) C.TutorialSignal("journal");
        if (_encyclopediaOpen) C.TutorialSignal("encyclopedia");
        if (_saveOpen) C.TutorialSignal("save");
        if (_realmOpen) C.TutorialSignal("realm");
        if (_stableOpen) C.TutorialSignal("stable");
        if (_smithyOpen) C.TutorialSignal("smithy");
        if (_economyOpen) C.TutorialSignal("economy");
        if (_familyOpen) C.TutorialSignal("family");
        if (TournamentPanelOpen) C.TutorialSignal("arena");
        // The settlement menu's locals tab.
        if (SettlementMenuOpen && _settlementTab == 1) C.TutorialSignal("locals");
        // Checked about once a quarter-second.
        float now = UnityEngine.Time.unscaledTime;
        // Step checks are throttled to one every 0.25 s of unscaled time, so they also run while
        // the game is paused.
        if (now < _tutorialNextCheck) return;
        _tutorialNextCheck = now + 0.25f;
        // While the step is not done, UpdateTutorial checks it; when that returns true the confirm
        // sound plays and the done time is noted.
        if (!C.TutorialView().Done)
        {
            _tutorialDoneSeen = -1f;
            if (C.UpdateTutorial()) { PlayUi(UiSound.Confirm); _tutorialDoneSeen = now; }
        }
        else if (_tutorialDoneSeen < 0f)
            _tutorialDoneSeen = now;
        else if (now - _tutorialDoneSeen > 1.8f)
        {
            // The step has shown as done for over 1.8 s, so it is moved on; for example done at
            // 10.0 s, the advance happens at the first check after 11.8 s, about 12.0 s.
            _tutorialDoneSeen = -1f;
            C.UpdateTutorial();
            if (!C.TutorialActive)
                Announce("Tutorial finished. Start it again, or choose other parts, from the Escape menu.");
        }
    }
    // On the map screen after the intro, when "AskTutorialAfterIntro" is set: the
    // tutorial runs alongside the lord's play, not instead of it, so it's worth
    // offering once, with a way to never be asked again. "Yes" opens the chapter
    // choice; each chapter left out is one the lesson then passes over.
    internal void DrawTutorialPrompt(float w, float h)
    {
        // The body text is measured with the same string and width (pw - 80) as the label drawn
        // below, so the panel fits it; the two strings must stay identical.
        Dim(w, h);
        const float pw = 680f;
        float bodyH = _label.CalcHeight(new GUIContent(
            "The tutorial runs alongside your campaign. A card on the map says what to try " +
            "next and moves on when you have done it; skip anything you already know. Its " +
            "parts: the basics, battles, sieges, joining a kingdom, the arena, horses, " +
            "smithing, trade, your clan, quests and family. You can start it later from the " +
            "Escape menu or the start screen."), pw - 80f);
        Rect r = Center(w, h, pw, 132f + bodyH + 150f);
        Document(r, PaperKind.Missive);
        PanelHeading(r, "Optional", "Would you like a tutorial?",
            "Short guided parts: choose only the ones you want.");
        GUI.Label(new Rect(r.x + 40f, r.y + 132f, pw - 80f, bodyH),
            "The tutorial runs alongside your campaign. A card on the map says what to try next " +
            "and moves on when you have done it; skip anything you already know. Its parts: the " +
            "basics, battles, sieges, joining a kingdom, the arena, horses, smithing, trade, your " +
            "clan, quests and family. You can start it later from the Escape menu or the start " +
            "screen.", _label);
        float y = r.y + 132f + bodyH + 26f;
        if (IconButton(new Rect(r.x + 40f, y, 180f, 46f), UiIcon.Check,
            "Yes", "Choose the parts you want.", true, true))
        {
            // The chooser also clears the prompt flag, so Yes swaps one dialog for the other.
            OpenTutorialChooser();
        }
        if (IconButton(new Rect(r.x + 236f, y, 180f, 46f), UiIcon.Close,
            "No", "Not now. The Escape menu has it whenever you want it.", true))
        {
            _tutorialPromptOpen = false;
            Announce("No tutorial. You can start it any time from the Escape menu.");
        }
        if (IconButton(new Rect(r.x + 432f, y, 208f, 46f), UiIcon.Stop, "No, never ask",
            "Don't ask again for new campaigns (Tutorial → NeverAsk in the plugin settings). " +
            "It stays in the Escape menu.",
            true))
        {
            _tutorialPromptOpen = false;
            // Sets the never-ask entry that TutorialTick reads before offering the prompt.
            _p.CfgTutorialNeverAsk.Value = true;
            Announce("You won't be asked again. The tutorial stays in the Escape menu and on the start screen.");
        }
        PanelFooter(r);
    }
    // The chapter choice, over the map: in a fresh campaign it starts the lesson
    // with the chosen parts; inside one, Begin starts it with them in that
    // campaign, and the Cancel button stays the way out without changing anything.
    internal void DrawTutorialChooser(float w, float h)
    {
        // mid is true in a loaded campaign on the map; otherwise the chooser works as the start
        // screen's launcher.
        var chapters = Campaign.TutorialChapters;
        bool mid = Screen == UiScreen.Map && C != null;
        const int columns = 2, rowH = 70;
        Dim(w, h);
        // Height is 128 for the heading, one 70 row per pair of chapters, and 112 for the footer,
        // capped at h - 40; for example 11 chapters give 6 rows, 420, and a 660 panel.
        Rect r = Center(w, h, 860f, Mathf.Min(h - 40f,
            128f + Mathf.Ceil(chapters.Count / (float)columns) * rowH + 112f));
        Document(r, PaperKind.Missive);
        PanelHeading(r, "Tutorial", "Choose the parts",
            mid ? "They run in this campaign, in this order. Skip any step you know already."
                : "Start a new campaign with them, or carry on your latest one.");
        // One toggle row per chapter; a part you've finished (mid-campaign) is
        // marked done so you can see where you stand at a glance.
        float left = r.x + 32f, top = r.y + 128f;
        // Two columns share the width left after the 32 margins on each side and one 12 gap.
        float colW = (r.width - 64f - 12f) / columns;
        for (int i = 0; i < chapters.Count; i++)
        {
            TutorialChapterDef chapter = chapters[i];
            // Even indexes go left and odd ones right; for example i = 5 lands in column 1, row 2.
            Rect cell = new(left + (i % columns) * (colW + 12f), top + (i / columns) * rowH,
                            colW, rowH - 8f);
            bool picked = _tutorialPicks.Contains(chapter.Id);
            // Done marks appear only mid-campaign, where the running tutorial's record exists.
            bool done = mid && C.State.Tutorial?.Done?.Contains(chapter.Id) == true;
            Surface(cell, picked);
            // Vermilion edge for a chapter left in.
            if (picked) Fill(new(cell.x + 2f, cell.y + 6f, 4f, cell.height - 12f), UiSkin.Vermilion);
            bool over = GUI.enabled && cell.Contains(Event.current.mousePosition);
            // An invisible button over the whole cell carries the tooltip and toggles the pick; it
            // is drawn before the icon and labels so they appear on top of it.
            if (GUI.Button(cell, new GUIContent("", chapter.Summary
                + (done ? "\nYou have done this part." : "")
                + (picked ? "\nClick to leave it out." : "\nClick to choose it.")), GUIStyle.none))
            {
                PlayUi(UiSound.Click);
                if (picked) _tutorialPicks.Remove(chapter.Id);
                else _tutorialPicks.Add(chapter.Id);
            }
            // A picked chapter shows a check instead of its own icon, and hovering highlights it
            // the same way picking does.
            Icon(new(cell.x + 16f, cell.y + 19f, 24f, 24f), picked ? UiIcon.Check : ChapterIcon(chapter),
                 picked || over ? UiSkin.Vermilion : Muted);
            float tx = cell.x + 54f, tw = cell.width - 66f;
            // Names and summaries are cut to one line with an ellipsis, using no-wrap copies of
            // the styles created once and reused.
            GUI.Label(new Rect(tx, cell.y + 8f, tw, 24f),
                      FitLine((i + 1) + ". " + chapter.Name + (done ? " (done)" : ""),
                              _tutorialLine ?? (_tutorialLine = NoWrap(_label)), tw),
                      _tutorialLine);
            GUI.Label(new Rect(tx, cell.y + 34f, tw, 22f),
                      FitLine(chapter.Summary, _tutorialSmallLine ?? (_tutorialSmallLine = NoWrap(_small)), tw),
                      _tutorialSmallLine);
        }
        float fy = r.yMax - 78f;
        // All adds every chapter id; None empties the set.
        if (IconButton(new Rect(r.x + 32f, fy, 104f, 44f), UiIcon.Plus, "All", "Choose every part.", true))
            foreach (TutorialChapterDef chapter in chapters) _tutorialPicks.Add(chapter.Id);
        if (IconButton(new Rect(r.x + 144f, fy, 104f, 44f), UiIcon.Minus, "None", "Clear the choice."))
            _tutorialPicks.Clear();
        // The chosen ids are put in the catalogue's chapter order, not click order, and ids not in
        // the catalogue are dropped.
        List<string> picks = chapters.Where(c => _tutorialPicks.Contains(c.Id))
                                     .Select(c => c.Id).ToList();
        bool any = picks.Count > 0;
        if (mid)
        {
            // The tooltip names the first chosen chapter; First runs only when at least one is
            // picked, so it cannot throw on an empty choice.
            if (IconButton(new Rect(r.xMax - 420f, fy, 200f, 44f), UiIcon.Play, "Begin",
                any ? "Start with " + Campaign.TutorialChapters
                                            .First(c => c.Id == picks[0]).Name.ToLowerInvariant() + "."
                    : "Choose at least one part.", any, true))
            {
                // The chooser closes and the done timer resets whether or not the start succeeds;
                // a failure is only announced.
                CommandResult started = C.StartTutorial(picks);
                _tutorialChooserOpen = false;
                _tutorialDoneSeen = -1f;
                if (!started.Ok) Announce(started.Message);
            }
        }
        else
        {
            // Carry on the latest campaign with the tutorial, or start a new one,
            // which runs the lesson once the player's on the map.
            SaveInfo latest = PanelsPanel.SaveList().FirstOrDefault(s => s.Readable);
            // Takes the first readable entry of the save list; the button is disabled with no
            // chapters picked or no readable save.
            if (IconButton(new Rect(r.x + 260f, fy, 172f, 44f), UiIcon.Load, "Latest save",
                latest == null ? "No saved campaign yet." : "Carry on " + latest.Header.PlayerName + "'s campaign with the tutorial.",
                any && latest != null))
            {
                // Set before loading so TutorialTick starts the chapters once the loaded campaign
                // reaches the map, and cleared again if the load fails.
                PendingTutorialChapters = picks;
                _tutorialChooserOpen = false;
                if (!_p.LoadCampaign(latest.Slot)) PendingTutorialChapters = null;
            }
            if (IconButton(new Rect(r.xMax - 420f, fy, 200f, 44f), UiIcon.Plus, "New campaign",
                "Make a character and begin; the tutorial starts once you reach the map.", any, true))
            {
                // The chapters wait in PendingTutorialChapters through character creation and the
                // intro; TutorialTick starts them, and they also stop it from offering the prompt.
                _tutorialChooserOpen = false;
                OpenNewCharacterCreator();
                PendingTutorialChapters = picks;
            }
        }
        // Cancel and Escape close the chooser without changing the picks or any running tutorial.
        if (IconButton(new Rect(r.xMax - 212f, fy, 180f, 44f), UiIcon.Close, "Cancel",
            "Back. [Esc]", true))
            _tutorialChooserOpen = false;
        Event ev = Event.current;
        if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape)
        { _tutorialChooserOpen = false; ev.Use(); }
    }
    /// <summary>
    /// Copies the style, then turns off wrapping and clips overflow, so a label stays on one line.
    /// </summary>
    internal static GUIStyle NoWrap(GUIStyle style)
        => new GUIStyle(style) { wordWrap = false, clipping = TextClipping.Clip };
    // The longest prefix of text that fits a no-wrap label's width, with an
    // ellipsis, cached per (style size, width, text): the tutorial card must
    // read as one line at every column width, and measuring each frame would
    // be the cost; memoised, it's done once per string.
    internal string FitLine(string text, GUIStyle style, float width)
    {
        // Null becomes empty; the key joins font size, width truncated to an integer and text, for
        // example "14|362|Buy a horse", so fractional widths share one entry.
        text ??= "";
        string key = style.fontSize + "|" + (int)width + "|" + text;
        if (_fitLines.TryGetValue(key, out string cached)) return cached;
        return _fitLines[key] = FitLineNow(text, style, width);
    }
    /// <summary>
    /// Returns the text unchanged when it fits; otherwise it searches for the longest prefix that
    /// fits with an ellipsis.
    /// </summary>
    private static string FitLineNow(string text, GUIStyle style, float width)
    {
        if (style.CalcSize(new GUIContent(text)).x <= width) return text;
        // lo is the longest length known to fit (0 at the start), hi the longest still possible.
        int lo = 0, hi = text.Length;
        while (lo < hi)
        {
            // Rounding mid up keeps lo = mid moving, so the loop ends; for a 40-character text the
            // first tries are 20, then 30 if 20 fits.
            int mid = (lo + hi + 1) / 2;
            if (style.CalcSize(new GUIContent(text[..mid].TrimEnd(' ', ',') + "…")).x <= width) lo = mid;
            else hi = mid - 1;
        }
        // Trailing spaces and commas are cut before the ellipsis; if no prefix fits, the result is
        // the ellipsis alone.
        return text[..lo].TrimEnd(' ', ',') + "…";
    }
    // The tutorial's card: the current chapter's step, the ticked chapters, and
    // how it moves on ("next" to skip what's known, or "show me" marking the
    // thing to do). Stays across screens (the lessons watch what opens); close
    // button ends the tutorial, this campaign's other lessons with it. The "Parts"
    // button reopens the chapter choice over the map (already-done parts aren't
    // offered again).
    internal void DrawTutorialCard(float w, float h)
    {
        // Reset on every call, so the card only catches the pointer in frames where it is drawn
        // and can be clicked.
        _tutorialCardRect = default;
        if (C == null || !C.TutorialActive || TutorialDialogOpen) return;
        TutorialView v = C.TutorialView();
        // Nothing is drawn for an inactive view or a step with an empty title.
        if (!v.Active || v.Title.Length == 0) return;
        TutorialChapterDef chapter = Campaign.TutorialChapters
            .FirstOrDefault(c => c.Id == v.ChapterId);
        // The settlement menu blocks the card when the side space (w - 1100) / 2 is under 400; w =
        // 1920 leaves 410 and the card shows, while w = 1800 leaves 350 and it shrinks.
        bool blocked = ModalOpenBesidesSettlement() || (SettlementMenuOpen && (w - 1100f) / 2f < 400f);
        // Minimised, or with a dialog or the settlement menu leaving no room: a
        // slim chapter marker tucked at the corner instead of the big card.
        float compactY = _mapRect.y + (C.TrackedQuest != null ? 150 : 80);
        // The compact marker sits lower when a tracked quest is shown, at 150 instead of 80 below
        // the map's top edge.
        if (v.Minimised || blocked)
        {
            // Blocked, the marker goes to the bottom-left with no button and leaves the card rect
            // unset; minimised, it sits on the map with a button to expand it again.
            Rect com = blocked
                ? new Rect(VillageMarkerZoom, h - 58f, 440f, 44f)
                : new Rect(_mapRect.x + VillageMarkerZoom, compactY, 380f, 44f);
            Document(com, PaperKind.Note);
            Icon(new(com.x + 12f, com.y + 11f, 22f, 22f), v.Done ? UiIcon.Check : ChapterIcon(chapter), v.Done ? Brass : Muted);
            // One line holds the title, plus the hint while the step is not done, and the tooltip
            // carries the full step text.
            string label = (v.Done ? "Done: " : "") + v.Title + (v.Hint.Length > 0 && !v.Done ? " · " + v.Hint : "");
            GUIStyle small = _tutorialSmallLine ?? (_tutorialSmallLine = NoWrap(_small));
            float labelW = com.width - (blocked ? 52 : 88);
            GUI.Label(new Rect(com.x + 40f, com.y + 11f, labelW, 24f),
                      new GUIContent(FitLine(label, small, labelW), v.Text), small);
            if (!blocked)
            {
                _tutorialCardRect = com;
                if (IconButton(new(com.xMax - 42f, com.y + 7f, 32f, 30f), UiIcon.Plus, "", "Show the tutorial card."))
                    C.SetTutorialMinimised(false);
            }
            return;
        }
        // Tall enough for the practice and parts buttons beneath the hint.
        float bodyH = _small.CalcHeight(new GUIContent(v.Text), 388f);
        // The hint line is measured at 362, the width of its label beside the icon, and takes at
        // least 24 plus a 6 gap; an empty hint takes no room.
        string actText = v.Done ? "Done!" : v.Hint;
        float actH = actText.Length > 0 ? Mathf.Max(24f, _italic.CalcHeight(new GUIContent(actText), 362f)) + 6f : 0f;
        // The height adds the 116 header, the body, the hint and 44 for the button row; the body
        // is measured at 388, the width of its label.
        Rect rect = new(_mapRect.x + VillageMarkerZoom, compactY, 420f, 116f + bodyH + actH + 44f);
        // A card that would come within 120 of the map's bottom is moved up, but never above 60
        // below the map's top.
        if (rect.yMax > _mapRect.yMax - 120f)
            rect.y = Mathf.Max(_mapRect.y + 60f, _mapRect.yMax - 120f - rect.height);
        _tutorialCardRect = rect;
        Document(rect, PaperKind.Note);
        Icon(new(rect.x + VillageMarkerZoom, rect.y + VillageMarkerZoom, 22f, 22f), ChapterIcon(chapter), Brass);
        GUIStyle smallLine = _tutorialSmallLine ?? (_tutorialSmallLine = NoWrap(_small));
        GUI.Label(new Rect(rect.x + 42f, rect.y + 12f, rect.width - 130f, 24f),
                  FitLine(v.ChapterName + " · step " + v.StepNumber + " of " + v.StepCount
                          + (v.ChapterCount > 1 ? " · part " + v.ChapterNumber + " of " + v.ChapterCount : ""),
                          smallLine, rect.width - 130f), smallLine);
        // Drawing stops once the card has been minimised or closed, so none of it uses the old
        // view.
        if (IconButton(new Rect(rect.xMax - 80f, rect.y + 8f, 32f, 30f), UiIcon.Minus, "", "Make the card small."))
        { C.SetTutorialMinimised(true); return; }
        if (IconButton(new Rect(rect.xMax - 44f, rect.y + 8f, 32f, 30f), UiIcon.Close, "",
            "Close the tutorial. Start it again from the Escape menu."))
        { C.StopTutorial(); Announce("Tutorial closed. The Escape menu can start it again."); return; }
        float y = rect.y + 44f;
        GUI.Label(new Rect(rect.x + 16f, y, rect.width - 32f, 30f),
                  FitLine(v.Title, _tutorialHeadingLine ?? (_tutorialHeadingLine = NoWrap(_heading)),
                          rect.width - 32f), _tutorialHeadingLine);
        y += 34f;
        GUI.Label(new Rect(rect.x + 16f, y, rect.width - 32f, bodyH), v.Text, _small);
        y += bodyH + 6f;
        if (actH > 0f)
        {
            Icon(new(rect.x + 16f, y + 3f, 20f, 20f), v.Done ? UiIcon.Check : UiIcon.Forward, v.Done ? Brass : Rubric);
            GUI.Label(new Rect(rect.x + 42f, y, rect.width - 58f, actH - 6f), actText, _italic);
            y += actH;
        }
        // The row's buttons sit along the card's bottom.
        y = rect.yMax - 52f;
        // The button row is anchored 52 above the card's bottom, whatever height the text took.
        float bx = rect.x + VillageMarkerZoom;
        // Back: the step before; the first chapter's first step has nothing
        // behind it, so it's greyed.
        bool atFirst = v.ChapterNumber <= 1 && !(v.StepNumber > 1);
        // Back is disabled only on step 1 of chapter 1, the one step with nothing before it.
        if (IconButton(new Rect(bx, y, 40f, 36f), UiIcon.Back, "", "The step before.", !atFirst))
        { C.TutorialBack(); _tutorialDoneSeen = -1f; }
        bx += 46f;
        bool lastStep = v.StepNumber >= v.StepCount;
        // The label reads Next once the step is manual or done, and Skip otherwise.
        if (IconButton(new Rect(bx, y, 88f, 36f), UiIcon.Forward,
            v.Manual || v.Done ? "Next" : "Skip",
            v.Manual ? "On to the next step." + (lastStep ? " (The end of this part.)" : "")
                     : "Skip this step; you can come back to it.",
            true, v.Manual || v.Done))
        {
            // Drawing stops after moving on, since the view just read is out of date and the
            // tutorial may have ended.
            C.TutorialNext();
            _tutorialDoneSeen = -1f;
            if (!C.TutorialActive)
                Announce("Tutorial finished. Start it again, or choose other parts, from the Escape menu.");
            return;
        }
        bx += 94f;
        if (v.Practice.Length > 0)
        {
            // Practice is possible only with the TABS database and the developer scene ready and
            // no battle in progress; otherwise the button is disabled.
            bool ready = TabsAdapter.DatabaseReady && _p.DeveloperSceneReady && _p.ActiveBattle == null;
            string label = v.Practice == "siege" ? "Practice siege" : "Practice fight";
            if (IconButton(new Rect(bx, y, 144f, 36f), v.Practice == "siege" ? UiIcon.Swords : UiIcon.War, label,
                ready ? "A throwaway fight; your campaign is set aside, unchanged, until it's over."
                      : "TABS is still loading; try again in a moment.",
                ready, true))
            {
                // On a failed start the plugin's notice is announced, if there is one.
                if (!_p.StartPractice(v.Practice) && !string.IsNullOrEmpty(_p.Notice)) Announce(_p.Notice);
                return;
            }
            bx += 176f;
        }
        else if (v.TargetId.Length > 0)
        {
            // Show me names the target settlement when it can be found, and centres the map on it.
            if (IconButton(new Rect(bx, y, 140f, 36f), UiIcon.Map, "Show me",
                "Centre the map on " + (C.State.Settlements.Get(v.TargetId)?.Name ?? "it") +
                ". Right-click it to go there.", true))
                Focus(v.TargetId);
            bx += 146f;
        }
        // Parts reopens the chooser, which loads the running tutorial's remaining chapters as the
        // picks.
        if (IconButton(new Rect(rect.xMax - 106f, y, 92f, 36f), UiIcon.Book, "Parts",
            "Choose other parts, or skip this one.", true))
            OpenTutorialChooser();
        // The target marker is drawn only on repaint events, once per frame rather than on every
        // layout or input pass.
        if (v.TargetId.Length > 0 && Event.current.type == EventType.Repaint)
            DrawTutorialTargetMarker(v.TargetId);
    }
}
