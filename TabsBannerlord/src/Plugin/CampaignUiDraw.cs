/*
 * Draws the campaign map overlays for each GUI pass: party markers, the player's hero marker, the
 * resource bar, toasts, the map title and compass, the chronicle window and the captivity panel.
 * Everything is read from the campaign C and its State. Only the resource bar caches its text, in
 * fixed arrays refreshed by State.Revision and a half-second timer. Clicking a toast or a
 * chronicle entry calls Focus, which pans the map through _pan and sets _selected, the same field
 * the party markers read to draw their selection ring. Toasts need their area sized before layout,
 * so DrawToasts calls UpdateToastArea itself.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin;
internal sealed partial class CampaignUi
{
    /// <summary>
    /// Draws a token, an icon and a count label for each party the player may see, in
    /// C.State.Parties order.
    /// </summary>
    void DrawParties()
    {
        foreach (var party in C.State.Parties)
        {
            // Skips the main party kind, parties that are lost, captive or defeated, parties the
            // player has not learned of, and parties hidden on the map.
            if (party.Kind == PartyKind.Main || party.State is PartyState.Lost or PartyState.Prisoner or PartyState.Defeated || !C.IsKnownToPlayer(party) || C.HiddenOnMap(party))
                continue;
            bool player = party.Id == C.State.PlayerPartyId;
            bool army = C.ShownAsArmy(party);
            Sighting? sight = null;
            // Only other parties have sightings; for the player's own party sight stays null.
            if (!player) C.State.PlayerSightings.TryGetValue(party.Id, out sight);
            bool shared = C.IsPlayerCaravan(party) || C.IsPlayerMilitaryParty(party);
            // A party counts as seen now when it is the player's, when it belongs to the player as
            // a caravan or military party, or when its sighting is currently visible. A missing
            // sighting counts as not visible.
            bool visibleNow = player || shared || sight?.CurrentlyVisible == true;
            var screen = WorldToScreen(PartyDisplayPosition(party));
            if (!MapPointVisible(screen)) continue;
            var clan = C.State.Clans.Get(party.ClanId);
            bool hostile = !player && C.State.AreHostile(C.State.PlayerParty, party);
            var color = clan != null ? CachedHex(clan.Color) : Color.gray;
            // Stale sightings are drawn faded to BeyondSightShade alpha, and that alpha is also
            // passed on to the clan banner below.
            if (!visibleNow) color.a = BeyondSightShade;
            // While the hero figure is on the map, the player gets its own marker and none of the
            // token drawing below.
            if (player && _heroOnMap && _mapHero != null)
            {
                DrawPlayerHeroMarker(party, screen, clan, color);
                continue;
            }
            var head = Vector2.zero;
            // For other parties that have a figure, the marker moves to 12 pixels above its head
            // and shrinks. Marker size is 26 for the player, 18 for a party on foot and 22
            // otherwise.
            bool onfoot = !player && PartyFigureHead(party, out head);
            if (onfoot) screen = head - new Vector2(0, 12);
            float s = player ? 26 : onfoot ? 18 : 22;
            if (_selected == party.Id || player) _skin.Ring(new Rect(screen.x - 19, screen.y - 19, 38, 38), player ? Brass : Paper);
            // Hostile parties get a red token instead of their clan colour.
            _skin.Token(new Rect(screen.x - s / 2 - 3, screen.y - s / 2 - 3, s + 6, s + 6), hostile ? new Color(.85f, .3f, .2f) : color);
            var icon = player ? UiIcon.PartyMember : party.Kind == PartyKind.Lord ? UiIcon.Shield : party.Kind is PartyKind.Caravan or PartyKind.VillagerCaravan ? UiIcon.Caravan : UiIcon.Herald;
            var r = new Rect(screen.x - s / 2, screen.y - s / 2, s, s);
            if (clan is { IsPlayerClan: true } && C.State.PlayerHero.Creation is not null)
                DrawCreationBanner(r, clan.Color, clan.Symbol, clan.EmblemColor);
            else if (icon == UiIcon.Shield && clan != null)
                DrawClanBanner(r, clan.Color, clan.Symbol, clan.EmblemColor, color.a);
            else Icon(r, icon, color);
            // Exact counts are shown for the player's party, shared parties and armies. Others
            // show ~ plus the sighting's estimate, or ~0 when there is no sighting.
            string num = player || shared || army ? C.MapPartyCount(party).ToString() : "~" + (sight?.EstimatedStrength ?? 0);
            string prefix = player ? army ? "Army · You · " : "You · " : army ? "Army · " : "";
            var label = new Rect(screen.x - 48, screen.y - s / 2 - 29, 96, 24);
            var pointer = Event.current.mousePosition;
            // The tooltip is built only while the pointer is over the icon or the label and not
            // over other UI; at all other times an empty hint is passed.
            string hint = !_mapPointerOverUi && (r.Contains(pointer) || label.Contains(pointer))
                ? (army ? "Army of " : "") + party.Name + (hostile ? " · Hostile" : "") + "\n" + (player || shared || army ? "Fit combatants" : "Estimated strength") + ": " + num + (army ? "\n" + ArmyMarkerDetail(party) : "") + (visibleNow ? "" : "\nLast sighting; current position unknown.")
                : "";
            Hint(r, hint);
            // A trailing ? marks a count taken from a past sighting.
            GUI.Label(label, new GUIContent(prefix + num + (visibleNow ? "" : " ?"), hint), _mapTag);
        }
    }
    /// <summary>
    /// Draws the player marker above the hero figure instead of at ground level; feet is the screen
    /// point of the party's map position.
    /// </summary>
    void DrawPlayerHeroMarker(Party party, Vector2 feet, Clan? clan, Color color)
    {
        // Projects the party position lifted by the hero's head height plus .12, so the flag sits
        // just over the figure. The caller has already checked that _mapHero is set.
        var pos = _mapView.Project(PartyDisplayPosition(party), _mapHero!.HeadLift + .12f);
        var icon = new Rect(pos.x - 7.5f, pos.y - 15 - 3, 15, 15);
        // The 18-pixel frame around the 15-pixel icon turns brass when the party is selected.
        Fill(new Rect(icon.x - 1.5f, icon.y - 1.5f, 18, 18), _selected == party.Id ? Brass : Night);
        if (clan is { IsPlayerClan: true } && C.State.PlayerHero.Creation is not null)
            DrawCreationBanner(icon, clan.Color, clan.Symbol, clan.EmblemColor);
        else
        {
            Fill(icon, Night);
            Icon(icon, UiIcon.Flag, color);
        }
        bool army = C.ShownAsArmy(party);
        string notation = C.MapPartyCount(party).ToString();
        string text = _mapPointerOverUi ? "" : (army ? "Army · " : "") + party.Name + "\nFit combatants: " + notation + (army ? "\n" + ArmyMarkerDetail(party) : "");
        // The hover area runs from the icon's top down to the feet or the icon's bottom, whichever
        // is lower, so pointing anywhere along the figure shows the tooltip.
        float top = icon.y, bottom = Math.Max(feet.y, icon.yMax);
        Hint(new Rect(pos.x - VillageMarkerZoom, top, 28, bottom - top + 4), text);
        GUI.Label(new Rect(pos.x - 60, icon.y - 26, 120, 23), new GUIContent((army ? "Army · " : "You · ") + notation, text), _mapTag);
    }
    /// <summary>
    /// Draws the six resource cells in MapResourcesRect: gold, food, troops, prisoners, morale and
    /// speed.
    /// </summary>
    void DrawResourceBar(float w)
    {
        var r = MapResourcesRect;
        Board(r);
        var state = C.State;
        var party = state.PlayerParty;
        var clan = state.PlayerClan;
        // Without a player party or clan, only the empty board is drawn.
        if (party is null || clan is null) return;

        // Recomputing the economy, speed and formatted strings allocates heavily when
        // repeated every frame. The bar shows a snapshot that refreshes only when the
        // campaign changes or twice per second.
        if (_resourceRevision != state.Revision || Time.unscaledTime - _resourceTime > .5f || Time.unscaledTime < _resourceTime)
        {
            // The refresh also runs when unscaledTime is below the stored time, so a clock that
            // restarts at a lower value cannot freeze the snapshot.
            _resourceRevision = state.Revision;
            _resourceTime = Time.unscaledTime;
            double income = C.DailyIncome(clan.Id), outcome = C.DailyExpenses(clan.Id), net = income - outcome;
            double need = C.DailyFoodNeed(party), food = C.FoodSupply(party);
            // With no daily need, the days-of-food division is skipped, which avoids dividing by
            // zero.
            string foodText = need <= 0 ? "No daily consumption" : $"{food / need:0.0} days of food";
            var speed = C.ComputeSpeed(party);
            string[] values = [$"{clan.Gold:N0}", $"{food:0.0}", $"{party.Troops.TotalTroops}/{C.PartySizeLimit(party)}",
                $"{party.Prisoners.TotalTroops}/{C.PrisonerLimit(party)}", $"{party.Morale:0}", $"{speed.Speed:0.0}"];
            string[] details =
            [
                $"Treasury: {clan.Gold:N0} denars. Balance {(net >= 0 ? "+" : "")}{net:0}/day. Income {income:0}; expenses {outcome:0}.",
                $"Food: {food:0.0}. {foodText}. Eaten per day: {need:0.0}.\n{C.FoodSupplyBreakdown(party)}\nBuy more (grain, fish, meat, olives, grapes, dates) at village and town markets. It counts as cargo.",
                $"Troops: {party.Troops.TotalTroops}/{C.PartySizeLimit(party)}. {party.Troops.TotalHealthy} ready / {party.Troops.TotalWounded} wounded. Heroes have separate companion places.",
                $"Prisoners: {party.Prisoners.TotalTroops}/{C.PrisonerLimit(party)}, plus {party.Prisoners.Heroes.Count} named captives. Deal with them in Party > Prisoners.",
                $"Morale: {party.Morale:0}. Hunger and unpaid wages lower morale.",
                $"Travel speed: {speed.Speed:0.0} km/h. " + string.Join(", ", speed.Factors.Select(f => $"{f.Label} x{f.Multiplier:0.00}"))
            ];
            // The values are copied into the existing arrays instead of replacing them, so drawing
            // between refreshes reuses the same strings. These arrays must hold at least six
            // entries.
            values.CopyTo(_resourceValues, 0);
            details.CopyTo(_resourceDetails, 0);
            // Warnings are cleared first, so only the two checks below can raise one.
            for (int i = 0; i < _resourceWarnings.Length; i++) _resourceWarnings[i] = false;
            // Food warns when supply lasts under two days. For example, food 5 and need 3 give
            // 1.67 days, so the cell warns.
            _resourceWarnings[1] = need > 0 && food / need < 2;
            // Gold warns when the treasury covers less than two days of deficit. For example, net
            // -100 and gold 150 warn because 150 < 200; a surplus never warns.
            _resourceWarnings[0] = net < 0 && clan.Gold < -net * 2;
        }

        // The bar is split into six equal cells after 16 pixels of margin.
        float cell = (r.width - 16) / 6f;
        EnsureIconStyles();
        // _iconText is a shared style, so its font style is restored once the bold values are
        // drawn.
        var previousStyle = _iconText.fontStyle;
        _iconText.fontStyle = FontStyle.Bold;
        for (int i = 0; i < ResourceIcons.Length; i++)
        {
            // A strap separates each cell from the one before it; the first cell has none.
            if (i > 0) _skin.IronStrap(new Rect(r.x + 8 + i * cell - 6, r.y + 3, 5, r.height - 6));
            var cellRect = new Rect(r.x + 12 + i * cell, r.y + 6, cell - 18, 28);
            IconValue(cellRect, ResourceIcons[i], _resourceValues[i], _resourceDetails[i], _resourceWarnings[i] ? Loss : null);
            if (_resourceWarnings[i]) Fill(new Rect(cellRect.x, cellRect.yMax - 1, cellRect.width - 6, 2), new Color(Loss.r, Loss.g, Loss.b, .9f));
        }
        _iconText.fontStyle = previousStyle;
    }
    /// <summary>
    /// Drops expired toasts and sizes the toast area at 56 pixels per line, for at most three
    /// toasts plus one line for a notice. Five toasts and a notice give 4 lines, or 224 pixels;
    /// with nothing to show, the area is an empty default rect.
    /// </summary>
    void UpdateToastArea(float w)
    {
        _toasts.RemoveAll(t => t.Expires < Time.unscaledTime);
        int lines = Math.Min(3, _toasts.Count) + (!string.IsNullOrEmpty(_p.Notice) ? 1 : 0);
        _toastArea = lines > 0 ? new Rect(w / 2 - 360, 76, 720, lines * 56) : default;
    }
    void DrawToasts(float w)
    {
        UpdateToastArea(w);
        float y = _toastArea.y;
        // Only the newest three toasts are drawn. ToList copies them, so a clicked toast can be
        // removed from _toasts inside the loop.
        foreach (var t in _toasts.Skip(Math.Max(0, _toasts.Count - 3)).ToList())
        {
            // A click dismisses the toast. When the toast has a link and no modal is taking input,
            // the click also focuses the map on that link.
            if (Notice(new Rect(_toastArea.x, y, _toastArea.width, 50), t.Text, t.Link != null)) { if (!IsModalOpenForInput() && t.Link != null)Focus(t.Link); _toasts.Remove(t); }
            y += 56;
        }
        // The notice sits below the toasts and is cleared when clicked.
        if (!string.IsNullOrEmpty(_p.Notice) && Notice(new Rect(_toastArea.x, y, _toastArea.width, 50), _p.Notice, false)) _p.Notice = "";
    }
    /// <summary>
    /// Draws one dismissable note and returns whether it was clicked. The close mark is only an
    /// icon drawn over the button, so a click anywhere on the note counts.
    /// </summary>
    bool Notice(Rect r, string text, bool linked)
    {
        _skin.Document(r, PaperKind.Note, Color.white);
        bool clicked = UiButton(r, new GUIContent(text, linked ? text + "\n(Click to find it on the map.)" : text), _toastText);
        Icon(new Rect(r.xMax - 25, r.y + 18, 13, 13), UiIcon.Close, new Color(UiSkin.Sepia.r, UiSkin.Sepia.g, UiSkin.Sepia.b, .8f));
        return clicked;
    }
    void DrawMapTitle()
    {
        string title = C.World.Name ?? "";
        // The width fits the title in the gothic face when that face can render it, otherwise in
        // the small style, plus 36 pixels of padding, clamped between 160 and 360.
        float width = Mathf.Clamp((_skin.CanTitle(title) ? _skin.Gothic.Measure(title, 24) : _small.CalcSize(new GUIContent(title)).x) + 36, 160, 360);
        var titleRect = new Rect(VillageMarkerZoom, 12, width, 34);
        _skin.Board(titleRect, false, 1);
        Title(new Rect(titleRect.x + VillageMarkerZoom, titleRect.y + 4, titleRect.width - 24, titleRect.height - 8), title, false);
        var compass = new Rect(titleRect.xMax + 8, VillageMarkerZoom, 74, 30);
        _skin.Board(compass, false, 1);
        // The compass style is built on first use and then reused from _mapCompass.
        GUI.Label(compass, new GUIContent("N " + Mathf.RoundToInt(_mapYaw) + "°", "Q / E: rotate the map"), _mapCompass ?? (_mapCompass = new GUIStyle(_label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = false }));
    }
    /// <summary>
    /// Centres the map on a settlement or party with the given id and selects it. Settlements are
    /// tried first, and an empty, unknown or unseen id changes nothing.
    /// </summary>
    internal void Focus(string link)
    {
        if (C == null || string.IsNullOrEmpty(link)) return;
        var settlement = C.State.Settlements.Get(link);
        if (settlement != null) { _pan = new Vector2((float)settlement.Position.X, (float)settlement.Position.Y); _selected = settlement.Id; return; }
        var party = C.State.Parties.Get(link);
        if (party != null && C.IsKnownToPlayer(party)) { var p = PartyDisplayPosition(party); _pan = new Vector2((float)p.X, (float)p.Y); _selected = party.Id; }
    }
    void DrawHistory(float w, float h)
    {
        Dim(w, h);
        var r = Center(w, h, 1040, 690);
        Document(r, PaperKind.Codex);
        PanelHeading(r, "Reports & events", "Campaign chronicle", "Select a linked report to find its location on the map.");
        // Whenever the log count changes, the scroll resets to the top, where the newest entry is
        // listed.
        if (_lastLogCount != C.State.Log.Count) { _logScroll = Vector2.zero; _lastLogCount = C.State.Log.Count; }
        var entries = C.State.Log.AsEnumerable().Reverse().ToList();
        // Content height is 66 pixels per entry but never less than the 480-pixel view.
        _logScroll = GUI.BeginScrollView(new Rect(r.x + 24, r.y + 124, 992, 480), _logScroll, new Rect(0, 0, 966, Math.Max(480, entries.Count * 66)));
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            GUI.Label(new Rect(0, i * 66 + 8, 154, 42), C.FormatTime(entry.Minute), _small);
            bool linked = entry.Links.Count > 0;
            // Only linked entries act on a click: the first link is focused and the chronicle
            // closes.
            if (GUI.Button(new Rect(170, i * 66 + 8, 780, 48), new GUIContent(entry.Text, linked ? "Locate on map" : "Campaign report"), _label) && linked) { PlayUi(UiSound.Select); Focus(entry.Links[0]); _historyOpen = false; }
            Divider(0, i * 66 + 64, 960);
        }
        if (entries.Count == 0) GUI.Label(new Rect(0, 20, 950, 60), "Nothing to report yet.", _muted);
        GUI.EndScrollView();
        if (Button(new Rect(r.xMax - 244, r.yMax - 64, 220, 42), "Back to map")) _historyOpen = false;
    }
    /// <summary>
    /// Drawn in _captivityArea only while the player's activity is Captive.
    /// </summary>
    void DrawCaptivity(float w)
    {
        if (C.State.Player.Activity != PlayerActivity.Captive) return;
        var r = _captivityArea;
        Document(r, PaperKind.Missive);
        Title(new Rect(r.x + 20, r.y + 12, r.width - 40, 36), "You are a prisoner");
        var captor = C.State.Parties.Get(C.State.Player.CaptorPartyId);
        var holding = C.State.Settlements.Get(C.State.Player.CaptorSettlementId);
        // Converts clock minutes to days, so 2160 minutes give 1.5 days.
        double days = (C.State.Clock.Minute - C.State.Player.CaptiveSinceMinute) / 1440.0;
        // Names the captor party, or else the holding settlement, or else a generic phrase.
        GUI.Label(new Rect(r.x + 20, r.y + 52, r.width - 40, 40), $"Held by {(captor?.Name ?? holding?.Name ?? "unknown captors")} for {days:0.0} days. Time passes while you wait for a chance to escape or be released.", _label);
        var speed = C.State.Clock.Speed;
        float cx = r.x + r.width / 2 - 306;
        if (Button(new Rect(cx, r.y + 92, 196, 30), "Wait", true, speed == TimeSpeed.Wait)) C.SetSpeed(TimeSpeed.Wait);
        if (Button(new Rect(cx + 206, r.y + 92, 196, 30), "Wait (fast)", true, speed == TimeSpeed.Fast)) C.SetSpeed(TimeSpeed.Fast);
        if (Button(new Rect(cx + 412, r.y + 92, 196, 30), "Pass the days (3)", true, speed == TimeSpeed.Passage)) C.SetSpeed(TimeSpeed.Passage);
        string why = C.BarterReason(BarterKind.Ransom);
        var ransomRect = new Rect(r.x + r.width / 2 - 160, r.y + 132, 320, 32);
        // The ransom button is enabled only when BarterReason returns an empty string; otherwise
        // its hint shows the reason.
        if (Button(ransomRect, "Offer a ransom", why.Length == 0))
            if (why.Length == 0) { C.SetSpeed(TimeSpeed.Paused); _talk = C.StartRansomTalk(); }
        Hint(ransomRect, why.Length == 0 ? "Bargain with your captors for your freedom." : why);
    }
}
