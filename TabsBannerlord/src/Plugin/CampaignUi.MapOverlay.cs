/*
 * Draws the campaign world map overlay: party and settlement markers, the player's planned route,
 * the resource bar, toast notices, the map title and compass, the report chronicle and the
 * captivity panel. UpdateMapParties fills the map view with the player's hero figure, chosen party
 * figures and plain party markers. DrawParties then draws the 2D tokens and tags, using _heroOnMap
 * and the figure heads to decide where each token goes. PartyDisplayPosition is the shared
 * placement rule: the player's own parties are shown where they truly are, other parties at their
 * last sighting, and siege camps override both. Focus pans to a settlement or known party and
 * selects it, and toasts and chronicle entries call it through their links.
 */
#pragma warning disable CS0649

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Math2 = System.Math;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;
using UColor = UnityEngine.Color;

namespace TabsBannerlord.Plugin;

/// The campaign player's interface drawn over the world map.
internal sealed partial class CampaignUi
{
    /// <summary>
    /// Parties the player owns or leads are placed at their real position. Any other party is
    /// placed at its recorded sighting if there is one, otherwise at its real position.
    /// SiegeCampDisplay then swaps the result for a camp position whenever it supplies one.
    /// </summary>
    internal Vec2 PartyDisplayPosition(Party p)
    {
        Vec2 shown = p.Id == C.State.PlayerPartyId || C.IsPlayerCaravan(p) || C.IsPlayerMilitaryParty(p)
            ? p.Position : C.State.PlayerSightings.TryGetValue(p.Id, out var sighting) ? sighting.Position : p.Position;
        return SiegeCampDisplay(p, shown, out var camp) ? camp : shown;
    }

    /// <summary>
    /// Rebuilds the map view's party set between BeginParties and EndParties. Each live, known,
    /// unhidden party becomes one of three things, tried in order: the player's hero figure, a
    /// chosen party figure, or a plain coloured marker. _heroOnMap and _partyFiguresShown are reset
    /// first because DrawParties reads them later in the frame.
    /// </summary>
    private void UpdateMapParties()
    {
        _mapView.BeginParties();
        _heroOnMap = false;
        HashSet<string> chosen = ChoosePartyFigures();
        // Passed by reference to ShowPartyFigure so one running count is shared by every party in
        // this pass.
        int faceBudget = 0;
        _partyFiguresShown.Clear();
        foreach (var p in C.State.Parties)
        {
            if (p.State == PartyState.Disbanded || p.State == PartyState.Destroyed ||
                !C.IsKnownToPlayer(p) || C.HiddenOnMap(p)) continue;
            bool player = p.Id == C.State.PlayerPartyId;
            if (player && C.State.PlayerHero is { } me)
            {
                _mapHero ??= new MapHeroFigure();
                // The hero animates walking only while time flows, the party is active and it
                // still has a path to follow.
                bool walking = C.IsTimeFlowing && p.State == PartyState.Active && p.Order.HasPath;
                SiegeState siege = C.PlayerSiege;
                Settlement siegeSite = siege == null ? null : C.State.Settlements.Get(siege.SettlementId);
                Vec2 displayPos = PartyDisplayPosition(p);
                // During a player siege the display position is the camp. If that differs from the
                // real position by more than 0.01, the hero counts as mustering.
                bool mustering = siegeSite != null && Vec2.Distance(displayPos, p.Position) > 0.01;
                // The hero faces the next waypoint if there is a path. Otherwise it faces the
                // besieged settlement while mustering, or its own position.
                Vec2 walk = p.Order.HasPath ? p.Order.Path[p.Order.PathIndex] : mustering ? siegeSite.Position : p.Position;
                _heroOnMap = _mapHero.Show(_mapView, C, me, displayPos, walking, walk, _mapYaw, Time.unscaledDeltaTime, mustering);
                // Once the hero figure is shown, the plain marker is skipped. If Show returns
                // false, the player party falls through to ShowParty below.
                if (_heroOnMap) continue;
            }
            // Chosen parties that get a figure are recorded so SettlePartyFigures can tell which
            // figures are in use this frame.
            if (!player && chosen.Contains(p.Id) && ShowPartyFigure(p, ref faceBudget))
            {
                _partyFiguresShown.Add(p.Id);
                continue;
            }
            bool detailed = C.IsPlayerCaravan(p) || C.IsPlayerMilitaryParty(p);
            C.State.PlayerSightings.TryGetValue(p.Id, out var info);
            Clan clan = C.State.Clans.Get(p.ClanId);
            // Parties without a clan are drawn gray. The last argument tells the view whether the
            // party is seen now: the player's own, a player caravan or military party, or a
            // sighting marked currently visible.
            _mapView.ShowParty(p.Id, PartyDisplayPosition(p), clan == null ? UColor.gray : CachedHex(clan.Color),
                player, player || detailed || (info != null && info.CurrentlyVisible));
        }
        // Removes the hero figure whenever it was not shown this pass, for example when the player
        // party is filtered out above.
        if (!_heroOnMap) _mapHero?.Hide();
        SettlePartyFigures();
        _mapView.EndParties();
    }

