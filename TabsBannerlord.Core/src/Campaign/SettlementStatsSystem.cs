/*
 * Works out each settlement's daily statistics from campaign state: which villages feed which
 * fief, food supply and consumption, prosperity, militia and wall strength. The food forecast is
 * the hub: the prosperity and militia forecasts read it, and DailySettlementStats hands it to
 * FeedSettlement to move food in and out of the market. DailySettlementStats runs at most once per
 * settlement per day, guarded by StatsDay. It builds the prosperity and militia forecasts before
 * any food moves, then feeds or starves towns and castles, then applies the changes. Stock,
 * prices, siege and raid status all come through the host campaign.
 */
namespace TabsBannerlord.Core.Campaign;

using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

internal sealed class SettlementStatsSystem
{
    /// <summary>
    /// Host campaign; every state read, rule and cross-system call in this class goes through it.
    /// </summary>
    private readonly Campaign C;

    internal SettlementStatsSystem(Campaign host) => C = host;

    private CampaignRules Rules => C.Rules;
    private CampaignState State => C.State;

    /// <summary>The villages bound to a fief, in stable (id) order.</summary>
    public IEnumerable<Settlement> BoundVillages(Settlement fief)
    {
        if (fief == null) return Enumerable.Empty<Settlement>();
        // Ordinal id order keeps forecast lines and village iteration identical from run to run,
        // whatever order the settlement collection holds.
        return State.Settlements.Where(v => v.Type == SettlementType.Village && v.BoundTo == fief.Id)
            .OrderBy(v => v.Id, System.StringComparer.Ordinal);
    }

    /// <summary>The town or castle a village is bound to, or null.</summary>
    public Settlement BoundFief(Settlement village)
    {
        if (village?.Type != SettlementType.Village || string.IsNullOrEmpty(village.BoundTo)) return null;
        var fief = State.Settlements.Get(village.BoundTo);
        // A bound id that names a missing settlement, a village or a hideout yields null, not a
        // fief.
        return fief != null && (fief.Type == SettlementType.Town || fief.Type == SettlementType.Castle) ? fief : null;
    }

    /// <summary>A hearth's industry by its size: prosperity over 500,
    /// kept between 0.2 and 3.</summary>
    public static double HearthFactor(Settlement village) =>
        village == null ? 0 : System.Math.Max(0.2, System.Math.Min(3, village.Prosperity / 500));

    public VillageProductDef VillageProduct(Settlement village) =>
        village?.Type == SettlementType.Village ? VillageProducts.Get(C.PrimaryVillageGood(village)) : null;

    /// <summary>What a village delivers daily to its fief: the product's
    /// food per day, at least 1, times the size of the hearth, times its
    /// raid recovery.</summary>
    public double VillageFoodToFief(Settlement village)
    {
        if (village?.Type != SettlementType.Village) return 0;
        // The product's rate is floored at 1 before scaling. For example, FoodPerDay 0.5 becomes
        // 1, prosperity 1000 gives a hearth factor of 2, and an output factor of 0.5 gives 1 unit
        // a day.
        return System.Math.Max(1, VillageProduct(village)?.FoodPerDay ?? 1)
            * HearthFactor(village) * C.VillageOutputFactor(village);
    }

    /// <summary>How much of the bound villages' fields are worked: the
    /// average of their output factors.</summary>
    public double FieldsWorked(Settlement fief)
    {
        var villages = BoundVillages(fief).ToList();
        // A fief with no villages counts its fields as fully worked.
        return villages.Count == 0 ? 1 : villages.Average(v => C.VillageOutputFactor(v));
    }

    /// <summary>True while a bound village reaches its unbesieged fief's
    /// food stock: one of its own and at peace with it.</summary>
    public bool VillageSuppliesFief(Settlement village, Settlement fief)
    {
        // A besieged fief gets nothing from any village, and neither does a fief whose owner clan
        // is hostile to the village's clan.
        if (village == null || fief == null || village.BoundTo != fief.Id || C.IsSettlementBesieged(fief)) return false;
        var a = State.Clans.Get(village.OwnerClanId);
        var b = State.Clans.Get(fief.OwnerClanId);
        return !State.AreHostile(a, b);
    }

