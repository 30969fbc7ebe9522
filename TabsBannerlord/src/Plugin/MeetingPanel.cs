/*
 * Runs the party-meeting flow. While the player rides under a MeetParty order toward the id held
 * in the host's meet field, UpdateMeeting waits until that party is in reach, then stops the
 * player and moves the id into the meeting field. That makes MeetingOpen true and lets DrawMeeting
 * show the window. Both ids live on the host, with an empty string meaning none. DrawMeeting lists
 * the party's living heroes, leader first, and each talk button closes the meeting before opening
 * a conversation. FastPhysics toggles Unity's automatic transform syncing.
 */
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin;

internal sealed class MeetingPanel
{
    private readonly CampaignUi Ui;
    internal MeetingPanel(CampaignUi host) { Ui = host; }
    private Campaign C => Ui.C;

    internal bool MeetingOpen => C != null && Ui._meetingPartyId.Length > 0;

    /// <summary>Opens the party meeting once the party the player rode out to meet is in reach,
    /// remembering whose company the player was sent to meet.</summary>
    internal void UpdateMeeting()
    {
        // Without a campaign, both the pending meet and any open meeting are dropped.
        if (C == null) { Ui._meetPartyId = Ui._meetingPartyId = ""; return; }
        // A party that is gone or no longer active leaves nobody to talk to:
        // drop the meeting rather than open an empty window.
        if (Ui._meetingPartyId.Length > 0)
        {
            var party = C.State.Parties.Get(Ui._meetingPartyId);
            if (party == null || party.State != PartyState.Active) Ui._meetingPartyId = "";
        }
        if (Ui._meetPartyId.Length == 0) return;
        Party me = C.State.PlayerParty;
        // A changed or retargeted order abandons the pending meet, so the window never opens for a
        // party the player stopped chasing.
        if (me == null || me.Order.Kind != OrderKind.MeetParty || me.Order.TargetId != Ui._meetPartyId)
        {
            Ui._meetPartyId = "";
            return;
        }
        // Not in reach yet: keep riding.
        if (C.MeetPartyReason(Ui._meetPartyId).Length > 0) return;
        // Stopping halts the ride once in reach. Clearing the pending id afterwards makes the
        // meeting open only once.
        C.Stop();
        Ui._meetingPartyId = Ui._meetPartyId;
        Ui._meetPartyId = "";
    }

    internal void CloseMeeting() => Ui._meetingPartyId = "";

    /// <summary>
    /// Travel is described only when its target is a settlement, and MeetParty only when its target
    /// party exists. Hold reads as stopped, and anything else or an unresolved target reads "On the
    /// move".
    /// </summary>
    private string Doing(Party p)
    {
        MovementOrder order = p.Order;
        if (order.Kind == OrderKind.Travel && C.State.Settlements.Get(order.TargetId) is { } there) return "Heading for " + there.Name;
        if (order.Kind == OrderKind.Patrol) return "On patrol";
        if (order.Kind == OrderKind.MeetParty && C.State.Parties.Get(order.TargetId) is { } quarry) return "Riding with " + quarry.Name;
        if (order.Kind == OrderKind.Raid) return "Out raiding";
        return order.Kind == OrderKind.Hold ? "Stopped on the road" : "On the move";
    }