    /// <summary>
    /// Draws a dotted route from the party's position through every waypoint from PathIndex onward,
    /// then a larger square at PathGoal. Each leg gets d * _zoom / 8 dots, clamped to 1..400. For
    /// example, a leg of length 10 at zoom 4 gives 5 dots, so spacing stays about 8 screen pixels
    /// at any zoom.
    /// </summary>
    private void DrawPlayerPath()
    {
        Party party = C.State.PlayerParty;
        if (party == null || !party.Order.HasPath) return;
        Vec2 from = party.Position;
        UColor dot = new UColor(1f, 0.95f, 0.55f, 0.9f);
        for (int i = party.Order.PathIndex; i < party.Order.Path.Count; i++)
        {
            Vec2 to = party.Order.Path[i];
            double d = Vec2.Distance(from, to);
            int steps = Math2.Max(1, Math2.Min(400, (int)(d * _zoom / 8)));
            // k starts at 1, so a leg's start point, already drawn as the previous leg's end, is
            // not drawn twice.
            for (int k = 1; k <= steps; k++)
            {
                Vector2 s = WorldToScreen(Vec2.Lerp(from, to, k / (double)steps));
                // Dots lying more than 4 px outside the map rectangle are skipped, while dots
                // straddling the edge are still drawn.
                if (s.x < -4 || s.y < -4 || s.x > _mapRect.width + 4 || s.y > _mapRect.height + 4) continue;
                Fill(new Rect(s.x - 1.5f, s.y - 1.5f, 3f, 3f), dot);
            }
            from = to;
        }
        Vector2 goal = WorldToScreen(party.Order.PathGoal);
        Fill(new Rect(goal.x - 4f, goal.y - 4f, 8f, 8f), new UColor(1f, 0.85f, 0.2f));
    }

    /// Hideouts appear once the player knows of them; villages only when zoomed in,
    /// selected or occupied by the player. Towns and castles always appear.
    private bool SettlementMarkerShown(Settlement s) =>
        s.Type == SettlementType.Hideout ? C.HideoutKnown(s) :
        s.Type != SettlementType.Village || _zoom >= VillageMarkerZoom || _selected == s.Id || PlayerIsIn(s);

