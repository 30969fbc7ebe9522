/*
 * Draws a row of six buttons for one military party, each cycling a single budget field, with a
 * row of today's spending figures below. Every button builds a full set of budget values from the
 * record with only its own field changed, asks the campaign why that set would be refused, and on
 * a click sends the set to the campaign and reports the result. Spending counters count only when
 * the record's spending day is the clock's current day. Two static helpers pick the next value in
 * a cycle and print unlimited values as ∞.
 */
using System;
using TabsBannerlord.Core;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using UnityEngine;
using static TabsBannerlord.Plugin.UiIcon;

namespace TabsBannerlord.Plugin
{
    /// <summary>The per-party military budget editor: auto-recruit, recruitment target, daily
    /// recruit and food budgets, wage ceiling and treasury reserve, plus today's spending.</summary>
    internal sealed class MilitaryBudgetsPanel
    {
        internal MilitaryBudgetsPanel(CampaignUi host)
        {
            Ui = host;
        }

        CampaignUi Ui { get; }
        Campaign C => Ui.C;

        internal void DrawMilitaryBudget(Rect r, MilitaryPartyState record)
        {
            // Six buttons share five 10-pixel gaps, hence the 50; a 650-wide row gives buttons 100
            // wide.
            var w = (r.width - 50) / 6;
            // A click applies immediately, after the same validation as the other fields.
            MilitaryBudgetControl(new Rect(r.x, r.y, w, 36), record, UiIcon.Recruit,
                record.AutoRecruit ? "Recruit on" : "Recruit off",
                "Hire any volunteers who'll join while patrolling. At most " + 3 + " a day. Paused while following, recalled or in an army. Wages still get paid.",
                autoRecruit: !record.AutoRecruit, accent: record.AutoRecruit);
            // Every cycle value fits in an int, so the cast back from the long helper loses
            // nothing.
            MilitaryBudgetControl(new Rect(r.x + (w + 10), r.y, w, 36), record, UiIcon.Target,
                record.RecruitmentTarget + " troops", "How many soldiers you want, wounded included (not the captain). Recruiting stops there; lowering it never sends anyone away. Click to cycle 10 / 20 / 40 / 60 / 100.",
                target: (int)NextMilitaryBudgetValue(record.RecruitmentTarget, 10, 20, 40, 60, 100));
            MilitaryBudgetControl(new Rect(r.x + (w + 10) * 2, r.y, w, 36), record, UiIcon.Gold, record.DailyRecruitBudget + " / day",
                "Most it can spend on recruits a day, from your treasury at normal prices. Changing it doesn't reset today's count. Click to cycle 0 / 50 / 100 / 250 / 500.",
                recruitBudget: NextMilitaryBudgetValue(record.DailyRecruitBudget, 0, 50, 100, 250, 500));
            // The cycle starts at -1, which MilitaryBudgetNumber prints as ∞, so stepping past 100
            // wraps back to unlimited and stepping from unlimited goes to 0.
            MilitaryBudgetControl(new Rect(r.x + (w + 10) * 3, r.y, w, 36), record, UiIcon.Food,
                MilitaryBudgetNumber(record.DailyFoodBudget) + " / day",
                "Most it can spend on food a day, even in an army or with recruiting off. Zero means it buys none; food it carries and army sharing are untouched. Click to cycle unlimited / 0 / 10 / 25 / 50 / 100.",
                foodBudget: NextMilitaryBudgetValue(record.DailyFoodBudget, -1, 0, 10, 25, 50, 100));
            MilitaryBudgetControl(new Rect(r.x + (w + 10) * 4, r.y, w, 36), record, UiIcon.Wage,
                MilitaryBudgetNumber(record.RecruitmentWageLimit) + " wages",
                "Wage ceiling for the party, captain included. It only stops new recruits that would go over; nobody's pay is held back. Click to cycle unlimited / 25 / 50 / 100 / 200.",
                wageLimit: NextMilitaryBudgetValue(record.RecruitmentWageLimit, -1, 25, 50, 100, 200));
            MilitaryBudgetControl(new Rect(r.x + (w + 10) * 5, r.y, w, 36), record, UiIcon.Shield, record.TreasuryReserve + " reserve",
                "Gold it won't touch when recruiting or buying food. Wages and other clan costs still can. Click to cycle 0 / 250 / 500 / 1000 / 2500.",
                reserve: NextMilitaryBudgetValue(record.TreasuryReserve, 0, 250, 500, 1000, 2500));
            // Counters from an earlier day are shown as zero instead of carrying yesterday's
            // totals into today.
            bool spendingToday = record.SpendingDay == C.State.Clock.Day;
            int hiredToday = spendingToday ? record.RecruitsToday : 0;
            long recruitSpent = spendingToday ? record.RecruitmentSpentToday : 0L;
            long foodSpent = spendingToday ? record.FoodSpentToday : 0L;
            var spendingY = r.y + 50;
            Ui.IconValue(new Rect(r.x, spendingY, 134, 24), UiIcon.Recruit, hiredToday + " / " + 3,
                "Hired today / daily limit. Resets tomorrow; reloading doesn't reset it.");
            Ui.IconValue(new Rect(r.x + 146, spendingY, 214, 24), UiIcon.Gold, $"{recruitSpent} / {record.DailyRecruitBudget}",
                $"Recruitment gold spent today / daily cap.\nRemaining allowance: {C.MilitaryRecruitBudgetRemaining(record)}. The reserve and upkeep still apply.");
            Ui.IconValue(new Rect(r.x + 374, spendingY, 206, 24), UiIcon.Food, $"{foodSpent} / {MilitaryBudgetNumber(record.DailyFoodBudget)}",
                $"Food gold spent today / daily cap.\nRemaining allowance: {MilitaryBudgetNumber(C.MilitaryFoodBudgetRemaining(record))}. Treasury reserve also applies.");
            var recruitmentStatus = C.MilitaryRecruitmentStatus(record.Id);
            // The status is cut to 39 characters to fit the row; the full text stays in the
            // tooltip.
            Ui.IconValue(new Rect(r.x + 594, spendingY, r.width - 594, 24), UiIcon.Info, CampaignUi.Trim(recruitmentStatus, 39), recruitmentStatus, Ui.Muted);
        }

