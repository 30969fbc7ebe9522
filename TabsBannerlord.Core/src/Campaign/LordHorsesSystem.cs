namespace TabsBannerlord.Core.Campaign;

using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

using static System.Math;

internal sealed class LordHorsesSystem
{
    private readonly Campaign C;

    internal LordHorsesSystem(Campaign host) => C = host;

    private CampaignState State => C.State;

    /// <summary>Lord mounts live in their own store, apart from HorseState.Horses. Created lazily
    /// so campaigns saved before this existed load unchanged; null on a campaign whose Horses
    /// block itself is missing, which makes the whole feature a no-op.</summary>
    private System.Collections.Generic.SortedDictionary<string, HorseState>? Store
    {
        get
        {
            if (State.Horses == null) { return null; }
            State.Horses.LordHorses ??= new System.Collections.Generic.SortedDictionary<string, HorseState>(System.StringComparer.Ordinal);
            State.Horses.LordRemountDay ??= new System.Collections.Generic.SortedDictionary<string, long>(System.StringComparer.Ordinal);
            return State.Horses.LordHorses;
        }
    }

    /// <summary>Whether this lord rates a mount: a living, grown lord of a standing clan other
    /// than the player's, who is of the riding kind.</summary>
    public bool KeepsLordHorse(Hero? h)
    {
        if (h == null || h.Occupation != HeroOccupation.Lord || h.State == HeroState.Dead || !C.IsGrown(h)) { return false; }
        Clan? clan = State.Clans.Get(h.ClanId);
        return clan != null && !clan.IsBandit && !clan.IsEliminated && clan.Id != State.PlayerClanId && C.RidingArchetype(h);
    }

    /// <summary>The lord's own horse, or null.</summary>
    public HorseState? LordHorse(Hero? h)
        => h != null && Store != null && Store.TryGetValue(h.Id, out HorseState? horse) ? horse : null;

