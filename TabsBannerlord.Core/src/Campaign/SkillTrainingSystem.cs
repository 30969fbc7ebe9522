/*
 * Grants skill experience: engineering to player-clan engineers on either side of a siege, and
 * diplomacy to the player hero. TrainSiegeEngineers receives progress flags and finished-engine
 * counts from AdvanceSiegeWorks and pays 5 XP per hour of progress plus 40 per finished engine.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>Skill experience gained from using supported features, and the siege
    /// engineer's crew training. Extracted from <see cref="Campaign" />
    /// behind a host reference.</summary>
    internal sealed class SkillTrainingSystem
    {
        /// <summary>
        /// Host campaign that owns the state and the experience-granting helpers.
        /// </summary>
        private readonly Campaign C;

        internal SkillTrainingSystem(Campaign host)
        {
            C = host;
        }

        private CampaignState State => C.State;
/// <summary>
/// Highest-engineering hero in the party who can fight, belongs to the party's clan and is present.
/// Ties go to the lowest id by ordinal order so the choice is repeatable; returns null when nobody
/// qualifies.
/// </summary>
internal Hero PartyEngineer(Party party)
        {
            if (party == null) return null;
            return party.Troops.Heroes.Select(State.Heroes.Get).Where(h => h != null && h.CanFight && h.ClanId == party.ClanId && Campaign.IsPresentPartyHero(party, h)).OrderByDescending(h => h.Skill("engineering")).ThenBy(h => h.Id, StringComparer.Ordinal).FirstOrDefault();
        }

/// <summary>
/// Example: half an hour with progress plus one finished engine gives 0.5*5 + 40 = 42.5 XP.
/// Attacker XP goes only to a player-clan besieger's Engineer role holder.
/// </summary>
internal void TrainSiegeEngineers(SiegeState siege, double hours, bool attackersBuilt, int attackersFinished, bool defendersBuilt, int defendersFinished)
        {
            if (hours <= 0)
            {
                return;
            }

            if (attackersBuilt || attackersFinished > 0)
            {
                Party attackers = State.Parties.Get(siege.BesiegerPartyId);
                if (attackers != null && attackers.ClanId == State.PlayerClanId)
                {
                    C.GrantSkillExperience(C.RoleHolder(attackers, PartyRole.Engineer), "engineering", (attackersBuilt ? hours * 5D : 0) + attackersFinished * 40D, true);
                }
            }

            if (defendersBuilt || defendersFinished > 0)
            {
                Settlement settlement = State.Settlements.Get(siege.SettlementId);
                // Returning here skips only the defender award; any attacker XP has already been
                // granted.
                if (settlement == null) return;
                Hero engineer = C.SiegeResidentDefenders(settlement).Where(p => p.ClanId == State.PlayerClanId).Select(p => C.RoleHolder(p, PartyRole.Engineer)).Where(h => h != null).OrderByDescending(h => h.Skill("engineering")).ThenBy(h => h.Id, StringComparer.Ordinal).FirstOrDefault();
                Hero governor = C.SettlementGovernor(settlement);
                // The governor takes the award only when strictly more skilled, so on a tie the
                // party engineer keeps it.
                if (governor != null && governor.ClanId == State.PlayerClanId && governor.CanFight && C.IsStationedGovernor(settlement, governor) && (engineer == null || governor.Skill("engineering") > engineer.Skill("engineering")))
                {
                    engineer = governor;
                }

                if (engineer != null)
                {
                    C.GrantSkillExperience(engineer, "engineering", (defendersBuilt ? hours * 5D : 0) + defendersFinished * 40D, true);
                }
            }
        }
internal void TrainDiplomacy(double xp) => C.GrantSkillExperience(State.PlayerHero, "diplomacy", xp, true);
/// <summary>
/// 2 XP per troop, capped at 40, with negative counts treated as 0: 15 troops give 30 XP and 25
/// troops give 40.
/// </summary>
internal void TrainDiplomacyForRansom(long troops) => TrainDiplomacy(Math.Min(40D, Math.Max(0, troops) * 2D));
    }
}
