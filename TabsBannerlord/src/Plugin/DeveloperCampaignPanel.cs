/*
 * Draws the developer pages for the player's clan, heroes, party, horses, settlements and
 * diplomacy with Unity's immediate-mode GUI, and runs the developer time skip. Each Draw method
 * rebuilds its rows every frame from campaign state. Most buttons go through DevAction, which
 * calls one Campaign developer command on the click frame and passes its CommandResult to the
 * host's feedback. Selections, filters, scroll positions and the skip counters live on the
 * CampaignUi host, so they survive between frames. A skip starts in StartDeveloperSkip, advances
 * one slice per UpdateDeveloperSkip call and ends in StopDeveloperSkip, which reports the minutes
 * done.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The developer pages (clan, hero, party, world) and the developer time skip.
    /// </summary>
    internal sealed class DeveloperCampaignPanel
    {
        /// <summary>
        /// Host that owns the shared widgets, styles and the developer page state; the panel holds
        /// nothing else, so all state it reads or writes lives on the host.
        /// </summary>
        private readonly CampaignUi Ui;

        internal DeveloperCampaignPanel(CampaignUi host)
        {
            Ui = host;
        }

        private Campaign C => Ui.C;
        /// <summary>
        /// Read-only pass-throughs to the host's fields. They have no setters, so every write goes
        /// to Ui directly, as do the ref scroll arguments passed to DevList.
        /// </summary>
        private string _devBreedId => Ui._devBreedId;
        private string _devClanFilter => Ui._devClanFilter;
        private string _devHeroId => Ui._devHeroId;
        private string _devHorseId => Ui._devHorseId;
        private GUIStyle _devRowLabel => Ui._devRowLabel;
        private string _devSettlementFilter => Ui._devSettlementFilter;
        private string _devSettlementId => Ui._devSettlementId;
        private int _devSkipDone => Ui._devSkipDone;
        private int _devSkipLeft => Ui._devSkipLeft;
        private string _devUnitFilter => Ui._devUnitFilter;
        private string _devUnitId => Ui._devUnitId;
        private GUIStyle _field => Ui._field;
        private GUIStyle _heading => Ui._heading;
        private GUIStyle _label => Ui._label;
        private GUIStyle _small => Ui._small;

        /// <summary>A developer list row's one-line text: a single clipped line without wrapping.</summary>
        internal GUIStyle DevRowLabel
        {
            get
            {
                // Created lazily on first use by copying _label with wrapping off and clipping on,
                // then cached on the host so later frames reuse the same style.
                GUIStyle style = _devRowLabel;
                if (style == null)
                {
                    style = new GUIStyle(_label) { wordWrap = false, clipping = TextClipping.Clip };
                    Ui._devRowLabel = style;
                }
                return style;
            }
        }

        /// <summary>
        /// Runs the command only on the frame the button is clicked. The lambda is rebuilt every
        /// frame but invoked at most once per click, and the hint is attached whether or not the
        /// button is enabled.
        /// </summary>
        internal void DevAction(Rect r, string label, string tip, Func<CommandResult> run, bool enabled = true)
        {
            if (Ui.Button(r, label, enabled))
            {
                Ui.CommandFeedback(run());
            }
            Ui.Hint(r, tip);
        }

        /// <summary>
        /// Callers start their own content about 34 px below the box top, under this title line,
        /// which is inset 14 px on each side and 10 px down.
        /// </summary>
        internal void DevBox(Rect r, string title)
        {
            Ui.Surface(r);
            Ui.SectionLabel(new Rect(r.x + 14f, r.y + 10f, r.width - 28f, 18f), title);
        }

        /// <summary>A scrollable list; drawRow fills each visible row.</summary>
        internal void DevList(Rect r, ref Vector2 scroll, int count, float rowHeight,
            Action<Rect, int> drawRow, string empty)
        {
            // Translucent edge-coloured background (alpha 0.08) with a solid outline around the
            // list area.
            Ui.Fill(r, new Color(Ui.Edge.r, Ui.Edge.g, Ui.Edge.b, 0.08f));
            Ui.Outline(r, Ui.Edge);
            Rect inner = new Rect(r.x + 4f, r.y + 4f, r.width - 8f, r.height - 8f);
            // Rows stay 18 px narrower than the view, so they don't run under a vertical
            // scrollbar.
            float contentWidth = inner.width - 18f;
            // Content height is at least the view height, so an empty or short list has nothing to
            // scroll. Row rects below are in scroll-view coordinates starting at 0.
            scroll = GUI.BeginScrollView(inner, scroll, new Rect(0f, 0f, contentWidth, Mathf.Max(inner.height, count * rowHeight)));
            // Only rows near the viewport are drawn: one row above it and extras below. Example:
            // rowHeight 34, scroll.y 340, view height 200 gives first = max(0, 10 − 1) = 9 and
            // last = min(count, 9 + 5 + 3) = 17, so rows 9 to 16 are drawn.
            int first = Mathf.Max(0, (int)(scroll.y / rowHeight) - 1);
            int last = Mathf.Min(count, first + (int)(inner.height / rowHeight) + 3);
            for (int i = first; i < last; i++)
            {
                // Each row is 3 px shorter than its slot, leaving a gap between rows.
                drawRow(new Rect(0f, i * rowHeight, contentWidth, rowHeight - 3f), i);
            }
            if (count == 0)
            {
                // The empty message is drawn inside the scroll view at its top; the breed list
                // passes an empty string here.
                GUI.Label(new Rect(10f, 8f, contentWidth - 20f, 40f), empty, _small);
            }
            GUI.EndScrollView();
        }

        /// <summary>One selectable row; returns true when it is clicked.</summary>
        internal bool DevRow(Rect row, bool selected, string left, string right, string tip)
        {
            // Order matters: the highlight fill goes under the invisible button, the outline and
            // labels on top. The button uses GUIStyle.none, so it draws nothing but makes the
            // whole row clickable.
            if (selected)
            {
                Ui.Fill(row, new Color(Ui.Brass.r, Ui.Brass.g, Ui.Brass.b, 0.2f));
            }
            bool clicked = Ui.UiButton(row, GUIContent.none, GUIStyle.none);
            if (selected)
            {
                Ui.Outline(row, Ui.Brass);
            }
            // The left text stops 170 px short of the right edge, leaving room for the 152 px
            // right column drawn from xMax − 160.
            GUI.Label(new Rect(row.x + 8f, row.y + 5f, row.width - 170f, row.height - 6f), left, DevRowLabel);
            if (!string.IsNullOrEmpty(right))
            {
                GUI.Label(new Rect(row.xMax - 160f, row.y + 5f, 152f, row.height - 6f), right, _small);
            }
            if (!string.IsNullOrEmpty(tip))
            {
                Ui.Hint(row, tip);
            }
            return clicked;
        }

        internal string DevFilter(Rect r, string text, string tip)
        {
            // Null text is treated as empty, and input is limited to 40 characters. The caller
            // must store the returned value back, or typing is lost next frame.
            string value = GUI.TextField(r, text ?? "", 40, _field);
            if (string.IsNullOrEmpty(value))
            {
                // Placeholder drawn over the field only while it is empty.
                GUI.Label(new Rect(r.x + 10f, r.y + 8f, r.width - 20f, r.height - 10f), "Search…", _small);
            }
            Ui.Hint(r, tip);
            return value;
        }

        internal static bool Matches(string text, string filter)
        {
            // An empty filter matches everything, and only the filter is trimmed. A filter of
            // spaces trims to "", which IndexOf finds at 0, so it matches everything too,
            // including null text. Example: Matches("Sturgia", " stur ") finds "stur" at 0 and
            // returns true.
            return string.IsNullOrEmpty(filter)
                || (text ?? "").IndexOf(filter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static string Denars(long value)
        {
            // Invariant grouping, so 1234567 becomes "1,234,567" whatever the machine's culture.
            return value.ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Left column of 540 px for the clan and hero boxes, right column for the selected hero's
        /// skills. Each row of four buttons starts 190 px in, and 4 × 80 + 3 × 6 gives 338 px,
        /// ending 528 px into the box.
        /// </summary>
        internal void DrawDeveloperClanTab(Rect body)
        {
            Clan clan = C.State.PlayerClan;
            const float left = 540f;
            const float inset = 16f;
            Rect money = new Rect(body.x, body.y, left, body.height);
            Rect levels = new Rect(money.xMax + inset, body.y, body.xMax - money.xMax - inset, body.height);
            Rect clanBox = new Rect(money.x, money.y, money.width, 176f);
            DevBox(clanBox, "Clan");
            float bx = clanBox.x + 190f;
            float bw = 80f;
            float gap = 6f;
            Ui.IconValue(new Rect(clanBox.x + 14f, clanBox.y + 36f, 170f, 28f), UiIcon.Gold, Denars(clan.Gold), "Your clan's treasury.");
            DevAction(new Rect(bx, clanBox.y + 34f, bw, 32f), "+1,000", "Add 1,000 denars.", () => C.DeveloperAddGold(1000));
            DevAction(new Rect(bx + bw + gap, clanBox.y + 34f, bw, 32f), "+10,000", "Add 10,000 denars.", () => C.DeveloperAddGold(10000));
            DevAction(new Rect(bx + 2f * (bw + gap), clanBox.y + 34f, bw, 32f), "+100,000", "Add 100,000 denars.", () => C.DeveloperAddGold(100000));
            // clan.Gold is read when the lambda runs on the click frame, so adding its negative
            // brings the treasury to zero.
            DevAction(new Rect(bx + 3f * (bw + gap), clanBox.y + 34f, bw, 32f), "Empty", "Take every denar out of your treasury.",
                () => C.DeveloperAddGold(-clan.Gold), enabled: clan.Gold > 0);

            Ui.IconValue(new Rect(clanBox.x + 14f, clanBox.y + 80f, 170f, 28f), UiIcon.Crown,
                clan.Renown.ToString("0", CultureInfo.InvariantCulture) + " · tier " + Campaign.ClanTier(clan),
                "Renown and clan tier (tiers at 0, 50, 150, 350, 900, 2350 and 6150 renown).");
            // Read once for the hint and the enabled state. The lambda recomputes it at click time
            // and rounds up, so 12.3 remaining adds 13 and reaches the tier, while the hint's "0"
            // format shows "12".
            double toNext = C.DeveloperRenownToNextTier();
            DevAction(new Rect(bx, clanBox.y + 78f, bw, 32f), "+50", "Add 50 renown.", () => C.DeveloperAddRenown(50));
            DevAction(new Rect(bx + bw + gap, clanBox.y + 78f, bw, 32f), "+500", "Add 500 renown.", () => C.DeveloperAddRenown(500));
            DevAction(new Rect(bx + 2f * (bw + gap), clanBox.y + 78f, bw, 32f), "Next tier",
                toNext > 0 ? "Add the " + toNext.ToString("0", CultureInfo.InvariantCulture) + " renown the next clan tier needs."
                           : "Your clan is at the top tier.",
                () => C.DeveloperAddRenown(Math.Ceiling(C.DeveloperRenownToNextTier())), enabled: toNext > 0);
            // Adds the negative of the current renown, read at click time, which the label calls
            // tier 0.
            DevAction(new Rect(bx + 3f * (bw + gap), clanBox.y + 78f, bw, 32f), "Reset", "Set your clan's renown to 0 (tier 0).",
                () => C.DeveloperAddRenown(-clan.Renown), enabled: clan.Renown > 0);

            Ui.IconValue(new Rect(clanBox.x + 14f, clanBox.y + 124f, 170f, 28f), UiIcon.Diplomacy,
                clan.Influence.ToString("0", CultureInfo.InvariantCulture), "Influence, spent on council proposals and votes (at most " + 1000.ToString("0", CultureInfo.InvariantCulture) + ").");
            DevAction(new Rect(bx, clanBox.y + 122f, bw, 32f), "+50", "Add 50 influence.", () => C.DeveloperAddInfluence(50));
            DevAction(new Rect(bx + bw + gap, clanBox.y + 122f, bw, 32f), "+500", "Add 500 influence.", () => C.DeveloperAddInfluence(500));
            // Passes 1000, the full limit named in the influence hint, as an addition; the
            // resulting value is what DeveloperAddInfluence leaves.
            DevAction(new Rect(bx + 2f * (bw + gap), clanBox.y + 122f, bw, 32f), "Max", "Fill influence to its limit.", () => C.DeveloperAddInfluence(1000));
            DevAction(new Rect(bx + 3f * (bw + gap), clanBox.y + 122f, bw, 32f), "Reset", "Set your clan's influence to 0.",
                () => C.DeveloperAddInfluence(-clan.Influence), enabled: clan.Influence > 0);

            // Keeps the stored hero if it is still in the list, otherwise takes the first. Writing
            // the id back means a vanished hero or a first visit settles on the first entry, and
            // an empty list stores "".
            List<Hero> heroes = C.DeveloperHeroes();
            Hero hero = heroes.FirstOrDefault(x => x.Id == _devHeroId) ?? heroes.FirstOrDefault();
            Ui._devHeroId = hero?.Id ?? "";
            Rect heroBox = new Rect(money.x, clanBox.yMax + 16f, money.width, money.yMax - clanBox.yMax - 16f);
            DevBox(heroBox, "Hero");
            // With no heroes the right column is drawn as a bare surface and the skills box is
            // skipped.
            if (hero == null)
            {
                GUI.Label(new Rect(heroBox.x + 14f, heroBox.y + 40f, heroBox.width - 28f, 40f), "No heroes.", _small);
                Ui.Surface(levels);
                return;
            }
            // Previous and next wrap around. With 5 heroes, index 0 goes back to (0 + 5 − 1) % 5 =
            // 4. Count is added first because C# % keeps the sign of a negative operand.
            int index = heroes.IndexOf(hero);
            if (Ui.IconButton(new Rect(heroBox.x + 14f, heroBox.y + 34f, 34f, 32f), UiIcon.Back, "", "Previous hero", heroes.Count > 1))
            {
                Ui._devHeroId = heroes[(index + heroes.Count - 1) % heroes.Count].Id;
            }
            if (Ui.IconButton(new Rect(heroBox.x + 300f, heroBox.y + 34f, 34f, 32f), UiIcon.Play, "", "Next hero", heroes.Count > 1))
            {
                // Index 4 of 5 advances to (4 + 1) % 5 = 0. The rest of this frame still draws the
                // hero chosen above; the new id takes effect next frame.
                Ui._devHeroId = heroes[(index + 1) % heroes.Count].Id;
            }
            GUI.Label(new Rect(heroBox.x + 58f, heroBox.y + 38f, 236f, 28f), hero.Name, _heading);
            GUI.Label(new Rect(heroBox.x + 344f, heroBox.y + 40f, heroBox.width - 358f, 24f),
                hero.Id == C.State.PlayerHeroId ? "Your character" : "Companion", _small);

            // Read once per frame. The level buttons pass absolute targets built from it, and the
            // bounds 1 and 50 only decide which buttons are enabled.
            int level = C.HeroLevel(hero);
            // Health is a 0–1 fraction shown as a percent, so 0.42 reads "42%". A null perk list
            // counts as 0 perks.
            GUI.Label(new Rect(heroBox.x + 14f, heroBox.y + 76f, heroBox.width - 28f, 24f),
                "Level " + level + " · " + C.HeroFocusAvailable(hero) + " focus to spend"
                + (hero.BonusFocus > 0 ? " (" + hero.BonusFocus + " extra)" : "")
                + " · " + (hero.Perks?.Count ?? 0) + " perks · health " + Mathf.RoundToInt((float)hero.Health * 100f) + "%",
                _small);

            float buttonLeft = heroBox.x + 110f;
            float buttonWidth = 96f;
            GUI.Label(new Rect(heroBox.x + 14f, heroBox.y + 116f, 90f, 24f), "Level", _label);
            DevAction(new Rect(buttonLeft, heroBox.y + 112f, buttonWidth, 32f), "−1", "Lower " + hero.Name + "'s level by one.",
                () => C.DeveloperSetHeroLevel(hero.Id, level - 1), enabled: level > 1);
            DevAction(new Rect(buttonLeft + buttonWidth + gap, heroBox.y + 112f, buttonWidth, 32f), "+1", "Raise " + hero.Name + "'s level by one (a focus point every two levels).",
                () => C.DeveloperSetHeroLevel(hero.Id, level + 1), enabled: level < 50);
            DevAction(new Rect(buttonLeft + 2f * (buttonWidth + gap), heroBox.y + 112f, buttonWidth, 32f), "+5", "Raise " + hero.Name + "'s level by five.",
                () => C.DeveloperSetHeroLevel(hero.Id, level + 5), enabled: level < 50);
            DevAction(new Rect(buttonLeft + 3f * (buttonWidth + gap), heroBox.y + 112f, buttonWidth, 32f), "Max", "Set " + hero.Name + " to level " + 50 + ".",
                () => C.DeveloperSetHeroLevel(hero.Id, 50), enabled: level < 50);

            GUI.Label(new Rect(heroBox.x + 14f, heroBox.y + 160f, 90f, 24f), "Focus", _label);
            DevAction(new Rect(buttonLeft, heroBox.y + 156f, buttonWidth, 32f), "+1", "Give " + hero.Name + " one extra focus point to spend.",
                () => C.DeveloperAddFocus(hero.Id, 1));
            DevAction(new Rect(buttonLeft + buttonWidth + gap, heroBox.y + 156f, buttonWidth, 32f), "+5", "Give " + hero.Name + " five extra focus points to spend.",
                () => C.DeveloperAddFocus(hero.Id, 5));
            // Enabled only when some focus has been spent. A null SkillFocus makes the lifted
            // comparison null > 0 false, so the button is disabled.
            DevAction(new Rect(buttonLeft + 2f * (buttonWidth + gap), heroBox.y + 156f, buttonWidth * 2f + gap, 32f), "Clear focus",
                "Return every focus point " + hero.Name + " has spent, free of charge.",
                () => C.DeveloperClearFocus(hero.Id), enabled: hero.SkillFocus?.Values.Sum() > 0);

            GUI.Label(new Rect(heroBox.x + 14f, heroBox.y + 204f, 90f, 24f), "Perks", _label);
            // A null perk list counts as empty and disables the button.
            DevAction(new Rect(buttonLeft, heroBox.y + 200f, buttonWidth * 2f + gap, 32f), "Clear perks", "Remove every perk " + hero.Name + " has chosen, so they can choose again.",
                () => C.DeveloperClearPerks(hero.Id), enabled: (hero.Perks?.Count ?? 0) > 0);

            GUI.Label(new Rect(heroBox.x + 14f, heroBox.y + 248f, 90f, 24f), "Age " + C.HeroYears(hero), _label);
            // Enabled only from age 10, so this button never asks for a negative age.
            DevAction(new Rect(buttonLeft, heroBox.y + 244f, buttonWidth, 32f), "−10", "Make " + hero.Name + " ten years younger.",
                () => C.DeveloperAddYears(hero.Id, -10), enabled: C.HeroYears(hero) >= 10);
            DevAction(new Rect(buttonLeft + buttonWidth + gap, heroBox.y + 244f, buttonWidth, 32f), "+1", "Make " + hero.Name + " a year older (84 days).",
                () => C.DeveloperAddYears(hero.Id, 1));
            DevAction(new Rect(buttonLeft + 2f * (buttonWidth + gap), heroBox.y + 244f, buttonWidth, 32f), "+10", "Make " + hero.Name + " ten years older. Children come of age at 18 at the next dawn; old age may come from 50.",
                () => C.DeveloperAddYears(hero.Id, 10));

            // Perk ids are mapped to names through HeroPerks.All. An id with no match is shown as
            // the raw id.
            string perks = hero.Perks == null || hero.Perks.Count == 0 ? "No perks chosen."
                : string.Join(", ", hero.Perks.Select(id =>
                    HeroPerks.All.FirstOrDefault(p => p.Id == id)?.Name ?? id).ToArray());
            // Fills the rest of the box but never drops below one 24 px line when the box is
            // short.
            GUI.Label(new Rect(heroBox.x + 14f, heroBox.y + 288f, heroBox.width - 28f, Math.Max(24f, heroBox.height - 298f)), perks, _small);

            // The right column shows the same hero selected on the left.
            DrawDeveloperSkills(levels, hero);
        }

        internal void DrawDeveloperSkills(Rect r, Hero hero)
        {
            DevBox(r, "Skills · " + hero.Name);
            float y = r.y + 34f;
            // Rows shrink to fit every skill in the column, up to 44 px each. For example, a 500
            // px column and 12 skills give (500 − 40) / 12 ≈ 38.3 px per row, with 32 px buttons
            // padded about 3.2 px top and bottom.
            float rowHeight = Mathf.Min(44f, (r.height - 40f) / SkillIds.All.Length);
            float setButton = 70f;
            float setGap = 6f;
            float miniSize = Mathf.Min(32f, rowHeight - 4f);
            float miniPad = (rowHeight - miniSize) / 2f;
            foreach (string skill in SkillIds.All)
            {
                int value = hero.Skill(skill);
                Ui.Icon(new Rect(r.x + 14f, y + (rowHeight - 22f) / 2f, 22f, 22f), CampaignUi.CharacterSkillIcon(skill));
                GUI.Label(new Rect(r.x + 46f, y + (rowHeight - 24f) / 2f, 140f, 24f), Campaign.SkillName(skill), _label);
                GUI.Label(new Rect(r.x + 186f, y + (rowHeight - 24f) / 2f, 60f, 24f), value.ToString(CultureInfo.InvariantCulture), _heading);
                // Four 70 px buttons and three 6 px gaps take 298 px, right-aligned 14 px from the
                // box edge.
                float bx = r.xMax - 14f - 4f * setButton - 3f * setGap;
                // Copied so the lambdas hold this hero's id. Each iteration's skill and value are
                // captured separately.
                string heroId = hero.Id;
                // The −25 and +25 targets come from the value read this frame. The 0 and 300
                // bounds only gate the buttons, so the target passed can lie outside them.
                DevAction(new Rect(bx, y + miniPad, setButton, miniSize), "−25", "Lower " + Campaign.SkillName(skill) + " by 25.",
                    () => C.DeveloperSetSkill(heroId, skill, value - 25), enabled: value > 0);
                DevAction(new Rect(bx + setButton + setGap, y + miniPad, setButton, miniSize), "+25", "Raise " + Campaign.SkillName(skill) + " by 25. Perks unlock every 25 skill.",
                    () => C.DeveloperSetSkill(heroId, skill, value + 25), enabled: value < 300);
                DevAction(new Rect(bx + 2f * (setButton + setGap), y + miniPad, setButton, miniSize), "0", "Set " + Campaign.SkillName(skill) + " to 0.",
                    () => C.DeveloperSetSkill(heroId, skill, 0), enabled: value > 0);
                DevAction(new Rect(bx + 3f * (setButton + setGap), y + miniPad, setButton, miniSize), "Max", "Set " + Campaign.SkillName(skill) + " to " + 300 + ".",
                    () => C.DeveloperSetSkill(heroId, skill, 300), enabled: value < 300);
                y += rowHeight;
            }
            // Divider and the "Every skill" row sit just below the last skill row, at the y the
            // loop ended on.
            Ui.Divider(r.x + 14f, y + 4f, r.width - 28f);
            GUI.Label(new Rect(r.x + 14f, y + 18f, 160f, 24f), "Every skill", _label);
            int[] values = { 0, 50, 100, 300 };
            float allButtonWidth = 70f;
            float allGap = 6f;
            float left = r.xMax - 14f - (4f * allButtonWidth + 3f * allGap);
            for (int i = 0; i < values.Length; i++)
            {
                // Copied per iteration so each lambda holds its own preset value rather than the
                // shared loop index.
                int target = values[i];
                DevAction(new Rect(left + i * (allButtonWidth + allGap), y + 14f, allButtonWidth, 32f), target.ToString(CultureInfo.InvariantCulture),
                    "Set every skill of " + hero.Name + " to " + target + ".", () => C.DeveloperSetAllSkills(hero.Id, target));
            }
        }

        /// <summary>
        /// Same two-column split as the clan tab: party overview and troop roster on the left,
        /// horses on the right.
        /// </summary>
        internal void DrawDeveloperPartyTab(Rect body)
        {
            Party party = C.State.PlayerParty;
            const float left = 540f;
            const float inset = 16f;
            Rect troops = new Rect(body.x, body.y, left, body.height);
            Rect horses = new Rect(troops.xMax + inset, body.y, body.xMax - troops.xMax - inset, body.height);

            Rect overview = new Rect(troops.x, troops.y, troops.width, 176f);
            DevBox(overview, "Party");
            // Counts wounded troops plus heroes below full health; a hero id missing from
            // State.Heroes counts as healthy (1.0). This total only enables the Heal button.
            int hurt = party.Troops.TotalWounded + party.Troops.Heroes.Count(id => (C.State.Heroes.Get(id)?.Health ?? 1.0) < 1.0);
            Ui.IconValue(new Rect(overview.x + 14f, overview.y + 36f, 240f, 28f), UiIcon.Health,
                party.Troops.TotalHealthy + " healthy · " + party.Troops.TotalWounded + " wounded", "Troops in your party. Heroes below full health count as wounded here.");
            DevAction(new Rect(overview.xMax - 214f, overview.y + 34f, 200f, 32f), "Heal everyone", "Heal every wounded troop and hero in your party.",
                () => C.DeveloperHealParty(), enabled: hurt > 0);
            Ui.IconValue(new Rect(overview.x + 14f, overview.y + 80f, 240f, 28f), UiIcon.Food,
                party.Food.ToString("0", CultureInfo.InvariantCulture) + " food", "Food your party carries.");
            // Two 97 px buttons with a 6 px gap fill the same 200 px span as the Heal button, from
            // xMax − 214 to xMax − 14.
            DevAction(new Rect(overview.xMax - 214f, overview.y + 78f, 97f, 32f), "+50", "Add 50 food.", () => C.DeveloperAddFood(50));
            DevAction(new Rect(overview.xMax - 111f, overview.y + 78f, 97f, 32f), "+250", "Add 250 food.", () => C.DeveloperAddFood(250));

            // Only hero prisoners are counted here, with singular or plural wording.
            int prisoners = party.Prisoners.Heroes.Count;
            Ui.IconValue(new Rect(overview.x + 14f, overview.y + 124f, 280f, 28f), UiIcon.Prisoners,
                party.Prisoners.TotalTroops + " prisoners · " + prisoners + (prisoners == 1 ? " lord or lady" : " lords and ladies"),
                "Prisoners your party holds. Lords and ladies among them can be ransomed, released, recruited or executed from the Prisoners panel.");
            // Always enabled; whether a lord is found shows only in the command result.
            DevAction(new Rect(overview.xMax - 214f, overview.y + 122f, 200f, 32f), "Lord as your prisoner",
                "Take a free lord or lady of another clan (one not leading a party) as your party's prisoner, to try executions, ransoms and the rest.",
                () => C.DeveloperCaptureLord());

            Rect roster = new Rect(troops.x, overview.yMax + 16f, troops.width, troops.yMax - overview.yMax - 16f);
            DevBox(roster, "Add troops · " + party.Troops.TotalTroops + " in your party");
            // The filtered text is written back every frame so typing persists.
            Ui._devUnitFilter = DevFilter(new Rect(roster.x + 14f, roster.y + 34f, roster.width - 28f, 34f), _devUnitFilter, "Filter by name, culture or role.");
            // A unit matches on its name, its culture or its role's enum text.
            List<UnitDef> units = C.DeveloperUnits().Where(u => Matches(u.Name, _devUnitFilter) || Matches(u.Culture, _devUnitFilter)
                || Matches(u.Role.ToString(), _devUnitFilter)).ToList();
            // If the selected unit is filtered out, selection moves to the first match, or to ""
            // when nothing matches, which disables the add buttons.
            if (units.All(u => u.Id != _devUnitId))
            {
                Ui._devUnitId = units.FirstOrDefault()?.Id ?? "";
            }
            // 98 px are left under the list for the add buttons and the selection line.
            Rect unitList = new Rect(roster.x + 14f, roster.y + 76f, roster.width - 28f, roster.height - 76f - 98f);
            DevList(unitList, ref Ui._devUnitScroll, units.Count, 34f, (row, i) =>
            {
                UnitDef unit = units[i];
                // Units not in the party have no roster entry and count as 0.
                int owned = party.Troops.Find(unit.Id)?.Total ?? 0;
                if (DevRow(row, unit.Id == _devUnitId, unit.Name + "  ·  " + unit.Culture + " · tier " + unit.Tier + " · " + unit.Role,
                        owned > 0 ? owned + " in party" : "",
                        unit.Name + (unit.Mounted ? " (mounted)" : "") + "\nRecruit cost " + unit.RecruitCost + " · wage " + unit.DailyWage.ToString("0.#", CultureInfo.InvariantCulture)))
                {
                    Ui._devUnitId = unit.Id;
                }
            }, "No unit matches.");
            // Resolved after the list is drawn, so a row clicked this frame is already the
            // selection.
            UnitDef selected = C.UnitDef(_devUnitId);
            float addY = unitList.yMax + 10f;
            float addWidth = 76f;
            int[] amounts = { 1, 10, 50, 100 };
            for (int i = 0; i < amounts.Length; i++)
            {
                int amount = amounts[i];
                // Four 76 px buttons with 6 px gaps span 322 px. The lambda reads _devUnitId at
                // click time.
                DevAction(new Rect(roster.x + 14f + i * (addWidth + 6f), addY, addWidth, 34f), "+" + amount,
                    selected == null ? "Choose a unit." : "Add " + amount + " healthy " + selected.Name + " to your party. The party size limit is not applied.",
                    () => C.DeveloperAddTroops(_devUnitId, amount), enabled: selected != null);
            }
            DevAction(new Rect(roster.xMax - 194f, addY, 180f, 34f), "Remove all troops", "Remove every ordinary troop from your party. Heroes stay.",
                () => C.DeveloperClearTroops(), enabled: party.Troops.TotalTroops > 0);
            GUI.Label(new Rect(roster.x + 14f, addY + 42f, roster.width - 28f, 40f),
                selected == null ? "" : "Selected: " + selected.Name + (selected.Mounted ? " · mounted" : ""), _small);

            DrawDeveloperHorses(horses);
        }

        internal void DrawDeveloperHorses(Rect r)
        {
            Rect add = new Rect(r.x, r.y, r.width, 280f);
            DevBox(add, "Add a horse");
            // Needs at least one breed, because a stale or empty selection falls back to
            // breeds[0].
            List<HorseBreedDef> breeds = Horses.Breeds;
            if (breeds.All(b => b.Id != _devBreedId))
            {
                Ui._devBreedId = breeds[0].Id;
            }
            // The list gets 280 − 34 − 52 = 194 px, leaving room under it for the add button.
            Rect breedList = new Rect(add.x + 14f, add.y + 34f, add.width - 28f, add.height - 34f - 52f);
            DevList(breedList, ref Ui._devBreedScroll, breeds.Count, 32f, (row, i) =>
            {
                HorseBreedDef breed = breeds[i];
                if (DevRow(row, breed.Id == _devBreedId, breed.Name + "  ·  " + breed.Kind, Denars(breed.BasePrice) + " d", breed.Description))
                {
                    Ui._devBreedId = breed.Id;
                }
            }, "");
            // Looked up after the list so a click this frame applies at once. The
            // null-conditionals cover an id that Breed does not resolve.
            HorseBreedDef selectedBreed = Horses.Breed(_devBreedId);
            Rect addButton = new Rect(add.x + 14f, add.yMax - 46f, 220f, 34f);
            DevAction(addButton, "Add " + (selectedBreed?.Name ?? "horse"),
                "A six-year-old " + (selectedBreed?.Name ?? "horse") + " of ordinary quality for its breed joins your party's herd.",
                () => C.DeveloperAddHorse(_devBreedId), enabled: selectedBreed != null);

            Rect list = new Rect(r.x, add.yMax + 16f, r.width, r.yMax - add.yMax - 16f);
            // Sorted by place enum value, then name and id with ordinal comparison, so rows keep a
            // fixed order across frames and the selection and scroll stay on the same horses.
            List<HorseState> horses = C.ClanHorses().OrderBy(h => h.Place).ThenBy(h => h.Name, StringComparer.Ordinal)
                .ThenBy(h => h.Id, StringComparer.Ordinal).ToList();
            DevBox(list, "Your horses · " + horses.Count);
            // A sold or lost horse's id no longer matches, so selection falls back to the first
            // horse or "".
            if (horses.All(h => h.Id != _devHorseId))
            {
                Ui._devHorseId = horses.FirstOrDefault()?.Id ?? "";
            }
            Rect horseList = new Rect(list.x + 14f, list.y + 34f, list.width - 28f, list.height - 34f - 52f);
            DevList(horseList, ref Ui._devHorseScroll, horses.Count, 32f, (row, i) =>
            {
                HorseState horse = horses[i];
                // The training level from HorseLevel is used as an index into TrainingNames and
                // has to lie within it.
                string value = Horses.InjuryName(horse.Injury) + " · " + Horses.TrainingNames[C.HorseLevel(horse)];
                if (DevRow(row, horse.Id == _devHorseId, horse.Name + "  ·  " + C.BreedName(horse)
                        + (horse.Place == HorsePlace.Stud ? " · at stud" : ""), value,
                    "Condition " + Mathf.RoundToInt((float)horse.Condition * 100f) + "% · fatigue "
                    + Mathf.RoundToInt((float)horse.Fatigue * 100f) + "% · " + horse.Experience.ToString("0", CultureInfo.InvariantCulture) + " experience"))
                {
                    Ui._devHorseId = horse.Id;
                }
            }, "You have no horses.");
            // Looked up after the list so a row clicked this frame is the one the buttons act on.
            HorseState selected = C.Horse(_devHorseId);
            DevAction(new Rect(list.x + 14f, list.yMax - 46f, 200f, 34f), "Heal and rest", "Heal any injury and restore full condition and rest.",
                () => C.DeveloperRestoreHorse(_devHorseId), enabled: selected != null);
            // The hint names the last entry of TrainingNames as the top level.
            DevAction(new Rect(list.x + 222f, list.yMax - 46f, 200f, 34f), "Fully train", "Give the horse the experience of the top training level ("
                + Horses.TrainingNames[Horses.TrainingNames.Length - 1] + ").",
                () => C.DeveloperTrainHorse(_devHorseId), enabled: selected != null);
        }

        /// <summary>
        /// Left column for the time skip and teleport list, right column for war, peace and clan
        /// relations.
        /// </summary>
        internal void DrawDeveloperWorldTab(Rect body)
        {
            const float left = 540f;
            const float inset = 16f;
            Rect settings = new Rect(body.x, body.y, left, body.height);
            Rect persons = new Rect(settings.xMax + inset, body.y, body.xMax - settings.xMax - inset, body.height);

            Rect time = new Rect(settings.x, settings.y, settings.width, 132f);
            DevBox(time, "Time");
            Ui.IconValue(new Rect(time.x + 14f, time.y + 36f, 240f, 28f), UiIcon.Clock, C.FormatTime(C.State.Clock.Minute), "The campaign clock.");
            // An empty string means a skip may start; any other text disables the skip buttons and
            // replaces their hint.
            string skipBlocked = C.DeveloperTimeReason();
            // A skip is running while minutes remain, and new skips can't start until it ends.
            bool running = _devSkipLeft > 0;
            float btnW = 100f;
            float btnGap = 6f;
            // Hours become minutes, so "+7 days" starts a skip of 168 × 60 = 10080 minutes.
            int[] hours = { 1, 6, 24, 168 };
            string[] labels = { "+1 hour", "+6 hours", "+1 day", "+7 days" };
            for (int i = 0; i < hours.Length; i++)
            {
                int minutes = hours[i] * 60;
                Rect b = new Rect(time.x + 14f + i * (btnW + btnGap), time.y + 78f, btnW, 34f);
                if (Ui.Button(b, labels[i], enabled: skipBlocked.Length == 0 && !running))
                {
                    StartDeveloperSkip(minutes);
                }
                // Substring(1) drops the leading "+", so "+6 hours" reads "6 hours" in the hint.
                Ui.Hint(b, skipBlocked.Length > 0 ? skipBlocked : "Run the campaign for " + labels[i].Substring(1)
                    + " with the normal simulation (AI, economy, travel). Stops early if your party meets an encounter.");
            }
            if (running)
            {
                // Shown only while running. It starts 436 px into the box, just right of the
                // fourth skip button, which ends at 14 + 3 × 106 + 100 = 432 px.
                Rect stop = new Rect(time.xMax - 104f, time.y + 78f, 90f, 34f);
                if (Ui.Button(stop, "Stop", enabled: true))
                {
                    // An empty reason is reported as a plain skip of the minutes done so far, with
                    // no early-stop text.
                    StopDeveloperSkip("");
                }
                GUI.Label(new Rect(time.x + 260f, time.y + 40f, time.width - 274f, 24f),
                    "Skipping… " + Campaign.FormatDuration(_devSkipLeft) + " left", _small);
            }

            Rect teleport = new Rect(settings.x, time.yMax + 16f, settings.width, settings.yMax - time.yMax - 16f);
            DevBox(teleport, "Teleport");
            Ui._devSettlementFilter = DevFilter(new Rect(teleport.x + 14f, teleport.y + 34f, teleport.width - 28f, 34f), _devSettlementFilter, "Filter by name, type or owner.");
            Party party = C.State.PlayerParty;
            // Hideouts are never offered. Sorting by name and then id keeps the order fixed between
            // frames.
            List<Settlement> places = C.State.Settlements.Where(s => s.Type != SettlementType.Hideout)
                .Where(s => Matches(s.Name, _devSettlementFilter) || Matches(s.Type.ToString(), _devSettlementFilter)
                        || Matches(C.State.Clans.Get(s.OwnerClanId)?.Name, _devSettlementFilter))
                .OrderBy(s => s.Name, StringComparer.Ordinal).ThenBy(s => s.Id, StringComparer.Ordinal).ToList();
            // A filtered-out or vanished settlement gives way to the first match, or to "" when
            // none match, which disables the buttons below.
            if (places.All(s => s.Id != _devSettlementId))
            {
                Ui._devSettlementId = places.FirstOrDefault()?.Id ?? "";
            }
            Rect list = new Rect(teleport.x + 14f, teleport.y + 76f, teleport.width - 28f, teleport.height - 76f - 52f);
            DevList(list, ref Ui._devSettlementScroll, places.Count, 32f, (row, i) =>
            {
                Settlement settlement = places[i];
                Clan owner = C.State.Clans.Get(settlement.OwnerClanId);
                // With no player party a row is neither hostile nor "here".
                bool hostile = party != null && !C.CanEnter(party, settlement);
                bool here = party != null && party.State == PartyState.InSettlement && party.CurrentSettlementId == settlement.Id;
                if (DevRow(row, settlement.Id == _devSettlementId, settlement.Name + "  ·  " + settlement.Type,
                        here ? "You are here" : hostile ? "Hostile" : owner?.Name ?? "",
                        settlement.Name + " · " + settlement.Type + (owner != null ? " of " + owner.Name : "")
                        + (hostile ? "\nHostile: you will stand outside." : "")))
                {
                    Ui._devSettlementId = settlement.Id;
                }
            }, "No settlement matches.");
            // Resolved after the list so a row clicked this frame is the target.
            Settlement target = C.State.Settlements.Get(_devSettlementId);
            DevAction(new Rect(teleport.x + 14f, teleport.yMax - 46f, 170f, 34f), "Teleport", "Move your party straight there" + (target == null ? "" : " (" + target.Name + ")") + " and enter if it lets you in.", () =>
            {
                // The id is read at click time. Only on success is the dismissed-settlement flag
                // cleared and the map recentred on the player; a failure leaves the view as it
                // was.
                CommandResult result = C.DeveloperTeleport(_devSettlementId);
                if (result.Ok)
                {
                    Ui._settlementDismissed = false;
                    Ui.CenterOnPlayer();
                }
                return result;
            }, enabled: target != null);
            // This button and the two after it are enabled for any selected settlement, whatever
            // its type; the result comes back through the command feedback.
            DevAction(new Rect(teleport.x + 192f, teleport.yMax - 46f, 100f, 34f), "+30 crime",
                "Raise your criminal rating with the realm holding the chosen settlement by 30.",
                () => C.DeveloperAddCrime(_devSettlementId, 30), enabled: target != null);
            DevAction(new Rect(teleport.x + 300f, teleport.yMax - 46f, 120f, 34f), "Jail a lord",
                "Put a free lord or lady in the chosen town's or castle's dungeon, to try a prison break.",
                () => C.DeveloperJailLord(_devSettlementId), enabled: target != null);
            DevAction(new Rect(teleport.x + 428f, teleport.yMax - 46f, 98f, 34f), "Rebellion",
                "Make the chosen town or castle rise against its lord now, whatever its loyalty.",
                () => C.DeveloperStartRebellion(_devSettlementId), enabled: target != null);

            DrawDeveloperDiplomacy(persons);
        }

        internal void DrawDeveloperDiplomacy(Rect r)
        {
            // The faction id used for every war, truce and rule check in this box. The box title
            // falls back to the clan name when no kingdom has that id.
            string playerKingdom = C.State.FactionOf(C.State.PlayerClan);
            List<Kingdom> kingdoms = C.DeveloperKingdoms();
            Rect wars = new Rect(r.x, r.y, r.width, 260f);
            DevBox(wars, "War and peace · " + (C.State.Kingdoms.Get(playerKingdom)?.Name ?? C.State.PlayerClan.Name));
            DevList(new Rect(wars.x + 14f, wars.y + 34f, wars.width - 28f, wars.height - 48f), ref Ui._devKingdomScroll,
                kingdoms.Count, 38f, (row, i) =>
                {
                    Kingdom other = kingdoms[i];
                    bool atWar = C.State.AtWar(playerKingdom, other.Id);
                    // Days left on a truce; a value above 0 shows as a truce when not at war.
                    long truce = C.TruceDaysRemaining(playerKingdom, other.Id);
                    GUI.Label(new Rect(row.x + 8f, row.y + 7f, row.width - 360f, 24f), other.Name, DevRowLabel);
                    // Copied for the lambda. Rule is disabled only when the player's clan already
                    // rules that kingdom.
                    string ruled = other.Id;
                    DevAction(new Rect(row.xMax - 350f, row.y + 2f, 72f, 30f), "Rule", "Make your clan the ruler of " + other.Name + " (its old ruling clan stays a member), to try alliances, trade, calls to war, peace terms and abdication.",
                        () => C.DeveloperRuleKingdom(ruled), enabled: other.RulerClanId != C.State.PlayerClanId);
                    // Status is chosen in this order: war first, then a running truce, otherwise
                    // peace.
                    GUI.Label(new Rect(row.xMax - 270f, row.y + 8f, 140f, 24f),
                        atWar ? "At war" : truce > 0 ? "Truce · " + truce + " days" : "At peace", _small);
                    string id = other.Id;
                    // atWar is captured at draw time, so the click asks for the opposite state:
                    // peace when at war, war otherwise.
                    DevAction(new Rect(row.xMax - 124f, row.y + 2f, 120f, 30f),
                        atWar ? "Make peace" : "Declare war",
                        atWar ? "Make peace with " + other.Name + " now: no payment and no truce." : "Go to war with " + other.Name + " now, ending any truce. No ruler's consent needed.",
                        () => C.DeveloperSetWar(id, !atWar));
                }, "No other kingdoms.");
            // Each clan's relation with your clan.
            Rect relations = new Rect(r.x, wars.yMax + 16f, r.width, r.yMax - wars.yMax - 16f);
            DevBox(relations, "Clan relations");
            Ui._devClanFilter = DevFilter(new Rect(relations.x + 14f, relations.y + 34f, relations.width - 28f, 34f), _devClanFilter, "Filter by clan or kingdom.");
            // A clan matches on its own name or its kingdom's name; a clan with no kingdom matches
            // on name alone.
            List<Clan> clans = C.DeveloperClans().Where(c => Matches(c.Name, _devClanFilter) || Matches(C.State.Kingdoms.Get(c.KingdomId)?.Name, _devClanFilter)).ToList();
            DevList(new Rect(relations.x + 14f, relations.y + 76f, relations.width - 28f, relations.height - 90f), ref Ui._devClanScroll,
                clans.Count, 38f, (row, i) =>
                {
                    Clan other = clans[i];
                    int relation = C.ClanRelation(C.State.PlayerClanId, other.Id);
                    GUI.Label(new Rect(row.x + 8f, row.y + 7f, row.width - 300f, 24f), other.Name, DevRowLabel);
                    Ui.Hint(new Rect(row.x, row.y, row.width - 300f, row.height),
                        other.Name + (string.IsNullOrEmpty(other.KingdomId) ? " (independent)" : " of " + (C.State.Kingdoms.Get(other.KingdomId)?.Name ?? other.KingdomId)));
                    // Positive values get a "+"; negatives already carry "-", and zero shows "0".
                    GUI.Label(new Rect(row.xMax - 290f, row.y + 7f, 40f, 24f), (relation > 0 ? "+" : "") + relation, _heading);
                    // Four 57 px buttons at 61 px steps span 240 px, from xMax − 244 to xMax − 4.
                    int[] deltas = { -25, -10, 10, 25 };
                    for (int d = 0; d < deltas.Length; d++)
                    {
                        int delta = deltas[d];
                        string id = other.Id;
                        DevAction(new Rect(row.xMax - 244f + d * 61f, row.y + 2f, 57f, 30f),
                            (delta > 0 ? "+" : "−") + Math.Abs(delta),
                            (delta > 0 ? "Improve" : "Worsen") + " your relation with " + other.Name + " by " + Math.Abs(delta) + " (−100 to 100).",
                            () => C.DeveloperAdjustRelation(id, delta), enabled: delta > 0 ? relation < 100 : relation > -100);
                    }
                }, "No clan matches.");
        }

        internal void StartDeveloperSkip(int minutes)
        {
            // A negative request clamps to 0, which leaves no skip running. Resetting done keeps
            // minutes from an earlier skip out of the report.
            Ui._devSkipLeft = Math.Max(0, minutes);
            Ui._devSkipDone = 0;
        }

        /// <summary>One slice of a developer time skip; stops early when the slice reports a reason.</summary>
        internal void UpdateDeveloperSkip()
        {
            // Called every update; with no minutes left there is nothing to do.
            if (_devSkipLeft <= 0)
            {
                return;
            }
            // If the campaign is gone or the developer tools are off, the skip is dropped
            // silently, with no feedback and no DeveloperSkipFinished call.
            if (C == null || !Ui.DeveloperCampaignTools)
            {
                Ui._devSkipLeft = 0;
                Ui._devSkipDone = 0;
                return;
            }
            // Asks for all remaining minutes. The slice reports how many it ran and, in Stopped,
            // why it stopped early.
            DeveloperSkipResult slice = C.DeveloperSkipTime(_devSkipLeft, 12);
            // Clamped so a slice that reports more than remains can't go negative. Example: 1440
            // left and a 600 minute slice leave 840, with 600 done.
            Ui._devSkipLeft = Math.Max(0, _devSkipLeft - slice.Minutes);
            Ui._devSkipDone += slice.Minutes;
            // A zero-minute slice also ends the skip, so it can't spin without progress; its
            // reason is "nothing to run" when the slice gave none.
            if (slice.Stopped.Length > 0 || slice.Minutes == 0)
            {
                StopDeveloperSkip(slice.Stopped.Length > 0 ? slice.Stopped : "nothing to run");
                return;
            }
            // All requested minutes ran, so the skip ends with an empty reason.
            if (_devSkipLeft == 0)
            {
                StopDeveloperSkip("");
            }
        }

        internal void StopDeveloperSkip(string stopped)
        {
            // Nothing to report when no skip is running and no minutes were done.
            if (_devSkipLeft <= 0 && _devSkipDone <= 0)
            {
                return;
            }
            // Read before the counters are cleared; the campaign notice and the message both use
            // it.
            int done = _devSkipDone;
            Ui._devSkipLeft = 0;
            Ui._devSkipDone = 0;
            // Without a campaign the counters are cleared but nothing is reported.
            if (C == null)
            {
                return;
            }
            C.DeveloperSkipFinished(done, stopped);
            // No minutes done gives a failure naming the reason. Otherwise success: 1440 minutes
            // and "" read "Developer: skipped " + FormatDuration(1440) + ".", and a reason adds
            // "stopped early".
            string message = done <= 0 ? "No time was skipped: " + stopped
                : "Developer: skipped " + Campaign.FormatDuration(done) + (string.IsNullOrEmpty(stopped) ? "." : " — stopped early: " + stopped);
            Ui.CommandFeedback(done > 0 ? CommandResult.Success(message) : CommandResult.Fail(message));
        }
    }
}
