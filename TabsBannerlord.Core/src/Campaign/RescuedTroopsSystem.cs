/*
 * Decides whether the player may take on or turn away the troops freed in the latest battle, and
 * applies that choice to the battle report and the player's party. Every action first runs
 * RescuedTroopActionReason. It checks that the report is the current, unseen, committed one, that
 * the battle was a win fit for a rescue, and that the party is still on the spot in the same clock
 * minute. Recruiting adds checks on the unit, party room and int overflow. Reason methods return
 * an empty string when the action is allowed and a message for the player otherwise, and the
 * command methods change state only after getting that empty string.
 */
namespace TabsBannerlord.Core.Campaign;

using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Diagnostics;
using TabsBannerlord.Core.State;

internal sealed class RescuedTroopsSystem
{
    private readonly Campaign C;
    internal RescuedTroopsSystem(Campaign host) { C = host; }
    private CampaignState State => C.State;

    /// <summary>
    /// The checks run in a fixed order, so the first failing condition decides the message: offer
    /// freshness, battle outcome, record integrity, whether the player is free and with the
    /// warband, encounter state, time and place, then the request itself. The offer lapses once the
    /// clock minute changes or the party moves more than 0.01 from the rescue position.
    /// </summary>
    internal string RescuedTroopActionReason(string encounterId, string unitId, int count)
    {
        var b = State.Player.LastReport;
        if (b == null || State.Player.LastReportSeen
            || string.IsNullOrEmpty(encounterId)
            || b.EncounterId != encounterId
            || !State.CommittedEncounters.Contains(encounterId)) return "That offer's gone.";
        if (!b.PlayerWon || b.PlayerCaptured || b.EndKind != BattleEndKind.Victory
            && b.EndKind != BattleEndKind.Surrender) return "This battle has no rescue offer.";
        if (RescueValidation.Check(State).Count > 0) return "This battle has invalid rescue records.";
        var busy = C.RequireFree();
        if (!busy.Ok) return busy.Message;
        var party = State.PlayerParty;
        var hero = State.PlayerHero;
        if (party.State != PartyState.Active || party.ClanId != State.PlayerClanId || State.PlayerClan == null
            || hero == null || hero.State != HeroState.Active || !Campaign.IsPresentPartyHero(party, hero)
            || party.Troops.Heroes.Count(id => id == hero.Id) != 1)
            return "You have to be with your warband to decide.";
        if (!string.IsNullOrEmpty(State.Player.PendingEncounterId) || !string.IsNullOrEmpty(party.EncounterId) || C.MilitaryPartyReserved(party.Id))
            return "Deal with the encounter first.";
        if (b.RescueMinute != State.Clock.Minute || !RescueFinitePosition(b.RescuePosition) || !RescueFinitePosition(party.Position)
            || Vec2.Distance(b.RescuePosition, party.Position) > 0.01)
            return "The rescued troops have moved on.";
        if (count <= 0) return "Pick at least one.";
        if (string.IsNullOrEmpty(unitId) || C.UnitDef(unitId) == null) return "Unknown rescued troop type.";
        var problem = RescueRosterReason(b.RescuedTroops, true);
        if (problem.Length > 0) return problem;
        // Each action moves count out of the stacks and into exactly one tally, so this combined
        // sum never grows and later tally increments stay inside int.
        var total = b.RescuedTroops.Stacks.Sum(s => (long)s.Healthy + s.Wounded);
        if (b.RescuedRecruited < 0 || b.RescuedReleased < 0 || total + b.RescuedRecruited + b.RescuedReleased > int.MaxValue)
            return "The rescue offer has invalid totals.";
        var source = b.RescuedTroops.Find(unitId);
        return source != null && source.Total >= count ? "" : "Not that many of that type left.";
    }

    internal static bool RescueFinitePosition(Vec2 position) => !double.IsNaN(position.X) && !double.IsInfinity(position.X)
        && !double.IsNaN(position.Y) && !double.IsInfinity(position.Y);