    /// <summary>
    /// Layers each settlement from the bottom up: here-glow and war frame, token, icon, war badge,
    /// here marks, village product, selection ring, siege marker, and finally the name label.
    /// Tooltips appear only while the pointer is over the marker and not over other UI.
    /// </summary>
    private void DrawSettlements()
    {
        foreach (var s in C.State.Settlements)
        {
            if (!SettlementMarkerShown(s)) continue;
            Vector2 w = WorldToScreen(s.Position);
            if (!MapPointVisible(w)) continue;
            Clan owner = C.State.Clans.Get(s.OwnerClanId);
            // Settlements without an owning clan get a fixed dark colour whose red channel is
            // BeyondSightShade.
            UColor sigil = owner != null ? CachedHex(owner.Color) : new UColor(BeyondSightShade, 0.3f, 0.15f);
            // Towns and castles are drawn at 28 px, villages and hideouts at 24 px.
            float size = s.Type is SettlementType.Town or SettlementType.Castle ? 28 : 24;
            bool atWar = SettlementAtWar(s, owner);
            bool here = PlayerIsIn(s);
            if (here) DrawHereGlow(w, size);
            if (atWar) DrawEnemySettlementFrame(w, size);
            _skin.Token(new Rect(w.x - size / 2 - 4, w.y - size / 2 - 4, size + 8, size + 8),
                here ? HereGold : sigil);
            UiIcon icon = s.Type == SettlementType.Town ? UiIcon.Town : s.Type == SettlementType.Castle ? UiIcon.Castle
                : s.Type == SettlementType.Hideout ? UiIcon.Bandit : UiIcon.Village;
            string kind = s.Type == SettlementType.Town ? "Town" : s.Type == SettlementType.Castle ? "Castle"
                : s.Type == SettlementType.Hideout ? "Hideout" : "Village";
            string posture = (atWar ? "\nAt war with you" : "") + (here ? "\nYou are here" : "");
            Rect markerRect = new(w.x - size / 2, w.y - size / 2, size, size);
            bool over = !_mapPointerOverUi && markerRect.Contains(Event.current.mousePosition);
            Icon(markerRect, icon, here ? HereLight : UColor.Lerp(sigil, Paper, BeyondSightShade),
                over ? s.Name + " · " + kind + "\n" + (owner?.Name ?? "Independent") + posture : null);
            if (atWar) DrawEnemySettlementBadge(w, size);
            if (here) DrawHereMarks(w, size);
            if (s.Type == SettlementType.Village) DrawVillageProduct(s, w, size);
            if (_selected == s.Id) _skin.Ring(new Rect(w.x - 21, w.y - 21, 42, 42), Brass);
            DrawSiegeMapMarker(s, w, size);
            // Names show for every settlement once _zoom reaches PartyFigureForget. Below that,
            // only towns, castles at war, the selected settlement and the one the player is in are
            // labelled.
            bool label = _zoom >= PartyFigureForget || s.Type == SettlementType.Town
                || (atWar && s.Type == SettlementType.Castle) || _selected == s.Id || here;
            if (label)
            {
                float width = MapLabelWidth(s.Name);
                Rect labelRect = new(w.x - width / 2, w.y + size / 2 + 5, width, 24f);
                bool labelOver = !_mapPointerOverUi && labelRect.Contains(Event.current.mousePosition);
                GUI.Label(labelRect,
                    labelOver ? new GUIContent(s.Name, kind + " · " + (owner?.Name ?? "Independent") + posture) :
                    new GUIContent(s.Name),
                    atWar ? _mapEnemyTag : _mapTag);
            }
        }
    }

