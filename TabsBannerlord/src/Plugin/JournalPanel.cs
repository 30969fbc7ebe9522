/*
 * Draws the campaign journal as a modal document with four tabs: quests under way, finished
 * quests, found places, and random events. It also draws the quest tracker card, the site markers
 * and the explore prompt on the map. JournalPanel keeps no state of its own; every value it reads
 * or writes lives on the host CampaignUi, so tab, selection, scroll positions and the pending
 * give-up confirmation persist across frames. OpenJournal prepares that state, DrawJournal runs
 * every GUI frame and hands the body to one tab drawer, and each list drawer first makes the
 * selection agree with its current list before drawing rows and a detail pane. Buttons that leave
 * the journal call CloseJournal before they open a story, move the party or recentre the map.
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
    /// <summary>
    /// Immediate-mode panel: it is redrawn on every GUI event, and each click is handled inside the
    /// draw call that shows the button.
    /// </summary>
    internal sealed class JournalPanel
    {
        /// <summary>
        /// The host that owns all journal state, styles and drawing helpers; set once by the
        /// constructor and never replaced.
        /// </summary>
        readonly CampaignUi Ui;

        internal JournalPanel(CampaignUi host)
        {
            this.Ui = host;
        }

        /// <summary>
        /// Short alias for the host. Writes must go through it (R._journalTab = ...) because the
        /// forwarding properties below only have getters.
        /// </summary>
        CampaignUi R => Ui;

        /// <summary>
        /// May be null before a campaign is loaded; only OpenJournal and ExploreVisible check for
        /// that, and the drawers assume it is set.
        /// </summary>
        Campaign C => R.C;

        bool _encyclopediaOpen => R._encyclopediaOpen;

        GUIStyle _eyebrow => R._eyebrow;

        GUIStyle _heading => R._heading;

        GUIStyle _italic => R._italic;

        string _journalAbandon => R._journalAbandon;

        /// <summary>
        /// Index into the quest template list for the developer picker. It is stored unbounded and
        /// wrapped into range each time the picker is drawn.
        /// </summary>
        int _journalDevTemplate => R._journalDevTemplate;

        GUIStyle _journalEmptyStyle => R._journalEmptyStyle;

        string _journalSelected => R._journalSelected;

        int _journalTab => R._journalTab;

        GUIStyle _label => R._label;

        bool _mapPointerOverUi => R._mapPointerOverUi;

        GUIStyle _mapTag => R._mapTag;

        GUIStyle _muted => R._muted;

        bool _realmOpen => R._realmOpen;

        UiSkin _skin => R._skin;

        GUIStyle _small => R._small;

        bool _stableOpen => R._stableOpen;

        float _zoom => R._zoom;

        /// <summary>
        /// Optional arguments let callers open straight to a tab and entry, as the map tracker does
        /// with tab 0 and the tracked quest's id.
        /// </summary>
        internal void OpenJournal(int tab = 0, string select = "")
        {
            if (C == null)
            {
                return;
            }

            // Lay the other panels aside rather than stacking; the map stays as it is.
            R._partyOpen = R._charactersOpen = R._economyOpen = R._saveOpen = R._inspectorOpen = R._helpOpen = R._historyOpen = R._smithyOpen = false;
            // Realm and stable views are reset through the host rather than just flagged closed,
            // so their own inner state is cleared too.
            if (_realmOpen)
            {
                R.ResetRealmView();
            }

            if (_stableOpen)
            {
                R.ResetStableView();
            }

            if (_encyclopediaOpen)
            {
                R.CloseEncyclopedia();
            }

            R._journalOpen = true;
            // Only four tabs exist, so any index is pinned to 0..3; for example, 7 opens Events
            // and -2 opens Under way.
            R._journalTab = Mathf.Clamp(tab, 0, 3);
            // A null selection becomes "", which the list drawers then replace with their first
            // entry.
            R._journalSelected = select ?? "";
            // Clears a half-finished give-up, so reopening never shows "Really give up?" straight
            // away.
            R._journalAbandon = "";
            // Both scroll views start at the top, because positions from a previous visit may not
            // fit the new list.
            R._journalListScroll = R._journalDetailScroll = Vector2.zero;
            R._panelFeedback = "";
            R._panelFeedbackUntil = 0f;
        }

        /// <summary>
        /// Tab, selection and scrolls are left on the host; the next OpenJournal overwrites them
        /// anyway.
        /// </summary>
        internal void CloseJournal()
        {
            R._journalOpen = false;
            // The abandon flag is cleared so a pending confirmation cannot carry over to a later
            // visit.
            R._journalAbandon = "";
        }

        internal void DrawJournal(float w, float h)
        {
            // Dims the whole screen first, then centres a fixed 1180 by 740 panel; every rect
            // below is an offset from that panel.
            R.Dim(w, h);
            Rect rect = R.Center(w, h, 1180f, 740f);
            R.Document(rect, PaperKind.Codex, null);
            R.DocTitle(new Rect(rect.x + 74f, rect.y + 18f, 720f, 40f), "Journal", UiIcon.Quest, null, 52f);
            // The lists are fetched again every frame, so the counts in the tab labels follow
            // quests taken, finished or found while the journal is open.
            List<JournalEntry> quests = C.JournalEntries(true);
            List<JournalEntry> done = C.JournalEntries(false);
            List<DiscoverySite> sites = C.KnownSites();
            // The tabs, icons and tips arrays are parallel and indexed by the same tab number that
            // _journalTab holds.
            string[] tabs = new[] { $"Under way · {quests.Count}", $"Finished · {done.Count}", $"Places · {sites.Count}", "Events" };
            UiIcon[] icons = new[] { UiIcon.Quest, UiIcon.Check, UiIcon.Ruins, UiIcon.Warning };
            string[] tips = new[]
            {
                "Quests and contracts you are working on.", "Quests and contracts done, failed or closed.",
                "Hidden places your party has found. Pass near one to find it; Scouting helps.", "Random events that befell you, and the Random events rule.",
            };
            for (int i = 0; i < tabs.Length; i++)
            {
                // Tabs sit 206 apart and are 194 wide, leaving a 12 gap between them; tab 3 starts
                // 642 from the panel's left edge.
                if (R.TabButton(new Rect(rect.x + 24f + (i * 206f), rect.y + 76f, 194f, 34f), icons[i], tabs[i], tips[i], true, _journalTab == i))
                {
                    // Switching tab drops the selection, the pending give-up and both scrolls,
                    // since an id from one list means nothing in another.
                    R._journalTab = i;
                    R._journalSelected = "";
                    R._journalAbandon = "";
                    R._journalListScroll = R._journalDetailScroll = Vector2.zero;
                }
            }

            // Shared body area, 1132 by 478, under the tab strip and above the feedback line at
            // 610.
            Rect body = new Rect(rect.x + 24f, rect.y + 126f, 1132f, 478f);
            if (_journalTab == 2)
            {
                DrawJournalPlaces(body, sites);
            }
            else if (_journalTab == 3)
            {
                DrawJournalEvents(body);
            }
            else
            {
                // Tabs 0 and 1 share one drawer; the bool tells it whether it is listing open
                // work, which changes the empty text and the right-hand column.
                DrawJournalQuests(body, _journalTab == 0 ? quests : done, _journalTab == 0);
            }

            R.PanelFeedback(new Rect(rect.x + 24f, rect.y + 610f, 1132f, 26f), "");
            R.PanelFooter(rect);
            if (R.IconButton(new Rect(rect.x + 24f, rect.yMax - 64f, 190f, 44f), UiIcon.Back, "Campaign", "Return to the campaign map. [L / Escape]", true, false))
            {
                CloseJournal();
            }

            // The developer row takes the footer space to the right of the Campaign button: 232
            // in, and 256 narrower than the panel.
            if (R.CampaignDevTools)
            {
                DrawJournalDeveloper(new Rect(rect.x + 232f, rect.yMax - 64f, rect.width - 256f, 44f));
            }
        }

        /// <summary>
        /// The list is 420 wide on the left, and the detail pane starts 440 in, leaving a 20 gap.
        /// In the 1132 wide body the pane is 692 wide.
        /// </summary>
        internal void DrawJournalQuests(Rect r, List<JournalEntry> entries, bool open)
        {
            Rect listRect = new Rect(r.x, r.y, 420f, r.height);
            // The selection may have just been taken, finished or given up.
            if (entries.All(e => e.Id != _journalSelected))
            {
                // All is true for an empty list, so an empty list always resets the selection to
                // ""; otherwise a stale id falls back to the first entry.
                R._journalSelected = entries.FirstOrDefault()?.Id ?? "";
            }

            // Rows are 68 tall on a 76 pitch, and the content is at least as tall as the view. For
            // example, 10 entries need 760, so the 478 view scrolls.
            R._journalListScroll = GUI.BeginScrollView(listRect, R._journalListScroll,
                new Rect(0f, 0f, 396f, Math.Max(listRect.height, entries.Count * 76f)));
            if (entries.Count == 0)
            {
                JournalEmpty(396f, UiIcon.Quest, open ? "No quests under way. Ask notables, lords and ladies for work, or listen in the taverns." : "Nothing finished yet.");
            }

            for (int i = 0; i < entries.Count; i++)
            {
                JournalEntry e = entries[i];
                Rect row = new Rect(0f, i * 76f, 396f, 68f);
                R.Surface(row, false);
                if (e.Id == _journalSelected)
                {
                    R.Outline(row, R.Brass);
                }

                // Invisible button over the whole row. It is drawn after the surface and outline
                // but before the icon and labels, so the text does not block clicks.
                if (GUI.Button(row, GUIContent.none, GUIStyle.none))
                {
                    R.PlayUi(TabsBannerlord.Core.Audio.UiSound.Click);
                    R._journalSelected = e.Id;
                    R._journalAbandon = "";
                    // The detail pane scrolls back to the top for the new entry; the list keeps
                    // its place.
                    R._journalDetailScroll = Vector2.zero;
                }

                // Contracts always get the bundle icon. For others, a finished entry shows a check
                // or a cross by Succeeded, and an open one shows a flag when tracked. Anything
                // open or successful is drawn in brass.
                R.Icon(new Rect(14f, row.y + 18f, 28f, 28f),
                    e.Kind == "contract" ? UiIcon.Bundle : !e.Open ? e.Succeeded ? UiIcon.Check : UiIcon.Close : e.Tracked ? UiIcon.Flag : UiIcon.Quest,
                    e.Open || e.Succeeded ? R.Brass : R.Muted);
                // The trimmed title is drawn, and the full title is the tooltip.
                GUI.Label(new Rect(54f, row.y + 8f, 330f, 26f), new GUIContent(CampaignUi.Trim(e.Title, 34), e.Title), _heading);
                // The giver's name is appended only when there is one, so a nameless source shows
                // just its label.
                string giver = e.SourceLabel + (e.GiverName.Length > 0 ? " · " + e.GiverName : "");
                GUI.Label(new Rect(54f, row.y + 36f, 250f, 22f), CampaignUi.Trim(giver, 34), _small);
                // The right-hand column shows time left for open work and the status text for
                // finished work.
                GUI.Label(new Rect(300f, row.y + 36f, 90f, 22f), open ? JournalTimeLeft(e.DeadlineMinute) : e.StatusText, _small);
                if (e.HasDecisionHere)
                {
                    R.Icon(new Rect(366f, row.y + 8f, 20f, 20f), UiIcon.Warning, R.Brass, "Something to decide here, now.");
                }
            }

            GUI.EndScrollView();
            // Looked up after the scroll view ends. Because the selection was reconciled above, it
            // is null only when the list is empty, and then no detail pane is drawn.
            JournalEntry shown = entries.FirstOrDefault(e => e.Id == _journalSelected);
            Rect detail = new Rect(r.x + 440f, r.y, r.width - 440f, r.height);
            if (shown == null)
            {
                return;
            }

            DrawJournalEntry(detail, shown);
        }

        /// <summary>
        /// Coordinates are inside the enclosing scroll view. The 56 px icon is centred by width/2 -
        /// 28, which is x 170 for a 396 wide list.
        /// </summary>
        internal void JournalEmpty(float width, UiIcon icon, string text)
        {
            R.Icon(new Rect((width / 2f) - 28f, 110f, 56f, 56f), icon, R.Muted);
            if (_journalEmptyStyle == null)
            {
                // The wrapped, centred style is derived from the heading style once and cached on
                // the host for later frames.
                R._journalEmptyStyle = new GUIStyle(_heading) { wordWrap = true, alignment = TextAnchor.UpperCenter };
            }

            GUI.Label(new Rect(12f, 192f, width - 24f, 120f), text, _journalEmptyStyle);
        }

        internal string JournalTimeLeft(long deadline)
        {
            // A negative deadline means there is none, and the caller shows nothing.
            if (deadline < 0L)
            {
                return "";
            }

            // Clock and deadline are in minutes, and 1440 minutes make a day.
            long left = deadline - C.State.Clock.Minute;
            if (left <= 0L)
            {
                return "Due now";
            }

            long days = left / 1440L;
            // Integer division truncates. 2000 minutes left gives 1 day, so "1d left". 90 minutes
            // gives 0 days and 90/60 = 1, so "1h left". Max keeps 30 minutes from reading "0h
            // left".
            return days < 1L ? Math.Max(1L, left / 60L) + "h left" : days + "d left";
        }

        internal void DrawJournalEntry(Rect r, JournalEntry e)
        {
            R.Surface(r, false);
            float w = r.width - 40f;
            GUI.Label(new Rect(r.x + 20f, r.y + 14f, w, 30f), new GUIContent(CampaignUi.Trim(e.Title, 52), e.Title), _heading);
            float x = r.x + 20f;
            float y = r.y + 50f;
            R.IconValue(new Rect(x, y, 230f, 26f), e.Kind == "contract" ? UiIcon.Bundle : UiIcon.Quest, e.SourceLabel + " · " + e.StatusText, null, R.Muted);
            if (e.GiverName.Length > 0)
            {
                R.Icon(new Rect(x + 240f, y + 1f, 24f, 24f), UiIcon.Hero, R.Brass);
                // A giver link of the form hero:<id> becomes an encyclopedia link with the
                // 5-character prefix removed; any other link shows the name as plain text.
                if (e.GiverLink.StartsWith("hero:", StringComparison.Ordinal))
                {
                    R.EncyclopediaName(new Rect(x + 272f, y, 260f, 26f), e.GiverName, _label, e.GiverLink.Substring(5));
                }
                else
                {
                    GUI.Label(new Rect(x + 272f, y, 260f, 26f), e.GiverName, _label);
                }
            }

            y += 34f;
            if (e.Open)
            {
                // Open work shows time left and the absolute deadline. A negative deadline shows
                // "No deadline" instead.
                R.IconValue(new Rect(x, y, 230f, 26f), UiIcon.Clock, e.DeadlineMinute < 0L ? "No deadline" : JournalTimeLeft(e.DeadlineMinute) + " · by " + C.FormatTime(e.DeadlineMinute), "The task fails if it is not done by then (and the giver thinks less of you).");
            }
            else
            {
                // Finished work shows when it ended, or nothing if EndedMinute is negative.
                R.IconValue(new Rect(x, y, 230f, 26f), UiIcon.Clock, e.EndedMinute >= 0L ? C.FormatTime(e.EndedMinute) : "", "When it ended.", R.Muted);
            }

            R.IconValue(new Rect(x + 240f, y, 260f, 26f), UiIcon.Gold, e.Reward > 0L ? e.Reward.ToString("N0") + " denars" : "No money promised", e.Reward > 0L ? "Held by whoever's paying until the job's done." : "The reward is gratitude, relations, renown or what you find.");
            y += 40f;
            // The scroll area stops 64 above the pane's bottom, leaving room for the button row at
            // yMax - 54.
            Rect scrollRect = new Rect(r.x + 16f, y, r.width - 24f, r.yMax - y - 64f);
            float contentW = scrollRect.width - 22f;
            // The summary height comes from the label style at the content width, plus 12 padding.
            // An empty summary takes no space at all.
            float summaryH = e.Summary.Length == 0 ? 0f : _label.CalcHeight(new GUIContent(e.Summary), contentW) + 12f;
            // The content height mirrors the dy steps below: 26 after the Objectives heading, 32
            // per objective, 8 + 26 before the log, and 44 per log line. The 30 and 34 leave a few
            // pixels to spare. It must be updated together with them, or the last rows get
            // clipped.
            float tall = summaryH + 30f + (e.Objectives.Count * 32f) + 34f + (e.Log.Count * 44f);
            R._journalDetailScroll = GUI.BeginScrollView(scrollRect, R._journalDetailScroll,
                new Rect(0f, 0f, contentW, Math.Max(scrollRect.height, tall)));
            float dy = 0f;
            if (summaryH > 0f)
            {
                GUI.Label(new Rect(4f, dy, contentW - 8f, summaryH), e.Summary, _label);
                dy += summaryH;
            }

            R.SectionLabel(new Rect(4f, dy, contentW, 20f), "Objectives");
            dy += 26f;
            foreach (QuestObjective o in e.Objectives)
            {
                R.Icon(new Rect(4f, dy + 3f, 20f, 20f), o.Done ? UiIcon.Check : UiIcon.Pending, o.Done ? R.Brass : R.Muted);
                GUI.Label(new Rect(32f, dy, contentW - 36f, 30f), new GUIContent(CampaignUi.Trim(o.Text, 92), o.Text), o.Done ? _small : _label);
                dy += 32f;
            }

            dy += 8f;
            R.SectionLabel(new Rect(4f, dy, contentW, 20f), "Log");
            dy += 26f;
            // Shows the newest log line first. The LINQ Reverse yields a reversed sequence without
            // reordering e.Log itself.
            foreach (QuestLogLine line in e.Log.AsEnumerable().Reverse())
            {
                GUI.Label(new Rect(4f, dy, 150f, 40f), C.FormatTime(line.Minute), _small);
                GUI.Label(new Rect(158f, dy, contentW - 162f, 40f),
                    new GUIContent(CampaignUi.Trim(line.Text, 110), line.Text), _muted);
                dy += 44f;
            }

            GUI.EndScrollView();
            // Buttons run left to right from bx: 170 wide buttons advance it by 178 and the 130
            // wide Track button by 138, giving an 8 gap.
            float rowY = r.yMax - 54f;
            float bx = r.x + 16f;
            // Decide and Track apply only to open quests; contracts go straight to Show on map and
            // Give up.
            if (e.Kind == "quest" && e.Open)
            {
                StoryPrompt story = C.QuestPrompt(e.Id);
                bool present = story != null;
                // A non-null prompt for this quest means something can be decided at the party's
                // spot now. The button is enabled and highlighted only then.
                if (R.IconButton(new Rect(bx, rowY, 170f, 40f), UiIcon.Warning, "Decide here", present ? "Something to decide here, now." : "Nothing to decide where you are now. Go where the objectives say.", present, present))
                {
                    CloseJournal();
                    R.OpenStory("quest", e.Id);
                    // Returns at once, because the journal has just been closed and the story
                    // opened; the rest of this pane must not draw or act this frame.
                    return;
                }

                bx += 178f;
                if (R.IconButton(new Rect(bx, rowY, 130f, 40f), UiIcon.Flag, e.Tracked ? "Untrack" : "Track", e.Tracked ? "Stop showing it on the map." : "Show this quest on the map and in the corner tracker."))
                {
                    // Passing an empty id untracks, and passing this id tracks it. The result is
                    // shown as panel feedback.
                    R.CommandFeedback(C.TrackQuest(e.Tracked ? "" : e.Id));
                }

                bx += 138f;
            }

            // Only the first place is used; with none, the button is disabled and its tip says so.
            string place = e.Places.FirstOrDefault() ?? "";
            if (R.IconButton(new Rect(bx, rowY, 170f, 40f), UiIcon.Center, "Show on map", place.Length == 0 ? "Nowhere to show yet." : "Centre the map where the next step lies.", place.Length > 0))
            {
                FocusJournalPlace(place);
                CloseJournal();
                return;
            }

            bx += 178f;
            // Give up takes two clicks. The first stores this entry's id, so the button reads
            // "Really give up?" and is highlighted. The second clears the flag and abandons the
            // entry. Choosing another row or tab clears the flag in between.
            if (e.Open && e.CanAbandon)
            {
                bool sure = _journalAbandon == e.Id;
                if (R.IconButton(new Rect(r.xMax - 196f, rowY, 180f, 40f), UiIcon.Close, sure ? "Really give up?" : "Give up", "Abandon this task. The reward goes back to whoever put it up, and the giver thinks less of you.", true, sure))
                {
                    if (!sure)
                    {
                        R._journalAbandon = e.Id;
                    }
                    else
                    {
                        R._journalAbandon = "";
                        // Contracts and quests are abandoned through separate campaign calls,
                        // chosen by Kind.
                        R.CommandFeedback(e.Kind == "contract" ? C.AbandonContract(e.Id) : C.AbandonQuest(e.Id));
                    }
                }
            }
        }

        /// <summary>
        /// Place strings are either site:&lt;id&gt;, for a found site, or anything else, which the
        /// host's Focus handles.
        /// </summary>
        internal void FocusJournalPlace(string place)
        {
            if (place.StartsWith("site:", StringComparison.Ordinal))
            {
                DiscoverySite site = C.Site(place.Substring(5));
                if (site != null)
                {
                    // Sites are centred by setting the pan straight to their world position and
                    // clearing the map selection. An unknown site id changes nothing.
                    R._pan = new Vector2((float)site.Position.X, (float)site.Position.Y);
                    R._selected = "";
                }
            }
            else
            {
                R.Focus(place);
            }
        }

        /// <summary>
        /// Follows the same reconcile, list and detail pattern as the quest tab, using the same
        /// shared selection and list scroll.
        /// </summary>
        internal void DrawJournalPlaces(Rect r, List<DiscoverySite> sites)
        {
            Rect listRect = new Rect(r.x, r.y, 420f, r.height);
            if (sites.All(s => s.Id != _journalSelected))
            {
                R._journalSelected = sites.FirstOrDefault()?.Id ?? "";
            }

            R._journalListScroll = GUI.BeginScrollView(listRect, R._journalListScroll,
                new Rect(0f, 0f, 396f, Math.Max(listRect.height, sites.Count * 76f)));
            if (sites.Count == 0)
            {
                JournalEmpty(396f, UiIcon.Ruins, "No hidden places found yet. Travel the land; your scouts will spot them.");
            }

            for (int i = 0; i < sites.Count; i++)
            {
                DiscoverySite s = sites[i];
                Rect row = new Rect(0f, i * 76f, 396f, 68f);
                R.Surface(row, false);
                if (s.Id == _journalSelected)
                {
                    R.Outline(row, R.Brass);
                }

                if (GUI.Button(row, GUIContent.none, GUIStyle.none))
                {
                    R.PlayUi(TabsBannerlord.Core.Audio.UiSound.Click);
                    // Unlike quest rows, selecting a place does not reset the detail scroll,
                    // because this pane has none.
                    R._journalSelected = s.Id;
                }

                R.Icon(new Rect(14f, row.y + 18f, 28f, 28f), UiIcon.Ruins, s.Explored ? R.Muted : R.Brass);
                GUI.Label(new Rect(54f, row.y + 8f, 330f, 26f), new GUIContent(CampaignUi.Trim(s.Name, 34), s.Name), _heading);
                // The subtitle takes the first state that applies, in this order: someone lives
                // here, explored, for a quest, not yet explored.
                GUI.Label(new Rect(54f, row.y + 36f, 330f, 22f), Campaign.SiteKindName(s.Kind) + " · " + (s.LegendPlace.Length > 0 ? "someone lives here" : s.Explored ? "explored" : s.QuestId.Length > 0 ? "for a quest" : "not yet explored"), _small);
            }

            GUI.EndScrollView();
            DiscoverySite shown = sites.FirstOrDefault(s => s.Id == _journalSelected);
            if (shown == null)
            {
                return;
            }

            Rect detail = new Rect(r.x + 440f, r.y, r.width - 440f, r.height);
            R.Surface(detail, false);
            GUI.Label(new Rect(detail.x + 20f, detail.y + 14f, detail.width - 40f, 30f), shown.Name, _heading);
            // The settlement for the site's region may be missing; then the "near" suffix is
            // simply left off.
            Settlement near = C.State.Settlements.Get(shown.RegionSettlementId);
            R.IconValue(new Rect(detail.x + 20f, detail.y + 52f, 320f, 26f), UiIcon.Ruins, Campaign.SiteKindName(shown.Kind) + (near != null ? " near " + near.Name : ""), null, R.Muted);
            R.IconValue(new Rect(detail.x + 20f, detail.y + 86f, 320f, 26f), UiIcon.Clock, shown.FoundMinute >= 0L ? "Found " + C.FormatTime(shown.FoundMinute) : "", null, R.Muted);
            string lore = C.LegendSiteSummary(shown.Id);
            // When lore exists, it leads and is followed by the outcome on a new line if the site
            // is explored and the outcome is not empty. Without lore, an explored site shows only
            // its outcome; otherwise a quest hint or the general exploring hint is shown.
            string summary = lore.Length > 0
                ? lore + (shown.Explored && shown.Outcome.Length > 0 ? "\n" + shown.Outcome : "")
                : shown.Explored ? shown.Outcome : shown.QuestId.Length > 0 ? "A place your quest leads to. Go there to see what it holds." : "Nobody has explored it yet. Go there, then explore it: searching takes hours, and what you find depends on luck and Scouting. Some places are not empty.";
            GUI.Label(new Rect(detail.x + 20f, detail.y + 128f, detail.width - 40f, 120f), summary, _label);
            float rowY = detail.yMax - 54f;
            if (R.IconButton(new Rect(detail.x + 16f, rowY, 170f, 40f), UiIcon.Center, "Show on map", "Centre the map on " + shown.Name + ".", true, false))
            {
                FocusJournalPlace("site:" + shown.Id);
                CloseJournal();
                return;
            }

            // Travel is disabled when the party is already at this site. Otherwise the move result
            // goes to the host's notifier and the journal closes.
            if (R.IconButton(new Rect(detail.x + 194f, rowY, 170f, 40f), UiIcon.Map, "Travel there", "Set out for " + shown.Name + ".", C.SiteHereId != shown.Id))
            {
                R.NotifyCommand(C.MoveTo(shown.Position));
                CloseJournal();
                return;
            }

            // Explore is enabled and highlighted only when the party stands on this site. Sites
            // with lore label the same action "Visit".
            bool here = C.SiteHereId == shown.Id;
            if (R.IconButton(new Rect(detail.x + 372f, rowY, 170f, 40f), UiIcon.Search, lore.Length > 0 ? "Visit" : "Explore", here ? "Explore " + shown.Name + "." : "Travel there first.", here, here))
            {
                CloseJournal();
                R.OpenStory("site", shown.Id);
            }
        }

        /// <summary>
        /// The Events tab has no selection: a rule line, an optional wait line, and a scrolling
        /// history list drawn full width.
        /// </summary>
        internal void DrawJournalEvents(Rect r)
        {
            bool on = C.RandomEventsEnabled;
            R.IconValue(new Rect(r.x, r.y + 7f, 300f, 26f), on ? UiIcon.Check : UiIcon.Close, "Random events: " + (on ? "on" : "off"), "Campaign rule, chosen when the campaign began. When on, about once a fortnight something happens on the road, in camp, in a settlement or after a battle, and you choose what to do.", on ? R.Brass : R.Muted);
            StoryEventsState story = C.State.StoryEvents;
            if (on && story != null)
            {
                // Max stops a past NextDay from showing negative days. For example, NextDay 40 on
                // day 35 gives 5 days, and NextDay 30 gives 0, which reads "any time".
                long waitDays = Math.Max(0L, story.NextDay - C.State.Clock.Day);
                R.IconValue(new Rect(r.x + 320f, r.y + 7f, 420f, 26f), UiIcon.Clock, waitDays == 0 ? "The next could come any time" : "Nothing for at least " + waitDays + " more days", "Events come 10 to 18 days apart, at the first moment that fits; each then rests for " + 120 + " days.", R.Muted);
            }

            // A missing StoryEvents state is treated as an empty history, which shows the empty
            // message.
            List<EventRecord> history = story?.History ?? new List<EventRecord>();
            // A reversed copy lists the newest event first and leaves the stored history order
            // unchanged.
            List<EventRecord> shown = history.AsEnumerable().Reverse().ToList();
            Rect listRect = new Rect(r.x, r.y + 56f, r.width, r.height - 56f);
            float w = listRect.width - 24f;
            // This reuses the list scroll that the quest and place tabs use; switching tabs resets
            // it to the top.
            R._journalListScroll = GUI.BeginScrollView(listRect, R._journalListScroll,
                new Rect(0f, 0f, w, Math.Max(listRect.height, shown.Count * 92f)));
            if (shown.Count == 0)
            {
                JournalEmpty(w, UiIcon.Warning, "Nothing has happened yet.");
            }

            for (int i = 0; i < shown.Count; i++)
            {
                EventRecord ev = shown[i];
                // Event cards are 84 tall on a 92 pitch, which matches the content height above.
                float y = i * 92f;
                R.Surface(new Rect(0f, y, w, 84f), false);
                R.Icon(new Rect(14f, y + 14f, 26f, 26f), UiIcon.Warning, R.Brass);
                GUI.Label(new Rect(52f, y + 8f, 420f, 26f), ev.Title, _heading);
                GUI.Label(new Rect(w - 330f, y + 10f, 316f, 22f), C.FormatTime(ev.Minute) + " · " + ev.Context.ToLowerInvariant(), _small);
                // The quoted choice and the result share one line trimmed to 170 characters; the
                // tooltip holds both in full on separate lines.
                GUI.Label(new Rect(52f, y + 36f, w - 66f, 44f), new GUIContent(CampaignUi.Trim("“" + ev.Choice + "” " + ev.Result, 170), ev.Choice + "\n" + ev.Result), _muted);
            }

            GUI.EndScrollView();
        }

        /// <summary>
        /// Each tab gets its own developer tools: Events can start an event, Places can reveal
        /// sites or hideouts, and both quest tabs share the template picker.
        /// </summary>
        internal void DrawJournalDeveloper(Rect r)
        {
            GUI.Label(new Rect(r.x, r.y + 12f, 46f, 22f), "Dev", _eyebrow);
            float x = r.x + 46f;
            if (_journalTab == 3)
            {
                if (R.Button(new Rect(x, r.y + 4f, 220f, 36f), "Start an event here"))
                {
                    R.CommandFeedback(C.DeveloperStartEvent());
                }

                return;
            }

            if (_journalTab == 2)
            {
                if (R.Button(new Rect(x, r.y + 4f, 220f, 36f), "Reveal every place"))
                {
                    R.CommandFeedback(C.DeveloperRevealSites());
                }

                if (R.Button(new Rect(x + 230f, r.y + 4f, 220f, 36f), "Reveal every hideout"))
                {
                    R.CommandFeedback(C.DeveloperRevealHideouts());
                }

                return;
            }

            // The template list is rebuilt every frame, so the stored index is only meaningful
            // against this frame's count.
            List<string> templates = Campaign.QuestTemplateIds.ToList();
            // Bring the template index back into 0..Count-1 before it is used, since the ">" arrow
            // below steps it freely. Plain % keeps the sign of a negative left side, so
            // adding Count and taking % again wraps it: with 5 templates, -1 becomes ((-1 % 5) +
            // 5) % 5 = 4, and 7 becomes 2. A click on an arrow only shows up after this wrap on
            // the next frame's draw.
            R._journalDevTemplate = ((_journalDevTemplate % templates.Count) + templates.Count) % templates.Count;
            if (R.Button(new Rect(x, r.y + 4f, 36f, 36f), "<"))
            {
                // Steps back with wraparound. With 5 templates, 0 becomes (0 + 5 - 1) % 5 = 4.
                R._journalDevTemplate = (_journalDevTemplate + templates.Count - 1) % templates.Count;
            }

            // This line is drawn before the ">" button, so it still reads the index wrapped above;
            // an index pushed past the end by ">" this frame is never used as a list
            // position here.
            GUI.Label(new Rect(x + 42f, r.y + 10f, 170f, 24f), templates[_journalDevTemplate], _small);
            if (R.Button(new Rect(x + 212f, r.y + 4f, 36f, 36f), ">"))
            {
                R._journalDevTemplate++;
            }

            if (R.Button(new Rect(x + 256f, r.y + 4f, 200f, 36f), "Offer it here"))
            {
                // This can run in the same frame as an arrow click. An arrow click moves the index
                // by only one from a wrapped value, but the ">" step can still land at Count.
                DeveloperOfferHere(templates[_journalDevTemplate]);
            }
        }

        /// <summary>
        /// Offers a template through whoever can give work at the party's current settlement,
        /// trying candidates in order: the notable, the tavern (towns only), then the nobles
        /// present.
        /// </summary>
        internal void DeveloperOfferHere(string templateId)
        {
            Settlement at = C.State.Settlements.Get(C.State.PlayerParty?.CurrentSettlementId ?? "");
            List<string> candidates = new List<string>();
            // Candidates are gathered only while the party is actually in the settlement, not just
            // near or linked to it.
            if (at != null && C.State.PlayerParty.State == PartyState.InSettlement)
            {
                NotableState notable = C.SettlementNotable(at.Id);
                if (notable != null)
                {
                    candidates.Add(notable.Id);
                }

                if (at.Type == SettlementType.Town)
                {
                    // Taverns are referred to by a tavern:<settlement id> string rather than by a
                    // character id.
                    candidates.Add("tavern:" + at.Id);
                }

                candidates.AddRange(C.NoblesHere().Select(x => x.Id));
            }

            // Outside a settlement nobody is asked, and the player is told to enter one.
            if (candidates.Count == 0)
            {
                R.CommandFeedback(CommandResult.Fail("Enter a settlement first."));
                return;
            }

            CommandResult last = CommandResult.Fail("Nobody here gives that kind of task.");
            // The first candidate that accepts wins: its result is shown, the journal closes, and
            // the new quest's story opens. Each failure replaces last, so if all fail, the last
            // failure's reason is shown.
            foreach (string candidate in candidates)
            {
                CommandResult made = C.DeveloperOfferQuest(templateId, candidate, out string id);
                if (!made.Ok)
                {
                    last = made;
                    continue;
                }

                R.CommandFeedback(made);
                CloseJournal();
                R.OpenStory("quest", id);
                return;
            }

            R.CommandFeedback(last);
        }

        // ---- Questing on the map -------------------------------------------------

        internal Rect MapTrackerRect => new Rect(R._mapRect.x + 14f, R._mapRect.y + 80f, 340f, 58f);

        /// <summary>
        /// Draws the tracked-quest card in the map's top-left corner. MapTrackerRect gives the same
        /// 14, 80 offsets from the map rect.
        /// </summary>
        internal void DrawQuestTracker()
        {
            QuestState tracked = C.TrackedQuest;
            // The card is hidden while a modal has input, so it cannot be clicked through another
            // window.
            if (tracked == null || R.IsModalOpenForInput())
            {
                return;
            }

            // The tracked quest must also appear among the open journal entries; if it does not,
            // no card is drawn.
            JournalEntry entry = C.JournalEntries(true).FirstOrDefault(e => e.Id == tracked.Id);
            if (entry == null)
            {
                return;
            }

            Rect card = new Rect(14f, 80f, 340f, 62f);
            // The card's second line shows the first objective not yet done. When all are done it
            // shows nothing.
            QuestObjective first = entry.Objectives.FirstOrDefault(o => !o.Done);
            bool decision = entry.HasDecisionHere;
            R.Document(card, PaperKind.Note, null);
            // A pending decision makes the card open the story directly; otherwise it opens the
            // journal on Under way with this quest selected.
            if (GUI.Button(card, new GUIContent("", decision ? "Something to decide here. Click." : "Open the journal. [L]"), GUIStyle.none))
            {
                R.PlayUi(TabsBannerlord.Core.Audio.UiSound.Click);
                if (decision)
                {
                    R.OpenStory("quest", tracked.Id);
                }
                else
                {
                    OpenJournal(0, tracked.Id);
                }
            }

            // A pending decision turns the icon into a warning in the rubric colour instead of a
            // brass quest icon.
            R.Icon(new Rect(card.x + 12f, card.y + 12f, 20f, 20f), decision ? UiIcon.Warning : UiIcon.Quest, decision ? R.Rubric : R.Brass);
            GUI.Label(new Rect(card.x + 38f, card.y + 9f, 226f, 24f), CampaignUi.Trim(tracked.Title, 30), _label);
            GUI.Label(new Rect(card.x + 266f, card.y + 11f, 66f, 22f), JournalTimeLeft(tracked.DeadlineMinute), _small);
            GUI.Label(new Rect(card.x + 38f, card.y + 34f, 296f, 22f), decision ? "Decide here (click)" : CampaignUi.Trim(first?.Text ?? "", 46), _italic);
        }

        /// <summary>
        /// Draws every found site on the map, then a pulsing ring on the tracked quest's first
        /// place if it can be located.
        /// </summary>
        internal void DrawSitesAndQuestMarker()
        {
            // Places the party has found are always drawn,
            // lead or no lead, so finding them is worth doing.
            foreach (DiscoverySite site in C.KnownSites())
            {
                Vector2 pos = R.WorldToScreen(site.Position);
                // Sites whose screen point is outside the visible map are skipped before any
                // drawing.
                if (!R.MapPointVisible(pos))
                {
                    continue;
                }

                Rect mark = new Rect(pos.x - 11f, pos.y - 11f, 22f, 22f);
                // A token is drawn behind each site mark, 4 px larger on every side. Explored
                // sites get a dull brown token and the rest gold leaf.
                _skin.Token(new Rect(mark.x - 4f, mark.y - 4f, 30f, 30f), site.Explored ? new Color(0.45f, 0.4f, 0.34f) : UiSkin.GoldLeaf);
                // Hover tooltips apply only when the pointer is not over a UI panel, so labels
                // under windows do not pop up.
                bool pointed = !_mapPointerOverUi && mark.Contains(Event.current.mousePosition);
                R.Icon(mark, UiIcon.Ruins, site.Explored ? R.Muted : R.Brass, pointed ? site.Name + " · " + Campaign.SiteKindName(site.Kind) + (site.Explored ? "\n" + site.Outcome : site.QuestId.Length > 0 ? "\nWhere your quest leads" : "\nNot yet explored. Right-click to travel there.") : null);
                // A hidden place's name stays off the map until the map is looked at more
                // closely, so finding one is still something to do.
                if (_zoom >= 10f)
                {
                    float lw = R.MapLabelWidth(site.Name);
                    GUI.Label(new Rect(pos.x - (lw / 2f), pos.y + 16f, lw, 22f), site.Name, _mapTag);
                }
            }

            // The one place that matters for a quest now is marked out more strongly than the rest.
            QuestState tracked = C.TrackedQuest;
            // Without a tracked quest there is no target ring.
            if (tracked == null)
            {
                return;
            }

            // The target is resolved in order: site:<id>, then a settlement id, then a party. A
            // party is marked only if the player knows about it, at its display position rather
            // than its raw one.
            string target = C.QuestPlacesFor(tracked.Id).FirstOrDefault() ?? "";
            Vec2? at = null;
            if (target.StartsWith("site:", StringComparison.Ordinal))
            {
                DiscoverySite site = C.Site(target.Substring(5));
                if (site != null)
                {
                    at = site.Position;
                }
            }
            else if (C.State.Settlements.Contains(target))
            {
                at = C.State.Settlements.Get(target).Position;
            }
            else
            {
                Party party = C.State.Parties.Get(target);
                if (party != null && C.IsKnownToPlayer(party))
                {
                    at = R.PartyDisplayPosition(party);
                }
            }

            // An unresolvable target or an unknown party draws nothing.
            if (at == null)
            {
                return;
            }

            Vector2 p = R.WorldToScreen(at.Value);
            if (!R.MapPointVisible(p))
            {
                return;
            }

            // The radius pulses between 20 and 28 as sin(3t), one cycle about every 2.1 seconds of
            // unscaled time, so it keeps moving while the game is paused.
            float r = 24f + (4f * Mathf.Sin(Time.unscaledTime * 3f));
            _skin.Ring(new Rect(p.x - r, p.y - r, r * 2f, r * 2f), R.Brass);
            // The inner ring is inset by 2 px at half alpha, which thickens the outline.
            _skin.Ring(new Rect(p.x - r + 2f, p.y - r + 2f, (r * 2f) - 4f, (r * 2f) - 4f), new Color(R.Brass.r, R.Brass.g, R.Brass.b, 0.5f));
        }

        // Travelling to a hidden place announces itself: when the party is on it, one
        // straightforward prompt replaces wandering off.
        internal Rect MapExploreRect => new Rect(R._mapRect.center.x - 170f, R._mapRect.yMax - 112f, 340f, 44f);

        /// <summary>
        /// The prompt is shown only while standing on a site, out of battle, with no event waiting
        /// for an answer.
        /// </summary>
        internal bool ExploreVisible => C != null && C.SiteHereId.Length > 0 && C.State.Player.Activity != PlayerActivity.InBattle && !C.EventPending;

        internal void DrawExploreButton()
        {
            if (!ExploreVisible)
            {
                return;
            }

            DiscoverySite site = C.Site(C.SiteHereId);
            if (site == null)
            {
                return;
            }

            // A site tied to a quest never counts as spent, even after exploring. Its button keeps
            // the Explore label and stays highlighted.
            bool plotted = site.QuestId.Length > 0;
            bool spent = site.Explored && !plotted;
            // A spent site still has a clickable button; its label adds "(explored)" and its
            // tooltip is the recorded outcome.
            if (R.IconButton(MapExploreRect, UiIcon.Search, spent ? site.Name + " (explored)" : "Explore " + CampaignUi.Trim(site.Name, 26), spent ? site.Outcome : "See what " + site.Name + " holds.", true, !spent))
            {
                R.OpenStory("site", site.Id);
            }
        }
    }
}
