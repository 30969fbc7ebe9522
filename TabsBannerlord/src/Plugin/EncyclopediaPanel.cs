/*
 * Draws and drives an in-game encyclopedia window with Unity's immediate-mode GUI, keeping every
 * piece of its state on the host CampaignUi and reading it through forwarding properties.
 * DrawEncyclopedia is the per-frame entry point: it compares the campaign's revision stamp to drop
 * cached pages, counts and list memos, draws the toolbar, then dispatches on the search text and
 * the current link to the home, search, list or page view. Links are the empty string for home,
 * "list:" plus a category name for a list, or entry links read by EncyclopediaLinks.
 * EncyclopediaGo and EncyclopediaStep move that current link between back and forward stacks.
 * Costly campaign queries are memoised per link, per category, per search text and per list query
 * key. A page's sections are measured first (EncSectionHeight, EncRowHeight) and drawn afterwards
 * (DrawEncSection), with both sides taking their column split from EncRowColumns so the two passes
 * agree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>The encyclopedia: one campaign-wide reference covering heroes, clans, realms, settlements and troops,
    /// cross-linked, each entry knowing its place on the map. Pages show only what the player knows.</summary>
    internal sealed class EncyclopediaPanel
    {
        /// <summary>
        /// The host owns all encyclopedia state; this panel keeps nothing but the reference to it.
        /// </summary>
        readonly CampaignUi Ui;
        internal EncyclopediaPanel(CampaignUi host) => Ui = host;
        // Shared state.
        Campaign C => Ui.C;
        GUIStyle _button => Ui._button;
        string _encAt => Ui._encAt;
        List<string> _encBack => Ui._encBack;
        GUIStyle _encCell => Ui._encCell;
        GUIStyle _encCellMuted => Ui._encCellMuted;
        Dictionary<EncyclopediaCategory, int> _encCounts => Ui._encCounts;
        List<EncyclopediaEntry> _encEntries => Ui._encEntries;
        Dictionary<string, int> _encFacetCounts => Ui._encFacetCounts;
        SortedDictionary<string, List<string>> _encFacets => Ui._encFacets;
        List<string> _encForward => Ui._encForward;
        GUIStyle _encLink => Ui._encLink;
        string _encListKey => Ui._encListKey;
        Dictionary<string, EncyclopediaPage> _encPages => Ui._encPages;
        HeroPreview _encPreview => Ui._encPreview;
        string _encPreviewHeroId => Ui._encPreviewHeroId;
        Dictionary<EncyclopediaCategory, EncyclopediaQuery> _encQueries => Ui._encQueries;
        long _encRevision => Ui._encRevision;
        GUIStyle _encRowLabel => Ui._encRowLabel;
        GUIStyle _encRowTitle => Ui._encRowTitle;
        string _encSearch => Ui._encSearch;
        string _encSearchKey => Ui._encSearchKey;
        List<EncyclopediaEntry> _encSearchResults => Ui._encSearchResults;
        List<EncyclopediaEntry> _encShown => Ui._encShown;
        GUIStyle _encValue => Ui._encValue;
        GUIStyle _encValueLink => Ui._encValueLink;
        bool _encyclopediaOpen => Ui._encyclopediaOpen;
        GUIStyle _field => Ui._field;
        GUIStyle _heading => Ui._heading;
        GUIStyle _label => Ui._label;
        GUIStyle _muted => Ui._muted;
        bool _realmOpen => Ui._realmOpen;
        float _scale => Ui._scale;
        GUIStyle _small => Ui._small;
        bool _stableOpen => Ui._stableOpen;

        /// <summary>
        /// Read-only view of the host's open flag, for callers outside the panel.
        /// </summary>
        internal bool EncyclopediaOpen => _encyclopediaOpen;

        /// <summary>
        /// Clearing the hero id as well means the next preview draw sees a mismatch for any hero
        /// and resets the view of a freshly built HeroPreview.
        /// </summary>
        internal void DisposeEncyclopediaPreview() { _encPreview?.Dispose(); Ui._encPreview = null; Ui._encPreviewHeroId = ""; }

        /// <summary>
        /// Closes the window and releases the preview but leaves the link and history alone, so
        /// opening it again without a link returns to the last page shown.
        /// </summary>
        internal void ResetEncyclopediaView()
        {
            Ui._encyclopediaOpen = false;
            DisposeEncyclopediaPreview();
            Ui._encSearch = "";
            // Dropping keyboard focus takes it out of the search field, so EncyclopediaTyping
            // reads false once the window is gone.
            GUI.FocusControl(null);
        }

        /// <summary>
        /// Forgets where the reader has been: current link, both stacks, each category's sort and
        /// filter query, the scroll offsets and the page cache.
        /// </summary>
        internal void ResetEncyclopediaHistory()
        {
            Ui._encAt = "";
            _encBack.Clear();
            _encForward.Clear();
            _encQueries.Clear();
            // A stamp of -1 makes the next draw's revision check find a change (unless the
            // campaign revision is itself -1) and clear the counts, list memo and search memo as
            // well.
            Ui._encRevision = -1;
            Ui._encBodyScroll = Ui._encFilterScroll = Ui._encHomeScroll = Vector2.zero;
            _encPages.Clear();
        }

        /// <summary>
        /// Does nothing without a campaign. An empty or null link only opens the window, so the
        /// view resumes at whatever _encAt already holds.
        /// </summary>
        internal void OpenEncyclopedia(string link = null)
        {
            if (C == null) return;
            // The chained assignment sets all eight of the other panels' open flags to false in
            // one statement.
            Ui._partyOpen = Ui._charactersOpen = Ui._economyOpen = Ui._saveOpen = Ui._inspectorOpen = Ui._helpOpen = Ui._historyOpen = Ui._smithyOpen = false;
            if (_realmOpen) Ui.ResetRealmView();
            if (_stableOpen) Ui.ResetStableView();
            Ui._encyclopediaOpen = true;
            // Both return flags are cleared, so an encyclopedia opened this way is not marked as
            // having been opened from the characters or realm view.
            Ui._encyclopediaReturnsToCharacters = Ui._encyclopediaReturnsToRealm = false;
            Ui._encSearch = "";
            // Going through EncyclopediaGo records the prior page on the back stack, so Back leads
            // there.
            if (!string.IsNullOrEmpty(link)) EncyclopediaGo(link);
        }

        // Navigation: a current page, and the back/forward history around it.
        internal void EncyclopediaGo(string target)
        {
            // Null counts as the home link, so EncyclopediaGo(null) and EncyclopediaGo("") behave
            // alike.
            target = target ?? "";
            // Navigating to the page already shown is a no-op: it pushes no duplicate onto the
            // back stack and keeps the forward stack intact.
            if (target == _encAt) return;
            _encBack.Add(_encAt);
            // The back history is capped at 60 links; the 61st push drops the oldest, at index 0.
            if (_encBack.Count > 60) _encBack.RemoveAt(0);
            // As in a browser, any fresh navigation throws away the pages that Forward could have
            // returned to.
            _encForward.Clear();
            Ui._encAt = target;
            Ui._encSearch = "";
            Ui._encBodyScroll = Vector2.zero;
            // The filter sidebar's scroll is reset only when entering a list. Page visits and
            // Back/Forward steps leave it where it was.
            if (target.StartsWith("list:", StringComparison.Ordinal)) Ui._encFilterScroll = Vector2.zero;
            GUI.FocusControl(null);
        }

        /// <summary>
        /// Moves one link across the two stacks. Stepping back pops the top of the back stack into
        /// _encAt and pushes the old current link onto forward; stepping forward does the reverse.
        /// For example, back ["", "list:Heroes"] at X becomes back [""], at "list:Heroes", forward
        /// [X].
        /// </summary>
        internal void EncyclopediaStep(bool back)
        {
            // Choosing source and destination by direction lets one body serve both buttons; an
            // empty source leaves everything unchanged.
            var from = back ? _encBack : _encForward;
            var to = back ? _encForward : _encBack;
            if (from.Count == 0) return;
            to.Add(_encAt);
            Ui._encAt = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            Ui._encSearch = "";
            Ui._encBodyScroll = Vector2.zero;
            GUI.FocusControl(null);
        }

        /// <summary>
        /// True while keyboard focus sits in either search box. The names must match the
        /// SetNextControlName calls before the two TextFields, or typed keys would not be
        /// recognised as typing.
        /// </summary>
        internal bool EncyclopediaTyping
        {
            get
            {
                var focused = GUI.GetNameOfFocusedControl();
                return focused == "EncSearch" || focused == "EncListSearch";
            }
        }

        /// <summary>
        /// Each category keeps one query object, created on first use, so its sort, filters and
        /// name search survive leaving and re-entering the list until ResetEncyclopediaHistory
        /// clears them.
        /// </summary>
        internal EncyclopediaQuery EncQuery(EncyclopediaCategory category)
        {
            if (!_encQueries.TryGetValue(category, out var query))
            {
                query = new EncyclopediaQuery();
                _encQueries[category] = query;
            }
            return query;
        }

        /// <summary>
        /// The enum name doubles as the display text. The "list:" links are also built from the
        /// enum's own text and parsed back with Enum.TryParse, so the two stay interchangeable.
        /// </summary>
        internal static string CategoryName(EncyclopediaCategory c)
        {
            return c.ToString();
        }

        internal static UiIcon CategoryIcon(EncyclopediaCategory c)
        {
            // Concepts and any other unlisted category fall back to the Info icon.
            switch (c)
            {
                case EncyclopediaCategory.Heroes: return UiIcon.Hero;
                case EncyclopediaCategory.Clans: return UiIcon.Flag;
                case EncyclopediaCategory.Kingdoms: return UiIcon.Crown;
                case EncyclopediaCategory.Settlements: return UiIcon.Castle;
                case EncyclopediaCategory.Units: return UiIcon.Shield;
                default: return UiIcon.Info;
            }
        }

        internal static string CategoryBlurb(EncyclopediaCategory c)
        {
            switch (c)
            {
                case EncyclopediaCategory.Heroes: return "Lords, companions, wanderers and notables.";
                case EncyclopediaCategory.Clans: return "Noble clans and outlaw bands.";
                case EncyclopediaCategory.Kingdoms: return "The realms, their clans, fiefs and wars.";
                case EncyclopediaCategory.Settlements: return "Towns, castles, villages and hideouts.";
                case EncyclopediaCategory.Units: return "Every troop and its troop tree.";
                default: return "How the campaign works.";
            }
        }

        /// <summary>A list row's icon: what the thing <i>is</i>, rather than the category it sits in. A settlement's
        /// kind, a troop's role and a notable's calling all show – the kingdom's crown and the clan's banner stay.</summary>
        internal static UiIcon EntryIcon(EncyclopediaEntry e)
        {
            // A settlement with an unrecognised Type shows a castle. One with no Type facet at all
            // drops through to CategoryIcon, which is also the castle.
            if (e.Category == EncyclopediaCategory.Settlements
                && e.Facets.TryGetValue("Type", out var kind))
            {
                switch (kind)
                {
                    case "Town": return UiIcon.Town;
                    case "Village": return UiIcon.Village;
                    case "Hideout": return UiIcon.Hideout;
                    default: return UiIcon.Castle;
                }
            }
            // An unmatched unit role shows a sword, while a unit with no Role facet falls through
            // to the category's shield.
            if (e.Category == EncyclopediaCategory.Units && e.Facets.TryGetValue("Role", out var role))
            {
                switch (role)
                {
                    case "Ranged": return UiIcon.Bow;
                    case "Cavalry": return UiIcon.Horse;
                    case "Monster": return UiIcon.Monster;
                    case "Siege": return UiIcon.Siege;
                    case "Support": return UiIcon.Health;
                    default: return UiIcon.Sword;
                }
            }
            // Only heroes whose Occupation is exactly "Notable" get the recruit icon; every other
            // hero keeps the hero icon.
            if (e.Category == EncyclopediaCategory.Heroes
                && e.Facets.TryGetValue("Occupation", out var calling) && calling == "Notable")
                return UiIcon.Recruit;
            return CategoryIcon(e.Category);
        }

        /// <summary>
        /// Styles are built on the first draw and then reused, with _encLink serving as the marker
        /// that the set exists. Order matters below: _encLink copies _encCell, and the value and
        /// label styles copy _encCell, _encLink and _encCellMuted, so each must be assigned before
        /// the next one reads it.
        /// </summary>
        internal void EnsureEncyclopediaStyles()
        {
            if (_encLink != null) return;
            Ui.EnsureIconStyles();
            Ui._encCell = new GUIStyle(_label) { wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft };
            Ui._encCellMuted = new GUIStyle(_muted) { wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft };
            // A link has no background of its own: only its colour marks it, and changes under the pointer.
            GUIStyle Link(Color c) => new GUIStyle(_encCell)
            {
                normal = { background = null, textColor = c },
                hover = { background = null, textColor = UiSkin.Vermilion },
                active = { background = null, textColor = Ui.Paper },
                focused = { background = null, textColor = c }
            };
            Ui._encLink = Link(UiSkin.Lapis);
            Ui._encRowTitle = new GUIStyle(_heading) { wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft, fontSize = 16 };
            // The value and label styles add 5 px of padding above and below. EncRowHeight
            // measures with these same styles, so that padding is counted into every row's height.
            Ui._encValue = new GUIStyle(_encCell) { wordWrap = true, padding = new RectOffset(0, 0, 5, 5) };
            Ui._encValueLink = new GUIStyle(_encLink) { wordWrap = true, padding = new RectOffset(0, 0, 5, 5) };
            Ui._encRowLabel = new GUIStyle(_encCellMuted) { wordWrap = true, padding = new RectOffset(0, 0, 5, 5) };
        }

        /// <summary>The greyed hint a search box shows while it is empty and unfocused: a search glyph and the text
        /// beside it.</summary>
        internal void EncPlaceholder(Rect field, string text)
        {
            // The 20 px glyph is centred vertically; in a 38 px field it sits 9 px down. The text
            // begins at x+38 so it clears the glyph, and the label stops 10 px short of the right
            // edge.
            Ui.Icon(new Rect(field.x + 10, field.y + (field.height - 20) / 2, 20, 20), UiIcon.Search, Ui.Muted);
            GUI.Label(new Rect(field.x + 38, field.y, field.width - 48, field.height), text, _encCellMuted);
        }


        /// <summary>A table cell that is the word to click, in the link colour.</summary>
        internal bool EncLinkButton(Rect r, string text, string tooltip = null)
        {
            // A missing tooltip becomes an empty string. The confirm sound plays only on the frame
            // the button reports a press.
            bool pressed = GUI.Button(r, new GUIContent(text, tooltip ?? ""), _encLink);
            if (pressed) Ui.PlayUi(UiSound.Confirm);
            return pressed;
        }

        /// <summary>
        /// Runs on every GUI event while the window is open. Every cache it reads is rebuilt lazily
        /// by the view that needs it after the revision check below clears it.
        /// </summary>
        internal void DrawEncyclopedia(float w, float h)
        {
            EnsureEncyclopediaStyles();
            // Rebuilt off a revision stamp rather than the middle of a draw: when a command changed the campaign,
            // the staleness is noticed here.
            if (_encRevision != C.State.Revision)
            {
                Ui._encRevision = C.State.Revision;
                // Nulling the list category makes DrawEncyclopediaList fetch the entries, facets
                // and facet counts again on its next draw.
                Ui._encListCategory = null;
                _encPages.Clear();
                // The search's memo no longer describes the campaign: a key no query can equal makes it run again.
                Ui._encSearchKey = "\u0001";
                _encCounts.Clear();
            }
            // The backdrop is dimmed first, so the card and its controls draw over it.
            Ui.Dim(w, h);
            // The card is at most 1340 by 820 and otherwise keeps a 40 px margin; on a 1280 px
            // wide screen it is 1240 wide.
            float pw = Math.Min(1340f, w - 40), ph = Math.Min(820f, h - 40);
            var card = Ui.Center(w, h, pw, ph);
            Ui.Document(card, PaperKind.Codex);
            // Toolbar: step back and forward, home, the title, the search that cuts across the categories, and close.
            if (Ui.IconButton(new Rect(card.x + 20, card.y + 22, 38, 34), UiIcon.Back, "", "Back", _encBack.Count > 0))
                EncyclopediaStep(back: true);
            if (Ui.IconButton(new Rect(card.x + 62, card.y + 22, 38, 34), UiIcon.Forward, "", "Forward", _encForward.Count > 0))
                EncyclopediaStep(back: false);
            // Home is enabled unless the reader is already home with an empty search. Clearing the
            // search here is what shows home when _encAt is already empty, since EncyclopediaGo
            // returns early in that case.
            if (Ui.IconButton(new Rect(card.x + 104, card.y + 22, 38, 34), UiIcon.Home, "", "Encyclopedia home", _encAt.Length > 0 || _encSearch.Length > 0))
            {
                Ui._encSearch = "";
                EncyclopediaGo("");
            }
            // The heading is computed with the same precedence as the body below: search first,
            // then home, list, and page.
            EncyclopediaHeading(out var heading, out var crumb);
            Ui.SectionLabel(new Rect(card.x + 158, card.y + 14, card.width - 620, 18), heading);
            // The title is trimmed to 40 characters. The hint laid over the same rect is given the
            // untrimmed crumb.
            Ui.Title(new Rect(card.x + 158, card.y + 32, card.width - 620, 36), CampaignUi.Trim(crumb, 40));
            Ui.Hint(new Rect(card.x + 158, card.y + 32, card.width - 620, 36), crumb);
            var search = new Rect(card.xMax - 440, card.y + 20, 360, 38);
            GUI.SetNextControlName("EncSearch");
            // Named "EncSearch" so EncyclopediaTyping and the placeholder check can find it; input
            // is limited to 60 characters.
            Ui._encSearch = GUI.TextField(search, _encSearch ?? "", 60, _field);
            // The placeholder is drawn on top of the field only while it is empty and unfocused,
            // so it vanishes as soon as the field takes focus.
            if (string.IsNullOrEmpty(_encSearch) && GUI.GetNameOfFocusedControl() != "EncSearch")
                EncPlaceholder(search, "Search everything");
            if (Ui.IconButton(new Rect(card.xMax - 64, card.y + 22, 40, 34), UiIcon.Close, "",
                    "Close the encyclopedia (N / Escape)"))
            {
                // Returning right after closing keeps the rest of the window from drawing in this
                // pass.
                Ui.CloseEncyclopedia();
                return;
            }
            Ui.Divider(card.x + 20, card.y + 76, card.width - 40);
            var body = new Rect(card.x + 20, card.y + 88, card.width - 40, card.height - 104);
            // Non-blank search text overrides the current page without changing _encAt, so
            // clearing the search brings the page back. Text made only of spaces falls through to
            // the page view.
            if (!string.IsNullOrWhiteSpace(_encSearch))
            {
                DrawEncyclopediaSearch(body);
                return;
            }
            if (_encAt.Length == 0)
            {
                DrawEncyclopediaHome(body);
                return;
            }
            if (_encAt.StartsWith("list:", StringComparison.Ordinal))
            {
                // An unparseable category sends the reader home by clearing _encAt directly, with
                // no history entry. This pass draws no body, and home appears on the next.
                if (Enum.TryParse(_encAt.Substring("list:".Length), out EncyclopediaCategory category))
                    DrawEncyclopediaList(body, category);
                else
                    Ui._encAt = "";
            }
            else
            {
                DrawEncyclopediaPage(body);
            }
        }

        /// <summary>The words over the title and beneath it.</summary>
        internal void EncyclopediaHeading(out string eyebrow, out string title)
        {
            // A list's title is the raw category text after "list:". A page's eyebrow names its
            // category only when its link parses. A link that builds no page reads "Page not
            // found".
            if (!string.IsNullOrWhiteSpace(_encSearch))
            {
                eyebrow = "Encyclopedia · search";
                title = "“" + _encSearch.Trim() + "”";
            }
            else if (_encAt.Length == 0)
            {
                eyebrow = "Bannerlord";
                title = "Encyclopedia";
            }
            else if (_encAt.StartsWith("list:", StringComparison.Ordinal))
            {
                eyebrow = "Encyclopedia";
                title = _encAt.Substring("list:".Length);
            }
            else
            {
                eyebrow = EncyclopediaLinks.TryParse(_encAt, out var cat, out _)
                    ? "Encyclopedia · " + CategoryName(cat) : "Encyclopedia";
                title = CurrentEncyclopediaPage()?.Title ?? "Page not found";
            }
        }

        internal EncyclopediaPage CurrentEncyclopediaPage()
        {
            return EncPage(_encAt);
        }

        /// <summary>A page, built once and kept until the campaign changes: <see cref="Campaign.EncyclopediaPage"/>
        /// walks the whole clan or realm to read its numbers, and the screen draws at the game's frame rate.</summary>
        internal EncyclopediaPage EncPage(string link)
        {
            // Null results are cached too, since TryGetValue finds the stored null, so a missing
            // page is not rebuilt every frame either.
            if (!_encPages.TryGetValue(link, out var page)) _encPages[link] = page = C.EncyclopediaPage(link);
            return page;
        }

        internal int EncCount(EncyclopediaCategory c)
        {
            // A category's count is found by building its full entry list once and is kept until
            // the revision check clears _encCounts.
            if (!_encCounts.TryGetValue(c, out var n)) _encCounts[c] = n = C.EncyclopediaEntries(c).Count;
            return n;
        }

        internal void DrawEncyclopediaHome(Rect body)
        {
            // 400 px is held back for the 380 px side column and a 20 px gap. Three tiles share
            // the rest with two 14 px gaps: a 900 px box gives tiles about 290.7 px wide.
            var box = body.width - 400;
            var tileW = (box - 28) / 3;
            var tileH = 150f;
            var cats = Campaign.EncyclopediaCategories;
            for (int i = 0; i < cats.Count; i++)
            {
                var cat = cats[i];
                // Tile i goes to column i % 3 and row i / 3, so the fifth tile (i = 4) lands in
                // the middle of the second row.
                var r = new Rect(body.x + (i % 3) * (tileW + 14), body.y + (i / 3) * (tileH + 14), tileW, tileH);
                if (GUI.Button(r, new GUIContent("", "Open " + CategoryName(cat)), _button))
                {
                    Ui.PlayUi(UiSound.Confirm);
                    EncyclopediaGo("list:" + cat);
                }
                Ui.Icon(new Rect(r.x + 18, r.y + 18, 40, 40), CategoryIcon(cat), Ui.Brass);
                GUI.Label(new Rect(r.x + 72, r.y + 20, r.width - 90, 30), CategoryName(cat), _heading);
                GUI.Label(new Rect(r.x + 72, r.y + 50, r.width - 90, 22), EncCount(cat).ToString("N0", CultureInfo.InvariantCulture) + " entries", _small);
                GUI.Label(new Rect(r.x + 18, r.y + 86, r.width - 36, 52), CategoryBlurb(cat), _muted);
            }
            // The note sits below two rows of tiles, 2 × (150 + 14) + 6 = 334 px under the top of
            // the body.
            var noteY = body.y + 2 * (tileH + 14) + 6;
            GUI.Label(new Rect(body.x, noteY, box, 64),
                "Pages only show what you know: where lords are and how strong their parties are come from your sightings, as on the map. Click a name to open it. N opens and closes this.", _muted);

            // The pages visited lately, newest first, at most eight.
            var recent = new List<string>();
            // Walks the back stack newest first. It skips home, list links, repeats and links
            // whose page no longer builds, and stops at eight.
            for (var i = _encBack.Count - 1; i >= 0 && recent.Count < 8; i--)
            {
                var l = _encBack[i];
                if (l.Length > 0 && !l.StartsWith("list:", StringComparison.Ordinal) && !recent.Contains(l)
                    && EncPage(l) != null) recent.Add(l);
            }
            if (recent.Count > 0)
            {
                var ry = noteY + 78;
                // Eight recent links fill two columns of four: i / 4 picks the column and i % 4
                // the row, so i = 5 lands in column 1, row 1.
                var recent2 = (box - 14) / 2;
                Ui.SectionLabel(new Rect(body.x, ry, box, 18), "Recently viewed");
                for (var i = 0; i < recent.Count; i++)
                {
                    var page = EncPage(recent[i]);
                    var r = new Rect(body.x + (i / 4) * (recent2 + 14), ry + 28 + (i % 4) * 34, recent2, 30);
                    // The page cannot be null here: the gathering loop kept only links with a
                    // page, and this lookup hits the same cache entry.
                    Ui.Icon(new Rect(r.x, r.y + 4, 22, 22), CategoryIcon(page.Category), Ui.Brass);
                    if (EncLinkButton(new Rect(r.x + 32, r.y, r.width - 32, r.height),
                            CampaignUi.Trim(page.Title, 40), CategoryName(page.Category) + ": " + page.Title)) EncyclopediaGo(recent[i]);
                }
            }

            // The side column: shortcuts to the player's own pages, then the bookmarks in a scroller.
            var side = new Rect(body.xMax - 380, body.y, 380, body.height);
            Ui.Surface(side, false);
            var sy = side.y + 16;
            Ui.SectionLabel(new Rect(side.x + 18, sy, side.width - 36, 18), "Your pages");
            sy += 26;
            // Shortcuts to the player's own hero, clan and realm.
            var player = C.State.PlayerHero;
            var clan = C.State.PlayerClan;
            // The realm shortcut needs both a player clan and a kingdom found for the clan's
            // KingdomId; any of the three shortcuts is skipped when its object is null.
            var realm = clan == null ? null : C.State.Kingdoms.Get(clan.KingdomId);
            if (player != null) sy = EncSideLink(side, sy, UiIcon.Hero, player.Name, EncyclopediaLinks.For(EncyclopediaCategory.Heroes, player.Id));
            if (clan != null) sy = EncSideLink(side, sy, UiIcon.Flag, clan.Name, EncyclopediaLinks.For(EncyclopediaCategory.Clans, clan.Id));
            if (realm != null) sy = EncSideLink(side, sy, UiIcon.Crown, realm.Name, EncyclopediaLinks.For(EncyclopediaCategory.Kingdoms, realm.Id));
            sy += 12;
            Ui.Divider(side.x + 18, sy, side.width - 36);
            sy += 14;
            Ui.SectionLabel(new Rect(side.x + 18, sy, side.width - 36, 18), "Bookmarks");
            sy += 26;
            // The bookmarks are copied into a list so they can be counted and indexed by row.
            var marks = Enumerable.ToList(C.EncyclopediaBookmarks);
            if (marks.Count == 0)
            {
                GUI.Label(new Rect(side.x + 18, sy, side.width - 36, 60),
                    "None yet. Open a page and press Bookmark to keep it here.", _muted);
                return;
            }
            var list = new Rect(side.x + 8, sy, side.width - 16, side.yMax - sy - 10);
            // Each bookmark takes 34 px. The scroll content is never shorter than the viewport, so
            // a short list doesn't scroll.
            var rows = marks.Count * 34f;
            Ui._encHomeScroll = GUI.BeginScrollView(list, Ui._encHomeScroll,
                new Rect(0, 0, list.width - 18, Math.Max(list.height, rows)));
            for (int i = 0; i < marks.Count; i++)
            {
                var page = EncPage(marks[i]);
                EncyclopediaLinks.TryParse(marks[i], out var cat, out _);
                // A bookmark whose page no longer builds shows a muted icon and "Missing page" yet
                // keeps its remove button. If its link does not parse, cat keeps the enum's
                // default value.
                Ui.Icon(new Rect(10, i * 34 + 6, 22, 22), CategoryIcon(cat), page == null ? Ui.Muted : Ui.Brass);
                if (page == null) GUI.Label(new Rect(42, i * 34 + 4, list.width - 110, 26), "Missing page", _encCellMuted);
                else if (EncLinkButton(new Rect(42, i * 34 + 4, list.width - 110, 26),
                        CampaignUi.Trim(page.Title, 34), CategoryName(cat) + ": " + page.Title)) EncyclopediaGo(marks[i]);
                // Removing goes through the campaign's toggle command, and its result is always
                // passed to NotifyCommand.
                if (Ui.IconButton(new Rect(list.width - 60, i * 34 + 3, 30, 28), UiIcon.Close, "", "Remove this bookmark")) Ui.NotifyCommand(C.ToggleEncyclopediaBookmark(marks[i]));
            }
            GUI.EndScrollView();
        }

        /// <summary>A line of the front page's own shortcuts – your page and your clan and realm. Returns the y the
        /// next shortcut lands on.</summary>
        internal float EncSideLink(Rect side, float y, UiIcon icon, string text, string link)
        {
            // Each shortcut is 32 px tall; the returned y is where the next one starts.
            Ui.Icon(new Rect(side.x + 18, y + 4, 22, 22), icon, Ui.Brass);
            if (EncLinkButton(new Rect(side.x + 50, y + 2, side.width - 68, 26), CampaignUi.Trim(text, 36), text))
                EncyclopediaGo(link);
            return y + 32;
        }

        internal void DrawEncyclopediaSearch(Rect body)
        {
            var query = _encSearch.Trim();
            // Ranking the whole campaign on every frame read as typing lag: the query is only searched when it changes.
            if (_encSearchKey != query)
            {
                Ui._encSearchKey = query;
                // Results are capped at 60, which is why a count of 60 or more is labelled as the
                // first 60. A new query also scrolls back to the top.
                Ui._encSearchResults = C.EncyclopediaSearch(query, 60);
                Ui._encBodyScroll = Vector2.zero;
            }
            var results = _encSearchResults;
            GUI.Label(new Rect(body.x, body.y, body.width, 24),
                results.Count == 0 ? "Nothing matches."
                    : results.Count + (results.Count == 1 ? " match" : " matches")
                      + (results.Count >= 60 ? " (the first 60)" : ""), _muted);
            var list = new Rect(body.x, body.y + 32, body.width, body.height - 32);
            // With no sort key and showCategory set, each row's trailing column names the entry's
            // category.
            DrawEncyclopediaEntries(list, results, null, true);
        }

        /// <summary>
        /// Two memo levels: the entries, facets and facet counts are rebuilt only when the category
        /// differs from the one held, and the filtered rows only when the query key changes.
        /// </summary>
        internal void DrawEncyclopediaList(Rect body, EncyclopediaCategory category)
        {
            var query = EncQuery(category);
            // Building the list reads every entry and its source data; keyed on the category and the campaign, the
            // sort lands not per interaction but per real change of the world.
            if (Ui._encListCategory != category)
            {
                // Assigning _encEntries first matters because the facet call and the counting loop
                // both read it back through the getter.
                Ui._encListCategory = category;
                Ui._encEntries = C.EncyclopediaEntries(category);
                Ui._encFacets = Campaign.EncyclopediaFacets(_encEntries);
                // Counts of the full list per facet value, computed once here rather than per frame.
                _encFacetCounts.Clear();
                foreach (var e in _encEntries)
                    foreach (var f in e.Facets)
                    {
                        var k = f.Key + "\u0001" + f.Value;
                        _encFacetCounts.TryGetValue(k, out var n);
                        _encFacetCounts[k] = n + 1;
                    }
                // An empty key can never equal a built key, which always contains "|", so the
                // filter runs on the new entries.
                Ui._encListKey = "";
            }
            // The filter only runs again when the query changes.
            var listKey = query.Search + "|" + query.Sort + "|" + query.Descending + "|"
                        + string.Join(";", query.Filters.Select(f => f.Key + "=" + string.Join(",", f.Value)));
            // The key covers the name search, sort, direction and each filter's ticked values,
            // e.g. "ab|Name|False|Type=Town,Castle". It is built before this pass's controls run,
            // so an edit below shows in the rows on the next pass.
            if (listKey != _encListKey)
            {
                Ui._encListKey = listKey;
                Ui._encShown = Campaign.EncyclopediaFilter(_encEntries, query);
            }

            // The sort-and-filter sidebar, scrollable, so a long value list never squeezes the rows next to it.
            var panel = new Rect(body.x, body.y, 280, body.height);
            // The sidebar is a fixed 280 px; the entries take the rest of the width.
            Ui.Surface(panel, false);
            // Measured against the controls' heights, so however many values there are, the filters can always be
            // scrolled to the bottom of.
            var sorts = Campaign.EncyclopediaSorts(category);
            // Content height is 30 + 28 per sort + 16, plus 30 + 28 per value + 16 for each facet.
            // Two sorts and one facet of three values give 102 + 130 = 232 px.
            var rowsHeight = 30f + sorts.Count * 28 + 16 + _encFacets.Sum(f => 30 + f.Value.Count * 28 + 16);
            var sidebar = new Rect(panel.x + 6, panel.y + 8, panel.width - 12, panel.height - 16);
            Ui._encFilterScroll = GUI.BeginScrollView(sidebar, Ui._encFilterScroll, new Rect(0, 0, sidebar.width - 18, Math.Max(sidebar.height, rowsHeight)));
            var y = 6f;
            // The width leaves room for the 18 px vertical scrollbar inside the sidebar.
            var w = sidebar.width - 26;
            Ui.SectionLabel(new Rect(10, y, w, 18), "Sort by");
            y += 26;
            foreach (var key in sorts)
            {
                // The note appears only beside the active sort.
                var on = query.Sort == key;
                // The note names the direction the order runs – A to Z or Z to A, high or low.
                var note = !on ? null
                    : key == "Name" ? (query.Descending ? "Z–A" : "A–Z") : (query.Descending ? "High" : "Low");
                if (EncToggleRow(new Rect(4, y, w, 26), on, key, note))
                {
                    // Clicking the active sort reverses it. Choosing another starts Name at A to Z
                    // and every other key at high first.
                    if (on) query.Descending = !query.Descending;
                    else { query.Sort = key; query.Descending = key != "Name"; }
                }
                y += 28;
            }
            y += 16;
            foreach (var facet in _encFacets)
            {
                Ui.SectionLabel(new Rect(10, y, w, 18), facet.Key);
                y += 26;
                foreach (var value in facet.Value)
                {
                    // A value with no count reads 0, because TryGetValue leaves the out value at
                    // its default.
                    _encFacetCounts.TryGetValue(facet.Key + "\u0001" + value, out var number);
                    if (EncToggleRow(new Rect(4, y, w, 26), query.IsTicked(facet.Key, value), value,
                            number.ToString(CultureInfo.InvariantCulture)))
                        query.Toggle(facet.Key, value);
                    y += 28;
                }
                y += 16;
            }
            GUI.EndScrollView();

            // The filtered list.
            var content = new Rect(panel.xMax + 16, body.y, body.xMax - panel.xMax - 16, body.height);
            // The name filter is a 300 px field at the top left of the list area.
            var findBox = new Rect(content.x, content.y, 300, 36);
            GUI.SetNextControlName("EncListSearch");
            // Named "EncListSearch" for EncyclopediaTyping and limited to 40 characters. Its text
            // becomes part of the list key on the next pass.
            query.Search = GUI.TextField(findBox, query.Search ?? "", 40, _field);
            if (string.IsNullOrEmpty(query.Search) && GUI.GetNameOfFocusedControl() != "EncListSearch")
                EncPlaceholder(findBox, "Filter by name");
            var noun = CategoryName(category).ToLowerInvariant();
            // For twelve heroes with five shown this reads "5 of 12 heroes"; with nothing filtered
            // out it is just "12 heroes".
            GUI.Label(new Rect(findBox.xMax + 16, content.y + 8, 300, 24),
                _encShown.Count == _encEntries.Count
                    ? _encEntries.Count + " " + noun
                    : _encShown.Count + " of " + _encEntries.Count + " " + noun, _muted);
            // A Name sort is labelled alphabetically and passes no sort key to the rows, since a
            // name column would repeat the title.
            var reverse = query.Sort == "Name";
            var direction = reverse
                ? (query.Descending ? "Z to A" : "A to Z")
                : (query.Descending ? "Highest first" : "Lowest first");
            // The direction button flips the same flag as clicking the active sort in the sidebar.
            if (Ui.IconButton(new Rect(content.xMax - 360, content.y, 180, 36), query.Descending ? UiIcon.ArrowDown : UiIcon.ArrowUp, direction, "Reverse the order"))
                query.Descending = !query.Descending;
            var narrowed = query.Filters.Count > 0 || !string.IsNullOrEmpty(query.Search);
            // Enabled only while filters or a name search narrow the list. It keeps the sort and
            // drops focus so the emptied field shows its placeholder.
            if (Ui.IconButton(new Rect(content.xMax - 170, content.y, 170, 36), UiIcon.Close, "Clear filters", "Show everything again", narrowed))
            {
                query.Filters.Clear();
                query.Search = "";
                GUI.FocusControl(null);
            }
            var list = new Rect(content.x, content.y + 48, content.width, content.height - 48);
            DrawEncyclopediaEntries(list, _encShown, reverse ? null : query.Sort, false);
        }

        /// <summary>One toggle row: a box filled when on, the text, and an optional note at the right.</summary>
        internal bool EncToggleRow(Rect r, bool on, string text, string note)
        {
            // Hover is read from the mouse position before the button handles the event. The
            // button is drawn with GUIStyle.none, so the 10% brass fill, the box and the labels
            // are all that show.
            bool hovered = r.Contains(Event.current.mousePosition);
            bool pressed = GUI.Button(r, GUIContent.none, GUIStyle.none);
            if (hovered) Ui.Fill(r, new Color(Ui.Brass.r, Ui.Brass.g, Ui.Brass.b, 0.10f));
            var box = new Rect(r.x + 6, r.y + 5, 16, 16);
            Ui.Outline(box, on ? Ui.Brass : Ui.Edge, 1);
            if (on) Ui.Fill(new Rect(box.x + 4, box.y + 4, 8, 8), Ui.Brass);
            // The text stops 80 px short of the right edge to leave room for the 44 px note.
            GUI.Label(new Rect(r.x + 32, r.y, r.width - 80, r.height), text, on ? _encCell : _encCellMuted);
            if (note != null)
                GUI.Label(new Rect(r.xMax - 46, r.y, 44, r.height), note, _encCellMuted);
            if (pressed) Ui.PlayUi(UiSound.Confirm);
            return pressed;
        }

        /// <summary>Rows of an encyclopedia list, virtualised: only the ones on screen are built each frame.
        /// When <paramref name="sortKey"/> is given the trailing column shows that figure, so the order reads.</summary>
        internal void DrawEncyclopediaEntries(Rect list, List<EncyclopediaEntry> entries, string sortKey, bool showCategory)
        {
            // An empty list draws only the message and opens no scroll view.
            if (entries.Count == 0)
            {
                GUI.Label(new Rect(list.x, list.y + 10, list.width, 40), "No entries match.", _muted);
                return;
            }
            // Rows are 48 px apart: a 44 px button and a 4 px gap.
            var rows = entries.Count * 48f;
            var inner = list.width - 18;
            Ui._encBodyScroll = GUI.BeginScrollView(list, Ui._encBodyScroll, new Rect(0, 0, inner, Math.Max(list.height, rows)));
            // Only the visible rows plus one on each side are drawn. At scroll 500 in a 600 px
            // view, rows 9 through 23 are drawn, and last is clamped to the final entry.
            var first = Math.Max(0, (int)(Ui._encBodyScroll.y / 48) - 1);
            var last = Math.Min(entries.Count - 1, (int)((Ui._encBodyScroll.y + list.height) / 48) + 1);
            for (int i = first; i <= last; i++)
            {
                var entry = entries[i];
                // Row positions are in scroll-content coordinates, so an undrawn row never shifts
                // the rows after it.
                var row = new Rect(0, i * 48f, inner, 44);
                if (GUI.Button(row, new GUIContent("", "Open " + entry.Title), _button))
                {
                    Ui.PlayUi(UiSound.Confirm);
                    EncyclopediaGo(entry.Link);
                }
                // An entry with a colour shows it blended 35% toward the paper colour; one without
                // shows brass.
                var emblem = string.IsNullOrEmpty(entry.Color)
                    ? Ui.Brass : Color.Lerp(Ui.CachedHex(entry.Color), Ui.Paper, 0.35f);
                // A clan shows its banner; every other entry its icon.
                if (entry.Category == EncyclopediaCategory.Clans)
                    Ui.DrawClanBanner(new Rect(row.x + 14, row.y + 7, 22, 28), entry.Color, entry.Symbol, entry.EmblemColor);
                else
                    Ui.Icon(new Rect(row.x + 12, row.y + 9, 26, 26), EntryIcon(entry), emblem);
                // Your own clan and kingdom are marked in the list as well as on their pages.
                if (entry.Yours) Ui.Icon(new Rect(row.x + 30, row.y + 25, 14, 14), UiIcon.Check, Ui.Brass);
                // Title and subtitle share the width the trailing column leaves.
                float trailer = row.width - ((sortKey != null || showCategory) ? 230 : 70);
                // 230 px is reserved for the trailing column when it is shown, 70 otherwise. The
                // title takes the first 45% of the remaining width and the subtitle the last 54%.
                GUI.Label(new Rect(row.x + 54, row.y + 2, trailer * 0.45f, row.height - 4), entry.Title, _encRowTitle);
                GUI.Label(new Rect(row.x + 54 + trailer * 0.46f, row.y + 2, trailer * 0.54f, row.height - 4), entry.Subtitle, _encCellMuted);
                if (showCategory)
                    GUI.Label(new Rect(row.xMax - 170, row.y + 2, 160, row.height - 4), CategoryName(entry.Category), _encCellMuted);
                else if (sortKey != null)
                {
                    string figure;
                    // A missing number shows "N/A" and an infinite one a dash. Whole numbers take
                    // thousands separators (12345 → "12,345"); others keep up to two decimals
                    // (3.14159 → "3.14").
                    if (!entry.Numbers.TryGetValue(sortKey, out var value))
                        figure = "N/A";
                    else if (double.IsInfinity(value)) figure = "–";
                    else figure = value.ToString(value == Math.Floor(value) ? "N0" : "0.##", CultureInfo.InvariantCulture);
                    GUI.Label(new Rect(row.xMax - 170, row.y + 2, 160, row.height - 4), sortKey + ": " + figure, _encCell);
                }
            }
            GUI.EndScrollView();
        }

        internal void DrawEncyclopediaPage(Rect body)
        {
            // A link that builds no page shows the notice and a way home instead of sections.
            var page = CurrentEncyclopediaPage();
            if (page == null)
            {
                GUI.Label(new Rect(body.x, body.y + 10, body.width, 60), "This page is gone, and so, perhaps, is what it described.", _muted);
                if (Ui.IconButton(new Rect(body.x, body.y + 80, 220, 40), UiIcon.Home, "Encyclopedia home", "Back to the categories"))
                    EncyclopediaGo("");
                return;
            }
            const float portraitW = 300f;
            const float portraitGap = 20f;
            // Top left is a 58 px square: the clan banner for clans, otherwise a colour stripe
            // over the category icon.
            Ui.Surface(new Rect(body.x, body.y, 58, 58), false);
            if (page.Category == EncyclopediaCategory.Clans)
            {
                // A clan's page shows its banner.
                Ui.DrawClanBanner(new Rect(body.x + 12, body.y + 7, 34, 44), page.Color, page.Symbol, page.EmblemColor);
            }
            else
            {
                var cc = string.IsNullOrEmpty(page.Color) ? Ui.Brass : Ui.CachedHex(page.Color);
                Ui.Fill(new Rect(body.x + 4, body.y + 4, 50, 6), cc);
                Ui.Icon(new Rect(body.x + 13, body.y + 16, 32, 32), CategoryIcon(page.Category), Color.Lerp(cc, Ui.Paper, 0.35f));
            }
            var title = new Rect(body.x + 74, body.y + 4, body.width - 560, 24);
            GUI.Label(title, page.Subtitle, _muted);
            // The map shortcut and the bookmark, at the row's right.
            if (!string.IsNullOrEmpty(page.MapTarget))
            {
                // The map button is enabled when the target is a known settlement or a party the
                // player knows of; otherwise it is shown disabled with the reason.
                var resolves = C.State.Settlements.Contains(page.MapTarget)
                    || (C.State.Parties.Get(page.MapTarget) is { } t && C.IsKnownToPlayer(t));
                if (Ui.IconButton(new Rect(body.xMax - 420, body.y + 6, 196, 40), UiIcon.Map, "Show on map",
                        resolves ? "Close the encyclopedia and find this on the map." : "Its position is not known.", resolves))
                {
                    // The target is copied out before the view is reset. The method returns at
                    // once because the window has just been closed.
                    var target = page.MapTarget;
                    ResetEncyclopediaView();
                    Ui.Focus(target);
                    return;
                }
            }
            // The bookmark button shows the current state, and only a failed toggle is reported.
            bool marked = C.IsEncyclopediaBookmark(page.Link);
            if (Ui.IconButton(new Rect(body.xMax - 212, body.y + 6, 212, 40), UiIcon.Bookmark,
                    marked ? "Bookmarked" : "Bookmark",
                    marked ? "Remove this page from your bookmarks." : "Pin this page to the encyclopedia's front page.", true, marked))
            {
                var toggled = C.ToggleEncyclopediaBookmark(page.Link);
                if (!toggled.Ok) Ui.NotifyCommand(toggled);
            }
            var flow = body.y + 70;
            // A hero's page carries the hero's figure at its left; the text moves over beside it.
            var hero = EncyclopediaLinks.TryParse(page.Link, out var cat, out var id) && cat == EncyclopediaCategory.Heroes
                ? C.State.Heroes.Get(id) : null;
            // For a hero the 300 px figure fills the column below the header, and body is narrowed
            // by 320 px so the summary and sections flow beside it.
            if (hero != null)
            {
                var preview = new Rect(body.x, flow, portraitW, body.yMax - flow);
                DrawEncyclopediaHeroPreview(preview, hero);
                body = new Rect(preview.xMax + portraitGap, body.y, body.xMax - preview.xMax - portraitGap, body.height);
            }
            float summaryH = 0;
            if (!string.IsNullOrEmpty(page.Summary))
            {
                // The summary is measured at the width it is drawn with, plus 14 px of spacing, so
                // the scroll area starts just under it.
                summaryH = _label.CalcHeight(new GUIContent(page.Summary), body.width - 20) + 14;
                GUI.Label(new Rect(body.x, flow, body.width - 20, summaryH), page.Summary, _label);
            }
            var scroll = new Rect(body.x, flow + summaryH, body.width, body.yMax - flow - summaryH);
            var width = scroll.width - 18;
            // Two columns on a roomy page, so the card makes use of its width instead of one long scroll; a page
            // of a single section, or of the campaign's concepts, keeps one.
            int cols = page.Sections.Count == 1 || page.Category == EncyclopediaCategory.Concepts ? 1 : 2;
            // Columns are separated by 24 px, so an 800 px scroll width splits into two columns of
            // 388 px.
            float colW = (width - (cols - 1) * 24) / cols;
            // Each section goes into the column that is shortest so far.
            var heights = new float[cols];
            // Placement is computed before the scroll view opens, because its content height
            // depends on the tallest column.
            var placed = new List<(EncyclopediaSection s, float x, float y, float h)>();
            foreach (var s in page.Sections)
            {
                var height = EncSectionHeight(s, colW);
                var into = 0;
                // Each section goes to the column that is shortest so far, with ties going to the
                // leftmost: heights [300, 120] send it to column 1.
                for (var j = 1; j < cols; j++) if (heights[j] < heights[into]) into = j;
                placed.Add((s, into * (colW + 24), heights[into], height));
                // Sections sit 18 px apart; that gap is counted even after the last one.
                heights[into] += height + 18;
            }
            // The tallest column sets the scroll content height, never less than the viewport.
            var content = heights.Max();
            Ui._encBodyScroll = GUI.BeginScrollView(scroll, Ui._encBodyScroll, new Rect(0, 0, width, Math.Max(scroll.height, content)));
            foreach (var (section, x, y, height) in placed)
                DrawEncSection(section, new Rect(x, y, colW, height));
            GUI.EndScrollView();
        }

        /// <summary>The encyclopedia's own figure: the hero, rendered by <see cref="HeroPreview"/> and turned by
        /// drag or by the buttons beneath it.</summary>
        internal void DrawEncyclopediaHeroPreview(Rect r, Hero hero)
        {
            Ui.Surface(r, false);
            // 46 px at the bottom of the figure's column is kept for the row of turn buttons.
            var viewport = new Rect(r.x + 8, r.y + 8, r.width - 16, r.height - 16 - 46);
            Ui.ViewBackdrop(viewport);
            // One HeroPreview is created lazily and reused. A different hero id resets its view so
            // a new hero starts facing front.
            if (_encPreview == null) Ui._encPreview = new HeroPreview();
            if (_encPreviewHeroId != hero.Id)
            {
                Ui._encPreviewHeroId = hero.Id;
                _encPreview.ResetView();
            }
            var ev = Event.current;
            // Rendering happens only on Repaint, at the viewport size times the UI scale: 284 px
            // at scale 1.5 gives 426 px.
            if (ev.type == EventType.Repaint)
            {
                _encPreview.Show(C, hero, C.HeroSize(hero));
                _encPreview.Render(Mathf.RoundToInt(viewport.width * _scale), Mathf.RoundToInt(viewport.height * _scale));
                if (_encPreview.Ready)
                    GUI.DrawTexture(viewport, _encPreview.Texture, ScaleMode.StretchToFill, false);
            }
            // Until the texture is ready, the preview's error shows if it has one, or else a
            // waiting message.
            if (!_encPreview.Ready)
                GUI.Label(new Rect(viewport.x + 16, viewport.center.y - 30, viewport.width - 32, 60),
                    _encPreview.Error.Length > 0 ? _encPreview.Error : "Preparing the preview…", _small);
            // A passive control id lets the viewport capture the left button as hot control. Drags
            // then reach it outside the viewport too, each pixel turning the figure by -0.6, until
            // the button is released.
            var control = GUIUtility.GetControlID(FocusType.Passive);
            switch (ev.GetTypeForControl(control))
            {
                case EventType.MouseDown:
                    if (ev.button == 0 && viewport.Contains(ev.mousePosition)) { GUIUtility.hotControl = control; ev.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == control) { _encPreview.Rotate(-ev.delta.x * 0.6f); ev.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == control) { GUIUtility.hotControl = 0; ev.Use(); }
                    break;
            }
            Ui.Hint(viewport, "Drag to turn " + hero.Name + ". " + (C.UnitDef(hero.UnitId)?.Name ?? "Their unit")
                + ", dressed and sized as they are. No weapons shown.");
            var gap = 6f;
            // Three equal buttons share the width, less the 8 px margins and two 6 px gaps; the
            // side buttons turn the figure by 45 in opposite directions.
            var half = (r.width - 16 - gap * 2) / 3;
            var by = r.yMax - 46;
            if (Ui.Button(new Rect(r.x + 8, by, half, 38), "Turn left")) _encPreview.Rotate(45);
            if (Ui.Button(new Rect(r.x + 8 + half + gap, by, half, 38), "Front")) _encPreview.ResetView();
            if (Ui.Button(new Rect(r.x + 8 + (half + gap) * 2, by, half, 38), "Turn right")) _encPreview.Rotate(-45);
        }

        /// <summary>One page section's height at the given width: consistent with the drawing below, which
        /// measures the value column the same way.</summary>
        internal float EncSectionHeight(EncyclopediaSection section, float width)
        {
            // This has to match DrawEncSection: 30 px for a title, the text's height plus 12, each
            // row plus 2, and 16 for the 8 px top and bottom padding. Any mismatch would overlap
            // or gap the column layout.
            float h = string.IsNullOrEmpty(section.Title) ? 0 : 30;
            if (!string.IsNullOrEmpty(section.Text))
                h += _label.CalcHeight(new GUIContent(section.Text), width - 24) + 12;
            foreach (var row in section.Rows)
                h += EncRowHeight(row, width - 24) + 2;
            return h + 16;
        }

        /// <summary>Where a detail row's label column ends and the value column begins, and how wide that value column
        /// is, both on the same pair of rules <see cref="EncRowHeight"/> measures with and
        /// <see cref="DrawEncSection"/> draws with – one place to keep them in step.</summary>
        internal static void EncRowColumns(EncyclopediaRow row, float lineWidth,
            out float labelWidth, out float valueX)
        {
            // Each indent level moves the row 22 px right. The label column is the smaller of 190
            // px and 42% of what remains: at 364 px wide with no indent it is about 152.9 px.
            // Without a label the value starts at the indent.
            var indent = row.Indent * 22f;
            labelWidth = string.IsNullOrEmpty(row.Label) ? 0 : Math.Min(190f, (lineWidth - indent) * 0.42f);
            valueX = indent + labelWidth;
        }

        internal float EncRowHeight(EncyclopediaRow row, float lineWidth)
        {
            EncRowColumns(row, lineWidth, out var labelWidth, out var valueX);
            // Link rows are measured with the link style because that is the style they are drawn
            // with.
            var valueStyle = row.Link.Length > 0 ? _encValueLink : _encValue;
            var h = valueStyle.CalcHeight(new GUIContent(row.Value), lineWidth - valueX);
            // Labels are measured 8 px narrower than their column, the width DrawEncSection gives
            // them, and a row is as tall as the taller of its two cells.
            if (labelWidth > 0)
                h = Math.Max(h, _encRowLabel.CalcHeight(new GUIContent(row.Label), labelWidth - 8));
            // No row is shorter than 28 px, even for short values.
            return Math.Max(28f, h);
        }

        internal void DrawEncSection(EncyclopediaSection section, Rect r)
        {
            Ui.Surface(r, false);
            var y = r.y + 8;
            // Text is laid out 12 px in from each side; the 24 px subtracted from widths here
            // matches what EncSectionHeight assumed.
            if (!string.IsNullOrEmpty(section.Title))
            {
                Ui.SectionLabel(new Rect(r.x + 12, y + 2, r.width - 24, 18), section.Title);
                y += 30;
            }
            if (!string.IsNullOrEmpty(section.Text))
            {
                var h = _label.CalcHeight(new GUIContent(section.Text), r.width - 24);
                GUI.Label(new Rect(r.x + 12, y, r.width - 24, h), section.Text, _label);
                y += h + 12;
            }
            var lineW = r.width - 24;
            foreach (var row in section.Rows)
            {
                var h = EncRowHeight(row, lineW);
                EncRowColumns(row, lineW, out var labelW, out var valueX);
                // The label carries the row's tip as its tooltip, as the value does.
                if (labelW > 0)
                    GUI.Label(new Rect(r.x + 12 + row.Indent * 22, y, labelW - 8, h), new GUIContent(row.Label, row.Tip), _encRowLabel);
                var valueRect = new Rect(r.x + 12 + valueX, y, lineW - valueX, h);
                // A row with a link draws its value as a clickable button that opens that link;
                // otherwise it is a plain label.
                if (row.Link.Length > 0)
                {
                    if (GUI.Button(valueRect, new GUIContent(row.Value, row.Tip), _encValueLink))
                    {
                        Ui.PlayUi(UiSound.Confirm);
                        EncyclopediaGo(row.Link);
                    }
                }
                else
                    GUI.Label(valueRect, new GUIContent(row.Value, row.Tip), _encValue);
                // Advancing by EncRowHeight plus 2 keeps each row in the height EncSectionHeight
                // reserved for it.
                y += h + 2;
            }
        }
    }
}
