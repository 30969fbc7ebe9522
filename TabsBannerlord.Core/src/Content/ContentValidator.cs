/*
 * Checks a loaded ContentDatabase for broken references and out-of-range values, appending one
 * readable message per problem to a single list instead of stopping at the first. Validate checks
 * the pack and rules first, then units, TabsUnitId ownership, cultures, each world, each scenario
 * against its own world, and finally battle maps. ValidateWorld appends to the same list, so world
 * errors appear among the others in the order the checks ran. Inside a scenario, the clan loop
 * fills the settlement-owner map before the location loop reads it, so those two loops must keep
 * their order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Content {
    /// <summary>
    /// Cross-references JSON content: every troop used by a culture, upgrade,
    /// faction or scenario must exist; every unit needs a concrete
    /// TABS unit id; access paths must be declared explicitly.
    /// </summary>
    public static class ContentValidator {
        /// <summary>
        /// Returns every problem found; an empty list means the content passed. Most checks report
        /// and carry on, so one bad unit can yield several messages.
        /// </summary>
        public static List<string> Validate(ContentDatabase db) {
            var errors = new List<string>();

            // An empty pack id is reported without stopping, so the remaining checks still run
            // against the rest of the database.
            if (string.IsNullOrEmpty(db.Pack.Id)) errors.Add("pack.json is missing or has no id");

            // The base limit must be at least zero and the maximum must be at least the base. For
            // example, a base of 2 with a maximum of 1 fails, while 0 and 0 passes.
            if (db.Rules.CompanionBaseLimit < 0 ||
                db.Rules.CompanionMaxLimit < db.Rules.CompanionBaseLimit)
                errors.Add("rules: companion limits must be non-negative and maximum must cover the base limit");
            // NaN is tested explicitly because NaN < 0 is false and would otherwise slip through.
            // Minimum morale is also capped at 100, so a value of 120 is rejected even though it
            // is finite and non-negative.
            if (new[] {
                    db.Rules.PrisonerRecruitmentBaseDays, db.Rules.PrisonerRecruitmentMoraleCost,
                    db.Rules.PrisonerRecruitmentMinMorale }.Any(value =>
                        double.IsNaN(value) || double.IsInfinity(value) || value < 0) ||
                db.Rules.PrisonerRecruitmentMinMorale > 100 ||
                db.Rules.DungeonPrisonerLimit < 0)
                errors.Add("rules: prisoner learning, morale and dungeon limits must be finite and non-negative, with minimum morale at most 100");

            // Per-unit checks run independently, so a single unit can report a missing name, a bad
            // tier and negative costs all at once.
            foreach (var unit in db.Units) {
                if (string.IsNullOrEmpty(unit.Name))
                    errors.Add("unit " + unit.Id + ": missing name");
                // LooksLike may point only one level deep. If A looks like B and B looks like C, A
                // is reported, because B has no TABS unit of its own to lend.
                if (!string.IsNullOrEmpty(unit.LooksLike)) {
                    var twin = db.Units.Get(unit.LooksLike);
                    if (twin == null)
                        errors.Add("unit " + unit.Id + ": LooksLike names unknown unit " + unit.LooksLike);
                    else if (twin == unit)
                        errors.Add("unit " + unit.Id + ": LooksLike can't name itself");
                    else if (!string.IsNullOrEmpty(twin.LooksLike))
                        errors.Add("unit " + unit.Id + ": LooksLike must name a unit with its own TABS unit, not "
                                   + unit.LooksLike + " (which looks like " + twin.LooksLike + ")");
                }
                // A unit that uses LooksLike must still carry a TabsUnitId to pass here. The
                // sharing check further down ignores such units, however.
                if (string.IsNullOrEmpty(unit.TabsUnitId))
                    errors.Add("unit " + unit.Id + ": missing TabsUnitId");
                if (!string.IsNullOrEmpty(unit.Culture) && !db.Cultures.Contains(unit.Culture))
                    errors.Add("unit " + unit.Id + ": unknown culture " + unit.Culture);
                // Slots must be at least 1 and Workload strictly positive, so zero-cost troops
                // that take no space cannot pass.
                if (unit.Slots < 1)
                    errors.Add("unit " + unit.Id + ": Slots must be >= 1");
                if (unit.Workload <= 0)
                    errors.Add("unit " + unit.Id + ": Workload must be > 0");
                if (unit.RecruitCost < 0 || unit.DailyWage < 0 || unit.FoodUse < 0)
                    errors.Add("unit " + unit.Id + ": negative cost/wage/food");
                // Health must be strictly positive, but attack and defense may be zero.
                if (unit.Health <= 0 || unit.Attack < 0 || unit.Defense < 0)
                    errors.Add("unit " + unit.Id + ": invalid auto-resolve ratings");
                // An empty Access list is an error, so content must name NotYetAssigned explicitly
                // rather than leave the list blank.
                if (unit.Access.Count == 0)
                    errors.Add("unit " + unit.Id + ": no access path declared (use NotYetAssigned explicitly)");
                foreach (var upgrade in unit.Upgrades) {
                    // The else-if ensures Get is only called on a target that exists. A target of
                    // equal tier fails too, so a tier-2 unit upgrading to another tier-2 unit is
                    // rejected.
                    if (!db.Units.Contains(upgrade.To))
                        errors.Add("unit " + unit.Id + ": upgrade to unknown unit " + upgrade.To);
                    else if (db.Units.Get(upgrade.To).Tier <= unit.Tier)
                        errors.Add("unit " + unit.Id + ": upgrade to " + upgrade.To + " does not increase tier");
                    // Upgrade XP is checked even when the target is unknown, so one bad upgrade
                    // can give two messages.
                    if (upgrade.Xp <= 0)
                        errors.Add("unit " + unit.Id + ": upgrade to " + upgrade.To + " needs positive XP");
                }
            }

            // A TABS unit can only back one troop, otherwise translation is
            // ambiguous.
            var tabsOwners = new Dictionary<string, string>(StringComparer.Ordinal);
            // Only units without LooksLike claim a TabsUnitId. The first claimant is kept and each
            // later one is reported against it. Null ids are folded to the empty string, so
            // several units missing an id also collide here, on top of their own missing-id
            // message.
            foreach (var unit in db.Units.Where(x => string.IsNullOrEmpty(x.LooksLike))) {
                if (tabsOwners.TryGetValue(unit.TabsUnitId ?? "", out var other))
                    errors.Add("units " + other + " and " + unit.Id + " share TabsUnitId " + unit.TabsUnitId
                               + "; to reuse a TABS unit, give the new troop \"LooksLike\": \"" + other + "\" instead");
                else tabsOwners[unit.TabsUnitId ?? ""] = unit.Id;
            }

            // Each culture's references must resolve to known units; the hero unit is optional and
            // skipped when empty.
            foreach (var c in db.Cultures) {
                if (!db.Units.Contains(c.BasicTroop))
                    errors.Add("culture " + c.Id + ": unknown basic troop " + c.BasicTroop);
                if (!string.IsNullOrEmpty(c.HeroUnit)
                    && !db.Units.Contains(c.HeroUnit))
                    errors.Add("culture " + c.Id + ": unknown hero unit " + c.HeroUnit);
                // Village and town recruit lists are only checked for existence, unlike lord
                // units, which also need a weight.
                foreach (var w in c.VillageRecruits.Concat(c.TownRecruits))
                    if (!db.Units.Contains(w.Unit))
                        errors.Add("culture " + c.Id + ": unknown recruit " + w.Unit);
                foreach (var w in c.LordUnits) {
                    if (!db.Units.Contains(w.Unit))
                        errors.Add("culture " + c.Id + ": unknown lord unit " + w.Unit);
                    // The check is written as a negation, so any weight that fails the comparison
                    // is reported. That includes zero, negatives and, for a floating weight, NaN.
                    if (!(w.Weight > 0))
                        errors.Add("culture " + c.Id + ": lord unit " + w.Unit + " needs a positive weight");
                }
                // Every culture needs a non-empty symbol, whatever its colour.
                if (string.IsNullOrEmpty(c.Symbol))
                    errors.Add("culture " + c.Id + ": needs a symbol (colour must never be the only cue)");
            }

            // Worlds are validated on their own, whether or not any scenario uses them.
            foreach (var world in db.Worlds.Values)
                ValidateWorld(db, world, errors);

            foreach (var scenario in db.Scenarios) {
                // Without a known world, none of the location-based checks can run, so the
                // scenario stops after this single message.
                if (!db.Worlds.ContainsKey(scenario.World)) {
                    errors.Add("scenario " + scenario.Id + ": unknown world " + scenario.World);
                    continue;
                }
                var world = db.Worlds[scenario.World];
                // These id sets are built per scenario. Clans, kingdoms and locations from other
                // scenarios or worlds never satisfy a reference here.
                var locationIds = new HashSet<string>(world.Locations.Select(l => l.Id), StringComparer.Ordinal);
                var clanIds = new HashSet<string>(scenario.Clans.Select(c => c.Id), StringComparer.Ordinal);
                var kingdomIds = new HashSet<string>(scenario.Kingdoms.Select(k => k.Id), StringComparer.Ordinal);
                // Filled by the clan loop and read by the location loop, mapping each settlement
                // id to its first owning clan.
                var settlementOwner = new Dictionary<string, string>(StringComparer.Ordinal);

                var companionIds = new HashSet<string>(StringComparer.Ordinal);
                // A null companion list is reported and then treated as empty, so the loop below
                // still runs safely.
                if (scenario.Companions == null)
                    errors.Add("scenario " + scenario.Id + ": companions must be a list");
                foreach (var companion in scenario.Companions ?? new List<CompanionDef>()) {
                    if (companion == null) {
                        errors.Add("scenario " + scenario.Id + ": null companion definition");
                        continue;
                    }
                    // An id equal to the bare prefix is rejected by the length test. So
                    // "hero.companion." fails while "hero.companion.scout" passes.
                    if (string.IsNullOrWhiteSpace(companion.Id) ||
                        !companion.Id.StartsWith("hero.companion.", System.StringComparison.Ordinal) ||
                        companion.Id.Length == "hero.companion.".Length)
                        errors.Add("scenario " + scenario.Id + ": companion id " + companion.Id + " must begin with hero.companion. and have a stable name");
                    // HashSet.Add returns false on a repeat, so the second and later uses of an id
                    // are each reported.
                    if (!companionIds.Add(companion.Id))
                        errors.Add("scenario " + scenario.Id + ": duplicate companion id " + companion.Id);
                    if (string.IsNullOrWhiteSpace(companion.Name))
                        errors.Add("scenario " + scenario.Id + ": companion " + companion.Id + " missing name");
                    if (!db.Cultures.Contains(companion.Culture))
                        errors.Add("scenario " + scenario.Id + ": companion " + companion.Id + " unknown culture " + companion.Culture);
                    if (!db.Units.Contains(companion.Unit))
                        errors.Add("scenario " + scenario.Id + ": companion " + companion.Id + " unknown unit " + companion.Unit);
                    // The start settlement must exist in this scenario's world and be a Town. A
                    // castle or village is rejected the same way as an unknown id.
                    var location = world.Locations.FirstOrDefault(l => l.Id == companion.Settlement);
                    if (location == null || location.Type != SettlementType.Town)
                        errors.Add("scenario " + scenario.Id + ": companion " + companion.Id + " must start at a known town");
                    if (companion.HireCost < 0 || companion.DailyWage < 0)
                        errors.Add("scenario " + scenario.Id + ": companion " + companion.Id + " negative hiring fee or wage");
                    // A null skill map is reported in place of iterating it. Otherwise every key
                    // must be in SkillIds.All and every value non-negative.
                    if (companion.Skills == null)
                        errors.Add("scenario " + scenario.Id + ": companion " + companion.Id + " skills must be an object");
                    else foreach (var skill in companion.Skills) {
                        if (!SkillIds.All.Contains(skill.Key))
                            errors.Add("scenario " + scenario.Id + ": companion " + companion.Id + " unknown skill " + skill.Key);
                        if (skill.Value < 0)
                            errors.Add("scenario " + scenario.Id + ": companion " + companion.Id + " negative skill " + skill.Key);
                    }
                }

                // A kingdom's ruler clan must be among this scenario's clans, and its culture must
                // be known.
                foreach (var k in scenario.Kingdoms) {
                    if (!clanIds.Contains(k.RulerClan))
                        errors.Add("scenario " + scenario.Id + ": kingdom " + k.Id + " ruler clan " + k.RulerClan + " missing");
                    if (!db.Cultures.Contains(k.Culture))
                        errors.Add("scenario " + scenario.Id + ": kingdom " + k.Id + " unknown culture " + k.Culture);
                }

                foreach (var clan in scenario.Clans) {
                    // A clan may have no kingdom; only a non-empty kingdom id is checked.
                    if (!string.IsNullOrEmpty(clan.Kingdom) && !kingdomIds.Contains(clan.Kingdom))
                        errors.Add("scenario " + scenario.Id + ": clan " + clan.Id + " unknown kingdom " + clan.Kingdom);
                    if (!db.Cultures.Contains(clan.Culture))
                        errors.Add("scenario " + scenario.Id + ": clan " + clan.Id + " unknown culture " + clan.Culture);
                    foreach (var s in clan.Settlements) {
                        // Unknown settlements are never recorded as owned. For a settlement
                        // claimed twice, the first clan stays the owner and the second is
                        // reported.
                        if (!locationIds.Contains(s)) {
                            errors.Add("scenario " + scenario.Id + ": clan " + clan.Id + " owns unknown settlement " + s);
                        } else if (settlementOwner.TryGetValue(s, out var existingOwner)) {
                            errors.Add("scenario " + scenario.Id + ": settlement " + s + " owned by both " + existingOwner + " and " + clan.Id);
                        } else {
                            settlementOwner[s] = clan.Id;
                        }
                    }
                    foreach (var lord in clan.Lords) {
                        // A lord's own unit is optional, but every troop in its list must resolve.
                        if (!string.IsNullOrEmpty(lord.Unit) && !db.Units.Contains(lord.Unit))
                            errors.Add("scenario " + scenario.Id + ": lord " + lord.Name + " unknown unit " + lord.Unit);
                        foreach (var t in lord.Troops)
                            if (!db.Units.Contains(t.Unit))
                                errors.Add("scenario " + scenario.Id + ": lord " + lord.Name + " unknown troop " + t.Unit);
                    }
                    foreach (var t in clan.BanditTroops)
                        if (!db.Units.Contains(t.Unit))
                            errors.Add("scenario " + scenario.Id + ": bandit clan " + clan.Id + " unknown troop " + t.Unit);
                    // A clan marked as bandit must have at least one troop in its pool.
                    if (clan.IsBandit && clan.BanditTroops.Count == 0)
                        errors.Add("scenario " + scenario.Id + ": bandit clan " + clan.Id + " has no troop pool");
                }

                foreach (var location in world.Locations) {
                    bool ownedByClan = settlementOwner.ContainsKey(location.Id);
                    // Hideouts need no owner, and a village counts as owned when the settlement it
                    // is bound to is owned. For example, a village bound to an owned castle
                    // passes. The same village with no BoundTo, or bound to an unowned town, is
                    // reported.
                    if (location.Type != SettlementType.Hideout && !ownedByClan &&
                        !(location.Type == SettlementType.Village &&
                          !string.IsNullOrEmpty(location.BoundTo) && settlementOwner.ContainsKey(location.BoundTo)))
                        errors.Add("scenario " + scenario.Id + ": settlement " + location.Id + " has no owner clan");
                }
                foreach (var hideout in world.Locations.Where(l => l.Type == SettlementType.Hideout)) {
                    // The hideout's clan only has to exist in the scenario; whether that clan is a
                    // bandit clan is not checked here.
                    if (!clanIds.Contains(hideout.BanditClan))
                        errors.Add("scenario " + scenario.Id + ": hideout " + hideout.Id + " bandit clan " + hideout.BanditClan + " missing");
                }

                foreach (var s in scenario.Stances) {
                    // Each side of a stance may name either a kingdom or a clan, and both sides
                    // must resolve.
                    if (!(kingdomIds.Contains(s.A) || clanIds.Contains(s.A)) ||
                        !(kingdomIds.Contains(s.B) || clanIds.Contains(s.B)))
                        errors.Add("scenario " + scenario.Id + ": stance " + s.A + "/" + s.B + " references unknown faction");
                }
                foreach (var g in scenario.Garrisons) {
                    if (!locationIds.Contains(g.Settlement))
                        errors.Add("scenario " + scenario.Id + ": garrison at unknown settlement " + g.Settlement);
                    foreach (var t in g.Troops)
                        if (!db.Units.Contains(t.Unit))
                            errors.Add("scenario " + scenario.Id + ": garrison troop " + t.Unit + " unknown");
                }

                // A scenario with no player starts is reported; the loop below then simply does
                // nothing.
                if (scenario.PlayerStarts.Count == 0)
                    errors.Add("scenario " + scenario.Id + ": no player starts");
                foreach (var start in scenario.PlayerStarts) {
                    if (!locationIds.Contains(start.StartLocation))
                        errors.Add("scenario " + scenario.Id + ": start " + start.Id + " unknown location " + start.StartLocation);
                    if (!db.Cultures.Contains(start.Culture))
                        errors.Add("scenario " + scenario.Id + ": start " + start.Id + " unknown culture " + start.Culture);
                    if (!string.IsNullOrEmpty(start.Kingdom) && !kingdomIds.Contains(start.Kingdom))
                        errors.Add("scenario " + scenario.Id + ": start " + start.Id + " unknown kingdom " + start.Kingdom);
                    if (!string.IsNullOrEmpty(start.HeroUnit) && !db.Units.Contains(start.HeroUnit))
                        errors.Add("scenario " + scenario.Id + ": start " + start.Id + " unknown hero unit " + start.HeroUnit);
                    foreach (var t in start.Troops)
                        if (!db.Units.Contains(t.Unit))
                            errors.Add("scenario " + scenario.Id + ": start " + start.Id + " unknown troop " + t.Unit);
                    // Commander starts need owned settlements and at least one garrison with a
                    // positive total troop count. Every garrison must also sit in one of the
                    // start's own owned settlements.
                    if (start.Kind == StartKind.Commander) {
                        if (start.OwnedSettlements.Count == 0)
                            errors.Add("scenario " + scenario.Id + ": commander start " + start.Id + " needs owned settlements");
                        foreach (var s in start.OwnedSettlements)
                            if (!locationIds.Contains(s))
                                errors.Add("scenario " + scenario.Id + ": start " + start.Id + " owns unknown settlement " + s);
                        // A commander needs troops to command; a startup error
                        // here is far better than an empty, unguarded start.
                        if (!start.Garrisons.Any(g => g.Troops.Sum(t => t.Count) > 0))
                            errors.Add("scenario " + scenario.Id + ": commander start " + start.Id + " needs an actual garrison");
                        foreach (var g in start.Garrisons) {
                            // A garrison at a settlement the start does not list as owned is
                            // reported, even if that settlement exists in the world.
                            if (!start.OwnedSettlements.Contains(g.Settlement))
                                errors.Add("scenario " + scenario.Id + ": start " + start.Id + " garrisons unowned " + g.Settlement);
                            foreach (var t in g.Troops)
                                if (!db.Units.Contains(t.Unit))
                                    errors.Add("scenario " + scenario.Id + ": start " + start.Id + " unknown garrison troop " + t.Unit);
                        }
                    }
                }
            }

            foreach (var map in db.BattleMaps) {
                if (map.TabsMapMatch.Count == 0)
                    errors.Add("battle map " + map.Id + ": needs at least one TabsMapMatch fragment");
                // A map with its own prefab can't list Siege among its encounter kinds.
                if (!string.IsNullOrEmpty(map.Prefab) && map.EncounterKinds.Contains(EncounterKind.Siege))
                    errors.Add("battle map " + map.Id + ": a mod's own battle scene can't be used for sieges");
                if (map.EncounterKinds.Count == 0)
                    errors.Add("battle map " + map.Id + ": needs encounter kinds");
                // Ten is the smallest accepted MaxActiveUnits, so a value of 9 is rejected.
                if (map.MaxActiveUnits < 10)
                    errors.Add("battle map " + map.Id + ": MaxActiveUnits too small");
            }
            // At least one map must accept FieldBattle, and an empty map list fails this check
            // too.
            if (!db.BattleMaps.Any(m => m.EncounterKinds.Contains(EncounterKind.FieldBattle)))
                errors.Add("battle maps: at least one map must support FieldBattle (fallback)");

            return errors;
        }

        private static void ValidateWorld(ContentDatabase db, WorldDef w, List<string> errors) {
            // Returns early because the expected width comes from the first row, and every later
            // grid check depends on it.
            if (w.Rows.Count == 0) { errors.Add("world " + w.Id + ": no terrain rows"); return; }
            int width = w.Rows[0].Length;

            var byChar = new Dictionary<char, TerrainDef>();
            foreach (var terrain in w.Terrain) {
                // Symbols must be exactly one character so they can be indexed by char. Longer or
                // empty symbols are reported and never enter the lookup.
                if (terrain.Symbol.Length != 1)
                    errors.Add("world " + w.Id + ": terrain symbol '" + terrain.Symbol + "' must be one character");
                else {
                    if (byChar.ContainsKey(terrain.Symbol[0]))
                        errors.Add("world " + w.Id + ": duplicate terrain symbol '" + terrain.Symbol + "'");
                    // On a duplicate symbol the later terrain replaces the earlier one, so later
                    // lookups use the last definition.
                    byChar[terrain.Symbol[0]] = terrain;
                    // Impassable terrain may have any speed; only passable terrain needs a
                    // positive one.
                    if (terrain.Passable && terrain.Speed <= 0)
                        errors.Add("world " + w.Id + ": passable terrain '" + terrain.Symbol + "' needs positive speed");
                }
            }

            for (int row = 0; row < w.Rows.Count; row++) {
                // A row of the wrong length is reported but still scanned for unknown symbols.
                if (w.Rows[row].Length != width)
                    errors.Add(string.Format("world {0}: row {1} has length {2}, expected {3}", w.Id, row, w.Rows[row].Length, width));
                var text = w.Rows[row];
                foreach (var ch in text) {
                    if (!byChar.ContainsKey(ch)) {
                        errors.Add(string.Format("world {0}: row {1} uses unknown terrain symbol '{2}'", w.Id, row, ch));
                        // Stops at the first unknown symbol, so each row reports at most one such
                        // error.
                        break;
                    }
                }
            }

            var locationIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var l in w.Locations) {
                if (!locationIds.Add(l.Id)) errors.Add("world " + w.Id + ": duplicate location id " + l.Id);
                // Positions map to grid cells by dividing by CellSize and flooring. With CellSize
                // 100, X 250 lands in column 2. Floor turns a fractional negative quotient such as
                // -0.1 into -1, which is then reported as outside rather than landing in cell 0.
                int cx = (int)System.Math.Floor(l.X / w.CellSize);
                int cy = (int)System.Math.Floor(l.Y / w.CellSize);
                // Also checks the actual row length, since short rows were only reported above and
                // still reach this point.
                if (cy < 0 || cy >= w.Rows.Count || cx < 0 || cx >= width || cx >= w.Rows[cy].Length)
                    errors.Add("world " + w.Id + ": location " + l.Id + " outside map");
                else {
                    char ch = w.Rows[cy][cx];
                    // An unknown symbol was already reported during the row scan, so only known
                    // impassable terrain adds an error here.
                    if (byChar.TryGetValue(ch, out var terrain) && !terrain.Passable)
                        errors.Add(string.Format("world {0}: location {1} sits on impassable terrain '{2}'", w.Id, l.Id, ch));
                    // Hideouts are exempt from the culture check. Only locations inside the map
                    // reach it, so one that is outside the map gets no culture message.
                    if (!db.Cultures.Contains(l.Culture) && l.Type != SettlementType.Hideout)
                        errors.Add("world " + w.Id + ": location " + l.Id + " unknown culture " + l.Culture);
                }
            }
            // Each village must be bound to a town or castle in the same world, and any product it
            // names must resolve through VillageProducts.
            foreach (var village in w.Locations.Where(l => l.Type == SettlementType.Village)) {
                var host = w.Locations.FirstOrDefault(l => l.Id == village.BoundTo);
                if (host == null || (host.Type != SettlementType.Town && host.Type != SettlementType.Castle))
                    errors.Add("world " + w.Id + ": village " + village.Id + " must be bound to a town or castle");
                if (!string.IsNullOrEmpty(village.Product)
                    && VillageProducts.Get(village.Product) == null)
                    errors.Add("world " + w.Id + ": village " + village.Id + " has unknown product "
                               + village.Product);
            }
            foreach (var location in w.Locations) {
                // A product is allowed only on villages.
                if (location.Type != SettlementType.Village && !string.IsNullOrEmpty(location.Product))
                    errors.Add("world " + w.Id + ": location " + location.Id + " is not a village but has a product");
                // Wall level must be between 0 and 3, and any level above 0 is allowed only on
                // towns and castles.
                if (location.WallLevel < 0 || location.WallLevel > 3 ||
                    (location.WallLevel > 0 && location.Type != SettlementType.Town &&
                     location.Type != SettlementType.Castle))
                    errors.Add("world " + w.Id + ": location " + location.Id + " has an invalid wall level");
            }
        }
    }
}
