/*
 * Keeps cargo for each party, and stock and gold for each settlement's market. It prices goods
 * from current stock and runs buying, selling, discarding and a once-a-day production and
 * consumption pass. EnsureEconomyFields fills in missing containers and seeds first-time market
 * stock before DailyMarkets advances markets by clock day. Player trades first pass a quote step
 * (QuoteTrade, QuoteShoppingList) that checks access, counts, stock, weight and gold, then
 * TradeGoods changes cargo, market stock, market gold and the clan ledger together. A per-good
 * cost basis in PlayerCargoCosts lets sales compute profit, and villager parties carry goods
 * between their home village and its bound settlement.
 */
namespace TabsBannerlord.Core.Campaign;

using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using static Campaign;

// Economy: cargo management, market trading and village supply. Reads campaign state through the Campaign it belongs to.
internal sealed class EconomySystem
{
    /// <summary>
    /// Owning campaign; every state read goes through it, and State re-reads C.State on each access
    /// rather than caching it.
    /// </summary>
    private readonly Campaign C;

    internal EconomySystem(Campaign host) => C = host;

    private CampaignState State => C.State;

    public void EnsureEconomyFields()
    {
        // Set only when something was actually created or stocked, so State.Touch runs only on a
        // real change and repeat calls leave state untouched.
        var changed = false;
        foreach (Party p in State.Parties)
            if (p.Cargo == null) { p.Cargo = new(StringComparer.Ordinal); changed = true; }
        foreach (Settlement s in State.Settlements)
        {
            if (s.Market == null) { s.Market = new(); changed = true; }
            if (s.Market.Stock == null) { s.Market.Stock = new(StringComparer.Ordinal); changed = true; }
            // Hideouts still get empty market and stock containers, but no starting gold or goods.
            if (s.Type == SettlementType.Hideout) continue;
            // Already-seeded markets only get the expanded goods topped up, once, guarded by the
            // ExpandedGoods flag.
            if (s.Market.Initialized)
            {
                if (!s.Market.ExpandedGoods)
                {
                    StockExpandedGoods(s);
                    s.Market.ExpandedGoods = true;
                    changed = true;
                }
                continue;
            }

            s.Market.Initialized = true;
            s.Market.ExpandedGoods = true;
            s.Market.LastDay = State.Clock.Day;
            // Starting merchant gold: 2500 for towns, 1200 for villages, 500 for any other
            // non-hideout type such as castles.
            s.Market.Gold = s.Type == SettlementType.Town ? 2500 : s.Type == SettlementType.Village ? 1200 : 500;
            foreach (TradeGoodDef g in Content.TradeGoods.All.Where(g => Content.TradeGoods.IsOriginal(g.Id)))
            {
                bool material = g.Id == "good.timber" || g.Id == "good.ore" || g.Id == "good.wool";
                // Original goods seed as follows: a village gets 80 of its primary good, 12 of
                // each other material and 8 of the rest; a town gets 30 of each material and 24 of
                // the rest; other types get 8 of each.
                s.Market.Stock[g.Id] = s.Type == SettlementType.Village
                    ? (g.Id == PrimaryVillageGood(s) ? 80 : material ? 12 : 8)
                    : s.Type == SettlementType.Town ? (material ? 30 : 24) : 8;
            }
            StockExpandedGoods(s);
            changed = true;
        }
        if (C.EnsureSettlementFood()) changed = true;
        if (changed) State.Touch();
    }

    internal void StockExpandedGoods(Settlement s)
    {
        // For towns, the set of primary goods of their bound villages; it stays null elsewhere,
        // but is only read in the town branch.
        HashSet<string> inputs = s.Type == SettlementType.Town
            ? new(C.BoundVillages(s).Select(PrimaryVillageGood), StringComparer.Ordinal) : null;
        foreach (TradeGoodDef g in Content.TradeGoods.All.Where(g => !Content.TradeGoods.IsOriginal(g.Id)))
        {
            int target = s.Type == SettlementType.Village
                ? (g.Id == PrimaryVillageGood(s) ? 80 : 0)
                : s.Type == SettlementType.Town ? (inputs.Contains(g.Id) ? 20 : 4) : 0;
            // Only raises stock up to the target, never lowers it, so existing stock at or above
            // the target is kept.
            if (target > 0 && MarketStock(s, g.Id) < target) s.Market.Stock[g.Id] = target;
        }
    }

