/*
 * Draws the anvil mini-game on each GUI pass from the work state held by the host CampaignUi,
 * which it reads through A. Draw first lays out the panel. It then paints the header with its
 * three step medals, the ticket with the order details and a scorecard, and the stage, which
 * switches on the phase to draw heat, hammer, quench or result. Last comes the footer, whose
 * button result is handed back to the caller. HeatShare, HammerShare, QuenchShare and Forecast
 * turn the work state into 0..1 shares, so the steps, ticket and quality track all show the same
 * numbers. The Text, Tint and Display helpers draw only on Repaint events and restore any GUIStyle
 * or GUI.color they change. The art textures are built on first use and cached in static fields.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Content;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The craft game, laid out like the rest of the forge: the work order on the left,
    /// the work beside it, and where the quality is heading under it, so a player sees
    /// at a glance what a blow costs them and what the weapon is becoming.
    /// </summary>
    internal sealed class AnvilView
    {
        /// <summary>
        /// The host supplies the styles, skin, drawing helpers and the work state. The view itself
        /// keeps only layout rects and cached textures.
        /// </summary>
        private readonly CampaignUi Ui;

        /// <summary>
        /// These rects are recomputed by Layout at the start of every Draw, so they describe only
        /// the most recent panel rect.
        /// </summary>
        internal Rect Panel;
        internal Rect Header;
        internal Rect Ticket;
        internal Rect Stage;
        internal Rect Footer;

        /// <summary>
        /// Static caches filled on first use through the Art* properties. They are shared by every
        /// instance and live for the process, because ArtTexture marks them HideAndDontSave.
        /// </summary>
        private static Texture2D _artAnvil;
        private static Texture2D _artHammer;
        private static Texture2D _artBar;
        private static Texture2D _artForge;
        private static Texture2D _artTrough;
        private static Texture2D _artSteam;
        private static Texture2D _artFlame;

        internal AnvilView(CampaignUi host) => Ui = host;

        /// <summary>
        /// Read fresh from the host on every use, so the view always draws whatever work the host
        /// currently holds.
        /// </summary>
        private CampaignUi.AnvilWork A => Ui._anvil;

        /// <summary>The colour each of the six grades wears, poorest first.</summary>
        internal static Color QualityColour(int quality)
        {
            // Callers pass a grade's ordinal, and QualityTrack loops 0 to 5. Ordinal 5 and any
            // value outside 0 to 4 fall through to the gold default.
            switch (quality)
            {
                case 0: return new Color(0.64f, 0.42f, 0.34f);
                case 1: return new Color(0.72f, 0.60f, 0.45f);
                case 2: return new Color(0.80f, 0.77f, 0.70f);
                case 3: return new Color(0.52f, 0.78f, 0.47f);
                case 4: return new Color(0.48f, 0.66f, 0.97f);
                default: return new Color(1f, 0.79f, 0.3f);
            }
        }

        // ------------------------------------------------------------------ layout

        internal void Layout(Rect r)
        {
            Panel = r;
            // The header is inset 26 px each side and is 62 px tall. The ticket and stage share
            // the band between r.y + 94 and r.yMax - 72.
            Header = new Rect(r.x + 26, r.y + 18, r.width - 52, 62);

            float top = r.y + 94;
            float bottom = r.yMax - 72;
            const float gap = 22;

            // The ticket has a fixed width of 286, and the stage takes what is left after a 22 px
            // gap and a 26 px right margin. For a panel at x 0 that is 1200 wide, the ticket runs
            // from 26 to 312 and the stage starts at 334 with a width of 840.
            Ticket = new Rect(r.x + 26, top, 286, bottom - top);
            Stage = new Rect(Ticket.xMax + gap, top, r.xMax - 26 - Ticket.xMax - gap, bottom - top);
            Footer = new Rect(r.x + 26, r.yMax - 58, r.width - 52, 40);
        }

        /// <summary>
        /// The drawing order matters. Layout must run first because every draw method reads the
        /// rects it sets, and Board goes down before anything is painted over it. The return value
        /// is whatever the footer's IconButton returns.
        /// </summary>
        internal bool Draw(Rect r)
        {
            Layout(r);
            Ui.Board(r);
            DrawHeader();
            DrawTicket();
            Ui.OnWood();
            DrawStage();
            return DrawFooter();
        }

        // ------------------------------------------------------------------- shares

        /// <summary>
        /// How much of the heat was at working heat: the time in band over the time
        /// asked. This is the share the result is built from, so the ticket shows the
        /// same number the reckoning will use.
        /// </summary>
        internal static double HeatShare(CampaignUi.AnvilWork a) =>
            Mathf.Clamp01(a.InBand / (float)a.Setup.HeatSeconds);

        /// <summary>
        /// Each blow's offset is scored by Smithing.HitAccuracy against the hit window and the
        /// perfect core, and the blows are averaged.
        /// </summary>
        internal static double HammerShare(CampaignUi.AnvilWork a)
        {
            // With no blows yet this returns 0, because Enumerable.Average throws on an empty
            // sequence.
            if (a.Offsets.Count == 0)
            {
                return 0d;
            }

            return a.Offsets.Average(o => Smithing.HitAccuracy(o, a.Setup.Window, a.Setup.Perfect));
        }

        /// <summary>
        /// The perfect core for the quench is taken as 40% of its window. A window of 0.2, for
        /// instance, has a perfect core of 0.08.
        /// </summary>
        internal static double QuenchShare(CampaignUi.AnvilWork a) =>
            Smithing.HitAccuracy(a.QuenchOffset, a.Setup.QuenchWindow, a.Setup.QuenchWindow * 0.4);

        /// <summary>The result for the work as it stands; the banked score once finished.</summary>
        internal static double Forecast(CampaignUi.AnvilWork a)
        {
            // Once the work is done the banked score is shown as it is. Before that, the forecast
            // mixes what has been measured so far with assumed values for the stages still to
            // come.
            var s = a.Setup;
            if (a.Phase == CampaignUi.AnvilPhase.Done)
            {
                return a.Score;
            }

            // During the heat phase the share is the time in band over the time elapsed, but only
            // after half a second; before that, 0.7 is assumed. Once the heat phase is over, it is
            // the time in band over the full time asked, and the Math.Min below caps it at 1.
            double heat = a.Phase == CampaignUi.AnvilPhase.Heat
                ? a.Started && a.PhaseClock > 0.5f ? a.InBand / a.PhaseClock : 0.7
                : a.InBand / s.HeatSeconds;

            // Before the first blow the hammer share is assumed to be 0.7, and the quench share is
            // taken to equal the hammer share.
            double hammer = a.Offsets.Count == 0 ? 0.7 : HammerShare(a);
            double quench = hammer;

            // The weights are 20/65/15, plus the bonus, clamped to 0..1. At the start of the heat
            // phase that is 0.7 + bonus. With heat at 0.9, hammer at 0.8 and a bonus of 0.05, it
            // is 0.18 + 0.52 + 0.12 + 0.05 = 0.87.
            return Math.Max(0d, Math.Min(1d, 0.20d * Math.Min(1d, heat) + 0.65d * hammer + 0.15d * quench + s.Bonus));
        }

        // ------------------------------------------------------------------ header

        private void DrawHeader()
        {
            var a = A;
            var r = Header;
            Ui.Icon(new Rect(r.x, r.y + 4, 34, 34), UiIcon.Anvil, Ui.Brass);

            Ui.Title(new Rect(r.x + 46, r.y - 2, 330, 42), "At the anvil");
            // The subtitle's width stops 520 px short of the header's right edge, leaving room for
            // the 470 px step strip drawn at the right.
            Text(new Rect(r.x + 47, r.y + 40, r.width - 520, 20),
                a.Title + "  ·  " + a.ClassName + (a.OrderId.Length > 0 ? "  ·  a commission" : ""),
                Ui._small, Ash, TextAnchor.MiddleLeft);

            DrawSteps(new Rect(r.xMax - 470, r.y + 6, 470, 50));
        }

        /// <summary>
        /// The three stages as numbered medals joined by a line: the current one
        /// glows, and a finished one shows a check and how well it went.
        /// </summary>
        private void DrawSteps(Rect r)
        {
            var a = A;
            var s = a.Setup;
            // All three shares are computed up front. Only the shares of finished steps are
            // displayed; the rest show what the step asks for.
            string[] names = { "Heat", "Hammer", "Quench" };
            string[] asks = { s.HeatSeconds.ToString("0") + " seconds", s.Strikes + " blows", "one plunge" };
            double[] shares = { HeatShare(a), HammerShare(a), QuenchShare(a) };
            // The phase's numeric value is used as the step index. A step counts as done when the
            // phase value is past it, so once the phase moves beyond the quench, all three read as
            // done.
            int current = (int)a.Phase;

            for (int i = 0; i < 3; i++)
            {
                // Steps sit 170 px apart. The 30 px connector starts 132 px in, bridging toward
                // the next medal, and only the first two steps get one.
                float left = r.x + i * 170;
                var m = new Rect(left, r.y + 4, 34, 34);
                bool done = current > i;
                bool active = current == i;

                if (i < 2)
                {
                    // The connector turns brass once the step on its left is finished.
                    Ui.Fill(new Rect(left + 132, m.center.y - 1, 30, 2), done ? Ui.Brass : new Color(Iron.r, Iron.g, Iron.b, 0.9f));
                }

                Medal(m, i + 1, done, active);

                Text(new Rect(left + 42, r.y + 1, 80, 22), names[i], Ui._label,
                    active ? Bone : done ? Ui.Brass : Ash, TextAnchor.MiddleLeft,
                    weight: active ? FontStyle.Bold : FontStyle.Normal);
                // A finished step shows its share as a percentage; any other step shows what it
                // asks for, such as "8 seconds" or "12 blows".
                Text(new Rect(left + 42, r.y + 21, 90, 18),
                    done ? Percent(shares[i]) : asks[i], Ui._small,
                    done ? Ui.Brass : Ash, TextAnchor.MiddleLeft);
            }
        }

        private void Medal(Rect m, int number, bool done, bool current)
        {
            // Unscaled time keeps the glow pulsing even when the game's time scale is zero.
            float now = Time.unscaledTime;

            if (current)
            {
                // The glow's alpha swings between 0.24 and 0.52 at 4 rad/s.
                Tint(Grow(m, 16), AnvilGfx.Glow, new Color(1f, 0.45f, 0.12f, 0.38f + 0.14f * Mathf.Sin(now * 4f)));
            }

            // The medal is built in layers: a dark rim 1 px larger, then the fill, gloss and
            // outline. A radius of half the height makes a circle for a square rect.
            AnvilGfx.Shape(Grow(m, 1), AnvilGfx.Pill, new Color(0f, 0f, 0f, 0.6f), m.height / 2f + 1);
            AnvilGfx.Shape(m, AnvilGfx.Pill, done ? Gold : current ? new Color(0.98f, 0.52f, 0.16f) : new Color(0.11f, 0.08f, 0.06f), m.height / 2f);
            AnvilGfx.Shape(m, AnvilGfx.Gloss, Color.white, m.height / 2f);
            AnvilGfx.Shape(m, AnvilGfx.PillLine, done || current ? new Color(1f, 0.92f, 0.7f, 0.7f) : new Color(0.42f, 0.32f, 0.22f), m.height / 2f);

            if (done)
            {
                // Finished steps replace their number with a check.
                Ui.Icon(Grow(m, -8), UiIcon.Check, Soot);
            }
            else
            {
                Text(m, number.ToString(), Ui._label, current ? Soot : Ash, TextAnchor.MiddleCenter, 16, FontStyle.Bold);
            }
        }

        // ------------------------------------------------------------------ ticket

        private void DrawTicket()
        {
            var a = A;
            var s = a.Setup;
            var r = Ticket;

            // Everything below is laid out with a running y cursor, so each block is placed
            // directly under the one before it.
            Ui.Document(r, PaperKind.Note);

            float x = r.x + 20;
            float w = r.width - 40;
            float y = r.y + 28;

            Ui.SectionLabel(new Rect(x, y, w, 20), a.OrderId.Length > 0 ? "Commission" : "Work order");
            y += 26;

            Text(new Rect(x, y, w, 26), a.Title, Ui._heading, Ui.Paper);
            y += 26;
            Text(new Rect(x, y, w, 20), a.ClassName, Ui._small, Ui.Muted);
            y += 28;

            // The weapon on the anvil, rendered from its own design.
            Ui.DrawSmithWeaponModel(new Rect(x - 6, y, w + 12, 150));
            // The model takes a fixed 150 px height plus a 12 px gap.
            y += 150 + 12;

            TicketRow(x, ref y, w, "Smith", a.SmithName, Ui.Paper);
            // The margin's sign chooses the wording and the colour. A skill of 120 with a margin
            // of -15 reads "120  (15 under the design)" in vermilion.
            TicketRow(x, ref y, w, "Smithing", a.SmithSkill
                + (s.Margin >= 0 ? "  (" + s.Margin + " over the design)" : "  (" + (-s.Margin) + " under the design)"),
                s.Margin >= 0 ? UiSkin.Verdigris : UiSkin.Vermilion);

            // The rect is captured before TicketRow advances y, so the hint covers the row just
            // drawn.
            var ceilingRow = new Rect(x, y, w, 22);
            // The grade colour is darkened to 62% so it reads on the paper.
            TicketRow(x, ref y, w, "Best possible", s.Ceiling.ToString(), Darken(QualityColour((int)s.Ceiling), 0.62f));
            Ui.Hint(ceilingRow, "The best this smith can make of this design: capped by Smithing against the design's difficulty, and by the parts' tiers (masterwork needs an average of tier 3.5, legendary 4.5). More skill also widens the windows and slows the work.");
            y += 8;

            Ui.Divider(x, y, w);
            y += 14;

            // The scorecard: one row per stage, the weight it carries, how well it
            // went, and a bar the eye reads down the column.
            Ui.SectionLabel(new Rect(x, y, w, 20), "Scorecard");
            y += 28;

            // A share of -1 tells ScoreRow there is no value yet. The heat share appears once the
            // bellows have started, or once the heat phase is over.
            ScoreRow(x, ref y, w, "Heat", "20%",
                a.Phase > CampaignUi.AnvilPhase.Heat || a.Started ? HeatShare(a) : -1d,
                a.Phase == CampaignUi.AnvilPhase.Heat,
                a.Phase > CampaignUi.AnvilPhase.Heat ? "of the time at working heat" : "");

            // The hammer share appears from the first blow on. The detail lists the hit counts
            // and, when it reached at least 2, the best run.
            ScoreRow(x, ref y, w, "Hammer", "65%",
                a.Offsets.Count > 0 ? HammerShare(a) : -1d,
                a.Phase == CampaignUi.AnvilPhase.Hammer,
                a.Offsets.Count > 0 ? a.Perfects + " perfect, " + a.Goods + " good, " + a.Misses + " missed" +
                (a.BestStreak >= 2 ? "; run of " + a.BestStreak : "") : "");

            // The quench share is shown only after the work is done and has a result.
            ScoreRow(x, ref y, w, "Quench", "15%",
                a.Phase == CampaignUi.AnvilPhase.Done && a.Result != null ? QuenchShare(a) : -1d,
                a.Phase == CampaignUi.AnvilPhase.Quench, "");

            if (s.Bonus > 0)
            {
                // A bonus of 0.05 reads "+5%". The line sits at the current y without advancing
                // it, since it is the last block before the fixed footnote.
                Text(new Rect(x, y, w, 20), "Experienced Smith  +" + (s.Bonus * 100).ToString("0") + "%",
                    Ui._small, UiSkin.Verdigris);
            }

            // The footnote is pinned 44 px above the ticket's bottom rather than following the y
            // cursor.
            Text(new Rect(x, r.yMax - 44, w, 20), "Nothing is spent until the quench.", Ui._italic, Ui.Muted);
        }

        /// <summary>
        /// Draws a 96 px label column and a value column, and advances the caller's y by 24 through
        /// ref so rows stack.
        /// </summary>
        private void TicketRow(float x, ref float y, float w, string label, string value, Color ink)
        {
            Text(new Rect(x, y, 96, 22), label, Ui._small, Ui.Muted);
            Text(new Rect(x + 96, y, w - 96, 22), value, Ui._label, ink, TextAnchor.MiddleLeft, 14);
            y += 24;
        }

        /// <summary>
        /// A negative share means there is no value yet. It shows an ellipsis for the current stage
        /// and a dash for any other.
        /// </summary>
        private void ScoreRow(float x, ref float y, float w, string name, string weight, double share, bool current, string detail)
        {
            Text(new Rect(x, y, 120, 20), name, Ui._label, current ? UiSkin.Vermilion : Ui.Paper,
                TextAnchor.MiddleLeft, 15, current ? FontStyle.Bold : FontStyle.Normal);
            Text(new Rect(x + 70, y + 1, 60, 20), weight, Ui._small, Ui.Muted, TextAnchor.MiddleLeft);
            Text(new Rect(x + w - 60, y, 60, 20), share < 0 ? (current ? "…" : "—") : Percent(share),
                Ui._label, share < 0 ? Ui.Muted : Ui.Paper, TextAnchor.MiddleRight, 15, FontStyle.Bold);

            var bar = new Rect(x, y + 24, w, 6);
            AnvilGfx.Shape(bar, AnvilGfx.Pill, new Color(0.30f, 0.22f, 0.12f, 0.18f), 3);
            // The fill has a minimum width of 6 px so a small share still shows. Its colour is
            // verdigris from 0.85, umber from 0.5 and vermilion below that, so 0.6 shows umber.
            if (share > 0)
            {
                AnvilGfx.Shape(new Rect(bar.x, bar.y, Mathf.Max(6, bar.width * (float)share), bar.height),
                    AnvilGfx.Pill, share >= 0.85 ? UiSkin.Verdigris : share >= 0.5 ? UiSkin.Umber : UiSkin.Vermilion,
                    3);
            }
            // A row takes 34 px, plus 18 when a detail line is present, plus a 6 px gap.
            y += 34;

            if (detail.Length > 0)
            {
                Text(new Rect(x, y - 2, w, 18), detail, Ui._small, Ui.Muted, TextAnchor.MiddleLeft, 12);
                y += 18;
            }

            y += 6;
        }

        // ------------------------------------------------------------------- stage

        private void DrawStage()
        {
            var a = A;
            var r = Stage;

            // The fire's colour follows the metal, so the blacksmith is lit by what
            // is being worked.
            float warmth = a.Phase == CampaignUi.AnvilPhase.Heat ? 0.35f + 0.65f * a.Heat
                         : a.Phase == CampaignUi.AnvilPhase.Done ? 0.35f : 0.6f;
            Backdrop(r, warmth);

            // Every phase draws inside a 30 px side inset and a 22 px top and bottom inset.
            var inner = new Rect(r.x + 30, r.y + 22, r.width - 60, r.height - 44);

            // Any phase other than heat, hammer or quench falls through to the result view.
            switch (a.Phase)
            {
                case CampaignUi.AnvilPhase.Heat: HeatStage(inner); break;
                case CampaignUi.AnvilPhase.Hammer: HammerStage(inner); break;
                case CampaignUi.AnvilPhase.Quench: QuenchStage(inner); break;
                default: ResultStage(inner); break;
            }

            // The stage sits on the bench as one of the house's bezelled plates. The
            // rim is widened outside the stage rather than drawn over its meter bars.
            UiSkin.Frame(Grow(r, 2), new Color(0f, 0f, 0f, 0.85f), 2);
            UiSkin.Frame(Grow(r, 3), new Color(1f, 0.85f, 0.6f, 0.1f));
            // The corner ornaments are skipped when the host has no skin.
            if (Ui._skin != null)
            {
                Ui._skin.IronCorners(r, 28);
            }
        }

        /// <summary>
        /// The back wall of the smithy: courses of stone with dark joints, warmed by
        /// the fire's glow and closed in by a vignette. Drawn flat so it composes with
        /// whatever the phase above it shows.
        /// </summary>
        private void Backdrop(Rect s, float warmth)
        {
            Ui.Fill(s, new Color(0.055f, 0.038f, 0.030f));

            // Stone courses are 32 px tall. The loop stops at the first course whose top reaches
            // the bottom, and that last course is trimmed to the space left.
            const float course = 32;
            for (int row = 0; ; row++)
            {
                float y = s.y + row * course;
                if (y >= s.yMax)
                {
                    break;
                }

                float h = Mathf.Min(course, s.yMax - y);
                Ui.Fill(new Rect(s.x, y, s.width, 2), new Color(0, 0, 0, 0.4f));
                Ui.Fill(new Rect(s.x, y + 2, s.width, 1), new Color(1f, 0.8f, 0.6f, 0.035f));
                // Vertical joints repeat every 72 px, starting 30 px in on even rows and 66 px in
                // on odd rows. The 36 px shift is half a stone, which staggers the joints like
                // brickwork.
                for (float jx = s.x + (row % 2 == 0 ? 30 : 66); jx < s.xMax - 2; jx += 72)
                {
                    Ui.Fill(new Rect(jx, y + 2, 2, h - 2), new Color(0, 0, 0, 0.32f));
                }
            }

            // The fire warms the back of the forge, and the heat rises into it.
            Tint(new Rect(s.x - s.width * 0.15f, s.y + s.height * 0.18f, s.width * 1.3f, s.height * 1.2f),
                AnvilGfx.Glow, new Color(1f, 0.36f, 0.09f, 0.10f + 0.24f * warmth));
            Tint(new Rect(s.x + s.width * 0.2f, s.y + s.height * 0.45f, s.width * 0.6f, s.height * 0.7f),
                AnvilGfx.Glow, new Color(1f, 0.55f, 0.2f, 0.06f + 0.14f * warmth));
            Tint(s, AnvilGfx.Vignette, new Color(0, 0, 0, 0.9f));

            // Eight 2 px strips fade from 0.3 alpha down to under 0.04, casting a soft shadow
            // under the stage's top edge.
            for (int i = 0; i < 8; i++)
            {
                Ui.Fill(new Rect(s.x, s.y + i * 2, s.width, 2), new Color(0, 0, 0, 0.3f * (1f - i / 8f)));
            }
        }

        private void StepTitle(Rect r, int step, string title, string help)
        {
            // A step of 0 leaves the "Step n of 3" caption blank. The failed result uses this.
            Text(new Rect(r.x, r.y, 300, 18), step > 0 ? "Step " + step + " of 3" : "", Ui._small, Gold,
                TextAnchor.MiddleLeft, 13, FontStyle.Italic);

            // The title and help text stop 120 px short of the right edge, leaving room for the
            // timer ring or blow counter drawn there.
            Display(new Rect(r.x, r.y + 16, r.width - 120, 42), title, 34, Bone, TextAnchor.MiddleLeft);
            Text(new Rect(r.x, r.y + 60, r.width - 120, 40), help, Ui._small, Ash, TextAnchor.UpperLeft, 14, wrap: true);
        }

        // -------------------------------------------------------------------- heat

        private void HeatStage(Rect r)
        {
            var a = A;
            var s = a.Setup;

            StepTitle(r, 1, "Heat the metal",
                a.Started
                    ? "Hold to pump the bellows and let go to cool. Keep the needle inside the working band until the time runs out."
                    : "Pump the bellows to bring the bar up to working heat, then keep it there.");

            // The gauge, and the time left beside it: the clock is the question
            // being asked, so it reads next to the needle rather than on a strip.
            float left = Mathf.Max(0f, (float)s.HeatSeconds - a.PhaseClock);
            TimerRing(new Rect(r.xMax - 76, r.y - 4, 76, 76),
                a.Started ? left / (float)s.HeatSeconds : 1f,
                a.Started ? left.ToString("0.0") : s.HeatSeconds.ToString("0"),
                "seconds", urgent: left < 1.5f && a.Started);

            var bar = new Rect(r.x, r.y + 132, r.width, 30);
            // The needle counts as in band only after the bellows have started.
            bool inBand = a.Started && a.Heat >= s.HeatLow && a.Heat <= s.HeatHigh;

            GradientBar(bar, AnvilGfx.HeatStrip, AnvilGfx.HeatColour);
            Text(new Rect(bar.x, bar.yMax + 16, 120, 18), "Cold", Ui._small, Ash, TextAnchor.MiddleLeft, 12);
            Text(new Rect(bar.xMax - 120, bar.yMax + 16, 120, 18), "White hot", Ui._small, Ash, TextAnchor.MiddleRight, 12);
            // HeatLow and HeatHigh are positions along the bar in 0..1.
            Band(bar, (float)s.HeatLow, (float)s.HeatHigh, "Working heat", inBand);
            Needle(bar, a.Heat, AnvilGfx.HeatColour(a.Heat));

            var accumulator = new Rect(r.x + 170, bar.yMax + 22, r.width - 340, 8);
            Track(accumulator);

            // This is the same clamped share HeatShare computes. It is drawn as a gold fill whose
            // minimum width is the bar's height, so it shows as a round dot at first.
            float inBandFraction = Mathf.Clamp01(a.InBand / (float)s.HeatSeconds);
            if (inBandFraction > 0)
            {
                AnvilGfx.Shape(new Rect(accumulator.x, accumulator.y, Mathf.Max(accumulator.height, accumulator.width * inBandFraction), accumulator.height),
                    AnvilGfx.Pill, Gold, accumulator.height / 2f);
            }

            Text(new Rect(accumulator.x, accumulator.yMax + 4, accumulator.width, 18),
                "At working heat  " + Percent(inBandFraction), Ui._small,
                inBand ? Gold : Ash, TextAnchor.MiddleCenter, 12);

            // The art area starts 236 px down and leaves 132 px at the bottom for the status pill
            // and the quality track.
            var work = new Rect(r.x, r.y + 236, r.width, r.height - 236 - 132);
            DrawArt(work, a.Heat, -1);

            // Once the bellows have started, the status line shows the host's HeatWarning. Status
            // skips an empty text.
            var bellows = !a.Started ? "Hold Space, or hold the mouse button over the forge, to work the bellows"
                : a.HeatWarning;
            Status(new Vector2(r.center.x, work.yMax + 4), bellows,
                !a.Started || inBand ? Gold : a.Heat > s.HeatHigh ? Fail : Ember, pulse: !a.Started || !inBand);

            QualityTrack(new Rect(r.x, r.yMax - 66, r.width, 66), Forecast(a), a.Setup.Ceiling);
        }

        // ------------------------------------------------------------------ hammer

        private void HammerStage(Rect r)
        {
            var a = A;
            var s = a.Setup;

            StepTitle(r, 2, "Hammer the blade",
                "Strike when the moving mark crosses the window. The bright centre is a perfect blow; perfect blows in a row are worth the most.");

            // The counter shows the blows landed plus the one about to land, except during the
            // pause after a blow, when it shows the blow just landed. It is capped at Strikes.
            // With 10 strikes and 3 landed it reads "4 / 10", or "3 / 10" during the pause. Before
            // the first blow it reads 1.
            int blows = Mathf.Min(s.Strikes, a.Offsets.Count + (a.Pause > 0 && a.Offsets.Count > 0 ? 0 : 1));

            var counter = new Rect(r.xMax - 110, r.y + 2, 110, 46);
            Display(counter, blows + " / " + s.Strikes, 34, Bone, TextAnchor.MiddleRight);
            Text(new Rect(counter.x, counter.yMax, counter.width, 18), "blows", Ui._small, Ash, TextAnchor.MiddleRight, 12);

            // While the flash is fresh and the blow had power, the bar shakes sideways by up to
            // 2.5 px, scaled by that power.
            float shake = a.FlashTime > 0.45f && a.BurstPower > 0f ? Mathf.Sin(a.Clock * 90f) * 2.5f * a.BurstPower : 0f;
            var bar = new Rect(r.x + shake, r.y + 132, r.width, 34);

            Track(bar);

            // Faint ticks along the track at every twentieth; the pill carries the
            // target and its halo.
            for (int i = 1; i < 20; i++)
            {
                // There are 19 interior ticks at every 1/20 of the track.
                var tick = new Rect(bar.x + bar.width * i / 20 - 0.5f, bar.y + 8, 1, bar.height - 16);
                Ui.Fill(tick, new Color(1f, 0.85f, 0.6f, 0.07f));
            }

            // Target is the window's centre in 0..1 track units, and Window and Perfect are full
            // widths in those units. A target of 0.6 with a window of 0.2 on a 500 px bar gives a
            // window 100 px wide starting 250 px in.
            float halfWindow = (float)s.Window / 2f;
            float halfPerfect = (float)s.Perfect / 2f;

            var window = new Rect(bar.x + bar.width * (a.Target - halfWindow), bar.y + 4, bar.width * halfWindow * 2, bar.height - 8);
            // The perfect core has a minimum width of 6 px so it stays visible when Perfect is
            // tiny.
            var core = new Rect(bar.x + bar.width * (a.Target - halfPerfect), bar.y + 4, Mathf.Max(6, bar.width * halfPerfect * 2), bar.height - 8);

            Tint(new Rect(window.x - 20, bar.y - 22, window.width + 40, bar.height + 44), AnvilGfx.Glow, new Color(1f, 0.55f, 0.15f, 0.22f));
            AnvilGfx.Shape(window, AnvilGfx.Pill, new Color(0.86f, 0.48f, 0.14f, 0.92f), window.height / 2);
            AnvilGfx.Shape(core, AnvilGfx.Pill, new Color(1f, 0.9f, 0.58f), Mathf.Min(core.width, core.height) / 2);
            AnvilGfx.Shape(window, AnvilGfx.Gloss, Color.white, window.height / 2);

            // The live needle and its trail show only when there is no pause. During the pause
            // after a strike, the burst shows instead.
            if (a.Pause <= 0)
            {
                // A trail behind the live needle, so its speed reads as the work's
                // rhythm instead of a single blur between frames.
                for (int t = 3; t >= 1; t--)
                {
                    // Three ghosts are drawn back along the sweep, 0.018 × Speed apart, each
                    // fainter the further behind it is. MarkerAt folds them the same way the
                    // needle bounces at the ends.
                    float past = MarkerAt(a.Sweep - t * 0.018f * (float)s.Speed);
                    Ui.Fill(new Rect(bar.x + bar.width * past - 2, bar.y - 4, 4, bar.height + 8),
                        new Color(Bone.r, Bone.g, Bone.b, 0.22f / t));
                }

                Needle(bar, a.Marker, Bone);
            }
            else if (a.Offsets.Count > 0 && a.FlashTime > 0f)
            {
                // One burst at the strike: a ring that widens out from the needle
                // and fades as the flash drains.
                float mark = bar.x + bar.width * a.Marker;
                // The flash's age runs from 0 to 1 as FlashTime drains from 0.7, and the ring
                // widens from 18 to 64 px as it fades.
                float age = 1f - Mathf.Clamp01(a.FlashTime / 0.7f);
                float size = 18f + age * 46f;

                AnvilGfx.Shape(new Rect(mark - size / 2, bar.center.y - size / 2, size, size),
                    AnvilGfx.PillLine, new Color(a.FlashColour.r, a.FlashColour.g, a.FlashColour.b, 1f - age), size / 2);
                Needle(bar, a.Marker, a.FlashColour);
            }

            // The chain of blows, one bead per strike. The blow that is about to
            // land is an empty socket that pulses.
            float tile = 20f;
            float spacing = 9f;
            // Beads are 20 px with 9 px gaps. Ten strikes make a chain 281 px wide, centred on the
            // stage.
            float chainWidth = s.Strikes * tile + (s.Strikes - 1) * spacing;
            float start = r.center.x - chainWidth / 2;
            float chainY = bar.yMax + 16;

            for (int i = 0; i < s.Strikes; i++)
            {
                var tile_ = new Rect(start + i * (tile + spacing), chainY, tile, tile);

                if (i < a.Offsets.Count)
                {
                    double acc = Smithing.HitAccuracy(a.Offsets[i], s.Window, s.Perfect);
                    // A perfect blow (accuracy at least 1) is gold with a glow, a partial hit is
                    // bone, and a miss (0 or less) shows the fail colour with a cross.
                    Color c = acc >= 1 ? Gold : acc > 0 ? Bone : Fail;

                    if (acc >= 1)
                    {
                        Tint(Grow(tile_, 8), AnvilGfx.Glow, new Color(1f, 0.7f, 0.2f, 0.45f));
                    }

                    AnvilGfx.Shape(tile_, AnvilGfx.Pill, c, tile / 2);
                    AnvilGfx.Shape(tile_, AnvilGfx.Gloss, Color.white, tile / 2);

                    if (acc <= 0)
                    {
                        Ui.Icon(Grow(tile_, -5), UiIcon.Close, Soot);
                    }
                }
                else
                {
                    // Only the next socket pulses; later sockets show a plain dim outline.
                    bool current = i == a.Offsets.Count;
                    AnvilGfx.Shape(tile_, AnvilGfx.Pill, new Color(0f, 0f, 0f, 0.45f), tile / 2);
                    AnvilGfx.Shape(tile_, AnvilGfx.PillLine,
                        current ? new Color(Gold.r, Gold.g, Gold.b, 0.6f + 0.4f * Mathf.Sin(a.Clock * 8f)) : new Color(0.45f, 0.36f, 0.26f),
                        tile / 2);
                }
            }

            // The run count sits at the end of the chain, so the two are read
            // together.
            if (a.Streak >= 2)
            {
                Text(new Rect(start + chainWidth + 14, chainY - 1, 200, 22),
                    a.Streak + " perfect in a row", Ui._label, Gold, TextAnchor.MiddleLeft, 14, FontStyle.Bold);
            }

            var work = new Rect(r.x, r.y + 282, r.width, r.height - 282 - 132);
            // The art shows the hammer landing while the burst is younger than 0.35 s into its
            // drain, and the raised hammer otherwise.
            DrawArt(work, 0.8f, a.BurstTime > 0.35f ? 1 : 0);

            if (a.FlashTime > 0)
            {
                // The landing scale shrinks from 1.35 to 1 over the first 15% of the flash's age.
                // The text fades over its last 0.25 s and rises 12 px as it ages.
                float age = 1f - a.FlashTime / 0.7f;
                // The flash lands hard and settles: it starts bigger than the line
                // under it and comes back to full size.
                float land = age < 0.15f ? Mathf.Lerp(1.35f, 1f, age / 0.15f) : 1f;
                float fade = Mathf.Clamp01(a.FlashTime / 0.25f);
                var tone = new Color(a.FlashColour.r, a.FlashColour.g, a.FlashColour.b, fade);
                Display(new Rect(work.x, work.y - 62 - age * 12, work.width, 60),
                    a.Flash, 42 * land, tone, TextAnchor.MiddleCenter, 0.8f * fade);
            }
            else if (a.Offsets.Count == 0 && a.Pause > 0)
            {
                Status(new Vector2(r.center.x, work.yMax + 4), "Ready…", Ash, false);
            }

            QualityTrack(new Rect(r.x, r.yMax - 66, r.width, 66), Forecast(a), s.Ceiling);
        }

        /// <summary>Triangle wave over [0, 2): up to one end and back again.</summary>
        private static float MarkerAt(float sweep)
        {
            // For example, a sweep of 2.3 gives 0.3 on the way up, and a sweep of 1.25 gives 0.75
            // on the way back.
            float t = Mathf.Repeat(sweep, 2f);
            return t < 1 ? t : 2 - t;
        }

        // ----------------------------------------------------------------- quench

        private void QuenchStage(Rect r)
        {
            var a = A;
            var s = a.Setup;

            StepTitle(r, 3, "Quench",
                "As the steel cools its colour runs from straw to blue. Plunge it into the water when the colour reaches the mark.");

            Text(new Rect(r.xMax - 200, r.y + 6, 200, 40), "One chance", Ui._label, Bone,
                TextAnchor.MiddleRight, 18, FontStyle.Bold);

            var bar = new Rect(r.x, r.y + 132, r.width, 30);

            GradientBar(bar, AnvilGfx.TemperStrip, AnvilGfx.TemperColour);
            Text(new Rect(bar.x, bar.yMax + 16, 120, 18), "Straw", Ui._small, Ash, TextAnchor.MiddleLeft, 12);
            Text(new Rect(bar.xMax - 120, bar.yMax + 16, 120, 18), "Blue", Ui._small, Ash, TextAnchor.MiddleRight, 12);

            // QuenchCentre and QuenchWindow are in 0..1 bar units. The band spans the centre plus
            // or minus half the window.
            float centre = (float)s.QuenchCentre;
            float half = (float)s.QuenchWindow / 2f;
            // A thin dark line marks the exact centre inside the band.
            var hot = new Rect(bar.x + bar.width * centre - 1, bar.y + 3, 2, bar.height - 6);
            // During a pause the needle never counts as in the window, so the prompt cannot say
            // "Now!" before the needle is live.
            bool inWindow = a.Pause <= 0 && Mathf.Abs(a.Needle - centre) <= half;

            Band(bar, centre - half, centre + half, "Quench here", inWindow);
            Ui.Fill(hot, new Color(0f, 0f, 0f, 0.55f));

            if (a.Pause <= 0)
            {
                Needle(bar, a.Needle, AnvilGfx.TemperColour(a.Needle));
            }

            var work = new Rect(r.x, r.y + 236, r.width, r.height - 236 - 132);
            // The glow falls as the needle moves toward blue: 0.9 at 0 and 0.3 at 1.
            DrawArt(work, Mathf.Lerp(0.9f, 0.3f, a.Needle), 2);

            // The prompt is chosen in order: pause, in window, before the centre, then after it.
            // With a centre of 0.6 and a window of 0.1, a needle at 0.52 reads "Not yet", at 0.58
            // "Now", and at 0.7 "Too late".
            if (a.Pause > 0)
            {
                Status(new Vector2(r.center.x, work.yMax + 4), "Watch the colour…", Ash, false);
            }
            else if (inWindow)
            {
                Status(new Vector2(r.center.x, work.yMax + 4), "Now! Plunge it!", Gold, true);
            }
            else if (a.Needle < centre)
            {
                Status(new Vector2(r.center.x, work.yMax + 4), "Not yet…", Ash, false);
            }
            else
            {
                Status(new Vector2(r.center.x, work.yMax + 4), "Too late, plunge it now!", Fail, true);
            }

            QualityTrack(new Rect(r.x, r.yMax - 66, r.width, 66), Forecast(a), a.Setup.Ceiling);
        }

        // ------------------------------------------------------------------ result

        private void ResultStage(Rect r)
        {
            var a = A;
            var s = a.Setup;

            // A missing or failed result shows only a title, the result's message if any, and the
            // finished-bar art, with no scorecard or quality track.
            if (a.Result == null || !a.Result.Ok)
            {
                StepTitle(r, 0, "The work could not be finished", a.Result?.Message ?? "");
                DrawArt(new Rect(r.x, r.y + 150, r.width, r.height - 300), 0f, 3);
                return;
            }

            // A null quality is shown as Common.
            var quality = a.Quality ?? WeaponQuality.Common;
            var tone = QualityColour((int)quality);

            Text(new Rect(r.x, r.y, 300, 18), "Finished", Ui._small, Gold, TextAnchor.MiddleLeft, 13, FontStyle.Italic);

            // The grade's glow breathes between 0.38 and 0.62 of its base alpha.
            float pulse = 0.5f + 0.12f * Mathf.Sin(Time.unscaledTime * 2.2f);
            Tint(new Rect(r.center.x - 260, r.y - 10, 520, 120), AnvilGfx.Glow, new Color(tone.r, tone.g, tone.b, 0.30f * pulse));

            Display(new Rect(r.x, r.y + 14, r.width, 70), quality.ToString(), 60, tone, TextAnchor.MiddleCenter);
            Text(new Rect(r.x, r.y + 84, r.width, 24), a.Title, Ui._label, Bone, TextAnchor.MiddleCenter, 17, FontStyle.Bold);
            Text(new Rect(r.x + 40, r.y + 110, r.width - 80, 40), a.Result.Message, Ui._small, Ash, TextAnchor.UpperCenter, 13, wrap: true);

            double heatShare = HeatShare(a);
            double hammerShare = HammerShare(a);
            double quenchShare = QuenchShare(a);

            string[] names = { "Heat", "Hammer", "Quench" };
            string[] weights = { "20%", "65%", "15%" };
            double[] shares = { heatShare, hammerShare, quenchShare };
            string[] details =
            {
                "of the time at working heat",
                a.Perfects + " perfect, " + a.Goods + " good, " + a.Misses + " missed",
                a.QuenchOffset <= s.QuenchWindow / 2 ? "plunged in time"
                    : a.Needle < s.QuenchCentre ? "plunged too early" : "plunged too late",
            };

            // There are three equal columns with 16 px gaps, which account for the 32 px taken off
            // the width.
            float columnWidth = (r.width - 32) / 3;
            float columnsY = r.y + 156;

            for (int i = 0; i < 3; i++)
            {
                var c = new Rect(r.x + i * (columnWidth + 16), columnsY, columnWidth, 70);
                AnvilGfx.Shape(c, AnvilGfx.Round, new Color(0f, 0f, 0f, 0.42f), 8);
                AnvilGfx.Shape(c, AnvilGfx.RoundLine, new Color(1f, 0.85f, 0.6f, 0.14f), 8);
                Text(new Rect(c.x + 14, c.y + 8, 120, 20), names[i], Ui._label, Bone, TextAnchor.MiddleLeft, 15, FontStyle.Bold);
                Text(new Rect(c.x + 14 + 70, c.y + 9, 60, 20), weights[i], Ui._small, Ash, TextAnchor.MiddleLeft, 12);
                Text(new Rect(c.xMax - 84, c.y + 6, 70, 26), Percent(shares[i]), Ui._label,
                    shares[i] >= 0.85 ? Gold : Bone, TextAnchor.MiddleRight, 20, FontStyle.Bold);

                var bar = new Rect(c.x + 14, c.y + 36, c.width - 28, 6);
                Track(bar);
                if (shares[i] > 0)
                {
                    // The same 0.85 and 0.5 cut-offs as the ticket's bars, in this stage's
                    // colours.
                    AnvilGfx.Shape(new Rect(bar.x, bar.y, Mathf.Max(6, bar.width * (float)shares[i]), bar.height),
                        AnvilGfx.Pill, shares[i] >= 0.85 ? Gold : shares[i] >= 0.5 ? Ember : Fail, 3f);
                }

                Text(new Rect(c.x + 14, c.y + 46, c.width - 28, 18), details[i], Ui._small, Ash, TextAnchor.MiddleLeft, 12);
            }

            // The art takes the space under the columns and keeps the 132 px at the bottom for the
            // status and the track.
            var work = new Rect(r.x, columnsY + 100, r.width, r.height - (columnsY + 100 - r.y) - 132);
            Tint(new Rect(work.center.x - work.width * 0.35f, work.y, work.width * 0.7f, work.height * 1.1f),
                AnvilGfx.Glow, new Color(tone.r, tone.g, tone.b, 0.16f));
            DrawArt(work, 0f, 3);

            // The status lists each grade above the one reached, up to the ceiling, with the score
            // it needs from Smithing.QualityThresholds at index i - 1. A quality of 3 under a
            // ceiling of 5 lists grades 4 and 5. A quality at or above the ceiling gives the gold
            // "as good as" line instead.
            string better = (int)quality >= (int)s.Ceiling
                ? "That's as good as this smith can make it."
                : "Better: " + string.Join(", ", Enumerable.Range((int)quality + 1, (int)s.Ceiling - (int)quality)
                    .Select(i => ((WeaponQuality)i) + " from " + (Smithing.QualityThresholds[i - 1] * 100).ToString("0") + "%"));

            Status(new Vector2(r.center.x, work.yMax + 4), better,
                (int)quality >= (int)s.Ceiling ? Gold : Ash, false);

            // The track keeps its place on the result screen too, marking the grade
            // the reckoning settled on rather than the one it was heading for.
            QualityTrack(new Rect(r.x, r.yMax - 66, r.width, 66), a.Score, a.Setup.Ceiling, final: true);
        }

        // ------------------------------------------------------------------ footer

        private bool DrawFooter()
        {
            var a = A;
            var r = Footer;

            Ui.Divider(r.x, r.y - 8, r.width);

            // While the work is under way, the prompt line names the key and what it does in this
            // phase.
            if (a.Phase != CampaignUi.AnvilPhase.Done)
            {
                string action = a.Phase == CampaignUi.AnvilPhase.Heat ? "hold to work the bellows"
                    : a.Phase == CampaignUi.AnvilPhase.Hammer ? "strike" : "plunge it into the water";

                float x = r.x;
                // Keycap returns the x where each key ends, so the "or" and the next key chain
                // after it. Esc starts at a fixed x + 430.
                x = Keycap(x, r.y + 8, "Space");
                Text(new Rect(x + 6, r.y + 6, 30, 26), "or", Ui._small, Ash, TextAnchor.MiddleLeft, 13);
                x = Keycap(x + 28, r.y + 8, "Left click");
                Text(new Rect(x + 8, r.y + 6, 260, 26), action, Ui._label, Bone, TextAnchor.MiddleLeft, 15);

                // Escape sits apart, further along the line.
                x = Keycap(r.x + 430, r.y + 8, "Esc");
                Text(new Rect(x + 8, r.y + 6, 240, 26), "put the work down", Ui._small, Ash, TextAnchor.MiddleLeft, 13);
            }
            else
            {
                // Once done, the note appears only when the result succeeded.
                Text(new Rect(r.x, r.y + 6, r.width - 280, 26),
                    a.Result != null && a.Result.Ok ? "The weapon is done. Back at the smithy you can forge another." : "",
                    Ui._small, Ash, TextAnchor.MiddleLeft, 13);
            }

            var action_ = new Rect(r.xMax - 230, r.y, 230, 40);

            // The button is Stop while the work is under way and the accented Back button once
            // done. Its return value is what Draw hands back.
            if (a.Phase != CampaignUi.AnvilPhase.Done)
            {
                return Ui.IconButton(action_, UiIcon.Close, "Stop",
                    "Put the work down. Nothing is spent until the quench. [Escape]");
            }

            return Ui.IconButton(action_, UiIcon.Check, "Back to the smithy", "Return to the design.", accent: true);
        }

        /// <summary>Draws a key for the prompt line and returns the x it ends at.</summary>
        private float Keycap(float x, float y, string label)
        {
            // The key's width is the measured label plus 18 px, with a 30 px minimum.
            var r = new Rect(x, y, Mathf.Max(30f, Measure(label, Ui._small, 12, FontStyle.Bold) + 18f), 24f);

            // A darker copy 2 px lower gives the key its depth, and the 1 px white line near the
            // top is its highlight.
            AnvilGfx.Shape(new Rect(r.x, r.y + 2, r.width, r.height), AnvilGfx.Round, new Color(0.30f, 0.24f, 0.17f), 6);
            AnvilGfx.Shape(r, AnvilGfx.Round, new Color(0.86f, 0.80f, 0.68f), 6);
            Ui.Fill(new Rect(r.x + 5, r.y + 1, r.width - 10, 1), new Color(1f, 1f, 1f, 0.45f));
            Text(r, label, Ui._small, Soot, TextAnchor.MiddleCenter, 12, FontStyle.Bold);
            return r.xMax;
        }

        // ----------------------------------------------------------------- drawing

        /// <summary>
        /// The colour strip drawn with its ends on the track's own rounded cap, so a
        /// gradient never shows a straight edge where it meets the metal either side.
        /// </summary>
        private static void GradientBar(Rect bar, Texture2D strip, Func<float, Color> colourAt)
        {
            // The end caps are half-pill textures, each tinted with the colour the strip would
            // have at the cap's centre. For a bar 600 wide and 30 tall, the caps are 15 px and
            // take their colour at 0.0125 and 0.9875.
            float round = bar.height / 2;

            // The dark surround is 3 px wider on each side and reaches 4 px below the bar, sitting
            // behind the gradient as a rim.
            AnvilGfx.Shape(new Rect(bar.x - 3, bar.y - 2, bar.width + 6, bar.height + 6), AnvilGfx.Pill, new Color(0f, 0f, 0f, 0.6f), round + 3);

            var old = GUI.color;
            GUI.color = colourAt(round * 0.5f / bar.width);
            GUI.DrawTextureWithTexCoords(new Rect(bar.x, bar.y, round, bar.height), AnvilGfx.Pill, new Rect(0f, 0f, 0.5f, 1f), true);
            GUI.color = colourAt(1f - round * 0.5f / bar.width);
            GUI.DrawTextureWithTexCoords(new Rect(bar.xMax - round, bar.y, round, bar.height), AnvilGfx.Pill, new Rect(0.5f, 0f, 0.5f, 1f), true);
            GUI.color = Color.white;
            // The strip's texture coordinates are inset by the cap width on each side, so the
            // middle shows only its own part of the gradient: 0.025 to 0.975 in the example above.
            float inset = round / bar.width;
            GUI.DrawTextureWithTexCoords(new Rect(bar.x + round, bar.y, bar.width - round * 2, bar.height),
                strip, new Rect(inset, 0f, 1f - 2 * inset, 1f), true);
            // The GUI colour is restored to what the caller had, not left at white.
            GUI.color = old;

            AnvilGfx.Shape(bar, AnvilGfx.Gloss, Color.white, round);
            AnvilGfx.Shape(bar, AnvilGfx.PillLine, new Color(0f, 0f, 0f, 0.55f), round);
        }

        private static void Track(Rect bar)
        {
            // An empty meter track: a near-black pill, an inset shading layer, and a faint warm
            // rim.
            float round = bar.height / 2;
            AnvilGfx.Shape(bar, AnvilGfx.Pill, new Color(0.025f, 0.018f, 0.014f, 0.96f), round);
            AnvilGfx.Shape(bar, AnvilGfx.Inset, Color.white, round);
            AnvilGfx.Shape(bar, AnvilGfx.PillLine, new Color(1f, 0.85f, 0.6f, 0.14f), round);
        }

        /// <summary>The target band, drawn as a pill clear of the track's own rim.</summary>
        private void Band(Rect bar, float low, float high, string label, bool active)
        {
            // low and high are 0..1 positions on the bar. The band is padded 4 px on each side and
            // 8 px above and below so its outline clears the track's rim.
            var band = new Rect(bar.x + bar.width * low - 4, bar.y - 8, bar.width * (high - low) + 8, bar.height + 16);
            // The band pulses at 9 rad/s, and only while active.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 9f);

            if (active)
            {
                Tint(Grow(band, 18), AnvilGfx.Glow, new Color(1f, 0.78f, 0.3f, 0.30f + 0.2f * pulse));
            }

            AnvilGfx.Shape(band, AnvilGfx.PillLine, new Color(0f, 0f, 0f, 0.55f), band.height / 2 + 1);
            AnvilGfx.Shape(Grow(band, -1), AnvilGfx.PillLine, active ? new Color(1f, 0.9f, 0.55f, 0.85f + 0.15f * pulse) : new Color(Bone.r, Bone.g, Bone.b, 0.9f), band.height / 2);
            Text(new Rect(band.center.x - 90, band.y - 24, 180, 20), label, Ui._small, active ? Gold : Bone,
                TextAnchor.MiddleCenter, 13, FontStyle.Bold);
        }

        /// <summary>
        /// The needle, glowing in the given colour, with a bone line and chevrons
        /// on a dark rim so it stays legible over any part of the bar.
        /// </summary>
        private static void Needle(Rect bar, float value, Color glow)
        {
            // The value is clamped so the needle never leaves the bar, even if the heat or the
            // sweep runs past the ends.
            float x = bar.x + bar.width * Mathf.Clamp01(value);

            Tint(new Rect(x - 18, bar.y - 18, 36, bar.height + 36), AnvilGfx.Glow,
                new Color(glow.r, glow.g, glow.b, 0.55f));

            // A drawn chevron pair top and bottom rather than two glyphs, with a
            // soot rim underneath: the needle is always legible because it carries
            // its own contrast, whatever colour it is pointing at.
            UiSkin.Fill(new Rect(x - 2.5f, bar.y - 9, 5, bar.height + 18), new Color(0f, 0f, 0f, 0.7f));
            UiSkin.Fill(new Rect(x - 1.5f, bar.y - 8, 3, bar.height + 16), Bone);
            var old = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.7f);
            // The dark chevrons go down first and slightly larger, then the bone ones over them.
            // The texture rect (0, 1, 1, -1) flips the lower chevron vertically.
            GUI.DrawTexture(new Rect(x - 9, bar.y - 22, 18, 14), AnvilGfx.Triangle, ScaleMode.StretchToFill, true);
            GUI.DrawTextureWithTexCoords(new Rect(x - 9, bar.yMax + 8, 18, 14), AnvilGfx.Triangle, new Rect(0, 1, 1, -1), true);
            GUI.color = Bone;
            GUI.DrawTexture(new Rect(x - 7, bar.y - 21, 14, 11), AnvilGfx.Triangle, ScaleMode.StretchToFill, true);
            GUI.DrawTextureWithTexCoords(new Rect(x - 7, bar.yMax + 10, 14, 11), AnvilGfx.Triangle, new Rect(0, 1, 1, -1), true);
            GUI.color = old;
        }

        /// <summary>A ring that drains as a countdown runs out, with the time left in it.</summary>
        private void TimerRing(Rect r, float fraction, string value, string caption, bool urgent)
        {
            var centre = r.center;
            // The ticks sit on a radius 5 px inside the ring's edge.
            float radius = r.width / 2f - 5;

            AnvilGfx.Shape(r, AnvilGfx.Pill, new Color(0f, 0f, 0f, 0.45f), r.width / 2);

            // The ring has 36 ticks of 10 degrees each. Subtracting 0.001 keeps an exact fraction
            // from lighting an extra tick through rounding. A fraction of 0.175 lights ceil(6.299)
            // = 7.
            int lit = Mathf.CeilToInt(fraction * 36f - 0.001f);
            var matrix0 = GUI.matrix;
            for (int i = 0; i < 36; i++)
            {
                // Rotate multiplies onto the current matrix, so it is reset before each tick,
                // otherwise the rotations would add up. It is restored after the loop.
                GUI.matrix = matrix0;
                Rotate(i * 360f / 36, centre);
                UiSkin.Fill(new Rect(centre.x - 1.5f, centre.y - radius, 3, 8),
                    i < lit ? (urgent ? Fail : Gold) : new Color(1f, 0.85f, 0.6f, 0.12f));
            }

            GUI.matrix = matrix0;
            Text(new Rect(r.x, centre.y - 17, r.width, 26), value, Ui._label, urgent ? Fail : Bone,
                TextAnchor.MiddleCenter, 20, FontStyle.Bold);
            Text(new Rect(r.x, centre.y + 6, r.width, 16), caption, Ui._small, Ash, TextAnchor.MiddleCenter, 11);
        }

        /// <summary>The status line as a lit pill, with a dot keeping pace.</summary>
        private void Status(Vector2 centre, string text, Color tone, bool pulse)
        {
            // An empty text draws nothing at all, not even the pill. This is how the heat stage
            // hides its line when HeatWarning is empty.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // The pill's width is the text's measured width plus 58 px for the dot and padding.
            float width = Measure(text, Ui._label, 15, FontStyle.Bold) + 58;
            var r = new Rect(centre.x - width / 2, centre.y, width, 34);
            float blink = pulse ? 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f) : 0f;

            AnvilGfx.Shape(r, AnvilGfx.Pill, new Color(0f, 0f, 0f, 0.58f), 17);
            AnvilGfx.Shape(r, AnvilGfx.PillLine, new Color(tone.r, tone.g, tone.b, 0.45f + 0.4f * blink), 17);
            AnvilGfx.Shape(new Rect(r.x + 16, r.center.y - 4, 8, 8), AnvilGfx.Pill, tone, 4);
            Text(new Rect(r.x + 32, r.y, r.width - 44, r.height), text, Ui._label, tone, TextAnchor.MiddleLeft, 15, FontStyle.Bold);
        }

        /// <summary>
        /// The six grades as rounded blocks in the colour each grade wears, with the
        /// run of them ending at the tier the material and smith allow.
        /// </summary>
        private void QualityTrack(Rect r, double score, WeaponQuality ceiling, bool final = false)
        {
            // The grade named comes from Smithing.QualityFor with the ceiling. The pointer below
            // is placed from the score alone.
            var current = Smithing.QualityFor(score, ceiling);
            var tone = QualityColour((int)current);

            float at = r.x;
            Text(new Rect(at, r.y, 120, 20), final ? "Result" : "Heading for", Ui._small, Ash, TextAnchor.MiddleLeft, 13);
            // The header pieces are chained by measuring each one at the size it is drawn, so they
            // sit side by side whatever the words.
            at += Measure(final ? "Result" : "Heading for", Ui._small, 13, FontStyle.Normal) + 10;
            Text(new Rect(at, r.y - 1, 200, 22), current.ToString(), Ui._label, tone, TextAnchor.MiddleLeft, 16, FontStyle.Bold);
            at += Measure(current.ToString(), Ui._label, 16, FontStyle.Bold) + 8;
            Text(new Rect(at, r.y, 120, 20), Percent(score), Ui._small, Bone, TextAnchor.MiddleLeft, 13);
            Text(new Rect(r.xMax - 260, r.y, 260, 20), "Best possible: " + ceiling, Ui._small, Ash, TextAnchor.MiddleRight, 13);

            var track = new Rect(r.x, r.y + 30, r.width, 24);
            // Six cells with 4 px gaps between them; the five gaps account for the 20 px taken off
            // the width.
            float cell = (track.width - 20) / 6f;

            for (int i = 0; i < 6; i++)
            {
                var cell_ = new Rect(track.x + i * (cell + 4), track.y, cell, track.height);

                // Grades above the ceiling are dimmed 82% toward dark brown. Reachable grades
                // other than the current one are dimmed 25%, and the current grade keeps its full
                // colour and gets a bone outline.
                bool unreachable = i > (int)ceiling;
                Color c = QualityColour(i);

                if (unreachable)
                {
                    c = Color.Lerp(c, new Color(0.13f, 0.10f, 0.08f), 0.82f);
                }
                else if (i != (int)current)
                {
                    c = Color.Lerp(c, new Color(0.13f, 0.10f, 0.08f), 0.25f);
                }

                AnvilGfx.Shape(cell_, AnvilGfx.Round, c, 6);

                if (!unreachable)
                {
                    Ui.Fill(new Rect(cell_.x + 5, cell_.y + 1, cell_.width - 10, 1), new Color(1f, 1f, 1f, 0.35f));
                }

                if (i == (int)current)
                {
                    AnvilGfx.Shape(Grow(cell_, 2), AnvilGfx.RoundLine, Bone, 8);
                }
            }

            // The ceiling as a notch after its cell, so the reader sees where the run
            // stops rather than inferring it from the shading around it.
            if ((int)ceiling < 5)
            {
                float notch = track.x + ((int)ceiling + 1) * (cell + 4) - 2;
                UiSkin.Fill(new Rect(notch - 1, track.y - 5, 2, track.height + 10), Gold);
            }

            Ui.Hint(track, "Poor below 30%, Inferior from 30%, Common 50%, Fine 70%, Masterwork 85%, Legendary 95%.\nThis smith can make it " + ceiling + " at best: capped by Smithing against the design's difficulty and by the parts' tiers.");

            // The pointer stands over its grade, placed within the cell by how far
            // the score has come between that grade's bounds.
            double[] edges = { 0, 0.30, 0.50, 0.70, 0.85, 0.95, 1.0001 };
            double clamped = Math.Max(0, Math.Min(1, score));
            int cellIndex = 0;
            // This finds the cell holding the score, stopping at cell 5. A score of 0.78 passes
            // 0.30, 0.50 and 0.70 and stops before 0.85, landing in cell 3.
            while (cellIndex < 5 && clamped >= edges[cellIndex + 1])
            {
                cellIndex++;
            }

            float span = (float)(edges[cellIndex + 1] - edges[cellIndex]);
            // The fraction is how far the score has come through that cell's span. For 0.78 it is
            // 0.08 / 0.15 ≈ 0.53, so the pointer stands just past the middle of cell 3.
            float fraction = (float)((clamped - edges[cellIndex]) / span);
            float pointer = track.x + cellIndex * (cell + 4) + Mathf.Clamp01(fraction) * cell;

            var old = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.75f);
            GUI.DrawTexture(new Rect(pointer - 8, track.y - 15, 16, 13), AnvilGfx.Triangle, ScaleMode.StretchToFill, true);
            GUI.color = Bone;
            GUI.DrawTexture(new Rect(pointer - 6, track.y - 14, 12, 10), AnvilGfx.Triangle, ScaleMode.StretchToFill, true);
            GUI.color = old;
            UiSkin.Fill(new Rect(pointer - 2, track.y - 3, 4, track.height + 6), new Color(0f, 0f, 0f, 0.7f));
            UiSkin.Fill(new Rect(pointer - 1, track.y - 2, 2, track.height + 4), Bone);

            // The grade names are drawn last so they sit over the cells and the pointer line.
            // Names above the ceiling are greyed.
            for (int i = 0; i < 6; i++)
            {
                Text(new Rect(track.x + i * (cell + 4), track.y, cell, track.height),
                    ((WeaponQuality)i).ToString(), Ui._small,
                    i > (int)ceiling ? new Color(0.42f, 0.36f, 0.3f) : Soot,
                    TextAnchor.MiddleCenter, 12, FontStyle.Bold);
            }
        }

        // -------------------------------------------------------------------- art

        /// <summary>
        /// The smithy's own pictures, painted by SmithyArt, built once into textures
        /// and kept, and drawn with GUI.DrawTexture like every other plate.
        /// </summary>
        internal static Texture2D ArtTexture(ref Texture2D cache, Func<SmithyArt.Picture> paint, string name)
        {
            // After the first call this returns the cached texture, so paint runs only once per
            // cache field.
            if (cache != null)
            {
                return cache;
            }

            var picture = paint();
            var pixels = new Color[picture.Px.Length];
            for (int y = 0; y < picture.H; y++)
            {
                // Picture pixels are read as row-major rows of W. The rows are copied in reverse
                // because Unity's SetPixels fills from the bottom row up, so without the flip the
                // art would draw upside down.
                Array.Copy(picture.Px, y * picture.W, pixels, (picture.H - 1 - y) * picture.W, picture.W);
            }

            // The texture has mipmaps and trilinear filtering, so it stays smooth when drawn
            // smaller than its size. HideAndDontSave keeps it out of the hierarchy and out of
            // scene unloads.
            cache = new Texture2D(picture.W, picture.H, TextureFormat.RGBA32, true)
            {
                name = "Bannerlord smithy " + name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                hideFlags = HideFlags.HideAndDontSave,
            };
            cache.SetPixels(pixels);
            // This uploads the pixels with mipmaps and then marks the texture no longer readable,
            // which frees its CPU-side copy. The pixels cannot be read back afterwards.
            cache.Apply(true, true);
            return cache;
        }

        /// <summary>
        /// Each property pairs one cache field with its painter, so every picture is built once on
        /// first draw.
        /// </summary>
        private static Texture2D ArtAnvil => ArtTexture(ref _artAnvil, SmithyArt.Anvil, "anvil");
        private static Texture2D ArtHammer => ArtTexture(ref _artHammer, SmithyArt.Hammer, "hammer");
        private static Texture2D ArtBar => ArtTexture(ref _artBar, SmithyArt.Bar, "bar");
        private static Texture2D ArtFlame => ArtTexture(ref _artFlame, SmithyArt.Flame, "flame");
        private static Texture2D ArtForge => ArtTexture(ref _artForge, SmithyArt.Forge, "forge");
        private static Texture2D ArtTrough => ArtTexture(ref _artTrough, SmithyArt.Trough, "trough");
        private static Texture2D ArtSteam => ArtTexture(ref _artSteam, SmithyArt.Steam, "steam");

        /// <summary>A stand-in for steel heated through dull red, orange, yellow to white.</summary>
        internal static Color HotColour(float glow)
        {
            // There are three linear legs: grey to dull red below 0.35, dull red to orange up to
            // 0.7, then orange to a pale yellow-white at 1. A glow of 0.5 is 43% of the way along
            // the second leg. Color.Lerp clamps, so values outside 0..1 stay at the end colours.
            if (glow < 0.35f)
            {
                return Color.Lerp(new Color(0.42f, 0.4f, 0.4f), new Color(0.72f, 0.16f, 0.05f), glow / 0.35f);
            }

            if (glow < 0.7f)
            {
                return Color.Lerp(new Color(0.72f, 0.16f, 0.05f), new Color(1f, 0.55f, 0.12f), (glow - 0.35f) / 0.35f);
            }

            return Color.Lerp(new Color(1f, 0.55f, 0.12f), new Color(1f, 0.93f, 0.7f), (glow - 0.7f) / 0.3f);
        }

        /// <summary>
        /// The workpiece and where it is being worked. pose is -1 for the bar in the
        /// forge, 0 for the hammer raised over the anvil, 1 for a blow landing, 2 for
        /// the bar out over the trough, and 3 for the finished bar on the anvil.
        /// </summary>
        private void DrawArt(Rect r, float glow, int pose)
        {
            float now = Time.unscaledTime;
            var heat = HotColour(glow);
            float height = r.height - 4;

            if (pose < 0)
            {
                // The phase with no anvil in it is the forge itself, lit by what is
                // being worked, with the glow carrying the metal's temperature.
                float fw = height * 420f / 230f;
                var fr = new Rect(r.center.x - fw / 2f, r.yMax - height, fw, height);
                float k = height / 230f;
                // Holding speeds up the flames and sparks while the bellows are worked.
                bool working = A != null && A.Holding;

                Tint(new Rect(fr.x - 40 * k, fr.y - 30 * k, fw + 80 * k, 200 * k), AnvilGfx.Glow,
                    new Color(1f, 0.4f, 0.08f, 0.18f + 0.45f * glow));
                Tint(new Rect(fr.x + 60 * k, fr.y + 40 * k, 300 * k, 90 * k), AnvilGfx.Glow,
                    new Color(1f, 0.42f, 0.08f, 0.25f + 0.6f * glow));

                GUI.DrawTexture(fr, ArtForge, ScaleMode.StretchToFill, true);

                // The mouth burns with the work and licks up more when the bellows
                // are working.
                Tint(new Rect(fr.x + 95 * k, fr.y + 58 * k, 230 * k, 46 * k), AnvilGfx.Glow,
                    new Color(1f, 0.55f, 0.15f, 0.30f + 0.7f * glow));
                for (int tongue = 0; tongue < 5; tongue++)
                {
                    // Each of the five tongues sways at its own rate and phase. Holding adds 0.35
                    // to the wave, and the height grows with glow from 36 to 70 art pixels.
                    float wave = 1f + 0.18f * Mathf.Sin(now * (9f + tongue * 2.3f) + tongue * 1.7f) + (working ? 0.35f : 0);
                    float th = (36f + 34f * glow) * k * wave;
                    float tw = th * 0.5f;
                    float tx = fr.x + (130 + tongue * 40) * k - tw / 2f;
                    var colour = Color.Lerp(new Color(1f, 0.45f, 0.1f, 0.8f), new Color(1f, 0.85f, 0.45f, 0.9f),
                        glow * 0.7f + (tongue % 2) * 0.15f);
                    Tint(new Rect(tx, fr.y + 84 * k - th, tw, th), ArtFlame, colour);
                }

                Tint(new Rect(fr.x + 150 * k - 20 * k, fr.y + 60 * k, 240 * k, 36 * k), AnvilGfx.Glow,
                    new Color(heat.r, heat.g, heat.b, 0.5f * glow));
                Tint(new Rect(fr.x + 150 * k, fr.y + 66 * k, 200 * k, 24 * k), ArtBar, heat);

                // Sparks out of the mouth, quicker while pumping.
                for (int i = 0; i < 16; i++)
                {
                    float life = 0.35f + (i % 5) * 0.08f;
                    // Each of the 16 sparks loops on a 0..1 cycle at its own rate (0.35 to 0.67
                    // per second) and offset, running 1.6 times faster while holding. It rises 170
                    // art pixels, drifting, shrinking and fading over the cycle.
                    float t = Mathf.Repeat((now * life) * (working ? 1.6f : 1f) + i * 0.137f, 1f);
                    float x = fr.x + (120f + Mathf.Repeat(i * 47.3f, 190f)) * k + Mathf.Sin(now * 2f + i) * 10f * k * t;
                    float y = fr.y + 70f * k - t * 170f * k;
                    float size = (2.5f + (i % 3)) * (1f - t * 0.6f);
                    Tint(new Rect(x - size, y - size, size * 2, size * 2), AnvilGfx.Glow,
                        new Color(1f, 0.62f + 0.2f * (i % 2), 0.25f, (1f - t) * (0.25f + 0.65f * glow)));
                }

                return;
            }

            // The anvil art is 520 by 300, and k2 plays the same role as k above. For the quench
            // pose the anvil moves to 30% of the width to leave room for the trough at 74%.
            float aw = height * 520f / 300f;
            float ax = pose == 2 ? r.x + r.width * 0.3f - aw / 2f : r.center.x - aw / 2f;
            var anvil = new Rect(ax, r.yMax - height, aw, height);

            float k2 = height / 300f;
            float barTop = anvil.y + 70 * k2;

            // The bar grows flatter under the hammer.
            float flatten = A == null || A.Setup == null ? 0f : Mathf.Clamp01((float)A.Offsets.Count / Math.Max(1, A.Setup.Strikes));
            if (pose == 3)
            {
                flatten = 1f;
            }

            const float barShape = 28f / 240f;
            float barW = 210 * k2 * (1f + 0.2f * flatten);
            float barH = 210 * k2 * barShape * (1f - 0.3f * flatten);
            // The bar shifts 20 art pixels left as it flattens, and its top sits so that 20/28 of
            // its height rises above the anvil's face.
            var bar = new Rect(anvil.x + 230 * k2 - 20 * k2 * flatten, barTop - barH * (20f / 28f), barW, barH);

            // A dark soft shadow sits under the anvil's foot.
            Tint(new Rect(anvil.x + aw * 0.1f, anvil.yMax - 30 * k2, aw * 0.8f, 40 * k2), AnvilGfx.Glow,
                new Color(0f, 0f, 0f, 0.55f));

            // Out over the water, hissing in the dunk.
            if (pose == 2)
            {
                float troughHeight = height * 0.6f;
                float troughW = troughHeight * 260f / 120f;
                // The trough is 60% of the art height, with a 260 by 120 aspect.
                var trough = new Rect(r.x + r.width * 0.74f - troughW / 2f, r.yMax - troughHeight, troughW, troughHeight);

                GUI.DrawTexture(anvil, ArtAnvil, ScaleMode.StretchToFill, true);
                GUI.DrawTexture(trough, ArtTrough, ScaleMode.StretchToFill, true);

                // The workpiece hangs above the water and bobs 2 px on a sine.
                var workpiece = new Rect(trough.center.x - barW / 2, trough.y - barH * 1.6f + Mathf.Sin(now * 2f) * 2, barW, barH);
                Tint(new Rect(workpiece.x - barW * 0.2f, workpiece.y - barH * 1.5f, barW * 1.4f, barH * 4), AnvilGfx.Glow,
                    new Color(heat.r, heat.g, heat.b, 0.45f * glow));
                Tint(workpiece, ArtBar, heat);

                // The plunge burst ages over 1.2 s. Its six clouds grow, spread apart and fade to
                // nothing as PlungeTime drains.
                if (A != null && A.PlungeTime > 0)
                {
                    float age = 1f - A.PlungeTime / 1.2f;
                    for (int i = 0; i < 6; i++)
                    {
                        float cloud = troughHeight * (0.5f + age * 1.2f) * (1f + (i % 3) * 0.2f);
                        Tint(new Rect(trough.center.x - cloud / 2 + (i - 2.5f) * troughHeight * 0.3f * age,
                            trough.y - cloud * 0.5f - age * troughHeight * (0.4f + (i % 2) * 0.3f), cloud, cloud * 0.75f),
                            ArtSteam, new Color(1f, 1f, 1f, 0.8f * (1f - age)));
                    }
                }

                for (int i = 0; i < 3; i++)
                {
                    // Three steady puffs loop every 2.2 s. Their alpha is scaled by glow, so
                    // cooler steel steams less.
                    float t = (now * 0.45f + i / 3f) % 1f;
                    float size = troughHeight * (0.5f + t * 0.6f);
                    Tint(new Rect(trough.center.x - size / 2 + (i - 1) * troughHeight * 0.35f, trough.y - size * 0.4f - t * troughHeight * 0.7f,
                        size, size * 0.75f), ArtSteam, new Color(1f, 1f, 1f, 0.5f * (1f - t) * (0.3f + glow)));
                }

                return;
            }

            GUI.DrawTexture(anvil, ArtAnvil, ScaleMode.StretchToFill, true);

            if (pose == 3)
            {
                Tint(bar, ArtBar, new Color(0.82f, 0.85f, 0.9f));

                // A glint runs along the finished bar now and then.
                float c = Mathf.Repeat(now * 0.45f, 1.6f);
                if (c < 1f)
                {
                    var spark = new Vector2(bar.x + barW * c, bar.y + barH * (0.35f));
                    float sd = Mathf.Sin(c * Mathf.PI);
                    Tint(new Rect(spark.x - 26 * sd, spark.y - 26 * sd, 52 * sd, 52 * sd), AnvilGfx.Glow,
                        new Color(1f, 1f, 1f, 0.9f * sd));
                    UiSkin.Fill(new Rect(spark.x - 18 * sd, spark.y - 0.75f, 36 * sd, 1.5f), new Color(1f, 1f, 1f, 0.9f * sd));
                    UiSkin.Fill(new Rect(spark.x - 0.75f, spark.y - 12 * sd, 1.5f, 24 * sd), new Color(1f, 1f, 1f, 0.9f * sd));
                }
            }
            else
            {
                Tint(new Rect(bar.x - barW * 0.15f, bar.y - barH * 2.2f, barW * 1.3f, barH * 5), AnvilGfx.Glow,
                    new Color(heat.r, heat.g, heat.b, 0.55f * glow));
                Tint(bar, ArtBar, heat);

                // The hammer over the bar: raised and swaying while waiting, down on
                // the bar for a blow.
                float scale = height * 1.05f / 300f;
                float hw = 300 * scale;
                float hh = 130 * scale;
                float hy = bar.y + barH * 8 / 28;

                var head = new Rect(bar.x + barW * 0.45f - 40 * scale, hy - 118 * scale, hw, hh);

                // The hammer lies flat for a landing blow, and otherwise is raised 17 degrees with
                // a 3-degree sway.
                float angle = pose == 1
                    ? 0f
                    : 17f + 3 * Mathf.Sin(now * 3f);
                // The pivot is near the right end of the hammer rect, so the rotation swings the
                // art about that point.
                var pivot = new Vector2(head.x + 290 * scale, head.y + 66 * scale);

                // The matrix is saved and restored so the rotation applies only to the hammer.
                var matrix = GUI.matrix;
                Rotate(angle, pivot);
                GUI.DrawTexture(head, ArtHammer, ScaleMode.StretchToFill, true);
                GUI.matrix = matrix;

                if (pose == 1)
                {
                    var spark = new Vector2(bar.x + barW * 0.45f, hy);
                    // Without a work state, a power of 0.5 and a burst time of 0 are used.
                    float power = A?.BurstPower ?? 0.5f;
                    float age = 1f - Mathf.Clamp01((A?.BurstTime ?? 0) / 0.55f);

                    if (power > 0)
                    {
                        Tint(new Rect(spark.x - 60 * power, spark.y - 50 * power, 120 * power, 100 * power),
                            AnvilGfx.Glow, new Color(1f, 0.8f, 0.4f, (1f - age) * 0.8f));
                    }

                    // The spark count scales with power, so 0.5 gives 13 sparks. Full power also
                    // makes them larger and yellower.
                    int count = (int)(26 * power);
                    for (int i = 0; i < count; i++)
                    {
                        // The modulo binds before the addition, so angles fall between 15 and 164
                        // degrees, fanning up from the strike. Negating the sine sends them
                        // upward, and the age² term pulls them back down as they age.
                        float angle2 = (15 + i * 53 % 150) * Mathf.Deg2Rad;
                        float distance = (0.4f + age) * height * (0.18f + i % 5 * 0.07f) * (0.7f + power * 0.5f);
                        var p = spark + new Vector2(Mathf.Cos(angle2) * distance, -Mathf.Sin(angle2) * distance * 0.8f + age * age * height * 0.3f);
                        float size = (power >= 1 ? 9 : 6) * (1f - age) + 2;
                        Tint(new Rect(p.x - size / 2, p.y - size / 2, size, size), AnvilGfx.Glow, new Color(1f, power >= 1 ? 0.85f : 0.7f, 0.35f, 1f - age));
                    }
                }
            }
        }

        // ------------------------------------------------------------------- atoms

        private static void Rotate(float angle, Vector2 pivot)
        {
            // This moves the pivot to the origin, rotates, and moves it back. Multiplying onto the
            // current matrix lets the rotation compose with any transform already in place.
            GUI.matrix = GUI.matrix * Matrix4x4.TRS(pivot, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                         * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);
        }

        /// <summary>Width of single-line text in the given style, at the size it will be drawn at.</summary>
        private static float Measure(string text, GUIStyle style, int size, FontStyle weight)
        {
            if (style == null || string.IsNullOrEmpty(text))
            {
                return 0f;
            }

            // GUIStyles are shared objects, so size, weight and wrap are set only for CalcSize and
            // then restored. Wrap is turned off so the result is a single-line width.
            int keep = style.fontSize;
            var keepStyle = style.fontStyle;
            bool keepWrap = style.wordWrap;
            style.fontSize = size;
            style.fontStyle = weight;
            style.wordWrap = false;
            float result = style.CalcSize(new GUIContent(text)).x;
            style.fontSize = keep;
            style.fontStyle = keepStyle;
            style.wordWrap = keepWrap;
            return result;
        }

        /// <summary>
        /// A negative amount shrinks the rect, as Medal and the hammer beads do to inset their
        /// icons.
        /// </summary>
        internal static Rect Grow(Rect r, float by) => new Rect(r.x - by, r.y - by, r.width + by * 2, r.height + by * 2);

        private static Color Darken(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, c.a);

        /// <summary>
        /// The value is clamped to 0..1 before formatting, so anything above 1 shows as 100%. For
        /// example, 0.734 reads "73%".
        /// </summary>
        private static string Percent(double v) => (Math.Max(0, Math.Min(1, v)) * 100).ToString("0") + "%";

        /// <summary>A texture drawn in a given colour and restored afterwards.</summary>
        internal static void Tint(Rect r, Texture texture, Color tint)
        {
            // Drawing happens only on Repaint; layout and input events skip it.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }

            var old = GUI.color;
            GUI.color = tint;
            GUI.DrawTexture(r, texture, ScaleMode.StretchToFill, true);
            GUI.color = old;
        }

        private static void Text(Rect r, string text, GUIStyle style, Color ink, TextAnchor anchor = TextAnchor.MiddleLeft,
            int size = 0, FontStyle? weight = null, bool wrap = false)
        {
            // Empty text, a missing style or any non-Repaint event draws nothing.
            if (string.IsNullOrEmpty(text) || style == null || Event.current.type != EventType.Repaint)
            {
                return;
            }

            // All six style properties the label changes are saved and restored, because the
            // styles are shared with the rest of the UI.
            var keep = style.normal.textColor;
            var keepAnchor = style.alignment;
            int keepSize = style.fontSize;
            var keepStyle = style.fontStyle;
            bool keepWrap = style.wordWrap;
            var keepClipping = style.clipping;

            style.normal.textColor = ink;
            style.alignment = anchor;
            // A size of 0 keeps the style's own font size, and a null weight keeps its own font
            // style.
            if (size > 0)
            {
                style.fontSize = size;
            }

            if (weight.HasValue)
            {
                style.fontStyle = weight.Value;
            }

            style.wordWrap = wrap;
            // Overflow clipping lets text spill past its rect instead of being cut off, which the
            // tight label rects rely on.
            style.clipping = TextClipping.Overflow;
            GUI.Label(r, text, style);

            style.normal.textColor = keep;
            style.alignment = keepAnchor;
            style.fontSize = keepSize;
            style.fontStyle = keepStyle;
            style.wordWrap = keepWrap;
            style.clipping = keepClipping;
        }

        /// <summary>
        /// A display title, drawn through the skin's title style where the skin can
        /// set the text, and otherwise in the title style with its own drop shadow.
        /// </summary>
        private void Display(Rect r, string text, float size, Color ink, TextAnchor anchor, float shadow = 0.75f)
        {
            if (string.IsNullOrEmpty(text) || Event.current.type != EventType.Repaint)
            {
                return;
            }

            var skin = Ui._skin;
            // The skin's own title is used when it can render this text. Its shadow alpha is
            // scaled by the ink's alpha so a fading title fades its shadow too.
            if (skin != null && skin.CanTitle(text))
            {
                skin.Title(r, text, size, ink, anchor, shadow > 0 ? new Color(0, 0, 0, shadow * ink.a) : (Color?)null);
                return;
            }

            if (shadow > 0)
            {
                // The fallback draws at 72% of the display size, with the shadow offset 1 px right
                // and 2 px down under the ink.
                Text(new Rect(r.x + 1, r.y + 2, r.width, r.height), text, Ui._title,
                    new Color(0, 0, 0, shadow * ink.a), anchor, Mathf.RoundToInt(size * 0.72f), FontStyle.Bold);
            }

            Text(r, text, Ui._title, ink, anchor, Mathf.RoundToInt(size * 0.72f), FontStyle.Bold);
        }

        /// <summary>
        /// The view's palette. Bone is used for bright text and the needle, Ash for secondary text,
        /// Soot for ink on light surfaces, Gold and Ember for success and heat, Fail for misses and
        /// urgency, and Iron for the unlit step connectors.
        /// </summary>
        internal static readonly Color Bone = new Color(0.93f, 0.88f, 0.78f);
        internal static readonly Color Ash = new Color(0.66f, 0.6f, 0.52f);
        internal static readonly Color Soot = new Color(0.07f, 0.045f, 0.03f);
        internal static readonly Color Gold = new Color(1.00f, 0.80f, 0.34f);
        internal static readonly Color Ember = new Color(1.00f, 0.50f, 0.16f);
        internal static readonly Color Fail = new Color(0.96f, 0.40f, 0.30f);
        internal static readonly Color Iron = new Color(0.30f, 0.24f, 0.19f);
    }
}
