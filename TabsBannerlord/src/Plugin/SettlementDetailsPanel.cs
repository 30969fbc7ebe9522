/*
 * Draws the settlement screen's tabs (recruitment, locals, management) with Unity's immediate-mode
 * GUI, so each Draw method runs every frame, lays out fixed-pixel rectangles inside a scroll view
 * and turns button clicks into campaign commands whose results go to CommandFeedback. Most buttons
 * follow one pattern: the campaign is asked for a reason string, where empty means the action is
 * allowed and anything else disables the button and becomes its tooltip. The campaign, the styles
 * and the scroll positions all live on the host, so scrolling persists between frames. Each tab
 * works out its content height before BeginScrollView, so that sum has to follow the layout drawn
 * below it. DrawSettlementManagement stacks the build queue, budgets, governor and garrison at
 * fixed offsets, and SettlementGovernorHeight decides where the garrison starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Plugin
{
    // The settlement details panel: recruitment, the tavern and companions, trade/workshops/contracts, prisoner
    // services, garrison management, governors and builds.
    internal sealed class SettlementDetailsPanel
    {
        /// <summary>
        /// The host that owns the campaign, styles, scroll positions and the other panels this one
        /// opens; the panel keeps no state of its own besides this reference.
        /// </summary>
        private readonly CampaignUi Ui;

        internal SettlementDetailsPanel(CampaignUi host) { Ui = host; }

        // The open campaign, and the styles and scroll position it draws with, all live on CampaignUi; these pull the
        // ones it needs in.
        private Campaign C => Ui.C;
        private GUIStyle _heading => Ui._heading;
        private GUIStyle _label => Ui._label;
        private GUIStyle _muted => Ui._muted;
        private GUIStyle _small => Ui._small;
        private GUIStyle _title => Ui._title;

        /// <summary>
        /// Draws recruit tiles two per row, then a tavern row for towns and the trade buttons plus
        /// food row for any settlement that is not a castle. A prisoner row follows when it is
        /// needed, and when owned is true and canManage is false it ends with the same garrison
        /// block that DrawSettlementManagement draws.
        /// </summary>
        internal void DrawSettlementRecruitment(Rect r, Settlement s, Party party, bool owned, bool canManage)
        {
            // Content is laid out 24 px narrower than the rect it scrolls in.
            float contentWidth = r.width - 24f;
            // Rows of two tiles, rounded up, with at least one row so the empty-state label has
            // room: 5 recruits give (5+1)/2 = 3 rows = 264 px, and 0 recruits still give 88 px.
            float recruitBlock = Math.Max(1, (s.Recruits.Count + 1) / 2) * 88f;
            // The prisoner row appears when the party carries any troop or hero prisoners, or when
            // the campaign reports a prisoner dungeon.
            bool prisonersUsed = party.Prisoners.TotalTroops + party.Prisoners.Heroes.Count > 0
                || C.PrisonerDungeon() != null;
            // One garrison row per distinct unit id, whether the troops are in the party, the
            // garrison or both.
            List<string> garrisonUnits = party.Troops.Stacks.Select(st => st.UnitId)
                .Concat(s.Garrison.Stacks.Select(st => st.UnitId)).Distinct().ToList();
            // Each term matches a y step further down: a 14 px gap, 82 for the tavern, 116 (52 +
            // 64) for trade and food, 66 for prisoners, and 44 plus 60 a row for the garrison. A
            // town with 3 recruits, no prisoners and not owned gives 176 + 14 + 82 + 116 = 388. If
            // a section changes height this sum must change with it, or the bottom is cut off.
            float contentHeight = recruitBlock + 14f
                + (s.Type == SettlementType.Town ? 82f : 0f) + (s.Type == SettlementType.Castle ? 0f : 116f)
                + (prisonersUsed ? 66f : 0f)
                + (owned && !canManage ? 44f + Math.Max(1, garrisonUnits.Count) * 60f : 0f);
            // The virtual area is never shorter than the visible rect, so short content does not
            // scroll.
            Ui._settlementScroll = GUI.BeginScrollView(r, Ui._settlementScroll,
                new Rect(0, 0, contentWidth, Math.Max(r.height, contentHeight)));

            // Only a label is drawn for an empty list; the loop below then draws no tiles.
            if (s.Recruits.Count == 0)
            {
                GUI.Label(new Rect(16, 16, contentWidth - 32f, 32f), "No volunteers available", _muted);
            }
            // The loop index is what RecruitmentReason and Recruit receive, so slots are addressed
            // by their position in this order.
            var recruitSlots = s.Recruits.ToList();
            // Can be null; the relation tooltip then names "the local notable" instead.
            var notableHere = C.SettlementNotable(s.Id);
            for (int recruitIndex = 0; recruitIndex < recruitSlots.Count; recruitIndex++)
            {
                RecruitSlot slot = recruitSlots[recruitIndex];
                // An unavailable slot has no unit, and the tile shows a clock icon, "No volunteer"
                // and "Recovering" in place of cost and wage.
                UnitDef unit = slot.Available ? C.UnitDef(slot.UnitId) : null;
                // Column is index % 2 (x 0 or 520) and row is index / 2 (88 px apart): index 3
                // sits at x 520, y 88.
                Rect tile = new Rect((recruitIndex % 2) * 520f, (recruitIndex / 2) * 88f, 508f, 78f);
                Ui.Surface(tile);
                // An empty reason means hiring is allowed; it sets the Hire button's icon, tooltip
                // and enabled state.
                string reason = C.RecruitmentReason(recruitIndex);
                Ui.Icon(new Rect(tile.x + 14f, tile.y + 13f, 28f, 28f),
                    unit == null ? UiIcon.Clock : Ui.UnitIcon(slot.UnitId), Ui.Brass);
                GUI.Label(new Rect(tile.x + 52f, tile.y + 10f, 284f, 26f),
                    unit?.Name ?? "No volunteer", _heading);
                if (unit != null)
                {
                    Ui.IconValue(new Rect(tile.x + 52f, tile.y + 43f, 88f, 24f), UiIcon.Gold,
                        C.RecruitPrice(C.State.PlayerParty, unit).ToString(), "Recruitment cost in denars");
                    Ui.IconValue(new Rect(tile.x + 152f, tile.y + 43f, 90f, 24f), UiIcon.Clock,
                        unit.DailyWage + "/d", "Daily wage in denars");
                }
                else
                {
                    GUI.Label(new Rect(tile.x + 52f, tile.y + 43f, 180f, 24f), "Recovering", _small);
                }
                // Relation counts as met when the slot's relation check returns an empty reason,
                // and the required value is then drawn in brass, otherwise muted.
                bool hasRelation = C.RecruitSlotRelationReason(s, slot, C.State.PlayerClanId).Length == 0;
                Ui.IconValue(new Rect(tile.x + 252f, tile.y + 43f, 92f, 24f), UiIcon.Diplomacy,
                    slot.RequiredRelation.ToString(),
                    owned ? "You own the place, so relation doesn't matter."
                        : $"Requires {slot.RequiredRelation} relation with {notableHere?.Name ?? "the local notable"}.",
                    hasRelation ? Ui.Brass : Ui.Muted);
                // The button is enabled only while the reason is empty; the tooltip shows either
                // the price or the reason it cannot be hired.
                if (Ui.IconButton(new Rect(tile.x + 356f, tile.y + 18f, 138f, 40f),
                    reason.Length == 0 ? UiIcon.Party : UiIcon.Warning, "Hire",
                    reason.Length == 0
                        ? $"Hire {unit?.Name} for {C.RecruitPrice(C.State.PlayerParty, unit)} denars."
                        : reason, reason.Length == 0))
                {
                    // The campaign does the recruiting; its result is passed straight to
                    // CommandFeedback.
                    Ui.CommandFeedback(C.Recruit(recruitIndex));
                }
            }

            // Sections below start after the recruit rows plus the 14 px gap that contentHeight
            // also counts.
            float y = recruitBlock + 14f;
            // The tavern row is 70 px of surface plus a 12 px gap, which is the 82 px added below
            // and in contentHeight.
            if (s.Type == SettlementType.Town)
            {
                Ui.Surface(new Rect(0, y, contentWidth, 70f));
                Ui.Icon(new Rect(16f, y + 20f, 30f, 30f), UiIcon.Hero, Ui.Brass);
                GUI.Label(new Rect(60f, y + 10f, 220f, 26f), "Tavern", _heading);
                Ui.IconValue(new Rect(60f, y + 40f, 234f, 24f), UiIcon.Recruit,
                    C.AvailableCompanions().Count().ToString(), "Companions available to hire here");
                Ui.IconValue(new Rect(334f, y + 23f, 210f, 26f), UiIcon.Hero,
                    $"{C.CompanionCount()} / {C.CompanionLimit()}",
                    "Companion places used / limit. Captives still take one.");
                if (Ui.IconButton(new Rect(556f, y + 14f, 160f, 42f), UiIcon.Scout, "Scouts",
                    "Hire a scout to look over a foreign town or castle, and read their reports."))
                {
                    Ui.ScoutsPanel.Open("");
                }
                if (Ui.IconButton(new Rect(730f, y + 14f, 284f, 42f), UiIcon.Hero, "Companions",
                    "Meet local companions and manage your heroes."))
                {
                    Ui.OpenCharacters(true);
                }
                y += 82f;
            }
            if (s.Type != SettlementType.Castle)
            {
                // The three buttons open the economy view with 0, 1 and 2 in the order of their
                // labels; Contracts uses 2 in the locals tab too.
                if (Ui.IconButton(new Rect(0f, y, 330f, 40f), UiIcon.Trade, "Trade",
                    "Buy and sell goods, or manage cargo."))
                {
                    Ui.OpenEconomy(0);
                }
                if (Ui.IconButton(new Rect(344f, y, 330f, 40f), UiIcon.Engineering, "Workshops",
                    "Your businesses and their capital."))
                {
                    Ui.OpenEconomy(1);
                }
                if (Ui.IconButton(new Rect(688f, y, 340f, 40f), UiIcon.Chronicle, "Contracts",
                    "Local work and your contracts."))
                {
                    Ui.OpenEconomy(2);
                }
                // 52 px is the 40 px button row plus a gap; the food surface and its gap take the
                // next 64, together the 116 in contentHeight.
                y += 52f;
                Ui.Surface(new Rect(0f, y, contentWidth, 52f));
                // Market food is shown as a whole number and party food with one decimal, and each
                // tooltip carries the campaign's breakdown text.
                Ui.IconValue(new Rect(16f, y + 12f, 330f, 28f), UiIcon.Food, C.SettlementFood(s).ToString("0"),
                    "Food in this market: " + C.SettlementFoodBreakdown(s) + ". It is all the food " + s.Name +
                    " has: its people eat it every day. Buy food goods in Trade.");
                Ui.IconValue(new Rect(360f, y + 12f, 330f, 28f), UiIcon.Quartermaster,
                    C.FoodSupply(party).ToString("0.#"), "Food carried by your party: " + C.FoodSupplyBreakdown(party));
                y += 64f;
            }

            // Drawn at the current y inside this scroll view; 66 px matches the prisoner term in
            // contentHeight.
            if (prisonersUsed)
            {
                DrawSettlementPrisonerServices(y, party, s);
                y += 66f;
            }

            // The garrison block draws its own heading and one 60 px row per unit, matching the 44
            // + 60 per unit reserved above.
            if (owned && !canManage)
            {
                DrawSettlementGarrison(y, contentWidth, party, s);
            }

            GUI.EndScrollView();
        }

        /// <summary>
        /// Draws one row at the given y inside the caller's scroll view. It shows the party's
        /// prisoners (troops plus heroes), the dungeon count when there is a dungeon, Ransom all in
        /// towns only, and always the Prisoners button.
        /// </summary>
        internal void DrawSettlementPrisonerServices(float y, Party party, Settlement s)
        {
            Ui.IconValue(new Rect(16f, y + 8f, 220f, 30f), UiIcon.Prisoners,
                (party.Prisoners.TotalTroops + party.Prisoners.Heroes.Count).ToString(), "Travelling prisoners");
            // Null when there is no dungeon; the dungeon count is then left out.
            Settlement dungeon = C.PrisonerDungeon();
            if (dungeon != null)
            {
                Ui.IconValue(new Rect(266f, y + 8f, 250f, 30f), UiIcon.Castle,
                    (dungeon.Prisoners.TotalTroops + dungeon.Prisoners.Heroes.Count).ToString(),
                    "Prisoners in this settlement's dungeon");
            }
            if (s.Type == SettlementType.Town)
            {
                // Ransom is enabled only when this reason is empty; otherwise the reason becomes
                // the tooltip.
                string ransomReason = C.PrisonerRansomReason();
                if (Ui.IconButton(new Rect(548f, y, 170f, 42f), UiIcon.Gold, "Ransom all",
                    ransomReason.Length > 0
                        ? ransomReason : "Sell your prisoners for denars.", ransomReason.Length == 0))
                {
                    Ui.CommandFeedback(C.SellPrisoners());
                }
            }
            if (Ui.IconButton(new Rect(730f, y, 284f, 42f), UiIcon.Prisoners, "Prisoners",
                "Recruit, release or transfer prisoners."))
            {
                Ui.OpenPrisoners();
            }
        }

        /// <summary>
        /// Draws the locals tab: the notable's card, recruit access at each relation threshold, the
        /// contract and ask-for-work buttons, a tavern story for towns, village recovery for
        /// villages and a list of quests with decisions waiting here.
        /// </summary>
        internal void DrawSettlementLocals(Rect r, Settlement s)
        {
            float contentWidth = r.width - 24f;
            var decisionQuests = C.QuestsWithDecisionHere();
            // Villages draw a 90 px recovery panel at 356, so their quest list starts lower, at
            // 458.
            float badgesTop = s.Type == SettlementType.Village ? 458f : 356f;
            // With quests the height runs to the last quest button, otherwise to the bottom of the
            // fixed content: a town with 2 quests gives 356 + 28 + 2 × 52 = 488, and with none
            // 342, the bottom of the 298 + 44 button row.
            float contentHeight = decisionQuests.Count > 0
                ? badgesTop + 28f + decisionQuests.Count * 52f
                : (s.Type == SettlementType.Village ? 458f : 342f);
            Ui._settlementLocalScroll = GUI.BeginScrollView(r, Ui._settlementLocalScroll,
                new Rect(0, 0, contentWidth, Math.Max(r.height, contentHeight)));

            // With no notable only a label is drawn here, but towns still get the tavern button
            // and villages the recovery panel.
            NotableState notable = C.SettlementNotable(s.Id);
            if (notable == null)
            {
                GUI.Label(new Rect(16f, 16f, contentWidth - 32f, 36f), "No local notable", _muted);
            }
            else
            {
                int relation = C.NotableRelationFor(C.State.PlayerClanId, notable);
                Ui.Surface(new Rect(0f, 0f, contentWidth, 124f));
                Ui.Icon(new Rect(20f, 26f, 52f, 52f), UiIcon.Diplomacy, Ui.Brass);
                Ui.EncyclopediaName(new Rect(94f, 18f, 520f, 32f), notable.Name, _title, notable.Id);
                GUI.Label(new Rect(96f, 61f, 520f, 26f), notable.Occupation, _small);
                // The "+0;-0;0" format shows the sign on positive and negative values and a bare 0
                // for zero.
                Ui.IconValue(new Rect(728f, 23f, 268f, 30f), UiIcon.Diplomacy, relation.ToString("+0;-0;0"),
                    "Your relation with this notable. +5 for a finished contract, −2 for one dropped or expired. Nothing lost if it falls through on its own.");
                Rect relationBar = new Rect(730f, 70f, 264f, 6f);
                // The bar's fill is relation / 20, so 10 relation fills it halfway and 20 fills
                // it.
                Ui.ProgressBar(relationBar, relation / 20f);
                Ui.Hint(new Rect(722f, 60f, 280f, 42f), "More recruits at 0, 10 and 20 relation. The bar runs to 20.");

                Ui.SectionLabel(new Rect(0f, 144f, contentWidth, 24f), "RECRUIT ACCESS");
                // Each threshold gets a card counting this notable's slots whose required relation
                // equals it exactly; slots from other providers or at other values are not
                // counted.
                int[] thresholds = { 0, 10, 20 };
                for (int i = 0; i < thresholds.Length; i++)
                {
                    int threshold = thresholds[i];
                    int slotCount = s.Recruits.Count(slotEntry =>
                        slotEntry.ProviderId == notable.Id && slotEntry.RequiredRelation == threshold);
                    // Owning the settlement meets every threshold whatever the relation.
                    bool mine = s.OwnerClanId == C.State.PlayerClanId;
                    bool met = mine || relation >= threshold;
                    // Cards sit 348 px apart: 0, 348 and 696.
                    float x = i * 348f;
                    Ui.Surface(new Rect(x, 178f, 332f, 94f));
                    Ui.IconValue(new Rect(x + 16f, 193f, 130f, 28f), UiIcon.Diplomacy,
                        threshold.ToString(), "Required relation", met ? Ui.Brass : Ui.Muted);
                    Ui.Icon(new Rect(x + 284f, 195f, 24f, 24f), met ? UiIcon.Ready : UiIcon.Warning,
                        met ? Ui.Brass : Ui.Muted,
                        mine ? "You own the place, so relation doesn't matter."
                            : met ? "Relation requirement met" : "Do work for this notable to unlock these.");
                    Ui.IconValue(new Rect(x + 16f, 233f, 276f, 26f), UiIcon.Recruit,
                        slotCount + (slotCount == 1 ? " slot" : " slots"), "Recruits at this relation");
                }
                if (Ui.IconButton(new Rect(0f, 298f, 330f, 44f), UiIcon.Chronicle, "Contracts",
                    "Local work and your contracts."))
                {
                    Ui.OpenEconomy(2);
                }
                // The notable's id is the quest giver key for its troubles.
                DrawAskForWork(new Rect(344f, 298f, 330f, 44f), notable.Id, "Ask about their troubles",
                    $"{notable.Name} may have a problem you could help with: each has two or three ways to go about it.");
            }
            if (s.Type == SettlementType.Town)
            {
                // The tavern has its own giver key, "tavern:" plus the settlement id, so each
                // town's tavern is asked separately from its notable.
                DrawAskForWork(new Rect(688f, 298f, 340f, 44f), "tavern:" + s.Id, "A stranger in the tavern",
                    "Someone in the tavern has a story to tell, and a task that comes with it. Each story is told once a campaign.");
            }

            if (s.Type == SettlementType.Village) Ui.DrawVillageRecovery(new Rect(0f, 356f, contentWidth, 90f), s);

            if (decisionQuests.Count > 0)
            {
                Ui.SectionLabel(new Rect(0f, badgesTop, contentWidth, 22f), "Quests: decisions here");
                for (int questIndex = 0; questIndex < decisionQuests.Count; questIndex++)
                {
                    QuestState quest = decisionQuests[questIndex];
                    // Each quest button is 52 px below the last and its title is trimmed to 60
                    // characters; a click opens that quest's story.
                    if (Ui.IconButton(new Rect(0f, badgesTop + 28f + questIndex * 52, 680f, 44f),
                        UiIcon.Warning, CampaignUi.Trim(quest.Title, 60), "Something to decide about this quest, here.",
                        accent: true))
                    {
                        Ui.OpenStory("quest", quest.Id);
                    }
                }
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// On click this asks the campaign for work from the giver. On failure the result is shown
        /// as feedback and nothing opens; on success the new quest opens in the journal or its
        /// story, as chosen below.
        /// </summary>
        internal void DrawAskForWork(Rect r, string giverId, string label, string tooltip)
        {
            // An empty reason enables the button; otherwise it is shown as the tooltip and the
            // button stays disabled.
            string reason = C.QuestWorkReason(giverId);
            if (!Ui.IconButton(r, UiIcon.Quest, label, reason.Length > 0 ? reason : tooltip, reason.Length == 0))
            {
                return;
            }
            // questId is only read after the result reports success.
            CommandResult result = C.AskForWork(giverId, out string questId);
            if (!result.Ok)
            {
                Ui.CommandFeedback(result);
                return;
            }
            // If the quest cannot be found it falls through to the story view.
            QuestState quest = C.Quest(questId);
            // An active quest with nothing to decide yet goes to the journal; otherwise its story is shown.
            if (quest != null && quest.Status == QuestStatus.Active && C.QuestPrompt(questId, "") == null)
            {
                Ui.OpenJournal(0, questId);
                return;
            }
            Ui.OpenStory("quest", questId);
        }

        /// <summary>
        /// Draws the management tab top to bottom at fixed y offsets: stats at 4 and 46, tax
        /// policies at 96, the current project at 150, three project cards at 240, the build queue
        /// at 378, budgets at 448 and the governor at 616, with the garrison below the governor's
        /// measured height.
        /// </summary>
        internal void DrawSettlementManagement(Rect r, Settlement s, Party party)
        {
            SettlementManagementState management = s.Management;
            // The stored management values count only while their owner clan is the settlement's
            // owner. Otherwise policy, wage limit, budget, project, queue and planned levels are
            // all shown as unset.
            bool currentOwner = management.OwnerClanId == s.OwnerClanId;
            float contentWidth = r.width - 24f;
            List<string> allUnits = party.Troops.Stacks.Select(st => st.UnitId)
                .Concat(s.Garrison.Stacks.Select(st => st.UnitId)).Distinct().ToList();
            // Sized from the governor band and the garrison rows rather than a fixed height: a band of governor cards
            // that did not fit would be unreachable.
            float governorHeight = SettlementGovernorHeight(s);
            // 664 is the governor's top (616) plus 48 for the garrison heading: with a governor
            // (164) and 3 units this gives 664 + 164 + 180 = 1008.
            float contentHeight = 664f + governorHeight + Math.Max(1, allUnits.Count) * 60f;
            Ui._settlementManageScroll = GUI.BeginScrollView(r, Ui._settlementManageScroll,
                new Rect(0, 0, contentWidth, Math.Max(r.height, contentHeight)));

            // Four equal stat columns across the width minus a 16 px margin, each drawn 12 px
            // narrower than its column.
            float statWidth = (contentWidth - 16f) / 4f;
            Ui.IconValue(new Rect(16f, 4f, statWidth - 12f, 28f), UiIcon.Shield, s.Security.ToString("0.#"),
                $"Security / 100. Daily change: {C.SettlementSecurityChange(s):+0.#;-0.#;0}.");
            Ui.IconValue(new Rect(16f + statWidth, 4f, statWidth - 12f, 28f), UiIcon.Morale,
                s.Loyalty.ToString("0.#"), $"Loyalty / 100. Daily change: {C.SettlementLoyaltyChange(s):+0.#;-0.#;0}.");
            Ui.IconValue(new Rect(16f + statWidth * 2f, 4f, statWidth - 12f, 28f), UiIcon.Food,
                C.SettlementFood(s).ToString("0"),
                "Food in the settlement's market: " + C.SettlementFoodBreakdown(s) + ".");
            // Only towns show hardship. At 25 or more it switches to a warning icon and the loss
            // colour; below that the colour is an empty Color? and the tier text and value are
            // shown plainly.
            if (s.Type == SettlementType.Town)
            {
                double hardship = management.Hardship;
                bool strained = hardship >= 25d;
                Ui.IconValue(new Rect(16f + statWidth * 3f, 4f, statWidth - 12f, 28f),
                    strained ? UiIcon.Warning : UiIcon.Food,
                    Campaign.HardshipTier(hardship) + " " + hardship.ToString("0"), HardshipTip(s),
                    strained ? Ui.Loss : new Color?());
            }
            // The hardship share is added to the tooltip only when the factor is below 1: a factor
            // of 0.85 prints as "-15%" via (0.85 − 1) in percent format.
            Ui.IconValue(new Rect(16f, 46f, statWidth - 12f, 28f), UiIcon.Gold,
                C.SettlementDailyTax(s).ToString("0") + " / day",
                "Daily tax, after tax policy" + (C.HardshipTaxFactor(s) < 1d
                    ? " and hardship (" + (C.HardshipTaxFactor(s) - 1d).ToString("P0") + ")" : ""));
            // A limit of 0 means no limit (as in DrawBudgets), so the tooltip names the limit only
            // when it is positive and belongs to the current owner.
            Ui.IconValue(new Rect(16f + statWidth, 46f, statWidth - 12f, 28f), UiIcon.Castle,
                C.GarrisonDailyWages(s).ToString("0") + " / day",
                "Daily garrison wages" + (currentOwner && management.GarrisonWageLimit > 0
                    ? " (limit " + management.GarrisonWageLimit + ")" : ""));
            Ui.IconValue(new Rect(16f + statWidth * 2f, 46f, statWidth - 12f, 28f), UiIcon.Party,
                s.Garrison.TotalTroops.ToString(), "Garrison troop count");
            // The spent figure counts only if it was recorded today; an earlier day's total shows
            // as 0 spent.
            if (currentOwner && management.GovernorBudget > 0)
            {
                Ui.IconValue(new Rect(16f + statWidth * 3f, 46f, statWidth - 12f, 28f), UiIcon.Hero,
                    (management.GovernorSpendDay == C.State.Clock.Day
                        ? management.GovernorSpentToday : 0L) + " / " + management.GovernorBudget,
                    "What the governor spent on relief today, of their daily budget.");
            }

            // policies and policyTips are parallel arrays, so index i's tip describes policies[i].
            TaxPolicy[] policies = { TaxPolicy.Balanced, TaxPolicy.Relief, TaxPolicy.Levy };
            string[] policyTips =
            {
                "Normal taxes and loyalty.",
                "Taxes −25%; loyalty +1 per day before other effects. Eases hardship in a town.",
                "Taxes +25%; loyalty −1 per day before other effects. Adds to hardship in a town.",
            };
            for (int i = 0; i < policies.Length; i++)
            {
                TaxPolicy candidate = policies[i];
                string reason = C.SettlementPolicyReason(candidate);
                // The highlight compares enum values as integers; when not the current owner the
                // stored policy is replaced by 0.
                if (Ui.IconButton(new Rect(i * 348f, 96, 332f, 40f),
                    i == 1 ? UiIcon.National : UiIcon.Economy, candidate.ToString(), reason.Length == 0
                        ? policyTips[i] : reason, reason.Length == 0,
                    accent: (currentOwner ? (int)management.Policy : 0) == (int)candidate))
                {
                    Ui.CommandFeedback(C.SetSettlementPolicy(candidate));
                }
            }

            Ui.Surface(new Rect(0f, 150f, contentWidth, 76f));
            // A project is shown only if it belongs to the current owner and has an id.
            bool hasProject = currentOwner && management.ProjectOwnerClanId == s.OwnerClanId
                && !string.IsNullOrEmpty(management.ProjectId);
            Ui.Icon(new Rect(16f, 173f, 30f, 30f), UiIcon.Engineering, Ui.Brass);
            GUI.Label(new Rect(60f, 162, 456f, 28f), hasProject
                ? C.ProjectName(management.ProjectId) : "No construction", _heading);
            if (hasProject)
            {
                Ui.IconValue(new Rect(542f, 173f, 248f, 28f), UiIcon.Clock,
                    management.ProjectRemainingDays + " days",
                    "Daily construction updates remaining");
                // The cast makes this a float division: a 10-day project with 4 days left fills 1
                // − 0.4 = 0.6 of the bar.
                Ui.ProgressBar(new Rect(60f, 204f, 444f, 5f),
                    1f - (float)management.ProjectRemainingDays
                        / Campaign.ProjectDays(management.ProjectId));
                string cancelReason = C.CancelSettlementProjectReason();
                if (Ui.IconButton(new Rect(816f, 167f, 196f, 42f), UiIcon.Close, "Cancel",
                    cancelReason.Length == 0 ? "Stop building. Gold and materials already spent are gone."
                        : cancelReason, cancelReason.Length == 0))
                {
                    Ui.CommandFeedback(C.CancelSettlementProject());
                }
            }
            else
            {
                GUI.Label(new Rect(60f, 194f, 700f, 24f),
                    "Build with materials from your cargo, or queue work to be paid for as it starts.", _small);
            }

            // projectIds, projectIcons and projectTips are parallel arrays indexed together in the
            // loop.
            string[] projectIds = { "project.granary", "project.watchtower", "project.walls" };
            UiIcon[] projectIcons = { UiIcon.Food, UiIcon.Scout, UiIcon.Castle };
            string[] projectTips =
            {
                "Each level reduces town food use by 10% and adds 120 to the food the market can be filled to.",
                "Each level adds 0.5 security per day.",
                "Each level adds half again to the health of each siege wall section (" +
                    SiegeWorksRules.WallMaxHealthFor(1).ToString("N0") + " at level 1).",
            };
            for (int i = 0; i < projectIds.Length; i++)
            {
                string id = projectIds[i];
                float x = i * 346f;
                int level = C.ProjectLevel(s, id);
                int cap = Campaign.ProjectMaxLevel(id);
                // Without current ownership planned equals level, so no arrow or "Planned" note is
                // shown.
                int planned = currentOwner ? C.PlannedProjectLevel(s, id) : level;
                Ui.Surface(new Rect(x, 240f, 336f, 126f));
                Ui.Icon(new Rect(x + 14f, 256f, 28f, 28f), projectIcons[i], Ui.Brass);
                GUI.Label(new Rect(x + 54f, 252f, 160f, 28f), C.ProjectName(id), _heading);
                // A level 1 granary with two more queued reads "1 / 3 → 3" when its cap is 3.
                Ui.IconValue(new Rect(x + 222f, 253f, 104f, 28f), UiIcon.Upgrade,
                    level + " / " + cap + (planned > level ? " → " + planned : ""),
                    projectTips[i] + (planned > level
                        ? " Planned: level " + planned + " once the work under way and queued is done." : ""));
                Ui.IconValue(new Rect(x + 14f, 292f, 100f, 25f), UiIcon.Gold, C.ProjectCost(id).ToString(),
                    "Treasury cost");
                Ui.IconValue(new Rect(x + 118f, 292f, 66f, 25f), CampaignUi.EconomyGoodIcon("good.timber"),
                    C.ProjectTimber(id).ToString(), "Hardwood required from party cargo");
                Ui.IconValue(new Rect(x + 188f, 292f, 66f, 25f), UiIcon.Engineering, C.ProjectTools(id).ToString(),
                    "Tools required from party cargo");
                Ui.IconValue(new Rect(x + 258f, 292f, 74f, 25f), UiIcon.Clock,
                    Campaign.ProjectDays(id) + " d", "Days to build one level");
                // Build takes materials from the party's cargo now; Queue below defers payment to
                // the treasury when work starts.
                string startReason = C.ProjectStartReason(id);
                if (Ui.IconButton(new Rect(x + 14f, 326f, 150f, 30f), UiIcon.Plus, "Build",
                    startReason.Length == 0 ? "Build the next level now, with materials from your cargo. "
                        + projectTips[i] : startReason, startReason.Length == 0))
                {
                    Ui.CommandFeedback(C.StartSettlementProject(id));
                }
                string queueReason = C.QueueProjectReason(id);
                // Today's estimate for a queued level, quoted in the Queue tooltip.
                long queueCost = C.QueuedProjectCost(s, id);
                if (Ui.IconButton(new Rect(x + 172f, 326f, 150f, 30f), UiIcon.Clock, "Queue",
                    queueReason.Length == 0
                        ? "Add a level to the build queue. It is paid for from the treasury when work starts: about "
                            + queueCost.ToString("N0") + " denars today, with the hardwood and tools "
                            + (s.Type == SettlementType.Town ? "bought here or carted in." : "carted in.")
                        : queueReason, queueReason.Length == 0))
                {
                    Ui.CommandFeedback(C.QueueSettlementProject(id));
                }
            }

            DrawBuildQueue(new Rect(0f, 378f, contentWidth, 58f), s, currentOwner);
            DrawBudgets(448f, contentWidth, s, currentOwner);
            DrawSettlementGovernor(616f, contentWidth, s);
            // The garrison follows the governor band, whose height depends on whether a governor
            // is present and how many candidates there are.
            DrawSettlementGarrison(616f + governorHeight, contentWidth, party, s);
            UnityEngine.GUI.EndScrollView();
        }

        /// <summary>
        /// Builds the hardship tooltip: current value and tier, its effects, the level it is moving
        /// towards with tomorrow's change, then one indented line per pressure with a signed value,
        /// or a note that nothing presses when there are none.
        /// </summary>
        private string HardshipTip(Settlement s)
        {
            StatForecast forecast = C.HardshipPressure(s);
            // Each line reads like "  Levy +5"; the lines are joined with newlines.
            string lines = string.Join("\n", forecast.Lines.Select(l =>
                "  " + l.Label + " " + l.Value.ToString("+0;-0;0")).ToArray());
            double change = C.HardshipChange(s);
            return "Hardship " + s.Management.Hardship.ToString("0") + " / 100: "
                + Campaign.HardshipTier(s.Management.Hardship).ToLowerInvariant() + ".\n"
                + Campaign.HardshipEffects(s.Management.Hardship)
                + "\n\nIt moves towards " + forecast.Change.ToString("0") + " ("
                + change.ToString("+0.#;-0.#;0") + " tomorrow):"
                + (lines.Length > 0 ? "\n" + lines : " nothing is pressing on the town.")
                + "\n\nA governor with a budget eases it with food and alms.";
        }

        /// <summary>
        /// Draws the build queue strip; the queue is read only for the current owner, so a
        /// settlement that changed hands shows the empty message.
        /// </summary>
        private void DrawBuildQueue(Rect r, Settlement s, bool currentOwner)
        {
            Ui.Surface(r);
            Ui.Icon(new Rect(r.x + 16f, r.y + 16f, 26f, 26f), UiIcon.Clock, Ui.Brass,
                "The build queue: each project starts when the one before it is done, paid for from the treasury then.");
            List<string> queue = currentOwner ? s.Management.ProjectQueue : null;
            if (queue == null || queue.Count == 0)
            {
                GUI.Label(new Rect(r.x + 56f, r.y + 16f, r.width - 70f, 26f),
                    "Nothing queued. Queue up to 3 projects to follow the current one.", _muted);
                return;
            }
            // A non-negative waiting day marks the queue as stalled on money, and only the first
            // entry shows the note.
            bool waitingForMoney = s.Management.QueueWaitingDay >= 0;
            // The strip is split into three equal slots after the 56 px icon margin and a 14 px
            // right margin.
            float slotWidth = (r.width - 70f) / 3f;
            for (int i = 0; i < queue.Count; i++)
            {
                Rect entry = new Rect(r.x + 56f + i * slotWidth, r.y + 9f, slotWidth - 10f, 40f);
                string projectId = queue[i];
                long cost = C.QueuedProjectCost(s, projectId);
                GUI.Label(new Rect(entry.x, entry.y + 2f, entry.width - 50f, 22f),
                    (i + 1) + ". " + C.ProjectName(projectId), _label);
                GUI.Label(new Rect(entry.x, entry.y + 22f, entry.width - 50f, 20f),
                    "≈" + cost.ToString("N0") + " denars" + (i == 0 && waitingForMoney ? " · waiting for money" : ""), _small);
                // The entry is removed by its position, so indices follow the list as drawn this
                // frame.
                string removeReason = C.RemoveQueuedProjectReason(i);
                if (Ui.IconButton(new Rect(entry.xMax - 42f, entry.y + 4f, 36f, 32f), UiIcon.Close, "",
                    removeReason.Length == 0 ? "Take it out of the queue. Nothing has been paid for it." : removeReason,
                    removeReason.Length == 0))
                {
                    Ui.CommandFeedback(C.RemoveQueuedProject(i));
                }
            }
        }

        /// <summary>
        /// Moves one step along an ascending ladder of allowed values. On the ladder, the index
        /// moves by direction and is clamped to the ends. Off the ladder, the start index is the
        /// count of steps below current, minus 1 when going up, so with steps {0, 50, 100, 200} and
        /// current 75, down gives 50 and up gives 100.
        /// </summary>
        private static long Step(long[] steps, long current, int direction)
        {
            int index = Array.IndexOf(steps, current);
            if (index < 0)
            {
                index = steps.Count(v => v < current) - (direction > 0 ? 1 : 0);
            }
            return steps[Math.Max(0, Math.Min(steps.Length - 1, index + direction))];
        }

        /// <summary>
        /// Draws the budgets card: the garrison wage limit with minus/plus buttons and the
        /// auto-recruit toggle on the left, the governor's relief budget with its own buttons on
        /// the right. Both values read 0 unless the owner is current, and editing needs an empty
        /// SettlementBudgetReason.
        /// </summary>
        private void DrawBudgets(float y, float width, Settlement s, bool currentOwner)
        {
            SettlementManagementState management = s.Management;
            Ui.SectionLabel(new Rect(0f, y, width, 24f), "BUDGETS");
            y += 32f;
            Ui.Surface(new Rect(0f, y, width, 120f));
            string reason = C.SettlementBudgetReason();
            bool canEdit = reason.Length == 0;
            long wageLimit = currentOwner ? management.GarrisonWageLimit : 0L;
            long governorBudget = currentOwner ? management.GovernorBudget : 0L;
            Ui.Icon(new Rect(16f, y + 14f, 26f, 26f), UiIcon.Castle, Ui.Brass);
            GUI.Label(new Rect(52f, y + 10f, 230f, 26f), "Garrison wages", _heading);
            GUI.Label(new Rect(52f, y + 38f, 240f, 24f),
                wageLimit == 0 ? "No limit" : "At most " + wageLimit + " a day", _label);
            // Minus is disabled at 0 (no limit) and plus at the last ladder value; each click
            // sends the next ladder value rather than a fixed amount.
            if (Ui.IconButton(new Rect(296f, y + 12f, 44f, 36f), UiIcon.Minus, "",
                canEdit ? "Lower the limit. At dawn the costliest soldiers over it go home." : reason,
                enabled: canEdit && wageLimit > 0))
            {
                Ui.CommandFeedback(C.SetGarrisonWageLimit(
                    Step(Campaign.GarrisonWageLimitSteps, wageLimit, -1)));
            }
            if (Ui.IconButton(new Rect(346f, y + 12f, 44f, 36f), UiIcon.Plus, "",
                canEdit ? "Raise the limit." : reason,
                enabled: canEdit && wageLimit < Campaign.GarrisonWageLimitSteps.Last()))
            {
                Ui.CommandFeedback(C.SetGarrisonWageLimit(
                    Step(Campaign.GarrisonWageLimitSteps, wageLimit, 1)));
            }
            // The toggle passes the opposite of the current state to both the reason check and the
            // command, so the reason describes the change the click would make.
            bool autoRecruiting = currentOwner && management.GarrisonAutoRecruit;
            string autoReason = C.GarrisonAutoRecruitReason(!autoRecruiting);
            if (Ui.IconButton(new Rect(16f, y + 70f, 374f, 38f), UiIcon.Recruit,
                autoRecruiting ? "Recruiting volunteers" : "Recruit volunteers",
                autoReason.Length == 0
                    ? autoRecruiting ? "Stop taking on volunteers."
                        : "Each dawn the garrison takes on up to 4 volunteers from here and the villages around, " +
                          "paid from the treasury, while its wages stay within the limit."
                    : autoReason,
                autoReason.Length == 0, autoRecruiting))
            {
                Ui.CommandFeedback(C.SetGarrisonAutoRecruit(!autoRecruiting));
            }
            // The governor half starts 20 px past the middle of the card.
            float governorX = width / 2f + 20f;
            Ui.Icon(new Rect(governorX, y + 14f, 26f, 26f), UiIcon.Hero, Ui.Brass);
            GUI.Label(new Rect(governorX + 36f, y + 10f, 260f, 26f), "Governor's relief", _heading);
            GUI.Label(new Rect(governorX + 36f, y + 38f, 260f, 24f),
                governorBudget == 0 ? "Nothing" : "Up to " + governorBudget + " a day", _label);
            // The quoted grain price comes from the campaign; the 10 days' food and 4 denars a
            // point figures are fixed text.
            string budgetTip = "Each dawn an active governor may spend this from the treasury: grain carted in ("
                + C.ImportedFoodPrice() + " each) when the stores hold under 10 days' food, then alms and public works "
                + "that ease hardship (4 denars a point).";
            // Both budget buttons use the same tooltip; minus is disabled at 0 and plus at the
            // ladder's last value.
            if (Ui.IconButton(new Rect(width - 104f, y + 12f, 44f, 36f), UiIcon.Minus, "",
                canEdit ? budgetTip : reason,
                enabled: canEdit && governorBudget > 0))
            {
                Ui.CommandFeedback(C.SetGovernorBudget(
                    Step(Campaign.GovernorBudgetSteps, governorBudget, -1)));
            }
            if (Ui.IconButton(new Rect(width - 54f, y + 12f, 44f, 36f), UiIcon.Plus, "",
                canEdit ? budgetTip : reason,
                enabled: canEdit && governorBudget
                    < Campaign.GovernorBudgetSteps.Last()))
            {
                Ui.CommandFeedback(C.SetGovernorBudget(
                    Step(Campaign.GovernorBudgetSteps, governorBudget, 1)));
            }
            // With a budget, the status line says whether a governor is currently spending it.
            bool governorActive = C.GovernorActive(s);
            GUI.Label(new Rect(governorX, y + 74f, width - governorX - 12f, 40f),
                governorBudget == 0 ? "Set a budget for the governor to spend on food and relief."
                : governorActive ? "Your governor spends it each dawn."
                : "Nobody spends it until a paid, healthy governor is here.", _small);
        }

        /// <summary>
        /// Must match DrawSettlementGovernor's layout. With a governor it is 164 (34 heading + 110
        /// card + 20); otherwise 48 plus 100 for each row of two candidates, with at least one row
        /// so the 78 px empty card fits. Three candidates give 48 + 2 × 100 = 248.
        /// </summary>
        internal float SettlementGovernorHeight(Settlement s)
        {
            if (C.SettlementGovernor(s) != null) return 164f;
            int candidates = C.GovernorCandidates().Count();
            return 48f + Math.Max(1, (candidates + 1) / 2) * 100f;
        }

        /// <summary>
        /// Draws either the current governor's card with a Recall button, a hint to bring a
        /// companion when nobody qualifies, or a two-column grid of candidates with Appoint
        /// buttons.
        /// </summary>
        internal void DrawSettlementGovernor(float y, float width, Settlement s)
        {
            Ui.SectionLabel(new Rect(0f, y, width, 24f), "GOVERNOR");
            y += 34f;
            Hero current = C.SettlementGovernor(s);
            if (current != null)
            {
                bool active = C.GovernorActive(s);
                // The 10% tax and 0.5 loyalty figures are literals here, used again in the
                // candidate tip; they are not read from the campaign.
                string effect = "A healthy governor adds " + 0.1.ToString("P0")
                    + " settlement tax and " + 0.5.ToString("0.#")
                    + " loyalty a day once fully paid. First pay is due next dawn.";
                Ui.Surface(new Rect(0f, y, width, 110f));
                Ui.Icon(new Rect(16f, y + 18f, 42f, 42f), UiIcon.Hero, Ui.Brass);
                GUI.Label(new Rect(76f, y + 12f, 332f, 28f),
                    new GUIContent(CampaignUi.Trim(current.Name, 27), current.Name), _heading);
                // A governor who cannot fight shows "Recovering" before anything else; otherwise
                // it is "Serving" when active and "Awaiting pay" when not.
                string status = !current.CanFight ? "Recovering" : active ? "Serving" : "Awaiting pay";
                Ui.IconValue(new Rect(76f, y + 52f, 330f, 25f), active ? UiIcon.Ready : UiIcon.Clock, status,
                    effect, active ? Ui.Brass : Ui.Muted);
                Ui.IconValue(new Rect(422f, y + 15f, 166f, 25f), UiIcon.Health, current.Health.ToString("P0"),
                    "Health. A sick or captive governor does nothing.");
                Ui.IconValue(new Rect(614f, y + 15f, 174f, 25f), UiIcon.Gold,
                    C.GovernorDailyWages(s).ToString("0") + " / day",
                    "Governor's pay, from your treasury each dawn.");
                Ui.IconValue(new Rect(422f, y + 56f, 166f, 25f), UiIcon.Gold,
                    "+" + 0.1.ToString("P0"),
                    effect, active ? Ui.Brass : Ui.Muted);
                Ui.IconValue(new Rect(614f, y + 56f, 174f, 25f), UiIcon.Morale,
                    "+" + 0.5.ToString("0.#") + " / day",
                    effect, active ? Ui.Brass : Ui.Muted);
                string recallReason = C.GovernorRecallReason();
                if (Ui.IconButton(new Rect(816f, y + 31f, 196f, 42f), UiIcon.Party, "Recall", recallReason.Length == 0
                    ? "Take this governor back into the party. They don't get their old role back automatically."
                    : recallReason, recallReason.Length == 0))
                {
                    Ui.CommandFeedback(C.RecallGovernor());
                }
                return;
            }

            // Only reached with no governor, so the grid below has the height
            // SettlementGovernorHeight gave it.
            var candidates = C.GovernorCandidates().ToList();
            if (candidates.Count == 0)
            {
                Ui.Surface(new Rect(0f, y, width, 78f));
                Ui.IconValue(new Rect(16f, y + 24f, width - 32f, 28f), UiIcon.Hero, "Bring a companion",
                    "Any healthy, free companion with you can govern here. They leave the party, and pay starts next dawn.", Ui.Muted);
                return;
            }
            for (int i = 0; i < candidates.Count; i++)
            {
                Hero hero = candidates[i];
                // Same layout as the recruit tiles: column i % 2 at 520 px, row i / 2 at 100 px.
                float x = i % 2 * 520f;
                float rowY = y + i / 2 * 100f;
                Ui.Surface(new Rect(x, rowY, 508f, 88f));
                Ui.Icon(new Rect(x + 14f, rowY + 14f, 28f, 28f), UiIcon.Hero, Ui.Brass);
                GUI.Label(new Rect(x + 54f, rowY + 10f, 286f, 26f),
                    new GUIContent(CampaignUi.Trim(hero.Name, 25), hero.Name), _heading);
                Ui.IconValue(new Rect(x + 54f, rowY + 48f, 128f, 25f), UiIcon.Gold,
                    hero.DailyWage + " / day",
                    "Governor's pay from your treasury, from next dawn.");
                Ui.IconValue(new Rect(x + 196f, rowY + 48f, 132f, 25f), UiIcon.Health, hero.Health.ToString("P0"),
                    "Current companion health");
                string reason = C.GovernorAssignmentReason(hero.Id);
                string tip = "Appoint " + hero.Name + ". They give up their party role and stay here. Once paid and healthy: +"
                    + 0.1.ToString("P0") + " tax and +"
                    + 0.5.ToString("0.#") + " loyalty per day.";
                if (Ui.IconButton(new Rect(x + 354f, rowY + 24f, 140f, 40f), UiIcon.Castle, "Appoint",
                    reason.Length == 0 ? tip : reason, reason.Length == 0))
                {
                    Ui.CommandFeedback(C.AssignGovernor(hero.Id));
                }
            }
        }

        /// <summary>
        /// Draws one 60 px row per distinct unit id found in the party or the garrison, with counts
        /// of healthy troops only and buttons to move up to 5 each way.
        /// </summary>
        internal void DrawSettlementGarrison(float y, float width, Party party, Settlement s)
        {
            Ui.SectionLabel(new Rect(0f, y, width, 24f), "GARRISON");
            y += 38f;
            List<string> units = party.Troops.Stacks.Select(st => st.UnitId)
                .Concat(s.Garrison.Stacks.Select(st => st.UnitId)).Distinct().ToList();
            if (units.Count == 0)
            {
                GUI.Label(new Rect(16f, y, width - 32f, 32f), "No troops to transfer", _muted);
            }
            foreach (string unitId in units)
            {
                Ui.Surface(new Rect(0f, y, width, 54f));
                int inParty = party.Troops.Find(unitId)?.Healthy ?? 0;
                int inGarrison = s.Garrison.Find(unitId)?.Healthy ?? 0;
                // Free room is the party limit minus its troop total, floored at 0, so a party
                // over its limit shows 0 room and Take is disabled.
                int room = Math.Max(0, C.PartySizeLimit(party) - party.Troops.TotalTroops);
                Ui.Icon(new Rect(16f, y + 13f, 26f, 26f), Ui.UnitIcon(unitId), Ui.Brass);
                GUI.Label(new Rect(54f, y + 14f, 332f, 24f), C.UnitDef(unitId)?.Name ?? unitId, _label);
                Ui.IconValue(new Rect(400f, y + 14f, 112f, 26f), UiIcon.Party, inParty.ToString(),
                    "Healthy troops in your party");
                Ui.IconValue(new Rect(538f, y + 14f, 112f, 26f), UiIcon.Castle, inGarrison.ToString(),
                    "Healthy troops in the garrison");
                // Both commands always ask for 5; the labels show what is likely to move: Send
                // shows min(5, inParty), and Take with 3 in the garrison and 2 room shows "Take
                // 2".
                if (Ui.IconButton(new Rect(674f, y + 8f, 162f, 38f), UiIcon.Castle, "Send " + Math.Min(5, inParty),
                    "Leave up to 5 healthy troops in the garrison. The wounded stay with you.", inParty > 0))
                {
                    Ui.CommandFeedback(C.TransferToGarrison(unitId, 5));
                }
                if (Ui.IconButton(new Rect(846f, y + 8f, 168f, 38f), UiIcon.Party,
                    "Take " + Math.Min(5, Math.Min(inGarrison, room)),
                    room == 0 ? "Your party is full." : "Take up to 5 healthy troops from the garrison.",
                    inGarrison > 0 && room > 0))
                {
                    Ui.CommandFeedback(C.TakeFromGarrison(unitId, 5));
                }
                // Each row advances 60 px, the per-unit height the callers reserve.
                y += 60f;
            }
        }
    }
}
