/*
 * Draws the sandbox map picker and the tutorial prompt, runs the per-tick tutorial logic, and
 * forwards many other UI calls to separate panel objects. The map picker edits one shared
 * `_sandboxOptions` object in place. Each pass it asks the preview to match those options and
 * renders the preview only on Repaint. Launching hands the same options object to
 * `_p.LaunchSandbox`. The tutorial code uses a one-shot flag (`AskTutorialAfterIntro`) and a
 * one-shot chapter list (`PendingTutorialChapters`), each consumed by `TutorialTick`, plus the
 * prompt and chooser flags that `DrawTutorialPrompt` and `OpenTutorialChooser` switch.
 */
namespace TabsBannerlord.Plugin;

using System;
using System.Collections.Generic;
using UnityEngine;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.SiegePresentation;

internal sealed partial class CampaignUi
{
	internal void DrawSandboxMaps(float w, float h)
	{
		// Escape is checked before anything is drawn. Consuming the event with `Use` keeps other
		// handlers from also acting on it. The exit path matches the Back button: drop the
		// preview, then leave the mode.
		var ev = Event.current;
		if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape)
		{
			ev.Use();
			DisposeSandboxPreview();
			_p.ExitMode();
			return;
		}

		TableBackdrop(w, h);
		// This is a reference to the stored options, not a copy, so every button below changes the
		// settings that persist between frames and that Play launches with.
		var options = _sandboxOptions;
		var panel = Center(w, h, 1240f, 780f);
		Document(panel, PaperKind.Charter, UiSkin.Lapis);
		PanelHeading(panel, "Bannerlord maps", "Play the mod's battlefields in TABS's sandbox",
			"Pick a map and how it looks. It opens in TABS's own sandbox: place units, set gold and start the battle as usual.");
		float x = panel.x + 32f, y = panel.y + 136f;
		SectionLabel(new Rect(x, y, 260f, 22f), "MAP");
		float colw = 260f;
		// Each `SandboxKinds` entry is a tuple of map kind, icon and tooltip. The entry is
		// highlighted when it matches the current kind.
		for (int i = 0; i < SandboxKinds.Length; i++)
		{
			var kind = SandboxKinds[i];
			if (TabButton(new Rect(x, y + 30f + i * 52f, colw, 44f), kind.Item2, SandboxMapOptions.Name(kind.Item1), kind.Item3, available: true, selected: options.Kind == kind.Item1))
				options.Kind = kind.Item1;
		}

		// The options column starts right of the 260-wide map list plus a 24 gap. For the
		// 1240-wide panel that gives ox = panel.x + 316 and ow = 1240 − 32 − 316 = 892.
		float ox = panel.x + 32f + colw + 24f;
		float ow = panel.xMax - 32f - ox;
		y = panel.y + 136f;
		var preview = new Rect(ox, y, ow, 270f);
		// The preview is created lazily and kept between frames. `Want` runs on every event so it
		// always has the latest options, while the costly `Render` waits for Repaint.
		_sandboxPreview ??= new SandboxMapPreview();
		_sandboxPreview.Want(options);
		if (ev.type == EventType.Repaint)
		{
			// The render target is sized in real pixels, so the rect is multiplied by `_scale`. At
			// a scale of 1.5 the 892×270 rect becomes 1338×405.
			_sandboxPreview.Render(Mathf.RoundToInt(preview.width * _scale), Mathf.RoundToInt(preview.height * _scale));
			// A 2-pixel dark frame is filled first, and the texture or fallback colour is drawn
			// over it, so only the border stays visible.
			Fill(new Rect(preview.x - 2f, preview.y - 2f, preview.width + 4f, preview.height + 4f), new Color(0.25f, 0.18f, 0.1f, 0.8f));
			if (_sandboxPreview.Texture != null)
				GUI.DrawTexture(preview, _sandboxPreview.Texture, ScaleMode.StretchToFill, alphaBlend: false);
			else
				Fill(preview, new Color(0.62f, 0.76f, 0.88f));
		}

