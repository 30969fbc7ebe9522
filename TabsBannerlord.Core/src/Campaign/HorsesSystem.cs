/*
 * Keeps the campaign's horses and decides which heroes ride them. It repairs the horse part of the
 * campaign state, and it works out breed, age, training, bond, stats and price figures from each
 * HorseState and its breed definition. It also checks and carries out the player's commands to
 * assign, unassign, ride, rename and geld horses. The class keeps nothing of its own and reads and
 * writes the host campaign's state. Each command first calls its matching Reason method, which
 * returns "" when the action is allowed and a message otherwise, and only then changes state and
 * calls State.Touch. Whether a hero really rides is decided by HeroRides, which goes through
 * HeroMount and HorseRideReason.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class HorsesSystem
    {
        private readonly global::TabsBannerlord.Core.Campaign.Campaign C;

        internal HorsesSystem(global::TabsBannerlord.Core.Campaign.Campaign host)
        {
            C = host;
        }

        /// <summary>
        /// Reads C.State on every access, so if the host swaps in a new campaign state, this system
        /// picks it up without being rebuilt.
        /// </summary>
        private CampaignState State
        {
            get { return C.State; }
        }

        /// <summary>
        /// Fills in every null collection in the horse state, in each horse and in each hero's
        /// MountId, so later methods can index them without null checks. The dictionaries use
        /// ordinal keys so their order does not depend on culture. State.Touch runs only when
        /// something was actually filled in.
        /// </summary>
        public void EnsureHorseFields()
        {
            bool changed = false;
            if (State.Horses == null)
            {
                State.Horses = new HorsesState();
                changed = true;
            }
            HorsesState h = State.Horses;
            if (h.Horses == null)
            {
                h.Horses = new SortedDictionary<string, HorseState>(StringComparer.Ordinal);
                changed = true;
            }
            if (h.StudFarms == null)
            {
                h.StudFarms = new List<StudFarmState>();
                changed = true;
            }
            if (h.MarketPeriods == null)
            {
                h.MarketPeriods = new SortedDictionary<string, long>(StringComparer.Ordinal);
                changed = true;
            }
            if (h.TravelRidingToday == null)
            {
                h.TravelRidingToday = new SortedDictionary<string, double>(StringComparer.Ordinal);
                changed = true;
            }
            foreach (HorseState horse in h.Horses.Values)
            {
                // Null entries in the horse map are skipped, not removed.
                if (horse == null) continue;
                if (horse.Bond == null)
                {
                    horse.Bond = new SortedDictionary<string, double>(StringComparer.Ordinal);
                    changed = true;
                }
                if (horse.FoalSireTraits == null)
                {
                    horse.FoalSireTraits = new List<double>();
                    changed = true;
                }
            }
            foreach (Hero hero in State.Heroes)
            {
                if (hero.MountId == null)
                {
                    hero.MountId = "";
                    changed = true;
                }
            }
            // Runs once, guarded by RidingInitialized. Player-clan heroes and companions that have
            // a skill map but no riding entry start at 15. Heroes added later are not covered.
            if (!h.RidingInitialized)
            {
                foreach (Hero hero in State.Heroes)
                {
                    if (hero.Skills == null || hero.Skills.ContainsKey("riding")) continue;
                    if (hero.ClanId == State.PlayerClanId || hero.Occupation == HeroOccupation.Companion)
                    {
                        hero.Skills["riding"] = 15;
                    }
                }
                h.RidingInitialized = true;
                changed = true;
            }
            if (changed) State.Touch();
        }

        public HorseState Horse(string id)
        {
            HorseState result;
            // Returns null for a null or empty id, for missing horse collections, and for an
            // unknown id, rather than throwing.
            return !string.IsNullOrEmpty(id) && State.Horses != null && State.Horses.Horses != null && State.Horses.Horses.TryGetValue(id, out result) ? result : null;
        }

        public static HorseBreedDef BreedOf(HorseState horse)
        {
            // A null horse or a null BreedId is looked up as ""; callers treat a null result as an
            // unknown breed.
            return Horses.Breed((horse == null ? null : horse.BreedId) ?? "");
        }

        public string BreedName(HorseState horse)
        {
            HorseBreedDef b = BreedOf(horse);
            HorseBreedDef cross = Horses.Breed((horse == null ? null : horse.CrossBreedId) ?? "");
            if (b == null) return "Unknown breed";
            // The cross is shown only when it resolves to a breed other than the main one.
            if (cross != null && cross.Id != b.Id) return b.Name + " × " + cross.Name;
            return b.Name;
        }

        public double HorseAge(HorseState horse)
        {
            return Horses.AgeYears(horse, State.Clock.Day);
        }

        public int HorseLevel(HorseState horse)
        {
            return Horses.TrainingLevel(horse == null ? 0 : horse.Experience);
        }

        public double HorseBond(HorseState horse, string heroId)
        {
            double v;
            // A missing horse, bond map, hero id or entry counts as 0, and stored values are
            // clamped, so a stored 130 reads as 100.
            if (horse == null || horse.Bond == null || heroId == null || !horse.Bond.TryGetValue(heroId, out v)) return 0;
            return Math.Max(0, Math.Min(100, v));
        }

        public static double HorseQualityRatio(HorseState horse)
        {
            HorseBreedDef b = BreedOf(horse);
            if (b == null) return 1;
            // Mean of the five stat ratios against the breed's means. Charge and stamina divide by
            // at least 1. A horse 10% above its breed on every stat gives 1.1, and an unknown
            // breed gives 1.
            return (horse.Speed / b.Speed + horse.Manoeuvre / b.Manoeuvre + horse.Charge / Math.Max(1, b.Charge) + horse.HitPoints / b.HitPoints + horse.Stamina / Math.Max(1, b.Stamina)) / 5.0;
        }

        public static string HorseQuality(HorseState horse)
        {
            return Horses.QualityName(HorseQualityRatio(horse));
        }

        public HorseStats HorseCurrentStats(HorseState horse)
        {
            if (horse == null) return new HorseStats();
            double age = Horses.AgeFactor(HorseAge(horse)), condition = Horses.ConditionFactor(horse.Condition, horse.Injury), mod = Horses.TrainingBonus(HorseLevel(horse));
            // Age, condition and training factors scale the base stats. Speed gets only half the
            // training bonus: a bonus of 1.2 makes speed ×1.1 but manoeuvre and charge ×1.2. Hit
            // points and stamina ignore training.
            return new HorseStats { Speed = horse.Speed * age * condition * (1 + (mod - 1) * 0.5), Manoeuvre = horse.Manoeuvre * age * condition * mod, Charge = horse.Charge * age * condition * mod, HitPoints = horse.HitPoints * age * condition, Stamina = horse.Stamina * age * condition };
        }

        public int HorseDifficulty(HorseState horse, Hero rider)
        {
            // A null horse counts as temperament 50. The rider's bond with this horse and the
            // steady seat perk feed the difficulty.
            return Horses.Difficulty(BreedOf(horse), horse == null ? 50 : horse.Temperament, HorseLevel(horse), HorseBond(horse, rider != null ? rider.Id : null), rider != null && C.HasHeroPerk(rider, "perk.riding.steady_seat"));
        }

        public Hero HorseRider(HorseState horse)
        {
            if (horse == null) return null;
            // Only living player-clan heroes count. If several share this MountId, the first in
            // hero order wins.
            foreach (Hero h in State.Heroes)
                if (h.MountId == horse.Id && h.ClanId == State.PlayerClanId && h.State != HeroState.Dead) return h;
            return null;
        }

        public IEnumerable<HorseState> PartyHorses(Party party)
        {
            return party == null || State.Horses == null || State.Horses.Horses == null ? Enumerable.Empty<HorseState>() : State.Horses.Horses.Values.Where(delegate(HorseState h) { return h != null && h.Place == HorsePlace.Party && h.PlaceId == party.Id; });
        }

        public IEnumerable<HorseState> ClanHorses()
        {
            // Every horse not offered on the market, wherever it is kept (any party, a stud and so
            // on).
            return State.Horses == null || State.Horses.Horses == null ? Enumerable.Empty<HorseState>() : State.Horses.Horses.Values.Where(delegate(HorseState h) { return h != null && h.Place != HorsePlace.Market; });
        }

        public HorseState HeroMount(Hero hero)
        {
            HorseState h = Horse(hero != null ? hero.MountId : null);
            // A MountId counts only while the horse travels in the hero's own party; otherwise the
            // result is null.
            return h != null && h.Place == HorsePlace.Party && h.PlaceId == hero.PartyId ? h : null;
        }

        public string HorseRideReason(HorseState horse, Hero hero)
        {
            HorseBreedDef b = BreedOf(horse);
            // Checks run in order and the first failure is returned; "" means the ride is allowed.
            if (horse == null || b == null) return "Unknown horse.";
            if (b.Kind == HorseKind.Pack) return horse.Name + " is a pack animal, not a warhorse.";
            double age = HorseAge(horse);
            // Age is shown with at most one decimal, with a dot as the separator.
            if (age < Horses.WorkingAge(b.Kind)) return horse.Name + " is too young to ride (" + age.ToString("0.#", CultureInfo.InvariantCulture) + " years).";
            if (!Horses.Rideable(horse.Injury)) return horse.Name + " is " + Horses.InjuryName(horse.Injury).ToLowerInvariant() + " (" + horse.InjuryDays + " days).";
            if (hero != null && !RidingArchetype(hero)) return hero.Name + "'s archetype cannot ride.";
            int diff = HorseDifficulty(horse, hero);
            // The born in the saddle perk skips only the skill check; age, injury and archetype
            // still apply. With a null hero there is no skill check at all.
            if (hero != null && !C.HasHeroPerk(hero, "perk.riding.born_in_the_saddle") && hero.Skill("riding") < diff)
                return hero.Name + " needs " + diff + " Riding for " + horse.Name + " (has " + hero.Skill("riding") + ").";
            return "";
        }

        public bool RidingArchetype(Hero hero)
        {
            UnitDef u = C.UnitDef((hero != null ? hero.UnitId : null) ?? "");
            return u != null && EquipmentCatalog.SupportsArchetype(u) && Campaign.SupportsWardrobe(u);
        }

        public bool HeroRides(Hero hero)
        {
            // The hero must be in the player clan and not set to walk, and must have a mount with
            // them that passes every ride check.
            if (hero == null || hero.Dismounted || hero.ClanId != State.PlayerClanId) return false;
            HorseState m = HeroMount(hero);
            return m != null && HorseRideReason(m, hero).Length == 0;
        }

        internal bool SpareRidingHorse(HorseState horse)
        {
            HorseBreedDef b = BreedOf(horse);
            // A horse is free for riding when its kind, age and injury allow it and nobody
            // currently rides it. No rider's skill is checked.
            return b != null && b.Kind != HorseKind.Pack && HorseAge(horse) >= Horses.WorkingAge(b.Kind) && Horses.Rideable(horse.Injury) && !HeroRidesHorse(horse);
        }

        internal bool HeroRidesHorse(HorseState horse)
        {
            Hero h = HorseRider(horse);
            // Counts only if the found rider's mount in the party is this very object and that
            // rider actually rides.
            return h != null && HeroMount(h) == horse && HeroRides(h);
        }

        /// <summary>
        /// Multiplies the breed's base price by the factors below. Example: base 1000, quality
        /// ratio 1, age 5, level 2 (×1.24), war breed, mare (×1.05), uninjured, full condition
        /// gives 1000×1.24×1.05 = 1302. The result is never below 10.
        /// </summary>
        public long HorseValue(HorseState horse)
        {
            HorseBreedDef breed = BreedOf(horse);
            if (breed == null) return 0;
            // The quality ratio is floored at 0.5 before the 2.5 power, so even the poorest horse
            // keeps about 18% of the price.
            double quality = Math.Pow(Math.Max(0.5, HorseQualityRatio(horse)), 2.5), age = HorseAge(horse);
            double ageF = age < 1 ? 0.35 : age < 2 ? 0.55 : age < 3 ? 0.8 : age <= 12 ? 1 : age <= 16 ? 0.75 : age <= 20 ? 0.5 : 0.3;
            double training = 1 + 0.12 * HorseLevel(horse);
            // Non-war breeds lose 0.5% per temperament point above the breed's own value. War
            // breeds ignore temperament.
            double temper = breed.Kind == HorseKind.War ? 1 : 1 - Math.Max(0, horse.Temperament - breed.Temperament) / 200.0;
            double sex = horse.Sex == HorseSex.Stallion ? 1.1 : horse.Sex == HorseSex.Mare ? 1.05 : 1;
            double injury = horse.Injury == HorseInjury.None ? 1 : horse.Injury == HorseInjury.Bruised ? 0.9 : horse.Injury == HorseInjury.Lame ? 0.6 : 0.35;
            double condition = 0.8 + 0.2 * Math.Max(0, Math.Min(1, horse.Condition));
            return Math.Max(10, (long)Math.Round(breed.BasePrice * quality * ageF * training * temper * sex * injury * condition));
        }

        internal IEnumerable<Hero> PresentClanHeroes(Party party)
        {
            // Resolves the party's hero ids and keeps active player-clan heroes that are present
            // with the party.
            return party == null ? Enumerable.Empty<Hero>() : party.Troops.Heroes.Select(delegate(string id) { return State.Heroes.Get(id); }).Where(delegate(Hero h) { return h != null && h.State == HeroState.Active && h.ClanId == State.PlayerClanId && Campaign.IsPresentPartyHero(party, h); });
        }

        public bool PartyHasRidingPerk(Party party, string perk)
        {
            return PresentClanHeroes(party).Any(delegate(Hero h) { return C.HasHeroPerk(h, perk); });
        }

        public bool ClanHasRidingPerk(string perk)
        {
            // Checks the player party's heroes, and also the player hero directly in case they are
            // not counted there.
            return PartyHasRidingPerk(State.PlayerParty, perk) || State.PlayerHero != null && C.HasHeroPerk(State.PlayerHero, perk);
        }

        /// <summary>
        /// Shared gate for hero horse commands. It checks cargo blocks, then pending or active
        /// encounters, then that the hero is the player or an owned companion, active and with the
        /// party.
        /// </summary>
        internal string HorseHeroReason(string heroId)
        {
            string cargo = C.CargoCommandReason();
            if (cargo.Length > 0) return cargo;
            Party party = State.PlayerParty;
            if (!string.IsNullOrEmpty(State.Player.PendingEncounterId) || !string.IsNullOrEmpty(party.EncounterId) || C.MilitaryPartyReserved(party.Id)) return "Deal with the encounter first.";
            Hero hero = State.Heroes.Get(heroId ?? "");
            if (hero == null || hero.ClanId != State.PlayerClanId || hero.Id != State.PlayerHeroId && !C.IsOwnedCompanion(hero)) return "Pick yourself or a companion.";
            if (hero.State != HeroState.Active || !Campaign.IsPresentPartyHero(party, hero)) return "This hero has to be with your party.";
            return "";
        }

        public string AssignMountReason(string heroId, string horseId)
        {
            string r = HorseHeroReason(heroId);
            if (r.Length > 0) return r;
            Hero hero = State.Heroes.Require(heroId);
            HorseState horse = Horse(horseId);
            // Only horses in the player's own party can be assigned.
            if (horse == null || horse.Place != HorsePlace.Party || horse.PlaceId != State.PlayerPartyId) return "Pick a horse from your herd.";
            if (hero.MountId == horse.Id) return hero.Name + " already rides " + horse.Name + ".";
            return HorseRideReason(horse, hero);
        }

        public CommandResult AssignMount(string heroId, string horseId)
        {
            string r = AssignMountReason(heroId, horseId);
            if (r.Length > 0) return CommandResult.Fail(r);
            Hero hero = State.Heroes.Require(heroId);
            HorseState horse = Horse(horseId);
            // The horse's current rider, as HorseRider finds them, loses it. The hero's old mount
            // simply stays in the herd. Dismounted is reset so the new assignment rides at once.
            Hero previous = HorseRider(horse);
            if (previous != null) previous.MountId = "";
            hero.MountId = horse.Id;
            hero.Dismounted = false;
            string text = hero.Name + " now rides " + horse.Name + (previous != null && previous != hero ? " (taken from " + previous.Name + ")" : "") + ".";
            State.AddLog(LogCategory.Info, text, hero.Id);
            State.Touch();
            return CommandResult.Success(text);
        }

        public string UnassignMountReason(string heroId)
        {
            string r = HorseHeroReason(heroId);
            if (r.Length > 0) return r;
            return string.IsNullOrEmpty(State.Heroes.Require(heroId).MountId) ? "This hero has no horse." : "";
        }

        public CommandResult UnassignMount(string heroId)
        {
            string r = UnassignMountReason(heroId);
            if (r.Length > 0) return CommandResult.Fail(r);
            Hero hero = State.Heroes.Require(heroId);
            // Resolved before clearing the link. If the id no longer resolves, the message says
            // "their horse". The horse stays where it is.
            HorseState horse = Horse(hero.MountId);
            hero.MountId = "";
            string text = hero.Name + " returned " + ((horse != null ? horse.Name : null) ?? "their horse") + " to the herd.";
            State.Touch();
            return CommandResult.Success(text);
        }

        public string SetRidingReason(string heroId, bool ride)
        {
            string r = HorseHeroReason(heroId);
            if (r.Length > 0) return r;
            Hero hero = State.Heroes.Require(heroId);
            if (string.IsNullOrEmpty(hero.MountId)) return "Give this hero a horse first.";
            // When ride equals !Dismounted, the hero is already in the requested mode.
            if (ride == !hero.Dismounted) return ride ? hero.Name + " already rides." : hero.Name + " already goes on foot.";
            return "";
        }

        public CommandResult SetHeroRiding(string heroId, bool ride)
        {
            string reason = SetRidingReason(heroId, ride);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero hero = State.Heroes.Require(heroId);
            hero.Dismounted = !ride;
            State.Touch();
            return CommandResult.Success(ride ? hero.Name + " will ride." : hero.Name + " will go on foot and lead their horse.");
        }

        internal static string CleanHorseName(string name, string fallback)
        {
            // Removes control characters, trims, cuts to 24 characters and trims again, so "
            // Star\n " becomes "Star". Input that is empty after cleaning returns the fallback.
            string cleaned = new string((name ?? "").Where(delegate(char ch) { return !char.IsControl(ch); }).ToArray()).Trim();
            if (cleaned.Length == 0) return fallback;
            return cleaned.Length <= 24 ? cleaned : cleaned.Substring(0, 24).Trim();
        }

        public string RenameHorseReason(string horseId, string name)
        {
            HorseState horse = Horse(horseId);
            if (horse == null || horse.Place == HorsePlace.Market) return "Choose one of your horses.";
            if (CleanHorseName(name, "").Length == 0) return "Enter a name.";
            // Compares the cleaned name, so the same name with extra spaces counts as unchanged.
            if (CleanHorseName(name, "") == horse.Name) return horse.Name + " already has this name.";
            return "";
        }

        public CommandResult RenameHorse(string horseId, string name)
        {
            string r = RenameHorseReason(horseId, name);
            if (r.Length > 0) return CommandResult.Fail(r);
            HorseState horse = Horse(horseId);
            string was = horse.Name;
            horse.Name = CleanHorseName(name, horse.Name);
            State.Touch();
            return CommandResult.Success(was + " is now called " + horse.Name + ".");
        }

        public string GeldReason(string horseId)
        {
            HorseState horse = Horse(horseId);
            if (horse == null || horse.Place == HorsePlace.Market) return "Choose one of your horses.";
            if (horse.Sex != HorseSex.Stallion) return "Only stallions can be gelded.";
            if (horse.Place == HorsePlace.Party && horse.PlaceId != State.PlayerPartyId) return "That horse is with another party.";
            // A horse at a stud needs the stud visit check. Horses elsewhere go through the player
            // hero's own command gate.
            if (horse.Place == HorsePlace.Stud) return C.StudVisitReason(horse.PlaceId);
            return HorseHeroReason(State.PlayerHeroId);
        }

        public CommandResult GeldHorse(string horseId)
        {
            string r = GeldReason(horseId);
            if (r.Length > 0) return CommandResult.Fail(r);
            HorseState horse = Horse(horseId);
            horse.Sex = HorseSex.Gelding;
            // Gelding lowers temperament by 15, never below 0.
            horse.Temperament = Math.Max(0, horse.Temperament - 15);
            State.Touch();
            return CommandResult.Success(horse.Name + " was gelded. He is calmer now.");
        }

        internal string NewHorseId()
        {
            // Post-increment: the id uses the current number and the counter moves on.
            // State.Horses must already exist, as EnsureHorseFields makes sure.
            return "horse." + State.Horses.NextHorseNumber++.ToString(CultureInfo.InvariantCulture);
        }

        internal static double Gaussian(RandomStream rng)
        {
            // Box–Muller turns two uniform draws into one standard normal value. u1 is floored at
            // 1e-12 so the log never sees 0, which caps the size of the value near 7.4.
            double u1 = Math.Max(1e-12, rng.NextDouble()), u2 = rng.NextDouble();
            return Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
        }

        internal static double Vary(double mean, double spread, double bias, RandomStream rng)
        {
            // Computes mean×(1+bias+spread×z), kept within ±30% of the mean. Example: mean 40,
            // bias 0.1, spread 0.05, z = 1 gives 46, inside the range 28 to 52.
            return Math.Max(mean * 0.7, Math.Min(mean * 1.3, mean * (1 + bias + spread * Gaussian(rng))));
        }

        /// <summary>
        /// Rolls a new horse from breed means. Sex is 30% stallion, 35% mare and 35% gelding. A
        /// year is 84 days, so age 3 sets BornDay 252 days back. Charge varies with 1.3 times the
        /// spread, and stamina is capped at 100. The random draws follow the order of the
        /// initializers, so reordering them changes every horse rolled from the same seed. With
        /// assignId false the id stays empty and the counter is not used.
        /// </summary>
        internal HorseState CreateHorse(HorseBreedDef breed, RandomStream rng, double ageYears, double qualityBias, string origin, bool assignId = true)
        {
            double s = rng.NextDouble();
            HorseState h = new HorseState
            {
                Id = assignId ? NewHorseId() : "",
                Name = Horses.RandomName(rng),
                BreedId = breed.Id,
                Sex = s < 0.3 ? HorseSex.Stallion : s < 0.65 ? HorseSex.Mare : HorseSex.Gelding,
                Coat = breed.Coats[rng.Range(0, breed.Coats.Length)],
                BornDay = State.Clock.Day - (long)Math.Round(ageYears * 84),
                Speed = Math.Round(Vary(breed.Speed, breed.Spread, qualityBias, rng), 2),
                Manoeuvre = Math.Round(Vary(breed.Manoeuvre, breed.Spread, qualityBias, rng), 2),
                Charge = Math.Round(Vary(breed.Charge, breed.Spread * 1.3, qualityBias, rng), 2),
                HitPoints = Math.Round(Vary(breed.HitPoints, breed.Spread, qualityBias, rng), 1),
                Stamina = Math.Round(Math.Min(100, Vary(breed.Stamina, breed.Spread, qualityBias, rng)), 2),
                Temperament = Math.Max(0, Math.Min(100, breed.Temperament + (int)Math.Round(Gaussian(rng) * 10))),
                Condition = 1, AcquiredDay = State.Clock.Day, Origin = origin ?? ""
            };
            // Geldings start 10 points calmer, applied after the clamp to 0–100.
            if (h.Sex == HorseSex.Gelding) h.Temperament = Math.Max(0, h.Temperament - 10);
            return h;
        }
    }
}
