using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.Campaign;

internal sealed class CompanionRecoverySystem
{
    private readonly Campaign C;
    internal CompanionRecoverySystem(Campaign host) { C = host; }

    private NavGrid Nav => C.Nav;
    private CampaignState State => C.State;

    /// <summary>When the player's party is disbanded or destroyed, every companion
    /// in it is sheltered at the nearest safe settlement, the heroes it held captive
    /// are released, and its role assignments are cleared.</summary>
    public void RecoverSeparatedCompanions()
    {
        var player = State.PlayerParty;
        if (player == null || (player.State != PartyState.Disbanded && player.State != PartyState.Destroyed)) return;
        // Companions are matched by either their PartyId or a place in the troop roster, so one
        // listed in only one of them is still sheltered.
        foreach (var hero in State.Heroes.Where(h => h.Occupation == HeroOccupation.Companion && h.State == HeroState.Active && (h.PartyId == player.Id || player.Troops.Heroes.Contains(h.Id))).ToList())
            ShelterCompanion(hero, player.Position, "separated when your party scattered");
        // ToList copies the prisoner list before release, so the loop does not iterate a
        // collection that ReleaseHero may change.
        foreach (var prisonerId in player.Prisoners.Heroes.ToList())
            OutcomeCommitter.ReleaseHero(C, State.Heroes.Get(prisonerId), "freed when their captors scattered");
        // Cleared afterwards so the scattered party holds no prisoners, whatever ReleaseHero did
        // to the list.
        player.Prisoners.Heroes.Clear();
        player.RoleAssignments?.Clear();
    }

    /// <summary>Takes a living companion in at the nearest passable settlement not
    /// hostile to their clan, a town by preference, else at the nearest passable
    /// one; strips them from every party and role, logs where they wait, and tells
    /// the player when the companion is theirs.</summary>
    internal void ShelterCompanion(Hero hero, Vec2 from, string reason)
    {
        if (hero == null || hero.Occupation != HeroOccupation.Companion || hero.State != HeroState.Active) return;
        var clan = State.Clans.Get(hero.ClanId);
        var candidates = State.Settlements.Where(s => s.Type != SettlementType.Hideout && Nav.IsPassable(s.Position)).ToList();
        var safe = candidates.Where(s => !State.AreHostile(clan, State.Clans.Get(s.OwnerClanId))).ToList();
        // Preference order: safe towns, then any safe settlement, then any town even if hostile.
        var pool = safe.Any(s => s.Type == SettlementType.Town) ? safe.Where(s => s.Type == SettlementType.Town) : (safe.Count > 0 ? safe : candidates.Where(s => s.Type == SettlementType.Town));
        var place = pool.OrderBy(s => Vec2.Distance(from, s.Position)).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault()
                    ?? candidates.OrderBy(s => Vec2.Distance(from, s.Position)).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
        C.ClearHeroRoleAssignments(hero.Id);
        // Removed from every party, not just the one left, so no roster still holds the hero.
        foreach (var p in State.Parties) p.Troops.Heroes.Remove(hero.Id);
        // An empty SettlementId stands for no known shelter, matching the unknown-destination
        // message.
        hero.PartyId = ""; hero.SettlementId = place?.Id ?? ""; hero.CaptorPartyId = ""; hero.CaptorSettlementId = "";
        var where = place == null ? "Their destination is unknown." : "They're waiting at " + place.Name + ". Meet them there.";
        State.AddLog(LogCategory.Captivity, hero.Name + " is free (" + reason + "). " + where, hero.Id, place?.Id ?? "");
        // Only companions of the player's clan raise an event; others are just logged.
        if (hero.ClanId == State.PlayerClanId)
            C.Raise(CampaignEventKind.Released, hero.Name + " is free. " + where, false, hero.Id, place?.Id ?? "");
    }
}
