/*
 * Draws the campaign difficulty dialog and the settlement garrison orders screen, and passes
 * realm, economy, encyclopedia, equipment, family, settings and here-marker calls straight to
 * their panel objects. Both drawn screens follow the same loop: read current values from C each
 * GUI pass, draw buttons that show those values, and on a click send a setter command on C whose
 * result goes to CommandFeedback. Button enablement and tooltips come from reason strings on C,
 * where an empty string means the action is allowed and any other text is shown instead of the
 * help. The fields _difficultyOpen, _garrisonScroll and _garrisonSendIndex carry state between GUI
 * passes.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Plugin;

internal sealed partial class CampaignUi
{
    /// <summary>
    /// Handles Escape before drawing anything, so that key press closes the dialog and the rest of
    /// the pass is skipped.
    /// </summary>
    internal void DrawDifficulty(float w, float h)
    {
        var e = Event.current;
        if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
        {
            _difficultyOpen = false;
            // Marks the event used, so GUI code running later in the same pass sees it as used
            // rather than as another Escape press.
            e.Use();
            return;
        }
        Dim(w, h);
        // A centered panel 1000 by 690; with 32 points of padding on each side the content width
        // cw is 936.
        var r = Center(w, h, 1000f, 690f);
        Document(r, PaperKind.Codex);
        PanelHeading(r, "Campaign", "Difficulty",
            "Change it at any time. A preset fills in every setting below, and each can be changed after.");
        var now = C.DifficultyPreset;
        float x = r.x + 32f, cw = r.width - 64f, y = r.y + 124f;
        // Four preset buttons share the width with three 12-point gaps: (936 - 36) / 4 = 225
        // points each.
        float presetW = (cw - 3 * 12f) / 4f;
        for (int i = 0; i < Difficulty.Presets.Length; i++)
        {
            string name = Difficulty.Presets[i];
            var pr = new Rect(x + i * (presetW + 12f), y, presetW, 44f);
            // The preset matching the current one is highlighted, but clicking it still sends
            // SetDifficultyPreset, which reapplies every value of that preset.
            if (Button(pr, name, true, name == now)) CommandFeedback(C.SetDifficultyPreset(name));
            Hint(pr, Difficulty.Describe(name));
        }
        GUI.Label(new Rect(x, y + 54f, cw, 26f),
            (now == "Custom" ? "Custom: " : now + ": ") + Difficulty.Describe(now), _small);
        y += 100f;
        Divider(x, y, cw);
        y += 14f;
        foreach (var option in Difficulty.Options)
        {
            GUI.Label(new Rect(x, y + 8f, 300f, 28f), option.Name, _label);
            Hint(new Rect(x, y, 300f, 44f), option.Help);
            // The highlighted step is the index that the option reads from the current settings,
            // so the row reflects any change made elsewhere.
            int current = option.IndexOf(C.Settings);
            // The space to the right of the 300-point name column is split evenly among the steps;
            // with three steps, (936 - 300 - 24) / 3 = 204 points each.
            float stepWidth = (cw - 300f - 12f * (option.Values.Length - 1)) / option.Values.Length;
            for (int s = 0; s < option.Values.Length; s++)
            {
                var br = new Rect(x + 300f + s * (stepWidth + 12f), y, stepWidth, 40f);
                // Clicking the step already selected sends nothing; only a change of step issues
                // SetDifficultyOption.
                if (Button(br, option.Labels[s], true, s == current) && s != current)
                    CommandFeedback(C.SetDifficultyOption(option.Id, s));
                Hint(br, option.Help);
            }
            y += 56f;
        }
        PanelFooter(r);
        // Done closes the dialog exactly as Escape does.
        if (IconButton(new Rect(r.xMax - 224f, r.yMax - 64f, 200f, 44f), UiIcon.Back, "Done",
            "Back to the Escape menu (Escape).", true, true)) _difficultyOpen = false;
    }

    // ----------------------- realm and diplomacy -----------------------

    internal void ResetRealmDiplomacyView() => DiplomacyPanel.ResetRealmDiplomacyView();

    /// <summary>
    /// The realm and diplomacy members only forward to DiplomacyPanel, keeping the calls on
    /// CampaignUi while the panel holds the drawing and state.
    /// </summary>
    internal void SelectRealmTab(int tab) => DiplomacyPanel.SelectRealmTab(tab);

    internal bool DismissRealmConfirmation() => DiplomacyPanel.DismissRealmConfirmation();

    internal void BeginRealmAction(RealmAction action, string target) => DiplomacyPanel.BeginRealmAction(action, target);

    internal void DrawRealmFounding(Rect r) => DiplomacyPanel.DrawRealmFounding(r);

    internal void DrawRealmDiplomacy(Rect r) => DiplomacyPanel.DrawRealmDiplomacy(r);

    internal void DrawRealmActionConfirmation(Rect r) => DiplomacyPanel.DrawRealmActionConfirmation(r);

    internal void RealmConfirmationFact(Rect r, float y, UiIcon icon, string text, string tooltip) =>
        DiplomacyPanel.RealmConfirmationFact(r, y, icon, text, tooltip);

    // ------------------------------ economy ------------------------------

    internal void ResetEconomyView() => EconomyPanel.ResetEconomyView();

    /// <summary>
    /// The economy members forward to EconomyPanel; the instance ones drive that panel's state and
    /// drawing.
    /// </summary>
    internal void OpenEconomy(int tab = 0) => EconomyPanel.OpenEconomy(tab);

    internal void DrawEconomy(float w, float h) => EconomyPanel.DrawEconomy(w, h);

    /// <summary>
    /// The static helpers forward to static members of the EconomyPanel type in the same namespace,
    /// so they need no CampaignUi instance.
    /// </summary>
    internal static UiIcon EconomyGoodIcon(string goodId) => TabsBannerlord.Plugin.EconomyPanel.EconomyGoodIcon(goodId);

    internal static string EconomyDate(long minute) => TabsBannerlord.Plugin.EconomyPanel.EconomyDate(minute);

    internal static string EconomySigned(long value) => TabsBannerlord.Plugin.EconomyPanel.EconomySigned(value);

    internal void EconomyEmpty(float width, UiIcon icon, string text) => EconomyPanel.EconomyEmpty(width, icon, text);

    // ------------------------------ encyclopedia ------------------------------

    internal void DisposeEncyclopediaPreview() => EncyclopediaPanel.DisposeEncyclopediaPreview();

    /// <summary>
    /// The encyclopedia members forward to EncyclopediaPanel, including the typing flag read
    /// through the property below.
    /// </summary>
    internal void ResetEncyclopediaView() => EncyclopediaPanel.ResetEncyclopediaView();

    internal void ResetEncyclopediaHistory() => EncyclopediaPanel.ResetEncyclopediaHistory();

    internal void OpenEncyclopedia(string link = null) => EncyclopediaPanel.OpenEncyclopedia(link);

    internal bool EncyclopediaTyping => EncyclopediaPanel.EncyclopediaTyping;

    internal void DrawEncyclopedia(float w, float h) => EncyclopediaPanel.DrawEncyclopedia(w, h);

    // ---------------- equipment and the armory ----------------

    internal void ResetEquipmentView() => EquipmentPanel.ResetEquipmentView();

    /// <summary>
    /// The equipment members forward to EquipmentPanel.
    /// </summary>
    internal void OpenEquipmentShop() => EquipmentPanel.OpenEquipmentShop();

    internal bool DrawCharacterTabs(Rect r, Hero hero) => EquipmentPanel.DrawCharacterTabs(r, hero);

    internal void DrawCharacterGearProfile(Rect r, Hero hero, bool recruitment) =>
        EquipmentPanel.DrawCharacterGearProfile(r, hero, recruitment);

    /// <summary>
    /// The family, succession and player-sex prompt members forward to FamilyPanel, exposing its
    /// open flags as read-only properties.
    /// </summary>
    internal bool SuccessionOpen => FamilyPanel.SuccessionOpen;
    internal bool PlayerSexPromptOpen => FamilyPanel.PlayerSexPromptOpen;

    internal void OpenFamily(FamilyOrigin origin = FamilyOrigin.Map) => FamilyPanel.OpenFamily(origin);

    internal void CloseFamily() => FamilyPanel.CloseFamily();

    internal void ResetFamilyView() => FamilyPanel.ResetFamilyView();

    internal void DrawFamily(float w, float h) => FamilyPanel.DrawFamily(w, h);

    internal void DrawSettlementNobles(Rect body, Settlement s) => FamilyPanel.DrawSettlementNobles(body, s);

    internal void DrawSuccession(float w, float h) => FamilyPanel.DrawSuccession(w, h);

    internal void DrawPlayerSexPrompt(float w, float h) => FamilyPanel.DrawPlayerSexPrompt(w, h);

    // ---------------- game settings ----------------

    internal void OpenGameSettings() => GameSettingsPanel.OpenGameSettings();

    /// <summary>
    /// The game settings members forward to GameSettingsPanel.
    /// </summary>
    internal void UpdateGameSettings() => GameSettingsPanel.UpdateGameSettings();

    internal void DrawGameSettingsScreen(float w, float h) => GameSettingsPanel.DrawGameSettingsScreen(w, h);

    /// <summary>
    /// Returns "" for null or empty text, otherwise upper-cases only the first character with
    /// invariant culture, so "north road" becomes "North road".
    /// </summary>
    internal static string CapitalFirst(string text) =>
        string.IsNullOrEmpty(text) ? "" : char.ToUpperInvariant(text[0]) + text.Substring(1);

    /// <summary>
    /// Moves to the neighbouring value in an ascending steps array. Upward it returns the first
    /// step above value, or the last step when none is above; downward it returns the last step
    /// below value, or the first. With steps {0, 20, 50, 100}: value 30 goes to 50 up and 20 down,
    /// value 100 up stays 100, and value 0 down stays 0.
    /// </summary>
    static int StepInt(int[] steps, int value, int dir)
    {
        if (dir > 0)
        {
            foreach (var step in steps) if (step > value) return step;
            return steps.Last();
        }
        for (int i = steps.Length - 1; i >= 0; i--) if (steps[i] < value) return steps[i];
        return steps[0];
    }

    /// <summary>
    /// Draws the garrison screen in three parts inside one scroll view: a grid of standing orders
    /// with a status label, one row per soldier type with promotion and transfer controls, and one
    /// row per party raised from the garrison with its orders. Every control is enabled only when
    /// the reason string from C is empty, and that reason replaces the help text in its tooltip.
    /// </summary>
    internal void DrawSettlementGarrisonOrders(Rect r, Settlement s)
    {
        var o = C.GarrisonOrders(s);
        var production = s.Management;
        var why = C.GarrisonOrdersReason();
        // mine is true only when GarrisonOrdersReason returns an empty string; it enables the
        // order buttons and picks between help text and the reason.
        bool mine = why.Length == 0;
        float w = r.width - 24f;
        // Soldier rows list only stacks with troops, highest tier first, then by name with ordinal
        // comparison; units without a definition count as tier 0 and their null names sort first
        // among them.
        var forces = s.Garrison.Stacks.Where(st => st.Total > 0)
            .OrderByDescending(st => C.UnitDef(st.UnitId)?.Tier ?? 0).ThenBy(st => C.UnitDef(st.UnitId)?.Name, System.StringComparer.Ordinal).ToList();
        var raised = C.GarrisonPartiesFrom(s).ToList();
        // Scroll height is the fixed header and section space plus 58 points per row, with at
        // least one row per section for the empty label. Three soldier types and no raised parties
        // give 194 + 174 + 52 + 58 + 70 = 548.
        float contentHeight = 194f + Math.Max(1, forces.Count) * 58f
            + 52f + Math.Max(1, raised.Count) * 58f + 70f;
        _garrisonScroll = GUI.BeginScrollView(r, _garrisonScroll,
            new Rect(0, 0, w, Math.Max(r.height, contentHeight)));
        Surface(new Rect(0, 0, w, 136f));
        float gap = 12f;
        // The order grid has four equal columns with 12-point gaps and two rows, at y 0 and y 42.
        float col = (w - 2 * gap) / 4f;
        float x0 = 12f;
        var toggle = new Rect(x0, 0, col, 34);
        // The drill tooltip names the experience gained per day and adds the watchtower sentence
        // only when that value exceeds 5.
        if (IconButton(toggle, UiIcon.Train, o.Training ? "Drilling" : "Drill", mine ? (o.Training
            ? "Stop the daily drill." : "Each day every healthy soldier gains " + C.GarrisonDrillXp(s) + " experience"
            + (C.GarrisonDrillXp(s) > 5 ? " (one more for the watchtower)." : ".")) : why, mine, o.Training))
            CommandFeedback(C.SetGarrisonTraining(!o.Training));
        if (IconButton(new Rect(x0 + col + gap, 0, col, 34), UiIcon.Crown,
            o.AutoUpgrade ? "Promoting" : "Promote", mine ? o.AutoUpgrade
                ? "Stop promoting soldiers on their own." : "At dawn, soldiers with enough experience are promoted, paid from your treasury at the usual price, within the wage limit and the tier cap." : why, mine, o.AutoUpgrade))
            CommandFeedback(C.SetGarrisonAutoUpgrade(!o.AutoUpgrade));
        // A tier cap of 0 means any tier and counts as the top: raising is disabled at 0 and
        // lowering is disabled at tier 1. Lowering from 0 passes int.MaxValue over the steps
        // without 0, so it drops to the highest numbered tier.
        StepperCell(new Rect(x0 + 2 * (col + gap), 0, col, 34), "Promote up to",
            o.TierCap == 0 ? "any tier" : "tier " + o.TierCap,
            mine ? "The highest tier a soldier is promoted to. Keeps wages down." : why,
            mine && o.TierCap != 1, mine && o.TierCap != 0,
            () => CommandFeedback(C.SetGarrisonTierCap(StepInt(Campaign.GarrisonTierCapSteps.Where(t => t != 0).ToArray(), o.TierCap == 0 ? int.MaxValue : o.TierCap, -1))),
            () => CommandFeedback(C.SetGarrisonTierCap(StepInt(Campaign.GarrisonTierCapSteps, o.TierCap, +1))));
        // A target of 0 means no target; lowering stops at 0 and raising stops at the last entry
        // of GarrisonTargetSteps.
        StepperCell(new Rect(x0 + 3 * (col + gap), 0, col, 34), "Recruit up to",
            o.Target == 0 ? "no target" : o.Target + " soldiers",
            mine ? "The size the garrison recruits to (volunteers and prisoners). With no target, only the wage limit (Manage tab) stops it." : why,
            mine && o.Target > 0, mine && o.Target < Campaign.GarrisonTargetSteps.Last(),
            () => CommandFeedback(C.SetGarrisonTarget(StepInt(Campaign.GarrisonTargetSteps, o.Target, -1))),
            () => CommandFeedback(C.SetGarrisonTarget(StepInt(Campaign.GarrisonTargetSteps, o.Target, +1))));
        var prisonToggle = new Rect(x0, 34 + 8, col, 34);
        if (IconButton(prisonToggle, UiIcon.Prisoners, o.RecruitPrisoners ? "Prisoners join" : "Take prisoners",
            mine ? (o.RecruitPrisoners ? "Keep prisoners in the dungeon."
            : "Prisoners in the dungeon come round to serving over time (twice as slowly as in your party) and then join the garrison, up to its target and wage limit.") : why,
            mine, o.RecruitPrisoners))
            CommandFeedback(C.SetGarrisonRecruitPrisoners(!o.RecruitPrisoners));
        // Auto-recruit only counts as on when the management's owner clan is still the
        // settlement's owner clan, so a flag set under another owner is shown as off and a click
        // turns it on.
        bool take = production.GarrisonAutoRecruit && production.OwnerClanId == s.OwnerClanId;
        // The reason is asked for the action a click would take (turning it on when take is
        // false); any text disables the button and replaces the tooltip.
        string huh = C.GarrisonAutoRecruitReason(!take);
        if (IconButton(new Rect(x0 + col + gap, 34 + 8, col, 34), UiIcon.Recruit,
            take ? "Recruiting" : "Recruit", huh.Length > 0 ? huh : (!take
            ? "Each dawn the garrison takes on up to " + 4 + " volunteers from the town, and volunteers from its villages once " + 5 + " can march in together, paid from the treasury, up to its target size and wage limit."
            : "Stop taking on volunteers."), huh.Length == 0, take))
            CommandFeedback(C.SetGarrisonAutoRecruit(!take));
        int incoming = C.GarrisonIncoming(s);
        // Only prisoners sharing the settlement's culture are counted as ready to serve.
        int dungeon = s.Prisoners.Stacks.Sum(st => s.Culture == st.Culture ? st.Total : 0);
        // Builds two lines such as "40 of 60 soldiers, 5 on the way · 120 of 200 denars a day" and
        // "Dungeon: 12 prisoners, 7 ready to serve". Each optional part is left out when its value
        // is zero, and wages are rounded to whole denars.
        var line1 = s.Garrison.TotalTroops + (o.Target > 0 ? " of " + o.Target : "") + " soldiers"
            + (incoming > 0 ? ", " + incoming + " on the way" : "") + " · " + C.GarrisonDailyWages(s).ToString("0")
            + (production.GarrisonWageLimit > 0 ? " of " + production.GarrisonWageLimit : "") + " denars a day\n"
            + "Dungeon: " + s.Prisoners.TotalTroops + " prisoners" + (dungeon > 0 ? ", " + dungeon + " ready to serve" : "");
        GUI.Label(new Rect(x0 + col * 2f, 76f, col * 2f - 10f, 52f), line1, _small);
        float rowY = 150f;
        var destinations = C.GarrisonTransferDestinations(s).ToList();
        SectionLabel(new Rect(0, rowY, 300f, 24f), "SOLDIERS");
        if (destinations.Count > 0)
        {
            // The destination list is rebuilt each pass and can shrink, so the kept index is
            // clamped before use. The arrows wrap around; going back from index 0 with three
            // destinations gives (0 + 3 - 1) % 3 = 2.
            _garrisonSendIndex = Mathf.Clamp(_garrisonSendIndex, 0, destinations.Count - 1);
            GUI.Label(new Rect(w - 470f, rowY, 90f, 26f), "Send to", _small);
            if (IconButton(new Rect(w - 380f, rowY - 6f, 36f, 32f), UiIcon.Back, "", "The previous town or castle.", destinations.Count > 1, false))
                _garrisonSendIndex = (_garrisonSendIndex + destinations.Count - 1) % destinations.Count;
            GUI.Label(new Rect(w - 338f, rowY, 290f, 26f), Trim(destinations[_garrisonSendIndex].Name, 26), _label);
            if (IconButton(new Rect(w - 40f, rowY - 6f, 36f, 32f), UiIcon.Forward, "", "The next town or castle.", destinations.Count > 1, false))
                _garrisonSendIndex = (_garrisonSendIndex + 1) % destinations.Count;
        }
        rowY += 36f;
        if (forces.Count == 0)
        {
            GUI.Label(new Rect(16f, rowY + PartyFigureForget, w - 32f, 30f),
                "No soldiers. Leave some from your party (Manage tab), or recruit.", _muted);
            rowY += 58f;
        }
        foreach (var force in forces)
        {
            var def = C.UnitDef(force.UnitId);
            Surface(new Rect(0, rowY, w, 52f));
            Icon(new Rect(VillageMarkerZoom, rowY + 13f, 26f, 26f), UnitIcon(force.UnitId), Brass);
            GUI.Label(new Rect(50f, rowY + 6f, 250f, 24f), Trim(def?.Name ?? force.UnitId, 28), _label);
            GUI.Label(new Rect(50f, rowY + 28f, 250f, 20f), "Tier " + (def?.Tier ?? 1) + " · " + force.Healthy + " healthy"
                + (force.Wounded > 0 ? ", " + force.Wounded + " wounded" : ""), _small);
            var up = C.GarrisonPromotion(s, force.UnitId);
            var paths = C.GarrisonPromotions(s, force.UnitId);
            // A null promotion means the next step is blocked: the row says it lies above the tier
            // cap when the unit has upgrades, or top of its line when it has none.
            if (up is not null)
            {
                // Experience is pooled per stack. With 250 experience, 100 needed each and 4
                // healthy of 5, ready is min(4, 2) = 2 and the bar shows 250 / (5 × 100) = 0.5.
                // Math.Max(1, …) guards against a zero requirement.
                int ready = Math.Min(force.Healthy, force.Xp / Math.Max(1, up.Xp));
                float fraction = force.Total == 0 ? 0f
                    : Mathf.Clamp01((float)force.Xp / (force.Total * Math.Max(1, up.Xp)));
                ProgressBar(new Rect(312f, rowY + 30f, 170f, 6f), fraction);
                GUI.Label(new Rect(312f, rowY + 6f, 200f, 22f), ready > 0 ? ready + " ready (" + up.Gold + " each)" : "Training", _small);
                Hint(new Rect(312f, rowY, 180f, 52f), "Experience towards promotion: " + force.Xp + " of " + force.Total * up.Xp
                    + " for all of them (" + up.Xp + " each).");
                // An empty chosen path means no preference; the asterisk marks a type with several
                // paths and no choice made.
                string chosen = o.UpgradePaths.TryGetValue(force.UnitId, out var c0) ? c0 : "";
                string go = "→ " + Trim(C.UnitDef(up.To)?.Name ?? up.To, 20) + (paths.Count > 1 && chosen.Length == 0 ? " *" : "");
                string tip = paths.Count > 1 ? "Promoted to " + C.UnitDef(up.To)?.Name
                    + (chosen.Length == 0 ? " (whichever the garrison has fewer of)" : "") + ". Click to choose: "
                    + string.Join(", ", paths.Select(u => C.UnitDef(u.To)?.Name)) + " or either."
                    : "Promoted to " + C.UnitDef(up.To)?.Name + ".";
                if (IconButton(new Rect(500f, rowY + 8f, 250f, 36f), UiIcon.Upgrade, go, mine ? tip : why,
                        mine && paths.Count > 1, false))
                {
                    // Each click moves to the next path in order: none goes to the first, each
                    // path goes to the one after it, and the last goes back to none. A chosen path
                    // not found in the list also gives -1 and restarts at the first.
                    int at = chosen.Length == 0 ? -1 : paths.FindIndex(u => u.To == chosen);
                    string next = at + 1 < paths.Count ? paths[at + 1].To : "";
                    CommandFeedback(C.SetGarrisonUpgradePath(force.UnitId, next));
                }
            }
            else
                GUI.Label(new Rect(312f, rowY + 16f, 430f, 24f),
                    def != null && def.Upgrades.Count > 0 ? "Promotion above the tier cap" : "Top of its line", _muted);
            if (destinations.Count > 0)
            {
                var target = destinations[_garrisonSendIndex];
                // Sends at most five healthy soldiers at a time. The reason check asks about at
                // least one, and the button stays disabled when there are none.
                int count = Math.Min(5, force.Healthy);
                string reason = C.SendGarrisonTroopsReason(target.Id, force.UnitId, Math.Max(1, count));
                if (IconButton(new Rect(w - 236f, rowY + 8f, 226f, 36f), UiIcon.Map, "Send " + count,
                    reason.Length > 0 ? reason : "March " + count + " of them to the garrison of " + target.Name
                    + ". They can be attacked on the way.", reason.Length == 0 && count > 0, false))
                    CommandFeedback(C.SendGarrisonTroops(target.Id, force.UnitId, count));
            }
            rowY += 58f;
        }
        rowY += 8f;
        SectionLabel(new Rect(0, rowY, 300f, 24f), "OUT OF THE GARRISON");
        // Guard buttons are right-aligned: each is 130 wide with a 6-point gap, a stride of 136,
        // so n sizes start at w - n × 136.
        float atX = w - Campaign.GarrisonGuardSizes.Length * 136;
        foreach (int size in Campaign.GarrisonGuardSizes)
        {
            string huh2 = C.FormGarrisonGuardsReason(size);
            if (IconButton(new Rect(atX, rowY - 6f, 130f, 34f), UiIcon.Shield, "Guards " + size, huh2.Length == 0
                ? "Send out " + size + " soldiers, a share of each kind, to patrol the land round " + s.Name + ". Give them other orders here or on the map: select a village, castle or town of your realm to guard it, or a party of your clan to escort it. Paid half as much again as in the garrison." : huh2, huh2.Length == 0, false))
                CommandFeedback(C.FormGarrisonGuards(size));
            atX += 136f;
        }
        rowY += 42f;
        if (raised.Count == 0)
        {
            GUI.Label(new Rect(16f, rowY + PartyFigureForget, w - 32f, 30f),
                "No guards, recruits or transfers out.", _muted);
            rowY += 58f;
        }
        // Each raised entry pairs its stored record with the live party; guards get a shield icon
        // and every other role the recruit icon.
        foreach (var (record, raisedParty) in raised)
        {
            Surface(new Rect(0, rowY, w, 52f));
            Icon(new Rect(VillageMarkerZoom, rowY + 13f, 26f, 26f), record.Role == GarrisonPartyRole.Guard ? UiIcon.Shield : UiIcon.Recruit, Brass);
            GUI.Label(new Rect(50f, rowY + 6f, 330f, 24f), Trim(raisedParty.Name, 34), _label);
            GUI.Label(new Rect(50f, rowY + 28f, 420f, 20f), Trim(raisedParty.Troops.TotalTroops
                + " soldiers · " + C.DescribeGarrisonParty(record), 60), _small);
            DrawGarrisonPartyOrders(new Rect(w - 470f, rowY + 8f, 460f, 36f), record);
            rowY += 58f;
        }
        rowY += 6f;
        // The closing note only reports the campaign rule from C.Settings; nothing on this screen
        // changes it.
        bool patrol = C.Settings.AiGarrisonsImprove;
        Icon(new Rect(4f, rowY + 7f, 22f, 22f), UiIcon.Crown, Muted);
        var note = new Rect(34f, rowY + 6f, w - 40f, 26f);
        GUI.Label(note, patrol ? "Other lords' garrisons drill, promote and take in prisoners as yours do (a campaign rule)."
            : "Other lords' garrisons don't drill or promote (a campaign rule).", _small);
        Hint(note, "Chosen in the campaign rules when this campaign began, and fixed for all of it.");
        GUI.EndScrollView();
    }

    /// <summary>
    /// Draws a label, the current value and minus and plus buttons in the right 96 points of the
    /// cell. The lower and raise actions run only when their button is enabled and clicked.
    /// </summary>
    void StepperCell(Rect r, string label, string value, string tip, bool canLower, bool canRaise, Action lower, Action raise)
    {
        GUI.Label(new Rect(r.x + 4f, r.y, r.width - 96f, 22f), label, _small);
        GUI.Label(new Rect(r.x + 4f, r.y + 22f, r.width - 96f, 28f), value, _label);
        Hint(new Rect(r.x, r.y, r.width - 96f, r.height), tip);
        if (IconButton(new Rect(r.xMax - 90f, r.y + 8f, 42f, 36f), UiIcon.Minus, "", tip, canLower, false)) lower();
        if (IconButton(new Rect(r.xMax - 44f, r.y + 8f, 42f, 36f), UiIcon.Plus, "", tip, canRaise, false)) raise();
    }

    /// <summary>
    /// Parties in any role other than Guard get a plain label and no buttons. Guards get three
    /// equal buttons, the current order highlighted, each enabled only when
    /// GarrisonPartyOrderReason returns an empty string; clicking the current order sends it again.
    /// </summary>
    internal void DrawGarrisonPartyOrders(Rect r, GarrisonPartyState record)
    {
        if (record.Role != GarrisonPartyRole.Guard)
        {
            GUI.Label(new Rect(r.x, r.y + 6f, r.width, 24f), "On the march", _muted);
            return;
        }
        var choices = new[]
        {
            (GarrisonPartyOrder.Patrol, UiIcon.Map, "Patrol", "Patrol round their garrison, attacking enemies and outlaws who come near."),
            (GarrisonPartyOrder.Escort, UiIcon.Flag, "Follow", "Follow you, and fight beside you in battles on the map."),
            (GarrisonPartyOrder.Return, UiIcon.Castle, "Return", "Go back into the garrison.")
        };
        float gap = 6f, chosenW = (r.width - 2 * gap) / 3f;
        for (int i = 0; i < choices.Length; i++)
        {
            var (order, icon, label, text) = choices[i];
            string why = C.GarrisonPartyOrderReason(record.Id, order);
            if (IconButton(new Rect(r.x + i * (chosenW + gap), r.y, chosenW, r.height), icon, label,
                    why.Length == 0 ? text : why, why.Length == 0, record.Order == order))
                CommandFeedback(C.SetGarrisonPartyOrder(record.Id, order));
        }
    }

    /// <summary>
    /// Picks, from the player clan's guard parties, the one closest to at that may take the order
    /// on targetId and is not already doing exactly that. Ordering uses squared distance, which
    /// gives the same order as true distance without a square root. With no match, FirstOrDefault
    /// returns the default tuple with both members null.
    /// </summary>
    internal (GarrisonPartyState State, Party Party) NearestGuards(Vec2 at, GarrisonPartyOrder order, string targetId) =>
        C.GarrisonPartiesOf(C.State.PlayerClanId)
            .Where(x => x.State.Role == GarrisonPartyRole.Guard
                && C.GarrisonPartyOrderReason(x.State.Id, order, targetId).Length == 0
                && (x.State.Order != order || x.State.TargetId != targetId))
            .OrderBy(x => (x.Party.Position.X - at.X) * (x.Party.Position.X - at.X)
                + (x.Party.Position.Y - at.Y) * (x.Party.Position.Y - at.Y))
            .FirstOrDefault();

    // ---------------- the marker of the spot the player is standing ----------------

    internal bool PlayerIsIn(Settlement s) => HereMarkerPanel.PlayerIsIn(s);

    /// <summary>
    /// The marker members forward to HereMarkerPanel.
    /// </summary>
    internal void DrawHereGlow(Vector2 pos, float size) => HereMarkerPanel.DrawHereGlow(pos, size);
}