		// An error message takes precedence over the drawing notice. The notice shows while a
		// render is pending or no texture exists yet.
		if (_sandboxPreview.Error.Length > 0)
			GUI.Label(new Rect(preview.x + 12f, preview.yMax - 30f, preview.width - 24f, 24f), _sandboxPreview.Error, _small);
		else if (_sandboxPreview.Pending || _sandboxPreview.Texture == null)
			GUI.Label(new Rect(preview.x + 12f, preview.yMax - 30f, preview.width - 24f, 24f), "Drawing the map…", _small);
		y = preview.yMax + 14f;

		SectionLabel(new Rect(ox, y, ow, 22f), "HOW IT LOOKS");
		// The width is split into five condition cells. With ow = 892 each cell is (892 − 32) / 5
		// = 172 wide, and 164 of that is drawn after the 8 gap.
		float ccol = (ow - 32f) / 5f;
		int cn = 0;
		// Each call returns the next cell to the right and advances `cn`. Callers reset `cn` to 0
		// and move `y` down 92 to start a new row.
		Rect ConditionCell()
		{
			return new Rect(ox + cn++ * ccol, y + 30f, ccol - 8f, 44f);
		}

		// A radio-style button: it is shown as selected when `current` equals `value`, and a click
		// writes `value` into `current`. Clicking the already selected choice changes nothing.
		void Choice<T>(UiIcon icon, string label, string tooltip, T value, ref T current)
		{
			if (TabButton(ConditionCell(), icon, label, tooltip, available: true, selected: EqualityComparer<T>.Default.Equals(current, value)))
				current = value;
		}

		// Returns the flipped state when clicked and the unchanged state otherwise, so callers
		// assign the result straight back.
		bool Toggle(UiIcon icon, string label, string tooltip, bool on)
		{
			return TabButton(ConditionCell(), icon, label, tooltip, available: true, selected: on) ? !on : on;
		}

		// The walls, houses and snow row applies to every kind except the open field. Timber is a
		// bool chosen by the two radio buttons, not a toggle.
		if (options.Kind != SandboxMapKind.Field)
		{
			Choice(UiIcon.Castle, "Stone", "Stone walls and houses, as in most realms.", false, ref options.Timber);
			Choice(UiIcon.Village, "Log fort", "Timber palisades and log houses, as in the northern realms.", true, ref options.Timber);
			options.Snow = Toggle(UiIcon.Moon, "Winter", "Snow on the ground and roofs.", options.Snow);
			if (options.Kind == SandboxMapKind.Settlement)
			{
				Choice(UiIcon.Siege, "Working siege", "Troops climb the ladders and towers, and the ram batters the gate down. Blue attacks.", true, ref options.WorkingSiege);
				Choice(UiIcon.Castle, "Scenery only", "The walls, ladders, towers and ram are just scenery: troops find their way through breaches (and the gate is shut).", false, ref options.WorkingSiege);
			}
			else if (TabButton(ConditionCell(), UiIcon.Play, "New layout", "Lay the streets and houses out afresh.", available: true, selected: false))
				options.Seed = options.Seed * 7919 + 13 & 0x7FFF;
		}

		// Settlements get a second row for breaches, towers, ram and artillery.
		if (options.Kind == SandboxMapKind.Settlement)
		{
			cn = 0;
			y += 92f;
			options.LeftBreach = Toggle(UiIcon.Warning, "West breach", "The western wall is broken through.", options.LeftBreach);
			options.RightBreach = Toggle(UiIcon.Warning, "East breach", "The eastern wall is broken through.", options.RightBreach);
			options.LeftTower = Toggle(UiIcon.SiegeTower, "West tower", "A siege tower against the western wall (not where it's breached).", options.LeftTower);
			options.RightTower = Toggle(UiIcon.SiegeTower, "East tower", "A siege tower against the eastern wall (not where it's breached).", options.RightTower);
			options.Ram = Toggle(UiIcon.BatteringRam, "Ram", "A battering ram at the gate.", options.Ram);
			options.Artillery = Toggle(UiIcon.Trebuchet, "Artillery", "A catapult, two ballistas and a trebuchet in the siege camp (scenery).", options.Artillery);
		}

