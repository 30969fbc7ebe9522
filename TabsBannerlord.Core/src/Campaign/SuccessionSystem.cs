/*
 * Handles the player hero's death and the handover to an heir. BeginSuccession records who died,
 * ends any captivity, wait or journey tied to that hero, and, depending on whether HeirCandidates
 * finds anyone, sets either AwaitingHeir or LineEnded in State.Families before forcing a pause.
 * HeirReason checks a pick against the ranked candidates. ChooseHeir relies on those flags, so it
 * only succeeds after BeginSuccession has set AwaitingHeir. It moves the player role, clan
 * leadership and warband to the heir, and clears the flags and the deceased id. A captive heir
 * makes the player captive and scatters the warband, while a free heir revives it if needed and
 * rejoins it.
 */
namespace TabsBannerlord.Core.Campaign;

using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

/// <summary>
/// What happens when the player's hero dies. The game pauses, and the grown family of the clan
/// is offered as heirs. The player becomes one of them, either as a prisoner or where that hero
/// stood. If nobody is left, the line ends.
/// </summary>
internal sealed class SuccessionSystem
{
    /// <summary>
    /// Host campaign through which every rule, state object and helper call is reached.
    /// </summary>
    private readonly Campaign C;

    internal SuccessionSystem(Campaign host) { C = host; }

    private CampaignRules Rules => C.Rules;
    private CampaignState State => C.State;

    /// <summary>True while the player has to choose an heir.</summary>
    public bool AwaitingHeir => State.Families?.AwaitingHeir == true;

    /// <summary>Nobody was left to succeed the dead player.</summary>
    public bool LineEnded => State.Families?.LineEnded == true;

    /// <summary>
    /// Looks up DeceasedPlayerId, or an empty id when Families is missing or the id has been
    /// cleared by ChooseHeir.
    /// </summary>
    public Hero DeceasedPlayer => State.Heroes.Get(State.Families?.DeceasedPlayerId ?? "");

    /// <summary>
    /// Reads State.Families without a null check, so it expects family state to exist.
    /// </summary>
    internal void BeginSuccession(Hero deceased)
    {
        var f = State.Families;
        f.DeceasedPlayerId = deceased.Id;
        // Captivity, waiting and travel belonged to the dead hero, so they are dropped. Activity
        // becomes InSettlement if the party sits in a settlement, otherwise Idle.
        if (State.Player.Activity == PlayerActivity.Captive || State.Player.Activity == PlayerActivity.Waiting
            || State.Player.Activity == PlayerActivity.Travelling)
        {
            State.Player.CaptorPartyId = "";
            State.Player.CaptorSettlementId = "";
            var freed = State.PlayerParty;
            State.Player.Activity = freed != null && freed.State == PartyState.InSettlement
                ? PlayerActivity.InSettlement : PlayerActivity.Idle;
            if (freed != null && freed.State == PartyState.Active) C.ClearOrder(freed);
        }
        // Any pending wait is cancelled in every case, not only in the branch above.
        State.Player.WaitUntilMinute = 0;

        // Runs after DeceasedPlayerId is set, so the ranking counts the dead hero's children and
        // spouse.
        var heirs = HeirCandidates();
        if (heirs.Count > 0) f.AwaitingHeir = true; else f.LineEnded = true;
        // An empty cause or "old age" gives " of old age". Any other cause is appended as written,
        // so a hero aged 54 with the cause "in battle" reads "has died in battle at 54.".
        var msg = deceased.Name + " has died"
            + (string.IsNullOrEmpty(deceased.DeathCause) || deceased.DeathCause == "old age" ? " of old age"
                : " " + deceased.DeathCause)
            + $" at {C.HeroYears(deceased)}. "
            + (heirs.Count > 0 ? "Choose who leads your clan now." : "There is nobody left to carry on your line.");
        State.AddLog(LogCategory.Warning, msg, deceased.Id);
        C.Raise(CampaignEventKind.Family, msg, true, deceased.Id);
        C.ForcePause(heirs.Count > 0 ? "Choose your heir" : "Your line has ended");
    }

