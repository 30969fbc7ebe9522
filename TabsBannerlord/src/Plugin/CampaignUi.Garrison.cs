/*
 * Draws the campaign screens with Unity IMGUI, and most members here only pass their arguments on
 * to a separate panel object. Only the garrison orders tab and the difficulty window are drawn in
 * this file. Both lay out fixed-size rows top to bottom, keeping a running y, and run again on
 * every IMGUI pass. Each control's enabled state and tooltip come from the refusal reasons
 * returned by calls such as GarrisonOrdersReason, where an empty string means allowed. A click
 * sends a Set... or Form... command and hands its result to CommandFeedback. The fields
 * _garrisonScroll, _garrisonSendIndex and _difficultyOpen carry state from one call to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin;

/// <summary>The campaign interface, drawn with IMGUI: garrisons, conversations, settlements, the
/// difficulty window, the developer editor and the journal.</summary>
internal sealed partial class CampaignUi
{
    /// <summary>Garrison orders: drill, promotion, the tier cap, the recruitment target, prisoners
    /// joining and daily recruiting; below them the soldiers with their promotions and transfers,
    /// the garrison's parties on the roads, and the campaign rule for other lords' garrisons.</summary>
    internal void DrawSettlementGarrisonOrders(Rect r, Settlement s)
    {
        // o holds the per-settlement orders shown in the top cells, and knobs holds the management
        // record, which supplies the recruiting flag, its owner clan and the wage limit.
        GarrisonOrdersState o = C.GarrisonOrders(s);
        SettlementManagementState knobs = s.Management;
        // An empty reason means the player may give orders. Any other text disables every order
        // control and replaces each of their tooltips, and the promotion-path button is disabled
        // the same way.
        string reason = C.GarrisonOrdersReason();
        bool owned = reason.Length == 0;
        // The content is laid out 24 narrower than the view rectangle, and this width is used for
        // every row below.
        float w = r.width - 24f;
        // Empty stacks are dropped, then the highest tier comes first and ties sort by name in
        // ordinal order. A unit with no definition counts as tier 1 and sorts by its id, so tier 3
        // Archers come before tier 2 Bowmen, which come before tier 2 Spearmen.
        List<TroopStack> stacks = s.Garrison.Stacks.Where(st => st.Total > 0)
            .OrderByDescending(st => C.UnitDef(st.UnitId)?.Tier ?? 1)
            .ThenBy(st => C.UnitDef(st.UnitId)?.Name ?? st.UnitId, StringComparer.Ordinal)
            .ToList();
        // The parties wearing this garrison's colours on the roads, under the soldiers and orders.
        List<(GarrisonPartyState Record, Party Party)> parties = C.GarrisonPartiesFrom(s).ToList();
        // The content height is estimated from row counts. Soldier and party rows are 58 each,
        // with at least one of each so the empty-list message has room. For 3 soldier stacks and
        // no parties: 194 + 174 + 52 + 58 + 70 = 548.
        float total = 194 + 58 * Math.Max(1, stacks.Count) + 52
                      + 58 * Math.Max(1, parties.Count) + 70;
        // The content is never shorter than the view, so a short garrison fills the panel instead
        // of shrinking the scroll area.
        _garrisonScroll = GUI.BeginScrollView(r, _garrisonScroll, new Rect(0, 0, w, Math.Max(r.height, total)));

        // ---- Orders --------------------------------------------------------------------
        Surface(new Rect(0, 0, w, 136f));
        // Four equal columns span w minus the 12 margins on each side. With w = 976 each column is
        // 238 wide, and each cell is 228 after its 10 gap.
        float col = (w - 24f) / 4f;
        float x0 = 12f;
        // Two rows of cells, 52 high on a 64 pitch; the second row starts at 76, as the summary
        // label beside it does.
        Rect Cell(int c, int row) => new Rect(x0 + c * col, 12f + row * 64f, col - 10f, 52f);
        // r0 is the top-left cell (12, 12), which holds the drill toggle.
        Rect r0 = Cell(0, 0);
        // With no reason, the tooltip describes what the next click does. The parenthetical is
        // added only when GarrisonDrillXp returns more than 5.
        string drillTip = !owned
            ? reason
            : !o.Training
                ? "Each day every healthy soldier gains " + C.GarrisonDrillXp(s)
                  + " experience" + (C.GarrisonDrillXp(s) > 5 ? " (one more for the watchtower)." : ".")
                : "Stop the daily drill.";
        // The button is shown highlighted while drilling, and a click sends the opposite of the
        // current flag.
        if (IconButton(r0, UiIcon.Training, o.Training ? "Drilling" : "Drill", drillTip, owned, o.Training))
            CommandFeedback(C.SetGarrisonTraining(!o.Training));
        // The promote toggle follows the same pattern: highlighted when on, and a click asks for
        // the opposite value.
        if (IconButton(Cell(1, 0), UiIcon.Crown, o.AutoUpgrade ? "Promoting" : "Promote",
                owned
                    ? o.AutoUpgrade
                        ? "Stop promoting soldiers on their own."
                        : "At dawn, soldiers with enough experience are promoted, paid from your treasury at the usual price, within the wage limit and the tier cap."
                    : reason,
                owned, o.AutoUpgrade))
            CommandFeedback(C.SetGarrisonAutoUpgrade(!o.AutoUpgrade));
        // A tier cap of 0 means no cap and is shown as "any tier". Lowering stops at 1 and raising
        // stops at 0, so 0 sits above the highest numbered tier, and NextTierCap picks the
        // neighbouring step in either direction.
        StepperCell(Cell(2, 0), "Promote up to",
            o.TierCap == 0 ? "any tier" : "tier " + o.TierCap, owned
                ? "The highest tier a soldier is promoted to. Keeps wages down."
                : reason,
            owned && o.TierCap != 1, owned && o.TierCap != 0,
            () => CommandFeedback(C.SetGarrisonTierCap(C.NextTierCap(o.TierCap, -1))),
            () => CommandFeedback(C.SetGarrisonTierCap(C.NextTierCap(o.TierCap, +1))));
        // A target of 0 means no target. The minus button stops at 0 and the plus button stops at
        // the last value in GarrisonTargetSteps, and NextGarrisonTarget moves one step either way.
        StepperCell(Cell(3, 0), "Recruit up to",
            o.Target == 0 ? "no target" : o.Target + " soldiers", owned
                ? "The size the garrison recruits to (volunteers and prisoners). " +
                  "With no target, only the wage limit (Manage tab) stops it."
                : reason,
            owned && o.Target > 0, owned && o.Target < TabsBannerlord.Core.Campaign.Campaign.GarrisonTargetSteps.Last(),
            () => CommandFeedback(C.SetGarrisonTarget(C.NextGarrisonTarget(o.Target, -1))),
            () => CommandFeedback(C.SetGarrisonTarget(C.NextGarrisonTarget(o.Target, +1))));
        // The prisoner toggle sits in the second row, first column, under the drill button.
        if (IconButton(Cell(0, 1), UiIcon.Prisoners, o.RecruitPrisoners ? "Prisoners join" : "Take prisoners",
                owned
                    ? o.RecruitPrisoners
                        ? "Keep prisoners in the dungeon."
                        : "Prisoners in the dungeon come round to serving over time (twice as slowly as in your party) and then join the garrison, up to its target and wage limit."
                    : reason, owned, o.RecruitPrisoners))
            CommandFeedback(C.SetGarrisonRecruitPrisoners(!o.RecruitPrisoners));

        // -- Recruitment: the garrison drawing volunteers every day, on its own. --
        bool autoRecruit = knobs.GarrisonAutoRecruit && knobs.OwnerClanId == s.OwnerClanId;
        // Auto recruiting counts as on only when the flag is set and the management record's owner
        // clan is still the settlement's owner, so a flag left by an earlier owner shows as off.
        // The reason is asked for the value a click would set.
        string autoRecruitReason = C.GarrisonAutoRecruitReason(!autoRecruit);
        // This button is enabled by its own reason rather than by owned, and a click sends the
        // negation of the effective state.
        if (IconButton(Cell(1, 1), UiIcon.Weapons, autoRecruit ? "Recruiting" : "Recruit",
                autoRecruitReason.Length == 0
                    ? autoRecruit ? "Stop taking on volunteers."
                        : "Each dawn the garrison takes on up to 4 volunteers from the town, and volunteers from its villages once 5 can march in together, paid from the treasury, up to its target size and wage limit."
                    : autoRecruitReason, autoRecruitReason.Length == 0, autoRecruit))
            CommandFeedback(C.SetGarrisonAutoRecruit(!autoRecruit));

        // incoming counts the soldiers reported as on the way to this garrison; it appears in the
        // summary only when above zero.
        int incoming = C.GarrisonIncoming(s);
        // freshened adds each prisoner stack's PrisonerRecruitment, truncated to int. Stacks at
        // 2.0 and 1.0 give 3 "ready to serve".
        int freshened = s.Prisoners.Stacks.Sum(z => (int)z.PrisonerRecruitment);
        // Optional parts drop out when zero. A result might read "23 of 40 soldiers, 5 on the way
        // · 115 of 200 denars a day", then a new line with "Dungeon: 12 prisoners, 3 ready to
        // serve".
        string forty = "" + s.Garrison.TotalTroops +
                       (o.Target > 0 ? " of " + o.Target : "") + " soldiers" +
                       (incoming > 0 ? ", " + incoming + " on the way" : "") +
                       " · " + C.GarrisonDailyWages(s).ToString("0") +
                       (knobs.GarrisonWageLimit > 0 ? " of " + knobs.GarrisonWageLimit : "") +
                       " denars a day\nDungeon: " + s.Prisoners.TotalTroops + " prisoners" +
                       (freshened > 0 ? ", " + freshened + " ready to serve" : "");
        // The summary fills columns 2 and 3 of the second cell row, at the same y of 76 as those
        // cells.
        GUI.Label(new Rect(x0 + col * 2f, 76f, (col * 2f) - 10f, 52f), forty, _small);

        // ---- Soldiers ------------------------------------------------------------------
        float y = 136f + 14f;
        // The send selector and every per-row send button appear only when at least one
        // destination exists.
        List<Settlement> destinations = C.GarrisonTransferDestinations(s).ToList();
        SectionLabel(new Rect(0f, y, 300f, 24f), "SOLDIERS");
        if (destinations.Count > 0)
        {
            // _garrisonSendIndex survives between calls while the destination list can shrink, so
            // it is clamped first. An index of 4 with 3 destinations becomes 2.
            _garrisonSendIndex = Mathf.Clamp(_garrisonSendIndex, 0, destinations.Count - 1);
            GUI.Label(new Rect(w - 470f, y, 90f, 26f), "Send to", _small);
            // Stepping back wraps around: index 0 of 3 gives (0 + 3 - 1) % 3 = 2. Adding Count
            // first keeps the C# remainder from going negative.
            if (IconButton(new Rect(w - 380f, y - 6f, 36f, 32f), UiIcon.Back, "",
                    "The previous town or castle.", destinations.Count > 1))
                _garrisonSendIndex = (_garrisonSendIndex + destinations.Count - 1) % destinations.Count;
            // The chosen destination's name is cut to 26 characters so it fits between the two
            // arrows.
            GUI.Label(new Rect(w - 338f, y, 290f, 26f), Trim(destinations[_garrisonSendIndex].Name, 26), _label);
            // Stepping forward wraps the same way, from the last entry to 0, and both arrows are
            // disabled when there is only one destination.
            if (IconButton(new Rect(w - 40f, y - 6f, 36f, 32f), UiIcon.Forward, "",
                    "The next town or castle.", destinations.Count > 1))
                _garrisonSendIndex = (_garrisonSendIndex + 1) % destinations.Count;
        }

        // The 36 moves past the section heading row to the first soldier row.
        y += 36f;
        // With no soldiers, one 58-high message row stands in for the list, which matches the
        // Math.Max(1, ...) in the height estimate.
        if (stacks.Count == 0)
        {
            GUI.Label(new Rect(16f, y + 10f, w - 32f, 30f),
                "No soldiers. Leave some from your party (Manage tab), or recruit.", _muted);
            y += 58f;
        }

        foreach (TroopStack stack in stacks)
        {
            // def may be null. The row then falls back to the unit id for the name and tier 1 for
            // the tier, as the sort does.
            UnitDef def = C.UnitDef(stack.UnitId);
            Surface(new Rect(0f, y, w, 52f));
            Icon(new Rect(14f, y + 13f, 26, 26), UnitIcon(stack.UnitId), Brass);
            GUI.Label(new Rect(50, y + 6f, 250f, 24f), Trim(def?.Name ?? stack.UnitId, 28), _label);
            string way = "Tier " + (def?.Tier ?? 1) + " · " + stack.Healthy + " healthy" + (stack.Wounded > 0 ? ", " + stack.Wounded + " wounded" : "");
            GUI.Label(new Rect(50f, y + 28f, 250f, 20f), way, _small);

            // promotion is the single upgrade that applies now, while branches lists every option
            // the garrison may take. The cycle button below moves through branches.
            UpgradeDef promotion = C.GarrisonPromotion(s, stack.UnitId);
            List<UpgradeDef> branches = C.GarrisonPromotions(s, stack.UnitId);
            // A null promotion means nothing can be promoted within the current limits, and the
            // else branch shows why.
            if (promotion != null)
            {
                // Experience is pooled across the stack. With 250 XP, a cost of 100 and 3 healthy
                // soldiers, ready = min(3, 2) = 2. Math.Max(1, ...) avoids dividing by zero when
                // the cost is 0.
                int ready = Math.Min(stack.Healthy, stack.Xp / Math.Max(1, promotion.Xp));
                // Progress is the pooled XP over the cost of promoting the whole stack: 250 / (5 ×
                // 100) = 0.5. An empty stack shows 0.
                float progress = stack.Total == 0 ? 0f
                    : Mathf.Clamp01((float)stack.Xp / (stack.Total * Math.Max(1, promotion.Xp)));
                ProgressBar(new Rect(312f, y + 30f, 170f, 6f), progress);
                GUI.Label(new Rect(312f, y + 6f, 200f, 22f),
                    ready > 0 ? ready + " ready (" + promotion.Gold + " each)" : "Training", _small);
                Hint(new Rect(312f, y, 180f, 52f), "Experience towards promotion: " + stack.Xp + " of " +
                    stack.Total * promotion.Xp + " for all of them (" + promotion.Xp + " each).");
                // The promotion's road, cycled through by clicking when there is more than one.
                string path = o.UpgradePaths.TryGetValue(stack.UnitId, out string chosen)
                    ? chosen : "";
                // A trailing star marks a choice left open, which happens when there are several
                // branches and no chosen path.
                string route = "→ " + Trim(C.UnitDef(promotion.To)?.Name ?? promotion.To, 20) + (branches.Count > 1 && path.Length == 0 ? " *" : "");
                // With several branches, the tooltip names the current target, notes when the
                // choice is left to the garrison, and lists every option.
                string who = branches.Count > 1
                    ? "Promoted to " + C.UnitDef(promotion.To)?.Name +
                      (path.Length == 0 ? " (whichever the garrison has fewer of)" : "") +
                      ". Click to choose: " + string.Join(", ", branches.Select(u => C.UnitDef(u.To)?.Name ?? u.To).ToArray()) + " or either." : "Promoted to " + C.UnitDef(promotion.To)?.Name + ".";
                // The button can only be clicked when orders are allowed and there is more than
                // one branch to cycle through.
                if (IconButton(new Rect(500f, y + 8f, 250f, 36f), UiIcon.Upgrade, route,
                        owned ? who : reason, owned && branches.Count > 1))
                {
                    // The cycle runs from no choice, to the first branch, through each branch in
                    // turn, and back to no choice. With branches A and B: "" → A → B → "". A saved
                    // path not found among the branches gives index -1, so the next click picks
                    // the first branch.
                    int i = path.Length == 0 ? -1 : branches.FindIndex(u => u.To == path);
                    string next = i + 1 < branches.Count ? branches[i + 1].To : "";
                    CommandFeedback(C.SetGarrisonUpgradePath(stack.UnitId, next));
                }
            }
            else
            {
                // A defined unit with upgrades but no applicable promotion is shown as held by the
                // tier cap. Otherwise it is shown as the top of its line.
                GUI.Label(new Rect(312f, y + 16f, 430f, 24f),
                    def != null && def.Upgrades.Count > 0
                        ? "Promotion above the tier cap" : "Top of its line", _muted);
            }

            // Send them onward (to the town or castle the arrows point at).
            if (destinations.Count > 0)
            {
                // Every row sends to the destination currently chosen by the arrows above.
                Settlement destination = destinations[_garrisonSendIndex];
                // Soldiers are sent in batches of at most 5 healthy soldiers. A stack of 3 healthy
                // soldiers sends 3.
                int count = Math.Min(5, stack.Healthy);
                // The reason is asked for at least one soldier even when count is 0. The count > 0
                // check below keeps the button disabled in that case.
                string refusal = C.SendGarrisonTroopsReason(destination.Id, stack.UnitId, Math.Max(1, count));
                if (IconButton(new Rect(w - 236f, y + 8f, 226f, 36f), UiIcon.Map, "Send " + count,
                        refusal.Length == 0 ? "March " + count + " of them to the garrison of " +
                                              destination.Name +
                                              ". They can be attacked on the way." : refusal,
                        refusal.Length == 0 && count > 0))
                    CommandFeedback(C.SendGarrisonTroops(destination.Id, stack.UnitId, count));
            }

            // Each row advances 58: a 52-high surface plus a 6 gap.
            y += 58f;
        }

        // ---- Parties on the roads ------------------------------------------------------
        y += 8f;
        SectionLabel(new Rect(0f, y, 300f, 24f), "OUT OF THE GARRISON");
        // The guard buttons are right-aligned at a 136 pitch: a 130 button plus a 6 gap. With
        // three sizes and w = 976 the first starts at 976 - 408 = 568.
        float gx = w - TabsBannerlord.Core.Campaign.Campaign.GarrisonGuardSizes.Length * 136f;
        foreach (int size in TabsBannerlord.Core.Campaign.Campaign.GarrisonGuardSizes)
        {
            // Each size is checked on its own, so only the sizes the garrison can supply are
            // enabled.
            string refusal = C.FormGarrisonGuardsReason(size);
            if (IconButton(new Rect(gx, y - 6f, 130f, 34f), UiIcon.Shield, "Guards " + size, refusal.Length == 0
                    ? "Send out " + size + " soldiers, a share of each kind, to patrol the land round " + s.Name +
                      ". Give them other orders here or on the map: select a village, castle or town of your" +
                      " realm to guard it, or a party of your clan to escort it. Paid half as much again as in the garrison."
                    : refusal, refusal.Length == 0))
                CommandFeedback(C.FormGarrisonGuards(size));
            gx += 136f;
        }

        // As with soldiers, an empty party list takes one 58-high message row.
        y += 42f;
        if (parties.Count == 0)
        {
            GUI.Label(new Rect(16f, y + 10f, w - 32f, 30f),
                "No guards, recruits or transfers out.", _muted);
            y += 58f;
        }

        // Guards get the shield icon and any other role gets the weapons icon. The order buttons
        // fill the 460 on the right of the row.
        foreach ((GarrisonPartyState record, Party party) in parties)
        {
            Surface(new Rect(0f, y, w, 52f));
            Icon(new Rect(14f, y + 13f, 26, 26), record.Role ==
                GarrisonPartyRole.Guards ? UiIcon.Shield : UiIcon.Weapons, Brass);
            GUI.Label(new Rect(50, y + 6f, 330f, 24f), Trim(party.Name, 34), _label);
            GUI.Label(new Rect(50f, y + 28f, 420f, 20f),
                Trim(party.Troops.TotalTroops + " soldiers · " + C.DescribeGarrisonParty(record), 60), _small);
            DrawGarrisonPartyOrders(new Rect(w - 470f, y + 8f, 460f, 36f), record);
            y += 58f;
        }

        // -- The other lords (a campaign rule) -----------------------
        y += 6f;
        // The footer only reports the campaign setting and offers no control to change it.
        bool web = C.Settings.AiGarrisonsImprove; string others = web
            ? "Other lords' garrisons drill, promote and take in prisoners as yours do (a campaign rule)."
            : "Other lords' garrisons don't drill or promote (a campaign rule).";
        Icon(new Rect(4f, y + 7f, 22f, 22f), UiIcon.Crown, Muted);
        Rect nobody = new(34f, y + 6f, w - 40f, 26f);
        GUI.Label(nobody, others, _small);
        Hint(nobody, "Chosen in the campaign rules when this campaign began, and fixed for all of it.");

        // No early return happens between BeginScrollView and this call, so they always run as a
        // pair.
        GUI.EndScrollView();
    }

    /// <summary>One garrison-orders settings cell: the setting's name, its current value, and the
    /// lower/raise buttons on the cell's right.</summary>
    private void StepperCell(Rect r, string label, string value, string tip, bool canLower, bool canRaise,
        Action lower, Action raise)
    {
        // The name and value use the cell width minus 96, which leaves room for two 42-wide
        // buttons at xMax - 90 and xMax - 44.
        GUI.Label(new Rect(r.x + 4f, r.y, r.width - 96f, 22f), label, _small);
        GUI.Label(new Rect(r.x + 4f, r.y + 22f, r.width - 96f, 28f), value, _label);
        // The hint covers only the text area, and each button carries the same tip itself.
        Hint(new Rect(r.x, r.y, r.width - 96f, r.height), tip);
        // The callbacks run only on a click, so the command is built from the orders as they stand
        // at that moment.
        if (IconButton(new Rect(r.xMax - 90f, r.y + 8f, 42f, 36f), UiIcon.Minus, "", tip, canLower))
            lower();
        if (IconButton(new Rect(r.xMax - 44f, r.y + 8f, 42f, 36f), UiIcon.Plus, "", tip, canRaise))
            raise();
    }

    /// <summary>The orders for a garrison's guards: patrol, follow you, or return to the garrison.
    /// Other garrison parties are shown as on the march.</summary>
    internal void DrawGarrisonPartyOrders(Rect r, GarrisonPartyState record)
    {
        // Only guards take orders; any other role gets a single label and returns.
        if (record.Role != GarrisonPartyRole.Guards)
        {
            GUI.Label(new Rect(r.x, r.y + 6f, r.width, 24f), "On the march", _muted);
            return;
        }

        (GarrisonPartyOrder order, UiIcon icon, string label, string tip)[] orders =
        {
            (GarrisonPartyOrder.Patrol, UiIcon.Map, "Patrol",
                "Patrol round their garrison, attacking enemies and outlaws who come near."),
            (GarrisonPartyOrder.Follow, UiIcon.Flag, "Follow",
                "Follow you, and fight beside you in battles on the map."),
            (GarrisonPartyOrder.Return, UiIcon.Castle, "Return", "Go back into the garrison."),
        };
        // There are three equal buttons with two 6 gaps. A 460-wide rect gives (460 - 12) / 3 ≈
        // 149.3 each.
        float width = (r.width - 12f) / 3f;
        for (int i = 0; i < orders.Length; i++)
        {
            (GarrisonPartyOrder order, UiIcon icon, string label, string tip) choice = orders[i];
            // Each order is checked with an empty target id, so this set of buttons gives no
            // target-specific orders.
            string refusal = C.GarrisonPartyOrderReason(record.Id, choice.order, "");
            // The button for the party's current order is shown highlighted, and clicking it sends
            // the same order again.
            if (IconButton(new Rect(r.x + i * (width + 6f), r.y, width, r.height), choice.icon, choice.label,
                    refusal.Length == 0 ? choice.tip : refusal, refusal.Length == 0,
                    record.Order == choice.order))
                CommandFeedback(C.SetGarrisonPartyOrder(record.Id, choice.order, ""));
        }
    }

    /// <summary>The guards of the player's clan nearest a point, free to take an order for it.</summary>
    internal (GarrisonPartyState Record, Party Party) NearestGuards(Vec2 at, GarrisonPartyOrder order, string targetId) =>
        C.GarrisonPartiesOf(C.State.PlayerClanId).Where(x => x.Item1.Role == GarrisonPartyRole.Guards &&
            C.GarrisonPartyOrderReason(x.Item1.Id, order, targetId).Length == 0 &&
            (x.Item1.Order != order || x.Item1.TargetId != targetId))
            .OrderBy(x => (x.Item2.Position.X - at.X) * (x.Item2.Position.X - at.X) +
                          (x.Item2.Position.Y - at.Y) * (x.Item2.Position.Y - at.Y)).FirstOrDefault();

    // ====================================================================
    // Conversations
    // ====================================================================

    internal bool ConversationOpen => ConversationPanel.ConversationOpen;

    /// <summary>
    /// The conversation members below hand their arguments unchanged to ConversationPanel.
    /// </summary>
    internal bool OpenConversation(string heroId) => ConversationPanel.OpenConversation(heroId);

    internal void OpenTownConversation(string role, int person) => ConversationPanel.OpenTownConversation(role, person);

    /// <summary>End whatever conversation is running.</summary>
    internal void EndConversation() => ConversationPanel.EndConversation();

    internal void DisposeTalkPreview() => ConversationPanel.DisposeTalkPreview();

    internal void DrawConversation(float w, float h, bool inPerson) => ConversationPanel.DrawConversation(w, h, inPerson);

    // Settlement panels ----------------------------------------
    /// <summary>Settlement recruitment panel.</summary>
    internal void DrawSettlementRecruitment(Rect r, Settlement s, Party party, bool owned, bool canManage)
    {
        // The three settlement panels pass their arguments unchanged to SettlementDetailsPanel.
        this.SettlementDetailsPanel.DrawSettlementRecruitment(r, s, party, owned, canManage);
    }

    /// <summary>The settlement's locals panel.</summary>
    internal void DrawSettlementLocals(Rect r, Settlement s)
    {
        this.SettlementDetailsPanel.DrawSettlementLocals(r, s);
    }

    /// <summary>Settlement management panel.</summary>
    internal void DrawSettlementManagement(Rect r, Settlement s, Party party)
    {
        this.SettlementDetailsPanel.DrawSettlementManagement(r, s, party);
    }

    // HUD render cache --------------------------------------------------------

    /// <summary>Draw a panel's content through the HUD cache, keyed by name, redrawn when its version
    /// changes or its interval lapses.</summary>
    internal void CachedPanel(string key, Rect rect, float interval, object version, bool shadow, Action draw) =>
        HudCachePanel.CachedPanel(key, rect, interval, version, shadow, draw);

    // Campaign difficulty ----------------------------------------------------

    // ---- The difficulty window (Escape menu) ------------------
    /// <summary>Every campaign setting on one window, changeable at any time: a preset fills in
    /// the lot, and each setting can be adjusted on its own.</summary>
    internal void DrawDifficulty(float w, float h)
    {
        // Escape closes the window, and e.Use() marks the key as handled so later IMGUI code in
        // this pass does not react to it too. Nothing is drawn on that pass.
        Event e = Event.current;
        if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
        {
            _difficultyOpen = false; e.Use();
            return;
        }

        // The window is a fixed 1000 × 690, centred over a dimmed screen.
        Dim(w, h);
        Rect rect = Center(w, h, 1000f, 690f);
        Document(rect, PaperKind.Codex);
        PanelHeading(rect, "Campaign", "Difficulty",
            "Change it at any time. A preset fills in every setting below, and each can be changed after.");
        // preset is the active preset's name and decides which preset button is highlighted.
        string preset = C.DifficultyPreset;
        float l = rect.x + 32f, cw = rect.width - 64f;
        float y = rect.y + 124f;
        // Four preset buttons share the row with three 12 gaps. A content width of 936 gives (936
        // - 36) / 4 = 225 per button.
        float cell = (cw - 12f * 3f) / 4f;
        for (int i = 0; i < Difficulty.Presets.Length; i++)
        {
            string name = Difficulty.Presets[i];
            // Unlike the option buttons below, a click on a preset sends the command even if that
            // preset is already active.
            if (Button(new Rect(l + i * (cell + 12f), y, cell, 44f), name, true, name == preset))
                CommandFeedback(C.SetDifficultyPreset(name));
            Hint(new Rect(l + i * (cell + 12f), y, cell, 44f), Difficulty.Describe(name));
        }

        GUI.Label(new Rect(l, y + 54f, cw, 26f), (preset == "Custom" ? "Custom: " : preset + ": ") + Difficulty.Describe(preset), _small);
        // The 100 covers the preset row and its description line before the divider.
        y += 100f;
        Divider(l, y, cw);
        y += 14f;
        // Each option takes one row, drawn by the local function below, which advances the shared
        // y by 56.
        foreach (DifficultyOption option in Difficulty.Options)
        {
            DrawOption(option);
        }

        PanelFooter(rect);
        // Done only clears _difficultyOpen. Settings have already been applied by each click.
        if (IconButton(new Rect(rect.xMax - 224f, rect.yMax - 64f, 200f, 44f), UiIcon.Back,
                "Done", "Back to the Escape menu (Escape).", true, true))
            _difficultyOpen = false;
        // The explicit return ends the method before the local function declared below, which runs
        // only through the calls in the loop.
        return;

        void DrawOption(DifficultyOption option)
        {
            // A 300-wide column holds the option's name, and its values share the rest of the row.
            GUI.Label(new Rect(l, y + 8f, 300f, 28f), option.Name, _label);
            Hint(new Rect(l, y, 300f, 44f), option.Help);
            // at is the index of the current setting among the option's values and marks the
            // highlighted button.
            int at = option.IndexOf(C.Settings);
            // With a content width of 936 and three values, each value button is (936 - 300 - 24)
            // / 3 = 204 wide.
            float width = (cw - 300f - 12f * (option.Values.Length - 1)) / option.Values.Length;
            for (int value = 0; value < option.Values.Length; value++)
            {
                Rect v = new(l + 300f + value * (width + 12f), y, width, 40f);
                // A command is sent only when the clicked value differs from the current one.
                if (Button(v, option.Labels[value], true, value == at) && value != at)
                    CommandFeedback(C.SetDifficultyOption(option.Id, value));
                Hint(v, option.Help);
            }

            y += 56f;
        }
    }

    // Developer: the campaign editor ------------------------------------------

    /// <summary>A developer command button with its refusal reason.</summary>
    internal void DevAction(Rect r, string label, string tip, Func<CommandResult> run, bool enabled = true) =>
        DeveloperCampaignPanel.DevAction(r, label, tip, run, enabled);

    /// <summary>A titled developer box.</summary>
    internal void DevBox(Rect r, string title) => DeveloperCampaignPanel.DevBox(r, title);

    /// <summary>A scrolling list of rows.</summary>
    internal void DevList(Rect r, ref Vector2 scroll, int count, float rowHeight, Action<Rect, int> drawRow,
        string empty) =>
        DeveloperCampaignPanel.DevList(r, ref scroll, count, rowHeight, drawRow, empty);

    /// <summary>One list row: left text, right-aligned text, highlighted when selected.</summary>
    internal bool DevRow(Rect row, bool selected, string left, string right, string tip) =>
        DeveloperCampaignPanel.DevRow(row, selected, left, right, tip);

    /// <summary>
    /// The developer tabs and the day-skip controls forward to DeveloperCampaignPanel.
    /// </summary>
    internal void DrawDeveloperClanTab(Rect body) => DeveloperCampaignPanel.DrawDeveloperClanTab(body);

    internal void DrawDeveloperPartyTab(Rect body) => DeveloperCampaignPanel.DrawDeveloperPartyTab(body);

    internal void DrawDeveloperWorldTab(Rect body) => DeveloperCampaignPanel.DrawDeveloperWorldTab(body);

    internal void UpdateDeveloperSkip() => DeveloperCampaignPanel.UpdateDeveloperSkip();

    internal void StopDeveloperSkip(string stopped) => DeveloperCampaignPanel.StopDeveloperSkip(stopped);

    /// <summary>
    /// The tracker rectangle and its drawing come from JournalPanel, as do the journal and explore
    /// members below.
    /// </summary>
    internal Rect MapTrackerRect => JournalPanel.MapTrackerRect;

    internal void DrawQuestTracker() => JournalPanel.DrawQuestTracker();

    // ====================================================================
    // Side panel and selection
    // ====================================================================
    internal void DrawSidePanel(float w, float h) => this.SelectionPanel.DrawSidePanel(w, h);

    /// <summary>
    /// Command results are passed to SelectionPanel to be shown there.
    /// </summary>
    internal void NotifyCommand(CommandResult result) => this.SelectionPanel.NotifyCommand(result);

    internal void SelectionValue(float x, ref float y, float width, UiIcon icon, string value, string tooltip) =>
        SelectionPanel.SelectionValue(x, ref y, width, icon, value, tooltip);
    /// <summary>The icon for a kind of settlement.</summary>
    internal static UiIcon SelectionSettlementIcon(SettlementType type) => SelectionPanel.SelectionSettlementIcon(type);

    /// <summary>
    /// The character-creation start page is drawn by CreationStartPanel with the lists and choices
    /// given.
    /// </summary>
    internal void DrawCreationStartPage(Rect left, Rect side, List<ScenarioDef> scenarios,
        ScenarioDef scenario, PlayerStartDef start) =>
        this.CreationStartPanel.DrawCreationStartPage(left, side, scenarios, scenario, start);

    /// <summary>
    /// The return value is whatever DeploymentFormationsPanel returns.
    /// </summary>
    internal float DrawDeploymentFormations(BattleSession battle, float x, float y, int count) =>
        DeploymentFormationsPanel.DrawDeploymentFormations(battle, x, y, count);

    /// <summary>Open the journal at a tab, optionally selecting an entry in it.</summary>
    internal void OpenJournal(int tab = 0, string select = "") => JournalPanel.OpenJournal(tab, select);

    /// <summary>
    /// Opening, closing and drawing the journal all go through JournalPanel.
    /// </summary>
    internal void CloseJournal() => JournalPanel.CloseJournal();

    internal void DrawJournal(float w, float h) => JournalPanel.DrawJournal(w, h);

    // ====================================================================
    // Exploring and the tracked quest
    // ====================================================================

    /// <summary>Draw the settlement pointers and the tracked quest's goal on the map.</summary>
    internal void DrawSitesAndQuestMarker() => JournalPanel.DrawSitesAndQuestMarker();

    // The what-is-here toggle.
    internal Rect MapExploreRect => JournalPanel.MapExploreRect;

    /// <summary>
    /// Explore visibility is read from JournalPanel and not stored here.
    /// </summary>
    internal bool ExploreVisible => JournalPanel.ExploreVisible;

    /// <summary>
    /// The explore toggle is drawn by JournalPanel, which also supplies MapExploreRect.
    /// </summary>
    internal void DrawExploreButton() => JournalPanel.DrawExploreButton();

    // Clan allegiance
    internal string ClanAllegianceTooltip(Clan clan, string defectionReason, long cooldown) =>
        ClanAllegiancePanel.ClanAllegianceTooltip(clan, defectionReason, cooldown);

    /// <summary>
    /// The allegiance text for a clan id is built by ClanAllegiancePanel.
    /// </summary>
    internal string ClanAllegianceSnapshot(string clanId) => ClanAllegiancePanel.ClanAllegianceSnapshot(clanId);
}
