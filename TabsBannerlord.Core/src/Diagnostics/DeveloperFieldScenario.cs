/*
 * Builds developer test battles on open ground between two chosen clans. SetupReason checks a
 * setup and returns an empty string when it is usable, or a sentence naming the first problem.
 * RandomSite rolls a site from a seed, and SiteFromMap surveys a site from a real continent map,
 * keeping one survey campaign in static fields. Create runs SetupReason first and throws with its
 * sentence, then builds a fresh campaign where the player's party and one enemy lord stand on the
 * same spot while every other party is frozen far away. DeveloperSiegeSide and DeveloperSiegeSetup
 * hold the editable rosters, and their Copy methods give each copy its own troop dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.World;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Diagnostics
{
    /// <summary>A battle on the open field between two chosen clans, on a chosen site,
    /// fought through the campaign.</summary>
    public static class DeveloperFieldScenario
    {
        /// <summary>
        /// SetupReason rejects any ground not in this list, and RandomSite draws its ground from
        /// it.
        /// </summary>
        public static readonly string[] Grounds = { "grass", "snow", "sand", "swamp", "ash" };
        /// <summary>
        /// The empty first entry means no region colours. RandomSite starts its draw at index 1, so
        /// when it rolls a flavour it is never the empty one.
        /// </summary>
        public static readonly string[] Flavors = { "", "golden", "autumn", "sakura", "volcanic" };
        public static readonly TerrainType[] MapGrounds = {
            TerrainType.Plains, TerrainType.Forest, TerrainType.Hills, TerrainType.River, TerrainType.Bridge,
            TerrainType.Road, TerrainType.Snow, TerrainType.Desert, TerrainType.Swamp, TerrainType.Beach
        };

        /// <summary>
        /// Pits medieval wardens against viking wardens, each side given troopsPerSide troops
        /// through FactionMix. Site and Defend keep the setup type's defaults.
        /// </summary>
        public static DeveloperFieldSetup DefaultSetup(ContentDatabase content, int troopsPerSide)
        {
            return new DeveloperFieldSetup
            {
                Player = new DeveloperSiegeSide { ClanId = "clan.continent.medieval.wardens", Troops = DeveloperSiegeScenario.FactionMix(content, "medieval", troopsPerSide, 1) },
                Enemy = new DeveloperSiegeSide { ClanId = "clan.continent.viking.wardens", Troops = DeveloperSiegeScenario.FactionMix(content, "viking", troopsPerSide, 1) }
            };
        }

        /// <summary>
        /// The checks run in order and the first failure is returned, so a setup with two identical
        /// clans and an unknown unit reports only the clans.
        /// </summary>
        public static string SetupReason(ContentDatabase content, DeveloperFieldSetup setup)
        {
            if (content == null) { return "Campaign content is unavailable."; }
            if (setup == null || setup.Site == null || setup.Player == null || setup.Enemy == null) { return "Choose the battlefield and both sides."; }
            var map = content.BattleMaps.Get("map.bannerlord_field_v1");
            if (map == null || map.ContentVersion != 1) { return "The open-field battlefield is missing from the battle-map content."; }
            if (content.Scenarios.Get("scenario.continent") == null) { return "The continent scenario is unavailable."; }
            // A null ground becomes "", which is not in Grounds, so it is rejected. A null flavour
            // becomes "", which is in Flavors, so it is accepted.
            if (!Grounds.Contains(setup.Site.Ground ?? "")) { return "Unknown ground " + setup.Site.Ground + "."; }
            if (!Flavors.Contains(setup.Site.Flavor ?? "")) { return "Unknown region colours " + setup.Site.Flavor + "."; }
            var clans = DeveloperSiegeScenario.Clans(content);
            // This runs before the clan-membership check, so two identical unknown ids are
            // reported as "two different clans".
            if (setup.Player.ClanId == setup.Enemy.ClanId) { return "Choose two different clans."; }
            foreach (var side in new[] { setup.Player, setup.Enemy })
            {
                // The side is matched by reference, because both sides are compared against the
                // same Player object.
                var label = ReferenceEquals(side, setup.Player) ? "your side" : "the enemy side";
                if (clans.All(c => c.Id != side.ClanId)) { return "Choose a clan for " + label + "."; }
                // Total counts only positive entries, so a roster of all zeros fails here and the
                // 200 cap applies to the positive sum.
                if (side.Troops == null || side.Troops.Count == 0 || side.Total <= 0) { return "Give " + label + " at least one troop."; }
                if (side.Total > 200) { return "A side can have at most " + 200 + " troops."; }
                foreach (var entry in side.Troops)
                {
                    // A negative count is reached only after the total passes. For example, {a: 5,
                    // b: -1} has a Total of 5 and is then stopped here.
                    if (entry.Value < 0) { return "Troop counts cannot be negative."; }
                    var unit = content.Units.Get(entry.Key ?? "");
                    if (unit == null) { return "Unknown unit " + entry.Key + "."; }
                    // Entries with zero troops must still name a unit with a TABS id.
                    if (string.IsNullOrEmpty(unit.TabsUnitId)) { return unit.Name + " has no TABS unit to fight with."; }
                }
            }
            return "";
        }

        /// <summary>A new site rolled from the seed: ground, colours, relief and a chance of
        /// each feature.</summary>
        public static FieldSite RandomSite(int seed)
        {
            // The seed is widened to long before Math.Abs, so int.MinValue does not overflow.
            // Seeds 5 and -5 both give stream seed 6, and seed 0 gives 1.
            var rng = new RandomStream("dev.field", (ulong)Math.Abs((long)seed) + 1);
            var site = new FieldSite
            {
                Seed = rng.Range(0, 100000),
                Ground = Grounds[rng.Range(0, Grounds.Length)],
                Flavor = rng.Chance(0.4) ? Flavors[rng.Range(1, Flavors.Length)] : "",
                Relief = Math.Round(rng.NextDouble(), 1),
                Trees = Math.Round(rng.NextDouble(), 1),
                Rocks = Math.Round(rng.NextDouble() * 0.8, 1),
                River = rng.Chance(0.35),
                Road = rng.Chance(0.5),
                Coast = rng.Chance(0.2),
                Hill = rng.Chance(0.45),
                Ruins = rng.Chance(0.25),
                HillSide = rng.Range(-1, 2),
                CoastSide = rng.Chance(0.5) ? -1 : 1
            };
            // Bridge and Ford are rolled only when there is a river. With no bridge, the
            // short-circuit forces a ford without drawing again, so every river gets a crossing.
            if (site.River)
            {
                site.Bridge = rng.Chance(0.6);
                site.Ford = !site.Bridge || rng.Chance(0.5);
            }
            // A village has a 20% chance. A camp is tried only when there is no village, about 0.8
            // × 0.15 = 12% overall, and never alongside a village.
            if (rng.Chance(0.20)) { site.Village = true; }
            else if (rng.Chance(0.15)) { site.Camp = true; }
            // Volcanic colours lie on ash; sand holds no river
            if (site.Flavor == "volcanic") { site.Ground = "ash"; }
            // This runs after the volcanic override, so a volcanic site is on ash and keeps any
            // river it rolled.
            if (site.Ground == "sand") { site.River = false; }
            return site.Normalized();
        }

        /// <summary>
        /// The value -1 never equals a computed map seed, which is always at least 1, so the first
        /// call always builds the survey campaign.
        /// </summary>
        static int _mapSeed = -1;
        static Campaign.Campaign _mapCampaign;

        /// <summary>A site that matches the terrain already on the map.</summary>
        public static FieldSite SiteFromMap(ContentDatabase content, TerrainType ground, int seed, EncounterKind kind = EncounterKind.FieldBattle)
        {
            if (content == null) { throw new ArgumentNullException("content"); }
            // Folds any seed into 1..50, so at most 50 survey maps exist. For example, -123 % 50 =
            // -23, which becomes 23 + 1 = 24.
            var mapSeed = Math.Abs(seed % 50) + 1;
            // The campaign is rebuilt only when the map seed or the content database changes, so
            // repeated surveys reuse one generated map.
            if (_mapCampaign == null || _mapSeed != mapSeed || !ReferenceEquals(_mapCampaign.Content, content))
            {
                _mapCampaign = CampaignFactory.Create(content, new NewCampaignOptions
                {
                    ScenarioId = "scenario.continent", StartId = "start.warband",
                    Seed = (ulong)mapSeed, PlayerName = "Surveyor", CampaignId = "dev-field-survey"
                });
                _mapSeed = mapSeed;
            }
            var campaign = _mapCampaign;
            var nav = campaign.Nav;
            var cells = new List<Vec2>();
            // Cells within two of the map edge are skipped.
            for (var y = 2; y < nav.Height - 2; y++)
            {
                for (var x = 2; x < nav.Width - 2; x++)
                {
                    var cell = nav.Cell(x, y);
                    if (cell.Type != ground) { continue; }
                    // River cells are taken even when impassable, so a river site can still be
                    // found.
                    if (cell.Passable || ground == TerrainType.River) { cells.Add(nav.CellCenter(x, y)); }
                }
            }
            // When no cell has the wanted terrain, any passable cell serves, and the site follows
            // that cell's terrain instead.
            if (cells.Count == 0)
            {
                for (var y = 2; y < nav.Height - 2; y++)
                    for (var x = 2; x < nav.Width - 2; x++)
                        if (nav.Cell(x, y).Passable) { cells.Add(nav.CellCenter(x, y)); }
            }
            // Uses the full seed with its own offset, so seeds sharing a map (such as 3 and 53)
            // can pick different cells.
            var rng = new RandomStream("dev.field.map", (ulong)Math.Abs((long)seed) + 7);
            var at = cells[rng.Range(0, cells.Count)];
            var encounter = new Encounter { Id = "dev.field." + seed, Kind = kind, Position = at, Biome = nav.TerrainAt(at).Biome };
            return FieldBattlefield.Plan(campaign, encounter).Normalized();
        }

        /// <summary>Starts the test: the chosen clans at the chosen roster sizes, on a real
        /// campaign map, with every other party frozen far from the field.</summary>
        public static Campaign.Campaign Create(ContentDatabase content, DeveloperFieldSetup setup)
        {
            if (content == null) { throw new ArgumentNullException("content"); }
            var reason = SetupReason(content, setup);
            if (reason.Length > 0) { throw new ArgumentException(reason, "setup"); }
            var scenario = content.Scenarios.Require("scenario.continent");
            var ours = scenario.Clans.First(c => c.Id == setup.Player.ClanId);
            var theirs = scenario.Clans.First(c => c.Id == setup.Enemy.ClanId);
            // Prefers a culture start such as "start.medieval" when it is a small warband outside
            // any kingdom. Otherwise it uses the generic warband start.
            var start = scenario.PlayerStarts.Any(s => s.Id == "start." + ours.Culture && s.Kind == StartKind.SmallWarband && string.IsNullOrEmpty(s.Kingdom))
                ? "start." + ours.Culture : "start.warband";
            var campaign = CampaignFactory.Create(content, new NewCampaignOptions
            {
                DeveloperTools = true, ScenarioId = scenario.Id, StartId = start,
                Seed = (ulong)Math.Max(1, setup.Site.Seed % 1000 + 1), PlayerName = "Field Tester",
                ClanName = ours.Name + " (test)", PlayerCulture = ours.Culture,
                CampaignId = "dev-field-" + Guid.NewGuid().ToString("N"),
                Settings = new CampaignSettings
                {
                    ActiveUnitBudget = 150, FullInformation = true,
                    HeroesCanDie = false
                }
            });
            var state = campaign.State;
            var player = state.PlayerClan;
            player.Color = ours.Color;
            player.Symbol = ours.Symbol;
            player.CultureId = ours.Culture;
            // Clearing the kingdom makes the player clan its own faction before war is declared on
            // the foe's faction.
            player.KingdomId = "";
            player.Gold = 100000;
            var foe = state.Clans.Require(theirs.Id);
            // War first, so whatever meets them meets enemies
            state.SetStance(player.Id, state.FactionOf(foe), Stance.War);
            var ourArmy = state.PlayerParty;
            // Takes the first led lord party of the enemy clan. The test cannot proceed without
            // one.
            var enemyParty = state.Parties.FirstOrDefault(p => p.Kind == PartyKind.Lord && p.ClanId == theirs.Id && !string.IsNullOrEmpty(p.LeaderHeroId))
                ?? throw new InvalidOperationException("The enemy clan has no lord in the field.");
            var holds = state.Settlements.Where(s => s.Type != SettlementType.Hideout).Select(s => s.Position).ToList();
            // The field: the passable spot farthest from every settlement other than hideouts
            var meet = ourArmy.Position;
            {
                var best = -1.0;
                // Samples every second cell. best starts at -1, so the first passable spot is
                // always taken, and the strict > keeps the earliest spot on ties. If nothing is
                // passable, meet stays at the player's position.
                for (var y = 2; y < campaign.Nav.Height - 2; y += 2)
                {
                    for (var x = 2; x < campaign.Nav.Width - 2; x += 2)
                    {
                        var spot = campaign.Nav.CellCenter(x, y);
                        if (!campaign.Nav.IsPassable(spot)) { continue; }
                        var clearance = holds.Min(s => Vec2.Distance(s, spot));
                        if (clearance > best) { best = clearance; meet = spot; }
                    }
                }
            }
            // The settlement farthest from the field, hideouts included, serves as the parking
            // spot.
            var somewhereElse = state.Settlements.OrderByDescending(s => Vec2.Distance(s.Position, meet)).First().Position;
            // This loop also moves the player's and the enemy's parties, which is why both are
            // placed back at meet after it.
            foreach (var party in state.Parties.Where(p => string.IsNullOrEmpty(p.HideoutGuardOf)))
            {
                party.AiFrozen = true;
                party.State = PartyState.Active;
                party.CurrentSettlementId = "";
                // Well clear of the field
                party.Position = somewhereElse;
                party.Order = new MovementOrder();
                party.Food = Math.Max(500, party.Food);
            }
            ourArmy.Position = meet;
            ourArmy.Morale = 100;
            enemyParty.Position = meet;
            enemyParty.Morale = 100;
            // Replaces each roster outright, so the chosen counts are exact.
            SetRoster(ourArmy.Troops, setup.Player.Troops);
            SetRoster(enemyParty.Troops, setup.Enemy.Troops);
            state.Player.Activity = PlayerActivity.Idle;
            state.Player.MenuSettlementId = "";
            // Set before StartEncounter so that the battle uses the chosen site.
            campaign.FieldSiteOverride = setup.Site.Normalized();
            // Defend swaps the argument order, making the enemy party the first one passed.
            var encounter = setup.Defend ? campaign.StartEncounter(enemyParty, ourArmy) : campaign.StartEncounter(ourArmy, enemyParty);
            if (encounter.AllParties.Count() != 2) { throw new InvalidOperationException("Other parties joined the battlefield test."); }
            campaign.UpdatePlayerTimeStates();
            // Only the first three problems go into the message.
            var problems = InvariantChecker.Check(campaign);
            if (problems.Count > 0) { throw new InvalidOperationException("Invalid battlefield test: " + string.Join("; ", problems.Take(3))); }
            return campaign;
        }

        /// <summary>
        /// Clears first, then adds only positive counts, so zero entries kept for editing add
        /// nothing.
        /// </summary>
        static void SetRoster(TroopRoster roster, IDictionary<string, int> troops)
        {
            roster.Stacks.Clear();
            foreach (var entry in troops)
            {
                if (entry.Value > 0) { roster.Add(entry.Key, entry.Value, 0, 0); }
            }
        }
    }

    public sealed class DeveloperSiegeSide
    {
        public string ClanId = "";
        public SortedDictionary<string, int> Troops = new SortedDictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// A null Troops dictionary counts as 0, and non-positive entries are ignored.
        /// </summary>
        public int Total { get { return Troops == null ? 0 : Troops.Values.Where(n => n > 0).Sum(); } }

        public DeveloperSiegeSide Copy()
        {
            // Builds a new ordinal dictionary, with a null source treated as empty, so editing the
            // copy's counts never changes this side.
            return new DeveloperSiegeSide { ClanId = ClanId, Troops = new SortedDictionary<string, int>(Troops ?? new SortedDictionary<string, int>(StringComparer.Ordinal), StringComparer.Ordinal) };
        }
    }

    public sealed class DeveloperSiegeSetup
    {
        public DeveloperSiegeSide Player = new DeveloperSiegeSide();
        public DeveloperSiegeSide Enemy = new DeveloperSiegeSide();
        public int Seed = 771;
        public bool Defend;
        public bool CampOnly;

        public DeveloperSiegeSetup Copy()
        {
            // Each side goes through its own Copy, so the two setups share no troop dictionaries.
            return new DeveloperSiegeSetup { Defend = Defend, CampOnly = CampOnly, Seed = Seed, Player = Player.Copy(), Enemy = Enemy.Copy() };
        }
    }
}