    /// <summary>
    /// Uses the settlement's own Product when VillageProducts knows it; otherwise it picks one of
    /// three materials from a stable hash of the Id, so the same settlement always maps to the same
    /// good.
    /// </summary>
    public string PrimaryVillageGood(Settlement s)
    {
        if (!string.IsNullOrEmpty(s?.Product) && VillageProducts.Get(s.Product) != null) return s.Product;
        string[] goods = { "good.timber", "good.ore", "good.wool" };
        return goods[(int)(StableHash.Fnv1a64(s?.Id ?? "") % (ulong)goods.Length)];
    }

    /// <summary>
    /// Missing party, cargo or good gives 0, and negative stored counts are reported as 0.
    /// </summary>
    public int CargoCount(Party p, string goodId) =>
        p?.Cargo != null && goodId != null && p.Cargo.TryGetValue(goodId, out int n) ? Math.Max(0, n) : 0;

    /// <summary>
    /// Sum of count times unit weight over every known trade good, plus the party's equipment
    /// weight.
    /// </summary>
    public double CargoWeight(Party p) => Content.TradeGoods.All.Sum(g => CargoCount(p, g.Id) * g.Weight) + C.EquipmentWeight(p);

    public double CargoCapacity(Party p)
    {
        if (p == null) return 0;
        // Example: the player's party with 20 troops, 1 hero, no horse capacity and a 0.1 cargo
        // perk gives (50 + 40 + 10) × 1.1 = 110. A negative perk is treated as 0.
        return ((p.Id == State.PlayerPartyId ? 50.0 : 40.0) + 2.0 * p.Troops.TotalTroops
            + 10.0 * p.Troops.Heroes.Count + C.HorseCargoCapacity(p)) * (1.0 + Math.Max(0, C.PartyPerk(p, PerkEffect.Cargo)));
    }

    public int MarketStock(Settlement s, string goodId) =>
        s?.Market?.Stock != null && goodId != null && s.Market.Stock.TryGetValue(goodId, out int n) ? Math.Max(0, n) : 0;

    // Buying costs 10% above the base price at skill 0, falling to 2% at 300; selling pays 80%, rising to 92%.
    public const double MinimumTradeSpread = 0.04;
    /// <summary>
    /// Example at skill 300 with haggle 0.05: the base rates are 1.02 and 0.92. Haggling would give
    /// 0.97 and 0.97, which is below the spread, so the rates are recentred on the midpoint 0.97 as
    /// 0.99 and 0.95. The final clamps keep each rate between its haggled and unhaggled value.
    /// </summary>
    public static double TradeRate(bool buying, int tradeSkill, double haggle = 0)
    {
        double q = Math.Max(0, Math.Min(300, tradeSkill)) / 300.0;
        double buyRate = 1.1 - 0.08 * q, sellRate = 0.8 + 0.12 * q;
        // NaN haggle counts as none, and haggle is capped at 0.25.
        haggle = double.IsNaN(haggle) ? 0 : Math.Max(0, Math.Min(0.25, haggle));
        if (haggle > 0)
        {
            double buy = buyRate - haggle, sell = sellRate + haggle;
            if (buy - sell < MinimumTradeSpread)
            {
                double midpoint = (buyRate + sellRate) / 2;
                buy = midpoint + MinimumTradeSpread / 2;
                sell = midpoint - MinimumTradeSpread / 2;
            }
            buyRate = Math.Max(buyRate - haggle, Math.Min(buyRate, buy));
            sellRate = Math.Min(sellRate + haggle, Math.Max(sellRate, sell));
        }
        return buying ? buyRate : sellRate;
    }

    /// <summary>
    /// The player's TradePrices perk, clamped to the 0..0.25 range that TradeRate accepts.
    /// </summary>
    public double PlayerHaggle() => Math.Max(0, Math.Min(0.25, C.PersonalPerk(State.PlayerHero, PerkEffect.TradePrices)));
    public int PlayerTradeSkill() => Math.Max(0, Math.Min(300, State.PlayerHero?.Skill("trade") ?? 0));

