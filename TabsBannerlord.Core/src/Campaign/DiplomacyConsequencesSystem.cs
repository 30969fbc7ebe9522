/*
 * Reconciles the campaign in a single pass after enmity between clans changes. It first settles
 * the council, sieges and governors, then checks each active party, then workshops, and ends by
 * refreshing contracts, military parties and player time states. For each party it removes the
 * party from a settlement it may no longer enter and drops orders and raids that no longer fit the
 * new diplomacy. It also makes the party think again no later than now.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
	// Makes fiefs, armies, patrols and player-owned holdings respond immediately
	// when declared enmity changes; this system covers discrete war consequences.
	internal sealed class DiplomacyConsequencesSystem
	{
		private readonly Campaign C;
		internal DiplomacyConsequencesSystem(Campaign host) { C = host; }
		private CampaignState State { get { return C.State; } }

		public void OnDiplomacyChanged()
		{
			C.ReconcileCouncil();
			C.UpdateSieges(false);
			C.CleanupGovernors();
			foreach (Party party in State.ActiveParties.ToList())
			{
				// Reserved military parties and parties in an encounter are skipped entirely, so
				// their position, orders and raids stay as they are.
				if (C.MilitaryPartyReserved(party.Id) || !string.IsNullOrEmpty(party.EncounterId)) continue;
				Settlement localSettlement = State.Settlements.Get(party.CurrentSettlementId);
				if (party.State == PartyState.InSettlement && localSettlement != null && !C.CanEnter(party, localSettlement))
				{
					C.LeaveSettlementInternal(party);
					C.ClearOrder(party);
					party.WaitUntilMinute = 0L;
					if (party.Id == State.PlayerPartyId)
					{
						State.Player.WaitUntilMinute = 0L;
						C.Raise(CampaignEventKind.Warning, "War closes the gates of " + localSettlement.Name + ".", true, localSettlement.Id);
					}
				}
				// A Flee order's relevant party is its threat; for other orders it is the target.
				Party targetParty = State.Parties.Get(party.Order.Kind == OrderKind.Flee ? party.Order.ThreatId : party.Order.TargetId);
				Settlement targetSettlement = State.Settlements.Get(party.Order.TargetId);
				bool stale = targetParty == null || targetParty.State == PartyState.Destroyed || targetParty.State == PartyState.Disbanded;
				// Engage and Flee orders end when the other party is gone or no longer hostile.
				// GoToSettlement orders end when the settlement is missing or can no longer be
				// entered.
				if ((party.Order.Kind == OrderKind.Engage || party.Order.Kind == OrderKind.Flee) && (stale || !State.AreHostile(party, targetParty)) ||
					(party.Order.Kind == OrderKind.GoToSettlement && (targetSettlement == null || !C.CanEnter(party, targetSettlement))))
					C.ClearOrder(party);
				// An active raid's settlement takes precedence over a Raid order's target. An
				// empty string means there is no raid.
				string raidedSettlementId = party.ActiveRaid?.SettlementId ?? (party.Order.Kind == OrderKind.Raid ? party.Order.TargetId : "");
				if (!string.IsNullOrEmpty(raidedSettlementId))
				{
					Settlement raided = State.Settlements.Get(raidedSettlementId);
					if (raided == null || !State.AreHostile(State.Clans.Get(party.ClanId), State.Clans.Get(raided.OwnerClanId))) C.CancelRaid(party, "peace ended the raid", true);
				}
				// A think time later than now is pulled to now, while an earlier one is kept.
				party.NextThinkMinute = Math.Min(party.NextThinkMinute, State.Clock.Minute);
			}
			foreach (WorkshopState workshop in State.Workshops)
			{
				Settlement settlement = State.Settlements.Get(workshop.SettlementId);
				Clan owner = State.Clans.Get(workshop.OwnerClanId);
				Clan controller = settlement == null ? null : State.Clans.Get(settlement.OwnerClanId);
				// A change of settlement owner since the workshop's recorded owner also
				// invalidates it.
				bool valid = settlement != null && owner != null && controller != null && WorkshopTypes.Get(workshop.TypeId) != null && settlement.OwnerClanId == workshop.SettlementOwnerClanId && !State.AreHostile(owner, controller) && !C.IsSettlementBesieged(settlement);
				// Once valid again, a Suspended workshop returns to Ready or Paused according to
				// Enabled; other statuses are untouched.
				if (!valid) workshop.Status = "Suspended";
				else if (workshop.Status == "Suspended") workshop.Status = workshop.Enabled ? "Ready" : "Paused";
			}
			C.DailyContracts();
			C.ReconcileMilitaryParties();
			C.UpdatePlayerTimeStates(); State.Touch();
		}
	}
}
