/*
 * Computes a mercenary retainer forecast for the player clan and transfers settlement ownership,
 * both working on the CampaignState reached through the host Campaign. The forecast is zero unless
 * an initialized mercenary contract with the player's current kingdom is still running and paid by
 * another clan's ruler. An ownership change is checked first, then cancels raids, releases the
 * governor, resyncs management and the notable, and marks the state changed.
 */
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Settlement ownership and retainer finance.
    /// </summary>
    internal sealed class AllegianceSystem
    {
        private readonly Campaign C;
        internal AllegianceSystem(Campaign host) { C = host; }
        private CampaignState State { get { return C.State; } }

        public double ServiceRetainerForecast()
        {
            var service = State.ClanService; var player = State.PlayerClan;
            if (service == null || !service.Initialized || service.Kind != ClanServiceKind.Mercenary ||
                player == null || player.IsEliminated || player.KingdomId != service.KingdomId ||
                State.Clock.Day >= service.EndsDay) return 0;
            var employer = C.ServiceRuler(service.KingdomId);
            if (employer == null || employer.Id == player.Id) return 0;
            // Capped at 50, at the employer's gold floored at zero, and at the room left in the
            // player's gold so that adding it cannot overflow; employer gold 30 gives 30, and
            // negative gold gives 0.
            return System.Math.Min(50L,
                System.Math.Min(System.Math.Max(0L, employer.Gold), long.MaxValue - player.Gold));
        }

        public void ChangeSettlementOwner(Settlement settlement, string ownerClanId)
        {
            var owner = State.Clans.Get(ownerClanId);
            // The reference comparison rejects a settlement object that is not the very instance
            // registered in state.
            if (settlement == null || State.Settlements.Get(settlement.Id) != settlement ||
                settlement.Type == SettlementType.Hideout || owner == null || owner.IsBandit || owner.IsEliminated)
                throw new System.InvalidOperationException("Invalid settlement ownership transfer.");
            // Re-assigning the current owner is a no-op: no raids cancelled and no state touch.
            if (settlement.OwnerClanId == ownerClanId) return;
            settlement.OwnerClanId = ownerClanId;
            // Raids under way on the settlement or ordered against it are cancelled.
            foreach (var raider in State.Parties.Where(p => p.ActiveRaid?.SettlementId == settlement.Id ||
                p.Order.Kind == OrderKind.Raid && p.Order.TargetId == settlement.Id).ToList())
                C.CancelRaid(raider, "the village changed hands", true);
            C.ReleaseSettlementGovernor(settlement, "their holding changed hands");
            C.SyncSettlementManagementOwner(settlement);
            var notable = C.SettlementNotable(settlement.Id);
            if (notable != null) notable.OwnerClanId = ownerClanId;
            State.Touch();
        }

        public void OnPlayerAllegianceChanged() { C.OnDiplomacyChanged(); }
    }
}