		if (options.Kind == SandboxMapKind.Field)
		{
			// The ground buttons write a `FieldGround` value, and the feature toggles that follow
			// keep filling cells on the same row.
			Choice(UiIcon.Village, "Grass", "Green country.", TabsBannerlord.SiegePresentation.FieldGround.Grass, ref options.Ground);
			Choice(UiIcon.Moon, "Snow", "Snowfields.", TabsBannerlord.SiegePresentation.FieldGround.Snow, ref options.Ground);
			Choice(UiIcon.Sun, "Sand", "Dry, sandy country.", TabsBannerlord.SiegePresentation.FieldGround.Sand, ref options.Ground);
			Choice(UiIcon.GoodFish, "Swamp", "Wet marshland.", TabsBannerlord.SiegePresentation.FieldGround.Swamp, ref options.Ground);
			Choice(UiIcon.Skull, "Ash", "Burnt, ashen ground.", TabsBannerlord.SiegePresentation.FieldGround.Ash, ref options.Ground);
			options.Hill = Toggle(UiIcon.Map, "Hill", "A hill on one flank.", options.Hill);
			options.River = Toggle(UiIcon.GoodFish, "River", "A river across the field, with a bridge.", options.River);
			options.Village = Toggle(UiIcon.Village, "Village", "A village on the field.", options.Village);
			options.Ruins = Toggle(UiIcon.Ruins, "Ruins", "Old ruins on the field.", options.Ruins);
			options.Camp = Toggle(UiIcon.Flag, "Camp", "An army's camp of tents.", options.Camp);
			// Flavor is presented as a single toggle: on means Autumn, and turning it off sets
			// Spring whatever the flavor was before.
			bool autumn = options.Flavor == TabsBannerlord.SiegePresentation.FieldFlavor.Autumn;
			options.Flavor = Toggle(UiIcon.GoodGrapes, "Autumn", "Autumn woods.", autumn)
				? TabsBannerlord.SiegePresentation.FieldFlavor.Autumn
				: TabsBannerlord.SiegePresentation.FieldFlavor.Spring;
			if (TabButton(ConditionCell(), UiIcon.Play, "New layout", "Lay the woods, rocks and features out afresh.", available: true, selected: false))
				options.Seed = options.Seed * 7919 + 13 & 0x7FFF;
		}

		// The time-of-day row applies only to settlements and fields. Hour is stored as a clock
		// hour, here 12, 19 or 23.
		if (options.Kind == SandboxMapKind.Settlement || options.Kind == SandboxMapKind.Field)
		{
			cn = 0;
			y += 92f;
			Choice(UiIcon.Sun, "Day", "Noon light.", 12, ref options.Hour);
			Choice(UiIcon.Clock, "Dusk", "Evening light, torches lit.", 19, ref options.Hour);
			Choice(UiIcon.Moon, "Night", "Night, torches lit.", 23, ref options.Hour);
			// Two cells are reserved, and the visibility slider is drawn across both of them, from
			// the first cell's left edge to the second cell's right edge.
			Rect visibilityLabel = ConditionCell(), visibilitySlider = ConditionCell();
			if (options.Hour != DeveloperSkipStepsPerFrame)
				NightVisibilitySlider(new Rect(visibilityLabel.x + 6f, visibilityLabel.y + 2f, visibilitySlider.xMax - visibilityLabel.x - 12f, visibilityLabel.height - 4f));
		}

