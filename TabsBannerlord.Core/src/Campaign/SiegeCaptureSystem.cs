using System;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Applies the consequences of a successful besieger assault. The new owner
    /// is the besieging party's clan, resolved against live state.
    /// </summary>
    internal sealed class SiegeCaptureSystem
    {
        private readonly Campaign C; internal SiegeCaptureSystem(Campaign host) { C = host; }
        private CampaignState State => C.State;

        /// <summary>Success path: the settlement and its bound villages go to the
        /// besieger's clan, garrison and militia are cleared, non-hostile hero
        /// prisoners are released, an optional pillage is applied, the fief
        /// council is queued and the siege ends.</summary>
        internal void CaptureSiegeSettlement(SiegeState siege, BattleReport report)
        {
            // Only a live siege in its assault stage, with no garrison or militia party left, and
            // a committed encounter the attacker won by elimination, by the defenders' rout or by
            // surrender can lead to capture. Anything else returns without changing state.
            if (siege == null || !State.Sieges.Contains(siege)
                || siege.Stage != SiegeStage.Assault
                || !string.IsNullOrEmpty(siege.GarrisonPartyId)
                || !string.IsNullOrEmpty(siege.MilitiaPartyId)
                || report == null || !State.CommittedEncounters.Contains(report.EncounterId)
                || report.Winner != WinnerSide.Attacker
                || (report.EndKind != BattleEndKind.Victory && report.EndKind != BattleEndKind.Retreat
                    && report.EndKind != BattleEndKind.Surrender))
            {
                return;
            }
            var encounter = State.Encounters.Get(report.EncounterId);
            // The encounter must belong to this siege and must have been started by the besieger's
            // party, so a report from some other fight cannot hand over the settlement.
            if (encounter == null || encounter.SiegeId != siege.Id
                || encounter.Phase != EncounterPhase.Committed
                || encounter.InitiatorPartyId != siege.BesiegerPartyId)
            {
                return;
            }
            var settlement = State.Settlements.Get(siege.SettlementId);
            var besiegerParty = State.Parties.Get(siege.BesiegerPartyId);
            var besiegerClan = besiegerParty == null ? null : State.Clans.Get(besiegerParty.ClanId);
            // The settlement must still have the owner it had when the siege began, and the
            // besieger must be a surviving non-bandit clan with a normal party that still has
            // combatants. Otherwise the siege ends without a capture.
            if (settlement == null || settlement.OwnerClanId != siege.OwnerClanId
                || besiegerClan == null || besiegerClan.IsEliminated || besiegerClan.IsBandit
                || besiegerParty.State != PartyState.Active
                || C.PartyCombatants(besiegerParty) <= 0)
            {
                C.EndSiege(siege, "Nobody left alive could take the place.");
                return;
            }
            // Any defenders still in the garrison disperse under the new owner.
            if (settlement.Garrison.TotalTroops > 0)
            {
                report.Lines.Add(settlement.Garrison.TotalTroops
                    + " remaining defenders dispersed from " + settlement.Name + ".");
            }
            settlement.Garrison = new TroopRoster();
            settlement.Militia = 0;
            settlement.WoundedMilitia = 0;

            // The settlement itself plus its bound villages still held by the defending clan.
            // Villages that already have other owners stay with them. The settlement is always
            // first, so the count minus one is the number of villages.
            var village = State.Settlements
                .Where(s => s.Id == settlement.Id || (s.Type == SettlementType.Village
                                                      && s.BoundTo == settlement.Id
                                                      && s.OwnerClanId == siege.OwnerClanId))
                .ToList();
            // The capture is recorded before any ownership change, while the defending clan's
            // faction still reflects the pre-capture state.
            C.RecordWarCapture(State.FactionOf(besiegerClan),
                State.FactionOf(State.Clans.Get(siege.OwnerClanId)), settlement.Id);
            foreach (var member in village)
            {
                C.ChangeSettlementOwner(member, besiegerClan.Id);
                // The list is copied because releasing a hero can remove it from the prisoner list
                // being walked.
                foreach (var heroId in member.Prisoners.Heroes.ToList())
                {
                    var held = State.Heroes.Get(heroId);
                    var heldClan = held == null ? null : State.Clans.Get(held.ClanId);
                    if (heldClan != null && !State.AreHostile(besiegerClan, heldClan))
                    {
                        // Prisoners whose clan is not hostile to the captor go free.
                        OutcomeCommitter.ReleaseHero(C, held,
                            "liberated when " + member.Name + " changed hands");
                    }
                }
            }
            bool pillage = siege.CapturePolicy == SiegeCapturePolicy.Pillage;
            long taken = 0;
            if (pillage)
            {
                // Pillage takes a quarter of the market gold, capped at 300 and at the room left
                // before the clan's gold overflows; a negative market yields 0. Example: 2000 gold
                // gives min(300, 500) = 300 taken.
                taken = Math.Min(300, Math.Min(Math.Max(0, settlement.Market.Gold / 4),
                    long.MaxValue - besiegerClan.Gold));
                settlement.Market.Gold -= taken;
                if (taken > 0) C.State.Transact(besiegerClan, taken, LedgerAccount.Loot, "Pillaged " + settlement.Name, false);
                // A 15% cut each time, so repeated pillage shrinks prosperity toward zero without
                // going below it.
                settlement.Prosperity = Math.Max(0.0, settlement.Prosperity * 0.85);
            }
            // Pillage costs 30 loyalty and 20 security, occupation 10 and 5, both floored at zero.
            settlement.Loyalty = Math.Max(0.0, settlement.Loyalty - (pillage ? 30 : 10));
            settlement.Security = Math.Max(0.0, settlement.Security - (pillage ? 20 : 5));
            string line = besiegerClan.Name + " captured " + settlement.Name
                + (village.Count > 1 ? " and " + (village.Count - 1) + " bound villages" : "") + ".";
            report.Lines.Add(line);
            report.Lines.Add(pillage ? "Pillage transferred " + taken + " denars from the local market; prosperity, loyalty and security fell."
                                     : "Occupied. The market keeps its money and goods; loyalty and security fell.");
            // The council is queued before the siege ends, while the siege record is still
            // present.
            C.QueueCapturedFiefCouncil(siege, besiegerClan, settlement);
            C.CutScenesSystem.OnCapture(settlement, besiegerParty);
            C.EndSiege(siege, line);
            C.OnDiplomacyChanged();
            C.Raise(CampaignEventKind.Info, line, besiegerClan.Id == State.PlayerClanId, settlement.Id, besiegerClan.Id);
            State.Touch();
        }
    }
}
