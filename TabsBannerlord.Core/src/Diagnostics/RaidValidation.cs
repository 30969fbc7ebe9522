/*
 * Validates village raid data in a loaded campaign and returns one message for each broken rule.
 * The first pass reads each settlement's recovery record: damage range, day and minute stamps
 * against the clock, the empty state before initialization, and leftover production values per
 * trade good. The second pass checks each party's raid order and, for an active raid, that a free
 * lord or player warband stands at the village with a matching order and consistent elapsed
 * minutes. A set of village ids shared across parties allows one active raid per village.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Diagnostics
{
    /// <summary>Checks saved village raids.</summary>
    public static class RaidValidation
    {
        public static List<string> Check(CampaignState state)
        {
            var errors = new List<string>();
            // Both passes compare stamps against this single snapshot of the clock.
            long minute = state.Clock.Minute, day = state.Clock.Day;
            foreach (Settlement settlement in state.Settlements)
            {
                VillageRecoveryState recovery = settlement.VillageRecovery;
                if (recovery == null)
                    continue;
                string where = "village recovery at " + settlement.Id;
                // Damage must lie from 0 to 100 inclusive.
                if (recovery.Damage < 0 || recovery.Damage > 100)
                    errors.Add(where + " has invalid damage");
                // -1 is the only negative stamp accepted for each field, and none may lie past the
                // current day or minute.
                if (recovery.LastRecoveryDay < -1 || recovery.LastRecoveryDay > day ||
                    recovery.LastAidDay < -1 || recovery.LastAidDay > day ||
                    recovery.LastPlayerRaidDay < -1 || recovery.LastPlayerRaidDay > day ||
                    recovery.LastRaidMinute < -1 || recovery.LastRaidMinute > minute)
                    errors.Add(where + " has bad accounting dates");
                // Before initialization every stamp is -1 with zero damage and no remainders.
                // After it, recovery must have run on some day no earlier than the day of the last
                // raid, found by dividing its minute by 1440, e.g. a raid at minute 3000 falls on
                // day 2, so LastRecoveryDay must be at least 2.
                if (!recovery.Initialized)
                {
                    if (recovery.Damage != 0 ||
                        recovery.LastRecoveryDay != -1 ||
                        recovery.LastAidDay != -1 ||
                        recovery.LastPlayerRaidDay != -1 ||
                        recovery.LastRaidMinute != -1 ||
                        (recovery.ProductionRemainders != null && recovery.ProductionRemainders.Count > 0))
                        errors.Add(where + " has progress before it started");
                }
                else if (recovery.LastRecoveryDay < 0 ||
                    (recovery.LastRaidMinute >= 0 &&
                        recovery.LastRecoveryDay < recovery.LastRaidMinute / 1440))
                    errors.Add(where + " has no daily recovery limit set");
                // A record on a settlement that is not a village may hold only its recovery day
                // and initialization; damage, aid, raid stamps and remainders must stay empty.
                if (settlement.Type != SettlementType.Village &&
                    (recovery.Damage != 0 || recovery.LastAidDay != -1 ||
                        recovery.LastPlayerRaidDay != -1 ||
                        recovery.LastRaidMinute != -1 ||
                        (recovery.ProductionRemainders != null && recovery.ProductionRemainders.Count > 0)))
                    errors.Add(where + " applies village effects to another settlement type");
                // Each key must name a good in TradeGoods.All, and each value must be finite and
                // within [0, 1).
                if (recovery.ProductionRemainders != null)
                    foreach (var remainder in recovery.ProductionRemainders)
                    {
                        if (!TradeGoods.All.Any((g) => g.Id == remainder.Key))
                            errors.Add(where + " references an unknown production good " + remainder.Key);
                        if (!Finite(remainder.Value) || remainder.Value < 0 || remainder.Value >= 1)
                            errors.Add(where + " has an invalid production remainder for " + remainder.Key);
                    }
            }

            // Village ids with an active raid, so two parties cannot raid the same village.
            var targets = new HashSet<string>(StringComparer.Ordinal);
            foreach (Party party in state.Parties)
            {
                MovementOrder order = party.Order;
                RaidState raid = party.ActiveRaid;
                // Raid orders are checked even for parties with no active raid; PathIndex may
                // equal the path count, and a null path allows only index 0.
                if (order != null && order.Kind == OrderKind.Raid)
                {
                    Settlement target = state.Settlements.Get(order.TargetId);
                    if (target == null || target.Type != SettlementType.Village)
                        errors.Add("raid order for " + party.Id + " has no known village");
                    if (order.IssuedAtMinute < 0 || order.IssuedAtMinute > minute)
                        errors.Add("raid order for " + party.Id + " has a bad issue date");
                    if (order.PathIndex < 0 || order.PathIndex > (order.Path?.Count ?? 0))
                        errors.Add("raid order for " + party.Id + " has an invalid path position");
                }
                if (raid == null)
                    continue;
                string where = "raid by " + party.Id;
                Settlement village = state.Settlements.Get(raid.SettlementId);
                if (village == null || village.Type != SettlementType.Village)
                    errors.Add(where + " has no known village");
                if (string.IsNullOrEmpty(raid.OwnerClanId) || !state.Clans.Contains(raid.OwnerClanId))
                    errors.Add(where + " has no recorded owner");
                if (!targets.Add(raid.SettlementId ?? ""))
                    errors.Add(where + " duplicates a raid on the same village");
                // Only active player or lord parties that are outside any settlement and
                // encounter, and belong to a known clan, may hold a raid.
                if ((party.Kind != PartyKind.Player && party.Kind != PartyKind.Lord) ||
                    party.State != PartyState.Active || !string.IsNullOrEmpty(party.CurrentSettlementId) ||
                    !string.IsNullOrEmpty(party.EncounterId) || string.IsNullOrEmpty(party.ClanId) ||
                    !state.Clans.Contains(party.ClanId))
                    errors.Add(where + " is not a free field warband");
                // The raid order must target the same village and report no path.
                if (order == null || order.Kind != OrderKind.Raid ||
                    order.TargetId != raid.SettlementId || order.HasPath)
                    errors.Add(where + " does not match a stationary raid order");
                // Positions must be finite and within 0.01 of the village; an unknown village
                // skips this test, since it is already reported above.
                if (!Finite(party.Position.X) || !Finite(party.Position.Y) ||
                    (village != null && (!Finite(village.Position.X) || !Finite(village.Position.Y) ||
                        Vec2.Distance(party.Position, village.Position) > 0.01)))
                    errors.Add(where + " is not physically at the village");
                // Progress stamps run from the start up to now, and the order cannot have been
                // issued after the raid started.
                if (raid.StartedAtMinute < 0 || raid.StartedAtMinute > minute ||
                    raid.LastProgressMinute < raid.StartedAtMinute || raid.LastProgressMinute > minute ||
                    (order != null && order.IssuedAtMinute > raid.StartedAtMinute))
                    errors.Add(where + " has bad progress dates");
                // A raid needs 360 to 1440 minutes, and progress stays below that requirement.
                // When the start and last-progress stamps are in order, progress equals their
                // difference, e.g. start 1000 and last progress 1200 require ProgressMinutes 200,
                // valid only if RequiredMinutes exceeds 200.
                if (raid.RequiredMinutes < 360 ||
                    raid.RequiredMinutes > 1440 ||
                    raid.ProgressMinutes < 0 || raid.ProgressMinutes >= raid.RequiredMinutes ||
                    raid.StartedAtMinute >= 0 && raid.LastProgressMinute >= raid.StartedAtMinute &&
                        raid.ProgressMinutes != raid.LastProgressMinute - raid.StartedAtMinute)
                    errors.Add(where + " has invalid elapsed progress");
            }
            return errors;
        }

        /// <summary>
        /// True for any value except NaN and the two infinities.
        /// </summary>
        static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
