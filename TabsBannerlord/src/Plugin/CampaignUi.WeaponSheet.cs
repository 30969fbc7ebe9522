/*
 * Draws three overlays for the campaign screens and forwards the siege works, family, military
 * party, anvil, clan army and creation calls to the panel objects of the same names. A bobbing
 * marker picks out a tutorial settlement on the map. A note lists the controls for the current
 * stage of a practice battle. A weapon sheet opens a modal page of stats for one item. The weapon
 * sheet's only state is an item id and a hero id: OpenWeaponSheet and WeaponSheetButton set them,
 * and DrawWeaponSheet reads them each GUI pass until Close, Escape or a missing sheet clears them
 * both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;
using Action = System.Action;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The map, the settlement menus, the camp, the hero line and the notebook, drawn in the same
    /// sheafwork paper. Everything here: keygoals.PLUGIN_CAMPAIGN_SURFACE.
    /// </summary>
    internal sealed partial class CampaignUi
    {
        /// <summary>
        /// Draws nothing when the settlement id is unknown, there is no map view, or the settlement
        /// lies outside the visible part of the map.
        /// </summary>
        void DrawTutorialTargetMarker(string id)
        {
            Settlement s = C.State.Settlements.Get(id);
            if (s == null || _mapView == null) return;
            // WorldToScreen gives a point local to the map rect, so the map's origin is added for
            // drawing and taken off again for the visibility test.
            Vector2 p = WorldToScreen(s.Position) + _mapRect.position;
            if (!MapPointVisible(p - _mapRect.position)) return;
            // A gentle bob draws the eye to it without telling anyone where to walk.
            float bob = 34f + 6f * Mathf.Sin(Time.unscaledTime * 4f);
            // The sine swings between -1 and 1, so the icon's centre hovers between 28 and 40
            // pixels above the settlement.
            Vector2 top = new Vector2(p.x, p.y - bob);
            // GUI.matrix is saved before a quarter turn of the Forward icon about the marker's
            // point, then restored so nothing drawn afterwards comes out rotated.
            Matrix4x4 matrix = GUI.matrix;
            GUIUtility.RotateAroundPivot(90f, top);
            Icon(new Rect(top.x - 14, top.y - 14, 28, 28), UiIcon.Forward, Brass);
            GUI.matrix = matrix;
        }

        // Every screen's tips line sits at a height of its own: the site menu's bar is at the top
        // while camp's actions column starts at nine of forty-four hundredths of the height, and the
        // note is taller than the sheet's foot line, so this is kept out of the way of all three.
        internal void DrawPracticeHints(float w, float h)
        {
            BattleSession s = _p.ActiveBattle;
            // Only a practice fight with a live battle session gets tips. Any other battle returns
            // before anything is drawn.
            if (!_p.IsPractice || s == null) return;
            // The siege variant is told apart only by this exact label text.
            bool siege = _p.DeveloperTestLabel == "Practice siege";
            string heading, lines;
            // The deployment screen is checked before the battle phase, so its text wins whatever
            // phase the session reports.
            if (Screen == UiScreen.Deployment)
            {
                heading = "Choosing your force";
                lines = "This screen picks who fights first: the battle limit is shared by both sides, and the rest wait as reserves. "
                    + "Change the numbers, choose a reserve priority, then Position troops.";
            }
            else if (s.Phase == BattlePhase.Deploying)
            {
                heading = "Positioning";
                lines = "Click a soldier or press 1–6 for a group (0 for all). Choose a formation, then right-click to place them and Q/E to turn them. "
                    + "F1–F8 queue their opening orders." + (siege ? " Siege orders pick each group's way in: ram, towers, ladders, breaches or gate." : "")
                    + " Begin battle (Enter) starts it.";
            }
            else if (s.Phase == BattlePhase.Fighting)
            {
                heading = "Fighting";
                lines = "Select groups with 1–6 or 0, then: F1 Hold · F2 Attack · F3 Move (right-click the spot) · F4 Retreat · F5 Charge · F6 Advance · F7 Fall back · F8 Follow · F11 Face. "
                    + "Backspace retreats everyone; T is slow motion." + (siege ? " Charge storms the walls by the ways you chose." : "") + " F9 ends the practice.";
            }
            else
            {
                heading = "Over";
                lines = "Campaign (Tab) takes you back to your campaign, just as you left it.";
            }
            // When hidden, only a small button is left at the note's top-left corner, and clicking
            // it brings the full note back.
            if (_practiceHintsHidden)
            {
                Rect showTips = new Rect(w - 380 - 16, 70, 150, 40);
                if (IconButton(showTips, UiIcon.Help, "Practice tips", "Show the tips again.")) _practiceHintsHidden = false;
                return;
            }
            // The body text is measured at 348, the 380-wide note less 16 on each side, which
            // matches the label drawn at the bottom.
            float lineH = _small.CalcHeight(new GUIContent(lines), 348f);
            // The fixed 86 covers the icon row and heading above the body, which starts 76 down. A
            // body measuring 60 makes the note 146 tall.
            Rect r = new Rect(w - 380 - 16, 70, 380, 86 + lineH);
            Document(r, PaperKind.Note);
            Icon(new Rect(r.x + 14, r.y + 14, 22, 22), siege ? UiIcon.Battering : UiIcon.Weapons, Brass);
            GUI.Label(new Rect(r.x + 42, r.y + 12, r.width - 100, 24), (siege ? "Practice siege" : "Practice battle") + " · tips", _small);
            if (IconButton(new Rect(r.xMax - 44, r.y + 8, 32, 30), UiIcon.Minus, "", "Hide the tips.")) _practiceHintsHidden = true;
            GUI.Label(new Rect(r.x + 16, r.y + 42, r.width - 32, 30), heading, _heading);
            GUI.Label(new Rect(r.x + 16, r.y + 76, r.width - 32, lineH), lines, _small);
        }

        /// <summary>
        /// Every member down to the anvil forwards unchanged to its panel, keeping the callers'
        /// entry points on CampaignUi.
        /// </summary>
        internal bool SiegeWorksExpanded => SiegeWorksPanel.SiegeWorksExpanded;

        internal void ResetSiegeWorksView() => SiegeWorksPanel.ResetSiegeWorksView();
        internal void DrawSiegeWorks(Rect panel, SiegeState siege, int selectedSlot) => SiegeWorksPanel.DrawSiegeWorks(panel, siege, selectedSlot);
        internal static string SiegeWorkTime(double minutes) => SiegeWorksPanel.SiegeWorkTime(minutes);
        internal string SiegeAssaultPreparationHint(SiegeState siege) => SiegeWorksPanel.SiegeAssaultPreparationHint(siege);

        // Family, from keygoals.dynasty and PLUGIN_CAMPAIGN_SURFACE.
        internal bool SuccessionOpen => FamilyPanel.SuccessionOpen;
        internal bool PlayerSexPromptOpen => FamilyPanel.PlayerSexPromptOpen;
        internal void OpenFamily(FamilyOrigin origin = FamilyOrigin.Map) => FamilyPanel.OpenFamily(origin);
        internal void CloseFamily() => FamilyPanel.CloseFamily();
        internal void ResetFamilyView() => FamilyPanel.ResetFamilyView();

        internal void DrawFamily(float w, float h) => FamilyPanel.DrawFamily(w, h);
        internal void DrawSettlementNobles(Rect body, Settlement s) => FamilyPanel.DrawSettlementNobles(body, s);
        internal void DrawSuccession(float w, float h) => FamilyPanel.DrawSuccession(w, h);
        internal void DrawPlayerSexPrompt(float w, float h) => FamilyPanel.DrawPlayerSexPrompt(w, h);

        internal void ResetMilitaryPartyView() => MilitaryPartiesPanel.ResetMilitaryPartyView();
        internal void OpenMilitaryParties() => MilitaryPartiesPanel.OpenMilitaryParties();
        internal void DrawMilitaryParties(Rect r) => MilitaryPartiesPanel.DrawMilitaryParties(r);

        internal bool AnvilOpen => AnvilPanel.AnvilOpen;
        internal void CancelAnvil() => AnvilPanel.CancelAnvil();
        internal void OpenAnvil(Hero smith, CraftingOrderState order, string title, ForgingSetup setup) => AnvilPanel.OpenAnvil(smith, order, title, setup);
        internal void DrawAnvil(Rect r) => AnvilPanel.DrawAnvil(r);

        // ---- Weapon sheets -------------------------------------------------------

        // The same sheet on every screen a weapon is named: forging and order work, the party and the
        // gear, the town's sales, the notebooks, checks and duels. The item stands for its kind, so
        // no screen needs the weapon instance itself. keygoals.crafting, keygoals.gear and
        // PLUGIN_WEAPON_SHEETS.
        internal bool WeaponSheetOpen => !string.IsNullOrEmpty(_weaponSheetId) && C != null;

        /// <summary>
        /// Null arguments become empty strings, so WeaponSheetOpen turns false for a null item and
        /// an empty hero id stands for no hero.
        /// </summary>
        internal void OpenWeaponSheet(string itemId, string heroId = "")
        {
            _weaponSheetId = itemId ?? "";
            _weaponSheetHeroId = heroId ?? "";
        }

        internal void CloseWeaponSheet()
        {
            _weaponSheetId = "";
            _weaponSheetHeroId = "";
        }

        // The small "i" that lets a weapon be inspected, drawn only where the sheet can be shown.
        internal void WeaponSheetButton(Rect r, string itemId, string heroId = "")
        {
            // The button is drawn only for a non-empty id, when a campaign exists and a sheet with
            // a class can be built, so it never opens a sheet that has nothing to show.
            WeaponSheet sheet = !string.IsNullOrEmpty(itemId) && C != null ? C.WeaponSheet(itemId) : null;
            if (sheet == null || sheet.Class == null) return;
            if (IconButton(r, UiIcon.Info, "", "Stats: class, hands, damage, speed, reach and more."))
                OpenWeaponSheet(itemId, heroId);
        }

        internal void DrawWeaponSheet(float w, float h)
        {
            // The hero, if any, is passed to the sheet builder along with the item.
            Hero hero = C.State.Heroes.Get(_weaponSheetHeroId);
            WeaponSheet sheet = C.WeaponSheet(_weaponSheetId, hero);
            // A sheet that can no longer be built clears both ids, so the overlay closes itself at
            // once instead of drawing an empty page.
            if (sheet == null)
            {
                CloseWeaponSheet();
                return;
            }
            bool off = sheet.SecondLines.Count > 0;
            // The second part adds its own rows plus two more for its heading and gap. Eight main
            // lines and three second lines give 8 + 3 + 2 = 13 rows of 30.
            int lines = sheet.Lines.Count + (off ? sheet.SecondLines.Count + 2 : 0);
            // Empty notes are skipped here and in the drawing loop, and each note reserves its
            // measured height plus a 4-pixel gap.
            float notes = sheet.Notes.Where(n => n.Length > 0)
                .Sum(n => _small.CalcHeight(new GUIContent(n), PerfWidth) + 4);
            Dim(w, h);
            // With 13 rows and 40 of notes, the height is 236 + 390 + 40 + 70 = 736, capped at h -
            // 40, so a 700-tall screen gets 660.
            Rect panel = Center(w, h, 640, Mathf.Min(h - 40, 236 + lines * 30 + notes + 70));
            Document(panel, PaperKind.Missive);
            // The quality is appended to the origin only when it is set and not "Common".
            PanelHeading(panel, sheet.Origin + (sheet.Quality.Length > 0 && sheet.Quality != "Common" ? " · " + sheet.Quality : ""),
                sheet.Name, sheet.Use);
            float x = panel.x + 40;
            float y = panel.y + 128;
            float width = panel.width - 80;
            // The first row splits the width 42/38/20 between class, hands and tier, and the bow
            // icon is used for both bows and crossbows.
            IconValue(new Rect(x, y, width * 0.42f, 26), sheet.Family == WeaponFamily.Bow || sheet.Family == WeaponFamily.Crossbow ? UiIcon.Bow : UiIcon.Weapons, sheet.ClassName, "The kind of weapon: forged weapons of the same class are made the same way.");
            IconValue(new Rect(x + width * 0.42f, y, width * 0.38f, 26), UiIcon.Hero, sheet.Hands, "How it is held.");
            // A tier of zero or less leaves the last fifth of the row empty.
            if (sheet.Tier > 0) IconValue(new Rect(x + width * 0.8f, y, width * 0.2f, 26), UiIcon.Upgrade, "Tier " + sheet.Tier, "1 is plain, 5 the finest work.");
            y += 40;
            // Each call returns the y below its last row, which carries the layout on to the next
            // block.
            y = DrawSheetLines(x, y, width, sheet.Lines);
            if (off)
            {
                y += 6;
                GUI.Label(new Rect(x, y, width, 24), "With it: " + sheet.SecondName, _heading);
                y += 30;
                y = DrawSheetLines(x, y, width, sheet.SecondLines);
            }
            y += 6;
            foreach (string note in sheet.Notes.Where(n => n.Length > 0))
            {
                float noteH = _small.CalcHeight(new GUIContent(note), width);
                GUI.Label(new Rect(x, y, width, noteH), note, _small);
                y += noteH + 4;
            }
            PanelFooter(panel);
            // Both the button and the Escape key clear the ids.
            if (IconButton(new Rect(panel.xMax - 204, panel.yMax - 64, 180, 44), UiIcon.Close, "Close", "Back to where you were. [Esc]", true, true))
                CloseWeaponSheet();
            Event e = Event.current;
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                CloseWeaponSheet();
                // Consuming the key event keeps the same Escape press from reaching other handlers
                // in this GUI pass.
                e.Use();
            }
        }

        /// <summary>
        /// Draws one 30-pixel row per line and returns the y below the last row: the label in the
        /// first 170 pixels, the value from 172, and a bar from 310 to the right edge.
        /// </summary>
        float DrawSheetLines(float x, float y, float width, List<WeaponSheetLine> lines)
        {
            foreach (WeaponSheetLine line in lines)
            {
                Rect text = new Rect(x, y, width, 26);
                GUI.Label(new Rect(x, y, 170, 26), line.Label, _label);
                // The value style falls back to the label style when _value is null.
                GUI.Label(new Rect(x + 172, y, 130, 26), line.Value, _value ?? _label);
                // A negative Bar means the line has no bar.
                if (line.Bar >= 0) ProgressBar(new Rect(x + 310, y + 10, width - 310, 7), (float)line.Bar);
                // The hover tip covers the whole row, not just the label, and repeats the label
                // ahead of the tip text.
                if (line.Tip.Length > 0) Hint(text, line.Label + ": " + line.Tip);
                y += 30;
            }
            return y;
        }

        // ---- Clan troops ---------------------------------------------------------

        internal void ResetClanArmyView() => ClanArmyPanel.ResetClanArmyView();
        /// <summary>
        /// Opening and drawing the clan troops page are left entirely to ClanArmyPanel.
        /// </summary>
        internal void OpenClanArmy() => ClanArmyPanel.OpenClanArmy();
        internal void DrawClanArmy(Rect r) => ClanArmyPanel.DrawClanArmy(r);

        // ---- Character creation and life stages ----------------------------------

        // keygoals.life_stages. The six ages of a life, in story order: the mixes live with each hero,
        // the creation screen reads them from here.
        internal static int CreationStageCount => CreationLifePanel.CreationStageCount;
        /// <summary>
        /// Stage names and counts are static, so the creation screen can read them without an
        /// instance.
        /// </summary>
        internal static string CreationStageName(int index) => CreationLifePanel.CreationStageName(index);
        internal void ResetCreationLife() => CreationLifePanel.ResetCreationLife();
        internal SortedDictionary<string, int> CreationPlacedFocus() => CreationLifePanel.CreationPlacedFocus();
        internal SortedDictionary<string, int> CreationStageFocus() => CreationLifePanel.CreationStageFocus();
        internal SortedDictionary<string, int> CreationSkills() => CreationLifePanel.CreationSkills();
        internal static string CreationBonuses(CharacterChoiceDef choice) => CreationLifePanel.CreationBonuses(choice);

        /// <summary>
        /// Drawing the creation page is left to CreationLifePanel, which also holds the focus and
        /// skill tallies returned above.
        /// </summary>
        internal void DrawCreationLife(Rect r) => CreationLifePanel.DrawCreationLife(r);
    }
}
