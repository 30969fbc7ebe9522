/*
 * Runs the assault phase of a settlement siege: it turns a ready siege into a siege encounter,
 * re-checks that encounter before a result is committed, and applies a cancellation or a battle
 * result back onto the settlement. CreateSiegeEncounter moves the settlement's garrison and
 * militia into two temporary SiegeDefender parties and sorts nearby parties onto sides. It marks
 * every participant Engaged, then raises an event for the player, hands the encounter to AI
 * resolution, or commits a simulated surrender at once. SiegeBattleValidation checks that the
 * links between siege, encounter, settlement and parties still hold. CompleteSiegeBattle and
 * CancelSiegeBattle route through RestoreSiegeDefenders and RestoreSiegeResidents, which fold the
 * temporary parties back into the settlement; a wall capture with a keep guard instead leaves the
 * siege pending a keep battle. All state is read and written through the host campaign given to
 * the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common = TabsBannerlord.Core.Common;
using Battle = TabsBannerlord.Core.Battle;
using Content = TabsBannerlord.Core.Content;
using State = TabsBannerlord.Core.State;
using World = TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Holds no state of its own; each property reads through to the host campaign, so this system
    /// always sees the same content, nav grid, rules and state as its host.
    /// </summary>
    internal sealed class SiegeBattlesSystem
    {
        private readonly global::TabsBannerlord.Core.Campaign.Campaign C;
        internal SiegeBattlesSystem(global::TabsBannerlord.Core.Campaign.Campaign host) { C = host; }
        private Content.ContentDatabase Content { get { return C.Content; } }
        private World.NavGrid Nav { get { return C.Nav; } }
        private Content.CampaignRules Rules { get { return C.Rules; } }
        private State.CampaignState State { get { return C.State; } }

        /// <summary>
        /// Starts a real assault. CreateSiegeEncounter either leaves the encounter waiting for the
        /// player or resolves it through the AI before returning.
        /// </summary>
        public CommandResult BeginSiegeAssault(State.SiegeState siege)
        {
            return CreateSiegeEncounter(siege, false);
        }

        /// <summary>
        /// Uses the same checks and encounter build as an assault, but splits off no keep guard and
        /// commits the result at once as an attacker win by surrender.
        /// </summary>
        public CommandResult SurrenderSiegeDefenders(State.SiegeState siege)
        {
            return CreateSiegeEncounter(siege, true);
        }

        internal CommandResult CreateSiegeEncounter(State.SiegeState siege, bool surrender)
        {
            // The siege must be one tracked in State.Sieges and must be in the Ready stage; any
            // other stage fails before anything is changed.
            if (siege == null || State.Sieges == null || !State.Sieges.Contains(siege) || siege.Stage != global::TabsBannerlord.Core.State.SiegeStage.Ready)
            {
                return CommandResult.Fail("The siege isn't ready for an assault.");
            }

            // The camp-reason helpers signal "allowed" with an empty string; any non-empty text is
            // passed back unchanged as the failure message.
            string reason = surrender ? C.SurrenderCampReason(siege) : C.SiegeCampReason(siege, true);
            if (reason.Length > 0)
            {
                return CommandResult.Fail(reason);
            }

            // CapturePolicy is an enum field that can still hold any integer, so an undefined
            // value is rejected here, before any party or roster is touched.
            if (!Enum.IsDefined(typeof(State.SiegeCapturePolicy), siege.CapturePolicy))
            {
                return CommandResult.Fail("Unknown occupation policy.");
            }

            State.Settlement settlement = State.Settlements.Get(siege.SettlementId);
            State.Party besieger = State.Parties.Get(siege.BesiegerPartyId);
            // Only towns and castles can be assaulted, and the owner recorded on the siege must
            // still be the settlement's owner.
            if (settlement == null || settlement.OwnerClanId != siege.OwnerClanId ||
                (settlement.Type != global::TabsBannerlord.Core.Content.SettlementType.Town && settlement.Type != global::TabsBannerlord.Core.Content.SettlementType.Castle))
            {
                return CommandResult.Fail("The place has changed hands.");
            }

            State.Clan ownerClan = State.Clans.Get(siege.OwnerClanId);
            State.Clan besiegerClan = besieger == null ? null : State.Clans.Get(besieger.ClanId);
            // The besieger must be active, not reserved by another military action, not in another
            // encounter, still have combatants, be within ContactRadius of the settlement, and
            // belong to a clan hostile to the owner clan.
            if (besieger == null || besieger.State != global::TabsBannerlord.Core.State.PartyState.Active ||
                C.MilitaryPartyReserved(besieger.Id) || !string.IsNullOrEmpty(besieger.EncounterId) ||
                C.PartyCombatants(besieger) == 0 ||
                Common.Vec2.Distance(besieger.Position, settlement.Position) > Rules.ContactRadius ||
                ownerClan == null || besiegerClan == null || !State.AreHostile(besiegerClan, ownerClan))
            {
                return CommandResult.Fail("A free hostile warband must hold the siege camp.");
            }

            // Heroes in the garrison are refused because SiegeBattleValidation rejects defender
            // parties that hold heroes. The long sum catches overflow: 2,000,000,000 healthy plus
            // 200,000,000 wounded militia exceeds int.MaxValue (2,147,483,647) and fails; negative
            // counts fail too.
            if (settlement.Garrison == null || settlement.Garrison.Heroes.Count != 0 ||
                settlement.Militia < 0 || settlement.WoundedMilitia < 0 ||
                (long)settlement.Militia + settlement.WoundedMilitia > int.MaxValue)
            {
                return CommandResult.Fail("The settlement's defender records cannot be reserved.");
            }
            // A missing culture leaves the troop id empty, which matters only when there is
            // militia to convert; in that case the UnitDef check below fails the command.
            string militiaTroop = Content.Cultures.Get(settlement.CultureId)?.BasicTroop ?? "";
            if ((settlement.Militia > 0 || settlement.WoundedMilitia > 0) && C.UnitDef(militiaTroop) == null)
            {
                return CommandResult.Fail("The settlement has no valid militia troop definition.");
            }

            State.Party player = State.PlayerParty;
            // In a surrender, if the player's party could join as a defender (free to fight, same
            // faction as the owner, hostile to the besieger, and either inside this settlement or
            // within JoinBattleRadius), the surrender is refused so the player can decide. These
            // conditions match the defender-join rule in the party loop below.
            if (surrender && player != null && player.Id != besieger.Id &&
                !C.MilitaryPartyReserved(player.Id) && string.IsNullOrEmpty(player.EncounterId) &&
                player.DisengagedUntilMinute <= State.Clock.Minute && C.PartyCombatants(player) > 0 &&
                State.FactionOf(State.Clans.Get(player.ClanId)) == State.FactionOf(ownerClan) &&
                State.AreHostile(player, besieger) &&
                ((player.State == global::TabsBannerlord.Core.State.PartyState.InSettlement &&
                  player.CurrentSettlementId == settlement.Id) ||
                 (player.State == global::TabsBannerlord.Core.State.PartyState.Active &&
                  Common.Vec2.Distance(player.Position, settlement.Position) <= Rules.JoinBattleRadius)))
            {
                return CommandResult.Fail("The player must decide whether to surrender their defense.");
            }

            // The id comes from the shared allocator. The encounter is placed on the settlement,
            // and its biome is read from the nav grid terrain at that point.
            Battle.Encounter encounter = new Battle.Encounter
            {
                Id = State.Ids.Allocate("enc"), CreatedAtMinute = State.Clock.Minute,
                Kind = global::TabsBannerlord.Core.Content.EncounterKind.Siege, Position = settlement.Position,
                SiegeId = siege.Id, InitiatorPartyId = besieger.Id,
                Biome = Nav.TerrainAt(settlement.Position).Biome
            };
            // Taken before the garrison roster is handed to the defender party below, so KeepGuard
            // still sees the settlement's garrison. A surrender, or a siege marked NoKeepBattle,
            // gets an empty keep roster.
            State.TroopRoster keeper = surrender || siege.NoKeepBattle
                ? new State.TroopRoster() : C.SiegeSortiesSystem.KeepGuard(settlement);
            // The garrison party takes the settlement's own roster object. The line that follows
            // the militia loop then gives the settlement a new empty roster, so afterwards these
            // troops are held only by the party.
            State.Party garrison = SiegeDefender(settlement, "garrison", settlement.Garrison);
            State.Party militia = SiegeDefender(settlement, "militia",
                new State.TroopRoster());
            // MilitiaTroops turns the healthy and wounded militia counts into unit stacks, as unit
            // id to (healthy, wounded); each stack is added with zero xp.
            foreach (KeyValuePair<string, KeyValuePair<int, int>> troop
                in C.MilitiaTroops(settlement, settlement.Militia, settlement.WoundedMilitia))
            {
                militia.Troops.Add(troop.Key, troop.Value.Key, troop.Value.Value, 0);
            }
            // SiegeBattleValidation checks for these zeroed values: while the assault is reserved,
            // the settlement must keep an empty garrison and zero militia.
            settlement.Garrison = new State.TroopRoster();
            settlement.Militia = 0;
            settlement.WoundedMilitia = 0;

            // The defender parties are registered before the join loop; that loop skips the
            // SiegeDefender kind, so they are not added to a side twice.
            State.Parties.Add(garrison);
            State.Parties.Add(militia);
            encounter.AttackerParties.Add(besieger.Id);
            encounter.DefenderParties.Add(garrison.Id);
            encounter.DefenderParties.Add(militia.Id);
            // Ordinal id order fixes the order in which joiners are added to each side list,
            // whatever order the collection holds them in.
            foreach (State.Party party in State.Parties.OrderBy(
                p => p.Id, StringComparer.Ordinal))
            {
                // Skips the besieger, the temporary defenders, parties reserved elsewhere or
                // already in an encounter, parties still inside their disengage window, and
                // parties with no combatants.
                if (party.Id == besieger.Id || party.Kind == global::TabsBannerlord.Core.State.PartyKind.SiegeDefender ||
                    C.MilitaryPartyReserved(party.Id) || !string.IsNullOrEmpty(party.EncounterId) ||
                    party.DisengagedUntilMinute > State.Clock.Minute || C.PartyCombatants(party) == 0)
                {
                    continue;
                }
                // A party qualifies either by sitting inside this settlement or by being
                // interceptable within JoinBattleRadius of it.
                if (!((party.State == global::TabsBannerlord.Core.State.PartyState.InSettlement &&
                       party.CurrentSettlementId == settlement.Id) ||
                      (C.IsInterceptable(party) &&
                       Common.Vec2.Distance(party.Position, settlement.Position) <=
                       Rules.JoinBattleRadius)))
                {
                    continue;
                }
                State.Clan clan = State.Clans.Get(party.ClanId);
                if (clan == null)
                {
                    continue;
                }
                // Allies of the besieger that are hostile to the owner join the attackers. The
                // owner's faction members that are hostile to the besieger join the defenders.
                // The player's party joins the side it has taken. Everyone else stays out.
                AidSide? aid = party.Id == State.PlayerPartyId ? C.AidingSiege(settlement.Id) : null;
                if (aid == AidSide.Attackers || (State.AreAllied(party, besieger) && State.AreHostile(clan, ownerClan)))
                {
                    encounter.AttackerParties.Add(party.Id);
                }
                else if (aid == AidSide.Defenders || (State.FactionOf(clan) == State.FactionOf(ownerClan) &&
                         State.AreHostile(party, besieger)))
                {
                    encounter.DefenderParties.Add(party.Id);
                }
            }
            // Guards are added only after both side lists are filled. They go on the defender
            // side, using the garrison party and the besieger.
            C.SiegeSortiesSystem.AddGuards(encounter, settlement, Battle.BattleSide.Defender, garrison, besieger);

            // The keep fields are reset for the wall stage. KeepTroops holds the split-off keep
            // guard until CompleteSiegeBattle decides what happens to it.
            siege.Stage = global::TabsBannerlord.Core.State.SiegeStage.Assault;
            siege.KeepTroops = keeper;
            siege.KeepStage = siege.KeepPending = false;
            siege.KeepPartyId = "";
            siege.EncounterId = encounter.Id;
            siege.GarrisonPartyId = garrison.Id;
            siege.MilitiaPartyId = militia.Id;
            State.Encounters.Add(encounter);
            // Every participant, attackers and defenders alike, has its raid cancelled and is set
            // Engaged with this encounter id; SiegeBattleValidation later requires exactly this
            // state for each party.
            foreach (string partyId in encounter.AllParties)
            {
                State.Party participant = State.Parties.Require(partyId);
                C.CancelRaid(participant, "joined a settlement assault", false);
                participant.State = global::TabsBannerlord.Core.State.PartyState.Engaged;
                participant.EncounterId = encounter.Id;
            }
            // Computed only after all sides are filled, so a player who joined through the loop is
            // counted. SideOf then records which side the player is on.
            encounter.PlayerInvolved = encounter.AllParties.Contains(State.PlayerPartyId);
            if (encounter.PlayerInvolved)
            {
                encounter.PlayerSide = encounter.SideOf(State.PlayerPartyId);
                State.Player.PendingEncounterId = encounter.Id;
                State.Player.Activity = global::TabsBannerlord.Core.State.PlayerActivity.InEncounter;
                C.NoteHeroesMet();
            }
            State.Touch();
            // BeginAttempt(encounter, 0) builds the manifest. The result lists every combatant in
            // it as Unhurt, names the attacker the winner, and is committed through
            // OutcomeCommitter like any other result.
            if (surrender)
            {
                Battle.BattleManifest manifest = C.BeginAttempt(encounter, 0);
                Battle.BattleResult result = new Battle.BattleResult
                {
                    CampaignId = State.CampaignId, EncounterId = encounter.Id,
                    AttemptId = encounter.CurrentAttemptId, ExpectedRevision = encounter.ExpectedRevision,
                    EndKind = Battle.BattleEndKind.Surrender,
                    Winner = Battle.WinnerSide.Attacker, LosingSide = Battle.BattleSide.Defender,
                    Simulated = true
                };
                foreach (Battle.Combatant combatant in manifest.Combatants)
                {
                    result.Outcomes.Add(new Battle.CombatantResult
                    {
                        Id = combatant.Id, Outcome = Battle.CombatOutcome.Unhurt
                    });
                }
                Battle.CommitResult committed = Battle.OutcomeCommitter.Commit(C, result);
                // A failed commit returns the committer's error text as the command's failure
                // message.
                if (!committed.Success)
                {
                    return CommandResult.Fail(committed.Error);
                }
                return CommandResult.Success("The defenders surrendered.");
            }
            // With the player involved, the assault waits for the player's choice. Otherwise the
            // AI resolves the encounter before this method returns.
            if (encounter.PlayerInvolved)
            {
                C.Raise(CampaignEventKind.EncounterStarted,
                    "The assault on " + settlement.Name + " is ready. Use prepared breaches and towers, or batter the central gate.",
                    true, new[] { encounter.Id, settlement.Id });
            }
            else
            {
                C.ResolveAiEncounter(encounter);
            }
            return CommandResult.Success("");
        }

        /// <summary>
        /// Builds, but does not register, a frozen party for the owner clan, homed on and placed at
        /// the settlement and named from it, for example "&lt;settlement name&gt; garrison". The
        /// caller must add it to State.Parties.
        /// </summary>
        internal State.Party SiegeDefender(State.Settlement settlement, string name,
            State.TroopRoster roster)
        {
            return new State.Party
            {
                Id = State.Ids.Allocate("siege-defender"), Name = settlement.Name + " " + name,
                Kind = global::TabsBannerlord.Core.State.PartyKind.SiegeDefender, ClanId = settlement.OwnerClanId,
                HomeSettlementId = settlement.Id, Position = settlement.Position,
                Troops = roster, AiFrozen = true, CreatedAtMinute = State.Clock.Minute
            };
        }

        /// <summary>
        /// Returns an empty string when the encounter may still be committed, or otherwise a
        /// message giving the first check that failed. An encounter with no siege id passes unless
        /// its kind is Siege.
        /// </summary>
        public string SiegeBattleValidation(Battle.Encounter enc)
        {
            if (enc == null)
            {
                return "The assault encounter is missing.";
            }
            if (string.IsNullOrEmpty(enc.SiegeId))
            {
                return enc.Kind == global::TabsBannerlord.Core.Content.EncounterKind.Siege
                    ? "The assault has no siege record." : "";
            }
            // The siege must still be in the Assault stage, still point at this encounter, and the
            // encounter must be of the Siege kind.
            State.SiegeState siege = State.Sieges?.FirstOrDefault(s => s.Id == enc.SiegeId);
            if (siege == null || siege.Stage != global::TabsBannerlord.Core.State.SiegeStage.Assault ||
                siege.EncounterId != enc.Id || enc.Kind != global::TabsBannerlord.Core.Content.EncounterKind.Siege)
            {
                return "The assault is no longer reserved by this siege.";
            }
            State.Settlement settlement = State.Settlements.Get(siege.SettlementId);
            State.Party besieger = State.Parties.Get(siege.BesiegerPartyId);
            State.Clan ownerClan = State.Clans.Get(siege.OwnerClanId);
            State.Clan besiegerClan = besieger == null ? null : State.Clans.Get(besieger.ClanId);
            // Ownership and hostility are re-checked against the current state. The besieger must
            // still be the initiator and on the attacker side.
            if (settlement == null || settlement.OwnerClanId != siege.OwnerClanId ||
                besiegerClan == null || ownerClan == null ||
                !State.AreHostile(besiegerClan, ownerClan) ||
                !enc.AttackerParties.Contains(siege.BesiegerPartyId) ||
                enc.InitiatorPartyId != siege.BesiegerPartyId)
            {
                return "The siege ownership or belligerents changed before the result was committed.";
            }
            // The defenders still belong to the temporary parties, so any troops that reappeared
            // in the settlement show that its records changed while the assault was reserved.
            if (!settlement.Garrison.IsEmpty || settlement.Militia != 0 ||
                settlement.WoundedMilitia != 0)
            {
                return "The settlement defenders changed while the assault was reserved.";
            }
            // In the wall stage the garrison and militia ids must differ, so one party cannot be
            // counted as both defender records.
            if (!siege.KeepStage && siege.GarrisonPartyId == siege.MilitiaPartyId)
            {
                return "The assault has duplicate defender records.";
            }
            // A keep battle is only valid while the siege is in its keep stage, and a wall battle
            // only outside it.
            if (enc.IsKeepBattle != siege.KeepStage)
            {
                return "The assault is no longer reserved by this siege.";
            }
            // In the keep stage only the keep party is checked; in the wall stage both the
            // garrison and the militia parties are.
            foreach (string defenderId in siege.KeepStage
                ? new[] { siege.KeepPartyId }
                : new[] { siege.GarrisonPartyId, siege.MilitiaPartyId })
            {
                State.Party defender = State.Parties.Get(defenderId);
                if (defender == null || defender.Kind != global::TabsBannerlord.Core.State.PartyKind.SiegeDefender ||
                    defender.ClanId != siege.OwnerClanId ||
                    defender.HomeSettlementId != siege.SettlementId ||
                    !enc.DefenderParties.Contains(defenderId) || defender.Troops.Heroes.Count != 0)
                {
                    return "The reserved settlement defenders are missing or changed.";
                }
            }
            // Every participant must still be Engaged with this encounter id, as
            // CreateSiegeEncounter left it.
            foreach (string partyId in enc.AllParties)
            {
                State.Party party = State.Parties.Get(partyId);
                if (party == null || party.State != global::TabsBannerlord.Core.State.PartyState.Engaged ||
                    party.EncounterId != enc.Id)
                {
                    return "An assault participant is no longer reserved for this battle.";
                }
                // Once a manifest exists, each party's fighters must match its roster both ways.
                // Non-hero combatants per unit must equal that unit's healthy count, so 5 healthy
                // of a unit with 4 listed fails. Listed heroes must be in the roster and able to
                // fight, and each roster hero able to fight must appear exactly once.
                if (enc.Manifest != null)
                {
                    Battle.BattleSide side = enc.SideOf(partyId);
                    List<Battle.Combatant> fighters = enc.Manifest.Combatants
                        .Where(c => c.PartyId == partyId).ToList();
                    bool wrongSide = fighters.Any(c => c.Side != side);
                    bool reservedChanged = fighters.Where(c => !c.IsHero).GroupBy(c => c.UnitId)
                            .Any(g => party.Troops.Healthy(g.Key) != g.Count()) ||
                        party.Troops.Stacks.Any(st =>
                            fighters.Count(c => !c.IsHero && c.UnitId == st.UnitId) != st.Healthy) ||
                        fighters.Where(c => c.IsHero)
                            .Any(c => !party.Troops.Heroes.Contains(c.HeroId) ||
                                      State.Heroes.Get(c.HeroId)?.CanFight != true) ||
                        party.Troops.Heroes.Any(heroId =>
                            State.Heroes.Get(heroId)?.CanFight == true &&
                            fighters.Count(c => c.HeroId == heroId) != 1);
                    if (wrongSide || reservedChanged)
                    {
                        return "An assault roster changed after battle preparation.";
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Acts only while the siege still reserves this encounter. It returns the defenders as not
        /// captured, moves residents back, then ends the siege.
        /// </summary>
        public void CancelSiegeBattle(Battle.Encounter enc)
        {
            State.SiegeState siege = State.Sieges?.FirstOrDefault(s => s.Id == enc.SiegeId);
            if (siege == null || siege.Stage != global::TabsBannerlord.Core.State.SiegeStage.Assault ||
                siege.EncounterId != enc.Id)
            {
                return;
            }
            RestoreSiegeDefenders(siege, false, null);
            RestoreSiegeResidents(enc, siege, false);
            C.EndSiege(siege, "The assault was abandoned.");
        }

        public void CompleteSiegeBattle(Battle.Encounter enc, Battle.BattleResult result,
            Battle.BattleReport report)
        {
            if (string.IsNullOrEmpty(enc.SiegeId))
            {
                return;
            }
            State.SiegeState siege = State.Sieges?.FirstOrDefault(
                s => s.Id == enc.SiegeId);
            if (siege == null || siege.Stage != global::TabsBannerlord.Core.State.SiegeStage.Assault ||
                siege.EncounterId != enc.Id)
            {
                return;
            }
            State.Party besieger = State.Parties.Get(siege.BesiegerPartyId);
            State.Hero leader = besieger == null ? null : State.Heroes.Get(besieger.LeaderHeroId);
            // A capture needs an attacker win by decisive end (the defenders wiped out or routed
            // off the walls) or surrender. The besieger must still be a free party with
            // combatants, led by its living leader. Anything else counts as the defenders holding.
            bool captured = (result.Winner == Battle.WinnerSide.Attacker &&
                (result.EndKind == Battle.BattleEndKind.Victory ||
                 result.EndKind == Battle.BattleEndKind.Retreat ||
                 result.EndKind == Battle.BattleEndKind.Surrender) &&
                besieger != null && besieger.State == global::TabsBannerlord.Core.State.PartyState.Active &&
                C.PartyCombatants(besieger) > 0 && leader != null &&
                leader.State == global::TabsBannerlord.Core.State.HeroState.Active && leader.PartyId == besieger.Id);
            // A wall capture that is not a surrender, with a keep guard waiting, leads to a keep
            // battle rather than a capture. Healthy garrison survivors first join the keep guard.
            if (captured && !enc.IsKeepBattle && result.EndKind != Battle.BattleEndKind.Surrender &&
                siege.KeepTroops != null && siege.KeepTroops.TotalHealthy > 0)
            {
                State.Party garrison = State.Parties.Get(siege.GarrisonPartyId);
                if (garrison != null)
                {
                    // The stacks are copied into a list so the garrison roster can change while
                    // the moves run.
                    foreach (State.TroopStack partial in garrison.Troops.Stacks
                             .Where(x => x.Healthy > 0).ToList())
                    {
                        SiegeSortiesSystem.MoveHealthy(garrison.Troops, siege.KeepTroops,
                            partial.UnitId, partial.Healthy);
                    }
                }
                // Swapping in an empty keep roster stops RestoreSiegeDefenders, called as
                // captured, from reporting the keep guard as scattered and discarding it. The
                // guard is put back right after.
                State.TroopRoster movedKeepers = siege.KeepTroops;
                siege.KeepTroops = new State.TroopRoster();
                RestoreSiegeDefenders(siege, true, report);
                siege.KeepTroops = movedKeepers;
                RestoreSiegeResidents(enc, siege, true);
                // Set after RestoreSiegeDefenders, which clears KeepAttackerIds and KeepPending.
                // The attacker list is copied so the keep battle can be built from it.
                siege.KeepAttackerIds = enc.AttackerParties.ToList();
                siege.KeepPending = true;
                if (report != null)
                {
                    report.Lines.Add("The walls are taken. " + movedKeepers.TotalHealthy +
                                     " defenders fell back to the keep.");
                }
                return;
            }
            // This path covers an ordinary capture, a failed assault, and the end of a keep
            // battle. Captured decides whether defenders return to the settlement or scatter.
            RestoreSiegeDefenders(siege, captured, report);
            RestoreSiegeResidents(enc, siege, captured);
            if (captured)
            {
                C.CaptureSiegeSettlement(siege, report);
            }
            else
            {
                C.EndSiege(siege, enc.IsKeepBattle
                    ? "The defenders held the keep."
                    : "The defenders held the settlement.");
            }
        }

        /// <summary>
        /// Only parties whose settlement link is this settlement are changed. A party that is
        /// Active again goes back inside when the siege did not capture. Any other state, or any
        /// capture, clears the link, and the player's menu settlement is cleared on capture.
        /// </summary>
        internal void RestoreSiegeResidents(Battle.Encounter enc, State.SiegeState siege,
            bool captured)
        {
            foreach (string partyId in enc.AllParties)
            {
                State.Party party = State.Parties.Get(partyId);
                if (party == null || party.CurrentSettlementId != siege.SettlementId)
                {
                    continue;
                }
                if (party.State == global::TabsBannerlord.Core.State.PartyState.Active && !captured)
                {
                    party.State = global::TabsBannerlord.Core.State.PartyState.InSettlement;
                }
                else
                {
                    party.CurrentSettlementId = "";
                    if (party.Id == State.PlayerPartyId && captured)
                    {
                        State.Player.MenuSettlementId = "";
                    }
                }
            }
        }

        internal void RestoreSiegeDefenders(State.SiegeState siege, bool captured,
            Battle.BattleReport report)
        {
            // Require is used because defenders cannot be returned without the settlement.
            State.Settlement settlement = State.Settlements.Require(siege.SettlementId);
            // When the siege holds, the keep guard rejoins the garrison with its wounded and xp.
            // When it falls, the guard is only reported as scattered.
            if (siege.KeepTroops != null && siege.KeepTroops.TotalTroops > 0)
            {
                if (!captured)
                {
                    foreach (State.TroopStack stack in siege.KeepTroops.Stacks)
                    {
                        settlement.Garrison.Add(stack.UnitId, stack.Healthy, stack.Wounded, stack.Xp);
                    }
                }
                else if (report != null)
                {
                    report.Lines.Add(siege.KeepTroops.TotalTroops +
                                     " of the keep's guard scattered after the capture.");
                }
            }
            // Clears the keep state in both outcomes; CompleteSiegeBattle puts it back afterwards
            // when a keep battle follows.
            siege.KeepTroops = new State.TroopRoster();
            siege.KeepStage = siege.KeepPending = false;
            siege.KeepAttackerIds.Clear();
            foreach (string defenderId in new[] { siege.GarrisonPartyId, siege.MilitiaPartyId,
                                                  siege.KeepPartyId })
            {
                // Any id with no matching party, such as an unused keep id, is skipped.
                State.Party defender = State.Parties.Get(defenderId);
                if (defender == null)
                {
                    continue;
                }
                if (!captured)
                {
                    // Garrison and keep parties return as unit stacks with their xp. The militia
                    // party collapses back into plain healthy and wounded counts, so its unit
                    // types are dropped.
                    if (defenderId == siege.GarrisonPartyId || defenderId == siege.KeepPartyId)
                    {
                        foreach (State.TroopStack stack in defender.Troops.Stacks)
                        {
                            settlement.Garrison.Add(stack.UnitId, stack.Healthy, stack.Wounded, stack.Xp);
                        }
                    }
                    else
                    {
                        settlement.Militia += defender.Troops.TotalHealthy;
                        settlement.WoundedMilitia += defender.Troops.TotalWounded;
                    }
                }
                else if (defender.Troops.TotalTroops > 0 && report != null)
                {
                    report.Lines.Add(defender.Troops.TotalTroops + " surviving " + defender.Name +
                                     " troops scattered after the capture.");
                }
                // Prisoners held by a defender pass to the settlement. Hero prisoners are added
                // only once and moved from party captivity to captivity in the settlement, and the
                // player record is updated to match when the hero is the player.
                foreach (State.TroopStack prisoner in defender.Prisoners.Stacks)
                {
                    settlement.Prisoners.Add(prisoner.UnitId, prisoner.Healthy, prisoner.Wounded, prisoner.Xp);
                }
                foreach (string prisonerId in defender.Prisoners.Heroes)
                {
                    State.Hero prisoner = State.Heroes.Get(prisonerId);
                    if (prisoner == null)
                    {
                        continue;
                    }
                    if (!settlement.Prisoners.Heroes.Contains(prisonerId))
                    {
                        settlement.Prisoners.Heroes.Add(prisonerId);
                    }
                    prisoner.CaptorPartyId = "";
                    prisoner.CaptorSettlementId = settlement.Id;
                    if (prisoner.IsPlayer)
                    {
                        State.Player.CaptorPartyId = "";
                        State.Player.CaptorSettlementId = settlement.Id;
                    }
                }
                // Cargo merges into market stock and is clamped to 0..500 in long arithmetic, so
                // it cannot overflow: a stock of 480 plus 50 carried gives 500.
                foreach (KeyValuePair<string, int> carried in defender.Cargo)
                {
                    int current;
                    settlement.Market.Stock.TryGetValue(carried.Key, out current);
                    settlement.Market.Stock[carried.Key] = (int)Math.Min(
                        500L,
                        Math.Max(0L, (long)current + carried.Value));
                }
                // The party's food returns to the settlement as grain.
                C.AddSettlementFood(settlement, "good.grain", defender.Food);
                if (defender.Equipment != null && defender.Equipment.Count > 0)
                {
                    if (settlement.Market.EquipmentStock == null)
                    {
                        settlement.Market.EquipmentStock =
                            new SortedDictionary<string, int>(StringComparer.Ordinal);
                    }
                    settlement.Market.EquipmentInitialized = true;
                    int lost = 0;
                    foreach (KeyValuePair<string, int> item in defender.Equipment)
                    {
                        int current = C.EquipmentStock(settlement, item.Key);
                        State.OwnedItemInfo info = C.ItemInfo(item.Key);
                        // Unknown or non-shoppable items get no space and count as lost. Otherwise
                        // the amount is capped at the limit minus current stock: limit 20, stock
                        // 15 and 8 carried store 5 and lose 3.
                        int space = info == null || !info.Shoppable ? 0
                            : Math.Min(Math.Max(0, item.Value),
                                Math.Max(0, info.Limit - current));
                        settlement.Market.EquipmentStock[item.Key] = current + space;
                        lost += item.Value - space;
                    }
                    defender.Equipment.Clear();
                    if (lost > 0 && report != null)
                    {
                        report.Lines.Add(lost +
                                         " loose equipment items were abandoned after the siege.");
                    }
                }
                // Gold goes to the siege's recorded owner clan whether or not the settlement fell.
                State.Clan receiver = State.Clans.Get(siege.OwnerClanId);
                if (receiver != null && defender.Gold > 0)
                {
                    State.Transact(receiver, defender.Gold, global::TabsBannerlord.Core.State.LedgerAccount.Loot,
                        "Settlement defenders' spoils", false);
                }
                // The temporary party is removed from player sightings and from the party list.
                State.PlayerSightings.Remove(defenderId);
                State.Parties.Remove(defenderId);
            }
            // Once the siege no longer names an encounter, any later validate, cancel or complete
            // call for that encounter finds no reservation and returns early.
            siege.GarrisonPartyId = siege.MilitiaPartyId = siege.KeepPartyId = siege.EncounterId = "";
        }
    }
}
