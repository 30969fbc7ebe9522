/*
 * Draws the tavern's scouts panel and supplies the concealment and report text that other screens
 * show for hostile settlements. Draw runs on every GUI pass and lays out four columns: the local
 * tavern's offers, the places a scout can be sent, the scouts still out with the kept reports, and
 * the selected report. The three selections are stored as an offer Index and two settlement ids,
 * not as objects. Each pass looks them up again in the core, and a selection that no longer
 * matches is dropped. Hiring goes through the core's HireScout, and its result is shown through
 * the host's command feedback.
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
    // Hire a scout in a town's tavern to find out the truth about a foreign settlement.
    //
    // The fidelity is the whole point and is decided in the core, not here.  A one-star loafer is
    // allowed to be wrong; a five-star scout should be ALMOST right.  This panel only shows what the
    // core derived: a band of possible values, never the real number, exactly what the player saw.
    //
    // The reports themselves live in the core too (State.Scouting), so an order that comes back on
    // the next autosave is still read the same way.
    internal sealed class ScoutsPanel
    {
        /// <summary>
        /// The host owns the shared open flag, the feedback line, the styles and every drawing
        /// helper; this panel only reads and writes them.
        /// </summary>
        private readonly CampaignUi Ui;

        private Vector2 _targetScroll, _reportScroll;
        /// <summary>
        /// Holds a ScoutOffer.Index, not a position in the offer list; -1 means no scout is
        /// selected.
        /// </summary>
        private int _offer = -1;
        /// <summary>
        /// A settlement Id, with the empty string meaning no target; it is checked against
        /// ScoutTargets on each pass.
        /// </summary>
        private string _target = "";
        /// <summary>
        /// Reports are looked up by settlement id (C.ScoutReport takes s.Id as well as this), so
        /// the panel holds at most one report per place.
        /// </summary>
        private string _report = "";

        internal ScoutsPanel(CampaignUi host) { Ui = host; }

        TabsBannerlord.Core.Campaign.Campaign C => Ui.C;

        GUIStyle _eyebrow => Ui._eyebrow;
        GUIStyle _heading => Ui._heading;
        GUIStyle _small => Ui._small;

        /// <summary>
        /// Resets every selection, so reopening never carries over a stale scout or target. A given
        /// reportId preselects that report; null is turned into empty, and DrawReports then picks
        /// the newest report.
        /// </summary>
        internal void Open(string reportId = "")
        {
            Ui._scoutsOpen = true;
            _offer = -1;
            _target = "";
            _report = reportId ?? "";
            _targetScroll = _reportScroll = Vector2.zero;
            // Clears any message left by another panel so it doesn't show under this one.
            Ui._panelFeedback = ""; Ui._panelFeedbackUntil = 0f;
        }

        internal void Close() { Ui._scoutsOpen = false; }

        // ---- what a snoop hides: a foreign fort's size and garrison, until you've bought eyes on it ----

        internal bool Concealed(Settlement s)
        {
            // && binds tighter than ||, so this returns false for a null settlement or for
            // anything that is neither a town nor a castle; villages are never hidden.
            if (s == null || s.Type != SettlementType.Town && s.Type != SettlementType.Castle) return false;
            Clan owner = C.State.Clans.Get(s.OwnerClanId);
            // An unowned place, or one whose owner is not hostile to the player's clan, is shown
            // as it is.
            if (owner == null || !C.State.AreHostile(C.State.PlayerClan, owner)) return false;
            // Your own siege has given you eyes on the place.
            SiegeState siege = C.SiegeForSettlement(s.Id);
            // Hidden unless the player's own party is the besieger; a siege by anyone else does
            // not reveal it.
            return siege == null || siege.BesiegerPartyId != C.State.PlayerPartyId;
        }

        internal string ReportFood(Settlement s)
        {
            ScoutReportState report = C.ScoutReport(s.Id);
            // Shows the scout's low–high band through Campaign.ScoutRange, or "?" when nobody has
            // scouted the place.
            return report != null ? Campaign.ScoutRange(report.FoodLow, report.FoodHigh) : "?";
        }

        internal string ReportDefenders(Settlement s)
        {
            ScoutReportState report = C.ScoutReport(s.Id);
            return report != null ? Campaign.ScoutRange(report.DefendersLow, report.DefendersHigh) : "?";
        }

        internal string ReportNote(Settlement s)
        {
            ScoutReportState report = C.ScoutReport(s.Id);
            if (report == null) return "Unknown while " + s.Name + " is hostile. Hire a scout in a town's tavern to find out.";
            // What the scout actually told you.  A green one's walls may be wrong.
            return "As " + report.ScoutName + " (" + Stars(report.Rating) + ") saw it " + Ago(C.State.Clock.Minute - report.ObservedMinute) + ".";
        }

        internal static string Ago(long minutes)
        {
            // Integer division floors the hours, and a negative age is clamped to zero. E.g. 150
            // minutes gives "2 hours ago", 1500 minutes is 25 hours and gives "1 day ago", and
            // 2880 gives "2 days ago".
            long hours = Math.Max(0, minutes / 60);
            if (hours < 1) return "just now";
            if (hours < 24) return hours + (hours == 1 ? " hour ago" : " hours ago");
            return (hours / 24) + (hours / 24 == 1 ? " day ago" : " days ago");
        }

        internal static string Within(long minutes)
        {
            // Rounds up to whole hours, with one hour at the least, and rounds a day or more to
            // the nearest day. E.g. 0 gives "1 hour", 61 gives "2 hours", 35 hours gives
            // (35+12)/24 = "1 day" and 36 hours gives "2 days".
            long hours = Math.Max(1, (minutes + 59) / 60);
            if (hours >= 24) return ((hours + 12) / 24) + ((hours + 12) / 24 == 1 ? " day" : " days");
            return hours + (hours == 1 ? " hour" : " hours");
        }

        // ---- the panel ----

        internal void Draw(float w, float h)
        {
            Ui.Dim(w, h);
            Rect p = Ui.Center(w, h, 1520f, 800f);
            Ui.Document(p, PaperKind.Missive);

            // Hiring needs the player party to be inside a settlement, and that settlement must be
            // a town; a castle or village leaves town null, and the panel then only lists reports.
            Settlement town = C.State.PlayerParty != null && C.State.PlayerParty.State == PartyState.InSettlement
                ? C.State.Settlements.Get(C.State.PlayerParty.CurrentSettlementId) : null;
            if (town == null || town.Type != SettlementType.Town) town = null;

            Ui.PanelHeading(p, "Tavern", "Scouts", town != null
                ? "Hire a scout in " + town.Name + " to look over a foreign town or castle."
                : "Scouts are hired in a town's tavern. Their reports are kept here.");

            Ui.IconValue(new Rect(p.xMax - 254f, p.y + 44f, 230f, 28f), UiIcon.Gold,
                C.State.PlayerClan.Gold.ToString("N0"), "Your clan treasury.");
            Ui.Icon(new Rect(p.xMax - 46f, p.y + 84f, 22f, 22f), UiIcon.Help, Ui.Muted,
                "A scout rides to the town or castle you choose, watches it for a few hours and rides back with what they saw: its food, its defenders and what troops they are, and its walls.\n"
                + "The more stars, the closer their figures are to the truth and the more kinds of troop they tell apart. A one-star scout can be well off the mark.\n"
                + "Each tavern has new faces every week. A report is what the scout saw that day; things change.");

            // The columns sit at fixed x offsets inside the 1520-wide paper, and the body height
            // leaves 96 pixels at the bottom for the footer and the Close button.
            float top = p.y + 128f;
            float bodyH = p.height - (top - p.y) - 96f;
            DrawTavern(new Rect(p.x + 24f, top, 330f, bodyH), town);
            DrawTargets(new Rect(p.x + 370f, top, 400f, bodyH), town);
            DrawReports(new Rect(p.x + 786f, top, 300f, bodyH));
            // Gets null when nothing is selected or the selected id has no report, and DrawReport
            // then shows its prompt.
            DrawReport(new Rect(p.x + 1102f, top, 394f, bodyH), C.ScoutReport(_report));

            Ui.PanelFooter(p);
            if (Ui.IconButton(new Rect(p.x + 24f, p.yMax - 64f, 190f, 44f), UiIcon.Back, "Close", "Back. [Escape]")) Close();
            Ui.PanelFeedback(new Rect(p.x + 232f, p.yMax - 52f, p.width - 256f, 26f));
        }

        private void DrawTavern(Rect r, Settlement town)
        {
            Ui.SectionLabel(new Rect(r.x, r.y, r.width, 18f), town != null ? "In the tavern" : "No tavern here");

            if (town == null)
            {
                GUI.Label(new Rect(r.x, r.y + 30f, r.width, 60f), "Visit a town to hire a scout. Each tavern has a few, from one star to five.", _small);
                return;
            }

            // Offers come from the core on each pass; a hired scout drops out of this list, which
            // is what empties the tavern.
            List<ScoutOffer> offers = C.ScoutOffers(town);
            if (offers.Count == 0)
                GUI.Label(new Rect(r.x, r.y + 30f, r.width, 60f), "Every scout here has been hired this week. New faces come in next week.", _small);

            // The selected offer does not survive a town or a week.
            if (_offer >= 0 && offers.All(o => o.Index != _offer)) _offer = -1;

            // Cards are stacked 92 pixels apart without a scroll view, so this column relies on
            // the tavern holding only a few offers.
            for (int i = 0; i < offers.Count; i++)
            {
                ScoutOffer o = offers[i];
                Rect c = new Rect(r.x, r.y + 28f + i * 92, r.width, 82f);
                Ui.Surface(c, false);
                if (_offer == o.Index) Ui.Outline(c, Ui.Brass);
                // An invisible button over the whole card; clicking the selected card again clears
                // the selection.
                if (Ui.UiButton(c, GUIContent.none, GUIStyle.none)) _offer = _offer == o.Index ? -1 : o.Index;

                Ui.Icon(new Rect(c.x + 12f, c.y + 12f, 28f, 28f), UiIcon.Scout, Ui.Brass);
                GUI.Label(new Rect(c.x + 52f, c.y + 8f, c.width - 64f, 28f), o.Name, _heading);
                DrawStars(new Rect(c.x + 52f, c.y + 46f, 110f, 20f), o.Rating);
                Ui.IconValue(new Rect(c.xMax - 120f, c.y + 44f, 110f, 26f), UiIcon.Gold, o.Price.ToString("N0"), "Their fee, paid when they set out.");
                // The hint stops 124 pixels short of the right edge, so the price keeps its own
                // tooltip.
                Ui.Hint(new Rect(c.x, c.y, c.width - 124f, c.height),
                    o.Name + " · " + o.Rating + (o.Rating == 1 ? " star" : " stars") + "\n" + Skill(o.Rating) + "\nSelect, then choose where to send them.");
            }
        }

        internal static string Stars(int rating) { return rating + (rating == 1 ? " star" : " stars"); }

        internal void DrawStars(Rect r, int rating)
        {
            // Each star takes the smaller of the height and a fifth of the width, so all five fit.
            // A 110×20 rect gives min(20, 22) = 20 and a 70×14 rect gives 14.
            float s = Math.Min(r.height, r.width / 5f);
            // The first `rating` stars are drawn in brass and the rest in muted colour at 45%
            // alpha; a rating above 5 fills all five.
            for (int i = 0; i < 5; i++)
                Ui.Icon(new Rect(r.x + i * s, r.y, s, s), UiIcon.Star, i < rating ? Ui.Brass : new Color(Ui.Muted.r, Ui.Muted.g, Ui.Muted.b, 0.45f));
        }

        internal static string Skill(int rating)
        {
            // The default branch covers 5 and also any value outside 1 to 4, so a zero or negative
            // rating reads as the best description.
            switch (rating)
            {
                case 1: return "A tavern loafer with sharp eyes, sometimes. Rough guesses that can miss.";
                case 2: return "Has done this before. Rough guesses, and the walls can fool them.";
                case 3: return "A steady hand. Fair figures and the main troops.";
                case 4: return "A seasoned scout. Close figures and most of the garrison by name.";
                default: return "One of the best. Figures you can almost count on, and every kind of troop.";
            }
        }

        private void DrawTargets(Rect r, Settlement town)
        {
            Ui.SectionLabel(new Rect(r.x, r.y, r.width, 18f), "Where to");

            // Copied into a list so rows can be indexed and counted for the scroll height.
            List<Settlement> targets = C.ScoutTargets().ToList();
            if (_target.Length > 0 && targets.All(t => t.Id != _target)) _target = "";

            Rect list = new Rect(r.x, r.y + 28f, r.width, r.height - 28f - 104f);
            float rowW = list.width - 20f;
            // The content is at least as tall as the view and 54 pixels per row, so a short list
            // doesn't scroll.
            _targetScroll = GUI.BeginScrollView(list, _targetScroll, new Rect(0, 0, rowW, Math.Max(list.height, targets.Count * 54)));
            for (int i = 0; i < targets.Count; i++)
            {
                Settlement s = targets[i];
                Rect c = new Rect(0, i * 54, rowW, 48f);
                Ui.Surface(c, false);
                if (_target == s.Id) Ui.Outline(c, Ui.Brass);
                if (Ui.UiButton(c, GUIContent.none, GUIStyle.none)) _target = _target == s.Id ? "" : s.Id;

                Clan owner = C.State.Clans.Get(s.OwnerClanId);
                // Uses the same hostility test as Concealed; hostile places get a red icon.
                bool hostile = owner != null && C.State.AreHostile(C.State.PlayerClan, owner);
                Ui.Icon(new Rect(c.x + 10f, c.y + 12f, 24f, 24f),
                    s.Type == SettlementType.Castle ? UiIcon.Castle : UiIcon.City,
                    hostile ? new Color(0.85f, 0.30f, 0.20f) : Ui.Muted);
                GUI.Label(new Rect(c.x + 44f, c.y + 2f, rowW - 150f, 24f), s.Name, _heading);

                Kingdom k = owner == null ? null : C.State.Kingdoms.Get(owner.KingdomId);
                ScoutReportState report = C.ScoutReport(s.Id);
                // A scout still on the way takes priority in the subtitle over an older report of
                // the same place.
                bool sent = C.ScoutMissions.Any(m => m.TargetId == s.Id);
                GUI.Label(new Rect(c.x + 44f, c.y + 26f, rowW - 150f, 20f),
                    (k?.Name ?? owner?.Name ?? "Independent")
                    + (hostile ? " · at war" : "")
                    + (sent ? " · scout on the way" : report != null ? " · scouted " + Ago(C.State.Clock.Minute - report.ObservedMinute) : ""),
                    _small);

                // Straight-line distance from the party to the settlement, rounded to a whole
                // number for display.
                double dist = Vec2.Distance(C.State.PlayerParty.Position, s.Position);
                GUI.Label(new Rect(c.xMax - 100f, c.y + 12f, 92f, 24f), dist.ToString("0") + " km", _small);
            }
            GUI.EndScrollView();

            // The action below the list, so neither the list nor the selection can run over the other.
            float yAction = r.yMax - 96f;
            Ui.Divider(r.x, yAction - 6f, r.width);

            // The chosen scout is looked up again from the current town's offers by Index; it is
            // null outside a town or once that offer has gone.
            ScoutOffer pick = town == null ? null : C.ScoutOffers(town).FirstOrDefault(o => o.Index == _offer);
            Settlement target = C.State.Settlements.Get(_target);

            string summary = (pick != null ? pick.Name + " (" + Stars(pick.Rating) + ")" : "Choose a scout") + " → " + (target?.Name ?? "choose a town or castle");
            GUI.Label(new Rect(r.x, yAction, r.width, 26f), summary, _small);

            // The first reason the hire can't go ahead, checked in order, with the core's
            // ScoutHireReason as the last check; an empty string means the hire is allowed.
            string why = town == null
                ? "Scouts are hired in a town's tavern."
                : pick == null ? "Choose a scout." : target == null ? "Choose where to send them."
                : C.ScoutHireReason(pick.Index, target.Id);
            // The estimate is the trip there and back plus 360 minutes at the target. E.g. a
            // 300-minute trip gives 960 minutes, which Within shows as "16 hours".
            long back = pick != null && target != null
                ? C.ScoutTravelMinutes(town, target) * 2 + 360
                : 0;
            // pick and target are used here only when why is empty, which happens only in the last
            // branch, where both are known to be non-null.
            string help = why.Length > 0
                ? why
                : "Pay " + pick.Name + " " + pick.Price.ToString("N0") + " denars to scout " + target.Name
                  + ". Word comes back in about " + Within(back) + ".";
            // The button is enabled only when why is empty; otherwise it shows the plain "Send"
            // label with the blocking reason as its hint.
            if (Ui.IconButton(new Rect(r.x, yAction + 32f, r.width, 44f), UiIcon.Scout,
                    why.Length == 0 ? "Send · " + pick.Price.ToString("N0") + " · back in " + Within(back) : "Send", help, why.Length == 0, true))
            {
                CommandResult res = C.HireScout(pick.Index, target.Id);
                Ui.CommandFeedback(res);
                // Clears both selections only after a successful hire; on failure they stay so the
                // player can change one and try again.
                if (res.Ok) { _offer = -1; _target = ""; }
            }
        }

        private void DrawReports(Rect r)
        {
            // Missions are sorted by soonest return, and only the first four are listed.
            List<ScoutMissionState> out_ = C.ScoutMissions.OrderBy(m => m.ReturnMinute).ToList();
            List<ScoutReportState> reports = C.State.Scouting.Reports.Values.OrderByDescending(x => x.ObservedMinute).ToList();
            // With nothing selected, the most recently observed report is chosen, so the
            // right-hand column is filled whenever any report exists.
            if (_report.Length == 0 && reports.Count > 0) _report = reports[0].SettlementId;

            Ui.SectionLabel(new Rect(r.x, r.y, r.width, 18f), "Scouts out · " + out_.Count);
            float y = r.y + 26f;
            foreach (ScoutMissionState m in out_.Take(4))
            {
                Settlement t = C.State.Settlements.Get(m.TargetId);
                Ui.IconValue(new Rect(r.x, y, r.width, 24f), UiIcon.Scout,
                    m.ScoutName + " · " + (t?.Name ?? "?"),
                    m.ScoutName + " (" + Stars(m.Rating) + ") is scouting " + (t?.Name ?? "a settlement") + ". Back in about " + Within(m.ReturnMinute - C.State.Clock.Minute) + ".",
                    Ui.Muted);
                y += 28f;
            }
            // Shows "Nobody out." for an empty list, or a count of the missions hidden past the
            // first four.
            if (out_.Count == 0) { GUI.Label(new Rect(r.x, y, r.width, 24f), "Nobody out.", _small); y += 28f; }
            else if (out_.Count > 4) { GUI.Label(new Rect(r.x, y, r.width, 24f), "and " + (out_.Count - 4) + " more", _small); y += 28f; }

            y += 8f;
            Ui.SectionLabel(new Rect(r.x, y, r.width, 18f), "Reports · " + reports.Count);
            y += 26f;
            Rect list = new Rect(r.x, y, r.width, r.yMax - y);
            float rowW = list.width - 20f;
            // The report list takes whatever height is left below the missions and scrolls at 54
            // pixels per row.
            _reportScroll = GUI.BeginScrollView(list, _reportScroll, new Rect(0, 0, rowW, Math.Max(list.height, reports.Count * 54)));
            if (reports.Count == 0) GUI.Label(new Rect(0, 0, rowW, 60f), "No reports yet.", _small);
            for (int i = 0; i < reports.Count; i++)
            {
                ScoutReportState rep = reports[i];
                Rect c = new Rect(0, i * 54, rowW, 48f);
                Ui.Surface(c, false);
                if (_report == rep.SettlementId) Ui.Outline(c, Ui.Brass);
                if (Ui.UiButton(c, GUIContent.none, GUIStyle.none)) _report = rep.SettlementId;
                // Falls back to the raw settlement id when the settlement can't be found.
                GUI.Label(new Rect(c.x + 10f, c.y + 2f, rowW - 20f, 24f), C.State.Settlements.Get(rep.SettlementId)?.Name ?? rep.SettlementId, _heading);
                DrawStars(new Rect(c.x + 10f, c.y + 29f, 70f, 14f), rep.Rating);
                GUI.Label(new Rect(c.x + 88f, c.y + 26f, rowW - 98f, 20f), Ago(C.State.Clock.Minute - rep.ObservedMinute), _small);
            }
            GUI.EndScrollView();
        }

        internal void DrawReport(Rect r, ScoutReportState report)
        {
            Ui.Surface(r, false);
            float x = r.x + 14f, w = r.width - 28f, y = r.y + 12f;

            if (report == null)
            {
                Ui.SectionLabel(new Rect(x, y, w, 18f), "Report");
                GUI.Label(new Rect(x, y + 28f, w, 60f), "Pick a report to read it.", _small);
                return;
            }

            Settlement s = C.State.Settlements.Get(report.SettlementId);
            // Anything that isn't a castle, including a settlement that can't be found, is
            // labelled a town.
            Ui.SectionLabel(new Rect(x, y, w, 18f), "Report · " + (s != null && s.Type == SettlementType.Castle ? "castle" : "town"));
            y += 24f;
            GUI.Label(new Rect(x, y, w, 30f), s?.Name ?? report.SettlementId, _heading);
            y += 32f;
            DrawStars(new Rect(x, y + 3f, 80f, 16f), report.Rating);
            GUI.Label(new Rect(x + 88, y, w - 88, 22f), report.ScoutName + " · seen " + Ago(C.State.Clock.Minute - report.ObservedMinute), _small);
            Ui.Hint(new Rect(x, y, w, 22f), Skill(report.Rating));
            y += 32f;

            // The two stat cards share the width evenly with an 8-pixel gap between them.
            float cardW = (w - 8f) / 2f;
            Ui.IconStatCard(new Rect(x, y, cardW, 76f), UiIcon.Shield, Campaign.ScoutRange(report.DefendersLow, report.DefendersHigh),
                "Defenders", "Garrison, militia and parties inside, as the scout counted them.");
            Ui.IconStatCard(new Rect(x + cardW + 8f, y, cardW, 76f), UiIcon.Food, Campaign.ScoutRange(report.FoodLow, report.FoodHigh),
                "Food stores", "What the defenders would live on in a siege.");
            y += 86f;
            // Ratings of 2 or below add a warning about the walls, matching the Skill text for
            // those ratings.
            Ui.IconValue(new Rect(x, y, w, 26f), UiIcon.Castle, "Walls level " + report.WallLevel,
                "Wall level " + report.WallLevel + " of 3." + (report.Rating <= 2 ? "\nA scout this green can misjudge the walls." : ""));
            y += 36f;

            // What troops it is, not just how many: the whole point of a better scout is that they tell
            // you the kind, so you can plan against hoplites and contarii instead of "some infantry".
            Ui.SectionLabel(new Rect(x, y, w, 18f), "Troops seen");
            y += 24f;
            foreach (ScoutedUnitState u in report.Units)
            {
                // This column has no scroll view; units that would fall in the last 30 pixels are
                // left out.
                if (y > r.yMax - 30f) break;
                UnitDef unit = C.UnitDef(u.UnitId);
                Ui.IconValue(new Rect(x, y, w - 90f, 24f), Ui.UnitIcon(u.UnitId), unit?.Name ?? u.UnitId, unit?.Name ?? u.UnitId);
                GUI.Label(new Rect(x + w - 86f, y, 86f, 24f), Campaign.ScoutRange(u.Low, u.High), _small);
                y += 28f;
            }
            // "Others" appears only when the band's upper bound is above zero and there is still
            // room. The closing line shows only when the report lists no named units and no
            // others.
            if (report.OthersHigh > 0 && y <= r.yMax - 30f)
            {
                Ui.IconValue(new Rect(x, y, w - 90f, 24f), UiIcon.Party, "Others", "Troops the scout couldn't tell apart.", Ui.Muted);
                GUI.Label(new Rect(x + w - 86f, y, 86f, 24f), Campaign.ScoutRange(report.OthersLow, report.OthersHigh), _small);
            }
            if (report.Units.Count == 0 && report.OthersHigh == 0)
                GUI.Label(new Rect(x, y, w, 24f), "No troops to be seen.", _small);
        }
    }
}