    /// <summary>
    /// Draws 2D tokens and count tags for the same parties UpdateMapParties kept. Parties not seen
    /// right now are faded to BeyondSightShade alpha and their tag ends in " ?".
    /// </summary>
    private void DrawParties()
    {
        foreach (var p in C.State.Parties)
        {
            if (p.State == PartyState.Disbanded || p.State == PartyState.Destroyed ||
                !C.IsKnownToPlayer(p) || C.HiddenOnMap(p))
                continue;
            bool player = p.Id == C.State.PlayerPartyId;
            bool army = C.ShownAsArmy(p);
            C.State.PlayerSightings.TryGetValue(p.Id, out var info);
            bool detailed = C.IsPlayerCaravan(p) || C.IsPlayerMilitaryParty(p);
            bool live = player || detailed || (info != null && info.CurrentlyVisible);
            Vector2 w = WorldToScreen(PartyDisplayPosition(p));
            if (!MapPointVisible(w)) continue;
            Clan clan = C.State.Clans.Get(p.ClanId);
            // A hostile party gets a red token whatever its clan colour.
            bool hostile = !player && C.State.AreHostile(C.State.PlayerParty, p);
            UColor flag = clan != null ? CachedHex(clan.Color) : UColor.gray;
            if (!live) flag.a = BeyondSightShade;
            // The player's figure on the map carries its own marker.
            if (player && _heroOnMap && _mapHero != null)
            {
                DrawPlayerHeroMarker(p, w, clan, flag);
                continue;
            }
            Vector2 head = default;
            bool faceFigure = !player && PartyFigureHead(p, out head);
            // When a party figure is on the map, the token moves to 12 px above the figure's
            // projected head.
            if (faceFigure) w = head - new Vector2(0, 12);
            float size = player ? 26 : faceFigure ? 18 : 22;
            if (_selected == p.Id || player) _skin.Ring(new Rect(w.x - 19, w.y - 19, 38, 38), player ? Brass : Paper);
            _skin.Token(new Rect(w.x - size / 2 - 3, w.y - size / 2 - 3, size + 6, size + 6),
                hostile ? new UColor(0.85f, 0.3f, 0.2f) : flag);
            UiIcon icon = player ? UiIcon.Player : p.Kind == PartyKind.Lord ? UiIcon.Lord : p.Kind == PartyKind.Garrison || p.Kind == PartyKind.SiegeDefender ? UiIcon.Garrison : UiIcon.Caravan;
            Rect marker = new(w.x - size / 2, w.y - size / 2, size, size);
            if (clan != null && clan.IsPlayerClan && C.State.PlayerHero.Creation != null)
                DrawCreationBanner(marker, clan.Color, clan.Symbol, clan.EmblemColor);
            else if (icon == UiIcon.Shield && clan != null)
                DrawClanBanner(marker, clan.Color, clan.Symbol, clan.EmblemColor, flag.a);
            else Icon(marker, icon, flag);
            // Exact fit-combatant counts are shown only for the player, the player's caravans and
            // military parties, and armies. Others show "~" plus the sighted estimate, or "~0"
            // when there is no sighting.
            string size_str = player || detailed || army ? C.MapPartyCount(p).ToString() : "~" + (info?.EstimatedStrength ?? 0);
            string prefix = player ? army ? "Army · You · " : "You · " : army ? "Army · " : "";
            Rect tagRect = new(w.x - 48, w.y - size / 2 - 29, 96, 24);
            Vector2 pointer = Event.current.mousePosition;
            // The tooltip is built only while the pointer is over the token or its tag and not
            // over other UI; otherwise it stays empty.
            string tip = !_mapPointerOverUi && (marker.Contains(pointer) || tagRect.Contains(pointer)) ? (army ? "Army of " : "") + p.Name + (hostile ? " · Hostile" : "") +
                "\n" + ((player || detailed || army) ? "Fit combatants" : "Estimated strength") + ": " + size_str + (army ? "\n" + ArmyMarkerDetail(p) : "") +
                (live ? "" : "\nLast sighting; current position unknown.") : "";
            Hint(marker, tip);
            GUI.Label(tagRect, new GUIContent(prefix + size_str + (live ? "" : " ?"), tip), _mapTag);
        }
    }

