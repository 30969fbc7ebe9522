/*
 * Gives the campaign screen one entry point for its feature views. Almost every member passes its
 * call and arguments unchanged to a panel object, which holds that view's drawing and state. The
 * tutorial flow is the one part implemented here. TutorialTick runs each frame and may raise the
 * tutorial prompt once after the intro. It then starts any chapters queued in
 * PendingTutorialChapters and reports open panels as tutorial signals. At most every quarter
 * second it advances progress, and once a step has stayed done for 1.8 seconds it lets the
 * tutorial move on or end.
 */
using System;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using UnityEngine;
using AssetBlueprint = Landfall.TABS.Assets.Blueprint;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Story;
using TabsBannerlord.Core.Persistence;
namespace TabsBannerlord.Plugin
{
    // Feature panels: the prisoner ransom UI, the village recovery UI, the realm panel and the
    // event/story overlay.
    internal sealed partial class CampaignUi
    {
        // ---- Prisoner ransom view ----------------------------------------------------------------
        internal void ResetPrisonerView()
        {
            // Only forwards; the prisoner ransom view keeps its own state in PrisonersPanel, so
            // resetting here clears nothing held by CampaignUi itself.
            PrisonersPanel.ResetPrisonerView();
        }

        internal void OpenPrisoners()
        {
            PrisonersPanel.OpenPrisoners();
        }

        internal void DrawPrisonerSummary(Rect r, Party party)
        {
            PrisonersPanel.DrawPrisonerSummary(r, party);
        }

        internal void DrawPrisonerRoster(Rect r, Party party)
        {
            PrisonersPanel.DrawPrisonerRoster(r, party);
        }

        /// <summary>
        /// Both HUD values are read live from RaidsPanel on every access, so callers always see the
        /// panel's current visibility and layout rect.
        /// </summary>
        internal bool RaidHudVisible
        {
            get { return RaidsPanel.RaidHudVisible; }
        }

        internal Rect RaidHudRect
        {
            get { return RaidsPanel.RaidHudRect; }
        }

        /// <summary>
        /// Being static, this needs no CampaignUi instance, and the minutes value reaches
        /// RaidsPanel exactly as given.
        /// </summary>
        internal static string RaidTime(long minutes)
        {
            return RaidsPanel.RaidTime(minutes);
        }

        internal string RaidStakes(Settlement settlement)
        {
            return RaidsPanel.RaidStakes(settlement);
        }

        internal void DrawRaidHud()
        {
            RaidsPanel.DrawRaidHud();
        }

        internal void DrawVillageRecoverySummary(Rect r, Settlement settlement, bool hostile)
        {
            RaidsPanel.DrawVillageRecoverySummary(r, settlement, hostile);
        }

        internal void DrawVillageRecovery(Rect r, Settlement settlement)
        {
            RaidsPanel.DrawVillageRecovery(r, settlement);
        }

        internal void ResetRealmView()
        {
            RealmPanel.ResetRealmView();
        }

        internal void OpenRealm()
        {
            RealmPanel.OpenRealm();
        }

        internal void DrawRealm(float w, float h)
        {
            RealmPanel.DrawRealm(w, h);
        }

        internal void PrepareReportView(BattleReport report)
        {
            RescuedTroopsPanel.PrepareReportView(report);
        }

        internal void DrawReportTabs(Rect r, BattleReport report)
        {
            RescuedTroopsPanel.DrawReportTabs(r, report);
        }

        internal void DrawReportSummary(Rect body, BattleReport report)
        {
            RescuedTroopsPanel.DrawReportSummary(body, report);
        }

        internal void DrawRescuedTroops(Rect body, BattleReport report)
        {
            RescuedTroopsPanel.DrawRescuedTroops(body, report);
        }

        internal void DrawSidePanel(float w, float h)
        {
            SelectionPanel.DrawSidePanel(w, h);
        }

