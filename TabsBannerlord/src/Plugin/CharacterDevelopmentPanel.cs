/*
 * Draws a hero's character-development section with Unity's immediate-mode GUI: focus and
 * attribute totals, one header per attribute with point dots and a raise button, two-column skill
 * rows with XP progress and focus buttons, and a two-step retraining review. Styles, colours and
 * drawing helpers come from the host CampaignUi, which also keeps the pending retraining quote and
 * hero name between frames. Each button press sends a command to the campaign and passes its
 * result to the host's CommandFeedback. CharacterSkillsHeight repeats the vertical arithmetic of
 * DrawCharacterSkills, so both must change together.
 */
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    internal sealed class CharacterDevelopmentPanel
    {
        private readonly CampaignUi Ui;
        /// <summary>
        /// Skill rows are spaced by this height plus a 6-pixel gap, both in the drawing loop and in
        /// CharacterSkillsHeight.
        /// </summary>
        private const float SkillRowHeight = 66f;
        private const float AttributeHeaderHeight = 36f;

        internal CharacterDevelopmentPanel(CampaignUi host) => Ui = host;
        private Campaign C => Ui.C;
        private GUIStyle _heading => Ui._heading;
        private string _heroRetrainingName => Ui._heroRetrainingName;
        private HeroRetrainingQuote _heroRetrainingReview => Ui._heroRetrainingReview;
        private GUIStyle _iconText => Ui._iconText;
        private GUIStyle _label => Ui._label;
        private GUIStyle _small => Ui._small;

        internal void ClearHeroRetrainingReview()
        {
            Ui._heroRetrainingReview = null;
            Ui._heroRetrainingName = "";
        }

        /// <summary>
        /// Returns true only when a review was open and has now been cleared; false means there was
        /// nothing to dismiss.
        /// </summary>
        internal bool DismissHeroRetrainingReview()
        {
            if (_heroRetrainingReview == null) return false;
            ClearHeroRetrainingReview();
            return true;
        }

        /// <summary>
        /// Adds a 236-pixel top band, then per attribute a 36-pixel header plus half its skill
        /// count rounded up, times 72 per row, then 20 of padding. For example, an attribute with 3
        /// skills takes 36 + 2 × 72 = 180.
        /// </summary>
        internal static float CharacterSkillsHeight() => 236f
            + Skills.Attributes.Sum(a => AttributeHeaderHeight + ((Skills.Of(a.Id).Count() + 1) / 2) * (SkillRowHeight + 6f)) + 20f;

        internal void DrawCharacterSkills(Hero hero, float contentWidth, bool recruitment)
        {
            var available = C.HeroFocusAvailable(hero);
            var budget = C.HeroFocusBudget(hero);
            var attributePoints = C.HeroAttributePointsAvailable(hero);
            var focusTooltip = $"{available} focus points available; {budget - available} of {budget} spent.\n"
                + $"Two at level 1, then one a level. Each point (up to {5} a skill) adds 20% to that skill's learning and 30 to its learning limit.\nRetraining in a friendly town returns spent focus and clears perk choices. Skills and XP are kept.";
            var attributeTooltip = $"{attributePoints} attribute point{(attributePoints == 1 ? "" : "s")} to spend. A new one every {4} levels.\n"
                + $"Each attribute runs from {2} to {10}. Every point above {2} adds 10% to the learning of its skills and 20 to their learning limits. Attributes can't be retrained.";
            Ui.IconValue(new Rect(0f, 199f, 150f, 24f), UiIcon.Upgrade, $"{available} focus", focusTooltip, available > 0 ? Ui.Brass : Ui.Muted);
            Ui.IconValue(new Rect(160f, 199f, 190f, 24f), UiIcon.Star, $"{attributePoints} attribute pt{(attributePoints == 1 ? "" : "s")}", attributeTooltip, attributePoints > 0 ? Ui.Brass : Ui.Muted);
            // Shows the spent/budget summary at the right edge, and the Hint over the same area
            // gives it the focus tooltip.
            GUI.Label(new Rect(contentWidth - 120f, 201f, 120f, 22f), $"{budget - available} / {budget} focus", _small);
            Ui.Hint(new Rect(contentWidth - 120f, 199f, 120f, 26f), focusTooltip);
            var y = 236f;
            // Splits the width into two equal columns with a 12-pixel gap between them.
            var columnWidth = (contentWidth - 12f) / 2f;
            foreach (var attribute in Skills.Attributes)
            {
                var value = Campaign.HeroAttribute(hero, attribute.Id);
                // While recruiting, a fixed reason blocks spending. Otherwise an empty reason from
                // the campaign means the raise is allowed.
                var reason = recruitment ? "Recruit this companion to spend their attribute points." : C.HeroAttributeChoiceReason(hero.Id, attribute.Id);
                // At value 5 this reads 1.3× and +60. At value 2 it reads 1.0× and 0, because the
                // three-part format prints zero without a sign.
                var tooltip = $"{attribute.Name} {value} / {10}\n{attribute.Description}"
                    + $"\nIts skills learn {(1 + 0.1 * (value - 2)):0.0}× as fast, and their learning limits are {20 * (value - 2):+0;-0;0} from it.";
                Ui.Divider(0f, y + 2f, contentWidth);
                Ui.SectionLabel(new Rect(0f, y + 10f, 150f, 20f), attribute.Name);
                GUI.Label(new Rect(150f, y + 6f, 40f, 26f), value.ToString(), _heading);
                // Ten dots: those below the current value are filled in brass, and the rest are
                // faint and outlined.
                for (var dot = 0; dot < 10; dot++)
                {
                    var rect = new Rect(196f + dot * 17f, y + 14f, 12f, 10f);
                    Ui.Fill(rect, dot < value ? Ui.Brass : new Color(Ui.Edge.r, Ui.Edge.g, Ui.Edge.b, 0.18f));
                    if (dot >= value) Ui.Outline(rect, Ui.Edge, 1f);
                }
                Ui.Hint(new Rect(0f, y + 4f, contentWidth - 40f, 28f), tooltip);
                // The button is enabled only when there is no blocking reason. The tooltip then
                // names the value the attribute would reach.
                if (Ui.IconButton(new Rect(contentWidth - 32f, y + 6f, 30f, 26f), UiIcon.Plus, "", string.IsNullOrEmpty(reason) ? $"Raise {attribute.Name} to {value + 1}." : reason, string.IsNullOrEmpty(reason)))
                    Ui.CommandFeedback(C.InvestHeroAttribute(hero.Id, attribute.Id));
                y += AttributeHeaderHeight;
                var ofAttribute = Skills.Of(attribute.Id).ToList();
                // Even indexes go in the left column and odd ones in the right, with rows
                // advancing every two skills. Index 3 lands in the right column of the second row.
                for (var i = 0; i < ofAttribute.Count; i++)
                    DrawSkillRow(hero, ofAttribute[i].Id, new Rect((i % 2) * (columnWidth + 12f), y + (i / 2) * (SkillRowHeight + 6f), columnWidth, SkillRowHeight), recruitment);
                // Advances past this attribute's skill rows using the same rounded-up row count as
                // CharacterSkillsHeight.
                y += ((ofAttribute.Count + 1) / 2) * (SkillRowHeight + 6f);
            }
        }

        private void DrawSkillRow(Hero hero, string skill, Rect row, bool recruitment)
        {
            var value = hero.Skill(skill);
            // A skill missing from SkillXp leaves xp at its default of zero.
            hero.SkillXp.TryGetValue(skill, out var xp);
            var remainder = 0d;
            // If the remainder dictionary is null or has no entry for this skill, remainder stays
            // 0.
            hero.SkillXpRemainders?.TryGetValue(skill, out remainder);
            var awarded = xp + remainder;
            var focus = C.HeroSkillFocus(hero, skill);
            var rate = C.HeroLearningRate(hero, skill);
            var limit = C.HeroLearningLimit(hero, skill);
            var reason = recruitment ? "Recruit this companion to spend their focus points." : C.HeroFocusChoiceReason(hero.Id, skill);
            var learningTooltip = $"Focus {focus} / {5}: learns at {rate:0.00}× (with its attribute).\n"
                + $"Learning limit {limit}: past it the skill learns ever more slowly. Focus and its attribute raise the limit.\n"
                + "Daily training limits are counted before the learning rate.";
            // XP needed for the next level is 50 + 10 × skill, so a skill of 40 needs 450. From
            // 300 upward the tooltip shows the maximum message instead.
            var tooltip = $"{CampaignUi.CharacterSkillName(skill)} {value}\n{(value >= 300 ? "Maximum skill reached." : $"{awarded:0.#} / {50 + value * 10:N0} XP to the next level.")}\n{learningTooltip}\n{CampaignUi.CharacterSkillEffect(skill)}";
            Ui.Surface(row);
            Ui.Icon(new Rect(row.x + 8f, row.y + 7f, 22f, 22f), CampaignUi.CharacterSkillIcon(skill), Ui.Brass);
            GUI.Label(new Rect(row.x + 36f, row.y + 6f, row.width - 80f, 23f), CampaignUi.CharacterSkillName(skill), _label);
            GUI.Label(new Rect(row.xMax - 40f, row.y + 5f, 36f, 24f), value.ToString(), _heading);
            // The bar fills to awarded over needed, so 225 of 450 gives half a bar. At 300 or more
            // the bar is drawn full.
            Ui.ProgressBar(new Rect(row.x + 36f, row.y + 30f, row.width - 44f, 3f), value >= 300 ? 1f : (float)awarded / (50 + value * 10));
            Ui.Hint(new Rect(row.x, row.y, row.width, 36f), tooltip);
            for (var dot = 0; dot < 5; dot++)
            {
                var rect = new Rect(row.x + 10f + dot * 15f, row.y + 44f, 11f, 9f);
                Ui.Fill(rect, dot < focus ? Ui.Brass : new Color(Ui.Edge.r, Ui.Edge.g, Ui.Edge.b, 0.18f));
                if (dot >= focus) Ui.Outline(rect, Ui.Edge, 1f);
            }
            GUI.Label(new Rect(row.x + 88f, row.y + 39f, 50f, 22f), $"{rate:0.0}×", _small);
            GUI.Label(new Rect(row.x + 136f, row.y + 39f, row.width - 176f, 22f), $"≤{limit}", _small);
            Ui.Hint(new Rect(row.x + 6f, row.y + 38f, row.width - 46f, 24f), learningTooltip);
            var buttonRect = new Rect(row.xMax - 34f, row.y + 37f, 28f, 24f);
            var buttonReason = string.IsNullOrEmpty(reason) ? $"Spend 1 focus on {CampaignUi.CharacterSkillName(skill)}: faster learning and +{30} to its limit." : reason;
            if (Ui.IconButton(buttonRect, UiIcon.Plus, "", buttonReason, string.IsNullOrEmpty(reason)))
                Ui.CommandFeedback(C.InvestHeroFocus(hero.Id, skill));
        }

        internal void DrawHeroRetraining(Hero hero, float contentWidth, float y, bool recruitment)
        {
            Ui.Divider(0f, y, contentWidth);
            // The quote is fetched every frame, including during review, so its revision can be
            // compared with the stored one.
            var quote = C.QuoteHeroRetraining(hero.Id);
            var resets = "Refunds all focus and clears every perk. Skills, XP and daily training limits stay.";
            if (_heroRetrainingReview == null)
            {
                var reason = recruitment ? "Recruit this companion to manage their development." : quote.Reason;
                var tooltip = string.IsNullOrEmpty(reason) ? $"Review retraining for {hero.Name}.\n{resets}" : $"{reason}\n{resets}";
                if (Ui.IconButton(new Rect(0f, y + 14f, 166f, 34f), UiIcon.Upgrade, "Retrain", tooltip, !recruitment && quote.Allowed))
                {
                    // Storing the quote on the host switches this section into review mode from
                    // the next frame on.
                    Ui._heroRetrainingReview = quote;
                    Ui._heroRetrainingName = hero.Name;
                }
                Ui.IconValue(new Rect(184f, y + 19f, contentWidth - 184f, 25f), UiIcon.Gold, $"{quote.Cost:N0}", "Cost in denars. Needs a friendly town, with this hero in your party.", Ui.Muted);
                return;
            }
            var pending = _heroRetrainingReview;
            // The review counts as expired once the campaign's current revision for this
            // retraining differs from the revision captured when the review was opened.
            var changed = pending.ExpectedRevision != quote.ExpectedRevision;
            // Blocking reasons are checked in order: recruitment, a different hero now on screen,
            // an expired review, then the live quote's own reason.
            var confirmReason = recruitment ? "Recruit this companion to manage their development."
                : pending.HeroId != hero.Id ? "Choose the reviewed hero again." : changed ? "Something changed. Cancel and check again." : quote.Reason;
            Ui.EnsureIconStyles();
            GUI.Label(new Rect(0f, y + 12f, contentWidth - 118f, 25f), $"Retrain {_heroRetrainingName}?", _iconText);
            Ui.Hint(new Rect(0f, y + 12f, contentWidth - 118f, 25f), $"{_heroRetrainingName}\n{resets}");
            Ui.IconValue(new Rect(contentWidth - 108f, y + 12f, 108f, 25f), UiIcon.Gold, $"{pending.Cost:N0}", "Retraining cost, in denars.", Ui.Brass);
            GUI.Label(new Rect(0f, y + 43f, contentWidth, 22f), "Reset focus & perks · Keep skills & XP", _small);
            Ui.Hint(new Rect(0f, y + 40f, contentWidth, 28f), resets);
            if (Ui.IconButton(new Rect(0f, y + 75f, 166f, 34f), UiIcon.Check, "Confirm", string.IsNullOrEmpty(confirmReason) ? resets : confirmReason, string.IsNullOrEmpty(confirmReason), true))
            {
                // Retrains the hero and revision held in the stored quote rather than the hero
                // being displayed. The review is cleared before the result is reported.
                var result = C.RetrainHero(pending.HeroId, pending.ExpectedRevision);
                ClearHeroRetrainingReview();
                Ui.CommandFeedback(result);
            }
            // Cancel is always enabled and only discards the pending review.
            if (Ui.IconButton(new Rect(178f, y + 75f, 150f, 34f), UiIcon.Close, "Cancel", "Keep this hero's focus, perks and denars.", true))
                ClearHeroRetrainingReview();
            // The warning row appears only while Confirm is disabled. It reads "Review expired"
            // only when the revision changed.
            if (!string.IsNullOrEmpty(confirmReason))
                Ui.IconValue(new Rect(0f, y + 119f, contentWidth, 24f), UiIcon.Warning, changed ? "Review expired" : "Unavailable", confirmReason, Ui.Muted);
        }
    }
}