    /// <summary>The food a settlement keeps: a town has granaries, a castle
    /// a fixed side store, a village is its hearths' own larder.</summary>
    public double FoodCapacity(Settlement s)
    {
        if (s == null) return 0;
        // Granary level is clamped to 0..3, so a town holds 600 to 960.
        if (s.Type == SettlementType.Town) return 600 + 120 * System.Math.Max(0, System.Math.Min(3, s.Management?.GranaryLevel ?? 0));
        if (s.Type == SettlementType.Castle) return 300;
        if (s.Type == SettlementType.Village) return 200;
        return 0;
    }

    /// <summary>The people's food a settlement eats a day at no hardship: a
    /// town 3x its prosperity over 900, a castle 1, a village 0.</summary>
    public double CivilianFoodBase(Settlement s)
    {
        if (s == null) return 0;
        if (s.Type == SettlementType.Town)
            return 3 * System.Math.Max(0, s.Prosperity) / 900.0;
        if (s.Type == SettlementType.Castle) return 1;
        return 0;
    }

    public double SettlementCivilianFood(Settlement s) =>
        C.SettlementFoodConsumption(s, CivilianFoodBase(s));

    /// <summary>How many mouths a settlement's soldiers and militia feed.</summary>
    public double SettlementMouths(Settlement s)
    {
        if (s == null) return 0;
        // Militia and wounded militia each count as one mouth. A garrison stack counts by its
        // unit's FoodUse, or 1 when the unit has no definition. The long casts keep the militia
        // sum from overflowing int.
        return (long)s.Militia + (long)s.WoundedMilitia + s.Garrison.Stacks.Sum(st => st.Total * (C.UnitDef(st.UnitId)?.FoodUse ?? 1));
    }

    public double SoldierFood(Settlement s) => SettlementMouths(s) * Rules.FoodPerTroopPerDay * 0.6;

    /// <summary>The food a settlement is owed a day: its minimum upkeep, and
    /// at least 1 unit before hardship is added, with everyone's rations.</summary>
    public double SettlementFoodNeed(Settlement s) =>
        C.SettlementFoodConsumption(s, System.Math.Max(1, CivilianFoodBase(s) + SoldierFood(s)));

