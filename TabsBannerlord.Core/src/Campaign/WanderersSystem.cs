using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign;

/// <summary>
/// Wanderers — independent companions who settle in a tavern and leave on their own.
/// A wanderer has no party or clan, stays put in the tavern of a town, and after a
/// few days picks another town to settle in next.
/// </summary>
internal sealed class WanderersSystem
{
    private readonly Campaign C;

    internal WanderersSystem(Campaign host) => C = host;

    private ContentDatabase Content => C.Content;
    private CampaignRules Rules => C.Rules;
    private CampaignState State => C.State;

    /// <summary>
    /// An active companion with no clan, no party and no captor.
    /// </summary>
    public bool IsWanderer(Hero h)
        => h is not null &&
           h.Occupation == HeroOccupation.Companion &&
           string.IsNullOrEmpty(h.ClanId) &&
           h.State == HeroState.Active &&
           string.IsNullOrEmpty(h.PartyId) &&
           string.IsNullOrEmpty(h.CaptorPartyId) &&
           string.IsNullOrEmpty(h.CaptorSettlementId);

    public IEnumerable<Hero> WanderingHeroes => State.Heroes.Where(IsWanderer);

    public int WandererTarget => Wanderers.TargetFor(TavernTowns().Count);

    public WandererPlan? WandererPlan(string heroId)
        => heroId is not null && State.Wanderers?.Plans is not null &&
           State.Wanderers.Plans.TryGetValue(heroId, out WandererPlan? plan)
            ? plan
            : null;

    public bool IsTravellingWanderer(Hero h)
        => IsWanderer(h) && (WandererPlan(h.Id)?.Travelling ?? false);

    /// <summary>
    /// Towns where a wanderer's tavern can be found.
    /// </summary>
    internal List<Settlement> TavernTowns()
        => State.Settlements
            .Where(s => s.Type == SettlementType.Town)
            .OrderBy(s => s.Id, StringComparer.Ordinal)
            .ToList();

    /// <summary>Fold wanderer fields into an old save, and drop stale plans.</summary>
    public void EnsureWandererFields()
    {
        bool touched = false;
        if (State.Wanderers is null)
        {
            State.Wanderers = new WanderersState();
            touched = true;
        }

        WanderersState w = State.Wanderers;
        if (w.Plans is null)
        {
            w.Plans = new SortedDictionary<string, WandererPlan>(StringComparer.Ordinal);
            touched = true;
        }

        RandomStream rng = State.Random.Get("wanderers");

        // Reconcile plans with reality: every living wanderer gets a plan, and
        // anyone who is no longer a wanderer drops out of the plan map.
        if (ReconcileWandererPlans(rng))
            touched = true;

        // Started keeps the day-0 fill to a single run per save. Later loads only reconcile plans.
        if (!w.Started)
        {
            // The tavern is already full on day 0.
            for (int target = WandererTarget, count = WanderingHeroes.Count(); count < target; count++)
            {
                if (SpawnWanderer(rng) is null) break;
            }
            w.Started = true;
            // The first regular arrival comes 3 to 7 days after start, assuming Range excludes its
            // upper bound as StayDays(5, 13) suggests.
            w.NextArrivalDay = State.Clock.Day + rng.Range(3, 8);
            touched = true;
        }

        if (touched) State.Touch();
    }

    /// <summary>
    /// Give every living wanderer a plan and forget about anyone who is gone.
    /// Returns whether the map changed.
    /// </summary>
    internal bool ReconcileWandererPlans(RandomStream rng)
    {
        SortedDictionary<string, WandererPlan> plans = State.Wanderers!.Plans;
        bool touched = false;
        foreach (Hero h in State.Heroes)
        {
            bool wanderer = IsWanderer(h);
            plans.TryGetValue(h.Id, out WandererPlan? existing);
            if (!wanderer)
            {
                if (existing is not null)
                {
                    plans.Remove(h.Id);
                    touched = true;
                }
                continue;
            }

            if (existing is null)
            {
                // A new or freshly-redeemed wanderer: one fresh stay, not a
                // backlog of departures.
                plans[h.Id] = new WandererPlan { LeaveDay = State.Clock.Day + StayDays(rng) };
                touched = true;
            }
        }
        return touched;
    }