    /// <summary>
    /// Projects a 15 px banner to HeadLift + 0.12 above the hero's display position, so it floats
    /// over the figure's head. The hover area runs 28 px wide from the banner down to the lower of
    /// the feet point and the banner's bottom, so hovering the figure's body also shows the tip.
    /// </summary>
    private void DrawPlayerHeroMarker(Party p, Vector2 feet, Clan clan, UColor color)
    {
        Vector2 chest = _mapView.Project(PartyDisplayPosition(p), _mapHero.HeadLift + 0.12f);
        Rect marker = new(chest.x - 7.5f, chest.y - 15f - 3, 15f, 15f);
        Fill(new Rect(marker.x - 1.5f, marker.y - 1.5f, 18f, 18f),
            _selected == p.Id ? Brass : Night);
        if (clan != null && clan.IsPlayerClan && C.State.PlayerHero.Creation != null)
            DrawCreationBanner(marker, clan.Color, clan.Symbol, clan.EmblemColor);
        else
        {
            Fill(marker, Night);
            Icon(marker, UiIcon.Flag, color);
        }
        bool army = C.ShownAsArmy(p);
        string count = C.MapPartyCount(p).ToString();
        string tip = _mapPointerOverUi ? "" : (army ? "Army · " : "") + p.Name + "\nFit combatants: " + count +
            (army ? "\n" + ArmyMarkerDetail(p) : "");
        float top = marker.y, bottom = Math2.Max(feet.y, marker.yMax);
        Hint(new Rect(chest.x - VillageMarkerZoom, top, 28, bottom - top + 4), tip);
        GUI.Label(new Rect(chest.x - 60, marker.y - 26, 120, 23), new GUIContent((army ? "Army · " : "You · ") + count, tip), _mapTag);
    }

    /// <summary>
    /// Rebuilds the cached value and detail strings only when the state revision changes, after
    /// half a second, or if unscaledTime has gone backwards. Every frame redraws from the cached
    /// arrays. With no player party or clan, only the empty board is drawn.
    /// </summary>
    private void DrawResourceBar(float w)
    {
        Rect r = MapResourcesRect;
        Board(r, true);
        CampaignState state = C.State;
        Party party = state.PlayerParty;
        Clan clan = state.PlayerClan;
        if (party == null || clan == null) return;
        if (_resourceRevision != state.Revision || Time.unscaledTime - _resourceTime > 0.5f || Time.unscaledTime < _resourceTime)
        {
            _resourceRevision = state.Revision;
            _resourceTime = Time.unscaledTime;
            double income = C.DailyIncome(clan.Id), expense = C.DailyExpenses(clan.Id), balance = income - expense;
            double need = C.DailyFoodNeed(party), food = C.FoodSupply(party);
            string days = need <= 0 ? "No daily consumption" : $"{food / need:0.0} days of food";
            SpeedBreakdown speed = C.ComputeSpeed(party);
            // Slot order is gold, food, troops, prisoners, morale, speed, renown. Index i here is
            // drawn with ResourceIcons[i].
            string[] resourceValues =
            {
                $"{clan.Gold:N0}", $"{food:0.0}",
                $"{party.Troops.TotalTroops}/{C.PartySizeLimit(party)}", $"{party.Prisoners.TotalTroops}/{C.PrisonerLimit(party)}",
                $"{party.Morale:0}", $"{speed.Speed:0.0}", $"{clan.Renown:N0}"
            };
            string[] resourceDetails =
            {
                $"Treasury: {clan.Gold:N0} denars. Balance {(balance >= 0 ? "+" : "")}{balance:0}/day. Income {income:0}; expenses {expense:0}.",
                $"Food: {food:0.0}. {days}. Eaten per day: {need:0.0}.\n{C.FoodSupplyBreakdown(party)}\nBuy more (grain, fish, meat, olives, grapes, dates) at village and town markets. It counts as cargo.",
                $"Troops: {party.Troops.TotalTroops}/{C.PartySizeLimit(party)}. {party.Troops.TotalHealthy} ready / {party.Troops.TotalWounded} wounded. Heroes have separate companion places.",
                $"Prisoners: {party.Prisoners.TotalTroops}/{C.PrisonerLimit(party)}, plus {party.Prisoners.Heroes.Count} named captives. Deal with them in Party > Prisoners.",
                $"Morale: {party.Morale:0}. Hunger and unpaid wages lower morale.",
                $"Travel speed: {speed.Speed:0.0} km/h. " + string.Join(", ", speed.Factors.Select(f => $"{f.Label} x{f.Multiplier:0.00}")),
                "Renown: " + Campaign.RenownStanding(clan) + ".\nWon in battles, tournaments, hideouts and quests. It raises your party size (+5 per 100) and companion places (+1 per 100), lets you swear to a ruler (100) or found a kingdom (200), and sets your clan tier."
            };
            // Copying keeps the cached arrays in place. Each must hold at least seven entries.
            resourceValues.CopyTo(_resourceValues, 0);
            resourceDetails.CopyTo(_resourceDetails, 0);
            for (int i = 0; i < _resourceWarnings.Length; i++) _resourceWarnings[i] = false;
            // Warns at under two days of food. For example, 5 food against a need of 3 per day is
            // about 1.7 days, which raises the warning.
            _resourceWarnings[1] = need > 0 && food / need < 2;
            // Warns when the daily deficit would empty the treasury within two days. For example,
            // balance -100 with 150 gold gives 150 < 200, which raises the warning.
            _resourceWarnings[0] = balance < 0 && clan.Gold < -balance * 2;
        }
        // The bar's width, less 16 px of padding, is split evenly between the icons.
        float slotWidth = (r.width - 16) / ResourceIcons.Length;
        EnsureIconStyles();
        FontStyle iconFont = _iconText.fontStyle;
        // The shared icon style is switched to bold only for this bar and restored after the loop.
        _iconText.fontStyle = FontStyle.Bold;
        for (int i = 0; i < ResourceIcons.Length; i++)
        {
            if (i > 0) _skin.IronStrap(new Rect(r.x + 8 + i * slotWidth - 6, r.y + 3, 5, r.height - 6));
            Rect slot = new(r.x + 12 + i * slotWidth, r.y + 6, slotWidth - 18, 28);
            IconValue(slot, ResourceIcons[i], _resourceValues[i], _resourceDetails[i], _resourceWarnings[i] ? Loss : null);
            if (_resourceWarnings[i]) Fill(new Rect(slot.x, slot.yMax - 1, slot.width - 6, 2), new UColor(Loss.r, Loss.g, Loss.b, 0.9f));
        }
        _iconText.fontStyle = iconFont;
        return;
    }

