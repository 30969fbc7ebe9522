using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    // Duties of a clan leader and a governor beyond ownership: the build queue,
    // what the garrison may cost, how hard the population is living and charity.
    internal sealed class SettlementBudgetsSystem
    {
        // The garrison wage limits offered, in denars a day.
        public static readonly long[] WageLimitSteps = new[] { 0L, 25L, 50L, 100L, 200L, 400L, 800L };
        // How much the governor may spend a day on relief.
        public static readonly long[] GovernorBudgetSteps = new[] { 0L, 25L, 50L, 100L, 200L, 400L };

        // The Campaign whose save-game the system works on. Read-only access goes
        // through two aliases; everything else uses Campaign members directly.
        private readonly Campaign C;
        internal SettlementBudgetsSystem(Campaign host) { C = host; }

        private TabsBannerlord.Core.State.CampaignState State => C.State;
        private TabsBannerlord.Core.Content.CampaignRules Rules => C.Rules;

        public void EnsureBudgetFields()
        {
            bool changed = false;
            foreach (var management in State.Settlements.Select(s => s.Management).Where(m => m != null))
            {
                if (management.ProjectQueue == null) { management.ProjectQueue = new List<string>(); changed = true; }
                if (management.GarrisonWageLimit < 0) { management.GarrisonWageLimit = 0L; changed = true; }
                if (management.GovernorBudget < 0) { management.GovernorBudget = 0L; changed = true; }
                // Hardship is kept within 0 to 100 and NaN reads as 0. This is done once on load,
                // so the daily code can rely on the range.
                if (double.IsNaN(management.Hardship) || management.Hardship < 0 || management.Hardship > 100)
                { management.Hardship = Math.Max(0, Math.Min(100, double.IsNaN(management.Hardship) ? 0 : management.Hardship)); changed = true; }
            }
            if (changed) State.Touch();
        }

        // Built projects stop at their top level; this is the cap only (the cost of
        // later levels is ProjectCost's own calculation).
        public static int ProjectMaxLevel(string id)
        {
            switch (id)
            {
                case "project.walls": return 3;
                default: return 3;
            }
        }

        internal bool OwnsProject(Settlement s)
        {
            // Work in progress counts only if both management and the project belong to the
            // present owner. A project left over by a former owner does not block the queue.
            return s?.Management != null
                && s.Management.OwnerClanId == s.OwnerClanId
                && s.Management.ProjectOwnerClanId == s.OwnerClanId
                && !string.IsNullOrEmpty(s.Management.ProjectId);
        }

        // What a project is — or will be, once everything already done or queued is
        // finished: the next step for that project.
        public int PlannedProjectLevel(Settlement s, string id)
        {
            if (s?.Management == null) return 0;
            int level = C.ProjectLevel(s, id);
            // The project under way counts as one level already, so queuing can't plan past the
            // cap.
            if (OwnsProject(s) && s.Management.ProjectId == id) level++;
            return level + (s.Management.ProjectQueue?.Count(q => q == id) ?? 0);
        }

        public string QueueProjectReason(string id)
        {
            string denied = C.SettlementManagementReason();
            if (denied.Length > 0) return denied;
            if (!GovernanceSystem.IsSettlementProject(id)) return "Unknown settlement project.";
            Settlement s = C.CurrentSettlement();
            if (id == "project.granary" && s.Type != SettlementType.Town)
                return "Granaries cut how much townsfolk eat. Towns only.";
            var queue = s.Management.ProjectQueue ?? new List<string>();
            // The limit of three counts only once management belongs to the current owner, so a
            // new owner isn't blocked by an old queue that will be reset.
            if (s.Management.OwnerClanId == s.OwnerClanId && queue.Count >= 3)
                return "The queue holds " + 3 + " projects.";
            if (PlannedProjectLevel(s, id) >= ProjectMaxLevel(id))
                return "Already planned up to its highest level.";
            return "";
        }

        // Planning in advance: the project waits in the queue and is paid for, in
        // full with its materials, when work on it starts.
        public CommandResult QueueSettlementProject(string id)
        {
            string reason = QueueProjectReason(id);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Settlement s = C.CurrentSettlement();
            C.SyncSettlementManagementOwner(s);
            var management = s.Management;
            if (management.ProjectQueue == null) management.ProjectQueue = new List<string>();
            management.ProjectQueue.Add(id);
            // Clears the waiting note, so a queue that is still short of money warns again.
            management.QueueWaitingDay = -1L;
            string started = "";
            // The cost is quoted before the start attempt, because starting work takes the
            // materials off the market and changes the price.
            long cost = QueuedProjectCost(s, id);
            // Work starts at once only when nothing owned is being built. Otherwise the project
            // waits for dawn.
            if (!OwnsProject(s) && StartNextQueuedProject(s) && OwnsProject(s) && management.ProjectId == id) started = " Work starts at once.";
            State.AddLog(LogCategory.Economy, C.ProjectName(id) + " queued at " + s.Name + "." + started, s.Id);
            State.Touch();
            return CommandResult.Success(string.IsNullOrEmpty(started)
                ? C.ProjectName(id) + " queued. It is paid for when work starts."
                : C.ProjectName(id) + " started from the queue: " + cost.ToString("N0") + " denars paid.");
        }

        public string RemoveQueuedProjectReason(int index)
        {
            string denied = C.SettlementManagementReason();
            if (denied.Length > 0) return denied;
            var queue = C.CurrentSettlement().Management.ProjectQueue;
            if (queue == null || index < 0 || index >= queue.Count) return "Nothing is queued there.";
            return "";
        }

        public CommandResult RemoveQueuedProject(int index)
        {
            string reason = RemoveQueuedProjectReason(index);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Settlement s = C.CurrentSettlement();
            string removed = s.Management.ProjectQueue[index];
            s.Management.ProjectQueue.RemoveAt(index);
            State.AddLog(LogCategory.Economy, C.ProjectName(removed) + " taken out of the queue at " + s.Name + ".", s.Id);
            State.Touch();
            return CommandResult.Success(C.ProjectName(removed) + " removed from the queue. Nothing had been paid.");
        }

        // What one item of building materials costs at a settlement. Towns buy on
        // their own market first: every item it has is taken at its current price,
        // which rises as the stock runs out. Only what it lacks is bought at twice
        // the base price from outside.
        public long MaterialsCost(Settlement s, string goodId, int count)
        {
            if (count <= 0) return 0L;
            long fallback = 2L * Math.Max(1L, TradeGoods.Get(goodId)?.BasePrice ?? 10L);
            int local = LocalMaterials(s, goodId, count);
            long cost = 0L;
            int stock = C.MarketStock(s, goodId);
            // Walks the price down the stock one item at a time, so a town with 3 timber prices
            // them at stock 3, 2 and 1, and each one costs more as the stock runs lower.
            for (int i = 0; i < local; i++) cost += C.CommodityPrice(s, goodId, true, stock - i);
            // Whatever the town lacks is charged at the fallback. Example: base 10, needing 5 with
            // 3 local gives 2 × 20 from outside.
            return cost + (count - local) * fallback;
        }

        // How many of a project's materials a settlement has on its own market.
        // Only towns trade, so only they have anything to buy on the spot.
        internal int LocalMaterials(Settlement s, string goodId, int count)
        {
            if (s == null || s.Type != SettlementType.Town || s.Market?.Stock == null || !s.Market.Initialized) return 0;
            return Math.Max(0, Math.Min(count, C.MarketStock(s, goodId)));
        }

        public long QueuedProjectCost(Settlement s, string id)
        {
            return C.ProjectCost(id)
                + MaterialsCost(s, "good.timber", C.ProjectTimber(id))
                + MaterialsCost(s, "good.tools", C.ProjectTools(id));
        }

        // Starts the next queued project when nothing is being built — at dawn and
        // when a project is queued. Money is taken then, or the work waits.
        internal bool StartNextQueuedProject(Settlement s)
        {
            var management = s?.Management;
            if (management == null || management.ProjectQueue == null
                || management.ProjectQueue.Count == 0 || OwnsProject(s)) return false;
            if (management.OwnerClanId != s.OwnerClanId) return false;
            bool changed = false;
            // Drops from the front any entry that is no longer valid, such as an unknown id, a
            // project already at its top level, or a granary queued somewhere that is not a town.
            // This keeps one bad entry from blocking everything behind it.
            while (management.ProjectQueue.Count > 0)
            {
                string candidate = management.ProjectQueue[0];
                if (GovernanceSystem.IsSettlementProject(candidate)
                    && C.ProjectLevel(s, candidate) < ProjectMaxLevel(candidate)
                    && (candidate != "project.granary" || s.Type == SettlementType.Town)) break;
                management.ProjectQueue.RemoveAt(0);
                changed = true;
            }
            // Returns true if invalid entries were thrown away, even though nothing started.
            if (management.ProjectQueue.Count == 0) return changed;
            string id = management.ProjectQueue[0];
            Clan owner = State.Clans.Get(s.OwnerClanId);
            long cost = QueuedProjectCost(s, id);
            // When money is short, the queue waits with its head in place, and nothing is bought
            // or charged. The warning goes out only on the first day of waiting, because
            // QueueWaitingDay stays set until work starts or something new is queued.
            if (owner == null || owner.Gold < cost)
            {
                if (management.QueueWaitingDay < 0L)
                {
                    management.QueueWaitingDay = State.Clock.Day;
                    State.AddLog(LogCategory.Economy, "The build queue at " + s.Name + " is waiting for money: " + C.ProjectName(id) + " needs " + cost.ToString("N0") + " denars.", s.Id);
                    if (owner != null && owner.IsPlayerClan)
                        C.Raise(CampaignEventKind.Info, "The build queue at " + s.Name + " is waiting: " + C.ProjectName(id) + " needs " + cost.ToString("N0") + " denars.", false, s.Id);
                }
                // Returns true because something is pending, not because work began.
                // QueueSettlementProject says work started only when OwnsProject then holds.
                return true;
            }
            // Timber and tools come off the town market first.
            foreach (var need in new[] { ("good.timber", C.ProjectTimber(id)), ("good.tools", C.ProjectTools(id)) })
            {
                int local = LocalMaterials(s, need.Item1, need.Item2);
                if (local > 0)
                {
                    int stock = C.MarketStock(s, need.Item1);
                    long value = 0L;
                    // Each item is priced at the stock level before it was sold, the same walk as
                    // MaterialsCost, so what was quoted matches what is taken off the market.
                    for (int i = 0; i < local; i++) value += C.CommodityPrice(s, need.Item1, true, stock - i);
                    s.Market.Stock[need.Item1] = stock - local;
                    // The market is paid for the materials only up to a purse of 5000, and
                    // anything over that is not added.
                    if (s.Market.Gold < 5000L) s.Market.Gold += Math.Min(value, 5000L - s.Market.Gold);
                }
            }
            // The full cost, including materials bought locally, comes out of the owner's treasury
            // in a single charge.
            State.Transact(owner, -cost, LedgerAccount.Upgrade, "Construction (queued): " + C.ProjectName(id) + " at " + s.Name);
            management.ProjectQueue.RemoveAt(0);
            management.ProjectId = id;
            management.ProjectRemainingDays = Campaign.ProjectDays(id);
            management.ProjectOwnerClanId = s.OwnerClanId;
            management.QueueWaitingDay = -1L;
            // Work counts from today, so a LastDay from an earlier day doesn't bring the progress
            // it already made forward again.
            management.LastDay = Math.Max(management.LastDay, State.Clock.Day);
            State.AddLog(LogCategory.Economy, "Construction started from the queue: " + C.ProjectName(id) + " at " + s.Name + " (" + cost.ToString("N0") + " denars with materials).", s.Id);
            State.Touch();
            return true;
        }

        public string BudgetReason()
        {
            return C.SettlementManagementReason();
        }

        public CommandResult SetGarrisonWageLimit(long limit)
        {
            string denied = BudgetReason();
            if (denied.Length > 0) return CommandResult.Fail(denied);
            if (limit < 0L) return CommandResult.Fail("A wage limit can't be negative.");
            Settlement s = C.CurrentSettlement();
            C.SyncSettlementManagementOwner(s);
            s.Management.GarrisonWageLimit = limit;
            // Turning off both the limit and the target switches off auto-recruit, since with
            // neither set there is nothing to recruit up to.
            if (limit == 0L && C.GarrisonOrders(s).Target <= 0L) s.Management.GarrisonAutoRecruit = false;
            State.AddLog(LogCategory.Economy, "Garrison wages at " + s.Name + (limit == 0L ? " are no longer limited." : " are limited to " + limit + " denars a day."), s.Id);
            State.Touch();
            return CommandResult.Success(limit == 0L ? "No wage limit." : "Garrison wages limited to " + limit + " a day. Troops over the limit go home at dawn.");
        }

        public string GarrisonAutoRecruitReason(bool on)
        {
            string denied = BudgetReason();
            if (denied.Length > 0) return denied;
            Settlement s = C.CurrentSettlement();
            if (on && s.Management.GarrisonWageLimit <= 0L && C.GarrisonOrders(s).Target <= 0L)
                return "Set a wage limit or a target size (Garrison tab) first: volunteers are taken on up to it.";
            return "";
        }

        public CommandResult SetGarrisonAutoRecruit(bool on)
        {
            string denied = GarrisonAutoRecruitReason(on);
            if (denied.Length > 0) return CommandResult.Fail(denied);
            Settlement s = C.CurrentSettlement();
            C.SyncSettlementManagementOwner(s);
            s.Management.GarrisonAutoRecruit = on;
            State.Touch();
            return CommandResult.Success(on ? "The garrison takes on volunteers each dawn, up to its wage limit and target size." : "The garrison no longer recruits on its own.");
        }

        public CommandResult SetGovernorBudget(long budget)
        {
            string denied = BudgetReason();
            if (denied.Length > 0) return CommandResult.Fail(denied);
            if (budget < 0L) return CommandResult.Fail("A budget can't be negative.");
            Settlement s = C.CurrentSettlement();
            C.SyncSettlementManagementOwner(s);
            s.Management.GovernorBudget = budget;
            State.AddLog(LogCategory.Economy, "The governor's budget at " + s.Name + " is now " + budget + " denars a day.", s.Id);
            State.Touch();
            return CommandResult.Success(budget == 0L ? "The governor spends nothing on relief." : "The governor may spend up to " + budget + " a day on relief.");
        }

        // What one head of a troop costs a day at this settlement.
        internal double GarrisonWagePerHead(Settlement s, string unitId)
        {
            UnitDef def = C.UnitDef(unitId);
            return (def?.DailyWage ?? 0d) * Rules.GarrisonWageFactor * C.LawGarrisonWageFactor(s);
        }

        // Troops over the wage limit go home, the most expensive first and the
        // highest tier first among equals; troops that draw no wage stay. Returns
        // how many went.
        internal int EnforceGarrisonWageLimit(Settlement s)
        {
            var management = s.Management;
            // A new owner's old limit doesn't apply until management is synced to it, and a
            // besieged garrison is never thinned.
            if (management.GarrisonWageLimit <= 0L || management.OwnerClanId != s.OwnerClanId || C.IsSettlementBesieged(s)) return 0;
            if (C.GarrisonDailyWages(s) <= management.GarrisonWageLimit) return 0;
            int sent = 0;
            // The order is fixed down to an ordinal id tiebreak, so the same garrison always loses
            // the same troops. ToList takes a copy because removing troops changes the stacks.
            foreach (var stack in s.Garrison.Stacks.OrderByDescending(st => GarrisonWagePerHead(s, st.UnitId)).ThenByDescending(st => C.UnitDef(st.UnitId)?.Tier ?? 0).ThenBy(st => st.UnitId, StringComparer.Ordinal).ToList())
            {
                double wage = GarrisonWagePerHead(s, stack.UnitId);
                // A stack that draws no wage can't bring the total down, so it always stays.
                if (wage <= 0d) continue;
                while (stack.Total > 0 && C.GarrisonDailyWages(s) > management.GarrisonWageLimit)
                {
                    // Sends home just enough of this stack to close the gap. Example: wages 130
                    // over a limit of 100 at 12 a head makes ceil(30/12) = 3. At least one goes
                    // each pass, so the loop ends even when rounding leaves a fraction over.
                    int needed = (int)Math.Ceiling((C.GarrisonDailyWages(s) - management.GarrisonWageLimit) / wage);
                    int count = Math.Max(1, Math.Min(stack.Total, needed));
                    sent += s.Garrison.Remove(stack.UnitId, count, true);
                }
                if (C.GarrisonDailyWages(s) <= management.GarrisonWageLimit) break;
            }
            s.Garrison.Prune();
            if (sent > 0)
            {
                string note = sent + " soldiers of the garrison of " + s.Name + " were sent home to keep its wages within " + management.GarrisonWageLimit + " a day.";
                State.AddLog(LogCategory.Economy, note, s.Id);
                if (s.OwnerClanId == State.PlayerClanId) C.Raise(CampaignEventKind.Info, note, false, s.Id);
            }
            return sent;
        }

        // The governor's daily spending, highest need first: emergency food for a
        // hungry town, then alms that ease hardship, all paid from the owning
        // clan's treasury. Returns the denars spent.
        internal long SpendGovernorBudget(Settlement s)
        {
            var management = s.Management;
            // The daily tally resets on the first call of a new day, before any early return, so a
            // budget raised later in the same day counts against what has already gone out.
            if (management.GovernorSpendDay != State.Clock.Day) { management.GovernorSpendDay = State.Clock.Day; management.GovernorSpentToday = 0L; }
            if (management.GovernorBudget <= 0L || !C.GovernorActive(s) || management.OwnerClanId != s.OwnerClanId) return 0L;
            Clan owner = State.Clans.Get(s.OwnerClanId);
            if (owner == null) return 0L;
            // Never more than the clan holds, so relief never drives the treasury below zero
            // through this path.
            long available = Math.Min(management.GovernorBudget - management.GovernorSpentToday, Math.Max(0L, owner.Gold));
            if (available <= 0L) return 0L;
            long spent = 0L;
            string foodNote = "";
            if (!C.IsSettlementBesieged(s) && s.Market?.Stock != null)
            {
                double need = Math.Max(1d, C.SettlementFoodNeed(s));
                // The smaller of the two gaps: the room left in storage, or what falls short of
                // ten days' food.
                double short_ = Math.Min(C.FoodCapacity(s) - C.SettlementFood(s), 10 * need - C.SettlementFood(s));
                long unit = ImportedFoodPrice();
                // Buys only what covers the shortfall, capped at ten days' need and at the
                // granary's room, and never more than the money left allows. Example: price 15 and
                // 100 available gives at most 6 units.
                int units = (int)Math.Min(Math.Floor(Math.Max(0d, short_)), available / unit);
                if (units > 0)
                {
                    double got = C.AddSettlementFood(s, "good.grain", units);
                    // Charges for what was actually stored, rounded up, since AddSettlementFood
                    // may take in less than was asked for.
                    long cost = (long)Math.Ceiling(got) * unit;
                    if (cost > 0L) { spent += cost; foodNote = Math.Round(got) + " grain"; }
                }
            }
            long alms = 0L;
            if (s.Type == SettlementType.Town && management.Hardship > 0d)
            {
                // Four denars of alms take off one point of hardship, so a town at 30 needs up to
                // 120 denars to clear it. Alms come only out of what the food left over.
                alms = Math.Min(available - spent, (long)Math.Ceiling(management.Hardship * 4d));
                // Alms are whole denars, but the relief is fractional: 50 denars lift 12.5 points.
                if (alms > 0L) { management.Hardship = Math.Max(0d, management.Hardship - alms / 4d); spent += alms; }
            }
            if (spent <= 0L) return 0L;
            State.Transact(owner, -spent, LedgerAccount.Other, "Governor's relief at " + s.Name);
            management.GovernorSpentToday += spent;
            Hero governor = C.SettlementGovernor(s);
            if (governor != null) C.GrantSkillExperience(governor, "stewardship", Math.Min(40d, spent / 10d), true);
            State.AddLog(LogCategory.Economy, (governor?.Name ?? "The governor") + " spent " + spent + " denars at " + s.Name + " on " + (foodNote.Length > 0 ? foodNote + (alms > 0L ? " and alms" : "") : "alms and public works") + ".", s.Id);
            return spent;
        }

        // The price of a unit of grain bought in from the wider world, which
        // always travels dearer than what a town sells to itself.
        internal long ImportedFoodPrice()
        {
            return (long)Math.Ceiling(Math.Max(1L, TradeGoods.Get("good.grain")?.BasePrice ?? 10L) * 1.5);
        }

        // The tiers the people of a town live by, worst first.
        public static string HardshipTier(double hardship)
        {
            return hardship >= 75 ? "Desperate" : hardship >= 50 ? "Suffering" : hardship >= 25 ? "Strained" : "Getting by";
        }

        public static string HardshipEffects(double hardship)
        {
            if (hardship >= 75) return "Loyalty −2, prosperity −3 and security −1 a day; taxes −35%; riots break out when loyalty is under 50.";
            if (hardship >= 50) return "Loyalty −1, prosperity −1 and security −0.5 a day; taxes −20%.";
            if (hardship >= 25) return "Loyalty −0.5 a day; taxes −10%.";
            return "No effect.";
        }

        // What pushes a town's hardship up or relieves it, item by item: the level
        // it drifts toward. Holds only the current figure for anything but a town
        // under management.
        public StatForecast HardshipPressure(Settlement s)
        {
            var forecast = new StatForecast { Current = s?.Management?.Hardship ?? 0 };
            if (s == null || s.Type != SettlementType.Town || s.Management == null) return forecast;
            FoodForecast food = C.SettlementFoodForecast(s);
            double need = Math.Max(1d, food.Consumption);
            if (food.Starving || C.SettlementFood(s) <= 0) forecast.Add("Hunger", 4 * 10d);
            else if (C.SettlementFood(s) < need * 5) forecast.Add("Food running low", 1.5 * 10d);
            if (C.IsSettlementBesieged(s)) forecast.Add("Under siege", 3 * 10d);
            // Refugees pour into a town after a raid; a village still standing that is being raided, or that
            // is still reeling from one, costs the town the same.
            double refugees = 0d;
            foreach (Settlement v in C.BoundVillages(s))
            {
                int damage = Math.Max(0, Math.Min(100, v.VillageRecovery?.Damage ?? 0));
                if (C.IsVillageBeingRaided(v)) refugees += 8d;
                else if (damage > 0) refugees += 8 * damage / 100d;
            }
            forecast.Add("Refugees from raided villages", refugees);
            if (s.Security < 25d) forecast.Add("Lawlessness", 1.5 * 10d);
            else if (s.Security < 40d) forecast.Add("Crime", 0.5 * 10d);
            TaxPolicy tax = C.GovernanceSystem.EffectiveSettlementPolicy(s);
            if (tax == TaxPolicy.Levy) forecast.Add("Tax levy", 1 * 10d);
            else if (tax == TaxPolicy.Relief) forecast.Add("Tax relief", -1 * 10d);
            if (s.Prosperity < 800d) forecast.Add("Poverty", 2 * 10d);
            else if (s.Prosperity < 1500d) forecast.Add("Poverty", 1 * 10d);
            if (C.RealmPolicyAt(s) == RealmPolicy.WarLevy) forecast.Add("War levy", 0.5 * 10d);
            // Change holds the target level the town drifts toward, not a step, so it is clamped
            // to the hardship range. Example: hunger plus siege gives 70.
            forecast.Change = Math.Max(0, Math.Min(100, forecast.Change));
            return forecast;
        }

        // What hardship is doing today, for the figure next to its number: up to
        // five points a day under privation, at most three recovered on a good day.
        public double HardshipChange(Settlement s)
        {
            if (s == null || s.Type != SettlementType.Town || s.Management == null) return 0;
            double target = HardshipPressure(s).Change;
            double current = s.Management.Hardship;
            // The step toward the target is capped, at most 5 up and 3 down. Example: at 60 with
            // target 20, hardship falls by 3.
            return target > current ? Math.Min(5d, target - current) : -Math.Min(3d, current - target);
        }

        // A town's hardship; 0 for anything that is not a town.
        internal double Hardship(Settlement s)
        {
            if (s == null || s.Type != SettlementType.Town) return 0;
            return s.Management?.Hardship ?? 0d;
        }


        public double HardshipTaxFactor(Settlement s)
        {
            double h = Hardship(s);
            return h >= 75 ? 0.65 : h >= 50 ? 0.8 : h >= 25 ? 0.9 : 1.0;
        }

        // The daily drift in loyalty, prosperity and security for a town under hardship.
        internal double HardshipLoyalty(Settlement s)
        {
            double h = Hardship(s);
            return h >= 75 ? -2 : h >= 50 ? -1 : h >= 25 ? -0.5 : 0;
        }

        internal double HardshipProsperity(Settlement s)
        {
            double h = Hardship(s);
            return h >= 75 ? -3 : h >= 50 ? -1 : 0;
        }

        internal double HardshipSecurity(Settlement s)
        {
            double h = Hardship(s);
            return h >= 75 ? -1 : h >= 50 ? -0.5 : 0;
        }

        // Hardship drifts toward what privation, taxation and siege make of a
        // town's life each day; a desperate town riots — at most once a week, only
        // when loyalty is low too and never during an assault.
        internal void UpdateHardship(Settlement s)
        {
            var management = s?.Management;
            // Runs at most once a game day, even if it is called again.
            if (management == null || s.Type != SettlementType.Town || management.HardshipDay >= State.Clock.Day) return;
            management.HardshipDay = State.Clock.Day;
            double previous = management.Hardship;
            management.Hardship = Math.Max(0d, Math.Min(100d, management.Hardship + HardshipChange(s)));
            string tier = HardshipTier(previous);
            string now = HardshipTier(management.Hardship);
            if (tier != now && s.OwnerClanId == State.PlayerClanId)
            {
                string note = management.Hardship > previous
                    ? "Life in " + s.Name + " is getting harder: its people are " + now.ToLowerInvariant() + "."
                    : "Life in " + s.Name + " is easing: its people are " + (now == "Getting by" ? "getting by again" : now.ToLowerInvariant()) + ".";
                State.AddLog(LogCategory.Economy, note, s.Id);
                C.Raise(CampaignEventKind.Info, note, false, s.Id);
            }
            // A riot needs desperation, loyalty under 50, seven days since the last riot, and no
            // assault under way. Even then only one day in five on average. The named random
            // stream keeps the roll apart from the others.
            if (management.Hardship >= 75d && s.Loyalty < 50d && State.Clock.Day - management.LastRiotDay >= 7L
                && C.SiegeForSettlement(s.Id)?.Stage != TabsBannerlord.Core.State.SiegeStage.Assault && State.Random.Get("hardship").Chance(0.2))
                Riot(s);
        }

        internal void Riot(Settlement s)
        {
            s.Management.LastRiotDay = State.Clock.Day;
            s.Security = Math.Max(0d, s.Security - 10d);
            s.Loyalty = Math.Max(0d, s.Loyalty - 5d);
            long looted = 0L;
            if (s.Market != null)
            {
                // The riot loses 15% of the market's purse, 10% of the food and a tenth of the
                // militia, all rounded down except the food.
                looted = s.Market.Gold * 15L / 100L;
                s.Market.Gold -= looted;
            }
            double food = C.TakeSettlementFood(s, C.SettlementFood(s) * 0.1);
            int militia = s.Militia / 10;
            s.Militia -= militia;
            string note = "Riots in " + s.Name + "! The hungry and the desperate took to the streets: " + Math.Round(food) + " food and " + looted + " denars from the market were lost, and " + militia + " militiamen went home.";
            State.AddLog(LogCategory.Warning, note, s.Id);
            if (s.OwnerClanId == State.PlayerClanId) C.Raise(CampaignEventKind.Warning, note, false, s.Id);
        }

        // A settlement's morning: queued construction starts if nothing is being
        // built and the owner can pay, the garrison is kept within its wage limit,
        // recruits and goes through its day, the governor spends the budget, and
        // hardship moves last.
        internal void DailyBudgets(Settlement s)
        {
            var management = s?.Management;
            if (management == null || s.Type == SettlementType.Hideout) return;
            // The day is marked as done before any step runs, so a second call on the same day
            // does nothing.
            if (management.LastGarrisonBudgetDay >= State.Clock.Day) return;
            management.LastGarrisonBudgetDay = State.Clock.Day;
            // The queue is tried first, so work that starts today is charged before the wages and
            // relief, and hardship is worked out from what is left afterwards.
            if (string.IsNullOrEmpty(management.ProjectId) || !OwnsProject(s)) StartNextQueuedProject(s);
            EnforceGarrisonWageLimit(s);
            C.GarrisonsSystem.AutoRecruit(s);
            C.GarrisonsSystem.DailyGarrison(s);
            SpendGovernorBudget(s);
            // After the day's events and budgets, so hardship answers them at once.
            UpdateHardship(s);
        }

    }
}
