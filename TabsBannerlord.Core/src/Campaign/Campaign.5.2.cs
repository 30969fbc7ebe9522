/*
 * Gathers the campaign's entry points for keep access, kingdom armies, kingdom founding, legend
 * sites, lord horses, merchant caravans, military parties, movement and sight, prisoner custody,
 * notables, pacts, party food and party sizes, and forwards almost every call unchanged to a
 * dedicated system object. Callers see one Campaign surface, while the logic sits in those
 * systems. Two of them, for lord horses and perks, are created here lazily on first use. Logic of
 * its own covers the load-time lord-horse grant and lord unit variety. For variety, LordUnitFor
 * makes a deterministic weighted pick per hero id, and EnsureLordUnitVariety applies it once to
 * eligible lords, guarded by a saved state flag.
 */
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>The strategic-game layer: holds definitions + state, runs the daily tick, the event system and the player
    /// commands. Host-agnostic - the mod wires the Bannerlord calendar and UI around it.</summary>
    public sealed partial class Campaign
    {
        // Keep hospitality public; daily orchestration remains here.
        public bool HasKeepAccess(Settlement s) => KeepSystem.HasKeepAccess(s);
        /// <summary>
        /// All four keep members forward to KeepSystem with their arguments unchanged. Campaign
        /// adds no checks of its own, so the bribe price, the refusal text and the bribe command
        /// itself must be changed in that system.
        /// </summary>
        public long KeepBribeCost(Settlement s) => KeepSystem.KeepBribeCost(s);
        public string KeepBribeReason() => KeepSystem.KeepBribeReason();
        public CommandResult BribeKeepGuards() => KeepSystem.BribeKeepGuards();

        // Kingdom-army public facade.
        internal bool KingdomArmyMemberAvailable(Party party, ClanArmyMember member)
            => KingdomArmySystem.KingdomArmyMemberAvailable(party, member);

        /// <summary>
        /// Public and internal kingdom-army members both forward to KingdomArmySystem. The internal
        /// ones take a ClanArmyMember record and stay invisible to other assemblies such as the mod
        /// host.
        /// </summary>
        public bool IsKingdomArmyParty(Party party)
            => KingdomArmySystem.IsKingdomArmyParty(party);

        public int KingdomArmyGuestInfluence(Party party)
            => KingdomArmySystem.KingdomArmyGuestInfluence(party);

        /// <summary>
        /// Keyed by a party id string rather than a Party object, like the call, release and quote
        /// members below. The result is a long count passed straight through.
        /// </summary>
        public long KingdomArmyDaysServed(string partyId)
            => KingdomArmySystem.KingdomArmyDaysServed(partyId);

        internal string KingdomArmyDepartureReason(Party party, ClanArmyMember member)
            => KingdomArmySystem.KingdomArmyDepartureReason(party, member);

        /// <summary>
        /// Quote and call form a pair. The caller may hand back the quote it showed as
        /// expectedQuote.
        /// </summary>
        public KingdomArmyCallQuote QuoteKingdomArmyCall(string partyId)
            => KingdomArmySystem.QuoteKingdomArmyCall(partyId);

        /// <summary>
        /// expectedQuote defaults to null and is forwarded as given. How a missing or differing
        /// quote is treated is decided entirely in KingdomArmySystem.
        /// </summary>
        public CommandResult CallKingdomArmyParty(string partyId,
            KingdomArmyCallQuote expectedQuote = null)
            => KingdomArmySystem.CallKingdomArmyParty(partyId, expectedQuote);

        public string KingdomArmyReleaseReason(string partyId)
            => KingdomArmySystem.KingdomArmyReleaseReason(partyId);

        public CommandResult ReleaseKingdomArmyParty(string partyId)
            => KingdomArmySystem.ReleaseKingdomArmyParty(partyId);

        /// <summary>
        /// Only a forward. Any order this daily support step needs relative to other daily passes
        /// must be kept by whoever calls it.
        /// </summary>
        public void DailyKingdomArmySupport()
            => KingdomArmySystem.DailyKingdomArmySupport();

        public string RallyArmyReason()
            => KingdomArmySystem.RallyArmyReason();

        public CommandResult RallyArmy()
            => KingdomArmySystem.RallyArmy();

        /// <summary>
        /// The AI hooks from here on go to KingdomArmyAiSystem, a different object from the one
        /// behind the command members above.
        /// </summary>
        internal bool KingdomArmyAwaitingRelease(Party party)
            => KingdomArmyAiSystem.KingdomArmyAwaitingRelease(party);

        /// <summary>
        /// hostiles and options are List instances passed by reference. Any entries the AI system
        /// adds to options are therefore visible to the caller after the call returns.
        /// </summary>
        internal void KingdomArmyOptions(Party party, Clan clan, double strength,
            List<(Party, double, double)> hostiles, List<Campaign.AiOption> options)
            => KingdomArmyAiSystem.KingdomArmyOptions(party, clan, strength, hostiles, options);

        internal void KingdomArmySettlementArrival(Party party, Settlement settlement)
            => KingdomArmyAiSystem.KingdomArmySettlementArrival(party, settlement);

        // Kingdom establishment public API and player commands.
        internal string KingdomCourtReason()
            => KingdomsSystem.KingdomCourtReason();

        /// <summary>
        /// Each kingdom command has a matching Reason member, and both forward the same argument to
        /// KingdomsSystem. The proposed name therefore reaches the check and the command unchanged.
        /// </summary>
        public string FoundKingdomReason(string name)
            => KingdomsSystem.FoundKingdomReason(name);

        public CommandResult FoundKingdom(string name)
            => KingdomsSystem.FoundKingdom(name);

        public string SecedeKingdomReason()
            => KingdomsSystem.SecedeKingdomReason();

        public CommandResult SecedeKingdom()
            => KingdomsSystem.SecedeKingdom();

        // Legends / heroic discovery sites.
        public void EnsureLegendFields()
            => LegendsSystem.EnsureLegendFields();

        /// <summary>
        /// Internal, so only code in this assembly, such as the daily tick, can drive the
        /// legend-site pass.
        /// </summary>
        internal void DailyLegendSites()
            => LegendsSystem.DailyLegendSites();

        internal StoryPrompt LegendSitePrompt(DiscoverySite s)
            => LegendsSystem.LegendSitePrompt(s);

        /// <summary>
        /// The prompt from LegendSitePrompt is passed back in together with the chosen option
        /// string. Campaign itself does not check that the two belong to the same site.
        /// </summary>
        internal CommandResult ChooseLegendSite(DiscoverySite s, StoryPrompt prompt, string option)
            => LegendsSystem.ChooseLegendSite(s, prompt, option);

        public string LegendSiteSummary(string siteId)
            => LegendsSystem.LegendSiteSummary(siteId);

        /// <summary>
        /// Static forward, callable without a Campaign instance, that yields the legend quest
        /// templates.
        /// </summary>
        internal static IEnumerable<QuestTemplate> LegendQuestTemplates()
            => LegendsSystem.LegendQuestTemplates();

        /// <summary>
        /// Created on first read with this Campaign passed in, then cached in _lordHorsesSystem and
        /// reused by every lord-horse member below.
        /// </summary>
        internal LordHorsesSystem LordHorsesSystem => _lordHorsesSystem ?? (_lordHorsesSystem = new LordHorsesSystem(this));

        /// <summary>
        /// Unlike its neighbours, RidingArchetype forwards to HorsesSystem, not to the lazily
        /// created LordHorsesSystem.
        /// </summary>
        public bool RidingArchetype(Hero hero)
            => HorsesSystem.RidingArchetype(hero);

        public bool KeepsLordHorse(Hero h)
            => LordHorsesSystem.KeepsLordHorse(h);

        public HorseState LordHorse(Hero h)
            => LordHorsesSystem.LordHorse(h);

        public void EnsureLordHorses()
            => LordHorsesSystem.EnsureLordHorses();

        public void EnsureLordHorsesOnLoad()
        {
            // With no horse state at all there is nothing to fill, so the load-time grant is
            // skipped.
            if (State.Horses == null) return;
            // A non-empty LordHorses collection means lords already hold horses, so existing
            // horses are never granted a second time on load.
            if (State.Horses.LordHorses != null && State.Horses.LordHorses.Count > 0) return;
            if (State.Horses.LordHorsesDay >= 0) return;            // 0 is a real pass - grant once
            // Reached only when horse state exists, holds no lord horses, and LordHorsesDay is
            // negative. For example, a save with an empty collection and LordHorsesDay 0 stops at
            // the check above instead.
            EnsureLordHorses();
        }

        internal void DailyLordHorses()
            => LordHorsesSystem.DailyLordHorses();

        /// <summary>
        /// Battle-side hook that returns the lord's MountSpec from LordHorsesSystem.
        /// </summary>
        public MountSpec LordMountForBattle(Hero hero)
            => LordHorsesSystem.LordMountForBattle(hero);

        /// <summary>
        /// Moving a horse into the clan and forgetting a horse both act on one hero's record
        /// through the same cached system object.
        /// </summary>
        internal void BringLordHorseIntoClan(Hero h)
            => LordHorsesSystem.BringLordHorseIntoClan(h);

        internal void ForgetLordHorse(Hero h)
            => LordHorsesSystem.ForgetLordHorse(h);

        /// <summary>Deterministically pick a lord's personal battle unit from its culture's weighted lord pool (content-aware:
        /// units missing from the loaded content simply drop out). Unknown culture = ""; an empty pool keeps the culture hero unit.</summary>
        public static string LordUnitFor(ContentDatabase content, string cultureId, string heroId)
        {
            // A null content makes the whole chain null through ?., and a null cultureId is looked
            // up in its place, so both cases end in the early return below instead of throwing.
            var culture = content?.Cultures.Get(cultureId ?? "");
            if (culture == null) return "";
            // Only entries with a positive weight, whose unit exists in the loaded content, enter
            // the pool. The cumulative walk below therefore never meets a zero or negative weight,
            // and it always names a loaded unit.
            var pool = culture.LordUnits
                .Where(w => w.Weight > 0 && content.Units.Get(w.Unit) != null)
                .ToList();
            // An empty pool returns the culture's HeroUnit, or "" when that is null.
            // EnsureLordUnitVariety then writes back the unit the lord already had, so nothing
            // changes.
            if (pool.Count == 0) return culture.HeroUnit ?? "";
            double total = pool.Sum(w => w.Weight);
            // The hash remainder modulo 1000000, divided by 1000000.0, is a fraction in [0, 1) at
            // six-digit resolution, scaled to [0, total). The same hero id and pool always give
            // the same roll. Example: weights 3 and 1 give total 4, and a remainder of 800000
            // gives roll 3.2.
            double roll = StableHash.Fnv1a64("lord-unit|" + heroId) % 1000000UL / 1000000.0 * total;
            foreach (var w in pool)
            {
                // Cumulative walk: each weight is subtracted until the roll falls inside one. In
                // the example, 3.2 is not below 3, which leaves 0.2; that is below 1, so the
                // second unit is returned.
                if (roll < w.Weight) return w.Unit;
                roll -= w.Weight;
            }
            // Reached only if floating-point rounding leaves the roll at or above the last weight.
            // The last pool unit is then returned rather than falling off the end.
            return pool[pool.Count - 1].Unit;
        }

        /// <summary>One-time reroll of every lord outside the player's clan who still uses the culture's HeroUnit. Skips the player
        /// hero, bandit clans, cultures without a lord pool, lords with explicit loadout overrides, and lords whose party is
        /// mid-encounter (their live party isn't rebuilt). Flagged once.</summary>
        internal void EnsureLordUnitVariety()
        {
            // The saved flag makes this a one-time pass per campaign state. It is set after the
            // loop even when no lord changed, so every later call returns here at once.
            if (State.LordUnitsVaried) return;
            // Iterates a ToList snapshot of the heroes. Only each hero's UnitId is written, so the
            // hero collection itself is never modified during the loop.
            foreach (var h in State.Heroes.ToList())
            {
                if (h.Occupation != HeroOccupation.Lord) continue;
                if (h.ClanId == State.PlayerClanId) continue;            // the player's clanmates keep their gear
                if (h.Id == State.PlayerHero?.Id) continue;
                // Lords whose clan id does not resolve, and lords of bandit clans, are skipped and
                // keep their unit.
                var clan = State.Clans.Get(h.ClanId ?? "");
                if (clan == null || clan.IsBandit) continue;
                var culture = Content.Cultures.Get(h.CultureId ?? "");
                // Only lords still on exactly the culture's HeroUnit are rerolled. A lord already
                // moved to a pool unit, or to any other unit, keeps it.
                if (culture == null || culture.LordUnits.Count == 0 || h.UnitId != culture.HeroUnit) continue;   // nothing to roll toward
                if (h.Loadout != null && h.Loadout.HasOverrides) continue; // an explicit gear choice is kept
                var party = State.Parties.Get(h.PartyId ?? "");
                // A lord mid-encounter keeps HeroUnit - their live party isn't rebuilt.
                if (party != null && !string.IsNullOrEmpty(party.EncounterId)) continue;
                // The pick depends only on the loaded content, the culture and the hero id.
                // Rerunning it for the same hero would give the same unit.
                string pick = LordUnitFor(Content, h.CultureId, h.Id);
                // An empty pick, from an unknown culture, leaves the hero's existing UnitId in
                // place.
                if (!string.IsNullOrEmpty(pick)) h.UnitId = pick;        // content-aware: only units the loaded content carries
            }
            // Set outside the loop, so lords skipped this time for being mid-encounter are not
            // retried by a later call.
            State.LordUnitsVaried = true;
        }

        /// <summary>
        /// Merchant caravan members forward to MerchantCaravansSystem. They are keyed either by
        /// Party or by town id, and no caravan logic sits in this file.
        /// </summary>
        public bool IsMerchantCaravan(Party p)
            => MerchantCaravansSystem.IsMerchantCaravan(p);

        public CaravanState MerchantCaravanOf(string townId)
            => MerchantCaravansSystem.MerchantCaravanOf(townId);

        /// <summary>
        /// Ensure and Start are separate public forwards. Any order needed between them is handled
        /// in MerchantCaravansSystem, not here.
        /// </summary>
        public void EnsureMerchantCaravans()
            => MerchantCaravansSystem.EnsureMerchantCaravans();

        public void StartMerchantCaravans()
            => MerchantCaravansSystem.StartMerchantCaravans();

        /// <summary>
        /// Provided by MerchantCaravansSystem even though the name is general, so a change there
        /// affects every caller of Towns.
        /// </summary>
        internal IEnumerable<Settlement> Towns()
            => MerchantCaravansSystem.Towns();

        public string MerchantCaravanReason(Settlement town)
            => MerchantCaravansSystem.MerchantCaravanReason(town);

        /// <summary>
        /// Returns a list of named (Unit, Count) tuples built by the system for the given culture
        /// and escort size.
        /// </summary>
        public List<(string Unit, int Count)> MerchantCaravanEscort(string cultureId, int size)
            => MerchantCaravansSystem.MerchantCaravanEscort(cultureId, size);

        public int MerchantCaravanSizeFor(Settlement town)
            => MerchantCaravansSystem.MerchantCaravanSizeFor(town);

        internal void DailyMerchantCaravans()
            => MerchantCaravansSystem.DailyMerchantCaravans();

        internal bool MerchantCaravanShouldGoHome(Party p)
            => MerchantCaravansSystem.MerchantCaravanShouldGoHome(p);

        internal void SettleMerchantAccounts(Party p, Settlement home)
            => MerchantCaravansSystem.SettleMerchantAccounts(p, home);

        /// <summary>
        /// amount is a long, like the other money values passed through these members.
        /// </summary>
        internal void PayMarket(Party p, MarketState market, long amount)
            => MerchantCaravansSystem.PayMarket(p, market, amount);

        internal Settlement MerchantSourceTown(Party p, Settlement current, List<Settlement> markets)
            => MerchantCaravansSystem.MerchantSourceTown(p, current, markets);

        internal bool ReconcileMerchantCaravan(CaravanState c)
            => MerchantCaravansSystem.ReconcileMerchantCaravan(c);

        /// <summary>
        /// Military parties are split across five systems: MilitaryAiSystem, MilitaryBudgetsSystem,
        /// MilitaryPartiesSystem, MilitaryRecoverySystem and MilitaryTransfersSystem. Each member
        /// below names its system.
        /// </summary>
        internal IEnumerable<Settlement> MilitaryFriendlySettlements(Party party)
            => MilitaryAiSystem.MilitaryFriendlySettlements(party);

        public Settlement MilitaryRecallSettlement(Party party, MilitaryPartyState record)
            => MilitaryAiSystem.MilitaryRecallSettlement(party, record);

        internal void MilitaryOptions(Party party, Clan clan, double strength,
            List<(Party, double, double)> hostiles, List<Campaign.AiOption> options)
            => MilitaryAiSystem.MilitaryOptions(party, clan, strength, hostiles, options);

        internal void MilitarySettlementArrival(Party party, Settlement settlement)
            => MilitaryAiSystem.MilitarySettlementArrival(party, settlement);

        public void DailyMilitaryParties()
            => MilitaryAiSystem.DailyMilitaryParties();

        internal string MilitaryBudgetPartyReason(MilitaryPartyState record, Party party)
            => MilitaryBudgetsSystem.MilitaryBudgetPartyReason(record, party);

        /// <summary>
        /// The Reason and Set budget members take the same seven arguments in the same order. A
        /// caller can check a budget with one and apply the identical values with the other.
        /// </summary>
        public string MilitaryPartyBudgetReason(string id, bool autoRecruit, int target,
            long recruitBudget, long foodBudget, long wageLimit, long reserve)
            => MilitaryBudgetsSystem.MilitaryPartyBudgetReason(id, autoRecruit, target, recruitBudget, foodBudget, wageLimit, reserve);

        public CommandResult SetMilitaryPartyBudget(string id, bool autoRecruit, int target,
            long recruitBudget, long foodBudget, long wageLimit, long reserve)
            => MilitaryBudgetsSystem.SetMilitaryPartyBudget(id, autoRecruit, target, recruitBudget, foodBudget, wageLimit, reserve);

        /// <summary>
        /// Remaining recruit and food budgets are read from a MilitaryPartyState record rather than
        /// a party id.
        /// </summary>
        public long MilitaryRecruitBudgetRemaining(MilitaryPartyState record)
            => MilitaryBudgetsSystem.MilitaryRecruitBudgetRemaining(record);

        public long MilitaryFoodBudgetRemaining(MilitaryPartyState record)
            => MilitaryBudgetsSystem.MilitaryFoodBudgetRemaining(record);

        internal long MilitaryAvailableTreasury(MilitaryPartyState record, Clan clan)
            => MilitaryBudgetsSystem.MilitaryAvailableTreasury(record, clan);

        internal long MilitaryFoodPurchaseBudget(MilitaryPartyState record, Clan clan, Settlement settlement)
            => MilitaryBudgetsSystem.MilitaryFoodPurchaseBudget(record, clan, settlement);

        internal void BeginMilitarySpending(MilitaryPartyState record)
            => MilitaryBudgetsSystem.BeginMilitarySpending(record);

        internal string MilitaryRecruitmentBaseReason(MilitaryPartyState record, Party party)
            => MilitaryBudgetsSystem.MilitaryRecruitmentBaseReason(record, party);

        internal int MilitaryRecruitCandidate(MilitaryPartyState record, Party party, Settlement settlement)
            => MilitaryBudgetsSystem.MilitaryRecruitCandidate(record, party, settlement);

        public string MilitaryRecruitmentStatus(string id)
            => MilitaryBudgetsSystem.MilitaryRecruitmentStatus(id);

        internal void RecruitMilitaryParty(Party party, Settlement settlement)
            => MilitaryBudgetsSystem.RecruitMilitaryParty(party, settlement);

        public void EnsureMilitaryPartyFields()
            => MilitaryPartiesSystem.EnsureMilitaryPartyFields();

        public MilitaryPartyState MilitaryPartyFor(Party party)
            => MilitaryPartiesSystem.MilitaryPartyFor(party);

        public bool IsPlayerMilitaryParty(Party party)
            => MilitaryPartiesSystem.IsPlayerMilitaryParty(party);

        /// <summary>
        /// Static helpers, reached without a Campaign instance, for a finiteness test on a double
        /// and a long troop count of a roster.
        /// </summary>
        internal static bool MilitaryFinite(double value)
            => MilitaryPartiesSystem.MilitaryFinite(value);

        internal static long MilitaryTroopCount(TroopRoster roster)
            => MilitaryPartiesSystem.MilitaryTroopCount(roster);

        public string LaunchMilitaryPartyReason(string heroId, string unitId)
            => MilitaryPartiesSystem.LaunchMilitaryPartyReason(heroId, unitId);

        public CommandResult LaunchMilitaryParty(string heroId, string unitId)
            => MilitaryPartiesSystem.LaunchMilitaryParty(heroId, unitId);

        /// <summary>
        /// The prisoners flag is passed through, so the same merge check serves both troop and
        /// prisoner rosters.
        /// </summary>
        internal string MilitaryRosterMergeReason(TroopRoster source, TroopRoster destination,
            bool prisoners)
            => MilitaryPartiesSystem.MilitaryRosterMergeReason(source, destination, prisoners);

        public string MilitaryPartyActionReason(string id, string action)
            => MilitaryPartiesSystem.MilitaryPartyActionReason(id, action);

        public CommandResult SetMilitaryPartyDirective(string id, MilitaryPartyDirective directive)
            => MilitaryPartiesSystem.SetMilitaryPartyDirective(id, directive);

        public CommandResult DisbandMilitaryParty(string id)
            => MilitaryPartiesSystem.DisbandMilitaryParty(id);

        /// <summary>
        /// Reservation, reconciliation and history trimming come from MilitaryRecoverySystem.
        /// TrimMilitaryPartyHistory returns that system's bool unchanged.
        /// </summary>
        internal bool MilitaryPartyReserved(string partyId)
            => MilitaryRecoverySystem.MilitaryPartyReserved(partyId);

        public void ReconcileMilitaryParties()
            => MilitaryRecoverySystem.ReconcileMilitaryParties();

        public bool TrimMilitaryPartyHistory()
            => MilitaryRecoverySystem.TrimMilitaryPartyHistory();

        /// <summary>
        /// Each transfer pair takes the same arguments, including the toMilitary flag, for both the
        /// reason check and the command.
        /// </summary>
        public string MilitaryTroopTransferReason(string id, string unitId, int count, bool toMilitary)
            => MilitaryTransfersSystem.MilitaryTroopTransferReason(id, unitId, count, toMilitary);

        public CommandResult TransferMilitaryTroops(string id, string unitId, int count, bool toMilitary)
            => MilitaryTransfersSystem.TransferMilitaryTroops(id, unitId, count, toMilitary);

        public string MilitaryFoodTransferReason(string id, double amount, bool toMilitary)
            => MilitaryTransfersSystem.MilitaryFoodTransferReason(id, amount, toMilitary);

        /// <summary>
        /// Food amounts are doubles while troop counts are ints, matching the two transfer pairs.
        /// </summary>
        public CommandResult TransferMilitaryFood(string id, double amount, bool toMilitary)
            => MilitaryTransfersSystem.TransferMilitaryFood(id, amount, toMilitary);

        /// <summary>
        /// Movement, sight, order and visibility members forward to MovementSystem.
        /// ComputeUnaccompaniedSpeed is the internal variant of ComputeSpeed.
        /// </summary>
        public SpeedBreakdown ComputeSpeed(Party p)
            => MovementSystem.ComputeSpeed(p);

        internal SpeedBreakdown ComputeUnaccompaniedSpeed(Party p)
            => MovementSystem.ComputeUnaccompaniedSpeed(p);

        /// <summary>Land sight radius (campaign distance units) a party can see other parties from.</summary>
        public double SightRange(Party p)
            => MovementSystem.SightRange(p);

        public double PlayerNightSight()
            => MovementSystem.PlayerNightSight();

        public double NightSight(Party p, int scouting)
            => MovementSystem.NightSight(p, scouting);

        /// <summary>
        /// targetId and reason default to empty strings and are passed on as given. The bool result
        /// comes straight from MovementSystem.
        /// </summary>
        public bool SetMoveOrder(Party p, OrderKind kind, Vec2 point, string targetId = "", string reason = "")
            => MovementSystem.SetMoveOrder(p, kind, point, targetId, reason);

        public void ClearOrder(Party p)
            => MovementSystem.ClearOrder(p);

        /// <summary>
        /// Takes the elapsed hours and returns the MoveSegment list produced by MovementSystem for
        /// that step.
        /// </summary>
        internal List<MoveSegment> MoveParties(double hours)
            => MovementSystem.MoveParties(hours);

        public bool CanEnter(Party p, Settlement s)
            => MovementSystem.CanEnter(p, s);

        internal void TryEnterSettlement(Party p, Settlement s)
            => MovementSystem.TryEnterSettlement(p, s);

        internal void LeaveSettlementInternal(Party p)
            => MovementSystem.LeaveSettlementInternal(p);

        public bool CanSee(Party observer, Party target)
            => MovementSystem.CanSee(observer, target);

        internal void UpdateVisibility()
            => MovementSystem.UpdateVisibility();

        /// <summary>
        /// Static, so party-count estimates can be formed without a Campaign instance.
        /// </summary>
        public static int EstimateCount(int n)
            => MovementSystem.EstimateCount(n);

        /// <summary>Drop expired sightings and pending approach timers.</summary>
        internal void ExpireSightings()
            => MovementSystem.ExpireSightings();

        public bool IsKnownToPlayer(Party p)
            => MovementSystem.IsKnownToPlayer(p);

        public bool IsPlayerCaravan(Party p)
            => MovementSystem.IsPlayerCaravan(p);

        /// <summary>
        /// Prisoner custody members forward to NamedCustodySystem. The action checks take an
        /// inDungeon flag, while the transfer members take a toDungeon flag.
        /// </summary>
        public string NamedCustodyIntegrityReason(string heroId)
            => NamedCustodySystem.NamedCustodyIntegrityReason(heroId);

        public Clan HeroCaptorClan(Hero hero)
            => NamedCustodySystem.HeroCaptorClan(hero);

        internal bool NamedCustodyPartyReserved(string partyId)
            => NamedCustodySystem.NamedCustodyPartyReserved(partyId);

        public bool NamedCustodyReserved(Hero hero)
            => NamedCustodySystem.NamedCustodyReserved(hero);

        public string NamedPrisonerActionReason(string heroId, bool inDungeon)
            => NamedCustodySystem.NamedPrisonerActionReason(heroId, inDungeon);

        public string PrisonerHeroTransferReason(string heroId, bool toDungeon)
            => NamedCustodySystem.PrisonerHeroTransferReason(heroId, toDungeon);

        public CommandResult TransferPrisonerHero(string heroId, bool toDungeon)
            => NamedCustodySystem.TransferPrisonerHero(heroId, toDungeon);

        public CommandResult ReleasePrisonerHero(string heroId, bool inDungeon)
            => NamedCustodySystem.ReleasePrisonerHero(heroId, inDungeon);

        // Notable people and recruit ownership.
        public void EnsureNotableFields()
            => NotablesSystem.EnsureNotableFields();

        /// <summary>
        /// Notable lookups are keyed by settlement id or notable id. AdjustNotableRelation passes
        /// its delta and reason text through unchanged.
        /// </summary>
        public NotableState SettlementNotable(string settlementId)
            => NotablesSystem.SettlementNotable(settlementId);

        public int NotableRelationFor(string clanId, NotableState notable)
            => NotablesSystem.NotableRelationFor(clanId, notable);

        public void AdjustNotableRelation(string notableId, int delta, string reason)
            => NotablesSystem.AdjustNotableRelation(notableId, delta, reason);

        public void ReplaceUnavailableNotables()
            => NotablesSystem.ReplaceUnavailableNotables();

        public bool TryBeginRecruitPoolRecovery(Settlement settlement)
            => NotablesSystem.TryBeginRecruitPoolRecovery(settlement);

        public string RecruitSlotRelationReason(Settlement settlement, RecruitSlot slot, string clanId)
            => NotablesSystem.RecruitSlotRelationReason(settlement, slot, clanId);

        /// <summary>
        /// Takes only a slot index, unlike RecruitSlotRelationReason, which names the settlement,
        /// slot and clan.
        /// </summary>
        public string RecruitmentReason(int slotIndex)
            => NotablesSystem.RecruitmentReason(slotIndex);

        /// <summary>
        /// changed is passed by ref, so the pact system can set the caller's own flag.
        /// </summary>
        internal void EnsurePactFields(ref bool changed)
            => PactsSystem.EnsurePactFields(ref changed);

        /// <summary>
        /// Static agreement-pair test, reached without a Campaign instance.
        /// </summary>
        internal static bool Pair(DiplomaticAgreement x, string a, string b)
            => PactsSystem.Pair(x, a, b);

        public bool Allied(string a, string b)
            => PactsSystem.Allied(a, b);

        public bool HasTradeAgreement(string a, string b)
            => PactsSystem.HasTradeAgreement(a, b);

        public DiplomaticAgreement TributeBetween(string a, string b)
            => PactsSystem.TributeBetween(a, b);

        public List<DiplomaticAgreement> AgreementsOf(string faction)
            => PactsSystem.AgreementsOf(faction);

        public List<CallToWarRequest> PendingCallsTo(string faction)
            => PactsSystem.PendingCallsTo(faction);

        public double WarAdvantage(string a, string b)
            => PactsSystem.WarAdvantage(a, b);

        internal void RecordWarCapture(string captorFaction, string loserFaction, string settlementId)
            => PactsSystem.RecordWarCapture(captorFaction, loserFaction, settlementId);

        /// <summary>
        /// Converts a double war advantage into a long tribute amount through PactsSystem.
        /// </summary>
        internal long TributeFor(double advantage)
            => PactsSystem.TributeFor(advantage);

        public List<PeaceOffer> PeaceOffers(string targetKingdomId)
            => PactsSystem.PeaceOffers(targetKingdomId);

        public CommandResult NegotiatePeace(string targetKingdomId, PeaceTermKind kind)
            => PactsSystem.NegotiatePeace(targetKingdomId, kind);

        internal string MakeNegotiatedPeace(string a, string b, string payer, long dailyTribute)
            => PactsSystem.MakeNegotiatedPeace(a, b, payer, dailyTribute);

        /// <summary>
        /// payer and recipient default to empty strings and daily to zero. All are forwarded as
        /// given.
        /// </summary>
        internal DiplomaticAgreement AddAgreement(AgreementKind kind, string a, string b, int days,
            string payer = "", string recipient = "", long daily = 0)
            => PactsSystem.AddAgreement(kind, a, b, days, payer, recipient, daily);

        public PactQuote QuoteAlliance(string targetKingdomId)
            => PactsSystem.QuoteAlliance(targetKingdomId);

        public CommandResult ProposeAlliance(string targetKingdomId)
            => PactsSystem.ProposeAlliance(targetKingdomId);

        public PactQuote QuoteTradeAgreement(string targetKingdomId)
            => PactsSystem.QuoteTradeAgreement(targetKingdomId);

        public CommandResult ProposeTradeAgreement(string targetKingdomId)
            => PactsSystem.ProposeTradeAgreement(targetKingdomId);

        internal void AddPactProsperity(StatForecast f, Settlement s)
            => PactsSystem.AddPactProsperity(f, s);

        public PactQuote QuoteCallToWar(string allyId, string enemyId, long payment)
            => PactsSystem.QuoteCallToWar(allyId, enemyId, payment);

        public CommandResult CallAllyToWar(string allyId, string enemyId, long payment)
            => PactsSystem.CallAllyToWar(allyId, enemyId, payment);

        internal CallToWarRequest NewCall(string caller, string ally, string enemy, long payment)
            => PactsSystem.NewCall(caller, ally, enemy, payment);

        public string AnswerCallToWarReason(string callId, bool accept)
            => PactsSystem.AnswerCallToWarReason(callId, accept);

        public CommandResult AnswerCallToWar(string callId, bool accept)
            => PactsSystem.AnswerCallToWar(callId, accept);

        /// <summary>
        /// Daily and AI pact passes are internal, so only code inside this assembly drives them.
        /// </summary>
        internal void DailyPacts()
            => PactsSystem.DailyPacts();

        internal void AiPacts()
            => PactsSystem.AiPacts();

        /// <summary>
        /// Party food members forward to PartyFoodSystem. Provisions is static and needs only the
        /// party passed in.
        /// </summary>
        public bool EatsCargoFood(Party p) => PartyFoodSystem.EatsCargoFood(p);

        public int EdibleCargoTotal(Party p) => PartyFoodSystem.EdibleCargoTotal(p);

        public static double Provisions(Party p) => PartyFoodSystem.Provisions(p);

        public double FoodSupply(Party p) => PartyFoodSystem.FoodSupply(p);

        /// <summary>
        /// Returns a double amount from PartyFoodSystem for the requested food.
        /// </summary>
        internal double TakeFood(Party p, double amount)
            => PartyFoodSystem.TakeFood(p, amount);

        public string FoodSupplyBreakdown(Party p) => PartyFoodSystem.FoodSupplyBreakdown(p);

        /// <summary>
        /// Party size, temperament, muster and upkeep members forward to PartySizesSystem. The
        /// static ones are keyed by hero id or clan alone.
        /// </summary>
        public static int ClanTier(Clan clan) => PartySizesSystem.ClanTier(clan);

        public bool IsAiLordParty(Party p) => PartySizesSystem.IsAiLordParty(p);

        internal int AiLordPartySizeLimit(Party p) => PartySizesSystem.AiLordPartySizeLimit(p);

        public static double LordTemperament(string heroId) => PartySizesSystem.LordTemperament(heroId);

        public bool ClanAtWar(Clan clan) => PartySizesSystem.ClanAtWar(clan);

        /// <summary>
        /// extraDaily is a double cost passed through to the clan growth check. LordCanGrowParty
        /// passes the same kind of value for a single party.
        /// </summary>
        public bool ClanCanGrowParty(Clan clan, double extraDaily) => PartySizesSystem.ClanCanGrowParty(clan, extraDaily);

        public static double LordMuster(string heroId) => PartySizesSystem.LordMuster(heroId);

        public static string LordMusterName(double muster) => PartySizesSystem.LordMusterName(muster);

        internal double LordUpkeepShare(Party p) => PartySizesSystem.LordUpkeepShare(p);

        public bool LordCanGrowParty(Party p, double extraDaily) => PartySizesSystem.LordCanGrowParty(p, extraDaily);

        public int AiLordRecruitTarget(Party p) => PartySizesSystem.AiLordRecruitTarget(p);

        /// <summary>
        /// Created on first read with this Campaign passed in, then cached in _perksSystem, in the
        /// same lazy way as LordHorsesSystem.
        /// </summary>
        internal PerksSystem PerksSystem => _perksSystem ?? (_perksSystem = new PerksSystem(this));
    }
}