    /// <summary>
    /// Every grown family member of your clan who is active or captive: free heroes before
    /// prisoners, then the last leader's children, then the spouse, then everyone else, oldest first.
    /// </summary>
    public List<Hero> HeirCandidates()
    {
        var clan = State.PlayerClan;
        // With no recorded death, the current player hero stands in for the last leader.
        var last = DeceasedPlayer ?? State.PlayerHero;
        if (clan == null) return new List<Hero>();
        // Sort keys in priority order: free (0) before captive (1); children of the last leader
        // (0), then their spouse (1), then others (2); older first; then an ordinal id tiebreak
        // for a stable order. A free spouse aged 50 therefore ranks above a captive son aged 30.
        return State.Heroes
            .Where(h => h.ClanId == clan.Id && !h.IsPlayer && h.IsFamily
                && C.IsGrown(h) && (h.State == HeroState.Active || h.State == HeroState.Captive))
            .OrderBy(h => h.State != HeroState.Active ? 1 : 0)
            .ThenBy(h => last != null && (h.FatherId == last.Id || h.MotherId == last.Id) ? 0
                : last != null && last.SpouseId == h.Id ? 1 : 2)
            .ThenByDescending(h => C.HeroAge(h))
            .ThenBy(h => h.Id, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Returns an empty string when the pick is allowed, otherwise the reason to show.
    /// </summary>
    public string HeirReason(string heroId)
    {
        if (!AwaitingHeir) return "Nobody needs to succeed you.";
        var heirs = HeirCandidates();
        var h = heirs.FirstOrDefault(x => x.Id == heroId);
        if (h == null) return "Only grown family in your clan can succeed you.";
        // A captive can be chosen only once no active candidate remains.
        if (h.State == HeroState.Captive && heirs.Any(x => x.State == HeroState.Active))
            return h.Name + " is a prisoner; pick someone free while there's anyone left.";
        return "";
    }

    public CommandResult ChooseHeir(string heroId)
    {
        var problem = HeirReason(heroId);
        // Every refusal comes from HeirReason, so nothing below runs unless the heir is valid.
        if (problem.Length > 0) return CommandResult.Fail(problem);
        var f = State.Families;
        var heir = State.Heroes.Require(heroId);
        var old = DeceasedPlayer ?? State.PlayerHero;
        var clan = State.PlayerClan;
        var warband = State.PlayerParty;

        if (old != null) old.IsPlayer = false;
        // The heir's existing role and governor posts are cleared before they become the player.
        C.ClearHeroRoleAssignments(heir.Id);
        C.ClearHeroGovernorAssignments(heir.Id);
        heir.Occupation = HeroOccupation.Player;
        heir.IsPlayer = true;
        heir.IsFamily = true;
        heir.DailyWage = 0;
        heir.HireCost = 0;
        State.PlayerHeroId = heir.Id;
        clan.LeaderHeroId = heir.Id;
        // A surname is generated only when the clan has no stored surname or an empty one.
        if (string.IsNullOrEmpty(State.Families.ClanSurnames.TryGetValue(clan.Id, out var cs) ? cs : ""))
            C.ClanSurname(clan);
        f.AwaitingHeir = false;
        f.DeceasedPlayerId = "";
        // Drops courtships where the previous leader was the suitor. With no previous leader, only
        // entries whose suitor id is null match.
        f.Courtships.RemoveAll(c => c.SuitorId == old?.Id);

        warband.LeaderHeroId = heir.Id;
        warband.Name = heir.Name + "'s Warband";
        string place;
        // The player takes over the heir's captivity. The captor clan's bandit flag picks the
        // maximum captivity length.
        if (heir.State == HeroState.Captive)
        {
            var captorParty = State.Parties.Get(heir.CaptorPartyId);
            State.Player.Activity = PlayerActivity.Captive;
            State.Player.CaptorPartyId = heir.CaptorPartyId;
            State.Player.CaptorSettlementId = heir.CaptorSettlementId;
            State.Player.CaptiveSinceMinute = heir.CaptiveSinceMinute;
            var banditCaptor = State.Clans.Get(captorParty?.ClanId ?? "")?.IsBandit ?? false;
            State.Player.CaptivityMaxDays = banditCaptor ? Rules.BanditMaxCaptivityDays : Rules.LordMaxCaptivityDays;
            // A warband that is not already disbanded or destroyed is emptied and disbanded.
            // Companions are recovered first because that step reads the troop hero list cleared
            // here.
            if (warband.State != PartyState.Disbanded && warband.State != PartyState.Destroyed)
            {
                RecoverSeparatedCompanionsBeforeScatter(warband);
                warband.Troops.Stacks.Clear();
                warband.Prisoners.Stacks.Clear();
                warband.Cargo?.Clear();
                warband.Equipment?.Clear();
                warband.Food = 0;
                warband.State = PartyState.Disbanded;
                C.ClearOrder(warband);
            }
            // The captor is named by its party, then by its settlement, then generically.
            place = "You are now " + heir.Name + ", a prisoner of "
                + (captorParty?.Name ?? State.Settlements.Get(heir.CaptorSettlementId)?.Name ?? "your captors") + ".";
        }
        else
        {
            var heroParty = State.Parties.Get(heir.PartyId);
            // Start position falls back from the heir's party, to the heir's settlement, to the
            // warband's own position.
            var where = heroParty?.Position ?? (State.Settlements.Get(heir.SettlementId)?.Position ?? warband.Position);
            // With a party, the settlement counts only if that party is inside one. Without one,
            // the heir's own settlement is used.
            var near = heroParty != null
                ? (heroParty.State == PartyState.InSettlement ? State.Settlements.Get(heroParty.CurrentSettlementId) : null)
                : State.Settlements.Get(heir.SettlementId);
            // The heir leaves any other party so they are listed only in the warband.
            if (heroParty != null && heroParty.Id != warband.Id) heroParty.Troops.Heroes.Remove(heir.Id);
            heir.SettlementId = "";
            // A dead warband is revived at the heir's position with morale 40 and a disengage
            // window. For example, a DisengageHours of 2 gives 120 minutes from now.
            if (warband.State == PartyState.Disbanded || warband.State == PartyState.Destroyed)
            {
                warband.State = PartyState.Active;
                warband.Position = where;
                warband.CurrentSettlementId = "";
                warband.EncounterId = "";
                warband.Morale = 40;
                warband.DisengagedUntilMinute = State.Clock.Minute + (long)(Rules.DisengageHours * 60);
                C.ClearOrder(warband);
                State.Player.Activity = PlayerActivity.Idle;
                // It then enters the nearby settlement if that is not a hideout and entry is
                // allowed.
                if (near != null && near.Type != SettlementType.Hideout && C.CanEnter(warband, near))
                {
                    warband.Position = near.Position;
                    warband.State = PartyState.InSettlement;
                    warband.CurrentSettlementId = near.Id;
                    State.Player.MenuSettlementId = near.Id;
                    State.Player.Activity = PlayerActivity.InSettlement;
                }
            }
            // Either way the heir ends up first in the warband's hero list.
            if (!warband.Troops.Heroes.Contains(heir.Id)) warband.Troops.Heroes.Insert(0, heir.Id);
            else { warband.Troops.Heroes.Remove(heir.Id); warband.Troops.Heroes.Insert(0, heir.Id); }
            heir.PartyId = warband.Id;
            place = "You are now " + heir.Name + ", head of " + clan.Name + ".";
        }
        // Caravans and military parties are reconciled after the leadership and warband changes.
        C.ReconcileCaravans();
        C.ReconcileMilitaryParties();
        State.AddLog(LogCategory.Warning, place, heir.Id, clan.Id);
        C.Raise(CampaignEventKind.Family, place, false, heir.Id);
        State.Touch();
        return CommandResult.Success(place);
    }

    /// <summary>Shelters the party's active companions and frees its hero prisoners.
    /// Must run before `party`'s troop list is wiped.</summary>
    internal void RecoverSeparatedCompanionsBeforeScatter(Party party)
    {
        // Companions are matched by PartyId or by membership in the troop list. The matches are
        // materialised first, so the loop does not run over a live query.
        foreach (var h in State.Heroes.Where(h => h.Occupation == HeroOccupation.Companion
                     && h.State == HeroState.Active
                     && (h.PartyId == party.Id || party.Troops.Heroes.Contains(h.Id))).ToList())
            C.ShelterCompanion(h, party.Position, "separated when your warband scattered");
        // The warband scattering frees their prisoners.
        foreach (var pid in party.Prisoners.Heroes.ToList())
            Battle.OutcomeCommitter.ReleaseHero(C, State.Heroes.Get(pid), "freed when their captors scattered");
        // The prisoner hero list is emptied after each one is released.
        party.Prisoners.Heroes.Clear();
        party.RoleAssignments?.Clear();
    }
}