        internal void NotifyCommand(CommandResult result)
        {
            SelectionPanel.NotifyCommand(result);
        }

        /// <summary>
        /// The ref y lets SelectionPanel move the caller's vertical layout cursor, so the caller's
        /// next row starts wherever the panel left y.
        /// </summary>
        internal void SelectionValue(float x, ref float y, float width, UiIcon icon, string value, string tooltip)
        {
            SelectionPanel.SelectionValue(x, ref y, width, icon, value, tooltip);
        }

        /// <summary>
        /// Static like RaidTime, so an icon can be picked from a settlement type without an
        /// instance.
        /// </summary>
        internal static UiIcon SelectionSettlementIcon(SettlementType type)
        {
            return SelectionPanel.SelectionSettlementIcon(type);
        }

        internal void DrawSettlementRecruitment(Rect r, Settlement s, Party party, bool owned, bool canManage)
        {
            SettlementDetailsPanel.DrawSettlementRecruitment(r, s, party, owned, canManage);
        }

        internal void DrawSettlementLocals(Rect r, Settlement s)
        {
            SettlementDetailsPanel.DrawSettlementLocals(r, s);
        }

        internal void DrawSettlementManagement(Rect r, Settlement s, Party party)
        {
            SettlementDetailsPanel.DrawSettlementManagement(r, s, party);
        }

        internal bool SettlementStatsOpen
        {
            get { return SettlementStatsPanel.SettlementStatsOpen; }
        }

        internal void DrawSettlementStatsPanel(float w, float h)
        {
            SettlementStatsPanel.DrawSettlementStatsPanel(w, h);
        }

        internal void DrawSettlementStats(Rect r, Settlement s)
        {
            SettlementStatsPanel.DrawSettlementStats(r, s);
        }

        /// <summary>
        /// The float from SettlementStatsPanel is returned to the caller unchanged.
        /// </summary>
        internal float DrawSelectionStats(Settlement s, float x, float y, float bw)
        {
            return SettlementStatsPanel.DrawSelectionStats(s, x, y, bw);
        }




        // ---- Sieges ---------------------------------------------------------------------------


        internal bool SiegeConfirmationOpen { get { return SiegesPanel.SiegeConfirmationOpen; } }
        /// <summary>
        /// Like the other siege flags, these are read from SiegesPanel on each access and never
        /// cached here.
        /// </summary>
        internal bool SiegeHudVisible { get { return SiegesPanel.SiegeHudVisible; } }
        internal Rect SiegeHudRect { get { return SiegesPanel.SiegeHudRect; } }
        internal void ResetSiegeView()
        {
            SiegesPanel.ResetSiegeView();
        }

        /// <summary>
        /// Returns SiegesPanel's own answer, so the caller learns whether that panel reported a
        /// dismissal.
        /// </summary>
        internal bool DismissSiegeConfirmation()
        {
            return SiegesPanel.DismissSiegeConfirmation();
        }

        internal string SiegeStakes(Settlement settlement)
        {
            return SiegesPanel.SiegeStakes(settlement);
        }

        internal void DrawSiegeMapMarker(Settlement settlement, Vector2 position, float settlementSize)
        {
            SiegesPanel.DrawSiegeMapMarker(settlement, position, settlementSize);
        }

        internal void DrawSiegeHud()
        {
            SiegesPanel.DrawSiegeHud();
        }

        internal void DrawSiegeConfirmation(float w, float h)
        {
            SiegesPanel.DrawSiegeConfirmation(w, h);
        }

        // ---- Siege works ----------------------------------------------------------------------

        internal bool SiegeWorksExpanded { get { return SiegeWorksPanel.SiegeWorksExpanded; } }

        internal void ResetSiegeWorksView()
        {
            SiegeWorksPanel.ResetSiegeWorksView();
        }