    /// <summary>
    /// Removes and returns the share of the recorded purchase cost that belongs to the units
    /// leaving cargo. Example: a basis of 1000 with 10 held and 3 removed takes floor(300) = 300
    /// and leaves 700. Removing all held units drops the entry, and a good with no record returns
    /// 0.
    /// </summary>
    internal long TakePlayerCargoCost(string goodId, int count, int held)
    {
        var costs = State.PlayerCargoCosts;
        if (costs == null || !costs.TryGetValue(goodId, out long total)) return 0;
        total = Math.Max(0, total);
        // The decimal product avoids long overflow in total × count, and Max(1, held) guards
        // against division by zero.
        long removed = count >= held ? total : (long)decimal.Floor((decimal)total * count / Math.Max(1, held));
        if (count >= held || total - removed <= 0) costs.Remove(goodId);
        else costs[goodId] = total - removed;
        return removed;
    }

    internal void AddPlayerCargoCost(string goodId, int heldBefore, long paid)
    {
        var costs = State.PlayerCargoCosts ??= new(StringComparer.Ordinal);
        // When nothing was held before, any leftover basis is discarded, so the new payment starts
        // a fresh basis.
        long basis = heldBefore > 0 && costs.TryGetValue(goodId, out long current)
                     ? Math.Max(0, current) : 0;
        // Saturates at long.MaxValue instead of overflowing.
        costs[goodId] = basis > long.MaxValue - paid ? long.MaxValue : basis + paid;
    }

    /// <summary>
    /// Returns 0 for a null settlement or an unknown good. Scarcity raises the price: ratio =
    /// baseStock / max(10, stock), clamped to 0.55..2.5. Example: base price 100 in a town with
    /// stock 20, bought at skill 0, gives 100 × 2.0 × 1.1 = 220.
    /// </summary>
    public long CommodityPrice(Settlement s, string goodId, bool buying, int stock,
                               int tradeSkill = 0, double haggle = 0)
    {
        TradeGoodDef g = Content.TradeGoods.All.FirstOrDefault(g => g.Id == goodId);
        if (s == null || g == null) return 0;
        // A village's own primary good uses a higher reference stock and a 15% discount. For
        // example, selling it at stock 100 gives 100 × 0.55 × 0.85 × 0.8 = 37.4, floored to 37.
        bool primary = s.Type == SettlementType.Village && goodId == PrimaryVillageGood(s);
        double baseStock = primary ? 50 : 40;
        double ratio = Math.Max(0.55, Math.Min(2.5, baseStock / Math.Max(10, stock)));
        double raw = g.BasePrice * ratio * (primary ? 0.85 : 1) * TradeRate(buying, tradeSkill, haggle);
        // Buying rounds up, selling rounds down, and every price is at least 1.
        return Math.Max(1, (long)(buying ? Math.Ceiling(raw) : Math.Floor(raw)));
    }

    /// <summary>
    /// Returns an empty string when cargo may be managed, otherwise the first failing condition's
    /// message, checked in this order.
    /// </summary>
    internal string CargoCommandReason()
    {
        CommandResult war = C.RequireFree();
        if (!war.Ok) return war.Message;
        Party party = State.PlayerParty;
        Hero player = State.PlayerHero;
        if (party.State != PartyState.Active && party.State != PartyState.InSettlement)
            return "Can't manage cargo right now.";
        if (State.PlayerClan == null || party.ClanId != State.PlayerClanId)
            return "Your party has no valid clan.";
        if (player == null || player.State != HeroState.Active || !IsPresentPartyHero(party, player))
            return "You have to be with the party to manage cargo.";
        return "";
    }

    /// <summary>
    /// Adds the disguise check first and a location check after the cargo checks. The party must
    /// stand within 0.01 of an enterable town or village whose market has been seeded.
    /// </summary>
    public string MarketAccessReason()
    {
        string modeReason = C.DisguiseBlockReason();
        if (modeReason.Length > 0) return modeReason;
        string cargoReason = CargoCommandReason();
        if (cargoReason.Length > 0) return cargoReason;
        Party party = State.PlayerParty;
        Settlement settlement = C.CurrentSettlement();
        if (settlement == null || (settlement.Type != SettlementType.Town && settlement.Type != SettlementType.Village)
            || Vec2.Distance(party.Position, settlement.Position) > 0.01 || !C.CanEnter(party, settlement))
            return "Find a friendly town or village market.";
        if (settlement.Market == null || !settlement.Market.Initialized || settlement.Market.Stock == null
            || party.Cargo == null) return "This market is unavailable.";
        return "";
    }