    public FoodForecast SettlementFoodForecast(Settlement s)
    {
        var f = new FoodForecast();
        // Only towns and castles get a forecast; anything else returns an empty one.
        if (s == null || (s.Type != SettlementType.Town && s.Type != SettlementType.Castle)) return f;
        f.Stock = C.SettlementFood(s);
        f.Capacity = FoodCapacity(s);
        f.Besieged = C.IsSettlementBesieged(s);
        if (!f.Besieged)
        {
            double fieldsWorked = FieldsWorked(s);
            double fieldsPer = s.Type == SettlementType.Town ? 4 : 2;
            // A town's own fields give 4 grain and a castle's 2, scaled by how much of the bound
            // villages' land is worked. The label notes raids when the average falls below 0.999.
            double fields = fieldsPer * fieldsWorked;
            f.Sources.Add(new FoodSource
            {
                Label = (s.Type == SettlementType.Town ? "Town fields" : "Castle lands")
                    + (fieldsWorked < 0.999 ? " (raided villages)" : ""),
                GoodId = "good.grain",
                Amount = fields
            });
            foreach (var v in BoundVillages(s)) if (VillageSuppliesFief(v, s))
                f.Sources.Add(new FoodSource
                {
                    Label = v.Name,
                    GoodId = C.VillageFoodGood(v),
                    Amount = VillageFoodToFief(v)
                });
            // Each source becomes a forecast line, and the sources add up to the total supply.
            foreach (var source in f.Sources) { f.Add(source.Label, source.Amount); f.Supply += source.Amount; }
        }
        else f.Lines.Add(new StatLine { Label = "Under siege: no supplies reach the stores", Value = 0 });

        double civ = CivilianFoodBase(s);
        double soldiers = SoldierFood(s);
        // Base need is floored at 1 before it passes through SettlementFoodConsumption. Civilian
        // consumption is the civilians' proportional share of the result. For example, civ 2 and
        // soldiers 3 give approx 5; if consumption is 4, the civilian share is 4*2/5 = 1.6 and the
        // Granary line shows +1.
        double approx = System.Math.Max(1, civ + soldiers);
        f.Consumption = C.SettlementFoodConsumption(s, approx);
        f.CivilianConsumption = f.Consumption * civ / approx;
        f.Add(s.Type == SettlementType.Town ? "Townsfolk" : "Castle household", -civ);
        f.Add("Garrison and militia", -soldiers);
        // This line is nonzero only when the floor of 1 raised the need.
        f.Add("Minimum upkeep", -(approx - civ - soldiers));
        f.Add("Granary", approx - f.Consumption);

        // A surplus is capped at the free room, and SupplyStored drops by the overflow. For
        // example, capacity 600, stock 590, supply 30 and consumption 10 give a change of 20
        // against room of 10, so "Stores full" shows -10, SupplyStored is 20 and the change is 10.
        double change = f.Supply - f.Consumption;
        f.SupplyStored = f.Supply;
        if (change > 0)
        {
            double room = System.Math.Max(0, f.Capacity - f.Stock);
            if (change > room) { f.Add("Stores full", room - change); f.SupplyStored -= change - room; change = room; }
        }
        // A deficit can never take more than the current stock.
        f.Change = System.Math.Max(-f.Stock, change);
        return f;
    }

    public StatForecast SettlementProsperityForecast(Settlement s)
    {
        if (s != null && s.Type == SettlementType.Village) return VillageHearthForecast(s);
        var f = new StatForecast { Current = s?.Prosperity ?? 0 };
        if (s == null || (s.Type != SettlementType.Town && s.Type != SettlementType.Castle)) return f;
        // Castles feel every town-scale effect at half weight.
        double weight = s.Type == SettlementType.Castle ? 0.5 : 1;
        var food = SettlementFoodForecast(s);
        // Outside starvation, half the net food balance counts, clamped to +1 and -2. For example,
        // a net of -6 gives -3, clamped to -2 times the weight.
        if (food.Starving) f.Add("Starvation", -10 * weight);
        else f.Add(food.Supply - food.Consumption >= 0 ? "Food surplus" : "Shrinking food stores",
            weight * (food.Supply - food.Consumption >= 0 ? System.Math.Min(1, (food.Supply - food.Consumption) / 2) : System.Math.Max(-2, (food.Supply - food.Consumption) / 2)));
        f.Add("Security", weight * (s.Security - 50) / 50);
        double tradeBonus = 0;
        foreach (var v in BoundVillages(s))
        {
            // Each village adds at most one line. Being raided costs the full 2, raid damage
            // (clamped 0..100) costs in proportion, and an undamaged non-food village that
            // supplies the fief adds 0.25 to trade.
            int damage = System.Math.Max(0, System.Math.Min(100, v.VillageRecovery?.Damage ?? 0));
            if (C.IsVillageBeingRaided(v)) f.Add(v.Name + " is being raided", -2 * weight);
            else if (damage > 0) f.Add(v.Name + " is recovering from a raid", -2 * weight * damage / 100.0);
            else if (VillageProduct(v)?.FoodVillage != true && VillageSuppliesFief(v, s)) tradeBonus += 0.25 * weight;
        }
        f.Add("Trade with villages", tradeBonus);
        if (food.Besieged) f.Add("Under siege", -2 * weight);
        C.AddLawProsperity(f, s);
        C.AddPactProsperity(f, s);
        f.Add("Hardship (" + Campaign.HardshipTier(s.Management?.Hardship ?? 0).ToLowerInvariant() + ")", C.HardshipProsperity(s));
        f.Add("Perks", C.SettlementPerk(s, PerkEffect.Prosperity));
        // The forecast is bounded to the range passed here, 100 to 10,000 for towns and castles.
        f.Bound(100, 10000);
        return f;
    }

