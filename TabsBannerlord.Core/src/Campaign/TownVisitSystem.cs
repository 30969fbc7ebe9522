/*
 * Builds a walk through the player's current town or castle as a battle plan on the siege map.
 * TownVisitReason decides whether a visit may start, and PrepareTownVisit runs the same check,
 * throwing if it fails, before it fills the manifest. The hero comes first, then the crowd from
 * TownVisitPeople, then up to six nobles and three companions as attackers, with one local as the
 * lone defender. TownVisitPeople draws from a Random seeded by TownVisitSeed, so the same
 * settlement yields the same crowd as long as the draws happen in the same order.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign;

// Walking the streets of a town or castle. The visit is built as a battle plan on the siege map: the
// player's hero and the settlement's people on one side, a single hidden local on the other.
//
// This extracted class depends on the host for its shared machinery; the host's members are reached
// through the host reference.
internal sealed class TownVisitSystem
{
    /// <summary>
    /// Every piece of state, content and rules, and every shared helper, is reached through this
    /// host.
    /// </summary>
    private readonly Campaign C;
    internal TownVisitSystem(Campaign host) => C = host;

    private ContentDatabase Content => C.Content;
    private static HashSet<string> OddGuards => Campaign.OddGuards;
    private CampaignRules Rules => C.Rules;
    private CampaignState State => C.State;
    private static (string Unit, int Count)[] TownCivilians => Campaign.TownCivilians;
    // Why you can't walk the streets where you are, or "" if you can. PrepareTownVisit asks the same
    // question before it builds anything.
    public string TownVisitReason()
    {
        Party party = State.PlayerParty;
        if (party == null || party.State != PartyState.InSettlement) return "You're not staying in a town or castle.";
        Settlement s = State.Settlements.Get(party.CurrentSettlementId);
        if (s == null || (s.Type != SettlementType.Town && s.Type != SettlementType.Castle))
            return "Only towns and castles can be walked round.";
        if (!string.IsNullOrEmpty(State.Player.PendingEncounterId)
            || State.Player.Activity == PlayerActivity.InBattle
            || State.Player.Activity == PlayerActivity.InEncounter)
            return "Resolve your current encounter first.";
        if (C.IsSettlementBesieged(s)) return s.Name + " is under siege.";
        // If the tournament or its run is null, the comparison is against a null int and yields
        // false, so only a run with a non-empty attempt id blocks the visit.
        if (C.PlayerTournament?.Run?.AttemptId.Length > 0) return "Your tournament match is under way.";
        Hero h = State.PlayerHero;
        if (h == null || h.State != HeroState.Active) return "Your character is not here.";
        UnitDef hu = C.UnitDef(h.UnitId);
        if (hu == null || string.IsNullOrEmpty(hu.TabsUnitId))
            return "Your character has no TABS body.";
        // Unlike WalksTheStreets, this check does not reject a mounted hero.
        if (hu.Slots != 1 || hu.Workload > 2) return "You're too big to walk the streets.";
        BattleMapDef bm = Content.BattleMaps.Get("map.bannerlord_siege_v1");
        if (bm == null || !bm.TabsMapMatch.Contains("00_simulation_day"))
            return "The battle map the town is built on is unavailable.";
        return "";
    }

    // Prepares the match. The hero comes first, then the town's people, the nobles staying here (the
    // keep's holder first) and the available companions, all on the attacking side; one local stands
    // alone on the defending side.
    public BattlePlan PrepareTownVisit()
    {
        // After this guard the settlement, hero, hero unit and map are known to be non-null, so
        // the lookups below are not checked again.
        string blockedBy = TownVisitReason();
        if (blockedBy.Length > 0) throw new System.InvalidOperationException(blockedBy);
        Settlement s = State.Settlements.Get(State.PlayerParty.CurrentSettlementId);
        Hero h = State.PlayerHero;
        UnitDef heroUnit = C.UnitDef(h.UnitId);
        BattleMapDef map = Content.BattleMaps.Get("map.bannerlord_siege_v1");

        // For example, settlement "town.x" at minute 1440 gives "visit.town.x.1440", and the first
        // attempt becomes "visit.town.x.1440#1".
        Encounter enc = new()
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
            Phase = EncounterPhase.Preparing,
        };
        enc.CurrentAttemptId = enc.Id + "#1";
        BattleManifest m = new() { EncounterId = enc.Id, AttemptId = enc.CurrentAttemptId };
        // The hero is always combatant 1 and the only one with a party and hero id; equipment
        // stats are computed only when a loadout exists.
        m.Combatants.Add(new Combatant
        {
            Id = 1,
            Side = BattleSide.Attacker,
            PartyId = State.PlayerPartyId,
            UnitId = h.UnitId,
            HeroId = h.Id,
            Loadout = Campaign.CopyHeroLoadout(h.Loadout),
            EquipmentStats = h.Loadout != null ? C.HeroEquipmentStats(h, null) : null,
            Role = heroUnit.Role,
            Tier = heroUnit.Tier,
            Slots = 1,
            Workload = heroUnit.Workload,
            Group = "visit.hero",
        });
        List<(string Role, UnitDef Unit)> people = TownVisitPeople(s, heroUnit);
        // Falls back to the hero's unit, so it is never null; it stands in for any noble or
        // companion whose own unit fails InPerson.
        UnitDef local = TownVisitLocal(s, heroUnit);
        List<Hero> staying = C.NoblesHere();
        Hero holder = KeepHolderHere(s, staying);
        // The holder goes first and is not repeated, and the cap of six includes them; with no
        // holder, the first six staying nobles are taken.
        List<Hero> nobles = (holder != null ? new[] { holder }.Concat(staying.Where(o => !ReferenceEquals(o, holder))) : staying).Take(6).ToList();
        foreach (Hero noble in nobles)
            people.Add((TownVisitRoles.Named(ReferenceEquals(noble, holder) ? "visit.lord" : "visit.noble", noble.Id), InPerson(C.UnitDef(noble.UnitId)) ? C.UnitDef(noble.UnitId) : local));
        foreach (Hero ally in C.AvailableCompanions().Take(3))
            people.Add((TownVisitRoles.Named("visit.companion", ally.Id), InPerson(C.UnitDef(ally.UnitId)) ? C.UnitDef(ally.UnitId) : local));

        // Ids continue from the current count, so they run 2, 3, … in list order. Nobles and
        // companions carry no hero id, only a role name built from their id, and workload is
        // capped at 2 even for a mounted unit of workload 3.
        foreach ((string role, UnitDef unit) in people)
            m.Combatants.Add(new Combatant
            {
                Id = m.Combatants.Count + 1,
                Side = BattleSide.Attacker,
                PartyId = "",
                UnitId = unit.Id,
                HeroId = "",
                Role = unit.Role,
                Tier = unit.Tier,
                Slots = 1,
                Workload = System.Math.Min(unit.Workload, 2),
                Group = role,
            });
        // Counts the hero plus everyone added above. A castle with no nobles or companions has 1 +
        // 29 = 30, so the hidden local gets id 31; for a town it is 1 + 53 = 54, and the hidden
        // local gets 55.
        int playerSideCount = m.Combatants.Count;
        UnitDef hidden = TownVisitLocal(s, heroUnit);
        m.Combatants.Add(new Combatant
        {
            Id = playerSideCount + 1,
            Side = BattleSide.Defender,
            PartyId = "",
            UnitId = hidden.Id,
            HeroId = "",
            Role = hidden.Role,
            Tier = hidden.Tier,
            Slots = 1,
            Workload = hidden.Workload,
            Group = "visit.hidden",
        });
        // The allowances match the manifest exactly: every attacker plus the single defender, with
        // the budget as their sum.
        m.AttackerAllowance = playerSideCount;
        m.DefenderAllowance = 1;
        m.Budget = playerSideCount + 1;
        enc.Manifest = m;

        // All attackers start on the field, and the enemy's only starter is the hidden local,
        // whose id is one past the player side.
        return new BattlePlan
        {
            Encounter = enc,
            Manifest = m,
            Budget = playerSideCount + 1,
            PlayerSide = BattleSide.Attacker,
            PlayerSideAllowance = playerSideCount,
            EnemySideAllowance = 1,
            Map = map,
            MapIsStandIn = false,
            Config = ReinforcementConfig.FromRules(Rules, playerSideCount + 1),
            SuggestedInitial = m.Combatants.Where(c => c.Side == BattleSide.Attacker).Select(c => c.Id).ToList(),
            EnemyInitial = new List<int> { playerSideCount + 1 },
        };
    }
    // The owning clan's leader if staying here, otherwise any member of the owning clan who is.
    public Hero KeepHolderHere(Settlement s, System.Collections.Generic.IList<Hero> staying)
    {
        if (s == null || staying == null) return null;
        Clan owner = State.Clans.Get(s.OwnerClanId);
        if (owner == null) return null;
        // The clan leader is preferred; otherwise the first clan member in the order of the
        // staying list is chosen.
        return staying.FirstOrDefault(h => h.Id == owner.LeaderHeroId) ?? staying.FirstOrDefault(h => h.ClanId == owner.Id);
    }
    // A body walks the streets when it is a single, light, unmounted TABS unit.
    internal static bool WalksTheStreets(UnitDef u) => u != null && !string.IsNullOrEmpty(u.TabsUnitId)
        && u.Slots == 1 && u.Workload <= 2 && !u.Mounted;
    // A named person may also appear on a mount, as long as it stays a single, fairly light unit.
    internal static bool InPerson(UnitDef u) => WalksTheStreets(u)
        || (u != null && u.Mounted && !string.IsNullOrEmpty(u.TabsUnitId) && u.Slots == 1 && u.Workload <= 3);
    // Every townsperson is one combatant with his own body, picked with a seed fixed per settlement.
    // Where another culture has a share in the settlement, some guards and soldiers come from it.
    internal List<(string Role, UnitDef Unit)> TownVisitPeople(Settlement s, UnitDef heroUnit)
    {
        // Every draw below comes from this one generator, so reordering the Add calls or changing
        // which calls consume a draw changes the crowd.
        System.Random random = new(TownVisitSeed(s.Id));
        List<(string Unit, int Count)> civilians = TownCivilians.Where(c => TownVisitSystem.WalksTheStreets(C.UnitDef(c.Unit))).ToList();
        UnitDef PickCivilian()
        {
            if (civilians.Count == 0) return null;
            // Weighted by count: with weights a=3 and b=1, Next(4) returns 0–3, so 0–2 gives a and
            // 3 gives b.
            int pick = random.Next(civilians.Sum(c => c.Count));
            foreach ((string unit, int count) in civilians)
            {
                if (pick < count) return C.UnitDef(unit);
                pick -= count;
            }
            return C.UnitDef(civilians[0].Unit);
        }
        // Bodies by role are filtered from the whole content database rather than named one by one.
        List<UnitDef> Bodies(string cultureId) => C.Content.Units.Where(u => u.Culture == cultureId && TownVisitSystem.WalksTheStreets(u) && (u.Role == TroopRole.Infantry || u.Role == TroopRole.Ranged || u.Role == TroopRole.Support))
            .OrderBy(u => u.Tier).ThenBy(u => u.Id, System.StringComparer.Ordinal).ToList();
        // Returns the first listed id whose unit walks the streets, or null, which callers then
        // replace.
        UnitDef PickGuard(string[] ids) => ids.Select(C.UnitDef).FirstOrDefault(TownVisitSystem.WalksTheStreets);
        List<UnitDef> bodies = Bodies(s.CultureId);
        List<UnitDef> infantry = bodies.Where(u => u.Role == TroopRole.Infantry && !OddGuards.Contains(u.Id)).ToList();
        // Bodies is sorted by tier, so LastOrDefault takes the highest tier from 2 to 4. After
        // that it tries any tier up to 4, then the named fallbacks, and finally the hero's own
        // unit, so guard is never null.
        UnitDef guard = infantry.LastOrDefault(u => u.Tier >= 2 && u.Tier <= 4)
            ?? infantry.LastOrDefault(u => u.Tier <= 4) ?? PickGuard(new[] { "medieval.knight", "medieval.squire" }) ?? heroUnit;
        // Because guard is never null, recruit is never null either, and it serves as the last
        // resort for every role.
        UnitDef recruit = TownVisitLocal(s, null) ?? infantry.FirstOrDefault() ?? guard;
        List<UnitDef> soldiers = bodies.Where(u => u.Tier <= 3).ToList();
        // Keeps the list non-empty so that indexing in PickSoldier always lands on an entry.
        if (soldiers.Count == 0) soldiers.Add(recruit);
        double share = C.MixedCultureShare(s, out CultureDef mixedCulture);
        List<UnitDef> mixedBodies = share > 0 ? Bodies(mixedCulture.Id) : new List<UnitDef>();
        List<UnitDef> mixedInfantry = mixedBodies.Where(u => u.Role == TroopRole.Infantry && !OddGuards.Contains(u.Id)).ToList();
        UnitDef mixedGuard = mixedInfantry.LastOrDefault(u => u.Tier >= 2 && u.Tier <= 4)
            ?? mixedInfantry.LastOrDefault(u => u.Tier <= 4);
        UnitDef mixedBasic = C.UnitDef(mixedCulture?.BasicTroop ?? "");
        UnitDef mixedRecruit = WalksTheStreets(mixedBasic) ? mixedBasic : mixedInfantry.FirstOrDefault();
        List<UnitDef> mixedSoldiers = mixedBodies.Where(u => u.Tier <= 3).ToList();
        // With no mixed bodies, the share is zeroed, and every later mixed-culture draw is
        // skipped.
        if (mixedBodies.Count == 0) share = 0;
        // With share 0.3, a draw below 0.3 brings the other culture's body. No draw is consumed
        // when the share is 0 or nothing was brought.
        UnitDef OwnPick(UnitDef own, UnitDef brought) => share <= 0 || brought == null || random.NextDouble() >= share ? own : brought;
        UnitDef PickSoldier() => share > 0 && mixedSoldiers.Count > 0 && random.NextDouble() < share
            ? mixedSoldiers[random.Next(mixedSoldiers.Count)]
            : soldiers[random.Next(soldiers.Count)];
        List<(string Role, UnitDef Unit)> people = new();
        bool castle = s.Type == SettlementType.Castle;
        // A null pick becomes recruit, so each role gets exactly its count.
        void Add(string role, int count, System.Func<UnitDef> pick)
        {
            for (int i = 0; i < count; i++)
                people.Add((role, pick() ?? recruit));
        }
        Add("visit.guard", 6, () => OwnPick(guard, mixedGuard));
        // The highest-tier infantry of tier 3 or more, which falls back to the street guard.
        UnitDef keepGuard = infantry.LastOrDefault(u => u.Tier >= 3) ?? guard;
        UnitDef mixedKeepGuard = mixedInfantry.LastOrDefault(u => u.Tier >= 3) ?? mixedGuard;
        Add("visit.keepguard", 4, () => OwnPick(keepGuard, mixedKeepGuard));
        Add("visit.steward", 1, () => PickGuard(new[] { "renaissance.painter", "medieval.healer", "dynasty.monk", "medieval.peasant" }));
        // Castles drill recruits in the yard; towns have merchants instead.
        if (castle) Add("visit.drill", 4, () => OwnPick(recruit, mixedRecruit));
        else Add("visit.merchant", 8, () => TownVisitSystem.OrFallback(PickGuard(new[] { new[] { "farmer.potionseller", "farmer.farmer", "medieval.peasant", "renaissance.painter" }[random.Next(4)] }), PickCivilian()));
        Add("visit.worker", 1, () => PickGuard(new[] { "wildwest.miner", "farmer.farmer", "medieval.peasant" }));
        Add("visit.priest", 1, () => PickGuard(new[] { "medieval.healer", "dynasty.monk", "medieval.peasant" }));
        if (!castle) Add("visit.bard", 1, () => PickGuard(new[] { "medieval.bard", "medieval.peasant" }));
        // Castles add 12 folk, half of them likely soldiers; towns add 26, a quarter of them
        // soldiers. PickSoldier's draws are consumed here even when a civilian is found.
        Add("visit.folk", castle ? 12 : 26, () => random.NextDouble() < (castle ? 0.5 : 0.25) ? PickSoldier() : TownVisitSystem.OrFallback(PickCivilian(), PickSoldier()));
        if (!castle) Add("visit.child", 5, () => PickGuard(new[] { "farmer.halfling" }) ?? PickCivilian());
        return people;
    }

    // Stable across versions of the runtime, so an attempt reconsidered later re-rolls the same town.
    internal static int TownVisitSeed(string id)
    {
        unchecked
        {
            int h = 23;
            foreach (char ch in id ?? "") h = h * 37 + ch;
            // Clearing the sign bit keeps the seed non-negative after any overflow.
            return h & int.MaxValue;
        }
    }
    internal UnitDef TownVisitLocal(Settlement s, UnitDef fallback)
    {
        // A culture missing from the content, or a null culture id, leads to the fallback.
        CultureDef culture = Content.Cultures.Contains(s.CultureId ?? "") ? Content.Culture(s.CultureId) : null;
        UnitDef soldier = culture == null ? null : C.UnitDef(culture.BasicTroop);
        // The culture's basic troop is used only if it walks the streets. Otherwise the fallback
        // is returned, which may be null when the caller passes null.
        return WalksTheStreets(soldier) ? soldier : fallback;
    }

    /// <summary>
    /// Both arguments are evaluated before the call, so any random draws in either one always
    /// happen.
    /// </summary>
    internal static UnitDef OrFallback(UnitDef unit, UnitDef fallback) => unit ?? fallback;
}