        internal void DrawSiegeWorks(Rect panel, SiegeState siege, int selectedSlot)
        {
            SiegeWorksPanel.DrawSiegeWorks(panel, siege, selectedSlot);
        }

        /// <summary>
        /// Takes double minutes, unlike RaidTime's long, so fractional work times pass through
        /// without truncation.
        /// </summary>
        internal static string SiegeWorkTime(double minutes)
        {
            return SiegeWorksPanel.SiegeWorkTime(minutes);
        }

        internal string SiegeAssaultPreparationHint(SiegeState siege)
        {
            return SiegeWorksPanel.SiegeAssaultPreparationHint(siege);
        }

        /// <summary>
        /// Smithing needs its own disposal and release calls because Dispose in this class forwards
        /// only to the theme panel.
        /// </summary>
        internal void DisposeWeaponPreview()
        {
            SmithingPanel.DisposeWeaponPreview();
        }

        internal void ReleaseIdleWeaponPreview()
        {
            SmithingPanel.ReleaseIdleWeaponPreview();
        }

        internal void ResetSmithyView()
        {
            SmithingPanel.ResetSmithyView();
        }

        internal void DrawSmithyPanel(float w, float h)
        {
            SmithingPanel.DrawSmithyPanel(w, h);
        }

        internal void DrawSmithWeaponModel(Rect view)
        {
            SmithingPanel.DrawSmithWeaponModel(view);
        }

        // ---- Horse stable --------------------------------------------------------------------

        internal void OpenStable(string heroId = "")
        {
            // The optional heroId, including its default, is forwarded untouched; StablePanel
            // decides what it selects.
            StablePanel.OpenStable(heroId);
        }

        internal void ResetStableView()
        {
            StablePanel.ResetStableView();
        }

        internal void DrawStablePanel(float w, float h)
        {
            StablePanel.DrawStablePanel(w, h);
        }
        internal bool StoryOpen { get { return StoryPanel.StoryOpen; } }

        internal void OpenStory(string kind, string id)
        {
            StoryPanel.OpenStory(kind, id);
        }

        internal void CloseStory()
        {
            StoryPanel.CloseStory();
        }

        internal void ShowPendingEvent()
        {
            StoryPanel.ShowPendingEvent();
        }

        internal void DrawStory(float w, float h)
        {
            StoryPanel.DrawStory(w, h);
        }

        /// <summary>
        /// Returns StoryPanel's result unchanged, so the caller can tell whether the story overlay
        /// took the dismissal.
        /// </summary>
        internal bool DismissStory()
        {
            return StoryPanel.DismissStory();
        }
        /// <summary>
        /// The theme colours are fetched from ThemePanel on every read, so any change in its values
        /// shows up at once.
        /// </summary>
        internal Color Paper { get { return ThemePanel.Paper; } }
        internal Color Muted { get { return ThemePanel.Muted; } }
        internal Color Brass { get { return ThemePanel.Brass; } }
        internal Color Ink { get { return ThemePanel.Ink; } }
        internal Color Edge { get { return ThemePanel.Edge; } }
        internal Color Rubric { get { return ThemePanel.Rubric; } }
        internal Color Loss { get { return ThemePanel.Loss; } }

        internal void InitializeTheme()
        {
            ThemePanel.InitializeTheme();
        }

        internal void OnWood()
        {
            ThemePanel.OnWood();
        }

        internal void OnPaper()
        {
            ThemePanel.OnPaper();
        }

        /// <summary>
        /// A null ribbon, the default, is passed through as null; ThemePanel decides how to draw
        /// without one.
        /// </summary>
        internal void Document(Rect r, PaperKind kind, Color? ribbon = null)
        {
            ThemePanel.Document(r, kind, ribbon);
        }

        internal void Board(Rect r, bool brackets = true)
        {
            ThemePanel.Board(r, brackets);
        }

        internal void Surface(Rect r, bool elevated = false)
        {
            ThemePanel.Surface(r, elevated);
        }

