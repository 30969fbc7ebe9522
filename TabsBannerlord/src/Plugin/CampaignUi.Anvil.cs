/*
 * Runs the anvil forging minigame. Space presses and left clicks on the stage become presses and
 * holds. These move the host's AnvilWork record through the Heat, Hammer, Quench and Done phases.
 * The finished work is then graded and sent to the campaign. All progress lives on
 * CampaignUi._anvil, which this panel reads and writes through mirror properties, so a null _anvil
 * means no minigame is open. OpenAnvil must run before DrawAnvil, which is called once per GUI
 * event. DrawAnvil advances time only on Repaint and applies any press afterwards.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Content;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The anvil minigame — an adapter from Unity input onto the engine-free
    /// <see cref="AnvilView"/>. The key is read here and only read here.
    /// </summary>
    internal sealed class AnvilPanel
    {
        private readonly CampaignUi Ui;
        private readonly AnvilView _view;

        internal AnvilPanel(CampaignUi host)
        {
            Ui = host;
            _view = new AnvilView(host);
        }


        // Campaign-state access, mirrored from CampaignUi.

        private TabsBannerlord.Core.Campaign.Campaign C => Ui.C;
        /// <summary>
        /// Each of these reads the host's field fresh on every access, so CancelAnvil nulling
        /// Ui._anvil is seen here at once.
        /// </summary>
        private CampaignUi.AnvilWork _anvil => Ui._anvil;
        private System.Random _anvilRandom => Ui._anvilRandom;
        private TabsBannerlord.Core.Content.WeaponClass _smithClass => Ui._smithClass;
        private string _smithName => Ui._smithName;
        private string[] _smithParts => Ui._smithParts;


        internal bool AnvilOpen => _anvil != null;

        internal void CancelAnvil()
        {
            Ui._anvil = null;
        }

        internal void OpenAnvil(TabsBannerlord.Core.State.Hero smith,
            TabsBannerlord.Core.State.CraftingOrderState order, string title,
            ForgingSetup setup)
        {
            // A null order means free forging. OrderId then becomes an empty string, which
            // FinishQuench later uses to choose Forge over CompleteOrder. The parts array is
            // cloned so later changes to the host's part selection leave the work in progress
            // untouched.
            Ui._anvil = new CampaignUi.AnvilWork
            {
                SmithId = smith.Id,
                OrderId = order?.Id ?? "",
                Name = _smithName,
                Title = title,
                Class = order?.Class ?? _smithClass,
                Parts = (string[])_smithParts.Clone(),
                Setup = setup,
                SmithName = smith.Name ?? "",
                SmithSkill = smith.Skill("smithing")
            };
            // Falls back to the class value's own ToString when Smithing returns no definition for
            // it.
            Ui._anvil.ClassName = Smithing.ClassDef(Ui._anvil.Class)?.Name ?? Ui._anvil.Class.ToString();
            // Picks a target before the first frame, so the Hammer phase always has one to judge
            // against.
            NextAnvilTarget();
        }

        internal void NextAnvilTarget()
        {
            // Keeps the whole hit window inside 0.08 to 0.92 of the track. With Window 0.2, half
            // is 0.1, so the target lands between 0.18 and 0.82.
            float half = (float)_anvil.Setup.Window / 2f;
            _anvil.Target = Mathf.Lerp(0.08f + half, 0.92f - half,
                (float)_anvilRandom.NextDouble());
        }


        // ----- Drawing + input ------------------------------------------

        internal void DrawAnvil(Rect r)
        {
            var a = _anvil;
            Event e = Event.current;
            _view.Layout(r);
            Rect body = _view.Stage;

            // The spacebar and a left click on the stage both count as a
            // press; holding either pumps the bellows.
            bool pressed = false;
            // Once the work is Done, input is left for the view to handle.
            if (a.Phase != CampaignUi.AnvilPhase.Done)
            {
                if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Space)
                {
                    // Only the first KeyDown of a hold counts as a press; repeated KeyDown events
                    // while the key stays down only keep KeyHeld set.
                    if (!a.KeyHeld)
                        pressed = true;
                    a.KeyHeld = true;
                    e.Use();
                }
                if (e.type == EventType.KeyUp && e.keyCode == KeyCode.Space)
                {
                    a.KeyHeld = false;
                    e.Use();
                }
                if (e.type == EventType.MouseDown && e.button == 0
                    && body.Contains(e.mousePosition))
                {
                    pressed = true;
                    e.Use();
                }
            }

            // Merges the event-driven flag with polled key and mouse state, so a hold is still
            // seen on events that are not key or mouse events.
            bool holding = a.KeyHeld || Input.GetKey(KeyCode.Space)
                || (Input.GetMouseButton(0) && body.Contains(e.mousePosition));
            // Holding is stored only during Heat, while the raw holding value still goes to
            // StepAnvil.
            a.Holding = holding && a.Phase == CampaignUi.AnvilPhase.Heat;

            // Steps only on Repaint, so time advances once per frame. dt is capped at 0.1 seconds
            // so a stalled frame cannot jump heat or the marker far ahead.
            if (e.type == EventType.Repaint)
                StepAnvil(Mathf.Min(0.1f, Time.unscaledDeltaTime), holding);

            // The press is applied after the step, so a strike is judged against the marker
            // position just updated.
            if (pressed)
                PressAnvil();

            // When the view's Draw returns true, the work in progress is discarded.
            if (_view.Draw(r))
                CancelAnvil();
        }

        internal void StepAnvil(float dt, bool holding)
        {
            var a = _anvil;
            // A missing anvil or a zero or negative dt changes nothing.
            if (a == null || dt <= 0)
                return;
            a.Clock += dt;
            a.PhaseClock += dt;
            if (a.FlashTime > 0) a.FlashTime -= dt;
            if (a.BurstTime > 0) a.BurstTime -= dt;
            if (a.PlungeTime > 0) a.PlungeTime -= dt;
            var su = a.Setup;

            switch (a.Phase)
            {
                case CampaignUi.AnvilPhase.Heat:
                    if (holding) a.Started = true;
                    // Until the first hold, the phase clock is pinned at zero, so the heat timer
                    // does not run before the player starts.
                    if (!a.Started)
                    {
                        a.PhaseClock = 0;
                        break;
                    }
                    // Heat rises 0.55 per second while held and falls by Cooling per second
                    // otherwise. With Cooling 0.2, 0.1 seconds released from 0.5 gives 0.48.
                    a.Heat = Mathf.Clamp01(a.Heat + (holding ? 0.55f : -(float)su.Cooling) * dt);
                    // InBand collects the seconds spent within the working band; FinishQuench
                    // turns it into the heat score.
                    if (a.Heat >= su.HeatLow && a.Heat <= su.HeatHigh) a.InBand += dt;
                    a.HeatWarning = a.Heat > su.HeatHigh
                        ? (holding ? "Too hot! Let go of the bellows." : "Too hot, cooling…")
                        : a.Heat < su.HeatLow
                            ? (holding ? "Heating…" : "Too cold! Pump the bellows.")
                            : "Working heat. Hold it there.";
                    if (a.PhaseClock >= su.HeatSeconds)
                    {
                        a.Phase = CampaignUi.AnvilPhase.Hammer;
                        a.PhaseClock = 0; a.Pause = 0.5f;
                    }
                    break;

                case CampaignUi.AnvilPhase.Hammer:
                    if (a.Pause > 0) { a.Pause -= dt; break; }
                    // The marker ping-pongs across 0 to 1. With Sweep 1.3, pos is 1.3 and the
                    // marker is 2 - 1.3 = 0.7.
                    a.Sweep += dt * (float)su.Speed;
                    float pos = Mathf.Repeat(a.Sweep, 2f);
                    a.Marker = pos < 1f ? pos : 2f - pos;
                    break;

                case CampaignUi.AnvilPhase.Quench:
                    if (a.Pause > 0) { a.Pause -= dt; break; }
                    // The needle runs from 0 to 1 at QuenchSpeed; reaching 1 finishes the quench
                    // without a press.
                    a.Needle += dt * (float)su.QuenchSpeed;
                    if (a.Needle >= 1f)
                    {
                        a.Needle = 1f;
                        FinishQuench();
                    }
                    break;
            }
        }

        internal void PressAnvil()
        {
            var a = _anvil;
            if (a == null)
                return;

            // Presses made during the pause after a strike are ignored.
            if (a.Phase == CampaignUi.AnvilPhase.Hammer && a.Pause <= 0)
            {
                float off = Mathf.Abs(a.Marker - a.Target);
                a.Offsets.Add(off);
                double hit = Smithing.HitAccuracy(off, a.Setup.Window, a.Setup.Perfect);
                // Only a full-accuracy hit extends the streak. Any lesser hit counts as a Good
                // even when its label reads Glancing.
                if (hit >= 1d) { a.Perfects++; a.Streak++; }
                else if (hit > 0d) { a.Goods++; a.Streak = 0; }
                else { a.Misses++; a.Streak = 0; }
                a.BestStreak = Math.Max(a.BestStreak, a.Streak);

                a.Flash = hit >= 1d
                    ? (a.Streak >= 2 ? "Perfect ×" + a.Streak + "!" : "Perfect!")
                    : hit >= 0.65d ? "Good" : hit > 0d ? "Glancing" : "Miss";
                a.FlashColour = hit >= 1d ? AnvilView.Gold
                    : hit > 0d ? AnvilView.Bone : AnvilView.Fail;
                a.FlashTime = 0.7f;
                a.BurstTime = 0.55f;
                a.BurstPower = hit >= 1d ? 1f : hit > 0d ? 0.5f : 0f;
                Ui.PlayUi(hit >= 1d ? UiSound.Confirm : hit > 0d ? UiSound.Click : UiSound.Deny);
                // The pause blocks the next press and also freezes the marker, because StepAnvil
                // skips the sweep while Pause is positive.
                a.Pause = 0.35f;

                // The number of recorded offsets is the strike count, so the last strike moves on
                // to Quench instead of choosing a new target.
                if (a.Offsets.Count >= a.Setup.Strikes)
                {
                    a.Phase = CampaignUi.AnvilPhase.Quench;
                    a.PhaseClock = 0; a.Pause = 0.6f; a.Needle = 0;
                }
                else
                    NextAnvilTarget();
            }
            else if (a.Phase == CampaignUi.AnvilPhase.Quench && a.Pause <= 0)
                FinishQuench();
        }

        internal void FinishQuench()
        {
            var a = _anvil;
            // The quench is judged by how far the needle stopped from QuenchCentre, either on a
            // press or at 1 if it ran out.
            a.QuenchOffset = Mathf.Abs(a.Needle - (float)a.Setup.QuenchCentre);
            // The plunge happens as the work goes in.
            a.PlungeTime = 1.2f;

            var work = new ForgingWork
            {
                Heat = Math.Round(Mathf.Clamp01(a.InBand / (float)a.Setup.HeatSeconds), 4),
                StrikeOffsets = a.Offsets.Select(o => Math.Round(o, 4)).ToList(),
                QuenchOffset = Math.Round(a.QuenchOffset, 4)
            };
            // The score is computed whatever the command returns, but Quality is set only when the
            // command succeeds.
            a.Score = Smithing.WorkScore(work, a.Setup);
            // Order work is the same motion, graded the same way; only the
            // campaign command differs.
            a.Result = a.OrderId.Length == 0
                ? C.Forge(a.SmithId, a.Class, a.Parts, a.Name, work)
                : C.CompleteOrder(a.SmithId, a.OrderId, a.Parts, a.Name, work);
            if (a.Result.Ok)
                a.Quality = Smithing.QualityFor(a.Score, a.Setup.Ceiling);

            Ui.CommandFeedback(a.Result);
            // If the campaign no longer lists the order after this command, the host's selected
            // order and its scroll position are reset.
            if (a.OrderId.Length > 0
                && C.Order(a.OrderId) == null)
            {
                Ui._smithOrderId = "";
                Ui._smithBodyScroll = Vector2.zero;
            }
            // Done stops both input handling and stepping.
            a.Phase = CampaignUi.AnvilPhase.Done;
        }


        /// <summary>The pure forecast for the current anvil work.</summary>
        internal double Forecast() => AnvilView.Forecast(_anvil);
    }
}