    /// <summary>
    /// Drops expired toasts, then sizes a 720 px column centred at y 76 with one 56 px row per
    /// shown toast (at most three) plus one for the pending notice. With nothing to show, the area
    /// is an empty rect.
    /// </summary>
    private void UpdateToastArea(float w)
    {
        _toasts.RemoveAll(t => t.expire < Time.unscaledTime);
        int count = Math2.Min(3, _toasts.Count) + (string.IsNullOrEmpty(_p.Notice) ? 0 : 1);
        _toastArea = count == 0 ? default : new Rect(w / 2 - 360, 76, 720, count * 56);
    }

    private void DrawToasts(float w)
    {
        UpdateToastArea(w);
        float y = _toastArea.y;
        // Only the three newest toasts are drawn. The list copy lets a clicked toast be removed
        // while iterating.
        foreach (var t in _toasts.Skip(Math2.Max(0, _toasts.Count - 3)).ToList())
        {
            Rect r = new(_toastArea.x, y, _toastArea.width, 50);
            // Clicking dismisses a toast. Its link is followed only when no modal window is taking
            // input.
            if (Notice(r, t.text, t.link != null)) { if (!IsModalOpenForInput() && t.link != null) Focus(t.link); _toasts.Remove(t); }
            y += 56;
        }
        if (!string.IsNullOrEmpty(_p.Notice))
        {
            Rect r = new(_toastArea.x, y, _toastArea.width, 50);
            // Clicking the notice clears it, which also frees its row on the next UpdateToastArea.
            if (Notice(r, _p.Notice, false)) _p.Notice = "";
        }
    }

