/*
 * Runs the player clan's single army. It checks form, add, release and disband commands, attaches
 * companion warbands as members while saving their earlier directive, puts that directive back
 * when they leave, and drops members that can no longer stay. All of it reads and writes the
 * shared State.ClanArmy record reached through the host campaign. Each public command calls
 * ClanArmyActionReason first and changes state only when it returns an empty string.
 * EnsureClanArmyFields has to have created the record and its member list before any command can
 * pass, because a missing record or list is reported as unavailable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign;

internal sealed class ClanArmySystem
{
    /// <summary>
    /// Host campaign passed to the constructor; state, navigation and the kingdom-army and
    /// military-party helpers are all reached through it.
    /// </summary>
    private readonly Campaign C;

    internal ClanArmySystem(Campaign host)
    {
        C = host;
    }

    private World.NavGrid Nav => C.Nav;
    private State.CampaignState State => C.State;

    /// <summary>
    /// Creates the record if it is missing. It creates the member list only while the army is
    /// inactive, so an active army with a null list keeps it null. It replaces the -1 day sentinel
    /// with today's day, and touches state only when something changed.
    /// </summary>
    public void EnsureClanArmyFields()
    {
        bool changed = false;
        if (State.ClanArmy == null)
        {
            State.ClanArmy = new State.ClanArmyState();
            changed = true;
        }
        var army = State.ClanArmy;
        if (!army.Active && army.Members == null)
        {
            army.Members = new List<State.ClanArmyMember>();
            changed = true;
        }
        if (army.LastDailyDay == -1)
        {
            army.LastDailyDay = State.Clock.Day;
            changed = true;
        }
        if (changed)
            State.Touch();
    }

    /// <summary>
    /// True for the leader or any member, but only while the army is active; a null or empty id
    /// never matches.
    /// </summary>
    public bool ClanArmyContains(string partyId)
    {
        var army = State.ClanArmy;
        return !string.IsNullOrEmpty(partyId) && army != null && army.Active
               && (army.LeaderPartyId == partyId
                   || (army.Members ?? new List<State.ClanArmyMember>())
                       .Any(member => member.PartyId == partyId));
    }

    /// <summary>
    /// Yields lazily, so state changes made during enumeration are seen by later steps. The leader
    /// comes first if live, then members other than the leader, one per party id, in ordinal order.
    /// For example, leader L with members B, A, B yields L, A, B, each only if it passes its
    /// availability check.
    /// </summary>
    public IEnumerable<State.Party> ClanArmyParties()
    {
        var army = State.ClanArmy;
        if (army?.Active != true) yield break;
        var leader = State.Parties.Get(army.LeaderPartyId);
        if (ClanArmyLiveParty(leader, army.OwnerClanId))
            yield return leader;
        foreach (var item in (army.Members ?? new List<State.ClanArmyMember>())
                 .Where(m => m.PartyId != army.LeaderPartyId)
                 .GroupBy(m => m.PartyId)
                 .Select(g => g.First())
                 .OrderBy(m => m.PartyId, StringComparer.Ordinal))
        {
            var party = State.Parties.Get(item.PartyId);
            // Kingdom-call members use the host's kingdom rules; companion members only need to be
            // live in the army owner's clan.
            if (item.KingdomCall
                    ? C.KingdomArmyMemberAvailable(party, item)
                    : ClanArmyLiveParty(party, army.OwnerClanId))
                yield return party;
        }
    }

    /// <summary>
    /// A party counts as live when it exists, belongs to the given clan and is neither destroyed
    /// nor disbanded.
    /// </summary>
    internal static bool ClanArmyLiveParty(State.Party party, string clanId) =>
        party != null && party.ClanId == clanId
        && party.State != PartyState.Destroyed && party.State != PartyState.Disbanded;
    /// <summary>
    /// Reserved means held by the host's military bookkeeping or currently inside an encounter; an
    /// unknown party id can only be reserved through the first check.
    /// </summary>
    internal bool ClanArmyPartyReserved(string partyId) =>
        !string.IsNullOrEmpty(partyId) && (C.MilitaryPartyReserved(partyId)
            || !string.IsNullOrEmpty(State.Parties.Get(partyId)?.EncounterId));
    /// <summary>
    /// True if the leader or any member is reserved; ending or reconciling the army is skipped
    /// while this holds.
    /// </summary>
    internal bool ClanArmyBattleReserved()
    {
        var army = State.ClanArmy;
        return army != null && army.Active && (ClanArmyPartyReserved(army.LeaderPartyId)
                || (army.Members ?? new List<State.ClanArmyMember>())
                    .Any(member => ClanArmyPartyReserved(member.PartyId)));
    }

    /// <summary>
    /// The player party must be live, led by the player hero, and that hero must be active, in the
    /// player clan and physically present. A null player clan yields false because the nullable
    /// comparison with false fails.
    /// </summary>
    internal bool ClanArmyPlayerAvailable()
    {
        var party = State.PlayerParty;
        var hero = State.PlayerHero;
        return ClanArmyLiveParty(party, State.PlayerClanId)
               && party.LeaderHeroId == State.PlayerHeroId
               && hero != null && hero.State == HeroState.Active
               && hero.ClanId == State.PlayerClanId
               && Campaign.IsPresentPartyHero(party, hero)
               && State.Player.Activity != PlayerActivity.Captive
               && State.PlayerClan?.IsEliminated == false;
    }

    /// <summary>
    /// A warband qualifies only if its record is active and owned by the player clan, its party is
    /// a live lord party, and its leader matches the record and is an active, present, owned
    /// companion.
    /// </summary>
    internal bool ClanArmyMemberAvailable(State.Party party, State.MilitaryPartyState record)
    {
        if (record == null || !record.IsActive
            || record.OwnerClanId != State.PlayerClanId
            || !ClanArmyLiveParty(party, record.OwnerClanId)
            || party.Kind != PartyKind.Lord
            || party.LeaderHeroId != record.LeaderHeroId)
            return false;
        var hero = State.Heroes.Get(record.LeaderHeroId);
        return C.IsOwnedCompanion(hero) && hero.State == HeroState.Active
               && Campaign.IsPresentPartyHero(party, hero);
    }

    /// <summary>
    /// Returns an empty string when the action is allowed, otherwise the first failing reason.
    /// Checks shared by all actions run first: action name, cargo recovery, commander presence,
    /// commander fitness for form and add, and open encounters. Disband stops after the army checks
    /// and release after the membership check. Only add and form go on to the warband checks.
    /// </summary>
    public string ClanArmyActionReason(string militaryId, string action)
    {
        if (action != "form" && action != "add" && action != "release"
            && action != "disband")
            return "Unknown army action.";
        string recovery = C.CargoCommandReason();
        if (recovery.Length > 0)
            return recovery;
        if (!ClanArmyPlayerAvailable())
            return "Your commander has to be here to lead an army.";
        if (action == "form" || action == "add")
        {
            if (!State.PlayerHero.CanFight)
                return "Let your commander recover before gathering more warbands.";
        }
        if (!string.IsNullOrEmpty(State.Player.PendingEncounterId)
            || ClanArmyPartyReserved(State.PlayerPartyId))
            return "Resolve your current encounter first.";
        var army = State.ClanArmy;
        if (army == null || army.Members == null)
            return "Clan armies are unavailable.";
        if (action == "form")
        {
            if (army.Active) return "Your clan already has an army.";
            // Cohesion must be a finite number of at least 20; NaN or infinity always blocks
            // forming.
            if (!Campaign.MilitaryFinite(army.Cohesion) || army.Cohesion < 20) return "Clan cohesion has to be back to 20 before you form another army.";
            // A new army needs an empty member list, which EndClanArmy leaves behind by clearing
            // it.
            if (army.Members.Count != 0) return "Sort out the last army's orders first.";
        }
        else
        {
            if (!army.Active || army.OwnerClanId != State.PlayerClanId
                || army.LeaderPartyId != State.PlayerPartyId)
                return "You have no clan army out.";
            if (ClanArmyBattleReserved())
                return "Wait until every party in the army has finished its battle.";
        }
        if (action == "disband") return "";
        // MilitaryParties may be null here, which yields a null record and the warband-choice
        // reason.
        var record = State.MilitaryParties?.FirstOrDefault(
            candidate => candidate.Id == militaryId);
        var party = State.Parties.Get(record?.PartyId ?? "");
        if (record == null || record.OwnerClanId != State.PlayerClanId)
            return "Pick one of your companion warbands.";
        bool inArmy = army.Members.Any(candidate => candidate.PartyId == record.PartyId);
        if (action == "release")
        {
            if (!inArmy) return "This warband is not in your army.";
            return "";
        }
        if (!ClanArmyMemberAvailable(party, record))
            return "This warband needs its commander before it can join.";
        if (!State.Heroes.Require(record.LeaderHeroId).CanFight)
            return "Let this warband's commander recover before gathering.";
        if (ClanArmyPartyReserved(party.Id))
            return "Wait until this warband resolves its battle.";
        if (inArmy) return "This warband is already in your army.";
        // Companion warbands are capped at two and all members at five. For example, two
        // companions plus one kingdom call fill the companion slots even though the total is
        // three.
        if (army.Members.Count(m => !m.KingdomCall) >= 2 || army.Members.Count >= 5)
            return "No companion slots left.";
        // Both positions must be passable and in the same connected navigation component.
        if (!Nav.IsPassable(State.PlayerParty.Position) || !Nav.IsPassable(party.Position)
            || !Nav.SameComponent(State.PlayerParty.Position, party.Position))
            return "This warband can't reach your army.";
        return "";
    }

    /// <summary>
    /// Saves the warband's current directive so RestoreClanArmyMember can put it back, keeps the
    /// list in ordinal party-id order, then switches the warband to Follow. The member list must
    /// already exist.
    /// </summary>
    internal void AttachClanArmyParty(State.MilitaryPartyState record)
    {
        var party = State.Parties.Require(record.PartyId);
        State.ClanArmy.Members.Add(new State.ClanArmyMember
        {
            PartyId = party.Id,
            PreviousDirective = record.Directive
        });
        State.ClanArmy.Members.Sort((a, b) =>
            StringComparer.Ordinal.Compare(a.PartyId, b.PartyId));
        record.Directive = MilitaryPartyDirective.Follow;
        WakeClanArmyParty(party);
    }
    /// <summary>
    /// Clears the current order and sets both think and wait times to now, so the party re-plans on
    /// its next update instead of finishing an old wait.
    /// </summary>
    internal void WakeClanArmyParty(State.Party party)
    {
        C.ClearOrder(party);
        party.NextThinkMinute = State.Clock.Minute;
        party.WaitUntilMinute = State.Clock.Minute;
    }

    /// <summary>
    /// The army fields are filled in before attaching, so the log entry carries the new army id.
    /// First cannot fail because the reason check already found the record.
    /// </summary>
    public CommandResult FormClanArmy(string militaryId)
    {
        string reason = ClanArmyActionReason(militaryId, "form");
        if (reason.Length > 0) return CommandResult.Fail(reason);
        var army = State.ClanArmy;
        army.Active = true;
        army.Id = State.Ids.Allocate("army");
        army.OwnerClanId = State.PlayerClanId;
        army.LeaderPartyId = State.PlayerPartyId;
        army.StartedMinute = State.Clock.Minute;
        var record = State.MilitaryParties.First(candidate => candidate.Id == militaryId);
        AttachClanArmyParty(record);
        string text = "Your clan army is gathering. " + State.Parties.Require(record.PartyId).Name + " will join your warband.";
        State.AddLog(LogCategory.Travel, text, army.Id, record.PartyId);
        State.Touch();
        return CommandResult.Success(text);
    }

    public CommandResult AddClanArmyParty(string militaryId)
    {
        string reason = ClanArmyActionReason(militaryId, "add");
        if (reason.Length > 0) return CommandResult.Fail(reason);
        var record = State.MilitaryParties.First(candidate => candidate.Id == militaryId);
        AttachClanArmyParty(record);
        string text = State.Parties.Require(record.PartyId).Name + " is gathering with your army.";
        State.AddLog(LogCategory.Travel, text, State.ClanArmy.Id, record.PartyId);
        State.Touch();
        return CommandResult.Success(text);
    }

    /// <summary>
    /// A kingdom-call member is only woken, and only if still live and unreserved; its directive is
    /// not changed. A companion gets its saved directive back only while its record still belongs
    /// to the army's owner clan and its party is live.
    /// </summary>
    internal void RestoreClanArmyMember(State.ClanArmyMember member)
    {
        var party = State.Parties.Get(member.PartyId);
        if (member.KingdomCall)
        {
            if (ClanArmyLiveParty(party, member.OwnerClanId)
                    && !ClanArmyPartyReserved(party.Id))
                WakeClanArmyParty(party);
            return;
        }
        var record = C.MilitaryPartyFor(party);
        if (record == null || record.OwnerClanId != State.ClanArmy.OwnerClanId
            || !ClanArmyLiveParty(party, record.OwnerClanId))
            return;
        record.Directive = member.PreviousDirective;
        WakeClanArmyParty(party);
    }

    /// <summary>
    /// Releasing the only member ends the whole army instead of leaving a leader with no warbands;
    /// the reason check has already ruled out battles, so EndClanArmy will not skip.
    /// </summary>
    public CommandResult ReleaseClanArmyParty(string militaryId)
    {
        string reason = ClanArmyActionReason(militaryId, "release");
        if (reason.Length > 0) return CommandResult.Fail(reason);
        var record = State.MilitaryParties.First(candidate => candidate.Id == militaryId);
        var army = State.ClanArmy;
        if (army.Members.Count == 1)
        {
            EndClanArmy("The last companion warband was released.", false);
            return CommandResult.Success("Your army has broken up. The warbands go back to their own orders.");
        }
        var member = army.Members.First(candidate => candidate.PartyId == record.PartyId);
        // The directive is restored before removal, while the member entry still holds it.
        RestoreClanArmyMember(member);
        army.Members.Remove(member);
        string text = (State.Parties.Get(record.PartyId)?.Name ?? "The warband") + " left your army and went back to its old orders.";
        State.AddLog(LogCategory.Travel, text, army.Id, member.PartyId);
        State.Touch();
        return CommandResult.Success(text);
    }

    public CommandResult DisbandClanArmy()
    {
        string reason = ClanArmyActionReason("", "disband");
        if (reason.Length > 0) return CommandResult.Fail(reason);
        EndClanArmy("Your commander dismissed the army.", false);
        return CommandResult.Success("Your army has broken up. The warbands go back to their own orders.");
    }

    /// <summary>
    /// Does nothing while inactive or while any party is in battle, so a caller may retry later.
    /// Otherwise it restores every member in ordinal order, clears the list and marks the army
    /// inactive; id, owner and cohesion are left as they were.
    /// </summary>
    public void EndClanArmy(string reason, bool notify = true)
    {
        var army = State.ClanArmy;
        if (army == null || !army.Active || ClanArmyBattleReserved())
            return;
        foreach (var member in (army.Members ?? new List<State.ClanArmyMember>())
                 .OrderBy(member => member.PartyId, StringComparer.Ordinal))
            RestoreClanArmyMember(member);
        army.Members.Clear();
        army.Active = false;
        string text = "Your army dispersed. " + reason;
        State.AddLog(LogCategory.Travel, text, army.Id);
        if (notify) C.Raise(CampaignEventKind.Warning, text, false, army.Id);
        State.Touch();
    }

    /// <summary>
    /// Re-checks the running army. It ends the army when the player no longer leads it, and removes
    /// each member that fails its availability check after restoring its orders. Kingdom-call
    /// departures raise their own warning, while companion departures share one summary log entry.
    /// </summary>
    public void ReconcileClanArmy()
    {
        var army = State.ClanArmy;
        if (army == null || !army.Active || ClanArmyBattleReserved())
            return;
        if (army.OwnerClanId != State.PlayerClanId
            || army.LeaderPartyId != State.PlayerPartyId
            || !ClanArmyPlayerAvailable())
        {
            EndClanArmy("Your commander can't lead it any more.");
            return;
        }
        bool removed = false;
        foreach (var member in (army.Members ?? new List<State.ClanArmyMember>())
                 .ToList())
        {
            var party = State.Parties.Get(member.PartyId);
            var record = C.MilitaryPartyFor(party);
            bool ok = member.KingdomCall
                ? C.KingdomArmyMemberAvailable(party, member)
                : ClanArmyMemberAvailable(party, record);
            if (ok) continue;
            RestoreClanArmyMember(member);
            army.Members.Remove(member);
            if (member.KingdomCall)
            {
                string name = party?.Name ?? "An allied warband";
                string text = name + " left your army: "
                    + C.KingdomArmyDepartureReason(party, member);
                State.AddLog(LogCategory.Politics, text, army.Id, member.PartyId);
                C.Raise(CampaignEventKind.Warning, text, false, army.Id, member.PartyId);
            }
            removed = true;
        }
        // Also ends an army that already had no members, even if nothing was removed on this pass;
        // EndClanArmy writes its own log, so the summary entry is skipped.
        if (army.Members != null && army.Members.Count == 0)
        {
            EndClanArmy("No supporting warbands remain.");
            return;
        }
        if (removed)
        {
            State.AddLog(LogCategory.Travel, "Warbands that couldn't stay have left your army.", army.Id);
            State.Touch();
        }
    }
}
