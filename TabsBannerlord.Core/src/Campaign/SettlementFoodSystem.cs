namespace TabsBannerlord.Core.Campaign;

using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

internal sealed class SettlementFoodSystem
{
    private readonly Campaign C;

    internal SettlementFoodSystem(Campaign host) => C = host;

    private static string[] FoodGoods => Campaign.FoodGoods;
    private CampaignRules Rules => C.Rules;
    private CampaignState State => C.State;

    /// <summary>True for a good that counts as food.</summary>
    public static bool IsFoodGood(string goodId) =>
        TradeGoods.Get(goodId ?? "")?.Category == GoodCategory.Food;

    /// <summary>The stored fraction of a food unit, kept between 0 and 1.</summary>
    internal static double FoodPartOf(Settlement s)
    {
        // A NaN or infinite fraction reads as no fraction, so one bad save value cannot poison
        // every food total built on it.
        if (s == null || double.IsNaN(s.FoodPart) || double.IsInfinity(s.FoodPart)) return 0;
        return System.Math.Max(0, System.Math.Min(1, s.FoodPart));
    }

    /// <summary>How much food a settlement holds: the food goods in its
    /// market plus the stored fraction of a food unit. Food the market
    /// sells is food the settlement runs on.</summary>
    public double SettlementFood(Settlement s)
    {
        // Hideouts never hold food, even when they carry a market.
        if (s?.Market?.Stock == null || s.Type == SettlementType.Hideout) return 0;
        long total = 0;
        foreach (string id in FoodGoods) total += C.MarketStock(s, id);
        return total + FoodPartOf(s);
    }

    /// <summary>The settlement's food, by kind, for its panel.</summary>
    public string SettlementFoodBreakdown(Settlement s)
    {
        List<string> parts = FoodGoods.Where(g => C.MarketStock(s, g) > 0)
            .Select(g => C.MarketStock(s, g) + " " + TradeGoods.Get(g).Name).ToList();
        return parts.Count > 0 ? string.Join(", ", parts) : "no food goods";
    }

    /// <summary>The food a village puts on its table: its own produce when the
    /// produce is food, otherwise what the hearth eats: grain.
    /// Villages of hides or wool eat meat.</summary>
    public string VillageFoodGood(Settlement village)
    {
        string product = C.PrimaryVillageGood(village);
        if (IsFoodGood(product)) return product;
        // A village whose produce is not food eats meat when it makes hides or wool, grain
        // otherwise.
        return product == "good.hides" || product == "good.wool" ? "good.meat" : "good.grain";
    }

    /// <summary>The foods a fief's hearths eat, home foods first; each
    /// village puts its own produce on its own table.</summary>
    public List<string> HomeFoods(Settlement s)
    {
        var foods = new List<string>();
        if (s == null || s.Type == SettlementType.Hideout) return foods;
        if (s.Type == SettlementType.Village)
        {
            foods.Add(VillageFoodGood(s));
            return foods;
        }
        // Grain always leads a town or castle's home foods, and each bound village's food follows
        // once, in bound-village id order.
        foods.Add("good.grain");
        foreach (var v in C.BoundVillages(s))
        {
            string food = VillageFoodGood(v);
            if (!foods.Contains(food)) foods.Add(food);
        }
        return foods;
    }

    /// <summary>The food a settlement starts the game with: a town 450 units,
    /// a castle 200, a village 120.</summary>
    public static double OpeningFood(Settlement s)
    {
        if (s == null) return 0;
        if (s.Type == SettlementType.Town) return 450;
        if (s.Type == SettlementType.Castle) return 200;
        if (s.Type == SettlementType.Village) return 120;
        return 0;
    }

    /// <summary>Add food to a settlement, up to the most each food stock
    /// holds, and return how much took.</summary>
    internal double AddSettlementFood(Settlement s, string goodId, double amount)
    {
        if (s?.Market?.Stock == null || s.Type == SettlementType.Hideout || !(amount > 0) ||
            double.IsInfinity(amount) || !IsFoodGood(goodId)) return 0;
        double before = SettlementFood(s);
        double part = FoodPartOf(s);
        double total = part + amount;
        double whole = System.Math.Floor(total);
        // Whole units are capped at int range so that the later cast back into a stock entry
        // cannot overflow.
        long units = (long)System.Math.Min(whole, 2147483647);
        foreach (string id in FoodDestinations(s, goodId))
        {
            if (units <= 0) break;
            int stock = C.MarketStock(s, id);
            // Each food good holds at most 500 units; what one stock cannot hold spills into the
            // next destination.
            long take = System.Math.Min(units, System.Math.Max(0, 500 - stock));
            if (take > 0)
            {
                s.Market.Stock[id] = (int)(stock + take);
                units -= take;
            }
        }
        // When every destination is full, the leftover whole units are dropped and the old
        // fraction is kept if it was larger, so a full store never loses its fraction.
        s.FoodPart = units > 0 ? System.Math.Max(part, total - whole) : total - whole;
        C.State.Touch();
        // The return is measured as the change in total food, so food that did not fit is not
        // counted as taken.
        return System.Math.Max(0, SettlementFood(s) - before);
    }