    public TradeQuote QuoteTrade(string goodId, int count, bool buying)
    {
        var quote = new TradeQuote { Reason = MarketAccessReason() };
        if (!quote.Ok) return quote;
        // Reasons are checked in this order, and the first failure is returned with Total still 0.
        if (count < 1 || count > 1000) { quote.Reason = "Choose between 1 and 1000 goods."; return quote; }
        TradeGoodDef good = Content.TradeGoods.All.FirstOrDefault(g => g.Id == goodId);
        if (good == null) { quote.Reason = "Unknown trade good."; return quote; }
        Settlement ss = C.CurrentSettlement(); Party p = State.PlayerParty;
        int stock = MarketStock(ss, goodId);
        if (buying && stock < count) { quote.Reason = "Not that many in stock."; return quote; }
        if (!buying && CargoCount(p, goodId) < count) { quote.Reason = "You're not carrying that many."; return quote; }
        // Markets hold at most 500 units of a good, so sales that would exceed that are refused.
        if (!buying && count > 500 - stock) { quote.Reason = "The market can't store any more of that."; return quote; }
        // The 1e-9 slack stops floating-point rounding from rejecting a load that exactly fills
        // capacity.
        if (buying && CargoWeight(p) + good.Weight * count > CargoCapacity(p) + 1e-9)
            { quote.Reason = "No room for that."; return quote; }
        int skill = PlayerTradeSkill();
        double haggle = PlayerHaggle();
        // Each unit is priced at the stock level it trades at, so large trades move the price.
        // Buying 3 at stock 20 prices the units at stocks 20, 19 and 18; selling 3 prices them at
        // 21, 22 and 23.
        for (int i = 0; i < count; i++)
            quote.Total += CommodityPrice(ss, goodId, buying, buying ? stock - i : stock + i + 1, skill, haggle);
        // Gold and overflow checks come after pricing, since they need the total.
        if (buying && State.PlayerClan.Gold < quote.Total) quote.Reason = "Not enough denars.";
        else if (!buying && ss.Market.Gold < quote.Total) quote.Reason = "The merchant can't afford it.";
        else if (buying && ss.Market.Gold > long.MaxValue - quote.Total) quote.Reason = "The merchant can't hold any more money.";
        else if (!buying && State.PlayerClan.Gold > long.MaxValue - quote.Total) quote.Reason = "Your treasury's full.";
        return quote;
    }

    public CommandResult TradeGoods(string goodId, int count, bool buying)
    {
        // Re-quotes at execution, so changes since any earlier quote are caught before state is
        // changed.
        TradeQuote quote = QuoteTrade(goodId, count, buying);
        if (!quote.Ok) return CommandResult.Fail(quote.Reason);
        Settlement ss = C.CurrentSettlement(); Party p = State.PlayerParty;
        // Held is read before cargo changes, because the cost-basis helpers need the pre-trade
        // count.
        int held = CargoCount(p, goodId), after = held + (buying ? count : -count);
        long profit = 0;
        if (buying) AddPlayerCargoCost(goodId, held, quote.Total);
        else profit = quote.Total - TakePlayerCargoCost(goodId, count, held);
        if (after == 0) p.Cargo.Remove(goodId); else p.Cargo[goodId] = after;
        ss.Market.Stock[goodId] = MarketStock(ss, goodId) + (buying ? -count : count);
        // Merchant gold moves opposite to the clan's change through State.Transact below.
        ss.Market.Gold += buying ? quote.Total : -quote.Total;
        string goodName = Content.TradeGoods.All.First(g => g.Id == goodId).Name;
        var message = $"{(buying ? "Bought" : "Sold")} {count} {goodName} for {quote.Total} denars at {ss.Name}.";
        State.Transact(State.PlayerClan, buying ? -quote.Total : quote.Total, LedgerAccount.Trade, message);
        State.AddLog(LogCategory.Economy, message, ss.Id);
        // Experience comes only from profitable sales, at a tenth of the profit: 200 profit passes
        // 20.
        if (profit > 0) C.GrantDailySkillExperience(State.PlayerHero, "trade", profit * 0.1, 100);
        State.Touch();
        return CommandResult.Success(message);
    }

