/*
 * Checks settlement unrest bounds and then the rebellion records, returning one message per broken
 * rule. Unrest is checked for every settlement before the rebellion state is looked at, so unrest
 * problems are reported even when there are no records. Each record is looked up against clans,
 * settlements and kingdoms. Two ordinal sets track record ids and clans with a holding rebellion
 * across the whole list.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Diagnostics
{
    /// <summary>
    /// Plausibility checks over both rebellion records and settlement unrest. Like the
    /// others in this folder, they return the violated invariants and never repair them.
    /// </summary>
    public static class RebellionValidation
    {
        public static List<string> Check(CampaignState state)
        {
            List<string> errors = new List<string>();
            // A null state or settlement list yields an empty result.
            if (state?.Settlements == null) return errors;

            foreach (Settlement settlement in state.Settlements)
            {
                // Unrest must lie in 0..30, with a 1E-9 tolerance so 30.0000000001 from rounding
                // passes. NaN needs its own test because every comparison with NaN is false.
                if (double.IsNaN(settlement.Unrest) || double.IsInfinity(settlement.Unrest)
                    || settlement.Unrest < 0 || settlement.Unrest > 30 + 1E-9)
                    errors.Add("settlement " + settlement.Id + " has unrest out of bounds (" + settlement.Unrest + ")");
            }

            RebellionState rebellion = state.Rebellions;
            // A missing rebellion state is accepted, but a present state without a record list is
            // reported and ends the check.
            if (rebellion == null) return errors;
            if (rebellion.Records == null)
            {
                errors.Add("rebellions have no record list");
                return errors;
            }

            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> standing = new HashSet<string>(StringComparer.Ordinal);
            foreach (RebellionRecord record in rebellion.Records)
            {
                // Null records are reported and skipped, since every later check reads them.
                if (record == null) { errors.Add("a rebellion record is missing"); continue; }
                string label = "rebellion " + record.Id;

                // A record with an empty or repeated id is still checked in full below.
                if (string.IsNullOrEmpty(record.Id) || !ids.Add(record.Id))
                    errors.Add(label + " has a missing or repeated id");

                Clan clan = state.Clans.Get(record.ClanId);
                if (clan == null) errors.Add(label + " names an unknown clan " + record.ClanId);
                if (!state.Settlements.Contains(record.SettlementId))
                    errors.Add(label + " names an unknown settlement " + record.SettlementId);
                if (!Enum.IsDefined(typeof(RebellionOutcome), record.Outcome))
                    errors.Add(label + " has an unknown outcome");

                // A holding record must have a negative end day and a living clan, and at most one
                // holding record may exist per clan. Every other outcome, including an undefined
                // one, must end on or after its rise day: RoseDay 40 with EndedDay 39 reports.
                if (record.Outcome == RebellionOutcome.Holding)
                {
                    if (record.EndedDay >= 0) errors.Add(label + " is still holding but has an end day");
                    if (clan != null && clan.IsEliminated) errors.Add(label + " is still holding but its clan is no more");
                    if (!standing.Add(record.ClanId)) errors.Add(label + " repeats a standing rebel clan");
                }
                else if (record.EndedDay < record.RoseDay)
                {
                    errors.Add(label + " ended before it began");
                }

                // Only JoinedKingdom records have their kingdom id checked.
                if (record.Outcome == RebellionOutcome.JoinedKingdom && !state.Kingdoms.Contains(record.KingdomId))
                    errors.Add(label + " joined an unknown kingdom " + record.KingdomId);
            }

            return errors;
        }
    }
}