    /// <summary>
    /// The whole paper acts as one button. The close icon is drawn over it as decoration only, and
    /// the method returns true on a click anywhere.
    /// </summary>
    private bool Notice(Rect r, string text, bool linked)
    {
        _skin.Document(r, PaperKind.Note, UColor.white);
        bool click = UiButton(r, new GUIContent(text, linked ? text + "\n(Click to find it on the map.)" : text), _toastText);
        Icon(new Rect(r.xMax - 25, r.y + 18, 13, 13), UiIcon.Close, new UColor(UiSkin.Sepia.r, UiSkin.Sepia.g, UiSkin.Sepia.b, .8f));
        return click;
    }

    private void DrawMapTitle()
    {
        string name = C.World.Name ?? "";
        // Measures with the gothic title font when the skin can render the name that way,
        // otherwise with the small label style. The plaque is the text width plus 36 px, clamped
        // to 160..360.
        float textWidth = _skin.CanTitle(name) ? _skin.Gothic.Measure(name, 24) : _small.CalcSize(new GUIContent(name)).x;
        float width = Mathf.Clamp(textWidth + 36, 160, 360);
        Rect plaque = new(VillageMarkerZoom, 12, width, 34);
        _skin.Board(plaque);
        Title(new Rect(plaque.x + VillageMarkerZoom, plaque.y + 4, plaque.width - 24, plaque.height - 8), name);
        Rect heading = new(plaque.xMax + 8, VillageMarkerZoom, 74, 30);
        _skin.Board(heading);
        // The compass shows the map yaw rounded to whole degrees. Its style is created once and
        // reused.
        GUI.Label(heading, new GUIContent("N " + Mathf.RoundToInt(_mapYaw) + "°", "Q / E: rotate the map"),
            _mapCompass ??= new GUIStyle(_label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = false });
    }

    /// <summary>
    /// Ids are checked as settlements first, then as parties. A party is focused only if the player
    /// knows of it, and the view pans to its display position, so a last sighting is never swapped
    /// for the true location. Null, empty or unknown ids do nothing.
    /// </summary>
    internal void Focus(string link)
    {
        if (C == null || string.IsNullOrEmpty(link)) return;
        Settlement s = C.State.Settlements.Get(link);
        if (s != null) { _pan = new Vector2((float)s.Position.X, (float)s.Position.Y); _selected = s.Id; return; }
        Party p = C.State.Parties.Get(link);
        if (p != null && C.IsKnownToPlayer(p)) { Vec2 pos = PartyDisplayPosition(p); _pan = new Vector2((float)pos.X, (float)pos.Y); _selected = p.Id; }
    }

