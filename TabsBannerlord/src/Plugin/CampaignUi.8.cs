/*
 * Draws the campaign map's settlement and party markers, its resource bar, notices, title, report
 * log, captivity panel, release notes and the advanced creation panel, all with Unity's
 * immediate-mode GUI. Everything is read from the campaign through C.State. Writes go back only as
 * selection, pan, clock speed and a few UI flags. Markers project world positions to the screen,
 * skip points off the map view, and build hover text only when the pointer is not over other UI.
 * UpdateToastArea prunes expired notices and sizes _toastArea before DrawToasts lays them out, and
 * Focus is shared by notices and log entries to pan to and select a linked id. The release notes
 * are computed lazily by WhatsNewOpen, forced to a full list by OpenWhatsNew and emptied by
 * CloseWhatsNew.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RealmsCore = TabsBannerlord.Core.Campaign.Campaign;
using TabsBannerlord.Core;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Conditions;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Save;
using TabsBannerlord.Core.State;
using TabsBannerlord.Plugin.UiKit;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The campaign map and every surface opened on top of it: the map itself
    /// and its panels, reports, captivity, release notes and the creation flow.
    /// </summary>
    internal sealed partial class CampaignUi
    {
        // ---------------- markers ----------------

        private void DrawSettlements()
        {
            // Markers are drawn in list order, so a later settlement paints over an earlier one
            // where they overlap; SettlementMarkerShown decides which settlements get a marker at
            // all.
            foreach (Settlement s in C.State.Settlements)
            if (SettlementMarkerShown(s))
            {
                Vector2 sp = WorldToScreen(s.Position);
                // Off-view settlements are skipped before any drawing or hover test.
                if (!MapPointVisible(sp)) continue;
                Clan owner = C.State.Clans.Get(s.OwnerClanId);
                // A settlement whose owner clan is not found gets a fixed fallback tone instead of
                // a clan colour.
                Color tone = owner != null ? CachedHex(owner.Color) : new Color(BeyondSightShade, 0.3f, 0.15f);
                // Towns and castles get a 28 px plate, everything else 24; d sizes every rect
                // below, e.g. d = 28 gives a 36 px token and a 28 px hit square on the same
                // centre.
                float d = s.Type == SettlementType.Town || s.Type == SettlementType.Castle ? 28f : 24f;
                bool atWar = SettlementAtWar(s, owner);
                bool here = PlayerIsIn(s);
                // Glow and frame are drawn before the token so they sit behind it, while the badge
                // and marks further down are drawn after it and sit on top; reordering these calls
                // changes what covers what.
                if (here) DrawHereGlow(sp, d);
                if (atWar) DrawEnemySettlementFrame(sp, d);
                _skin.Token(new Rect(sp.x - d / 2 - 4, sp.y - d / 2 - 4, d + 8, d + 8), here ? HereGold : tone);
                // Any type other than Town, Castle or Hideout falls through to the village icon,
                // and the label below uses the same fallback.
                UiIcon icon = s.Type == SettlementType.Town ? UiIcon.Tower
                    : s.Type == SettlementType.Castle ? UiIcon.Castle
                    : s.Type == SettlementType.Hideout ? UiIcon.Hideout : UiIcon.Village;
                string kind = s.Type == SettlementType.Town ? "Town" : s.Type == SettlementType.Castle ? "Castle" : s.Type == SettlementType.Hideout ? "Hideout" : "Village";
                string atWarNote = atWar ? "\nAt war with you" : "";
                string herePlace = here ? "\nYou are here" : "";
                Rect hit = new Rect(sp.x - d / 2, sp.y - d / 2, d, d);
                // No hover while _mapPointerOverUi is set, so a panel lying over a marker does not
                // trigger map tooltips; the tooltip string is only built when hovering.
                bool hover = !_mapPointerOverUi && hit.Contains(Event.current.mousePosition);
                Icon(hit, icon, here ? HereLight : Color.Lerp(tone, Paper, BeyondSightShade),
                    hover ? s.Name + " · " + kind + "\n" + (owner != null ? owner.Name : "Independent") + atWarNote + herePlace : null);
                if (atWar) DrawEnemySettlementBadge(sp, d);
                if (here) DrawHereMarks(sp, d);
                if (s.Type == SettlementType.Village) DrawVillageProduct(s, sp, d);
                // The selection ring is a fixed 42 px whatever the plate size.
                if (_selected == s.Id) _skin.Ring(new Rect(sp.x - 21, sp.y - 21, 42, 42), Brass);
                DrawSiegeMapMarker(s, sp, d);
                // Below the zoom threshold only towns, castles at war, the selected settlement and
                // the player's current one keep a name label; villages, hideouts and peaceful
                // castles show theirs only from that zoom on.
                if (_zoom >= PartyFigureForget || s.Type == SettlementType.Town || (atWar && s.Type == SettlementType.Castle) || _selected == s.Id || here)
                {
                    float tw = MapLabelWidth(s.Name);
                    // The label is centred under the plate, 5 px below its bottom edge, with a
                    // width measured for the name.
                    Rect wr = new Rect(sp.x - tw / 2, sp.y + d / 2 + 5, tw, 24);
                    bool wh = !_mapPointerOverUi && wr.Contains(Event.current.mousePosition);
                    // The label carries its own tooltip only when the label itself is hovered, and
                    // enemy settlements use the enemy tag style.
                    GUI.Label(wr, wh ? new GUIContent(s.Name, kind + " · " + (owner != null ? owner.Name : "Independent") + atWarNote + herePlace) : new GUIContent(s.Name), atWar ? _mapEnemyTag : _mapTag);
                }
            }
        }

        private void DrawParties()
        {
            // Patrols, disbanded, Menaces and Annexed parties are never drawn, nor are parties the
            // player does not know or that are hidden on the map.
            foreach (Party p in C.State.Parties)
            if (p.Kind != PartyKind.Patrol && p.State != PartyState.Disbanded && p.State != PartyState.Menaces && p.State != PartyState.Annexed && C.IsKnownToPlayer(p) && !C.HiddenOnMap(p))
            {
                // Neither player kind is a sighting: the player marker proves
                // their own position.
                bool me = p.Id == C.State.PlayerPartyId;
                bool infantry = C.ShownAsArmy(p);
                Sighting sight = null;
                // The sighting is looked up only for other parties; sight stays null when the
                // player has no record of this one.
                if (!me) C.State.PlayerSightings.TryGetValue(p.Id, out sight);
                bool isOwn = C.IsPlayerCaravan(p) || C.IsPlayerMilitaryParty(p);
                // A party counts as live when its current position is shown: the player, the
                // player's own caravans and military parties, or one whose sighting is visible
                // now. Non-live parties get a dimmed rim and a "?" on their tag.
                bool live = me || isOwn || (sight != null && sight.CurrentlyVisible);
                Vector2 sp = WorldToScreen(PartyDisplayPosition(p));
                if (!MapPointVisible(sp)) continue;
                Clan clan = C.State.Clans.Get(p.ClanId);
                // Hostility is only tested against other parties, so the player's own marker is
                // never red.
                bool hostile = !me && C.State.AreHostile(C.State.PlayerParty, p);
                Color rim = clan != null ? CachedHex(clan.Color) : Color.gray;
                if (!live) rim.a = BeyondSightShade;

                // With the hero figure on the map the player's marker is drawn by
                // DrawPlayerHeroMarker and the rest of this loop body is skipped.
                if (me && _heroOnMap && _mapHero != null) { DrawPlayerHeroMarker(p, sp, clan, rim); continue; }
                Vector2 figHead;
                // When the party has a figure on the map, the marker is lifted 12 px above the
                // figure's head.
                bool onFigure = !me && PartyFigureHead(p, out figHead);
                if (onFigure) sp = figHead - new Vector2(0f, 12f);
                // Plate sizes: 26 px for the player, 18 px above a figure, 22 px otherwise.
                float plate = me ? 26f : onFigure ? 18f : 22f;
                if (_selected == p.Id || me) _skin.Ring(new Rect(sp.x - 19, sp.y - 19, 38, 38), me ? Brass : Paper);
                // A hostile party's token uses a fixed opaque red, ignoring the clan colour and
                // the dimming applied to the rim.
                _skin.Token(new Rect(sp.x - plate / 2 - 3, sp.y - plate / 2 - 3, plate + 6, plate + 6), hostile ? new Color(0.85f, 0.30f, 0.20f) : rim);
                UiIcon icon = me ? UiIcon.PlayerParty : p.Kind == PartyKind.Caravan ? UiIcon.Caravan
                    : (p.Kind == PartyKind.LordParty || p.Kind == PartyKind.Garrison) ? UiIcon.Shield
                    : UiIcon.PartyNeutral;
                Rect iconHit = new Rect(sp.x - plate / 2, sp.y - plate / 2, plate, plate);
                // The player's clan during creation shows its creation banner; other shield
                // parties show the clan banner at the rim's alpha, so last sightings are dimmed
                // too; everything else gets a plain icon.
                if (clan != null && clan.IsPlayerClan && C.State.PlayerHero.Creation != null) DrawCreationBanner(iconHit, clan.Color, clan.Symbol, clan.EmblemColor);
                else if (icon == UiIcon.Shield && clan != null) DrawClanBanner(iconHit, clan.Color, clan.Symbol, clan.EmblemColor, rim.a);
                else Icon(iconHit, icon, rim, null);
                // Exact counts only for the player, own parties and armies; others show "~" plus
                // the sighting estimate, or "~0" when there is no sighting.
                string n = me || isOwn || infantry ? C.MapPartyCount(p).ToString() : "~" + (sight != null ? sight.EstimatedStrength : 0);
                string prefix = me ? (infantry ? "Army · You · " : "You · ") : infantry ? "Army · " : "";
                // The tag is 96 x 24 above the plate: for a 22 px plate its top is 40 px above the
                // marker centre.
                Rect hit = new Rect(sp.x - 48, sp.y - plate / 2 - 29, 96, 24);
                Vector2 mp = Event.current.mousePosition;
                // The hover text is built when the pointer is over the icon or the tag and is
                // empty otherwise; both the hint and the tag receive the same string.
                string hoverText = !_mapPointerOverUi && (iconHit.Contains(mp) || hit.Contains(mp)) ? (infantry ? "Army of " : "") + p.Name + (hostile ? " · Hostile" : "") + "\n" + (me || isOwn || infantry ? "Fit combatants" : "Estimated strength") + ": " + n + (infantry ? "\n" + ArmyMarkerDetail(p) : "") + (live ? "" : "\nLast sighting; current position unknown.") : "";
                Hint(iconHit, hoverText);
                GUI.Label(hit, new GUIContent(prefix + n + (live ? "" : " ?"), hoverText), _mapTag);
            }
        }

        /// <summary>
        /// The player on his own map: a clan banner above the hero figure standing
        /// at the party's spot, with the party count as its tag.
        /// </summary>
        private void DrawPlayerHeroMarker(Party p, Vector2 feet, Clan clan, Color color)
        {
            // The head point is projected from the party's display position, lifted by the hero's
            // HeadLift plus 0.12.
            Vector2 head = _mapView.Project(PartyDisplayPosition(p), _mapHero.HeadLift + 0.12f);
            // The 15 px banner square is centred on the head and its top sits 18 px above it.
            Rect b = new Rect(head.x - 7.5f, head.y - 15f - 3f, 15f, 15f);
            // An 18 px backing square shows Brass when the party is selected and Night otherwise.
            Fill(new Rect(b.x - 1.5f, b.y - 1.5f, 18f, 18f), _selected == p.Id ? Brass : Night);
            if (clan != null && clan.IsPlayerClan && C.State.PlayerHero.Creation != null) DrawCreationBanner(b, clan.Color, clan.Symbol, clan.EmblemColor);
            else { Fill(b, Night); Icon(b, UiIcon.Flag, color, null); }
            bool infantry = C.ShownAsArmy(p);
            string n = C.MapPartyCount(p).ToString();
            // The detail is empty while the pointer is over other UI, which silences both the
            // column hint and the tag tooltip.
            string detail = _mapPointerOverUi ? "" : (infantry ? "Army · " : "") + p.Name + "\nFit combatants: " + n
                + (infantry ? "\n" + ArmyMarkerDetail(p) : "");
            // The whole column (banner, staff, figure) is the hover target; the tag
            // handles its own hover and tooltip so it reads on its own.
            float top = b.y, bottom = Math.Max(feet.y, b.yMax);
            // The column runs from the banner top down to the feet or the banner bottom, whichever
            // is lower, plus 4 px, and is 28 px wide.
            Hint(new Rect(head.x - 14f, top, 28f, bottom - top + 4f), detail);
            // The tag sits 26 px above the banner's top edge.
            GUI.Label(new Rect(head.x - 60f, b.y - 26f, 120f, 23f), new GUIContent((infantry ? "Army · " : "You · ") + n, detail), _mapTag);
        }

        // ---------------- the resource bar ----------------

        /// <summary>
        /// Gold, food, troops, prisoners, morale, speed and renown, each over its
        /// instrument.
        /// </summary>
        private void DrawResourceBar(float w)
        {
            Rect area = MapResourcesRect;
            Board(area, center: true);
            CampaignState s = C.State;
            Party me = s.PlayerParty;
            Clan clan = s.PlayerClan;
            // The board is already drawn, so without a player party or clan an empty bar still
            // shows.
            if (me == null || clan == null) return;

            // The figures are rebuilt when the campaign's state changes, and
            // otherwise at most twice a second.
            if (_resourceRevision != s.Revision || Time.unscaledTime - _resourceTime > 0.5f || Time.unscaledTime < _resourceTime)
            {
                // Storing the time as well as the revision also lets a stored stamp that lies
                // ahead of the clock force a rebuild, so refreshing cannot stall.
                _resourceRevision = s.Revision;
                _resourceTime = Time.unscaledTime;
                double dailyIncome = C.DailyIncome(clan.Id), dailyExpenses = C.DailyExpenses(clan.Id), net = dailyIncome - dailyExpenses;
                double foodNeed = C.DailyFoodNeed(me), food = C.FoodSupply(me);
                // Days of food is supply over daily need, e.g. 12 food at 4 per day reads "3.0
                // days of food"; zero need is caught first to avoid the division.
                string foodTime = foodNeed <= 0 ? "No daily consumption" : string.Format("{0:0.0} days of food", food / foodNeed);
                SpeedBreakdown sp = C.ComputeSpeed(me);
                // The order here (gold, food, troops, prisoners, morale, speed, renown) must match
                // ResourceIcons and the details below, since all are read by the same index.
                string[] values = new[] { string.Format("{0:N0}", clan.Gold), string.Format("{0:0.0}", food), me.Troops.TotalTroops + "/" + C.PartySizeLimit(me), me.Prisoners.TotalTroops + "/" + C.PrisonerLimit(me), string.Format("{0:0}", me.Morale), string.Format("{0:0.0}", sp.Speed), clan.Renown.ToString("N0") };
                string[] items = new[]
                {
                    string.Format("Treasury: {0:N0} denars. Balance {1}{2:0}/day. Income {3:0}; expenses {4:0}.", clan.Gold, net >= 0 ? "+" : "", net, dailyIncome, dailyExpenses),
                    string.Format("Food: {0:0.0}. {1}. Eaten per day: {2:0.0}.\n{3}\nBuy more (grain, fish, meat, olives, grapes, dates) at village and town markets. It counts as cargo.", food, foodTime, foodNeed, C.FoodSupplyBreakdown(me)),
                    string.Format("Troops: {0}/{1}. {2} ready / {3} wounded. Heroes have separate companion places.", me.Troops.TotalTroops, C.PartySizeLimit(me), me.Troops.TotalHealthy, me.Troops.TotalWounded),
                    string.Format("Prisoners: {0}/{1}, plus {2} named captives. Deal with them in Party > Prisoners.", me.Prisoners.TotalTroops, C.PrisonerLimit(me), me.Prisoners.Heroes.Count),
                    string.Format("Morale: {0:0}. Hunger and unpaid wages lower morale.", me.Morale),
                    string.Format("Travel speed: {0:0.0} km/h. ", sp.Speed) + string.Join(", ", sp.Factors.Select(f => string.Format("{0} x{1:0.00}", f.Label, f.Multiplier))),
                    "Renown: " + RealmsCore.RenownStanding(clan) + ".\nWon in battles, tournaments, hideouts and quests. It raises your party size (+5 per 100) and companion places (+1 per 100), lets you swear to a ruler (100) or found a kingdom (200), and sets your clan tier.",
                };
                // Values are copied into preallocated arrays; these must hold at least seven
                // entries or Array.Copy throws.
                Array.Copy(values, _resourceValues, values.Length);
                Array.Copy(items, _resourceDetails, items.Length);
                // Every warning is cleared, then only the food and gold slots can be raised.
                for (int i = 0; i < _resourceWarnings.Length; i++) _resourceWarnings[i] = false;
                // Food warns below two days of supply, e.g. 7 food at 4 per day is 1.75 days.
                _resourceWarnings[1] = foodNeed > 0 && food / foodNeed < 2.0;
                // Gold warns when the balance is negative and the treasury covers less than two
                // days of loss, e.g. net -300 with 500 gold, since 500 < 600.
                _resourceWarnings[0] = net < 0 && clan.Gold < -net * 2;
            }

            // The bar's width less 16 px of padding is split evenly into one slot per icon.
            float sw = (area.width - 16f) / ResourceIcons.Length;
            EnsureIconStyles();
            // The icon text style is shared, so its font style is saved here and restored after
            // the loop.
            FontStyle was = _iconText.fontStyle;
            _iconText.fontStyle = FontStyle.Bold;
            for (int i = 0; i < ResourceIcons.Length; i++)
            {
                // A strap divides each pair of slots, with none before the first.
                if (i > 0) _skin.IronStrap(new Rect(area.x + 8 + i * sw - 6, area.y + 3, 5, area.height - 6));
                Rect r = new Rect(area.x + 12 + i * sw, area.y + 6, sw - 18, 28);
                // A warned value is tinted Loss and also gets a thin underline.
                IconValue(r, ResourceIcons[i], _resourceValues[i], _resourceDetails[i], _resourceWarnings[i] ? Loss : (Color?)null);
                if (_resourceWarnings[i]) Fill(new Rect(r.x, r.yMax - 1, r.width - 6, 2), new Color(Loss.r, Loss.g, Loss.b, 0.9f));
            }
            _iconText.fontStyle = was;
        }

        // ---------------- notices ----------------

        /// <summary>
        /// Drops the shows that have passed and reports where the survivors now hang, so
        /// everything that sized them can ask in the same terms.
        /// </summary>
        private void UpdateToastArea(float w)
        {
            // A show that has run out is gone whether or not anything is drawing,
            // so the map is never held open by a notice nobody can see.
            _toasts.RemoveAll(t => t.Item2 < Time.unscaledTime);
            // At most three toasts get a row, plus one for the plugin notice; rows are 56 px, so
            // five toasts and a notice give 4 rows, 224 px tall.
            int rows = Math.Min(3, _toasts.Count) + (string.IsNullOrEmpty(_p.Notice) ? 0 : 1);
            // With nothing to show the area is an empty Rect, so anything sized from it gets zero.
            _toastArea = rows == 0
                ? default(Rect)
                // The shelf hangs under the date and speed badges it must not cover.
                : new Rect(w / 2f - 360f, 76f, 720f, rows * 56);
        }

        /// <summary>
        /// The newest shows down a short shelf under the date and speed badges, and the
        /// plugin's own last word underneath. Clicking a linked show takes you there and
        /// closes it.
        /// </summary>
        private void DrawToasts(float w)
        {
            UpdateToastArea(w);
            float y = _toastArea.y;
            // The loop walks a copy because a click removes from _toasts mid-loop; skipping all
            // but the last three shows the newest, which sit at the end of the list.
            foreach ((string text, float expires, string link) in _toasts.ToList().Skip(Math.Max(0, _toasts.Count - 3)))
            {
                Rect r = new Rect(_toastArea.x, y, _toastArea.width, 50f);
                if (Notice(r, text, link != null))
                {
                    // While a modal takes input the link is not followed, but the toast is still
                    // closed.
                    if (!IsModalOpenForInput() && link != null) Focus(link);
                    // The tuple is removed by value, so the first entry equal in text, expiry and
                    // link goes.
                    _toasts.Remove((text, expires, link));
                }
                y += 56f;
            }
            if (!string.IsNullOrEmpty(_p.Notice))
            {
                Rect r = new Rect(_toastArea.x, y, _toastArea.width, 50f);
                // Clicking the notice clears it, and its row disappears on the next update.
                if (Notice(r, _p.Notice, false)) _p.Notice = "";
            }
        }

        /// <summary>Draws one centred note and returns true when it is closed.</summary>
        private bool Notice(Rect r, string text, bool linked)
        {
            // The toast sits on a note paper, artwork only.
            _skin.Document(r, PaperKind.Note, Color.white);
            // The whole note is the button; clicking it closes it.
            bool open = UiButton(r, new GUIContent(text, linked ? text + "\n(Click to find it on the map.)" : text), _toastText);
            // The close mark sits in the plate's corner, out of the text.
            Icon(new Rect(r.xMax - 25f, r.y + 18f, 13f, 13f), UiIcon.Close, new Color(UiSkin.Sepia.r, UiSkin.Sepia.g, UiSkin.Sepia.b, 0.8f));
            // The result is the button's click, which callers treat as closing the note.
            return open;
        }

        private void DrawMapTitle()
        {
            // A world with no name gives an empty title rather than null.
            string t = C.World.Name ?? "";
            // The width is measured in the title font when the skin can render the name in it and
            // in the small style otherwise, plus 36 px, then clamped to 160..360.
            float w = Mathf.Clamp(_skin.CanTitle(t) ? _skin.Gothic.Measure(t, 24f) + 36 : _small.CalcSize(new GUIContent(t)).x + 36, 160, 360);
            Rect banner = new Rect(14f, 12, w, 34);
            _skin.Board(banner, center: false, scale: 1);
            Title(new Rect(banner.x + 14f, banner.y + 4, banner.width - 24, banner.height - 8), t, center: false);
            Rect heading = new Rect(banner.xMax + 8, 14f, 74, 30);
            _skin.Board(heading, center: false, scale: 1);
            // The heading shows the map yaw rounded to whole degrees; the compass style is built
            // on first use and cached in _mapCompass.
            GUI.Label(heading, new GUIContent("N " + Mathf.RoundToInt(_mapYaw) + "°", "Q / E: rotate the map"), _mapCompass
                ?? (_mapCompass = new GUIStyle(_label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = false }));
        }


        // ---------------- reports ----------------

        /// <summary>
        /// Pans the map to a settlement or known party that a report or notice
        /// mentioned, and selects it.
        /// </summary>
        internal void Focus(string link)
        {
            // With no campaign or no link nothing changes.
            if (C == null || string.IsNullOrEmpty(link)) return;
            Settlement set = C.State.Settlements.Get(link);
            // Settlements are checked first, so an id that matches both a settlement and a party
            // resolves to the settlement.
            if (set != null) { _pan = new Vector2(set.Position.X, set.Position.Y); _selected = set.Id; return; }
            Party party = C.State.Parties.Get(link);
            // A party unknown to the player leaves pan and selection unchanged.
            if (party != null && C.IsKnownToPlayer(party))
            {
                // The display position is used so the map centres where the marker is drawn.
                Vec2 pos = PartyDisplayPosition(party);
                _pan = new Vector2(pos.X, pos.Y); _selected = party.Id;
            }
        }

        // ---------------- the campaign log ----------------

        private void DrawHistory(float w, float h)
        {
            Dim(w, h);
            Rect r = Center(w, h, 1040, 690);
            Document(r, PaperKind.Codex);
            PanelHeading(r, "Reports & events", "Campaign chronicle", "Select a linked report to find its location on the map.");
            // Whenever the log's length changes the scroll jumps back to the top, where the newest
            // entry is.
            if (_lastLogCount != C.State.Log.Count) { _logScroll = Vector2.zero; _lastLogCount = C.State.Log.Count; }
            // A reversed copy puts the newest entry first.
            List<LogEntry> log = C.State.Log.AsEnumerable().Reverse().ToList();
            // The content is 66 px per entry and never shorter than the 480 px view.
            _logScroll = GUI.BeginScrollView(new Rect(r.x + 24, r.y + 124, 992, 480), _logScroll, new Rect(0, 0, 966, Math.Max(480, log.Count * 66)));
            for (int i = 0; i < log.Count; i++)
            {
                LogEntry e = log[i];
                GUI.Label(new Rect(0, i * 66 + 8, 154, 42), C.FormatTime(e.Minute), _small);
                bool clickable = e.Links.Count > 0;
                // Every entry is a button, but only entries with links act, and only the first
                // link is followed; following one also closes the log.
                if (GUI.Button(new Rect(170, i * 66 + 8, 780, 48), new GUIContent(e.Text, clickable ? "Locate on map" : "Campaign report"), _label) && clickable)
                { PlayUi(UiSound.Select); Focus(e.Links[0]); _historyOpen = false; }
                Divider(0, i * 66 + 64, 960);
            }
            if (log.Count == 0) GUI.Label(new Rect(0, 20, 950, 60), "Nothing to report yet.", _muted);
            GUI.EndScrollView();
            if (Button(new Rect(r.xMax - 244, r.yMax - 64, 220, 42), "Back to map", true)) _historyOpen = false;
        }

        // ---------------- captivity ----------------

        /// <summary>
        /// The wait a captor imposes on the player. The prisoner has control
        /// over nothing but the clock and a ransom offer.
        /// </summary>
        private void DrawCaptivity(float w)
        {
            // Nothing is drawn unless the player is captive.
            if (C.State.Player.Activity != PlayerActivity.Captive) return;
            Party captor = C.State.Parties.Get(C.State.Player.CaptorPartyId);
            Settlement keep = C.State.Settlements.Get(C.State.Player.CaptorSettlementId);
            // Minutes are converted to days by dividing by 1440, e.g. 2160 minutes reads 1.5 days.
            double days = (C.State.Clock.Minute - C.State.Player.CaptiveSinceMinute) / 1440.0;
            Rect r = _captivityArea;
            Document(r, PaperKind.Missive);
            Title(new Rect(r.x + 20, r.y + 12, r.width - 40, 36), "You are a prisoner", false);
            // The name falls back from the captor party to the holding settlement, then to
            // "unknown captors".
            GUI.Label(new Rect(r.x + 20, r.y + 52, r.width - 40, 40), string.Format("Held by {0} for {1:0.0} days. Time passes while you wait for a chance to escape or be released.", captor != null ? captor.Name : keep != null ? keep.Name : "unknown captors", days), _label);
            TimeSpeed s = C.State.Clock.Speed;
            // Three 196 px buttons with 10 px gaps span 608 px, so starting 306 px left of centre
            // roughly centres the row.
            float x0 = r.x + r.width / 2f - 306f, by = r.y + 92f;
            // The last argument highlights the button matching the current clock speed.
            if (Button(new Rect(x0, by, 196, 30), "Wait", true, s == TimeSpeed.Normal)) C.SetSpeed(TimeSpeed.Normal);
            if (Button(new Rect(x0 + 206, by, 196, 30), "Wait (fast)", true, s == TimeSpeed.Fast)) C.SetSpeed(TimeSpeed.Fast);
            if (Button(new Rect(x0 + 412, by, 196, 30), "Pass the days (3)", true, s == TimeSpeed.VeryFast)) C.SetSpeed(TimeSpeed.VeryFast);
            // Any non-empty reason disables the ransom button and becomes its hint.
            string ransomBlock = C.BarterReason(BarterKind.Ransom);
            Rect ransom = new Rect(r.x + r.width / 2f - 160f, r.y + 132f, 320f, 32f);
            if (Button(ransom, "Offer a ransom", ransomBlock.Length == 0, false))
                if (ransomBlock.Length == 0) { C.SetSpeed(TimeSpeed.Paused); _talk = C.StartRansomTalk(); }
            Hint(ransom, ransomBlock.Length == 0 ? "Bargain with your captors for your freedom." : ransomBlock);
        }

        // ---------------- what's new ----------------

        /// <summary>
        /// Opens the notes on purpose, from whatever screen is up, listing every
        /// release whether or not anything is outstanding. Ordered by version,
        /// newest first.
        /// </summary>
        internal void OpenWhatsNew()
        {
            // Versions are compared as System.Version; strings that fail to parse, including
            // single-number ones, sort as 0.0 and land at the bottom.
            _whatsNew = WhatsNew.Notes
                .OrderByDescending(r => { try { return new Version(r.Version); } catch (Exception) { return new Version(0, 0); } })
                .ToList();
            // The asked flag switches the heading and button wording to the on-demand form.
            _whatsNewAsked = true;
            _whatsNewScroll = Vector2.zero;
        }

        /// <summary>
        /// Whether the notes are to be drawn now. Computed once, when first
        /// asked after a world starts. The plugin being disabled suppresses it
        /// without losing it.
        /// </summary>
        internal bool WhatsNewOpen
        {
            get
            {
                // The list is computed only while it is null; CloseWhatsNew leaves an empty list,
                // so the check is not repeated after closing.
                if (_whatsNew == null)
                {
                    bool resuming;
                    // Any listed save counts as resuming, and a failure to list saves is treated
                    // as a fresh start.
                    try { resuming = _p.Saves != null && _p.Saves.List().Count > 0; } catch (Exception) { resuming = false; }
                    // A missing config entry is read as "1.0.0".
                    _whatsNew = WhatsNew.Pending(_p.CfgLastSeenVersion?.Value ?? "1.0.0", resuming);
                }
                // A disabled plugin hides the notes but keeps the list, so they return when it is
                // enabled again.
                return _whatsNew.Count > 0 && _p.Enabled;
            }
        }

        /// <summary>Remembers this build's number, so the notes stay shut until the next one.</summary>
        private void CloseWhatsNew()
        {
            // An empty list rather than null keeps WhatsNewOpen false without recomputing.
            _whatsNew = new List<WhatsNew.Release>();
            _whatsNewAsked = false;
            // Without a config entry nothing is persisted, and the notes stay shut only for this
            // session.
            if (_p.CfgLastSeenVersion == null) return;
            _p.CfgLastSeenVersion.Value = "1.0.0";
            // A failed save is only logged, and the panel still closes.
            try { _p.Config.Save(); } catch (Exception ex) { _p.Log.LogWarning("[ui] could not save the version seen: " + ex.Message); }
        }

        internal void DrawWhatsNew(float w, float h)
        {
            Event e = Event.current;
            // Escape, Return and keypad Enter close the notes and consume the key before anything
            // is drawn.
            if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.Escape || e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter))
            { e.Use(); CloseWhatsNew(); return; }

            Dim(w, h);
            float inner = 636f;
            // The first pass measures the content with the same steps as the drawing pass below:
            // 36 per heading, 24 plus body height plus PartyFigureForget per item, 8 after each
            // release. Both passes must stay in step or the scroll area clips or leaves a gap.
            float content = 0f;
            foreach (WhatsNew.Release release in _whatsNew)
            {
                content += 36f;
                foreach ((_, string note) in release.Items) content += 24f + _small.CalcHeight(new GUIContent(note), inner - 20f) + PartyFigureForget;
                content += 8f;
            }
            // The view is capped at the screen height minus 300 px.
            float view = Mathf.Min(content, h - 300f);
            // The panel height is 140 px of heading, plus the view, plus 92 px of footer.
            Rect r = Center(w, h, 720f, 140f + view + 92f);
            Document(r, PaperKind.Codex);
            string now = "1.0.0";
            PanelHeading(r, "What's new", "Bannerlord " + now,
                _whatsNewAsked ? (_whatsNew.Count > 1 ? "What each update added, newest first." : "What this version added.") : _whatsNew.Count > 1 ? "Everything new since the version you last played." : "New in this update.");
            Rect scroll = new Rect(r.x + 32, r.y + 136f, inner + 18, view);
            // The vertical scrollbar appears only when the content exceeds the view by more than 1
            // px.
            _whatsNewScroll = GUI.BeginScrollView(scroll, _whatsNewScroll, new Rect(0, 0, inner, content), false, content > view + 1f);
            float y = 0;
            foreach (WhatsNew.Release release in _whatsNew)
            {
                SectionLabel(new Rect(0, y + 8f, inner, 20), "Version " + release.Version);
                y += 36f;
                foreach ((string head, string note) in release.Items)
                {
                    // A small Brass square serves as the item's bullet.
                    Fill(new Rect(2, y + 9, 6, 6), Brass);
                    GUI.Label(new Rect(18, y, inner - 20, 24), head, _label);
                    float bodyHeight = _small.CalcHeight(new GUIContent(note), inner - 20f);
                    GUI.Label(new Rect(18, y + 24, inner - 20, bodyHeight), note, _small);
                    y += 24f + bodyHeight + PartyFigureForget;
                }
                y += 8f;
            }
            GUI.EndScrollView();
            PanelFooter(r);
            if (IconButton(new Rect(r.xMax - 24 - 200f, r.yMax - 64, 200f, 44), UiIcon.Check,
                    _whatsNewAsked ? "Close" : "Got it",
                    _whatsNewAsked ? "Back to the start screen. (Enter)" : "Close. This won't show again until the next update; the start screen's What's new button brings it back. (Enter)")) CloseWhatsNew();
        }

        // ---------------- character creation ----------------

        /// <summary>The settings behind the advanced button clear when leaving the step.</summary>
        internal void ResetCreationAdvanced()
        {
            // The installed-map table is reset to null, so the next OpenCreationAdvanced rescans
            // it.
            _creationAdvancedOpen = false; _creationAdvancedTab = 0; _newAdvanced = new CampaignSettings();
            _newTroopNaming = new TroopNaming(); _newHeroNames = new CampaignSettings(); _heroNameCulture = "";
            _heroNameText.Clear(); _startYearText = ""; _advancedFilter = ""; _advancedInstalled = null;
            // Clearing both keys here and on open makes any state cached under them rebuild.
            _advancedNamesKey = _advancedFullKey = null;
        }

        /// <summary>
        /// Looks once, when the panel is opened, for each listed battle map. A map whose
        /// lookup fails counts as installed, and a map with a scene prefab is installed only
        /// when that scene is available.
        /// </summary>
        internal void OpenCreationAdvanced()
        {
            // The panel replaces the page while the text boxes are drawn, and a GUI control whose
            // owner is gone keeps its focus, which sends every later keystroke into a box that is
            // no longer there. Leave it first, as every other screen here does.
            GUI.FocusControl(null);
            _creationAdvancedOpen = true;
            // Both keys are cleared on every open, like in the reset.
            _advancedNamesKey = _advancedFullKey = null;
            // Map ids are matched by exact, case-sensitive comparison.
            _advancedInstalled = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (BattleMapDef map in BattleMapChoice.ListedMaps(_p.Content))
            {
                bool installed;
                // A lookup that throws counts the map as installed, so the panel still offers it.
                try { installed = TabsAdapter.FindMap(map.TabsMapMatch) != null; }
                catch (Exception) { installed = true; }
                // The scene check applies only when the map names a prefab and a scene callback is
                // set, and it can only turn installed to false.
                if (installed && !string.IsNullOrEmpty(map.Prefab) && RealmsCore.BattleSceneAvailable != null) installed = RealmsCore.BattleSceneAvailable(map.Prefab);
                // A repeated map id overwrites the earlier entry.
                _advancedInstalled[map.Id] = installed;
            }
        }
    }
}
