/*
 * Draws the developer diplomacy page in two columns: on the left a scrolling list of every realm
 * with its stance toward the player's faction, and on the right the actions for the chosen realm
 * plus actions for all realms. The chosen realm's id is kept on the host in _devDiplomacyKingdom,
 * so it lasts from frame to frame. Clicking a row sets it, and each frame the right column looks
 * it up again. Boxes, lists, rows and buttons come from the developer campaign panel, and every
 * button calls a developer method on the campaign.
 */
using System.Collections.Generic;
using System.Globalization;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The developer Diplomacy page: pick a realm, then make or break agreements with it, force
    /// tribute peace or a call to war, weaken it or end its ruler; plus the realm-wide council, AI
    /// diplomacy and army cheats.
    /// </summary>
    internal sealed class DeveloperDiplomacyPanel
    {
        private readonly CampaignUi Ui;

        internal DeveloperDiplomacyPanel(CampaignUi host)
        {
            Ui = host;
        }

        /// <summary>
        /// C and Dev are read through the host on every use, so this panel keeps no campaign or
        /// panel reference of its own.
        /// </summary>
        private Campaign C => Ui.C;
        private DeveloperCampaignPanel Dev => Ui.DeveloperCampaignPanel;

        internal void DrawDeveloperDiplomacyTab(Rect body)
        {
            // The player's faction id, used as the first side of every stance query below.
            string me = C.State.FactionOf(C.State.PlayerClan);
            List<Kingdom> kingdoms = C.DeveloperKingdoms();
            Rect realms = new Rect(body.x, body.y, 540f, body.height);
            Dev.DevBox(realms, "Realms");
            Dev.DevList(new Rect(realms.x + 14f, realms.y + 34f, realms.width - 28f, realms.height - 48f), ref Ui._devDiplomacyScroll,
                kingdoms.Count, 34f, (row, i) =>
                {
                    Kingdom k = kingdoms[i];
                    // The first match wins: war, then alliance, then trade, then peace. In war the
                    // advantage gets a sign and two decimals in the invariant culture, so 0.25
                    // shows "+0.25", -0.1 shows "-0.10" and zero shows "0".
                    string stance = C.State.AtWar(me, k.Id) ? "At war · " + C.WarAdvantage(me, k.Id).ToString("+0.00;-0.00;0", CultureInfo.InvariantCulture)
                        : C.Allied(me, k.Id) ? "Allied" : C.HasTradeAgreement(me, k.Id) ? "Trade" : "At peace";
                    // When DevRow reports a click, this realm becomes the selection, and the right
                    // column shows it from the next lookup on.
                    if (Dev.DevRow(row, k.Id == Ui._devDiplomacyKingdom, k.Name, stance,
                            k.Name + " · " + stance + (C.State.AtWar(me, k.Id) ? "\n(the war's balance for you)" : "")))
                    {
                        Ui._devDiplomacyKingdom = k.Id;
                    }
                }, "No other kingdoms.");

            Rect right = new Rect(realms.xMax + 16f, body.y, body.xMax - realms.xMax - 16f, body.height);
            // A null selection is passed to Get as an empty id. While chosen is null, on is false
            // and every button in this box is disabled.
            Kingdom chosen = C.State.Kingdoms.Get(Ui._devDiplomacyKingdom ?? "");
            Rect with = new Rect(right.x, right.y, right.width, 220f);
            Dev.DevBox(with, chosen == null ? "Choose a realm" : "With " + chosen.Name);
            string id = chosen?.Id;
            bool on = chosen != null;
            // allied and trade are read once per frame and used for both the label and the value
            // passed on, so a click always asks for the opposite of what the button showed.
            bool allied = on && C.Allied(me, id), trade = on && C.HasTradeAgreement(me, id);
            // Three buttons per row with two 6-pixel gaps. For example, a 600-wide box gives w =
            // (600 - 28 - 12) / 3 ≈ 186.7.
            float x = with.x + 14f, y = with.y + 36f, w = (with.width - 28f - 12f) / 3f;
            Dev.DevAction(new Rect(x, y, w, 34f), allied ? "End alliance" : "Alliance",
                allied ? "Break the alliance now." : "Ally with the realm now, making peace first.", () => C.DeveloperAlliance(id, !allied), on);
            Dev.DevAction(new Rect(x + w + 6f, y, w, 34f), trade ? "End trade" : "Trade agreement",
                trade ? "End the trade agreement now." : "Sign a trade agreement now, making peace first.", () => C.DeveloperTradeAgreement(id, !trade), on);
            Dev.DevAction(new Rect(x + 2f * (w + 6f), y, w, 34f), "Calls you to war",
                "The realm (allied first if need be) calls you to war against a third realm.", () => C.DeveloperAllyCallsYou(id), on);
            y += 42f;
            Dev.DevAction(new Rect(x, y, w, 34f), "Tribute: they pay",
                "War then peace at once, with the realm paying you tribute.", () => C.DeveloperTributePeace(id, true), on);
            Dev.DevAction(new Rect(x + w + 6f, y, w, 34f), "Tribute: you pay",
                "War then peace at once, with you paying the realm tribute.", () => C.DeveloperTributePeace(id, false), on);
            Dev.DevAction(new Rect(x + 2f * (w + 6f), y, w, 34f), "Weaken",
                "Halve the realm's lords' troops and its garrisons not under siege.", () => C.DeveloperWeakenKingdom(id), on);
            y += 42f;
            Dev.DevAction(new Rect(x, y, w, 34f), "Ruler dies",
                "The realm's ruler dies now; its council elects a successor.", () => C.DeveloperRulerDies(id), on);

            // This box sits 16 pixels under the first. Its buttons pass no realm id and no on
            // flag, so they do not depend on a selection. x and w are reused because both boxes
            // share the column's width.
            Rect realmWide = new Rect(right.x, with.yMax + 16f, right.width, 130f);
            Dev.DevBox(realmWide, "Councils and armies");
            y = realmWide.y + 36f;
            Dev.DevAction(new Rect(x, y, w, 34f), "Close votes", "Decide every council vote now.", () => C.DeveloperCloseCouncilVotes());
            Dev.DevAction(new Rect(x + w + 6f, y, w, 34f), "AI diplomacy", "Let the AI realms make pacts and calls to war now.", () => C.DeveloperRunAiDiplomacy());
            y += 42f;
            Dev.DevAction(new Rect(x, y, w, 34f), "Gather armies", "Every realm at war gathers an army now.", () => C.DeveloperGatherArmies());
            Dev.DevAction(new Rect(x + w + 6f, y, w, 34f), "Go to an army", "Move your party beside a gathered army.", () => C.DeveloperGoToArmy());
        }
    }
}
