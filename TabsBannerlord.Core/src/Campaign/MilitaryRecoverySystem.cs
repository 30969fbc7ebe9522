/*
 * Finds active military party records whose party or captain is no longer valid, marks them Lost,
 * and winds the party down, then prunes old inactive records. ReconcileMilitaryParties walks each
 * active record and skips any whose party is engaged or tied to an open encounter. A party that
 * still exists goes to RecoverLeaderlessMilitaryParty, which hands troops and prisoners to an
 * owned home settlement before destroying the party; an already destroyed or disbanded party is
 * emptied in place instead. Every pass then calls TrimMilitaryPartyHistory, touches state only
 * when something changed, and reconciles the clan army.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.Battle;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class MilitaryRecoverySystem
    {
        /// <summary>
        /// Number of newest inactive records that TrimMilitaryPartyHistory always keeps; older ones
        /// are removed once nothing refers to their party.
        /// </summary>
        private const int MilitaryPartyHistoryLimit = 30;

        private readonly Campaign C;
        internal MilitaryRecoverySystem(Campaign host) { C = host; }

        CampaignState State => C.State;
        /// <summary>
        /// A party counts as reserved while it is engaged, or while any encounter that is neither
        /// committed nor cancelled names it as initiator or participant. Both reconciling and
        /// trimming leave reserved parties alone.
        /// </summary>
        internal bool MilitaryPartyReserved(string partyId)
        {
            var party = State.Parties.Get(partyId);
            return party?.State == PartyState.Engaged
                || State.Encounters.Any(e => e.Phase != EncounterPhase.Committed && e.Phase != EncounterPhase.Cancelled && (e.InitiatorPartyId == partyId || e.AllParties.Contains(partyId)));
        }

        public void ReconcileMilitaryParties()
        {
            var changed = false;
            // Loops over a snapshot, so the record collection can change during the pass without
            // breaking enumeration.
            foreach (var record in State.MilitaryParties.Where(x => x.IsActive).ToList())
            {
                if (MilitaryPartyReserved(record.PartyId))
                    continue;
                var party = State.Parties.Get(record.PartyId);
                var leader = State.Heroes.Get(record.LeaderHeroId);
                // A record stays untouched only if its lord party still belongs to the owner clan,
                // is led by the recorded hero, and is neither destroyed nor disbanded, and that
                // hero is active, in the same clan and present with the party. Failing any one of
                // these checks marks the record lost.
                if (party != null && party.Kind == PartyKind.Lord && party.ClanId == record.OwnerClanId
                    && party.LeaderHeroId == record.LeaderHeroId
                    && party.State != PartyState.Destroyed && party.State != PartyState.Disbanded
                    && leader != null && leader.State == HeroState.Active && leader.ClanId == record.OwnerClanId
                    && Campaign.IsPresentPartyHero(party, leader))
                    continue;
                // A party that still exists has lost its captain and is dissolved. A destroyed or
                // disbanded one is stripped in the branch below.
                if (party != null && party.State != PartyState.Destroyed && party.State != PartyState.Disbanded)
                {
                    RecoverLeaderlessMilitaryParty(party, record);
                }
                else if (party != null)
                {
                    party.Troops.Stacks.Clear();
                    // Active companions riding with the lost party are sheltered before the hero
                    // list is cleared. Other heroes are only dropped from the roster.
                    foreach (var heroId in party.Troops.Heroes.ToList())
                    {
                        var companion = State.Heroes.Get(heroId);
                        if (companion != null && companion.State == HeroState.Active
                            && companion.PartyId == party.Id
                            && companion.Occupation == HeroOccupation.Companion)
                            C.ShelterCompanion(companion, party.Position, "their military party was lost");
                    }
                    party.Troops.Heroes.Clear();
                    // Each held hero is released through OutcomeCommitter before the prisoner
                    // lists are cleared.
                    foreach (var heroId in party.Prisoners.Heroes.ToList())
                        OutcomeCommitter.ReleaseHero(C, State.Heroes.Get(heroId), "their military captors were lost");
                    party.Prisoners.Heroes.Clear();
                    party.Prisoners.Stacks.Clear();
                    party.Cargo?.Clear();
                    party.Equipment?.Clear();
                    party.Food = 0;
                    party.RoleAssignments?.Clear();
                    C.ClearOrder(party);
                }
                if (party != null)
                {
                    party.Gold = 0;
                    // Only a leader still tied to this party is detached: an active companion is
                    // sheltered, and anyone else just gets an empty party id. With no party object
                    // at all, an active leader pointing at the record's party is sheltered at the
                    // home settlement, else at the player party, else at the origin.
                    if (leader != null && leader.PartyId == party.Id)
                    {
                        if (leader.State == HeroState.Active && leader.Occupation == HeroOccupation.Companion)
                            C.ShelterCompanion(leader, party.Position, "their military party lost its captain");
                        else
                            leader.PartyId = "";
                    }
                }
                else if (leader != null && leader.State == HeroState.Active && leader.PartyId == record.PartyId)
                    C.ShelterCompanion(leader, State.Settlements.Get(record.HomeSettlementId)?.Position ?? State.PlayerParty?.Position ?? Common.Vec2.Zero, "their military party was lost");
                // The status is set whichever branch ran. The message names a leader who is still
                // captive.
                record.Status = "Lost";
                var message = (party?.Name ?? "Military party") + " was lost."
                    + (leader?.State == HeroState.Captive ? " " + leader.Name + " remains captive." : "");
                State.AddLog(LogCategory.Battle, message, record.PartyId, record.LeaderHeroId);
                // Every loss is logged, but only the player's own clan gets a raised warning.
                if (record.OwnerClanId == State.PlayerClanId)
                    C.Raise(CampaignEventKind.Warning, message, false, new[] { record.PartyId, record.LeaderHeroId });
                changed = true;
            }
            if (TrimMilitaryPartyHistory()) changed = true;
            if (changed) State.Touch();
            C.ReconcileClanArmy();
        }

        /// <summary>
        /// Settles a leaderless party that still exists. When the home settlement belongs to the
        /// record's clan and the party does too, each troop stack that fits joins the garrison and
        /// each fitting prisoner stack joins the home prisoners. Captive heroes held by this party
        /// move to the settlement. Stacks that do not fit are lost. Example: troops of 10 healthy +
        /// 2 wounded and 5 healthy, where only the first fits, give returned = 12 and lost = 5.
        /// </summary>
        internal void RecoverLeaderlessMilitaryParty(Party party, MilitaryPartyState record)
        {
            var home = State.Settlements.Get(record.HomeSettlementId);
            var ownHome = home != null && home.OwnerClanId == record.OwnerClanId && party.ClanId == record.OwnerClanId;
            long returned = 0;
            if (ownHome)
            {
                foreach (var stack in party.Troops.Stacks)
                {
                    if (!MilitaryRosterCanReceive(home.Garrison, stack)) continue;
                    home.Garrison.Add(stack.UnitId, stack.Healthy, stack.Wounded, stack.Xp);
                    returned += (long)stack.Healthy + stack.Wounded;
                }
                foreach (var stack in party.Prisoners.Stacks)
                {
                    if (!MilitaryRosterCanReceive(home.Prisoners, stack)) continue;
                    home.Prisoners.Add(stack.UnitId, stack.Healthy, stack.Wounded, stack.Xp);
                    // Find succeeds here because Add has just created or grown the stack. The
                    // earlier check kept the summed recruitment within the merged head count.
                    home.Prisoners.Find(stack.UnitId).PrisonerRecruitment += stack.PrisonerRecruitment;
                }
                foreach (var heroId in party.Prisoners.Heroes.ToList())
                {
                    var prisoner = State.Heroes.Get(heroId);
                    // Heroes who are not captive, or who are held by another captor, stay in the
                    // list.
                    if (prisoner?.State != HeroState.Captive || prisoner.CaptorPartyId != party.Id) continue;
                    if (!home.Prisoners.Heroes.Contains(heroId)) home.Prisoners.Heroes.Add(heroId);
                    prisoner.CaptorPartyId = "";
                    prisoner.CaptorSettlementId = home.Id;
                    party.Prisoners.Heroes.Remove(heroId);
                }
            }
            // Prisoner stacks are not counted here. Only troops that found no room are reported as
            // scattered.
            var lost = party.Troops.Stacks.Sum(s => (long)s.Healthy + s.Wounded) - returned;
            party.Troops.Stacks.Clear();
            party.Prisoners.Stacks.Clear();
            // home is read only when something was returned, which requires ownHome, so it is
            // non-null there.
            OutcomeCommitter.DestroyParty(C, party, returned > 0 ? "captain lost; " + returned + " troops returned to " + home.Name : "military captain lost");
            party.Gold = 0;
            if (lost > 0) State.AddLog(LogCategory.Battle, lost + " troops of " + party.Name + " scattered after losing their captain.", party.Id);
        }

        /// <summary>
        /// Accepts a merge only if the merged head count and xp both fit in an int, and the merged
        /// prisoner recruitment is finite, non-negative and no greater than the merged head count.
        /// Example: an existing 100 healthy with 40 recruitment plus 50 healthy with 20 gives 150
        /// and 60, which is accepted.
        /// </summary>
        internal static bool MilitaryRosterCanReceive(TroopRoster roster, TroopStack stack)
        {
            var current = roster.Find(stack.UnitId);
            var healthy = (long)(current?.Healthy ?? 0) + (current?.Wounded ?? 0) + stack.Healthy + stack.Wounded;
            var xp = (long)(current?.Xp ?? 0) + stack.Xp;
            var recruitment = (current?.PrisonerRecruitment ?? 0) + stack.PrisonerRecruitment;
            return healthy <= int.MaxValue && xp <= int.MaxValue
                && !double.IsNaN(recruitment) && !double.IsInfinity(recruitment) && recruitment >= 0
                && recruitment <= healthy;
        }

        /// <summary>
        /// Sorts inactive records newest first by start minute, then by id descending, and skips
        /// the newest 30. Each older record is dropped only if no clan army, reservation, encounter
        /// or hero still refers to its party. Returns whether anything was removed.
        /// </summary>
        public bool TrimMilitaryPartyHistory()
        {
            var changed = false;
            foreach (var record in State.MilitaryParties.Where(x => !x.IsActive)
                .OrderByDescending(x => x.StartedMinute).ThenByDescending(x => x.Id, StringComparer.Ordinal)
                .Skip(MilitaryPartyHistoryLimit).ToList())
            {
                if (C.ClanArmyContains(record.PartyId) || MilitaryPartyReserved(record.PartyId)
                    || State.Encounters.Any(e => e.InitiatorPartyId == record.PartyId || e.AllParties.Contains(record.PartyId))
                    || State.Heroes.Any(h => h.PartyId == record.PartyId || h.CaptorPartyId == record.PartyId))
                    continue;
                var party = State.Parties.Get(record.PartyId);
                if (party != null)
                {
                    // && binds tighter than ||, so the party is kept if it is not a lord, is
                    // neither destroyed nor disbanded, or still holds troops, prisoners, gold,
                    // food, cargo or equipment.
                    if (party.Kind != PartyKind.Lord || party.State != PartyState.Destroyed && party.State != PartyState.Disbanded
                        || !party.Troops.IsEmpty || !party.Prisoners.IsEmpty || party.Gold != 0 || party.Food != 0
                        || party.Cargo?.Count > 0 || party.Equipment?.Count > 0) continue;
                    State.Parties.Remove(party.Id);
                }
                // Runs whether or not a party object existed, so a record whose party is already
                // gone is still cleaned up.
                State.PlayerSightings.Remove(record.PartyId);
                State.MilitaryParties.Remove(record);
                changed = true;
            }
            return changed;
        }
    }
}