    /// <summary>A village's hearth, decided by its own state, 100 to 2,000.</summary>
    public StatForecast VillageHearthForecast(Settlement village)
    {
        var f = new StatForecast { Current = village?.Prosperity ?? 0 };
        // A village under raid gets no prosperity change at all.
        if (village?.Type != SettlementType.Village || C.IsVillageBeingRaided(village)) return f;
        if ((village.VillageRecovery?.Damage ?? 0) > 0) f.Add("Recovering from a raid", -0.5);
        else
        {
            f.Add("Growth", 0.5);
            f.Add("Security", (village.Security - 50) / 100);
            C.AddLawProsperity(f, village);
            f.Add("Perks", C.SettlementPerk(village, PerkEffect.Prosperity));
        }
        f.Bound(100, 2000);
        return f;
    }

    /// <summary>The militia a settlement aims for: its prosperity over 10 for
    /// a town, 9 for a castle, 40 for a village.</summary>
    public double MilitiaTarget(Settlement s)
    {
        if (s == null) return 0;
        double divisor = s.Type == SettlementType.Town ? 10 : s.Type == SettlementType.Castle ? 9 : s.Type == SettlementType.Village ? 40 : 0;
        double tradition = s.Type == SettlementType.Village ? 1 : Campaign.MilitiaTradition(s.Id);
        // For example, a town with prosperity 2000 aims for 200, times its militia tradition and
        // law factor; a hideout's divisor of 0 gives 0.
        return divisor > 0 ? System.Math.Max(0, s.Prosperity) / divisor * tradition * C.LawMilitiaFactor(s) : 0;
    }

    public StatForecast SettlementMilitiaForecast(Settlement s)
    {
        var f = new StatForecast { Current = s?.Militia ?? 0 };
        if (s == null || s.Type == SettlementType.Hideout) return f;
        // A starving town or castle that is not besieged loses max(1, militia/20) with integer
        // division, so 45 militia lose 2. It gains no volunteers.
        if (s.Type != SettlementType.Village && SettlementFoodForecast(s).Starving && !C.IsSettlementBesieged(s))
        {
            if (s.Militia > 0) f.Add("Hunger", -System.Math.Max(1, s.Militia / 20));
            return f;
        }
        var fief = BoundFief(s);
        // A siege, a raid or a siege on the bound fief freezes militia.
        if (C.IsSettlementBesieged(s) || C.IsVillageBeingRaided(s) || (fief != null && C.IsSettlementBesieged(fief))) return f;
        long have = (long)s.Militia + s.WoundedMilitia;
        double target = MilitiaTarget(s);
        // Within 1 of the target nothing changes. Below it, target 100 with 50 in hand gives
        // 1+floor(49/20) = 3 recruits. Above it, wounded militia count toward the total but only
        // healthy militia are removed.
        if (have + (long)1 <= target) f.Add("Volunteers", 1 + System.Math.Floor((target - have - 1) / 20));
        else if (have > target + 1 && s.Militia > 0)
            f.Add("Too many for the settlement's size", -System.Math.Min((double)s.Militia, 1 + System.Math.Floor((have - target - 1) / 20)));
        if (have + (long)1 <= target) f.Add("Perks", C.SettlementPerk(s, PerkEffect.Militia));
        return f;
    }

    /// <summary>How many wall sections a fortified settlement has: one to
    /// three for a town or castle, none otherwise.</summary>
    public int WallLevel(Settlement s) =>
        s != null && (s.Type == SettlementType.Town || s.Type == SettlementType.Castle)
            ? System.Math.Max(1, System.Math.Min(3, s.WallLevel)) : 0;