    private void DrawHistory(float w, float h)
    {
        Dim(w, h);
        Rect panel = Center(w, h, 1040, 690);
        Document(panel, PaperKind.Codex);
        PanelHeading(panel, "Reports & events", "Campaign chronicle", "Select a linked report to find its location on the map.");
        // Scrolls back to the top whenever the log gains or loses entries.
        if (_lastLogCount != C.State.Log.Count) { _logScroll = Vector2.zero; _lastLogCount = C.State.Log.Count; }
        // Newest entries come first. Each row is 66 px, and the scroll content is at least 480 px
        // tall.
        var entries = C.State.Log.AsEnumerable().Reverse().ToList();
        _logScroll = GUI.BeginScrollView(new Rect(panel.x + 24, panel.y + 124, 992, 480), _logScroll,
            new Rect(0, 0, 966, Math2.Max(480, entries.Count * 66)));
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            GUI.Label(new Rect(0, i * 66 + 8, 154, 42), C.FormatTime(entry.Minute), _small);
            bool linked = entry.Links.Count > 0;
            // Clicking a linked entry plays a confirm sound, focuses its first link and closes the
            // chronicle. Unlinked entries ignore clicks.
            if (GUI.Button(new Rect(170, i * 66 + 8, 780, 48), new GUIContent(entry.Text, linked ? "Locate on map" : "Campaign report"), _label) && linked)
            {
                PlayUi(UiSound.Confirm);
                Focus(entry.Links[0]);
                _historyOpen = false;
            }
            Divider(0, i * 66 + 64, 960);
        }
        if (entries.Count == 0) GUI.Label(new Rect(0, 20, 950, 60), "Nothing to report yet.", _muted);
        GUI.EndScrollView();
        if (Button(new Rect(panel.xMax - 244, panel.yMax - 64, 220, 42), "Back to map", true, true)) _historyOpen = false;
        return;
    }

    /// <summary>
    /// Shown only while the player is captive. The captor's name falls back to the holding
    /// settlement, then to generic text. Captive time is elapsed clock minutes divided by 1440.
    /// </summary>
    private void DrawCaptivity(float w)
    {
        if (C.State.Player.Activity != PlayerActivity.Captive) return;
        Party captor = C.State.Parties.Get(C.State.Player.CaptorPartyId);
        Settlement holding = C.State.Settlements.Get(C.State.Player.CaptorSettlementId);
        double days = (C.State.Clock.Minute - C.State.Player.CaptiveSinceMinute) / 1440d;
        Rect r = _captivityArea;
        Document(r, PaperKind.Missive);
        Title(new Rect(r.x + 20, r.y + 12, r.width - 40, 36), "You are a prisoner");
        GUI.Label(new Rect(r.x + 20, r.y + 52, r.width - 40, 40),
            $"Held by {captor?.Name ?? holding?.Name ?? "unknown captors"} for {days:0.0} days. " +
            "Time passes while you wait for a chance to escape or be released.", _label);
        TimeSpeed speed = C.State.Clock.Speed;
        float top = r.y + 92;
        float x0 = r.x + r.width / 2 - 306;
        // Each wait button is accented while its speed is the current one.
        if (Button(new Rect(x0, top, 196, 30), "Wait", accent: speed == TimeSpeed.Normal)) C.SetSpeed(TimeSpeed.Normal);
        if (Button(new Rect(x0 + 206, top, 196, 30), "Wait (fast)", accent: speed == TimeSpeed.Fast)) C.SetSpeed(TimeSpeed.Fast);
        if (Button(new Rect(x0 + 412, top, 196, 30), "Pass the days (3)", accent: speed == TimeSpeed.Rapid)) C.SetSpeed(TimeSpeed.Rapid);
        string reason = C.BarterReason(BarterKind.Ransom, "");
        Rect ransom = new(r.x + r.width / 2 - 160, top + 40, 320, 32);
        // The ransom button is enabled only when BarterReason returns an empty string. Otherwise
        // the reason becomes its hint. Time is paused before the ransom talk begins.
        if (Button(ransom, "Offer a ransom", reason.Length == 0, false) && reason.Length == 0)
        {
            C.SetSpeed(TimeSpeed.Paused);
            _talk = C.StartRansomTalk();
        }
        Hint(ransom, reason.Length == 0 ? "Bargain with your captors for your freedom." : reason);
    }

        internal void UpdateMapEffects() => MapEffectsPanel.UpdateMapEffects();
        internal bool SiegeCampDisplay(Party p, Vec2 shown, out Vec2 camp) => MapEffectsPanel.SiegeCampDisplay(p, shown, out camp);
    /// <summary>
    /// Returns "" for null or empty text. For example, "north" becomes "North".
    /// </summary>
    internal static string CapitalFirst(string text) => string.IsNullOrEmpty(text) ? "" : char.ToUpperInvariant(text[0]) + text.Substring(1);

    /// <summary>
    /// Steps to the neighbouring entry of an ascending list: the first value greater than value
    /// when dir &gt; 0, otherwise the last value less than it. When there is no such entry, it
    /// returns the end in that direction. With {1, 5, 10}: value 5 up gives 10, value 12 up gives
    /// 10, and value 1 down gives 1. steps must not be empty.
    /// </summary>
    private static int StepInt(int[] steps, int value, int dir)
    {
        if (dir > 0) { foreach (int n in steps) if (n > value) return n; return steps.Last(); }
        for (int i = steps.Length - 1; i >= 0; i--) if (steps[i] < value) return steps[i];
        return steps[0];
    }
}