    /// <summary>
    /// Give a hero who has just become a wanderer a fresh stay of their own.
    /// </summary>
    internal void NoteNewWanderer(Hero hero)
    {
        // When the wanderer state has not been created yet, nothing is recorded.
        // EnsureWandererFields adds the plan later.
        if (State.Wanderers?.Plans is null || !IsWanderer(hero)) return;
        State.Wanderers.Plans[hero.Id] = new WandererPlan
        {
            LeaveDay = State.Clock.Day + StayDays(State.Random.Get("wanderers"))
        };
    }
    /// <summary>
    /// A stay lasts 5 to 12 days, with the upper bound exclusive.
    /// </summary>
    internal static int StayDays(RandomStream rng) => rng.Range(5, 13);

    /// <summary>
    /// Wanderers' daily work: send overstayed ones travelling to a new tavern,
    /// and top the tavern up while there is room.
    ///
    /// Arrival is hourly (HourlyWanderers); the journey takes hours by distance
    /// at a walker's pace.
    /// </summary>
    internal void DailyWanderers()
    {
        if (State.Wanderers is null) return;
        var w = State.Wanderers;
        RandomStream rng = State.Random.Get("wanderers");
        // Plans are reconciled first, so heroes hired or captured since yesterday never start a
        // journey.
        ReconcileWandererPlans(rng);
        long today = State.Clock.Day;

        // The loop runs over a copy because ReconcileWandererPlans has already run and the loop
        // body must not change the map under the enumerator.
        foreach (var (heroId, plan) in State.Wanderers.Plans.ToList())
        {
            if (plan.Travelling || plan.LeaveDay > today) continue;
            Hero? hero = State.Heroes.Get(heroId);
            Settlement? from = State.Settlements.Get(hero?.SettlementId ?? "");
            Settlement? dest = WandererDestination(from, rng);
            // The destination is picked before the null checks, so the random stream advances the
            // same way whether or not the hero or town is missing.
            if (hero is null || from is null || dest is null)
            {
                plan.LeaveDay = today + StayDays(rng); // nowhere to go; stay a while
                continue;
            }

            // Walkers move at 80% of the base speed. The 0.1 floor keeps a zero or negative rule
            // from dividing by zero or reversing the trip.
            double speed = Math.Max(0.1, Rules.BaseSpeed * 0.8);
            // Distance over speed gives hours, times 60 gives minutes. For example, a distance of
            // 12 at speed 4 is 3 hours, or 180 minutes. A trip never takes less than one hour, so
            // arrival always lands on a later hourly tick.
            long minutes = Math.Max(60,
                (long)Math.Round(Vec2.Distance(from.Position, dest.Position) / speed * 60));
            plan.FromId = from.Id;
            plan.DestinationId = dest.Id;
            plan.ArriveMinute = State.Clock.Minute + minutes;
            // Clearing the settlement takes the hero out of every tavern while on the road. The
            // plan keeps FromId and DestinationId so the trip can be finished.
            hero.SettlementId = "";
        }

        int next = WandererTarget;
        if (WanderingHeroes.Count() < next)
        {
            // At most one wanderer arrives per day, and the next date is set only after a spawn
            // succeeds. If every town is besieged, the spawn is retried the next day.
            if (today >= w.NextArrivalDay)
                if (SpawnWanderer(rng) is not null)
                    w.NextArrivalDay = today + rng.Range(3, 8);
        }
        else if (w.NextArrivalDay < today + 3)
        {
            // While full, keep the next arrival at least three days out.
            w.NextArrivalDay = today + 3;
        }
    }

    /// <summary>Land every wanderer whose journey has run its course.</summary>
    internal void HourlyWanderers()
    {
        if (State.Wanderers?.Plans is null) return;
        RandomStream? rng = null;
        foreach (var (heroId, plan) in State.Wanderers.Plans)
        {
            if (!plan.Travelling || plan.ArriveMinute > State.Clock.Minute) continue;
            Hero? hero = State.Heroes.Get(heroId);
            // A plan whose hero is missing stays in Travelling until the next daily reconcile
            // removes it.
            if (hero is null) continue;
            hero.SettlementId = plan.DestinationId;
            plan.DestinationId = "";
            plan.FromId = "";
            plan.ArriveMinute = 0;
            // The random stream is fetched lazily, only when at least one wanderer lands this
            // hour.
            plan.LeaveDay = State.Clock.Day + StayDays(rng ??= State.Random.Get("wanderers"));
        }
    }

