/*
 * Runs the player clan's horses through campaign time. Herd builds a per-party summary that drives
 * map speed, cargo capacity and feed needs. HourlyHerd spends fatigue on riders and remounts while
 * marching, in exchange for bond, experience and capped riding skill. DailyHorses first reconciles
 * owners and feeds herds, then decays bonds, heals, ages, kills or foals each clan horse, and
 * finally charges stud upkeep. Every removal goes through RemoveHorse, which clears the rider's
 * MountId before deleting the ledger entry. The battle methods turn a ridden horse into a
 * MountSpec and write the fight's result back onto it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.Campaign
{
    // Horse lifecycle:
    // herd ownership, travel riding, daily upkeep (bonds/injuries/aging/pregnancy),
    // reconciliation, loss, stud raids, rout seizure, battle mount outcome.
    internal sealed class HorseLifeSystem
    {
        /// <summary>
        /// Host campaign; all state, lookups and helpers are reached through it.
        /// </summary>
        private readonly Campaign C;
        internal HorseLifeSystem(Campaign host) { C = host; }
        private NavGrid Nav { get { return C.Nav; } }
        private CampaignRules Rules { get { return C.Rules; } }
        private CampaignState State { get { return C.State; } }

        /// <summary>
        /// Counts healthy troops whose unit moves at map speed 1 or less and is not mounted. A
        /// stack whose unit definition is missing counts as foot, because MapSpeed falls back to 1
        /// and a null Mounted is not true.
        /// </summary>
        internal int Footmen(Party p)
        {
            var n = 0;
            foreach (var stack in p.Troops.Stacks)
                if ((C.UnitDef(stack.UnitId)?.MapSpeed ?? 1) <= 1 && C.UnitDef(stack.UnitId)?.Mounted != true) n += stack.Healthy;
            return n;
        }

        // ---------------- Horses: herd, travel, stud life ----------------
        public HerdSummary Herd(Party p)
        {
            // An empty summary comes back for a null party. A party with no horses gets only
            // Horses and People filled in, so its speed and feed fields keep their initial values.
            var herd = new HerdSummary();
            if (p == null) return herd;
            var horses = C.PartyHorses(p).ToList();
            herd.Horses = horses.Count;
            herd.People = p.Troops.TotalTroops + p.Troops.Heroes.Count;
            if (horses.Count == 0) return herd;

            // Riders are the present clan heroes that C.HeroRides accepts; only their mounts count
            // as ridden.
            var riders = C.PresentClanHeroes(p).Where(C.HeroRides).ToList();
            herd.Riders = riders.Count;

            // Active, present party heroes who are not riders walk, so they are added to the foot
            // count that remounts are offered to.
            var mountedHeroes = p.Troops.Heroes.Select(h => State.Heroes.Get(h)).Count(h => h != null && h.State == HeroState.Active && Campaign.IsPresentPartyHero(p, h) && !riders.Contains(h));
            herd.Footmen = Footmen(p) + mountedHeroes;
            // Spare horses are ordered fastest first, with ties broken by ordinal id. HourlyHerd
            // uses the same ordering, so the horses counted here are the ones that get tired
            // there.
            var remountable = horses.Where(C.SpareRidingHorse).OrderByDescending(h => C.HorseCurrentStats(h).Speed).ThenBy(h => h.Id, StringComparer.Ordinal).ToList();
            // Each footman takes at most one spare horse.
            herd.Remounted = Math.Min(remountable.Count, herd.Footmen);
            var mounted = 0.0;
            // Each ridden horse adds only its gain over walking pace, which is MapSpeedFactor
            // minus 1.
            foreach (var r in riders) { var m = C.HeroMount(r); mounted += Horses.MapSpeedFactor(C.HorseCurrentStats(m).Speed, m.Fatigue) - 1; }
            var util = 0.0;
            for (var i = 0; i < herd.Remounted; i++) util += Horses.MapSpeedFactor(C.HorseCurrentStats(remountable[i]).Speed, remountable[i].Fatigue) - 1;
            // The remount perk boosts only the remount gains, not the heroes' own mounts.
            if (C.PartyHasRidingPerk(p, "perk.riding.remount")) util *= 1.5;
            mounted += util;
            // The summed gain is averaged over everyone in the party and clamped. For example, a
            // gain of 2 over 20 people gives 1.10, capped at 1 + MountedBonusMax and never below
            // 0.90.
            if (herd.People > 0) herd.SpeedFactor = Math.Max(0.90, Math.Min(1 + Rules.MountedBonusMax, 1 + mounted / herd.People));
            // The trail rider bonus is applied after the clamp, so it can push the factor past the
            // cap.
            if (riders.Count > 0 && riders.Any(h => C.HasHeroPerk(h, "perk.riding.trail_rider"))) herd.SpeedFactor *= 1.03;
            // Horses neither ridden nor remounted are herded loose and slow the party through
            // HerdingFactor.
            herd.Loose = Math.Max(0, horses.Count - herd.Riders - herd.Remounted);
            herd.HerdingFactor = Horses.HerdingFactor(herd.Loose, herd.People);

            foreach (var h in horses)
            {
                var b = Campaign.BreedOf(h); if (b == null) continue;
                // A horse counts as sound when it is uninjured or only bruised; lame or grave
                // horses carry nothing.
                var sound = h.Injury == HorseInjury.None || h.Injury == HorseInjury.Bruised;
                var working = C.HorseAge(h) >= Horses.WorkingAge(b.Kind) ? 1 : 0;
                if (b.Kind == HorseKind.Pack) herd.PackAnimals++;
                // A sound, working-age pack animal carries its breed's capacity, and a spare
                // riding horse carries 4. Any other horse adds nothing.
                if (sound && working > 0) herd.PackCapacity += b.Kind == HorseKind.Pack ? b.PackCapacity : C.SpareRidingHorse(h) ? 4 : 0;
                // Horses under 2 years old eat 60% of their breed's feed.
                herd.FeedNeed += b.Feed * (C.HorseAge(h) < 2 ? 0.6 : 1);
            }
            if (C.PartyHasRidingPerk(p, "perk.riding.packmaster")) herd.PackCapacity *= 1.2;
            if (C.PartyHasRidingPerk(p, "perk.riding.forager")) herd.FeedNeed *= 0.7;
            // Inside a settlement, grazing is a flat 0.6. Elsewhere it is the average of each
            // breed's grazing on the terrain at the party's position.
            herd.Grazing = p.State == PartyState.InSettlement ? 0.6 : horses.Count == 0 ? 0 : horses.Average(h => Horses.Grazing(Nav.TerrainAt(p.Position).Type, Campaign.BreedOf(h)));
            // Only the share that grazing does not cover must come from food: a need of 10 at
            // grazing 0.4 takes 6 food.
            herd.FeedFromFood = herd.FeedNeed * (1 - herd.Grazing);
            return herd;
        }

        /// <summary>
        /// Reports the riding and herding multipliers through the caller's callback. Nothing is
        /// reported for a null party or one without horses.
        /// </summary>
        internal void HorseSpeedFactors(Party p, Action<string, double> factor)
        {
            if (p == null || !C.PartyHorses(p).Any()) return;
            var herd = Herd(p);
            factor("Horses: " + herd.Riders + " riding, " + herd.Remounted + " remounted", herd.SpeedFactor);
            factor("Herding " + herd.Loose + " loose animals", herd.HerdingFactor);
        }

        /// <summary>
        /// Gives 0 when the horse ledger is absent or the party has no horses.
        /// </summary>
        public double HorseCargoCapacity(Party p) { return p != null && State.Horses?.Horses != null && C.PartyHorses(p).Any() ? Herd(p).PackCapacity : 0; }

        /// <summary>
        /// A party counts as marching only if it is active, out of any encounter, holds a moving
        /// order that has a path, and has finished its wait.
        /// </summary>
        internal bool PartyMarching(Party p) { return p != null && p.State == PartyState.Active && string.IsNullOrEmpty(p.EncounterId) && p.Order.Kind != OrderKind.None && p.Order.Kind != OrderKind.Hold && p.Order.HasPath && p.WaitUntilMinute <= State.Clock.Minute; }

        internal IEnumerable<Party> PartiesWithHorses()
        {
            var horses = State.Horses?.Horses?.Values;
            // Parties are found through the places of their horses, then deduplicated and sorted
            // by ordinal id so they are processed in a fixed order. Only live player-clan parties
            // are kept.
            return (horses ?? Enumerable.Empty<HorseState>()).Where(h => h != null && h.Place == HorsePlace.Party).Select(h => h.PlaceId).Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).Select(id => State.Parties.Get(id)).Where(p => p != null && p.ClanId == State.PlayerClanId && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded).ToList();
        }

        internal void HourlyHorses()
        {
            var ledger = State.Horses;
            if (ledger == null || ledger.Horses == null || ledger.Horses.Count == 0) return;
            // The per-hero riding credit resets on the first hourly tick of each new day.
            if (ledger.TravelRidingDay != State.Clock.Day) { ledger.TravelRidingToday.Clear(); ledger.TravelRidingDay = State.Clock.Day; }
            foreach (var p in PartiesWithHorses())
                HourlyHerd(p);
        }

        internal void HourlyHerd(Party p)
        {
            var ledger = State.Horses;
            var horses = C.PartyHorses(p).ToList();
            if (horses.Count == 0) return;
            // The player's own party counts as marching only while the player's activity is
            // travelling.
            var marching = PartyMarching(p) && (p.Id != State.PlayerPartyId || State.Player.Activity == PlayerActivity.Travelling);
            var herd = Herd(p);
            var working = new HashSet<HorseState>();
            foreach (var hero in C.PresentClanHeroes(p).Where(C.HeroRides))
            {
                var horse = C.HeroMount(hero);
                // Ridden mounts are marked as working even when halted, but the gains and fatigue
                // below apply only on the march.
                working.Add(horse);
                if (!marching) continue;
                double spent;
                ledger.TravelRidingToday.TryGetValue(hero.Id, out spent);
                // Riding credit is at most 1.5 an hour and 40 a day per hero. With 39 already
                // spent, the credit is 1; with 40 spent, it is 0 and no experience is granted.
                var credit = Math.Min(1.5, 40 - spent);
                if (credit > 0)
                {
                    ledger.TravelRidingToday[hero.Id] = spent + credit;
                    // A palfrey multiplies the granted experience by 1.25, but the daily ledger
                    // records only the unmultiplied credit.
                    C.GrantSkillExperience(hero, "riding", credit * (Campaign.BreedOf(horse)?.Id == "breed.palfrey" ? 1.25 : 1.0), true);
                }
                AddBond(horse, hero, 0.40);
                horse.Experience += 1.0 * (C.HasHeroPerk(hero, "perk.riding.trainer") ? 1.5 : 1);
                // Heroes with the endurance perk do not tire their mount; fatigue never rises
                // above 1.
                if (!C.HasHeroPerk(hero, "perk.riding.endurance")) horse.Fatigue = Math.Min(1, horse.Fatigue + Horses.FatiguePerHour(horse.Stamina));
            }
            if (marching)
                foreach (var mount in horses.Where(C.SpareRidingHorse).OrderByDescending(h => C.HorseCurrentStats(h).Speed).ThenBy(h => h.Id, StringComparer.Ordinal).Take(herd.Remounted))
                {
                    working.Add(mount);
                    mount.Fatigue = Math.Min(1, mount.Fatigue + Horses.FatiguePerHour(mount.Stamina) * 0.8);
                    mount.Experience += 0.5;
                }
            // Idle horses recover 0.06 fatigue an hour, or 0.078 with the groom perk.
            var rest = 0.06 * (C.PartyHasRidingPerk(p, "perk.riding.groom") ? 1.3 : 1);
            // When the party is halted every horse rests, ridden ones included; on the march only
            // the idle ones do.
            foreach (var h in horses.Where(h => !working.Contains(h) || !marching))
                if (h.Fatigue > 0) h.Fatigue = Math.Max(0, h.Fatigue - rest);
        }

        internal void AddBond(HorseState horse, Hero hero, double amount)
        {
            // Nothing happens for null arguments or amounts that are not positive, so bond is
            // never lowered here.
            if (horse == null || hero == null || amount <= 0) return;
            if (horse.Bond == null) horse.Bond = new SortedDictionary<string, double>(StringComparer.Ordinal);
            var multiplier = (C.HasHeroPerk(hero, "perk.riding.horse_whisperer") ? 1.5 : 1.0) * (C.HasHeroPerk(hero, "perk.riding.born_in_the_saddle") ? 2.0 : 1);
            // Bond is capped at 100 and rounded to 3 decimals. For example, 0.4 with both perks
            // becomes 0.4 × 1.5 × 2 = 1.2.
            horse.Bond[hero.Id] = Math.Round(Math.Min(100, C.HorseBond(horse, hero.Id) + amount * multiplier), 3);
        }

        internal void DailyHorses()
        {
            var ledger = State.Horses;
            // LastDailyDay makes the daily pass run only once per clock day, however often it is
            // called.
            if (ledger == null || ledger.Horses == null || ledger.LastDailyDay == State.Clock.Day) return;
            ledger.LastDailyDay = State.Clock.Day;
            C.PruneHorseMarkets();
            // Owners are reconciled before feeding, so horses of destroyed or foreign parties are
            // already gone when herds eat.
            ReconcileHorseOwners();
            var rng = State.Random.Get("horses");
            foreach (var p in PartiesWithHorses())
                FeedHerd(p);
            var vet = C.ClanHasRidingPerk("perk.riding.veterinarian");
            foreach (var horse in C.ClanHorses().ToList())
            {
                var rider = C.HorseRider(horse);
                // Bonds with anyone other than the horse's current, actively riding rider fade by
                // 0.20 a day. A bond is dropped once it reaches 0 or its hero is dead.
                foreach (var bonded in horse.Bond.Keys.ToList())
                    if (rider == null || bonded != rider.Id || !C.HeroRides(rider))
                    {
                        var eased = horse.Bond[bonded] - 0.20;
                        if (eased <= 0 || State.Heroes.Get(bonded)?.State == HeroState.Dead) horse.Bond.Remove(bonded);
                        else horse.Bond[bonded] = Math.Round(eased, 3);
                    }
                var atStud = horse.Place == HorsePlace.Stud;
                // A horse gets a good night at a stud, or in a party with the groom perk; this
                // gives a 30% chance of one extra healing day.
                var night = atStud || horse.Place == HorsePlace.Party && C.PartyHasRidingPerk(State.Parties.Get(horse.PlaceId), "perk.riding.groom");
                if (horse.Injury != HorseInjury.None)
                {
                    // Without a clan veterinarian, a gravely injured horse has a 3% chance each
                    // day of dying of its wounds.
                    if (horse.Injury == HorseInjury.Grave && !vet && rng.Chance(0.03))
                    {
                        HorseDied(horse, horse.Name + " died of " + (horse.Sex == HorseSex.Mare ? "her" : "his") + " wounds.");
                        continue;
                    }
                    // Healing removes 1 injury day, plus 1 with a vet, plus 1 at a stud, plus 1 on
                    // a good-night roll. A stud horse with a vet therefore heals 3 or 4 days at
                    // once.
                    var healing = 1 + (vet ? 1 : 0) + (atStud ? 1 : 0) + (night && rng.Chance(0.3) ? 1 : 0);
                    horse.InjuryDays = Math.Max(0, horse.InjuryDays - healing);
                    if (horse.InjuryDays == 0) horse.Injury = HorseInjury.None;
                }
                if (atStud)
                {
                    // Stud life restores 0.1 condition, clears fatigue entirely and trains the
                    // horse.
                    horse.Condition = Math.Min(1, horse.Condition + 0.1);
                    horse.Fatigue = 0;
                    horse.Experience += 2 * (C.ClanHasRidingPerk("perk.riding.trainer") ? 1.5 : 1);
                }
                var age = C.HorseAge(horse);
                // The old-age roll comes after healing and stud care, and a horse that dies skips
                // foaling.
                if (rng.Chance(Horses.OldAgeDeathChance(age))) { HorseDied(horse, horse.Name + " died peacefully of old age at " + age.ToString("0", CultureInfo.InvariantCulture) + "."); continue; }
                // A PregnantSinceDay of -1 means the mare is not in foal; she foals once the
                // gestation days have elapsed.
                if (horse.PregnantSinceDay >= 0 && State.Clock.Day - horse.PregnantSinceDay >= C.GestationDays())
                {
                    horse.PregnantSinceDay = -1; horse.LastFoalDay = State.Clock.Day;
                    // A foal is born only at a stud; a mare anywhere else looks up an empty id and
                    // loses the foal.
                    var stud = State.Settlements.Get(horse.Place == HorsePlace.Stud ? horse.PlaceId : "");
                    if (stud != null)
                    {
                        var foal = C.Foal(horse, stud);
                        ledger.Horses[foal.Id] = foal;
                        var log = horse.Name + " foaled a " + (foal.Sex == HorseSex.Mare ? "filly" : "colt") + ", " + foal.Name + ", at " + stud.Name + ".";
                        State.AddLog(LogCategory.Economy, log, stud.Id); C.Raise(CampaignEventKind.Info, log, false, stud.Id);
                    }
                    else State.AddLog(LogCategory.Economy, horse.Name + " lost her foal on the march. Mares in foal belong at a stud farm.");
                    // The sire traits are cleared whether or not a foal was born.
                    horse.FoalSireTraits = new List<double>();
                }
            }
            // Upkeep is charged after the horse loop, so horses that died today are not billed.
            PayStudUpkeep();
        }

        internal void FeedHerd(Party p)
        {
            var horses = C.PartyHorses(p).ToList();
            if (horses.Count == 0) return;
            var herd = Herd(p);
            var need = herd.FeedFromFood;
            // Food comes from cargo for parties that eat cargo food, otherwise from p.Food; never
            // more than the need or than what is available.
            var spent = Math.Min(C.EatsCargoFood(p) ? C.FoodSupply(p) : Math.Max(0, p.Food), need);
            if (C.EatsCargoFood(p)) C.TakeFood(p, spent); else p.Food = Math.Max(0, p.Food - spent);
            // A zero need counts as fully fed, which avoids dividing by zero.
            var ratio = need <= 1e-9 ? 1 : spent / need;
            foreach (var h in horses)
            {
                // Effective feed blends grazing with the fed share. For grazing 0.4 and ratio 0.5
                // it is 0.7, and condition falls by 0.12 × 0.3 = 0.036.
                var feed = herd.Grazing + (1 - herd.Grazing) * ratio;
                // Full feed adds 0.05 condition; condition always stays between 0.2 and 1.
                h.Condition = Math.Round(Math.Max(0.2, Math.Min(1, h.Condition + (feed >= 0.999 ? 0.05 : -0.12 * (1 - feed)))), 3);
            }
            // The hunger warning is raised only for the player's own party.
            if (ratio < 0.999 && p.Id == State.PlayerPartyId) C.Raise(CampaignEventKind.Warning, "Your horses are going hungry: the land gives them little and your food has run out.", false);
        }

        internal void PayStudUpkeep()
        {
            foreach (var farm in State.Horses.StudFarms.ToList())
            {
                // LastUpkeepDay makes each farm pay at most once per day.
                if (farm.LastUpkeepDay == State.Clock.Day) continue;
                farm.LastUpkeepDay = State.Clock.Day;
                var village = State.Settlements.Get(farm.SettlementId);
                var size = C.StudHorses(farm.SettlementId).Count();
                // Upkeep is 15 plus 2 per horse at the farm, so 5 horses cost 25.
                var cost = 15L + 2L * size;
                // The negated result of Transact is compared with the cost. When it falls short,
                // each horse at that farm loses 0.1 condition, floored at 0.2.
                if (-State.Transact(State.PlayerClan, -cost, LedgerAccount.Horses, "Stud farm upkeep at " + (village?.Name ?? farm.SettlementId), true) < cost)
                    foreach (var h in C.StudHorses(farm.SettlementId)) h.Condition = Math.Max(0.2, h.Condition - 0.1);
            }
        }

        internal void HorseFollows(Hero hero, Party from, Party to)
        {
            var horse = C.Horse(hero?.MountId);
            // The hero's horse moves only if it is with a party and, when from is given, with that
            // party. A null from skips the second check.
            if (horse == null || to == null || horse.Place != HorsePlace.Party || from != null && horse.PlaceId != from.Id) return;
            horse.PlaceId = to.Id;
        }

        internal void ReuniteHorses(Party source, Party target)
        {
            // Does nothing for null parties or when a party would merge into itself.
            if (source == null || target == null || source.Id == target.Id) return;
            foreach (var horse in C.PartyHorses(source).ToList())
                horse.PlaceId = target.Id;
        }

        internal void ReconcileHorseOwners()
        {
            foreach (var hero in State.Heroes)
                if (!string.IsNullOrEmpty(hero.MountId))
                {
                    var mount = C.Horse(hero.MountId);
                    // A mount link is cleared when the horse is missing or at market, or when the
                    // hero is dead or outside the player clan.
                    if (mount == null || mount.Place == HorsePlace.Market || hero.ClanId != State.PlayerClanId || hero.State == HeroState.Dead) hero.MountId = "";
                }
            foreach (var horse in C.ClanHorses().Where(h => h.Place == HorsePlace.Party).ToList())
            {
                var party = State.Parties.Get(horse.PlaceId);
                // Horses kept by a missing, destroyed or non-player party are written off as lost.
                if (party == null || party.State == PartyState.Destroyed || party.ClanId != State.PlayerClanId)
                    HorseLost(horse, horse.Name + " was lost with " + (party?.Name ?? "its party") + ".");
            }
            // Stud farms whose settlement no longer exists are dropped from the ledger.
            foreach (var farm in State.Horses.StudFarms.ToList())
                if (State.Settlements.Get(farm.SettlementId) == null) State.Horses.StudFarms.Remove(farm);
        }

        /// <summary>
        /// Horses at market are logged but raise no campaign event.
        /// </summary>
        internal void HorseDied(HorseState horse, string message) { RemoveHorse(horse); State.AddLog(LogCategory.Info, message); if (horse.Place != HorsePlace.Market) C.Raise(CampaignEventKind.Info, message, false); }

        internal void HorseLost(HorseState horse, string message) { RemoveHorse(horse); State.AddLog(LogCategory.Info, message); }

        /// <summary>
        /// The rider is looked up before the entry is removed, so its MountId can still be cleared.
        /// </summary>
        internal void RemoveHorse(HorseState horse) { var rider = C.HorseRider(horse); if (rider != null) rider.MountId = ""; State.Horses.Horses.Remove(horse.Id); }

        internal void RaidStudFarm(Settlement village)
        {
            if (village == null || C.StudFarm(village.Id) == null) return;
            var rng = State.Random.Get("horses"); // own stream: raids never shift battle or simulation rolls
            // Each stud horse is driven off independently with a 30% chance; the list is built
            // before any removal.
            var driven = C.StudHorses(village.Id).Where(_ => rng.Chance(0.30)).ToList();
            foreach (var horse in driven) HorseLost(horse, horse.Name + " was driven off by raiders at " + village.Name + ".");
            if (driven.Count > 0) C.Raise(CampaignEventKind.Warning, "Raiders drove off " + driven.Count + " horse" + (driven.Count == 1 ? "" : "s") + " from your stud farm at " + village.Name + ".", false, village.Id);
        }

        internal string SeizeHerd(Party source, ICollection<string> keptRiders = null)
        {
            if (source == null) return "";
            var lost = 0;
            foreach (var horse in C.PartyHorses(source).ToList())
            {
                var rider = C.HorseRider(horse);
                // A horse is kept only when its rider is active and in this party and, if
                // keptRiders is given, is listed there. A null list keeps all such riders.
                if (rider != null && rider.PartyId == source.Id && rider.State == HeroState.Active && (keptRiders == null || keptRiders.Contains(rider.Id))) continue;
                HorseLost(horse, horse.Name + " was lost in the rout."); lost++;
            }
            // Gives an empty string when nothing was lost, otherwise a summary line for the rout.
            return lost == 0 ? "" : source.Name + " lost " + lost + " horse" + (lost == 1 ? "" : "s") + " in the rout.";
        }

        // ---------------- Horses: battle handoff ----------------
        public MountSpec MountForBattle(Hero hero)
        {
            if (!C.HeroRides(hero)) return C.LordMountForBattle(hero); // Lords keep their generated steeds.
            var h = C.HeroMount(hero); var b = Campaign.BreedOf(h); var stats = C.HorseCurrentStats(h);
            var bond = C.HorseBond(h, hero.Id);
            // Riding skill counts up to 300.
            double skill = Math.Max(0, Math.Min(300, hero.Skill("riding")));
            // Cohesion adds skill/1000 and bond/2000 plus perk bonuses. Skill 150 and bond 100
            // give 1 + 0.15 + 0.05 = 1.2.
            var cohesion = 1 + skill / 1000 + bond / 2000 + (C.HasHeroPerk(hero, "perk.riding.nimble_rider") ? 0.05 : 0) + (C.HasHeroPerk(hero, "perk.riding.war_rider") ? 0.10 : 0);
            // Full fatigue cuts speed by 30%; only speed is winded, and charge and hit points get
            // no cohesion bonus.
            var winded = 1 - 0.3 * Math.Max(0, Math.Min(1, h.Fatigue));
            return new MountSpec { HorseId = h.Id, Name = h.Name, BreedId = b.Id, Coat = h.Coat, Heavy = b.Heavy,
                Speed = Math.Round(stats.Speed * cohesion * winded, 2), Manoeuvre = Math.Round(stats.Manoeuvre * cohesion, 2),
                Charge = Math.Round(stats.Charge * (C.HasHeroPerk(hero, "perk.riding.lancer") ? 1.15 : 1), 2), HitPoints = Math.Round(stats.HitPoints * (C.HasHeroPerk(hero, "perk.riding.cavalier") ? 1.10 : 1), 1),
                Size = b.Size, RiderHealthBonus = C.HasHeroPerk(hero, "perk.riding.centaur") ? 0.10 : 0 };
        }

        internal void ApplyHorseBattleOutcome(Combatant c, CombatOutcome heroOutcome, CombatOutcome mountOutcome, bool heroCaptured, bool heroDied, bool won, bool simulated, RandomStream rng, List<string> lines, Party captor = null)
        {
            var scene = c == null ? null : c.Mount;
            var hero = State.Heroes.Get((c == null ? null : c.HeroId) ?? ""); var horse = C.Horse(scene == null ? null : scene.HorseId);
            // Lord horses are handled by LordHorsesSystem, and only when no clan horse matches the
            // scene mount.
            if (horse == null && C.LordHorsesSystem.ApplyLordHorseOutcome(c, heroOutcome, mountOutcome, heroCaptured, heroDied, simulated, captor, rng, lines)) return; // Lord fallback handled by LordHorsesSystem
            if (scene == null || horse == null || hero == null || horse.Place == HorsePlace.Market) return;
            // Horses of heroes who were never deployed and not downed are left untouched.
            if (!c.EverDeployed && heroOutcome != CombatOutcome.Downed) return; // Heroes who never took the field leave their horses untouched.
            var bond = C.HorseBond(horse, hero.Id);
            var killed = mountOutcome == CombatOutcome.Downed || simulated && mountOutcome == CombatOutcome.Downed && rng.Chance(heroOutcome == CombatOutcome.Downed ? 0.35 : 0.05);
            // Riding experience and bond are gained only by heroes who survive uncaptured. That is
            // 30 experience, plus 15 on a win, doubled by rough rider.
            if (!heroDied && !heroCaptured)
            {
                C.GrantSkillExperience(hero, "riding", (30 + (won ? 15 : 0)) * (C.HasHeroPerk(hero, "perk.riding.rough_rider") ? 2 : 1), true);
                AddBond(horse, hero, 4);
            }
            horse.Battles++;
            horse.Experience += 25 * (C.HasHeroPerk(hero, "perk.riding.trainer") ? 1.5 : 1);
            horse.Fatigue = Math.Min(1, horse.Fatigue + 0.25);
            if (killed)
            {
                // The death chance is 0.45 minus bond/400, floored at 0.15; a bond of 100 gives
                // 0.20.
                if (rng.Chance(Math.Max(0.15, 0.45 - bond / 400))) { lines.Add(horse.Name + ", " + hero.Name + "'s horse, was killed."); HorseDied(horse, horse.Name + " was killed in battle under " + hero.Name + "."); return; }
                var mingled = rng.Chance(0.4);
                // A downed horse that survives is gravely hurt 40% of the time, with longer injury
                // days, and lamed otherwise.
                Injure(horse, mingled ? HorseInjury.Grave : HorseInjury.Lame, mingled ? rng.Range(20, 41) : rng.Range(8, 21), rng);
                lines.Add(horse.Name + ", " + hero.Name + "'s horse, was " + (mingled ? "gravely hurt" : "lamed") + ".");
            }
            else if (heroOutcome == CombatOutcome.Downed && rng.Chance(0.25)) { Injure(horse, HorseInjury.Bruised, rng.Range(3, 8), rng); lines.Add(horse.Name + " came out of the fight bruised."); }
            // A captured hero's horse is lost after any injury has been applied.
            if (heroCaptured) { lines.Add(horse.Name + " was taken with " + hero.Name + "."); HorseLost(horse, horse.Name + " was taken by the enemy with " + hero.Name + "."); }
        }

        internal static void Injure(HorseState horse, HorseInjury injury, int days, RandomStream rng)
        {
            // An injury that is no worse than the current one never lowers the severity; it only
            // extends the days if they are longer.
            if (injury <= horse.Injury) { horse.InjuryDays = Math.Max(horse.InjuryDays, days); return; }
            horse.Injury = injury; horse.InjuryDays = days;
            // A newly grave injury has a 25% chance of a permanent 5% loss to speed, manoeuvre or
            // hit points.
            if (injury == HorseInjury.Grave && rng.Chance(0.25)) switch (rng.Range(0, 3)) { case 0: horse.Speed = Math.Round(horse.Speed * 0.95, 2); break; case 1: horse.Manoeuvre = Math.Round(horse.Manoeuvre * 0.95, 2); break; default: horse.HitPoints = Math.Round(horse.HitPoints * 0.95, 1); break; }
        }
    }
}