    /// <summary>The wall's full health for the wall level the besieged
    /// settlement keeps.</summary>
    public double SiegeWallMaxHealth(SiegeState siege) =>
        SiegeWorksRules.WallMaxHealthFor(WallLevel(State.Settlements.Get(siege?.SettlementId ?? "")));

    public void DailySettlementStats()
    {
        bool changed = false;
        foreach (var s in State.Settlements)
        {
            // StatsDay is set before the assault check, so a settlement under assault still uses
            // up its day with no change.
            if (s.Type == SettlementType.Hideout || s.StatsDay >= State.Clock.Day) continue;
            s.StatsDay = State.Clock.Day;
            changed = true;
            if (C.SiegeForSettlement(s.Id)?.Stage == SiegeStage.Assault) continue;
            // Both forecasts are built from the stock as it stood before this day's feeding.
            var growth = SettlementProsperityForecast(s);
            var militiaGrowth = SettlementMilitiaForecast(s);
            if (s.Type == SettlementType.Town || s.Type == SettlementType.Castle)
            {
                var food = SettlementFoodForecast(s);
                // A besieged fief neither eats nor changes its StarvingDays here.
                if (!food.Besieged)
                {
                    FeedSettlement(s, food);
                    if (food.Starving) Starve(s);
                    else s.StarvingDays = 0;
                }
            }
            s.Prosperity += growth.Change;
            // Rounded militia change, clamped so that militia plus wounded militia still fits in
            // an int.
            s.Militia = (int)System.Math.Max(0, System.Math.Min(2147483647L - s.WoundedMilitia, s.Militia + (long)System.Math.Round(militiaGrowth.Change)));
        }
        if (changed) State.Touch();
    }

    internal void FeedSettlement(Settlement s, FoodForecast food)
    {
        // Each source is scaled by the share of supply that fits in the stores. For example,
        // supply 30 with 20 stored adds two thirds of each source.
        double supplyFactor = food.Supply > 1e-9 ? System.Math.Max(0, System.Math.Min(1, food.SupplyStored / food.Supply)) : 0;
        foreach (var source in food.Sources) C.AddSettlementFood(s, source.GoodId, source.Amount * supplyFactor);
        // Civilian food is taken first and its market value is kept. Soldiers' food is taken after
        // it without a value.
        C.TakeSettlementFood(s, food.CivilianConsumption, out long civilian);
        C.TakeSettlementFood(s, food.Consumption - food.CivilianConsumption);
        var market = s.Market;
        // Civilian purchases refill a town market's gold only up to 5000; at 4900 gold, a value of
        // 300 adds 100.
        if (s.Type == SettlementType.Town && civilian > 0 && market != null && market.Gold < 5000L)
            market.Gold += System.Math.Min(civilian, 5000L - market.Gold);
    }

    internal void Starve(Settlement s)
    {
        // The counter saturates instead of overflowing.
        if (s.StarvingDays < int.MaxValue) s.StarvingDays++;
        // Loops over a copied list of the stacks while wounding. Each stack with healthy troops
        // has max(1, healthy/20) wounded, so 50 healthy lose 2.
        foreach (var st in s.Garrison.Stacks.ToList())
            if (st.Healthy > 0) s.Garrison.Wound(st.UnitId, System.Math.Max(1, st.Healthy / 20));
        s.Security = System.Math.Max(0, s.Security - 1);
        // The warning log and the player notice fire only on the first day of starvation.
        if (s.StarvingDays == 1)
        {
            State.AddLog(LogCategory.Warning, s.Name + " has run out of food; its people go hungry.", s.Id);
            if (s.OwnerClanId == State.PlayerClanId)
                C.Raise(CampaignEventKind.Info, s.Name + " has run out of food.", false, new[] { s.Id });
        }
    }
}
