/*
 * Runs the campaign's horse trade. It decides which villages are horse ranches and which breed
 * each raises, restocks town and ranch markets once per seven-day period from a seeded random
 * stream, prices purchases and sales, and manages the player's stud farms and breeding. Each
 * command method first calls a matching quote or reason method that reports the first failing
 * check, and only then changes state. Market stock sits in the shared horse table, tagged by place
 * and settlement id, and a per-settlement period stamp in MarketPeriods decides whether that stock
 * is still current.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>Horse markets, ranches and studs.</summary>
    internal sealed class HorseMarketsSystem
    {
        /// <summary>
        /// Paid in full on purchase and stored on the farm as its purchase price; SellStudFarm
        /// refunds half of that stored price, so a farm bought for 4,000 sells back for 2,000.
        /// </summary>
        private const long StudFarmCost = 4000;
        /// <summary>
        /// Largest distance between the player's party and the current settlement at which
        /// HorseMarketReason still allows market and stud actions.
        /// </summary>
        private const double InteractRadius = 0.01;
        /// <summary>
        /// Base pregnancy length in days, cut by a quarter with the stud-master perk in
        /// GestationDays.
        /// </summary>
        private const double FoalGestationDays = 77;

        /// <summary>
        /// The owning campaign: terrain, perks, horse values, horse lookups and the current
        /// settlement are all reached through it.
        /// </summary>
        private readonly Campaign C;
        internal HorseMarketsSystem(Campaign host) { C = host; }

        private NavGrid Nav => C.Nav;
        private CampaignState State => C.State;

        /// <summary>
        /// A village counts as a ranch if its product is horses or, when it has no product, if the
        /// stable hash of its id is divisible by 5. Because the hash is stable, the same villages
        /// are ranches every time without any stored flag.
        /// </summary>
        public static bool IsHorseRanch(Settlement s) =>
            s != null && s.Type == SettlementType.Village &&
            (s.Product == "good.horses" || (string.IsNullOrEmpty(s.Product) &&
                StableHash.Fnv1a64("horse-ranch:" + s.Id) % 5 == 0));

        public static bool HasHorseMarket(Settlement s) =>
            s != null && (s.Type == SettlementType.Town || IsHorseRanch(s));

        /// <summary>
        /// Picks the single breed a ranch village raises, chosen from its id, so repeated calls for
        /// the same village and breed table return the same breed; towns and ordinary villages get
        /// null.
        /// </summary>
        public HorseBreedDef RanchBreed(Settlement village)
        {
            if (!IsHorseRanch(village))
                return null;
            TerrainType terrain = Nav.TerrainAt(village.Position).Type;
            // Starts from the breeds of the village's culture; pack breeds are left out of this
            // pool and of the terrain pools below.
            List<HorseBreedDef> pool = Horses.Breeds.Where(b =>
                b.Kind != HorseKind.Pack && b.Cultures.Contains(village.CultureId)).ToList();
            // Desert and snow villages also draw on any non-pack breed whose grazing on that
            // terrain exceeds 1.5, even one from another culture; Distinct keeps a breed that
            // passes both filters from being listed twice.
            if (terrain == TerrainType.Desert)
                pool = pool.Concat(Horses.Breeds.Where(b =>
                    b.DesertGrazing > 1.5 && b.Kind != HorseKind.Pack)).Distinct().ToList();
            if (terrain == TerrainType.Snow)
                pool = pool.Concat(Horses.Breeds.Where(b =>
                    b.SnowGrazing > 1.5 && b.Kind != HorseKind.Pack)).Distinct().ToList();
            // When culture and terrain give nothing, a fixed trio of breed ids forms the pool
            // instead.
            if (pool.Count == 0)
                pool = Horses.Breeds.Where(b =>
                    b.Id == "breed.rouncey" || b.Id == "breed.courser" || b.Id == "breed.steppe").ToList();
            // Sorting by id with ordinal comparison makes the pick independent of the breed
            // table's order and of the current culture settings.
            pool = pool.OrderBy(b => b.Id, StringComparer.Ordinal).ToList();
            // The hash of "ranch:" plus the village id, taken modulo the pool size, indexes the
            // sorted pool; the prefix differs from the one IsHorseRanch hashes.
            return pool[(int)(StableHash.Fnv1a64("ranch:" + village.Id) % (ulong)pool.Count)];
        }

        /// <summary>
        /// A ranch counts toward a town only when its BoundTo id names that town; every call scans
        /// all settlements.
        /// </summary>
        internal IEnumerable<Settlement> BoundRanches(Settlement town) =>
            State.Settlements.Where(v => IsHorseRanch(v) && v.BoundTo == town.Id);

        /// <summary>
        /// Integer division groups days into weeks: days 0 to 6 are period 0, days 7 to 13 are
        /// period 1.
        /// </summary>
        internal static long MarketPeriod(long day) => day / 7;

        /// <summary>
        /// Number of horses a market stocks per period; a null settlement, an ordinary village or a
        /// ranch under raid gets zero.
        /// </summary>
        public int HorseMarketSize(Settlement s)
        {
            if (s == null)
                return 0;
            if (s.Type == SettlementType.Town)
            {
                // Only bound ranches that are not being raided and have damage under 50 add to a
                // town's stock.
                int ranches = BoundRanches(s).Count(v =>
                    !C.IsVillageBeingRaided(v) && (v.VillageRecovery?.Damage ?? 0) < 50);
                // Three horses base, two per healthy ranch and one more at prosperity 3000 or
                // above, capped at nine: two healthy ranches at prosperity 3500 give 3 + 4 + 1 =
                // 8.
                return Math.Min(9, 3 + 2 * ranches + (s.Prosperity >= 3000 ? 1 : 0));
            }
            if (!IsHorseRanch(s) || C.IsVillageBeingRaided(s))
                return 0;
            // Damage is clamped to 0..100 and turned into the fraction left standing, so damage 40
            // leaves 0.6.
            double recovery = 1.0 - Math.Max(0, Math.Min(100, s.VillageRecovery?.Damage ?? 0)) / 100.0;
            // Prosperity 500 gives min(6, 2 + 2) = 4, times 0.6 is 2.4, which rounds to 2 horses;
            // Math.Round sends midpoints to the even number, so 2.5 also becomes 2.
            return (int)Math.Round(Math.Min(6, 2 + s.Prosperity / 250.0) * recovery);
        }

        /// <summary>
        /// Multiplier on a horse's value when the player buys it. Towns start at 1.15 and drop 0.05
        /// per bound ranch, counting at most three. Unlike HorseMarketSize, raided or damaged
        /// ranches still count. Ranches sell at 0.9.
        /// </summary>
        internal double HorseMarketMarkup(Settlement s)
        {
            double markup = (s.Type == SettlementType.Town
                ? 1.15 - 0.05 * Math.Min(3, BoundRanches(s).Count()) : 0.9);
            // The horse-trader perk takes another tenth off: a town with two bound ranches gives
            // 1.15 - 0.10 = 1.05, and with the perk 1.05 × 0.9 = 0.945.
            return markup * (C.ClanHasRidingPerk("perk.riding.horse_trader") ? 0.9 : 1.0);
        }

        /// <summary>
        /// Rebuilds a settlement's stock at most once per period. A stamp matching the current week
        /// returns at once. A new week discards every horse standing in that market, including
        /// horses the player sold there, before rolling fresh ones.
        /// </summary>
        internal void RefreshHorseMarket(Settlement s)
        {
            HorsesState market = State.Horses;
            long period = MarketPeriod(State.Clock.Day);
            if (market.MarketPeriods.TryGetValue(s.Id, out long stamped) && stamped == period)
                return;
            foreach (string id in market.Horses.Values.Where(h =>
                h.Place == HorsePlace.Market && h.PlaceId == s.Id).Select(h => h.Id).ToList())
                market.Horses.Remove(id);

            // The stream is seeded from the settlement id, the period and the campaign seed, so
            // the same settlement and week produce the same stock; adding, removing or reordering
            // draws below changes every horse after them.
            RandomStream fork = new RandomStream(
                "horses.market." + s.Id + "." + period.ToString(CultureInfo.InvariantCulture),
                State.Random.Seed);
            bool town = s.Type == SettlementType.Town;
            // A town leans toward the breeds of all its bound ranches, a ranch only toward its own
            // breed.
            List<HorseBreedDef> ranchBreeds = town
                ? BoundRanches(s).Select(RanchBreed).Where(b => b != null).ToList()
                : new List<HorseBreedDef> { RanchBreed(s) };
            // One weight per entry of Horses.Breeds in table order, which lets the index from
            // PickWeighted be used on Horses.Breeds directly.
            List<double> weights = Horses.Breeds.Select(b =>
            {
                double w = 0.15;
                if (b.Cultures.Contains(s.CultureId))
                    w += 3.0;
                // Each bound ranch raising this breed adds 4 in a town, and a ranch adds 8 for its
                // own breed; a ranch's own breed that also belongs to the village's culture weighs
                // 0.15 + 3 + 8 = 11.15.
                w += ranchBreeds.Count(r => r.Id == b.Id) * (town ? 4.0 : 8.0);
                // Pack breeds with no culture get a flat weight that replaces, rather than adds
                // to, everything above.
                if (b.Kind == HorseKind.Pack && b.Cultures.Length == 0)
                    w = town ? 1.2 : 0.8;
                // War horses are scarcer at ranches: the 11.15 above would fall to 4.46.
                if (!town && b.Kind == HorseKind.War)
                    w *= 0.4;
                return w;
            }).ToList();

            int count = HorseMarketSize(s);
            // Prosperity scaled to 0..1, reaching 1 at 6000; only town skill rolls use it.
            double prosperity = Math.Max(0, Math.Min(1, s.Prosperity / 6000.0));
            for (int i = 0; i < count; i++)
            {
                // Math.Max turns a negative result from PickWeighted into index 0, the first breed
                // in the table.
                HorseBreedDef breed = Horses.Breeds[Math.Max(0, fork.PickWeighted(weights))];
                // Town stock is 3 to 10 years old, ranch stock 1.5 to 8.
                double age = town ? fork.Range(3.0, 10.0) : fork.Range(1.5, 8.0);
                // Town skill runs from -0.01 up to -0.01 + 0.05 × prosperity, so a town at 3000
                // tops out at 0.015; ranch skill spans -0.02 to 0.04 whatever the prosperity.
                double skill = town ? -0.01 + 0.05 * prosperity * fork.NextDouble()
                                    : -0.02 + 0.06 * fork.NextDouble();
                HorseState horse = C.CreateHorse(breed, fork, age, skill,
                    (town ? "Bought at " : "Raised at ") + s.Name, true);
                horse.Place = HorsePlace.Market;
                horse.PlaceId = s.Id;
                // Records which week's roll the horse came from.
                horse.StockPeriod = period;
                horse.Condition = Math.Round(fork.Range(0.85, 1.0), 3);
                // Only town stock, and within it only non-pack horses, arrives with experience, 0
                // to 320.
                if (town && breed.Kind != HorseKind.Pack)
                    horse.Experience = Math.Round(fork.Range(0.0, 320.0), 1);
                market.Horses[horse.Id] = horse;
            }
            // Stamping after the loop marks the week as rolled, so later calls in the same period
            // keep these horses, minus any bought.
            market.MarketPeriods[s.Id] = period;
            State.Touch();
        }

        /// <summary>
        /// Unknown ids, settlements without a market and a missing horse table give an empty list.
        /// Otherwise the stock is refreshed first, so the list matches the current period.
        /// </summary>
        public List<HorseState> MarketHorses(string settlementId)
        {
            Settlement s = State.Settlements.Get(settlementId ?? "");
            if (!HasHorseMarket(s) || State.Horses?.Horses == null)
                return new List<HorseState>();
            RefreshHorseMarket(s);
            // Sorted by breed kind, then most valuable first, then ordinal id, so horses of equal
            // value keep a fixed order.
            return State.Horses.Horses.Values
                .Where(h => h.Place == HorsePlace.Market && h.PlaceId == s.Id)
                .OrderBy(h => Campaign.BreedOf(h)?.Kind)
                .ThenByDescending(C.HorseValue)
                .ThenBy(h => h.Id, StringComparer.Ordinal).ToList();
        }

        /// <summary>A market that a week with no visit has forgotten is
        /// rolled again the day someone arrives; the tent is pulled down
        /// once a fortnight of neglect has gone by.</summary>
        internal void PruneHorseMarkets()
        {
            HorsesState market = State.Horses;
            long period = MarketPeriod(State.Clock.Day);
            foreach (KeyValuePair<string, long> entry
                     in market.MarketPeriods.ToList())
            {
                // An entry survives if it was stamped this period or the one before and its
                // settlement still exists. Day 20 is period 2, so stamps 1 and 2 stay, while a
                // stamp of 0 goes along with its horses.
                if (entry.Value >= period - 1 && State.Settlements.Contains(entry.Key))
                    continue;
                // Only horses still standing in that market are removed; bought horses have moved
                // to the party and are not touched.
                foreach (string id in market.Horses.Values.Where(h =>
                    h.Place == HorsePlace.Market && h.PlaceId == entry.Key)
                    .Select(h => h.Id).ToList())
                    market.Horses.Remove(id);
                // Dropping the stamp makes the next visit roll a fresh stock for the current week.
                market.MarketPeriods.Remove(entry.Key);
            }
        }

        /// <summary>
        /// Returns the first failing condition for trading at the current place, or an empty string
        /// when trade may go ahead; the purchase and sale quotes and every stud check start from
        /// it.
        /// </summary>
        public string HorseMarketReason()
        {
            string disguise = C.DisguiseBlockReason();
            if (disguise.Length > 0)
                return disguise;
            string cargo = C.CargoCommandReason();
            if (cargo.Length > 0)
                return cargo;
            Party player = State.PlayerParty;
            // A pending encounter, one in progress, or a reservation on the player's party blocks
            // trade.
            if (!string.IsNullOrEmpty(State.Player.PendingEncounterId) ||
                !string.IsNullOrEmpty(player.EncounterId) ||
                C.MilitaryPartyReserved(player.Id))
                return "Deal with the encounter first.";
            Settlement place = C.CurrentSettlement();
            // HasHorseMarket also rejects a null current settlement, so place is non-null for the
            // checks after it and for every caller that gets an empty reason back.
            if (!HasHorseMarket(place) ||
                Vec2.Distance(player.Position, place.Position) > InteractRadius ||
                !C.CanEnter(player, place))
                return "Find a friendly town or horse ranch.";
            // Refusing a settlement with no market object lets the buy and sell paths use
            // place.Market directly once this returns empty.
            if (place.Market == null)
                return "This market is unavailable.";
            return "";
        }

        /// <summary>What the horse costs at the market it stands in.</summary>
        public long HorseBuyPrice(HorseState horse)
        {
            // A horse with a null PlaceId, or one not standing in a known settlement, finds no
            // place and is priced at 0.
            Settlement place = State.Settlements.Get(horse?.PlaceId ?? "");
            if (horse == null || place == null)
                return 0;
            // Value times the markup, rounded and never below 1 denar: a horse worth 1000 in a
            // town with no bound ranches costs 1150 without the perk.
            return Math.Max(1, (long)Math.Round(C.HorseValue(horse) * HorseMarketMarkup(place)));
        }

        public long HorseSalePrice(HorseState horse)
        {
            if (horse == null)
                return 0;
            // The player receives 55% of the horse's value, or 70% with the horse-trader perk: a
            // horse worth 1000 sells for 550 or 700, never below 1.
            return Math.Max(1, (long)Math.Round(C.HorseValue(horse) *
                (C.ClanHasRidingPerk("perk.riding.horse_trader") ? 0.7 : 0.55)));
        }

        /// <summary>
        /// The price is filled in before any check, so a refused quote still shows what the horse
        /// would cost.
        /// </summary>
        public HorseTradeQuote QuoteHorsePurchase(string horseId)
        {
            HorseState horse = C.Horse(horseId);
            HorseTradeQuote quote = new HorseTradeQuote
                { Total = HorseBuyPrice(horse), Reason = HorseMarketReason() };
            // The reason comes from HorseMarketReason, so whenever it is empty the current
            // settlement exists and has a market for the checks below.
            if (!quote.Ok)
                return quote;
            Settlement place = C.CurrentSettlement();
            // The horse must be in stock at this settlement, not at another market. The player's
            // gold must cover the total. The sale is refused if it would push the seller's gold
            // past long.MaxValue.
            if (horse == null || horse.Place != HorsePlace.Market ||
                horse.PlaceId != place.Id)
                quote.Reason = "Not for sale here.";
            else if (State.PlayerClan.Gold < quote.Total)
                quote.Reason = "Not enough denars.";
            else if (place.Market.Gold > long.MaxValue - quote.Total)
                quote.Reason = "The seller can't hold any more money.";
            return quote;
        }

        /// <summary>
        /// Buying moves the horse into the player's party herd, pays the settlement's market and
        /// charges the clan through the ledger; the quote has already checked gold on both sides.
        /// </summary>
        public CommandResult BuyHorse(string horseId)
        {
            HorseTradeQuote quote = QuoteHorsePurchase(horseId);
            if (!quote.Ok)
                return CommandResult.Fail(quote.Reason);
            HorseState horse = C.Horse(horseId);
            Settlement place = C.CurrentSettlement();
            horse.Place = HorsePlace.Party;
            horse.PlaceId = State.PlayerPartyId;
            horse.AcquiredDay = State.Clock.Day;
            place.Market.Gold += quote.Total;
            string message = "Bought " + horse.Name + ", a " +
                C.HorseAge(horse).ToString("0", CultureInfo.InvariantCulture) + "-year-old " +
                C.BreedName(horse).ToLowerInvariant() + ", for " +
                quote.Total.ToString("N0", CultureInfo.InvariantCulture) + " denars at " +
                place.Name + ".";
            // One message serves as the ledger entry, the economy log line and the command result.
            State.Transact(State.PlayerClan, -quote.Total, LedgerAccount.Horses, message);
            State.AddLog(LogCategory.Economy, message, place.Id);
            State.Touch();
            return CommandResult.Success(message);
        }

        public HorseTradeQuote QuoteHorseSale(string horseId)
        {
            HorseState horse = C.Horse(horseId);
            HorseTradeQuote quote = new HorseTradeQuote
                { Total = HorseSalePrice(horse), Reason = HorseMarketReason() };
            if (!quote.Ok)
                return quote;
            Settlement place = C.CurrentSettlement();
            // Only horses in the player's herd can be sold, never a mare in foal. The settlement's
            // market must hold enough gold to pay, with the refusal naming horse traders in towns
            // and ranchers elsewhere. The last check stops the clan's gold from overflowing long.
            if (horse == null || horse.Place != HorsePlace.Party ||
                horse.PlaceId != State.PlayerPartyId)
                quote.Reason = "You can only sell horses in your herd.";
            else if (horse.PregnantSinceDay >= 0)
                quote.Reason = horse.Name + " is in foal. Keep her until the foal is born.";
            else if (place.Market.Gold < quote.Total)
                quote.Reason = "The " + (place.Type == SettlementType.Town
                    ? "horse traders" : "ranchers") + " cannot afford " + horse.Name + ".";
            else if (State.PlayerClan.Gold > long.MaxValue - quote.Total)
                quote.Reason = "Your treasury's full.";
            return quote;
        }

        public CommandResult SellHorse(string horseId)
        {
            HorseTradeQuote quote = QuoteHorseSale(horseId);
            if (!quote.Ok)
                return CommandResult.Fail(quote.Reason);
            HorseState horse = C.Horse(horseId);
            Settlement place = C.CurrentSettlement();
            Hero rider = C.HorseRider(horse);
            // A ridden horse is dismounted first, so no hero keeps a mount that now stands in the
            // market.
            if (rider != null)
                rider.MountId = "";
            // Refreshing before placing the horse stamps this week, so a later MarketHorses call
            // does not reroll and wipe the horse just sold; it stays on sale until a new week
            // replaces the stock.
            RefreshHorseMarket(place);
            horse.Place = HorsePlace.Market;
            horse.PlaceId = place.Id;
            horse.StockPeriod = MarketPeriod(State.Clock.Day);
            // The horse's bonds are cleared as it changes hands.
            horse.Bond.Clear();
            place.Market.Gold -= quote.Total;
            string message = "Sold " + horse.Name + " for " +
                quote.Total.ToString("N0", CultureInfo.InvariantCulture) + " denars at " +
                place.Name + ".";
            State.Transact(State.PlayerClan, quote.Total, LedgerAccount.Horses, message);
            State.AddLog(LogCategory.Economy, message, place.Id);
            State.Touch();
            return CommandResult.Success(message);
        }

        /// <summary>
        /// Null when the horse state or farm list is missing or no farm matches; BuyStudFarmReason
        /// refuses a second farm at a settlement that already has one, so the first match is the
        /// farm bought there.
        /// </summary>
        public StudFarmState StudFarm(string settlementId) =>
            State.Horses?.StudFarms?.FirstOrDefault(f => f.SettlementId == settlementId);

        /// <summary>
        /// Six horses, or ten with the stud-master perk.
        /// </summary>
        public int StudCapacity() =>
            6 + (C.ClanHasRidingPerk("perk.riding.stud_master") ? 4 : 0);

        /// <summary>
        /// Every horse whose place is this stud, foals placed there included.
        /// </summary>
        public IEnumerable<HorseState> StudHorses(string settlementId)
        {
            if (State.Horses?.Horses != null)
                return State.Horses.Horses.Values.Where(h =>
                    h.Place == HorsePlace.Stud && h.PlaceId == settlementId);
            return Enumerable.Empty<HorseState>();
        }

        /// <summary>
        /// Stud actions need everything a market visit needs, plus standing in the farm's own
        /// village with a farm owned there.
        /// </summary>
        internal string StudVisitReason(string settlementId)
        {
            string place = HorseMarketReason();
            if (place.Length > 0)
                return place;
            Settlement here = C.CurrentSettlement();
            if (here == null || here.Id != settlementId)
                return "Go to the stud farm's village.";
            if (StudFarm(settlementId) == null)
                return "You don't own a stud farm here.";
            return "";
        }

        /// <summary>
        /// Checks market conditions first, then that this is a ranch, then that no farm is owned
        /// here, then the price.
        /// </summary>
        public string BuyStudFarmReason()
        {
            string where = HorseMarketReason();
            if (where.Length > 0)
                return where;
            Settlement place = C.CurrentSettlement();
            if (!IsHorseRanch(place))
                return "Stud farms are bought at horse-ranch villages.";
            if (StudFarm(place.Id) != null)
                return "You already own this one.";
            if (State.PlayerClan.Gold < StudFarmCost)
                return "A stud farm costs " + StudFarmCost.ToString("N0", CultureInfo.InvariantCulture) + " denars.";
            return "";
        }

        public CommandResult BuyStudFarm()
        {
            string why = BuyStudFarmReason();
            if (why.Length > 0)
                return CommandResult.Fail(why);
            Settlement place = C.CurrentSettlement();
            // Upkeep tracking starts on the purchase day.
            State.Horses.StudFarms.Add(new StudFarmState
            {
                SettlementId = place.Id,
                PurchasePrice = StudFarmCost,
                BoughtDay = State.Clock.Day,
                LastUpkeepDay = State.Clock.Day
            });
            string message = "Bought the stud farm at " + place.Name + " for " +
                StudFarmCost.ToString("N0", CultureInfo.InvariantCulture) +
                " denars.";
            State.Transact(State.PlayerClan, -StudFarmCost,
                LedgerAccount.Horses, message);
            State.AddLog(LogCategory.Economy, message, place.Id);
            State.Touch();
            return CommandResult.Success(message +
                " Leave horses here to rest, train and breed.");
        }

        /// <summary>
        /// A farm can only be sold empty, so no horse is left placed at a stud that is no longer
        /// owned.
        /// </summary>
        public string SellStudFarmReason(string settlementId)
        {
            string where = StudVisitReason(settlementId);
            if (where.Length > 0)
                return where;
            if (StudHorses(settlementId).Any())
                return "Take every horse out of the stud farm first.";
            return "";
        }

        public CommandResult SellStudFarm(string settlementId)
        {
            string why = SellStudFarmReason(settlementId);
            if (why.Length > 0)
                return CommandResult.Fail(why);
            StudFarmState farm = StudFarm(settlementId);
            // Integer division halves the stored price, rounding an odd price down.
            long sale = farm.PurchasePrice / 2;
            State.Horses.StudFarms.Remove(farm);
            Settlement settlement = State.Settlements.Require(settlementId);
            string message = "Sold the stud farm at " + settlement.Name + " for " +
                sale.ToString("N0", CultureInfo.InvariantCulture) + " denars.";
            State.Transact(State.PlayerClan, sale, LedgerAccount.Horses, message);
            State.AddLog(LogCategory.Economy, message, settlement.Id);
            State.Touch();
            return CommandResult.Success(message);
        }

        public string StableAtStudReason(string horseId)
        {
            HorseState horse = C.Horse(horseId);
            Settlement place = C.CurrentSettlement();
            // A null current settlement becomes an empty id, which fails the visit check.
            string why = StudVisitReason(place?.Id ?? "");
            if (why.Length > 0)
                return why;
            if (horse == null || horse.Place != HorsePlace.Party ||
                horse.PlaceId != State.PlayerPartyId)
                return "Pick a horse from your herd.";
            // Counts every horse already at this stud: without the perk a seventh horse is
            // refused.
            if (StudHorses(place.Id).Count() >= StudCapacity())
                return "The stud farm is full (" + StudCapacity() + " horses).";
            return "";
        }

        /// <summary>Explicitly leaves a horse at the stud farm to rest - no
        /// day elapses, it just stops being yours to ride until you come
        /// back and take it.</summary>
        public CommandResult StableAtStud(string horseId)
        {
            string why = StableAtStudReason(horseId);
            if (why.Length > 0)
                return CommandResult.Fail(why);
            HorseState horse = C.Horse(horseId);
            Settlement place = C.CurrentSettlement();
            Hero rider = C.HorseRider(horse);
            if (rider != null)
                rider.MountId = "";
            // No day passes; the horse simply leaves the herd until taken back.
            horse.Place = HorsePlace.Stud;
            horse.PlaceId = place.Id;
            State.Touch();
            return CommandResult.Success(horse.Name + " was left at the stud farm.");
        }

        /// <summary>
        /// Taking a horse out needs the player at that horse's own stud; no capacity or herd limit
        /// is checked.
        /// </summary>
        public string TakeFromStudReason(string horseId)
        {
            HorseState horse = C.Horse(horseId);
            if (horse == null || horse.Place != HorsePlace.Stud)
                return "Pick a horse at a stud farm.";
            return StudVisitReason(horse.PlaceId);
        }

        public CommandResult TakeFromStud(string horseId)
        {
            string why = TakeFromStudReason(horseId);
            if (why.Length > 0)
                return CommandResult.Fail(why);
            HorseState horse = C.Horse(horseId);
            horse.Place = HorsePlace.Party;
            horse.PlaceId = State.PlayerPartyId;
            State.Touch();
            return CommandResult.Success(horse.Name + " joined your party's herd.");
        }

        /// <summary>
        /// 77 days, or round(57.75) = 58 with the stud-master perk.
        /// </summary>
        public int GestationDays() =>
            (int)Math.Round(FoalGestationDays *
                (C.ClanHasRidingPerk("perk.riding.stud_master") ? 0.75 : 1.0));

        /// <summary>
        /// Checks run in a fixed order and only the first problem is reported.
        /// </summary>
        public string BreedReason(string mareId, string stallionId)
        {
            HorseState mare = C.Horse(mareId);
            HorseState stallion = C.Horse(stallionId);
            if (mare == null || mare.Place != HorsePlace.Stud)
                return "Pick a mare at your stud farm.";
            string where = StudVisitReason(mare.PlaceId);
            if (where.Length > 0)
                return where;
            // Both horses must stand at the same stud.
            if (stallion == null || stallion.Place != HorsePlace.Stud ||
                stallion.PlaceId != mare.PlaceId)
                return "Pick a stallion at the same stud farm.";
            if (mare.Sex != HorseSex.Mare)
                return mare.Name + " is not a mare.";
            if (stallion.Sex != HorseSex.Stallion)
                return stallion.Name + " is not a stallion.";
            if (mare.PregnantSinceDay >= 0)
                return mare.Name + " is already in foal.";
            double mareAge = C.HorseAge(mare), sireAge = C.HorseAge(stallion);
            // Age windows are inclusive: 3 to 20 for mares, 3 to 22 for stallions.
            if (mareAge < 3 || mareAge > 20)
                return mare.Name + " must be between 3 and 20 years old to foal.";
            if (sireAge < 3 || sireAge > 22)
                return stallion.Name + " must be between 3 and 22 years old to sire foals.";
            // A LastFoalDay below zero means no earlier foal. Otherwise thirty days of rest apply:
            // if the last foal came on day 100, on day 110 the mare needs 20 more days.
            if (mare.LastFoalDay >= 0 && State.Clock.Day - mare.LastFoalDay < 30)
                return mare.Name + " needs " + (30 - (State.Clock.Day - mare.LastFoalDay)) +
                    " more days of rest after her last foal.";
            if (mare.Injury == HorseInjury.Grave || stallion.Injury == HorseInjury.Grave)
                return "Neither can be gravely hurt.";
            // Refuses parent and child in either direction and any pair sharing a sire or a dam;
            // the length checks keep two horses with no recorded sire or dam from counting as
            // siblings.
            if (mare.SireId == stallion.Id || stallion.SireId == mare.Id ||
                mare.DamId == stallion.Id || stallion.DamId == mare.Id ||
                (mare.SireId.Length > 0 && mare.SireId == stallion.SireId) ||
                (mare.DamId.Length > 0 && mare.DamId == stallion.DamId))
                return "Your grooms will not breed such close relatives.";
            return "";
        }

        /// <summary>
        /// Mating only marks the mare. The stallion's id, name, breed and traits are copied onto
        /// her now, so the foal can still be made if the stallion is later sold or lost.
        /// </summary>
        public CommandResult BreedHorses(string mareId, string stallionId)
        {
            string why = BreedReason(mareId, stallionId);
            if (why.Length > 0)
                return CommandResult.Fail(why);
            HorseState mare = C.Horse(mareId);
            HorseState stallion = C.Horse(stallionId);
            mare.PregnantSinceDay = State.Clock.Day;
            mare.FoalSireId = stallion.Id;
            mare.FoalSireName = stallion.Name;
            mare.FoalSireBreedId = stallion.BreedId;
            // The order is fixed: Foal reads index 0 as speed through index 6 as coat, so adding
            // or reordering traits must change both places together.
            mare.FoalSireTraits = new List<double>
            {
                stallion.Speed, stallion.Manoeuvre, stallion.Charge,
                stallion.HitPoints, stallion.Stamina, stallion.Temperament,
                stallion.Coat
            };
            string message = mare.Name + " is in foal to " + stallion.Name +
                ". The foal is due in about " + GestationDays() + " days.";
            State.AddLog(LogCategory.Economy, message, mare.PlaceId);
            State.Touch();
            return CommandResult.Success(message);
        }

        /// <summary>Creates the foal of an in-foal mare at her stud farm,
        /// blending her traits with those recorded for the sire.</summary>
        internal HorseState Foal(HorseState mare, Settlement stud)
        {
            // Foals draw from the shared "horses" stream rather than a per-event seeded fork.
            RandomStream rng = State.Random.Get("horses");
            // A mare with no recorded traits falls back through Trait on the sire breed's base
            // values.
            List<double> traits = mare.FoalSireTraits ?? new List<double>();
            // An unknown sire breed is treated as the mare's own, which makes the foal purebred.
            HorseBreedDef sireBreed = Horses.Breed(mare.FoalSireBreedId) ?? Campaign.BreedOf(mare);
            // The breeder perk raises every blended trait by 4% before clamping.
            double bias = C.ClanHasRidingPerk("perk.riding.breeder") ? 0.04 : 0;
            // Each trait is the parents' average with a little variation,
            // kept between 70% and 135% of the two breeds' mean.
            double Trait(int f, double fallback) => f < traits.Count ? traits[f] : fallback;
            // Example: dam speed 40, sire 44, breed mean 42, no perk and a Gaussian draw of 0 give
            // 42; the bounds here are 29.4 and 56.7, and the result is rounded to two places.
            double Child(double dam, double sire, double breedMean) =>
                Math.Round(Math.Max(breedMean * 0.7,
                    Math.Min(breedMean * 1.35,
                        (dam + sire) / 2.0 * (1 + bias + 0.05 * Campaign.Gaussian(rng)))), 2);
            HorseBreedDef breed = Campaign.BreedOf(mare);
            // Index 6 holds the sire's coat, so this value is the sire's coat when one was
            // recorded and the mare's otherwise.
            int mareCoat = (int)Trait(6, mare.Coat);
            // A draw below 0.45 gives the foal the mare's coat and below 0.9 the value above;
            // anything higher picks a random coat from the dam breed's list.
            double coatChance = rng.NextDouble();
            // The foal takes the dam's breed. The random draws happen in the order the members are
            // written, so reordering them changes results for the same stream.
            HorseState foal = new HorseState
            {
                Id = C.NewHorseId(),
                Name = Horses.RandomName(rng),
                BreedId = breed.Id,
                // A foal whose sire is a different breed is a crossbreed.
                CrossBreedId = sireBreed.Id != breed.Id ? sireBreed.Id : mare.CrossBreedId ?? "",
                Sex = rng.Chance(0.5) ? HorseSex.Stallion : HorseSex.Mare,
                Coat = coatChance < 0.45 ? mare.Coat
                    : coatChance < 0.9 ? mareCoat
                    : breed.Coats[rng.Range(0, breed.Coats.Length)],
                BornDay = State.Clock.Day,
                Speed = Child(mare.Speed, Trait(0, sireBreed.Speed),
                    (breed.Speed + sireBreed.Speed) / 2),
                Manoeuvre = Child(mare.Manoeuvre, Trait(1, sireBreed.Manoeuvre),
                    (breed.Manoeuvre + sireBreed.Manoeuvre) / 2),
                Charge = Child(mare.Charge, Trait(2, sireBreed.Charge),
                    (breed.Charge + sireBreed.Charge) / 2),
                HitPoints = Math.Round(Child(mare.HitPoints, Trait(3, sireBreed.HitPoints),
                    (breed.HitPoints + sireBreed.HitPoints) / 2), 1),
                Stamina = Math.Min(100, Child(mare.Stamina, Trait(4, sireBreed.Stamina),
                    (breed.Stamina + sireBreed.Stamina) / 2)),
                Temperament = Math.Max(0, Math.Min(100,
                    (int)Math.Round((mare.Temperament + Trait(5, sireBreed.Temperament)) / 2.0 +
                        Campaign.Gaussian(rng) * 8))),
                Place = HorsePlace.Stud,
                PlaceId = stud.Id,
                Condition = 1,
                AcquiredDay = State.Clock.Day,
                SireId = mare.FoalSireId ?? "",
                DamId = mare.Id,
                SireName = mare.FoalSireName ?? "",
                DamName = mare.Name,
                Origin = "Bred at " + stud.Name
            };
            // Only the new horse is built here: the mare's fields are read, not changed, and the
            // foal is not added to the horse table by this method.
            return foal;
        }
    }
}
