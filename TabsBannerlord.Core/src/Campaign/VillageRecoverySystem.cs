/*
 * Tracks raid damage on village settlements as a 0–100 value and turns it into output, tax,
 * recruitment and recovery-time effects. A raid sets damage to 100 and cuts security, loyalty and
 * prosperity. Each daily pass removes 20 damage unless the village is still under raid, and player
 * aid paid in timber and tools removes up to 25. Production keeps a per-good fractional carry so
 * that scaled output is not lost to rounding. The daily pass also spawns replacement villager
 * parties. EnsureVillageRecoveryFields has to run first, since several entry points skip villages
 * whose recovery state is missing or not initialized.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class VillageRecoverySystem
    {
        private readonly global::TabsBannerlord.Core.Campaign.Campaign C;
        internal VillageRecoverySystem(global::TabsBannerlord.Core.Campaign.Campaign host) { C = host; }
        private ContentDatabase Content => C.Content;
        private CampaignState State => C.State;

        /// <summary>
        /// Backfills recovery state on every settlement, not only villages, and calls State.Touch
        /// only when something was actually created or initialized.
        /// </summary>
        public void EnsureVillageRecoveryFields()
        {
            bool changed = false;
            foreach (Settlement settlement in State.Settlements)
            {
                if (settlement.VillageRecovery == null) { settlement.VillageRecovery = new VillageRecoveryState(); changed = true; }
                VillageRecoveryState recovery = settlement.VillageRecovery;
                if (recovery.ProductionRemainders == null) { recovery.ProductionRemainders = new SortedDictionary<string, double>(StringComparer.Ordinal); changed = true; }
                // Stamping today's day means DailyVillageRecovery, which skips when
                // LastRecoveryDay is today or later, does not apply recovery on the day of
                // initialization.
                if (!recovery.Initialized) { recovery.Initialized = true; recovery.LastRecoveryDay = State.Clock.Day; changed = true; }
            }

            if (changed)
            {
                State.Touch();
            }
        }

        /// <summary>
        /// Non-villages get 1.0 and villages under raid get 0. Otherwise the factor falls linearly
        /// with damage clamped to 0..100, so damage 40 gives 0.6.
        /// </summary>
        public double VillageOutputFactor(Settlement? settlement)
        {
            if (settlement == null || settlement.Type != SettlementType.Village)
            {
                return 1.0;
            }

            if (C.IsVillageBeingRaided(settlement))
            {
                return 0.0;
            }

            int damage = Math.Max(0, Math.Min(100, settlement.VillageRecovery?.Damage ?? 0));
            return 1.0 - damage / 100.0;
        }

        public double VillageTaxFactor(Settlement? settlement)
        {
            return VillageOutputFactor(settlement);
        }

        /// <summary>
        /// Ceiling of damage / 20, matching the 20 points removed per daily pass. Damage 100 gives
        /// 5 days and 41 gives (41 + 19) / 20 = 3. Unlike VillageOutputFactor, damage is not capped
        /// at 100 here.
        /// </summary>
        public int VillageRecoveryDays(Settlement? settlement)
        {
            if (settlement == null || settlement.Type != SettlementType.Village)
            {
                return 0;
            }

            int damage = Math.Max(0, settlement.VillageRecovery?.Damage ?? 0);
            return (damage + 20 - 1) / 20;
        }

        public string VillageRecruitmentReason(Settlement? settlement)
        {
            if (settlement == null || settlement.Type != SettlementType.Village) { return ""; }
            if (C.IsVillageBeingRaided(settlement)) { return "The village is under attack."; }
            // The 50 threshold matches the damage cutoff that ReplaceLostVillagers uses before
            // spawning villager parties.
            return (settlement.VillageRecovery?.Damage ?? 0) < 50 ? "" : "Volunteers only come back once damage is under 50.";
        }

        /// <summary>
        /// Non-villages return baseUnits unchanged, while unknown goods or uninitialized village
        /// state return 0. Scaled output plus the stored carry is split into whole units and a new
        /// carry. For example, 3 units at damage 40 give 1.8, so 1 is returned and 0.8 is kept. The
        /// next call gives 1.8 + 0.8 = 2.6, so 2 is returned and 0.6 is kept.
        /// </summary>
        public int VillageProductionAmount(Settlement? settlement, string goodId, int baseUnits)
        {
            if (baseUnits <= 0)
            {
                return 0;
            }

            if (settlement == null || settlement.Type != SettlementType.Village)
            {
                return baseUnits;
            }

            if (string.IsNullOrEmpty(goodId) || !TradeGoods.All.Any(x => x.Id == goodId))
            {
                return 0;
            }

            VillageRecoveryState? recovery = settlement.VillageRecovery;
            if (recovery == null || !recovery.Initialized || recovery.ProductionRemainders == null)
            {
                return 0;
            }

            recovery.ProductionRemainders.TryGetValue(goodId, out double carry);
            double output = baseUnits * VillageOutputFactor(settlement) + carry;
            // The epsilon lets sums such as 2.9999999999 floor to 3 instead of 2.
            int whole = (int)Math.Floor(output + 0.000000001);
            double remainder = Math.Max(0.0, output - whole);
            // A near-zero remainder drops the entry, and the state is touched only if an entry
            // really existed.
            if (remainder < 0.000000001)
            {
                if (recovery.ProductionRemainders.Remove(goodId))
                {
                    State.Touch();
                }
            }
            else if (Math.Abs(remainder - carry) > 0.000000001 || !recovery.ProductionRemainders.ContainsKey(goodId))
            {
                // Writing only when the remainder moved or the key was absent avoids touching
                // state on calls that change nothing.
                recovery.ProductionRemainders[goodId] = remainder;
                State.Touch();
            }

            return whole;
        }

        /// <summary>
        /// Only the exact instance stored under this id in State.Settlements counts. A repeat on
        /// the same day is ignored, which avoids a redundant Touch. AidVillageRecovery later reads
        /// LastPlayerRaidDay to decide whether the notable relation bonus applies.
        /// </summary>
        public void RecordPlayerVillageRaid(Settlement? settlement)
        {
            if (settlement == null ||
                settlement.Type != SettlementType.Village ||
                State.Settlements.Get(settlement.Id) != settlement ||
                settlement.VillageRecovery == null ||
                settlement.VillageRecovery.LastPlayerRaidDay == State.Clock.Day)
            {
                return;
            }

            settlement.VillageRecovery.LastPlayerRaidDay = State.Clock.Day;
            State.Touch();
        }

        public void ApplyVillageRaidDamage(Settlement? settlement, bool playerRaid)
        {
            if (settlement == null ||
                settlement.Type != SettlementType.Village ||
                State.Settlements.Get(settlement.Id) != settlement ||
                settlement.VillageRecovery == null ||
                !settlement.VillageRecovery.Initialized)
            {
                return;
            }

            VillageRecoveryState recovery = settlement.VillageRecovery;
            // Repeated calls within the same clock minute are no-ops, so the security, loyalty and
            // prosperity penalties apply only once per raid event.
            if (recovery.LastRaidMinute == State.Clock.Minute)
            {
                return;
            }

            recovery.Damage = 100;
            recovery.LastRaidMinute = State.Clock.Minute;
            // Resetting LastRecoveryDay to today delays the first 20-point recovery to the next
            // day, so full damage clears after five daily passes, as the log message says.
            recovery.LastRecoveryDay = State.Clock.Day;
            if (playerRaid)
            {
                recovery.LastPlayerRaidDay = State.Clock.Day;
            }

            C.RaidStudFarm(settlement);
            settlement.Security = Math.Max(0.0, settlement.Security - 20.0);
            settlement.Loyalty = Math.Max(0.0, settlement.Loyalty - 10.0);
            // Prosperity drops by 50 but not below 100, and values already under 100 stay as they
            // are. For example, 180 becomes 130, 120 becomes 100 and 80 stays 80.
            settlement.Prosperity = Math.Min(settlement.Prosperity, Math.Max(100.0, settlement.Prosperity - 50.0));
            State.AddLog(LogCategory.Economy, settlement.Name + " was raided and its food stores burned; production and taxes recover over five days.", new[] { settlement.Id });
            State.Touch();
        }

        /// <summary>
        /// Each initialized village is processed at most once per day. The day stamp advances even
        /// while the village is under raid, so held-back days are not caught up later, and changed
        /// is set even when no damage was removed.
        /// </summary>
        public void DailyVillageRecovery()
        {
            bool changed = false;
            foreach (Settlement settlement in State.Settlements)
            {
                VillageRecoveryState? recovery = settlement.VillageRecovery;
                if (settlement.Type != SettlementType.Village ||
                    recovery == null ||
                    !recovery.Initialized ||
                    recovery.LastRecoveryDay >= State.Clock.Day)
                {
                    continue;
                }

                recovery.LastRecoveryDay = State.Clock.Day;
                changed = true;
                if (recovery.Damage > 0 && !C.IsVillageBeingRaided(settlement))
                {
                    recovery.Damage = Math.Max(0, recovery.Damage - 20);
                    if (recovery.Damage == 0)
                    {
                        State.AddLog(LogCategory.Economy, settlement.Name + " has recovered from the raid.", new[] { settlement.Id });
                    }
                }
            }

            if (ReplaceLostVillagers())
            {
                changed = true;
            }

            if (changed)
            {
                State.Touch();
            }
        }

        /// <summary>
        /// The target comes from the scenario's villager parties per village, with a floor of 1.
        /// Living villager parties are counted by home settlement, parties with no home are grouped
        /// under an empty key, and at most one party is added per village per call.
        /// </summary>
        internal bool ReplaceLostVillagers()
        {
            ScenarioDef? scenario = Content.Scenarios.Get(State.ScenarioId);
            int target = Math.Max(1, scenario?.VillagerPartiesPerVillage ?? 1);
            Dictionary<string, int> counts = State.Parties
                .Where(p => p.Kind == PartyKind.Villager && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded)
                .GroupBy(p => p.HomeSettlementId ?? "", StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

            RandomStream world = State.Random.Get("world");
            bool changed = false;
            // Ordinal id order keeps the draws from the shared world random stream reproducible
            // across runs.
            foreach (Settlement village in State.Settlements.Where(s => s.Type == SettlementType.Village).ToList().OrderBy(s => s.Id, StringComparer.Ordinal))
            {
                counts.TryGetValue(village.Id, out int count);
                if (count >= target || C.IsVillageBeingRaided(village) || (village.VillageRecovery?.Damage ?? 0) >= 50)
                {
                    continue;
                }

                Clan? owner = State.Clans.Get(village.OwnerClanId);
                if (owner == null || owner.IsBandit || owner.IsEliminated)
                {
                    continue;
                }

                CultureDef? culture = Content.Cultures.Get(village.CultureId ?? "");
                // Chance is evaluated last, so the random stream advances only for villages that
                // passed every other check, with a 1 in 7 chance of a spawn.
                if (culture == null || C.UnitDef(culture.BasicTroop) == null || !world.Chance(1.0 / 7.0))
                {
                    continue;
                }

                // The new party sits in the village for world.Range(1, 12) hours before its wait
                // ends, and it holds 4 + world.Range(0, 5) of the culture's basic troop.
                Party volunteers = new Party
                {
                    Id = State.Ids.Allocate("party"),
                    Name = "Villagers of " + village.Name,
                    Kind = PartyKind.Villager,
                    ClanId = owner.Id,
                    HomeSettlementId = village.Id,
                    Position = village.Position,
                    State = PartyState.InSettlement,
                    CurrentSettlementId = village.Id,
                    Morale = 50.0,
                    WaitUntilMinute = State.Clock.Minute + 60 * world.Range(1, 12)
                };
                volunteers.Troops.Add(culture.BasicTroop, 4 + world.Range(0, 5), 0, 0);
                State.Parties.Add(volunteers);
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// An empty string means aid is allowed, and the first failing check returns its message.
        /// The player must be in the village, within 0.01 of its position, with the owner not
        /// hostile. There must be no active encounter or raid, the village must have damage left,
        /// no aid may have been given today, and the cargo must hold 3 timber and 1 tools.
        /// </summary>
        public string VillageRecoveryAidReason()
        {
            string cargo = C.CargoCommandReason();
            if (cargo.Length > 0) { return cargo; }
            Settlement? village = C.CurrentSettlement();
            Party player = State.PlayerParty;
            if (village == null || village.Type != SettlementType.Village || player.State != PartyState.InSettlement || Vec2.Distance(player.Position, village.Position) > 0.01) { return "You can only aid a friendly village. Go there."; }
            Clan? owner = State.Clans.Get(village.OwnerClanId);
            if (owner == null || owner.IsBandit || owner.IsEliminated || !C.CanEnter(player, village)) { return "You can't aid a hostile village."; }
            if (!string.IsNullOrEmpty(player.EncounterId) || C.IsVillageBeingRaided(village)) { return "Stop the fighting first."; }
            VillageRecoveryState? recovery = village.VillageRecovery;
            if (recovery == null || !recovery.Initialized) { return "Village recovery is unavailable."; }
            if (recovery.Damage <= 0) { return "Already recovered."; }
            if (recovery.LastAidDay >= State.Clock.Day) { return "You've already helped here today."; }
            return C.CargoCount(player, "good.timber") >= 3 && C.CargoCount(player, "good.tools") >= 1 ? "" : "Bring " + 3 + " hardwood and " + 1 + " tools in your cargo.";
        }

        /// <summary>
        /// All preconditions are checked by VillageRecoveryAidReason, which is what the
        /// null-forgiving accesses below rely on. Aid removes up to 25 damage, so 60 becomes 35 and
        /// 10 becomes 0.
        /// </summary>
        public CommandResult AidVillageRecovery()
        {
            string reason = VillageRecoveryAidReason();
            if (reason.Length > 0) { return CommandResult.Fail(reason); }
            Settlement village = C.CurrentSettlement()!;
            VillageRecoveryState recovery = village.VillageRecovery!;
            C.ConsumeProjectCargo("good.timber", 3);
            C.ConsumeProjectCargo("good.tools", 1);
            int alreadyReduced = Math.Min(25, recovery.Damage);
            recovery.Damage -= alreadyReduced;
            recovery.LastAidDay = State.Clock.Day;
            // The notable relation gain of 3 applies only when the player has never raided this
            // village (a negative day) or last raided it at least 7 days ago.
            NotableState? notable = recovery.LastPlayerRaidDay < 0 || State.Clock.Day - recovery.LastPlayerRaidDay >= 7 ? C.SettlementNotable(village.Id) : null;
            if (notable != null) { C.AdjustNotableRelation(notable.Id, 3, "village recovery aid"); }
            State.AddLog(LogCategory.Economy, "Delivered recovery aid to " + village.Name + "; damage reduced by " + alreadyReduced + ".", new[] { village.Id });
            State.Touch();
            return CommandResult.Success("Recovery aid delivered.");
        }
    }
}