    public ShoppingQuote QuoteShoppingList(IEnumerable<KeyValuePair<string, int>> list)
    {
        var quote = new ShoppingQuote { Reason = MarketAccessReason() };
        Party party = State.PlayerParty;
        // Lines are evaluated, and later bought, in stable id order.
        foreach (KeyValuePair<string, int> entry in (list ?? Enumerable.Empty<KeyValuePair<string, int>>()).Where(e => e.Value > 0).OrderBy(e => e.Key, StringComparer.Ordinal))
        {
            TradeGoodDef good = Content.TradeGoods.All.FirstOrDefault(g => g.Id == entry.Key);
            // Lines with a non-positive count were filtered out above; unknown goods still get a
            // line, with zero weight.
            var line = new ShoppingLine { GoodId = entry.Key, Name = good?.Name ?? entry.Key,
                Count = entry.Value, Weight = (good?.Weight ?? 0) * entry.Value };
            if (good == null) line.Reason = "Unknown trade good.";
            else if (quote.Reason.Length == 0)
            {
                // Each line is quoted on its own against current state, so lines do not account
                // for each other's gold or weight.
                TradeQuote buy = QuoteTrade(entry.Key, entry.Value, true);
                line.Total = buy.Total;
                // Per-line gold and room failures are dropped, because the combined totals are
                // checked once for the whole list below.
                line.Reason = buy.Reason == "Not enough denars." || buy.Reason == "No room for that." ? "" : buy.Reason;
            }
            quote.Lines.Add(line);
            // Saturating sum, so a huge list cannot overflow the total.
            quote.Total = quote.Total > long.MaxValue - line.Total ? long.MaxValue : quote.Total + line.Total;
            quote.Weight += line.Weight;
        }
        // If market access failed, the lines were built but left unpriced, and the access reason
        // is returned.
        if (quote.Reason.Length > 0) return quote;
        if (quote.Lines.Count == 0) { quote.Reason = "The shopping list is empty."; return quote; }
        // The first failing line, in sorted id order, becomes the list's reason.
        ShoppingLine failed = quote.Lines.FirstOrDefault(l => l.Reason.Length > 0);
        if (failed != null) quote.Reason = failed.Name + ": " + failed.Reason;
        else if (State.PlayerClan.Gold < quote.Total) quote.Reason = $"Not enough denars: the list costs {quote.Total:N0}.";
        else if (CargoWeight(party) + quote.Weight > CargoCapacity(party) + 1e-9) quote.Reason = "No room for everything on the list.";
        else if (C.CurrentSettlement().Market.Gold > long.MaxValue - quote.Total) quote.Reason = "The merchant can't hold any more money.";
        return quote;
    }

    public CommandResult BuyShoppingList(IEnumerable<KeyValuePair<string, int>> list)
    {
        ShoppingQuote quote = QuoteShoppingList(list);
        // Supplies a message when the quote is not Ok but has no reason text.
        if (!quote.Ok) return CommandResult.Fail(quote.Reason.Length > 0 ? quote.Reason : "The shopping list is empty.");
        foreach (ShoppingLine line in quote.Lines)
        {
            // Each line goes through TradeGoods, which re-checks it; if one fails, lines already
            // bought stay bought.
            CommandResult purchase = TradeGoods(line.GoodId, line.Count, true);
            if (!purchase.Ok) return CommandResult.Fail("Stopped at " + line.Name + ": " + purchase.Message);
        }
        string bought = string.Join(", ", quote.Lines.Select(l => l.Count + " " + l.Name));
        return CommandResult.Success($"Bought {bought} for {quote.Total:N0} denars.");
    }

    /// <summary>
    /// Unlike trading, dropping needs no market or settlement, only the cargo checks.
    /// </summary>
    public string CargoDropReason(string goodId, int count)
    {
        string accessReason = CargoCommandReason();
        if (accessReason.Length > 0) return accessReason;
        if (Content.TradeGoods.All.FirstOrDefault(g => g.Id == goodId) == null) return "Unknown trade good.";
        if (count < 1 || count > 1000) return "Choose between 1 and 1000 goods.";
        if (CargoCount(State.PlayerParty, goodId) < count) return "You're not carrying that many.";
        return "";
    }