        internal void DrawMeeting(float w, float h)
    {
        var other = C.State.Parties.Get(Ui._meetingPartyId);
        if (other == null) { CloseMeeting(); return; }
        var clan = C.State.Clans.Get(other.ClanId);
        // Only parties of the player's own clan show an exact fighter count. Others show an
        // estimate with a tilde.
        bool friendly = other.ClanId == C.State.PlayerClanId;
        bool conveyed = other.Kind is PartyKind.Messenger or PartyKind.Scout;
        var kin = other.Troops.Heroes.Select(id => C.State.Heroes.Get(id))
            .Where(x => x != null && x.State == HeroState.Alive).ToList();
        var lead = C.State.Heroes.Get(other.LeaderHeroId);
        // The leader moves to the front only if they are among the living heroes found in the
        // troops.
        if (lead != null && kin.Remove(lead)) kin.Insert(0, lead);

        Ui.Dim(w, h);
        // One row per hero between the header and the ride-on button.
        var note = Ui.Center(w, h, 560f, 300 + 46 * kin.Count);
        Ui.Document(note, PaperKind.Missive);
        Ui.DocTitle(new Rect(note.x + 74f, note.y + 20f, note.width - 134f, 36f), CampaignUi.Trim(other.Name, 38), conveyed ? UiIcon.Trade : UiIcon.Shield, other.Name, 52f);
        if (Ui.IconButton(new Rect(note.xMax - 50f, note.y + 17f, 32f, 32f), UiIcon.Close, "", "Ride on. [Escape]"))
        { CloseMeeting(); return; }
        float ty = note.y + 72f;
        Ui.IconValue(new Rect(note.x + 24f, ty, 250f, 28f), UiIcon.Heraldry, CampaignUi.Trim(clan?.Name ?? "Unaffiliated", 24), clan?.Name ?? "Unaffiliated");
        Ui.IconValue(new Rect(note.x + 290f, ty, 246f, 28f), UiIcon.Party, (friendly ? "" : "~") + (friendly ? C.PartyCombatants(other) : Campaign.EstimateCount(C.PartyCombatants(other))).ToString() + " fighters", friendly ? "Healthy troops and heroes who can fight." : "What you can count by eye.");
        ty += 38f;
        Ui.IconValue(new Rect(note.x + 24f, ty, note.width - 48f, 28f), UiIcon.Map, Doing(other), "Where they seem to be going.", Ui.Muted);
        ty += 46f;

        if (kin.Count == 0)
        {
            Ui.IconValue(new Rect(note.x + 24f, ty, note.width - 48f, 28f), UiIcon.Info, conveyed ? "Nobody here speaks for them. They wave you past." : "Nobody of note rides with them.", null, Ui.Muted);
            ty += 46f;
        }
        foreach (var member in kin)
        {
            string talkWhy = C.TalkReason(member.Id);
            // Talking is disabled while TalkReason gives a reason, which then serves as the
            // tooltip.
            if (Ui.IconButton(new Rect(note.x + 24f, ty, note.width - 48f, 38f), UiIcon.Hero, "Talk to " + member.Name, talkWhy.Length > 0 ? talkWhy : "Speak with " + member.Name + ".", talkWhy.Length == 0, member == lead))
            {
                // The meeting closes before the conversation opens, and returning stops drawing
                // this window for the frame.
                CloseMeeting();
                Ui.OpenConversation(member.Id);
                return;
            }
            ty += 46f;
        }
        Ui.Divider(note.x + 24f, note.yMax - 78f, note.width - 48f);
        if (Ui.IconButton(new Rect(note.x + 24f, note.yMax - 60f, 184f, 38f), UiIcon.Back, "Ride on", "Leave them be. [Escape]"))
        { CloseMeeting(); return; }
    }

}

/// <summary>Switches off automatic physics transform syncing while wanted, syncing once first,
/// and restores the previous setting afterwards.</summary>
internal static class FastPhysics
{
    /// <summary>
    /// Holds the setting seen before switching on; it is only meaningful while On is true.
    /// </summary>
    private static bool _saved;
    public static bool On { get; private set; }

    /// <summary>
    /// Meant to be called with the wanted state each time. Switching on saves the old setting and
    /// syncs pending transform changes once, before automatic syncing stops. Switching off restores
    /// the saved setting.
    /// </summary>
    public static void Update(bool wanted)
    {
        if (wanted == On)
        {
            // The setting may have been turned back on elsewhere; switch it off again.
            if (On && Physics.autoSyncTransforms) Physics.autoSyncTransforms = false;
            return;
        }
        if (wanted)
        {
            _saved = Physics.autoSyncTransforms;
            Physics.SyncTransforms();
            Physics.autoSyncTransforms = false;
            On = true;
        }
        else
        {
            Physics.autoSyncTransforms = _saved;
            On = false;
        }
    }
}
