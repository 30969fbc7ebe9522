/*
 * Sums stopwatch ticks for named parts of the mod's per-frame work and, while on the map, turns
 * them into per-frame averages and worst single-frame costs, logging one summary line after each
 * 30-second window of unscaled time. Callers bracket work with Start and Stop, which add to shared
 * static arrays indexed by Part. Frame must then run once per frame to close that frame's totals,
 * and it ignores repeat calls in the same frame. Leaving the map drops the open window, and the
 * first frame back on the map resets every counter before counting resumes.
 */
using System.Diagnostics;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace TabsBannerlord.Plugin {
    /// <summary>
    /// Measures what this mod contributes to a Bannerlord tactical fight.
    ///
    /// <para>Totals are collected over a 30-second window on the map and logged with the frame
    /// rate, the time outside the mod, garbage collections and the display cap. Only completed
    /// measurements are counted.</para>
    /// </summary>
    internal static class PerfMonitor {
        /// <summary>
        /// Count is not a measured part; it sizes every per-part array, and Names must hold one
        /// label per part in the same order.
        /// </summary>
        public enum Part { Simulation, Interface, MapUpdate, MapRender, HeroBake, Count }

        private static readonly string[] Names = { "simulation", "interface", "map update", "map render", "hero bake" };
        /// <summary>
        /// Ticks and Calls add up over the whole window, while FrameTicks holds only the current
        /// frame and is folded into WorstTicks, the largest single-frame total per part.
        /// </summary>
        private static readonly long[] Ticks = new long[(int)Part.Count];
        private static readonly long[] FrameTicks = new long[(int)Part.Count];
        private static readonly long[] WorstTicks = new long[(int)Part.Count];
        private static readonly int[] Calls = new int[(int)Part.Count];
        /// <summary>
        /// A negative value means no window is open, which makes the next map frame start one.
        /// </summary>
        private static float _windowStart = -1f;
        private static int _frames, _slowFrames, _interfacePasses;
        private static int _lastFrame = -1;
        private static double _frameSeconds, _worstFrame;
        private static int _gcStart;
        private const float Window = 30f;

        public static long Start() { return Stopwatch.GetTimestamp(); }

        /// <summary>Record only work that completed, so one TABS exception cannot add a huge value.</summary>
        public static void Stop(Part part, long started) {
            // This is in raw stopwatch ticks; Report converts ticks to milliseconds with 1000 /
            // Stopwatch.Frequency.
            long elapsed = Stopwatch.GetTimestamp() - started;
            Ticks[(int)part] += elapsed;
            FrameTicks[(int)part] += elapsed;
            Calls[(int)part]++;
            if (part == Part.Interface) _interfacePasses++;
        }

        /// <summary>Call once per updated frame; the window restarts when the map is left.</summary>
        public static void Frame(bool onMap, ManualLogSource log) {
            // A second call in the same frame returns here, so frames are not counted twice.
            if (Time.frameCount == _lastFrame) return;
            _lastFrame = Time.frameCount;
            if (!onMap) {
                _windowStart = -1f;
                // Clearing here keeps work done off the map from counting toward the first map
                // frame's worst values.
                System.Array.Clear(FrameTicks, 0, FrameTicks.Length);
                return;
            }
            // The first frame on the map only starts a new window.
            if (_windowStart < 0f) { Reset(); return; }
            double frameSeconds = Time.unscaledDeltaTime;
            _frames++;
            _frameSeconds += frameSeconds;
            _worstFrame = System.Math.Max(_worstFrame, frameSeconds);
            // 1/45 s is about 22.2 ms, which the report prints as frames over 22 ms.
            if (frameSeconds > 1d / 45d) _slowFrames++;
            for (int index = 0; index < FrameTicks.Length; index++) {
                WorstTicks[index] = System.Math.Max(WorstTicks[index], FrameTicks[index]);
                FrameTicks[index] = 0L;
            }
            // For example, with a window started at 100 s, the first frame at or after 130 s logs
            // the report and restarts the window.
            if (Time.unscaledTime - _windowStart < Window || _frames == 0) return;
            try { log?.LogInfo(Report()); } catch (System.Exception) { /* measurement must never fault the mod */ }
            Reset();
        }

        private static string Report() {
            double tickMs = 1000d / Stopwatch.Frequency;
            var text = new StringBuilder();
            text.Append("[perf] ").Append((Time.unscaledTime - _windowStart).ToString("0"))
                .Append(" s on the map: ").Append((_frames / _frameSeconds).ToString("0.0"))
                .Append(" fps, frame ").Append((_frameSeconds * 1000d / _frames).ToString("0.0"))
                .Append(" ms (slowest ").Append((_worstFrame * 1000d).ToString("0")).Append(" ms; ")
                .Append(_slowFrames).Append(" frames over 22 ms). Mod per frame:");
            for (int part = 0; part < (int)Part.Count; part++) {
                // The average divides window ticks by frames; 2,000,000 ticks at a 10 MHz
                // frequency over 1,000 frames prints 0.20 ms.
                text.Append(' ').Append(Names[part]).Append(' ').Append((Ticks[part] * tickMs / _frames).ToString("0.00"))
                    .Append(" ms (worst ").Append((WorstTicks[part] * tickMs).ToString("0.0")).Append(')')
                    .Append(part < (int)Part.Count - 1 ? "," : ".");
            }
            // Only simulation and interface are added, because the report counts map and hero time
            // inside the interface and adding them again would count it twice.
            double mod = (Ticks[(int)Part.Simulation] + Ticks[(int)Part.Interface]) * tickMs / _frames;
            text.Append(" The interface includes the map update, render and hero bake. Outside the mod (TABS and Unity): ")
                .Append(System.Math.Max(0d, _frameSeconds * 1000d / _frames - mod).ToString("0.0"))
                .Append(" ms a frame.");
            text.Append(" Interface passes per frame ").Append((_interfacePasses / (double)_frames).ToString("0.0"))
                .Append(", map renders ").Append(Calls[(int)Part.MapRender])
                .Append(". GC: ").Append(System.GC.CollectionCount(0) - _gcStart)
                .Append(" collections, heap ").Append((System.GC.GetTotalMemory(false) / 1048576.0).ToString("0"))
                .Append(" MB. Cap: target frame rate ").Append(Application.targetFrameRate).Append(", VSync ")
                .Append(QualitySettings.vSyncCount).Append(", screen ").Append(Screen.width).Append('x').Append(Screen.height)
                .Append(" at ").Append(Screen.currentResolution.refreshRate).Append(" Hz.");
            return text.ToString();
        }

        private static void Reset() {
            _windowStart = Time.unscaledTime;
            _frames = _slowFrames = _interfacePasses = 0;
            _frameSeconds = _worstFrame = 0d;
            System.Array.Clear(Ticks, 0, Ticks.Length);
            System.Array.Clear(FrameTicks, 0, FrameTicks.Length);
            System.Array.Clear(WorstTicks, 0, WorstTicks.Length);
            System.Array.Clear(Calls, 0, Calls.Length);
            // Report prints the generation-0 collection count minus this starting value.
            _gcStart = System.GC.CollectionCount(0);
        }
    }
}
