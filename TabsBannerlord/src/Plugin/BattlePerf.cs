using System.Diagnostics;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace TabsBannerlord.Plugin {
    /// <summary>
    /// Measures what this mod contributes to a fought battle: totals per part over a 20-second
    /// window, logged with the frame rate, and the overlay text shown while the overlay is on.
    /// </summary>
    internal static class BattlePerf {
        /// <summary>Count must stay last; Names lists one label per part in the same order.</summary>
        public enum Part { BattleUpdate, FireHooks, GuiInput, GuiRepaint, Interface, InterfaceLayout, InterfacePaint, Paths, PhysicsStep, SiegePlan, SiegeScan, SiegeWork, Steering, Count }

        private static readonly string[] Names = { "battle update", "fire hooks", "gui input", "gui repaint", "interface", "interface layout", "interface paint", "paths", "physics step", "siege plan", "siege scan", "siege work", "steering" };
        private static readonly long[] Ticks = new long[(int)Part.Count];
        private static readonly int[] Calls = new int[(int)Part.Count];
        private static float _windowStart = -1f, _nextOverlay;
        private static int _frames, _lastFrame = -1;
        private static double _frameSeconds;
        private const float Window = 20f;

        /// <summary>The last overlay report; the same instance until it is rebuilt (once a second).</summary>
        public static string OverlayText { get; private set; }

        /// <summary>True while a battle is being measured.</summary>
        public static bool Active => _windowStart >= 0f;

        public static long Start() { return Stopwatch.GetTimestamp(); }

        /// <summary>Records only completed work; a throw between Start and Stop adds nothing.</summary>
        public static void Stop(Part part, long started) {
            if (!Active) return;
            Ticks[(int)part] += Stopwatch.GetTimestamp() - started;
            Calls[(int)part]++;
        }

        /// <summary>Call once per updated frame; the window restarts when no battle runs.</summary>
        public static void Frame(BattleSession battle, bool show, ManualLogSource log) {
            if (Time.frameCount == _lastFrame) return;
            _lastFrame = Time.frameCount;
            if (battle == null) { _windowStart = -1f; OverlayText = null; return; }
            if (!Active) { Reset(); return; }
            _frames++;
            _frameSeconds += Time.unscaledDeltaTime;
            try {
                if (show && Time.unscaledTime >= _nextOverlay) { OverlayText = Report(battle); _nextOverlay = Time.unscaledTime + 1f; }
                if (Time.unscaledTime - _windowStart < Window) return;
                log?.LogInfo(Report(battle));
            } catch (System.Exception) { /* measurement must never fault the mod */ }
            Reset();
        }

        private static string Report(BattleSession battle) {
            double tickMs = 1000d / Stopwatch.Frequency;
            var text = new StringBuilder();
            text.Append("[battle perf] ").Append(battle.Phase).Append(", ").Append((Time.unscaledTime - _windowStart).ToString("0"))
                .Append(" s: ").Append((_frames / System.Math.Max(_frameSeconds, 1e-6)).ToString("0.0")).Append(" fps, frame ")
                .Append((_frameSeconds * 1000d / _frames).ToString("0.0")).Append(" ms. Mod per frame:");
            for (int part = 0; part < (int)Part.Count; part++) {
                if (Calls[part] == 0) continue;
                text.Append("\n  ").Append(Names[part]).Append(' ').Append((Ticks[part] * tickMs / _frames).ToString("0.00"))
                    .Append(" ms (").Append((Calls[part] / (double)_frames).ToString("0.#")).Append(" calls)");
            }
            return text.ToString();
        }

        private static void Reset() {
            _windowStart = Time.unscaledTime;
            _frames = 0;
            _frameSeconds = 0d;
            System.Array.Clear(Ticks, 0, Ticks.Length);
            System.Array.Clear(Calls, 0, Calls.Length);
        }
    }
}
