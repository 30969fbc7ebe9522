/*
 * Times the return from a battle in two phases that run in order. Begin starts a stopwatch, each
 * Step logs how long it took since the previous one, and StepsDone writes one summary line, stops
 * the stopwatch and starts watching frames. Frame must then be called once per frame: it counts
 * slow frames until Watch seconds have passed, logs a second line and stops. Cancel stops both
 * phases without logging, and SceneBack only logs a line.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Times what's between finishing a battle and TABS's menu being back: the slow steps until then,
    /// and the slow frames (by Time.unscaledDeltaTime) in the seconds after.
    /// </summary>
    internal static class ReturnTimer
    {
        /// <summary>
        /// Seconds of frames watched after StepsDone; a frame is slow when its unscaled delta time
        /// is over Slow seconds.
        /// </summary>
        private const float Watch = 12f;
        private const float Slow = 0.1f;
        private static readonly Stopwatch Clock = new Stopwatch();
        private static readonly StringBuilder Steps = new StringBuilder();
        private static readonly StringBuilder Hitches = new StringBuilder();
        private static long _last;
        /// <summary>
        /// A negative value means no frames are being watched, so Frame does nothing.
        /// </summary>
        private static float _watchFrom = -1f;
        private static int _gcStart;
        private static int _slowFrames, _frames;
        private static double _slowSeconds, _worst;
        private static string _what = "";

        public static void Begin(string what)
        {
            _what = what;
            Clock.Reset();
            Clock.Start();
            _last = 0;
            Steps.Length = 0;
            // Gen-0 collection count now, so the report can give the number of collections since.
            _gcStart = GC.CollectionCount(0);
            _watchFrom = -1f;
        }

        /// <summary>A battle that went on; nothing is reported and nothing is watched.</summary>
        public static void Cancel()
        {
            Clock.Reset();
            _watchFrom = -1f;
        }

        /// <summary>Records a step that took 5 ms or more since the one before.</summary>
        public static void Step(string name)
        {
            // The clock only runs between Begin and StepsDone, so a Step outside that window is
            // dropped.
            if (!Clock.IsRunning) return;
            long now = Clock.ElapsedMilliseconds;
            // For example, _last at 120 and now at 127 gives 7 ms, which is recorded; 3 ms would
            // still move _last on but not be recorded.
            long took = now - _last;
            _last = now;
            if (took >= 5) Steps.Append(' ').Append(name).Append(' ')
                .Append(took.ToString(CultureInfo.InvariantCulture)).Append(" ms;");
        }

        public static void StepsDone(ManualLogSource log)
        {
            if (!Clock.IsRunning) return;
            try
            {
                log?.LogInfo("[return] from the " + _what + ":"
                    + (Steps.Length == 0 ? " nothing slow;" : Steps.ToString())
                    + " " + Clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)
                    + " ms in all, " + (GC.CollectionCount(0) - _gcStart)
                    + " collections, heap " + (GC.GetTotalMemory(false) / 1048576.0)
                        .ToString("0", CultureInfo.InvariantCulture) + " MB.");
            }
            catch (Exception) { }
            // Resetting stops the clock, so later Step or StepsDone calls are ignored until the
            // next Begin.
            Clock.Reset();
            _watchFrom = Time.unscaledTime;
            _slowFrames = _frames = 0;
            _slowSeconds = _worst = 0;
            Hitches.Length = 0;
            _gcStart = GC.CollectionCount(0);
        }

        public static void SceneBack(ManualLogSource log, float seconds, bool back)
        {
            try
            {
                log?.LogInfo("[return] " + (back ? "TABS's menu scene was back after " : "still waiting for TABS's menu scene after ")
                    + seconds.ToString("0.0", CultureInfo.InvariantCulture) + " s.");
            }
            catch (Exception) { }
        }

        public static void Frame(ManualLogSource log, bool loading)
        {
            if (_watchFrom < 0f) return;
            // Seconds since StepsDone started the watch.
            var t = Time.unscaledTime - _watchFrom;
            double dt = Time.unscaledDeltaTime;
            _frames++;
            // For example, a 250 ms frame adds 0.25 s to the slow total and becomes the worst
            // frame if it is the longest so far.
            if (dt > Slow)
            {
                _slowFrames++;
                _slowSeconds += dt;
                _worst = Math.Max(_worst, dt);
                // The length is checked before appending, so the hitch list can run slightly past
                // 1500 characters but stops growing after that.
                if (Hitches.Length < 1500) Hitches.Append(' ')
                    .Append(t.ToString("0.0", CultureInfo.InvariantCulture)).Append(" s: ")
                    .Append((dt * 1000).ToString("0", CultureInfo.InvariantCulture)).Append(" ms")
                    .Append(loading ? " (TABS loading)" : "").Append(';');
            }
            if (t < Watch) return;
            try
            {
                log?.LogInfo("[return] the " + Watch.ToString("0", CultureInfo.InvariantCulture) + " s after the " + _what + ": "
                    + _frames + " frames, " + _slowFrames + " slow (" + _slowSeconds.ToString("0.0", CultureInfo.InvariantCulture)
                    + " s, worst " + (_worst * 1000).ToString("0", CultureInfo.InvariantCulture) + " ms), "
                    + (GC.CollectionCount(0) - _gcStart) + " collections." + (Hitches.Length > 0 ? Hitches.ToString() : ""));
            }
            catch (Exception) { }
            // The watch ends after its one report.
            _watchFrom = -1f;
        }
    }
}