    /// <summary>Where a settling wanderer heads next: towns, not their current one,
    /// not one under siege. Biased to the five nearest so they stay regional
    /// rather than criss-crossing the map.</summary>
    internal Settlement? WandererDestination(Settlement? from, RandomStream rng)
    {
        List<Settlement> candidates = TavernTowns()
            .Where(s => s.Id != from?.Id && !C.IsSettlementBesieged(s))
            .ToList();
        // This returns null when every other town is besieged or there are no towns. The caller
        // then keeps the hero in place.
        if (candidates.Count == 0) return null;
        // With no origin every candidate counts. Otherwise distance ties are broken by Id, so the
        // pick is the same for the same random stream.
        if (from is not null)
            candidates = candidates
                .OrderBy(s => Vec2.Distance(from.Position, s.Position))
                .ThenBy(s => s.Id, StringComparer.Ordinal)
                .Take(5)
                .ToList();
        return rng.Pick(candidates);
    }

    /// <summary>A stray hero appears: tavern of a town, random culture, random archetype.</summary>
    internal Hero? SpawnWanderer(RandomStream rng)
    {
        List<Settlement> towns = TavernTowns().Where(s => !C.IsSettlementBesieged(s)).ToList();
        if (towns.Count == 0) return null;

        // Spread arrivals over towns rather than piling everyone into one tavern.
        Dictionary<string, int> present = WanderingHeroes
            .Where(h => !string.IsNullOrEmpty(h.SettlementId))
            .GroupBy(h => h.SettlementId)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        // Towns with no wanderers count as 0, so empty taverns are filled first.
        int fewest = towns.Min(s => present.TryGetValue(s.Id, out int n) ? n : 0);
        Settlement town = rng.Pick(towns.Where(s =>
            (present.TryGetValue(s.Id, out int n) ? n : 0) == fewest).ToList());

        // Only cultures present on the map with at least one usable body are eligible. The list is
        // sorted so picks do not depend on enumeration order.
        var cultures = State.Settlements
            .Where(s => s.Type != SettlementType.Hideout)
            .Select(s => s.CultureId).Distinct()
            .Where(id => !string.IsNullOrEmpty(id) && Wanderers.Bodies(Content.Units, id).Count > 0)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();
        if (cultures.Count == 0) return null;
        // Wanderers are mostly of the town they are in.
        string culture = cultures.Contains(town.CultureId) && rng.Chance(0.6)
            ? town.CultureId
            : rng.Pick(cultures);

        WandererArchetype arch = rng.Pick(Wanderers.Archetypes);
        List<UnitDef> bodies = Wanderers.Bodies(Content.Units, culture);
        // The first role of the archetype that has bodies is used. If no role matches, any body of
        // the culture is used.
        List<UnitDef> inRole = arch.Roles
            .Select(role => bodies.Where(u => u.Role == role).ToList())
            .FirstOrDefault(list => list.Count > 0) ?? bodies;
        UnitDef unit = rng.Pick(inRole);

        SortedDictionary<string, int> skills = Wanderers.Skills(arch, rng);
        Wanderers.Price(skills, out long cost, out int wage);

        CultureDef? cult = Content.Cultures.Get(culture);
        // Existing names are passed in so the new name can avoid them.
        var taken = new HashSet<string>(State.Heroes.Select(h => h.Name), StringComparer.Ordinal);

        var hero = new Hero
        {
            Id = State.Ids.Allocate("hero.wanderer"),
            Name = Wanderers.Name(culture, rng, taken),
            Description = Wanderers.Describe(rng.Pick(arch.Descriptions), cult),
            CultureId = culture,
            UnitId = unit.Id,
            Occupation = HeroOccupation.Companion,
            SettlementId = town.Id,
            HireCost = cost,
            DailyWage = wage,
            Skills = skills
        };
        State.Heroes.Add(hero);
        C.HeroDevelopmentSystem.InitialiseHero(hero);
        // An identity is given only once families have started.
        if (State.Families?.Started ?? false) C.GiveIdentity(hero);
        // They get a stay like any other, measured from now.
        State.Wanderers!.Plans[hero.Id]
            = new WandererPlan { LeaveDay = State.Clock.Day + StayDays(rng) };
        return hero;
    }
}