    /// <summary>Food goods in the order they take food.</summary>
    internal List<string> FoodDestinations(Settlement s, string first)
    {
        var home = HomeFoods(s);
        var order = new List<string> { first };
        // After the named good, home foods come lowest stock first with ordinal id as the
        // tie-break, so equal stocks always fill in the same order.
        order.AddRange(home.Where(g => g != first).OrderBy(g => C.MarketStock(s, g)).ThenBy(g => g, System.StringComparer.Ordinal));
        // Foreign foods come last, in the same lowest-stock-first order.
        order.AddRange(FoodGoods.Where(g => g != first && !home.Contains(g)).OrderBy(g => C.MarketStock(s, g)).ThenBy(g => g, System.StringComparer.Ordinal));
        return order;
    }

    /// <summary>Share an amount of food evenly across several goods.</summary>
    internal double SpreadSettlementFood(Settlement s, IReadOnlyList<string> goods, double amount)
    {
        if (goods == null || goods.Count == 0 || !(amount > 0)) return 0;
        double added = 0;
        // Each good is offered an equal share; a share that does not fit is not passed on to the
        // others, so the sum can fall short of the amount.
        foreach (string id in goods) added += AddSettlementFood(s, id, amount / goods.Count);
        return added;
    }

    /// <summary>The cheapest food a settlement holds, and its price.</summary>
    internal string CheapestFood(Settlement s, out long price)
    {
        string food = null;
        price = 0;
        foreach (string id in FoodGoods)
        {
            int stock = C.MarketStock(s, id);
            if (stock <= 0) continue;
            long p = C.CommodityPrice(s, id, true, stock);
            // Strict less-than keeps the first good in FoodGoods order when prices tie.
            if (food == null || p < price) { food = id; price = p; }
        }
        return food;
    }

    /// <summary>Take up to an amount of food from a settlement, returning how
    /// much was taken and its value at the market. The food fraction is
    /// eaten first, then whole units of the cheapest food, the unused part
    /// of a unit kept as the fraction.</summary>
    internal double TakeSettlementFood(Settlement s, double amount, out long value)
    {
        value = 0;
        if (s?.Market?.Stock == null || s.Type == SettlementType.Hideout || !(amount > 0)) return 0;
        // Clamping to the food held means the loop below runs out of stock exactly rather than
        // overdrawing.
        amount = System.Math.Min(amount, SettlementFood(s));
        double part = FoodPartOf(s);
        double fromPart = System.Math.Min(part, amount);
        double remaining = amount - fromPart;
        part -= fromPart;
        // A whole unit is removed even when only part of it is needed. For example, a fraction of
        // 0.3 and a request of 1.5 eat the 0.3, then two units, leaving 0.8 as the new fraction.
        while (remaining > 1e-9)
        {
            string food = CheapestFood(s, out long price);
            if (food == null) break;
            s.Market.Stock[food] = C.MarketStock(s, food) - 1;
            // The market value saturates at long.MaxValue instead of wrapping.
            value = value > long.MaxValue - price ? long.MaxValue : value + price;
            double used = System.Math.Min(1, remaining);
            fromPart += used;
            remaining -= used;
            part += 1 - used;
        }
        s.FoodPart = System.Math.Max(0, System.Math.Min(1, part));
        C.State.Touch();
        return fromPart;
    }

    internal double TakeSettlementFood(Settlement s, double amount) => TakeSettlementFood(s, amount, out _);

    /// <summary>The price of a unit of food at a settlement: the cheapest unit
    /// it holds, so that what taking food costs is what it can pay.</summary>
    public double FoodPrice(Settlement s)
    {
        // With no settlement there is no market, so the rules' flat food price is used.
        if (s == null) return Rules.FoodPrice;
        return CheapestFood(s, out long price) != null
            ? price
            : C.CommodityPrice(s, "good.grain", true, 0);
    }

    /// <summary>Set a settlement's food to an amount, moved into its market as
    /// food: cleared, then added over its home foods.</summary>
    public void SetSettlementFood(Settlement s, double amount)
    {
        if (s?.Market?.Stock == null) return;
        foreach (string id in FoodGoods) s.Market.Stock.Remove(id);
        s.FoodPart = 0;
        s.FoodStock = 0;
        s.FoodInMarket = true;
        // All of the food goes in under the first home food, and what does not fit spills over the
        // other destinations.
        if (amount > 0) AddSettlementFood(s, HomeFoods(s).FirstOrDefault() ?? "good.grain", amount);
        C.State.Touch();
    }

    /// <summary>Move any settlement food not yet in a market into one.</summary>
    internal bool EnsureSettlementFood()
    {
        bool changed = false;
        foreach (var s in State.Settlements)
        {
            // Runs once per settlement: FoodInMarket marks food already moved, so later calls
            // leave its stock alone.
            if (s.FoodInMarket) continue;
            changed = true;
            s.FoodInMarket = true;
            // Old loose food that is negative, NaN or infinite counts as none.
            double held = double.IsNaN(s.FoodStock) || double.IsInfinity(s.FoodStock) ? 0 : System.Math.Max(0, s.FoodStock);
            s.FoodStock = 0;
            s.FoodPart = FoodPartOf(s);
            if (s.Type != SettlementType.Hideout && s.Market?.Stock != null)
            {
                var foods = HomeFoods(s);
                SpreadSettlementFood(s, foods, held);
                // Tops the settlement up to its opening food; when it already holds that much or
                // more, the amount is not positive and nothing is added.
                SpreadSettlementFood(s, foods, OpeningFood(s) - SettlementFood(s));
            }
        }
        return changed;
    }
}
