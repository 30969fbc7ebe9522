/*
 * Draws the player clan's realm screen: treasury and standing figures, five tabs, and on the first
 * tab a kingdom service strip above one body view. It keeps no state of its own. Every field it
 * reads or writes lives on the host CampaignUi, reached through read-only shortcut properties or
 * direct writes to Ui. DrawRealm runs each GUI pass and picks the Kingdoms body by priority: a
 * pending realm action confirmation, then the founding charter, then the leave confirmation, else
 * the kingdom list. Joining, leaving, seceding and founding ask Campaign for a reason string that
 * is empty when the step is allowed; a non-empty reason disables the button and becomes its
 * tooltip, and command results go to CommandFeedback.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// The clan realm panel and kingdom service flow.
    internal sealed class RealmPanel
    {
        /// <summary>
        /// Host that owns all realm view state; the shortcut properties below only read from it, so
        /// any change must be written to Ui directly.
        /// </summary>
        private readonly CampaignUi Ui;
        internal RealmPanel(CampaignUi host) { Ui = host; }
        private Core.Campaign.Campaign C => Ui.C;
        private GUIStyle _heading => Ui._heading;
        private GUIStyle _label => Ui._label;
        /// <summary>
        /// These getters read the host field on every access, so a value written to Ui earlier in
        /// the same pass is seen straight away.
        /// </summary>
        private CampaignUi.RealmAction _realmAction => Ui._realmAction;
        private bool _realmFoundingOpen => Ui._realmFoundingOpen;
        private string _realmKingdomName => Ui._realmKingdomName;
        private bool _realmLeaveConfirmation => Ui._realmLeaveConfirmation;
        private int _realmTab => Ui._realmTab;

        /// <summary>
        /// Closes the panel and returns it to the Kingdoms tab with both scroll positions at the
        /// top. It also clears the sub-views of the diplomacy, council, party and army tabs, so
        /// reopening starts them fresh.
        /// </summary>
        internal void ResetRealmView()
        {
            Ui._realmOpen = Ui._realmLeaveConfirmation = false; Ui._realmTab = 0;
            Ui._realmScroll = Ui._realmHoldingsScroll = Vector2.zero;
            Ui.ResetRealmDiplomacyView(); Ui.ResetCouncilView(); Ui.ResetMilitaryPartyView(); Ui.ResetClanArmyView();
        }

        internal void OpenRealm()
        {
            // Does nothing with no campaign loaded; otherwise the kingdom army review is dropped
            // before the panel opens.
            if (C == null) return; Ui._kingdomArmyReview = null;
            Ui._realmOpen = true; Ui._realmLeaveConfirmation = false;
            Ui.ResetRealmDiplomacyView(); Ui.ResetCouncilView();
            // Opening the realm closes every other full panel listed here and clears the feedback
            // line, so a message from another panel is not shown here.
            Ui._partyOpen = Ui._charactersOpen = Ui._economyOpen = Ui._saveOpen =
                Ui._inspectorOpen = Ui._helpOpen = Ui._historyOpen = false;
            Ui._panelFeedback = ""; Ui._panelFeedbackUntil = 0f;
        }

        /// The realm panel is your clan's affairs: its allegiances and the
        /// things those allegiances owe you.
        internal void DrawRealm(float w, float h)
        {
            // With no player clan there is nothing to show, so the view is reset, which closes the
            // panel, and nothing is drawn this pass.
            var clan = C.State.PlayerClan; if (clan == null) { ResetRealmView(); return; }
            // Name prompt input is handled before any drawing, and the prompt itself is drawn at
            // the end of this method so it sits above the panel.
            Ui.HandleNamePromptInput(w, h); Ui.Dim(w, h);
            // A centred 1180 by 740 sheet; every child rect below is an offset from r.
            var r = Ui.Center(w, h, 1180f, 740f);
            Ui.Document(r, PaperKind.Charter, Ui.CachedHex(clan.Color));
            Ui.DocTitle(new Rect(r.x + 76f, r.y + 18f, 720f, 40f), CampaignUi.Trim(clan.Name, 52), UiIcon.Flag, clan.Name, 54f);
            // The link covers only the trimmed title's measured width, capped at 666, which is the
            // 720 title width less the 54 icon offset.
            Ui.NameLink(new Rect(r.x + 76f + 54f, r.y + 18f, Mathf.Min(666f, Ui._title.CalcSize(new GUIContent(CampaignUi.Trim(clan.Name, 52))).x), 40f), clan.Name, NameLinksPanel.ClanLink(clan.Id));
            Ui.IconValue(new Rect(r.x + 24f, r.y + 76f, 194f, 28f), UiIcon.Gold, clan.Gold.ToString("N0"), "Your clan treasury.");
            // "0.#" shows at most one decimal: 12.34 renown reads "12.3" and 100 reads "100".
            Ui.IconValue(new Rect(r.x + 228f, r.y + 76f, 180f, 28f), UiIcon.Leadership, clan.Renown.ToString("0.#"), "Clan renown. Swearing vassalage requires 100.");
            Ui.IconValue(new Rect(r.x + 420f, r.y + 76f, 174f, 28f), UiIcon.Diplomacy, clan.Influence.ToString("0.#"),
                "Influence pays for council proposals, weighted ballots, calling and keeping kingdom warbands, and army rallies. Full council members earn 1 a day plus a share of battle wins, up to 1000. Leave the kingdom and you lose it.");
            Ui.IconValue(new Rect(r.x + 606f, r.y + 76f, 252f, 28f), UiIcon.Plus, C.DailyIncome(clan.Id).ToString("0") + " / day",
                "Expected taxes and mercenary pay, if the ruler can afford it. Leaves out business income, and can change before dawn.");
            Ui.IconValue(new Rect(r.x + 872f, r.y + 76f, 278f, 28f), UiIcon.Minus, C.DailyExpenses(clan.Id).ToString("0") + " / day",
                "Expected wages for parties, garrisons and governors, plus food at the usual price. Real spending varies.");

            // Each tab lights when _realmTab equals its index 0 to 4. Tabs 1 to 4 fill one shared
            // 1132 by 428 area, and any other value falls through to the Kingdoms view.
            if (Ui.TabButton(new Rect(r.x + 24f, r.y + 122f, 194f, 32f), UiIcon.Crown, "Kingdoms", "Allegiance, kingdom service and holdings.", true, _realmTab == 0)) Ui.SelectRealmTab(0);
            if (Ui.TabButton(new Rect(r.x + 230f, r.y + 122f, 194f, 32f), UiIcon.Party, "Parties", "Send out companions and run your clan's field parties.", true, _realmTab == 1)) Ui.SelectRealmTab(1);
            if (Ui.TabButton(new Rect(r.x + 436f, r.y + 122f, 194f, 32f), UiIcon.Flag, "Army", "Gather companion parties and kingdom warbands, pay their support, share supplies and rally cohesion.", true, _realmTab == 2)) Ui.SelectRealmTab(2);
            if (Ui.TabButton(new Rect(r.x + 642f, r.y + 122f, 194f, 32f), UiIcon.Diplomacy, "Diplomacy", "Kingdom wars, peace agreements and truces.", true, _realmTab == 3)) Ui.SelectRealmTab(3);
            if (Ui.TabButton(new Rect(r.x + 848f, r.y + 122f, 194f, 32f), UiIcon.Chronicle, "Council", "Vote on fiefs, policies, expulsion, war and peace; build relations with other clans.", true, _realmTab == 4)) Ui.SelectRealmTab(4);
            if (_realmTab == 1)
                Ui.DrawMilitaryParties(new Rect(r.x + 24f, r.y + 168f, 1132f, 428f));
            else if (_realmTab == 2)
                Ui.DrawClanArmy(new Rect(r.x + 24f, r.y + 168f, 1132f, 428f));
            else if (_realmTab == 3)
                Ui.DrawRealmDiplomacy(new Rect(r.x + 24f, r.y + 168f, 1132f, 428f));
            else if (_realmTab == 4)
                Ui.DrawCouncil(new Rect(r.x + 24f, r.y + 168f, 1132f, 428f));
            else
            {
                // The Kingdoms tab splits the same area: a 94-high service strip, a 16 gap, then a
                // 318-high body ending at 596, above the feedback row at 610.
                DrawRealmService(new Rect(r.x + 24f, r.y + 168f, 1132f, 94f));
                var body = new Rect(r.x + 24f, r.y + 278f, 1132f, 318f);
                // Order matters: a pending realm action hides founding and departure, and founding
                // hides departure, so only one body view is drawn.
                if (_realmAction != CampaignUi.RealmAction.None) Ui.DrawRealmActionConfirmation(body);
                else if (_realmFoundingOpen) Ui.DrawRealmFounding(body);
                else if (_realmLeaveConfirmation) DrawRealmDeparture(body);
                else DrawRealmKingdoms(body);
            }
            Ui.PanelFeedback(new Rect(r.x + 24f, r.y + 610f, 1132f, 26f), "");

            Ui.PanelFooter(r);
            // Every footer button resets the view first. Family and Ledger then open their own
            // panel and return at once, so the rest of this panel, the name prompt included, is
            // skipped this pass.
            if (Ui.IconButton(new Rect(r.x + 24f, r.yMax - 64f, 190f, 44f), UiIcon.Back, "Campaign", "Return to the campaign map. [K / Escape]")) ResetRealmView();
            if (Ui.IconButton(new Rect(r.x + 228f, r.yMax - 64f, 190f, 44f), UiIcon.Family, "Family", "Your spouse, children, heir, upbringing and courtships. [F]"))
            { ResetRealmView(); Ui.OpenFamily(CampaignUi.FamilyOrigin.Realm); return; }
            if (Ui.IconButton(new Rect(r.x + 928f, r.yMax - 64f, 228f, 44f), UiIcon.Gold, "Ledger", "Inspect treasury transactions."))
            { ResetRealmView(); Ui.OpenEconomy(3); return; }
            Ui.DrawNamePrompt(w, h);
        }

        internal void DrawRealmService(Rect r)
        {
            Ui.Surface(r);
            // The kingdom lookup can come back null, so every use below goes through ?. with a
            // fallback colour, name or empty link.
            var service = C.State.ClanService; var kingdom = C.State.Kingdoms.Get(service.KingdomId);
            // Any kind other than Independent counts as sworn: ruler, vassal or mercenary.
            bool vassal = service.Kind != ClanServiceKind.Independent;
            // An independent clan has no lord to leave, so a leftover leave confirmation is
            // dropped.
            if (!vassal) Ui._realmLeaveConfirmation = false;   // no lord, nothing to confirm
            Ui.Icon(new Rect(r.x + 16f, r.y + 18f, 32f, 32f), vassal ? UiIcon.Diplomacy : UiIcon.Plus, vassal ? CampaignUi.Hex(kingdom?.Color ?? "#c9a361") : Ui.Brass);
            string title = vassal ? kingdom?.Name ?? "Kingdom service" : "Independent";
            // Mercenaries need room for contract figures at x+330, so their title gets 252 wide
            // and 22 characters; other kinds get 502 and 42. The title links only when sworn and
            // the kingdom was found.
            Ui.LabelLink(new Rect(r.x + 62f, r.y + 12f, service.Kind == ClanServiceKind.Mercenary ? 252f : 502f, 28f), new GUIContent(CampaignUi.Trim(title, service.Kind == ClanServiceKind.Mercenary ? 22 : 42), title), _heading, title, vassal && kingdom != null ? NameLinksPanel.KingdomLink(kingdom.Id) : "");
            // Any kind not matched here reads as "Free clan".
            string status = service.Kind == ClanServiceKind.Ruler ? "Ruler" : service.Kind == ClanServiceKind.Mercenary ? "Mercenary" : service.Kind == ClanServiceKind.Vassal ? "Vassal" : "Free clan";
            Ui.IconValue(new Rect(r.x + 62f, r.y + 54f, 242f, 26f), UiIcon.Flag, status, "Who you're sworn to. You share their wars and allies.", Ui.Muted);
            if (service.Kind == ClanServiceKind.Mercenary)
            {
                // Days left are clamped at zero: EndsDay 40 on day 37 gives 3, and on day 42 gives
                // 0 rather than -2.
                long days = Math.Max(0L, service.EndsDay - C.State.Clock.Day);
                Ui.IconValue(new Rect(r.x + 330f, r.y + 19f, 250f, 26f), UiIcon.Clock, days.ToString() + " days", "Ends after the last daily payment. It doesn't renew itself.");
                Ui.IconValue(new Rect(r.x + 610f, r.y + 19f, 256f, 26f), UiIcon.Gold, "50 / day", "Paid by the ruler when they can afford it. Missed pay is just lost.");
                Ui.IconValue(new Rect(r.x + 610f, r.y + 54f, 256f, 26f), UiIcon.Chronicle, service.LastPayment.ToString("N0"), "Most recent retainer payment.", Ui.Muted);
            }
            else if (vassal)
            {
                var held = C.ServiceHoldings().ToList();
                Ui.IconValue(new Rect(r.x + 610f, r.y + 20f, 256f, 26f), UiIcon.Castle, held.Count.ToString(), service.Kind == ClanServiceKind.Ruler
                    ? "Your clan's holdings. Manage wars and peace in Diplomacy."
                    : "Your holdings. Leaving, you can hand them back peacefully or keep them and break away.");
            }
            else
            {
                Ui.IconValue(new Rect(r.x + 610f, r.y + 34f, 282f, 28f), UiIcon.Castle, C.ServiceHoldings().Count().ToString(), "Your holdings. Go to a kingdom's court to serve, or found a kingdom from a town or castle of your own.", Ui.Muted);
                // A blank name is checked as "New Kingdom". The reason only becomes the tooltip;
                // the button stays usable whenever no realm action is pending.
                var foundReason = C.FoundKingdomReason(string.IsNullOrWhiteSpace(_realmKingdomName) ? "New Kingdom" : _realmKingdomName);
                if (Ui.IconButton(new Rect(r.x + 916f, r.y + 24f, 198f, 42f), UiIcon.Crown, "Found kingdom", foundReason.Length > 0 ? foundReason : "Name your kingdom and review the founding charter.", _realmAction == CampaignUi.RealmAction.None))
                {
                    // Opening the charter also drops any leave confirmation, keeping the two body
                    // views exclusive.
                    Ui._realmFoundingOpen = true; Ui._realmLeaveConfirmation = false;
                }
            }
            // Independent clans end here; the rest of the strip is for sworn clans.
            if (!vassal) return;
            // A ruler gets a Diplomacy shortcut in the slot where others get the leave button.
            if (service.Kind == ClanServiceKind.Ruler)
            {
                if (Ui.IconButton(new Rect(r.x + 916f, r.y + 24f, 198f, 42f), UiIcon.Diplomacy, "Diplomacy", "Manage your kingdom's wars and peace agreements.")) Ui.SelectRealmTab(3);
                return;
            }
            // Whether the clan holds fiefs picks the leave rule and the flow. With holdings, a
            // click opens the departure view with its list at the top; without, the clan leaves at
            // once.
            bool hasFiefs = C.ServiceHoldings().Any();
            string reason = C.LeaveServiceReason(hasFiefs);
            string tip = hasFiefs ? "Leave peacefully, or break away with your holdings." : "Leave service. You lose your influence.";
            // Usable only when leaving is allowed and no realm action is pending.
            if (Ui.IconButton(new Rect(r.x + 916f, r.y + 24f, 198f, 42f), UiIcon.Back, "Leave service", reason.Length > 0 ? reason : tip, reason.Length == 0 && _realmAction == CampaignUi.RealmAction.None))
            {
                if (hasFiefs) { Ui._realmLeaveConfirmation = true; Ui._realmHoldingsScroll = Vector2.zero; }
                else Ui.CommandFeedback(C.LeaveService(false));
            }
        }

        internal void DrawRealmKingdoms(Rect r)
        {
            // Eliminated kingdoms are dropped, and sorting by name then id keeps the card order
            // fixed when names tie.
            var kingdoms = C.State.Kingdoms.Where(kingdom => !kingdom.IsEliminated)
                .OrderBy(kingdom => kingdom.Name).ThenBy(kingdom => kingdom.Id).ToList();
            // Two cards per row with 24 kept for the scrollbar: a 1132 width gives innerW 1108 and
            // cardW (1108 - 14) / 2 = 547.
            float innerW = r.width - 24f, gap = 14f, cardW = (innerW - gap) / 2f, cardH = 162f;
            // (count + 1) / 2 rounds the row count up: 5 kingdoms make 3 rows of 174, 522 high,
            // which scrolls inside the 318 body. The height never drops below the view.
            Ui._realmScroll = GUI.BeginScrollView(r, Ui._realmScroll, new Rect(0f, 0f, innerW, Math.Max(r.height, ((kingdoms.Count + 1) / 2) * (cardH + 12f))));
            if (kingdoms.Count == 0)
                Ui.EconomyEmpty(innerW, UiIcon.Crown, "No active kingdoms");
            for (int index = 0; index < kingdoms.Count; index++)
            {
                var kingdom = kingdoms[index];
                // The ruling clan may be null; the leader lookup then runs with an empty id.
                var ruler = C.ServiceRuler(kingdom.Id); var leader = C.State.Heroes.Get(ruler?.LeaderHeroId ?? "");
                // Wars are counted only against kingdoms still in the list.
                var enemies = kingdoms.Where(other => C.State.AtWar(kingdom.Id, other.Id)).ToList();
                // Hostility is judged between the player clan and the ruling clan, not the kingdom
                // itself.
                bool ours = C.State.PlayerClan.KingdomId == kingdom.Id, hostile = C.State.AreHostile(C.State.PlayerClan, ruler);
                // Even indexes go left and odd ones right: index 3 sits at x = cardW + gap, y =
                // 174.
                float x = (index % 2) * (cardW + gap), y = (index / 2) * (cardH + 12f);
                Ui.Surface(new Rect(x, y, cardW, cardH));
                if (ours) Ui.Outline(new Rect(x, y, cardW, cardH), Ui.Brass);
                Ui.Icon(new Rect(x + 14f, y + 14f, 30f, 30f), UiIcon.Crown, CampaignUi.Hex(kingdom.Color));
                Ui.LabelLink(new Rect(x + 56f, y + 10f, cardW - 108f, 30f), new GUIContent(CampaignUi.Trim(kingdom.Name, 33), kingdom.Name), _heading, kingdom.Name, NameLinksPanel.KingdomLink(kingdom.Id));
                Ui.Icon(new Rect(x + cardW - 38f, y + 15f, 24f, 24f), ours ? UiIcon.Leadership : hostile ? UiIcon.Warning : UiIcon.Diplomacy, ours ? Ui.Brass : hostile ? Ui.Muted : Ui.Brass, ours ? "Your kingdom" : hostile ? "At war with your clan" : "At peace with your clan");
                // The name falls back from leader to ruling clan to "No ruler", and the link goes
                // to the hero when one is known, otherwise to the clan.
                Ui.IconValueLink(new Rect(x + 16f, y + 49f, cardW - 32f, 25f), UiIcon.Leadership, CampaignUi.Trim(leader?.Name ?? ruler?.Name ?? "No ruler", 41), "Ruler: " + (leader?.Name ?? "Unavailable") + "\nRuling clan: " + (ruler?.Name ?? "Unavailable"), Ui.Muted, leader?.Name ?? ruler?.Name ?? "", leader != null ? NameLinksPanel.HeroLink(leader.Id) : NameLinksPanel.ClanLink(ruler?.Id));
                // One war reads "1 war", more read "N wars", and the tooltip lists each enemy by
                // name.
                Ui.IconValue(new Rect(x + 16f, y + 81f, cardW - 32f, 25f), enemies.Count > 0 ? UiIcon.Warning : UiIcon.Diplomacy, enemies.Count == 0 ? "At peace" : enemies.Count + (enemies.Count == 1 ? " war" : " wars"), enemies.Count == 0 ? "No active wars with other kingdoms." : "At war with:\n" + string.Join("\n", enemies.Select(enemy => enemy.Name)), Ui.Muted);
                // Both reasons are asked for each card on every pass; an empty one enables its
                // button.
                string mercReason = C.ServiceJoinReason(kingdom.Id, false), vassalReason = C.ServiceJoinReason(kingdom.Id, true);
                float half = (cardW - 42f) / 2f;
                if (Ui.IconButton(new Rect(x + 14f, y + 117f, half, 32f), UiIcon.Sword, "Mercenary", mercReason.Length > 0 ? mercReason : "Sign on for 7 days at 50 denars per day, funded by the ruler. Join this kingdom's wars.", mercReason.Length == 0)) Ui.CommandFeedback(C.JoinKingdomService(kingdom.Id, false));
                if (Ui.IconButton(new Rect(x + 28f + half, y + 117f, half, 32f), UiIcon.Flag, "Swear vassalage", vassalReason.Length > 0 ? vassalReason : "Swear allegiance and join this kingdom's wars. Renown required: 100.", vassalReason.Length == 0)) Ui.CommandFeedback(C.JoinKingdomService(kingdom.Id, true));
            }
            GUI.EndScrollView();
        }

        internal void DrawRealmDeparture(Rect r)
        {
            // Sorting by type, name and id keeps the holding rows in a fixed order.
            var holdings = C.ServiceHoldings().OrderBy(s => s.Type).ThenBy(s => s.Name).ThenBy(s => s.Id).ToList();
            var ruler = C.ServiceRuler(C.State.ClanService.KingdomId);
            Ui.Icon(new Rect(r.x + 4f, r.y + 3f, 28f, 28f), UiIcon.Warning, Ui.Brass);
            GUI.Label(new Rect(r.x + 46f, r.y, r.width - 58f, 28f), "Leave kingdom", _heading);
            GUI.Label(new Rect(r.x + 4f, r.y + 39f, r.width - 16f, 42f), "Return holdings to " + (ruler?.Name ?? "the ruler") + ", or keep them and declare independence. Either way you lose your influence.", _label);
            // The list leaves 86 above for the heading and text and 58 below for the buttons, 144
            // in all.
            var list = new Rect(r.x, r.y + 86f, r.width, r.height - 144f);
            float inner = r.width - 24f;
            // Each row takes 54: a 48-high card and a 6 gap.
            Ui._realmHoldingsScroll = GUI.BeginScrollView(list, Ui._realmHoldingsScroll, new Rect(0f, 0f, inner, Math.Max(list.height, holdings.Count * 54f)));
            for (int index = 0; index < holdings.Count; index++)
            {
                var settlement = holdings[index]; float row = index * 54f;
                Ui.Surface(new Rect(0f, row, inner, 48f));
                // Project and governor notes are added to the tooltip only when the holding has a
                // project or a governor.
                string projectNote = !string.IsNullOrEmpty(settlement.Management?.ProjectId) ? "\nIf returned: " + C.ProjectName(settlement.Management.ProjectId) + " is cancelled, no refund. Breaking away keeps it." : "";
                string governorNote = C.SettlementGovernor(settlement) != null ? "\nHand it back and your governor leaves for a friendly refuge. Break away and they stay." : "";
                Ui.IconValueLink(new Rect(14f, row + 11f, inner - 380f, 26f), CampaignUi.SelectionSettlementIcon(settlement.Type), CampaignUi.Trim(settlement.Name, 47), settlement.Name + projectNote + governorNote, null, settlement.Name, NameLinksPanel.SettlementLink(settlement.Id));
                // Garrison and prisoner figures each add hero count to troop count.
                Ui.IconValue(new Rect(inner - 342f, row + 11f, 150f, 26f), UiIcon.Shield, (settlement.Garrison.TotalTroops + settlement.Garrison.Heroes.Count).ToString(), "Garrison troops and heroes stay with this holding.");
                Ui.IconValue(new Rect(inner - 168f, row + 11f, 150f, 26f), UiIcon.Prisoners, (settlement.Prisoners.TotalTroops + settlement.Prisoners.Heroes.Count).ToString(), "Dungeon prisoners stay with this holding.");
            }
            GUI.EndScrollView();
            if (Ui.IconButton(new Rect(r.x, r.yMax - 42f, 224f, 42f), UiIcon.Back, "Stay in service", "Keep your allegiance and holdings.")) Ui._realmLeaveConfirmation = false;
            // Checked with holdings present, matching the button's hand-back path.
            string blockedService = C.LeaveServiceReason(true);
            // After the command the confirmation closes whatever the result, and the outcome shows
            // through CommandFeedback.
            if (Ui.IconButton(new Rect(r.x + 240f, r.yMax - 42f, 422f, 42f), UiIcon.Flag, "Return " + holdings.Count + " holdings & leave", blockedService.Length > 0 ? blockedService : "Leave. Every listed settlement goes back to the ruler with its garrison, dungeon and finished buildings. Unfinished projects are lost, governors leave, and so does all your influence.", blockedService.Length == 0))
            { Ui.CommandFeedback(C.LeaveService(true)); Ui._realmLeaveConfirmation = false; }
            string blockedSecession = C.SecedeKingdomReason();
            // Hands the Secede action and current kingdom id to BeginRealmAction; whenever
            // _realmAction is not None, DrawRealm draws its confirmation instead of this view.
            if (Ui.IconButton(new Rect(r.x + 678f, r.yMax - 42f, r.width - 678f, 42f), UiIcon.Sword, "Keep fiefs & secede", blockedSecession.Length > 0 ? blockedSecession : "Look at breaking away: keep everything, lose your influence, and go to war with your old kingdom.", blockedSecession.Length == 0))
                Ui.BeginRealmAction(CampaignUi.RealmAction.Secede, C.State.ClanService.KingdomId);
        }
    }
}
