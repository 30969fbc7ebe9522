/*
 * Works out how fast attackers and defenders build siege engines, checks and carries out the
 * player's commands to queue or clear engines in the seven attacker emplacements, and plans
 * engines for AI besiegers. SiegeWorksRules does the arithmetic, and this class gathers its inputs
 * (engineer skill, perks, governor) from the host Campaign. A player command first passes
 * SiegeWorksCommandReason, then SiegeBuildReason, and only then reaches SetSiegeEngine.
 * AdvanceSiegeWorks records progress before calling SiegeWorksRules.Advance, so it can tell
 * TrainSiegeEngineers what changed during the step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>Siege-engine construction during a siege.
    /// Extracted from <see cref="Campaign" /> behind a host reference.</summary>
    internal sealed class SiegeWorksSystem
    {
        /// <summary>
        /// Host campaign; all state and shared helpers such as role skills, perks and governors are
        /// reached through it.
        /// </summary>
        private readonly Campaign C;

        internal SiegeWorksSystem(Campaign host)
        {
            C = host;
        }

        private CampaignState State => C.State;
/// <summary>
/// Engineering skill of the Engineer role in the besieging party; 0 when the siege is null or its
/// besieger party can't be found.
/// </summary>
public int SiegeEngineering(SiegeState siege)
        {
            Party party = State.Parties.Get(siege?.BesiegerPartyId);
            return party == null ? 0 : C.RoleSkill(party, PartyRole.Engineer);
}
        /// <summary>
        /// Base attacker rate from engineer skill, scaled by 1 plus the party's SiegeBuild perk.
        /// The perk is floored at 0, so a negative perk never drops the rate below base: a perk of
        /// 0.25 gives 1.25x, and -0.1 gives 1x. A null siege looks up the party id "".
        /// </summary>
        public double SiegeBuildRate(SiegeState siege) => SiegeWorksRules.AttackerConstructionRate(SiegeEngineering(siege)) * (1D + Math.Max(0D, C.PartyPerk(State.Parties.Get(siege?.BesiegerPartyId ?? ""), PerkEffect.SiegeBuild)));
/// <summary>
/// The siege must not be null, since it is dereferenced directly. A missing settlement still gets a
/// rate, computed from skill 0.
/// </summary>
internal double SiegeDefenderBuildRate(SiegeState siege)
        {
            Settlement settlement = State.Settlements.Get(siege.SettlementId);
            if (settlement == null)
            {
                return SiegeWorksRules.DefenderConstructionRate(0);
            }

            // Best Engineer-role skill among resident defender parties, or 0 when there are none.
            int best = C.SiegeResidentDefenders(settlement).Select(p => C.RoleSkill(p, PartyRole.Engineer)).DefaultIfEmpty(0).Max();
            Hero governor = C.SettlementGovernor(settlement);
            // The governor counts only when able to fight and stationed at the settlement; their
            // skill is clamped to 0..300 before it can raise the best value.
            if (governor != null && governor.CanFight && C.IsStationedGovernor(settlement, governor))
            {
                best = Math.Max(best, Math.Max(0, Math.Min(300, governor.Skill("engineering"))));
            }

            // Settlement perk plus the single best SiegeBuild perk among defender parties; party
            // perks are not summed across parties.
            double perk = C.SettlementPerk(settlement, PerkEffect.DefenderSiegeBuild) + C.SiegeResidentDefenders(settlement).Select(p => C.PartyPerk(p, PerkEffect.SiegeBuild)).DefaultIfEmpty(0D).Max();
            return SiegeWorksRules.DefenderConstructionRate(best) * (1D + Math.Max(0D, perk));
        }
/// <summary>
/// Returns "" when the command is allowed, otherwise the message from the first check that fails:
/// cargo, camp, siege stage, slot range, then whether siege works exist.
/// </summary>
internal string SiegeWorksCommandReason(int slot)
        {
            string reason = C.CargoCommandReason();
            if (reason.Length > 0)
            {
                return reason;
            }

            reason = C.SiegeCampReason(C.PlayerSiege, false);
            if (reason.Length > 0)
            {
                return reason;
            }

            if (C.PlayerSiege.Stage != SiegeStage.Preparing && C.PlayerSiege.Stage != SiegeStage.Ready)
            {
                return "Make camp first.";
            }

            // Attacker emplacements are slots 0 to 6.
            if (slot < 0 || slot >= 7)
            {
                return "Unknown siege emplacement.";
            }

            if (C.PlayerSiege.Works == null)
            {
                return "No siege works in this old-style assault.";
            }

            return "";
        }
        /// <summary>
        /// Engines of a different kind are allowed and replace what is in the slot. The same kind
        /// already built and working is refused, and the same kind still unbuilt counts as queued.
        /// The same kind built but not operational may be queued again, which rebuilds it.
        /// </summary>
        public string SiegeBuildReason(int slot, SiegeEngineKind kind)
        {
            string reason = SiegeWorksCommandReason(slot);
            if (reason.Length > 0)
            {
                return reason;
            }

            if (!SiegeWorksRules.FitsSlot(slot, kind))
            {
                return "Pick an engine that fits this emplacement.";
            }

            SiegeEngineState state = C.PlayerSiege.Works.Attackers[slot];
            return state.Kind == kind && state.IsBuilt
                ? state.IsOperational ? "Already built. Take it down first to rebuild." : ""
                : state.Kind == kind && !state.IsBuilt ? "Already queued." : "";
        }
/// <summary>
/// Queuing swaps in a fresh entry, so any progress on the slot's previous engine is lost.
/// </summary>
public CommandResult BuildSiegeEngine(int slot, SiegeEngineKind kind)
        {
            string reason = SiegeBuildReason(slot, kind);
            if (reason.Length > 0)
            {
                return CommandResult.Fail(reason);
            }

            SetSiegeEngine(C.PlayerSiege, slot, kind);
            State.Touch();
            return CommandResult.Success(SiegeWorksRules.Name(kind) + " queued. Building goes in emplacement order once camp's up.");
        }
/// <summary>
/// Any kind, built or still unbuilt, can be cleared; only an empty slot is refused.
/// </summary>
public CommandResult ClearSiegeEngine(int slot)
        {
            string reason = SiegeWorksCommandReason(slot);
            if (reason.Length > 0)
            {
                return CommandResult.Fail(reason);
            }

            if (C.PlayerSiege.Works.Attackers[slot].Kind == SiegeEngineKind.None)
            {
                return CommandResult.Fail("Already empty.");
            }

            SetSiegeEngine(C.PlayerSiege, slot, SiegeEngineKind.None);
            State.Touch();
            return CommandResult.Success("Emplacement cleared; what was built is gone.");
        }
/// <summary>
/// Replaces the slot with a new state carrying just slot and kind, so build progress and built
/// status go back to their defaults. Works must exist and the slot must be a valid index.
/// </summary>
internal static void SetSiegeEngine(SiegeState siege, int slot, SiegeEngineKind kind)
        {
siege.Works.Attackers[slot] = new SiegeEngineState
            {
                Slot = slot,
                Kind = kind,
            };
        }
/// <summary>
/// Counts and progress sums are taken before Advance and compared after it. The 1e-9 margin keeps
/// floating-point noise from counting as progress. Finished counts are floored at 0 because the
/// number of built engines can drop during a step. Elapsed is divided by 60 to give the hours
/// TrainSiegeEngineers expects.
/// </summary>
internal void AdvanceSiegeWorks(SiegeState siege, double elapsed)
        {
            if (siege.Works == null || elapsed <= 0)
            {
                return;
            }

            SiegeWorksState w = siege.Works;
            double finishedBuild = w.Attackers.Where(e => e.Kind != SiegeEngineKind.None).Sum(e => e.BuildProgress);
            double defenderFinished = w.Defenders.Sum(e => e.BuildProgress);
            int preAttacking = w.Attackers.Count(e => e.Kind != SiegeEngineKind.None && e.IsBuilt);
            int preDefenders = w.Defenders.Count(e => e.IsBuilt);
            bool wasWorking = w.Attackers.Any(e => e.Kind != SiegeEngineKind.None && !e.IsBuilt);
            // A defender engine counts as being worked on when it is unbuilt or at zero health or
            // below.
            bool defenderWorked = w.Defenders.Any(e => !e.IsBuilt || e.Health <= 0);
            SiegeWorksRules.Advance(w, elapsed, SiegeBuildRate(siege), SiegeDefenderBuildRate(siege));
            C.TrainSiegeEngineers(siege, elapsed / 60D
                , wasWorking && w.Attackers.Where(e => e.Kind != SiegeEngineKind.None).Sum(e => e.BuildProgress) > finishedBuild + 1e-9
                , Math.Max(0, w.Attackers.Count(e => e.Kind != SiegeEngineKind.None && e.IsBuilt) - preAttacking)
                , defenderWorked && w.Defenders.Sum(e => e.BuildProgress) > defenderFinished + 1e-9
                , Math.Max(0, w.Defenders.Count(e => e.IsBuilt) - preDefenders));
        }
/// <summary>
/// Runs only for sieges with works that are past Preparing and not in Assault or Ended. A slot is
/// refilled when it is empty or holds a built engine that no longer works. A queued, unbuilt engine
/// of any kind is left alone.
/// </summary>
internal void PlanAiSiegeWorks(SiegeState siege)
        {
            if (siege.Works == null || siege.Stage == SiegeStage.Preparing || siege.Stage == SiegeStage.Assault || siege.Stage == SiegeStage.Ended)
            {
                return;
            }

            // The AI builds slot 6 first with a battering ram. Only once that is built does it also fill
            // slots 0 and 1 with catapults.
            IEnumerable<int> order = siege.Works.Attackers[6].IsBuilt ? new[] { 6, 0, 1 } : new[] { 6 };
            foreach (int slot in order)
            {
                SiegeEngineState current = siege.Works.Attackers[slot];
                if (current.Kind == SiegeEngineKind.None || (current.IsBuilt && !current.IsOperational))
                {
                    SetSiegeEngine(siege, slot, slot == 6 ? SiegeEngineKind.BatteringRam : SiegeEngineKind.Catapult);
                    State.Touch();
                }
            }
        }
/// <summary>
/// The AI is ready once either wall is down, the ram in slot 6 is operational, or 3240 minutes
/// (54 hours) have passed since the siege started.
/// </summary>
internal bool AiSiegeWorksReady(SiegeState siege) => siege.Works == null || siege.Works.LeftWallHealth <= 0 || siege.Works.RightWallHealth <= 0 || siege.Works.Attackers[6].IsOperational || State.Clock.Minute - siege.StartedMinute >= 3240;
    }
}
