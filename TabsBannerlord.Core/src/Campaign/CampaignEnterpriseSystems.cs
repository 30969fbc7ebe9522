/*
 * Runs the player's workshop business and rates troops by their equipment. EnterprisesSystem pairs
 * each workshop command with a matching ...Reason method: the command runs only when that method
 * returns an empty string, then changes the shared CampaignState and calls Touch. DailyEnterprises
 * updates each workshop once per game day, trading through the town market and paying operating
 * fees to the town's ruling clan. EquipmentBattlesSystem turns a loadout into combat ratings and
 * moves a party's loose equipment when it rejoins another party or is captured. Both classes keep
 * the host Campaign and read its State on every access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign;


internal sealed class EnterprisesSystem
{
private readonly Campaign C;
internal EnterprisesSystem(Campaign host) { C = host; }
private CampaignState State => C.State;
/// <summary>
/// Creates the workshop list only when it is null, and calls Touch only then, so an existing list
/// is never replaced.
/// </summary>
public void EnsureEnterpriseFields()
{
    if (State.Workshops != null) return;
    State.Workshops = new List<WorkshopState>();
    State.Touch();
}

/// <summary>
/// Checks run in a fixed order and the first failure is returned. The overflow test subtracts 200
/// because BuyWorkshop credits the market with the cost less the 200 that stays in the workshop as
/// capital.
/// </summary>
public string BuyWorkshopReason(string typeId)
{
    string guard = C.DisguiseBlockReason();
    if (guard.Length > 0) return guard;
    string cargo = C.CargoCommandReason();
    if (cargo.Length > 0) return cargo;
    Settlement? town = C.CompanionMeetingSettlement(true);
    if (town == null) return "Workshops are bought in friendly towns.";
    WorkshopTypeDef? def = WorkshopTypes.Get(typeId);
    if (def == null) return "Unknown workshop type.";
    if (State.Clans.Get(town.OwnerClanId) == null)
        return "Nobody here is selling a workshop.";
    // The cap counts only the player clan's workshops, across all towns.
    if (State.Workshops.Count(x => x.OwnerClanId == State.PlayerClanId) >= 3)
        return "Three workshops is the limit.";
    // Matches on town and type only.
    if (State.Workshops.Any(x => x.SettlementId == town.Id && x.TypeId == typeId))
        return "You already have that workshop here.";
    if (State.PlayerClan.Gold < def.Cost)
        return $"You need {def.Cost} denars.";
    if (town.Market.Gold > long.MaxValue - (def.Cost - 200L))
        return "The seller cannot receive payment.";
    return "";
}
public CommandResult BuyWorkshop(string typeId)
{
    // The ! operators rely on the reason check having already found both the town and the type.
    string reason = BuyWorkshopReason(typeId); if (reason.Length > 0) return CommandResult.Fail(reason);
    Settlement town = C.CompanionMeetingSettlement(true)!; WorkshopTypeDef def = WorkshopTypes.Get(typeId)!;
    // The player pays the full cost. With a cost of 1000, the market gets 800 and the new workshop
    // starts with 200 capital.
    State.Transact(State.PlayerClan, -def.Cost, LedgerAccount.Trade, "Bought " + def.Name); town.Market.Gold += def.Cost - 200;
    // SettlementOwnerClanId records the town's owner at purchase; once the owner changes, the
    // workshop is treated as shut. Setting LastDay to today means the daily run skips it until the
    // next day.
    var w = new WorkshopState { Id = "workshop." + State.Ids.AllocateNumber("workshop"), OwnerClanId = State.PlayerClanId,
        SettlementId = town.Id, SettlementOwnerClanId = town.OwnerClanId, TypeId = def.Id, PurchasePrice = def.Cost, Capital = 200, LastDay = State.Clock.Day };
    State.Workshops.Add(w);
    State.AddLog(LogCategory.Economy, $"Bought a {def.Name} in {town.Name}; 200 denars stay in as capital.", town.Id);
    State.Touch(); return CommandResult.Success(def.Name + " purchased.");
}
/// <summary>
/// Ownership, presence in the town and the charter are checked for every action before the checks
/// for that action. Any action name other than enable, disable, fund, withdraw or sell is refused.
/// </summary>
public string WorkshopActionReason(string id, string action, long amount = 0L)
{
    string cargo = C.CargoCommandReason();
    if (cargo.Length > 0) return cargo;
    WorkshopState? w = State.Workshops.FirstOrDefault(x => x.Id == id);
    if (w == null || w.OwnerClanId != State.PlayerClanId) return "This is not your workshop.";
    Settlement? town = C.CompanionMeetingSettlement(true);
    if (town == null || town.Id != w.SettlementId) return "Go to its town to manage it.";
    // A lapsed charter blocks even enabling and disabling, so RecharterWorkshop is the only way to
    // manage the workshop again.
    if (town.OwnerClanId != w.SettlementOwnerClanId) return "The town changed hands, so the workshop's shut.";
    if (action == "enable" || action == "disable") return "";
    if (action == "fund")
    {
        if (amount <= 0) return "Choose a positive amount.";
        if (State.PlayerClan.Gold < amount) return "You can't afford that.";
        if (w.Capital > long.MaxValue - amount) return "The workshop cannot hold this deposit.";
        return "";
    }
    if (action == "withdraw")
    {
        if (amount <= 0) return "Choose a positive amount.";
        if (w.Capital < amount) return "The workshop hasn't got that much.";
        if (State.PlayerClan.Gold > long.MaxValue - amount) return "Your treasury's full.";
        return "";
    }
    if (action == "sell")
    {
        // Only the 750 commission comes from the market; the capital comes back from the workshop
        // itself. With capital 300, the player gets 1050 and the market pays 750.
        if (w.Capital > long.MaxValue - 750L) return "The sale amount is too large.";
        long take = 750L + w.Capital;
        if (town.Market.Gold < 750L) return "The merchants here can't afford it.";
        if (State.PlayerClan.Gold > long.MaxValue - take) return "Your treasury can't take that much.";
        return "";
    }
    return "Unknown workshop action.";
}
public CommandResult SetWorkshopEnabled(string id, bool enabled)
{
    // Setting the state the workshop already has succeeds without changes and without Touch.
    string reason = WorkshopActionReason(id, enabled ? "enable" : "disable"); if (reason.Length > 0) return CommandResult.Fail(reason);
    WorkshopState w = State.Workshops.First(x => x.Id == id);
    if (w.Enabled == enabled) return CommandResult.Success(enabled ? "Already enabled." : "Already paused.");
    w.Enabled = enabled; w.Status = enabled ? "Ready" : "Paused"; State.Touch(); return CommandResult.Success(w.Status);
}
public CommandResult FundWorkshop(string id, long amount)
{
    string reason = WorkshopActionReason(id, "fund", amount); if (reason.Length > 0) return CommandResult.Fail(reason);
    WorkshopState w = State.Workshops.First(x => x.Id == id);
    State.Transact(State.PlayerClan, -amount, LedgerAccount.Trade, "Workshop operating capital");
    w.Capital += amount; State.Touch(); return CommandResult.Success("Operating capital added.");
}
public CommandResult WithdrawWorkshop(string id, long amount)
{
    string reason = WorkshopActionReason(id, "withdraw", amount); if (reason.Length > 0) return CommandResult.Fail(reason);
    WorkshopState w = State.Workshops.First(x => x.Id == id); w.Capital -= amount;
    State.Transact(State.PlayerClan, amount, LedgerAccount.Trade, "Workshop withdrawal"); State.Touch();
    return CommandResult.Success("Capital withdrawn.");
}
public CommandResult SellWorkshop(string id)
{
    string reason = WorkshopActionReason(id, "sell"); if (reason.Length > 0) return CommandResult.Fail(reason);
    WorkshopState w = State.Workshops.First(x => x.Id == id); Settlement town = State.Settlements.Require(w.SettlementId);
    // Capital is zeroed before the workshop is removed, so the log's take is the only record of
    // it.
    const int commission = 750; long take = commission + w.Capital; town.Market.Gold -= commission; w.Capital = 0;
    State.Transact(State.PlayerClan, take, LedgerAccount.Trade, "Sold workshop at " + town.Name);
    State.Workshops.Remove(w); State.AddLog(LogCategory.Economy, $"Sold a workshop at {town.Name} for {take} denars including capital.", town.Id);
    State.Touch(); return CommandResult.Success("Workshop sold.");
}

/// <summary>
/// Abandoning is allowed only when the town no longer exists, its owner differs from the charter,
/// or the player is hostile to the owning clan. Unlike selling, the player need not be in the town.
/// </summary>
public string AbandonWorkshopReason(string id)
{
    string cargo = C.CargoCommandReason();
    if (cargo.Length > 0) return cargo;
    WorkshopState? w = State.Workshops.FirstOrDefault(x => x.Id == id);
    if (w == null || w.OwnerClanId != State.PlayerClanId) return "This is not your workshop.";
    Settlement? town = State.Settlements.Get(w.SettlementId);
    if (town == null || town.OwnerClanId != w.SettlementOwnerClanId
        || State.AreHostile(State.PlayerClan, State.Clans.Get(town.OwnerClanId)))
        return "";
    return "You can only walk away from a workshop shut by war or a lost charter. Otherwise sell it in its town.";
}

public CommandResult AbandonWorkshop(string id)
{
    string reason = AbandonWorkshopReason(id); if (reason.Length > 0) return CommandResult.Fail(reason);
    WorkshopState w = State.Workshops.First(x => x.Id == id); Settlement? town = State.Settlements.Get(w.SettlementId);
    // The capital is kept only for the messages; no gold goes back to the player.
    long capital = w.Capital; w.Capital = 0;
    State.Workshops.Remove(w);
    State.AddLog(LogCategory.Economy,
        "Abandoned a workshop at " + (town?.Name ?? "a lost settlement") + "; its assets and " + capital + " denars of operating capital were lost.",
        w.SettlementId);
    State.Touch();
    return CommandResult.Success("Workshop abandoned. Its assets and " + capital + " denars of capital were lost.");
}

/// <summary>
/// Renewal needs the player in the workshop's own friendly town and a change of ownership since the
/// charter was issued. It costs 250 denars, paid to the town's market.
/// </summary>
public string RecharterWorkshopReason(string id)
{
    string cargo = C.CargoCommandReason();
    if (cargo.Length > 0) return cargo;
    WorkshopState? w = State.Workshops.FirstOrDefault(x => x.Id == id);
    if (w == null || w.OwnerClanId != State.PlayerClanId) return "This is not your workshop.";
    Settlement? town = C.CompanionMeetingSettlement(true);
    if (town == null || town.Id != w.SettlementId)
        return "Renew the charter in its town (it has to be friendly).";
    if (town.OwnerClanId == w.SettlementOwnerClanId) return "The charter's still good.";
    if (State.Clans.Get(town.OwnerClanId) == null) return "This town can't renew it.";
    if (State.PlayerClan.Gold < 250L) return "Renewing the charter costs " + 250L + " denars.";
    if (town.Market.Gold > long.MaxValue - 250L) return "The town's merchants cannot receive the charter fee.";
    return "";
}
public CommandResult RecharterWorkshop(string id)
{
    string reason = RecharterWorkshopReason(id);
    if (reason.Length > 0) return CommandResult.Fail(reason);
    WorkshopState w = State.Workshops.First(x => x.Id == id);
    Settlement town = State.Settlements.Require(w.SettlementId);
    const long fee = 250L;
    State.Transact(State.PlayerClan, -fee, LedgerAccount.Trade, "Renewed workshop charter at " + town.Name);
    town.Market.Gold += fee;
    // Recording the new owner makes the daily charter check pass again. Setting LastDay to today
    // means the workshop does not produce until the next day.
    w.SettlementOwnerClanId = town.OwnerClanId;
    w.Enabled = true; w.Status = "Ready"; w.LastProfit = 0; w.LastDay = State.Clock.Day;
    State.AddLog(LogCategory.Economy, "Renewed a workshop charter at " + town.Name + " for " + fee + " denars.", town.Id);
    State.Touch();
    return CommandResult.Success("Workshop charter renewed.");
}
/// <summary>
/// Workshops are processed in ordinal Id order, so workshops in the same town draw on market stock
/// in a repeatable order. Each workshop gets at most one run per day. The first failing check sets
/// Status and skips the workshop.
/// </summary>
public void DailyEnterprises()
{
    bool changed = false;
    foreach (WorkshopState w in State.Workshops.OrderBy(x => x.Id, StringComparer.Ordinal))
    {
        if (w.LastDay >= State.Clock.Day) continue;
        w.LastDay = State.Clock.Day; changed = true; w.LastProfit = 0;
        Settlement? town = State.Settlements.Get(w.SettlementId); Clan? owner = State.Clans.Get(w.OwnerClanId);
        Clan? ruler = town == null ? null : State.Clans.Get(town.OwnerClanId);
        WorkshopTypeDef? def = WorkshopTypes.Get(w.TypeId);
        // A missing town, owner, ruler or type, a lapsed charter, hostility between owner and
        // ruler, or a siege all suspend production.
        if (town == null || owner == null || ruler == null || def == null || town.OwnerClanId != w.SettlementOwnerClanId
            || State.AreHostile(owner, ruler) || C.IsSettlementBesieged(town)) { w.Status = "Suspended"; continue; }
        if (!w.Enabled) { w.Status = "Paused"; continue; }
        // Every input good must already be in market stock in at least the quantity the recipe
        // needs.
        if (def.Inputs.Any(x => C.MarketStock(town, x.Key) < x.Value)) { w.Status = "Needs materials"; continue; }
        if (C.MarketStock(town, def.OutputGoodId) >= 500) { w.Status = "Market full"; continue; }
        long inputCost = 0L;
        // Each input unit is priced at the stock left after the previous units are bought. With
        // stock 10 and 3 units, prices use stock 10, 9 and 8. The output is priced as the one unit
        // added to the market.
        foreach (KeyValuePair<string, int> good in def.Inputs)
            for (int i = 0; i < good.Value; i++) inputCost += C.CommodityPrice(town, good.Key, true, C.MarketStock(town, good.Key) - i);
        long outputPrice = C.CommodityPrice(town, def.OutputGoodId, false, C.MarketStock(town, def.OutputGoodId) + 1);
        // The workshop's capital must cover the inputs and the operating cost together.
        long total = inputCost + def.OperatingCost;
        if (w.Capital < total) { w.Status = "Needs capital"; continue; }
        // The market receives the input cost and pays for the output, so it must end non-negative.
        // With market gold 50, inputs 100 and output 180, 150 is less than 180, so the run stops.
        if (town.Market.Gold > long.MaxValue - inputCost || town.Market.Gold + inputCost < outputPrice)
        { w.Status = "Merchant short of cash"; continue; }
        // Profit can be negative. With output 180, inputs 100 and operating cost 30, profit is 50.
        long profit = outputPrice - total;
        // Refuses a run whose profit would overflow capital or total profit, or whose fee would
        // overflow the ruler's gold.
        if ((profit > 0 && (w.Capital > long.MaxValue - profit || w.TotalProfit > long.MaxValue - profit))
            || (profit < 0 && w.TotalProfit < long.MinValue - profit) || ruler.Gold > long.MaxValue - def.OperatingCost)
        { w.Status = "Treasury full"; continue; }
        // Stock and gold change only after every check has passed, so a skipped workshop leaves
        // the market untouched.
        foreach (KeyValuePair<string, int> input in def.Inputs) town.Market.Stock[input.Key] = C.MarketStock(town, input.Key) - input.Value;
        town.Market.Stock[def.OutputGoodId] = C.MarketStock(town, def.OutputGoodId) + 1;
        town.Market.Gold += inputCost - outputPrice;
        w.Capital += profit; w.LastProfit = profit; w.TotalProfit += profit;
        // The operating cost goes to the town's ruling clan, not to the market.
        State.Transact(ruler, def.OperatingCost, LedgerAccount.Trade, def.Name + " operating fees at " + town.Name);
        w.Status = "Produced";
    }
    // Touch only if at least one workshop was processed today.
    if (changed) State.Touch();
}

}

internal sealed class EquipmentBattlesSystem
{
private readonly Campaign C;
internal EquipmentBattlesSystem(Campaign host) { C = host; }
private CampaignState State => C.State;
/// <summary>
/// A null hero rates with an empty unit id. An explicit loadout replaces the hero's own loadout.
/// </summary>
public EquipmentCombatStats HeroEquipmentStats(Hero? hero, HeroEquipmentState? loadout = null)
    => LoadoutCombatStats(State,
        id => C.UnitDef(id),
        C.UnitDef(hero?.UnitId ?? ""),
        loadout ?? hero?.Loadout);

/// <summary>The troop's combat ratings from their loadout, on top of their own unit.
/// Crafted items rate by their class, tier and quality; catalog items take the
/// ratings of their source unit.</summary>
public static EquipmentCombatStats LoadoutCombatStats(CampaignState state,
    Func<string, UnitDef?> unitDef, UnitDef? basis, HeroEquipmentState? selected)
{
    // Returns a crafted weapon only when the id has the crafted form and the campaign's smithing
    // table holds it.
    CraftedWeaponState? Crafted(string id) => Smithing.IsCraftedId(id) && state?.Smithing?.Weapons != null
        && state.Smithing.Weapons.TryGetValue(id, out CraftedWeaponState? v) ? v : null;
    double attack, defense;
    double ranged;
    // The weapon hand: a crafted blade rates by its class, a catalog item by its unit.
    CraftedWeaponState? weapon = Crafted(selected?.WeaponId ?? "");
    if (weapon != null) Smithing.CombatRatings(basis, weapon.Class, weapon.TierScore, weapon.Quality, out attack, out defense, out ranged);
    else
    {
        // With no catalog match, the basis unit's ratings apply, defaulting to 1, 1 and 0. A
        // main-hand catalog weapon keeps the basis unit's defense rather than its source unit's.
        EquipmentDef? unit = EquipmentCatalog.Find(selected?.WeaponId ?? "");
        UnitDef? src = unit == null ? basis : unitDef(unit.SourceUnitId);
        attack = src?.Attack ?? 1; defense = src?.Defense ?? 1; ranged = src?.Ranged ?? 0;
        if (unit != null && unit.Hand == EquipmentHand.Main) defense = basis?.Defense ?? 1;
    }
    // Crafted shield and ammo entries can adjust defense and ranged in place before the off-hand
    // weapon is rated.
    Smithing.OffhandRatings(Crafted(selected?.ShieldId ?? ""), Crafted(selected?.AmmoId ?? ""),
        ref defense, ref ranged);
    // The off-hand weapon: a crafted off-hand class rates by its class, an off-hand kit by its unit.
    CraftedWeaponState? shield = Crafted(selected?.ShieldId ?? "");
    EquipmentDef? kit = EquipmentCatalog.Find(selected?.ShieldId ?? "");
    // -1 marks no off-hand weapon. With attack 10 and off-hand 6, attack becomes 10 + 0.3 × 6 =
    // 11.8.
    double offHand = -1;
    if (shield != null && Smithing.ClassDef(shield.Class).OffHand)
        Smithing.CombatRatings(basis, shield.Class, shield.TierScore, shield.Quality, out offHand, out _, out _);
    else if (EquipmentCatalog.OffHandKit(kit))
        offHand = unitDef(kit!.SourceUnitId)?.Attack ?? 1;
    // A second weapon adds a share of the lesser attack to the greater one.
    if (offHand >= 0)
        attack = Math.Round(Math.Max(attack, offHand) + 0.3 * Math.Min(attack, offHand), 4);
    EquipmentDef? sh = EquipmentCatalog.Find(selected?.ShieldId ?? "");
    // A catalog shield scales the defense reached so far. Defense 8 with ShieldDefense 0.25 gives
    // 10.
    if (sh != null && sh.Slot == EquipmentSlot.Shield) defense = Math.Round(defense * (1 + sh.ShieldDefense), 4);
    // Health and role always come from the basis unit.
    return new EquipmentCombatStats
    {
        Attack = attack, Defense = defense, Health = basis?.Health ?? 1, Ranged = ranged,
        Role = basis?.Role ?? TroopRole.Infantry
    };
}
/// <summary>
/// Null stays null; otherwise the result comes from the loadout's Copy method.
/// </summary>
public static HeroEquipmentState? CopyHeroLoadout(HeroEquipmentState? loadout) => loadout?.Copy();

// A party rejoining another brings its loose equipment, so the target needs room under each item's limit.
internal string EquipmentReunionReason(Party source, Party target)
{
    // Null equipment counts as empty. An unknown item, a negative count or a total above the
    // item's limit fails; the long cast keeps the sum from wrapping around.
    foreach (KeyValuePair<string, int> item in source.Equipment ?? new SortedDictionary<string, int>(StringComparer.Ordinal))
    {
        OwnedItemInfo? info = C.ItemInfo(item.Key);
        if (info == null || item.Value < 0 || (long)item.Value + C.EquipmentCount(target, item.Key) > info.Limit) return "Your party cannot hold this equipment quantity.";
    }
    return "";
}

internal void ReuniteEquipment(Party source, Party target)
{
    // Limits are not checked here; EquipmentReunionReason does that check. Counts of zero or less
    // are dropped, and the source is emptied afterwards.
    if (source.Equipment == null || source.Equipment.Count == 0) return;
    if (target.Equipment == null) target.Equipment = new SortedDictionary<string, int>(StringComparer.Ordinal);
    foreach (KeyValuePair<string, int> item in source.Equipment)
        if (item.Value > 0) target.Equipment[item.Key] = C.EquipmentCount(target, item.Key) + item.Value;
    source.Equipment.Clear();
}

// A captor takes the party's loose equipment. Whatever won't fit their cargo is abandoned, and the log says so.
internal string SeizeEquipment(Party source, Party? captor)
{
    // Nothing happens when there is no loose equipment or the captor is the party itself.
    if (source?.Equipment == null || source.Equipment.Count == 0 || ReferenceEquals(source, captor)) return "";
    int taken = 0, left = 0;
    // With a null, destroyed or disbanded captor, room stays 0, so everything is abandoned.
    bool live = captor != null && captor.State != PartyState.Destroyed && captor.State != PartyState.Disbanded;
    if (live && captor!.Equipment == null) captor.Equipment = new SortedDictionary<string, int>(StringComparer.Ordinal);
    // Items are handled in ordinal key order. Keys without item info are filtered out, left out of
    // both counts, and still cleared below.
    foreach (OwnedItemInfo info in source.Equipment.Keys.OrderBy(x => x, StringComparer.Ordinal).Select(C.ItemInfo).Where(x => x != null).ToList())
    {
        int have = C.EquipmentCount(source, info!.Id);
        // Weightless items are not limited by cargo space. Otherwise room is the whole number that
        // fits the free cargo, clamped to the int range. With capacity 100, cargo 70 and weight 4,
        // room is 7.
        int room = !live ? 0 : info.Weight <= 0 ? int.MaxValue
            : (int)Math.Max(0, Math.Min(int.MaxValue, Math.Floor((C.CargoCapacity(captor) - C.CargoWeight(captor)) / info.Weight)));
        // Room is further capped by what the captor can still hold under the item's limit.
        if (live) room = Math.Min(room, Math.Max(0, info.Limit - C.EquipmentCount(captor, info.Id)));
        int move = Math.Min(have, room);
        if (move > 0) captor!.Equipment[info.Id] = C.EquipmentCount(captor, info.Id) + move;
        taken += move; left += have - move;
    }
    source.Equipment.Clear();
    if (taken + left == 0) return "";
    // The captor is named only when something was taken, and the abandoned count appears only when
    // it is above zero.
    string msg = source.Name + " lost loose equipment: " + taken + " taken" + (taken > 0 ? " by " + captor!.Name : "") + (left > 0 ? ", " + left + " abandoned" : "") + ".";
    State.AddLog(LogCategory.Economy, msg, source.Id);
    return msg;
}

}
