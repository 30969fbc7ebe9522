/*
 * Decides whether an id picked in the economy view can be focused on the map, and performs that
 * focus by closing the economy and realm panels. MoveOrderTarget is an immutable pairing of a key,
 * a world position and a revision number.
 */
using System;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Plugin;

internal sealed class ObjectivesPanel
{
    private readonly CampaignUi Ui;
    internal ObjectivesPanel(CampaignUi host) => Ui = host;
    private TabsBannerlord.Core.Campaign.Campaign C => Ui.C;

    /// <summary>
    /// A valid target is any settlement, the player's own party, the player's caravans or military
    /// parties, or a party the player has sighted recently.
    /// </summary>
    internal bool CanFocusEconomyTarget(string id)
    {
        if (C == null || string.IsNullOrEmpty(id)) return false;
        PlayerState player = C.State.Player;
        if (player.Activity == PlayerActivity.Captive || C.InDisguise || player.Activity == PlayerActivity.InBattle) return false;
        if (!player.LastReportSeen && player.LastReport != null) return false;
        if (C.State.Settlements.Contains(id)) return true;
        Party target = C.State.Parties.Get(id);
        if (target == null || target.State == PartyState.Destroyed || target.State == PartyState.Disbanded) return false;
        if (target.Id == C.State.PlayerPartyId) return true; // your own band
        if (C.IsPlayerCaravan(target) || C.IsPlayerMilitaryParty(target)) return true;
        // A sighting counts if it is visible now or was seen within the expiry window. For
        // example, with a 24-hour expiry at minute 10000, anything seen at minute 8560 or later
        // counts.
        return C.State.PlayerSightings.TryGetValue(id, out Sighting sighting) && sighting != null
            && (sighting.CurrentlyVisible || sighting.SeenAtMinute >= C.State.Clock.Minute - (long)(C.Rules.SightingExpiryHours * 60));
    }
    internal void FocusEconomyTarget(string id)
    {
        if (!CanFocusEconomyTarget(id)) return;
        Ui.Focus(id);
        Ui._settlementDismissed = true;
        // Both panels close so the focused target is visible on the map.
        Ui._economyOpen = Ui._realmOpen = false;
    }
}

internal sealed class MoveOrderTarget(string key, UnityEngine.Vector3 position, int revision)
{
    public readonly string Key = key;
    public readonly UnityEngine.Vector3 Position = position;
    public readonly int Revision = revision;
}