        // Builds a budget control: the base record's values with the named field(s) overridden, validated
        // by the Core; applies and saves on click, or reports the refusal reason when the click is rejected.
        internal void MilitaryBudgetControl(Rect r, MilitaryPartyState record, UiIcon icon, string label, string tooltip,
                                                  bool? autoRecruit = null, int? target = null, long? recruitBudget = null,
                                                  long? foodBudget = null, long? wageLimit = null, long? reserve = null,
                                                  bool accent = false)
        {
            // A null argument keeps the record's current value, so each button changes exactly one
            // field and validates the whole set.
            bool auto = autoRecruit ?? record.AutoRecruit;
            int tgt = target ?? record.RecruitmentTarget;
            long recBudget = recruitBudget ?? record.DailyRecruitBudget;
            long foodB = foodBudget ?? record.DailyFoodBudget;
            long wageL = wageLimit ?? record.RecruitmentWageLimit;
            long res = reserve ?? record.TreasuryReserve;
            // An empty reason means the change is accepted; otherwise the reason replaces the
            // tooltip, so the user sees why the click is refused.
            var reason = C.MilitaryPartyBudgetReason(record.Id, auto, tgt, recBudget, foodB, wageL, res);
            if (Ui.IconButton(r, icon, label, reason.Length == 0 ? tooltip : reason, reason.Length == 0, accent))
                Ui.CommandFeedback(C.SetMilitaryPartyBudget(record.Id, auto, tgt, recBudget, foodB, wageL, res));
        }

        /// <summary>
        /// Steps to the entry after the current value, wrapping at the end; a value not in the list
        /// jumps to the first larger entry, or to the first entry if none is larger. With 10, 20,
        /// 40, 60, 100: 100 gives 10, 30 gives 40, 150 gives 10. Callers must pass at least one
        /// value.
        /// </summary>
        internal static long NextMilitaryBudgetValue(long value, params long[] values)
        {
            var index = Array.IndexOf(values, value);
            if (index >= 0) return values[(index + 1) % values.Length];
            foreach (var candidate in values) if (candidate > value) return candidate;
            return values[0];
        }

        /// <summary>
        /// Negative values and long.MaxValue both mean no limit and show as ∞; 0 prints as 0,
        /// meaning nothing may be spent.
        /// </summary>
        internal static string MilitaryBudgetNumber(long value) => value is >= 0 and < long.MaxValue ? value.ToString() : "∞";
    }
}
