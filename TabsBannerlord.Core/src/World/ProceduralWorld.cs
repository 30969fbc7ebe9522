/*
 * Builds the procedural continent and its starting scenario, and checks a campaign's saved
 * generation settings. Resolve rebuilds a world from a saved seed, version and realm list.
 * Register adds the default world and scenario to content. Generate sends version 1 to a legacy
 * grid builder and every later version to GenerateIsland, which traces a coastline spline, fills a
 * char grid, places regions and settlements, routes roads with A* and assigns village goods, then
 * flattens the grid into row strings. Every varied choice comes from Noise, SmoothNoise or Jitter,
 * which are computed from the seed or from an id, never from a Random instance. Settlement, clan
 * and kingdom ids are built from the same culture-keyed patterns in the world builders and in
 * CreateScenario, and that shared pattern is what links scenario clans and garrisons to map
 * locations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.World;

public static class ProceduralWorld
{
    /// <summary>
    /// Marks a campaign state as procedural; StateError and Resolve branch on an exact match with
    /// this id.
    /// </summary>
    public const string WorldId = "world.continent";
    public const string ScenarioId = "scenario.continent";
    /// <summary>
    /// Newest generation version that takes no realm list; Generate(seed) uses it, and
    /// GenerateIsland treats any version from 4 up as the layout placed by PlaceRealmsVersion4.
    /// </summary>
    public const int Version = 4;
    /// <summary>
    /// From this version on, a saved realm list is required and the map size follows the realm
    /// count.
    /// </summary>
    public const int FirstRealmsVersion = 5;
    /// <summary>
    /// Newest version; from here on, realm anchors are refined by SpreadRealms instead of being
    /// taken straight from RealmAnchor.
    /// </summary>
    public const int RealmsVersion = 6;
    /// <summary>
    /// RealmsError enforces these bounds on the realm list.
    /// </summary>
    public const int MinRealms = 2;
    public const int MaxRealms = 20;
    /// <summary>
    /// Grid size of version 4, equal to the legacy size times the 1.25 scale GenerateIsland uses
    /// for that version.
    /// </summary>
    public const int Width = 300, Height = 200;
    /// <summary>
    /// Grid of versions 1 to 3, and the base that realm-list versions multiply by their scale.
    /// </summary>
    private const int LegacyWidth = 240, LegacyHeight = 160;
    /// <summary>
    /// Default realm order: Names, Biomes, Capitals and MarketTowns are read at the same index, so
    /// all five arrays must keep equal length and matching order. A realm count equal to this
    /// array's length switches RealmColumns, RealmAnchor and HideoutRealms to their fixed
    /// twelve-realm layouts.
    /// </summary>
    public static readonly string[] Cultures = ["viking", "spooky", "fantasygood", "dynasty", "tribal", "medieval", "farmer", "fantasyevil", "pirate", "renaissance", "ancient", "wildwest"];
    private static readonly string[] Names = ["Frostheim", "Hollowmere", "Dawnspire", "Jade Reach", "Bonewood", "Wobblemark", "Harvest League", "Ember Dominion", "Tidebound Ports", "Gilded Republic", "Marble League", "Dustfall Frontier"];
    /// <summary>
    /// Only "snow", "desert" and "swamp" change the ground symbol; any other biome paints plain
    /// '.'.
    /// </summary>
    private static readonly string[] Biomes = ["snow", "swamp", "golden", "sakura", "autumn", "grassland", "grassland", "volcanic", "coast", "grassland", "grassland", "desert"];
    private static readonly string[] Capitals = ["Skaldhavn", "Lantern Hollow", "Dawnspire", "Jade Pavilion", "Bonewood Hearth", "Wobbleton", "Golden Acres", "Emberwatch", "Tumbledown Port", "Gilded Square", "Marblehaven", "Dustfall"];
    /// <summary>
    /// Indexed directly by realm count in CreateScenario's description text.
    /// </summary>
    private static readonly string[] CountWords = ["", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten", "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen", "Twenty"];

    /// <summary>
    /// Coastline control points in legacy 240x160 coordinates. ShapeIslandOutline scales and
    /// jitters them and closes the loop, so the last point joins back to the first.
    /// </summary>
    private static readonly Vec2[] IslandOutline =
    [
        new(15, 70), new(23, 54), new(18, 39), new(32, 21), new(48, 15), new(67, 25), new(82, 20), new(102, 29),
        new(122, 17), new(151, 12), new(173, 21), new(181, 34), new(199, 28), new(216, 36), new(229, 53), new(218, 68),
        new(223, 86), new(228, 105), new(215, 122), new(211, 137), new(195, 146), new(177, 141), new(163, 128),
        new(147, 140), new(129, 145), new(105, 135), new(87, 143), new(67, 140), new(53, 129), new(38, 136),
        new(24, 126), new(19, 109), new(27, 94), new(14, 85)
    ];

    /// <summary>
    /// Capital anchors used only when there are exactly twelve realms, also in legacy coordinates;
    /// RealmAnchor returns them unscaled and callers multiply by the map scale.
    /// </summary>
    private static readonly Vec2[] IslandRealms =
    [
        new(44.5, 38.5), new(89.5, 45.5), new(142.5, 35.5), new(196.5, 49.5), new(42.5, 80.5), new(95.5, 82.5),
        new(147.5, 78.5), new(197.5, 87.5), new(47.5, 115.5), new(94.5, 116.5), new(140.5, 116.5), new(191.5, 118.5)
    ];

    private static readonly string[] MarketTowns =
        ["Ravenfjord", "Gloamwick", "Lumenhall", "Lotus Gate", "Drumrock", "Fumblebury", "Turnip Cross", "Ashfall", "Barnacle Bay", "Florin Bridge", "Columnae", "Tumbleweed Gulch"];

    /// <summary>
    /// Order in which SpecialiseRealms assigns goods: earlier slots choose first, and a good taken
    /// by one slot is closed to later slots of the same realm.
    /// </summary>
    private static readonly string[] VillageSlots = ["fields", "hollow", "brook", "crossing", "heath", "meadow", "orchard", "landing"];
    /// <summary>
    /// Slots that may only take goods whose kind is flagged as a food village.
    /// </summary>
    private static readonly string[] FoodSlots = ["fields", "hollow", "meadow"];

    /// <summary>
    /// Culture preference lists for ProductScore: the first entry earns 1.5 and each later place
    /// 0.15 less. Cultures missing from this table get no preference bonus.
    /// </summary>
    private static readonly Dictionary<string, string[]> CultureProducts = new(StringComparer.Ordinal)
    {
        { "viking", ["good.fish", "good.fur", "good.hides", "good.timber", "good.ore", "good.meat"] },
        { "spooky", ["good.fish", "good.flax", "good.clay", "good.meat", "good.timber", "good.salt"] },
        { "fantasygood", ["good.grain", "good.grapes", "good.horses", "good.wool", "good.silver"] },
        { "dynasty", ["good.grain", "good.cotton", "good.fish", "good.silver", "good.clay"] },
        { "tribal", ["good.meat", "good.hides", "good.fur", "good.timber", "good.wool"] },
        { "medieval", ["good.grain", "good.wool", "good.horses", "good.ore", "good.hides", "good.timber"] },
        { "farmer", ["good.grain", "good.meat", "good.wool", "good.flax", "good.hides", "good.grapes"] },
        { "fantasyevil", ["good.meat", "good.ore", "good.silver", "good.salt", "good.clay"] },
        { "pirate", ["good.fish", "good.salt", "good.olives", "good.grapes", "good.timber"] },
        { "renaissance", ["good.grapes", "good.olives", "good.cotton", "good.silver", "good.clay", "good.grain"] },
        { "ancient", ["good.olives", "good.grapes", "good.fish", "good.clay", "good.salt", "good.grain"] },
        { "wildwest", ["good.dates", "good.meat", "good.horses", "good.hides", "good.silver", "good.salt"] }
    };

    /// <summary>
    /// Validation runs first, so malformed state throws ArgumentException before any generation.
    /// Authored worlds come from the content database. Procedural ones are rebuilt: versions 1–4
    /// from seed and version alone, versions 5–6 from the saved realm list as well.
    /// </summary>
    public static WorldDef Resolve(ContentDatabase content, CampaignState state)
    {
        var error = StateError(state);
        if (error.Length > 0) throw new ArgumentException(error);
        if (state.WorldId != WorldId) return content.World(state.WorldId);
        if (state.WorldGeneration.Version < FirstRealmsVersion)
            return Generate(state.WorldGeneration.Seed, state.WorldGeneration.Version);
        return Generate(state.WorldGeneration.Seed, state.WorldGeneration.Realms, state.WorldGeneration.Version);
    }

    /// <summary>
    /// Returns an empty string when the state is consistent, otherwise the message for the first
    /// broken rule. A procedural world needs generation data with a version from 1 to 6. Realm
    /// lists are validated from version 5 and must be empty before it. An authored world must carry
    /// no generation data at all.
    /// </summary>
    public static string StateError(CampaignState state)
    {
        if (state.WorldId == WorldId)
        {
            if (state.WorldGeneration == null) return "The procedural world is missing its saved generation identity.";
            var version = state.WorldGeneration.Version;
            // Versions outside 1–6 are rejected here, so Resolve never reaches the throwing
            // default branch of Generate.
            if (version is < 1 or > RealmsVersion) return $"Unsupported procedural world version {version}.";
            if (version >= FirstRealmsVersion)
            {
                var realmError = RealmsError(state.WorldGeneration.Realms);
                if (realmError.Length > 0) return realmError;
            }
            else if (state.WorldGeneration.Realms is { Count: > 0 })
                return $"Only a version {FirstRealmsVersion} or later world has a chosen list of realms.";
        }
        else if (state.WorldGeneration != null)
            return "An authored world cannot use procedural generation metadata.";
        return "";
    }

    /// <summary>
    /// Registers the procedural world and scenario at most once. If any default culture is missing
    /// from content.Cultures, nothing is added, so every culture lookup in CreateScenario has an
    /// entry. The world is generated with seed 1 at version 4. Existing entries are left untouched,
    /// so repeated calls change nothing.
    /// </summary>
    public static void Register(ContentDatabase content)
    {
        if (Cultures.Any(id => !content.Cultures.Contains(id))) return;
        if (!content.Worlds.ContainsKey(WorldId)) content.Worlds.Add(WorldId, Generate(1));
        if (!content.Scenarios.Contains(ScenarioId)) content.Scenarios.Add(CreateScenario(content, DefaultRealms()));
    }

    /// <summary>
    /// Splits count troops over the culture's defender line. If the split yields nothing, the whole
    /// count goes to the basic troop, so the returned list always has at least one entry.
    /// </summary>
    private static List<RosterEntryDef> Garrison(List<WeightedUnit> line, int count, string basic)
    {
        var result = DefenderTroops.Split(line, count).Select(e => new RosterEntryDef { Unit = e.Key, Count = e.Value }).ToList();
        if (result.Count == 0) result.Add(new RosterEntryDef { Unit = basic, Count = count });
        return result;
    }

    /// <summary>
    /// Default-realm world at version 4, the form Register stores.
    /// </summary>
    public static WorldDef Generate(ulong seed) => Generate(seed, Version);

    /// <summary>
    /// Handles only the realm-less versions; versions 5 and 6 must use the overload that takes a
    /// realm list, and any other number throws.
    /// </summary>
    public static WorldDef Generate(ulong seed, int version) => version switch
    {
        1 => GenerateVersion1(seed),
        2 => GenerateVersion2(seed),
        3 => GenerateVersion3(seed),
        4 => GenerateVersion4(seed),
        _ => throw new ArgumentOutOfRangeException(nameof(version), version, "Unsupported procedural world version.")
    };

    /// <summary>
    /// Builds fresh RealmSpec objects on every call from the index-aligned default arrays, so
    /// callers can change the result without touching the defaults.
    /// </summary>
    public static List<RealmSpec> DefaultRealms()
    {
        var result = new List<RealmSpec>();
        for (var i = 0; i < Cultures.Length; i++)
            result.Add(new RealmSpec { Culture = Cultures[i], Name = Names[i], Capital = Capitals[i], MarketTown = MarketTowns[i], Biome = Biomes[i] });
        return result;
    }

    /// <summary>
    /// Returns null for a culture that is not one of the defaults.
    /// </summary>
    public static RealmSpec? DefaultRealm(string culture)
    {
        var index = Array.IndexOf(Cultures, culture);
        return index < 0 ? null : DefaultRealms()[index];
    }

    /// <summary>
    /// True only for exactly the twelve default cultures in default order. Names, capitals and
    /// biomes are not compared, and a null entry breaks the sequence.
    /// </summary>
    public static bool IsDefaultSet(IList<RealmSpec>? realms)
        => realms != null && realms.Count == Cultures.Length && realms.Select(r => r?.Culture).SequenceEqual(Cultures);

    /// <summary>
    /// Checks run in order and the first failure wins: count, then blank fields, then duplicate
    /// cultures, then whitespace or control characters inside a culture id. The null check comes
    /// before the checks that read Culture. Biome is not required; a missing biome only means plain
    /// ground symbols.
    /// </summary>
    public static string RealmsError(IList<RealmSpec>? realms)
    {
        if (realms == null || realms.Count < MinRealms) return $"A campaign needs at least {MinRealms} realms.";
        if (realms.Count > MaxRealms) return $"A campaign can have at most {MaxRealms} realms.";
        if (realms.Any(r => r == null || string.IsNullOrWhiteSpace(r.Culture) || string.IsNullOrWhiteSpace(r.Name)
            || string.IsNullOrWhiteSpace(r.Capital) || string.IsNullOrWhiteSpace(r.MarketTown)))
            return "Every realm needs a culture and names for its places.";
        // Cultures must be unique because every generated id, such as town.<culture> or
        // kingdom.continent.<culture>, is keyed by culture alone.
        if (realms.Select(r => r.Culture).Distinct(StringComparer.Ordinal).Count() != realms.Count)
            return "Each faction can rule only one realm.";
        if (realms.Any(r => r.Culture.Any(c => char.IsWhiteSpace(c) || char.IsControl(c))))
            return "A realm's culture id is malformed.";
        return "";
    }

    /// <summary>
    /// Realm-list generation defaults to the newest version, 6.
    /// </summary>
    public static WorldDef Generate(ulong seed, IList<RealmSpec> realms) => Generate(seed, realms, RealmsVersion);

    /// <summary>
    /// Invalid realms throw ArgumentException, and versions outside 5–6 throw
    /// ArgumentOutOfRangeException. The list is copied with ToList before generation.
    /// </summary>
    public static WorldDef Generate(ulong seed, IList<RealmSpec> realms, int version)
    {
        var error = RealmsError(realms);
        if (error.Length > 0) throw new ArgumentException(error);
        if (version is < FirstRealmsVersion or > RealmsVersion)
            throw new ArgumentOutOfRangeException(nameof(version), version, "Unsupported procedural world version.");
        return GenerateIsland(seed, version, realms.ToList());
    }

    /// <summary>
    /// Oldest layout, on the 240x160 grid: twelve regions on a 4x3 grid, an elliptical coast
    /// wobbled by sine terms, straight-line roads and fixed hideouts. Regions are placed before the
    /// terrain and every cell is painted in one pass.
    /// </summary>
    private static WorldDef GenerateVersion1(ulong seed)
    {
        var world = new WorldDef { Id = WorldId, Name = "The Wobbling Continent", CellSize = 1, GenerationVersion = 1, GenerationSeed = seed };
        world.Terrain = Legend();
        // Regions sit on a 4-column grid, 57 cells apart across and 49 down, each jittered by a
        // whole offset from -3 to 3 per axis. For i = 5 (column 1, row 1) the position before
        // jitter is (90.5, 79.5).
        for (var i = 0; i < Cultures.Length; i++)
            world.Regions.Add(new WorldRegionDef
            {
                Id = $"region.{Cultures[i]}", Culture = Cultures[i], Name = Names[i], Biome = Biomes[i],
                X = 33.5 + (i % 4) * 57 + (int)(Noise(seed, i, 7) * 7) - 3,
                Y = 30.5 + (i / 4) * 49 + (int)(Noise(seed, i, 13) * 7) - 3
            });

        var cells = new char[LegacyWidth, LegacyHeight];
        for (var y = 0; y < LegacyHeight; y++)
            for (var x = 0; x < LegacyWidth; x++)
            {
                var nearest = RegionAt(world, x, y);
                // Normalises to an ellipse centred at (120, 80) with half-axes 114 and 72, so a
                // radius of 1 lies on that ellipse.
                var nx = (x - 120) / 114.0;
                var ny = (y - 80) / 72.0;
                var angle = Math.Atan2(ny, nx);
                var radius = Math.Sqrt(nx * nx + ny * ny);
                // The coast radius wobbles around 0.91 through two sine terms with five and nine
                // lobes around the circle, each with a seed-chosen phase.
                var outline = 0.91 + 0.075 * Math.Sin(angle * 5 + Noise(seed, 6, 2) * 6) + 0.045 * Math.Sin(angle * 9 + Noise(seed, 8, 2) * 6);
                var coastNoise = SmoothNoise(seed + 5, x * 0.085, y * 0.085);
                // Land within about 23 cells of the nearest region centre stays land even outside
                // the outline, so no capital lands in the sea.
                var nearCapital = Math.Sqrt((x - nearest.X) * (x - nearest.X) + (y - nearest.Y) * (y - nearest.Y)) < 23 + coastNoise * 3;
                var inside = radius < outline + coastNoise * .035;
                // A four-cell frame is always water, whatever the outline says.
                if (x < 4 || y < 4 || x >= LegacyWidth - 4 || y >= LegacyHeight - 4 || (!nearCapital && !inside))
                { cells[x, y] = '~'; continue; }
                // A thin band just inside the outline becomes beach, except near capitals.
                if (!nearCapital && radius > outline - .025) { cells[x, y] = ':'; continue; }

                // The biome sets the base symbol, then one smooth noise field overrides it: above
                // 0.6 becomes forest, below 0.23 becomes hills.
                var n = SmoothNoise(seed + 17, x * 0.12, y * 0.12);
                var symbol = nearest.Biome == "snow" ? 'S' : nearest.Biome == "desert" ? 'D' : nearest.Biome == "swamp" ? 'W' : '.';
                if (n > .6) symbol = 'F';
                if (n < .23) symbol = '^';
                // Two north–south ridges near x 61 and x 175 sway with y. Cells on them become
                // mountains only where the noise is above 0.3, which leaves gaps in each ridge.
                var mountainX = 61 + 7 * Math.Sin(y * 0.055 + Noise(seed, 31, 9) * 5);
                var eastMountainX = 175 + 9 * Math.Sin(y * 0.043 + Noise(seed, 51, 9) * 5);
                if (Math.Abs(x - mountainX) < 2.7 || Math.Abs(x - eastMountainX) < 3) { if (n > .3) symbol = 'M'; }
                // A river near x 116 runs the full height and overrides every other land symbol.
                var riverX = 116 + 10 * Math.Sin(y * 0.061 + Noise(seed, 83, 19) * 5);
                if (Math.Abs(x - riverX) < 1.4) symbol = '=';
                cells[x, y] = symbol;
            }

        // Each region gets a town, a castle and two villages at fixed offsets; the fields village
        // is bound to the town and the hollow to the castle. Roads join the capital to these
        // places, then to the region on its left and the region above it in the 4-column grid.
        for (var i = 0; i < world.Regions.Count; i++)
        {
            var region = world.Regions[i];
            var c = region.Culture;
            AddLocation(world, cells, $"town.{c}", Capitals[i], SettlementType.Town, region.X, region.Y, c, "", 8, 900);
            AddLocation(world, cells, $"castle.{c}", $"{Names[i]} Keep", SettlementType.Castle, region.X + 14, region.Y - 9, c, "", 5, 550);
            AddLocation(world, cells, $"village.{c}.fields", $"{Names[i]} Fields", SettlementType.Village, region.X - 11, region.Y + 8, c, $"town.{c}", 6, 500);
            AddLocation(world, cells, $"village.{c}.hollow", $"{Names[i]} Hollow", SettlementType.Village, region.X + 13, region.Y + 10, c, $"castle.{c}", 5, 400);
            foreach (var location in world.Locations.Where(l => l.Culture == c && l.Type != SettlementType.Town))
                Road(cells, region.X, region.Y, location.X, location.Y);
            if (i % 4 > 0) Road(cells, world.Regions[i - 1].X, world.Regions[i - 1].Y, region.X, region.Y);
            if (i >= 4) Road(cells, world.Regions[i - 4].X, world.Regions[i - 4].Y, region.X, region.Y);
        }

        // Hideout realms are fixed indices. Each camp sits 17 cells left of and 12 up from its
        // capital, and names the bandit clan that CreateScenario creates for the same culture.
        foreach (var index in new[] { 0, 4, 7, 8, 11 })
        {
            var region = world.Regions[index];
            AddLocation(world, cells, $"hideout.continent.{region.Culture}", $"{Names[index]} Outlaw Camp", SettlementType.Hideout, region.X - 17, region.Y - 12, region.Culture, "", 0, 100);
            world.Locations.Last().BanditClan = $"clan.continent.outlaws.{region.Culture}";
            Road(cells, region.X - 17, region.Y - 12, region.X, region.Y);
        }

        // The grid is stored as cells[x, y]; each output string is one y, with x running left to
        // right.
        for (var y = 0; y < LegacyHeight; y++)
        {
            var row = new char[LegacyWidth];
            for (var x = 0; x < LegacyWidth; x++) row[x] = cells[x, y];
            world.Rows.Add(new string(row));
        }
        return world;
    }

    /// <summary>
    /// Flattens a 5x5 square around the truncated point to plain ground and records the location.
    /// The stamp writes without bounds checks, so the point must lie two or more cells inside the
    /// grid.
    /// </summary>
    private static void AddLocation(WorldDef world, char[,] cells, string id, string name, SettlementType type, double x, double y, string culture, string bound, int recruits, double prosperity)
    {
        for (var dy = -2; dy <= 2; dy++)
            for (var dx = -2; dx <= 2; dx++) cells[(int)x + dx, (int)y + dy] = '.';
        world.Locations.Add(new LocationDef { Id = id, Name = name, Type = type, X = x, Y = y, Culture = culture, BoundTo = bound, RecruitSlots = recruits, Prosperity = prosperity });
    }

    /// <summary>
    /// Draws a straight road by sampling the segment twice per cell along its longer axis; a
    /// 12-cell run takes 24 steps.
    /// </summary>
    private static void Road(char[,] cells, double ax, double ay, double bx, double by)
    {
        var length = Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Abs(bx - ax), Math.Abs(by - ay)) * 2));
        int previousX = (int)ax, previousY = (int)ay;
        for (var step = 0; step <= length; step++)
        {
            var x = (int)(ax + (bx - ax) * step / length);
            var y = (int)(ay + (by - ay) * step / length);
            // When both coordinates change between samples, the cell at the new x and old y is
            // painted as well, so the road connects through edges rather than only corners.
            if (x != previousX && y != previousY) RoadCell(cells, x, previousY);
            RoadCell(cells, x, y);
            previousX = x; previousY = y;
        }
    }

    private static void RoadCell(char[,] cells, int x, int y)
    {
        // Cells within two of the edge are skipped, which keeps the 3x3 neighbourhood below inside
        // the grid.
        if (x <= 1 || y <= 1 || x >= cells.GetLength(0) - 2 || y >= cells.GetLength(1) - 2) return;
        // Mountains touching the road become plain ground, cutting a three-wide gap through a
        // ridge.
        for (var dy = -1; dy <= 1; dy++) for (var dx = -1; dx <= 1; dx++)
            if (cells[x + dx, y + dy] == 'M') cells[x + dx, y + dy] = '.';
        var current = cells[x, y];
        // Water, river and existing bridge cells become bridges; every other cell becomes road.
        cells[x, y] = current is '~' or '=' or '+' ? '+' : '#';
    }

    /// <summary>
    /// Nearest region by squared distance. On a tie the earlier region wins, and an empty region
    /// list gives null.
    /// </summary>
    public static WorldRegionDef? RegionAt(WorldDef world, double x, double y)
    {
        WorldRegionDef? best = null; var bestDistance = double.MaxValue;
        foreach (var region in world.Regions)
        {
            var d = (x - region.X) * (x - region.X) + (y - region.Y) * (y - region.Y);
            if (d < bestDistance) { bestDistance = d; best = region; }
        }
        return best;
    }

    /// <summary>
    /// Divides the position by cell size, floors it and clamps it into the grid, so points off the
    /// map take the height of the edge cell. A symbol without a legend entry counts as plains.
    /// </summary>
    public static double HeightAt(WorldDef world, double x, double y)
    {
        // An empty grid returns a flat 1.5.
        if (world.Rows.Count == 0) return 1.5;
        var cell = world.CellSize;
        var px = Math.Max(0, Math.Min(world.Rows[0].Length - 1, (int)Math.Floor(x / cell)));
        var py = Math.Max(0, Math.Min(world.Rows.Count - 1, (int)Math.Floor(y / cell)));
        var symbol = world.Rows[py][px];
        var terrain = world.Terrain.FirstOrDefault(t => t.Symbol.Length > 0 && t.Symbol[0] == symbol)?.Type ?? TerrainType.Plains;
        // Water, river and crossings get fixed heights with no noise; water sits lowest, at -0.25
        // cells.
        if (terrain == TerrainType.Water) return -.25 * cell;
        if (terrain == TerrainType.River) return -.15 * cell;
        if (terrain is TerrainType.Bridge or TerrainType.Ford) return 1.5 * cell;
        var n = SmoothNoise(world.GenerationSeed + 41, x / cell * .045, y / cell * .045);
        // Base land height runs from 1.5 to 2.3 cells. Hills add 1 to 3.6 more and mountains 6 to
        // 12, while beaches replace the whole value with 1.3 to 1.5.
        var height = 1.5 + n * .8;
        if (terrain == TerrainType.Hills) height += 1 + SmoothNoise(world.GenerationSeed + 59, x / cell * .17, y / cell * .17) * 2.6;
        if (terrain == TerrainType.Mountains) height += 6 + SmoothNoise(world.GenerationSeed + 61, x / cell * .12, y / cell * .12) * 6;
        if (terrain == TerrainType.Beach) height = 1.3 + n * .2;
        return height * cell;
    }

    /// <summary>
    /// Hashes the seed and an integer lattice point into a double in [0, 1). The shift keeps the
    /// top 53 bits, and the constant scales that range below one.
    /// </summary>
    private static double Noise(ulong seed, int x, int y)
    {
        var h = (ulong)x * 0x9E3779B97F4A7C15UL ^ (ulong)y * 0xC2B2AE3D27D4EB4FUL;
        return (StableHash.Combine(seed, h) >> 11) * (1.0 / 9007199254740992.0);
    }

    /// <summary>
    /// Value noise: blends the Noise values at the four lattice corners around (x, y) with the
    /// smoothstep weight 3f² − 2f³. The result stays in [0, 1) and has no kinks at cell borders.
    /// The factor callers apply to the coordinates sets the feature size; at 0.12, one lattice cell
    /// spans about 8 grid cells.
    /// </summary>
    private static double SmoothNoise(ulong seed, double x, double y)
    {
        int ix = (int)Math.Floor(x), iy = (int)Math.Floor(y);
        var fx = x - ix; var fy = y - iy;
        fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
        var a = Noise(seed, ix, iy) * (1 - fx) + Noise(seed, ix + 1, iy) * fx;
        var b = Noise(seed, ix, iy + 1) * (1 - fx) + Noise(seed, ix + 1, iy + 1) * fx;
        return a * (1 - fy) + b * fy;
    }

    /// <summary>
    /// One terrain table for every version. The generators write only these twelve symbols, and
    /// HeightAt looks them up by first character.
    /// </summary>
    private static List<TerrainDef> Legend() => new()
    {
        Terrain(".", TerrainType.Plains, true, 1, "grassland"),
        Terrain("F", TerrainType.Forest, true, .72, "forest", .75),
        Terrain("^", TerrainType.Hills, true, .8, "hills"),
        Terrain("M", TerrainType.Mountains, false, .3, "mountains"),
        Terrain("~", TerrainType.Water, false, .2, "water"),
        Terrain("=", TerrainType.River, false, .2, "river"),
        Terrain("#", TerrainType.Road, true, 1.35, "grassland"),
        Terrain("+", TerrainType.Bridge, true, 1.15, "grassland"),
        Terrain("S", TerrainType.Snow, true, .8, "snow"),
        Terrain("D", TerrainType.Desert, true, .85, "desert"),
        Terrain("W", TerrainType.Swamp, true, .6, "swamp", .8),
        Terrain(":", TerrainType.Beach, true, .9, "coast"),
    };

    /// <summary>
    /// Sight defaults to 1; only forest and swamp lower it.
    /// </summary>
    private static TerrainDef Terrain(string symbol, TerrainType type, bool passable, double speed, string biome, double sight = 1)
        => new() { Symbol = symbol, Type = type, Passable = passable, Speed = speed, Biome = biome, Sight = sight };

    /// <summary>
    /// Lists the eleven settlement ids per realm that version 4 and later worlds contain: capital,
    /// castle, market town and the eight village slots. These ids use the same patterns as
    /// PlaceRealmsVersion4, so the two must change together.
    /// </summary>
    public static List<string> SettlementIds(IList<RealmSpec> realms)
    {
        var ids = new List<string>();
        foreach (var realm in realms)
        {
            var c = realm.Culture;
            ids.Add($"town.{c}"); ids.Add($"castle.{c}"); ids.Add(MarketTownId(c));
            foreach (var slot in VillageSlots) ids.Add($"village.{c}.{slot}");
        }
        return ids;
    }

    /// <summary>
    /// Builds the starting scenario for a realm list: for each realm a kingdom, three clans,
    /// garrisons and a player start, then bandit clans, wars and companions. Realm index picks the
    /// fallback warband start, the hideout realms and the mirrored war pairs, so the list must be
    /// in the same order as the one the world was generated from.
    /// </summary>
    public static ScenarioDef CreateScenario(ContentDatabase content, IList<RealmSpec> realms)
    {
        var count = realms.Count;
        // The realm count appears as a word when CountWords covers it, otherwise as an
        // invariant-culture number.
        var scenario = new ScenarioDef
        {
            Id = ScenarioId, World = WorldId, Name = "The Wobbling Continent",
            Description = $"{(count < CountWords.Length ? CountWords[count] : count.ToString(CultureInfo.InvariantCulture))} kingdoms of two towns each across a seed-generated continent of mountain passes, forest roads and river crossings."
        };
        // Whether any realm is medieval decides which realm gets the warband and commander starts.
        var medieval = realms.Any(r => r.Culture == "medieval");
        for (var i = 0; i < count; i++)
        {
            var culture = realms[i].Culture;
            var realmName = realms[i].Name;
            var market = realms[i].MarketTown;
            var def = content.Culture(culture);
            var kingdom = $"kingdom.continent.{culture}";
            var ruler = $"clan.continent.{culture}";
            var wardens = $"{ruler}.wardens";
            var stewards = $"{ruler}.stewards";
            scenario.Kingdoms.Add(new KingdomStartDef { Id = kingdom, Name = realmName, Culture = culture, RulerClan = ruler, Color = def.Color, Symbol = def.Symbol });
            // Lord troops are the culture's distinct town recruits of tier 3 or lower that take a
            // single slot, in recruit-list order. The last of them is the veteran troop for every
            // lord and for the commander start. If none qualify the basic troop is used, so the
            // list is never empty.
            var troops = def.TownRecruits.Where(t => content.Unit(t.Unit).Tier <= 3 && content.Unit(t.Unit).Slots == 1).Select(t => t.Unit).Distinct().ToList();
            if (troops.Count == 0) troops.Add(def.BasicTroop);
            // The council holds the capital and fields village, the wardens the castle and hollow,
            // the stewards the market town. Renown is a base plus a hashed jitter of 0 to 500, so
            // a council's renown falls between 900 and 1400 and is fixed for a given clan id.
            scenario.Clans.Add(Clan(ruler, $"{realmName} Council", kingdom, def, "", new[] { $"town.{culture}", $"village.{culture}.fields" }, troops, 900 + Jitter(ruler, 500), 30, 14));
            scenario.Clans.Add(Clan(wardens, $"{realmName} Wardens", kingdom, def, "", new[] { $"castle.{culture}", $"village.{culture}.hollow" }, troops, 180 + Jitter(wardens, 500), 18, 8));
            scenario.Clans.Add(Clan(stewards, $"{market} Stewards", kingdom, def, "", new[] { MarketTownId(culture) }, troops, 350 + Jitter(stewards, 500), 22, 10));
            // Capital and castle start with 26 defenders each, the market town with 22.
            var line = DefenderTroops.Line(content, culture);
            foreach (var settlement in new[] { $"town.{culture}", $"castle.{culture}" })
                scenario.Garrisons.Add(new GarrisonStartDef { Settlement = settlement, Troops = Garrison(line, 26, def.BasicTroop) });
            scenario.Garrisons.Add(new GarrisonStartDef { Settlement = MarketTownId(culture), Troops = Garrison(line, 22, def.BasicTroop) });
            var independent = Start($"start.{culture}", def, $"Independent {def.Name} warband");
            scenario.PlayerStarts.Add(independent);
            // The shared "start.warband" goes to the medieval realm when there is one, otherwise
            // to the first realm. The medieval realm also gets a commander start, inserted second.
            // For [farmer, medieval] the final order is warband, commander, start.farmer,
            // start.medieval.
            if (culture == "medieval" || (!medieval && i == 0))
            {
                if (culture != "medieval") scenario.PlayerStarts.Insert(0, Start("start.warband", def, "Small warband"));
                else
                {
                    scenario.PlayerStarts.Insert(0, Start("start.warband", def, "Small warband"));
                    var commander = Start("start.commander", def, $"Commander of {realmName}");
                    // The commander starts as a kingdom member with 4000 gold and owns the same
                    // castle and hollow village that the wardens clan is given.
                    commander.Kind = StartKind.Commander; commander.HeroUnit = def.HeroUnit; commander.Gold = 4000; commander.Renown = 250;
                    commander.Kingdom = kingdom; commander.StartLocation = $"castle.{culture}"; commander.Food = 30;
                    commander.OwnedSettlements.Add($"castle.{culture}"); commander.OwnedSettlements.Add($"village.{culture}.hollow");
                    commander.Troops.Add(new RosterEntryDef { Unit = troops.Last(), Count = 10 });
                    commander.Garrisons.Add(new GarrisonStartDef { Settlement = $"castle.{culture}", Troops = new() { new RosterEntryDef { Unit = def.BasicTroop, Count = 15 } } });
                    scenario.PlayerStarts.Insert(1, commander);
                }
            }
        }
        // Bandit clans use the same HideoutRealms indices as PlaceRealmsVersion4, so each
        // clan.continent.outlaws.<culture> id matches a hideout's BanditClan.
        foreach (var index in HideoutRealms(count))
        {
            var def = content.Culture(realms[index].Culture);
            scenario.Clans.Add(new ClanStartDef { Id = $"clan.continent.outlaws.{realms[index].Culture}", Name = $"{def.Name} Outlaws", Culture = realms[index].Culture, IsBandit = true, Gold = 0, Color = def.Color, Symbol = "☠", BanditTroops = new() { new WeightedUnit { Unit = def.BasicTroop, Weight = 1 } } });
        }
        var present = new HashSet<string>(realms.Select(r => r.Culture), StringComparer.Ordinal);
        // A fixed rival pair goes to war only when both cultures are present. If none are, the
        // first max(1, count / 4) realms each fight their mirror from the end of the list. Six
        // realms give one war, realm 0 against realm 5; twenty give five wars, 0–19 through 4–15.
        var stances = new[] { new[] { "viking", "medieval" }, new[] { "fantasygood", "fantasyevil" }, new[] { "pirate", "renaissance" } }
            .Where(pair => present.Contains(pair[0]) && present.Contains(pair[1])).ToList();
        if (stances.Count == 0)
            for (var i = 0; i < Math.Max(1, count / 4); i++) stances.Add(new[] { realms[i].Culture, realms[count - 1 - i].Culture });
        foreach (var pair in stances) scenario.Stances.Add(new StanceDef { A = $"kingdom.continent.{pair[0]}", B = $"kingdom.continent.{pair[1]}", War = true });
        // Each companion is added only when the culture whose town it waits in is present, so its
        // settlement id exists.
        if (present.Contains("medieval")) scenario.Companions.Add(new CompanionDef { Id = "hero.companion.continent.trailguide", Name = "Pip Pebblefoot", Culture = "tribal", Unit = "tribal.spearthrower", Settlement = "town.medieval", Description = "A Bonewood guide who has walked the continent's mountain roads.", HireCost = 180, DailyWage = 3, Skills = new() { { "scouting", 35 }, { "tactics", 10 } } });
        if (present.Contains("farmer")) scenario.Companions.Add(new CompanionDef { Id = "hero.companion.continent.healer", Name = "Elsie Stitch", Culture = "medieval", Unit = "medieval.healer", Settlement = "town.farmer", Description = "A travelling healer tending the harvest communities.", HireCost = 300, DailyWage = 4, Skills = new() { { "medicine", 40 }, { "stewardship", 10 } } });
        if (present.Contains("pirate")) scenario.Companions.Add(new CompanionDef { Id = "hero.companion.continent.provisioner", Name = "Bryn Barrelback", Culture = "viking", Unit = "viking.brawler", Settlement = "town.pirate", Description = "A retired ship provisioner who knows the ports and their prices.", HireCost = 260, DailyWage = 4, Skills = new() { { "stewardship", 40 }, { "trade", 15 } } });
        return scenario;
    }

    /// <summary>
    /// Each clan gets two lords: the first at full strength and the second at a hashed 35–90% of
    /// it, both scaled by a hashed factor from 0.65 to 1.45. Separate hash keys make these draws
    /// and the gold independent. With basic 30, veterans 14, factor 1.0 and second 0.5, the lords
    /// lead 30+14 and 15+7 troops.
    /// </summary>
    private static ClanStartDef Clan(string id, string name, string kingdom, CultureDef culture, string hero, string[] settlements, List<string> troops, int renown, int basic, int veterans)
    {
        var outpost = 0.65 + 0.80 * Jitter($"{id}|party", 1000) / 1000.0;
        var secondary = 0.35 + 0.55 * Jitter($"{id}|second", 1000) / 1000.0;
        // Integer arithmetic: 3000 × jitter is divided by 1000 with truncation, giving 4500 to
        // 7500 gold.
        var gold = 4500 + 3000 * Jitter($"{id}|gold", 1000) / 1000;
        var result = new ClanStartDef { Id = id, Name = name, Kingdom = kingdom, Culture = culture.Id, Gold = gold, Renown = renown, Color = culture.Color, Symbol = culture.Symbol, Settlements = settlements.ToList(), Lords = new List<LordStartDef>() };
        foreach (var scale in new[] { 1.0, secondary })
            result.Lords.Add(new LordStartDef
            {
                Unit = hero, Troops = new List<RosterEntryDef>
                {
                    new() { Unit = culture.BasicTroop, Count = (int)Math.Round(basic * outpost * scale) },
                    new() { Unit = troops.Last(), Count = (int)Math.Round(veterans * outpost * scale) }
                }
            });
        return result;
    }

    /// <summary>
    /// Returns 0 to range inclusive, from StableHash.Fnv1a64 of the id reduced modulo range + 1.
    /// </summary>
    private static int Jitter(string id, int range)
        => (int)(StableHash.Fnv1a64(id) % (uint)(range + 1));

    /// <summary>
    /// Default start at the culture's fields village with eight basic troops, 600 gold and 10 food.
    /// </summary>
    private static PlayerStartDef Start(string id, CultureDef culture, string name)
        => new() { Id = id, Name = name, Description = "Begin beside the local fields with a small company and an open road.", Culture = culture.Id, StartLocation = $"village.{culture.Id}.fields", HeroUnit = culture.BasicTroop, Gold = 600, Food = 10, Troops = new() { new RosterEntryDef { Unit = culture.BasicTroop, Count = 8 } } };

    /// <summary>
    /// Versions 2 to 4 always use the twelve default realms; GenerateIsland reads the version
    /// number to decide their layout differences.
    /// </summary>
    private static WorldDef GenerateVersion2(ulong seed) => GenerateIsland(seed, 2, DefaultRealms());

    private static WorldDef GenerateVersion3(ulong seed) => GenerateIsland(seed, 3, DefaultRealms());

    private static WorldDef GenerateVersion4(ulong seed) => GenerateIsland(seed, 4, DefaultRealms());

    /// <summary>
    /// Columns of the realm grid, used both for anchors and for which capitals get linked by road.
    /// Twelve realms keep 4; other counts use ceil(sqrt(count × 4 / 3)), a grid roughly 4:3 wide.
    /// Two realms give 2 columns, five give 3, twenty give 6.
    /// </summary>
    internal static int RealmColumns(int count)
        => count == Cultures.Length ? 4 : Math.Max(1, (int)Math.Ceiling(Math.Sqrt(count * 4.0 / 3.0)));

    /// <summary>
    /// Anchor of realm i in legacy coordinates, before scaling. Other counts fill rows left to
    /// right inside x 42–198, y 38–117, and a short last row is centred by shifting half a column
    /// per missing realm. With 5 realms (3 columns, 2 rows), realm 3 is column 0 of a 2-wide last
    /// row: x = 42 + 156 × 1/3 = 94, y = 117.
    /// </summary>
    private static Vec2 RealmAnchor(int i, int count)
    {
        if (count == Cultures.Length) return IslandRealms[i];
        var columns = RealmColumns(count);
        var rows = (count + columns - 1) / columns;
        var row = i / columns;
        var column = i % columns;
        var c = row == rows - 1 ? count - row * columns : columns;
        const double minX = 42, maxX = 198, minY = 38, maxY = 117;
        var x = minX + (maxX - minX) * (column + 0.5 + (columns - c) * 0.5) / columns;
        // A single row sits at mid-height.
        var y = rows == 1 ? (minY + maxY) / 2 : minY + (maxY - minY) * row / (rows - 1.0);
        return new Vec2(x, y);
    }

    /// <summary>
    /// Moves the grid anchors toward an even share of dry interior with 16 rounds of k-means. Sites
    /// are sampled every second cell at least five cells from the coast; each joins its nearest
    /// anchor, and each anchor moves to the mean of its sites. An anchor with no sites stays where
    /// it is. With fewer sites than realms, the scaled grid anchors are returned unchanged.
    /// </summary>
    private static Vec2[] SpreadRealms(char[,] cells, double[,] coastDistance, int count, double scale)
    {
        var width = cells.GetLength(0); var height = cells.GetLength(1);
        var inland = new List<Vec2>();
        for (var y = 6; y < height - 6; y += 2)
            for (var x = 6; x < width - 6; x += 2)
                if (cells[x, y] != '~' && coastDistance[x, y] >= 5) inland.Add(new Vec2(x + .5, y + .5));
        var anchors = Enumerable.Range(0, count).Select(i => RealmAnchor(i, count) * scale).ToArray();
        if (inland.Count < count) return anchors;
        var sumX = new double[count]; var sumY = new double[count]; var byAnchor = new int[count];
        for (var iteration = 0; iteration < 16; iteration++)
        {
            // Sums are reset each round, so every assignment uses only the latest anchor
            // positions.
            Array.Clear(sumX, 0, count); Array.Clear(sumY, 0, count); Array.Clear(byAnchor, 0, count);
            foreach (var site in inland)
            {
                int best = 0; var bestDistance = double.MaxValue;
                for (var realm = 0; realm < count; realm++)
                {
                    var d = (site - anchors[realm]).LengthSquared;
                    if (d < bestDistance) { bestDistance = d; best = realm; }
                }
                sumX[best] += site.X; sumY[best] += site.Y; byAnchor[best]++;
            }
            for (var realm = 0; realm < count; realm++)
                if (byAnchor[realm] > 0) anchors[realm] = new Vec2(sumX[realm] / byAnchor[realm], sumY[realm] / byAnchor[realm]);
        }
        var center = new Vec2(inland.Average(p => p.X), inland.Average(p => p.Y));
        // Pushes every anchor 12% further from the centre of all sites; an anchor 40 cells out
        // moves to 44.8.
        for (var i = 0; i < count; i++) anchors[i] = center + (anchors[i] - center) * 1.12;
        return anchors;
    }

    /// <summary>
    /// Twelve realms use fixed indices. Other counts pick index i where floor((i + 1) × 5 / 12)
    /// steps past floor(i × 5 / 12), about five hideouts per twelve realms: five realms give [2,
    /// 4]. Below three realms, realm 0 is added so there is at least one.
    /// </summary>
    internal static List<int> HideoutRealms(int count)
        => count == Cultures.Length ? [0, 4, 7, 8, 11]
            : Enumerable.Range(0, count).Where(i => (i + 1) * 5 / 12 > i * 5 / 12 || (count < 3 && i == 0)).ToList();

    /// <summary>
    /// Shared builder for versions 2 to 6, in a fixed order: coast and coastDistance, main-island
    /// cleanup, regions, terrain symbols, settlements and roads, then goods. Regions are placed
    /// while the grid holds only '~' and '.'.
    /// </summary>
    private static WorldDef GenerateIsland(ulong seed, int version, List<RealmSpec> realms)
    {
        var world = new WorldDef { Id = WorldId, Name = "The Wobbling Continent", CellSize = 1, GenerationVersion = version, GenerationSeed = seed, Terrain = Legend() };
        // Scale grows with the square root of the realm count, counting at least 4. Twelve realms
        // give 1.25; twenty give about 1.61, a 387x258 grid; two or three give about 0.72, a
        // 173x115 grid. Version 4 uses 1.25 (300x200) and versions 2 and 3 use 1 (240x160).
        var scale = version >= FirstRealmsVersion ? 1.25 * Math.Sqrt(Math.Max(realms.Count, 4) / 12.0)
            : version >= Version ? 1.25 : 1.0;
        var width = version >= FirstRealmsVersion ? (int)Math.Round(LegacyWidth * scale)
            : version >= Version ? Width : LegacyWidth;
        var height = version >= FirstRealmsVersion ? (int)Math.Round(LegacyHeight * scale)
            : version >= Version ? Height : LegacyHeight;
        var outline = ShapeIslandOutline(seed, scale);
        var coastDistance = new double[width, height];
        var cells = new char[width, height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                // The sample point is warped by up to 2.5 cells per axis, so the coast does not
                // follow the smooth spline. The signed distance then gets a further ±0.7 cells of
                // fine noise.
                var warpedX = x + .5 + (SmoothNoise(seed + 101, x * .045, y * .045) - .5) * 5;
                var warpedY = y + .5 + (SmoothNoise(seed + 103, x * .045, y * .045) - .5) * 5;
                var distance = DistanceInsideOutline(outline, warpedX, warpedY) + (SmoothNoise(seed + 107, x * .18, y * .18) - .5) * 1.4;
                // Positive inside the outline, measured in cells. Later steps read it to keep
                // regions, settlements and beaches a set distance from the sea.
                coastDistance[x, y] = distance;
                // Cells within six of the edge are always sea.
                cells[x, y] = x < 6 || y < 6 || x >= width - 6 || y >= height - 6 || distance <= 0 ? '~' : '.';
            }
        // Removes land not connected to the grid centre, so islets never receive regions or roads.
        KeepMainIsland(cells);

        // Version 6 refines anchors with SpreadRealms; earlier versions take the scaled grid
        // anchors directly.
        var realmAnchors = version >= RealmsVersion ? SpreadRealms(cells, coastDistance, realms.Count, scale) : null;
        for (var i = 0; i < realms.Count; i++)
        {
            // Adds the same seed-fixed whole-cell jitter of -3 to 3 per axis that version 1 uses.
            var anchor = (realmAnchors != null ? realmAnchors[i] : RealmAnchor(i, realms.Count) * scale)
                + new Vec2((int)(Noise(seed, i, 7) * 7) - 3, (int)(Noise(seed, i, 13) * 7) - 3);
            // Region centres need 8 cells to the coast, more than the 4.5 that ordinary locations
            // need. TooClose checks only locations, and there are none yet, so this step does not
            // space regions apart.
            var site = InlandSite(world, cells, coastDistance, anchor, 8);
            var realm = realms[i];
            world.Regions.Add(new WorldRegionDef { Id = $"region.{realm.Culture}", Culture = realm.Culture, Name = realm.Name, Biome = realm.Biome, X = site.X, Y = site.Y });
        }

        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                if (cells[x, y] == '~') continue;
                // At least two regions exist by now, so RegionAt does not return null here.
                var nearest = RegionAt(world, x, y)!;
                var n = SmoothNoise(seed + 17, x * .12, y * .12);
                var symbol = nearest.Biome == "snow" ? 'S' : nearest.Biome == "desert" ? 'D' : nearest.Biome == "swamp" ? 'W' : '.';
                if (n > .6) symbol = 'F';
                if (n < .23) symbol = '^';
                // Ridge and river positions are multiplied by scale and their sine period divided
                // by it, so they keep the same place and shape relative to the map at every size.
                var passX = 61 * scale + 7 * scale * Math.Sin(y * .055 / scale + Noise(seed, 31, 9) * 5);
                var eastX = 175 * scale + 9 * scale * Math.Sin(y * .043 / scale + Noise(seed, 51, 9) * 5);
                if (Math.Abs(x - passX) < 2.7 || Math.Abs(x - eastX) < 3) { if (n > .3) symbol = 'M'; }
                var shore = SmoothNoise(seed + 109, x * .055, y * .055);
                // Beach only where the cell is within 1.2 to 3 cells of the coast and a second
                // noise field is above 0.35, so beaches form in patches rather than a full ring.
                if (coastDistance[x, y] < 1.2 + shore * 1.8 && shore > .35) symbol = ':';
                var riverX = 116 * scale + 10 * scale * Math.Sin(y * .061 / scale + Noise(seed, 83, 19) * 5);
                if (Math.Abs(x - riverX) < 1.4) symbol = '=';
                cells[x, y] = symbol;
            }

        // Version 4 and later hand placement to PlaceRealmsVersion4. Versions 2 and 3 use the
        // fixed layout below, which indexes the default name arrays; those match because those
        // versions always use DefaultRealms.
        if (version >= Version) PlaceRealmsVersion4(world, cells, coastDistance, realms); else for (var i = 0; i < world.Regions.Count; i++)
        {
            var region = world.Regions[i];
            var culture = region.Culture;
            AddIslandLocation(world, cells, coastDistance, $"town.{culture}", Capitals[i], SettlementType.Town, region.X, region.Y, culture, "", 8, 900);
            AddIslandLocation(world, cells, coastDistance, $"castle.{culture}", $"{Names[i]} Keep", SettlementType.Castle, region.X + 14, region.Y - 9, culture, "", 5, 550);
            AddIslandLocation(world, cells, coastDistance, $"village.{culture}.fields", $"{Names[i]} Fields", SettlementType.Village, region.X - 11, region.Y + 8, culture, $"town.{culture}", 6, 500);
            AddIslandLocation(world, cells, coastDistance, $"village.{culture}.hollow", $"{Names[i]} Hollow", SettlementType.Village, region.X + 13, region.Y + 10, culture, $"castle.{culture}", 5, 400);
            // Version 3 adds three more villages per region.
            if (version >= 3)
            {
                AddIslandLocation(world, cells, coastDistance, $"village.{culture}.brook", $"{Names[i]} Brook", SettlementType.Village, region.X - 5, region.Y - 12, culture, $"town.{culture}", 5, 450);
                AddIslandLocation(world, cells, coastDistance, $"village.{culture}.crossing", $"{Names[i]} Crossing", SettlementType.Village, region.X + 3, region.Y + 13, culture, $"town.{culture}", 4, 380);
                AddIslandLocation(world, cells, coastDistance, $"village.{culture}.heath", $"{Names[i]} Heath", SettlementType.Village, region.X + 26, region.Y - 3, culture, $"castle.{culture}", 4, 420);
            }
            foreach (var location in world.Locations.Where(l => l.Culture == culture && l.Type != SettlementType.Town))
                IslandRoad(cells, region.X, region.Y, location.X, location.Y);
            // Links to the left and upper neighbours assume the 4-column twelve-realm grid.
            if (i % 4 > 0) IslandRoad(cells, world.Regions[i - 1].X, world.Regions[i - 1].Y, region.X, region.Y);
            if (i >= 4) IslandRoad(cells, world.Regions[i - 4].X, world.Regions[i - 4].Y, region.X, region.Y);
        }

        // Only versions 2 and 3 run this loop; later versions place hideouts in
        // PlaceRealmsVersion4.
        foreach (var index in new[] { 0, 4, 7, 8, 11 })
        {
            if (version >= Version) break;
            var region = world.Regions[index];
            AddIslandLocation(world, cells, coastDistance, $"hideout.continent.{region.Culture}", $"{Names[index]} Outlaw Camp", SettlementType.Hideout, region.X - 17, region.Y - 12, region.Culture, "", 0, 100);
            var camp = world.Locations.Last();
            camp.BanditClan = $"clan.continent.outlaws.{region.Culture}";
            IslandRoad(cells, camp.X, camp.Y, region.X, region.Y);
        }
        // Goods and walls come after every road is drawn, since product scores count road cells as
        // open ground.
        if (version >= 3) SpecialiseRealms(world, cells, coastDistance, seed, realms);
        for (var y = 0; y < height; y++)
        {
            var row = new char[width];
            for (var x = 0; x < width; x++) row[x] = cells[x, y];
            world.Rows.Add(new string(row));
        }
        return world;
    }

    /// <summary>
    /// Scales each control point and shifts it by up to ±3.5 × scale per axis. It then samples a
    /// closed uniform Catmull-Rom spline five times per segment, so 34 controls give 170 points.
    /// Segment i runs from control i to i + 1 and uses the neighbours on both sides, wrapping by
    /// modulo so the outline closes.
    /// </summary>
    private static List<Vec2> ShapeIslandOutline(ulong seed, double scale)
    {
        var controls = new Vec2[IslandOutline.Length];
        for (var i = 0; i < controls.Length; i++)
            controls[i] = IslandOutline[i] * scale + new Vec2((Noise(seed + 113, i, 0) - .5) * 7 * scale, (Noise(seed + 127, i, 0) - .5) * 7 * scale);
        var points = new List<Vec2>();
        for (var i = 0; i < controls.Length; i++)
        {
            var p0 = controls[(i + controls.Length - 1) % controls.Length];
            var p1 = controls[i];
            var p2 = controls[(i + 1) % controls.Length];
            var p3 = controls[(i + 2) % controls.Length];
            for (var step = 0; step < 5; step++)
            {
                var t = step / 5.0; var t2 = t * t; var t3 = t2 * t;
                // t takes the values 0, 0.2, 0.4, 0.6 and 0.8; t = 1 is left out because it is the
                // next segment's first point.
                points.Add(p1 + (p2 - p0) * (.5 * t) + (p0 * 2 - p1 * 5 + p2 * 4 - p3) * (.5 * t2) + (p1 * 3 - p2 * 3 + p3 - p0) * (.5 * t3));
            }
        }
        return points;
    }

    /// <summary>
    /// Signed distance to the closed polygon, positive inside. Even-odd ray casting decides inside
    /// or outside, and the nearest point on any segment, found by projecting and clamping the
    /// parameter to [0, 1], gives the magnitude.
    /// </summary>
    private static double DistanceInsideOutline(List<Vec2> points, double x, double y)
    {
        var inside = false; var best = double.MaxValue;
        for (int i = 0, previous = points.Count - 1; i < points.Count; previous = i++)
        {
            var a = points[previous]; var b = points[i];
            // Toggles on each edge that a ray running toward +x crosses. The half-open Y test
            // counts a shared vertex only once.
            if ((a.Y > y) != (b.Y > y) && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
            var dx = b.X - a.X; var dy = b.Y - a.Y;
            var t = Math.Max(0, Math.Min(1, ((x - a.X) * dx + (y - a.Y) * dy) / (dx * dx + dy * dy)));
            var ex = x - a.X - dx * t; var ey = y - a.Y - dy * t;
            best = Math.Min(best, ex * ex + ey * ey);
        }
        return Math.Sqrt(best) * (inside ? 1 : -1);
    }

    /// <summary>
    /// Breadth-first flood fill over 4-connected non-sea cells, starting from the grid centre;
    /// every cell not reached becomes sea. Queue entries encode cells as y × width + x. The result
    /// depends on the centre lying on the main landmass.
    /// </summary>
    private static void KeepMainIsland(char[,] cells)
    {
        var width = cells.GetLength(0); var height = cells.GetLength(1);
        var seen = new bool[width, height];
        var queue = new Queue<int>();
        queue.Enqueue(height / 2 * width + width / 2); seen[width / 2, height / 2] = true;
        int[] dx = { 1, -1, 0, 0 }, dy = { 0, 0, 1, -1 };
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            var x = id % width; var y = id / width;
            for (var i = 0; i < 4; i++)
            {
                var nx = x + dx[i]; var ny = y + dy[i];
                if (nx < 0 || ny < 0 || nx >= width || ny >= height || seen[nx, ny] || cells[nx, ny] == '~') continue;
                seen[nx, ny] = true; queue.Enqueue(ny * width + nx);
            }
        }
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                if (!seen[x, y]) cells[x, y] = '~';
    }

    /// <summary>
    /// Searches every interior cell for the one closest to desired that is land, at least margin
    /// cells from the coast, seven or more cells from every placed location, and has a dry
    /// footprint. Cells no closer than the current best are skipped before the costly checks, so
    /// equal distances keep the first found in row-major order. Returns the cell centre, and throws
    /// when no cell qualifies.
    /// </summary>
    private static Vec2 InlandSite(WorldDef world, char[,] cells, double[,] coastDistance, Vec2 desired, double margin)
    {
        var width = cells.GetLength(0); var height = cells.GetLength(1);
        var best = desired; var bestDistance = double.MaxValue;
        for (var y = 6; y < height - 6; y++)
            for (var x = 6; x < width - 6; x++)
            {
                if (cells[x, y] == '~' || coastDistance[x, y] < margin) continue;
                var center = new Vec2(x + .5, y + .5);
                var distanceToDesired = (center - desired).LengthSquared;
                if (distanceToDesired >= bestDistance || TooClose(world, center)) continue;
                // Locations need a firm footprint: keep their rectangle off water
                // and off rivers/bridges, so no one spawns standing in the sea.
                var dry = true;
                // The sea test covers the full 9x9 block; the river and bridge test covers only
                // the inner 5x5 that AddLocation flattens.
                for (var dy = -4; dy <= 4 && dry; dy++)
                    for (var dx = -4; dx <= 4; dx++)
                    {
                        var cell = cells[x + dx, y + dy];
                        if (cell == '~' || (Math.Abs(dx) <= 2 && Math.Abs(dy) <= 2 && (cell == '=' || cell == '+'))) { dry = false; break; }
                    }
                if (!dry) continue;
                best = center; bestDistance = distanceToDesired;
            }
        if (bestDistance == double.MaxValue)
            throw new InvalidOperationException("The island has no inland location site.");
        return best;
    }

    /// <summary>
    /// A squared distance below 49 means the point is closer than seven cells to some location.
    /// </summary>
    private static bool TooClose(WorldDef world, Vec2 point)
    {
        foreach (var location in world.Locations)
            if ((point - new Vec2(location.X, location.Y)).LengthSquared < 49) return true;
        return false;
    }

    /// <summary>
    /// Ordinary locations need 4.5 cells to the coast. The site found can lie away from the
    /// requested point, and AddLocation then flattens the footprint there.
    /// </summary>
    private static void AddIslandLocation(WorldDef world, char[,] cells, double[,] coastDistance, string id, string name, SettlementType type, double x, double y, string culture, string bound, int recruits, double prosperity)
    {
        var site = InlandSite(world, cells, coastDistance, new Vec2(x, y), 4.5);
        AddLocation(world, cells, id, name, type, site.X, site.Y, culture, bound, recruits, prosperity);
    }

    /// <summary>
    /// A* search over 8-connected cells from the truncated start to the truncated goal, then paints
    /// the path with RoadCell. Step cost is 3.5 for mountains, 2.8 for river, 1.4 for hills, 0.8
    /// for road or bridge and 1 otherwise, times √2 on diagonals, so routes bend around ridges and
    /// reuse roads already drawn. The heuristic is straight-line distance times 0.8, the cheapest
    /// cost per cell, so it never overestimates.
    /// </summary>
    private static void IslandRoad(char[,] cells, double ax, double ay, double bx, double by)
    {
        var width = cells.GetLength(0); var height = cells.GetLength(1);
        var start = (int)ay * width + (int)ax; var goal = (int)by * width + (int)bx;
        var cost = new double[width * height]; var previous = new int[width * height]; var closed = new bool[width * height];
        for (var i = 0; i < cost.Length; i++) { cost[i] = double.MaxValue; previous[i] = -1; }
        // Stale heap entries stay in the heap; a cell popped after it has closed is skipped.
        var frontier = new RoadHeap(); cost[start] = 0; frontier.Push(start, 0);
        int[] dx = { 1, -1, 0, 0, 1, 1, -1, -1 }, dy = { 0, 0, 1, -1, 1, -1, 1, -1 };
        while (frontier.Count > 0)
        {
            // The start cell is never tested with IslandRoadCellAllowed, so a road may begin on
            // any cell.
            var current = frontier.Pop(); if (closed[current]) continue; closed[current] = true; if (current == goal) break;
            var x = current % width; var y = current / width;
            for (var step = 0; step < dx.Length; step++)
            {
                var nx = x + dx[step]; var ny = y + dy[step];
                if (!IslandRoadCellAllowed(cells, nx, ny)) continue;
                // On a diagonal step the route must not slip between two land
                // cells that touch only corner to corner.
                if (step >= 4 && !(IslandRoadCellAllowed(cells, nx, y) && IslandRoadCellAllowed(cells, x, ny))) continue;
                var in2 = ny * width + nx; if (closed[in2]) continue;
                var terrain = cells[nx, ny];
                var terrainCost = terrain == 'M' ? 3.5 : terrain == '=' ? 2.8 : terrain == '^' ? 1.4 : terrain is '#' or '+' ? .8 : 1.0;
                var newCost = cost[current] + terrainCost * (step >= 4 ? 1.41421356237 : 1);
                if (newCost >= cost[in2]) continue;
                cost[in2] = newCost; previous[in2] = current;
                var remainingX = nx - goal % width; var remainingY = ny - goal / width;
                frontier.Push(in2, newCost + Math.Sqrt(remainingX * remainingX + remainingY * remainingY) * .8);
            }
        }
        // Throws when sea or the border leaves the goal unreachable.
        if (!closed[goal]) throw new InvalidOperationException("An island road could not reach its destination by land.");
        var node = goal;
        // Walks parents back from the goal. On a diagonal step the corner cell at the node's x and
        // the parent's y is painted too, so the road connects through edges.
        while (node != start)
        {
            var parent = previous[node]; var nx = node % width; var ny = node / width;
            var px = parent % width; var py = parent / width;
            if (nx != px && ny != py) RoadCell(cells, nx, py);
            RoadCell(cells, nx, ny); node = previous[node];
        }
        // The loop stops before the start, so the start cell is painted here.
        RoadCell(cells, start % width, start / width);
    }

    private static bool IslandRoadCellAllowed(char[,] cells, int x, int y)
    {
        // Rejects sea cells and cells within two of the edge; the margin keeps the 3x3 checks here
        // and in RoadCell inside the grid.
        if (x < 2 || y < 2 || x >= cells.GetLength(0) - 2 || y >= cells.GetLength(1) - 2 || cells[x, y] == '~') return false;
        // A river or bridge cell can only carry a road where no sea cell touches it.
        if (cells[x, y] == '=' || cells[x, y] == '+')
            for (var dy = -1; dy <= 1; dy++)
                for (var dx = -1; dx <= 1; dx++)
                    if (cells[x + dx, y + dy] == '~') return false;
        return true;
    }

    /// <summary>
    /// Binary min-heap of (cell, priority) pairs in a list, with the children of i at 2i + 1 and 2i
    /// + 2. Push and Pop move a hole instead of swapping pairs. Pop on an empty heap throws, so
    /// callers check Count first.
    /// </summary>
    private sealed class RoadHeap
    {
        private readonly List<KeyValuePair<int, double>> _items = new();
        public int Count => _items.Count;
        public void Push(int cell, double cost)
        {
            var item = new KeyValuePair<int, double>(cell, cost);
            var index = _items.Count; _items.Add(item);
            while (index > 0)
            {
                var parent = (index - 1) / 2;
                // Stops at equal priority, so a new entry never passes an equal parent.
                if (_items[parent].Value <= cost) break;
                _items[index] = _items[parent]; index = parent;
            }
            _items[index] = item;
        }
        public int Pop()
        {
            // The last item is taken out and sifted down from the root over the first "last"
            // slots.
            var result = _items[0].Key; var last = _items.Count - 1;
            var moving = _items[last]; _items.RemoveAt(last);
            // The heap held one item and is now empty.
            if (last == 0) return result;
            var index = 0;
            while (index * 2 + 1 < last)
            {
                var child = index * 2 + 1;
                // Picks the smaller child; only indexes below last are live.
                if (child + 1 < last && _items[child + 1].Value < _items[child].Value) child++;
                if (moving.Value <= _items[child].Value) break;
                _items[index] = _items[child]; index = child;
            }
            _items[index] = moving; return result;
        }
    }

    /// <summary>
    /// Id of a realm's second town; every other method builds it through this helper, so they all
    /// agree on it.
    /// </summary>
    public static string MarketTownId(string culture) => $"town.{culture}.market";

    /// <summary>
    /// Places settlements in passes: capital, castle and five villages for every realm; then each
    /// market town with three villages; then hideouts; then roads. Core sites of all realms exist
    /// before any market town search, so the spacing tests see them. Roads are drawn only after
    /// every site exists, because AddLocation's 5x5 stamp would overwrite a road painted before it.
    /// </summary>
    private static void PlaceRealmsVersion4(WorldDef world, char[,] cells, double[,] coastDistance, List<RealmSpec> realms)
    {
        for (var i = 0; i < world.Regions.Count; i++)
        {
            var region = world.Regions[i];
            var culture = region.Culture;
            var realmName = realms[i].Name;
            // Offsets are relative to the region centre; InlandSite may move each site to the
            // nearest valid cell.
            AddIslandLocation(world, cells, coastDistance, $"town.{culture}", realms[i].Capital, SettlementType.Town, region.X, region.Y, culture, "", 8, 900);
            AddIslandLocation(world, cells, coastDistance, $"castle.{culture}", $"{realmName} Keep", SettlementType.Castle, region.X + 14, region.Y - 9, culture, "", 5, 550);
            AddIslandLocation(world, cells, coastDistance, $"village.{culture}.fields", $"{realmName} Fields", SettlementType.Village, region.X - 11, region.Y + 8, culture, $"town.{culture}", 6, 500);
            AddIslandLocation(world, cells, coastDistance, $"village.{culture}.hollow", $"{realmName} Hollow", SettlementType.Village, region.X + 13, region.Y + 10, culture, $"castle.{culture}", 5, 400);
            AddIslandLocation(world, cells, coastDistance, $"village.{culture}.brook", $"{realmName} Brook", SettlementType.Village, region.X - 5, region.Y - 12, culture, $"town.{culture}", 5, 450);
            AddIslandLocation(world, cells, coastDistance, $"village.{culture}.crossing", $"{realmName} Crossing", SettlementType.Village, region.X + 3, region.Y + 13, culture, $"town.{culture}", 4, 380);
            AddIslandLocation(world, cells, coastDistance, $"village.{culture}.heath", $"{realmName} Heath", SettlementType.Village, region.X + 26, region.Y - 3, culture, $"castle.{culture}", 4, 420);
        }
        for (var i = 0; i < world.Regions.Count; i++)
        {
            var region = world.Regions[i];
            var culture = region.Culture;
            var marketId = MarketTownId(culture);
            var nearest = new Vec2(region.X, region.Y);
            // The market town goes in through AddLocation directly, because SecondTownSite has
            // already applied its own spacing and dry-footprint tests.
            var market = SecondTownSite(world, cells, coastDistance, region);
            var marketName = realms[i].MarketTown;
            AddLocation(world, cells, marketId, marketName, SettlementType.Town, market.X, market.Y, culture, "", 7, 700);
            // Direction from the region centre to the market. Meadow and orchard go 10 cells out
            // at 75° to either side of it and the landing 11 cells straight on, so the market's
            // villages lie away from the capital.
            var outward = (market - nearest).Normalized;
            AddIslandLocation(world, cells, coastDistance, $"village.{culture}.meadow", $"{marketName} Meadow", SettlementType.Village, (market + Turn(outward, 75) * 10).X, (market + Turn(outward, 75) * 10).Y, culture, marketId, 5, 450);
            AddIslandLocation(world, cells, coastDistance, $"village.{culture}.orchard", $"{marketName} Orchard", SettlementType.Village, (market + Turn(outward, -75) * 10).X, (market + Turn(outward, -75) * 10).Y, culture, marketId, 5, 420);
            AddIslandLocation(world, cells, coastDistance, $"village.{culture}.landing", $"{marketName} Landing", SettlementType.Village, (market + outward * 11).X, (market + outward * 11).Y, culture, marketId, 4, 380);
        }
        foreach (var index in HideoutRealms(world.Regions.Count))
        {
            var region = world.Regions[index];
            AddIslandLocation(world, cells, coastDistance, $"hideout.continent.{region.Culture}", $"{realms[index].Name} Outlaw Camp", SettlementType.Hideout, region.X - 17, region.Y - 12, region.Culture, "", 0, 100);
            world.Locations.Last().BanditClan = $"clan.continent.outlaws.{region.Culture}";
        }
        for (var i = 0; i < world.Regions.Count; i++)
        {
            var region = world.Regions[i];
            var culture = region.Culture;
            var market = MarketTownId(culture);
            var marketPlace = world.Locations.First(l => l.Id == market);
            // Every other non-hideout location of the realm, the market town included, gets a
            // road. Locations bound to the market town connect from it; the rest, the market town
            // among them, connect from the region centre.
            foreach (var location in world.Locations.Where(l => l.Culture == culture && l.Id != $"town.{culture}" && l.Type != SettlementType.Hideout))
            {
                if (location.BoundTo == market) IslandRoad(cells, marketPlace.X, marketPlace.Y, location.X, location.Y);
                else IslandRoad(cells, region.X, region.Y, location.X, location.Y);
            }
            // Capitals link to their left neighbour in the same row and to the one directly above,
            // following RealmAnchor's grid even after SpreadRealms has moved the anchors.
            var columns = RealmColumns(world.Regions.Count);
            if (i % columns > 0) IslandRoad(cells, world.Regions[i - 1].X, world.Regions[i - 1].Y, region.X, region.Y);
            if (i >= columns) IslandRoad(cells, world.Regions[i - columns].X, world.Regions[i - columns].Y, region.X, region.Y);
        }
        foreach (var camp in world.Locations.Where(l => l.Type == SettlementType.Hideout).ToList())
        {
            // Each camp's road runs to the region centre of its culture.
            var origin = world.Regions.First(r => r.Culture == camp.Culture);
            IslandRoad(cells, camp.X, camp.Y, origin.X, origin.Y);
        }
    }

    /// <summary>
    /// Standard 2D rotation by degrees: positive angles turn +X toward +Y, and the length is
    /// unchanged.
    /// </summary>
    private static Vec2 Turn(Vec2 v, double degrees)
    {
        var radians = degrees * Math.PI / 180;
        var c = Math.Cos(radians); var s = Math.Sin(radians);
        return new Vec2(v.X * c - v.Y * s, v.X * s + v.Y * c);
    }

    /// <summary>
    /// Scores candidate market-town cells around the region centre in two passes, the second with
    /// looser limits. Each pass gives minimum and maximum distance from the centre, clearance from
    /// every location, and coast distance: 20–30, 12, 7, then 14–36, 9, 5. Candidates must still
    /// belong to this region by RegionAt. If both passes fail, InlandSite is asked for a point 22
    /// cells left of and 4 below the centre.
    /// </summary>
    private static Vec2 SecondTownSite(WorldDef world, char[,] cells, double[,] coastDistance, WorldRegionDef region)
    {
        var width = cells.GetLength(0); var height = cells.GetLength(1);
        var origin = new Vec2(region.X, region.Y);
        foreach (var attempt in new[] { new double[] { 20, 30, 12, 7 }, new double[] { 14, 36, 9, 5 } })
        {
            double minimum = attempt[0], maximum = attempt[1], villageClearance = attempt[2], coast = attempt[3];
            var best = origin; var bestScore = double.MinValue;
            // Bounds stop at 6 and at size − 7, so DrySite's 9x9 scan stays inside the grid.
            for (var y = (int)Math.Max(6, region.Y - maximum); y <= (int)Math.Min(height - 7, region.Y + maximum); y++)
                for (var x = (int)Math.Max(6, region.X - maximum); x <= (int)Math.Min(width - 7, region.X + maximum); x++)
                {
                    if (cells[x, y] == '~' || coastDistance[x, y] < coast) continue;
                    var point = new Vec2(x + .5, y + .5);
                    var distance = (point - origin).Length;
                    if (distance < minimum || distance > maximum || RegionAt(world, point.X, point.Y) != region) continue;
                    var nearestLocation = double.MaxValue;
                    foreach (var place in world.Locations) nearestLocation = Math.Min(nearestLocation, (point - new Vec2(place.X, place.Y)).Length);
                    if (nearestLocation < villageClearance) continue;
                    // Favours room and a distance near 24. A cell 24 away whose nearest location
                    // is 15 away scores 15; a cell 30 away with 20 clearance scores 20 − 3 = 17
                    // and wins.
                    var score = Math.Min(nearestLocation, 20) - Math.Abs(distance - 24) * .5;
                    // DrySite runs only for candidates that would beat the current best, which
                    // skips its 81-cell scan for most cells.
                    if (score > bestScore && DrySite(cells, x, y)) { best = point; bestScore = score; }
                }
            if (bestScore > double.MinValue) return best;
        }
        return InlandSite(world, cells, coastDistance, origin + new Vec2(-22, 4), 4.5);
    }

    /// <summary>
    /// Same footprint rule InlandSite applies: no sea in the 9x9 block and no river or bridge in
    /// the inner 5x5.
    /// </summary>
    private static bool DrySite(char[,] cells, int x, int y)
    {
        for (var dy = -4; dy <= 4; dy++)
            for (var dx = -4; dx <= 4; dx++)
            {
                var cell = cells[x + dx, y + dy];
                if (cell == '~' || (Math.Abs(dx) <= 2 && Math.Abs(dy) <= 2 && (cell == '=' || cell == '+'))) return false;
            }
        return true;
    }

    /// <summary>
    /// Gives each existing village a good and a matching name, then sets walls: towns 2, castles 1.
    /// Villages are handled in VillageSlots order, and slots without a village are skipped; version
    /// 3 has only five. Within a realm each good is used once, food slots take only food-village
    /// kinds, and the highest ProductScore wins, with ties broken by ordinal good id.
    /// </summary>
    private static void SpecialiseRealms(WorldDef world, char[,] cells, double[,] coastDistance, ulong seed, List<RealmSpec> realms)
    {
        for (var i = 0; i < realms.Count; i++)
        {
            var culture = realms[i].Culture;
            var used = new HashSet<string>(StringComparer.Ordinal);
            foreach (var slot in VillageSlots)
            {
                var village = world.Locations.FirstOrDefault(l => l.Id == $"village.{culture}.{slot}");
                if (village == null) continue;
                var food = FoodSlots.Contains(slot);
                var kind = VillageProducts.All.Where(k => !used.Contains(k.GoodId) && (!food || k.FoodVillage))
                    .Select(k => new { Kind = k, Score = ProductScore(k.GoodId, culture, village, cells, coastDistance, seed) })
                    .OrderByDescending(x => x.Score).ThenBy(x => x.Kind.GoodId, StringComparer.Ordinal).First().Kind;
                used.Add(kind.GoodId); village.Product = kind.GoodId;
                // Villages bound to the market town take its name; the rest take the realm name.
                village.Name = $"{(village.BoundTo == MarketTownId(culture) ? realms[i].MarketTown : realms[i].Name)} {kind.NameSuffix}";
            }
            foreach (var place in world.Locations.Where(l => l.Culture == culture))
            {
                if (place.Type == SettlementType.Town) place.WallLevel = 2;
                else if (place.Type == SettlementType.Castle) place.WallLevel = 1;
            }
        }
    }

    /// <summary>
    /// Sums three parts: culture preference (1.5 − 0.15 × rank, or 0 if unlisted), terrain
    /// suitability from symbol counts in the 11x11 block around the village, and up to 0.5 of
    /// noise. For a culture that ranks timber fourth (rank 3), preference is 1.05; 24 forest cells
    /// give suitability 0.8, which adds 0.64, for 1.69 before noise.
    /// </summary>
    private static double ProductScore(string good, string culture, LocationDef village, char[,] cells, double[,] coastDistance, ulong seed)
    {
        static double Cap(double x) => Math.Max(0, Math.Min(1, x));
        var score = 0.0;
        if (CultureProducts.TryGetValue(culture, out var preferred))
        {
            var rank = Array.IndexOf(preferred, good);
            if (rank >= 0) score += 1.5 - rank * .15;
        }
        var x0 = (int)village.X; var y0 = (int)village.Y;
        var count = new Dictionary<char, int>();
        // Cells beyond the grid are skipped, so villages near the edge count fewer cells.
        for (var y = y0 - 5; y <= y0 + 5; y++)
            for (var x = x0 - 5; x <= x0 + 5; x++)
                if (x < 0 || y < 0 || x >= cells.GetLength(0) || y >= cells.GetLength(1)) continue;
                else { var c = cells[x,y]; count[c] = count.TryGetValue(c, out var n) ? n + 1 : 1; }
        int Of(char c) => count.TryGetValue(c, out var n) ? n : 0;
        var forest = Of('F'); var hills = Of('^'); var mountains = Of('M'); var desert = Of('D');
        // Road cells count as open ground alongside plains.
        var snow = Of('S'); var swamp = Of('W'); var bridges = Of('=') + Of('+'); var shore = Of(':'); var open = Of('.') + Of('#');
        // Coastal when the village cell is under 9 cells from the coast or three or more beach
        // cells lie nearby.
        var near = coastDistance[Math.Max(0, Math.Min(cells.GetLength(0) - 1, x0)), Math.Max(0, Math.Min(cells.GetLength(1) - 1, y0))] < 9 || shore >= 3;
        double suitability = good switch
        {
            "good.fish" => near || bridges >= 3 ? 1 : 0,
            "good.salt" => Math.Max(shore >= 3 ? .7 : 0, Cap(desert / 30.0) * .7),
            "good.timber" => Cap(forest / 30.0),
            "good.fur" => Cap((forest + snow) / 40.0) * (snow > 0 ? 1 : .5),
            "good.ore" => Cap((hills + mountains) / 25.0),
            "good.silver" => Cap((hills + mountains) / 25.0) * .8,
            "good.clay" => (bridges >= 2 ? .5 : 0) + Cap(swamp / 60.0),
            "good.dates" => Cap(desert / 40.0),
            "good.grain" => Cap(open / 70.0),
            "good.horses" => Cap(open / 70.0) * .8,
            "good.flax" => Cap(open / 70.0) * .6 + Cap(swamp / 60.0) * .4,
            "good.cotton" => Cap(open / 70.0) * .5,
            "good.wool" => Cap(hills / 30.0) + Cap(open / 120.0),
            "good.grapes" or "good.olives" => Cap(hills / 40.0) + Cap(open / 120.0),
            "good.meat" or "good.hides" => Cap(open / 100.0) + Cap(forest / 100.0),
            _ => 0
        };
        // Suitability is capped at 1.2 before the 0.8 weight; the cap matters for sums of two
        // capped terms, such as wool, which can reach 2.
        score += 0.8 * Math.Min(1.2, suitability);
        // The hash of village id and good is reduced to an int coordinate, so Noise gives each
        // pairing its own fixed value from 0 to 0.5 for this seed.
        score += 0.5 * Noise(seed + 211, (int)(StableHash.Fnv1a64(village.Id + "|" + good) % 1000003), 17);
        return score;
    }
}
