/*
 * Draws the new-campaign step where the player ticks which realms go on the continent, and turns
 * those ticks into campaign options and a cached realm plan. All state lives on the shared
 * CampaignUi host: the tick list, the custom faction catalogue, the plan, its cache key and its
 * error. DrawCreationRealms lists built-in cultures, then catalogue factions, as toggle rows, and
 * then calls Plan. Plan rebuilds through CampaignFactory.PlanRealms only when its key of chosen
 * ids and faction unit counts differs from the stored one. Every edit to the ticks nulls
 * _creationPlanKey so that the next Plan call recomputes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.World;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
	/// <summary>Which realms go on the continent: the campaign's own twelve built-in
	/// factions, plus any custom factions found in the game folders.</summary>
	internal sealed class CreationRealmsPanel
	{
		/// <summary>
		/// The host that owns every piece of state this panel reads and writes; the panel keeps
		/// nothing else of its own.
		/// </summary>
		private readonly CampaignUi Ui;

		private const string CustomWarning = "Custom factions weren't made for this campaign. Their units may not act as expected in battles, sieges, towns and on the map, and their tiers, upgrades, wages and ratings are worked out from TABS cost.";

		internal CreationRealmsPanel(CampaignUi host)
		{
			Ui = host;
		}

		private BannerlordPlugin _p => Ui._p;

		/// <summary>The realms the campaign actually gets: every chosen built-in
		/// faction (all twelve by default), then every chosen custom faction.</summary>
		private List<string> Chosen
		{
			// On first use this defaults to every built-in culture. ToList gives a separate,
			// mutable list, which DrawRow and the buttons change in place.
			get { return Ui._creationRealms ?? (Ui._creationRealms = ProceduralWorld.Cultures.ToList()); }
		}

		/// <summary>Look for custom factions again.</summary>
		internal void RefreshCreationFactions()
		{
			string problem;
			Ui._creationFactions = FactionCatalogue.Read(out problem);
			Ui._creationFactionsProblem = problem;
			// Nulling the key makes the next Plan call replan, since the re-read catalogue may
			// differ. Ticks for factions no longer found stay in Chosen but are filtered out by
			// RealmIds and ChosenFactions.
			Ui._creationPlanKey = null;
			BannerlordPlugin.Instance?.Log.LogInfo("[factions] " + Ui._creationFactions.Count + " custom factions found"
				+ (problem.Length > 0 ? " (" + problem + ")" : "") + ": "
				+ string.Join(", ", (from f in Ui._creationFactions
					select f.Name + " (" + f.Units.Count + " units, " + f.Source + ")").ToArray()));
		}

		/// <summary>The chosen realm ids, built-ins first in canon order, then custom.</summary>
		internal List<string> RealmIds()
		{
			var chosen = new HashSet<string>(Chosen, StringComparer.Ordinal);
			// Order comes from Cultures, not from the order of ticking. So ticking a custom
			// faction and then a built-in still lists the built-in first.
			var built = ProceduralWorld.Cultures.Where(chosen.Contains).ToList();
			// Custom ids keep catalogue order. Any chosen id that matches neither a built-in nor a
			// catalogue faction is dropped here.
			var custom = Ui._creationFactions.Select(CustomFactions.CultureId).Where(chosen.Contains).ToList();
			built.AddRange(custom);
			return built;
		}

		private bool IsUsual(List<string> ids)
		{
			// This is true only for exactly the full built-in list. Any missing built-in or any
			// added custom faction makes it false.
			return ids.SequenceEqual(ProceduralWorld.Cultures);
		}

		/// <summary>The custom factions the player ticked, in catalogue order.</summary>
		private List<CustomFactionDef> ChosenFactions()
		{
			var chosen = new HashSet<string>(Chosen, StringComparer.Ordinal);
			return Ui._creationFactions.Where(f => chosen.Contains(CustomFactions.CultureId(f))).ToList();
		}

		internal RealmPlan Plan()
		{
			var ids = RealmIds();
			// Example key: two built-ins a and b plus one faction keyed k with 5 units gives
			// "a|b#k:5". Unit counts are part of the key, so re-reading a faction with more units
			// replans even when the ticks are unchanged.
			string key = string.Join("|", ids.ToArray()) + "#"
				+ string.Join("|", ChosenFactions().Select(f => f.Key + ":" + f.Units.Count).ToArray());
			if (key == Ui._creationPlanKey) return Ui._creationPlan;
			Ui._creationPlanKey = key;
			var warnings = new List<string>();
			var planOptions = new NewCampaignOptions { ScenarioId = "scenario.continent" };
			AddToOptions(planOptions);
			Ui._creationPlan = CampaignFactory.PlanRealms(_p.Content, planOptions, warnings);
			// Only the first warning is shown. An empty string means no problem. No realm ticked
			// plans nothing (an empty list is the usual twelve), so the 2–20 rule is asked here.
			Ui._creationPlanError = warnings.FirstOrDefault() ?? (ids.Count == 0 ? ProceduralWorld.RealmsError(null) : "");
			return Ui._creationPlan;
		}

		/// <summary>Add the realm choices to a campaign's options. The usual twelve
		/// (nothing custom chosen) leaves Realms empty.</summary>
		internal void AddToOptions(NewCampaignOptions options)
		{
			var ids = RealmIds();
			options.Realms = IsUsual(ids) ? new List<string>() : ids;
			// This is set every time, even as an empty list when no custom faction is ticked.
			options.CustomFactions = ChosenFactions();
		}

		/// <summary>Is this culture one of the chosen realms?</summary>
		internal bool CultureAllowed(string cultureId)
		{
			// RealmIds is rebuilt on each call, and null or empty ids are refused before it is
			// built.
			return !string.IsNullOrEmpty(cultureId) && RealmIds().Contains(cultureId);
		}

		internal void DrawCreationRealms(Rect left, Rect side)
		{
			var chosen = Chosen;
			Ui.SectionLabel(new Rect(left.x, left.y, left.width - 40f, 20f), "Realms on the continent");
			Ui.Icon(new Rect(left.xMax - 24f, left.y - 2f, 22f, 22f), UiIcon.Map, Ui.Muted,
				"Each realm is a kingdom with two towns, a castle and eight villages. Pick between " + 2
				+ " and " + 20 + ". The map grows with the number of realms.");
			const float row = 46f, gap = 6f;
			// The height holds one row per built-in and at least one row for the custom section
			// (the "None found" label when the catalogue is empty), plus 40 each for headings.
			// Twelve built-ins and no custom factions give 12*52+40+1*52+40 = 756.
			float height = ProceduralWorld.Cultures.Length * (row + gap) + 40f
				+ Math.Max(1, Ui._creationFactions.Count) * (row + gap) + 40f;
			var view = new Rect(left.x, left.y + 30f, left.width, left.height - 30f);
			Ui._creationRealmScroll = GUI.BeginScrollView(view, Ui._creationRealmScroll,
				new Rect(0, 0, view.width - 24f, height));
			// 24 px is kept clear on the right of the scroll view.
			float inner = view.width - 24f;
			float y = 0f;
			foreach (var id in ProceduralWorld.Cultures)
			{
				var def = _p.Content.Cultures.Get(id);
				var realm = ProceduralWorld.DefaultRealm(id);
				// A culture missing from content falls back to its id and grey. Built-in rows pass
				// an empty reason, so they can always be toggled.
				DrawRow(new Rect(0, y, inner, row), id, def?.Name ?? id, CampaignUi.Hex(def?.Color ?? "#888888"),
					(realm?.Name ?? "") + " · capital " + (realm?.Capital ?? ""), "", chosen);
				y += row + gap;
			}
			y += 8f;
			GUI.Label(new Rect(0, y, inner - 160f, 26f), "Custom factions", Ui._heading);
			if (Ui.IconButton(new Rect(inner - 150f, y - 4f, 150f, 32f), UiIcon.Search, "Look again",
				"Read the factions TABS has loaded again: ones made in its faction creator and ones other mods add.", true, false))
				RefreshCreationFactions();
			y += 32f;
			if (Ui._creationFactions.Count == 0)
			{
				GUI.Label(new Rect(0, y, inner, row), string.IsNullOrEmpty(Ui._creationFactionsProblem)
					? "None found. Make one in TABS's faction creator, or install a mod that adds factions, then press Look again."
					: Ui._creationFactionsProblem, Ui._muted);
				y += row + gap;
			}
			foreach (var def in Ui._creationFactions)
			{
				string id = CustomFactions.CultureId(def);
				// This counts only usable units, so it can be lower than the Units.Count written
				// to the log.
				int usable = CustomFactions.UsableUnits(def).Count;
				string detail = usable + (usable == 1 ? " unit" : " units") + " · "
					+ (def.Source == "creator" ? "made in TABS's faction creator" : "from another mod");
				DrawRow(new Rect(0, y, inner, row), id, def.Name, CampaignUi.Hex(def.Color), detail,
					CustomFactions.Reason(def), chosen);
				y += row + gap;
			}
			GUI.EndScrollView();

			Ui.Surface(side, false);
			var ids = RealmIds();
			// Plan is called here to refresh _creationPlanError before it is read below. Because
			// of the key cache this is cheap on frames where nothing changed.
			Plan();
			float py = side.y + 18f;
			GUI.Label(new Rect(side.x + 18f, py, side.width - 36f, 30f),
				ids.Count + (ids.Count == 1 ? " realm" : " realms"), Ui._heading);
			py += 34f;
			GUI.Label(new Rect(side.x + 18f, py, side.width - 36f, 44f),
				IsUsual(ids) ? "The usual continent: all twelve factions."
				: "Between " + 2 + " and " + 20 + ".", Ui._small);
			py += 50f;
			if (!string.IsNullOrEmpty(Ui._creationPlanError))
			{
				// The label is cut to 40 characters, and the full error text goes in the hint.
				Ui.IconValue(new Rect(side.x + 18f, py, side.width - 36f, 28f), UiIcon.Warning, CampaignUi.Trim(Ui._creationPlanError, 40), Ui._creationPlanError, Ui.Loss);
				py += 38f;
			}
			if (ChosenFactions().Count > 0)
			{
				var warn = new Rect(side.x + 14f, py, side.width - 28f, 150f);
				Ui.Fill(warn, new Color(Ui.Loss.r, Ui.Loss.g, Ui.Loss.b, 0.12f));
				Ui.Outline(warn, Ui.Loss, 1f);
				Ui.Icon(new Rect(warn.x + 10f, warn.y + 10f, 22f, 22f), UiIcon.Warning, Ui.Loss, null);
				GUI.Label(new Rect(warn.x + 40f, warn.y + 8f, warn.width - 50f, warn.height - 14f),
					CustomWarning,
					Ui._small);
				py += warn.height + 12f;
			}
			// Only built-ins plus custom factions can go past the built-in count, so this shows
			// only when a custom faction adds to the map.
			if (ids.Count > ProceduralWorld.Cultures.Length)
			{
				GUI.Label(new Rect(side.x + 18f, py, side.width - 36f, 44f),
					"More realms make a bigger map, and the campaign runs slower.", Ui._small);
				py += 50f;
			}

			if (Ui.IconButton(new Rect(side.x + 18f, side.yMax - 104f, side.width - 36f, 38f), UiIcon.Home,
				"The usual twelve", "Back to the twelve built-in factions, nothing else.", !IsUsual(ids), false))
			{
				Ui._creationRealms = ProceduralWorld.Cultures.ToList();
				Ui._creationPlanKey = null;
			}
			if (Ui.IconButton(new Rect(side.x + 18f, side.yMax - 56f, side.width - 36f, 38f), UiIcon.Close, "Clear", "Untick every realm, to pick a few.", ids.Count > 0, false))
			{
				// An empty list makes Plan report the realm-count error through RealmsError.
				Ui._creationRealms = new List<string>();
				Ui._creationPlanKey = null;
			}
		}

		/// <summary>One realm's row, built-in or custom: ticking it puts the realm
		/// on the continent; a custom faction that can't be a whole realm is
		/// greyed out with the reason.</summary>
		private void DrawRow(Rect r, string id, string name, Color colour, string detail, string reason, List<string> chosen)
		{
			bool inUse = chosen.Contains(id);
			// An empty reason is the sign that a faction can be a realm.
			bool usable = reason.Length == 0;
			bool wasEnabled = GUI.enabled;
			// The previous enabled state is kept, so a row inside an already disabled area stays
			// disabled. It is restored right after the button so that the drawing and controls
			// after it are not greyed.
			GUI.enabled = wasEnabled && usable;
			if (Ui.UiButton(r, GUIContent.none, Ui._button))
			{
				// chosen is the same list object as Ui._creationRealms, so this toggle edits the
				// shared selection directly.
				if (inUse) chosen.Remove(id); else chosen.Add(id);
				Ui._creationPlanKey = null;
			}
			GUI.enabled = wasEnabled;
			// A ticked row gets a brass outline, and its checkbox is drawn in brass instead of the
			// realm colour.
			if (inUse) Ui.Outline(r, Ui.Brass, 2f);
			Ui.Icon(new Rect(r.x + 12f, r.y + 11f, 24f, 24f),
				inUse ? UiIcon.BoxChecked : UiIcon.BoxEmpty, inUse ? Ui.Brass : colour, null);
			Ui.Fill(new Rect(r.x + 44f, r.y + 10f, 6f, r.height - 20f), colour);
			GUI.Label(new Rect(r.x + 60f, r.y + 4f, r.width * 0.42f, 38f), name, Ui._label);
			GUI.Label(new Rect(r.x + 60f + r.width * 0.42f, r.y + 12f, r.width * 0.58f - 70f, 24f),
				usable ? detail : reason, Ui._small);
			Ui.Hint(r, usable ? name + "\n" + detail + (inUse ? "\n(In the campaign)" : "\n(Left out)") : reason);
		}
	}
}
