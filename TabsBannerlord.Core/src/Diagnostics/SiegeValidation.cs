/*
 * Checks the siege-related parts of a campaign state and returns readable error strings, one per
 * broken rule found. Check first checks militia counts for each settlement and then goes through
 * each siege record. For each siege it checks the fields and the siege works (CheckWorks and
 * CheckEngines). For a siege in Assault it checks the assault encounter and its defender parties
 * (CheckProxy); for other live sieges it checks any sortie (CheckSortie) and the besieger's field
 * order and camp. The shared proxies set catches a defender party claimed twice, and a final
 * reverse pass uses it to report defender parties, besiege orders and siege encounters that no
 * live siege claims.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Diagnostics
{
    /// <summary>Invariant diagnosis for sieges, their reserved proxies and
    /// their physical sortie fights.</summary>
    public static class SiegeValidation
    {
        /// <summary>
        /// Collects every violation it finds rather than stopping at the first, so an empty list
        /// means every check passed. State, Clock, Settlements, Parties, Encounters and Clans are
        /// used directly, but a null Sieges list counts as no sieges.
        /// </summary>
        public static List<string> Check(CampaignState state)
        {
            var errors = new List<string>();
            // Substituting an empty list keeps the reverse pass running, so orphaned defender
            // parties and encounters are still reported.
            var sieges = state.Sieges ?? new List<SiegeState>();
            // Ids are collected from all sieges, ended ones included, so an id must be unique
            // across the whole history.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            // Settlement and besieger keys are only added after the Ended branch has skipped
            // ahead, so an ended siege may share a town or besieger with a live one.
            var settlements = new HashSet<string>(StringComparer.Ordinal);
            var parties = new HashSet<string>(StringComparer.Ordinal);
            // Holds every defender party id leased to an assault or sortie; CheckProxy and
            // CheckSortie add to it and the reverse pass reads it.
            var proxies = new HashSet<string>(StringComparer.Ordinal);
            // Upper bound for every recorded minute: nothing may be stamped later than the current
            // clock.
            var now = state.Clock.Minute;
            foreach (var settlement in state.Settlements)
            {
                // The sum is taken as long so that two large counts cannot wrap: in int arithmetic
                // int.MaxValue plus 1 would become negative and pass.
                if (settlement.Militia < 0 ||
                    settlement.WoundedMilitia < 0 ||
                    (long)settlement.Militia + settlement.WoundedMilitia >
                        int.MaxValue)
                    errors.Add("siege militia at " + settlement.Id +
                               " has invalid healthy or wounded counts");
            }
            foreach (var siege in sieges)
            {
                // A null entry is reported and skipped here, and the reverse-pass lambdas also
                // filter out nulls.
                if (siege == null)
                {
                    errors.Add("siege list contains an empty record");
                    continue;
                }
                var context = "siege " + siege.Id;
                // An empty key replaces a null id. An unknown settlement falls back to wall level
                // 1, and a known one is clamped into 1..3 (0 becomes 1, 5 becomes 3) before the
                // wall health limit is looked up.
                var settlement = state.Settlements.Get(siege.SettlementId ?? "");
                var wallLevel = settlement == null ? 1 :
                    Math.Max(1, Math.Min(3, settlement.WallLevel));
                // Works are checked before the stage split, so ended sieges are checked too.
                CheckWorks(siege.Works,
                    SiegeWorksRules.WallMaxHealthFor(wallLevel),
                    context, errors);
                // HashSet.Add returns false on a repeat, so the second siege with an id is the one
                // reported.
                if (string.IsNullOrEmpty(siege.Id) ||
                    !ids.Add(siege.Id))
                    errors.Add(context + " has a duplicate or missing id");
                // Enum.IsDefined catches integer values loaded from a save that name no member.
                if (!Enum.IsDefined(typeof(SiegeStage), siege.Stage) ||
                    !Enum.IsDefined(typeof(SiegeCapturePolicy),
                                    siege.CapturePolicy))
                    errors.Add(context +
                               " has an unknown stage or capture policy");
                // A null result means the settlement and garrison checks below, including the
                // position checks, are skipped for this siege.
                var wallTown = state.Settlements.Get(siege.SettlementId);
                if (wallTown == null ||
                    (wallTown.Type != SettlementType.Town &&
                     wallTown.Type != SettlementType.Castle))
                    errors.Add(context + " has no known town or castle");
                if (string.IsNullOrEmpty(siege.OwnerClanId) ||
                    !state.Clans.Contains(siege.OwnerClanId))
                    errors.Add(context + " has no recorded owner");
                if (string.IsNullOrEmpty(siege.BesiegerPartyId))
                    errors.Add(context + " has no besieger id");
                // The valid range is StartedMinute <= LastProcessedMinute <= now, and
                // LastSupplyDay from -1 up to today.
                if (siege.StartedMinute < 0 ||
                    siege.StartedMinute > now ||
                    siege.LastProcessedMinute < siege.StartedMinute ||
                    siege.LastProcessedMinute > now ||
                    siege.LastSupplyDay < -1 ||
                    siege.LastSupplyDay > state.Clock.Day ||
                    siege.StarvationDays < 0)
                    errors.Add(context + " has bad progress or supply dates");
                // Finite is tested first because NaN fails every comparison and would otherwise
                // slip past the range test.
                if (!Finite(siege.PreparationMinutes) ||
                    siege.PreparationMinutes < 0 ||
                    siege.PreparationMinutes > 360)
                    errors.Add(context + " has invalid preparation progress");
                siege.KeepTroops?.Validate(context + " keep guard", errors);
                // Reported in any stage: a save must never capture the handover between the wall
                // fight and the keep fight.
                if (siege.KeepPending)
                    errors.Add(context +
                               " was saved between the walls and the keep");
                // An ended siege must have a sane end time and no lent soldiers; then it skips
                // every live check.
                if (siege.Stage == SiegeStage.Ended)
                {
                    if (siege.EndedMinute < siege.StartedMinute ||
                        siege.EndedMinute > now ||
                        siege.LastProcessedMinute > siege.EndedMinute)
                        errors.Add(context + " has a bad end date");
                    // A null KeepTroops gives a null count, and the comparison with 0 is then
                    // false, so it is not reported.
                    if (!string.IsNullOrEmpty(siege.SortieEncounterId) ||
                        !string.IsNullOrEmpty(siege.KeepPartyId) ||
                        siege.KeepTroops?.TotalTroops > 0)
                        errors.Add(context +
                                   " ended with soldiers still lent out");
                    continue;
                }
                // A live siege must still carry -1 as its end minute.
                if (siege.EndedMinute != -1L)
                    errors.Add(context + " ended before its live stage");
                // A live siege must hold its settlement and its besieger alone. The ||
                // short-circuits, so a duplicated settlement means the besieger is not recorded. A
                // missing id maps to "", so two live sieges with missing ids collide.
                if (!settlements.Add(siege.SettlementId ?? "") ||
                    !parties.Add(siege.BesiegerPartyId ?? ""))
                    errors.Add(context +
                               " duplicates a live settlement or besieger");
                // The besieger must be a player or lord party of a known clan.
                var party = state.Parties.Get(siege.BesiegerPartyId);
                if (party == null ||
                    (party.Kind != PartyKind.Player &&
                     party.Kind != PartyKind.Lord) ||
                    !state.Clans.Contains(party.ClanId))
                    errors.Add(context + " has no valid field warband");
                // Stage and progress must agree. Marching requires exactly 0 minutes, Preparing
                // requires below 360, and Ready or Assault require exactly 360. For example,
                // Preparing at 360 or Ready at 359.5 is reported.
                if ((siege.Stage == SiegeStage.Marching &&
                     siege.PreparationMinutes != 0) ||
                    (siege.Stage == SiegeStage.Preparing &&
                     siege.PreparationMinutes >= 360) ||
                    ((siege.Stage == SiegeStage.Ready ||
                      siege.Stage == SiegeStage.Assault) &&
                     siege.PreparationMinutes != 360))
                    errors.Add(context +
                               " progress doesn't match its stage");
                // Preparation can't exceed the processed time: started 1000 and processed 1200
                // allows at most 200 minutes. The guards skip this test when the dates are already
                // reported as bad.
                if (siege.Stage != SiegeStage.Marching &&
                    siege.StartedMinute >= 0 &&
                    siege.LastProcessedMinute >= siege.StartedMinute &&
                    siege.PreparationMinutes >
                        siege.LastProcessedMinute - siege.StartedMinute)
                    errors.Add(context +
                               " has preparation before its elapsed campaign time");
                // An assaulting siege checks its encounter and defender parties, then continues
                // past the field-order checks, because its besieger is in battle.
                if (siege.Stage == SiegeStage.Assault)
                {
                    var encounter = state.Encounters
                                         .Get(siege.EncounterId);
                    var keepBattle = siege.KeepStage;
                    // The encounter must point back to this siege and match its keep flag. In a
                    // keep fight the defenders include the keep party and the garrison and militia
                    // ids are cleared. In a wall fight the garrison and militia parties defend and
                    // no keep party is set.
                    if (encounter == null ||
                        encounter.Kind != EncounterKind.Siege ||
                        encounter.SiegeId != siege.Id ||
                        encounter.IsKeepBattle != keepBattle ||
                        encounter.InitiatorPartyId != siege.BesiegerPartyId ||
                        !Enum.IsDefined(typeof(EncounterPhase),
                                        encounter.Phase) ||
                        !Live(encounter) ||
                        encounter.AttackerParties == null ||
                        !encounter.AttackerParties
                            .Contains(siege.BesiegerPartyId) ||
                        encounter.DefenderParties == null ||
                        (keepBattle
                            ? !encounter.DefenderParties.Contains(
                                  siege.KeepPartyId) ||
                              !string.IsNullOrEmpty(siege.GarrisonPartyId) ||
                              !string.IsNullOrEmpty(siege.MilitiaPartyId)
                            : !encounter.DefenderParties.Contains(
                                  siege.GarrisonPartyId) ||
                              !encounter.DefenderParties.Contains(
                                  siege.MilitiaPartyId) ||
                              !string.IsNullOrEmpty(siege.KeepPartyId)))
                        errors.Add(context +
                                   " has no reciprocal live assault encounter");
                    // During the keep fight the keep guard must sit in the keep party, not in
                    // KeepTroops.
                    if (keepBattle &&
                        siege.KeepTroops?.TotalTroops > 0)
                        errors.Add(context +
                                   " holds keep guards outside the keep's fight");
                    // No party may appear twice on one side or on both sides. This is skipped when
                    // a list is null, because the check above already reported that.
                    if (encounter != null &&
                        encounter.AttackerParties != null &&
                        encounter.DefenderParties != null &&
                        (encounter.AttackerParties.Distinct(
                             StringComparer.Ordinal).Count() !=
                             encounter.AttackerParties.Count ||
                         encounter.DefenderParties.Distinct(
                             StringComparer.Ordinal).Count() !=
                             encounter.DefenderParties.Count ||
                         encounter.AttackerParties.Intersect(
                             encounter.DefenderParties,
                             StringComparer.Ordinal).Any()))
                        errors.Add(context +
                                   " duplicates a party across its assault sides");
                    // The assault must stand within .01 of the settlement.
                    if (encounter != null &&
                        (!Finite(encounter.Position.X) ||
                         !Finite(encounter.Position.Y) ||
                         (wallTown != null && Common.Vec2.Distance(
                              encounter.Position, wallTown.Position) >
                              .01)))
                        errors.Add(context + " has an assault away from the settlement");
                    // The besieger must be engaged in this same encounter.
                    if (party != null &&
                        (party.State != PartyState.Engaged ||
                         party.EncounterId != siege.EncounterId))
                        errors.Add(context + " assault leader isn't reserved for it");
                    // All defenders must have moved from the settlement into the leased parties,
                    // so the garrison must be empty and both militia counts zero; a null garrison
                    // is also reported.
                    if (wallTown != null &&
                        (wallTown.Garrison == null ||
                         !wallTown.Garrison.IsEmpty ||
                         wallTown.Militia != 0 ||
                         wallTown.WoundedMilitia != 0))
                        errors.Add(context +
                                   " duplicates defenders between settlement and assault");
                    // Only the parties relevant to the current fight are checked and entered into
                    // proxies, so stale ones show up in the reverse pass.
                    if (keepBattle)
                        CheckProxy(state, siege, siege.KeepPartyId, wallTown,
                                   proxies, errors);
                    else
                    {
                        CheckProxy(state, siege, siege.GarrisonPartyId,
                                   wallTown, proxies, errors);
                        CheckProxy(state, siege, siege.MilitiaPartyId,
                                   wallTown, proxies, errors);
                    }
                    // A sortie can't run while the assault holds the defenders.
                    if (!string.IsNullOrEmpty(siege.SortieEncounterId))
                        errors.Add(context +
                                   " fights outside the walls during its assault");
                    continue;
                }
                // Outside an assault, no encounter or defender lease may remain on the record.
                if (!string.IsNullOrEmpty(siege.EncounterId) ||
                    !string.IsNullOrEmpty(siege.GarrisonPartyId) ||
                    !string.IsNullOrEmpty(siege.MilitiaPartyId) ||
                    !string.IsNullOrEmpty(siege.KeepPartyId) ||
                    siege.KeepStage ||
                    siege.KeepTroops?.TotalTroops > 0)
                    errors.Add(context +
                               " has defender leases outside an assault");
                // A sortie kind or sortie party is only allowed alongside a sortie encounter.
                if (!string.IsNullOrEmpty(siege.SortieEncounterId))
                    CheckSortie(state, siege, wallTown, proxies, errors);
                else if (!string.IsNullOrEmpty(siege.Sortie) ||
                         !string.IsNullOrEmpty(siege.SortiePartyId))
                    errors.Add(context + " has a sortie without its fight");
                // A besieger held by any fight is marked engaged, has an encounter id, or is
                // listed in a live encounter. Such a besieger is away from its camp, so the order
                // and position checks are skipped, as they are for a destroyed or disbanded party.
                var fightHeld = party != null && (
                    party.State == PartyState.Engaged ||
                    !string.IsNullOrEmpty(party.EncounterId) ||
                    state.Encounters.Any(e => Live(e) &&
                                        Involves(e, party.Id)));
                if (party == null || fightHeld ||
                    party.State == PartyState.Destroyed ||
                    party.State == PartyState.Disbanded)
                    continue;
                var order = party.Order;
                // A free besieger must be active, outside any settlement, and under a Besiege
                // order that targets this siege's settlement.
                if (party.State != PartyState.Active ||
                    !string.IsNullOrEmpty(party.CurrentSettlementId) ||
                    order == null ||
                    order.Kind != OrderKind.Besiege ||
                    order.TargetId != siege.SettlementId)
                    errors.Add(context +
                               " has no reciprocal field siege order");
                // PathIndex may equal the path length, meaning the path is finished; a null path
                // counts as length 0.
                if (order != null &&
                    (order.IssuedAtMinute < 0 ||
                     order.IssuedAtMinute > now ||
                     order.PathIndex < 0 ||
                     order.PathIndex > (order.Path?.Count ?? 0)))
                    errors.Add(context + " has a bad order date or path");
                // A marching besieger may be anywhere. In any later stage it must have no path
                // left and stand within .01 of the settlement.
                if (!Finite(party.Position.X) || !Finite(party.Position.Y) ||
                    (siege.Stage != SiegeStage.Marching &&
                     (order?.HasPath == true ||
                      (wallTown != null &&
                       Common.Vec2.Distance(party.Position,
                                            wallTown.Position) > .01))))
                    errors.Add(context +
                               " is not physically at its siege camp");
            }
            // Checked in the opposite direction: every siege-defender party and every besiege
            // order must be claimed by a live siege, or by a live village battle that turned it out.
            foreach (var party in state.Parties)
            {
                // Ids of village militia, village garrison and villagers in a live encounter also
                // count as a claim.
                if (party.Kind == PartyKind.SiegeDefender &&
                    !proxies.Contains(party.Id) &&
                    !state.Encounters.Any(e => Live(e) && (e.VillageMilitiaId == party.Id ||
                        e.VillageGarrisonId == party.Id || e.VillagersId == party.Id)))
                    errors.Add("siege defender " + party.Id +
                               " has no live assault lease");
                var order = party.Order;
                // A Besiege order must match a non-ended siege with this party as besieger and the
                // same target settlement.
                if (order?.Kind == OrderKind.Besiege &&
                    !sieges.Any(s => s != null &&
                                s.Stage != SiegeStage.Ended &&
                                s.BesiegerPartyId == party.Id &&
                                s.SettlementId == order.TargetId))
                    errors.Add("siege order for " + party.Id +
                               " has no live record");
            }
            foreach (var encounter in state.Encounters)
            {
                // A live sortie encounter must be claimed back by a non-ended siege with the same
                // id, encounter id and sortie kind.
                if (Live(encounter) &&
                    !string.IsNullOrEmpty(encounter.SortieSiegeId) &&
                    !sieges.Any(s => s != null &&
                                s.Id == encounter.SortieSiegeId &&
                                s.Stage != SiegeStage.Ended &&
                                s.SortieEncounterId == encounter.Id &&
                                s.Sortie == encounter.Sortie))
                    errors.Add("siege sortie " + encounter.Id +
                               " has no reciprocal live siege");
                // A live encounter that is siege kind or carries a SiegeId must belong to a siege
                // in Assault whose EncounterId matches. An encounter with a SiegeId but another
                // kind is therefore reported.
                if (Live(encounter) &&
                    (encounter.Kind == EncounterKind.Siege ||
                     !string.IsNullOrEmpty(encounter.SiegeId)))
                {
                    var owner = sieges.FirstOrDefault(s => s != null &&
                        s.Id == encounter.SiegeId);
                    if (encounter.Kind != EncounterKind.Siege ||
                        owner == null ||
                        owner.Stage != SiegeStage.Assault ||
                        owner.EncounterId != encounter.Id)
                        errors.Add("siege encounter " + encounter.Id +
                                   " has no reciprocal live siege");
                }
            }
            return errors;
        }

        /// <summary>
        /// Does nothing when works is null. Otherwise both walls must be finite and within
        /// 0..wallMax, bombardment must be within 0 up to but excluding 30 minutes, and there must
        /// be 7 attacker slots and 4 defender slots.
        /// </summary>
        private static void CheckWorks(SiegeWorksState works,
                                       double wallMax, string context,
                                       List<string> errors)
        {
            if (works == null) return;
            if (!Finite(works.LeftWallHealth) ||
                works.LeftWallHealth < 0 ||
                works.LeftWallHealth > wallMax ||
                !Finite(works.RightWallHealth) ||
                works.RightWallHealth < 0 ||
                works.RightWallHealth > wallMax)
                errors.Add(context + " has invalid siege wall health");
            if (!Finite(works.BombardmentMinutes) ||
                works.BombardmentMinutes < 0 ||
                works.BombardmentMinutes >= 30)
                errors.Add(context + " has a bad siege bombardment date");
            CheckEngines(works.Attackers, 7, false, context, errors);
            CheckEngines(works.Defenders, 4, true, context, errors);
        }

        /// <summary>
        /// When the slot count is wrong, reports once and stops, so per-slot faults aren't reported
        /// on top of it.
        /// </summary>
        private static void CheckEngines(List<SiegeEngineState> engines,
                                         int count, bool defender,
                                         string context, List<string> errors)
        {
            if (engines == null || engines.Count != count)
            {
                errors.Add(context + " has invalid siege engine slots");
                return;
            }
            for (var i = 0; i < engines.Count; i++)
            {
                var engine = engines[i];
                // Each engine must sit at the index equal to its own Slot.
                if (engine == null || engine.Slot != i ||
                    !Enum.IsDefined(typeof(SiegeEngineKind), engine.Kind))
                {
                    errors.Add(context + " has a bad siege engine id");
                    continue;
                }
                // Defender slots take only Catapult, and None is not allowed there. Attacker slots
                // may hold None, or Ballista, Catapult or Trebuchet in slots 0-3, SiegeTower in
                // slots 4-5, and BatteringRam in slot 6. For example, a Trebuchet in attacker slot
                // 5 is reported.
                var kindValid = defender
                    ? engine.Kind == SiegeEngineKind.Catapult
                    : engine.Kind == SiegeEngineKind.None ||
                      (i < 4
                          ? engine.Kind == SiegeEngineKind.Ballista ||
                            engine.Kind == SiegeEngineKind.Catapult ||
                            engine.Kind == SiegeEngineKind.Trebuchet
                          : i < 6
                              ? engine.Kind == SiegeEngineKind.SiegeTower
                              : engine.Kind ==
                                    SiegeEngineKind.BatteringRam);
                var max = SiegeWorksRules.MaxHealth(engine.Kind);
                var build = SiegeWorksRules.BuildMinutes(engine.Kind);
                // Health and build progress must stay within the kind's limits, and an engine
                // still being built (progress below its build time) must have zero health.
                if (!kindValid ||
                    !Finite(engine.Health) || engine.Health < 0 ||
                    engine.Health > max ||
                    !Finite(engine.BuildProgress) ||
                    engine.BuildProgress < 0 ||
                    engine.BuildProgress > build ||
                    (engine.BuildProgress < build && engine.Health > 0))
                    errors.Add(context +
                               " has invalid siege engine health, construction or placement");
            }
        }

        /// <summary>
        /// Checks one leased defender party. If the id is already in proxies, another fight has
        /// claimed it and it is reported. Reservation faults produce one combined message, and a
        /// missing party stops after that message.
        /// </summary>
        private static void CheckProxy(CampaignState state, SiegeState siege,
                                       string id, Settlement settlement,
                                       HashSet<string> proxies,
                                       List<string> errors)
        {
            var context = "siege " + siege.Id + " defender " + id;
            var party = state.Parties.Get(id);
            if (string.IsNullOrEmpty(id) || !proxies.Add(id) ||
                party == null ||
                party.Kind != PartyKind.SiegeDefender ||
                party.ClanId != siege.OwnerClanId ||
                party.HomeSettlementId != siege.SettlementId ||
                !string.IsNullOrEmpty(party.CurrentSettlementId) ||
                party.State != PartyState.Engaged ||
                party.EncounterId != siege.EncounterId ||
                !party.AiFrozen ||
                !string.IsNullOrEmpty(party.LeaderHeroId))
                errors.Add(context + " has a bad id or reservation");
            if (party == null)
                return;
            if (!Finite(party.Position.X) || !Finite(party.Position.Y) ||
                (settlement != null && Common.Vec2.Distance(
                     party.Position, settlement.Position) > .01))
                errors.Add(context + " is not physically at the settlement");
            // The lease must hold only troops. A null Order yields a null Kind, which differs from
            // None, so it is reported too.
            if (party.Troops == null ||
                party.Troops.Heroes == null ||
                party.Troops.Heroes.Count != 0 ||
                party.Prisoners == null ||
                !party.Prisoners.IsEmpty ||
                party.Gold != 0 ||
                party.Food != 0d ||
                party.Cargo?.Any(c => c.Value != 0) == true ||
                party.Equipment?.Any(item => item.Value != 0) == true ||
                party.Order?.Kind != OrderKind.None ||
                party.ActiveRaid != null ||
                (party.RoleAssignments?.Count ?? 0) != 0)
                errors.Add(context +
                           " contains assets or orders outside its defender lease");
            // Exactly one live encounter may involve the party; zero or two are both reported.
            if (state.Encounters.Count(e => Live(e) &&
                Involves(e, id)) != 1)
                errors.Add(context +
                    " has duplicate or missing encounter reservations");
        }

        /// <summary>
        /// Checks that a sortie and its encounter refer to each other, then checks the lent party
        /// only when one is named.
        /// </summary>
        private static void CheckSortie(CampaignState state,
                                        SiegeState siege,
                                        Settlement settlement,
                                        HashSet<string> proxies,
                                        List<string> errors)
        {
            var context = "siege " + siege.Id + " sortie " +
                          siege.SortieEncounterId;
            var encounter = state.Encounters.Get(siege.SortieEncounterId);
            // Only the three listed kind strings are accepted; comparison is exact and
            // case-sensitive.
            if (siege.Sortie != "sally" && siege.Sortie != "breakout" &&
                siege.Sortie != "breakin")
                errors.Add(context + " has an unknown kind");
            // A sortie is a separate field fight, so its encounter must be live and not siege
            // kind.
            if (encounter == null || !Live(encounter) ||
                encounter.SortieSiegeId != siege.Id ||
                encounter.Sortie != siege.Sortie ||
                encounter.Kind == EncounterKind.Siege)
                errors.Add(context + " has no reciprocal live fight");
            if (string.IsNullOrEmpty(siege.SortiePartyId))
                return;
            var party = state.Parties.Get(siege.SortiePartyId);
            var besieger = state.Parties.Get(siege.BesiegerPartyId);
            // For "sally" the lent party must belong to the settlement owner's clan; for the other
            // kinds it must belong to the besieger's clan. A missing besieger gives "", which
            // matches no real clan id.
            var attackingClan = siege.Sortie == "sally"
                ? siege.OwnerClanId : besieger?.ClanId ?? "";
            if (party == null || !proxies.Add(party.Id) ||
                party.Kind != PartyKind.SiegeDefender ||
                party.ClanId != attackingClan ||
                party.HomeSettlementId != siege.SettlementId ||
                party.State != PartyState.Engaged ||
                party.EncounterId != siege.SortieEncounterId ||
                !party.AiFrozen ||
                !string.IsNullOrEmpty(party.LeaderHeroId) ||
                !string.IsNullOrEmpty(party.CurrentSettlementId))
            {
                // Returns early so the checks below run only on a party that passed the
                // reservation test.
                errors.Add(context + " has a bad lent party");
                return;
            }
            if (settlement != null &&
                Common.Vec2.Distance(party.Position,
                                     settlement.Position) > .01)
                errors.Add(context +
                    "'s lent party is not at the settlement");
            if (party.Troops.Heroes.Count != 0 ||
                party.Order?.Kind != OrderKind.None ||
                party.ActiveRaid != null ||
                (party.RoleAssignments?.Count ?? 0) != 0)
                errors.Add(context +
                    "'s lent party has heroes or orders");
            // As with defender parties, the lent party must be in exactly one live encounter.
            if (state.Encounters.Count(e => Live(e) &&
                Involves(e, party.Id)) != 1)
                errors.Add(context +
                    "'s lent party has duplicate or missing encounter reservations");
        }

        /// <summary>
        /// Any phase other than Committed or Cancelled counts as live, so a value of no defined
        /// phase also counts as live.
        /// </summary>
        private static bool Live(Encounter encounter) =>
            encounter.Phase != EncounterPhase.Committed &&
            encounter.Phase != EncounterPhase.Cancelled;

        /// <summary>
        /// A party is involved as initiator or on either side; a null side list counts as not
        /// containing it.
        /// </summary>
        private static bool Involves(Encounter encounter, string id) =>
            encounter.InitiatorPartyId == id ||
            encounter.AttackerParties?.Contains(id) == true ||
            encounter.DefenderParties?.Contains(id) == true;

        private static bool Finite(double value) =>
            !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
