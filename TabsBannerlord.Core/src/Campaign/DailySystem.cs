/*
 * Runs the campaign's once-a-day bookkeeping through the shared Campaign host, which supplies the
 * rules, the content definitions and the mutable state. DailyLogistics walks the parties to eat
 * food, pay wages, apply desertion, heal troops and heroes, grant perk XP and move morale, and it
 * ends by raising new lord parties. DailySettlements refills recruit slots, collects tax, pays
 * garrisons and heals garrisons and militia. DailyBanditSpawns creates outlaw parties at hideouts,
 * and DailyCaptivity releases captives. The tax and wage formulas serve both the real daily
 * payments and the affordability test in ClanCanAffordUpkeep, and each subsystem draws its random
 * numbers from its own named stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>The daily tick: wages, food, tax, healing, morale, recruit pools,
    /// lord respawns, hideout spawns and captivity.</summary>
    internal sealed class DailySystem
    {
        /// <summary>
        /// The owning campaign, set once in the constructor; every read of state, rules or content
        /// and every helper call goes through it.
        /// </summary>
        private readonly Campaign C;
        internal DailySystem(Campaign host) { C = host; }
        private ContentDatabase Content => C.Content;
        private CampaignRules Rules => C.Rules;
        private CampaignState State => C.State;

        /// <summary>
        /// Only these three kinds eat food and pay wages in DailyLogistics and appear in
        /// DailyExpenses. Other parties skip that block but still heal, train and drift morale.
        /// </summary>
        internal bool UsesLogistics(Party p) => p.Kind == PartyKind.Player || p.Kind == PartyKind.Lord || p.Kind == PartyKind.Caravan;

        // ---- Economy -------------------------------------------------------

        public double SettlementDailyTax(Settlement s)
        {
            // Hideouts yield no tax, so summing over all owned settlements stays correct.
            if (s.Type == SettlementType.Hideout) return 0;
            double baseTax = s.Type == SettlementType.Town ? Rules.TownDailyTax
                : s.Type == SettlementType.Castle ? Rules.CastleDailyTax : Rules.VillageDailyTax;
            // Prosperity scales the base by Prosperity/500, clamped to [0.5, 2.0], and a negative
            // tax perk is ignored. Example: base 100, prosperity 750 and a perk of 0.1, with the
            // other factors at 1, gives 100 × 1.5 × 1.1 = 165.
            double tax = baseTax * Math.Max(0.5, Math.Min(2.0, s.Prosperity / 500.0)) * C.GovernanceTaxFactor(s)
                * C.VillageTaxFactor(s) * (1 + Math.Max(0, C.SettlementPerk(s, PerkEffect.Tax)));
            return Math.Round(tax);
        }

        public double GarrisonDailyWages(Settlement s)
        {
            double wages = 0;
            // Each stack's Total is charged at its unit's DailyWage, and a unit with no definition
            // costs nothing.
            foreach (TroopStack stack in s.Garrison.Stacks) wages += stack.Total * (C.UnitDef(stack.UnitId)?.DailyWage ?? 0);
            // The perk cut is clamped to [0, 0.5], so it can at most halve the bill, and the
            // result is rounded up. Example: 40 raw wages, factor 0.5, law factor 1 and a perk of
            // 0.8 (clamped to 0.5) gives 10.
            return Math.Ceiling(wages * Rules.GarrisonWageFactor * C.LawGarrisonWageFactor(s) * (1 - Math.Max(0, Math.Min(0.5, C.SettlementPerk(s, PerkEffect.GarrisonWages)))));
        }

        public double DailyIncome(string clanId)
        {
            // Income here is tax alone, summed over every settlement the clan owns.
            double income = State.Settlements.Where(s => s.OwnerClanId == clanId).Sum(SettlementDailyTax);
            // Only the player clan counts the service retainer forecast as income.
            if (clanId == State.PlayerClanId) income += C.ServiceRetainerForecast();
            return income;
        }

        public double DailyExpenses(string clanId)
        {
            double expenses = 0;
            foreach (Party p in State.Parties)
            {
                // Caravans are excluded from the forecast, although DailyLogistics still charges
                // non-merchant caravans from their own gold.
                if (p.ClanId != clanId || !UsesLogistics(p)) continue;
                if (p.Kind == PartyKind.Caravan) continue;
                // Engaged parties are counted here, but DailyLogistics charges only Active and
                // InSettlement parties.
                if (p.State != PartyState.Active && p.State != PartyState.InSettlement && p.State != PartyState.Engaged) continue;
                // Wages are rounded up as in DailyLogistics, and the daily food need is priced at
                // Rules.FoodPrice.
                expenses += Math.Ceiling(C.DailyWages(p)) + C.DailyFoodNeed(p) * Rules.FoodPrice;
            }
            foreach (Settlement s in State.Settlements.Where(s => s.OwnerClanId == clanId))
                expenses += GarrisonDailyWages(s) + C.GovernorDailyWages(s);
            expenses += C.GarrisonsSystem.FieldWagesOf(clanId);
            // The service retainer is charged to the ruler the player serves.
            var ruler = C.ServiceRuler(State.ClanService?.KingdomId ?? "");
            if (ruler?.Id == clanId) expenses += C.ServiceRetainerForecast();
            return expenses;
        }

        /// <summary>An AI clan may create a party only when its expected daily income
        /// covers its expenses plus what the new party would itself cost, or when its
        /// gold covers thirty days of those expenses. Accepted tolerance: 10% over income.</summary>
        public bool ClanCanAffordUpkeep(Clan clan, double extraDaily)
        {
            if (clan == null) return false;
            double income = DailyIncome(clan.Id);
            double expenses = DailyExpenses(clan.Id) + extraDaily;
            // A null clan never qualifies. Example: income 100 and expenses 105 plus an extra 5
            // gives 110, which is within 110 and passes. At 111 the clan needs more than 3330 gold
            // instead.
            return expenses <= income * 1.1 || clan.Gold > expenses * 30;
        }

        // ---- Daily logistics ------------------------------------------------

        internal void DailyLogistics()
        {
            // The loop runs over a snapshot of the party list.
            foreach (Party p in State.Parties.ToList())
            {
                // Engaged, destroyed and other non-idle parties are skipped entirely, and so are
                // siege defenders.
                if (p.State != PartyState.Active && p.State != PartyState.InSettlement) continue;
                if (p.Kind == PartyKind.SiegeDefender) continue;
                bool player = p.Id == State.PlayerPartyId;
                Clan clan = State.Clans.Get(p.ClanId);

                if (UsesLogistics(p))
                {
                    // --- Food and morale ---
                    double need = C.DailyFoodNeed(p);
                    Hero quartermaster = C.RoleHolder(p, PartyRole.Quartermaster);
                    // Parties that eat cargo food draw on FoodSupply, and the others draw on their
                    // Food field.
                    double foodStock = C.EatsCargoFood(p) ? C.FoodSupply(p) : p.Food;
                    // This is the food actually available, up to the day's need. It feeds
                    // quartermaster training whether or not the party starves.
                    double eatenFood = Math.Min(Math.Max(0, foodStock), need);
                    // The 1e-9 tolerance keeps a floating-point hair's shortfall from counting as
                    // a starving day.
                    if (foodStock + 1e-9 >= need)
                    {
                        C.TakeFood(p, need);
                        p.StarvingDays = 0;
                    }
                    else
                    {
                        // On a shortfall, whatever cargo food exists is consumed and Food is
                        // zeroed, so tomorrow starts from empty.
                        if (C.EatsCargoFood(p)) C.TakeFood(p, Math.Max(0, foodStock));
                        p.Food = 0;
                        p.StarvingDays++;
                        p.Morale = Math.Max(0, p.Morale - 8);
                        if (player) C.CompanionsReactToHardship();
                        // The message changes once the grace period is over, and the final flag is
                        // true only on the first starving day.
                        if (player) C.Raise(CampaignEventKind.Starvation, p.StarvingDays > Rules.StarvationGraceDays
                            ? "Your party is starving and men are deserting. Buy food at a village or town."
                            : $"Your party is out of food (day {p.StarvingDays}). Morale is falling; men start deserting after {Rules.StarvationGraceDays} days.", p.StarvingDays == 1);
                        // Desertion starts only when StarvingDays exceeds the grace; with a grace
                        // of 2, the third hungry day is the first with deserters.
                        if (p.StarvingDays > Rules.StarvationGraceDays) Desert(p, Rules.StarvationDesertionRate, "starvation");
                    }
                    C.ApplyRoleTraining(p, PartyRole.Quartermaster, quartermaster, eatenFood);

                    // --- Wages ---
                    // Merchant caravans pay no wages here.
                    long wages = C.IsMerchantCaravan(p) ? 0 : (long)Math.Ceiling(C.DailyWages(p));
                    // A non-caravan party with no clan pays no wages and never counts as unpaid.
                    if (wages > 0 && (clan != null || p.Kind == PartyKind.Caravan))
                    {
                        long paid;
                        // Caravans pay from their own purse, capped by the gold they have.
                        // Example: 30 gold against 50 wages pays 30, leaves 0 and counts as a
                        // shortfall.
                        if (p.Kind == PartyKind.Caravan) { paid = Math.Min(Math.Max(0, p.Gold), wages); p.Gold -= paid; }
                        else paid = -State.Transact(clan, -wages, LedgerAccount.Wages, "Wages for " + p.Name, true);
                        if (paid < wages)
                        {
                            p.UnpaidDays++;
                            p.Morale = Math.Max(0, p.Morale - 6);
                            if (player) C.CompanionsReactToHardship();
                            if (player) C.Raise(CampaignEventKind.Unpaid, $"You could only pay {paid} of {wages} denars in wages. Unpaid men will start to desert.", p.UnpaidDays == 1);
                            // Deserters leave only once UnpaidDays exceeds the grace. A day of
                            // full pay resets the counter.
                            if (p.UnpaidDays > Rules.UnpaidGraceDays) Desert(p, Rules.UnpaidDesertionRate, "unpaid wages");
                        }
                        else p.UnpaidDays = 0;
                    }
                }

                // --- Healing ---
                // Surgeon skill, the field medic perk, healing perks and resting in a
                // settlement all scale the daily rate.
                Hero surgeon = C.RoleHolder(p, PartyRole.Surgeon);
                // The factors multiply. Example outside a settlement: surgeon skill 50 gives 1.5,
                // the field medic perk gives 1.2, and a healing perk of 0.1 gives 1.1, so the
                // multiplier is 1.98.
                double surgeonMultiplier = (p.State == PartyState.InSettlement ? Rules.SettlementHealMultiplier : 1)
                    * (1 + C.RoleSkill(p, PartyRole.Surgeon) / 100.0)
                    * (C.HasRolePerk(p, PartyRole.Surgeon, "perk.surgeon.field_medic") ? 1.20 : 1)
                    * (1 + C.PartyPerk(p, PerkEffect.Healing));
                double rate = Rules.DailyHealFraction * surgeonMultiplier;
                double healValue = 0;
                foreach (TroopStack s in p.Troops.Stacks.ToList())
                {
                    if (s.Wounded == 0) continue;
                    // At least one wounded troop per stack recovers each day. Example: 7 wounded
                    // at rate 0.1 rounds 0.7 to 1, and 30 wounded at rate 0.2 heal 6.
                    int healed = Math.Max(1, (int)Math.Round(s.Wounded * rate));
                    int before = s.Wounded;
                    p.Troops.Heal(s.UnitId, healed);
                    // The count healed is measured from the stack before and after Heal, not from
                    // the request, and each troop healed is worth 5 training points.
                    healValue += (before - s.Wounded) * 5;
                }
                var heroHealth = new List<(Hero Hero, double Health)>();
                foreach (string hid in p.Troops.Heroes)
                {
                    Hero hero = State.Heroes.Get(hid);
                    if (hero != null && hero.State == HeroState.Active)
                    {
                        // Hero health is capped at 1, and each full unit of health regained is
                        // worth 20 training points.
                        double next = Math.Min(1, hero.Health + Rules.HeroDailyHeal * surgeonMultiplier);
                        healValue += Math.Max(0, next - hero.Health) * 20;
                        heroHealth.Add((hero, next));
                    }
                }
                C.ApplyRoleTraining(p, PartyRole.Surgeon, surgeon, healValue);
                // New hero health is written only after surgeon training is applied.
                foreach (var entry in heroHealth) entry.Hero.Health = entry.Health;

                // Perk-driven daily troop XP for every healthy troop.
                int trainingTroopXpPerDay = (int)Math.Round(C.PartyPerk(p, PerkEffect.TroopDailyXp));
                if (trainingTroopXpPerDay > 0)
                {
                    foreach (TroopStack stack in p.Troops.Stacks.ToList())
                    {
                        if (stack.Healthy <= 0) continue;
                        // The product is computed in long and clamped to int.MaxValue so a huge
                        // stack cannot overflow.
                        p.Troops.AddXp(stack.UnitId, (int)Math.Min(int.MaxValue, (long)stack.Healthy * trainingTroopXpPerDay));
                    }
                }

                // Drift toward the morale target; starving and unpaid parties aim lower.
                double target = Rules.BaseMorale
                    + (p.StarvingDays > 0 ? -20 : 0) + (p.UnpaidDays > 0 ? -15 : 0)
                    + C.PartyPerk(p, PerkEffect.Morale);
                // Morale rises by the full drift but falls by only half, and it never overshoots
                // the target. Example: target 50 and drift 4 takes morale 44 to 48, and morale 60
                // to 58.
                if (p.Morale < target) p.Morale = Math.Min(target, p.Morale + Rules.MoraleDriftPerDay);
                else if (p.Morale > target) p.Morale = Math.Max(target, p.Morale - Rules.MoraleDriftPerDay / 2);
            }

            // Idle heroes in settlements slowly heal too.
            foreach (Hero h in State.Heroes)
                if (h.State == HeroState.Active && string.IsNullOrEmpty(h.PartyId))
                    h.Health = Math.Min(1, h.Health + Rules.HeroDailyHeal * 2);

            // Respawn runs after idle heroes have healed, so a hero who reaches 0.5 health today
            // can raise a party the same day.
            RespawnIdleLords();
        }

        /// <summary>Desertion removes the lowest-tier troops first, not a uniform cross-section.</summary>
        internal void Desert(Party p, double rate, string reason)
        {
            int total = p.Troops.TotalTroops;
            // At least one troop deserts, even when the rate rounds to zero. An empty party
            // returns before anything is logged.
            int target = Math.Max(1, (int)Math.Round(total * rate));
            if (total == 0) return;
            int left = 0;
            // Lowest tier goes first, with ties broken by ordinal unit id so the order is
            // repeatable. Units with no definition count as tier 1.
            foreach (TroopStack s in p.Troops.Stacks.OrderBy(s => C.UnitDef(s.UnitId)?.Tier ?? 1).ThenBy(s => s.UnitId, StringComparer.Ordinal).ToList())
            {
                if (left >= target) break;
                // Remove reports how many troops it took, so left counts real deserters even when
                // a stack holds fewer than asked.
                left += p.Troops.Remove(s.UnitId, target - left, false);
            }
            State.AddLog(LogCategory.Warning, $"{left} troops deserted {p.Name} ({reason}).", p.Id);
            if (p.Id == State.PlayerPartyId) C.Raise(CampaignEventKind.Desertion, $"{left} troops deserted ({reason}).", false, p.Id);
        }

        // ---- Daily settlements ----------------------------------------------

        internal void DailySettlements()
        {
            // Notables are replaced before any settlement is processed.
            C.ReplaceUnavailableNotables();
            RandomStream rng = State.Random.Get("recruitment");
            foreach (Settlement s in State.Settlements)
            {
                if (s.Type == SettlementType.Hideout) continue;
                // A settlement under assault gets no recruits, taxes, wages or healing today.
                SiegeState liveSiege = C.SiegeForSettlement(s.Id);
                bool underAssault = liveSiege?.Stage == SiegeStage.Assault;
                // An assault skips the whole day for that settlement, including militia recovery.
                if (underAssault) continue;

                // Recruit pool: refill one empty slot occasionally.
                CultureDef culture = Content.Cultures.Get(s.CultureId);
                // The short-circuit means TryBeginRecruitPoolRecovery is not called at all for a
                // besieged settlement.
                if (!C.IsSettlementBesieged(s) && C.TryBeginRecruitPoolRecovery(s))
                    foreach (RecruitSlot slot in s.Recruits)
                    {
                        // Each unavailable slot rolls on its own. Available slots draw no number,
                        // so the stream advances only for empty slots.
                        if (slot.Available || !rng.Chance(Rules.RecruitRefillChancePerDay)) continue;
                        // Villages draw from the culture's village list, and towns and castles
                        // from its town list.
                        var pool = s.Type == SettlementType.Village ? culture?.VillageRecruits : culture?.TownRecruits;
                        if (pool == null || pool.Count == 0) continue;
                        int idx = rng.PickWeighted(pool.Select(w => w.Weight).ToList());
                        // A negative index from PickWeighted leaves the slot empty.
                        if (idx >= 0) { slot.UnitId = pool[idx].Unit; slot.Available = true; }
                    }

                // Owner income and garrison upkeep — only if the owner is a real clan.
                Clan owner = State.Clans.Get(s.OwnerClanId);
                // Settlements with a missing or bandit owner get no tax, no garrison pay and no
                // healing.
                if (owner == null || owner.IsBandit) continue;
                State.Transact(owner, (long)SettlementDailyTax(s), LedgerAccount.Taxes, "Taxes from " + s.Name, false);
                long wage = (long)GarrisonDailyWages(s);
                if (wage > 0)
                {
                    // As with party wages, the negated Transact result is the amount paid, and
                    // only the player clan is told of a shortfall.
                    long paid = -State.Transact(owner, -wage, LedgerAccount.GarrisonWages, "Garrison of " + s.Name, true);
                    if (paid < wage && owner.IsPlayerClan) C.Raise(CampaignEventKind.Unpaid, $"The garrison of {s.Name} was not fully paid ({paid}/{wage}).", false, s.Id);
                }

                // Garrisons heal locally.
                bool fed = s.StarvingDays == 0;
                if (!C.IsSettlementBesieged(s) && fed)
                    foreach (TroopStack stack in s.Garrison.Stacks.ToList())
                        if (stack.Wounded > 0) s.Garrison.Heal(stack.UnitId, Math.Max(1, stack.Wounded / 4));
                if (!C.IsSettlementBesieged(s) && fed && s.WoundedMilitia > 0)
                {
                    // Militia recover the same way, capped at the wounded count, so a single
                    // wounded militiaman returns in one day.
                    int back = Math.Min(s.WoundedMilitia, Math.Max(1, s.WoundedMilitia / 4));
                    s.WoundedMilitia -= back;
                    s.Militia += back;
                }
            }
        }

        // ---- Bandit hideouts -------------------------------------------------

        /// <summary>Each active hideout below its party cap may spawn one outlaw party a day.</summary>
        internal void DailyBanditSpawns()
        {
            RandomStream rng = State.Random.Get("world");
            foreach (Settlement hideout in State.Settlements.Where(s => s.Type == SettlementType.Hideout && s.HideoutActive))
            {
                Clan clan = State.Clans.Get(hideout.BanditClanId);
                if (clan == null || clan.BanditTroops.Count == 0) continue;
                // Only Active or Engaged bandit parties from this hideout count toward the cap, so
                // parties resting in a settlement do not.
                int alive = State.Parties.Count(p => p.HomeSettlementId == hideout.Id && p.Kind == PartyKind.Bandit && (p.State == PartyState.Active || p.State == PartyState.Engaged));
                if (alive >= Rules.MaxBanditsPerHideout) continue;
                // At most one party spawns per hideout per day.
                if (rng.Chance(Rules.BanditSpawnChancePerDay))
                    SpawnBanditParty(hideout, clan, rng);
            }
        }

        /// <summary>One-time doubling of the healthy troops of every idle outlaw party,
        /// recorded in the campaign state so it never runs twice.</summary>
        public void EnsureOutlawPartySizes()
        {
            // The state flag makes this a one-time step, and Touch follows the change.
            if (State.OutlawPartiesDoubled) return;
            // Parties in an encounter or reserved as military parties are left at their size.
            foreach (Party party in State.Parties.Where(p => p.Kind == PartyKind.Bandit
                && (p.State == PartyState.Active || p.State == PartyState.InSettlement)
                && string.IsNullOrEmpty(p.EncounterId) && !C.MilitaryPartyReserved(p.Id)))
            {
                foreach (TroopStack stack in party.Troops.Stacks.ToList())
                    if (stack.Healthy > 0) party.Troops.Add(stack.UnitId, stack.Healthy);
            }
            State.OutlawPartiesDoubled = true;
            State.Touch();
        }

        /// <summary>Rolls the party size (20% a small band, 67.5% a normal band, 12.5% a
        /// warband of 120%-175% of the maximum size), then draws unit by unit from the
        /// clan's bandit troop mix.</summary>
        internal Party SpawnBanditParty(Settlement hideout, Clan clan, RandomStream rng)
        {
            var party = new Party
            {
                Id = State.Ids.Allocate("party"), Name = clan.Name, Kind = PartyKind.Bandit, ClanId = clan.Id,
                HomeSettlementId = hideout.Id, Position = hideout.Position, CreatedAtMinute = State.Clock.Minute,
                Gold = rng.Range(20, 120), Morale = 50,
            };
            int size;
            // A roll below 0.2 gives a small band and a roll below 0.875 a normal one (67.5%);
            // anything else gives a warband.
            double roll = rng.NextDouble();
            if (roll < 0.2)
                size = rng.Range(Math.Max(3, Rules.BanditPartyMinSize / 2), Math.Max(4, Rules.BanditPartyMinSize));
            else if (roll < 0.875)
                size = rng.Range(Rules.BanditPartyMinSize, Rules.BanditPartyMaxSize + 1);
            else
            {
                // With a maximum size of 20, the warband bounds are 24 and 36, since round(35)
                // plus 1 is 36.
                size = rng.Range((int)Math.Round(Rules.BanditPartyMaxSize * 1.2), (int)Math.Round(Rules.BanditPartyMaxSize * 1.75) + 1);
                party.Name = clan.Name + " Warband";
            }
            var weights = clan.BanditTroops.Select(w => w.Weight).ToList();
            // Each draw adds one unit, and a negative pick adds nothing, so a party can end up
            // smaller than the rolled size.
            for (int i = 0; i < size; i++)
            {
                int pick = rng.PickWeighted(weights);
                if (pick >= 0) party.Troops.Add(clan.BanditTroops[pick].Unit, 1);
            }
            State.Parties.Add(party);
            return party;
        }

        // ---- Lords ------------------------------------------------------------

        /// <summary>Idle, healthy lords raise a new party at a settlement of their clan,
        /// taking the best garrison troops while leaving at least ten behind.</summary>
        internal void RespawnIdleLords()
        {
            // Lord parties per clan are counted only once families have started. Otherwise the
            // clan limit and the child check are not applied.
            var lordParties = new Dictionary<string, int>(StringComparer.Ordinal);
            if (State.Families?.Started ?? false)
            {
                // The player's party and parties tied to a military party are not counted toward
                // the limit.
                foreach (Party lordParty in State.Parties.Where(p => p.Kind == PartyKind.Lord && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded
                    && !string.IsNullOrEmpty(p.ClanId) && p.Id != State.PlayerPartyId && C.MilitaryPartyFor(p) == null))
                {
                    lordParties.TryGetValue(lordParty.ClanId, out int count);
                    lordParties[lordParty.ClanId] = count + 1;
                }
            }
            // The snapshot matters because CreateLordParty sets hero.PartyId, which this filter
            // tests.
            foreach (Hero hero in State.Heroes.Where(h => h.Occupation == HeroOccupation.Lord && h.State == HeroState.Active
                && string.IsNullOrEmpty(h.PartyId) && h.Health >= 0.5).ToList())
            {
                Clan clan = State.Clans.Get(hero.ClanId);
                if (clan == null || clan.IsEliminated) continue;
                if (State.Families?.Started ?? false)
                {
                    lordParties.TryGetValue(clan.Id, out int existing);
                    if (existing >= C.LordPartyLimit(clan) || C.IsChild(hero)) continue;
                }
                // The hero's own settlement is used only if the clan still owns it; otherwise the
                // clan's first settlement is used, and a clan with none is skipped.
                Settlement home = State.Settlements.Get(hero.SettlementId) ?? State.Settlements.FirstOrDefault(s => s.OwnerClanId == clan.Id);
                if (home == null || home.OwnerClanId != clan.Id) home = State.Settlements.FirstOrDefault(s => s.OwnerClanId == clan.Id);
                if (home == null || C.IsSettlementBesieged(home)) continue;

                Party party = CreateLordParty(hero, home);
                // The count rises at once, so a second idle lord of the same clan sees the new
                // party against the limit.
                lordParties.TryGetValue(clan.Id, out int raised);
                lordParties[clan.Id] = raised + 1;
                string basicTroop = Content.Cultures.Get(home.CultureId)?.BasicTroop ?? Content.Cultures.Get(clan.CultureId)?.BasicTroop;
                int wanted = Rules.LordRecruitThreshold;
                // The best tiers are taken first, always leaving 10 healthy troops. Example: 25
                // healthy and 30 wanted takes 8 from a first stack of 8, leaving 17, then 7 from a
                // stack of 12 (capped by 17 − 10), and stops at 10.
                foreach (TroopStack stack in home.Garrison.Stacks.OrderByDescending(s => C.UnitDef(s.UnitId)?.Tier ?? 1).ToList())
                {
                    if (wanted <= 0 || home.Garrison.TotalHealthy <= 10) break;
                    int take = Math.Min(wanted, Math.Min(stack.Healthy, home.Garrison.TotalHealthy - 10));
                    if (take <= 0) continue;
                    home.Garrison.RemoveHealthy(stack.UnitId, take);
                    party.Troops.Add(stack.UnitId, take);
                    wanted -= take;
                }
                // A party with fewer than 3 combatants gets an emergency levy of the basic troop,
                // taken from the home culture and then from the clan culture.
                if (C.PartyCombatants(party) < 3 && basicTroop != null) party.Troops.Add(basicTroop, Rules.LordEmergencyLevy);
                State.AddLog(LogCategory.Politics, hero.Name + " has raised a new party at " + home.Name + ".", hero.Id, home.Id);
            }
        }

        internal Party CreateLordParty(Hero h, Settlement home)
        {
            var party = new Party
            {
                Id = State.Ids.Allocate("party"), Name = h.Name + "'s Party", Kind = PartyKind.Lord, ClanId = h.ClanId, LeaderHeroId = h.Id,
                HomeSettlementId = home.Id, Position = home.Position, State = PartyState.InSettlement, CurrentSettlementId = home.Id,
                CreatedAtMinute = State.Clock.Minute, Food = 6, Morale = 60,
            };
            party.Troops.Heroes.Add(h.Id);
            // The hero is linked to the new party and leaves the settlement, which removes them
            // from the idle-lord filter.
            h.PartyId = party.Id;
            h.SettlementId = "";
            State.Parties.Add(party);
            return party;
        }

        // ---- Captivity --------------------------------------------------------

        internal void DailyCaptivity()
        {
            RandomStream rng = State.Random.Get("captivity");
            if (State.Player.Activity == PlayerActivity.Captive)
            {
                Hero playerHero = State.PlayerHero;
                Party captorParty = State.Parties.Get(State.Player.CaptorPartyId);
                Settlement captorSettlement = State.Settlements.Get(State.Player.CaptorSettlementId);
                // Elapsed captivity in fractional days, at 1440 minutes per day.
                double days = (State.Clock.Minute - State.Player.CaptiveSinceMinute) / 1440.0;
                // When a captor settlement is recorded, only whether it exists is checked.
                // Otherwise the captor party must be missing, destroyed or disbanded.
                bool captorsGone = !string.IsNullOrEmpty(State.Player.CaptorSettlementId)
                    ? captorSettlement == null
                    : captorParty == null || captorParty.State == PartyState.Destroyed || captorParty.State == PartyState.Disbanded;
                // The checks run in order: scattered captors, then the time limit, then escape.
                // The escape chance grows with days; example: 0.05 + 3 × 0.01 + 0.02 perk = 0.10.
                if (captorsGone) OutcomeCommitter.ReleaseHero(C, playerHero, "your captors were scattered");
                else if (days >= State.Player.CaptivityMaxDays) OutcomeCommitter.ReleaseHero(C, playerHero, "your captors released you");
                else if (rng.Chance(Rules.EscapeChancePerDay + days * Rules.EscapeChanceGrowthPerDay + C.PersonalPerk(playerHero, PerkEffect.EscapeChance)))
                    OutcomeCommitter.ReleaseHero(C, playerHero, "you escaped");
            }

            // The snapshot matters because ReleaseHero changes the state this filter reads.
            foreach (Hero hero in State.Heroes.Where(x => x.State == HeroState.Captive && !x.IsPlayer).ToList())
            {
                if (C.NamedCustodyReserved(hero)) continue;
                Party captorParty = State.Parties.Get(hero.CaptorPartyId);
                Settlement captorSettlement = State.Settlements.Get(hero.CaptorSettlementId);
                double days = (State.Clock.Minute - hero.CaptiveSinceMinute) / 1440.0;
                bool scattered = (!string.IsNullOrEmpty(hero.CaptorPartyId)
                        && (captorParty == null || captorParty.State == PartyState.Destroyed || captorParty.State == PartyState.Disbanded))
                    || (!string.IsNullOrEmpty(hero.CaptorSettlementId) && captorSettlement == null);
                // Captives held by the player clan are never released on time, but they can still
                // escape at half the base chance, with no growth over days.
                bool heldByPlayer = captorParty?.ClanId == State.PlayerClanId || captorSettlement?.OwnerClanId == State.PlayerClanId;
                if (scattered) OutcomeCommitter.ReleaseHero(C, hero, "their captors were scattered");
                else if (days >= Rules.LordMaxCaptivityDays && !heldByPlayer) OutcomeCommitter.ReleaseHero(C, hero, "released after captivity");
                else if (rng.Chance(Rules.EscapeChancePerDay * 0.5)) OutcomeCommitter.ReleaseHero(C, hero, "escaped");
            }
        }

        /// <summary>Frees the player and moves the party to the nearest settlement it may enter.</summary>
        internal void OnPlayerReleased(string reason)
        {
            Hero playerHero = State.PlayerHero;
            Party party = State.PlayerParty;
            // The freed hero comes back with at least 0.4 health.
            playerHero.Health = Math.Max(playerHero.Health, 0.4);
            playerHero.State = HeroState.Active;
            // The starting point is the captor party, then the captor settlement, then the party's
            // own position. It is read before the captor ids are cleared below.
            Vec2 from = State.Parties.Get(State.Player.CaptorPartyId)?.Position
                ?? State.Settlements.Get(State.Player.CaptorSettlementId)?.Position
                ?? party.Position;
            // The nearest enterable non-hideout settlement is chosen, with ties broken by ordinal
            // id.
            Settlement refuge = State.Settlements
                .Where(s => s.Type != SettlementType.Hideout && C.CanEnter(party, s))
                .OrderBy(s => Vec2.Distance(s.Position, from)).ThenBy(s => s.Id, StringComparer.Ordinal)
                .FirstOrDefault();

            State.Player.CaptorPartyId = "";
            State.Player.CaptorSettlementId = "";
            party.State = PartyState.Active;
            party.EncounterId = "";
            party.Morale = 40;
            if (!party.Troops.Heroes.Contains(playerHero.Id)) party.Troops.Heroes.Insert(0, playerHero.Id);
            playerHero.PartyId = party.Id;
            // A disengage window follows release, lasting Rules.DisengageHours.
            party.DisengagedUntilMinute = State.Clock.Minute + (long)(Rules.DisengageHours * 60);
            C.ClearOrder(party);
            State.Player.Activity = PlayerActivity.Idle;
            // With no refuge, the party stays Active and idle where it stood.
            if (refuge != null)
            {
                party.Position = refuge.Position;
                party.State = PartyState.InSettlement;
                party.CurrentSettlementId = refuge.Id;
                State.Player.MenuSettlementId = refuge.Id;
                State.Player.Activity = PlayerActivity.InSettlement;
            }
            State.AddLog(LogCategory.Captivity, "You are free: " + reason + ".", refuge?.Id ?? "");
            C.Raise(CampaignEventKind.Released, "You are free: " + reason + "." + (refuge != null ? " You make your way to " + refuge.Name + "." : ""), true, refuge?.Id ?? "");
        }

        internal void OnHeroDied(Hero hero)
        {
            // The death is always recorded with the reason "in battle".
            C.AfterHeroDeath(hero, "in battle");
        }
    }
}