    /// <summary>
    /// With rescued set, any hero makes the roster invalid; the player's own roster is checked with
    /// rescued false, so its heroes pass. Each stack must name a known unit not seen before, hold
    /// at least one troop, have no negative count or XP, and carry a PrisonerRecruitment of exactly
    /// zero.
    /// </summary>
    internal string RescueRosterReason(TroopRoster roster, bool rescued)
    {
        if (roster?.Stacks == null || roster.Heroes == null || rescued && roster.Heroes.Count != 0)
            return "Invalid rescued troop roster.";
        var seen = new HashSet<string>(StringComparer.Ordinal);
        long total = 0;
        foreach (var stack in roster.Stacks)
        {
            // A mixed roster must fail before any stack mutation.
            if (stack == null || string.IsNullOrEmpty(stack.UnitId) || C.UnitDef(stack.UnitId) == null
                || !seen.Add(stack.UnitId) || stack.Healthy < 0 || stack.Wounded < 0 || stack.Xp < 0
                || (long)stack.Healthy + stack.Wounded <= 0 || double.IsNaN(stack.PrisonerRecruitment)
                || double.IsInfinity(stack.PrisonerRecruitment) || stack.PrisonerRecruitment != 0)
                return "The troop roster has invalid counts or training records.";
            total += (long)stack.Healthy + stack.Wounded;
            if (total > int.MaxValue) return "The troop roster exceeds its supported capacity.";
        }
        return "";
    }

    public string RescuedTroopRecruitmentReason(string encounterId, string unitId, int count)
    {
        var reason = RescuedTroopActionReason(encounterId, unitId, count);
        if (reason.Length > 0) return reason;
        var def = C.UnitDef(unitId)!;
        if (def.Rarity == UnitRarity.Unique || def.Access == null
            || !def.Access.Any(a => a == AccessKind.VillageRecruit || a == AccessKind.TownRecruit
            || a == AccessKind.Upgrade || a == AccessKind.Mercenary || a == AccessKind.Bandit))
            return "These troops can't join an ordinary warband.";
        var party = State.PlayerParty;
        reason = RescueRosterReason(party.Troops, false);
        if (reason.Length > 0) return reason;
        // The sum is taken in long so a huge count cannot wrap before it is compared with the
        // limit.
        if (party.Troops.TotalTroops + (long)count > C.PartySizeLimit(party)) return "Not enough room in your party.";
        var source = State.Player.LastReport!.RescuedTroops.Find(unitId);
        var xp = RescuedTroopXp(source!, count);
        var existing = party.Troops.Find(unitId);
        // Keep the resulting player stack inside the same int envelope as every
        // other troop operation.
        return (long)(existing?.Xp ?? 0) + xp <= int.MaxValue
            && (long)(existing?.Total ?? 0) + count <= int.MaxValue
            ? "" : "Your troop stack cannot hold that much training or manpower.";
    }

    /// <summary>
    /// Moves the complement of the rounded XP share that the remaining troops would keep, so taking
    /// a whole stack moves all of its XP. For Xp 100 and Total 3, recruiting 1 keeps round(66.67) =
    /// 67 and moves 33. Callers have already ensured 0 &lt; count ≤ Total, so the division is never
    /// by zero.
    /// </summary>
    internal static int RescuedTroopXp(TroopStack source, int count)
        => source.Xp - (int)Math.Round((double)source.Xp * (source.Total - count) / source.Total);

    public CommandResult RecruitRescuedTroops(string encounterId, string unitId, int count)
    {
        var reason = RescuedTroopRecruitmentReason(encounterId, unitId, count);
        if (reason.Length > 0) return CommandResult.Fail(reason);
        var report = State.Player.LastReport!;
        var source = report.RescuedTroops.Find(unitId)!;
        // Healthy troops go first and only the shortfall comes from the wounded: with 2 healthy
        // and 3 wounded, recruiting 4 moves 2 healthy and 2 wounded. The split and the XP are both
        // taken from the source before Remove runs.
        var healthy = Math.Min(count, source.Healthy);
        int wounded = count - healthy;
        // Move the rounded fraction of the source stack's XP.
        int xp = RescuedTroopXp(source, count);
        report.RescuedTroops.Remove(unitId, count, false);
        State.PlayerParty.Troops.Add(unitId, healthy, wounded, xp);
        report.RescuedRecruited += count;
        State.Touch();
        return CommandResult.Success($"{count} rescued {C.UnitDef(unitId)!.Name} joined your warband.");
    }

    public string RescuedTroopReleaseReason(string encounterId, string unitId, int count)
        => RescuedTroopActionReason(encounterId, unitId, count);

    /// <summary>
    /// Release uses only the shared action checks, with no unit, room or overflow checks; the
    /// troops leave the offer and are counted in RescuedReleased alone.
    /// </summary>
    public CommandResult ReleaseRescuedTroops(string encounterId, string unitId, int count)
    {
        var reason = RescuedTroopReleaseReason(encounterId, unitId, count);
        if (reason.Length > 0) return CommandResult.Fail(reason);
        var report = State.Player.LastReport!;
        report.RescuedTroops.Remove(unitId, count, false);
        report.RescuedReleased += count;
        State.Touch();
        return CommandResult.Success($"Released {count} rescued {C.UnitDef(unitId)!.Name}.");
    }
}
