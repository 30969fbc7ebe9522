/*
 * Gives other code one entry point on CampaignUi for many panel features, most of which are
 * one-line calls into panel objects, and also runs the 3D party figures on the campaign map. Each
 * pass, ChoosePartyFigures picks the ids of visible parties nearest the view centre, and
 * ShowPartyFigure shows each one as its leader or a chosen unit while sharing a build counter
 * across the pass. SettlePartyFigures then hides figures whose ids are not in _partyFiguresShown
 * and disposes those unseen past the forget time. Three collections hold this shared state: the
 * figures by party id, last-seen times and the ids shown. The file also opens the Discord invite,
 * switches to the sandbox maps screen and draws the night-visibility slider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using Party = TabsBannerlord.Core.State.Party;
using PartyKind = TabsBannerlord.Core.State.PartyKind;
using PartyState = TabsBannerlord.Core.State.PartyState;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class CampaignUi
    {
        /// <summary>
        /// Most members from here down pass their arguments unchanged to a panel object, so the
        /// behaviour lives in those panels and changing a signature here means changing the panel's
        /// matching member too.
        /// </summary>
        internal void DrawHereMarks(Vector2 pos, float size)
        {
            HereMarkerPanel.DrawHereMarks(pos, size);
        }

        internal bool HideoutAssaultOpen => HideoutsPanel.HideoutAssaultOpen;

        internal float DrawHideoutSelection(TabsBannerlord.Core.State.Settlement s, float x, float y, float bw)
        {
            return HideoutsPanel.DrawHideoutSelection(s, x, y, bw);
        }

        internal void CloseHideoutAssault()
        {
            HideoutsPanel.CloseHideoutAssault();
        }

        internal void DrawHideoutAssault(float w, float h)
        {
            HideoutsPanel.DrawHideoutAssault(w, h);
        }

        internal void ShowHideoutChief()
        {
            HideoutsPanel.ShowHideoutChief();
        }

        internal void CachedPanel(string key, Rect rect, float interval, object version, bool shadow, Action draw)
        {
            HudCachePanel.CachedPanel(key, rect, interval, version, shadow, draw);
        }

        internal void EnsureIconStyles()
        {
            IconsPanel.EnsureIconStyles();
        }

        internal void Hint(Rect r, string tooltip)
        {
            IconsPanel.Hint(r, tooltip);
        }

        internal void Icon(Rect r, UiIcon icon, Color? tint = null, string tooltip = null)
        {
            IconsPanel.Icon(r, icon, tint, tooltip);
        }

        internal bool IconButton(Rect r, UiIcon icon, string text, string tooltip, bool enabled = true, bool accent = false)
        {
            return IconsPanel.IconButton(r, icon, text, tooltip, enabled, accent);
        }

        internal bool BlueButton(Rect r, UiIcon icon, string text, string tooltip)
        {
            return IconsPanel.BlueButton(r, icon, text, tooltip);
        }

        internal bool TabButton(Rect r, UiIcon icon, string text, string tooltip, bool enabled = true, bool selected = false)
        {
            return IconsPanel.TabButton(r, icon, text, tooltip, enabled, selected);
        }

        internal void IconValue(Rect r, UiIcon icon, string value, string tooltip = null, Color? tint = null)
        {
            IconsPanel.IconValue(r, icon, value, tooltip, tint);
        }

        internal void IconStatCard(Rect r, UiIcon icon, string value, string label, string tooltip = null)
        {
            IconsPanel.IconStatCard(r, icon, value, label, tooltip);
        }

        internal void ProgressBar(Rect r, float fraction, Color? tint = null)
        {
            IconsPanel.ProgressBar(r, fraction, tint);
        }

        internal UiIcon UnitIcon(string unitId)
        {
            return IconsPanel.UnitIcon(unitId);
        }

        internal void OpenJournal(int tab = 0, string select = "")
        {
            JournalPanel.OpenJournal(tab, select);
        }

        internal void CloseJournal()
        {
            JournalPanel.CloseJournal();
        }

        internal void DrawJournal(float w, float h)
        {
            JournalPanel.DrawJournal(w, h);
        }

        internal Rect MapTrackerRect => JournalPanel.MapTrackerRect;

        internal void DrawQuestTracker()
        {
            JournalPanel.DrawQuestTracker();
        }

        internal void DrawSitesAndQuestMarker()
        {
            JournalPanel.DrawSitesAndQuestMarker();
        }

        internal Rect MapExploreRect => JournalPanel.MapExploreRect;

        internal bool ExploreVisible => JournalPanel.ExploreVisible;

        internal void DrawExploreButton()
        {
            JournalPanel.DrawExploreButton();
        }

        internal bool DismissKingdomArmyConfirmation()
        {
            return KingdomArmyPanel.DismissKingdomArmyConfirmation();
        }

        internal void DrawKingdomArmy(Rect r)
        {
            KingdomArmyPanel.DrawKingdomArmy(r);
        }

        internal void DrawKingdomArmyCallConfirmation(Rect r)
        {
            KingdomArmyPanel.DrawKingdomArmyCallConfirmation(r);
        }

        internal void UpdateMapEffects()
        {
            MapEffectsPanel.UpdateMapEffects();
        }

        internal bool SiegeCampDisplay(Party p, Vec2 shown, out Vec2 camp)
        {
            return MapEffectsPanel.SiegeCampDisplay(p, shown, out camp);
        }

        /// <summary>
        /// Creates the meeting panel on first access and keeps it in _meetingPanel, so the
        /// MeetingOpen, UpdateMeeting, CloseMeeting and DrawMeeting forwarders below all act on one
        /// instance, constructed with this CampaignUi as its owner.
        /// </summary>
        internal MeetingPanel MeetingPanel => _meetingPanel ?? (_meetingPanel = new MeetingPanel(this));

        internal bool MeetingOpen => MeetingPanel.MeetingOpen;

        internal void UpdateMeeting()
        {
            MeetingPanel.UpdateMeeting();
        }

        internal void CloseMeeting()
        {
            MeetingPanel.CloseMeeting();
        }

        internal void DrawMeeting(float w, float h)
        {
            MeetingPanel.DrawMeeting(w, h);
        }

        internal void DrawMilitaryBudget(Rect r, MilitaryPartyState record)
        {
            MilitaryBudgetsPanel.DrawMilitaryBudget(r, record);
        }

        internal void ResetMilitaryPartyView()
        {
            MilitaryPartiesPanel.ResetMilitaryPartyView();
        }

        internal void OpenMilitaryParties()
        {
            MilitaryPartiesPanel.OpenMilitaryParties();
        }

        internal void DrawMilitaryParties(Rect r)
        {
            MilitaryPartiesPanel.DrawMilitaryParties(r);
        }

        internal bool NamePromptOpen => NameLinksPanel.NamePromptOpen;

        internal void CloseNamePrompt()
        {
            NameLinksPanel.CloseNamePrompt();
        }

        internal void EncyclopediaName(Rect r, string name, GUIStyle style, string personId)
        {
            NameLinksPanel.EncyclopediaName(r, name, style, personId);
        }

        internal void DrawEncyclopediaName(Rect r, string name, GUIStyle style)
        {
            NameLinksPanel.DrawEncyclopediaName(r, name, style);
        }

        internal void EncyclopediaNameInput(Rect r, string name, GUIStyle style, string personId)
        {
            NameLinksPanel.EncyclopediaNameInput(r, name, style, personId);
        }

        internal void HandleNamePromptInput(float w, float h)
        {
            NameLinksPanel.HandleNamePromptInput(w, h);
        }

        internal void NameLink(Rect hit, string name, string link)
        {
            // Unlike the other name-link forwarders, this one supplies a fixed -1f as
            // NameLinksPanel.NameLink's last argument, so callers of this overload cannot set it.
            NameLinksPanel.NameLink(hit, name, link, -1f);
        }

        internal void LabelLink(Rect r, GUIContent content, GUIStyle style, string name, string link)
        {
            NameLinksPanel.LabelLink(r, content, style, name, link);
        }

        internal void IconValueLink(Rect r, UiIcon icon, string value, string tooltip, Color? tint, string name, string link)
        {
            NameLinksPanel.IconValueLink(r, icon, value, tooltip, tint, name, link);
        }

        internal void CloseEncyclopedia()
        {
            NameLinksPanel.CloseEncyclopedia();
        }

        internal void DrawNamePrompt(float w, float h)
        {
            NameLinksPanel.DrawNamePrompt(w, h);
        }

        internal void HandleOverlayKeys()
        {
            NavigationPanel.HandleOverlayKeys();
        }

        internal Rect MapResourcesRect => NavigationPanel.MapResourcesRect;

        internal Rect MapSelectionRect => NavigationPanel.MapSelectionRect;

        internal Rect MapClockRect => NavigationPanel.MapClockRect;

        internal bool IsPointerOverMapUi(Vector2 pointer)
        {
            return NavigationPanel.IsPointerOverMapUi(pointer);
        }

        internal void DrawMapTools(float w, float h)
        {
            NavigationPanel.DrawMapTools(w, h);
        }

        internal void DrawHelp(float w, float h)
        {
            NavigationPanel.DrawHelp(w, h);
        }

        internal bool CanFocusEconomyTarget(string id)
        {
            return ObjectivesPanel.CanFocusEconomyTarget(id);
        }

        internal void FocusEconomyTarget(string id)
        {
            ObjectivesPanel.FocusEconomyTarget(id);
        }

        internal string ArmyMarkerDetail(Party p)
        {
            return PactsPanel.ArmyMarkerDetail(p);
        }

        internal string ArmyDistanceLabel(Party party, out string tip)
        {
            return PactsPanel.ArmyDistanceLabel(party, out tip);
        }

        internal static string WarBalanceLabel(double advantage)
        {
            return PactsPanel.WarBalanceLabel(advantage);
        }

        internal string PactSummary(string faction, string other)
        {
            return PactsPanel.PactSummary(faction, other);
        }

        internal void DrawPendingCall(Rect r, CallToWarRequest call)
        {
            PactsPanel.DrawPendingCall(r, call);
        }

        internal void DrawPeaceNegotiation(Rect r)
        {
            PactsPanel.DrawPeaceNegotiation(r);
        }

        internal void DrawCallToWar(Rect r)
        {
            PactsPanel.DrawCallToWar(r);
        }

        internal Rect DrawArmyViewSwitch(Rect r)
        {
            return PactsPanel.DrawArmyViewSwitch(r);
        }

        internal void DrawRealmArmies(Rect r)
        {
            PactsPanel.DrawRealmArmies(r);
        }

        internal Rect Center(float w, float h, float pw, float ph)
        {
            return PanelsPanel.Center(w, h, pw, ph);
        }

        internal void Dim(float w, float h)
        {
            PanelsPanel.Dim(w, h);
        }

        internal void TableBackdrop(float w, float h)
        {
            PanelsPanel.TableBackdrop(w, h);
        }

        internal bool CampaignDevTools => PanelsPanel.CampaignDevTools;

        internal bool CampaignInspector => PanelsPanel.CampaignInspector;

        internal void CommandFeedback(CommandResult result)
        {
            PanelsPanel.CommandFeedback(result);
        }

        internal void PanelFeedback(Rect r, string fallback = "")
        {
            PanelsPanel.PanelFeedback(r, fallback);
        }

        internal void DrawStart(float w, float h)
        {
            PanelsPanel.DrawStart(w, h);
        }

        internal void DrawLoad(float w, float h)
        {
            PanelsPanel.DrawLoad(w, h);
        }

        internal void DrawSettlement(float w, float h)
        {
            PanelsPanel.DrawSettlement(w, h);
        }

        internal void DrawEncounter(float w, float h)
        {
            PanelsPanel.DrawEncounter(w, h);
        }

        internal void DrawDeployment(float w, float h)
        {
            PanelsPanel.DrawDeployment(w, h);
        }

        internal void DrawBattleHud(float w, float h)
        {
            PanelsPanel.DrawBattleHud(w, h);
        }

        internal void DrawBattleFeed(BattleSession battle, float w, float h)
        {
            PanelsPanel.DrawBattleFeed(battle, w, h);
        }

        internal void DrawReport(float w, float h)
        {
            PanelsPanel.DrawReport(w, h);
        }

        internal static string Trim(string s, int n)
        {
            return PanelsPanel.Trim(s, n);
        }

        internal void DrawPartyScreen(float w, float h)
        {
            PanelsPanel.DrawPartyScreen(w, h);
        }

        internal void DrawSaveDialog(float w, float h)
        {
            PanelsPanel.DrawSaveDialog(w, h);
        }



        internal void OpenDiscord()
        {
            // The call is wrapped so a failure to launch the browser does not escape into the GUI
            // pass: the exception message goes to the log as a warning, and the invite itself is
            // shown in the notice so the player can still reach it by hand.
            try { Application.OpenURL(DiscordInvite); }
            catch (Exception ex)
            {
                _p.Log.LogWarning("[ui] could not open the Discord link: " + ex.Message);
                _p.Notice = "Couldn't open your browser. The Discord invite is " + DiscordInvite;
            }
        }

        internal void DrawInspector(float w, float h)
        {
            PanelsPanel.DrawInspector(w, h);
        }

        /// <summary>
        /// The parties nearest the centre of the map view. A reserve: only this many keep a soldier formation, because every formation
        /// is a set of soldier entities in a Domain and a world with hundreds of parties would make hundreds. Parties off screen
        /// are filtered first: nobody is looking at them.
        /// </summary>
        private HashSet<string> ChoosePartyFigures()
        {
            // The reference point is half of _mapRect's width and height, and the distances below
            // are measured from it, so parties nearer that point win the limited figure slots.
            var center = new Vector2(_mapRect.width / 2f, _mapRect.height / 2f);
            // The limit comes from config, or from MaxPartyFigures when the entry is null, and is
            // clamped to 0..40. A setting of 55 becomes 40, and -3 becomes 0, which makes Take
            // return nothing, so no party gets a figure.
            var cap = Mathf.Clamp(_p.CfgPartyFigures?.Value ?? MaxPartyFigures, 0, 40);
            // The first filter drops the player's own party by id and any party of kind MainParty,
            // keeps only parties that are mobile or entering a settlement, and keeps only those
            // the player knows of and that are not hidden on the map. Ties in screen distance are
            // broken by ordinal id so the chosen set stays stable between frames, and the set uses
            // the same ordinal comparer for lookups.
            return new HashSet<string>(C.State.Parties
                .Where(p => p.Id != C.State.PlayerPartyId && p.Kind != PartyKind.MainParty
                    && (p.State == PartyState.Mobile || p.State == PartyState.EnteringSettlement)
                    && C.IsKnownToPlayer(p) && !C.HiddenOnMap(p))
                .Where(p => MapPointVisible(WorldToScreen(PartyDisplayPosition(p))))
                .Select(p => (p.Id, Distance: Vector2.Distance(WorldToScreen(PartyDisplayPosition(p)), center)))
                .OrderBy(p => p.Distance).ThenBy(p => p.Id, StringComparer.Ordinal)
                .Take(cap).Select(p => p.Id), StringComparer.Ordinal);
        }

        private UnitDef FigureUnit(Party p)
        {
            // Stacks with healthy troops are tried largest first, ties going to the ordinally
            // smaller unit id. A party with 12 healthy of unit B and 12 of unit A tries A before
            // B.
            foreach (var stack in p.Troops.Stacks.Where(s => s.Healthy > 0).OrderByDescending(s => s.Healthy).ThenBy(s => s.UnitId, StringComparer.Ordinal))
            {
                var unit = C.UnitDef(stack.UnitId);
                // A unit is accepted only if it has a TABS unit id, takes one slot, is not
                // mounted, has a workload of at most 2, and the adapter has a blueprint for it.
                // The first stack that passes decides the figure.
                if (unit != null && !string.IsNullOrEmpty(unit.TabsUnitId) && unit.Slots == 1 && !unit.Mounted
                    && unit.Workload <= 2 && TabsAdapter.Blueprint(unit.TabsUnitId) != null) return unit;
            }
            // When no stack qualifies, the figure falls back to the basic troop of the clan's
            // culture. This fallback is not put through the checks above. If the clan, the culture
            // or its BasicTroop is missing, null is returned and ShowPartyFigure shows nothing.
            var culture = C.Content.Cultures.Get(C.State.Clans.Get(p.ClanId)?.CultureId ?? "");
            return string.IsNullOrEmpty(culture?.BasicTroop) ? null : C.UnitDef(culture.BasicTroop);
        }

        /// <summary>
        /// Shows a party as a figure on the map: its leader, or else one of its units. At most one new figure is built per pass.
        /// </summary>
        private bool ShowPartyFigure(Party p, ref int builds)
        {
            // Until the TABS database is ready, no figure is created or shown, and the party
            // counts as not shown for this pass.
            if (!TabsAdapter.DatabaseReady) return false;
            // The figure is created on first use and stays in _partyFigures even if this call
            // returns early, so SettlePartyFigures is what eventually disposes one that never gets
            // shown.
            if (!_partyFigures.TryGetValue(p.Id, out var figure))
                _partyFigures[p.Id] = figure = new MapHeroFigure("Party " + p.Id, 0.06666667f);
            var pos = PartyDisplayPosition(p);
            var order = p.Order;
            // The figure walks only while campaign time flows, the party is mobile with a path,
            // and its wait minute has passed. A party waiting until minute 500 stands still at
            // minute 499 and walks from minute 500.
            var walking = C.IsTimeFlowing && p.State == PartyState.Mobile
                && order.HasPath && p.WaitUntilMinute <= C.State.Clock.Minute;
            // The figure faces its current path waypoint. The index is clamped to the last point,
            // so a PathIndex of 5 on a three-point path uses point 2 instead of throwing. With no
            // path, it faces its own position.
            var facing = order.HasPath ? order.Path[Math.Min(order.PathIndex, order.Path.Count - 1)] : pos;

            var leader = C.State.Heroes.Get(p.LeaderHeroId);
            bool shown;
            // The leader is drawn only when alive and given a unit id. Otherwise a unit picked by
            // FigureUnit stands in, so a party whose leader has died still gets a figure.
            if (leader != null && leader.State == HeroState.Alive && !string.IsNullOrEmpty(leader.UnitId))
            {
                // builds is shared across the whole pass through ref. The first figure needing a
                // build raises it from 0 to 1, and any later figure needing a build returns false
                // and waits for a later pass. A figure that needs no build is shown whatever the
                // count.
                if (figure.NeedsBuild(C, leader)) { if (builds > 0) return false; builds++; }
                shown = figure.Show(_mapView, C, leader, pos, walking, facing, _mapYaw, Time.unscaledDeltaTime, false);
            }
            else
            {
                var unit = FigureUnit(p);
                if (unit == null) return false;
                // Unit figures are always built and shown for the Blue team, so the NeedsBuild
                // check and ShowUnit must use the same team or the figure would be rebuilt each
                // pass.
                if (figure.NeedsBuild(unit, Landfall.TABS.Team.Blue)) { if (builds > 0) return false; builds++; }
                shown = figure.ShowUnit(_mapView, C, unit, Landfall.TABS.Team.Blue, pos, walking, facing, _mapYaw, Time.unscaledDeltaTime);
            }
            // The last-seen time is stamped only on a successful show. SettlePartyFigures measures
            // the forget time from this stamp.
            if (shown) _partyFigureSeen[p.Id] = Time.unscaledTime;
            return shown;
        }

        /// <summary>
        /// Figures of parties no longer chosen are hidden; one that has not been seen for longer than the forget time is disposed.
        /// </summary>
        private void SettlePartyFigures()
        {
            // The keys are copied with ToList because entries are removed from _partyFigures
            // inside the loop.
            foreach (var id in _partyFigures.Keys.ToList())
            {
                // Figures whose ids are in _partyFiguresShown were shown this pass and are left
                // alone. All others are hidden first, and possibly disposed next.
                if (_partyFiguresShown.Contains(id)) continue;
                _partyFigures[id].Hide();
                // A figure with no last-seen stamp, such as one created but never shown, is
                // disposed at the first settle where it is not in the shown set. Otherwise, a
                // figure last seen at 100 s is kept while hidden and disposed once more than
                // PartyFigureForget seconds have passed since then.
                if (!_partyFigureSeen.TryGetValue(id, out float seen) || Time.unscaledTime - seen > PartyFigureForget)
                {
                    // The figure and both of its entries are removed together, so a later
                    // ShowPartyFigure for the same party builds a fresh figure and counts against
                    // the build budget again.
                    _partyFigures[id].Dispose();
                    _partyFigures.Remove(id);
                    _partyFigureSeen.Remove(id);
                }
            }
        }

        internal bool PartyFigureHead(Party p, out Vector2 head)
        {
            head = Vector2.zero;
            // This reports false, with head left at zero, unless the party's figure was shown this
            // pass and reports itself as shown. Callers then have no head point to place anything
            // at.
            if (p == null || _mapView == null || !_partyFiguresShown.Contains(p.Id) || !_partyFigures.TryGetValue(p.Id, out var figure) || !figure.Shown)
                return false;
            // The head point is projected from the party's display position at the figure's
            // HeadLift plus 0.12 in height.
            head = _mapView.Project(PartyDisplayPosition(p), figure.HeadLift + 0.12f);
            return true;
        }

        /// <summary>
        /// Disposes each figure and empties all three collections together, so nothing refers to a
        /// disposed figure and the next pass starts with no figures and a full build budget.
        /// </summary>
        internal void DisposePartyFigures()
        {
            foreach (var figure in _partyFigures.Values)
                figure.Dispose();
            _partyFigures.Clear();
            _partyFigureSeen.Clear();
            _partyFiguresShown.Clear();
        }
        internal void ResetPrisonerView()
        {
            PrisonersPanel.ResetPrisonerView();
        }

        internal void OpenPrisoners()
        {
            PrisonersPanel.OpenPrisoners();
        }

        internal void DrawPrisonerSummary(Rect r, Party party)
        {
            PrisonersPanel.DrawPrisonerSummary(r, party);
        }

        internal void DrawPrisonerRoster(Rect r, Party party)
        {
            PrisonersPanel.DrawPrisonerRoster(r, party);
        }

        internal bool RaidHudVisible => RaidsPanel.RaidHudVisible;

        internal Rect RaidHudRect => RaidsPanel.RaidHudRect;

        internal static string RaidTime(long minutes)
        {
            return RaidsPanel.RaidTime(minutes);
        }

        internal string RaidStakes(TabsBannerlord.Core.State.Settlement settlement)
        {
            return RaidsPanel.RaidStakes(settlement);
        }

        internal void DrawRaidHud()
        {
            RaidsPanel.DrawRaidHud();
        }

        internal void DrawVillageRecoverySummary(Rect r, TabsBannerlord.Core.State.Settlement settlement, bool hostile)
        {
            RaidsPanel.DrawVillageRecoverySummary(r, settlement, hostile);
        }

        internal void DrawVillageRecovery(Rect r, TabsBannerlord.Core.State.Settlement settlement)
        {
            RaidsPanel.DrawVillageRecovery(r, settlement);
        }

        internal void ResetRealmView()
        {
            RealmPanel.ResetRealmView();
        }

        internal void OpenRealm()
        {
            RealmPanel.OpenRealm();
        }

        internal void DrawRealm(float w, float h)
        {
            RealmPanel.DrawRealm(w, h);
        }
        internal void PrepareReportView(BattleReport report)
        {
            RescuedTroopsPanel.PrepareReportView(report);
        }

        internal void DrawReportTabs(Rect r, BattleReport report)
        {
            RescuedTroopsPanel.DrawReportTabs(r, report);
        }

        internal void DrawReportSummary(Rect body, BattleReport report)
        {
            RescuedTroopsPanel.DrawReportSummary(body, report);
        }

        internal void DrawRescuedTroops(Rect body, BattleReport report)
        {
            RescuedTroopsPanel.DrawRescuedTroops(body, report);
        }

        internal void OpenSandboxMaps()
        {
            // The map is suspended before the screen changes to the sandbox maps screen.
            SuspendMap();
            Screen = UiScreen.SandboxMaps;
        }

        internal void DisposeSandboxPreview()
        {
            // This can be called when no preview exists. Clearing the field makes a repeated call
            // do nothing.
            _sandboxPreview?.Dispose();
            _sandboxPreview = null;
        }
        internal void NightVisibilitySlider(Rect r)
        {
            ConfigEntry<float> entry = _p.CfgNightVisibility;
            // Without the config entry, the slider is not drawn at all.
            if (entry == null) return;
            // The stored value is clamped for display, so a stored 1.3 shows as 100% and the
            // slider starts at 1.
            float now = Mathf.Clamp01(entry.Value);
            GUI.Label(new Rect(r.x, r.y, r.width, 20), new GUIContent(
                "Night visibility: " + Mathf.RoundToInt(now * 100f) + "%",
                "How much brighter battles are at dusk and night. 0% is the mod's own night; 100% is as light as it goes: a strong moon, lighter shadows and brighter torches. Takes effect from the next battle."), _small);
            // The slider value is snapped to steps of 0.05. Dragging to 0.437 gives 8.74, which
            // rounds to 9, so 0.45 is used and shown as 45%.
            float fraction = Mathf.Round(GUI.HorizontalSlider(new Rect(r.x, r.yMax - 16, r.width, 16), now, 0f, 1f) * 20f) / 20f;
            // The config is written only when the snapped value differs from the displayed one by
            // more than 0.001, so an untouched slider does not write the setting each GUI pass. An
            // out-of-range stored value is also left as it is until the player moves the slider.
            if (Mathf.Abs(fraction - now) > 0.001f) entry.Value = fraction;
        }
    }
}
