/*
 * Draws a hideout's entry on the selection card and a modal panel for picking the squad that
 * assaults it. The assault id, squad counts, hero list and scroll position all live on the host
 * CampaignUi. This panel reads and changes them through the properties below, so they persist
 * between frames. The card's Attack button calls OpenHideoutAssault, which fills the squad from
 * the campaign's suggestion. While HideoutAssaultOpen is true, DrawHideoutAssault lets the player
 * edit the squad and calls StartHideoutAssault. It closes only when that call succeeds.
 * ShowHideoutChief opens the story for a chief the campaign reports as pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>Bandit hideouts: you pick a squad and lead it against the gang. See <see cref="CampaignUi"/>.</summary>
    internal sealed class HideoutsPanel
    {
        private readonly CampaignUi Ui;
        internal HideoutsPanel(CampaignUi host) { Ui = host; }
        /// <summary>
        /// These forward to the host's members, and the lists and dictionary are the host's own
        /// objects, so Clear, Add and Remove here change the host's state.
        /// </summary>
        private Campaign C => Ui.C;
        private GUIStyle _heading => Ui._heading;
        private string _hideoutAssaultId => Ui._hideoutAssaultId;
        private List<string> _hideoutHeroes => Ui._hideoutHeroes;
        private SortedDictionary<string, int> _hideoutSquad => Ui._hideoutSquad;
        private GUIStyle _label => Ui._label;
        private GUIStyle _small => Ui._small;
        private string _storyId => Ui._storyId;
        private string _storyKind => Ui._storyKind;
        /// <summary>
        /// Within this class the id is only set to "" or a non-null settlement id, so an empty
        /// string means closed.
        /// </summary>
        internal bool HideoutAssaultOpen => _hideoutAssaultId.Length > 0;

        // ---------------------------------------------------------------- HIDEOUTS -------------------------------
        /// <summary>The hideout fields of the selection card. Returns the y below them.</summary>
        internal float DrawHideoutSelection(Settlement s, float x, float y, float bw)
        {
            var h = C.Hideout(s.Id);
            // An abandoned camp shows the resettle day plus one, so ResettleDay 41 reads "until
            // about day 42". A missing record or a negative ResettleDay leaves the day off.
            if (s.HideoutActive)
            {
                Ui.SelectionValue(x, ref y, bw, UiIcon.Party, C.HideoutGangEstimate(s.Id),
                    "What your scouts can tell of the gang at home. Scouting 30 and 60 tell more.");
                // Pluralises the count: 1 gives "Cleared 1 time", 3 gives "Cleared 3 times".
                if (h != null && h.TimesCleared > 0) Ui.SelectionValue(x, ref y, bw, UiIcon.Clock,
                    "Cleared " + h.TimesCleared + (h.TimesCleared == 1 ? " time" : " times"),
                    "Gangs move back into empty camps after four to six weeks.");
            }
            else Ui.SelectionValue(x, ref y, bw, UiIcon.Clock,
                "Abandoned" + (h != null && h.ResettleDay >= 0 ? " until about day " + (h.ResettleDay + 1) : ""),
                "Nobody holds this camp now. A new gang will move in before long.");

            var here = C.HideoutHere();
            bool inHere = here != null && here.Id == s.Id;
            string reason = C.HideoutAssaultReason(s.Id);
            // Attack is offered when the party is at this hideout or the camp is abandoned,
            // otherwise only travel. A non-empty reason disables the button and becomes its
            // tooltip.
            if (inHere || !s.HideoutActive)
            {
                if (Ui.IconButton(new Rect(x, y, bw, 38f), UiIcon.Sword, "Attack the hideout",
                    reason.Length > 0 ? reason : "Pick a squad (at most " + C.HideoutSquadLimit() + ") and lead it into the camp.",
                    reason.Length == 0, accent: true)) OpenHideoutAssault(s.Id);
            }
            else if (Ui.IconButton(new Rect(x, y, bw, 38f), UiIcon.Map, "Travel there",
                "Go to " + s.Name + " to assault it.", true, accent: true)) Ui.NotifyCommand(C.MoveTo(s.Position));
            // The button is 38 high, and the 12 above that leave a gap before whatever the caller
            // draws next.
            return y + 50f;
        }

        // ---------------------------------------------------------------- HIDEOUT ASSAULT ------------------------
        /// <summary>Open the squad-building panel for a hideout. Defaults to the best squad.</summary>
        internal void OpenHideoutAssault(string settlementId)
        {
            // Null becomes "", so the Length check in HideoutAssaultOpen cannot fail.
            Ui._hideoutAssaultId = settlementId ?? "";
            // Clearing first keeps a previous hideout's picks from mixing into the suggested
            // squad.
            _hideoutSquad.Clear();
            _hideoutHeroes.Clear();
            Ui._hideoutScroll = Vector2.zero;
            C.SuggestHideoutSquad(out var units, out var heroes);
            foreach (var kv in units) _hideoutSquad[kv.Key] = kv.Value;
            _hideoutHeroes.AddRange(heroes);
        }

        /// <summary>
        /// Only the id is cleared; the squad stays until the next open rebuilds it.
        /// </summary>
        internal void CloseHideoutAssault() { Ui._hideoutAssaultId = ""; }

        internal void DrawHideoutAssault(float w, float h)
        {
            var s = C.State.Settlements.Get(_hideoutAssaultId);
            // If the settlement no longer resolves, the panel closes itself instead of drawing.
            if (s == null) { CloseHideoutAssault(); return; }
            Ui.Dim(w, h);
            var r = Ui.Center(w, h, 820, 680);
            Ui.Document(r, PaperKind.Muster);
            Ui.PanelHeading(r, "BANDIT HIDEOUT", "Assault " + s.Name, C.HideoutGangEstimate(s.Id));

            var party = C.State.PlayerParty;
            int limit = C.HideoutSquadLimit();
            // Counts troops plus heroes, e.g. squad counts 5 and 3 with 2 heroes gives 10. Over
            // the limit, the count is only drawn muted here.
            int chosen = _hideoutSquad.Values.Sum() + _hideoutHeroes.Count;
            Ui.IconValue(new Rect(r.x + 24, r.y + 126, 380, 28), UiIcon.Party, "Squad " + chosen + " / " + limit,
                "At most 8, +2 for each clan tier, +1 for every 30 Tactics (up to 24). The rest of your party waits outside.",
                chosen > limit ? Ui.Muted : (Color?)null);
            // Reopening with the same id rebuilds the suggested squad and resets the scroll.
            if (Ui.IconButton(new Rect(r.xMax - 404, r.y + 120, 184, 38), UiIcon.Check, "Best squad",
                "Your fit heroes, then your strongest troops, up to the limit.", true)) OpenHideoutAssault(s.Id);
            if (Ui.IconButton(new Rect(r.xMax - 208, r.y + 120, 184, 38), UiIcon.Close, "Nobody",
                "Clear the squad.", true)) { _hideoutSquad.Clear(); _hideoutHeroes.Clear(); }

            // Rows: heroes first, then troops. The list is taller than the card, so it scrolls.
            var heroes = party.Troops.Heroes.Select(id => C.State.Heroes.Get(id)).Where(x => x != null)
                .OrderBy(x => x.IsPlayer ? 0 : 1).ThenBy(x => x.Name, StringComparer.Ordinal).ToList();
            // Only stacks with fit troops are listed, highest tier first. A unit with no
            // definition counts as tier 1, and ties sort by id so rows keep their order from frame
            // to frame.
            var stacks = party.Troops.Stacks.Where(x => x.Healthy > 0)
                .OrderByDescending(x => C.UnitDef(x.UnitId)?.Tier ?? 1).ThenBy(x => x.UnitId, StringComparer.Ordinal).ToList();
            // The list leaves 170 at the top for the heading and counter, and 150 at the bottom
            // for the reason, feedback and footer.
            var list = new Rect(r.x + 24, r.y + 170, r.width - 48, r.height - 170 - 150);
            float rowH = 44f;
            // The content is at least as tall as the view, e.g. 3 heroes and 9 stacks give 12 × 44
            // = 528.
            Ui._hideoutScroll = GUI.BeginScrollView(list, Ui._hideoutScroll,
                new Rect(0, 0, list.width - 24, Math.Max(list.height, (heroes.Count + stacks.Count) * rowH)));
            float y = 0;
            // 24 is left free for the scrollbar.
            float innerW = list.width - 24;
            foreach (var hero in heroes)
            {
                var row = new Rect(0, y, innerW, rowH - 6);
                Ui.Surface(row, false);
                bool fit = hero.CanFight;
                bool on = _hideoutHeroes.Contains(hero.Id);
                Ui.Icon(new Rect(10, y + 7, 24, 24), UiIcon.Hero, fit ? Ui.Brass : Ui.Muted);
                GUI.Label(new Rect(44, y + 8, innerW - 260, 24), hero.Name + (hero.IsPlayer ? " (you)" : ""), _label);
                if (Ui.IconButton(new Rect(innerW - 190, y + 3, 180, 32),
                    on ? UiIcon.Check : UiIcon.Muster, on ? "Goes in" : "Stays out",
                    fit ? "Click to change." : hero.Name + " is too hurt to fight.", fit, accent: on))
                {
                    // Toggles membership; the button is disabled for a hero who cannot fight.
                    if (on) _hideoutHeroes.Remove(hero.Id); else _hideoutHeroes.Add(hero.Id);
                }
                y += rowH;
            }
            foreach (var stack in stacks)
            {
                var def = C.UnitDef(stack.UnitId);
                var row = new Rect(0, y, innerW, rowH - 6);
                Ui.Surface(row, false);
                // A unit missing from the dictionary has 0 chosen.
                int n = _hideoutSquad.TryGetValue(stack.UnitId, out int v) ? v : 0;
                Ui.Icon(new Rect(10, y + 7, 24, 24), Ui.UnitIcon(stack.UnitId), n > 0 ? Ui.Brass : Ui.Muted);
                GUI.Label(new Rect(44, y + 8, innerW - 330, 24), (def?.Name ?? stack.UnitId)
                    + " · tier " + (def != null ? def.Tier : 1) + " · " + stack.Healthy + " fit", _label);
                // Minus is disabled at 0, while plus and All stop at the fit count. Going from 1
                // down to 0 removes the key through SetSquad.
                if (Ui.Button(new Rect(innerW - 300, y + 3, 44, 32), "−", n > 0)) SetSquad(stack.UnitId, n - 1);
                GUI.Label(new Rect(innerW - 250, y + 8, 60, 24), n.ToString(), _heading);
                if (Ui.Button(new Rect(innerW - 190, y + 3, 44, 32), "+", n < stack.Healthy)) SetSquad(stack.UnitId, n + 1);
                if (Ui.Button(new Rect(innerW - 140, y + 3, 130, 32), "All " + stack.Healthy, n < stack.Healthy))
                    SetSquad(stack.UnitId, stack.Healthy);
                y += rowH;
            }
            GUI.EndScrollView();

            // A problem with the hideout itself takes precedence, and only when there is none is
            // the squad checked. An empty result enables Attack and shows the default hint.
            string reason = C.HideoutAssaultReason(s.Id);
            if (reason.Length == 0) reason = C.HideoutSquadReason(_hideoutSquad, _hideoutHeroes);
            GUI.Label(new Rect(r.x + 24, r.yMax - 140, r.width - 48, 46),
                reason.Length > 0 ? reason : "Only the squad fights. Beat the gang and the chief steps out; you then choose how to finish it.",
                _small);
            Ui.PanelFeedback(new Rect(r.x + 24, r.yMax - 106, r.width - 48, 22), "");
            Ui.PanelFooter(r);
            // Returning right after closing skips drawing the rest of the panel this frame.
            if (Ui.IconButton(new Rect(r.x + 24, r.yMax - 64, 200, 44), UiIcon.Back, "Cancel", "Back to the map. [Escape]", true)) { CloseHideoutAssault(); return; }
            if (Ui.IconButton(new Rect(r.xMax - 264, r.yMax - 64, 240, 44), UiIcon.Sword, "Attack",
                reason.Length > 0 ? reason : "Lead the squad in.", reason.Length == 0, accent: true))
            {
                var ass = C.StartHideoutAssault(s.Id, _hideoutSquad, _hideoutHeroes);
                // On failure the panel stays open with the squad intact and the command's feedback
                // shown.
                if (ass.Ok) CloseHideoutAssault(); else Ui.CommandFeedback(ass);
            }
        }

        internal void SetSquad(string unitId, int n)
        {
            // Zero or negative counts remove the entry, so the dictionary holds only positive
            // counts.
            if (n <= 0) _hideoutSquad.Remove(unitId); else _hideoutSquad[unitId] = n;
        }

        internal void ShowHideoutChief()
        {
            // A null campaign or no pending chief gives "", and nothing opens.
            var id = C?.HideoutChiefPending ?? "";
            if (id.Length == 0) return;
            // If the story already shows this chief, it is not reopened, so the method can be
            // called repeatedly.
            if (_storyKind == "hideout" && _storyId == id) return;
            Ui.OpenStory("hideout", id);
        }
    }
}