		// The placement note is built from the current kind and siege mode. Settlements add how
		// the walls are crossed, and every other kind just ends the sentence.
		string summary = "Blue places at the south, red at the north. Troops find their way round walls and houses";
		summary += options.Kind == SandboxMapKind.Settlement
			? options.WorkingSiege ? "; blue climbs the ladders and towers and the ram breaks the gate." : ", through breaches only."
			: ".";
		GUI.Label(new Rect(ox, panel.yMax - 128f, ow, 26f), summary, _small);
		// A null notice from the plugin is shown as an empty string.
		PanelFeedback(new Rect(panel.x + 32f, panel.yMax - 100f, panel.width - 64f, 30f), _p.Notice ?? "");
		PanelFooter(panel);
		if (IconButton(new Rect(panel.x + 24f, panel.yMax - 64f, 200f, 44f), UiIcon.Back, "Back to TABS", "Back to TABS's main menu. [Escape]", true, false))
		{
			DisposeSandboxPreview();
			_p.ExitMode();
			return;
		}

		// Play passes the options object itself to the plugin. The preview is not disposed here,
		// so the picker keeps its state.
		if (IconButton(new Rect(panel.xMax - 24f - 280f, panel.yMax - 64f, 280f, 44f), UiIcon.Play, "Play in sandbox", "Open " + options.Label + " in TABS's sandbox.", true, true))
			_p.LaunchSandbox(options);
	}

	/// <summary>
	/// The members from here down to the theme colours forward to separate panel objects and carry
	/// no logic of their own. `CampaignUi` is the single surface other code calls.
	/// </summary>
	internal void DrawSidePanel(float w, float h)
	{
		SelectionPanel.DrawSidePanel(w, h);
	}

	internal void NotifyCommand(CommandResult result) { SelectionPanel.NotifyCommand(result); }

	internal void SelectionValue(float x, ref float y, float width, UiIcon icon, string value, string tooltip) { SelectionPanel.SelectionValue(x, ref y, width, icon, value, tooltip); }

	internal static UiIcon SelectionSettlementIcon(SettlementType type) { return TabsBannerlord.Plugin.SelectionPanel.SelectionSettlementIcon(type); }

	internal void DrawSettlementRecruitment(Rect r, Settlement s, Party party, bool owned, bool canManage) { SettlementDetailsPanel.DrawSettlementRecruitment(r, s, party, owned, canManage); }

	internal void DrawSettlementLocals(Rect r, Settlement s) { SettlementDetailsPanel.DrawSettlementLocals(r, s); }

	internal void DrawSettlementManagement(Rect r, Settlement s, Party party) { SettlementDetailsPanel.DrawSettlementManagement(r, s, party); }

	internal bool SettlementStatsOpen => SettlementStatsPanel.SettlementStatsOpen;

	internal void DrawSettlementStatsPanel(float w, float h) { SettlementStatsPanel.DrawSettlementStatsPanel(w, h); }

	internal void DrawSettlementStats(Rect r, Settlement s) { SettlementStatsPanel.DrawSettlementStats(r, s); }

	internal float DrawSelectionStats(Settlement s, float x, float y, float bw) { return SettlementStatsPanel.DrawSelectionStats(s, x, y, bw); }

	internal bool SiegeWorksExpanded => SiegeWorksPanel.SiegeWorksExpanded;

	internal void ResetSiegeWorksView() { SiegeWorksPanel.ResetSiegeWorksView(); }

	internal void DrawSiegeWorks(Rect panel, SiegeState siege, int selectedSlot) { SiegeWorksPanel.DrawSiegeWorks(panel, siege, selectedSlot); }

	internal static string SiegeWorkTime(double minutes) { return TabsBannerlord.Plugin.SiegeWorksPanel.SiegeWorkTime(minutes); }

	internal string SiegeAssaultPreparationHint(SiegeState siege) { return SiegeWorksPanel.SiegeAssaultPreparationHint(siege); }

	internal bool SiegeConfirmationOpen => SiegesPanel.SiegeConfirmationOpen;

	internal bool SiegeHudVisible => SiegesPanel.SiegeHudVisible;

	internal Rect SiegeHudRect => SiegesPanel.SiegeHudRect;

	internal void ResetSiegeView() { SiegesPanel.ResetSiegeView(); }

	internal bool DismissSiegeConfirmation() { return SiegesPanel.DismissSiegeConfirmation(); }

	internal string SiegeStakes(Settlement settlement) { return SiegesPanel.SiegeStakes(settlement); }

	internal void DrawSiegeMapMarker(Settlement settlement, Vector2 position, float settlementSize) { SiegesPanel.DrawSiegeMapMarker(settlement, position, settlementSize); }

	internal void DrawSiegeHud() { SiegesPanel.DrawSiegeHud(); }

	internal void DrawSiegeConfirmation(float w, float h) { SiegesPanel.DrawSiegeConfirmation(w, h); }

	/// <summary>
	/// Disposal is delegated only to `ThemePanel`. The sandbox and weapon previews are released
	/// through their own methods.
	/// </summary>
	public void Dispose() { ThemePanel.Dispose(); }

	internal void DisposeWeaponPreview() { SmithingPanel.DisposeWeaponPreview(); }

	internal void ReleaseIdleWeaponPreview() { SmithingPanel.ReleaseIdleWeaponPreview(); }

	internal void ResetSmithyView() { SmithingPanel.ResetSmithyView(); }

	internal void DrawSmithyPanel(float w, float h) { SmithingPanel.DrawSmithyPanel(w, h); }

	internal void DrawSmithWeaponModel(Rect view) { SmithingPanel.DrawSmithWeaponModel(view); }

	internal void OpenStable(string heroId = "") { StablePanel.OpenStable(heroId); }

	internal void ResetStableView() { StablePanel.ResetStableView(); }

	internal void DrawStablePanel(float w, float h) { StablePanel.DrawStablePanel(w, h); }

	/// <summary>
	/// The theme colours are read through from `ThemePanel` on each access.
	/// </summary>
	internal UnityEngine.Color Paper => ThemePanel.Paper;
	internal UnityEngine.Color Muted => ThemePanel.Muted;
	internal UnityEngine.Color Brass => ThemePanel.Brass;
	internal UnityEngine.Color Ink => ThemePanel.Ink;
	internal UnityEngine.Color Edge => ThemePanel.Edge;
	internal UnityEngine.Color Rubric => ThemePanel.Rubric;
	internal UnityEngine.Color Loss => ThemePanel.Loss;

	internal void InitializeTheme() { ThemePanel.InitializeTheme(); }

	internal void OnWood() { ThemePanel.OnWood(); }

	internal void OnPaper() { ThemePanel.OnPaper(); }

	internal void Document(Rect r, PaperKind kind, Color? ribbon = null) { ThemePanel.Document(r, kind, ribbon); }

	internal void Board(Rect r, bool brackets = true) { ThemePanel.Board(r, brackets); }

	internal void Surface(Rect r, bool elevated = false) { ThemePanel.Surface(r, elevated); }

	internal void Divider(float x, float y, float width) { ThemePanel.Divider(x, y, width); }

	internal void Outline(Rect r, Color color, float weight) { ThemePanel.Outline(r, color, weight); }

	internal void SectionLabel(Rect r, string text) { ThemePanel.SectionLabel(r, text); }

	internal void DocTitle(Rect r, string title, UiIcon? icon = null, string tooltip = null, float lead = 48f) { ThemePanel.DocTitle(r, title, icon, tooltip, lead); }

	internal void Title(Rect r, string text, bool tight = false) { ThemePanel.Title(r, text, tight); }

	internal void TextExtent(Rect r, string text, GUIStyle style, out float x, out float width, out float top, out float baseline) { ThemePanel.TextExtent(r, text, style, out x, out width, out top, out baseline); }

	internal void PanelHeading(Rect r, string eyebrow, string title, string subtitle = null) { ThemePanel.PanelHeading(r, eyebrow, title, subtitle); }

	internal void PanelFooter(Rect r) { ThemePanel.PanelFooter(r); }

	internal void StatCard(Rect r, string label, string value, string detail = null) { ThemePanel.StatCard(r, label, value, detail); }

	internal void ViewBackdrop(Rect view) { ThemePanel.ViewBackdrop(view); }

	internal void DrawTooltip(float w, float h) { ThemePanel.DrawTooltip(w, h); }

	internal bool TournamentPanelOpen => TournamentsPanel.TournamentPanelOpen;

	internal void OpenTournament() { TournamentsPanel.OpenTournament(); }

	internal void CloseTournament() { TournamentsPanel.CloseTournament(); }

	internal static string Days(long minutes) { return TabsBannerlord.Plugin.TournamentsPanel.Days(minutes); }

	internal void DrawTournamentPanel(float w, float h) { TournamentsPanel.DrawTournamentPanel(w, h); }

	internal void DrawTournamentHud(BattleSession b, float w, float h) { TournamentsPanel.DrawTournamentHud(b, w, h); }

	internal void DrawTownVisitButton(Rect panel, Settlement s) { TownVisitPanel.DrawTownVisitButton(panel, s); }

	internal void DrawTownVisitHud(BattleSession b, float w, float h) { TownVisitPanel.DrawTownVisitHud(b, w, h); }

	internal bool StoryOpen => StoryPanel.StoryOpen;

	internal void OpenStory(string kind, string id) { StoryPanel.OpenStory(kind, id); }

	internal void CloseStory() { StoryPanel.CloseStory(); }

	internal void ShowPendingEvent() { StoryPanel.ShowPendingEvent(); }

	internal void DrawStory(float w, float h) { StoryPanel.DrawStory(w, h); }

	internal bool DismissStory() { return StoryPanel.DismissStory(); }

	/// <summary>
	/// True while either the yes/no prompt or the chapter chooser is showing.
	/// </summary>
	internal bool TutorialDialogOpen => _tutorialPromptOpen || _tutorialChooserOpen;
	/// <summary>
	/// A zero-width card rect means no card has been laid out, so nothing counts as under the
	/// pointer.
	/// </summary>
	internal bool TutorialCardOver(Vector2 pointer) { return _tutorialCardRect.width > 0f && _tutorialCardRect.Contains(pointer); }

	/// <summary>
	/// Opening the chooser always closes the prompt. If a tutorial is already running with
	/// chapters, the picks are reset to those chapters. Otherwise the previous picks are left as
	/// they were.
	/// </summary>
	internal void OpenTutorialChooser()
	{
		_tutorialPromptOpen = false;
		_tutorialChooserOpen = true;
		if (C != null && C.State.Tutorial is { Active: true, Chapters.Count: > 0 } state)
		{
			_tutorialPicks.Clear();
			foreach (string id in state.Chapters) _tutorialPicks.Add(id);
		}
	}

	/// <summary>
	/// Maps a chapter's icon name to a `UiIcon`. A null chapter or an unparsable name falls back to
	/// `Help`.
	/// </summary>
	private static UiIcon ChapterIcon(TutorialChapterDef chapter) =>
		chapter != null && Enum.TryParse(chapter.Icon, out UiIcon icon) ? icon : UiIcon.Help;

	private void TutorialTick()
	{
		// No tutorial work happens without a campaign, while the intro is showing, or during a
		// developer siege. The one-shot flags below stay set until one of these clears.
		if (C == null || _p.Intro != null || _p.IsDeveloperSiege) return;
		if (AskTutorialAfterIntro)
		{
			// The flag is cleared even when the prompt is not shown, so the question is considered
			// only once. The prompt is skipped if chapters are already queued, the never-ask
			// setting is on, or a tutorial is running.
			AskTutorialAfterIntro = false;
			if (PendingTutorialChapters == null && !_p.CfgTutorialNeverAsk.Value && !C.TutorialActive)
				_tutorialPromptOpen = true;
		}
		if (PendingTutorialChapters != null)
		{
			// The queue is cleared before starting, so a failed start is announced once instead of
			// being retried every tick.
			var picks = PendingTutorialChapters;
			PendingTutorialChapters = null;
			var started = C.StartTutorial(picks);
			if (!started.Ok) Announce(started.Message);
		}
		// With no active tutorial, the finished timer is reset so a later tutorial starts fresh.
		if (!C.TutorialActive) { _tutorialDoneSeen = -1f; return; }
		// Each open panel sends its signal name on every tick, before the throttle below, so the
		// tutorial can see which screens the player has opened.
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
		if (SettlementMenuOpen && _settlementTab == 1) C.TutorialSignal("locals");
		// Unscaled time keeps the checks running while the game's time scale is changed or zero.
		// Progress is checked at most every 0.25 s.
		float now = Time.unscaledTime;
		if (now < _tutorialNextCheck) return;
		_tutorialNextCheck = now + 0.25f;
		if (!C.TutorialView().Done)
		{
			_tutorialDoneSeen = -1f;
			// A completed step plays the step sound and stamps `_tutorialDoneSeen`. If the view
			// then reports Done, the 1.8 s hold counts from that step.
			if (C.UpdateTutorial()) { PlayUi(TabsBannerlord.Core.Audio.UiSound.TutorialStep); _tutorialDoneSeen = now; }
		}
		else
		{
			// The finished view is held for just over 1.8 s before advancing. A step stamped at
			// 10.0 is advanced at the 12.0 check, the first check after 11.8.
			if (_tutorialDoneSeen < 0f) _tutorialDoneSeen = now;
			if (now - _tutorialDoneSeen > 1.8f)
			{
				_tutorialDoneSeen = -1f;
				C.UpdateTutorial();
				// The finish message is shown only when the final update actually ends the
				// tutorial.
				if (!C.TutorialActive) Announce("Tutorial finished. Start it again, or choose other parts, from the Escape menu.");
			}
		}
	}

	internal void DrawTutorialPrompt(float w, float h)
	{
		Dim(w, h);
		string prompt = "The tutorial runs alongside your campaign. A card on the map says what to try next and moves on when you have done it; skip anything you already know. Its parts: the basics, battles, sieges, joining a kingdom, the arena, horses, smithing, trade, your clan, quests and family. You can start it later from the Escape menu or the start screen.";
		// The body text is measured at its 600 label width so the panel can grow to fit it. The
		// height is 132 for the heading, plus the body, plus 150 for the buttons and footer. A
		// 120-high body gives a 402-high panel.
		float bodyH = _label.CalcHeight(new GUIContent(prompt), 600f);
		Rect panel = Center(w, h, 680f, 132f + bodyH + 150f);
		Document(panel, PaperKind.Missive);
		PanelHeading(panel, "Optional", "Would you like a tutorial?", "Short guided parts: choose only the ones you want.");
		GUI.Label(new Rect(panel.x + 40f, panel.y + 132f, 600f, bodyH), prompt, _label);
		// Three buttons sit in one row with 16 gaps: 40–220, 236–416 and 432–640. The last one
		// ends at the panel's 40-wide right margin.
		float buttonsY = panel.y + 132f + bodyH + 26f;
		// Yes does not clear `_tutorialPromptOpen` itself. `OpenTutorialChooser` does that.
		if (IconButton(new Rect(panel.x + 40f, buttonsY, 180f, 46f), UiIcon.Check, "Yes", "Choose the parts you want.", available: true, primary: true))
			OpenTutorialChooser();
		if (IconButton(new Rect(panel.x + 236f, buttonsY, 180f, 46f), UiIcon.Close, "No", "Not now. The Escape menu has it whenever you want it.", available: true, primary: false))
		{
			_tutorialPromptOpen = false;
			Announce("No tutorial. You can start it any time from the Escape menu.");
		}
		// Never-ask sets the plugin setting that `TutorialTick` reads before showing this prompt.
		if (IconButton(new Rect(panel.x + 432f, buttonsY, 208f, 46f), UiIcon.Stop, "No, never ask", "Don't ask again for new campaigns (Tutorial → NeverAsk in the plugin settings). It stays in the Escape menu.", available: true, primary: false))
		{
			_tutorialPromptOpen = false;
			_p.CfgTutorialNeverAsk.Value = true;
			Announce("You won't be asked again. The tutorial stays in the Escape menu and on the start screen.");
		}
		PanelFooter(panel);
	}
}
