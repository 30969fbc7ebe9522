/*
 * Draws the campaign's tutorial screens with Unity's immediate-mode GUI: the offer at the start of
 * a campaign, the chooser of parts, the corner card on the map with its target arrow, and tips
 * during a practice battle. It also draws the weapon sheet and passes wardrobe, war and
 * village-product calls on to their own panels. The chooser edits `_tutorialPicks`. With a
 * campaign on the map it starts the tutorial at once. Otherwise it leaves the picks in
 * `PendingTutorialChapters` for a loaded or new campaign. Single-line labels go through `FitLine`,
 * which caches each shortened string in `_fitLines`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Input;
using TabsBannerlord.Core.Persistence;
using TabsBannerlord.Core.State;
using UnityEngine;
using static TabsBannerlord.Plugin.UiSkin;

namespace TabsBannerlord.Plugin;

internal sealed partial class CampaignUi
{
	// ---------- the tutorial ----------
	// The offer made at the start of a new campaign: yes, not now, or never ask again.
	internal void DrawTutorialPrompt(float w, float h)
	{
		// Drawn first: immediate-mode GUI paints in call order, so the panel lands on top of it.
		Dim(w, h);
		const float lineFor = 132f; // the paragraph's first line, below the panel heading
		// The paragraph is measured at 600 wide, the width of its label below, so the panel fits
		// the text; this string must stay identical to that label's. The panel is 132 + textH +
		// 150 tall.
		float textH = _label.CalcHeight(new GUIContent("The tutorial runs alongside your campaign. A card on the map says what to try next and moves on when you have done it; skip anything you already know. Its parts: the basics, battles, sieges, joining a kingdom, the arena, horses, smithing, trade, your clan, quests and family. You can start it later from the Escape menu or the start screen."), 600f);
		Rect r = Center(w, h, 680f, lineFor + textH + 150f);
		Document(r, PaperKind.Missive);
		PanelHeading(r, "Optional", "Would you like a tutorial?",
			"Short guided parts: choose only the ones you want.");

		GUI.Label(new Rect(r.x + 40f, r.y + lineFor, 600f, textH), "The tutorial runs alongside your campaign. A card on the map says what to try next and moves on when you have done it; skip anything you already know. Its parts: the basics, battles, sieges, joining a kingdom, the arena, horses, smithing, trade, your clan, quests and family. You can start it later from the Escape menu or the start screen.", _label);

		// The three buttons sit 26 below the paragraph's measured bottom, so they move with it.
		float rowY = r.y + lineFor + textH + 26f;
		if (IconButton(new Rect(r.x + 40f, rowY, 180f, 46f), UiIcon.Check, "Yes",
			"Choose the parts you want.", true, true))
		{
			OpenTutorialChooser();
		}
		if (IconButton(new Rect(r.x + 236f, rowY, 180f, 46f), UiIcon.Close, "No",
			"Not now. The Escape menu has it whenever you want it."))
		{
			_tutorialPromptOpen = false;
			Announce("No tutorial. You can start it any time from the Escape menu.");
		}
		if (IconButton(new Rect(r.x + 432f, rowY, 208f, 46f), UiIcon.Stop, "No, never ask",
			"Don't ask again for new campaigns (Tutorial → NeverAsk in the plugin settings). It stays in the Escape menu."))
		{
			_tutorialPromptOpen = false;
			// This also changes the plugin setting, besides closing the prompt; the Escape menu
			// entry stays.
			_p.CfgTutorialNeverAsk.Value = true;
			Announce("You won't be asked again. The tutorial stays in the Escape menu and on the start screen.");
		}
		PanelFooter(r);
	}

	// Choosing which parts run: in the current campaign, or before starting or loading one.
	internal void DrawTutorialChooser(float w, float h)
	{
		IReadOnlyList<TutorialChapterDef> chapters = Campaign.TutorialChapters;
		// Decides the chooser's buttons. On the map with a campaign, Begin starts the parts at
		// once. Elsewhere, the picks are carried into a loaded or new campaign.
		bool atCampaign = Screen == UiScreen.Map && C != null;
		Dim(w, h);
		// The height is 128 for the heading, one 70-high row per two parts (rounded up), and 112
		// for the buttons, capped at h − 40. For example, 11 parts give 6 rows: 128 + 420 + 112 =
		// 660.
		Rect r = Center(w, h, 860f, Mathf.Min(h - 40f, 128f + Mathf.Ceil(chapters.Count / 2f) * 70f + 112f));
		Document(r, PaperKind.Missive);
		PanelHeading(r, "Tutorial", "Choose the parts",
			atCampaign ? "They run in this campaign, in this order. Skip any step you know already."
				: "Start a new campaign with them, or carry on your latest one.");
		// Two columns of the parts, to keep the panel short on a small screen.
		float x0 = r.x + 32f, top = r.y + 128f, boxW = (r.width - 64f - 12f) / 2f;
		for (int i = 0; i < chapters.Count; i++)
		{
			TutorialChapterDef c = chapters[i];
			// i % 2 picks the column and i / 2 the row. For example, i = 5 lands in the right
			// column, third row, at top + 140.
			Rect box = new(x0 + (i % 2) * (boxW + 12f), top + (i / 2) * 70f, boxW, 62f);
			bool on = _tutorialPicks.Contains(c.Id);
			// Only known inside a campaign. A missing Tutorial or Done list counts as not done,
			// because null == true is false.
			bool done = atCampaign && C.State.Tutorial?.Done?.Contains(c.Id) == true;
			Surface(box, on);
			if (on) Fill(new Rect(box.x + 2f, box.y + 6f, 4f, box.height - 12f), Vermilion);
			// No highlight while GUI is disabled.
			bool hover = GUI.enabled && box.Contains(Event.current.mousePosition);
			// An invisible button the size of the box takes the clicks and carries the tooltip.
			// The icon and labels are drawn after it, on top.
			if (GUI.Button(box, new GUIContent("", c.Summary + (done ? "\nYou have done this part." : "")
				+ (on ? "\nClick to leave it out." : "\nClick to choose it.")), GUIStyle.none))
			{
				PlayUi(UiSound.Confirm);
				if (on) { _tutorialPicks.Remove(c.Id); } else { _tutorialPicks.Add(c.Id); }
			}
			Icon(new Rect(box.x + 16f, box.y + 19f, 24f, 24f), on ? UiIcon.Check : ChapterIcon(c),
				on || hover ? Vermilion : Muted);
			// The heading numbers and names the part; the line under it says what it's about.
			float tx = box.x + 54f, tw = box.width - 66f;
			string number = (i + 1).ToString();
			GUI.Label(new Rect(tx, box.y + 8f, tw, 24f), FitLine(number + ". " + c.Name + (done ? " (done)" : ""),
				_tutorialLine ??= NoWrap(_label), tw), _tutorialLine);
			GUI.Label(new Rect(tx, box.y + 34f, tw, 22f), FitLine(c.Summary, _tutorialSmallLine ??= NoWrap(_small), tw), _tutorialSmallLine);
		}
		float at = r.yMax - 78f;
		if (IconButton(new Rect(r.x + 32f, at, 104f, 44f), UiIcon.Plus, "All", "Choose every part.",
			true)) foreach (TutorialChapterDef c in chapters) _tutorialPicks.Add(c.Id);
		if (IconButton(new Rect(r.x + 144f, at, 104f, 44f), UiIcon.Minus, "None",
			"Clear the choice.", true)) _tutorialPicks.Clear();

		// Picks are taken in the chapter list's order, whatever order they were clicked in. So
		// picks[0] is the earliest chosen part.
		var picks = chapters.Where(c => _tutorialPicks.Contains(c.Id)).Select(c => c.Id).ToList();
		bool any = picks.Count > 0;
		if (atCampaign)
		{
			if (IconButton(new Rect(r.xMax - 420f, at, 200f, 44f), UiIcon.Play, "Begin",
				any ? "Start with " + chapters.First(c => c.Id == picks[0]).Name.ToLowerInvariant() + "."
					: "Choose at least one part.", any, true))
			{
				// The chooser closes even if starting fails; the failure is then announced.
				CommandResult begun = C.StartTutorial(picks);
				_tutorialChooserOpen = false;
				_tutorialDoneSeen = -1f;
				if (!begun.Ok) Announce(begun.Message);
			}
		}
		else
		{
			// The first readable entry of the save list; unreadable saves are skipped.
			SaveInfo latest = PanelsPanel.SaveList().FirstOrDefault(s => s.Readable);
			if (IconButton(new Rect(r.x + 260f, at, 172f, 44f), UiIcon.Load, "Latest save",
				latest == null ? "No saved campaign yet." : "Carry on " + latest.Header.PlayerName + "'s campaign with the tutorial.", any && latest != null))
			{
				// Set before loading. It is cleared again if the load reports failure, so the
				// picks don't stay pending.
				PendingTutorialChapters = picks;
				_tutorialChooserOpen = false;
				if (!_p.LoadCampaign(latest.Slot)) PendingTutorialChapters = null;
			}
			if (IconButton(new Rect(r.xMax - 420f, at, 200f, 44f), UiIcon.Plus, "New campaign",
				"Make a character and begin; the tutorial starts once you reach the map.", any, true))
			{
				_tutorialChooserOpen = false;
				OpenNewCharacterCreator();
				PendingTutorialChapters = picks;
			}
		}
		if (IconButton(new Rect(r.xMax - 212f, at, 180f, 44f), UiIcon.Close, "Cancel",
			"Back. [Esc]")) _tutorialChooserOpen = false;
		// Use() consumes the key, so code running later in this frame doesn't act on the same
		// Escape.
		if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
		{
			_tutorialChooserOpen = false;
			Event.current.Use();
		}
	}

	// A single-line, clipping copy of a style, for labels that must not wrap. The card's own
	// paragraph wraps normally.
	internal static GUIStyle NoWrap(GUIStyle style) => new(style) { wordWrap = false, clipping = TextClipping.Clip };

	/// <summary>
	/// The cache key is font size, width cut to an int, and text; for example "14|388|Sieges". Null
	/// text is treated as empty.
	/// </summary>
	internal string FitLine(string text, GUIStyle style, float width)
	{
		text ??= "";
		string key = style.fontSize.ToString() + "|" + ((int)width).ToString() + "|" + text;
		// A hit returns the stored line. A miss stores the fitted line and returns it in the same
		// expression.
		return _fitLines.TryGetValue(key, out string cached) ? cached : _fitLines[key] = FitLineNow(text, style, width);
	}

	/// <summary>
	/// Returns the text whole if it fits. Otherwise a binary search finds the longest prefix that
	/// still fits once trailing spaces and commas are trimmed and "…" is added.
	/// </summary>
	private static string FitLineNow(string text, GUIStyle style, float width)
	{
		if (style.CalcSize(new GUIContent(text)).x <= width) return text;
		int lo = 0, hi = text.Length;
		while (lo < hi)
		{
			// m rounds up, so lo always moves when it can. Rounding down would repeat m = lo
			// forever once hi = lo + 1.
			int m = (lo + hi + 1) / 2;
			if (style.CalcSize(new GUIContent(text.Substring(0, m).TrimEnd(' ', ',') + "…")).x <= width) lo = m;
			else hi = m - 1;
		}
		// If not even one character fits, lo ends at 0 and the result is "…" alone.
		return text.Substring(0, lo).TrimEnd(' ', ',') + "…";
	}

	// The corner card on the map, saying what to try next. A heading, a paragraph, and the controls.
	internal void DrawTutorialCard(float w, float h)
	{
		// Cleared first, so every early return leaves no card rect. The collapsed strip shown
		// beside another panel leaves it empty too.
		_tutorialCardRect = default;
		if (C == null || !C.TutorialActive || TutorialDialogOpen) return;
		TutorialView view = C.TutorialView();
		if (!view.Active || view.Title.Length == 0) return;
		TutorialChapterDef card = Campaign.TutorialChapters.FirstOrDefault(c => c.Id == view.ChapterId);
		bool otherPanelOpen = ModalOpenBesidesSettlement()
			|| (SettlementMenuOpen && (w - 1100f) / 2f < 400f); // the town menu covers the card's corner
		// The card starts lower, at 150 instead of 80, when a quest is tracked.
		float top = _mapRect.y + (C.TrackedQuest != null ? 150 : 80);

		if (view.Minimised || otherPanelOpen)
		{
			// Beside another panel, the strip moves to the screen's bottom-left and has no expand
			// button. When simply minimised, it stays at the card's own spot.
			Rect mini = otherPanelOpen ? new Rect(14f, h - 58f, 440f, 44f) : new Rect(_mapRect.x + 14f, top, 380f, 44f);
			Document(mini, PaperKind.Note);
			Icon(new Rect(mini.x + 12f, mini.y + 11f, 22f, 22f), view.Done ? UiIcon.Check : ChapterIcon(card), view.Done ? Brass : Muted);

			string status = (view.Done ? "Done: " : "") + view.Title + (view.Hint.Length > 0 && !view.Done ? " · " + view.Hint : "");
			GUIStyle miniStyle = _tutorialSmallLine ??= NoWrap(_small);
			// It leaves room for the icon, plus the expand button when that is shown: 52 versus
			// 88.
			float statusWidth = mini.width - (otherPanelOpen ? 52 : 88);
			GUI.Label(new Rect(mini.x + 40f, mini.y + 11f, statusWidth, 24f),
				new GUIContent(FitLine(status,
					miniStyle, statusWidth), view.Text), miniStyle);
			if (!otherPanelOpen)
			{
				_tutorialCardRect = mini;
				if (IconButton(new Rect(mini.xMax - 42f, mini.y + 7f, 32f, 30f),
					UiIcon.Plus, "", "Show the tutorial card.")) C.SetTutorialMinimised(false);
			}
			return;
		}

		// The paragraph's wrapped height, and the hint line under it.
		float textH = _small.CalcHeight(new GUIContent(view.Text), 388f);
		string hint = view.Done ? "Done!" : view.Hint;
		// The hint line is at least 24 high, plus a 6 gap, and 0 when there is no hint. 362 is the
		// label's width beside its icon.
		float linkH = hint.Length > 0 ? Mathf.Max(24f, _italic.CalcHeight(new GUIContent(hint), 362f)) + 6f : 0f;
		// Height is 116 + textH + linkH + 44. For example, textH 60 and linkH 30 give 250.
		Rect r = new(_mapRect.x + 14f, top, 420f, 116f + textH + linkH + 44f);
		// A card that would reach within 120 of the map's bottom is lifted, but never above map
		// top + 60. With a map from 0 to 800 and a card 700 high, y = max(60, −20) = 60, and the
		// card still runs past the limit.
		if (r.yMax > _mapRect.yMax - 120f)
		{
			r.y = Mathf.Max(_mapRect.y + 60f, _mapRect.yMax - 120f - r.height);
		}
		_tutorialCardRect = r;
		Document(r, PaperKind.Note);

		Icon(new Rect(r.x + 14f, r.y + 14f, 22f, 22f), ChapterIcon(card), Brass);
		GUI.Label(new Rect(r.x + 42f,
				r.y + 12f,
				r.width - 130f,
				24f),
			FitLine(view.ChapterName + " · step " + view.StepNumber + " of " + view.StepCount
				+ (view.ChapterCount > 1 ? " · part " + view.ChapterNumber + " of " + view.ChapterCount : ""),
				_tutorialSmallLine ??= NoWrap(_small), r.width - 130f),
			_tutorialSmallLine);
		if (IconButton(new Rect(r.xMax - 80f, r.y + 8f, 32f, 30f), UiIcon.Minus, "",
			"Make the card small.")) { C.SetTutorialMinimised(true); return; }
		if (IconButton(new Rect(r.xMax - 44f, r.y + 8f, 32f, 30f), UiIcon.Close, "",
			"Close the tutorial. Start it again from the Escape menu.")) { C.StopTutorial(); Announce("Tutorial closed. The Escape menu can start it again."); return; }

		float y = r.y + 44f;
		GUI.Label(new Rect(r.x + 16f, y, r.width - 32f, 30f), FitLine(view.Title, _tutorialHeadingLine ??= NoWrap(_heading), r.width - 32f), _tutorialHeadingLine);
		y += 34f;
		GUI.Label(new Rect(r.x + 16f, y, r.width - 32f, textH), view.Text, _small);
		y += textH + 6f;
		if (linkH > 0f)
		{
			Icon(new Rect(r.x + 16f, y + 3f, 20f, 20f), view.Done ? UiIcon.Check : UiIcon.Book,
				view.Done ? Brass : Rubric);
			GUI.Label(new Rect(r.x + 42f, y, r.width - 58f, linkH - 6f), hint, _italic);
			y += linkH;
		}

		float by = r.yMax - 52f, bx = r.x + 14f;
		// Back is disabled only on the first step of the first part.
		bool firstStep = view.ChapterNumber <= 1 && view.StepNumber <= 1;
		if (IconButton(new Rect(bx, by, 40f, 36f), UiIcon.Back, "", "The step before.", !firstStep))
		{
			C.TutorialBack();
			_tutorialDoneSeen = -1f;
		}
		bx += 46f;
		bool lastStep = view.StepNumber >= view.StepCount;
		// It reads Next for a manual or finished step, and Skip otherwise; Skip stays enabled.
		if (IconButton(new Rect(bx, by, 88f, 36f), UiIcon.Forward,
			view.Manual || view.Done ? "Next" : "Skip", view.Manual ? "On to the next step." + (lastStep ? " (The end of this part.)" : "")
				: "Skip this step; you can come back to it.", true, view.Manual || view.Done))
		{
			C.TutorialNext();
			_tutorialDoneSeen = -1f;
			// Next on the last step can end the tutorial, so this is checked straight after.
			if (!C.TutorialActive) Announce("Tutorial finished. Start it again, or choose other parts, from the Escape menu.");
			return;
		}
		bx += 94f;
		if (view.Practice.Length > 0)
		{
			// Practice needs the database and scene ready and no battle already running.
			bool ready = TabsAdapter.DatabaseReady && _p.DeveloperSceneReady && _p.ActiveBattle == null;
			// "siege" picks the siege icon and label; any other practice value gives a fight.
			string label = view.Practice == "siege" ? "Practice siege" : "Practice fight";
			if (IconButton(new Rect(bx, by, 144f, 36f), view.Practice == "siege" ? UiIcon.Siege : UiIcon.Battle, label,
				ready ? "A throwaway fight; your campaign is set aside, unchanged, until it's over." : "TABS is still loading; try again in a moment.", ready, true))
			{
				// The notice is announced only when starting fails and a notice exists.
				if (!_p.StartPractice(view.Practice) && !string.IsNullOrEmpty(_p.Notice)) Announce(_p.Notice);
				return;
			}
			bx += 176f;
		}
		else if (view.TargetId.Length > 0)
		{
			// Centre the map on the step's place.
			if (IconButton(new Rect(bx, by, 140f, 36f), UiIcon.Map, "Show me", "Centre the map on " + (C.State.Settlements.Get(view.TargetId)?.Name ?? "it") + ". Right-click it to go there."))
			{
				Focus(view.TargetId);
			}
			bx += 146f;
		}
		if (IconButton(new Rect(r.xMax - 106f, by, 92f, 36f), UiIcon.Book, "Parts", "Choose other parts, or skip this one."))
		{
			OpenTutorialChooser();
		}

		// The point the step points at gets a marker (the Show me control centres the map on it).
		if (view.TargetId.Length > 0 && Event.current.type == EventType.Repaint)
		{
			DrawTutorialTargetMarker(view.TargetId);
		}
	}

	// An arrow over the step's target, bobbing (drawn on repaint only).
	private void DrawTutorialTargetMarker(string id)
	{
		Settlement place = C.State.Settlements.Get(id);
		if (place == null || _mapView == null) return;
		// WorldToScreen gives map-local coordinates, so the map's origin is added. It is
		// subtracted again for the visibility test.
		Vector2 pos = WorldToScreen(place.Position) + _mapRect.position;
		if (!MapPointVisible(pos - _mapRect.position)) return; // out of view
		const float size = 28f;
		// The arrow bobs between 28 and 40 px above the place. It uses unscaled time, so it keeps
		// moving when game time is slowed or stopped.
		float bob = 34f + 6f * Mathf.Sin(Time.unscaledTime * 4f);
		var at = new Vector2(pos.x, pos.y - bob);
		Matrix4x4 prev = GUI.matrix;
		// A 90° turn about the arrow's centre makes the right-pointing icon point down at the
		// place. The previous matrix is restored afterwards so later drawing isn't rotated.
		GUIUtility.RotateAroundPivot(90f, at); // the arrow icon points right at rest
		Icon(new Rect(at.x - 14f, at.y - 14f, size, size), UiIcon.Forward, Brass);
		GUI.matrix = prev;
	}

	// The lesson as reminders: the keys that run a practice battle, at the corner of the screen
	// rather than interrupting.
	internal void DrawPracticeHints(float w, float h)
	{
		BattleSession b = _p.ActiveBattle;
		if (!_p.IsPractice || b == null) return;
		// A siege is recognised only by the test label's exact text.
		bool siege = _p.DeveloperTestLabel == "Practice siege";
		string heading, body;
		// The deployment screen is checked before the battle phase, so its text wins even while
		// the battle is deploying.
		if (Screen == UiScreen.Deployment)
		{
			// The screen that picks who fights first and who waits.
			heading = "Choosing your force";
			body = "This screen picks who fights first: the battle limit is shared by both sides, and the rest wait as reserves. Change the numbers, choose a reserve priority, then Position troops.";
		}
		else if (b.Phase == BattlePhase.Deploying)
		{
			heading = "Positioning";
			body = "Click a soldier or press 1–6 for a group (0 for all). Choose a formation, then right-click to place them and Q/E to turn them. F1–F8 queue their opening orders."
				+ (siege ? " Siege orders pick each group's way in: ram, towers, ladders, breaches or gate." : "")
				+ " Begin battle (Enter) starts it.";
		}
		else if (b.Phase == BattlePhase.Fighting)
		{
			heading = "Fighting";
			body = "Select groups with 1–6 or 0, then: F1 Hold · F2 Attack · F3 Move (right-click the spot) · F4 Retreat · F5 Charge · F6 Advance · F7 Fall back · F8 Follow · F11 Face. Backspace retreats everyone; T is slow motion."
				+ (siege ? " Charge storms the walls by the ways you chose." : "")
				+ " F9 ends the practice.";
		}
		else
		{
			heading = "Over";
			body = "Campaign (Tab) takes you back to your campaign, just as you left it.";
		}
		// The body's height is measured, since the tips wrap to several lines.
		if (_practiceHintsHidden)
		{
			// Hidden tips leave only this button, in the same top-right spot as the panel.
			Rect toggle = new(w - 380f - 16f, 70f, 150f, 40f);
			if (IconButton(toggle, UiIcon.Help, "Practice tips", "Show the tips again.")) _practiceHintsHidden = false;
			return;
		}
		float bodyH = _small.CalcHeight(new GUIContent(body), 348f);
		// 86 covers the title row and heading above the measured body.
		var r = new Rect(w - 380f - 16f, 70f, 380f, 86f + bodyH);
		Document(r, PaperKind.Note);
		Icon(new Rect(r.x + 14f, r.y + 14f, 22f, 22f), siege ? UiIcon.Siege : UiIcon.Battle, Brass);
		GUI.Label(new Rect(r.x + 42f, r.y + 12f, r.width - 100f, 24f), (siege ? "Practice siege" : "Practice battle") + " · tips", _small);
		if (IconButton(new Rect(r.xMax - 44f, r.y + 8f, 32f, 30f), UiIcon.Minus, "",
			"Hide the tips.")) _practiceHintsHidden = true;
		GUI.Label(new Rect(r.x + 16f, r.y + 42f, r.width - 32f, 30f), heading, _heading);
		GUI.Label(new Rect(r.x + 16f, r.y + 76f, r.width - 32f, bodyH), body, _small);
	}

	// A village's products on the map, drawn by its own panel.
   	internal void DrawVillageProduct(Settlement village, Vector2 pos, float markerSize)
	{
        // The panel does the drawing; this and the forwarders below only pass their arguments on.
        this.VillageProductsPanel.DrawVillageProduct(village, pos, markerSize);
    }

	// War markers on settlements, drawn by the war panel.
   	internal bool SettlementAtWar(Settlement s, Clan owner)
	{
        return this.WarPanel.SettlementAtWar(s, owner);
    }

   	internal void DrawEnemySettlementFrame(Vector2 pos, float size)
	{
        this.WarPanel.DrawEnemySettlementFrame(pos, size);
    }

   	internal void DrawEnemySettlementBadge(Vector2 pos, float size)
	{
        this.WarPanel.DrawEnemySettlementBadge(pos, size);
    }

	// ---------- wardrobe ----------
	// The wardrobe lives in its own panel.
   	internal bool WardrobeOpen => this.WardrobePanel.WardrobeOpen;

   	internal void OpenWardrobe(Hero hero)
	{
        this.WardrobePanel.OpenWardrobe(hero);
    }

   	internal void CloseWardrobe()
	{
        this.WardrobePanel.CloseWardrobe();
    }

   	internal void DisposeHeroPreview()
	{
        this.WardrobePanel.DisposeHeroPreview();
    }

   	internal void DrawWardrobe(float w, float h, Hero hero)
	{
        this.WardrobePanel.DrawWardrobe(w, h, hero);
    }

   	internal void PieceIcon(Rect r, string pieceId, ClothingSlot slot)
	{
        this.WardrobePanel.PieceIcon(r, pieceId, slot);
    }

   	internal void DrawSwatch(Rect r, Color? color, bool own)
	{
        this.WardrobePanel.DrawSwatch(r, color, own);
    }

   	/// <summary>
   	/// Static, so it calls the panel type's static method rather than the instance.
   	/// </summary>
   	internal static double SizeAt(Rect bar, float mouseX) => WardrobePanel.SizeAt(bar, mouseX);

	// ---------- weapon sheet ----------
	// A page about the selected weapon, armour or shield: its class, hands and tier, its stats
	// line by line, and notes.
	internal bool WeaponSheetOpen => !string.IsNullOrEmpty(_weaponSheetId) && C != null;

   	internal void OpenWeaponSheet(string itemId, string heroId = "")
	{
        // Null becomes "", so the open test and lookups see an empty id, never null.
        _weaponSheetId = itemId ?? "";
        _weaponSheetHeroId = heroId ?? "";
    }

   	internal void CloseWeaponSheet()
	{
        _weaponSheetId = "";
        _weaponSheetHeroId = "";
    }

	// The info button beside gear: opens the item's sheet, or shows nothing for an item
	// without a class.
   	internal void WeaponSheetButton(Rect r, string itemId, string heroId = "")
	{
		// No button is drawn unless the item's sheet exists and has a class. The sheet is looked
		// up here without a hero.
		if (string.IsNullOrEmpty(itemId) || C?.WeaponSheet(itemId) is not { Class: not null }) return;
		if (IconButton(r, UiIcon.Info, "", "Stats: class, hands, damage, speed, reach and more."))
		{
			OpenWeaponSheet(itemId, heroId);
		}
	}

   	internal void DrawWeaponSheet(float w, float h)
	{
        Hero hero = C.State.Heroes.Get(_weaponSheetHeroId);
		WeaponSheet sheet = C.WeaponSheet(_weaponSheetId, hero);
		// An id with no sheet closes the page instead of drawing an empty one.
		if (sheet == null) { CloseWeaponSheet(); return; }
        bool second = sheet.SecondLines.Count > 0;
		// A second list adds its lines plus 2 rows for its heading. For example, 6 lines and 3
		// second lines make 11 rows.
		int rows = sheet.Lines.Count + (second ? sheet.SecondLines.Count + 2 : 0);
		// Empty notes are skipped here and when drawn, so they take no space.
		float notes = sheet.Notes.Where(n => n.Length > 0).Sum(n => _small.CalcHeight(new GUIContent(n), PerfWidth) + 4f);
		Dim(w, h);
		// Height is 236 + 30 per row + notes + 70, capped at h − 40. For example, 11 rows and 40
		// of notes give 676.
		Rect r = Center(w, h, 640f, Mathf.Min(h - 40f, 236 + rows * 30 + notes + 70));
		Document(r, PaperKind.Missive);
		PanelHeading(r, sheet.Origin + (sheet.Quality.Length > 0 && sheet.Quality != "Common" ? " · " + sheet.Quality : ""),
			sheet.Name, sheet.Use);

		float x = r.x + 40f, y = r.y + 128f, wd = r.width - 80f;
		// The top row splits the width 42%, 38% and 20% between class, hands and tier.
		IconValue(new Rect(x, y, wd * 0.42f, 26f),
			sheet.Family == WeaponFamily.Shield || sheet.Family == WeaponFamily.Horse ? UiIcon.Button
				: sheet.Family == WeaponFamily.Armour ? UiIcon.Hero : UiIcon.Battle,
			sheet.ClassName, "The kind of weapon: forged weapons of the same class are made the same way.");
		IconValue(new Rect(x + wd * 0.42f, y, wd * 0.38f, 26f), UiIcon.Hero, sheet.Hands, "How it is held.");
		// A tier appears only when it is above 0.
		if (sheet.Tier > 0)
		{
			IconValue(new Rect(x + wd * 0.8f, y, wd * 0.2f, 26f), UiIcon.Upgrade,
				"Tier " + sheet.Tier, "1 is plain, 5 the finest work.");
		}
		y += 40f;

		y = DrawSheetLines(x, y, wd, sheet.Lines);
		if (second)
		{
			y += 6f;
			GUI.Label(new Rect(x, y, wd, 24f), "With it: " + sheet.SecondName, _heading);
			y += 30f;
			y = DrawSheetLines(x, y, wd, sheet.SecondLines);
		}
		y += 6f;
		foreach (string note in sheet.Notes.Where(n => n.Length > 0))
		{
			float nh = _small.CalcHeight(new GUIContent(note), wd);
			GUI.Label(new Rect(x, y, wd, nh), note, _small);
			y += nh + 4f;
		}

		PanelFooter(r);
		if (IconButton(new Rect(r.xMax - 204f, r.yMax - 64f, 180f, 44f), UiIcon.Close, "Close",
			"Back to where you were. [Esc]", true, true)) CloseWeaponSheet();
		var e = Event.current;
		// Escape closes the sheet and is consumed so nothing else reacts to it.
		if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { CloseWeaponSheet(); e.Use(); }
	}

	private float DrawSheetLines(float x, float y, float width, List<WeaponSheetLine> lines)
	{
		foreach (WeaponSheetLine line in lines)
		{
			var row = new Rect(x, y, width, 26f);
			GUI.Label(new Rect(x, y, 170f, 26f), line.Label, _label);
			// Values use the label style when _value is null.
			GUI.Label(new Rect(x + 172f, y, 130f, 26f), line.Value, _value ?? _label);
			// A negative Bar means the line has no bar.
			if (line.Bar >= 0)
			{
				ProgressBar(new Rect(x + 310f, y + 10f, width - 310f, 7f), (float)line.Bar);
			}
			// The tip covers the whole row and repeats the line's label.
			if (line.Tip.Length > 0) Hint(row, line.Label + ": " + line.Tip);
			y += 30f;
		}
		return y;
	}
}
