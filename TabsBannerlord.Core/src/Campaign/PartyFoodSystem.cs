using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    // Split out of the monolith. Only the player's party eats food goods from its cargo.
    internal sealed class PartyFoodSystem
    {
        private readonly Campaign C;
        internal PartyFoodSystem(Campaign host) { C = host; }
        private CampaignState State => C.State;

        public bool EatsCargoFood(Party p) =>
            p != null && p.Id == State.PlayerPartyId;

        // Food held for active Deliver Cargo contracts stays out of the provision pool.
        public int CargoHeldForContracts(string goodId) =>
            State.Contracts == null ? 0
                : State.Contracts.Where(c => c.Status == ContractStatus.Active && Campaign.IsCargoContract(c) && c.GoodId == goodId).Sum(c => Math.Max(0, c.Quantity));

        // Cargo food a party may actually eat: the food good it carries minus whatever is reserved for Deliver Cargo contracts.
        public int EdibleCargoCount(Party p, string goodId)
        {
            if (!EatsCargoFood(p)) return 0;
            TradeGoodDef g = TradeGoods.Get(goodId ?? "");
            if (g == null || g.Category != GoodCategory.Food) return 0;
            return Math.Max(0, C.CargoCount(p, goodId) - CargoHeldForContracts(goodId));
        }

        // Edible food goods a party carries (cheapest first): the stock that topping up the provisions draws on.
        public List<KeyValuePair<TradeGoodDef, int>> EdibleCargo(Party p)
        {
            var list = new List<KeyValuePair<TradeGoodDef, int>>();
            if (!EatsCargoFood(p)) return list;
            foreach (TradeGoodDef g in TradeGoods.All.Where(g => g.Category == GoodCategory.Food)
                                                      .OrderBy(g => g.BasePrice).ThenBy(g => g.Id, StringComparer.Ordinal))
            {
                int avail = EdibleCargoCount(p, g.Id);
                if (avail > 0) list.Add(new KeyValuePair<TradeGoodDef, int>(g, avail));
            }
            return list;
        }
        public int EdibleCargoTotal(Party p) => EdibleCargo(p).Sum(pair => pair.Value);

        // "Provisions" = the party's stored food, never negative or non-finite.
        public static double Provisions(Party p) => p == null || double.IsNaN(p.Food) || double.IsInfinity(p.Food) ? 0 : Math.Max(0, p.Food);
        // What a party can still eat: provisions plus edible cargo.
        public double FoodSupply(Party p) => Provisions(p) + EdibleCargoTotal(p);

        // Take food for a party's eating. Other parties draw provisions only. The player's party draws from cargo food once
        // provisions are exhausted (cheapest edible first, whole units); the uneaten part of the last unit goes back into
        // provisions. Returns the amount actually covered.
        internal double TakeFood(Party p, double amount)
        {
            // A zero, negative or NaN amount takes nothing; the negated comparison is what rejects
            // NaN.
            if (p == null || !(amount > 0)) return 0;
            // Parties other than the player's subtract the full amount from Food, with no floor at
            // zero, and report it as covered.
            if (!EatsCargoFood(p)) { p.Food -= amount; return amount; }

            double had = Provisions(p);
            // The 1e-9 tolerance keeps float noise from sending a nearly exact match into the
            // cargo path.
            if (had + 1e-9 >= amount) { p.Food = Math.Max(0, had - amount); return amount; }

            double paid = had;
            double shortfall = amount - had;
            p.Food = 0;
            foreach (KeyValuePair<TradeGoodDef, int> pair in EdibleCargo(p))
            {
                // Whole units are taken: a shortfall of 2.3 takes 3 units of the cheapest good,
                // and the 1e-9 keeps an exact 2.0 from rounding up to 3.
                int take = Math.Min(pair.Value, (int)Math.Ceiling(shortfall - 1e-9));
                if (take <= 0) break;
                // The count is read again here because EdibleCargo reports only the edible amount,
                // while the units are removed from the full cargo stack.
                int left = C.CargoCount(p, pair.Key.Id) - take;
                if (left <= 0) p.Cargo.Remove(pair.Key.Id);
                else p.Cargo[pair.Key.Id] = left;
                double used = Math.Min(shortfall, take);
                paid += used;
                shortfall -= used;
                // With a shortfall of 2.3 and 3 units taken, 0.7 goes back into provisions.
                p.Food += take - used; // the uneaten part of the last unit
                if (shortfall <= 1e-9) break;
            }
            // This is reached only when cargo was drawn on; the provisions-only path above returns
            // before it.
            State.Touch();
            return paid;
        }

        public string FoodSupplyBreakdown(Party p)
        {
            if (p == null) return "";
            double provisions = Provisions(p);
            if (!EatsCargoFood(p)) return provisions.ToString("0.#") + " provisions.";
            var cargo = EdibleCargo(p);
            string carryText = cargo.Count == 0 ? "no food goods in cargo" : cargo.Sum(pair => pair.Value) + " food goods in cargo (" +
                string.Join(", ", cargo.Select(pair => pair.Value + " " + pair.Key.Name)) + ")";
            // For each food good carried, shows the lower of what is held and what contracts
            // reserve, so the listed amount never exceeds the cargo.
            var held = TradeGoods.All.Where(g0 => g0.Category == GoodCategory.Food && C.CargoCount(p, g0.Id) > 0 && CargoHeldForContracts(g0.Id) > 0)
                .Select(g0 => Math.Min(C.CargoCount(p, g0.Id), CargoHeldForContracts(g0.Id)) + " " + g0.Name).ToList();
            return provisions.ToString("0.#") + " provisions (food carried apart from goods: what you set out with or took in raids) + " + carryText +
                ". Provisions are eaten first, then the cheapest food goods" + (held.Count > 0 ? "; " + string.Join(", ", held) + " kept for your delivery contracts." : ".");
        }
    }
}
