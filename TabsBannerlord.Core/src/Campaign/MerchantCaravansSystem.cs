using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Merchant caravans — every town's own wholesalers, bigger than the player's
    /// trading convoys, formed, replaced and settled by the towns they belong to.
    /// </summary>
    internal sealed class MerchantCaravansSystem
    {
        readonly Campaign C;
        internal MerchantCaravansSystem(Campaign host) { C = host; }

        ContentDatabase Content { get { return C.Content; } }
        CampaignState State { get { return C.State; } }

        /// <summary>A town's own merchant convoy.</summary>
        public bool IsMerchantCaravan(Party p)
        {
            return p != null && p.Kind == PartyKind.Caravan && !string.IsNullOrEmpty(p.MerchantTownId);
        }

        /// <summary>A town's long-distance caravanner, alive and on the roads.</summary>
        public CaravanState MerchantCaravanOf(string townId)
        {
            return State.Caravans.FirstOrDefault(c => c.Merchant && c.IsActive && c.HomeSettlementId == townId);
        }

        /// <summary>
        /// Makes sure the replacement clock exists and, the first time, gives
        /// every solvent town a caravan.
        /// </summary>
        public void EnsureMerchantCaravans()
        {
            if (State.MerchantCaravanDue == null)
            {
                State.MerchantCaravanDue = new SortedDictionary<string, long>(StringComparer.Ordinal);
                State.Touch();
            }
            // The initial wave runs only once per campaign; after that, replacements come only
            // through DailyMerchantCaravans.
            if (State.MerchantCaravansStarted) return;
            StartMerchantCaravans();
        }

        /// <summary>One caravan per town that has somewhere to go and the means to go.</summary>
        public void StartMerchantCaravans()
        {
            if (State.MerchantCaravanDue == null)
                State.MerchantCaravanDue = new SortedDictionary<string, long>(StringComparer.Ordinal);
            foreach (Settlement town in Towns())
            {
                // Start-up may run after some caravans already exist; towns with a live caravan
                // are skipped so no town gets two.
                if (MerchantCaravanOf(town.Id) != null) continue;
                if (MerchantCaravanReason(town).Length > 0) continue;
                FormMerchantCaravan(town, replacement: false);
            }
            State.MerchantCaravansStarted = true;
            State.Touch();
        }

        internal IEnumerable<Settlement> Towns()
        {
            return State.Settlements.Where(s => s.Type == SettlementType.Town).OrderBy(s => s.Id, StringComparer.Ordinal).ToList();
        }

        /// <summary>Why a town cannot send out a caravan now; "" if it can.</summary>
        public string MerchantCaravanReason(Settlement town)
        {
            if (town == null || town.Type != SettlementType.Town) return "Only towns send out merchant caravans.";
            Clan owner = State.Clans.Get(town.OwnerClanId);
            if (owner == null || owner.IsBandit || owner.IsEliminated) return "The town has no rightful holder.";
            if (C.IsSettlementBesieged(town)) return "The town is under siege.";
            if (town.Market?.Stock == null || !town.Market.Initialized) return "The market here is closed.";
            // A probe size of 30 only tests whether any escort can be formed; the real size is
            // chosen in FormMerchantCaravan.
            if (MerchantCaravanEscort(town.CultureId, 30).Count == 0) return "Nobody here to guard a caravan.";
            return "";
        }

        /// <summary>Raises one town's merchant caravan and its escort.</summary>
        internal Party FormMerchantCaravan(Settlement town, bool replacement)
        {
            RandomStream stream = State.Random.Get("world");
            long now = State.Clock.Minute;
            Party party = new Party
            {
                Id = State.Ids.Allocate("party"),
                Name = "Caravan of " + town.Name,
                Kind = PartyKind.Caravan,
                ClanId = town.OwnerClanId,
                HomeSettlementId = town.Id,
                MerchantTownId = town.Id,
                State = PartyState.InSettlement,
                CurrentSettlementId = town.Id,
                Position = town.Position,
                Gold = 2000,
                Morale = 50,
                CreatedAtMinute = now,
                NextThinkMinute = now,
                WaitUntilMinute = now + 60 * stream.Range(1, 25),
            };
            // The founding size is jittered by -2 to +2 per caravan, so the crew can start
            // slightly off the stable size that later settlement and the go-home check measure
            // against.
            foreach (var troop in MerchantCaravanEscort(town.CultureId, MerchantCaravanSizeFor(town) + stream.Range(-2, 3)))
                party.Troops.Add(troop.Item1, troop.Item2);
            CaravanState caravan = new CaravanState
            {
                Id = State.Ids.Allocate("caravan"),
                PartyId = party.Id,
                OwnerClanId = party.ClanId,
                HomeSettlementId = town.Id,
                StartedMinute = now,
                Merchant = true,
            };
            State.Parties.Add(party);
            State.Caravans.Add(caravan);
            State.MerchantCaravanDue.Remove(town.Id);
            C.ResupplyCaravan(party, town);
            if (replacement)
                State.AddLog(LogCategory.Economy, "The merchants of " + town.Name + " sent out a new caravan.", party.Id, town.Id);
            State.Touch();
            return party;
        }

        /// <summary>
        /// How many the convoy starts with — well guarded, and deliberately bigger
        /// than the player's trading caravans. The size is stable per town and
        /// scaled by its prosperity.
        /// </summary>
        public int MerchantCaravanSizeFor(Settlement town)
        {
            if (town == null) return 30;
            // The hash is reduced modulo 1000, so jitter runs from 0.65 up to 1.3999 and depends
            // only on the town id, so a town's size never changes between calls or saves. Example:
            // a hash ending in 500 gives 0.65 + 0.7 * 0.5 = 1.0.
            double jitter = 0.65 + 0.7 * (StableHash.Fnv1a64("caravan-size|" + town.Id) % 1000) / 1000.0;
            // Prosperity is clamped into a 0.85 to 1.2 factor. Prosperity 600 gives 0.7 + 0.4 =
            // 1.1, and anything at 750 or above hits the 1.2 ceiling.
            double wealth = Math.Max(0.85, Math.Min(1.2, 0.7 + town.Prosperity / 1500.0));
            // Example: jitter 1.0 and wealth 1.1 give round(33.0) = 33. The floor of 12 only binds
            // when both factors sit near their minimum (30 * 0.65 * 0.85 is about 16.6, so it
            // never binds within the clamps).
            return Math.Max(12, (int)Math.Round(30 * jitter * wealth));
        }

        /// <summary>
        /// The escort a merchant caravan starts with: the rank-and-file infantry of
        /// its own culture, with a few better-trained foot, archers and a mounted
        /// wing. Plain recruits, no monsters or siege engines. An unknown or
        /// missing culture yields an empty escort rather than a mixed one.
        /// </summary>
        public List<(string, int)> MerchantCaravanEscort(string cultureId, int size)
        {
            List<(string, int)> escort = new List<(string, int)>();
            if (size <= 0) return escort;
            List<UnitDef> units = Content.Units.Where(u => u.Culture == cultureId
                && u.Slots == 1 && u.Workload <= 3
                && u.Role != TroopRole.Monster && u.Role != TroopRole.Siege).ToList();
            UnitDef UnitOfTier(Func<UnitDef, bool> fits, int tier)
            {
                // Ties in distance from the wanted tier prefer the lower tier, then the ordinal
                // id, so the pick is deterministic for the same content.
                return units.Where(fits).OrderBy(u => Math.Abs(u.Tier - tier)).ThenBy(u => u.Tier)
                    .ThenBy(u => u.Id, StringComparer.Ordinal).FirstOrDefault();
            }
            UnitDef foot = UnitOfTier(u => u.Role == TroopRole.Infantry && !u.Mounted, 2)
                ?? C.UnitDef(Content.Cultures.Get(cultureId)?.BasicTroop ?? "");
            if (foot == null) return escort;
            UnitDef elite = UnitOfTier(u => u.Role == TroopRole.Infantry && !u.Mounted
                && u.Id != foot.Id && u.Tier > foot.Tier && u.Tier <= 4, 3);
            UnitDef archer = UnitOfTier(u => u.Role == TroopRole.Ranged && !u.Mounted && u.Tier <= 4, 2);
            UnitDef horse = UnitOfTier(u => (u.Role == TroopRole.Cavalry || u.Mounted) && u.Tier <= 5, 3);
            // Every escort with a mounted unit gets at least one rider. Example for size 33: 3
            // horsemen, 9 archers, 21 left over, of which 8 go to the elite foot and 13 to the
            // basic foot.
            int horsemen = horse == null ? 0 : Math.Max(1, size / 10);
            int archers = archer == null ? 0 : size * 3 / 10;
            // The remainder goes to foot, so the four stacks always add up to size. For a very
            // small size this can reach zero or below, and then no foot stack is added.
            int riders = size - horsemen - archers;
            int guard = elite == null ? 0 : riders * 2 / 5;
            if (riders - guard > 0) escort.Add((foot.Id, riders - guard));
            if (guard > 0) escort.Add((elite.Id, guard));
            if (archers > 0) escort.Add((archer.Id, archers));
            if (horsemen > 0) escort.Add((horse.Id, horsemen));
            return escort;
        }

        internal void DailyMerchantCaravans()
        {
            if (State.MerchantCaravanDue == null)
                State.MerchantCaravanDue = new SortedDictionary<string, long>(StringComparer.Ordinal);
            // A caravan's crew follows its home town's flag — a conquest that
            // changes who owns the town changes who owns the caravan.
            foreach (CaravanState c in State.Caravans.Where(x => x.Merchant && x.IsActive).ToList())
            {
                Party p = State.Parties.Get(c.PartyId);
                Settlement home = State.Settlements.Get(c.HomeSettlementId);
                // Nothing is done while the owner already matches. Parties still in a battle or
                // encounter are skipped and retried on a later day, so ownership is never switched
                // mid-fight.
                if (p == null || home == null || p.ClanId == home.OwnerClanId) continue;
                if (p.State == PartyState.Engaged || !string.IsNullOrEmpty(p.EncounterId)) continue;
                Clan owner = State.Clans.Get(home.OwnerClanId);
                // A town taken by bandits does not take over the caravan; it keeps its old owner
                // until a lawful clan holds the town.
                if (owner == null || owner.IsBandit) continue;
                p.ClanId = owner.Id;
                c.OwnerClanId = owner.Id;
                Settlement inside = p.State == PartyState.InSettlement ? State.Settlements.Get(p.CurrentSettlementId) : null;
                // The new owner may be hostile to the town the caravan is sitting in, so it is
                // pushed out rather than left inside a settlement it can no longer enter.
                if (inside != null && !C.CanEnter(p, inside)) C.LeaveSettlementInternal(p);
                // Forces an immediate rethink so the convoy re-plans under its new owner.
                p.NextThinkMinute = State.Clock.Minute;
                State.Touch();
            }
            if (!State.MerchantCaravansStarted) return;
            foreach (Settlement town in Towns())
            {
                if (MerchantCaravanOf(town.Id) != null)
                {
                    // A town with a live caravan must carry no pending due time, otherwise a stale
                    // entry could trigger a second caravan after the next loss.
                    if (State.MerchantCaravanDue.Remove(town.Id)) State.Touch();
                    continue;
                }
                long due;
                if (!State.MerchantCaravanDue.TryGetValue(town.Id, out due))
                {
                    // A town seen without a caravan and without a schedule, for example newly
                    // solvent or newly a town, waits the same 14 days (1440 minutes per day) as
                    // one that lost its convoy.
                    State.MerchantCaravanDue[town.Id] = State.Clock.Minute + 14 * 1440L;
                    State.Touch();
                    continue;
                }
                // Once due, the town keeps retrying daily until it can field a caravan; the due
                // entry is only removed by FormMerchantCaravan.
                if (State.Clock.Minute >= due && MerchantCaravanReason(town).Length == 0)
                    FormMerchantCaravan(town, replacement: true);
            }
        }

        /// <summary>
        /// When it heads for home: a bloodied convoy (fewer than half its
        /// founding men standing), or one carrying more than 6000 gold.
        /// </summary>
        internal bool MerchantCaravanShouldGoHome(Party p)
        {
            int crew = p.Troops.TotalHealthy;
            Settlement countFrom = State.Settlements.Get(p.MerchantTownId ?? "") ?? State.Settlements.Get(p.HomeSettlementId ?? "");
            // Half is measured against the town's stable founding size, not the jittered starting
            // crew. Example: size 33 sends it home below 16 healthy men.
            return crew < MerchantCaravanSizeFor(countFrom) / 2 || p.Gold > 6000;
        }

        /// <summary>
        /// Settling the crew's accounts at their own home town: missing guards are
        /// re-hired from the purse, a short purse is topped back up to the
        /// starting funds from the town's market (which keeps a reserve), and a
        /// purse above twice the starting funds pays its surplus into the market.
        /// </summary>
        internal void SettleMerchantAccounts(Party p, Settlement home)
        {
            MarketState market = home.Market;
            if (market == null || !market.Initialized) return;
            int founding = MerchantCaravanSizeFor(home);
            int vacancies = founding - p.Troops.TotalTroops;
            if (vacancies > 0)
            {
                int hired = 0;
                foreach (var troop in MerchantCaravanEscort(home.CultureId, vacancies))
                {
                    long fee = Math.Max(0, C.UnitDef(troop.Item1)?.RecruitCost ?? 0);
                    // A free unit is hired in full; otherwise only as many as the purse covers, so
                    // gold never goes negative here.
                    int n = fee == 0 ? troop.Item2 : (int)Math.Min(troop.Item2, p.Gold / fee);
                    if (n <= 0) continue;
                    p.Troops.Add(troop.Item1, n);
                    p.Gold -= n * fee;
                    // Fees go into the home market but, through PayMarket, only up to its 5000
                    // gold fill line; the rest leaves the economy.
                    PayMarket(p, market, n * fee);
                    hired += n;
                }
                if (hired > 0)
                {
                    State.AddLog(LogCategory.Economy, p.Name + " hired " + hired + " new guards at " + home.Name + ".", p.Id, home.Id);
                    State.Touch();
                }
            }
            if (p.Gold < 2000)
            {
                // The market never drops below a 500 gold reserve. Example: purse 800 and market
                // 1500 give min(1200, 1000) = 1000.
                long owed = Math.Min(2000 - p.Gold, Math.Max(0, market.Gold - 500));
                if (owed > 0)
                {
                    market.Gold -= owed;
                    p.Gold += owed;
                    State.Touch();
                }
            }
            else if (p.Gold > 2000 * 2)
            {
                // Above 4000 the purse is cut back to the 2000 starting funds, not to 4000.
                // Between 2000 and 4000 it is left alone.
                long surplus = p.Gold - 2000;
                p.Gold -= surplus;
                PayMarket(p, market, surplus);
                State.Touch();
            }
        }

        /// <summary>
        /// Pays gold into a market. Others pay in full; a merchant caravan only
        /// fills the market up to 5000 gold.
        /// </summary>
        internal void PayMarket(Party p, MarketState market, long amount)
        {
            if (amount <= 0 || market == null) return;
            if (!IsMerchantCaravan(p))
            {
                // Saturates at long.MaxValue instead of overflowing.
                market.Gold = market.Gold > long.MaxValue - amount ? long.MaxValue : market.Gold + amount;
                return;
            }
            if (market.Gold < 5000)
                market.Gold += Math.Min(amount, 5000 - market.Gold);
        }

        /// <summary>
        /// Where to buy next: the known town whose goods sell at the best margin
        /// in another town, weighed by the amount on hand and the distance. With
        /// no such trade it heads home, or stays put when already there.
        /// </summary>
        internal Settlement MerchantSourceTown(Party p, Settlement current, List<Settlement> markets)
        {
            // The current town is appended last, so it can be a selling destination but is never a
            // buying source, because the outer loop stops at markets.Count.
            List<Settlement> towns = markets.Concat(new[] { current }).ToList();
            int commodities = TradeGoods.All.Count;
            long[,] costs = new long[towns.Count, commodities];
            long[,] sells = new long[towns.Count, commodities];
            int[,] stocks = new int[towns.Count, commodities];
            for (int t = 0; t < towns.Count; t++)
                for (int c = 0; c < commodities; c++)
                {
                    Settlement town = towns[t];
                    string good = TradeGoods.All[c].Id;
                    int sk = C.MarketStock(town, good);
                    stocks[t, c] = sk;
                    // Stocks under 5 are treated as unbuyable by marking the cost with
                    // long.MaxValue, which the scoring loop skips.
                    costs[t, c] = sk < 5 ? long.MaxValue : C.CommodityPrice(town, good, true, sk, 0, 0);
                    long dump = sk + 1 <= 500 ? C.CommodityPrice(town, good, false, sk + 1, 0, 0) : 0;
                    // A sale only counts if the destination market can afford it; capacity is
                    // taken as 500, beyond which nothing sells.
                    sells[t, c] = dump <= town.Market.Gold ? dump : 0;
                }
            Settlement best = null;
            double bestScore = 0;
            for (int to = 0; to < markets.Count; to++)
            {
                double toTown = Vec2.Distance(current.Position, towns[to].Position);
                for (int c = 0; c < commodities; c++)
                {
                    long cost = costs[to, c];
                    if (cost == long.MaxValue) continue;
                    for (int home = 0; home < towns.Count; home++)
                    {
                        if (home == to) continue;
                        long margin = sells[home, c] - cost;
                        if (margin <= 0) continue;
                        // At most 20 units count toward the margin. The extra 10 in the
                        // denominator keeps zero-distance trips finite. Example: margin 15, stock
                        // 30, trip 40 + 50 gives 15 * 20 / 100 = 3.
                        double score = margin * Math.Min(20, stocks[to, c]) / (10.0 + toTown + Vec2.Distance(towns[to].Position, towns[home].Position));
                        if (score > bestScore)
                        {
                            bestScore = score;
                            best = towns[to];
                        }
                    }
                }
            }
            if (best != null) return best;
            // Null means stay. The home town is only returned if it is among the known markets.
            return current.Id == p.MerchantTownId ? null : markets.FirstOrDefault(s => s.Id == p.MerchantTownId);
        }

        /// <summary>
        /// Accounts the loss of a merchant caravan once its party is gone, has
        /// changed hands or has no men left — idempotent, so it is booked once:
        /// the empty company is struck off the roads, the caravan marked lost,
        /// and another caravan scheduled two weeks on.
        /// </summary>
        internal bool ReconcileMerchantCaravan(CaravanState c)
        {
            Party p = State.Parties.Get(c.PartyId);
            bool consistent = p != null && p.Kind == PartyKind.Caravan && p.ClanId == c.OwnerClanId
                && p.MerchantTownId == c.HomeSettlementId && p.State != PartyState.Destroyed
                && p.State != PartyState.Disbanded && p.Troops.TotalTroops > 0;
            if (consistent) return false;
            // A party that still exists is destroyed here so no empty or foreign company stays on
            // the roads. The Lost status keeps it from being counted again, because
            // MerchantCaravanOf only sees active caravans.
            if (p != null && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded)
            {
                p.Troops.Stacks.Clear();
                OutcomeCommitter.DestroyParty(C, p, "no guards left");
            }
            c.Status = "Lost";
            c.CargoCosts.Clear();
            // This overwrites any earlier schedule, so the 14 days always count from the loss.
            State.MerchantCaravanDue[c.HomeSettlementId] = State.Clock.Minute + 14 * 1440L;
            Settlement town = State.Settlements.Get(c.HomeSettlementId);
            State.AddLog(LogCategory.Economy, (p?.Name ?? "A merchant caravan") + " was lost; the merchants of " + (town?.Name ?? "its town") + " will send out another in " + 14 + " days.", c.PartyId, c.HomeSettlementId);
            return true;
        }
    }
}