    public CommandResult DropCargo(string goodId, int count)
    {
        string error = CargoDropReason(goodId, count);
        if (error.Length > 0) return CommandResult.Fail(error);
        TradeGoodDef good = Content.TradeGoods.All.First(g => g.Id == goodId);
        Party party = State.PlayerParty;
        int held = CargoCount(party, goodId), after = held - count;
        // The dropped units' share of the cost basis is removed and discarded, and no gold changes
        // hands.
        TakePlayerCargoCost(goodId, count, held);
        if (after == 0) party.Cargo.Remove(goodId); else party.Cargo[goodId] = after;
        var message = $"Discarded {count} {good.Name}.";
        State.AddLog(LogCategory.Economy, message, party.Id);
        State.Touch();
        return CommandResult.Success(message);
    }

    public void DailyMarkets()
    {
        var changed = false;
        foreach (Settlement s in State.Settlements)
        {
            MarketState m = s.Market;
            // LastDay makes this run at most once per clock day for each market, and only for
            // seeded markets.
            if (s.Type == SettlementType.Hideout || m == null || !m.Initialized || m.LastDay >= State.Clock.Day) continue;
            m.LastDay = State.Clock.Day;
            changed = true;
            // LastDay is already advanced, so a besieged settlement loses that day's production
            // and demand entirely.
            if (C.IsSettlementBesieged(s)) continue;
            long merchantExpense = 0;

            if (s.Type == SettlementType.Village)
            {
                // Tops village food up toward 200, adding at most 6 × the village output factor
                // per day.
                double foodNeed = 200 - C.SettlementFood(s);
                if (foodNeed > 0) C.AddSettlementFood(s, C.VillageFoodGood(s), Math.Min(foodNeed, 6 * C.VillageOutputFactor(s)));
                string primary = PrimaryVillageGood(s);
                VillageProductDef product = VillageProducts.Get(primary);
                int baseAmount = product?.GoodsPerDay ?? 6;
                // Daily production of the primary good, capped at the 500-unit market limit.
                m.Stock[primary] = Math.Min(500, MarketStock(s, primary) + C.VillageProductionAmount(s, primary, baseAmount));
            }
            else if (s.Type == SettlementType.Town)
            {
                // Fixed town recipes, each at most once a day: 2 timber and 1 ore make 1 tools,
                // and 2 wool make 1 cloth. Both stop once the output reaches 500.
                if (MarketStock(s, "good.timber") >= 2 && MarketStock(s, "good.ore") >= 1 && MarketStock(s, "good.tools") < 500)
                { m.Stock["good.timber"] -= 2; m.Stock["good.ore"]--; m.Stock["good.tools"] = MarketStock(s, "good.tools") + 1; }
                if (MarketStock(s, "good.wool") >= 2 && MarketStock(s, "good.cloth") < 500)
                { m.Stock["good.wool"] -= 2; m.Stock["good.cloth"] = MarketStock(s, "good.cloth") + 1; }
                // Workshops for expanded goods turn their market inputs into one unit of output a day.
                foreach (WorkshopTypeDef type in WorkshopTypes.All.Where(t => !Content.TradeGoods.IsOriginal(t.OutputGoodId)))
                {
                    // A workshop is skipped if any input is short or its output is already at 500.
                    if (type.Inputs.Any(input => MarketStock(s, input.Key) < input.Value) || MarketStock(s, type.OutputGoodId) >= 500)
                        continue;
                    foreach (KeyValuePair<string, int> input in type.Inputs) m.Stock[input.Key] = MarketStock(s, input.Key) - input.Value;
                    m.Stock[type.OutputGoodId] = MarketStock(s, type.OutputGoodId) + 1;
                }
            }
            // Local demand consumes stock; the merchant earns its value, up to a cap of 5000.
            if (s.Type == SettlementType.Village || s.Type == SettlementType.Town)
                foreach (TradeGoodDef good in Content.TradeGoods.All.Where(g => g.Id == "good.tools" || g.Id == "good.cloth"
                    || s.Type == SettlementType.Town && g.TownDemand > 0))
                    for (int i = 0; i < Math.Max(1, good.TownDemand); i++)
                    {
                        // Each consumed unit is valued at its skill-0 buying price at the current
                        // stock. Tools and cloth are consumed everywhere, and goods with
                        // TownDemand only in towns, max(1, TownDemand) units a day each.
                        int a = MarketStock(s, good.Id);
                        if (a <= 0) break;
                        merchantExpense += CommodityPrice(s, good.Id, true, a);
                        m.Stock[good.Id] = a - 1;
                    }
            // Gold already at or above 5000 is left unchanged.
            if (m.Gold < 5000) m.Gold += Math.Min(merchantExpense, 5000 - m.Gold);
        }
        if (changed) State.Touch();
    }