        internal void Divider(float x, float y, float width)
        {
            ThemePanel.Divider(x, y, width);
        }

        internal void Outline(Rect r, Color color, float weight)
        {
            ThemePanel.Outline(r, color, weight);
        }

        internal void SectionLabel(Rect r, string text)
        {
            ThemePanel.SectionLabel(r, text);
        }

        internal void DocTitle(Rect r, string title, UiIcon? icon = null, string tooltip = null, float lead = 48f)
        {
            ThemePanel.DocTitle(r, title, icon, tooltip, lead);
        }

        internal void Title(Rect r, string text, bool tight = false)
        {
            ThemePanel.Title(r, text, tight);
        }

        /// <summary>
        /// All four out values are set by ThemePanel and handed straight back to the caller.
        /// </summary>
        internal void TextExtent(Rect r, string text, GUIStyle style, out float x, out float width, out float top, out float baseline)
        {
            ThemePanel.TextExtent(r, text, style, out x, out width, out top, out baseline);
        }

        internal void PanelHeading(Rect r, string eyebrow, string title, string subtitle = null)
        {
            ThemePanel.PanelHeading(r, eyebrow, title, subtitle);
        }

        internal void PanelFooter(Rect r)
        {
            ThemePanel.PanelFooter(r);
        }

        internal void StatCard(Rect r, string label, string value, string detail = null)
        {
            ThemePanel.StatCard(r, label, value, detail);
        }

        internal void ViewBackdrop(Rect view)
        {
            ThemePanel.ViewBackdrop(view);
        }

        internal void DrawTooltip(float w, float h)
        {
            ThemePanel.DrawTooltip(w, h);
        }

        /// <summary>
        /// Only the theme panel is disposed here; the smithing preview is released through its own
        /// forwarders above.
        /// </summary>
        public void Dispose()
        {
            ThemePanel.Dispose();
        }

        // ----- Tournaments: the "Tournaments" panel + HUD banner ------------------------------


        internal bool TournamentPanelOpen { get { return TournamentsPanel.TournamentPanelOpen; } }

        /// <summary>Open the tournament panel.</summary>
        internal void OpenTournament()
        {
            TournamentsPanel.OpenTournament();
        }

        internal void CloseTournament()
        {
            TournamentsPanel.CloseTournament();
        }

        /// <summary>
        /// Static, so durations can be formatted from minutes without an instance.
        /// </summary>
        internal static string Days(long minutes)
        {
            return TournamentsPanel.Days(minutes);
        }

        internal void DrawTournamentPanel(float w, float h)
        {
            TournamentsPanel.DrawTournamentPanel(w, h);
        }

        internal void DrawTournamentHud(BattleSession b, float w, float h)
        {
            TournamentsPanel.DrawTournamentHud(b, w, h);
        }

        internal void DrawTownVisitButton(Rect panel, Settlement s)
        {
            TownVisitPanel.DrawTownVisitButton(panel, s);
        }

        internal void DrawTownVisitHud(BattleSession b, float w, float h)
        {
            TownVisitPanel.DrawTownVisitHud(b, w, h);
        }

        // ----- The tutorial -------------------------------------------------------------------

        internal bool TutorialDialogOpen { get { return _tutorialPromptOpen || _tutorialChooserOpen; } }
        /// <summary>
        /// A rect of zero or negative width counts as no card drawn, so the pointer is over the
        /// card only after it has been laid out with a positive width.
        /// </summary>
        internal bool TutorialCardOver(Vector2 pointer)
        {
            return _tutorialCardRect.width > 0f && _tutorialCardRect.Contains(pointer);
        }
        internal void OpenTutorialChooser()
        {
            // The prompt closes as the chooser opens, so TutorialDialogOpen stays true across the
            // switch.
            _tutorialPromptOpen = false;
            _tutorialChooserOpen = true;
            // Picks are preset from the running tutorial's chapters only when one is active with
            // at least one chapter; otherwise the earlier picks stay as they were.
            if (C != null && C.State.Tutorial != null && C.State.Tutorial.Active && C.State.Tutorial.Chapters.Count > 0)
            {
                _tutorialPicks.Clear();
                // Clearing first means the picks end up as exactly the active chapter list, in the
                // same order.
                foreach (string id in C.State.Tutorial.Chapters) _tutorialPicks.Add(id);
            }
        }

