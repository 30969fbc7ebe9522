/*
 * Turns player commands into changes to the campaign state: movement and follow orders, waiting,
 * leaving settlements, recruiting, upgrading and moving troops, and every step of an encounter
 * from the options screen to a committed battle result. Most order commands first pass through
 * RequireFree, the army and tournament checks, then clear WaitUntilMinute, set an order on the
 * host Campaign, and finish with UpdatePlayerTimeStates, ResumeIfPaused and State.Touch.
 * Encounters move through phases in a fixed order: AwaitingDecision, then Preparing via
 * PrepareBattle, then InBattle via BeginBattle, and a result is committed with OutcomeCommitter.
 * AbortBattle, CancelPreparation and RecoverPlayerEncounter send an encounter back to
 * AwaitingDecision. Each attempt gets a new attempt id, so a result is tied to the attempt that
 * produced it.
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
    // ===================================================================
    //  Orders, waiting and recruitment
    // ===================================================================

    internal sealed class PlayerSystem
    {
        /// <summary>
        /// The host campaign that owns the state, content, rules and settings. Every accessor below
        /// reads through it, so the system holds no campaign data of its own.
        /// </summary>
        private readonly Campaign C;
        /// <summary>
        /// Duration in hours that WaitHere and WaitInSettlement pass to Wait; Wait turns it into
        /// 12,096,000 minutes. The wait lasts until Stop, a move order or LeaveSettlement sets
        /// WaitUntilMinute back to 0.
        /// </summary>
        internal const double UntilStoppedHours = 201600.0;

        /// <summary>
        /// Keeps a reference to the host only; nothing is read until a command runs, so the host's
        /// state may still be loading when this is built.
        /// </summary>
        internal PlayerSystem(Campaign host)
        {
            C = host;
        }

        /// <summary>
        /// Shorthands that read the host's current objects on each access, so a State replaced on
        /// the host is picked up at once.
        /// </summary>
        private ContentDatabase Content
        {
            get { return C.Content; }
        }

        private CampaignRules Rules
        {
            get { return C.Rules; }
        }

        private CampaignState State
        {
            get { return C.State; }
        }

        // =================================================================
        //  Time and action states
        // =================================================================

        public void UpdatePlayerTimeStates()
        {
            // Works out the player's displayed activity from the party and the clock. The checks
            // run in priority order, and the first match wins.
            PlayerState p = State.Player;
            // Captive, encounter and battle states are set and cleared elsewhere, so they are left
            // untouched here; otherwise a time tick would overwrite them.
            if (p.Activity == PlayerActivity.Captive || p.Activity == PlayerActivity.InEncounter ||
                p.Activity == PlayerActivity.InBattle)
            {
                return;
            }

            Party party = State.PlayerParty;
            if (party == null)
            {
                return;
            }

            // Inside a settlement, a wait deadline still in the future shows as Waiting. For
            // example, with WaitUntilMinute 600 and the clock at 540, the player is Waiting; at
            // 600 or later they are InSettlement.
            if (party.State == PartyState.InSettlement)
            {
                p.Activity = p.WaitUntilMinute > State.Clock.Minute ? PlayerActivity.Waiting : PlayerActivity.InSettlement;
                return;
            }

            // Only the Preparing and Ready siege stages count as besieging; any other stage falls
            // through to the order-based checks.
            if (C.PlayerSiege != null &&
                (C.PlayerSiege.Stage == SiegeStage.Preparing || C.PlayerSiege.Stage == SiegeStage.Ready))
            {
                p.Activity = PlayerActivity.Besieging;
                return;
            }

            // Raiding needs both an active raid and a Raid order. A raid left over under a
            // different order reads as Travelling instead.
            if (party.ActiveRaid != null && party.Order.Kind == OrderKind.Raid)
            {
                p.Activity = PlayerActivity.Raiding;
                return;
            }

            if (party.Order.Kind != OrderKind.None)
            {
                p.Activity = PlayerActivity.Travelling;
                return;
            }

            // With no order and outside a settlement, the player is Idle unless a wait deadline is
            // still ahead. WaitHere relies on this Idle state.
            p.Activity = p.WaitUntilMinute > State.Clock.Minute ? PlayerActivity.Waiting : PlayerActivity.Idle;
        }

        /// <summary>
        /// Shared gate for commands. It returns the first blocking reason in a fixed order: heir
        /// choice, ended line, captive, encounter, battle, then a missing or destroyed party. A
        /// success means the player party exists and is not Destroyed.
        /// </summary>
        internal CommandResult RequireFree()
        {
            if (C.AwaitingHeir)
            {
                return CommandResult.Fail("Choose your heir first.");
            }

            if (C.LineEnded)
            {
                return CommandResult.Fail("Your line has ended.");
            }

            switch (State.Player.Activity)
            {
                case PlayerActivity.Captive:
                    return CommandResult.Fail("You are a prisoner.");
                case PlayerActivity.InEncounter:
                    return CommandResult.Fail("Deal with the encounter first.");
                case PlayerActivity.InBattle:
                    return CommandResult.Fail("A battle is in progress.");
            }

            // Checked last, so an heir or activity message takes priority over the no-party
            // message.
            if (State.PlayerParty == null || State.PlayerParty.State == PartyState.Destroyed)
            {
                return CommandResult.Fail("You have no party.");
            }

            return CommandResult.Success();
        }

        /// <summary>
        /// Sets a move order towards a map point. Any wait is cancelled first so that
        /// UpdatePlayerTimeStates reports Travelling rather than Waiting.
        /// </summary>
        public CommandResult MoveTo(Vec2 point)
        {
            CommandResult free = RequireFree();
            if (!free.Ok)
            {
                return free;
            }

            // MarchingWithArmyReason is called twice, once to test and once to build the message;
            // an empty string means the player is not bound to an army's march.
            if (C.MarchingWithArmyReason().Length > 0)
            {
                return CommandResult.Fail(C.MarchingWithArmyReason());
            }

            var tourBusy = C.TournamentBusyReason();
            if (tourBusy.Length > 0)
            {
                return CommandResult.Fail(tourBusy);
            }
            Party player = State.PlayerParty;
            State.Player.WaitUntilMinute = 0;
            // SetMoveOrder returning false means no order was placed, and the command fails
            // without touching the pause state.
            if (!C.SetMoveOrder(player, OrderKind.MoveToPoint, point, "", "player"))
            {
                return CommandResult.Fail("You can't get there.");
            }

            UpdatePlayerTimeStates();
            C.ResumeIfPaused();
            State.Touch();
            // SetMoveOrder may store a different point than the one requested. When the stored
            // point differs, the success message says the party is heading as near as it can get.
            return CommandResult.Success(player.Order.Point.Equals(point) ? "" : "Heading as close as you can get.");
        }

        /// <summary>
        /// Same sequence as MoveTo but aimed at a settlement's position, with the settlement id as
        /// the order target.
        /// </summary>
        public CommandResult GoToSettlement(string settlementId)
        {
            CommandResult free = RequireFree();
            if (!free.Ok)
            {
                return free;
            }

            if (C.MarchingWithArmyReason().Length > 0)
            {
                return CommandResult.Fail(C.MarchingWithArmyReason());
            }

            var tourBusy = C.TournamentBusyReason();
            if (tourBusy.Length > 0)
            {
                return CommandResult.Fail(tourBusy);
            }
            // An unknown id fails before the player party is read, so no order is cleared.
            Settlement dest = State.Settlements.Get(settlementId);
            if (dest == null)
            {
                return CommandResult.Fail("Unknown settlement.");
            }

            Party player = State.PlayerParty;
            // Only fails when the party is already inside that same settlement; a party merely
            // standing next to it still gets the order.
            if (player.State == PartyState.InSettlement && player.CurrentSettlementId == dest.Id)
            {
                return CommandResult.Fail("You are already there.");
            }

            State.Player.WaitUntilMinute = 0;
            if (!C.SetMoveOrder(player, OrderKind.GoToSettlement, dest.Position, dest.Id, "player"))
            {
                return CommandResult.Fail(dest.Name + " cannot be reached.");
            }
            UpdatePlayerTimeStates();
            C.ResumeIfPaused();
            State.Touch();
            // The order is kept even when the destination will refuse entry; the success message
            // only warns the player about it.
            return CommandResult.Success(C.CanEnter(player, dest) ? "" : dest.Name + " is hostile and won't let you in.");
        }

        /// <summary>
        /// Orders the player party to attack a known hostile party that is out on the map.
        /// </summary>
        public CommandResult EngageParty(string partyId)
        {
            CommandResult free = RequireFree();
            if (!free.Ok)
            {
                return free;
            }

            if (C.MarchingWithArmyReason().Length > 0)
            {
                return CommandResult.Fail(C.MarchingWithArmyReason());
            }

            var tourBusy = C.TournamentBusyReason();
            if (tourBusy.Length > 0)
            {
                return CommandResult.Fail(tourBusy);
            }
            Party player = State.PlayerParty;
            Party target = State.Parties.Get(partyId);
            // A party that exists but is not known to the player is treated like a missing one, so
            // its existence is not revealed.
            if (target == null || !C.IsKnownToPlayer(target))
            {
                return CommandResult.Fail("You don't know where that party is.");
            }

            if (!State.AreHostile(player, target))
            {
                return CommandResult.Fail("You are not at war with " + target.Name + ".");
            }

            if (target.State == PartyState.InSettlement)
            {
                return CommandResult.Fail(target.Name + " is inside a settlement.");
            }

            // The order aims at where the player last saw the target, not at its true position.
            // Without a sighting, TryGetValue leaves sighting null and the real position is used.
            Sighting sighting;
            Vec2 where = State.PlayerSightings.TryGetValue(target.Id, out sighting) ? sighting.Position : target.Position;

            State.Player.WaitUntilMinute = 0;
            if (!C.SetMoveOrder(player, OrderKind.Engage, where, target.Id, "player"))
            {
                return CommandResult.Fail("Cannot reach that party.");
            }
            // The target counts as lost unless a sighting exists and is currently visible. This is
            // set after SetMoveOrder so that it lands on the new order.
            player.Order.TargetLost = !(sighting != null && sighting.CurrentlyVisible);
            UpdatePlayerTimeStates();
            C.ResumeIfPaused();
            State.Touch();
            return CommandResult.Success();
        }

        /// <summary>
        /// Follows a friendly or neutral party. Unlike EngageParty, this does not require the
        /// target to be known to the player, and it aims at the target's true position.
        /// </summary>
        public CommandResult FollowParty(string partyId)
        {
            CommandResult free = RequireFree();
            if (!free.Ok)
            {
                return free;
            }

            if (C.MarchingWithArmyReason().Length > 0)
            {
                return CommandResult.Fail(C.MarchingWithArmyReason());
            }

            var tourBusy = C.TournamentBusyReason();
            if (tourBusy.Length > 0)
            {
                return CommandResult.Fail(tourBusy);
            }
            Party player = State.PlayerParty;
            Party target = State.Parties.Get(partyId);
            // Destroyed and Disbanded parties count as gone; a party sitting in a settlement can
            // still be followed.
            if (target == null || target.State == PartyState.Destroyed || target.State == PartyState.Disbanded)
            {
                return CommandResult.Fail("That party is gone.");
            }

            // Hostile targets are refused here; EngageParty handles those instead.
            if (State.AreHostile(player, target))
            {
                return CommandResult.Fail(target.Name + " is hostile.");
            }

            State.Player.WaitUntilMinute = 0;
            if (!C.SetMoveOrder(player, OrderKind.Follow, target.Position, target.Id, "player"))
            {
                return CommandResult.Fail("Cannot reach that party.");
            }
            UpdatePlayerTimeStates();
            C.ResumeIfPaused();
            State.Touch();
            return CommandResult.Success("Following " + target.Name + ".");
        }

        /// <summary>
        /// Returns an empty string when the player may meet the party, or else the first reason why
        /// not. Callers test for an empty result, as the command methods do with their own reason
        /// strings.
        /// </summary>
        public string MeetPartyReason(string partyId)
        {
            Party me = State.PlayerParty;
            Party other = State.Parties.Get(partyId);
            // Covers a missing party, the player's own party and any party not Active, which
            // includes parties inside settlements.
            if (me == null || other == null || other.Id == me.Id ||
                other.State != PartyState.Active)
            {
                return "That party isn't out on the road.";
            }

            if (me.State != PartyState.Active || State.Player.Activity == PlayerActivity.Captive)
            {
                return "You're not free to meet anyone.";
            }

            if (State.AreHostile(me, other))
            {
                return other.Name + " is hostile.";
            }

            if (!C.IsKnownToPlayer(other) || C.HiddenOnMap(other))
            {
                return "You can't see " + other.Name + ".";
            }

            // Parties must be within 1.0 map units; at a distance of 1.2, for example, the player
            // is told to get closer.
            if (Vec2.Distance(me.Position, other.Position) > 1.0)
            {
                return "Get closer to " + other.Name + ".";
            }

            return "";
        }

        /// <summary>
        /// Returns the first live party whose troop roster lists the hero, or null for a null or
        /// empty id or when none matches. Destroyed and disbanded parties are skipped, so a hero
        /// still listed in a dead party is not found.
        /// </summary>
        public Party PartyOfHero(string heroId)
        {
            if (string.IsNullOrEmpty(heroId))
            {
                return null;
            }

            return State.Parties.FirstOrDefault(p => p.State != PartyState.Destroyed &&
                                                    p.State != PartyState.Disbanded &&
                                                    p.Troops.Heroes.Contains(heroId));
        }

        /// <summary>
        /// Clears the current order and any wait. This does not go through RequireFree, so it only
        /// needs a player party to exist.
        /// </summary>
        public CommandResult Stop()
        {
            Party player = State.PlayerParty;
            if (player == null)
            {
                return CommandResult.Fail("You have no party.");
            }

            C.ClearOrder(player);
            State.Player.WaitUntilMinute = 0;
            UpdatePlayerTimeStates();
            State.Touch();
            return CommandResult.Success();
        }

        /// <summary>
        /// Waits in place for the given number of hours, converted to minutes and rounded. For
        /// example, 1.5 hours at clock minute 1000 gives WaitUntilMinute 1090.
        /// </summary>
        public CommandResult Wait(double hours)
        {
            CommandResult free = RequireFree();
            if (!free.Ok)
            {
                return free;
            }

            var tourBusy = C.TournamentBusyReason();
            if (tourBusy.Length > 0)
            {
                return CommandResult.Fail(tourBusy);
            }
            // Zero and negative durations are refused before any order is cleared.
            if (hours <= 0)
            {
                return CommandResult.Fail("Choose a positive duration.");
            }

            // Any order is cleared first; otherwise UpdatePlayerTimeStates would report Travelling
            // instead of Waiting.
            C.ClearOrder(State.PlayerParty);
            State.Player.WaitUntilMinute = State.Clock.Minute + (long)Math.Round(hours * 60.0);
            UpdatePlayerTimeStates();
            C.ResumeIfPaused();
            State.Touch();
            return CommandResult.Success();
        }

        /// <summary>
        /// Does nothing and reports success when the player is not Idle, for example while
        /// travelling or already waiting.
        /// </summary>
        public CommandResult WaitHere()
        {
            if (State.Player.Activity != PlayerActivity.Idle)
            {
                return CommandResult.Success();
            }
            return Wait(UntilStoppedHours);
        }

        /// <summary>
        /// Needs the party to be inside a settlement; RequireFree and the tournament check then run
        /// inside Wait.
        /// </summary>
        public CommandResult WaitInSettlement()
        {
            if (CurrentSettlement() == null)
            {
                return CommandResult.Fail("You're not in a settlement.");
            }
            return Wait(UntilStoppedHours);
        }

        /// <summary>
        /// Leaves the current settlement. The army check comes first, so a player in an army led by
        /// another party stays put while that leader is inside a settlement.
        /// </summary>
        public CommandResult LeaveSettlement()
        {
            Party headP = C.ArmyHead(State.PlayerParty);
            if (headP != null && headP.Id != State.PlayerPartyId && headP.State == PartyState.InSettlement)
            {
                return CommandResult.Fail("Your army is staying here: " + C.MarchingWithArmyReason());
            }
            Party party = State.PlayerParty;
            if (party == null || party.State != PartyState.InSettlement)
            {
                return CommandResult.Fail("You're not in a settlement.");
            }

            var tourBusy = C.TournamentBusyReason();
            if (tourBusy.Length > 0)
            {
                return CommandResult.Fail(tourBusy);
            }

            // Leaving is blocked while the settlement is besieged against this party; the message
            // offers breaking out or defending instead.
            Settlement siegeLoc = State.Settlements.Get(party.CurrentSettlementId);
            if (C.BesiegedAgainst(party, siegeLoc))
            {
                return CommandResult.Fail("The besiegers have " + siegeLoc.Name +
                    " surrounded. Break out through their lines, or stay and defend it.");
            }

            // The wait is cleared before leaving so that the state update below does not still
            // report Waiting.
            State.Player.WaitUntilMinute = 0;
            C.LeaveSettlementInternal(party);
            UpdatePlayerTimeStates();
            State.Touch();
            return CommandResult.Success();
        }

        /// <summary>
        /// Returns the settlement the player party is in, or null when there is no party or the
        /// party is not InSettlement.
        /// </summary>
        internal Settlement CurrentSettlement()
        {
            Party player = State.PlayerParty;
            if (player == null || player.State != PartyState.InSettlement)
            {
                return null;
            }

            return State.Settlements.Get(player.CurrentSettlementId);
        }

        /// <summary>
        /// Buys the recruit in the given slot. It goes ahead only when RecruitmentReason returns an
        /// empty string; the steps below use the settlement, the slot index and the unit definition
        /// without further checks.
        /// </summary>
        public CommandResult Recruit(int slotIndex)
        {
            string reason = C.RecruitmentReason(slotIndex);
            if (reason.Length > 0)
            {
                return CommandResult.Fail(reason);
            }

            Settlement settlement = CurrentSettlement();
            Party player = State.PlayerParty;
            UnitDef unit = C.UnitDef(settlement.Recruits[slotIndex].UnitId);
            Clan clan = State.PlayerClan;
            // The price is charged to the clan through the ledger before the troop is added. The
            // slot is then marked unavailable, so the same slot cannot be bought twice.
            State.Transact(clan, -C.RecruitPrice(player, unit), LedgerAccount.Recruitment,
                "Recruited " + unit.Name + " at " + settlement.Name);
            // The new recruit is added with an XP value of 0.
            player.Troops.Add(unit.Id, 1, 0);
            settlement.Recruits[slotIndex].Available = false;
            State.AddLog(LogCategory.Recruitment, "Recruited a " + unit.Name + " at " + settlement.Name + ".", settlement.Id);
            State.Touch();
            return CommandResult.Success("A " + unit.Name + " joins your party.");
        }

        public CommandResult SellPrisoners()
        {
            return C.RansomAllOrdinaryPrisoners();
        }

        /// <summary>
        /// Upgrades count healthy troops of one unit along a defined upgrade path, spending the
        /// stack's XP and the clan's gold.
        /// </summary>
        public CommandResult UpgradeTroops(string fromUnit, string toUnit, int count)
        {
            CommandResult free = RequireFree();
            if (!free.Ok)
            {
                return free;
            }

            Party party = State.PlayerParty;
            UnitDef def = C.UnitDef(fromUnit);
            // A missing source unit and a path that does not lead to toUnit both end in the same
            // failure.
            UpgradeDef path = def == null ? null : def.Upgrades.FirstOrDefault(u => u.To == toUnit);
            if (path == null)
            {
                return CommandResult.Fail("That upgrade path does not exist.");
            }
            TroopStack stack = party.Troops.Find(fromUnit);
            // Only healthy troops can be upgraded, and a zero or negative count is refused.
            if (stack == null || stack.Healthy < count || count <= 0)
            {
                return CommandResult.Fail("Not enough healthy troops.");
            }

            // The new type may require a settlement kind (e.g. a retinue that
            // is raised only back at a castle or town).
            if (!string.IsNullOrEmpty(path.RequiresSettlement))
            {
                Settlement here = CurrentSettlement();
                // The settlement type's enum name must equal the path's RequiresSettlement string
                // exactly.
                if (here == null || here.Type.ToString() != path.RequiresSettlement)
                {
                    return CommandResult.Fail("This upgrade requires a " + path.RequiresSettlement + ".");
                }
            }

            // Computed as a long so that large counts do not overflow. For example, a path needing
            // 120 XP for 4 troops needs 480, and a stack with 500 XP passes.
            long xpNeeded = (long)path.Xp * count;
            if (stack.Xp < xpNeeded)
            {
                return CommandResult.Fail(string.Format("Needs {0} XP; the stack has {1}.", xpNeeded, stack.Xp));
            }
            // The per-unit price comes from UpgradePrice for this party and is then multiplied by
            // count. A price of 50 for 4 troops costs 200 denars.
            long gold = C.UpgradePrice(party, path.Gold) * count;
            if (State.PlayerClan.Gold < gold)
            {
                return CommandResult.Fail(string.Format("Needs {0} denars.", gold));
            }
            // Gold is charged only after every check has passed, so a failed upgrade never costs
            // anything.
            State.Transact(State.PlayerClan, -gold, LedgerAccount.Upgrade,
                string.Format("Upgraded {0} {1} to {2}", count, C.UnitDef(fromUnit).Name, C.UnitDef(toUnit).Name));
            // Upgrade XP is per unit, so spend only what this many cost.
            stack.Xp -= (int)xpNeeded;
            // Healthy troops of the old type are removed and the same number of the new type are
            // added with 0 XP.
            party.Troops.RemoveHealthy(fromUnit, count);
            party.Troops.Add(toUnit, count, 0);
            State.Touch();
            return CommandResult.Success(string.Format("{0} {1} became {2}.", count, C.UnitDef(fromUnit).Name, C.UnitDef(toUnit).Name));
        }

        /// <summary>
        /// Moves healthy troops into the garrison of a settlement the player clan owns.
        /// </summary>
        public CommandResult TransferToGarrison(string unitId, int count)
        {
            Settlement settlement = CurrentSettlement();
            if (settlement == null || settlement.OwnerClanId != State.PlayerClanId)
            {
                return CommandResult.Fail("You can only garrison your own settlements.");
            }

            Party player = State.PlayerParty;
            // RemoveHealthy returns how many it actually removed, which may be fewer than count.
            // Only that number is added to the garrison.
            int moved = player.Troops.RemoveHealthy(unitId, count);
            if (moved == 0)
            {
                return CommandResult.Fail("No healthy troops of that type.");
            }

            settlement.Garrison.Add(unitId, moved, 0);
            State.Touch();
            return CommandResult.Success(string.Format("{0} moved to the garrison of {1}.", moved, settlement.Name));
        }

        /// <summary>
        /// Returns an empty string when the release may go ahead, or the first reason against it.
        /// Unlike upgrades, the limit is stack.Total, so wounded troops can be released too.
        /// </summary>
        public string TroopReleaseReason(string unitId, int count)
        {
            CommandResult free = RequireFree();
            if (!free.Ok)
            {
                return free.Message;
            }

            // A null unitId is looked up as an empty string.
            TroopStack stack = State.PlayerParty.Troops.Find(unitId ?? "");
            if (stack == null || stack.Total == 0)
            {
                return "You have none of those.";
            }

            if (count <= 0)
            {
                return "Choose how many to release.";
            }

            if (count > stack.Total)
            {
                return "You only have " + stack.Total + ".";
            }

            return "";
        }

        /// <summary>
        /// Releases troops after TroopReleaseReason approves, and logs the number that Remove
        /// reports as removed.
        /// </summary>
        public CommandResult ReleaseTroops(string unitId, int count)
        {
            string reason = TroopReleaseReason(unitId, count);
            if (reason.Length > 0)
            {
                return CommandResult.Fail(reason);
            }

            Party party = State.PlayerParty;
            int released = party.Troops.Remove(unitId, count, true);
            // The log falls back to the raw unit id when no definition is found.
            string name = C.UnitDef(unitId)?.Name ?? unitId;
            var message = string.Format("Released {0} {1}. They head home.", released, name);
            State.AddLog(LogCategory.Recruitment, message, party.Id);
            State.Touch();
            return CommandResult.Success(message);
        }

        /// <summary>
        /// Draws healthy troops from the player's own garrison, capped by the space left in the
        /// party.
        /// </summary>
        public CommandResult TakeFromGarrison(string unitId, int count)
        {
            Settlement settlement = CurrentSettlement();
            if (settlement == null || settlement.OwnerClanId != State.PlayerClanId)
            {
                return CommandResult.Fail("You can only draw troops from your own settlements.");
            }

            Party player = State.PlayerParty;
            // For example, a limit of 100 with 95 troops and a request for 10 takes at most 5.
            int space = C.PartySizeLimit(player) - player.Troops.TotalTroops;
            if (space <= 0)
            {
                return CommandResult.Fail("Your party is full.");
            }

            // The count actually taken may be lower still if the garrison has fewer healthy troops
            // of that type.
            int taken = settlement.Garrison.RemoveHealthy(unitId, Math.Min(space, count));
            if (taken == 0)
            {
                return CommandResult.Fail("No healthy troops of that type in the garrison.");
            }

            player.Troops.Add(unitId, taken, 0);
            State.Touch();
            return CommandResult.Success(string.Format("{0} joined your party from {1}.", taken, settlement.Name));
        }

        /// <summary>Acknowledges the last battle report; any rescued troops
        /// still waiting in it are released.</summary>
        public void AcknowledgeReport()
        {
            // Runs once per report: after the first call LastReportSeen is set, so later calls
            // return at once.
            if (State.Player.LastReportSeen)
            {
                return;
            }
            BattleReport report = State.Player.LastReport;
            if (report != null)
            {
                // Rescued troops still waiting in the report are counted as released, then removed
                // from it. A report with no rescued roster counts as 0.
                int freed = report.RescuedTroops?.TotalTroops ?? 0;
                report.RescuedReleased += freed;
                report.RescuedTroops?.Stacks.Clear();
                // The log line appears only when at least one rescued troop was recruited or
                // released.
                if (report.RescuedRecruited + report.RescuedReleased > 0)
                {
                    State.AddLog(LogCategory.Recruitment,
                        string.Format("Rescued troops: {0} joined your warband; {1} were released.",
                            report.RescuedRecruited, report.RescuedReleased),
                        report.EncounterId);
                }
            }
            State.Player.LastReportSeen = true;
            State.Touch();
        }

        // =================================================================
        //  Encounters
        // =================================================================

        public bool IsIronman
        {
            // Reads the Ironman setting from the host.
            get { return C.Settings.Ironman; }
        }

        /// <summary>
        /// Builds what the encounter screen may offer. With no encounter awaiting a decision, every
        /// option keeps its default.
        /// </summary>
        public EncounterOptions GetEncounterOptions()
        {
            Encounter enc = C.PendingPlayerEncounter;
            var opts = new EncounterOptions();
            if (enc == null || enc.Phase != EncounterPhase.AwaitingDecision)
            {
                return opts;
            }

            // A siege battle that is no longer valid cannot be fought; at most
            // the player may ride away from it.
            string siegeReason = C.SiegeBattleValidation(enc);
            if (siegeReason.Length > 0)
            {
                opts.FightReason = siegeReason;
                // In an invalid siege battle, only the initiator may leave, and not when MustFight
                // binds them.
                opts.CanLeave = enc.InitiatorPartyId == State.PlayerPartyId && !enc.MustFight;
                return opts;
            }

            Party party = State.PlayerParty;
            BattleSide side = enc.PlayerSide;
            // The enemy side is the opposite of the player's side; two sides are assumed
            // throughout.
            BattleSide foe = side == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker;
            // In a hideout raid only the squad goes in, so it is counted as the battle's manifest has it.
            opts.FriendlyTroops = enc.Kind == EncounterKind.HideoutRaid ? ManifestBuilder.Build(C, enc, 0).OnSide(side).Count()
                : enc.PartiesOn(side).Sum(id => C.PartyCombatants(State.Parties.Get(id)));
            // The enemy count shown is passed through EstimateCount rather than given exactly.
            opts.EnemyEstimate = Campaign.EstimateCount(enc.PartiesOn(foe).Sum(id => C.PartyCombatants(State.Parties.Get(id))));
            opts.WinEstimate = AutoResolver.EstimateWinChance(C, enc, side);
            // Fighting needs combatants in the player's own party. Auto-resolve only needs any
            // friendly combatants on the player's side, so allies alone can still simulate.
            bool fit = C.PartyCombatants(party) > 0;
            opts.CanFight = fit;
            opts.FightReason = fit ? "" : "Nobody in your party is fit to fight.";
            opts.CanSimulate = opts.FriendlyTroops > 0;
            // Only the party that started the encounter may leave it; a party that was caught may
            // not.
            bool initiator = enc.InitiatorPartyId == party.Id;
            opts.CanLeave = initiator;
            opts.LeaveReason = initiator ? "" : "The enemy caught you; you cannot simply ride away.";

            // A party that was caught may buy its escape with troops, but never
            // from a siege.
            int healthy = party.Troops.TotalHealthy;
            // The sacrifice is 15% of healthy troops, rounded up, with a minimum of 1. For 20
            // healthy that is 3; for 4 healthy it is 1. The party must keep more troops than it
            // gives up, so a single healthy troop cannot buy an escape.
            int sacrificesNeeded = Math.Max(1, (int)Math.Ceiling(healthy * 0.15));
            opts.SacrificeCount = sacrificesNeeded;
            opts.CanSacrifice = !initiator && enc.Kind != EncounterKind.Siege && healthy > sacrificesNeeded;

            // Only a party that was caught may surrender; in a siege this is narrowed further
            // below.
            opts.CanSurrender = !initiator;
            // Only the defender of a siege may surrender, and only while they
            // hold the fortress. The besiegers can't give up their own siege.
            if (opts.CanSurrender && enc.Kind == EncounterKind.Siege)
            {
                var siege = State.Sieges?.FirstOrDefault(s => s.Id == enc.SiegeId);
                // If the siege or its settlement cannot be found, the null result makes
                // CanSurrender false.
                opts.CanSurrender = siege != null &&
                    State.Settlements.Get(siege.SettlementId)?.OwnerClanId == State.PlayerClanId;
            }

            // Once the player has started this battle it has to be settled;
            // there is no walking away from it.
            if (enc.MustFight)
            {
                // Sacrifice is removed as well as leaving; surrender and fighting stay as computed
                // above.
                opts.CanLeave = false;
                opts.LeaveReason = "Ironman: you've started this battle, so it has to be settled — fight, auto-resolve or surrender.";
                opts.CanSacrifice = false;
            }

            return opts;
        }

        /// <summary>
        /// Withdraws from the encounter if the options allow it. The options are rebuilt here, so
        /// the checks are the same as those the screen showed.
        /// </summary>
        public CommandResult ChooseLeave()
        {
            Encounter encounter = C.PendingPlayerEncounter;
            if (encounter == null || encounter.Phase != EncounterPhase.AwaitingDecision)
            {
                return CommandResult.Fail("No encounter.");
            }

            if (!GetEncounterOptions().CanLeave)
            {
                return CommandResult.Fail("There's no leaving this one.");
            }

            C.CancelEncounter(encounter, "The player withdrew before battle.", null);
            // Every enemy party is kept from re-engaging for the next 60 minutes, counted from the
            // moment the player withdraws.
            foreach (var id in encounter.PartiesOn(encounter.PlayerSide == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker))
            {
                Party p = State.Parties.Get(id);
                if (p != null)
                {
                    p.DisengagedUntilMinute = State.Clock.Minute + 60;
                }
            }
            return CommandResult.Success();
        }

        /// <summary>
        /// Escapes by handing the agreed number of healthy troops as prisoners to the largest enemy
        /// party.
        /// </summary>
        public CommandResult ChooseSacrifice()
        {
            Encounter encounter = C.PendingPlayerEncounter;
            EncounterOptions cur = GetEncounterOptions();
            if (encounter == null || !cur.CanSacrifice)
            {
                return CommandResult.Fail("You cannot escape that way.");
            }
            Party player = State.PlayerParty;

            // The enemy with the most troops takes all the prisoners. First() assumes that the
            // enemy side has at least one party.
            Party biggestEnemy = encounter.PartiesOn(encounter.PlayerSide == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker).Select(id => State.Parties.Get(id)).OrderByDescending(p => p.Troops.TotalTroops).First();
            int moved = 0;
            // Troops are given up lowest tier first, with units lacking a definition treated as
            // tier 1. Ties are broken by ordinal unit id, so the choice is repeatable. The loop
            // runs over a copied list because RemoveHealthy changes the roster.
            foreach (TroopStack stack in player.Troops.Stacks.OrderBy(s => C.UnitDef(s.UnitId)?.Tier ?? 1).ThenBy(s => s.UnitId, StringComparer.Ordinal).ToList())
            {
                if (moved >= cur.SacrificeCount)
                {
                    break;
                }
                // Asks only for what is still owed. A stack with no healthy troops returns 0 and
                // adds nothing.
                int take = player.Troops.RemoveHealthy(stack.UnitId, cur.SacrificeCount - moved);
                biggestEnemy.Prisoners.Add(stack.UnitId, take, 0);
                moved += take;
            }
            State.AddLog(LogCategory.Battle, string.Format("You escaped {0} by leaving {1} troops behind.", biggestEnemy.Name, moved), biggestEnemy.Id);
            // The encounter is cancelled with the player's party id passed along.
            C.CancelEncounter(encounter, "The player escaped by sacrificing troops.", player.Id);
            return CommandResult.Success(string.Format("{0} troops stayed behind so the rest could escape.", moved));
        }

        /// <summary>The defender of a siege concedes the fortress rather than
        /// fight. Recorded as a surrender in which every combatant is unhurt and
        /// committed like any other battle result.</summary>
        public CommandResult ChooseSurrender()
        {
            // Surrender runs as a real battle attempt, so it passes the same phase and siege
            // checks as the other choices.
            Encounter encounter = C.PendingPlayerEncounter;
            if (encounter == null || encounter.Phase != EncounterPhase.AwaitingDecision)
            {
                return CommandResult.Fail("You cannot surrender here.");
            }
            string siegeInvalid = C.SiegeBattleValidation(encounter);
            if (siegeInvalid.Length > 0)
            {
                return CommandResult.Fail(siegeInvalid);
            }
            if (!GetEncounterOptions().CanSurrender)
            {
                return CommandResult.Fail("You cannot surrender here.");
            }

            // BeginAttempt with a budget of 0 builds the manifest and moves the encounter to
            // InBattle with a new attempt id. The result below quotes that id and revision, so it
            // matches this attempt.
            BattleManifest manifest = BeginAttempt(encounter, 0);
            var result = new BattleResult
            {
                CampaignId = State.CampaignId,
                EncounterId = encounter.Id,
                AttemptId = encounter.CurrentAttemptId,
                ExpectedRevision = encounter.ExpectedRevision,
                EndKind = BattleEndKind.Surrender,
                // The player's side loses; the other side wins.
                LosingSide = encounter.PlayerSide,
                Winner = encounter.PlayerSide == BattleSide.Defender
                    ? WinnerSide.Attacker : WinnerSide.Defender
            };
            // Every combatant in the manifest is reported Unhurt, so a surrender costs no
            // casualties here.
            foreach (Combatant c in manifest.Combatants)
            {
                result.Outcomes.Add(new CombatantResult { Id = c.Id, Outcome = CombatOutcome.Unhurt });
            }
            CommitResult commit = OutcomeCommitter.Commit(C, result);
            if (!commit.Success)
            {
                return CommandResult.Fail(commit.Error);
            }
            // The summary is read from the encounter after the commit.
            return CommandResult.Success(encounter.ResultSummary);
        }

        /// <summary>
        /// Builds a battle attempt and commits AutoResolver's simulated result. Unlike the other
        /// choices, it returns the CommitResult itself, so failures arrive as an Error rather than
        /// as a CommandResult.
        /// </summary>
        public CommitResult ChooseAutoResolve()
        {
            Encounter encounter = C.PendingPlayerEncounter;
            if (encounter == null || encounter.Phase != EncounterPhase.AwaitingDecision)
            {
                return new CommitResult { Error = "Nothing waiting on a decision." };
            }

            // A siege battle that is no longer valid is refused before a
            // manifest is built.
            string siegeInvalid = C.SiegeBattleValidation(encounter);
            if (siegeInvalid.Length > 0)
            {
                return new CommitResult { Error = siegeInvalid };
            }

            BattleManifest manifest = BeginAttempt(encounter, 0);
            BattleResult simulated = AutoResolver.Resolve(C, encounter, manifest);
            return OutcomeCommitter.Commit(C, simulated);
        }

        /// <summary>
        /// Starts a new attempt that goes straight into battle. The counter is raised before the id
        /// is built, so the ids run "&lt;encounter id&gt;#1", "#2" and so on, and none is reused.
        /// </summary>
        internal BattleManifest BeginAttempt(Encounter enc, int budget)
        {
            enc.AttemptCounter++;
            enc.CurrentAttemptId = enc.Id + "#" + enc.AttemptCounter;
            BattleManifest manifest = ManifestBuilder.Build(C, enc, budget);
            manifest.AttemptId = enc.CurrentAttemptId;
            enc.Manifest = manifest;
            // The revision is recorded after the manifest is built, so the result is checked
            // against the state as it stood when the attempt began.
            enc.ExpectedRevision = State.Revision;
            enc.Phase = EncounterPhase.InBattle;
            return manifest;
        }

        /// <summary>
        /// Sets up a player-fought battle: it picks a map, builds a manifest within a unit budget
        /// and works out each side's deployment shares. It throws rather than failing softly when
        /// nothing awaits a decision or the siege battle is invalid.
        /// </summary>
        public BattlePlan PrepareBattle(int? budgetOverride = null)
        {
            Encounter encounter = C.PendingPlayerEncounter;
            if (encounter == null || encounter.Phase != EncounterPhase.AwaitingDecision)
            {
                throw new InvalidOperationException("Nothing waiting on a decision.");
            }

            // A siege battle that is no longer valid must not be prepared.
            string siegeInvalid = C.SiegeBattleValidation(encounter);
            if (siegeInvalid.Length > 0)
            {
                throw new InvalidOperationException(siegeInvalid);
            }

            // SelectBattleMap may throw for a siege or field battle whose required map is missing.
            // That happens before the attempt counter is touched.
            var selected = SelectBattleMap(encounter);
            BattleMapDef map = selected.Map;
            bool mapIsStandIn = selected.UsedStandIn;

            // An explicit budget overrides the one in the settings.
            int budget = budgetOverride ?? State.Settings.ActiveUnitBudget;

            // Keep battles are capped in size.
            if (encounter.IsKeepBattle)
            {
                // For example, a budget of 120 becomes 60 in a keep battle, while a budget of 40
                // stays 40.
                budget = Math.Min(budget, 60);
            }

            // Allocate a fresh manifest for this attempt.
            encounter.AttemptCounter++;
            encounter.CurrentAttemptId = encounter.Id + "#" + encounter.AttemptCounter;
            BattleManifest manifest = ManifestBuilder.Build(C, encounter, budget);
            manifest.AttemptId = encounter.CurrentAttemptId;
            encounter.Manifest = manifest;
            encounter.Phase = EncounterPhase.Preparing;
            // With no map, the stored map id is an empty string.
            encounter.BattleMapId = map?.Id ?? "";

            BattleSide yours = encounter.PlayerSide;
            BattleSide theirs = yours == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker;
            // Allowances come from the manifest, reordered so that "yours" is always the player's
            // side.
            int yourAllowance = yours == BattleSide.Attacker ? manifest.AttackerAllowance : manifest.DefenderAllowance;
            int theirAllowance = yours == BattleSide.Attacker ? manifest.DefenderAllowance : manifest.AttackerAllowance;

            var plan = new BattlePlan
            {
                Encounter = encounter,
                Manifest = manifest,
                Budget = budget,
                PlayerSide = yours,
                PlayerSideAllowance = yourAllowance,
                EnemySideAllowance = theirAllowance,
                Map = map,
                MapIsStandIn = mapIsStandIn,
                Config = ReinforcementConfig.FromRules(Rules, Math.Min(budget, map != null ? map.MaxActiveUnits : budget))
            };

            // Each side's allowance is split among the parties on that side.
            plan.PlayerSideShares = SlotAllocator.SplitAmongParties(
                manifest, yours, yourAllowance, State.PlayerPartyId, 0.25);
            plan.EnemySideShares = SlotAllocator.SplitAmongParties(
                manifest, theirs, theirAllowance, null, 0.25);

            // The opening selection for each side, within its parties' shares.
            plan.SuggestedInitial = SlotAllocator.AutoSelectInitial(manifest, yours, yourAllowance, plan.PlayerSideShares);
            plan.EnemyInitial = SlotAllocator.AutoSelectInitial(manifest, theirs, theirAllowance, plan.EnemySideShares);
            State.Touch();
            return plan;
        }

        /// <summary>
        /// Checks the player's chosen opening combatants and returns an empty string when valid. An
        /// empty list is valid because its total of 0 is within any allowance.
        /// </summary>
        public string ValidateInitialSelection(BattlePlan plan, IList<int> playerChoice)
        {
            int total = 0;
            var seen = new HashSet<int>();
            foreach (int id in playerChoice)
            {
                Combatant c = plan.Manifest.Get(id);
                if (c == null || c.Side != plan.PlayerSide)
                {
                    return "Combatant " + id + " is not on your side.";
                }
                if (!seen.Add(id))
                {
                    return "Combatant " + id + " chosen twice.";
                }
                // Slots add up per combatant. With an allowance of 10, choosing combatants of 4, 4
                // and 3 slots gives 11 and is refused.
                total += c.Slots;
            }
            if (total > plan.PlayerSideAllowance)
            {
                return "Your side may deploy " + plan.PlayerSideAllowance + " slots initially; " + total + " selected.";
            }
            return "";
        }

        /// <summary>
        /// Drops the prepared manifest and returns to the decision. The attempt counter is not
        /// rolled back, so the next preparation gets a fresh id.
        /// </summary>
        public CommandResult CancelPreparation()
        {
            Encounter encounter = C.PendingPlayerEncounter;
            if (encounter == null || encounter.Phase != EncounterPhase.Preparing)
            {
                return CommandResult.Fail("No battle being set up.");
            }
            encounter.Phase = EncounterPhase.AwaitingDecision;
            encounter.Manifest = null;
            State.Touch();
            return CommandResult.Success();
        }

        /// <summary>The UI launches the field, then reports back:
        /// <code>SubmitBattleResult(result)</code>.</summary>
        public string BeginBattle()
        {
            // Only a prepared encounter can start. The player becomes InBattle, and the attempt id
            // is returned for the battle result to carry back.
            Encounter encounter = C.PendingPlayerEncounter;
            if (encounter == null || encounter.Phase != EncounterPhase.Preparing)
            {
                throw new InvalidOperationException("Prepare the battle first.");
            }
            encounter.Phase = EncounterPhase.InBattle;
            // The revision is taken at launch, after preparation has touched the state.
            encounter.ExpectedRevision = State.Revision;
            State.Player.Activity = PlayerActivity.InBattle;
            return encounter.CurrentAttemptId;
        }

        public CommitResult SubmitBattleResult(BattleResult result)
        {
            // Passes the result straight to OutcomeCommitter, which does all checking of attempt
            // id and revision.
            return OutcomeCommitter.Commit(C, result);
        }

        /// <summary>
        /// Sends a prepared or running battle back to the decision screen. In any other phase it
        /// does nothing.
        /// </summary>
        public void AbortBattle(string reason)
        {
            Encounter encounter = C.PendingPlayerEncounter;
            if (encounter == null || (encounter.Phase != EncounterPhase.InBattle && encounter.Phase != EncounterPhase.Preparing))
            {
                return;
            }

            // Ironman: starting the battle is what binds the player to it, so
            // pulling the field down under them does not set them free.
            if (C.Settings.Ironman && encounter.Phase == EncounterPhase.InBattle)
            {
                encounter.MustFight = true;
            }

            encounter.Phase = EncounterPhase.AwaitingDecision;
            encounter.Manifest = null;
            // Retire the attempt id so a late result for it no longer matches.
            encounter.CurrentAttemptId = encounter.Id + "#retired" + encounter.AttemptCounter;
            // The player goes back to InEncounter, which UpdatePlayerTimeStates leaves alone until
            // the encounter is settled.
            State.Player.Activity = PlayerActivity.InEncounter;
            State.AddLog(LogCategory.Battle,
                "Battle interrupted: " + reason + ". Back to the encounter.",
                encounter.Id);
            State.Touch();
        }

        /// <summary>Recovers any player-owned transient battle state.</summary>
        public bool RecoverPlayerEncounter(string reason)
        {
            // Tries each recovery in order and returns true once one applies. Preparation without
            // a running battle is simply cancelled, with no log entry.
            Encounter encounter = C.PendingPlayerEncounter;
            if (encounter != null && encounter.Phase == EncounterPhase.Preparing &&
                State.Player.Activity != PlayerActivity.InBattle)
            {
                CancelPreparation();
                return true;
            }
            // An encounter left in battle or preparation is aborted back to
            // the decision.
            if (encounter != null && (encounter.Phase == EncounterPhase.InBattle ||
                                      encounter.Phase == EncounterPhase.Preparing))
            {
                AbortBattle(reason);
                return true;
            }

            // A running tournament match is recognised by a non-empty attempt id on its run, and
            // is handled by the tournament code.
            if (State.Player.Activity == PlayerActivity.InBattle &&
                C.PlayerTournament != null && C.PlayerTournament.Run.AttemptId.Length > 0)
            {
                // A tournament round is not an encounter.
                C.AbortTournamentMatch(reason);
                return true;
            }
            // No encounter behind the "InBattle" state. Nothing to settle, just
            // free the player.
            if (State.Player.Activity == PlayerActivity.InBattle)
            {
                State.Player.Activity = PlayerActivity.Idle;
                State.Player.PendingEncounterId = "";
                State.AddLog(LogCategory.Battle, "Battle interrupted: " + reason + ".");
                UpdatePlayerTimeStates();
                State.Touch();
                return true;
            }
            // False means nothing needed recovering.
            return false;
        }

        // =================================================================
        //  Map selection
        // =================================================================

        public (BattleMapDef Map, bool UsedStandIn) SelectBattleMap(Encounter enc)
        {
            // A siege is always fought on the fortress map; without a supported
            // copy of it the assault cannot start.
            if (enc.Kind == EncounterKind.Siege)
            {
                // The fortress map must exist, be content version 2, not be flagged
                // GenericStandIn, list Siege among its kinds and list "00_simulation_day" in
                // TabsMapMatch. Anything else throws instead of falling back.
                var fortress = Content.BattleMaps.Get("map.bannerlord_siege_v1");
                if (fortress == null || fortress.ContentVersion != 2 || fortress.GenericStandIn
                    || !fortress.EncounterKinds.Contains(EncounterKind.Siege)
                    || !fortress.TabsMapMatch.Contains("00_simulation_day"))
                {
                    throw new InvalidOperationException(
                        "The siege fortress map is unavailable or unsupported. "
                        + "Restore the mod's battle-map content before assaulting.");
                }
                return (fortress, false);
            }
            // With a field site set, supported encounters are fought on the
            // open-field map, which must be present.
            if (C.FieldSiteOverride != null && FieldBattlefield.Supports(enc.Kind))
            {
                // The open-field map must be content version 1; any other version throws.
                BattleMapDef fieldMap = Content.BattleMaps.Get("map.bannerlord_field_v1");
                if (fieldMap == null || fieldMap.ContentVersion != 1)
                {
                    throw new InvalidOperationException(
                        "The open-field battlefield is unavailable or unsupported. "
                        + "Restore the mod's battle-map content.");
                }
                return (fieldMap, false);
            }
            // Maps are usable when they are not the open-field map at a version other than 1, and
            // when they have no prefab, there is no scene check, or the scene check accepts the
            // prefab.
            List<BattleMapDef> usable = Content.BattleMaps.Where(m =>
                (m.Id != "map.bannerlord_field_v1" || m.ContentVersion == 1) &&
                (string.IsNullOrEmpty(m.Prefab) || Campaign.BattleSceneAvailable == null || Campaign.BattleSceneAvailable(m.Prefab))).ToList();

            // When the engine can load a real map, draw only from those.
            var real = usable.Where(m => !m.GenericStandIn).ToList();
            // Maps flagged GenericStandIn are dropped only if some other map fits the encounter
            // kind or FieldBattle; otherwise they stay as fallbacks.
            if (real.Any(m => m.EncounterKinds.Contains(enc.Kind) ||
                              m.EncounterKinds.Contains(EncounterKind.FieldBattle)))
            {
                usable = real;
            }

            // Maps for the exact encounter kind come first; FieldBattle maps are used only when
            // none exist.
            List<BattleMapDef> candidates = usable.Where(m => m.EncounterKinds.Contains(enc.Kind)).ToList();
            if (candidates.Count == 0)
            {
                candidates = usable.Where(m => m.EncounterKinds.Contains(EncounterKind.FieldBattle)).ToList();
            }

            // Maps matching the encounter's biome are preferred. When none match, the whole
            // candidate list is used and the result is flagged below.
            List<BattleMapDef> terrain = candidates.Where(m => m.Biomes.Contains(enc.Biome)).ToList();
            List<BattleMapDef> pool = terrain.Count > 0 ? terrain : candidates;
            if (pool.Count == 0)
            {
                // No usable map at all: PrepareBattle copes with a null map by storing an empty
                // map id.
                return (null, true);
            }

            // The open-field map or the rest of the pool: a coin flip per
            // encounter, so a retry keeps its map.
            var field = pool.FirstOrDefault(m => m.Id == "map.bannerlord_field_v1");
            if (field != null && pool.Count > 1)
            {
                // The salted hash is even for half of the encounter ids, on average. Those get the
                // open-field map; the rest draw from the other maps.
                if (StableHash.Fnv1a64("field-pick|" + enc.Id) % 2 == 0)
                {
                    pool = new List<BattleMapDef> { field };
                }
                else
                {
                    pool = pool.Where(m => !ReferenceEquals(m, field)).ToList();
                }
            }

            // Terrain decides the pool; the encounter id decides the member.
            int index = (int)(StableHash.Fnv1a64(enc.Id) % (ulong)pool.Count);
            BattleMapDef chosen = pool[index];
            // UsedStandIn is true when no map matched the biome or the chosen map is itself
            // flagged GenericStandIn.
            bool standIn = terrain.Count == 0 || chosen.GenericStandIn;
            return (chosen, standIn);
        }
    }
}
