/*
 * Runs sieges of towns and castles. A siege moves from Marching to Preparing, then Ready, then
 * Assault or Ended. Player commands first run a chain of reason checks: each returns an empty
 * string when the action is allowed, or a player-facing message, and each check builds on the one
 * before it. UpdateSieges moves every live siege forward with the clock and ends any whose
 * besieger, owner or diplomacy no longer fits. DailySieges draws the besieged settlement's food
 * once a day and applies starvation losses. All siege data lives in the host campaign's
 * State.Sieges list, and ending a siege refreshes villager and workshop access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign;

// Sieges: orders, camps, daily upkeep and endings.
internal sealed class SiegesSystem
{
    /// <summary>
    /// The host campaign. This system keeps no state of its own and reaches all data and shared
    /// helpers through it.
    /// </summary>
    private readonly Campaign C;

    internal SiegesSystem(Campaign host)
    {
        C = host;
    }

    /// <summary>
    /// These forwarders read through the host on every access, so they always see the host's
    /// current content, grid, rules and state.
    /// </summary>
    private ContentDatabase Content => C.Content;
    private World.NavGrid Nav => C.Nav;
    private CampaignRules Rules => C.Rules;
    private CampaignState State => C.State;

    /// <summary>
    /// Finds the first non-ended siege led by the player party, Marching ones included. Returns
    /// null when the list is null or no siege matches.
    /// </summary>
    public SiegeState PlayerSiege => State.Sieges?.FirstOrDefault(s => s.Stage != SiegeStage.Ended && s.BesiegerPartyId == State.PlayerPartyId);

    /// <summary>
    /// Ended sieges are ignored. SiegeOrderReason refuses a second order on a settlement that
    /// already has a live siege, so at most one match is expected.
    /// </summary>
    public SiegeState SiegeForSettlement(string id) => State.Sieges?.FirstOrDefault(s => s.Stage != SiegeStage.Ended && s.SettlementId == id);
    /// <summary>
    /// A Marching siege does not count, because the besieger has not reached camp yet. Preparing,
    /// Ready and Assault sieges do count.
    /// </summary>
    public bool IsSettlementBesieged(Settlement settlement) => SiegeForSettlement(settlement?.Id) is { Stage: not SiegeStage.Marching };

    /// <summary>
    /// Repairs loaded state: it creates a missing list and gives works to sieges that have none.
    /// </summary>
    public void EnsureSiegeFields()
    {
        if (State.Sieges == null)
        {
            State.Sieges = [];
            State.Touch();
        }

        // Null entries are skipped, and so are Assault and Ended sieges.
        foreach (var siege in State.Sieges.Where(s =>
                     s != null
                     && s.Works == null
                     && s.Stage != SiegeStage.Assault
                     && s.Stage != SiegeStage.Ended))
        {
            // A siege without works gets them from the current wall level.
            siege.Works = SiegeWorksRules.Create(C.WallLevel(State.Settlements.Get(siege.SettlementId ?? "")));
            State.Touch();
        }
    }

    // Parties of the owner's faction sitting in the settlement count as its
    // defenders.
    public IEnumerable<Party> SiegeResidentDefenders(Settlement settlement) =>
        State.ActiveParties.Where(p => p.Kind != PartyKind.SiegeDefender
                                       && p.State == PartyState.InSettlement
                                       && p.CurrentSettlementId == settlement.Id
                                       && Vec2.Distance(p.Position, settlement.Position) <= 0.01
                                       && State.FactionOfParty(p) == State.FactionOf(State.Clans.Get(settlement.OwnerClanId)));

    /// <summary>
    /// Counts heads rather than power. Worked example: 40 militia, 60 healthy garrison troops, 2
    /// fit heroes and one resident party with 25 combatants give 127. A null settlement gives 0.
    /// </summary>
    public int SiegeDefenders(Settlement settlement)
    {
        if (settlement == null)
        {
            return 0;
        }

        // Militia below zero counts as zero. The sum is kept in a long so that large stacks can't
        // overflow before the clamp at the end.
        long count = (long)Math.Max(0, settlement.Militia)
                     + settlement.Garrison.TotalHealthy
                     + settlement.Garrison.Heroes.Count(id => State.Heroes.Get(id)?.CanFight == true);

        // Resident parties are added only when they match SiegeResidentDefenders: same faction as
        // the owner, inside the settlement and at its position.
        count += SiegeResidentDefenders(settlement).Sum(p => (long)C.PartyCombatants(p));

        var siege = SiegeForSettlement(settlement.Id);
        // During an assault, the defenders also include the parties spawned for the fight and the
        // healthy troops held back in the keep.
        if (siege is { Stage: SiegeStage.Assault })
        {
            // Any of these ids may be empty or may point to no party. Parties that can't be found
            // are skipped.
            foreach (var id in new[] { siege.GarrisonPartyId, siege.MilitiaPartyId, siege.KeepPartyId })
            {
                var party = State.Parties.Get(id);
                if (party != null)
                {
                    count += C.PartyCombatants(party);
                }
            }

            count += siege.KeepTroops?.TotalHealthy ?? 0;
        }

        // A sortie marked as a sally adds its party's combatants, whatever the siege's stage.
        if (siege is { Sortie: "sally" })
        {
            var sally = State.Parties.Get(siege.SortiePartyId);
            if (sally != null)
            {
                count += C.PartyCombatants(sally);
            }
        }

        // The count is clamped to int.MaxValue before the cast, so the int result is never
        // negative.
        return (int)Math.Min(int.MaxValue, count);
    }

    // Weighted average power of the settlement culture's defender line.
    internal double MilitiaPower(Settlement settlement)
    {
        // Worked example: weights 3 and 1 with unit powers 10 and 20 give (30 + 20) / 4 = 12.5.
        // When the total weight is zero, the culture's basic troop power is used instead.
        var line = DefenderTroops.Line(Content, settlement.CultureId);
        double totalWeight = line.Sum(w => w.Weight);
        return totalWeight > 0
            ? line.Sum(w => w.Weight * C.UnitPower(w.Unit)) / totalWeight
            : C.UnitPower(Content.Cultures.Get(settlement.CultureId)?.BasicTroop);
    }

    // Splits healthy and wounded militia across the culture's defender line.
    internal List<KeyValuePair<string, KeyValuePair<int, int>>> MilitiaTroops(Settlement settlement, int healthy, int wounded)
    {
        // An empty line is given one entry: the basic troop, or an empty id if the culture is
        // missing, with weight 1. This lets the split always have a target.
        var line = DefenderTroops.Line(Content, settlement.CultureId);
        if (line.Count == 0)
        {
            line.Add(new WeightedUnit { Unit = Content.Cultures.Get(settlement.CultureId)?.BasicTroop ?? "", Weight = 1 });
        }

        // Negative counts are split as zero. Each split is turned into a per-unit lookup by unit
        // id.
        var healthyByUnit = DefenderTroops.Split(line, Math.Max(0, healthy)).ToDictionary(e => e.Key, e => e.Value);
        var woundedByUnit = DefenderTroops.Split(line, Math.Max(0, wounded)).ToDictionary(e => e.Key, e => e.Value);
        // The result follows the line's order and leaves out units that received no troops. Each
        // entry pairs a unit id with its healthy and wounded counts.
        return [.. line.Select(u => u.Unit)
            .Where(id => healthyByUnit.ContainsKey(id) || woundedByUnit.ContainsKey(id))
            .Select(id => new KeyValuePair<string, KeyValuePair<int, int>>(
                id,
                new KeyValuePair<int, int>(healthyByUnit.TryGetValue(id, out var h) ? h : 0,
                    woundedByUnit.TryGetValue(id, out var w) ? w : 0)))];
    }

    // Combined strength of militia, garrison, garrison heroes and resident
    // parties.
    public double SiegeDefenderStrength(Settlement settlement)
    {
        // Sums power rather than heads. Unlike SiegeDefenders, it leaves out assault parties, keep
        // troops and sallies.
        if (settlement == null)
        {
            return 0;
        }

        // All militia are valued at the culture's weighted average power, because militia have no
        // individual stacks.
        double militia = Math.Max(0, settlement.Militia) * MilitiaPower(settlement);
        // Only healthy garrison troops add power. Every garrison hero id is passed to HeroPower,
        // whether fit or not.
        double garrison = settlement.Garrison.Stacks.Sum(s => s.Healthy * C.UnitPower(s.UnitId));
        double heroes = settlement.Garrison.Heroes.Sum(id => C.HeroPower(State.Heroes.Get(id)));
        return militia + garrison + heroes + SiegeResidentDefenders(settlement).Sum(p => C.PartyStrength(p));
    }

    /// <summary>
    /// Returns 0 when the besieger party is missing.
    /// </summary>
    public double SiegeBesiegerStrength(SiegeState siege)
    {
        var besieger = State.Parties.Get(siege?.BesiegerPartyId);
        if (besieger == null)
        {
            return 0;
        }

        // The besieger always counts. An allied party counts only if it is active, not reserved,
        // not in an encounter, past its disengage time and within JoinBattleRadius of the
        // besieger.
        return State.ActiveParties
            .Where(p => p.Kind != PartyKind.SiegeDefender
                        && p.State == PartyState.Active
                        && (p.Id == besieger.Id
                            || (State.AreAllied(p, besieger)
                                && !C.MilitaryPartyReserved(p.Id)
                                && string.IsNullOrEmpty(p.EncounterId)
                                && p.DisengagedUntilMinute <= State.Clock.Minute
                                && Vec2.Distance(p.Position, besieger.Position) <= Rules.JoinBattleRadius)))
            .Sum(C.PartyStrength);
    }

    // The besieging warband: the player's, or an AI lord's.
    internal string SiegePartyReason(Party party)
    {
        // The checks run in order and the first failure wins. The identity test rejects a Party
        // object that is not the one stored under its id.
        if (party == null
            || State.Parties.Get(party.Id) != party
            || party.Kind is not (PartyKind.Player or PartyKind.Lord))
        {
            return "Only a field warband can lay siege.";
        }

        if (party.State is not (PartyState.Active or PartyState.InSettlement)
            || C.MilitaryPartyReserved(party.Id) || !string.IsNullOrEmpty(party.EncounterId))
        {
            return "Deal with this warband's encounter first.";
        }

        var clan = State.Clans.Get(party.ClanId);
        var commander = State.Heroes.Get(party.LeaderHeroId);
        // The clan must be neither bandit nor eliminated. The commander must be fit, belong to
        // that clan and be present in the party.
        if (clan is not { IsBandit: false, IsEliminated: false } || commander is not { CanFight: true }
            || commander.ClanId != clan.Id || !Campaign.IsPresentPartyHero(party, commander))
        {
            return "The siege needs a fit clan commander.";
        }

        // The player party counts only when it is led by the player hero on behalf of the player
        // clan.
        if (party.Id == State.PlayerPartyId
            && (State.PlayerHeroId != commander.Id || State.PlayerClanId != clan.Id))
        {
            return "You have to lead your own warband.";
        }

        if (party.ClanId == State.PlayerClanId && State.ClanService.Kind == ClanServiceKind.Mercenary)
        {
            return "A mercenary doesn't get to keep what it captures.";
        }

        // Worked example: a warband with 4 combatants is refused, one with 5 passes.
        if (C.PartyCombatants(party) < 5)
        {
            return "Bring at least 5 fit fighters.";
        }

        return "";
    }

    public string SiegeOrderReason(Party party, Settlement settlement)
    {
        string blocked = SiegePartyReason(party);
        if (blocked.Length > 0)
        {
            return blocked;
        }

        // The target checks come after the party checks. An object that is not the stored instance
        // is rejected, just as with the party.
        if (settlement == null || State.Settlements.Get(settlement.Id) != settlement
            || settlement.Type is not (SettlementType.Town or SettlementType.Castle))
        {
            return "Only towns and castles can be besieged.";
        }

        var owner = State.Clans.Get(settlement.OwnerClanId);
        if (owner is not { IsEliminated: false, IsBandit: false }
            || !State.AreHostile(State.Clans.Get(party.ClanId), owner))
        {
            return "You have to be at war with the owner.";
        }

        // Any live siege blocks a new order, even one still Marching under another party.
        if (SiegeForSettlement(settlement.Id) != null)
        {
            return "Someone's already ordered to besiege it.";
        }

        // The militia needs the culture's basic troop.
        if (Content.Cultures.Get(settlement.CultureId) == null
            || C.UnitDef(Content.Cultures.Get(settlement.CultureId).BasicTroop) == null)
        {
            return "The settlement's militia blueprint is unavailable.";
        }

        if (SiegeResidentDefenders(settlement).Any(p => C.MilitaryPartyReserved(p.Id) || !string.IsNullOrEmpty(p.EncounterId)))
        {
            return "The defenders are already fighting someone.";
        }

        // Reachability is tested last, with the same 0.01 tolerance used elsewhere to mean being
        // at the settlement.
        return Nav.Reaches(party.Position, settlement.Position, 0.01)
            ? ""
            : "You can't get there.";
    }

    public string SiegeReason(string settlementId)
    {
        string cargo = C.CargoCommandReason();
        // The cargo check comes first. The order is always checked for the player party.
        return cargo.Length > 0 ? cargo : SiegeOrderReason(State.PlayerParty, State.Settlements.Get(settlementId));
    }

    public CommandResult BesiegeSettlement(string settlementId)
    {
        // Validates with the cargo check added. OrderSiege then checks the order conditions again.
        string blocked = SiegeReason(settlementId);
        if (blocked.Length > 0)
        {
            return CommandResult.Fail(blocked);
        }

        // Require is reached only after SiegeReason has found the settlement.
        var result = OrderSiege(State.PlayerParty, State.Settlements.Require(settlementId));
        if (result.Ok)
        {
            // Stop waiting and let time run for the march.
            State.Player.WaitUntilMinute = 0;
            C.UpdatePlayerTimeStates();
            C.ResumeIfPaused();
        }

        return result;
    }

    /// <summary>
    /// Any party may be ordered here without the cargo check, so this is the entry point for sieges
    /// led by AI lords.
    /// </summary>
    public CommandResult OrderSiege(Party party, Settlement settlement)
    {
        string blocked = SiegeOrderReason(party, settlement);
        if (blocked.Length > 0)
        {
            return CommandResult.Fail(blocked);
        }

        // The move order is set before any siege record exists. If it fails, nothing is added.
        if (!C.SetMoveOrder(party, OrderKind.Besiege, settlement.Position, settlement.Id, "siege"))
        {
            return CommandResult.Fail("No route to the settlement.");
        }

        // StartedMinute here is the order time. UpdateSieges overwrites it when the besieger
        // reaches camp, so the one-day surrender wait counts from the camp.
        var siege = new SiegeState
        {
            Id = State.Ids.Allocate("siege"),
            SettlementId = settlement.Id,
            BesiegerPartyId = party.Id,
            OwnerClanId = settlement.OwnerClanId,
            StartedMinute = State.Clock.Minute,
            LastProcessedMinute = State.Clock.Minute,
            LastSupplyDay = State.Clock.Day,
            Stage = SiegeStage.Marching,
            Works = SiegeWorksRules.Create(C.WallLevel(settlement))
        };
        State.Sieges.Add(siege);
        // Pruning right after adding keeps the history of ended sieges bounded, while live sieges
        // stay in the list.
        PruneSieges();
        State.AddLog(LogCategory.Battle, $"{party.Name} marched to besiege {settlement.Name}.", settlement.Id, party.Id);
        State.Touch();
        return CommandResult.Success($"Marching to besiege {settlement.Name}.");
    }

    // Checks that the besieger holds its camp; with ready, also that the camp
    // is prepared.
    internal string SiegeCampReason(SiegeState siege, bool ready)
    {
        if (siege == null || siege.Stage == SiegeStage.Ended)
        {
            return "There is no active siege.";
        }

        string blocked = SiegePartyReason(State.Parties.Get(siege.BesiegerPartyId));
        if (blocked.Length > 0)
        {
            return blocked;
        }

        // Require is reached only after SiegePartyReason has found this party under its id.
        var besieger = State.Parties.Require(siege.BesiegerPartyId);
        var settlement = State.Settlements.Get(siege.SettlementId);
        // OwnerClanId is recorded when the siege is ordered. A change of owner or an end of
        // hostility ends the siege's legitimacy.
        if (settlement == null || settlement.OwnerClanId != siege.OwnerClanId
            || !State.AreHostile(State.Clans.Get(besieger.ClanId), State.Clans.Get(settlement.OwnerClanId)))
        {
            return "The owner or the diplomacy changed.";
        }

        if (siege.Stage == SiegeStage.Assault)
        {
            return "Resolve the assault first.";
        }

        if (!string.IsNullOrEmpty(siege.SortieEncounterId))
        {
            return "Deal with the fighting outside the walls first.";
        }

        // The besieger must be out in the field, not inside a settlement. It must still be ordered
        // to besiege this settlement and stand within 0.01 of it.
        if (besieger.State != PartyState.Active
            || besieger.Order.Kind != OrderKind.Besiege || besieger.Order.TargetId != settlement.Id
            || Vec2.Distance(besieger.Position, settlement.Position) > 0.01)
        {
            return "Reach the siege camp first.";
        }

        // With ready set, the siege must be Ready and have at least 360 minutes of preparation,
        // which is six hours.
        if (ready && (siege.Stage != SiegeStage.Ready || siege.PreparationMinutes < 360d))
        {
            return "Make camp first: six hours.";
        }

        if (SiegeResidentDefenders(settlement).Any(p => C.MilitaryPartyReserved(p.Id) || !string.IsNullOrEmpty(p.EncounterId)))
        {
            return "Wait for the defenders' fight to finish.";
        }

        return "";
    }

    public string SiegeAssaultReason()
    {
        string cargo = C.CargoCommandReason();
        // PlayerSiege may be null. SiegeCampReason reports that as no active siege.
        return cargo.Length > 0 ? cargo : SiegeCampReason(PlayerSiege, ready: true);
    }

    // The chosen policy rides on the siege; a refused order puts the last one
    // back.
    public CommandResult AssaultSettlement(SiegeCapturePolicy policy)
    {
        string blocked = SiegeAssaultReason();
        // An undefined policy value replaces any earlier message, so it is always reported.
        if (!Enum.IsDefined(typeof(SiegeCapturePolicy), policy))
        {
            blocked = "Unknown occupation policy.";
        }

        if (blocked.Length > 0)
        {
            return CommandResult.Fail(blocked);
        }

        // PlayerSiege cannot be null here, because the camp check passed on it.
        var siege = PlayerSiege;
        var wanted = siege.CapturePolicy;
        // The policy is stored on the siege before the assault begins, so the assault sees the
        // chosen one.
        siege.CapturePolicy = policy;
        var result = C.BeginSiegeAssault(siege);
        if (!result.Ok)
        {
            siege.CapturePolicy = wanted;
        }

        return result;
    }
    internal string SurrenderCampReason(SiegeState siege)
    {
        // The camp must be ready before surrender can be demanded.
        string camp = SiegeCampReason(siege, ready: true);
        if (camp.Length > 0)
        {
            return camp;
        }

        var settlement = State.Settlements.Require(siege.SettlementId);
        // A settlement with no defenders gives up at once, without the other conditions.
        if (SiegeDefenders(settlement) == 0)
        {
            return "";
        }

        // Surrender needs three things. First, at least 1440 minutes (one day) must have passed
        // since camp was set. Second, food must be at or below 1e-6. Third, besieger strength must
        // be at least twice defender strength. Worked example: defenders at 300 need besiegers at
        // 600 or more.
        if (State.Clock.Minute - siege.StartedMinute < 1440L
            || C.SettlementFood(settlement) > 1e-6 || SiegeBesiegerStrength(siege) < 2d * SiegeDefenderStrength(settlement))
        {
            return "They refuse. Hold the camp a day, starve them out and bring twice their strength.";
        }

        return "";
    }

    public string SiegeSurrenderReason()
    {
        string cargo = C.CargoCommandReason();
        return cargo.Length > 0 ? cargo : SurrenderCampReason(PlayerSiege);
    }

    // A refused demand puts the previous policy back.
    public CommandResult DemandSiegeSurrender(SiegeCapturePolicy policy)
    {
        string blocked = SiegeSurrenderReason();
        if (!Enum.IsDefined(typeof(SiegeCapturePolicy), policy))
        {
            blocked = "Unknown occupation policy.";
        }

        if (blocked.Length > 0)
        {
            return CommandResult.Fail(blocked);
        }

        var siege = PlayerSiege;
        // Follows the same pattern as AssaultSettlement: store the policy, try the surrender, and
        // put the old policy back if it fails.
        var wanted = siege.CapturePolicy;
        siege.CapturePolicy = policy;
        var result = C.SurrenderSiegeDefenders(siege);
        if (!result.Ok)
        {
            siege.CapturePolicy = wanted;
        }

        return result;
    }

    // No assault, so the settlement keeps its owner.
    public CommandResult AbandonSiege()
    {
        string cargo = C.CargoCommandReason();
        if (cargo.Length > 0)
        {
            return CommandResult.Fail(cargo);
        }

        // A Marching siege can also be abandoned.
        var siege = PlayerSiege;
        if (siege == null)
        {
            return CommandResult.Fail("There is no active siege.");
        }

        // An assault, a reserved besieger or a pending fight outside the walls must be settled
        // before withdrawing.
        if (siege.Stage == SiegeStage.Assault || C.MilitaryPartyReserved(siege.BesiegerPartyId) || !string.IsNullOrEmpty(siege.SortieEncounterId))
        {
            return CommandResult.Fail("Deal with the encounter first.");
        }

        // EndSiege also clears the besieger's siege order, so the warband stops marching or
        // camping.
        EndSiege(siege, "The besiegers withdrew.");
        return CommandResult.Success("Siege lifted. The owner keeps the place.");
    }

    // Ends every siege the party runs, except one in its assault.
    public void EndPartySiege(Party party, string reason)
    {
        // The matching sieges are collected first, then each is ended. EndSiege may still decline
        // one that has a fight outside the walls.
        foreach (var siege in State.Sieges.Where(s => s.BesiegerPartyId == party.Id
                                                      && s.Stage != SiegeStage.Ended
                                                      && s.Stage != SiegeStage.Assault).ToList())
        {
            EndSiege(siege, reason);
        }
    }

    public void EndSiege(SiegeState siege, string reason)
    {
        // Calling this on a null or already ended siege does nothing, so repeated calls are
        // harmless.
        if (siege == null || siege.Stage == SiegeStage.Ended)
        {
            return;
        }

        // An assault with defenders still in the field is decided by its fight.
        if (siege.Stage == SiegeStage.Assault
            && (!string.IsNullOrEmpty(siege.GarrisonPartyId)
                || !string.IsNullOrEmpty(siege.MilitiaPartyId)
                || !string.IsNullOrEmpty(siege.KeepPartyId)
                || siege.KeepPending))
        {
            return;
        }

        // A fight outside the walls resolves the siege through that fight.
        if (!string.IsNullOrEmpty(siege.SortieEncounterId))
        {
            return;
        }

        // Ending time, processing time and reason are recorded together, so PruneSieges can order
        // ended sieges by EndedMinute.
        siege.Stage = SiegeStage.Ended;
        siege.EndedMinute = State.Clock.Minute;
        siege.LastProcessedMinute = State.Clock.Minute;
        siege.Result = reason;
        var besieger = State.Parties.Get(siege.BesiegerPartyId);
        // The order is cleared only if it still targets this settlement, so a newer order given
        // meanwhile is kept.
        if (besieger != null && besieger.Order.Kind == OrderKind.Besiege && besieger.Order.TargetId == siege.SettlementId)
        {
            besieger.Order = new MovementOrder();
        }

        if (besieger != null)
        {
            // Setting the next think time to now lets the besieger choose a new action on its next
            // update.
            besieger.NextThinkMinute = State.Clock.Minute;
        }

        // Refreshing access here lets workshops suspended by this siege resume.
        RefreshSiegeAccess();
        State.AddLog(LogCategory.Battle,
            $"Siege of {State.Settlements.Get(siege.SettlementId)?.Name ?? siege.SettlementId}: {reason}",
            siege.SettlementId, siege.BesiegerPartyId);
        C.UpdatePlayerTimeStates();
        if (siege.BesiegerPartyId == State.PlayerPartyId)
        {
            // Only the player's own sieges raise the ended event. All sieges are logged.
            C.Raise(CampaignEventKind.SiegeEnded, reason, false, siege.SettlementId);
        }

        State.Touch();
    }

    internal void PruneSieges()
    {
        // Keeps the 24 most recently ended sieges, breaking ties on EndedMinute by Id. Live sieges
        // are never removed. The list is copied before removal, so removing doesn't disturb the
        // query.
        foreach (var ended in State.Sieges.Where(s => s.Stage == SiegeStage.Ended)
                     .OrderByDescending(s => s.EndedMinute).ThenBy(s => s.Id).Skip(24).ToList())
        {
            State.Sieges.Remove(ended);
        }
    }

    public void UpdateSieges(bool advanceProgress = true)
    {
        // Sieges in Assault are left to their fight, and ended ones are skipped.
        foreach (var siege in State.Sieges.Where(s => s.Stage != SiegeStage.Ended
                                                      && s.Stage != SiegeStage.Assault).ToList())
        {
            // A siege with an open fight outside the walls is frozen until that fight resolves.
            if (!string.IsNullOrEmpty(siege.SortieEncounterId))
            {
                continue;
            }

            var besieger = State.Parties.Get(siege.BesiegerPartyId);
            var settlement = State.Settlements.Get(siege.SettlementId);
            // A siege ends when the besieger is gone or unfit, the owner has changed, hostility
            // has ended, or the besieger's order no longer targets this settlement.
            if (besieger == null || SiegePartyReason(besieger).Length > 0 || settlement == null
                || settlement.OwnerClanId != siege.OwnerClanId
                || !State.AreHostile(State.Clans.Get(besieger.ClanId), State.Clans.Get(settlement.OwnerClanId))
                || besieger.Order.Kind != OrderKind.Besiege || besieger.Order.TargetId != settlement.Id)
            {
                EndSiege(siege, "The siege couldn't go on.");
                continue;
            }

            // With advanceProgress off, only the validity checks above run. No time is consumed.
            if (!advanceProgress)
            {
                continue;
            }

            // Once camp is set, moving more than 0.01 away from the settlement ends the siege.
            if (siege.Stage != SiegeStage.Marching && Vec2.Distance(besieger.Position, settlement.Position) > 0.01)
            {
                EndSiege(siege, "The besiegers left their camp.");
                continue;
            }

            // Elapsed time is clamped at zero in case the clock is behind the last processed
            // minute.
            long elapsed = Math.Max(0, State.Clock.Minute - siege.LastProcessedMinute);
            // Marching sieges are never skipped here, so arrival is detected even when the clock
            // has not moved.
            if (elapsed == 0 && siege.Stage != SiegeStage.Marching)
            {
                continue;
            }

            // LastProcessedMinute is updated before any stage logic, so each minute is counted
            // once.
            siege.LastProcessedMinute = State.Clock.Minute;
            if (siege.Stage == SiegeStage.Marching)
            {
                if (Vec2.Distance(besieger.Position, settlement.Position) > 0.01)
                {
                    continue;
                }

                siege.Stage = SiegeStage.Preparing;
                siege.StartedMinute = State.Clock.Minute;
                siege.LastSupplyDay = State.Clock.Day;
                // The path is cleared so the besieger stays at the camp.
                besieger.Order.Path.Clear();
                besieger.Order.PathIndex = 0;
                State.AddLog(LogCategory.Battle, $"{besieger.Name} established a siege camp at {settlement.Name}.", settlement.Id, besieger.Id);
                // The warning reaches the player when they are the besieger or when the settlement
                // belongs to the player's faction.
                if (besieger.Id == State.PlayerPartyId || State.FactionOf(State.PlayerClan) == State.FactionOf(State.Clans.Get(settlement.OwnerClanId)))
                {
                    C.Raise(CampaignEventKind.Warning, $"{settlement.Name} is under siege.", true, settlement.Id, besieger.Id);
                }

                State.Touch();
                continue;
            }

            double worksTime = elapsed;
            if (siege.Stage == SiegeStage.Preparing)
            {
                // Time past the six-hour preparation flows into the works. Worked example: with
                // 300 minutes prepared and 100 elapsed, works get 100 - 60 = 40 and preparation
                // caps at 360. With 30 elapsed, works get 0 and preparation reaches 330.
                worksTime = Math.Max(0, elapsed - (360d - siege.PreparationMinutes));
                siege.PreparationMinutes = Math.Min(360d, siege.PreparationMinutes + elapsed);
                if (siege.PreparationMinutes >= 360d)
                {
                    siege.Stage = SiegeStage.Ready;
                    if (besieger.Id == State.PlayerPartyId)
                    {
                        C.Raise(CampaignEventKind.Info, $"Siege camp ready at {settlement.Name}.", true, settlement.Id);
                    }
                }
            }

            // A siege that became Ready in this same pass also advances its works by the leftover
            // time.
            if (siege.Stage == SiegeStage.Ready)
            {
                C.AdvanceSiegeWorks(siege, worksTime);
            }

            State.Touch();
        }

        // Access is refreshed after the loop, so workshops follow this pass's stage changes.
        RefreshSiegeAccess();
    }

    // Villagers follow their home's owner; workshops are suspended while their
    // settlement is besieged.
    internal void RefreshSiegeAccess()
    {
        bool changed = false;
        // A villager whose village home now belongs to another existing clan switches to that
        // clan. Villagers that are reserved or in an encounter are skipped.
        foreach (var villager in State.ActiveParties.Where(p => p.Kind == PartyKind.Villager))
        {
            var home = State.Settlements.Get(villager.HomeSettlementId);
            if (home is not { Type: SettlementType.Village } || home.OwnerClanId == villager.ClanId
                || !State.Clans.Contains(home.OwnerClanId) || C.MilitaryPartyReserved(villager.Id)
                || !string.IsNullOrEmpty(villager.EncounterId))
            {
                continue;
            }

            villager.ClanId = home.OwnerClanId;
            villager.NextThinkMinute = State.Clock.Minute;
            changed = true;
        }

        foreach (var workshop in State.Workshops)
        {
            var settlement = State.Settlements.Get(workshop.SettlementId);
            if (settlement == null)
            {
                continue;
            }

            // Workshops are suspended only once the besieger has reached camp, not while it is
            // still Marching.
            if (IsSettlementBesieged(settlement))
            {
                if (workshop.Status != "Suspended")
                {
                    workshop.Status = "Suspended";
                    changed = true;
                }
            }
            else if (workshop.Status == "Suspended" && settlement.OwnerClanId == workshop.SettlementOwnerClanId
                     && State.Clans.Contains(workshop.OwnerClanId) && State.Clans.Contains(settlement.OwnerClanId)
                     && WorkshopTypes.Get(workshop.TypeId) != null
                     && !State.AreHostile(State.Clans.Get(workshop.OwnerClanId), State.Clans.Get(settlement.OwnerClanId)))
            {
                // A resumed workshop is set Ready if enabled and Paused otherwise.
                workshop.Status = workshop.Enabled ? "Ready" : "Paused";
                changed = true;
            }
        }

        if (changed)
        {
            State.Touch();
        }
    }

    // Each day the besieged settlement eats from its stores; once they run out
    // the garrison, militia and security suffer.
    public void DailySieges()
    {
        // Only Preparing and Ready sieges draw supplies. The list is copied so the loop doesn't
        // disturb the query.
        foreach (var siege in State.Sieges.Where(s => s.Stage == SiegeStage.Preparing || s.Stage == SiegeStage.Ready).ToList())
        {
            // LastSupplyDay limits each siege to one draw per day. Since it is set on the day camp
            // is made, the first draw comes the following day. Sieges with an open fight outside
            // the walls or a broken camp are skipped.
            if (siege.LastSupplyDay >= State.Clock.Day || !string.IsNullOrEmpty(siege.SortieEncounterId) || SiegeCampReason(siege, ready: false).Length > 0)
            {
                continue;
            }

            // The day is marked as used before the settlement lookup, so a missing settlement
            // still uses up that day.
            siege.LastSupplyDay = State.Clock.Day;
            var settlement = State.Settlements.Get(siege.SettlementId);
            if (settlement == null)
            {
                continue;
            }

            C.TakeSettlementFood(settlement, C.SettlementFoodNeed(settlement));
            // Worked example of starvation: a stack of 25 healthy troops has 2 wounded (25 / 10),
            // and a stack of 5 still loses 1. Militia of 9 drops to 8, and militia of 0 stays at
            // 0. Security falls by 2, but not below 0.
            if (C.SettlementFood(settlement) <= 1e-6)
            {
                siege.StarvationDays++;
                foreach (var stack in settlement.Garrison.Stacks.ToList())
                {
                    if (stack.Healthy > 0)
                    {
                        settlement.Garrison.Wound(stack.UnitId, Math.Max(1, stack.Healthy / 10));
                    }
                }

                settlement.Militia = Math.Max(0, settlement.Militia - Math.Max(1, settlement.Militia / 10));
                settlement.Security = Math.Max(0d, settlement.Security - 2d);
            }

            State.Touch();
        }

        // AI sallies are checked once per daily call, whether or not any siege drew supplies.
        C.SiegeSortiesSystem.DailyAiSallies();
    }
}