        private static UiIcon ChapterIcon(TutorialChapterDef chapter)
        {
            UiIcon icon;
            // A null chapter or an Icon the parse rejects falls back to Help. Enum.TryParse is
            // case-sensitive here and also takes numeric text, so "2" gives whatever value 2 is,
            // defined member or not.
            return chapter == null || !Enum.TryParse(chapter.Icon, out icon) ? UiIcon.Help : icon;
        }

        private void TutorialTick()
        {
            // The prompt is offered once after the intro, never over an intro card still on screen.
            if (C == null || _p.Intro != null || _p.IsDeveloperSiege) return;
            // The flag is cleared whether or not the prompt opens, so the question is considered
            // at most once per request.
            if (AskTutorialAfterIntro)
            {
                AskTutorialAfterIntro = false;
                // The prompt opens only if no chapters are already queued, the never-ask setting
                // is off, and no tutorial is running.
                if (PendingTutorialChapters == null && !_p.CfgTutorialNeverAsk.Value && !C.TutorialActive)
                    _tutorialPromptOpen = true;
            }
            if (PendingTutorialChapters != null)
            {
                var chosen = PendingTutorialChapters;
                // The queue is emptied before StartTutorial, so a failed start is announced once
                // rather than retried every frame.
                PendingTutorialChapters = null;
                CommandResult began = C.StartTutorial(chosen);
                if (!began.Ok) Announce(began.Message);
            }
            // -1 marks no finished step on screen; resetting it here means a later tutorial starts
            // its delay from scratch.
            if (!C.TutorialActive) { _tutorialDoneSeen = -1f; return; }

            // Read this frame's visible surface before checking progress.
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
            // Only tab 1 of the settlement menu signals "locals"; the other tabs send nothing.
            if (SettlementMenuOpen && _settlementTab == 1) C.TutorialSignal("locals");
            // Unscaled time keeps the checks running while the game's time scale is slowed or
            // paused.
            float now = Time.unscaledTime;
            if (now < _tutorialNextCheck) return;
            // Signals are still sent every frame, but progress is checked only every 0.25 s. A
            // check at 10.10 sets the next one for 10.35, and frames in between return here.
            _tutorialNextCheck = now + 0.25f;
            TutorialView tut = C.TutorialView();
            // While the current step is unfinished the delay is cleared. A successful update plays
            // the success sound and starts the delay at once, so a step that becomes done is held
            // for about 1.8 s from that moment.
            if (!tut.Done)
            {
                _tutorialDoneSeen = -1f;
                if (C.UpdateTutorial()) { PlayUi(UiSound.Success); _tutorialDoneSeen = now; }
                return;
            }
            // If the view is found done without a success this tick, the 1.8 s delay starts now
            // instead.
            if (_tutorialDoneSeen < 0f) _tutorialDoneSeen = now;
            // With success at 12.00 and checks every 0.25 s, the check at 13.75 gives 1.75, which
            // is not enough, and the one at 14.00 gives 2.00 and moves on.
            if (now - _tutorialDoneSeen > 1.8f)
            {
                _tutorialDoneSeen = -1f;
                // The second update moves past the finished step, and the timer is cleared first
                // so the next step waits its own full delay.
                C.UpdateTutorial();
                // Only the genuine end announces itself.
                if (!C.TutorialActive)
                    Announce("Tutorial finished. Start it again, or choose other parts, from the Escape menu.");
            }
        }
    }
}
