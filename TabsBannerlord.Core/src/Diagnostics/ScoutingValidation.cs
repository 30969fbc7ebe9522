/*
 * Checks the scout missions and filed scout reports in the scouting state, returning one message
 * per broken rule. Each mission is checked for id, target, rating, fee and time order, and any
 * report it carries goes through the same CheckReport rules as the filed reports. Filed reports
 * are keyed by settlement id and must sit under their own settlement. Fortified, the shared target
 * test, accepts only existing towns and castles.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Diagnostics
{
    /// <summary>
    /// Plausibility checks over the scout's standing mission and filed reports. Like
    /// the settlement checks, they return the violated invariants and never repair.
    /// </summary>
    public static class ScoutingValidation
    {
        public static List<string> Check(CampaignState state)
        {
            List<string> errors = new List<string>();
            ScoutingState scouting = state?.Scouting;
            // A null state or scouting section yields an empty result.
            if (scouting == null) return errors;

            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            // A null mission list is walked as empty.
            foreach (ScoutMissionState mission in scouting.Missions ?? new List<ScoutMissionState>())
            {
                if (mission == null) { errors.Add("a scout's mission is empty"); continue; }
                string label = "scout " + mission.Id;

                if (string.IsNullOrEmpty(mission.Id) || !ids.Add(mission.Id))
                    errors.Add(label + " has a missing or repeated id");
                if (!Fortified(state, mission.TargetId))
                    errors.Add(label + " is not sent to a town or castle");
                if (mission.Rating < 1 || mission.Rating > 5) errors.Add(label + " has a rating out of range");
                if (mission.Price < 0) errors.Add(label + " was paid a negative fee");
                // Times must run hired ≤ observed ≤ returned; hired at 100 and observed at 90
                // reports.
                if (mission.ObserveMinute < mission.HiredMinute || mission.ReturnMinute < mission.ObserveMinute)
                    errors.Add(label + " comes back before setting out");
                // A mission's report gets the mission label, so its messages name the scout.
                if (mission.Report != null) CheckReport(state, mission.Report, label, errors);
            }

            // A null report map is walked as empty.
            foreach (KeyValuePair<string, ScoutReportState> filed in scouting.Reports
                ?? new SortedDictionary<string, ScoutReportState>(StringComparer.Ordinal))
            {
                string label = "scout report on " + filed.Key;
                if (filed.Value == null) { errors.Add(label + " is empty"); continue; }
                // The map key must equal the report's own settlement id.
                if (filed.Value.SettlementId != filed.Key) errors.Add(label + " is filed under another settlement");
                CheckReport(state, filed.Value, label, errors);
            }

            return errors;
        }

        private static bool Fortified(CampaignState state, string id)
        {
            // A null id is looked up as an empty string, so it finds no settlement instead of
            // being passed on as null.
            Settlement settlement = state.Settlements.Get(id ?? "");
            return settlement != null
                && (settlement.Type == Content.SettlementType.Town || settlement.Type == Content.SettlementType.Castle);
        }

        /// <summary>
        /// Adds to the caller's list instead of returning its own, so mission and filed-report
        /// messages stay in one result.
        /// </summary>
        private static void CheckReport(CampaignState state, ScoutReportState r, string label, List<string> errors)
        {
            if (!Fortified(state, r.SettlementId)) errors.Add(label + " is not about a town or castle");
            if (r.Rating < 1 || r.Rating > 5) errors.Add(label + " has a rating out of range");
            // Each low and high pair needs a low of zero or more and a high no smaller than the
            // low: FoodLow 5 with FoodHigh 3 reports.
            if (r.FoodLow < 0 || r.FoodHigh < r.FoodLow || r.DefendersLow < 0
                || r.DefendersHigh < r.DefendersLow || r.OthersLow < 0 || r.OthersHigh < r.OthersLow)
                errors.Add(label + " has a broken range");
            // Wall level must be 1, 2 or 3.
            if (r.WallLevel < 1 || r.WallLevel > 3) errors.Add(label + " has walls of an unknown level");
            foreach (ScoutedUnitState unit in r.Units ?? new List<ScoutedUnitState>())
            {
                // Null unit entries, empty unit ids and broken count ranges all give the same
                // message.
                if (unit == null || string.IsNullOrEmpty(unit.UnitId) || unit.Low < 0 || unit.High < unit.Low)
                    errors.Add(label + " counts a troop wrongly");
            }
        }
    }
}
