/*
 * Mostly forwards Campaign calls to per-topic system objects: horse life and horse data, council
 * diplomacy, hideouts, prisoner ransoms, barter, rescued troops, abilities, tutorial, skill
 * training, garrisons and economy. Callers therefore keep one Campaign surface, and each system
 * does the work. A few members compute here instead: a weighted house-unit pick for lords seeded
 * by a stable hash of the hero id, a once-per-save pass that applies it, learn-by-doing grants for
 * marching, charm and battle, and the garrison tier-cap and target steppers. The barter and
 * garrison systems are built on first access and cached in fields. EnsureLordUnitVariety reads and
 * sets State.LordUnitsVaried, so its loop runs only while that flag is false.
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
    public sealed partial class Campaign
    {
        // Horse campaign life — system implementation lives in HorseLifeSystem; forwarders
        // keep the Campaign method surface.

        public double HorseCargoCapacity(Party p) => HorseLifeSystem.HorseCargoCapacity(p);
        /// <summary>
        /// The hourly and daily horse updates are internal, so only code inside the assembly can
        /// drive them. Every call goes straight to HorseLifeSystem.
        /// </summary>
        internal void HourlyHorses() => HorseLifeSystem.HourlyHorses();
        internal void DailyHorses() => HorseLifeSystem.DailyHorses();
        internal void RaidStudFarm(Settlement village) => HorseLifeSystem.RaidStudFarm(village);
        /// <summary>
        /// keptRiders defaults to null and is handed on exactly as given. The returned string comes
        /// unchanged from HorseLifeSystem.SeizeHerd.
        /// </summary>
        internal string SeizeHerd(Party source, System.Collections.Generic.ICollection<string> keptRiders = null)
            => HorseLifeSystem.SeizeHerd(source, keptRiders);
        public MountSpec MountForBattle(Hero hero) => HorseLifeSystem.MountForBattle(hero);
        /// <summary>
        /// The caller's RandomStream and lines list pass through, so any random draws and any
        /// report lines written during the outcome land in objects the caller owns. captor defaults
        /// to null.
        /// </summary>
        internal void ApplyHorseBattleOutcome(Combatant c, CombatOutcome heroOutcome,
            CombatOutcome mountOutcome, bool heroCaptured, bool heroDied, bool won,
            bool simulated, RandomStream rng, List<string> lines, Party captor = null)
            => HorseLifeSystem.ApplyHorseBattleOutcome(c, heroOutcome, mountOutcome,
                heroCaptured, heroDied, won, simulated, rng, lines, captor);
        /// <summary>
        /// HorseFollows moves a hero's horse link between two parties. ReuniteHorses works party to
        /// party. Both keep all their logic in HorseLifeSystem.
        /// </summary>
        internal void HorseFollows(Hero hero, Party from, Party to) => HorseLifeSystem.HorseFollows(hero, from, to);
        internal void ReuniteHorses(Party source, Party target) => HorseLifeSystem.ReuniteHorses(source, target);
        /// <summary>
        /// This is static, unlike its instance neighbours, so a decision can be classified without
        /// a Campaign instance.
        /// </summary>
        internal static bool CouncilDiplomacyDecision(KingdomDecision decision) => CouncilDiplomacySystem.CouncilDiplomacyDecision(decision);
        internal bool CouncilDiplomacyReserved(KingdomDecision decision) => CouncilDiplomacySystem.CouncilDiplomacyReserved(decision);
        internal bool CouncilDiplomacyPending(string a, string b) => CouncilDiplomacySystem.CouncilDiplomacyPending(a, b);
        /// <summary>
        /// Each diplomacy action comes as a pair: a Reason method returning a string and a command
        /// returning CommandResult. A caller can ask for the reason before running the command.
        /// </summary>
        public string ProposeKingdomWarReason(string targetKingdomId) => CouncilDiplomacySystem.ProposeKingdomWarReason(targetKingdomId);
        public string ProposeKingdomPeaceReason(string targetKingdomId) => CouncilDiplomacySystem.ProposeKingdomPeaceReason(targetKingdomId);
        public CommandResult ProposeKingdomWar(string targetKingdomId) => CouncilDiplomacySystem.ProposeKingdomWar(targetKingdomId);
        public CommandResult ProposeKingdomPeace(string targetKingdomId) => CouncilDiplomacySystem.ProposeKingdomPeace(targetKingdomId);
        internal string CouncilDiplomacyStaleReason(KingdomDecision decision) => CouncilDiplomacySystem.CouncilDiplomacyStaleReason(decision);
        public CommandResult ApplyCouncilDiplomacy(KingdomDecision decision) => CouncilDiplomacySystem.ApplyCouncilDiplomacy(decision);
        /// <summary>
        /// The out reason is filled by CouncilDiplomacySystem and returned to the caller as is.
        /// </summary>
        internal bool CouncilDiplomacyPreference(KingdomDecision decision, Clan clan, out string reason)
            => CouncilDiplomacySystem.CouncilDiplomacyPreference(decision, clan, out reason);

        /// <summary>
        /// Hideout members forward to HideoutsSystem. The squad suggestion, squad check and assault
        /// start below share the troop-dictionary and hero-list shapes.
        /// </summary>
        public void EnsureHideoutFields() => HideoutsSystem.EnsureHideoutFields();
        public HideoutRecord Hideout(string settlementId) => HideoutsSystem.Hideout(settlementId);
        public bool HideoutKnown(Settlement s) => HideoutsSystem.HideoutKnown(s);
        internal void HourlyHideouts() => HideoutsSystem.HourlyHideouts();
        public CommandResult DeveloperRevealHideouts() => HideoutsSystem.DeveloperRevealHideouts();
        public int HideoutSquadLimit() => HideoutsSystem.HideoutSquadLimit();
        public Settlement HideoutHere() => HideoutsSystem.HideoutHere();
        public string HideoutAssaultReason(string settlementId) => HideoutsSystem.HideoutAssaultReason(settlementId);
        public string HideoutGangEstimate(string settlementId) => HideoutsSystem.HideoutGangEstimate(settlementId);
        /// <summary>
        /// The out values are a SortedDictionary and a List. These satisfy the IDictionary and
        /// IList parameters of HideoutSquadReason and StartHideoutAssault, so a suggestion can be
        /// fed straight into either.
        /// </summary>
        public void SuggestHideoutSquad(out SortedDictionary<string, int> troops, out List<string> heroes)
            => HideoutsSystem.SuggestHideoutSquad(out troops, out heroes);
        public string HideoutSquadReason(IDictionary<string, int> troops, IList<string> heroes) => HideoutsSystem.HideoutSquadReason(troops, heroes);
        public CommandResult StartHideoutAssault(string settlementId, IDictionary<string, int> troops, IList<string> heroes)
            => HideoutsSystem.StartHideoutAssault(settlementId, troops, heroes);
        /// <summary>
        /// Cancelling and completing a hideout raid both take the Encounter, and completion also
        /// takes the battle result and report. Both are internal.
        /// </summary>
        internal void CancelHideoutEncounter(Encounter enc) => HideoutsSystem.CancelHideoutEncounter(enc);
        internal void CompleteHideoutRaid(Encounter enc, BattleResult result, BattleReport report)
            => HideoutsSystem.CompleteHideoutRaid(enc, result, report);

        /// <summary>
        /// A property, so each read asks HideoutsSystem again and nothing is cached here.
        /// </summary>
        public string HideoutChiefPending => HideoutsSystem.HideoutChiefPending;
        public StoryPrompt HideoutPrompt(string settlementId) => HideoutsSystem.HideoutPrompt(settlementId);
        public CommandResult ChooseHideoutOption(string settlementId, string option) => HideoutsSystem.ChooseHideoutOption(settlementId, option);
        internal void DailyHideouts() => HideoutsSystem.DailyHideouts();

        /// <summary>
        /// Quotes return a TradeQuote and change nothing. The matching Ransom commands below carry
        /// out the trade through PrisonerRansomsSystem.
        /// </summary>
        public TradeQuote QuotePrisonerRansom(string unitId, int count) => PrisonerRansomsSystem.QuotePrisonerRansom(unitId, count);
        public TradeQuote QuoteAllPrisonerRansom() => PrisonerRansomsSystem.QuoteAllPrisonerRansom();
        public CommandResult RansomPrisoners(string unitId, int count) => PrisonerRansomsSystem.RansomPrisoners(unitId, count);
        public CommandResult RansomAllOrdinaryPrisoners() => PrisonerRansomsSystem.RansomAllOrdinaryPrisoners();

        /// <summary>Without buyback given, the quote is for buying back one's own captive (RansomClanHero).</summary>
        public TradeQuote HeroRansomQuote(string heroId, bool buyback = true, bool inDungeon = false) => PrisonerRansomsSystem.HeroRansomQuote(heroId, buyback, inDungeon);
        /// <summary>
        /// inDungeon defaults to false, matching the default of HeroRansomQuote, so a quote and a
        /// ransom made without it use the same setting.
        /// </summary>
        public CommandResult RansomPrisonerHero(string heroId, bool inDungeon = false) => PrisonerRansomsSystem.RansomPrisonerHero(heroId, inDungeon);
        public CommandResult RansomClanHero(string heroId) => PrisonerRansomsSystem.RansomClanHero(heroId);

        // Horses — the data model and player actions, forwarded to HorsesSystem.

        public void EnsureHorseFields() => HorsesSystem.EnsureHorseFields();
        /// <summary>
        /// Horse data and player horse actions forward to HorsesSystem. Several actions come as a
        /// Reason method plus a CommandResult command for the same arguments.
        /// </summary>
        public HorseState Horse(string id) => HorsesSystem.Horse(id);

        /// Species-level data of a horse.
        public static HorseBreedDef BreedOf(HorseState horse) => HorsesSystem.BreedOf(horse);
        public string BreedName(HorseState horse) => HorsesSystem.BreedName(horse);
        public double HorseAge(HorseState horse) => HorsesSystem.HorseAge(horse);
        public int HorseLevel(HorseState horse) => HorsesSystem.HorseLevel(horse);
        public double HorseBond(HorseState horse, string heroId) => HorsesSystem.HorseBond(horse, heroId);
        public static string HorseQuality(HorseState horse) => HorsesSystem.HorseQuality(horse);
        public HorseStats HorseCurrentStats(HorseState horse) => HorsesSystem.HorseCurrentStats(horse);
        public int HorseDifficulty(HorseState horse, Hero rider) => HorsesSystem.HorseDifficulty(horse, rider);
        public Hero HorseRider(HorseState horse) => HorsesSystem.HorseRider(horse);
        public IEnumerable<HorseState> PartyHorses(Party party) => HorsesSystem.PartyHorses(party);
        public IEnumerable<HorseState> ClanHorses() => HorsesSystem.ClanHorses();
        public HorseState HeroMount(Hero hero) => HorsesSystem.HeroMount(hero);
        public string HorseRideReason(HorseState horse, Hero hero) => HorsesSystem.HorseRideReason(horse, hero);
        public bool HeroRides(Hero hero) => HorsesSystem.HeroRides(hero);
        /// <summary>
        /// SpareRidingHorse and PresentClanHeroes are internal helpers. The public queries around
        /// them take a HorseState, Hero or Party directly.
        /// </summary>
        internal bool SpareRidingHorse(HorseState horse) => HorsesSystem.SpareRidingHorse(horse);
        public long HorseValue(HorseState horse) => HorsesSystem.HorseValue(horse);
        internal IEnumerable<Hero> PresentClanHeroes(Party party) => HorsesSystem.PresentClanHeroes(party);
        public bool PartyHasRidingPerk(Party party, string perk) => HorsesSystem.PartyHasRidingPerk(party, perk);
        public bool ClanHasRidingPerk(string perk) => HorsesSystem.ClanHasRidingPerk(perk);
        public string AssignMountReason(string heroId, string horseId) => HorsesSystem.AssignMountReason(heroId, horseId);
        public CommandResult AssignMount(string heroId, string horseId) => HorsesSystem.AssignMount(heroId, horseId);
        public string UnassignMountReason(string heroId) => HorsesSystem.UnassignMountReason(heroId);
        public CommandResult UnassignMount(string heroId) => HorsesSystem.UnassignMount(heroId);
        public string SetRidingReason(string heroId, bool ride) => HorsesSystem.SetRidingReason(heroId, ride);
        public CommandResult SetHeroRiding(string heroId, bool ride) => HorsesSystem.SetHeroRiding(heroId, ride);
        public string RenameHorseReason(string horseId, string name) => HorsesSystem.RenameHorseReason(horseId, name);
        public CommandResult RenameHorse(string horseId, string name) => HorsesSystem.RenameHorse(horseId, name);
        public string GeldReason(string horseId) => HorsesSystem.GeldReason(horseId);
        public CommandResult GeldHorse(string horseId) => HorsesSystem.GeldHorse(horseId);

        /// <summary>
        /// CreateHorse takes assignId, defaulting to true; with false it forwards the false value.
        /// NewHorseId is the separate id source.
        /// </summary>
        internal string NewHorseId() => HorsesSystem.NewHorseId();
        /// <summary>
        /// Static, so it can draw from a RandomStream without a Campaign instance.
        /// </summary>
        internal static double Gaussian(RandomStream rng) => HorsesSystem.Gaussian(rng);

        internal HorseState CreateHorse(HorseBreedDef breed, RandomStream rng,
            double ageYears, double qualityBias, string origin, bool assignId = true)
            => HorsesSystem.CreateHorse(breed, rng, ageYears, qualityBias, origin, assignId);

        // Hero-to-hero barter: the system lives in BarterSystem; these
        // forwarders keep the Campaign public surface.
        internal BarterSystem BarterSystem => _barterSystem ??= new BarterSystem(this);
        /// <summary>
        /// BarterSystem is created on first use with this Campaign and stored in _barterSystem.
        /// Every barter call below goes through that one instance. partyId defaults to an empty
        /// string.
        /// </summary>
        public string BarterReason(BarterKind kind, string heroId, string partyId = "")
            => BarterSystem.Reason(kind, heroId, partyId);
        public BarterSession StartBarter(BarterKind kind, string heroId, string partyId = "")
            => BarterSystem.Start(kind, heroId, partyId);
        public List<BarterItem> BarterStock(BarterSession s, bool playerSide) => BarterSystem.Stock(s, playerSide);
        /// <summary>
        /// Counts are set per item kind and id, and per side through fromPlayer. The session object
        /// the caller holds is passed on each call.
        /// </summary>
        public CommandResult SetBarterCount(BarterSession s, BarterItemKind kind, string id, bool fromPlayer, int count)
            => BarterSystem.SetCount(s, kind, id, fromPlayer, count);
        public BarterEvaluation EvaluateBarter(BarterSession s) => BarterSystem.Evaluate(s);
        /// <summary>
        /// Passes item.Count, so the value covers the whole quantity currently in the item, not a
        /// single unit.
        /// </summary>
        public long BarterItemValue(BarterSession s, BarterItem item) => BarterSystem.ItemValue(s, item, item.Count);
        public CommandResult BalanceBarter(BarterSession s) => BarterSystem.Balance(s);
        public CommandResult OfferBarter(BarterSession s) => BarterSystem.Offer(s);
        public long HeroWorth(Hero hero) => BarterSystem.HeroWorth(hero);
        /// <summary>
        /// Ransom talk opens a Conversation through the same cached BarterSystem as the other
        /// barter calls.
        /// </summary>
        public Conversation StartRansomTalk() => BarterSystem.StartRansomTalk();


        /// The house unit of a named lord in their culture: drawn by weight from
        /// the culture's declared lordUnits, so a culture fields a roster of
        /// different lords instead of one unit copied everywhere.
        /// Deterministic by hero id; empty for an unknown culture.
        public static string LordUnitFor(ContentDatabase content, string cultureId, string heroId)
        {
            // A null content database gives a null culture and so an empty result. A null
            // cultureId is looked up as an empty id.
            var c = content?.Cultures.Get(cultureId ?? "");
            if (c == null)
                return "";
            // Only declared, existing lord units are eligible: a typo must not
            // become a lord's unit. A culture that declares none keeps its HeroUnit.
            var pool = c.LordUnits
                .Where(w => w.Weight > 0 && content.Units.Get(w.Unit) != null).ToList();
            // This fallback is reached when the culture declares no lord units, or when every
            // declared entry has a non-positive weight or names a missing unit. A null HeroUnit
            // comes back as an empty string.
            if (pool.Count == 0)
                return c.HeroUnit ?? "";
            // A hash of the hero id is reduced to a fraction in [0, 1) and scaled by the total
            // weight. The loop then walks the pool, subtracting weights until the roll falls
            // inside one. Example: with weights 3 and 1 the total is 4. A fraction of 0.6 gives a
            // roll of 2.4, below 3, so the first unit wins. A fraction of 0.8 gives 3.2, which
            // drops to 0.2 after subtracting 3 and picks the second.
            var total = pool.Sum(w => w.Weight);
            // Stable per person across save/load and random engine changes.
            var roll = (StableHash.Fnv1a64("lord-unit|" + heroId) % 1000000UL) / 1000000.0 * total;
            foreach (var w in pool)
            {
                if (roll < w.Weight)
                    return w.Unit;
                roll -= w.Weight;
            }
            // Reached only if floating-point rounding leaves the roll at or above the last weight.
            // The last unit is then returned.
            return pool[pool.Count - 1].Unit;
        }

        // A roster of named lords in one culture ought to be a roster of
        // separate characters — so lords still wearing their culture's house
        // unit are each given a unit from the declared pool. Runs once per
        // save; a culture with no declared pool is left exactly as it is.
        internal void EnsureLordUnitVariety()
        {
            // Once the flag is set, this method returns at once on every later call for this save.
            if (State.LordUnitsVaried)
                return;
            foreach (var hero in State.Heroes.ToList())
            {
                // Only lords count here, and the player's clan and the player's own hero are
                // skipped.
                if (hero.Occupation != HeroOccupation.Lord ||
                    hero.ClanId == State.PlayerClanId || hero.Id == State.PlayerHero?.Id)
                    continue;
                var clan = State.Clans.Get(hero.ClanId ?? "");
                // Heroes with an unknown clan or a bandit clan keep their unit.
                if (clan == null || clan.IsBandit)
                    continue;
                var c = Content.Cultures.Get(hero.CultureId ?? "");
                if (c == null || c.LordUnits.Count == 0)
                    continue;
                // Their own chosen dress is not ours to replace; neither is one
                // whose party is in an encounter.
                if (hero.UnitId != c.HeroUnit || (hero.Loadout != null && hero.Loadout.HasOverrides))
                    continue;
                // A hero with no party, or an unknown party id, passes this check. Only a known
                // party with a non-empty EncounterId causes a skip.
                var onParty = State.Parties.Get(hero.PartyId ?? "");
                if (onParty != null && !string.IsNullOrEmpty(onParty.EncounterId))
                    continue;
                // LordUnitFor can return the culture's HeroUnit again when no declared entry is
                // eligible, which leaves the hero unchanged. An empty result also leaves the unit
                // as it was.
                var unit = LordUnitFor(Content, hero.CultureId, hero.Id);
                if (!string.IsNullOrEmpty(unit))
                    hero.UnitId = unit;
            }
            // The flag is set even when heroes were skipped, for example for being in an
            // encounter. Those heroes are not revisited by later calls.
            State.LordUnitsVaried = true;
        }

        /// <summary>
        /// Rescued-troop recruitment and release each come as a Reason method and a command, keyed
        /// by encounter id, unit id and count.
        /// </summary>
        public string RescuedTroopRecruitmentReason(string encounterId, string unitId, int count)
            => RescuedTroopsSystem.RescuedTroopRecruitmentReason(encounterId, unitId, count);

        public CommandResult RecruitRescuedTroops(string encounterId, string unitId, int count)
            => RescuedTroopsSystem.RecruitRescuedTroops(encounterId, unitId, count);

        public string RescuedTroopReleaseReason(string encounterId, string unitId, int count)
            => RescuedTroopsSystem.RescuedTroopReleaseReason(encounterId, unitId, count);

        public CommandResult ReleaseRescuedTroops(string encounterId, string unitId, int count)
            => RescuedTroopsSystem.ReleaseRescuedTroops(encounterId, unitId, count);


        // Abilities — forwarded to AbilitiesSystem.


        public void EnsureAbilityFields() => AbilitiesSystem.EnsureAbilityFields();
        /// <summary>
        /// Ability lookups, per-hero state and toggles forward to AbilitiesSystem. SetAbilityActive
        /// pairs with AbilityToggleReason for the same hero, ability and on value.
        /// </summary>
        public AbilityDef Ability(string id) => AbilitiesSystem.Ability(id);
        public IEnumerable<AbilityDef> KnownAbilities => AbilitiesSystem.KnownAbilities;
        public string AbilityName(string id) => AbilitiesSystem.AbilityName(id);
        public int ImportAbilities(IEnumerable<AbilityDef> abilities) => AbilitiesSystem.ImportAbilities(abilities);
        public bool HeroKnowsAbility(Hero hero, string abilityId) => AbilitiesSystem.HeroKnowsAbility(hero, abilityId);
        public bool AbilityActive(Hero hero, string abilityId) => AbilitiesSystem.AbilityActive(hero, abilityId);
        public int ActiveAbilityCount(Hero hero) => AbilitiesSystem.ActiveAbilityCount(hero);
        public void LearnAbility(Hero hero, string abilityId) => AbilitiesSystem.LearnAbility(hero, abilityId);
        public string AbilityHeroReason(string heroId) => AbilitiesSystem.AbilityHeroReason(heroId);
        public string AbilityToggleReason(string heroId, string abilityId, bool on) => AbilitiesSystem.AbilityToggleReason(heroId, abilityId, on);
        public CommandResult SetAbilityActive(string heroId, string abilityId, bool on) => AbilitiesSystem.SetAbilityActive(heroId, abilityId, on);


        // Learn by doing — heroes of the player's clan who walk with a party
        // train athletics by the distance it travels.

        internal void TrainAthleticsOnTheMarch(Party p, double travelled)
        {
            // Returns early for a null party, a non-positive distance, or a party outside the
            // player's clan. It also returns for a player-clan party that is neither the player's
            // own party nor a player military party.
            if (p == null || travelled <= 0 || p.ClanId != State.PlayerClanId || ((p.Kind != PartyKind.Player) && !IsPlayerMilitaryParty(p)))
                return;
            // Only present heroes on foot train athletics.
            foreach (var h in p.Troops.Heroes.Select(id => State.Heroes.Get(id)).Where(h => h != null && h.State == HeroState.Active && IsPresentPartyHero(p, h)).ToList())
                if (!HeroRides(h))
                    GrantDailySkillExperience(h, "athletics", travelled * 3, 60);
        }


        /// <summary>
        /// The experience goes to State.PlayerHero only, with true as the final argument, unlike
        /// the false used for the participation grants in TrainBattleSkills.
        /// </summary>
        internal void TrainRoguery(double xp) => GrantSkillExperience(State.PlayerHero, "roguery", xp, true);
        internal void TrainCharm(int relationGained)
        {
            // Zero or negative relation gains and a missing player hero give nothing. Otherwise
            // the relation is multiplied by 6, so a gain of 4 gives 24 charm experience, with 80
            // passed alongside.
            if (relationGained <= 0 || State.PlayerHero == null) return;
            GrantDailySkillExperience(State.PlayerHero, "charm", relationGained * 6, 80);
        }



        // Learn by doing — heroes learn from battles. They gain weapon experience
        // for taking part and from what they actually achieve (their credited
        // damage and kills), and those fighting on foot also gain athletics.

        internal void TrainBattleSkills(Combatant fighter, Hero hero, double enemyTierDowned, HeroBattleCredit credit, bool participated = true)
        {
            // Null heroes and dead heroes are skipped. Captured or otherwise inactive heroes still
            // reach the grants below.
            if (hero == null || hero.State == HeroState.Dead) return;
            // The credited weapon skill is used only if it is one of SkillIds.Weapons, otherwise
            // MainWeaponSkill. Taking part gives min(60, 10 + 2 × tier downed): 12 gives 34, 30
            // would give 70 and is capped at 60. A fighter with no Mount adds min(40, 8 + tier
            // downed) athletics, 20 for 12. The credit grant is kills × 12 plus non-negative
            // damage × WeaponXpPerDamage, capped at CreditXpBattleCap; negative damage counts as
            // 0.
            var weaponSkill = credit != null && SkillIds.Weapons.Contains(credit.WeaponSkill)
                ? credit.WeaponSkill
                : MainWeaponSkill(hero);
            // Taking part offers basic weapon training.
            if (participated)
                GrantSkillExperience(hero, weaponSkill, Math.Min(60, 10.0 + 2 * enemyTierDowned), false);
            // A fighter without a mount trains athletics.
            if (participated && fighter?.Mount == null)
                GrantSkillExperience(hero, "athletics", Math.Min(40, 8.0 + enemyTierDowned), false);
            // Credited XP from what was achieved — the killing blows and the
            // damage dealt — up to a cap per battle.
            if (credit != null && (credit.KilledTiers > 0 || credit.Damage > 0))
                GrantSkillExperience(hero, weaponSkill, Math.Min(CreditXpBattleCap,
                    credit.KilledTiers * 12 + Math.Max(0, credit.Damage) * WeaponXpPerDamage), true);
        }


        /// <summary>
        /// Chapter definitions are static. The other tutorial calls act on this campaign's tutorial
        /// through TutorialSystem.
        /// </summary>
        public static IReadOnlyList<TutorialChapterDef> TutorialChapters => TutorialSystem.Chapters;
        public CommandResult StartTutorial(System.Collections.Generic.IEnumerable<string> chapters) => TutorialSystem.StartTutorial(chapters);
        public void StopTutorial() => TutorialSystem.StopTutorial();
        public void TutorialNext() => TutorialSystem.TutorialNext();
        public void TutorialBack() => TutorialSystem.TutorialBack();
        public void SkipTutorialChapter() => TutorialSystem.SkipTutorialChapter();
        public void SetTutorialMinimised(bool minimised) => TutorialSystem.SetTutorialMinimised(minimised);
        public void TutorialSignal(string name) => TutorialSystem.TutorialSignal(name);
        public bool UpdateTutorial() => TutorialSystem.UpdateTutorial();
        public TutorialView TutorialView() => TutorialSystem.View();
        /// <summary>
        /// A null State.Tutorial reads as inactive.
        /// </summary>
        public bool TutorialActive => State.Tutorial?.Active ?? false;


        // Learning by doing: engineering levels up from running a siege.
        internal void TrainSiegeEngineers(SiegeState siege, double hours,
            bool attackersBuilt, int attackersFinished, bool defendersBuilt, int defendersFinished)
            => SkillTrainingSystem.TrainSiegeEngineers(siege, hours, attackersBuilt, attackersFinished, defendersBuilt, defendersFinished);

        // Learning by doing: the player's diplomacy levels up.
        internal void TrainDiplomacy(double xp) => SkillTrainingSystem.TrainDiplomacy(xp);

        // Learning by doing: the player's diplomacy levels up from ransom
        // negotiations, by how many troops they concern.
        internal void TrainDiplomacyForRansom(long troops) => SkillTrainingSystem.TrainDiplomacyForRansom(troops);

        // Garrisons — the forwarders to GarrisonsSystem keep the Campaign
        // public surface.

        internal GarrisonsSystem GarrisonsSystem => _garrisonsSystem ??= new GarrisonsSystem(this);

        /// <summary>
        /// GarrisonsSystem is created on first use and cached in _garrisonsSystem, so every
        /// garrison call below shares one instance.
        /// </summary>
        public bool GarrisonImproves(Settlement s) => GarrisonsSystem.Improves(s);
        public GarrisonOrdersState GarrisonOrders(Settlement s) => GarrisonsSystem.OrdersOf(s);
        public int GarrisonDrillXp(Settlement s) => GarrisonsSystem.DrillXp(s);
        public List<UpgradeDef> GarrisonPromotions(Settlement s, string unitId) => GarrisonsSystem.PromotionsFor(s, unitId);
        public UpgradeDef GarrisonPromotion(Settlement s, string unitId) => GarrisonsSystem.PromotionFor(s, unitId);
        public int GarrisonRoom(Settlement s, string unitId) => GarrisonsSystem.Room(s, unitId);
        public int GarrisonIncoming(Settlement s) => GarrisonsSystem.Incoming(s);
        /// <summary>
        /// The per-head wage comes from SettlementBudgetsSystem, not GarrisonsSystem, unlike its
        /// neighbours.
        /// </summary>
        internal double GarrisonWagePerHead(Settlement s, string unitId) => SettlementBudgetsSystem.GarrisonWagePerHead(s, unitId);
        public GarrisonPartyState GarrisonPartyFor(Party p) => GarrisonsSystem.RecordFor(p);
        public GarrisonPartyState GarrisonPartyRecord(string id) => GarrisonsSystem.Record(id);
        public bool IsPlayerGarrisonParty(Party p) => GarrisonsSystem.IsPlayerGarrisonParty(p);
        public IEnumerable<(GarrisonPartyState rec, Party party)> GarrisonPartiesOf(string clanId) => GarrisonsSystem.PartiesOf(clanId);
        public IEnumerable<(GarrisonPartyState rec, Party party)> GarrisonPartiesFrom(Settlement s) => GarrisonsSystem.PartiesFrom(s);
        public string DescribeGarrisonParty(GarrisonPartyState r) => GarrisonsSystem.Describe(r);
        public double GarrisonPartyWages(Party p) => GarrisonsSystem.FieldWages(p);
        public IEnumerable<Settlement> GarrisonTransferDestinations(Settlement from) => GarrisonsSystem.TransferDestinations(from);

        public string GarrisonOrdersReason() => GarrisonsSystem.FiefReason();
        /// <summary>
        /// The three toggles share GarrisonsSystem.SetFlag, told apart by the "training", "upgrade"
        /// and "prisoners" keys. A change to those keys has to match SetFlag.
        /// </summary>
        public CommandResult SetGarrisonTraining(bool on) => GarrisonsSystem.SetFlag("training", on);
        public CommandResult SetGarrisonAutoUpgrade(bool on) => GarrisonsSystem.SetFlag("upgrade", on);
        public CommandResult SetGarrisonRecruitPrisoners(bool on) => GarrisonsSystem.SetFlag("prisoners", on);
        public CommandResult SetGarrisonTierCap(int tier) => GarrisonsSystem.SetTierCap(tier);
        public CommandResult SetGarrisonTarget(int size) => GarrisonsSystem.SetTarget(size);

        /// <summary>
        /// The tier cap one step up or down. Tiers 1 to 6 run upwards and 0 (any tier) sits above
        /// tier 6; the ends hold.
        /// </summary>
        public int NextTierCap(int current, int step)
        {
            // Zero or negative means any tier and is ranked 7, one above tier 6. The rank is then
            // moved by step and clamped to 1..7, and rank 7 maps back to 0. Examples: 6 plus 1
            // gives 0, 0 minus 1 gives 6, 0 plus 1 stays 0, 1 minus 1 stays 1.
            int rank = current <= 0 ? 7 : current;
            rank = Math.Max(1, Math.Min(7, rank + step));
            return rank == 7 ? 0 : rank;
        }

        /// <summary>The neighbouring entry of GarrisonTargetSteps above or below the current size.</summary>
        public int NextGarrisonTarget(int current, int step)
        {
            // A positive step takes the first entry above current and any other step, zero
            // included, takes the last entry below it. With steps {50, 100, 200} and current 120,
            // +1 gives 200 and −1 gives 100.
            int i = step > 0
                ? Array.FindIndex(GarrisonTargetSteps, t => t > current)
                : Array.FindLastIndex(GarrisonTargetSteps, t => t < current);
            // With no entry in that direction the current size is returned unchanged, so 200 with
            // +1 stays 200.
            return i < 0 ? current : GarrisonTargetSteps[i];
        }
        public CommandResult SetGarrisonUpgradePath(string unitId, string toUnitId)
            => GarrisonsSystem.SetUpgradePath(unitId, toUnitId);

        /// <summary>
        /// Forming guards and sending troops each pair a Reason check with its command, using the
        /// same size, destination, unit and count arguments.
        /// </summary>
        public string FormGarrisonGuardsReason(int size) => GarrisonsSystem.FormGuardsReason(size);
        public CommandResult FormGarrisonGuards(int size) => GarrisonsSystem.FormGuards(size);
        public string SendGarrisonTroopsReason(string destinationId, string unitId, int count)
            => GarrisonsSystem.SendTroopsReason(destinationId, unitId, count);
        public CommandResult SendGarrisonTroops(string destinationId, string unitId, int count)
            => GarrisonsSystem.SendTroops(destinationId, unitId, count);

        /// <summary>
        /// targetId defaults to an empty string for orders given without a target.
        /// </summary>
        public string GarrisonPartyOrderReason(string id, GarrisonPartyOrder order, string targetId = "")
            => GarrisonsSystem.OrderReason(id, order, targetId);
        public CommandResult SetGarrisonPartyOrder(string id, GarrisonPartyOrder order, string targetId = "")
            => GarrisonsSystem.SetOrder(id, order, targetId);
        /// <summary>
        /// Public daily step for garrison parties, handled by GarrisonsSystem.DailyParties.
        /// </summary>
        public void DailyGarrisonParties() => GarrisonsSystem.DailyParties();

        // Economy — forwarded to EconomySystem.
        public void EnsureEconomyFields() => EconomySystem.EnsureEconomyFields();
        /// <summary>
        /// Cargo, capacity and market queries all forward to EconomySystem.
        /// </summary>
        public string PrimaryVillageGood(Settlement s) => EconomySystem.PrimaryVillageGood(s);
        public int CargoCount(Party p, string goodId) => EconomySystem.CargoCount(p, goodId);
        public double CargoWeight(Party p) => EconomySystem.CargoWeight(p);
        public double CargoCapacity(Party p) => EconomySystem.CargoCapacity(p);
        public int MarketStock(Settlement s, string goodId) => EconomySystem.MarketStock(s, goodId);

        // Trading forwarders. The pure rate function is re-exposed so callers
        // reference a stable Campaign method.

        public static double TradeRate(bool buying, int tradeSkill, double haggle = 0)
            => EconomySystem.TradeRate(buying, tradeSkill, haggle);
        /// <summary>
        /// PlayerHaggle and PlayerTradeSkill supply the tradeSkill and haggle inputs that the
        /// static TradeRate takes; haggle defaults to 0 there.
        /// </summary>
        public double PlayerHaggle() => EconomySystem.PlayerHaggle();
        public int PlayerTradeSkill() => EconomySystem.PlayerTradeSkill();

    }
}
