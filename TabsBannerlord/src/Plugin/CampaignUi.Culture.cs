/*
 * Gives the campaign UI one surface for many panels and owns two features itself: 3D party figures
 * on the map and the clan culture panel. Most members pass their arguments straight to a panel
 * object and return its result. For figures, ChoosePartyFigures ranks visible parties by distance
 * from the map centre, and ShowPartyFigure builds or updates one figure per party under a shared
 * build budget. SettlePartyFigures then hides figures not in _partyFiguresShown and disposes ones
 * unseen for too long. The culture panel is opened by OpenCulture, drawn by DrawCulturePanel with
 * a two-click confirm for changing culture, and closed by CloseCulture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class CampaignUi
    {
        /// <summary>
        /// The three clan-allegiance members keep no state here; each passes its arguments
        /// unchanged to ClanAllegiancePanel.
        /// </summary>
        internal void DrawClanAllegianceAction(Rect r, Clan clan)
        {
            ClanAllegiancePanel.DrawClanAllegianceAction(r, clan);
        }

        internal void DrawClanExpulsionConsequence(Rect r, float y, string clanId)
        {
            ClanAllegiancePanel.DrawClanExpulsionConsequence(r, y, clanId);
        }

        internal void DrawClanAllegianceConfirmation(Rect r)
        {
            ClanAllegiancePanel.DrawClanAllegianceConfirmation(r);
        }

        /// <summary>
        /// The hideout members, from the open flag down to ShowHideoutChief, read from or call
        /// HideoutsPanel without adding anything.
        /// </summary>
        internal bool HideoutAssaultOpen => HideoutsPanel.HideoutAssaultOpen;

        internal float DrawHideoutSelection(Settlement s, float x, float y, float bw)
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

        /// <summary>
        /// Both the war check and the two enemy-settlement drawing calls go straight to WarPanel.
        /// </summary>
        internal bool SettlementAtWar(Settlement s, Clan owner)
        {
            return WarPanel.SettlementAtWar(s, owner);
        }

        internal void DrawEnemySettlementFrame(Vector2 pos, float size)
        {
            WarPanel.DrawEnemySettlementFrame(pos, size);
        }

        internal void DrawEnemySettlementBadge(Vector2 pos, float size)
        {
            WarPanel.DrawEnemySettlementBadge(pos, size);
        }

        /// <summary>
        /// The meeting panel is created on first read through the ??= pattern and then reused, so
        /// every meeting member below shares one instance built with this UI as its owner.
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

        /// <summary>
        /// The council diplomacy members return exactly what CouncilDiplomacyPanel returns,
        /// including the decision test, icon, snapshot text and tooltip.
        /// </summary>
        internal bool CouncilDiplomacyDecision(KingdomDecision decision)
        {
            return CouncilDiplomacyPanel.CouncilDiplomacyDecision(decision);
        }

        internal UiIcon CouncilDecisionIcon(KingdomDecision decision)
        {
            return CouncilDiplomacyPanel.CouncilDecisionIcon(decision);
        }

        internal string CouncilDiplomacySnapshot(string kingdomId, string targetId, long payment)
        {
            return CouncilDiplomacyPanel.CouncilDiplomacySnapshot(kingdomId, targetId, payment);
        }

        internal string CouncilDiplomacyConsequenceTooltip(KingdomDecision decision)
        {
            return CouncilDiplomacyPanel.CouncilDiplomacyConsequenceTooltip(decision);
        }

        internal void DrawCouncilDiplomacy(Rect r, string kingdomId)
        {
            CouncilDiplomacyPanel.DrawCouncilDiplomacy(r, kingdomId);
        }

        internal void DrawCouncilDiplomacyConfirmation(Rect r, KingdomDecision decision)
        {
            CouncilDiplomacyPanel.DrawCouncilDiplomacyConfirmation(r, decision);
        }

        /// <summary>
        /// The siege flags, HUD rectangle, reset, dismiss and drawing calls all read from or
        /// forward to SiegesPanel.
        /// </summary>
        internal bool SiegeConfirmationOpen => SiegesPanel.SiegeConfirmationOpen;

        internal bool SiegeHudVisible => SiegesPanel.SiegeHudVisible;

        internal Rect SiegeHudRect => SiegesPanel.SiegeHudRect;

        internal void ResetSiegeView()
        {
            SiegesPanel.ResetSiegeView();
        }

        internal bool DismissSiegeConfirmation()
        {
            return SiegesPanel.DismissSiegeConfirmation();
        }

        internal string SiegeStakes(Settlement settlement)
        {
            return SiegesPanel.SiegeStakes(settlement);
        }

        internal void DrawSiegeMapMarker(Settlement settlement, Vector2 position, float settlementSize)
        {
            SiegesPanel.DrawSiegeMapMarker(settlement, position, settlementSize);
        }

        internal void DrawSiegeHud()
        {
            SiegesPanel.DrawSiegeHud();
        }

        internal void DrawSiegeConfirmation(float w, float h)
        {
            SiegesPanel.DrawSiegeConfirmation(w, h);
        }

        internal void DrawVillageProduct(Settlement village, Vector2 pos, float markerSize)
        {
            VillageProductsPanel.DrawVillageProduct(village, pos, markerSize);
        }

        /// <summary>
        /// Returns the ids of parties that get a map figure this frame: the nearest visible ones to
        /// the map centre, up to a configured limit. Ties in distance are broken by ordinal id
        /// order, so two parties at the same distance are picked the same way every frame and their
        /// figures don't flicker.
        /// </summary>
        private HashSet<string> ChoosePartyFigures()
        {
            // The centre is half the map rectangle's width and height, measured against the screen
            // points that WorldToScreen gives back.
            Vector2 centre = new Vector2(_mapRect.width / 2f, _mapRect.height / 2f);
            List<(string Id, float Distance)> candidates = new List<(string Id, float Distance)>();
            foreach (Party party in C.State.Parties)
            {
                // The player's own party and garrisons never get a figure here.
                if (party.Id == C.State.PlayerPartyId || party.Kind == PartyKind.Garrison)
                    continue;
                if (party.State != PartyState.Active)
                    continue;
                // A party the player doesn't know of, or one hidden on the map, is skipped even
                // when its point is on screen.
                if (!C.IsKnownToPlayer(party) || C.HiddenOnMap(party))
                    continue;
                Vector2 screen = WorldToScreen(PartyDisplayPosition(party));
                if (MapPointVisible(screen))
                    candidates.Add((party.Id, Vector2.Distance(screen, centre)));
            }
            // A missing config entry falls back to MaxPartyFigures, and any value is clamped to
            // 0..40. For example, a setting of 55 allows 40 figures, and -3 allows none.
            int limit = Mathf.Clamp(_p.CfgPartyFigures?.Value ?? MaxPartyFigures, 0, 40);
            IEnumerable<string> chosen = candidates
                .OrderBy(x => x.Distance)
                .ThenBy(x => x.Id, StringComparer.Ordinal)
                .Take(limit)
                .Select(x => x.Id);
            return new HashSet<string>(chosen, StringComparer.Ordinal);
        }

        /// <summary>
        /// Picks the troop type to stand in for a leaderless party. Stacks are tried from most
        /// healthy men down, with ordinal unit id breaking ties. The first unit that has a TABS id,
        /// takes one slot, is not mounted, has workload at most 2 and has a TABS blueprint is
        /// chosen. With stacks A:12, B:12 and C:30, C is tried first; if C is mounted, A comes
        /// before B.
        /// </summary>
        private UnitDef FigureUnit(Party p)
        {
            IEnumerable<TroopStack> stacks = p.Troops.Stacks
                .Where(s => s.Healthy > 0)
                .OrderByDescending(s => s.Healthy)
                .ThenBy(s => s.UnitId, StringComparer.Ordinal);
            foreach (TroopStack stack in stacks)
            {
                UnitDef def = C.UnitDef(stack.UnitId);
                if (def != null && !string.IsNullOrEmpty(def.TabsUnitId) && def.Slots == 1 && !def.Mounted
                    && def.Workload <= 2d && TabsAdapter.Blueprint(def.TabsUnitId) != null)
                    return def;
            }
            // If no stack qualifies, the party clan's culture basic troop is used, and it is not
            // checked against the filters above. A null at any step of the clan or culture lookup
            // leaves basicTroop empty, and the method returns null.
            string basicTroop = C.Content.Cultures.Get(C.State.Clans.Get(p.ClanId)?.CultureId ?? "")?.BasicTroop;
            if (!string.IsNullOrEmpty(basicTroop))
                return C.UnitDef(basicTroop);
            return null;
        }

        /// <summary>
        /// Shows or updates one party's figure and returns whether it is on screen. The builds
        /// counter is passed by ref so one count spans several calls: a figure that still needs
        /// building is only allowed while builds is 0. With builds at 0, the first such party
        /// builds and sets it to 1; every later one returns false and waits for a later call.
        /// </summary>
        private bool ShowPartyFigure(Party p, ref int builds)
        {
            // Before the TABS database is ready, no figure is created or shown.
            if (!TabsAdapter.DatabaseReady)
                return false;
            MapHeroFigure figure;
            // A figure is created the first time a party id is met and kept in _partyFigures until
            // SettlePartyFigures or DisposePartyFigures removes it.
            if (!_partyFigures.TryGetValue(p.Id, out figure))
                _partyFigures[p.Id] = figure = new MapHeroFigure("Party " + p.Id, 0.06666667f);

            Vec2 position = PartyDisplayPosition(p);
            MovementOrder order = p.Order;
            // A figure walks only while game time flows, the party is active, it has a path, and
            // it is not told to wait past the current clock minute.
            bool moving = C.IsTimeFlowing && p.State == PartyState.Active && order.HasPath
                && !(p.WaitUntilMinute > C.State.Clock.Minute);
            // The path index is clamped to the last waypoint. For example, PathIndex 5 on a
            // three-point path faces point 2, and a party with no path faces its own position.
            Vec2 target = order.HasPath ? order.Path[Math.Min(order.PathIndex, order.Path.Count - 1)] : position;
            Hero leader = C.State.Heroes.Get(p.LeaderHeroId);
            bool shown;
            // An active leader with a unit id is shown as that hero; otherwise the party is shown
            // as a generic unit on the blue team chosen by FigureUnit.
            if (leader != null && leader.State == HeroState.Active && !string.IsNullOrEmpty(leader.UnitId))
            {
                if (figure.NeedsBuild(C, leader))
                {
                    if (builds > 0)
                        return false;
                    builds++;
                }
                shown = figure.Show(_mapView, C, leader, position, moving, target, _mapYaw, Time.unscaledDeltaTime, false);
            }
            else
            {
                UnitDef unit = FigureUnit(p);
                if (unit == null)
                    return false;
                if (figure.NeedsBuild(unit, Landfall.TABS.Team.Blue))
                {
                    if (builds > 0)
                        return false;
                    builds++;
                }
                shown = figure.ShowUnit(_mapView, C, unit, Landfall.TABS.Team.Blue, position, moving, target, _mapYaw, Time.unscaledDeltaTime);
            }
            // The time of the last successful show is what SettlePartyFigures measures its forget
            // delay from.
            if (shown)
                _partyFigureSeen[p.Id] = Time.unscaledTime;
            return shown;
        }

        /// <summary>
        /// Run after the figures for a frame are shown. It loops over a copy of the dictionary
        /// because entries are removed during the loop. Any figure whose id is not in
        /// _partyFiguresShown is hidden. It is also disposed when it was never shown or was last
        /// seen more than PartyFigureForget seconds ago. For example, a figure last seen at time t
        /// is kept hidden until the clock passes t + PartyFigureForget.
        /// </summary>
        private void SettlePartyFigures()
        {
            foreach (KeyValuePair<string, MapHeroFigure> entry in _partyFigures.ToList())
            {
                if (_partyFiguresShown.Contains(entry.Key))
                    continue;
                entry.Value.Hide();
                float seen;
                // A figure that was created but whose Show returned false has no seen time, so it
                // is disposed the first time it is left out.
                if (!_partyFigureSeen.TryGetValue(entry.Key, out seen) || Time.unscaledTime - seen > PartyFigureForget)
                {
                    entry.Value.Dispose();
                    _partyFigures.Remove(entry.Key);
                    _partyFigureSeen.Remove(entry.Key);
                }
            }
        }

        /// <summary>
        /// Gives the screen point just above a party figure's head for overlays. It is false, with
        /// head left at default, unless the party is in the shown set and its figure exists and
        /// reports Shown. The point is projected HeadLift plus 0.12 above the party's display
        /// position.
        /// </summary>
        internal bool PartyFigureHead(Party p, out Vector2 head)
        {
            head = default(Vector2);
            MapHeroFigure figure;
            if (p == null || _mapView == null || !_partyFiguresShown.Contains(p.Id)
                || !_partyFigures.TryGetValue(p.Id, out figure) || !figure.Shown)
                return false;
            head = _mapView.Project(PartyDisplayPosition(p), figure.HeadLift + 0.12f);
            return true;
        }

        /// <summary>
        /// Disposes every figure and empties all three collections together, so no seen time or
        /// shown id is left behind for a figure that is gone.
        /// </summary>
        internal void DisposePartyFigures()
        {
            foreach (MapHeroFigure figure in _partyFigures.Values)
                figure.Dispose();
            _partyFigures.Clear();
            _partyFigureSeen.Clear();
            _partyFiguresShown.Clear();
        }

        /// <summary>
        /// The caravan reset and economy list go straight to CaravansPanel.
        /// </summary>
        internal void ResetCaravanView()
        {
            CaravansPanel.ResetCaravanView();
        }

        internal void DrawEconomyCaravans(Rect r)
        {
            CaravansPanel.DrawEconomyCaravans(r);
        }

        /// <summary>
        /// The army, pact, peace and call-to-war members forward to PactsPanel and return what it
        /// gives.
        /// </summary>
        internal string ArmyMarkerDetail(Party p)
        {
            return PactsPanel.ArmyMarkerDetail(p);
        }

        internal string ArmyDistanceLabel(Party party, out string tip)
        {
            return PactsPanel.ArmyDistanceLabel(party, out tip);
        }

        /// <summary>
        /// Being static, this one names the panel type in full and calls its static
        /// WarBalanceLabel.
        /// </summary>
        internal static string WarBalanceLabel(double advantage)
        {
            return TabsBannerlord.Plugin.PactsPanel.WarBalanceLabel(advantage);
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

        /// <summary>
        /// Like MeetingPanel, the creation realms panel is built once on first read and shared by
        /// the creation members below.
        /// </summary>
        internal CreationRealmsPanel CreationRealmsPanel =>
            _creationRealmsPanel ?? (_creationRealmsPanel = new CreationRealmsPanel(this));

        internal void DrawCreationRealms(Rect left, Rect side)
        {
            CreationRealmsPanel.DrawCreationRealms(left, side);
        }

        internal void RefreshCreationFactions()
        {
            CreationRealmsPanel.RefreshCreationFactions();
        }

        internal List<string> CreationRealmIds()
        {
            return CreationRealmsPanel.RealmIds();
        }

        internal RealmPlan CreationRealmPlan()
        {
            return CreationRealmsPanel.Plan();
        }

        internal bool CreationCultureAllowed(string cultureId)
        {
            return CreationRealmsPanel.CultureAllowed(cultureId);
        }

        internal void AddCreationRealms(NewCampaignOptions options)
        {
            CreationRealmsPanel.AddToOptions(options);
        }

        /// <summary>
        /// Map lighting, night sight, clock icon and day/night text come from DayNightPanel.
        /// </summary>
        internal void UpdateMapLighting()
        {
            DayNightPanel.UpdateMapLighting();
        }

        internal void DrawNightSight()
        {
            DayNightPanel.DrawNightSight();
        }

        internal UiIcon ClockIcon()
        {
            return DayNightPanel.ClockIcon();
        }

        internal string DayNightLine()
        {
            return DayNightPanel.DayNightLine();
        }

        /// <summary>
        /// The banner, colour bar and emblem members forward to CharacterBannerPanel;
        /// DrawColourBars returns that panel's hex string.
        /// </summary>
        internal void DrawCreationBanner(Rect r, string color, string symbol, string emblemColor = "")
        {
            CharacterBannerPanel.DrawCreationBanner(r, color, symbol, emblemColor);
        }

        internal void DrawClanBanner(Rect r, string color, string symbol, string emblemColor = "", float alpha = 1f)
        {
            CharacterBannerPanel.DrawClanBanner(r, color, symbol, emblemColor, alpha);
        }

        internal string DrawColourBars(Rect r, int slot, string hex, Color shown)
        {
            return CharacterBannerPanel.DrawColourBars(r, slot, hex, shown);
        }

        internal static string CreationEmblemName(string symbol)
        {
            return TabsBannerlord.Plugin.CharacterBannerPanel.CreationEmblemName(symbol);
        }

        internal void DrawCreationEmblem(Rect r, string symbol, Color color)
        {
            CharacterBannerPanel.DrawCreationEmblem(r, symbol, color);
        }

        /// <summary>
        /// Puts the culture panel into a fresh state: scroll at the top, no pending confirmation
        /// and no old feedback. It then reloads the faction catalogue. If reading throws, the list
        /// is emptied and the exception message becomes the problem text, which DrawCulturePanel
        /// shows in place of the list of addable cultures.
        /// </summary>
        internal void OpenCulture()
        {
            _cultureOpen = true;
            _cultureScroll = Vector2.zero;
            _cultureConfirm = "";
            _panelFeedback = "";
            _panelFeedbackUntil = 0f;
            try
            {
                _cultureFactions = FactionCatalogue.Read(out _cultureFactionProblem);
            }
            catch (Exception ex)
            {
                _cultureFactions = new List<CustomFactionDef>();
                _cultureFactionProblem = ex.Message;
            }
        }

        /// <summary>
        /// Clearing the pending confirmation means a later reopen never starts halfway through a
        /// culture purchase.
        /// </summary>
        internal void CloseCulture()
        {
            _cultureOpen = false;
            _cultureConfirm = "";
        }

        /// <summary>
        /// The Culture button here is the way into the panel through OpenCulture, so each press
        /// reloads the faction catalogue.
        /// </summary>
        internal void DrawCultureStrip(Rect r, Settlement s)
        {
            Surface(r, false);
            string clanCulture = C.CultureName(C.State.PlayerClan?.CultureId);
            Icon(new Rect(r.x + VillageMarkerZoom, r.y + PartyFigureForget, 26f, 26f), UiIcon.Flag, Brass, null);
            string text = "Its people: " + C.SettlementCultureText(s) + ".   Your clan: " + clanCulture + ".";
            string tooltip = "A town or castle you hold slowly takes on your clan's culture, up to 25% over about 60 days, "
                + "and that share of its new recruits are your culture's troops. Lose it and what it took on fades away.";
            GUI.Label(new Rect(r.x + 50f, r.y + 6f, r.width - 280f, 34f), new GUIContent(text, tooltip), _label);
            if (IconButton(new Rect(r.xMax - 214f, r.y + 3f, 206f, 40f), UiIcon.Flag, "Culture",
                    "Take up another culture for your clan (in any town), or bring a culture into this campaign.", true, false))
                OpenCulture();
        }

        /// <summary>
        /// Draws the whole culture panel in one IMGUI pass: cultures already in the campaign with a
        /// buy button, then built-in and custom cultures that can be brought in, inside one scroll
        /// view. Every list is rebuilt from campaign state on each call.
        /// </summary>
        internal void DrawCulturePanel(float w, float h)
        {
            // With no campaign or no player clan there is nothing to show, so the panel closes
            // itself instead of drawing.
            if (C == null || C.State.PlayerClan == null)
            {
                _cultureOpen = false;
                return;
            }
            Dim(w, h);
            Rect panel = Center(w, h, 1000f, 720f);
            Clan playerClan = C.State.PlayerClan;
            Document(panel, PaperKind.Charter, CachedHex(C.Content.Cultures.Get(playerClan.CultureId ?? "")?.Color ?? "#888888"));
            long cost = C.CultureChangeCost();
            PanelHeading(panel, "Culture", "Your clan is " + C.CultureName(playerClan.CultureId),
                "Take up another culture for " + cost.ToString("N0") + " denars in any town. Your towns and castles slowly become up to a quarter of it.");

            List<string> campaignCultures = C.CampaignCultureIds();
            List<string> builtIn = C.AddableBuiltInCultures();
            HashSet<string> have = new HashSet<string>(campaignCultures, StringComparer.Ordinal);
            // A custom faction is offered only if the culture id it maps to is not already in the
            // campaign, so adding one removes it from this list on the next draw.
            List<CustomFactionDef> factions = _cultureFactions.Where(f => !have.Contains(CustomFactions.CultureId(f))).ToList();

            float rowWidth = 928f;
            float rowHeight = 56f;
            // The content height must match the rows drawn below. For 3 campaign cultures, 2
            // built-in and 0 factions it is 30 + 168 + 60 + 112 + 40 = 410. Math.Max keeps one row
            // of space for the "already here" message when nothing can be added.
            float contentHeight = 30f + campaignCultures.Count * rowHeight + 60f
                + Math.Max(1, builtIn.Count + factions.Count) * rowHeight + 40f;
            Rect view = new Rect(panel.x + 24f, panel.y + 132f, 952f, panel.height - 132f - 120f);
            // The scroll content is never shorter than the view, so a short list does not scroll.
            _cultureScroll = GUI.BeginScrollView(view, _cultureScroll, new Rect(0f, 0f, rowWidth, Math.Max(view.height, contentHeight)));

            float y = 0f;
            SectionLabel(new Rect(0f, y, rowWidth, 22f), "CULTURES IN THIS CAMPAIGN");
            y += 30f;
            foreach (string id in campaignCultures)
            {
                CultureDef def = C.Content.Cultures.Get(id);
                // Only towns and castles count as fiefs in the note; villages of the culture are
                // ignored.
                int fiefs = C.State.Settlements.Count(s => s.CultureId == id
                    && (s.Type == SettlementType.Town || s.Type == SettlementType.Castle));
                bool isOwn = id == playerClan.CultureId;
                string note = isOwn ? "Your clan's culture"
                    : fiefs > 0 ? fiefs + (fiefs == 1 ? " town or castle" : " towns and castles")
                    : "Brought in: no towns or lords of its own";
                CultureRow(new Rect(0f, y, rowWidth, rowHeight - 8f), def, note);

                string reason = C.CultureChangeReason(id);
                // Buying is a two-click confirm. The first click stores the culture id in
                // _cultureConfirm and the button turns into "Pay cost". The second click clears it
                // and calls ChangePlayerCulture. A confirmation only counts while
                // CultureChangeReason is empty; a non-empty reason disables the button and becomes
                // its tooltip. Clicking another culture moves the pending confirmation to that
                // one.
                bool confirming = _cultureConfirm == id && reason.Length == 0;
                string caption = isOwn ? "Yours" : confirming ? "Pay " + cost.ToString("N0") : "Take it up";
                string tooltip = reason.Length > 0 ? reason
                    : confirming ? "Click again to pay " + cost.ToString("N0") + " denars and become " + def?.Name + "."
                    : "Make your clan " + def?.Name + " for " + cost.ToString("N0") + " denars. The troops you have stay; your fiefs start taking on the new culture.";
                UiIcon icon = isOwn ? UiIcon.Check : default(UiIcon);
                if (IconButton(new Rect(rowWidth - 214f, y + 4f, 206f, 40f), icon, caption, tooltip, reason.Length == 0, confirming))
                {
                    if (!confirming)
                    {
                        _cultureConfirm = id;
                    }
                    else
                    {
                        _cultureConfirm = "";
                        CommandFeedback(C.ChangePlayerCulture(id));
                    }
                }
                y += rowHeight;
            }

            // VillageMarkerZoom is used here as the vertical gap before the second section.
            y += VillageMarkerZoom;
            SectionLabel(new Rect(0f, y, rowWidth, 22f), "BRING A CULTURE INTO THIS CAMPAIGN");
            y += 24f;
            GUI.Label(new Rect(0f, y, rowWidth, 22f),
                "Free, and it stays for the rest of the campaign. It gets no towns or lords, but your clan can take it up and spread it to your fiefs.", _small);
            y += 30f;
            // The message uses the catalogue problem text when there is one; otherwise it says no
            // custom factions exist. It takes the single row that the height calculation reserved.
            if (builtIn.Count + factions.Count == 0)
            {
                string why = _cultureFactionProblem.Length > 0
                    ? ". " + _cultureFactionProblem
                    : ", and TABS has no custom factions to offer (make one in TABS's faction creator, or install a mod that adds one).";
                GUI.Label(new Rect(0f, y + 8f, rowWidth, 40f), "Every realm's culture is already here" + why, _muted);
                y += rowHeight;
            }
            foreach (string cultureId in builtIn)
            {
                CultureDef def = C.Content.Cultures.Get(cultureId);
                CultureRow(new Rect(0f, y, rowWidth, rowHeight - 8f), def, "A realm left out when this campaign began");
                // Built-in cultures are added on one click with no confirm, and the result goes to
                // the panel feedback line.
                if (IconButton(new Rect(rowWidth - 214f, y + 4f, 206f, 40f), UiIcon.Plus, "Bring in",
                        "Bring the " + def?.Name + " culture into this campaign.", true, false))
                    CommandFeedback(C.AddBuiltInCulture(cultureId));
                y += rowHeight;
            }
            foreach (CustomFactionDef faction in factions)
            {
                string reason = C.AddCustomCultureReason(faction);
                // Only a Source of exactly "creator" is labelled as from the faction creator; any
                // other value reads as from a mod.
                string origin = faction.Source == "creator" ? "From TABS's faction creator" : "From a mod";
                // A throwaway CultureDef carries the faction's name and colour so the same row
                // drawing serves both kinds of culture.
                CultureRow(new Rect(0f, y, rowWidth, rowHeight - 8f), new CultureDef { Name = faction.Name, Color = faction.Color },
                    origin + " · " + faction.Units.Count + (faction.Units.Count == 1 ? " unit" : " units"));
                string tooltip = reason.Length > 0 ? reason
                    : "Bring " + faction.Name + " into this campaign as a culture, its units as its troops.";
                if (IconButton(new Rect(rowWidth - 214f, y + 4f, 206f, 40f), UiIcon.Plus, "Bring in", tooltip, reason.Length == 0, false))
                    CommandFeedback(C.AddCustomCulture(faction));
                y += rowHeight;
            }
            // Ends the scroll area opened by BeginScrollView above; the feedback line, footer,
            // close button and treasury after this are drawn in panel coordinates.
            GUI.EndScrollView();

            PanelFeedback(new Rect(panel.x + 24f, panel.yMax - 110f, 952f, 36f), "");
            PanelFooter(panel);
            if (IconButton(new Rect(panel.x + 24f, panel.yMax - 64f, 190f, 44f), UiIcon.Back, "Close", "Close. [Escape]", true, false))
                CloseCulture();
            // The treasury is shown next to the prices, so the player can compare the change cost
            // with their gold.
            IconValue(new Rect(panel.xMax - 300f, panel.yMax - 58f, 276f, 30f), UiIcon.Gold, playerClan.Gold.ToString("N0"),
                "Your clan treasury", null);
        }

        /// <summary>
        /// Draws one list row: a colour stripe, the name and a note, leaving room on the right for
        /// the caller's button. A null def gives a grey stripe and "?" as its name.
        /// </summary>
        private void CultureRow(Rect r, CultureDef def, string note)
        {
            Surface(r, false);
            Rect stripe = new Rect(r.x + 12f, r.y + PartyFigureForget, 8f, r.height - 20f);
            Fill(stripe, CachedHex(def?.Color ?? "#888888"));
            GUI.Label(new Rect(r.x + 34f, r.y + 2f, r.width - 280f, 26f), def?.Name ?? "?", _label);
            GUI.Label(new Rect(r.x + 34f, r.y + 24f, r.width - 280f, 22f), note, _small);
        }

        /// <summary>
        /// The announcement, crime gate, underworld, execution and crime mission members all
        /// forward to CrimePanel.
        /// </summary>
        internal void Announce(string text)
        {
            CrimePanel.Announce(text);
        }

        internal bool CrimeGateOpen => CrimePanel.CrimeGateOpen;

        internal void DrawCrimeGate(float w, float h)
        {
            CrimePanel.DrawCrimeGate(w, h);
        }

        internal void DrawSettlementUnderworld(Rect body, Settlement s)
        {
            CrimePanel.DrawSettlementUnderworld(body, s);
        }

        internal void DrawExecuteButton(Rect r, string heroId, bool inDungeon)
        {
            CrimePanel.DrawExecuteButton(r, heroId, inDungeon);
        }

        internal void DrawExecutionHud(BattleSession b, float w, float h)
        {
            CrimePanel.DrawExecutionHud(b, w, h);
        }

        internal void DrawCrimeMissionHud(BattleSession b, Rect bar, float w, float h)
        {
            CrimePanel.DrawCrimeMissionHud(b, bar, w, h);
        }

        /// <summary>
        /// The name prompt and encyclopedia link members forward to NameLinksPanel.
        /// </summary>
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
            // Passes -1 as the panel method's extra last argument.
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

        /// <summary>
        /// The story members forward to StoryPanel; DismissStory returns its result.
        /// </summary>
        internal bool StoryOpen => StoryPanel.StoryOpen;

        internal void OpenStory(string kind, string id)
        {
            StoryPanel.OpenStory(kind, id);
        }

        internal void CloseStory()
        {
            StoryPanel.CloseStory();
        }

        internal void ShowPendingEvent()
        {
            StoryPanel.ShowPendingEvent();
        }

        internal void DrawStory(float w, float h)
        {
            StoryPanel.DrawStory(w, h);
        }

        internal bool DismissStory()
        {
            return StoryPanel.DismissStory();
        }

        /// <summary>
        /// Town visit button and HUD drawing go straight to TownVisitPanel.
        /// </summary>
        internal void DrawTownVisitButton(Rect panel, Settlement s)
        {
            TownVisitPanel.DrawTownVisitButton(panel, s);
        }

        internal void DrawTownVisitHud(BattleSession b, float w, float h)
        {
            TownVisitPanel.DrawTownVisitHud(b, w, h);
        }

        internal bool DrawDeveloperSiegeTab(Rect r)
        {
            return DeveloperSiegePanel.DrawDeveloperSiegeTab(r);
        }

        /// <summary>
        /// The theme colours are read from ThemePanel on every access, so they follow whatever
        /// InitializeTheme set there.
        /// </summary>
        internal Color Paper => ThemePanel.Paper;

        internal Color Muted => ThemePanel.Muted;

        internal Color Brass => ThemePanel.Brass;

        internal Color Ink => ThemePanel.Ink;

        internal Color Edge => ThemePanel.Edge;

        internal Color Rubric => ThemePanel.Rubric;

        internal Color Loss => ThemePanel.Loss;

        internal void InitializeTheme()
        {
            ThemePanel.InitializeTheme();
        }
    }
}
