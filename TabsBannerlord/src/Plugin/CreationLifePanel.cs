/*
 * Draws the second step of character creation with Unity's immediate-mode GUI: a row of tabs, one
 * per life stage plus a final age tab, then either a grid of choice cards for the selected stage
 * or the age cards with a focus-placement panel. The selected tab, age, per-stage choice ids and
 * player-placed focus all live on the host CampaignUi and are read through the expression-bodied
 * properties below. Clicking a different choice or age stores it and then calls
 * ReconcileCreationFocus, so placed focus fits the new per-skill cap and free pool. Stage focus
 * and skill values are recomputed from CharacterCreation on every draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    // Character-creation "life stages" UI: the life-stage choices, the starting-age
    // picker, and placing that age's free focus points. All the rules live in Core
    // (CharacterCreation); this only draws them. GUIStyle fields are shared via CampaignUi
    // (this panel is constructed with its host).
    internal sealed class CreationLifePanel
    {
        /// <summary>
        /// Owner of the shared state; writes go through Ui because the properties below have no
        /// setters.
        /// </summary>
        private readonly CampaignUi Ui;
        /// <summary>
        /// Built lazily on the first age-panel draw as a no-wrap copy of the label style, then
        /// reused every frame.
        /// </summary>
        private GUIStyle _skillLine;

        internal CreationLifePanel(CampaignUi host)
        {
            Ui = host;
        }

        /// <summary>
        /// Read-only views of host fields; the two dictionary properties hand back the host's own
        /// maps, so Clear and indexer writes here change host state.
        /// </summary>
        private GUIStyle _button => Ui._button;
        private int _creationAge => Ui._creationAge;
        private SortedDictionary<string, int> _creationFocus => Ui._creationFocus;
        private int _creationStage => Ui._creationStage;
        private SortedDictionary<string, string> _creationStages => Ui._creationStages;
        private GUIStyle _heading => Ui._heading;
        private GUIStyle _label => Ui._label;
        private GUIStyle _small => Ui._small;

        // The life-stage tabs plus the Age tab.
        internal static int CreationStageCount => CharacterCreation.LifeStages.Count + 1;

        // Tab name for a stage index; the Age tab is the last one.
        internal static string CreationStageName(int index)
        {
            // Any index at or past the life-stage count is the age tab; with three life stages,
            // index 3 returns "Age".
            if (index >= CharacterCreation.LifeStages.Count)
            {
                return "Age";
            }

            return CharacterCreation.LifeStages[index].Name;
        }

        /// <summary>
        /// Restores defaults: first tab, age 30, the first choice of every stage preselected and no
        /// placed focus. Each stage must have at least one choice, since Choices[0] is indexed.
        /// </summary>
        internal void ResetCreationLife()
        {
            Ui._creationStage = 0;
            Ui._creationAge = 30;
            _creationStages.Clear();
            foreach (LifeStageDef stage in CharacterCreation.LifeStages)
            {
                _creationStages[stage.Id] = stage.Choices[0].Id;
            }

            _creationFocus.Clear();
        }

        // Focus the player has placed themselves (stage-earned points are handled separately).
        internal SortedDictionary<string, int> CreationPlacedFocus()
        {
            SortedDictionary<string, int> placed = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, int> pair in _creationFocus)
            {
                // Zero entries, left by the minus button or by reconciliation, are dropped here,
                // so callers only see positive counts.
                if (pair.Value > 0)
                {
                    placed[pair.Key] = pair.Value;
                }
            }

            return placed;
        }

        // Focus earned by the chosen life stages (empty while any stage is unchosen).
        internal SortedDictionary<string, int> CreationStageFocus()
        {
            // Any non-empty text from LifeStagesReason yields an empty map rather than a partial
            // one.
            if (CharacterCreation.LifeStagesReason(_creationStages).Length != 0)
            {
                return new SortedDictionary<string, int>(StringComparer.Ordinal);
            }

            return CharacterCreation.LifeStageFocus(_creationStages);
        }

        /// <summary>
        /// Starting skill values from the chosen stages, empty under the same condition as
        /// CreationStageFocus; the age panel then shows 5 for any skill absent from the map.
        /// </summary>
        internal SortedDictionary<string, int> CreationSkills()
        {
            if (CharacterCreation.LifeStagesReason(_creationStages).Length != 0)
            {
                return new SortedDictionary<string, int>(StringComparer.Ordinal);
            }

            return CharacterCreation.LifeStageSkills(_creationStages);
        }

        // Avoid silent overflow when changing age or choices: cap each skill first,
        // then remove player-invested points starting from the last skill. Life-stage
        // earned points remain fixed.
        internal void ReconcileCreationFocus()
        {
            SortedDictionary<string, int> stage = CreationStageFocus();
            // Keys are copied with ToList because values are reassigned inside the loop.
            foreach (string id in _creationFocus.Keys.ToList())
            {
                int fromLife = stage.TryGetValue(id, out int sv) ? sv : 0;
                // Combined focus per skill is capped at 5. Example: the stages give 2 and the
                // player placed 4, so max is 3 and placed drops to 3; if stages alone gave more
                // than 5, max is negative and placed clamps to 0.
                int max = 5 - fromLife;
                if (_creationFocus[id] > max)
                {
                    _creationFocus[id] = Math.Max(0, max);
                }
            }

            int freePool = CharacterCreation.FreeFocusPool(_creationAge);
            // Walks skills from last to first, recomputing the excess each time. Example: pool 4,
            // placed total 6; the last skill holding 1 drops to 0, leaving excess 1, and the next
            // skill holding 3 drops to 2, after which the loop breaks.
            foreach (string id in SkillIds.All.Reverse())
            {
                int excess = _creationFocus.Values.Sum() - freePool;
                if (excess <= 0)
                {
                    break;
                }

                if (_creationFocus.TryGetValue(id, out int placed) && placed > 0)
                {
                    _creationFocus[id] = Math.Max(0, placed - excess);
                }
            }
        }

        internal static string CreationBonuses(CharacterChoiceDef choice)
        {
            // Produces text such as "+1 A · +2 B" in the order SkillBonuses enumerates.
            return string.Join(" · ", choice.SkillBonuses.Select(pair => "+" + pair.Value + " " + CampaignUi.CharacterSkillName(pair.Key)));
        }

        // Step 2 of creation: the life stages, then the starting age.
        internal void DrawCreationLife(Rect r)
        {
            // Clamps a stale tab index into range and writes it back, so the body below always has
            // a tab to draw.
            Ui._creationStage = Mathf.Clamp(_creationStage, 0, CreationStageCount - 1);
            // n tabs share the width with n-1 gaps of 8; for width 800 and 4 tabs each tab is (800
            // - 24) / 4 = 194.
            float tabWidth = (r.width - 8f * (CreationStageCount - 1)) / CreationStageCount;
            for (int i = 0; i < CreationStageCount; i++)
            {
                Rect tab = new Rect(r.x + i * (tabWidth + 8f), r.y, tabWidth, 32f);
                if (Ui.Button(tab, (i + 1) + ". " + CreationStageName(i), true, i == _creationStage))
                {
                    Ui._creationStage = i;
                    GUI.FocusControl(null);
                }

                if (i < CharacterCreation.LifeStages.Count)
                {
                    // Looks up the stored choice id for this stage, passing an empty string when
                    // none is stored; a null result shows "not chosen" in the hint.
                    CharacterChoiceDef current = CharacterCreation.LifeStageChoice(CharacterCreation.LifeStages[i].Id, _creationStages.TryGetValue(CharacterCreation.LifeStages[i].Id, out string stale) ? stale : "");
                    Ui.Hint(tab, CreationStageName(i) + ": " + (current?.Name ?? "not chosen"));
                }
                else
                {
                    Ui.Hint(tab, "Age " + _creationAge + " and the focus you place yourself.");
                }
            }

            // The body starts 48 below the top: 32 for the tabs plus 16 of spacing.
            Rect body = new Rect(r.x, r.y + 48f, r.width, r.height - 48f);
            if (_creationStage < CharacterCreation.LifeStages.Count)
            {
                DrawCreationStage(body, CharacterCreation.LifeStages[_creationStage]);
            }
            else
            {
                DrawCreationAge(body);
            }
        }

        // One life stage: the prompt, then its options as tall two-column cards with a
        // skill icon, the choice, its description, and the bonuses it gives.
        internal void DrawCreationStage(Rect r, LifeStageDef stage)
        {
            Ui.Title(new Rect(r.x, r.y, r.width - 40f, 38f), stage.Prompt);
            Ui.Icon(new Rect(r.xMax - 24f, r.y + 8f, 22f, 22f), UiIcon.Help, Ui.Muted, "Each choice raises two skills and puts a focus point in the first (+20% learning). Together they become your character's story.");
            GUI.Label(new Rect(r.x, r.y + 40f, r.width, 24f), "Choose one. The first skill also gains a focus point.", _small);

            const float gap = 12f;
            float top = r.y + 76f;
            float cardWidth = (r.width - gap * 1f) / 2f;
            // Ceiling division by two for a two-column grid; 5 choices need 3 rows.
            int rows = (stage.Choices.Count + 2 - 1) / 2;
            // Space left under the prompt is split among rows, capped at 150 per card; Math.Max(1,
            // rows) keeps an empty choice list from dividing by zero.
            float cardHeight = Math.Min(150f, (r.yMax - top - gap * (rows - 1)) / Math.Max(1, rows));
            // Read once before the loop, so after a click the outline and check mark move on the
            // next frame.
            string chosen = _creationStages.TryGetValue(stage.Id, out string cur) ? cur : "";
            for (int i = 0; i < stage.Choices.Count; i++)
            {
                CharacterChoiceDef choice = stage.Choices[i];
                // i % 2 picks the column and i / 2 the row.
                Rect card = new Rect(r.x + (i % 2) * (cardWidth + gap), top + (i / 2) * (cardHeight + gap), cardWidth, cardHeight);
                // An empty-content button serves as the card backdrop, with labels drawn over it
                // afterwards; clicking the already-chosen card changes nothing and skips
                // reconciliation.
                if (Ui.UiButton(card, GUIContent.none, _button) && chosen != choice.Id)
                {
                    _creationStages[stage.Id] = choice.Id;
                    ReconcileCreationFocus();
                }

                bool isChosen = chosen == choice.Id;
                if (isChosen)
                {
                    Ui.Outline(card, Ui.Brass, 2f);
                }

                // The primary skill drives the card icon and the "+1 focus" line, matching the
                // help text about the first skill.
                string focus = CharacterCreation.PrimarySkill(choice);
                Ui.Icon(new Rect(card.x + 14f, card.y + 14f, 28f, 28f), CampaignUi.CharacterSkillIcon(focus), isChosen ? Ui.Brass : (Color?)null);
                GUI.Label(new Rect(card.x + 54f, card.y + 10f, card.width - 90f, 32f), choice.Name, _heading);
                if (isChosen)
                {
                    Ui.Icon(new Rect(card.xMax - 32f, card.y + 14f, 20f, 20f), UiIcon.Check, Ui.Brass);
                }

                GUI.Label(new Rect(card.x + 14f, card.y + 48f, card.width - 28f, cardHeight - 84f), choice.Description, _small);
                GUI.Label(new Rect(card.x + 14f, card.yMax - 32f, card.width - 28f, 24f), CreationBonuses(choice) + " · +1 focus " + CampaignUi.CharacterSkillName(focus), _label);
                Ui.Hint(card, choice.Name + "\n" + choice.Description + "\n" + CreationBonuses(choice) + "\n+1 focus point in " + CampaignUi.CharacterSkillName(focus) + ".");
            }
        }

        // The Age tab: pick a starting age, then see the skills it gives and place the
        // focus that age provides.
        internal void DrawCreationAge(Rect r)
        {
            Ui.Title(new Rect(r.x, r.y, r.width - 40f, 38f), "You set out on your adventure at the age of…");
            Ui.Icon(new Rect(r.xMax - 24f, r.y + 8f, 22f, 22f), UiIcon.Help, Ui.Muted, "Older: more focus to place. Younger: more savings. Age only sets these starting values.");

            int ages = CharacterCreation.Ages.Count;
            const float gap = 12f;
            // Age cards share the width like the tabs, with ages-1 gaps of 12.
            float cardWidth = (r.width - gap * (ages - 1)) / ages;
            for (int i = 0; i < ages; i++)
            {
                StartingAgeDef startAge = CharacterCreation.Ages[i];
                Rect card = new Rect(r.x + i * (cardWidth + gap), r.y + 50f, cardWidth, 112f);
                // Same as the stage cards: only a different age is stored and reconciled.
                if (Ui.UiButton(card, GUIContent.none, _button) && _creationAge != startAge.Age)
                {
                    Ui._creationAge = startAge.Age;
                    ReconcileCreationFocus();
                }

                bool chosen = _creationAge == startAge.Age;
                if (chosen)
                {
                    Ui.Outline(card, Ui.Brass, 2f);
                }

                Ui.Title(new Rect(card.x + 14f, card.y + 8f, 70f, 40f), startAge.Age.ToString());
                GUI.Label(new Rect(card.x + 84f, card.y + 14f, card.width - 98f, 28f), startAge.Name, _heading);
                if (chosen)
                {
                    Ui.Icon(new Rect(card.xMax - 30f, card.y + 12f, 20f, 20f), UiIcon.Check, Ui.Brass);
                }

                // Gold is shown only when positive, formatted with thousands separators.
                GUI.Label(new Rect(card.x + 14f, card.y + 50f, card.width - 28f, 30f), "+" + startAge.FreeFocus + " focus" + (startAge.Gold > 0L ? " · +" + startAge.Gold.ToString("N0") + " denars" : ""), _label);
                GUI.Label(new Rect(card.x + 14f, card.y + 78f, card.width - 28f, 30f), startAge.Description, _small);
                Ui.Hint(card, "Age " + startAge.Age + " (" + startAge.Name + ")\n" + startAge.Description + "\n+" + startAge.FreeFocus + " focus point" + (startAge.FreeFocus == 1 ? "" : "s") + " to place" + (startAge.Gold > 0L ? ", and " + startAge.Gold.ToString("N0") + " denars added to your starting gold." : "."));
            }

            int freePool = CharacterCreation.FreeFocusPool(_creationAge);
            SortedDictionary<string, int> placed = CreationPlacedFocus();
            // Only player-placed focus draws from the pool; stage-earned focus does not.
            int remaining = freePool - placed.Values.Sum();

            Rect panel = new Rect(r.x, r.y + 178f, r.width, r.yMax - r.y - 178f);
            Ui.Surface(panel);
            Ui.SectionLabel(new Rect(panel.x + 16f, panel.y + 12f, 400f, 20f), "Place your focus");
            GUI.Label(new Rect(panel.xMax - 316f, panel.y + 6f, 300f, 30f), remaining + " of " + freePool + " left to place", _heading);
            // The age's share is the pool minus the level-one points, found by subtraction.
            GUI.Label(new Rect(panel.x + 16f, panel.y + 36f, panel.width - 32f, 22f), "Your first level's " + Campaign.HeroFocusPointsForLevel(1) + " points and your age's " + (freePool - Campaign.HeroFocusPointsForLevel(1)) + ". Solid pips come from your life story, red ones are yours, hollow ones are free. Place what's left later on the Character screen.", _small);

            SortedDictionary<string, int> stageFocus = CreationStageFocus();
            SortedDictionary<string, int> skills = CreationSkills();
            float topY = panel.y + 70f;
            float colWidth = (panel.width - 32f - 20f) / 2f;
            // Skills fill column by column: with 18 skills there are 9 rows, and index 9 starts
            // the right column.
            int rows = (SkillIds.All.Length + 2 - 1) / 2;
            // Rows share the panel height below the header, capped at 52 each.
            float rowHeight = Math.Min(52f, (panel.yMax - topY - 10f) / rows);

            for (int i = 0; i < SkillIds.All.Length; i++)
            {
                string id = SkillIds.All[i];
                Rect row = new Rect(panel.x + 16f + (i / rows) * (colWidth + 20f), topY + (i % rows) * rowHeight, colWidth, rowHeight - 6f);
                int fromLife = stageFocus.TryGetValue(id, out int lv2) ? lv2 : 0;
                int fromMe = placed.TryGetValue(id, out int p) ? p : 0;
                float controlSize = Mathf.Min(34f, row.height);

                Ui.Icon(new Rect(row.x, row.y + (row.height - 22f) / 2f, 22f, 22f), CampaignUi.CharacterSkillIcon(id));
                // The text colour is copied every frame so the cached style follows the label
                // style's current colour.
                GUIStyle nameStyle = _skillLine ?? (_skillLine = CampaignUi.NoWrap(_label));
                nameStyle.normal.textColor = _label.normal.textColor;
                GUI.Label(new Rect(row.x + 30f, row.y + (row.height - 24f) / 2f, 128f, 24f), Ui.FitLine(CampaignUi.CharacterSkillName(id), nameStyle, 128f), nameStyle);
                // A skill missing from the map, including every skill while the stages return
                // empty, displays as 5.
                GUI.Label(new Rect(row.x + 160f, row.y + (row.height - 26f) / 2f, 44f, 26f), (skills.TryGetValue(id, out int s2) ? s2 : 5).ToString(), _heading);
                Ui.DrawFocusPips(new Rect(row.x + 210f, row.center.y - 5f, row.width - 210f - 92f, 10f), fromLife, fromMe);

                bool canRemove = fromMe > 0;
                // Removing only touches the player's own points, never stage-earned ones; adding
                // needs a free point and a combined total below 5.
                bool canAdd = remaining > 0 && fromLife + fromMe < 5;
                if (Ui.IconButton(new Rect(row.xMax - 84f, row.center.y - controlSize / 2f, 38f, controlSize), UiIcon.Minus, "", canRemove ? "Take back a focus point from " + CampaignUi.CharacterSkillName(id) + "." : "You haven't put any focus here.", canRemove, false))
                {
                    // Edits here do not call ReconcileCreationFocus; the enabled checks above gate
                    // them, and a resulting zero entry is filtered out by CreationPlacedFocus.
                    _creationFocus[id] = fromMe - 1;
                }

                // The disabled tooltip names the first reason that applies, checking for an empty
                // pool before the full skill.
                if (Ui.IconButton(new Rect(row.xMax - 40f, row.center.y - controlSize / 2f, 38f, controlSize), UiIcon.Plus, "", canAdd ? "Place a focus point in " + CampaignUi.CharacterSkillName(id) + "." : remaining <= 0 ? "No focus left to place." : "This skill already has " + 5 + " focus points.", canAdd, false))
                {
                    _creationFocus[id] = fromMe + 1;
                }

                Ui.Hint(new Rect(row.x, row.y, row.width - 92f, row.height), CampaignUi.CharacterSkillName(id) + ": focus " + (fromLife + fromMe) + " / " + 5 + " (" + fromLife + " from your life story, " + fromMe + " placed by you).\n" + CampaignUi.CharacterSkillEffect(id));
            }
        }
    }
}