    /// <summary>The breed a lord keeps: one the clan's culture breeds, else one the hero's
    /// culture breeds, else a riding horse; a war breed for the clan leader when there is one.</summary>
    internal HorseBreedDef? LordBreed(Hero h, RandomStream rng)
    {
        Clan? clan = State.Clans.Get(h.ClanId);
        string? culture = clan?.CultureId ?? h.CultureId;
        bool leads = clan?.LeaderHeroId == h.Id;
        var candidates = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Horses.Breeds,
            (HorseBreedDef b) => b.Kind != HorseKind.Pack && System.Linq.Enumerable.Contains(b.Cultures, culture)));
        if (candidates.Count == 0)
        {
            candidates = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Horses.Breeds,
                (HorseBreedDef b) => b.Kind != HorseKind.Pack && System.Linq.Enumerable.Contains(b.Cultures, h.CultureId)));
        }
        if (candidates.Count == 0)
        {
            candidates = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Horses.Breeds,
                (HorseBreedDef b) => b.Kind == HorseKind.Riding));
        }
        var war = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(candidates, (HorseBreedDef b) => b.Kind == HorseKind.War));
        if (leads && war.Count > 0) { candidates = war; }
        candidates = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(candidates, (HorseBreedDef b) => b.Id, System.StringComparer.Ordinal));
        return candidates.Count == 0 ? null : candidates[rng.Range(0, candidates.Count)];
    }

    /// <summary>A fresh mount for one lord, bred from the culture and kept with the lord's party.
    /// Starting lords get one; lost ones are replaced.</summary>
    internal HorseState? NewLordHorse(Hero h)
    {
        // The stream is seeded from hero id and day, so the same lord on the same day always gets
        // the same breed and draws, however many times this runs.
        var rng = new RandomStream($"lordhorse|{h.Id}|{State.Clock.Day}", State.Random.Seed);
        HorseBreedDef? breed = LordBreed(h, rng);
        if (breed == null) { return null; }
        Clan? clan = State.Clans.Get(h.ClanId);
        // Leaders start at 0.06 and others at 0.02, plus up to 0.04 more from clan gold, reached
        // at 20000 gold; a leader of a 10000-gold clan gets 0.06 + 0.02 = 0.08. Negative or
        // missing gold lowers or adds nothing.
        double premium = (clan?.LeaderHeroId == h.Id ? 0.06 : 0.02) + Min(0.04, (clan?.Gold ?? 0L) / 500000.0);
        HorseState horse = C.CreateHorse(breed, rng, 5 + rng.Range(0, 6), premium, "Bred for " + h.Name);
        // The id carries the day, so a lord remounted on a later day never reuses an earlier
        // horse's id.
        horse.Id = $"lordhorse.{h.Id}.{State.Clock.Day}";
        horse.Place = HorsePlace.Party;
        horse.PlaceId = "";
        horse.Experience = 40 + rng.Range(0, 120);
        horse.Bond = new System.Collections.Generic.SortedDictionary<string, double>(System.StringComparer.Ordinal) { [h.Id] = Round(20.0 + rng.Range(0, 40) * 1.0, 3) };
        return horse;
    }

    /// <summary>Mount every lord who warrants one, lacks one and has no remount pending. Daily,
    /// and once at world setup.</summary>
    public void EnsureLordHorses()
    {
        System.Collections.Generic.SortedDictionary<string, HorseState>? store = Store;
        if (store == null) { return; }
        bool any = false;
        foreach (Hero h in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(State.Heroes, (Hero x) => KeepsLordHorse(x))))
        {
            // A pending remount blocks a free horse here, so a lord who lost a mount waits for the
            // paid purchase in DailyLordHorses instead.
            if (!store.ContainsKey(h.Id) && !State.Horses!.LordRemountDay.ContainsKey(h.Id))
            {
                HorseState? horse = NewLordHorse(h);
                if (horse != null) { store[h.Id] = horse; any = true; }
            }
        }
        if (any) { State.Touch(); }
    }

    /// <summary>A lord lost their mount. When they still warrant one, a remount is due after
    /// the given number of days.</summary>
    internal void LoseLordHorse(Hero? h, int remountDays)
    {
        if (h == null || Store == null) { return; }
        bool had = Store.Remove(h.Id);
        if (had && KeepsLordHorse(h)) { State.Horses!.LordRemountDay[h.Id] = State.Clock.Day + remountDays; }
    }

    /// <summary>Daily: recover, age out, and buy replacements that are due.</summary>
    public void DailyLordHorses()
    {
        System.Collections.Generic.SortedDictionary<string, HorseState>? store = Store;
        // Runs at most once per day; recording the day before any work means a second call the
        // same day does nothing.
        if (store == null || State.Horses!.LordHorsesDay >= State.Clock.Day) { return; }
        State.Horses.LordHorsesDay = State.Clock.Day;
        RandomStream rng = State.Random.Get("lordhorses");

        // Keys are copied first because the loop removes entries from the store.
        foreach (string id in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(store, (System.Collections.Generic.KeyValuePair<string, HorseState> kv) => kv.Key)))
        {
            Hero? owner = State.Heroes.Get(id);
            HorseState horse = store[id];
            // Lords who no longer qualify lose both the horse and any pending remount, so nothing
            // is bought for them later.
            if (!KeepsLordHorse(owner))
            {
                store.Remove(id);
                State.Horses!.LordRemountDay.Remove(id);
                continue;
            }
            horse.Fatigue = 0;
            horse.Condition = 1;
            if (horse.Injury != HorseInjury.None)
            {
                // A gravely injured horse has a 3% chance each day to die before healing
                // progresses; death schedules a remount 14 days out.
                if (horse.Injury == HorseInjury.Grave && rng.Chance(0.03))
                {
                    LoseLordHorse(owner, 14);
                    State.AddLog(LogCategory.Politics, horse.Name + ", " + owner!.Name + "'s horse, died of its wounds.", new[] { owner.Id });
                    continue;
                }
                horse.InjuryDays = Max(0, horse.InjuryDays - 1);
                if (horse.InjuryDays == 0) { horse.Injury = HorseInjury.None; }
            }
            // Horses aged 18 or more retire with a remount due today, so the loop below may buy
            // the replacement in the same pass.
            if (C.HorseAge(horse) >= 18)
            {
                store.Remove(id);
                State.Horses!.LordRemountDay[id] = State.Clock.Day;
            }
        }
        // Keys are copied first because entries are removed or rewritten during the loop.
        foreach (string id in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(State.Horses!.LordRemountDay, (System.Collections.Generic.KeyValuePair<string, long> kv) => kv.Key)))
        {
            Hero? h = State.Heroes.Get(id);
            if (!KeepsLordHorse(h)) { State.Horses!.LordRemountDay.Remove(id); continue; }
            // The stored value is the first day a purchase may happen; earlier days are skipped.
            if (State.Horses!.LordRemountDay[id] > State.Clock.Day) { continue; }
            HorseState? horse = NewLordHorse(h!);
            if (horse == null) { continue; }
            Clan? clan = State.Clans.Get(h!.ClanId);
            long price = C.HorseValue(horse);
            // The clan must hold three times the price; otherwise the purchase is retried in 14
            // days rather than daily.
            if (clan == null || clan.Gold < price * 3) { State.Horses!.LordRemountDay[id] = State.Clock.Day + 14; continue; }
            State.Transact(clan, -price, LedgerAccount.Horses, "A new horse for " + h.Name);
            horse.Origin = "Bought for " + h.Name;
            store[id] = horse;
            State.Horses!.LordRemountDay.Remove(id);
        }
        // Runs after purchases so that only lords with no pending remount receive a free horse.
        EnsureLordHorses();
        State.Touch();
    }

    // ----- mounts in battle ------------------------------------------------------------------

    /// <summary>The mount this lord brings to battle, or null to fight on foot: the horse they
    /// ride, scaled by their riding skill and bond. Null when the lord is dismounted, the horse
    /// is unfit to ride, or it is too young to work.</summary>
    public MountSpec? LordMountForBattle(Hero? hero)
    {
        if (!KeepsLordHorse(hero) || hero!.Dismounted) { return null; }
        HorseState? horse = LordHorse(hero);
        HorseBreedDef? breed = Campaign.BreedOf(horse);
        // The breed is looked up before the null check; null horse or breed, an unrideable injury,
        // or a horse under working age all mean fighting on foot.
        if (horse == null || breed == null || !Horses.Rideable(horse.Injury) || C.HorseAge(horse) < Horses.WorkingAge(breed.Kind)) { return null; }
        HorseStats s = C.HorseCurrentStats(horse);
        // Riding skill is clamped to 0..300, so it adds at most 0.3 to the handling factor.
        double riding = System.Math.Max(0, System.Math.Min(300, hero.Skill("riding")));
        // Bond adds bond/2000; with riding 150 and bond 40, handling is 1 + 0.15 + 0.02 = 1.17.
        // Only speed and manoeuvre are scaled, not charge or hit points.
        double handling = 1.0 + riding / 1000.0 + C.HorseBond(horse, hero.Id) / 2000.0;
        return new MountSpec
        {
            HorseId = horse.Id, Name = horse.Name, BreedId = breed.Id, Coat = horse.Coat,
            Heavy = breed.Heavy,
            Speed = System.Math.Round(s.Speed * handling, 2), Manoeuvre = System.Math.Round(s.Manoeuvre * handling, 2),
            Charge = System.Math.Round(s.Charge, 2), HitPoints = System.Math.Round(s.HitPoints, 1), Size = breed.Size,
        };
    }

    /// <summary>What a battle cost a lord's horse, and what becomes of it when the lord dies or
    /// is captured. A horse that went down, or was hit in a simulated fight, is killed or
    /// injured. Returns false when the combatant did not ride the lord's horse, so the caller's
    /// foot path runs unchanged.</summary>
    internal bool ApplyLordHorseOutcome(Combatant? c, CombatOutcome heroOutcome, CombatOutcome mountOutcome, bool heroCaptured, bool heroDied, bool simulated, Party? captor, RandomStream rng, System.Collections.Generic.List<string> lines)
    {
        Hero? hero = State.Heroes.Get(c?.HeroId ?? "");
        HorseState? horse = LordHorse(hero);
        // The horse id must match the one used in battle, so a lord who fought on some other mount
        // leaves this horse untouched.
        if (c?.Mount == null || horse == null || horse.Id != c.Mount.HorseId) { return false; }
        // A lord who never deployed and was not downed leaves the horse unchanged, yet this still
        // counts as handled.
        if (!c.EverDeployed && heroOutcome != CombatOutcome.Downed) { return true; }
        horse.Battles++;
        horse.Experience += 25;
        // Going down always counts as a hit; in a simulated fight, which records no outcome of
        // the mount's own, it is hit with a 35% chance if its rider was downed and 5% otherwise.
        bool mountHit = mountOutcome == CombatOutcome.Downed
            || (simulated && mountOutcome == CombatOutcome.Pending && rng.Chance(heroOutcome == CombatOutcome.Downed ? 0.35 : 0.05));
        if (mountHit)
        {
            // A hit horse dies 35% of the time; of the rest, 40% are gravely hurt for 20 to 40
            // days and the others lamed for 8 to 20.
            if (rng.Chance(0.35))
            {
                lines.Add(horse.Name + ", " + hero!.Name + "'s horse, was killed.");
                LoseLordHorse(hero, 14);  // two weeks afoot, then the AI buys another
                return true;
            }
            bool grave = rng.Chance(0.4);
            HorseLifeSystem.Injure(horse, grave ? HorseInjury.Grave : HorseInjury.Lame, grave ? rng.Range(20, 41) : rng.Range(8, 21), rng);
            lines.Add(horse.Name + ", " + hero!.Name + "'s horse, was " + (grave ? "gravely hurt" : "lamed") + ".");
        }
        // Death is checked before capture, so a lord who both died and was captured never gives
        // the player the horse.
        if (heroDied)
        {
            LoseLordHorse(hero, 14);
            return true;
        }
        if (heroCaptured)
        {
            // A prize is a prize: if the player's men took the lord, the lord's horse joins the
            // player's herd. The lord-horse record is removed first and a remount scheduled.
            if (captor != null && captor.Id == State.PlayerPartyId && State.Horses?.Horses != null)
            {
                // The record is removed and the remount set before the id is changed, while the
                // lord's key still refers to this horse.
                Store!.Remove(hero!.Id);
                if (KeepsLordHorse(hero)) { State.Horses!.LordRemountDay[hero.Id] = State.Clock.Day + 14; }
                // A fresh id keeps the captured horse from clashing with lord-horse ids in the
                // player's herd.
                horse.Id = C.NewHorseId();
                horse.Place = HorsePlace.Party;
                horse.PlaceId = State.PlayerPartyId;
                // Bond is cleared so the new owner starts with none.
                horse.Bond = new System.Collections.Generic.SortedDictionary<string, double>(System.StringComparer.Ordinal);
                horse.Origin = "Taken from " + hero!.Name;
                horse.AcquiredDay = State.Clock.Day;
                horse.Fatigue = Min(1.0, horse.Fatigue);
                State.Horses.Horses[horse.Id] = horse;
                lines.Add("You took " + horse.Name + ", " + hero.Name + "'s " + C.BreedName(horse).ToLowerInvariant() + ", into your herd.");
                State.AddLog(LogCategory.Battle, "You took " + horse.Name + ", " + hero.Name + "'s horse.", new[] { hero.Id });
            }
            else
            {
                lines.Add(horse.Name + " was taken with " + hero!.Name + ".");
                LoseLordHorse(hero, 14);
            }
        }
        return true;
    }

    /// <summary>Moves the lord's horse into the player's party herd, clearing the lord-horse
    /// record and any pending remount.</summary>
    internal void BringLordHorseIntoClan(Hero h)
    {
        // The null check on h runs before its id is read.
        if (h == null || Store == null || !Store.TryGetValue(h.Id, out HorseState? horse)) { return; }
        Store.Remove(h.Id);
        State.Horses!.LordRemountDay.Remove(h.Id);
        // The lord's record is already gone here, so if the herd or player party is missing the
        // horse is simply dropped.
        if (State.Horses.Horses == null || State.PlayerParty == null) { return; }
        horse.Id = C.NewHorseId();
        horse.Place = HorsePlace.Party;
        horse.PlaceId = State.PlayerPartyId;
        horse.AcquiredDay = State.Clock.Day;
        State.Horses.Horses[horse.Id] = horse;
        // Only set the hero's mount when none is set yet.
        if (string.IsNullOrEmpty(h.MountId)) { h.MountId = horse.Id; }
        State.AddLog(LogCategory.Info, h.Name + " brought " + horse.Name + " into your herd.", new[] { h.Id });
    }

    /// <summary>Drops the lord's horse record and any pending remount.</summary>
    internal void ForgetLordHorse(Hero h)
    {
        if (h == null || Store == null) { return; }
        Store.Remove(h.Id);
        State.Horses!.LordRemountDay.Remove(h.Id);
    }
}
