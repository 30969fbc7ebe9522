/*
 * Strips a party of its trade cargo when another party takes it, moving what fits into the
 * captor's spare carrying weight and abandoning the rest. It then runs the host campaign's
 * equipment seizure and joins both reports into one string.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class CargoConsequencesSystem
    {
        private readonly global::TabsBannerlord.Core.Campaign.Campaign C;
        internal CargoConsequencesSystem(global::TabsBannerlord.Core.Campaign.Campaign host) { C = host; }
        private CampaignState State => C.State;

        // Seize whatever this party is carrying.
        public string SeizeCargo(Party source, Party captor)
        {
            // A missing source or a party capturing itself yields an empty report. A source with
            // no cargo goes straight to equipment seizure.
            if (source == null || ReferenceEquals(source, captor)) return "";
            if (source.Cargo == null || source.Cargo.Count == 0) return C.SeizeEquipment(source, captor);
            int taken = 0, abandoned = 0;
            bool captorActive = captor != null && captor.State != PartyState.Destroyed && captor.State != PartyState.Disbanded;
            // Goods are visited in ordinal Id order, so when room runs short the earliest Ids
            // claim it first, and the split comes out the same on every run.
            foreach (TradeGoodDef def in TradeGoods.All.OrderBy(x => x.Id, StringComparer.Ordinal))
            {
                int have = C.CargoCount(source, def.Id);
                if (have <= 0) continue;
                // Room is the count of whole units that fit in the captor's spare weight. With
                // capacity 100, weight 90 and unit weight 3, room is floor(10/3) = 3, so holding 5
                // gives 3 taken and 2 abandoned. A missing, destroyed or disbanded captor gets no
                // room, so nothing is taken.
                int room = captorActive
                    ? (int)Math.Max(0, Math.Floor((C.CargoCapacity(captor) - C.CargoWeight(captor)) / def.Weight))
                    : 0;
                int got = Math.Min(have, room);
                if (got > 0) { captor.Cargo[def.Id] = C.CargoCount(captor, def.Id) + got; }
                taken += got;
                abandoned += have - got;
            }
            source.Cargo.Clear();
            string text = source.Name + " lost its cargo: " + taken + " taken"
                          + (taken > 0 ? " by " + captor.Name : "")
                          + (abandoned > 0 ? ", " + abandoned + " abandoned" : "") + ".";
            State.AddLog(LogCategory.Economy, text, source.Id);
            string gear = C.SeizeEquipment(source, captor);
            return gear.Length == 0 ? text : text + " " + gear;
        }


    }

}
