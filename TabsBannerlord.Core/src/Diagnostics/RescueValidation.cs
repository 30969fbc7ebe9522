/*
 * Checks the rescue left on the player's last battle report and returns one message per broken
 * rule. It first validates the rescued roster stack by stack, summing surviving troops in long
 * arithmetic. It then compares that total and the recruited and released counts with the int
 * range. If any troops remain or any were resolved, it checks the report's origin encounter,
 * result, player participation, offer minute and map position. The helper Finite rejects NaN and
 * infinities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Diagnostics
{
    /// <summary>
    /// Plausibility checks over the battle rescue a player may still hold. They return
    /// the violated invariants and never repair them, like the settlement checks.
    /// </summary>
    public static class RescueValidation
    {
        public static List<string> Check(CampaignState state)
        {
            List<string> errors = new List<string>();
            BattleReport report = state.Player?.LastReport;
            // No player or no report means there is nothing to check.
            if (report == null) return errors;

            if (report.RescuedRecruited < 0 || report.RescuedReleased < 0)
                errors.Add("battle rescue has negative resolved counts");

            TroopRoster troops = report.RescuedTroops;
            long alive = 0;
            // A null roster is accepted and leaves the alive count at zero.
            if (troops != null)
            {
                if (troops.Stacks == null || troops.Heroes == null)
                    errors.Add("battle rescue has missing roster collections");
                if (troops.Heroes != null && troops.Heroes.Count != 0)
                    errors.Add("battle rescue must not contain named heroes");
                HashSet<string> unitIds = new HashSet<string>(StringComparer.Ordinal);
                // A null stack list was reported above and is walked as empty here.
                foreach (TroopStack stack in troops.Stacks ?? new List<TroopStack>())
                {
                    if (stack == null)
                    {
                        errors.Add("battle rescue has a missing troop stack");
                        continue;
                    }
                    if (string.IsNullOrEmpty(stack.UnitId) || !unitIds.Add(stack.UnitId))
                        errors.Add("battle rescue has a missing or duplicate troop id");
                    // The cast to long keeps the sum from overflowing: int.MaxValue healthy plus 1
                    // wounded gives 2147483648, which the next check catches.
                    long troopsInStack = (long)stack.Healthy + stack.Wounded;
                    // Each stack must hold at least one troop, with no negative part and no
                    // negative experience.
                    if (stack.Healthy < 0 || stack.Wounded < 0 || troopsInStack <= 0
                        || troopsInStack > int.MaxValue || stack.Xp < 0)
                        errors.Add("battle rescue has invalid counts or experience for " + stack.UnitId);
                    if (stack.PrisonerRecruitment != 0)
                        errors.Add("battle rescue still holds prisoner willingness for " + stack.UnitId);
                    // Every non-null stack is summed, including stacks reported as invalid above.
                    alive += troopsInStack;
                }
            }
            long resolved = (long)report.RescuedRecruited + report.RescuedReleased;
            // Remaining troops plus recruited and released must together fit in an int.
            if (alive > int.MaxValue || alive + resolved > int.MaxValue)
                errors.Add("battle rescue has more troops than allowed");

            // Troops may not remain once the report is marked seen, though resolved counts may.
            if (alive > 0 && state.Player.LastReportSeen)
                errors.Add("battle rescue remains after the report was closed");
            // These checks apply whenever a rescue exists or was partly dealt with.
            if (alive > 0 || resolved > 0)
            {
                if (string.IsNullOrEmpty(report.EncounterId)
                    || !state.CommittedEncounters.Contains(report.EncounterId))
                    errors.Add("battle rescue has no committed origin");
                // Only a victory or surrendered end with a clear attacker or defender winner, won
                // by a player who was not captured, may leave a rescue.
                if (!report.PlayerWon || report.PlayerCaptured
                    || (report.EndKind != BattleEndKind.Victory && report.EndKind != BattleEndKind.Surrender)
                    || (report.Winner != WinnerSide.Attacker && report.Winner != WinnerSide.Defender))
                    errors.Add("battle rescue has a result that isn't allowed");
                // The player's forces played on the winning side, and survived it.
                List<PartyBattleReport> participants = report.Parties?.Where(
                    p => p != null && p.PartyId == state.PlayerPartyId).ToList();
                // Any winner other than Attacker maps to Defender here; other winner values were
                // already reported just above.
                BattleSide winningSide = report.Winner == WinnerSide.Attacker
                    ? BattleSide.Attacker : BattleSide.Defender;
                // Exactly one report entry must belong to the player's party; a null party list
                // leaves participants null and is reported.
                if (participants == null || participants.Count != 1
                    || participants[0].Side != winningSide || participants[0].Destroyed)
                    errors.Add("battle rescue has no surviving player participant on the winning side");
                // The offer is not dated in the future, and its map spot is a real one.
                if (report.RescueMinute < 0 || report.RescueMinute > state.Clock.Minute)
                    errors.Add("battle rescue has a bad offer date");
                if (!Finite(report.RescuePosition.X) || !Finite(report.RescuePosition.Y))
                    errors.Add("battle rescue has an invalid battlefield position");
            }

            return errors;
        }

        /// <summary>
        /// True for every double except NaN and positive or negative infinity.
        /// </summary>
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
