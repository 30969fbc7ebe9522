/*
 * Builds a throwaway campaign that is already partway into a siege, so a developer can try the
 * siege camp or the assault by hand. Clans and FortressOf read the continent scenario and world to
 * find joinable clans and the castle or town each one holds. FactionMix fills a side with a
 * culture's foot troops, and SetupReason checks a DeveloperSiegeSetup, returning an empty string
 * when the setup can be built. Create runs SetupReason and builds the campaign through
 * CampaignFactory. It then parks the other parties far away, fills the rosters, orders the siege
 * and advances the clock six hours. Finally it either stops at the camp or forces an assault, and
 * checks invariants before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Diagnostics
{
    /// <summary>Builds a disposable world for manual siege testing.</summary>
    public static class DeveloperSiegeScenario
    {
        /// <summary>
        /// Upper bound on a side's Total that SetupReason accepts; the preset sizes Create allows
        /// (20, 50, 100) all stay within it.
        /// </summary>
        public const int MaximumTroopsPerSide = 200;

        /// <summary>Every clan the test can join a side of — no bandits.</summary>
        public static List<ClanStartDef> Clans(ContentDatabase content)
        {
            // A null content database gives null through the ?. chain, so Clans returns an empty
            // list rather than throwing.
            var scenario = content?.Scenarios.Get("scenario.continent");
            return scenario == null
                ? new List<ClanStartDef>()
                : scenario.Clans.Where(c => !c.IsBandit).ToList();
        }

        /// <summary>The fortress a clan holds, or "" when it holds none.</summary>
        public static string FortressOf(ContentDatabase content, string clanId)
        {
            // Looking the clan up through Clans means a bandit clan or an unknown id returns "",
            // the same result as a clan that holds nothing.
            var clan = Clans(content).FirstOrDefault(c => c.Id == clanId);
            if (clan == null)
            {
                return "";
            }
            // content is dereferenced without a check here, but a null content has already
            // returned "" above, because Clans came back empty.
            var holdings = content.World("world.continent").Locations.Where(l => clan.Settlements.Contains(l.Id))
                .ToList();
            // A castle wins over a town, and among several of one type the first in world location
            // order is taken: holdings [town A, castle B, castle C] give B.
            var fort = holdings.FirstOrDefault(l => l.Type == SettlementType.Castle)
                       ?? holdings.FirstOrDefault(l => l.Type == SettlementType.Town);
            return fort?.Id ?? "";
        }

        /// <summary>A culture's foot troops for one side, less its commanders, about a quarter of them bowmen.</summary>
        public static SortedDictionary<string, int> FactionMix(ContentDatabase content, string cultureId, int combatants,
            int commanders = 0)
        {
            // Ordinal sorting gives the mix a fixed key order when it is later enumerated into
            // rosters or split.
            var mix = new SortedDictionary<string, int>(StringComparer.Ordinal);
            // There is nothing to fill when every combatant is a commander, e.g. combatants 1 and
            // commanders 1.
            if (content == null || combatants - commanders <= 0)
            {
                return mix;
            }
            // Candidates are this culture's unmounted, single-slot units that name a TABS unit to
            // fight with.
            var foot = content.Units.Where(u => u.Culture == cultureId && !u.Mounted && u.Slots == 1 && !string.IsNullOrEmpty(u.TabsUnitId)).ToList();
            // Pick prefers the tier nearest 2, then the lower tier, then the lowest id: among
            // tiers 1, 2 and 3 the tier-2 unit wins, and with only tiers 1 and 3 the tier-1 unit
            // wins.
            UnitDef Pick(TroopRole role) => foot.Where(u => u.Role == role)
                .OrderBy(u => Math.Abs(u.Tier - 2)).ThenBy(u => u.Tier).ThenBy(u => u.Id, StringComparer.Ordinal)
                .FirstOrDefault();
            var infantry = Pick(TroopRole.Infantry);
            var ranged = Pick(TroopRole.Ranged);
            // With no suitable infantry, or only tier 4 and above, the culture's basic troop is
            // tried instead; if that lookup yields null, the earlier pick is kept.
            if (infantry == null || infantry.Tier >= 4)
            {
                infantry = content.Units.Get(content.Cultures.Get(cultureId)?.BasicTroop ?? "") ?? infantry;
            }
            if (infantry == null)
            {
                return mix;
            }
            var soldiers = combatants - commanders;
            // Bowmen are a quarter of all combatants, commanders included, capped at the soldiers
            // left. For example, combatants 20 and commanders 1 give 19 soldiers, 5 bowmen and 14
            // infantry. There are no bowmen when there is no ranged pick or when it is the same
            // unit as the infantry.
            var bowmen = ranged == null || ranged.Id == infantry.Id ? 0 : Math.Min(soldiers, combatants / 4);
            // Zero counts are left out, so the mix holds only positive entries.
            if (soldiers - bowmen > 0)
            {
                mix[infantry.Id] = soldiers - bowmen;
            }
            if (bowmen > 0)
            {
                mix[ranged.Id] = bowmen;
            }
            return mix;
        }

        /// <summary>Everything worth checking about a test's sides before the world is built.</summary>
        public static string SetupReason(ContentDatabase content, DeveloperSiegeSetup setup)
        {
            // Checks run in this order and the first failure is returned; an empty string means
            // Create can build the setup.
            if (content == null)
            {
                return "Campaign content is unavailable.";
            }
            if (setup?.Player == null || setup.Enemy == null)
            {
                return "Choose both sides of the siege test.";
            }
            if (content.Scenarios.Get("scenario.continent") == null)
            {
                return "The continent scenario is unavailable.";
            }
            if (setup.Seed < 0)
            {
                return "The test seed cannot be negative.";
            }
            if (setup.CampOnly && setup.Defend)
            {
                return "Construction tests use the attacking camp.";
            }
            var clans = Clans(content);
            foreach (var side in new[] { setup.Player, setup.Enemy })
            {
                // A reference comparison decides the label, so equal field values on both sides
                // don't mislabel the enemy.
                var who = ReferenceEquals(side, setup.Player) ? "your side" : "the enemy side";
                // Bandit clans are absent from Clans, so choosing one fails here too.
                if (clans.All(c => c.Id != side.ClanId))
                {
                    return "Choose a clan for " + who + ".";
                }
                // Total is tested as well as the entry count, so a side whose entries add up to
                // zero or less is also rejected.
                if (side.Troops == null || side.Troops.Count == 0 || side.Total <= 0)
                {
                    return "Give " + who + " at least one troop.";
                }
                if (side.Total > MaximumTroopsPerSide)
                {
                    return "A side can have at most " + MaximumTroopsPerSide + " troops.";
                }
                foreach (var pair in side.Troops)
                {
                    if (pair.Value < 0)
                    {
                        return "Troop counts cannot be negative.";
                    }
                    UnitDef unit = content.Units.Get(pair.Key ?? "");
                    if (unit == null)
                    {
                        return "Unknown unit " + pair.Key + ".";
                    }
                    if (string.IsNullOrEmpty(unit.TabsUnitId))
                    {
                        return unit.Name + " has no TABS unit to fight with.";
                    }
                }
            }
            // The fortress must belong to whichever side defends: the player's clan when Defend is
            // set, otherwise the enemy's clan.
            var defendingClan = setup.Defend ? setup.Player.ClanId : setup.Enemy.ClanId;
            return FortressOf(content, defendingClan).Length == 0 ? "That clan holds no fortress." : "";
        }

        /// <summary>
        /// Preset entry point that reports bad arguments as exceptions rather than reason strings
        /// and allows only 20, 50 or 100 per side. It hands a DefaultSetup to the setup-based
        /// overload, which validates everything again.
        /// </summary>
        public static Campaign.Campaign Create(ContentDatabase content, bool defend, int troopsPerSide, int seed = 771,
            bool campOnly = false)
        {
            if (content == null)
            {
                throw new ArgumentNullException(nameof(content));
            }
            if (troopsPerSide != 20 && troopsPerSide != 50 && troopsPerSide != 100)
            {
                throw new ArgumentOutOfRangeException(nameof(troopsPerSide), "Choose 20, 50 or 100 combatants per side.");
            }
            if (seed < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(seed));
            }
            if (campOnly && defend)
            {
                throw new ArgumentException("Construction tests use the attacking camp.", nameof(defend));
            }
            return Create(content, DefaultSetup(content, defend, troopsPerSide, seed, campOnly));
        }

        /// <summary>The usual setup: medieval wardens with a commander against viking wardens, who have one when they defend.</summary>
        public static DeveloperSiegeSetup DefaultSetup(ContentDatabase content, bool defend, int troopsPerSide,
            int seed = 771, bool campOnly = false) =>
            new DeveloperSiegeSetup
            {
                Defend = defend,
                CampOnly = campOnly,
                Seed = seed,
                Player = new DeveloperSiegeSide { ClanId = "clan.continent.medieval.wardens", Troops = FactionMix(content, "medieval", troopsPerSide, 1) },
                Enemy = new DeveloperSiegeSide { ClanId = "clan.continent.viking.wardens", Troops = FactionMix(content, "viking", troopsPerSide, defend ? 1 : 0) }
            };

        public static Campaign.Campaign Create(ContentDatabase content, DeveloperSiegeSetup setup)
        {
            if (content == null)
            {
                throw new ArgumentNullException(nameof(content));
            }
            // SetupReason runs first, so the First and Require lookups below work on clan ids and
            // a fortress it has already checked.
            string problem = SetupReason(content, setup);
            if (problem.Length > 0)
            {
                throw new ArgumentException(problem, nameof(setup));
            }
            ScenarioDef scenario = content.Scenarios.Require("scenario.continent");
            ClanStartDef player = scenario.Clans.First(c => c.Id == setup.Player.ClanId);
            ClanStartDef enemy = scenario.Clans.First(c => c.Id == setup.Enemy.ClanId);
            // The culture's own start is used only when it is a small warband with no kingdom;
            // otherwise the generic warband start is used. For culture "medieval", that means
            // "start.medieval" if such an entry qualifies.
            string start = scenario.PlayerStarts.Any(s => s.Id == "start." + player.Culture && s.Kind == StartKind.SmallWarband
                && string.IsNullOrEmpty(s.Kingdom)) ? "start." + player.Culture : "start.warband";
            Campaign.Campaign campaign = CampaignFactory.Create(content, new NewCampaignOptions
            {
                DeveloperTools = true,
                ScenarioId = scenario.Id,
                StartId = start,
                Seed = (ulong)setup.Seed,
                PlayerName = "Siege Tester",
                ClanName = player.Name + " (test)",
                PlayerCulture = player.Culture,
                CampaignId = "dev-siege-" + Guid.NewGuid().ToString("N"),
                // Large visible sides would otherwise be automatically scaled; this test may deliberately exceed that cap.
                Settings = new CampaignSettings { ActiveUnitBudget = 150, FullInformation = true, HeroesCanDie = false }
            });
            CampaignState state = campaign.State;
            Clan playerClan = state.PlayerClan;
            // The player clan takes the chosen clan's colour, symbol and culture but no kingdom,
            // and is then set at war with the enemy clan's faction.
            playerClan.Color = player.Color;
            playerClan.Symbol = player.Symbol;
            playerClan.CultureId = player.Culture;
            playerClan.KingdomId = "";
            Clan enemyClan = state.Clans.Require(enemy.Id);
            state.SetStance(playerClan.Id, state.FactionOf(enemyClan), Stance.War);
            Settlement fort = state.Settlements.Require(FortressOf(content, setup.Defend ? player.Id : enemy.Id));
            Party playerParty = state.PlayerParty;
            // Defending runs the enemy clan's lord against the friendly fort.
            Party lord = setup.Defend ? state.Parties.First(p => p.Kind == PartyKind.Lord && p.ClanId == enemy.Id) : null;

            // Every other party, frozen and parked at the settlement farthest from the fort.
            Settlement far = state.Settlements.OrderByDescending(s => Vec2.Distance(s.Position, fort.Position)).First();
            // Parked parties must sit beyond JoinBattleRadius from the fort. If even the farthest
            // settlement is inside it, no placement works, and the test aborts.
            if (Vec2.Distance(far.Position, fort.Position) <= campaign.Rules.JoinBattleRadius)
            {
                throw new InvalidOperationException("The siege test needs a location outside the reinforcement radius.");
            }
            // Parties guarding a hideout stay where they are. The others are frozen, taken out of
            // any settlement and moved far away. The player's party and the defending lord are
            // then placed back at the fort below.
            foreach (var party in state.Parties.Where(p => string.IsNullOrEmpty(p.HideoutGuardOf)))
            {
                party.AiFrozen = true;
                party.State = PartyState.Active;
                party.CurrentSettlementId = "";
                party.Position = far.Position;
                party.Order = new MovementOrder();
                // Food is raised to at least 500 and never lowered, so a party holding 800 keeps
                // 800.
                party.Food = Math.Max(500, party.Food);
            }

            // Standing at the fort, with an army that can stay until the work is done.
            playerParty.Position = fort.Position;
            playerParty.Morale = 100;
            playerClan.Gold = 100000;
            // When defending, the fort and the towns bound to it become yours.
            if (setup.Defend)
            {
                // Besides the fort itself, only towns whose BoundTo is the fort change hands;
                // other settlement types bound to it keep their owner.
                foreach (var place in state.Settlements.Where(s => s.Id == fort.Id
                    || (s.Type == SettlementType.Town && s.BoundTo == fort.Id)))
                {
                    place.OwnerClanId = playerClan.Id;
                }
            }
            // The garrison and militia are emptied before troops are assigned, so only the setup's
            // troops hold the fort, which is given 500 food.
            fort.Garrison = new TroopRoster();
            fort.Militia = fort.WoundedMilitia = 0;
            campaign.SetSettlementFood(fort, 500);
            if (setup.Defend)
            {
                // Half your force holds the fort; the rest wait outside.
                int total = setup.Player.Total;
                // The fort gets the larger half when the total is odd: a total of 15 puts 8 inside
                // and 7 in the player's party.
                var split = Split(setup.Player.Troops, (total + 1) / 2);
                SetRoster(fort.Garrison, split.Key);
                SetRoster(playerParty.Troops, split.Value);
                // lord is set whenever Defend is true; if the enemy clan had no lord party, First
                // would already have thrown an InvalidOperationException above.
                SetRoster(lord.Troops, setup.Enemy.Troops);
                lord.Position = fort.Position;
                // The player waits inside as a defender, while the lord, now carrying the enemy's
                // troops, stands at the fort's position.
                playerParty.State = PartyState.InSettlement;
                playerParty.CurrentSettlementId = fort.Id;
            }
            else
            {
                // You bring your whole army; the fort holds the enemy's.
                SetRoster(playerParty.Troops, setup.Player.Troops);
                SetRoster(fort.Garrison, setup.Enemy.Troops);
            }
            // Whoever attacks orders the siege: the lord when defending, the player's party
            // otherwise. A refused order aborts with its message.
            CommandResult ordered = campaign.OrderSiege(setup.Defend ? lord : playerParty, fort);
            if (!ordered.Ok)
            {
                throw new InvalidOperationException(ordered.Message);
            }
            // Six hours of siege work, so the camp is under way.
            campaign.UpdateSieges(true);
            state.Clock.Minute += 360;
            // The next-hour and next-day marks are rounded up from the new minute, so they stay
            // ahead of it: minute 450 gives 480 and 1440.
            state.Clock.NextHourMinute = state.Clock.Minute / 60 * 60 + 60;
            state.Clock.NextDayMinute = state.Clock.Minute / 1440 * 1440 + 1440;
            campaign.UpdateSieges(true);
            SiegeState siege = campaign.SiegeForSettlement(fort.Id);
            siege.NoKeepBattle = true;
            // Camp-only tests stop here, before any siege works are altered, after the same
            // invariant check the assault path uses.
            if (setup.CampOnly)
            {
                campaign.UpdatePlayerTimeStates();
                var campProblems = InvariantChecker.Check(campaign);
                if (campProblems.Count > 0)
                {
                    throw new InvalidOperationException("Invalid siege camp test: " + string.Join("; ", campProblems));
                }
                return campaign;
            }

            // Straight to the assault: the left wall down, a ram and a siege tower built.
            siege.Works.LeftWallHealth = 0;
            // Slots 5 and 6 are the attacker engine positions filled here; 6 becomes the ram and
            // 5 the tower.
            foreach (int slot in new[] { 5, 6 })
            {
                SiegeEngineState engine = siege.Works.Attackers[slot];
                engine.Kind = slot == 6 ? SiegeEngineKind.BatteringRam : SiegeEngineKind.SiegeTower;
                // BuildProgress is set to the full build time for the engine's kind and health to
                // its maximum, so both engines count as finished and undamaged.
                engine.BuildProgress = SiegeWorksRules.BuildMinutes(engine.Kind);
                engine.Health = engine.MaxHealth;
            }
            // A refused assault throws with the campaign's message instead of returning a
            // half-prepared test.
            CommandResult assault = campaign.BeginSiegeAssault(siege);
            if (!assault.Ok)
            {
                throw new InvalidOperationException(assault.Message);
            }
            campaign.UpdatePlayerTimeStates();
            // Any invariant problem aborts the test rather than returning the campaign; the
            // messages are joined with semicolons.
            var problems = InvariantChecker.Check(campaign);
            if (problems.Count > 0)
            {
                throw new InvalidOperationException("Invalid siege test: " + string.Join("; ", problems));
            }
            return campaign;
        }

        /// <summary>
        /// Existing stacks are discarded first, and zero or negative counts are skipped; each unit
        /// is added with the last two Add arguments as zero.
        /// </summary>
        private static void SetRoster(TroopRoster roster, IDictionary<string, int> troops)
        {
            roster.Stacks.Clear();
            foreach (var pair in troops)
            {
                if (pair.Value > 0)
                {
                    roster.Add(pair.Key, pair.Value, 0, 0);
                }
            }
        }

        /// <summary>
        /// Divides the troops so that about first of them land in the first map, spread across
        /// units in proportion by rounding the running share. For counts a=5, b=10 and first=8, a
        /// gets round(8·5/15)=3 and b gets round(8·15/15)−3=5, leaving 2 of a and 5 of b outside.
        /// Math.Round rounds halves to the even neighbour.
        /// </summary>
        private static KeyValuePair<SortedDictionary<string, int>, SortedDictionary<string, int>> Split(
            IDictionary<string, int> troops, int first)
        {
            var inside = new SortedDictionary<string, int>(StringComparer.Ordinal);
            var outside = new SortedDictionary<string, int>(StringComparer.Ordinal);
            // Only positive counts are summed and walked, and a zero total puts nothing inside.
            int total = troops.Values.Where(n => n > 0).Sum();
            int placed = 0;
            int seen = 0;
            foreach (var pair in troops.Where(e => e.Value > 0))
            {
                seen += pair.Value;
                // Working from the running total minus what is already placed keeps rounding
                // errors from piling up across units; the clamp keeps each unit's share between
                // zero and its own count.
                int want = total == 0 ? 0 : (int)Math.Round(first * (double)seen / total) - placed;
                want = Math.Max(0, Math.Min(pair.Value, want));
                placed += want;
                if (want > 0)
                {
                    inside[pair.Key] = want;
                }
                if (pair.Value - want > 0)
                {
                    outside[pair.Key] = pair.Value - want;
                }
            }
            return new KeyValuePair<SortedDictionary<string, int>, SortedDictionary<string, int>>(inside, outside);
        }
    }
}
