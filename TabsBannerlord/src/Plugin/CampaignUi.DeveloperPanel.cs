/*
 * Opens, draws and closes the developer tools screen, and turns F8 and Escape into those actions.
 * Everything it changes (the screen, the selected tab and the feedback line) lives on the host
 * CampaignUi. Campaign tabs appear only while a campaign is loaded and no developer siege is
 * running. Otherwise a campaign tab is forced back to the siege test tab, both on opening and on
 * every draw. Drawing a test tab can start a battle, and then the draw returns at once without the
 * footer.
 */
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Diagnostics;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    // The developer panel and its keyboard shortcuts.
    internal sealed class DeveloperPanel
    {
        private readonly CampaignUi Ui;

        internal DeveloperPanel(CampaignUi host)
        {
            Ui = host;
        }

        private Campaign C => Ui.C;
        private UiScreen Screen => Ui.Screen;
        private CampaignUi.DeveloperTab _developerTab => Ui._developerTab;
        private GUIStyle _muted => Ui._muted;
        private BannerlordPlugin _p => Ui._p;

        /// <summary>
        /// Campaign tools need a loaded campaign and no running developer siege.
        /// </summary>
        internal bool DeveloperCampaignTools => C != null && !_p.IsDeveloperSiege;

        internal void OpenDeveloperTools()
        {
            // The panel never opens over a battle in progress.
            if (_p.ActiveBattle != null)
            {
                return;
            }
            Ui.SuspendMap();
            Ui.ClearHeroRetrainingReview();
            // Without campaign tools a campaign tab can't be drawn, so the selection falls back to
            // the siege test.
            if (!DeveloperCampaignTools && !CampaignUi.IsTestTab(Ui._developerTab))
            {
                Ui._developerTab = CampaignUi.DeveloperTab.Siege;
            }
            // Zeroing the feedback text and its expiry hides the previous visit's message.
            Ui._panelFeedback = "";
            Ui._panelFeedbackUntil = 0f;
            Ui.Screen = UiScreen.Developer;
        }

        internal void CloseDeveloperTools()
        {
            Ui.StopDeveloperSkip("");
            // While a developer siege runs, closing first tries to return from it. If that fails
            // the panel stays open.
            if (_p.IsDeveloperSiege && !_p.ReturnFromDeveloperSiege())
            {
                return;
            }
            // With a campaign loaded, closing goes back to the map; without one it goes to the
            // start screen.
            if (C != null)
            {
                Ui.OpenMap();
                return;
            }
            Ui.OpenStartScreen();
        }

        internal void HandleDeveloperShortcut()
        {
            Event current = Event.current;
            // Only key presses count, and none while a battle is in progress.
            if (current.type != EventType.KeyDown || _p.ActiveBattle != null)
            {
                return;
            }
            if (Screen == UiScreen.Developer && (current.keyCode == KeyCode.Escape || current.keyCode == KeyCode.F8))
            {
                CloseDeveloperTools();
                // Use() consumes the event so later GUI code this frame doesn't act on the same
                // key again.
                current.Use();
                return;
            }
            // F8 opens the panel from the start screen when developer tools are enabled in the
            // settings. It also opens from the map when campaign dev tools are on, provided a
            // developer siege is running or no modal is taking input.
            if (current.keyCode == KeyCode.F8
                && ((Screen == UiScreen.Start && _p.CfgDeveloperTools.Value) || (Screen == UiScreen.Map && Ui.CampaignDevTools && (_p.IsDeveloperSiege || !Ui.IsModalOpenForInput()))))
            {
                OpenDeveloperTools();
                current.Use();
            }
        }

        internal void DrawDeveloperTools(float w, float h)
        {
            Ui.TableBackdrop(w, h);
            bool campaignTools = DeveloperCampaignTools;
            // This check runs every frame, so losing campaign tools while the panel is open still
            // moves the view onto a test tab.
            if (!campaignTools && !CampaignUi.IsTestTab(_developerTab))
            {
                Ui._developerTab = CampaignUi.DeveloperTab.Siege;
            }
            // The panel is an 1180 × 820 card centred on the screen.
            Rect card = Ui.Center(w, h, 1180f, 820f);
            Ui.Document(card, PaperKind.Ledger);
            Ui.DocTitle(new Rect(card.x + 70f, card.y + 22f, card.width - 160f, 40f), "Developer tools", UiIcon.Engineering, null, 48f);
            GUI.Label(new Rect(card.x + 24f, card.y + 70f, card.width - 48f, 22f), CampaignUi.IsTestTab(_developerTab)
                ? (_developerTab == CampaignUi.DeveloperTab.Siege ? "Temporary siege" : "Temporary open-field battle") + " · Your campaign and saves stay unchanged"
                : "Campaign tools change this campaign · The changes are kept when it is next saved", _muted);
            float tabsX = card.x + 24f;
            float tabY = card.y + 100f;
            if (Ui.TabButton(new Rect(tabsX, tabY, 160, 34), UiIcon.Siege, "Siege tests", "Disposable siege battles and a construction camp.", true, _developerTab == CampaignUi.DeveloperTab.Siege))
            {
                Ui._developerTab = CampaignUi.DeveloperTab.Siege;
            }
            if (Ui.TabButton(new Rect(tabsX + 168, tabY, 190, 34), UiIcon.Flag, "Battlefield tests", "Disposable open-field battles on a built battlefield you choose: ground, region, river, hill, shore, village, camp and more.", true, _developerTab == CampaignUi.DeveloperTab.Field))
            {
                Ui._developerTab = CampaignUi.DeveloperTab.Field;
            }
            // The four campaign tabs are drawn only with campaign tools, while both test tabs are
            // always drawn.
            if (campaignTools)
            {
                if (Ui.TabButton(new Rect(tabsX + 366, tabY, 176, 34), UiIcon.Hero, "Clan & heroes", "Money, renown, influence, and your heroes' levels, focus, perks and skills.", true, _developerTab == CampaignUi.DeveloperTab.Clan))
                {
                    Ui._developerTab = CampaignUi.DeveloperTab.Clan;
                }
                if (Ui.TabButton(new Rect(tabsX + 550, tabY, 176, 34), UiIcon.Party, "Party & horses", "Healing, food, troops and horses.", true, _developerTab == CampaignUi.DeveloperTab.Party))
                {
                    Ui._developerTab = CampaignUi.DeveloperTab.Party;
                }
                if (Ui.TabButton(new Rect(tabsX + 734, tabY, 176, 34), UiIcon.Map, "World", "Skip time, teleport, war and peace, and clan relations.", true, _developerTab == CampaignUi.DeveloperTab.World))
                {
                    Ui._developerTab = CampaignUi.DeveloperTab.World;
                }
                if (Ui.TabButton(new Rect(tabsX + 918, tabY, 176, 34), UiIcon.Diplomacy, "Diplomacy", "Alliances, trade, tribute, calls to war, elections, the war's balance and AI armies.", true, _developerTab == CampaignUi.DeveloperTab.Diplomacy))
                {
                    Ui._developerTab = CampaignUi.DeveloperTab.Diplomacy;
                }
            }
            Ui.Divider(card.x + 24f, tabY + 46f, card.width - 48f);
            // The body runs from 60 px under the tab row to 8 px above the footer divider at 70 px
            // from the card's bottom.
            Rect body = new Rect(card.x + 24f, tabY + 60f, card.width - 48f, card.yMax - 70f - (tabY + 60f) - 8f);
            // Only campaign tabs ask the campaign for a reason. The fallback above means a
            // campaign tab is selected only when C is set. A non-empty reason replaces the tab's
            // body.
            string developerReason = CampaignUi.IsTestTab(_developerTab) ? "" : C.DeveloperCampaignReason();
            if (developerReason.Length > 0)
            {
                // Never technical text: say, plainly, what to do instead.
                GUI.Label(new Rect(body.x, body.y, body.width, 40f), developerReason, _muted);
            }
            else if (_developerTab == CampaignUi.DeveloperTab.Clan)
            {
                Ui.DrawDeveloperClanTab(body);
            }
            else if (_developerTab == CampaignUi.DeveloperTab.Party)
            {
                Ui.DrawDeveloperPartyTab(body);
            }
            else if (_developerTab == CampaignUi.DeveloperTab.World)
            {
                Ui.DrawDeveloperWorldTab(body);
            }
            else if (_developerTab == CampaignUi.DeveloperTab.Diplomacy)
            {
                Ui.DrawDeveloperDiplomacyTab(body);
            }
            else if (_developerTab == CampaignUi.DeveloperTab.Field)
            {
                // A true result means a battle began, so the footer is skipped.
                if (Ui.DrawDeveloperFieldTab(body))
                {
                    return; // A developer field test began.
                }
            }
            else if (Ui.DrawDeveloperSiegeTab(body))
            {
                return; // A developer siege test began.
            }
            Ui.Divider(card.x + 24f, card.yMax - 70f, card.width - 48f);
            // The label reads "Back" without a campaign and "Return to campaign" with one, and
            // both close the panel.
            if (Ui.IconButton(new Rect(card.x + 24f, card.yMax - 54f, 250f, 38f), UiIcon.Back, C == null ? "Back" : "Return to campaign", "Close developer tools. [Escape / F8]", true, false))
            {
                CloseDeveloperTools();
            }
            // The feedback line is shown only under campaign tabs.
            if (!CampaignUi.IsTestTab(_developerTab))
            {
                Ui.PanelFeedback(new Rect(card.x + 292f, card.yMax - 50f, card.width - 316f, 34f), "");
            }
        }
    }
}
