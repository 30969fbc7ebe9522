/*
 * Keeps the campaign's siege, daily, service, encounter, budget, companion and scouting operations
 * on one object by handing each call to the subsystem instance that does the work. Aid to third
 * parties is worked out here instead. AidSituationAt finds a raid or siege at a settlement,
 * AidOffered and AidReason decide whether the player may join it, AidDescription explains the
 * consequences, and TakeAidSide carries it out. For raids, TakeAidSide can hand off to HelpRaid,
 * which splits the spoils. The player's chosen siege side is shared state: TakeAidSide writes
 * State.Player.AidSiegeId and AidSide, and AidingSiege reads them back. TakeAidSide checks
 * AidReason first, so a command never does what the shown reason would forbid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    public sealed partial class Campaign
    {
        /// <summary>
        /// Gives an empty string, not null, when there is no encounter or it has no sortie, so
        /// callers can compare against "" directly.
        /// </summary>
        public string SortieOf(Encounter enc) => enc?.Sortie ?? "";

        internal void CompleteSiegeSortie(Encounter enc, BattleResult result, BattleReport report)
        {
            // The battle result and its report go to the sortie system together, so a sortie is
            // closed out with the outcome that ended it.
            SiegeSortiesSystem.Complete(enc, result, report);
        }

        internal void CancelSiegeSortie(Encounter enc)
        {
            // Cancelling is the path for a sortie that ends without a battle result.
            SiegeSortiesSystem.Cancel(enc);
        }

        internal void StartPendingKeepBattles()
        {
            // Keep battles that are waiting are started in one pass by the sortie system.
            SiegeSortiesSystem.StartPendingKeepBattles();
        }
        internal bool UsesLogistics(Party p)
        {
            // Whether a party is subject to logistics is decided by the daily system; this only
            // exposes the answer inside the assembly.
            return DailySystem.UsesLogistics(p);
        }

        /// <summary>A town or castle's daily tax.</summary>
        public double SettlementDailyTax(Settlement s)
        {
            return DailySystem.SettlementDailyTax(s);
        }

        /// <summary>A town or castle garrison's daily wages.</summary>
        public double GarrisonDailyWages(Settlement s)
        {
            return DailySystem.GarrisonDailyWages(s);
        }

        public double DailyIncome(string clanId)
        {
            return DailySystem.DailyIncome(clanId);
        }

        public double DailyExpenses(string clanId)
        {
            return DailySystem.DailyExpenses(clanId);
        }

        /// <summary>True if a clan can afford to add extraDaily of new upkeep.</summary>
        public bool ClanCanAffordUpkeep(Clan clan, double extraDaily)
        {
            return DailySystem.ClanCanAffordUpkeep(clan, extraDaily);
        }

        internal void DailyLogistics()
        {
            DailySystem.DailyLogistics();
        }

        /// <summary>Each owned settlement collects its daily tax and pays its garrison wages.</summary>
        internal void DailySettlements()
        {
            DailySystem.DailySettlements();
        }

        internal void DailyBanditSpawns()
        {
            DailySystem.DailyBanditSpawns();
        }

        public void EnsureOutlawPartySizes()
        {
            DailySystem.EnsureOutlawPartySizes();
        }

        internal Party SpawnBanditParty(Settlement hideout, Clan clan, RandomStream rng)
        {
            return DailySystem.SpawnBanditParty(hideout, clan, rng);
        }

        internal Party CreateLordParty(Hero h, Settlement home)
        {
            return DailySystem.CreateLordParty(h, home);
        }

        internal void DailyCaptivity()
        {
            DailySystem.DailyCaptivity();
        }

        internal void OnPlayerReleased(string reason)
        {
            DailySystem.OnPlayerReleased(reason);
        }

        internal void OnHeroDied(Hero hero)
        {
            DailySystem.OnHeroDied(hero);
        }

        /// <summary>
        /// Read on each access from the sieges system, so it reflects the current siege rather than
        /// a snapshot.
        /// </summary>
        public SiegeState PlayerSiege => SiegesSystem.PlayerSiege;

        public SiegeState SiegeForSettlement(string id)
        {
            return SiegesSystem.SiegeForSettlement(id);
        }

        public bool IsSettlementBesieged(Settlement settlement)
        {
            return SiegesSystem.IsSettlementBesieged(settlement);
        }

        public void EnsureSiegeFields()
        {
            SiegesSystem.EnsureSiegeFields();
        }

        public IEnumerable<Party> SiegeResidentDefenders(Settlement settlement)
        {
            return SiegesSystem.SiegeResidentDefenders(settlement);
        }

        public int SiegeDefenders(Settlement settlement)
        {
            return SiegesSystem.SiegeDefenders(settlement);
        }

        public double SiegeDefenderStrength(Settlement settlement)
        {
            return SiegesSystem.SiegeDefenderStrength(settlement);
        }

        public List<KeyValuePair<string, KeyValuePair<int, int>>> MilitiaTroops(Settlement settlement, int healthy, int wounded)
        {
            return SiegesSystem.MilitiaTroops(settlement, healthy, wounded);
        }

        public string SiegeOrderReason(Party party, Settlement settlement)
        {
            return SiegesSystem.SiegeOrderReason(party, settlement);
        }

        public string SiegeReason(string settlementId)
        {
            return SiegesSystem.SiegeReason(settlementId);
        }

        public CommandResult BesiegeSettlement(string settlementId)
        {
            return SiegesSystem.BesiegeSettlement(settlementId);
        }

        public CommandResult OrderSiege(Party party, Settlement settlement)
        {
            return SiegesSystem.OrderSiege(party, settlement);
        }

        internal string SiegeCampReason(SiegeState siege, bool ready)
        {
            return SiegesSystem.SiegeCampReason(siege, ready);
        }

        public string SiegeAssaultReason()
        {
            return SiegesSystem.SiegeAssaultReason();
        }

        public CommandResult AssaultSettlement(SiegeCapturePolicy policy)
        {
            return SiegesSystem.AssaultSettlement(policy);
        }

        internal string SurrenderCampReason(SiegeState siege)
        {
            return SiegesSystem.SurrenderCampReason(siege);
        }

        public string SiegeSurrenderReason()
        {
            return SiegesSystem.SiegeSurrenderReason();
        }

        public CommandResult DemandSiegeSurrender(SiegeCapturePolicy policy)
        {
            return SiegesSystem.DemandSiegeSurrender(policy);
        }

        public CommandResult AbandonSiege()
        {
            return SiegesSystem.AbandonSiege();
        }

        public void EndPartySiege(Party party, string reason)
        {
            SiegesSystem.EndPartySiege(party, reason);
        }

        public void EndSiege(SiegeState siege, string reason)
        {
            SiegesSystem.EndSiege(siege, reason);
        }

        /// <summary>
        /// With advanceProgress false the sieges are updated without moving their progress forward;
        /// the default advances them.
        /// </summary>
        public void UpdateSieges(bool advanceProgress = true)
        {
            SiegesSystem.UpdateSieges(advanceProgress);
        }

        public void DailySieges()
        {
            SiegesSystem.DailySieges();
        }
        /// <summary>
        /// Allegiance-related forecasts and ownership changes are handled by the allegiance system.
        /// </summary>
        public double ServiceRetainerForecast()
        {
            return AllegianceSystem.ServiceRetainerForecast();
        }

        public void ChangeSettlementOwner(Settlement settlement, string ownerClanId)
        {
            AllegianceSystem.ChangeSettlementOwner(settlement, ownerClanId);
        }

        public void OnPlayerAllegianceChanged()
        {
            AllegianceSystem.OnPlayerAllegianceChanged();
        }

        public void EnsureServiceFields()
        {
            ServiceSystem.EnsureServiceFields();
        }

        /// <summary>The ruling clan of a realm, or null.</summary>
        public Clan ServiceRuler(string kingdomId)
        {
            // Looks the ruler up through the service system by realm id.
            return ServiceSystem.ServiceRuler(kingdomId);
        }

        public IEnumerable<Settlement> ServiceHoldings()
        {
            return ServiceSystem.ServiceHoldings();
        }

        public string ServiceJoinReason(string kingdomId, bool asVassal)
        {
            return ServiceSystem.ServiceJoinReason(kingdomId, asVassal);
        }

        public CommandResult JoinKingdomService(string kingdomId, bool asVassal)
        {
            return ServiceSystem.JoinKingdomService(kingdomId, asVassal);
        }

        public string LeaveServiceReason(bool relinquishFiefs)
        {
            return ServiceSystem.LeaveServiceReason(relinquishFiefs);
        }

        public CommandResult LeaveService(bool relinquishFiefs)
        {
            return ServiceSystem.LeaveService(relinquishFiefs);
        }

        internal void BecomeIndependent()
        {
            ServiceSystem.BecomeIndependent();
        }

        public void DailyService()
        {
            ServiceSystem.DailyService();
        }
        /// <summary>Closest approach of two parties moving; t in [0,1] along a's track.</summary>
        public static double ClosestApproach(Vec2 a0, Vec2 a1, Vec2 b0, Vec2 b1, out double t)
        {
            // The static call is fully qualified because an instance property of the same name,
            // EncountersSystem, is in scope here. The out value t is the fraction of a's move from
            // a0 to a1 at which the two tracks come closest.
            return TabsBannerlord.Core.Campaign.EncountersSystem.ClosestApproach(a0, a1, b0, b1, out t);
        }

        public bool IsInterceptable(Party p)
        {
            return EncountersSystem.IsInterceptable(p);
        }

        internal void DetectEncounters(List<MoveSegment> moves)
        {
            // Takes the movement segments of one step and lets the encounters system look for
            // meetings along them.
            EncountersSystem.DetectEncounters(moves);
        }

        public Encounter StartEncounter(Party initiator, Party target)
        {
            return EncountersSystem.StartEncounter(initiator, target);
        }

        internal void ResolveAiEncounter(Encounter enc)
        {
            EncountersSystem.ResolveAiEncounter(enc);
        }
        /// <summary>
        /// disengageParty defaults to null when no particular party is named as pulling away.
        /// </summary>
        public void CancelEncounter(Encounter enc, string reason, string disengageParty = null)
        {
            EncountersSystem.CancelEncounter(enc, reason, disengageParty);
        }

        internal void PruneEncounters()
        {
            EncountersSystem.PruneEncounters();
        }
        /// <summary>Encounter the player is waiting on a decision about, if any.</summary>
        public Encounter PendingPlayerEncounter
        {
            get { return EncountersSystem.PendingPlayerEncounter; }
        }

        /// <summary>
        /// The budget system is created on first access with this campaign as its owner, stored in
        /// the field, and reused on every later access.
        /// </summary>
        internal SettlementBudgetsSystem SettlementBudgetsSystem => _settlementBudgetsSystem
            ?? (_settlementBudgetsSystem = new SettlementBudgetsSystem(this));

        public void EnsureBudgetFields() => SettlementBudgetsSystem.EnsureBudgetFields();

        /// <summary>How far a project can be built.</summary>
        public static int ProjectMaxLevel(string id)
        {
            // Fully qualified to reach the static member on the type rather than the lazily
            // created instance property of the same name.
            return TabsBannerlord.Core.Campaign.SettlementBudgetsSystem.ProjectMaxLevel(id);
        }

        /// <summary>Where a settlement will be for a project once what is already queued goes up.</summary>
        public int PlannedProjectLevel(Settlement s, string id)
        {
            return SettlementBudgetsSystem.PlannedProjectLevel(s, id);
        }

        public string QueueProjectReason(string id) => SettlementBudgetsSystem.QueueProjectReason(id);
        public CommandResult QueueSettlementProject(string id) => SettlementBudgetsSystem.QueueSettlementProject(id);
        public string RemoveQueuedProjectReason(int index) => SettlementBudgetsSystem.RemoveQueuedProjectReason(index);
        public CommandResult RemoveQueuedProject(int index) => SettlementBudgetsSystem.RemoveQueuedProject(index);

        /// <summary>
        /// Costs are returned as long gold amounts, matching the ledger's integer denars.
        /// </summary>
        public long QueuedProjectCost(Settlement s, string id) => SettlementBudgetsSystem.QueuedProjectCost(s, id);

        public long ProjectMaterialsCost(Settlement s, string goodId, int count)
        {
            // The public name ProjectMaterialsCost maps to MaterialsCost on the budget system.
            return SettlementBudgetsSystem.MaterialsCost(s, goodId, count);
        }

        internal bool StartNextQueuedProject(Settlement s)
        {
            return SettlementBudgetsSystem.StartNextQueuedProject(s);
        }

        /// <summary>The garrison wage caps that can be set.</summary>
        public static long[] GarrisonWageLimitSteps => TabsBannerlord.Core.Campaign.SettlementBudgetsSystem.WageLimitSteps;

        /// <summary>The treasury budgets a governor can be given.</summary>
        public static long[] GovernorBudgetSteps => TabsBannerlord.Core.Campaign.SettlementBudgetsSystem.GovernorBudgetSteps;

        public string SettlementBudgetReason() => SettlementBudgetsSystem.BudgetReason();
        public CommandResult SetGarrisonWageLimit(long limit) => SettlementBudgetsSystem.SetGarrisonWageLimit(limit);
        public string GarrisonAutoRecruitReason(bool on) => SettlementBudgetsSystem.GarrisonAutoRecruitReason(on);
        public CommandResult SetGarrisonAutoRecruit(bool on) => SettlementBudgetsSystem.SetGarrisonAutoRecruit(on);
        public CommandResult SetGovernorBudget(long budget) => SettlementBudgetsSystem.SetGovernorBudget(budget);
        public long ImportedFoodPrice() => SettlementBudgetsSystem.ImportedFoodPrice();

        /// <summary>
        /// Tier and effect texts depend only on the hardship value, so they are static and need no
        /// settlement.
        /// </summary>
        public static string HardshipTier(double hardship)
        {
            return TabsBannerlord.Core.Campaign.SettlementBudgetsSystem.HardshipTier(hardship);
        }

        public static string HardshipEffects(double hardship)
        {
            return TabsBannerlord.Core.Campaign.SettlementBudgetsSystem.HardshipEffects(hardship);
        }

        public StatForecast HardshipPressure(Settlement s) => SettlementBudgetsSystem.HardshipPressure(s);

        public double HardshipChange(Settlement s) => SettlementBudgetsSystem.HardshipChange(s);

        public double HardshipTaxFactor(Settlement s) => SettlementBudgetsSystem.HardshipTaxFactor(s);
        /// <summary>
        /// The hardship modifiers for loyalty, prosperity and security are internal; only the tax
        /// factor and the change forecast are public.
        /// </summary>
        internal double HardshipLoyalty(Settlement s) => SettlementBudgetsSystem.HardshipLoyalty(s);
        internal double HardshipProsperity(Settlement s) => SettlementBudgetsSystem.HardshipProsperity(s);
        internal double HardshipSecurity(Settlement s) => SettlementBudgetsSystem.HardshipSecurity(s);

        /// <summary>
        /// Runs the daily budget step for a single settlement; callers supply each settlement.
        /// </summary>
        internal void DailySettlementBudgets(Settlement s) => SettlementBudgetsSystem.DailyBudgets(s);

        /// <summary>
        /// Companion roster, recruitment, dismissal and party posts are all handled by the
        /// companions system.
        /// </summary>
        public void EnsureCompanions()
        {
            CompanionsSystem.EnsureCompanions();
        }

        public int CompanionCount()
        {
            return CompanionsSystem.CompanionCount();
        }

        public int CompanionLimit()
        {
            return CompanionsSystem.CompanionLimit();
        }

        /// <summary>Companions the player can recruit.</summary>
        public IEnumerable<Hero> AvailableCompanions()
        {
            return CompanionsSystem.AvailableCompanions();
        }

        public string CompanionRecruitmentReason(string heroId)
        {
            return CompanionsSystem.CompanionRecruitmentReason(heroId);
        }

        public CommandResult RecruitCompanion(string heroId)
        {
            return CompanionsSystem.RecruitCompanion(heroId);
        }

        /// <summary>Why a companion cannot be told to leave right now.</summary>
        public string CompanionDismissalReason(string heroId)
        {
            return CompanionsSystem.CompanionDismissalReason(heroId);
        }

        public CommandResult DismissCompanion(string heroId)
        {
            return CompanionsSystem.DismissCompanion(heroId);
        }

        /// <summary>Why a companion cannot be brought back right now.</summary>
        public string CompanionRejoinReason(string heroId)
        {
            return CompanionsSystem.CompanionRejoinReason(heroId);
        }

        public CommandResult RejoinCompanion(string heroId)
        {
            return CompanionsSystem.RejoinCompanion(heroId);
        }

        /// <summary>Why a companion cannot be given a party post.</summary>
        public string PartyRoleAssignmentReason(PartyRole role, string heroId)
        {
            return CompanionsSystem.PartyRoleAssignmentReason(role, heroId);
        }

        /// <summary>Gives a companion a post in the player's party.</summary>
        public CommandResult AssignPartyRole(PartyRole role, string heroId)
        {
            return CompanionsSystem.AssignPartyRole(role, heroId);
        }

        /// <summary>Who in this party holds a post. Null if nobody does.</summary>
        public Hero RoleHolder(Party party, PartyRole role)
        {
            return CompanionsSystem.RoleHolder(party, role);
        }

        /// <summary>How good a party's head for a role is.</summary>
        public int RoleSkill(Party party, PartyRole role)
        {
            return CompanionsSystem.RoleSkill(party, role);
        }

        /// <summary>Drops a hero out of any post they hold.</summary>
        public void ClearHeroRoleAssignments(string heroId)
        {
            CompanionsSystem.ClearHeroRoleAssignments(heroId);
        }

        internal string CompanionCommandReason()
        {
            return CompanionsSystem.CompanionCommandReason();
        }

        internal Settlement CompanionMeetingSettlement(bool townOnly)
        {
            return CompanionsSystem.CompanionMeetingSettlement(townOnly);
        }

        /// <summary>Whether a hero is one of the player's companions.</summary>
        internal bool IsOwnedCompanion(Hero hero)
        {
            return CompanionsSystem.IsOwnedCompanion(hero);
        }

        internal static bool IsPresentPartyHero(Party party, Hero hero)
        {
            // Static and fully qualified, it needs only the party and hero, with no campaign
            // state.
            return TabsBannerlord.Core.Campaign.CompanionsSystem.IsPresentPartyHero(party, hero);
        }

        internal void JoinCompanionToPlayerParty(Hero hero)
        {
            CompanionsSystem.JoinCompanionToPlayerParty(hero);
        }

        /// <summary>
        /// A raid or siege at a settlement the player could take a side in.
        /// Null when there is nothing on.
        /// </summary>
        public AidSituation AidSituationAt(string settlementId)
        {
            // A null id is turned into "" so the lookup never gets null; an unknown id yields null
            // and ends the search.
            Settlement settlement = State.Settlements.Get(settlementId ?? "");
            if (settlement == null)
            {
                return null;
            }
            // A missing or eliminated owner leaves no defending side to talk about, so nothing is
            // offered.
            Clan owner = State.Clans.Get(settlement.OwnerClanId ?? "");
            if (owner == null || owner.IsEliminated)
            {
                return null;
            }

            Party other = null;
            bool isSiege = false;
            // Villages are attacked by raids, towns and castles by sieges. Any other settlement
            // type leaves other null and is rejected below.
            if (settlement.Type == SettlementType.Village)
            {
                if (!IsVillageBeingRaided(settlement))
                {
                    return null;
                }
                // Several parties may raid the same village. Ordering by id with ordinal
                // comparison picks the same raider every time, whatever order the party list is
                // in.
                other = State.Parties
                    .Where(p => p.State == PartyState.Active && p.ActiveRaid?.SettlementId == settlement.Id)
                    .OrderBy(p => p.Id, StringComparer.Ordinal)
                    .FirstOrDefault();
            }
            else if (settlement.Type == SettlementType.Town || settlement.Type == SettlementType.Castle)
            {
                // A town or castle counts only while a siege is registered for it, and its
                // attacker is that siege's besieging party.
                SiegeState siege = SiegeForSettlement(settlement.Id);
                if (siege == null)
                {
                    return null;
                }
                other = State.Parties.Get(siege.BesiegerPartyId ?? "");
                isSiege = true;
            }
            // A besieger id that resolves to nothing, or to a destroyed or disbanded party, means
            // the fight is over.
            if (other == null || other.State == PartyState.Destroyed || other.State == PartyState.Disbanded)
            {
                return null;
            }
            Clan assaulting = State.Clans.Get(other.ClanId ?? "");
            // Raids and sieges by bandit clans, or by parties whose clan cannot be found, are not
            // offered as sides to take.
            if (assaulting == null || assaulting.IsBandit)
            {
                return null;
            }
            // Both factions come from State.FactionOf of the clans, and the names are their
            // diplomatic display names, so callers can compare factions and show them without
            // further lookups.
            return new AidSituation
            {
                Settlement = settlement,
                IsSiege = isSiege,
                Attacker = other,
                AttackerFaction = State.FactionOf(assaulting),
                DefenderFaction = State.FactionOf(owner),
                AttackerName = DiplomacyFactionName(State.FactionOf(assaulting)),
                DefenderName = DiplomacyFactionName(State.FactionOf(owner)),
            };
        }

        /// <summary>Whether there is a fight at this settlement to lend a sword to.</summary>
        public bool AidOffered(string settlementId)
        {
            // With no player clan there is no faction to compare, so aid is never offered.
            AidSituation situation = AidSituationAt(settlementId);
            if (situation == null || State.PlayerClan == null)
            {
                return false;
            }
            // Not offered when your own realm is one of the sides.
            string own = State.FactionOf(State.PlayerClan);
            // If the player's faction is either the attacker's or the defender's, the player is
            // already involved and gets no offer to pick a side.
            return own != situation.AttackerFaction
                && own != situation.DefenderFaction;
        }

        /// <summary>
        /// Why the player's clan cannot go to war with a faction to take a side; empty when it can
        /// or is already at war with it. Only a ruler or an independent clan's leader may declare,
        /// and not on an ally or during a truce.
        /// </summary>
        public string AidWarReason(string faction)
        {
            // clan is dereferenced below without a null check, so this must be called only when a
            // player clan exists.
            var clan = State.PlayerClan;
            string own = State.FactionOf(clan);
            // An empty faction is answered the same way as the player's own.
            if (string.IsNullOrEmpty(faction) || faction == own)
            {
                return "That's your own side.";
            }
            // An existing war needs no declaration, so the empty string allows it before any of
            // the rank checks below.
            if (State.AtWar(own, faction))
            {
                return "";
            }
            // noRealm means the clan has no KingdomId. ruler holds only when the clan's kingdom
            // names this clan as its ruling clan. A vassal is neither and cannot start a war.
            Kingdom kingdom = State.Kingdoms.Get(clan.KingdomId ?? "");
            bool noRealm = string.IsNullOrEmpty(clan.KingdomId);
            bool ruler = kingdom != null && kingdom.RulerClanId == clan.Id;
            if (!noRealm && !ruler)
            {
                return "Your ruler decides your wars. You can only take the side your realm is already fighting for.";
            }
            // Even a ruling or independent clan can declare only when the player hero is its
            // leader.
            if (clan.LeaderHeroId != State.PlayerHeroId)
            {
                return "Only your clan's leader can take your clan to war.";
            }
            if (Allied(own, faction))
            {
                return "You're allied with " + DiplomacyFactionName(faction) + ".";
            }
            // Any positive remaining truce blocks a declaration. For example 3 days reads "lasts
            // another 3 days"; 0 or less lets the war go ahead.
            long days = TruceDaysRemaining(own, faction);
            if (days > 0)
            {
                return "Your truce with " + DiplomacyFactionName(faction) + " lasts another " + days + " days.";
            }
            return "";
        }

        /// <summary>Why the player cannot take a side; empty when they can.</summary>
        public string AidReason(string settlementId, AidSide side)
        {
            // Checks run in a fixed order and the first failure is the message shown. The empty
            // string means every check passed and TakeAidSide may proceed.
            AidSituation situation = AidSituationAt(settlementId);
            if (situation == null)
            {
                return "There's nothing going on there to take a side in.";
            }
            // Since a situation exists at this point, a false here means the player's faction is
            // already one of the sides, or there is no player clan.
            if (!AidOffered(settlementId))
            {
                return "Your own realm is already one of the sides.";
            }
            // RequireFree's failure message is passed on unchanged.
            CommandResult free = RequireFree();
            if (!free.Ok)
            {
                return free.Message;
            }
            if (!string.IsNullOrEmpty(State.Player.PendingEncounterId))
            {
                return "Deal with your own encounter first.";
            }
            Party party = State.PlayerParty;
            if (party == null || PartyCombatants(party) == 0)
            {
                return "Nobody in your party is fit to fight.";
            }
            // The player's party must be within Rules.JoinBattleRadius of the settlement, measured
            // as straight-line distance between positions.
            if (Vec2.Distance(party.Position, situation.Settlement.Position) > Rules.JoinBattleRadius)
            {
                return "Get closer to " + situation.Settlement.Name + " first.";
            }
            string own = State.FactionOf(State.PlayerClan);
            // Here enemy holds the faction of the side being joined, and hisSide the faction that
            // would be fought. The player cannot join a side they are at war with, and must be
            // able to go to war with the other. TakeAidSide and AidDescription use the opposite
            // meaning for enemy.
            string enemy = side == AidSide.Defenders ? situation.DefenderFaction : situation.AttackerFaction;
            string hisSide = side == AidSide.Defenders ? situation.AttackerFaction : situation.DefenderFaction;
            if (State.AtWar(own, enemy))
            {
                return "You're at war with " + DiplomacyFactionName(enemy) + ".";
            }
            string warReason = AidWarReason(hisSide);
            if (warReason.Length > 0)
            {
                return warReason;
            }
            if (situation.IsSiege)
            {
                // A siege was found when the situation was built just above, and its stage decides
                // whether there is still time to join.
                SiegeState siege = SiegeForSettlement(situation.Settlement.Id);
                // Once the assault stage has begun, no side can be joined.
                if (siege.Stage == SiegeStage.Assault)
                {
                    return "The assault is under way.";
                }
                // Joining the besiegers twice is refused. Choosing the defenders again is not
                // blocked here.
                if (side == AidSide.Attackers && AidingSiege(situation.Settlement.Id) == AidSide.Attackers)
                {
                    return "You're already with the besiegers.";
                }
            }
            else if (side == AidSide.Attackers && PartyCombatants(situation.Attacker) == 0)
            {
                return "The raiders are spent.";
            }
            return "";
        }

        /// <summary>What taking a side will mean: the war it starts, the fight that follows, and who will be grateful.</summary>
        public string AidDescription(string settlementId, AidSide side)
        {
            AidSituation situation = AidSituationAt(settlementId);
            if (situation == null)
            {
                return "";
            }
            string own = State.FactionOf(State.PlayerClan);
            // Here enemy is the faction the player will fight: the attackers when defending, the
            // defenders when attacking.
            string enemy = side == AidSide.Defenders ? situation.AttackerFaction : situation.DefenderFaction;
            string declares = State.AtWar(own, enemy)
                ? "You're already at war with " + DiplomacyFactionName(enemy) + "."
                : "Your clan goes to war with " + DiplomacyFactionName(enemy) + ".";
            // Four texts follow from two choices. In a siege the defender breaks in and the
            // attacker joins the camp. In a raid the defender rides down the raiders and the
            // attacker strips the village for a share.
            string consequence = situation.IsSiege
                ? (side == AidSide.Defenders
                    ? "Then fight through the besiegers' lines into "
                        + situation.Settlement.Name + " and stand with its defenders when the walls are stormed."
                        : "Then join " + situation.Attacker.Name + "'s siege camp: stay within reach and you storm the walls with them.")
                : (side == AidSide.Defenders
                ? "Then ride down " + situation.Attacker.Name
                    + " before they strip " + situation.Settlement.Name + "."
                : "Then help " + situation.Attacker.Name
                    + " strip " + situation.Settlement.Name + " now and take a share of the spoils."
                    + " It counts as a raid of your own.");
            string whom = side == AidSide.Defenders ? situation.DefenderName : situation.AttackerName;
            // For example, defending a raided village when not yet at war reads "Your clan goes to
            // war with X. Then ride down R before they strip V. Y will be grateful."
            return declares + " " + consequence + " " + whom + " will be grateful.";
        }

        /// <summary>The side the player has taken in a settlement's siege; null if none.</summary>
        public AidSide? AidingSiege(string settlementId)
        {
            // Null ids become "", and a settlement with no current siege gives no side.
            SiegeState siege = SiegeForSettlement(settlementId ?? "");
            // A stored side counts only for the siege whose id was recorded, so a side kept from
            // an ended or different siege is ignored.
            if (siege == null || State.Player.AidSiegeId != siege.Id)
            {
                return null;
            }
            // The stored strings are the ones TakeAidSide writes; any other value gives null
            // rather than a side.
            return State.Player.AidSide == "attackers" ? AidSide.Attackers
                : State.Player.AidSide == "defenders" ? AidSide.Defenders
                : (AidSide?)null;
        }

        /// <summary>
        /// Declares war if need be, then joins the fight. The war is declared first so that
        /// everything after it sees the new war.
        /// </summary>
        public CommandResult TakeAidSide(string settlementId, AidSide side)
        {
            // Running the same checks as the UI keeps the command from doing anything the
            // displayed reason would refuse.
            string reason = AidReason(settlementId, side);
            if (reason.Length > 0)
            {
                return CommandResult.Fail(reason);
            }
            // The situation is built again here; AidReason returned empty only when one existed.
            AidSituation situation = AidSituationAt(settlementId);
            Settlement settlement = situation.Settlement;
            string own = State.FactionOf(State.PlayerClan);
            string enemy = side == AidSide.Defenders ? situation.AttackerFaction : situation.DefenderFaction;
            // hisSide here is a clan id, the clan of the side being joined: the settlement owner
            // when defending, the raider or besieger's clan when attacking.
            string hisSide = side == AidSide.Defenders ? settlement.OwnerClanId : situation.Attacker.ClanId;

            string declared = "";
            // War is declared only when not already at war. Expired truces between the pair are
            // cleared before the stance is set, and the declaration is then finished with its
            // message. declared gets a trailing space so it can prefix the result message.
            if (!State.AtWar(own, enemy))
            {
                RemoveExpiredPairTruces(own, enemy);
                State.SetStance(own, enemy, Stance.War);
                declared = DiplomacyFactionName(own) + " declared war on "
                    + DiplomacyFactionName(enemy) + " to aid "
                    + (side == AidSide.Defenders ? settlement.Name : situation.Attacker.Name) + ".";
                FinishDiplomacyChange(own, enemy, declared);
                declared += " ";
            }

            // The clan helped gains 5 relation with the player, except when that clan is the
            // player's own or is unknown.
            if (!string.IsNullOrEmpty(hisSide) && hisSide != State.PlayerClanId)
            {
                AdjustClanRelation(State.PlayerClanId, hisSide, 5);
            }

            CommandResult result;
            if (situation.IsSiege)
            {
                // Remember the side taken; a defender tries to break into the settlement now,
                // a besieger joins the camp and storms the walls with it.
                SiegeState siege = SiegeForSettlement(settlement.Id);
                State.Player.AidSiegeId = siege.Id;
                State.Player.AidSide = side == AidSide.Defenders ? "defenders" : "attackers";
                if (side == AidSide.Defenders)
                {
                    // When a break-in is not possible yet, the side is still taken and success is
                    // reported with the reason in brackets. The attempt is left for later.
                    string short1 = BreakInReason(settlement.Id);
                    result = short1.Length == 0
                        ? BreakIntoSettlement(settlement.Id)
                        : CommandResult.Success("You've taken " + settlement.Name
                            + "'s side. Break in when you can (" + short1 + ").");
                }
                else
                {
                    result = CommandResult.Success("You join " + situation.Attacker.Name
                        + "'s camp before " + settlement.Name
                        + ". Stay within reach: when they storm the walls, you fight beside them.");
                }
            }
            else if (side == AidSide.Defenders)
            {
                // The player's sighting of the raider is refreshed, or created when absent or
                // null, with its current position, time, visibility and estimated count before
                // engaging it.
                if (!State.PlayerSightings.TryGetValue(situation.Attacker.Id, out Sighting memory) || memory == null)
                {
                    memory = new Sighting { PartyId = situation.Attacker.Id };
                    State.PlayerSightings[situation.Attacker.Id] = memory;
                }
                memory.Position = situation.Attacker.Position;
                memory.SeenAtMinute = State.Clock.Minute;
                memory.CurrentlyVisible = true;
                memory.EstimatedStrength = EstimateCount(PartyCombatants(situation.Attacker));
                // If engaging fails, that failure is the result, and the war declared above stays
                // in place.
                CommandResult engaged = EngageParty(situation.Attacker.Id);
                result = engaged.Ok
                    ? CommandResult.Success("You ride to drive " + situation.Attacker.Name
                        + " out of " + settlement.Name + ".")
                    : engaged;
            }
            else
            {
                // Siding with the raiders finishes the raid at once and splits its take.
                result = HelpRaid(situation.Attacker, settlement);
            }

            // The log entry is written whether or not the action succeeded, and includes any
            // declaration.
            State.AddLog(LogCategory.Politics, declared + result.Message, settlement.Id, situation.Attacker.Id);
            State.Touch();
            // Success messages carry the declaration text; a failure is returned as is, so the
            // declaration then appears only in the log.
            return result.Ok ? CommandResult.Success(declared + result.Message) : result;
        }

        /// <summary>
        /// The player puts his party's hand to a village somebody else is raiding: the raid is
        /// completed and the player takes a share of what it brought in.
        /// </summary>
        private CommandResult HelpRaid(Party raider, Settlement village)
        {
            // holder is the raider's clan, whose gold rises when the raid completes. It is used
            // without a null check.
            Party mine = State.PlayerParty;
            Clan holder = State.Clans.Get(raider.ClanId);

            // Gold, food and the village's primary good are snapshotted before CompleteRaid, so
            // the shares below are taken from what the raid itself added.
            long goldBefore = holder.Gold;
            double foodBefore = raider.Food;
            string goodBefore = PrimaryVillageGood(village);
            int giftsBefore = CargoCount(raider, goodBefore);

            // Let the raid finish as it would have on its own.
            RaidsSystem.CompleteRaid(raider, village);

            // Then pay the player a share of what the raid brought in, by his part of the
            // combined fighting strength, at most half.
            int myCombat = PartyCombatants(mine);
            int raiderCombat = PartyCombatants(raider);
            // The share is the player's part of combined combatants, capped at one half. For
            // example 30 against 90 gives 30/120 = 0.25; 200 against 50 gives 0.8, capped to 0.5.
            // If both are zero, the divisor becomes 1 and the share is 0.
            double share = System.Math.Min(0.5, myCombat / (double)System.Math.Max(1, myCombat + raiderCombat));
            // Gold gained is scaled by the share and floored, never below zero. For example a gain
            // of 1,000 at 0.25 gives 250.
            long gold = System.Math.Max(0L, (long)System.Math.Floor((holder.Gold - goldBefore) * share));
            double food = System.Math.Max(0d, (raider.Food - foodBefore) * share);
            // Goods are counted only for the village's primary good, floored to whole units.
            int takenGoods = System.Math.Max(0, (int)System.Math.Floor((CargoCount(raider, goodBefore) - giftsBefore) * share));
            TradeGoodDef good = global::TabsBannerlord.Core.Content.TradeGoods.Get(goodBefore);
            // The goods taken are capped by the player's free cargo weight. For example capacity
            // 100, load 80 and unit weight 4 allow 5 units. An unknown good, or one with no
            // weight, is not capped.
            if (good != null && good.Weight > 0)
            {
                takenGoods = System.Math.Min(takenGoods,
                    (int)System.Math.Max(0, System.Math.Floor((CargoCapacity(mine) - CargoWeight(mine)) / good.Weight)));
            }

            if (gold > 0)
            {
                // The gold moves out of the raider's clan and into the player's clan, both
                // recorded under the Loot account.
                State.Transact(holder, -gold, LedgerAccount.Loot,
                    "Shared the spoils of " + village.Name);
                State.Transact(State.PlayerClan, gold, LedgerAccount.Loot,
                    "Your share of the raid on " + village.Name);
            }
            if (food > 0)
            {
                raider.Food -= food;
                mine.Food += food;
            }
            if (takenGoods > 0)
            {
                // An entry whose count drops to zero or below is removed from the raider's cargo.
                raider.Cargo[goodBefore] -= takenGoods;
                if (raider.Cargo[goodBefore] <= 0)
                {
                    raider.Cargo.Remove(goodBefore);
                }
                // CargoCount is read first so the amount is added to any units of that good
                // already carried.
                mine.Cargo[goodBefore] = CargoCount(mine, goodBefore) + takenGoods;
            }

            // Helping the raid still brings its usual costs: companion reactions, 40 roguery
            // training and 18 crime with the village's crime faction.
            CompanionsReactToRaid(village);
            TrainRoguery(40);
            AddCrime(CrimeFactionOf(village), 18, "helping raid " + village.Name, village.Id);
            // Invariant formatting keeps the text the same in any culture. Gold 1234 shows as
            // "1,234" and food 7.46 as "7.5". Goods are listed only when some were taken and the
            // good is known.
            return CommandResult.Success("You helped " + raider.Name + " strip " + village.Name
                + ". Your share: " + gold.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
                + " denars, " + food.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
                + " food" + (takenGoods > 0 && good != null ? ", " + takenGoods + " " + good.Name : "")
                + ".");
        }

        public void EnsureScoutingFields()
        {
            ScoutingSystem.EnsureScoutingFields();
        }

        public List<ScoutOffer> ScoutOffers(Settlement town)
        {
            return ScoutingSystem.ScoutOffers(town);
        }

        public IEnumerable<Settlement> ScoutTargets()
        {
            return ScoutingSystem.ScoutTargets();
        }

        public string ScoutHireReason(int index, string targetId)
        {
            return ScoutingSystem.ScoutHireReason(index, targetId);
        }

        public CommandResult HireScout(int index, string targetId)
        {
            return ScoutingSystem.HireScout(index, targetId);
        }

        public long ScoutTravelMinutes(Settlement from, Settlement target)
        {
            return ScoutingSystem.ScoutTravelMinutes(from, target);
        }

        public ScoutReportState ScoutReport(string settlementId)
        {
            return ScoutingSystem.ScoutReport(settlementId);
        }

        /// <summary>
        /// Missions are read straight from the scouting state, not through the scouting system.
        /// </summary>
        public IReadOnlyList<ScoutMissionState> ScoutMissions => State.Scouting.Missions;
    }

    /// <summary>The side of a siege or raid that the player lends a sword to.</summary>
    public enum AidSide
    {
        /// <summary>
        /// Siding with the party that is raiding or besieging.
        /// </summary>
        Attackers,
        /// <summary>
        /// Siding with the settlement's owner.
        /// </summary>
        Defenders
    }

    /// <summary>A raid or siege at a settlement, as AidSituationAt finds it.</summary>
    public sealed class AidSituation
    {
        /// <summary>
        /// The settlement being raided or besieged.
        /// </summary>
        public Settlement Settlement;
        /// <summary>
        /// True for a town or castle siege, false for a village raid.
        /// </summary>
        public bool IsSiege;
        /// <summary>
        /// The raiding party, or the besieging party in a siege.
        /// </summary>
        public Party Attacker;
        /// <summary>
        /// Attacker and defender factions come from State.FactionOf of the attacking and owning
        /// clans, and are compared with the player's faction.
        /// </summary>
        public string AttackerFaction;
        public string DefenderFaction;
        /// <summary>
        /// Display names for the two factions, used in messages.
        /// </summary>
        public string AttackerName;
        public string DefenderName;
    }
}