    public void VillageTradeArrival(Party p, Settlement s)
    {
        MarketState market = s?.Market;
        // Only a villager party that is registered, inside this settlement, standing at it,
        // allowed in and holding cargo acts on a seeded market.
        if (p == null || s == null || p.Kind != PartyKind.Villager || State.Parties.Get(p.Id) != p
            || p.State != PartyState.InSettlement || p.CurrentSettlementId != s.Id
            || Vec2.Distance(p.Position, s.Position) > 0.01 || !C.CanEnter(p, s)
            || p.Cargo == null || market?.Stock == null || !market.Initialized) return;
        Settlement home = State.Settlements.Get(p.HomeSettlementId);
        if (home == null || home.Type != SettlementType.Village) return;
        bool changed = false;
        if (s.Id == home.Id)
        {
            // Loading is skipped whenever the village reports a recruitment reason.
            if (C.VillageRecruitmentReason(s).Length > 0) return;
            // At home, villagers take food from the village's stores, then load its primary good.
            double food = C.TakeSettlementFood(s, Math.Max(0, 4 - p.Food));
            if (food > 0) { p.Food += food; changed = true; }
            string raw = PrimaryVillageGood(s);
            double weight = Content.TradeGoods.All.First(g => g.Id == raw).Weight;
            // Load is the smallest of three limits: free weight divided by unit weight, room up to
            // 6 held and market stock. Example: 30 free weight at weight 5 gives 6, holding 2
            // allows 4 and stock 3 gives 3.
            int load = Math.Min((int)Math.Max(0, Math.Floor((CargoCapacity(p) - CargoWeight(p)) / weight)),
                Math.Min(Math.Max(0, 6 - CargoCount(p, raw)), MarketStock(s, raw)));
            if (load > 0)
            {
                p.Cargo[raw] = CargoCount(p, raw) + load; market.Stock[raw] -= load; changed = true;
            }
        }
        else if (s.Id == home.BoundTo)
        {
            // At the bound town or castle, villagers deliver food and cargo within its food and storage limits.
            if (s.Type == SettlementType.Town || s.Type == SettlementType.Castle)
            {
                // Food delivered is limited by what the party carries and the settlement's free
                // food capacity.
                double food = Math.Min(Math.Max(0, p.Food), Math.Max(0, C.FoodCapacity(s) - C.SettlementFood(s)));
                if (food > 0)
                {
                    // Uses the amount actually added, so only that is taken from the party.
                    food = C.AddSettlementFood(s, C.VillageFoodGood(home), food);
                    p.Food = Math.Max(0, p.Food - food);
                    changed = food > 0 || changed;
                }
                foreach (TradeGoodDef good in Content.TradeGoods.All)
                {
                    int held = CargoCount(p, good.Id);
                    // Delivers up to the 500-unit market limit; food goods are also limited by the
                    // whole units of remaining food capacity.
                    int space = Math.Min(held, Math.Max(0, 500 - MarketStock(s, good.Id)));
                    if (good.Category == GoodCategory.Food)
                        space = (int)Math.Min(space, Math.Max(0, Math.Floor(C.FoodCapacity(s) - C.SettlementFood(s))));
                    if (space <= 0) continue;
                    market.Stock[good.Id] = MarketStock(s, good.Id) + space;
                    if (space == held) p.Cargo.Remove(good.Id); else p.Cargo[good.Id] = held - space;
                    changed = true;
                }
            }
        }
        if (changed) State.Touch();
    }
}
