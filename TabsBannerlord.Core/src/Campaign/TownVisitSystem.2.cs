/*
 * Decides whether the player may walk around the town or castle they are staying in and, if so,
 * builds a battle plan that stages the visit as a one-sided battle on the siege map.
 * TownVisitReason gates PrepareTownVisit. PrepareTownVisit places the hero as combatant 1, then a
 * crowd from TownVisitPeople plus present nobles and companions, then one hidden defender. Crowd
 * picks are seeded from the settlement id, so a settlement gets the same crowd for the same
 * content as long as the order of random draws is unchanged. WalksTheStreets and InPerson decide
 * which unit bodies may appear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    sealed class TownVisitSystem
    {
        readonly Campaign C;
        internal TownVisitSystem(Campaign host) { C = host; }
        ContentDatabase Content => C.Content;
        static HashSet<string> OddGuards => Campaign.OddGuards;
        CampaignRules Rules => C.Rules;
        CampaignState State => C.State;
        static (string, int)[] TownCivilians => Campaign.TownCivilians;
        /// <summary>
        /// Returns an empty string when a visit is allowed, otherwise the message of the first
        /// failing check in this order; PrepareTownVisit proceeds only on the empty result.
        /// </summary>
        public string TownVisitReason()
        {
            var p = State.PlayerParty;
            if (p == null || p.State != PartyState.InSettlement)
                return "You're not staying in a town or castle.";
            var s = State.Settlements.Get(p.CurrentSettlementId);
            if (s == null || (s.Type != SettlementType.Town && s.Type != SettlementType.Castle))
                return "Only towns and castles can be walked round.";
            if (!string.IsNullOrEmpty(State.Player.PendingEncounterId)
                || State.Player.Activity == PlayerActivity.InBattle
                || State.Player.Activity == PlayerActivity.InEncounter)
                return "Resolve your current encounter first.";
            if (C.IsSettlementBesieged(s)) return s.Name + " is under siege.";
            if (C.PlayerTournament?.Run?.AttemptId.Length > 0)
                return "Your tournament match is under way.";
            var h = State.PlayerHero;
            if (h == null || h.State != HeroState.Alive) return "Your character is not here.";
            var hu = C.UnitDef(h.UnitId);
            if (hu == null || string.IsNullOrEmpty(hu.TabsUnitId)) return "Your character has no TABS body.";
            // The hero must take one slot with workload at most 2.0, the same limits
            // WalksTheStreets uses, though being mounted is not checked here.
            if (hu.Slots != 1 || hu.Workload > 2.0) return "You're too big to walk the streets.";
            var map = Content.BattleMaps.Get("map.bannerlord_siege_v1");
            if (map == null || !map.TabsMapMatch.Contains("00_simulation_day"))
                return "The battle map the town is built on is unavailable.";
            return "";
        }
        public BattlePlan PrepareTownVisit()
        {
            // Running the gate first means the settlement, hero, unit and map lookups below have
            // already been found non-null.
            var why = TownVisitReason();
            if (why.Length > 0) throw new InvalidOperationException(why);
            var s = State.Settlements.Get(State.PlayerParty.CurrentSettlementId);
            var h = State.PlayerHero;
            var hu = C.UnitDef(h.UnitId);
            var map = Content.BattleMaps.Get("map.bannerlord_siege_v1");
            // The id joins the settlement id and the clock minute, so two visits to one settlement
            // in the same minute get the same id.
            var enc = new Encounter
            {
                Id = "visit." + s.Id + "." + State.Clock.Minute.ToString(CultureInfo.InvariantCulture),
                CreatedAtMinute = State.Clock.Minute,
                Kind = EncounterKind.TownVisit,
                Biome = "town",
                PlayerInvolved = true,
                PlayerSide = BattleSide.Attacker,
                AttemptCounter = 1,
                ExpectedRevision = State.Revision,
                BattleMapId = map.Id,
                Phase = EncounterPhase.Preparing
            };
            enc.CurrentAttemptId = enc.Id + "#1";
            var manifest = new BattleManifest { EncounterId = enc.Id, AttemptId = enc.CurrentAttemptId };
            manifest.Combatants.Add(new Combatant
            {
                Id = 1, Side = BattleSide.Attacker, PartyId = State.PlayerPartyId,
                UnitId = h.UnitId, HeroId = h.Id, Loadout = Campaign.CopyHeroLoadout(h.Loadout),
                EquipmentStats = h.Loadout != null ? C.HeroEquipmentStats(h) : null,
                Role = hu.Role, Tier = hu.Tier, Slots = 1, Workload = hu.Workload, Group = "visit.hero"
            });
            var crowd = TownVisitPeople(s, hu);
            var local = TownVisitLocal(s, hu);
            var staying = C.NoblesHere();
            var holder = KeepHolderHere(s, staying);
            // Takes up to six nobles, with the keep holder moved to the front so it gets the
            // visit.lord group; anyone whose unit fails InPerson appears as the culture's basic
            // troop.
            foreach (var n in (holder != null ? new[] { holder }.Concat(staying.Where(x => x != holder)) : (IEnumerable<Hero>)staying).Take(6))
                crowd.Add((TownVisitRoles.Named(n == holder ? "visit.lord" : "visit.noble", n.Id), InPerson(C.UnitDef(n.UnitId)) ? C.UnitDef(n.UnitId) : local));
            foreach (var c in C.AvailableCompanions().Take(3))
                crowd.Add((TownVisitRoles.Named("visit.companion", c.Id), InPerson(C.UnitDef(c.UnitId)) ? C.UnitDef(c.UnitId) : local));
            // Ids continue from the current count, running 2, 3 and so on after the hero; workload
            // is capped at 2.0, which also trims mounted nobles that InPerson admits up to 3.0.
            foreach (var (group, u) in crowd)
                manifest.Combatants.Add(new Combatant
                {
                    Id = manifest.Combatants.Count + 1, Side = BattleSide.Attacker, PartyId = "",
                    UnitId = u.Id, HeroId = "", Role = u.Role, Tier = u.Tier, Slots = 1,
                    Workload = Math.Min(u.Workload, 2.0), Group = group
                });
            // For a town with no nobles or companions, 53 people plus the hero give crowdEnd 54,
            // so the hidden defender gets id 55 and the budget is 55; a castle has 29 people,
            // giving 30 and 31.
            int crowdEnd = manifest.Combatants.Count;
            // The hidden defender is the culture's basic troop, or the hero's own unit when that
            // troop cannot walk the streets.
            var hidden = TownVisitLocal(s, hu);
            manifest.Combatants.Add(new Combatant
            {
                Id = crowdEnd + 1, Side = BattleSide.Defender, PartyId = "",
                UnitId = hidden.Id, HeroId = "", Role = hidden.Role, Tier = hidden.Tier,
                Slots = 1, Workload = hidden.Workload, Group = "visit.hidden"
            });
            // The allowances match exactly the combatants on each side, so every attacker starts
            // deployed and the hidden defender is the only enemy.
            manifest.AttackerAllowance = crowdEnd;
            manifest.DefenderAllowance = 1;
            manifest.Budget = crowdEnd + 1;
            enc.Manifest = manifest;
            return new BattlePlan
            {
                Encounter = enc, Manifest = manifest, Budget = crowdEnd + 1,
                PlayerSide = BattleSide.Attacker, PlayerSideAllowance = crowdEnd,
                EnemySideAllowance = 1, Map = map, MapIsStandIn = false,
                Config = ReinforcementConfig.FromRules(Rules, crowdEnd + 1),
                SuggestedInitial = manifest.Combatants.Where(c => c.Side == BattleSide.Attacker).Select(c => c.Id).ToList(),
                EnemyInitial = new List<int> { crowdEnd + 1 }
            };
        }
        /// <summary>
        /// Prefers the owning clan's leader, then any other staying member of that clan; returns
        /// null when there is no owner clan or none of its members is present.
        /// </summary>
        public Hero KeepHolderHere(Settlement s, IList<Hero> staying)
        {
            if (s == null || staying == null) return null;
            var owner = State.Clans.Get(s.OwnerClanId);
            if (owner == null) return null;
            return staying.FirstOrDefault(h => h.Id == owner.LeaderHeroId)
                ?? staying.FirstOrDefault(h => h.ClanId == owner.Id);
        }
        internal static bool WalksTheStreets(UnitDef u) =>
            u != null && !string.IsNullOrEmpty(u.TabsUnitId) && u.Slots == 1
            && u.Workload <= 2.0 && !u.Mounted;
        /// <summary>
        /// Besides street walkers, admits single-slot mounted units up to workload 3.0; only named
        /// nobles and companions are tested this way.
        /// </summary>
        internal static bool InPerson(UnitDef u) =>
            WalksTheStreets(u)
            || u != null && u.Mounted && !string.IsNullOrEmpty(u.TabsUnitId)
               && u.Slots == 1 && u.Workload <= 3.0;
        internal List<(string group, UnitDef unit)> TownVisitPeople(Settlement s, UnitDef heroUnit)
        {
            var civilians = TownCivilians.Where(c => WalksTheStreets(C.UnitDef(c.Item1))).ToList();
            var random = new Random(TownVisitSeed(s.Id));
            UnitDef civilian() {
                if (civilians.Count == 0) return null;
                // Weighted pick using Item2 as weight: with weights 3 and 1 the draw is 0 to 3,
                // values 0 to 2 return the first id and 3 the second.
                int draw = random.Next(civilians.Sum(c => c.Item2));
                foreach (var (id, w) in civilians) {
                    if (draw < w) return C.UnitDef(id);
                    draw -= w;
                }
                return C.UnitDef(civilians[0].Item1);
            }
            // Sorting by tier and then ordinal id keeps the FirstOrDefault and LastOrDefault picks
            // below the same across runs.
            var troops = Content.Units
                .Where(u => u.Culture == s.CultureId && WalksTheStreets(u)
                    && (u.Role == TroopRole.Infantry || u.Role == TroopRole.Ranged || u.Role == TroopRole.Support))
                .OrderBy(u => u.Tier).ThenBy(u => u.Id, StringComparer.Ordinal).ToList();
            var fighters = troops.Where(u => u.Role == TroopRole.Infantry && !OddGuards.Contains(u.Id)).ToList();
            // Guard is the highest fighter of tier 2 to 4, else the highest of tier 4 or below,
            // else a walkable knight or squire, else the hero's own unit.
            var guard = fighters.LastOrDefault(u => u.Tier >= 2 && u.Tier <= 4)
                ?? fighters.LastOrDefault(u => u.Tier <= 4)
                ?? new[] { "medieval.knight", "medieval.squire" }.Select(C.UnitDef).FirstOrDefault(WalksTheStreets)
                ?? heroUnit;
            // Keep guard is the highest fighter of tier 3 or more, or the plain guard.
            var keepGuard = fighters.LastOrDefault(u => u.Tier >= 3) ?? guard;
            // Recruit is the culture's basic troop if it walks, else the lowest fighter, else the
            // guard.
            var recruit = TownVisitLocal(s, null) ?? fighters.FirstOrDefault() ?? guard;
            UnitDef FirstWalker(params string[] ids) =>
                ids.Select(C.UnitDef).FirstOrDefault(WalksTheStreets);
            var soldiers = troops.Where(u => u.Tier <= 3).ToList();
            // Keeps soldiers non-empty so the random index below always has a unit to land on.
            if (soldiers.Count == 0) soldiers.Add(recruit);
            var people = new List<(string, UnitDef)>();
            bool castle = s.Type == SettlementType.Castle;
            // Any pick that yields null is replaced by the recruit.
            void Add(string role, int count, Func<UnitDef> pick) {
                for (int i = 0; i < count; i++) people.Add((role, pick() ?? recruit));
            }
            Add("visit.guard", 6, () => guard);
            Add("visit.keepguard", 4, () => keepGuard);
            Add("visit.steward", 1, () => FirstWalker("renaissance.painter", "medieval.healer", "dynasty.monk", "medieval.peasant"));
            // For merchants, civilian() is evaluated as an argument before OrFallback runs, so
            // each merchant consumes its draws even when the chosen id walks; reordering these
            // calls shifts every later pick for the settlement.
            if (castle)
                Add("visit.drill", 4, () => recruit);
            else
                Add("visit.merchant", 8, () => OrFallback(FirstWalker(new[] { "farmer.potionseller", "farmer.farmer", "medieval.peasant", "renaissance.painter" }[random.Next(4)]), civilian()));
            Add("visit.worker", 1, () => FirstWalker("wildwest.miner", "farmer.farmer", "medieval.peasant"));
            Add("visit.priest", 1, () => FirstWalker("medieval.healer", "dynasty.monk", "medieval.peasant"));
            if (!castle) Add("visit.bard", 1, () => FirstWalker("medieval.bard", "medieval.peasant"));
            // Towns add 26 folk, each a soldier with chance 0.25; castles add 12 with chance 0.5.
            Add("visit.folk", castle ? 12 : 26, () => random.NextDouble() < (castle ? 0.5 : 0.25) ? soldiers[random.Next(soldiers.Count)] : OrFallback(civilian(), soldiers[random.Next(soldiers.Count)]));
            if (!castle) Add("visit.child", 5, () => FirstWalker("farmer.halfling") ?? civilian());
            return people;
        }
        /// <summary>
        /// Polynomial string hash: "ab" gives 23 × 37 + 97 = 948, then 948 × 37 + 98 = 35174.
        /// </summary>
        internal static int TownVisitSeed(string id)
        {
            int h = 23;
            foreach (char c in id ?? "") h = unchecked(h * 37 + c);
            // Clearing the sign bit keeps the seed non-negative after overflow.
            return h & 0x7fffffff;
        }
        /// <summary>
        /// Returns the culture's basic troop when it can walk the streets, otherwise the given
        /// fallback, which may be null.
        /// </summary>
        internal UnitDef TownVisitLocal(Settlement s, UnitDef fallback)
        {
            var local = Content.Cultures.Contains(s.CultureId ?? "") ? Content.Culture(s.CultureId) : null;
            var u = local == null ? null : C.UnitDef(local.BasicTroop);
            return WalksTheStreets(u) ? u : fallback;
        }
        internal static UnitDef OrFallback(UnitDef unit, UnitDef fallback) => unit ?? fallback;
    }
}
