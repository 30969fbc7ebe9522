/*
 * Runs arena tournaments on top of the hosting campaign's state, keeping no state of its own:
 * every running tournament sits in State.Tournaments.Active, and the one carrying a Run is the
 * player's. EnsureTournaments posts the first board once, and DailyTournaments then calls off,
 * holds and announces tournaments the player is not in, simulating them whole. The player's path
 * runs through JoinTournament, then PrepareTournamentMatch, BeginTournamentMatch and one of the
 * Complete, Skip, Abort or Withdraw calls. Each of those feeds ContinueTournament, which simulates
 * and draws rounds until the player must act again or ConcludeTournament settles prize, renown and
 * bets. Draws come from the shared "tournaments" stream; only the odds estimate uses its own
 * seeded stream. A battle result is accepted only when its attempt id matches the one
 * BeginTournamentMatch stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    // Arena tournaments: announcing them and their prizes, gathering contenders, drawing and
    // simulating rounds, the player's own matches, bets and watching, and the final result.
    internal sealed class TournamentsSystem {
        /// <summary>
        /// The hosting campaign, set once in the constructor; the three properties below read
        /// content, rules and state through it.
        /// </summary>
        private readonly Campaign C;
        internal TournamentsSystem(Campaign host) { C = host; }

        private ContentDatabase Content => C.Content;
        private CampaignRules Rules => C.Rules;
        private CampaignState State => C.State;

        /// <summary>
        /// Replaces any null collection with an empty one, so later code can dereference these
        /// fields with the null-forgiving operator. The state is touched only when something was
        /// actually filled in.
        /// </summary>
        public void EnsureTournamentFields() {
            var changed = false;
            if (State.Tournaments == null) { State.Tournaments = new TournamentsState(); changed = true; }
            if (State.Tournaments.Active == null) { State.Tournaments.Active = new List<TournamentState>(); changed = true; }
            if (State.Tournaments.Heard == null) { State.Tournaments.Heard = new List<string>(); changed = true; }
            if (State.Tournaments.Wins == null) {
                State.Tournaments.Wins = new SortedDictionary<string, int>(StringComparer.Ordinal);
                changed = true;
            }
            // Win counts are seeded here only for a state that has already started; before the
            // start, EnsureTournaments does the seeding itself.
            if (!State.Tournaments.WinsSeeded && State.Tournaments.Started) { SeedTournamentWins(); changed = true; }
            foreach (var t in State.Tournaments.Active) {
                if (t.Prize == null) { t.Prize = new TournamentPrizeState(); changed = true; }
                if (t.Run != null) {
                    if (t.Run.Fighters == null) { t.Run.Fighters = new List<TournamentFighterState>(); changed = true; }
                    if (t.Run.Matches == null) { t.Run.Matches = new List<TournamentMatchState>(); changed = true; }
                    // An empty AttemptId means no battle is under way for this run; bets, fights,
                    // watching and withdrawal all test its length.
                    if (t.Run.AttemptId == null) { t.Run.AttemptId = ""; changed = true; }
                }
            }
            if (State.Tournaments.LastResult != null && State.Tournaments.LastResult.Lines == null) {
                State.Tournaments.LastResult.Lines = new List<string>();
                changed = true;
            }
            if (changed) State.Touch();
        }

        // How many tournaments each grown lord or companion is thought to have won by now: more for
        // the older and the stronger, scaled by a hash so not everyone gets the same count.
        private void SeedTournamentWins() {
            // Heroes of the player's clan, the dead and those not yet grown get no seeded wins.
            var list = State.Tournaments.Wins!;
            var pool = State.Heroes.Where(h =>
                    (h.Occupation == HeroOccupation.Lord || h.Occupation == HeroOccupation.Companion) &&
                    h.State != HeroState.Dead && h.ClanId != State.PlayerClanId && C.IsGrown(h))
                .ToList();
            var powers = pool.Select(h => C.UnitPower(h.UnitId)).OrderBy(x => x).ToList();
            // Takes the middle entry of the sorted powers, or the upper of the two middle ones
            // when the count is even. The 1e-6 floor keeps the division below finite, and an empty
            // pool falls back to 1.
            var median = powers.Count == 0 ? 1d : Math.Max(1e-6, powers[powers.Count / 2]);
            foreach (var h in pool) {
                // Counts years past 18, capped at 30. A 42-year-old gives 24, and anyone 48 or
                // older gives 30.
                var over = Math.Max(0d, Math.Min(30d, C.HeroAge(h) - 18));
                // Power relative to the median, clamped to 0.5–1.6. A hero at twice the median
                // counts as 1.6, and one at a third counts as 0.5.
                var factor = Math.Max(0.5, Math.Min(1.6, C.UnitPower(h.UnitId) / median));
                var hash = StableHash.Combine(StableHash.Fnv1a64(State.CampaignId ?? ""), StableHash.Fnv1a64(h.Id));
                // Keeps the top 53 bits of the 64-bit hash and scales them by 2^53, giving a value
                // in [0, 1). The same campaign id and hero id always give the same value.
                var u = (hash >> 11) * (1.0 / 9007199254740992.0);
                // Squaring u leans the counts toward few wins. Example: a lord aged 42 at median
                // power with u = 0.5 gives 24/8 × 1 × 2 × 0.25 = 1.5, floored to 1. Because u is
                // below 1, a lord tops out at 11 wins and a companion at 7.
                var count = (int)Math.Floor(over / 8 * factor * 2 * u * u * (h.Occupation == HeroOccupation.Lord ? 1 : 0.6));
                // Zero counts are not stored, so the dictionary only ever holds heroes with at
                // least one win.
                if (count > 0) list[h.Id] = count;
            }
            State.Tournaments.WinsSeeded = true;
        }

        internal void RecordTournamentWin(TournamentFighterState? champion) {
            // Locals have no hero record; only known heroes are counted.
            if (string.IsNullOrEmpty(champion?.HeroId) || State.Heroes.Get(champion.HeroId) == null) return;
            var wins = State.Tournaments!.Wins!;
            // Adds one to the hero's count, starting from zero when the hero has no entry yet.
            wins[champion.HeroId] = (wins.TryGetValue(champion.HeroId, out var w) ? w : 0) + 1;
        }

        // Most-won first; ties by name, then id. Only living heroes with at least one win.
        public List<KeyValuePair<Hero, int>> TournamentLeaderboard() {
            // With no wins dictionary the result is simply empty. Ids that no longer resolve to a
            // hero are dropped before sorting.
            return (State.Tournaments?.Wins ?? new SortedDictionary<string, int>(StringComparer.Ordinal))
                .Where(e => e.Value > 0)
                .Select(e => new KeyValuePair<Hero?, int>(State.Heroes.Get(e.Key), e.Value))
                .Where(e => e.Key != null && e.Key!.State != HeroState.Dead)
                .OrderByDescending(e => e.Value)
                .ThenBy(e => e.Key!.Name, StringComparer.Ordinal)
                .ThenBy(e => e.Key!.Id, StringComparer.Ordinal)
                .ToList()!;
        }

        /// <summary>
        /// A null hero id is looked up as "", and any miss returns 0.
        /// </summary>
        public int TournamentWins(string heroId) =>
            State.Tournaments?.Wins != null && State.Tournaments.Wins.TryGetValue(heroId ?? "", out var n) ? n : 0;

        // ---------- hearing of tournaments ----------

        public void HearOfTournament(string id) {
            var heard = State.Tournaments!.Heard!;
            // Every call also prunes ids of tournaments that have ended, so Heard never outgrows
            // the running list.
            heard.RemoveAll(x => !State.Tournaments.Active!.Any(t => t.Id == x)); // tidy: only running ones
            // Ids of tournaments that are not running, or are already heard, are ignored; the
            // state is touched either way.
            if (State.Tournaments.Active!.Any(t => t.Id == id) && !heard.Contains(id)) heard.Add(id);
            State.Touch();
        }

        // The running tournaments the player has heard of.
        public IEnumerable<TournamentState> HeardTournaments =>
            ActiveTournaments.Where(t => State.Tournaments!.Heard?.Contains(t.Id) ?? false);

        /// <summary>
        /// Soonest-ending first, with the id as a tie-break so that equal end times keep a stable
        /// order.
        /// </summary>
        public IEnumerable<TournamentState> ActiveTournaments =>
            (State.Tournaments?.Active ?? new List<TournamentState>())
            .OrderBy(t => t.EndMinute)
            .ThenBy(t => t.Id, StringComparer.Ordinal);

        /// <summary>
        /// Returns the first match in list order; TournamentHostReason refuses a second tournament
        /// in a town that already has one.
        /// </summary>
        public TournamentState? TournamentAt(string townId) =>
            State.Tournaments?.Active?.FirstOrDefault(t => t.TownId == townId);

        /// <summary>
        /// The player's tournament is the one with a Run attached. JoinTournament refuses to attach
        /// a second while one exists.
        /// </summary>
        public TournamentState? PlayerTournament =>
            State.Tournaments?.Active?.FirstOrDefault(t => t.Run != null);

        /// <summary>
        /// Returns "" when the player is free of tournaments, otherwise the message to show.
        /// </summary>
        public string TournamentBusyReason() => PlayerTournament == null
            ? ""
            : "Finish the tournament, or pull out, first.";

        // ---------- the board ----------

        // On a fresh start, about a quarter of the towns able to host one post a tournament.
        public void EnsureTournaments() {
            EnsureTournamentFields();
            // Runs once per campaign: the Started flag set below makes every later call return
            // here.
            if (State.Tournaments!.Started) return;
            if (!State.Tournaments.WinsSeeded) SeedTournamentWins();
            var rng = State.Random.Get("tournaments");
            foreach (var town in C.Towns()) {
                if (TournamentHostReason(town).Length > 0) continue;
                // With the range's exclusive upper bound, each first-board tournament ends 3 to 14
                // days out, which staggers the initial endings. Passing log: false keeps the
                // opening board out of the log.
                if (!rng.Chance(0.25)) continue;
                AnnounceTournament(town, rng, rng.Range(3, 15), log: false);
            }
            State.Tournaments.Started = true;
            State.Touch();
        }

        // "" when the town may host one.
        public string TournamentHostReason(Settlement? town) {
            // Checked in order: a town at all, a rightful non-bandit owner, no siege, and no
            // tournament already there. The first failing check supplies the message.
            if (town == null || town.Type != SettlementType.Town) return "Only towns hold tournaments.";
            var owner = State.Clans.Get(town.OwnerClanId);
            if (owner == null || owner.IsBandit || owner.IsEliminated) return "The town has no rightful holder.";
            if (C.IsSettlementBesieged(town)) return "The town is under siege.";
            if (TournamentAt(town.Id) != null) return "There's already a tournament on here.";
            return "";
        }

        // One held a fortnight from now. Returns null when the town can't host one.
        public TournamentState? AnnounceTournamentAt(string townId) {
            EnsureTournamentFields();
            var town = State.Settlements.Get(townId ?? "");
            if (TournamentHostReason(town).Length > 0) return null;
            // Unlike the daily announcements, this is logged and always runs a fixed 14 days.
            var t = AnnounceTournament(town, State.Random.Get("tournaments"), 14, log: true);
            State.Touch();
            return t;
        }

        internal TournamentState AnnounceTournament(Settlement town, RandomStream rng, int days, bool log) {
            // Ids come from an ever-rising counter formatted with the invariant culture, so they
            // are never reused. EndMinute counts 1440 minutes a day, so 14 days comes to 20160
            // minutes.
            var t = new TournamentState {
                Id = "tournament." + State.Tournaments!.NextNumber++.ToString(System.Globalization.CultureInfo.InvariantCulture),
                TownId = town.Id,
                AnnouncedMinute = State.Clock.Minute,
                EndMinute = State.Clock.Minute + days * 1440L,
                Prize = CreateTournamentPrize(town, rng)
            };
            State.Tournaments.Active!.Add(t);
            if (log) State.AddLog(LogCategory.Info, town.Name + " announced a tournament. The prize is " +
                t.Prize.Name + ".", town.Id);
            return t;
        }

        // ---------- held days ----------

        internal void DailyTournaments() {
            EnsureTournamentFields();
            // On a campaign not yet started, the first daily call only posts the opening board;
            // nothing is held that day.
            if (!State.Tournaments!.Started) { EnsureTournaments(); return; }
            var rng = State.Random.Get("tournaments");
            // Iterates a copy because tournaments are removed from Active inside the loop.
            foreach (var t in State.Tournaments.Active!.ToList()) {
                if (t.Run != null) continue; // the player's: settled through their own matches
                var town = State.Settlements.Get(t.TownId);
                // A tournament whose town has vanished, stopped being a town, or come under siege
                // is dropped. The call-off is logged only when the town still exists to name.
                if (town == null || town.Type != SettlementType.Town || C.IsSettlementBesieged(town)) {
                    State.Tournaments.Active.Remove(t);
                    if (town != null) State.AddLog(LogCategory.Info,
                        "The tournament at " + town.Name + " was called off.", town.Id);
                    continue;
                }
                // Held on the first daily call at or after its end minute.
                if (State.Clock.Minute < t.EndMinute) continue;
                HoldTournament(t, town, rng);
            }
            foreach (var town in C.Towns()) {
                if (TournamentHostReason(town).Length > 0) continue;
                // Each eligible town has a 2.5% chance a day, so about one new tournament a day
                // across forty eligible towns. A town whose tournament was just held or called off
                // is already eligible again here.
                if (!rng.Chance(0.025)) continue;
                AnnounceTournament(town, rng, 14, log: true);
            }
        }

        // A tournament without the player: every round simulated, the champion credited.
        internal void HoldTournament(TournamentState t, Settlement town, RandomStream rng) {
            // Without the player there are no companions, and no lords of the player's clan, so
            // only lords and locals take part.
            var run = new TournamentRunState { Fighters = GatherFighters(town, false, rng) };
            // Plays every round to the end. Fighters left over by a draw sit that round out and
            // stay in.
            while (run.Round < Tournaments.Rounds) {
                DrawRound(run, rng);
                foreach (var m in RoundMatches(run).Where(m => m.Winner < 0).ToList()) SimulateMatch(run, m, rng);
                run.Round++;
            }
            // Takes the first fighter still in, in gathering order, as champion.
            var champion = run.Fighters.FirstOrDefault(f => !f.Eliminated);
            // The tournament is removed before the champion check, so one with no fighters simply
            // disappears.
            State.Tournaments!.Active!.Remove(t);
            if (champion == null) return;       // nobody fit to fight: nothing won
            // Locals carry no hero id, so only a lord's win is counted toward the leaderboard.
            RecordTournamentWin(champion);
            if (champion.Kind == TournamentFighterKind.Lord) {
                var championClan = State.Clans.Get(champion.ClanId);
                // A winning lord's clan gains 3 renown; a local's win gives no renown to anyone.
                if (championClan != null) championClan.Renown += 3;
                State.AddLog(LogCategory.Info, champion.Name + (championClan == null ? "" : " of " + championClan.Name) +
                    " won the tournament at " + town.Name + " and took the prize: " + t.Prize.Name + ".", town.Id, champion.HeroId);
            } else {
                State.AddLog(LogCategory.Info, champion.Name + ", a local " +
                    (C.UnitDef(champion.UnitId)?.Name ?? "fighter").ToLowerInvariant() +
                    ", won the tournament at " + town.Name + " and took the prize: " + t.Prize.Name + ".", town.Id);
            }
        }

        internal TournamentPrizeState CreateTournamentPrize(Settlement town, RandomStream rng) {
            // A weapon or a horse, or an ability while one is left to offer; drawn evenly.
            var kinds = new List<TournamentPrizeKind> { TournamentPrizeKind.Weapon, TournamentPrizeKind.Horse };
            var abilities = PrizeAbilities();
            // With an ability available, each of the three kinds has a 1/3 chance; without one,
            // weapon and horse are 1/2 each.
            if (abilities.Count > 0) kinds.Add(TournamentPrizeKind.Ability);
            var chosen = kinds[rng.Range(0, kinds.Count)];
            if (chosen == TournamentPrizeKind.Ability) {
                var ability = abilities[rng.Range(0, abilities.Count)];
                return new TournamentPrizeState {
                    Kind = chosen, AbilityId = ability,
                    Name = "the special ability " + C.AbilityName(ability)
                };
            }
            if (chosen == TournamentPrizeKind.Horse) return HorsePrize(town, rng);
            return WeaponPrize(rng);
        }

        // Abilities a prize could teach: never one the player already knows, and never one another
        // running tournament already has on offer.
        internal List<string> PrizeAbilities() {
            var hero = State.PlayerHero;
            // Collects the abilities already promised as prizes by running tournaments, so that
            // two boards never offer the same one.
            var offered = new HashSet<string>((State.Tournaments?.Active ?? new List<TournamentState>()).Where(t =>
                t.Prize?.Kind == TournamentPrizeKind.Ability).Select(t => t.Prize!.AbilityId!), StringComparer.Ordinal);
            return C.KnownAbilities.Select(a => a.Id)
                .Where(id => !C.HeroKnowsAbility(hero, id) && !offered.Contains(id)).ToList();
        }

        // A crafted weapon of good parts: a ranged class for a ranged player, otherwise a melee one.
        internal TournamentPrizeState WeaponPrize(RandomStream rng) {
            // A player whose unit has the ranged role gets a thrown class. With no player hero or
            // unit, the role test fails and a melee class is chosen.
            bool thrown = C.UnitDef(State.PlayerHero?.UnitId ?? "")?.Role == TroopRole.Ranged;
            var classes = Smithing.Classes.Where(c => c.Thrown == thrown).Select(c => c.Class).ToList();
            // Falls back to every class when no class matches the player's kind.
            if (classes.Count == 0) classes = Smithing.Classes.Select(c => c.Class).ToList();
            var cls = classes[rng.Range(0, classes.Count)];
            var classDef = Smithing.ClassDef(cls);
            // One entry per part slot, indexed by the slot's numeric value. Slots the class does
            // not use stay "".
            var parts = new List<string> { "", "", "", "" };
            foreach (var slot in classDef.Slots) {
                // Handles come from tier 4 or 5, and every other part from tier 3 to 5, the upper
                // bound being exclusive.
                var tier = slot == PartSlot.Handle ? rng.Range(4, 6) : rng.Range(3, 6);
                // Sorting by id makes the pick depend only on the random draw, not on the order
                // the part list comes in.
                var options = Smithing.PartsFor(cls, slot).Where(p => p.Tier == tier).OrderBy(p => p.Id, StringComparer.Ordinal).ToList();
                parts[(int)slot] = options[rng.Range(0, options.Count)].Id;
            }
            // Well made at the least.
            double roll = rng.NextDouble();
            // The quality odds are 60% Fine, 35% Masterwork and 5% Legendary.
            var quality = roll < 0.6 ? WeaponQuality.Fine : roll < 0.95 ? WeaponQuality.Masterwork : WeaponQuality.Legendary;
            // Tier and value are scored from the raw stats; the quality is applied only to the
            // finished stats and the value.
            var rawStats = Smithing.Stats(cls, parts);
            var score = Smithing.TierScore(cls, rawStats, parts);
            var weapon = new CraftedWeaponState {
                Id = "", // given an id when awarded
                Name = Smithing.DefaultName(cls, parts),
                Class = cls, Parts = parts, Quality = quality,
                Stats = Smithing.Finished(rawStats, quality, false, false),
                Value = Smithing.Value(cls, score, quality),
                Tier = Smithing.WeaponTier(score),
                TierScore = Math.Round(score, 4),
                Difficulty = Smithing.Difficulty(parts),
                CraftedMinute = State.Clock.Minute
            };
            return new TournamentPrizeState {
                Kind = TournamentPrizeKind.Weapon,
                Weapon = weapon, Name = OwnedItems.CraftedName(weapon), Value = weapon.Value
            };
        }

        // A war horse, most often of a breed from the town's own culture when there is one.
        internal TournamentPrizeState HorsePrize(Settlement town, RandomStream rng) {
            // Only war breeds are considered.
            var war = Horses.Breeds.Where(b => b.Kind == HorseKind.War).ToList();
            var local = war.Where(b => b.Cultures.Contains(town.CultureId)).ToList();
            // When the town's culture has war breeds of its own, there is a 70% chance of drawing
            // among them; otherwise any war breed is drawn.
            var pool = local.Count > 0 && rng.NextDouble() < 0.7 ? local : war;
            var breed = pool[rng.Range(0, pool.Count)];
            var horse = C.CreateHorse(breed, rng, rng.Range(4d, 7d), rng.Range(0.06, 0.10), "Won at the " + town.Name + " tournament", false);
            // The horse starts with experience between 320 and 760, rounded to one decimal, and
            // with full condition.
            horse.Experience = Math.Round(rng.Range(320d, 760), 1);
            horse.Condition = 1;
            var quality = Campaign.HorseQuality(horse);
            return new TournamentPrizeState {
                Kind = TournamentPrizeKind.Horse,
                Horse = horse, Value = C.HorseValue(horse),
                Name = horse.Name + ", " + Article(quality) + " " + quality.ToLowerInvariant() + " " + C.BreedName(horse)
            };
        }

        /// <summary>
        /// Chooses the article from the first letter only: "Average" gives "an" and "Good" gives
        /// "a". An empty word gives "a".
        /// </summary>
        internal static string Article(string word) => word.Length > 0 && "AEIOUaeiou".IndexOf(word[0]) >= 0 ? "an" : "a";

        // Weapons and horses go to the player's party; an ability is learnt by the winner.
        internal void AwardTournamentPrize(TournamentState t, Hero? winner, Settlement? town) {
            // Called only after a win by the player's own side. The prize's Weapon, Horse or
            // AbilityId must match its Kind.
            var p = t.Prize!;
            switch (p.Kind) {
                case TournamentPrizeKind.Weapon: {
                    C.EnsureSmithingFields();
                    var weapon = p.Weapon!;
                    // The weapon gets its permanent id only now, from the smithing counter, so
                    // each awarded weapon has a unique id.
                    weapon.Id = "crafted." + State.Smithing!.NextWeaponNumber++.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    State.Smithing.Weapons[weapon.Id] = weapon;
                    var equipment = State.PlayerParty!.Equipment!;
                    // Adds one to the party's count for that weapon id, starting from zero.
                    equipment[weapon.Id] = (equipment.TryGetValue(weapon.Id, out var n) ? n : 0) + 1;
                    break;
                }
                case TournamentPrizeKind.Horse: {
                    var horse = p.Horse!;
                    // The horse likewise gets its id on award. It joins the player's party, dated
                    // with the current day.
                    horse.Id = C.NewHorseId();
                    horse.Place = HorsePlace.Party;
                    horse.PlaceId = State.PlayerPartyId;
                    horse.AcquiredDay = State.Clock.Day;
                    State.Horses.Horses[horse.Id] = horse;
                    break;
                }
                case TournamentPrizeKind.Ability:
                    // The hero taught may be the player or the winning companion; it is passed as
                    // looked up, so it may be null.
                    C.LearnAbility(winner, p.AbilityId!);
                    break;
            }
        }

        // ---------- contenders ----------

        internal TournamentFighterState HeroFighter(Hero hero, TournamentFighterKind kind) => new TournamentFighterState {
            Name = hero.Name,
            Kind = kind,
            HeroId = hero.Id,
            UnitId = hero.UnitId,
            ClanId = hero.ClanId,
            Strength = Math.Max(0.1, C.HeroPower(hero))
        };

        // Up to sixteen: the player (if present), companions, local lords, then locals. Ordered for
        // the bracket draw to shuffle.
        internal List<TournamentFighterState> GatherFighters(Settlement town, bool withPlayer, RandomStream rng) {
            var list = new List<TournamentFighterState>();
            if (withPlayer) {
                // The player is added first, so the numbering below always gives the player Id 1.
                // Every player check elsewhere looks for fighter 1.
                list.Add(HeroFighter(State.PlayerHero!, TournamentFighterKind.Player));
                foreach (var id in State.PlayerParty!.Troops.Heroes) {
                    var h = State.Heroes.Get(id);
                    // Only companions the player owns, who are fit and are not the player, enter;
                    // the count stops at 16.
                    if (h == null || h.IsPlayer || !C.IsOwnedCompanion(h) || !h.CanFight) continue;
                    if (!Tournaments.CanFight(C.UnitDef(h.UnitId))) continue;
                    if (list.Count >= 16) break;
                    list.Add(HeroFighter(h, TournamentFighterKind.Companion));
                }
            }
            // Lord-led parties staying in the town, in id order so that the same state yields the
            // same entrants.
            foreach (var party in State.Parties.Where(p =>
                    p.Kind == PartyKind.Lord && p.State == PartyState.InSettlement && p.CurrentSettlementId == town.Id)
                .OrderBy(p => p.Id, StringComparer.Ordinal)) {
                var lord = State.Heroes.Get(party.LeaderHeroId ?? "");
                var clan = State.Clans.Get(lord?.ClanId ?? "");
                if (lord == null || lord.State != HeroState.Active || !lord.CanFight || clan == null || clan.IsBandit) continue;
                // Lords of the player's clan never enter, and the check below keeps out anyone
                // already on the list.
                if (clan.Id == State.PlayerClanId) continue;
                if (!Tournaments.CanFight(C.UnitDef(lord.UnitId))) continue;
                if (list.Any(f => f.HeroId == lord.Id)) continue; // already entered
                if (list.Count >= 16) break;
                list.Add(HeroFighter(lord, TournamentFighterKind.Lord));
            }
            // Locals fill the rest: units of the town's culture (of any culture if there are none),
            // weighted by tier.
            var pool = Content.Units.Where(u => u.Culture == town.CultureId && Tournaments.CanFight(u) &&
                Tournaments.LocalTierWeight(u.Tier) > 0).OrderBy(u => u.Id, StringComparer.Ordinal).ToList();
            // When the town's culture has no fit units, locals are drawn from every culture.
            if (pool.Count == 0) pool = Content.Units.Where(u => Tournaments.CanFight(u) && Tournaments.LocalTierWeight(u.Tier) > 0)
                .OrderBy(u => u.Id, StringComparer.Ordinal).ToList();
            var weights = pool.Select(u => Tournaments.LocalTierWeight(u.Tier)).ToList();
            var taken = new HashSet<string>(list.Select(f => f.Name), StringComparer.Ordinal);
            while (list.Count < 16 && pool.Count > 0) {
                // A negative pick from PickWeighted is clamped to the first unit in the pool.
                var u = pool[Math.Max(0, rng.PickWeighted(weights))];
                var name = "";
                // Tries up to 30 names to avoid a clash with anyone already entered. If all 30
                // clash, the last one is kept even though it repeats.
                for (int tries = 0; tries < 30; tries++) {
                    name = Tournaments.LocalName(rng);
                    if (taken.Add(name)) break; // keep the names apart
                }
                list.Add(new TournamentFighterState {
                    Name = name, Kind = TournamentFighterKind.Local, UnitId = u.Id,
                    Strength = Math.Max(0.1, C.UnitPower(u.Id))
                });
            }
            // Ids run from 1 in list order: player, companions, lords, then locals. The list can
            // hold fewer than 16 when the local pool is empty.
            for (var i = 0; i < list.Count; i++) list[i].Id = i + 1;
            return list;
        }

        /// <summary>
        /// Returns null when the run, its fighter list or the id is missing.
        /// </summary>
        public TournamentFighterState? TournamentFighter(TournamentRunState? run, int id) =>
            run?.Fighters?.FirstOrDefault(f => f.Id == id);

        /// <summary>
        /// Matches keeps every round's matches; only those of the run's current round are returned.
        /// </summary>
        public IEnumerable<TournamentMatchState> RoundMatches(TournamentRunState? run) =>
            run?.Matches?.Where(m => m.Round == run.Round) ?? Enumerable.Empty<TournamentMatchState>();

        /// <summary>
        /// Returns null when fighter 1 has no match this round, whether eliminated earlier or left
        /// over by the draw.
        /// </summary>
        public TournamentMatchState? PlayerMatch(TournamentRunState? run) =>
            RoundMatches(run).FirstOrDefault(m => m.TeamA.Contains(1) || m.TeamB.Contains(1));

        /// <summary>
        /// An in-place Fisher–Yates shuffle: each position from the end swaps with a random one at
        /// or below it.
        /// </summary>
        internal static void Shuffle<T>(IList<T> items, RandomStream rng) {
            for (var i = items.Count - 1; i > 0; i--) {
                var j = rng.Range(0, i + 1);
                var tmp = items[i];
                items[i] = items[j];
                items[j] = tmp;
            }
        }

        // Pairs the fighters still in into teams of the round's size; any left over sit the round out.
        internal void DrawRound(TournamentRunState run, RandomStream rng) {
            // Eliminated fighters are left out, and those left over from a draw are put back into
            // the pool.
            var ids = run.Fighters.Where(f => !f.Eliminated).Select(f => f.Id).ToList();
            Shuffle(ids, rng);
            // Rounds past the table's end reuse its last team size.
            var size = Tournaments.TeamSize[Math.Min(run.Round, Tournaments.Rounds - 1)];
            // Fills whole matches only. With a team size of 4 and 10 fighters still in, one match
            // of 4 against 4 is drawn and two fighters sit out.
            for (var start = 0; start + 2 * size <= ids.Count; start += 2 * size) {
                run.Matches.Add(new TournamentMatchState {
                    Round = run.Round, TeamA = ids.GetRange(start, size), TeamB = ids.GetRange(start + size, size)
                });
            }
        }

        /// <summary>
        /// Locals are fit whenever they are not eliminated. A hero must still exist, be active and
        /// be able to fight, which can change between the draw and the match.
        /// </summary>
        internal bool FighterAvailable(TournamentFighterState? fighter) {
            if (fighter == null || fighter.Eliminated) return false;
            if (string.IsNullOrEmpty(fighter.HeroId)) return true;
            var hero = State.Heroes.Get(fighter.HeroId);
            return hero != null && hero.State == HeroState.Active && hero.CanFight;
        }

        /// <summary>
        /// Unfit or eliminated team members add nothing to their team's strength.
        /// </summary>
        internal double TeamStrength(TournamentRunState run, IEnumerable<int> team) =>
            team.Select(id => TournamentFighter(run, id)).Where(FighterAvailable).Sum(f => f!.Strength);

        internal void SimulateMatch(TournamentRunState run, TournamentMatchState match, RandomStream rng) {
            var strengthA = TeamStrength(run, match.TeamA);
            var strengthB = TeamStrength(run, match.TeamB);
            int winner;
            // Winner 0 means team A, and 1 means team B.
            if (strengthA <= 0 && strengthB > 0) winner = 1;      // nobody fit on the first team
            else if (strengthB <= 0 && strengthA > 0) winner = 0; // nobody fit on the second team
            else winner = rng.NextDouble() < Tournaments.WinChance(strengthA, strengthB) ? 0 : 1;
            ResolveMatch(run, match, winner);
        }

        /// <summary>
        /// Eliminates every loser still in, stamping the round. A loser already out keeps the round
        /// they first fell in.
        /// </summary>
        internal static void ResolveMatch(TournamentRunState run, TournamentMatchState match, int winner) {
            match.Winner = winner;
            foreach (var id in winner == 0 ? match.TeamB : match.TeamA) {
                var loser = run.Fighters.FirstOrDefault(f => f.Id == id);
                if (loser != null && !loser.Eliminated) {
                    loser.Eliminated = true;
                    loser.EliminatedInRound = match.Round;
                }
            }
        }

        // The player's chance of winning the whole tournament from here, by playing out the rest
        // of it 300 times on its own seeded stream.
        public double PlayerTournamentChance(TournamentState? t) {
            var run = t?.Run;
            // Returns 0 for a run with no fighter 1 or one where the player is already out; the
            // null-conditional compare covers both.
            if (run == null || TournamentFighter(run, 1)?.Eliminated != false) return 0;
            // Fighters unfit now count as zero for every trial.
            var strength = run.Fighters.ToDictionary(f => f.Id, f => FighterAvailable(f) ? f.Strength : 0d);
            // A stream keyed to this tournament and round, with the campaign seed, gives the same
            // odds every time they are asked for that round. It leaves the shared "tournaments"
            // stream untouched.
            var rng = new RandomStream(t!.Id + ".odds." + run.Round.ToString(System.Globalization.CultureInfo.InvariantCulture),
                State.Random.Seed);
            var wins = 0;
            for (var trial = 0; trial < 300; trial++) {
                var alive = new HashSet<int>(run.Fighters.Where(f => !f.Eliminated).Select(f => f.Id));
                // Plays out the current round's undecided matches first; losers of decided ones
                // are already gone from alive.
                foreach (var m in RoundMatches(run).Where(m => m.Winner < 0)) {
                    var sumA = m.TeamA.Sum(id => strength[id]);
                    var sumB = m.TeamB.Sum(id => strength[id]);
                    foreach (var loser in rng.NextDouble() < Tournaments.WinChance(sumA, sumB) ? m.TeamB : m.TeamA)
                        alive.Remove(loser);
                }
                // Later rounds are redrawn only while the player is still in; once fighter 1
                // falls, the trial is already a loss.
                for (var round = run.Round + 1; round < Tournaments.Rounds && alive.Contains(1); round++) {
                    // Sorting before the shuffle makes each trial independent of the hash set's
                    // ordering.
                    var ids = alive.OrderBy(id => id).ToList();
                    Shuffle(ids, rng);
                    var size = Tournaments.TeamSize[round];
                    for (var start = 0; start + 2 * size <= ids.Count; start += 2 * size) {
                        var teamA = ids.GetRange(start, size);
                        var teamB = ids.GetRange(start + size, size);
                        var sumA = teamA.Sum(id => strength[id]);
                        var sumB = teamB.Sum(id => strength[id]);
                        foreach (var loser in rng.NextDouble() < Tournaments.WinChance(sumA, sumB) ? teamB : teamA)
                            alive.Remove(loser);
                    }
                }
                // A trial counts only when the player is the one fighter left; 96 winning trials
                // give 0.32.
                if (alive.Count == 1 && alive.Contains(1)) wins++;
            }
            return wins / 300d;
        }

        // How many of the player's companions and how many lords would enter alongside the player.
        public (int, int) TournamentEntrantPreview(string townId) {
            var town = State.Settlements.Get(townId ?? "");
            if (town == null || State.PlayerParty == null) return (0, 0);
            // Counts companions with the same tests GatherFighters uses.
            var companions = State.PlayerParty.Troops.Heroes.Select(id => State.Heroes.Get(id)).Count(h =>
                h != null && !h.IsPlayer && C.IsOwnedCompanion(h) && h.CanFight && Tournaments.CanFight(C.UnitDef(h.UnitId)));
            var lords = State.Parties.Where(p =>
                    p.Kind == PartyKind.Lord && p.State == PartyState.InSettlement && p.CurrentSettlementId == town.Id)
                .Select(p => State.Heroes.Get(p.LeaderHeroId ?? ""))
                .Count(h => {
                    if (h == null || h.State != HeroState.Active || !h.CanFight) return false;
                    var clan = State.Clans.Get(h.ClanId);
                    return clan != null && !clan.IsBandit && clan.Id != State.PlayerClanId &&
                        Tournaments.CanFight(C.UnitDef(h.UnitId));
                });
            companions = Math.Min(companions, 15);
            // Companions fill up to 15 places beside the player, and lords take what remains.
            // Example: 12 companions and 6 lords give (12, 3).
            return (companions, Math.Min(lords, 15 - companions));
        }

        /// <summary>
        /// Checks run in order and the first failure is returned. A disguise reason comes before
        /// anything about the tournament.
        /// </summary>
        public string TournamentJoinReason(string townId) {
            var disguise = C.DisguiseBlockReason();
            if (disguise.Length > 0) return disguise;
            var town = State.Settlements.Get(townId ?? "");
            var t = TournamentAt(townId);
            if (town == null || t == null) return "No tournament here right now.";
            if (PlayerTournament != null) return "You're already in a tournament.";
            var party = State.PlayerParty;
            if (party == null || party.State != PartyState.InSettlement || party.CurrentSettlementId != town.Id)
                return "You must be in " + town.Name + " to enter.";
            if (!string.IsNullOrEmpty(State.Player.PendingEncounterId) ||
                State.Player.Activity == PlayerActivity.InEncounter || State.Player.Activity == PlayerActivity.InBattle)
                return "Deal with the encounter first.";
            if (C.IsSettlementBesieged(town)) return "Postponed: the town is under siege.";
            var hero = State.PlayerHero;
            if (hero == null || hero.State != HeroState.Active) return "Your character cannot enter.";
            if (!hero.CanFight) return "You're too badly hurt to fight. Rest up first.";
            if (!Tournaments.CanFight(C.UnitDef(hero.UnitId))) return "Your archetype can't fight in the arena.";
            return "";
        }

        public CommandResult JoinTournament(string townId) {
            var reason = TournamentJoinReason(townId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            var t = TournamentAt(townId)!;
            var town = State.Settlements.Require(townId);
            var rng = State.Random.Get("tournaments");
            // Attaching the Run makes this the player's tournament, so DailyTournaments stops
            // holding it.
            var run = new TournamentRunState { Fighters = GatherFighters(town, true, rng) };
            t.Run = run;
            // The first round is drawn at once and the odds are set for it before any bet can be
            // placed.
            DrawRound(run, rng);
            run.Odds = Tournaments.Odds(PlayerTournamentChance(t));
            var companions = run.Fighters.Count(f => f.Kind == TournamentFighterKind.Companion);
            var lords = run.Fighters.Count(f => f.Kind == TournamentFighterKind.Lord);
            var message = "You entered the tournament at " + town.Name + " with 15 other fighters" +
                (companions + lords == 0 ? "." : " (" + string.Join(", ", new[] {
                    companions > 0 ? companions + " of your companion" + (companions == 1 ? "" : "s") : "",
                    lords > 0 ? lords + " lord" + (lords == 1 ? "" : "s") : ""
                }.Where(x => x.Length > 0)) + ").");
            State.AddLog(LogCategory.Info, message, town.Id);
            State.Touch();
            return CommandResult.Success(message);
        }

        // ---------- bets ----------

        public string TournamentBetReason(long amount) {
            var t = PlayerTournament;
            if (t == null) return "You're not in a tournament.";
            var run = t.Run!;
            if (TournamentFighter(run, 1)?.Eliminated != false) return "You're out of the tournament.";
            if (run.AttemptId.Length > 0) return "Your match is under way.";
            var match = PlayerMatch(run);
            if (match == null || match.Winner >= 0) return "Bets close once your match is decided.";
            if (amount <= 0) return "Choose an amount to bet.";
            // Each round allows at most 150 denars of bets. After bets of 100 and 40, a further 20
            // is refused with 10 left.
            var left = 150 - run.BetThisRound;
            if (left <= 0) return "That's the most you can bet this round.";
            if (amount > left) return "You can bet at most " +
                left.ToString(System.Globalization.CultureInfo.InvariantCulture) + " more denars this round.";
            if (State.PlayerClan.Gold < amount) return "Not enough denars.";
            // A town without a market takes no bets, since the stake goes to the market's gold.
            if (State.Settlements.Get(t.TownId)?.Market == null) return "Nobody is taking bets here.";
            return "";
        }

        // The stake goes to the town's bookmakers; the payout is owed if the player wins it all.
        public CommandResult PlaceTournamentBet(long amount) {
            var reason = TournamentBetReason(amount);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            var t = PlayerTournament!;
            var run = t.Run!;
            var town = State.Settlements.Require(t.TownId);
            // The stake leaves the player's clan and goes into the town market's gold.
            State.Transact(State.PlayerClan, -amount, LedgerAccount.Tournament, "Bet on yourself at the " + town.Name + " tournament", false);
            town.Market!.Gold += amount;
            run.BetThisRound += amount;
            run.BetTotal += amount;
            // Each bet is priced at the odds in force when it is placed: 100 at 3.5 adds 350 to
            // the payout owed.
            run.BetPayout += (long)Math.Round(amount * run.Odds);
            State.Touch();
            return CommandResult.Success("You bet " + amount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " denars at " + run.Odds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) +
                " to 1. Winning the tournament would pay " +
                run.BetPayout.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " denars.");
        }

        // ---------- watching and fighting ----------

        // The next undecided match of the round while the player watches from the stands.
        public TournamentMatchState? NextSpectatorMatch(TournamentRunState? run) =>
            run != null && run.Spectating ? RoundMatches(run).FirstOrDefault(m => m.Winner < 0) : null;

        // "" when the next match may be watched as a battle: both sides still have someone to put on.
        public string TournamentWatchReason() {
            var t = PlayerTournament;
            if (t == null) return "You're not at a tournament.";
            var run = t.Run!;
            if (!run.Spectating) return "You're still in this tournament.";
            if (run.AttemptId.Length > 0) return "A match is under way.";
            var match = NextSpectatorMatch(run);
            if (match == null) return "No match waiting.";
            // A match with a side empty of fit fighters cannot be fought as a battle and must be
            // skipped instead.
            if (!match.TeamA.Any(id => FighterAvailable(TournamentFighter(run, id))) ||
                !match.TeamB.Any(id => FighterAvailable(TournamentFighter(run, id))))
                return "One side has nobody left to fight: decide it without watching.";
            var watchMap = Content.BattleMaps.Get("map.bannerlord_siege_v1");
            if (watchMap == null || !watchMap.TabsMapMatch.Contains("00_simulation_day")) return "The arena's battle map is unavailable.";
            return "";
        }

        // Decide the watched match by simulation and carry the tournament on.
        public CommandResult SkipSpectatorMatch() {
            var t = PlayerTournament;
            var match = NextSpectatorMatch(t?.Run);
            // Refuses while a watched battle is under way, so a simulated result cannot overtake
            // it.
            if (match == null || t!.Run!.AttemptId.Length > 0)
                return CommandResult.Fail("No match waiting to be decided.");
            // Draws from the shared stream, like any other simulated match.
            SimulateMatch(t.Run, match, State.Random.Get("tournaments"));
            var lines = new List<string> { MatchLine(t.Run, match) };
            var outcome = ContinueTournament(t, lines);
            State.Touch();
            return CommandResult.Success(outcome);
        }

        // Settle a watched match by the battle's result.
        public CommandResult CompleteSpectatorMatch(string attemptId, bool teamAWon) {
            var t = PlayerTournament;
            // A result whose attempt id does not match the stored one, including a result after an
            // abort, is refused as out of date.
            if (t == null || string.IsNullOrEmpty(attemptId) || t.Run!.AttemptId != attemptId)
                return CommandResult.Fail("This match result is out of date.");
            var run = t.Run!;
            var match = NextSpectatorMatch(run);
            // The attempt and the battle activity are cleared before the match check, so a late
            // result still frees the player.
            run.AttemptId = "";
            State.Player.Activity = PlayerActivity.Idle;
            C.UpdatePlayerTimeStates();
            if (match == null) { State.Touch(); return CommandResult.Fail("Already decided."); }
            match.Fought = true;
            // Team A won means winner 0; PrepareTournamentMatch put team A on the attacker side
            // for a watched match.
            ResolveMatch(run, match, teamAWon ? 0 : 1);
            var lines = new List<string> { MatchLine(run, match) };
            var outcome = ContinueTournament(t, lines);
            State.Touch();
            return CommandResult.Success(outcome);
        }

        internal string MatchLine(TournamentRunState run, TournamentMatchState match) {
            // Joins the winners' names with " & ", using "?" for an unknown id, and a single
            // winner takes "wins".
            var winners = match.Winner == 0 ? match.TeamA : match.TeamB;
            return string.Join(" & ", winners.Select(id => TournamentFighter(run, id)?.Name ?? "?")) +
                (winners.Count == 1 ? " wins" : " win") + " the match.";
        }

        public string TournamentFightReason() {
            var t = PlayerTournament;
            if (t == null) return "You're not in a tournament.";
            var run = t.Run!;
            // The checks run in the same order as the bet checks, then add the hero's own fitness
            // and the availability of the arena map.
            if (TournamentFighter(run, 1)?.Eliminated != false) return "You're out of the tournament.";
            if (run.AttemptId.Length > 0) return "Your match is under way.";
            var match = PlayerMatch(run);
            if (match == null || match.Winner >= 0) return "Your match has been decided.";
            var hero = State.PlayerHero;
            if (hero == null || hero.State != HeroState.Active || !hero.CanFight)
                return "You're in no state to fight. Pull out.";
            if (!Tournaments.CanFight(C.UnitDef(hero.UnitId))) return "Your archetype can't fight in the arena.";
            var map = Content.BattleMaps.Get("map.bannerlord_siege_v1");
            if (map == null || !map.TabsMapMatch.Contains("00_simulation_day"))
                return "The arena's battle map is unavailable.";
            return "";
        }

        // The plan to resolve the player's match in battle; sides are the two teams, attackers the
        // player's.
        public BattlePlan PrepareTournamentMatch() {
            var watching = PlayerTournament?.Run?.Spectating == true;
            var reason = watching ? TournamentWatchReason() : TournamentFightReason();
            // Throws rather than returning a result, so callers must check the matching reason
            // first.
            if (reason.Length > 0) throw new InvalidOperationException(reason);
            var t = PlayerTournament!;
            var run = t.Run!;
            var match = watching ? NextSpectatorMatch(run)! : PlayerMatch(run)!;
            // The player's team always takes the attacker side.
            var mine = watching || match.TeamA.Contains(1); // watching: the first team takes the attacker's side
            var mineIds = mine ? match.TeamA : match.TeamB;
            var theirsIds = mine ? match.TeamB : match.TeamA;
            var map = Content.BattleMaps.Get("map.bannerlord_siege_v1")!;
            // Each preparation raises Attempts, so every attempt id is new, such as
            // "tournament.7.round2#3". The round in the encounter id counts from 1.
            run.Attempts++;
            var encounter = new Encounter {
                Id = t.Id + ".round" + (run.Round + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                CreatedAtMinute = State.Clock.Minute,
                Kind = EncounterKind.Tournament,
                Biome = "arena",
                PlayerInvolved = true,
                PlayerSide = BattleSide.Attacker,
                AttemptCounter = run.Attempts,
                ExpectedRevision = State.Revision,
                BattleMapId = map.Id,
                Phase = EncounterPhase.Preparing
            };
            encounter.CurrentAttemptId = encounter.Id + "#" + run.Attempts.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var manifest = new BattleManifest { EncounterId = encounter.Id, AttemptId = encounter.CurrentAttemptId };
            // Combatant ids run from 1 across both sides, attackers first.
            int nextCombatant = 1;
            foreach (var (ids, side) in new[] { (mineIds, BattleSide.Attacker), (theirsIds, BattleSide.Defender) }) {
                foreach (int id in ids) {
                    var fighter = TournamentFighter(run, id)!;
                    // Anyone unfit since the draw is left out of the battle.
                    if (!FighterAvailable(fighter)) continue; // no longer fit since the draw
                    var def = C.UnitDef(fighter.UnitId);
                    var hero = State.Heroes.Get(fighter.HeroId ?? "");
                    // Companions are treated like the player: they join under the player's party,
                    // with a copy of their loadout and their equipment stats.
                    bool isPlayer = fighter.Kind == TournamentFighterKind.Player || fighter.Kind == TournamentFighterKind.Companion;
                    manifest.Combatants.Add(new Combatant {
                        Id = nextCombatant++, Side = side,
                        PartyId = isPlayer ? State.PlayerPartyId : "",
                        UnitId = fighter.UnitId, HeroId = hero?.Id ?? "",
                        Loadout = isPlayer ? Campaign.CopyHeroLoadout(hero?.Loadout) : null,
                        EquipmentStats = isPlayer && hero?.Loadout != null ? C.HeroEquipmentStats(hero) : null,
                        Role = def?.Role ?? TroopRole.Infantry, Tier = def?.Tier ?? 1, Slots = 1,
                        Workload = def?.Workload ?? 1,
                        Group = ManifestBuilder.GroupFor(def?.Role ?? TroopRole.Infantry)
                    });
                }
            }
            var mineCount = manifest.Combatants.Count(c => c.Side == BattleSide.Attacker);
            var theirsCount = manifest.Combatants.Count - mineCount;
            // Throws when either side has nobody left fit.
            if (mineCount == 0 || theirsCount == 0) throw new InvalidOperationException("This match has nobody to fight.");
            manifest.AttackerAllowance = mineCount;
            manifest.DefenderAllowance = theirsCount;
            // The budget equals the number of combatants, so every fighter can be on the field at
            // once.
            manifest.Budget = manifest.Combatants.Count;
            encounter.Manifest = manifest;
            State.Touch();
            return new BattlePlan {
                Encounter = encounter, Manifest = manifest, Budget = manifest.Budget,
                PlayerSide = BattleSide.Attacker,
                PlayerSideAllowance = mineCount, EnemySideAllowance = theirsCount,
                Map = map, MapIsStandIn = false,
                Config = ReinforcementConfig.FromRules(Rules, manifest.Budget),
                SuggestedInitial = manifest.Combatants.Where(c => c.Side == BattleSide.Attacker).Select(c => c.Id).ToList(),
                EnemyInitial = manifest.Combatants.Where(c => c.Side == BattleSide.Defender).Select(c => c.Id).ToList()
            };
        }

        public string BeginTournamentMatch(BattlePlan plan) {
            var t = PlayerTournament;
            // The plan must be a tournament encounter, and the same watch or fight checks that
            // preparation ran must still pass.
            if (t == null || plan?.Encounter == null || plan.Encounter.Kind != EncounterKind.Tournament ||
                (t!.Run!.Spectating ? TournamentWatchReason() : TournamentFightReason()).Length > 0)
                throw new InvalidOperationException("Prepare the tournament match first.");
            // Storing the attempt id locks bets, withdrawal and new preparations until a result or
            // an abort clears it. The returned id is what the completion call must present.
            t.Run.AttemptId = plan.Encounter.CurrentAttemptId!;
            plan.Encounter.Phase = EncounterPhase.InBattle;
            State.Player.Activity = PlayerActivity.InBattle;
            State.Touch();
            return t.Run.AttemptId;
        }

        public void AbortTournamentMatch(string reason) {
            var t = PlayerTournament;
            // Clears the attempt so the same match can be prepared again; the next preparation
            // gets a fresh attempt number.
            if (t?.Run?.AttemptId.Length > 0) {
                t.Run.AttemptId = "";
                State.AddLog(LogCategory.Info, "Your tournament match was interrupted (" + reason + "). It will be fought again.", t.TownId);
            }
            // Returns the player to idle only from a tournament battle, not while another
            // encounter is pending.
            if (State.Player.Activity == PlayerActivity.InBattle && string.IsNullOrEmpty(State.Player.PendingEncounterId)) {
                State.Player.Activity = PlayerActivity.Idle;
                C.UpdatePlayerTimeStates();
            }
            State.Touch();
        }

        // The tournament match's result from the battle's own account: the side the player fought on
        // won or not, and whether the player ended the battle down (or left it).
        public CommandResult CompleteTournamentMatch(string attemptId, bool playerTeamWon, bool playerKnockedOut) {
            var t = PlayerTournament;
            if (t == null || string.IsNullOrEmpty(attemptId) || t.Run!.AttemptId != attemptId)
                return CommandResult.Fail("This match result is out of date.");
            var run = t.Run!;
            var match = PlayerMatch(run);
            run.AttemptId = "";
            State.Player.Activity = PlayerActivity.Idle;
            C.UpdatePlayerTimeStates();
            // A match already decided, or no match for the player this round, is reported after
            // the battle state has been released.
            if (match == null || match.Winner >= 0) { State.Touch(); return CommandResult.Fail("Already decided."); }
            bool playerOnA = match.TeamA.Contains(1);
            match.Fought = true;
            // Maps the player's side back to a team. On team B with a win, the compare is false,
            // so the winner is 1, which is team B.
            ResolveMatch(run, match, playerTeamWon == playerOnA ? 0 : 1);
            // A team size of 1 this round marks the final; being knocked down only changes the
            // message.
            bool final = Tournaments.TeamSize[run.Round] == 1;
            var lines = new List<string>();
            if (playerTeamWon) lines.Add(final ? "You won the final!" : playerKnockedOut
                ? "You were knocked down, but your team won the match."
                : "Your team won the match.");
            else lines.Add(final ? "You lost the final." : "Your team lost. You're out: watch the rest from the stands, or leave.");
            // A loser before the final watches from the stands. A loser of the final does not,
            // since the tournament concludes.
            if (!playerTeamWon && !final) run.Spectating = true;
            var outcome = ContinueTournament(t, lines);
            State.Touch();
            return CommandResult.Success(outcome);
        }

        // Pulling out (or leaving the stands) lets the rest of the tournament be fought out without you.
        public string TournamentWithdrawReason() {
            var t = PlayerTournament;
            if (t == null) return "You're not in a tournament.";
            // Only blocked while a battle is under way, whether watched or fought.
            if (t.Run!.AttemptId.Length > 0) return t.Run.Spectating ? "A match is under way." : "Your match is under way.";
            return "";
        }

        public CommandResult WithdrawFromTournament() {
            var reason = TournamentWithdrawReason();
            if (reason.Length > 0) return CommandResult.Fail(reason);
            var t = PlayerTournament!;
            var run = t.Run!;
            var player = TournamentFighter(run, 1);
            var lines = new List<string>();
            if (run.Spectating) { run.Spectating = false; lines.Add("You left the stands."); }
            if (player != null && !player.Eliminated) {
                // Marking the player out before continuing means their own undecided match is
                // simulated with them counting for nothing.
                player.Eliminated = true; player.EliminatedInRound = run.Round; // whatever round they were in
                lines.Add("You pulled out of the tournament.");
            }
            // With spectating off and the player out, ContinueTournament plays the tournament
            // through to its end in this one call.
            var result = ContinueTournament(t, lines);
            State.Touch();
            return CommandResult.Success(result);
        }

        internal string ContinueTournament(TournamentState t, List<string> lines) {
            var run = t.Run!;
            var rng = State.Random.Get("tournaments");
            var town = State.Settlements.Get(t.TownId);
            while (true) {
                // While watching, each match waits to be watched or skipped; otherwise the round's
                // remaining matches are simulated by strength.
                if (!run.Spectating) {
                    // The rest of the round's matches are simulated by strength.
                    foreach (var m in RoundMatches(run).Where(m => m.Winner < 0).ToList()) SimulateMatch(run, m, rng);
                }
                // Stops while any match of the round is still undecided, which only happens while
                // spectating.
                if (RoundMatches(run).Any(m => m.Winner < 0)) return string.Join(" ", lines);
                // Whether the player is still in is read before the round advances.
                bool playerAlive = TournamentFighter(run, 1)?.Eliminated == false;
                // Ends after the last round, or as soon as at most one fighter is left.
                if (run.Round + 1 >= Tournaments.Rounds || run.Fighters.Count(f => !f.Eliminated) <= 1) {
                    ConcludeTournament(t, town, lines);
                    return string.Join(" ", lines);
                }
                run.Round++;
                run.BetThisRound = 0; // each round's bets are fresh
                DrawRound(run, rng);
                // With the player still in, each new round gets fresh odds and control returns for
                // their next match.
                if (playerAlive) {
                    run.Odds = Tournaments.Odds(PlayerTournamentChance(t));
                    lines.Add(Tournaments.RoundNames[run.Round] + " next.");
                    return string.Join(" ", lines);
                }
                // A spectator gets control back once the next round is drawn. With neither playing
                // nor watching, the loop runs on into the next round.
                if (run.Spectating) { lines.Add(Tournaments.RoundNames[run.Round] + " is drawn."); return string.Join(" ", lines); }
            }
        }

        // Settles the prize, the renown and the player's bets, and records the result.
        internal void ConcludeTournament(TournamentState t, Settlement? town, List<string> lines) {
            var run = t.Run!;
            // The champion is the first fighter still in, in gathering order; with none left, the
            // result names "Nobody".
            var champion = run.Fighters.FirstOrDefault(f => !f.Eliminated);
            var townName = town?.Name ?? "the town";
            var result = new TournamentResultState {
                TownId = t.TownId, TownName = townName, PrizeName = t.Prize.Name,
                WinnerName = champion?.Name ?? "Nobody", BetTotal = run.BetTotal
            };
            // A companion's win counts for the player's clan: the prize and the renown go to the
            // clan.
            bool playersClan = champion != null && (champion.Kind == TournamentFighterKind.Player ||
                champion.Kind == TournamentFighterKind.Companion);
            RecordTournamentWin(champion);
            if (playersClan) {
                var championHero = State.Heroes.Get(champion!.HeroId);
                AwardTournamentPrize(t, championHero, town);
                State.PlayerClan.Renown += 3;
                result.ClanWon = true; result.Renown = 3;
                result.PlayerWon = champion.Kind == TournamentFighterKind.Player;
                if (result.PlayerWon) {
                    lines.Add("You are the champion of " + townName + " and won " + t.Prize.Name + ".");
                    C.CutScenesSystem.OnTournamentWon(town, t.Prize.Name);
                    // Bets pay only when the player personally wins. The payout is capped at the
                    // market's gold, floored at zero: 600 owed against 450 pays 450.
                    if (run.BetPayout > 0 && town?.Market != null) {
                        var paid = Math.Min(run.BetPayout, Math.Max(0, town.Market.Gold));
                        town.Market.Gold -= paid;
                        State.Transact(State.PlayerClan, paid, LedgerAccount.Tournament, "Bet winnings at the " + townName + " tournament");
                        result.BetPaid = paid;
                        lines.Add("Your bets paid " + paid.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) +
                            " denars" + (paid < run.BetPayout ? " (all the bookmakers had)" : "") + ".");
                    }
                } else lines.Add(champion.Name + " won the tournament and " + t.Prize.Name + " for your clan.");
                lines.Add("Your clan gained " + 3d.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " renown.");
            } else if (champion != null) {
                // Only a lord's clan gains renown from an outside win; a local's win gives none.
                if (champion.Kind == TournamentFighterKind.Lord) // a lord's win adds to their clan's renown
                {
                    var champClan = State.Clans.Get(champion.ClanId);
                    if (champClan != null) champClan.Renown += 3;
                }
                lines.Add(champion.Name + " won the tournament and took " + t.Prize.Name + ".");
                if (run.BetTotal > 0) lines.Add("You lost your bets of " +
                    run.BetTotal.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " denars.");
            }
            // Every companion entered is passed on, whether they won or lost.
            C.NoteCompanionTournament(run.Fighters.Where(f => f.Kind == TournamentFighterKind.Companion)
                .Select(f => f.HeroId!));
            // The lines are copied, so that later additions to the caller's list do not change the
            // stored result.
            result.Lines = new List<string>(lines);
            State.Tournaments!.LastResult = result;
            // Removing the tournament from Active ends PlayerTournament, which frees the player
            // for another tournament.
            State.Tournaments.Active!.Remove(t);
            State.AddLog(LogCategory.Info, (champion?.Name ?? "Nobody") + " won the tournament at " +
                townName + ". The prize: " + t.Prize.Name + ".", t.TownId);
        }

        // Marks the last result as seen.
        public void MarkTournamentResultSeen() {
            // Returns without touching the state when there is no result or it is already seen.
            if (State.Tournaments?.LastResult == null || State.Tournaments.LastResult.Seen) return;
            State.Tournaments.LastResult.Seen = true;
            State.Touch();
        }
    }
}
