/*
 * Runs the panel shown when the player reaches a party they chased, keeping its state in the
 * host's _meetPartyId (a chase waiting to arrive) and _meetingPartyId (the open meeting).
 * UpdateMeeting turns a chase into a meeting once the player's party is following that target and
 * MeetPartyReason has no objection. DrawMeeting shows the party's clan, fighter count and order,
 * then a talk button for each active hero with the party.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    internal sealed class MeetingPanel
    {
        private readonly CampaignUi Ui;

        internal MeetingPanel(CampaignUi host) { Ui = host; }

        private Campaign C { get { return Ui.C; } }

        internal bool MeetingOpen { get { return C != null && Ui._meetingPartyId.Length > 0; } }

        /// You ride to the party you chased. When you reach it the world waits,
        /// and whoever is with it speaks for it.
        internal void UpdateMeeting()
        {
            // With no campaign, both the pending chase and any open meeting are cleared.
            if (C == null) { Ui._meetPartyId = Ui._meetingPartyId = ""; return; }
            if (Ui._meetingPartyId.Length > 0)
                {
                    Party gone = C.State.Parties.Get(Ui._meetingPartyId);
                    // The meeting closes by itself once its party is missing or no longer Active.
                    if (gone == null || gone.State != PartyState.Active) Ui._meetingPartyId = "";
                }
            if (Ui._meetPartyId.Length == 0) return;
            Party mine = C.State.PlayerParty;
            // The chase is dropped as soon as the player's party stops following that exact party.
            if (mine == null || mine.Order.Kind != OrderKind.Follow || mine.Order.TargetId != Ui._meetPartyId)
                { Ui._meetPartyId = ""; return; }
            // A non-empty reason means the meeting can't start yet; the chase stays pending and is
            // checked on the next call.
            if (C.MeetPartyReason(Ui._meetPartyId).Length != 0) return;
            C.Stop();
            // The pending id becomes the meeting id and is then cleared, so the meeting opens only
            // once.
            Ui._meetingPartyId = Ui._meetPartyId;
            Ui._meetPartyId = "";
        }

        internal void CloseMeeting() { Ui._meetingPartyId = ""; }

        private string Doing(Party p)
        {
            MovementOrder order = p.Order;
            // A destination or followed party that can't be found falls through to the generic "On
            // the move".
            if (order.Kind == OrderKind.GoToSettlement) { Settlement dest = C.State.Settlements.Get(order.TargetId); if (dest != null) return "Heading for " + dest.Name; }
            if (order.Kind == OrderKind.Patrol)
                {
                    return "On patrol";
                }
            if (order.Kind == OrderKind.Follow) { Party other = C.State.Parties.Get(order.TargetId); if (other != null) return "Riding with " + other.Name; }
            if (order.Kind == OrderKind.Raid)
                {
                    return "Out raiding";
                }
            return order.Kind != OrderKind.None ? "On the move" : "Stopped on the road";
        }

        internal void DrawMeeting(float w, float h)
        {
            Party target = C.State.Parties.Get(Ui._meetingPartyId);
            if (target == null) { CloseMeeting(); return; }
            Clan clan = C.State.Clans.Get(target.ClanId);
            // Only the player's own clan gets an exact count; any other party shows an estimate
            // marked with "~".
            bool known = target.ClanId == C.State.PlayerClanId;
            bool official = target.Kind == PartyKind.Caravan;
            var speakers = target.Troops.Heroes.Select(id => C.State.Heroes.Get(id))
                .Where(x => x != null && x.State == HeroState.Active).ToList();
            Hero leader = C.State.Heroes.Get(target.LeaderHeroId);
            // The leader, when found among the speakers, is moved to the front and its button is
            // highlighted.
            if (leader != null && speakers.Remove(leader)) speakers.Insert(0, leader);

            Ui.Dim(w, h);
            // The box grows 46 units for each speaker. For example, two speakers give a height of
            // 392.
            var box = Ui.Center(w, h, 560f, 300f + 46f * speakers.Count);
            Ui.Document(box, PaperKind.Missive);
            Ui.DocTitle(new Rect(box.x + 74f, box.y + 20f, box.width - 134f, 36f), CampaignUi.Trim(target.Name, 38),
                official ? UiIcon.Peace : UiIcon.Covenant, target.Name);
            if (Ui.IconButton(new Rect(box.xMax - 50f, box.y + 17f, 32f, 32f),
                UiIcon.Close, "", "Ride on. [Escape]")) { CloseMeeting(); return; }

            float y = box.y + 72f;
            Ui.IconValue(new Rect(box.x + 24f, y, 250f, 28f), UiIcon.Clan, CampaignUi.Trim(clan?.Name ?? "Unaffiliated", 24), clan?.Name ?? "Unaffiliated");
            Ui.IconValue(new Rect(box.x + 290f, y, 246f, 28f), UiIcon.Party, (known ? "" : "~") + (known ? C.PartyCombatants(target) : Campaign.EstimateCount(C.PartyCombatants(target))) + " fighters",
                known ? "Healthy troops and heroes who can fight." : "What you can count by eye.");
            y += 38f;
            Ui.IconValue(new Rect(box.x + 24f, y, box.width - 48f, 28f), UiIcon.Map, Doing(target),
                "Where they seem to be going.", Ui.Muted);
            y += 46f;

            if (speakers.Count == 0)
                {
                    Ui.IconValue(new Rect(box.x + 24f, y, box.width - 48f, 28f), UiIcon.Info,
                        official ? "Nobody here speaks for them. They wave you past." : "Nobody of note rides with them.", null, Ui.Muted);
                    y += 46f;
                }
            foreach (Hero hero in speakers)
                {
                    // An empty reason enables the button; otherwise the reason becomes the tooltip
                    // and the button is disabled.
                    string why = C.TalkReason(hero.Id);
                    if (Ui.IconButton(new Rect(box.x + 24f, y, box.width - 48f, 38f), UiIcon.Hero, "Talk to " + hero.Name,
                                        why.Length > 0 ? why : "Speak with " + hero.Name + ".", why.Length == 0, hero == leader))
                        { CloseMeeting(); Ui.OpenConversation(hero.Id); return; }
                    y += 46f;
                }

            Ui.Divider(box.x + 24f, box.yMax - 78f, box.width - 48f);
            if (Ui.IconButton(new Rect(box.x + 24f, box.yMax - 60f, 184f, 38f),
                UiIcon.Back, "Ride on", "Leave them be. [Escape]")) CloseMeeting();
        }
    }
}
