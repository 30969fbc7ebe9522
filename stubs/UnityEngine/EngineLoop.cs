// Stand-in for the game engine: the frame loop the host drives (messages, coroutines, fixed steps, GUI events,
// queued input, deferred Destroy), and the engine's Time, Input, Screen, Application, Cursor and Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>One control drawn in the last frame: its kind, its text and its rect on the screen.</summary>
    public sealed class DrawItem
    {
        public string Kind;
        public string Text;
        public Rect ScreenRect;
        public bool Enabled;
        public override string ToString() =>
            $"{Kind}{(Enabled ? "" : " (disabled)")} \"{Text}\" [{ScreenRect.x:0},{ScreenRect.y:0} {ScreenRect.width:0}x{ScreenRect.height:0}]";
    }

    /// <summary>
    /// The engine's main loop, run by the host one frame at a time. A frame runs Start (once), Update, the coroutines,
    /// LateUpdate, FixedUpdate at its fixed step, then OnGUI once per event (Layout, the input events, Repaint),
    /// then the end-of-frame coroutines and the deferred Destroy calls. Time advances by a fixed step.
    /// Each queued input is delivered in its own frame, in the order queued.
    /// </summary>
    public static class EngineLoop
    {
        static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> Routines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> Doomed = new List<(Object, float)>();
        static readonly Queue<List<Event>> Pending = new Queue<List<Event>>();
        static readonly Dictionary<Type, MethodInfo[]> Messages = new Dictionary<Type, MethodInfo[]>();
        static List<DrawItem> _drawn = new List<DrawItem>();
        static float _fixedClock;

        /// <summary>Seconds a frame lasts (default 1/60).</summary>
        public static float FrameStep = 1f / 60f;
        /// <summary>The folder Application.dataPath points at.</summary>
        public static string DataFolder = Environment.CurrentDirectory;
        /// <summary>Set when the program asked to quit.</summary>
        public static bool QuitRequested { get; internal set; }
        /// <summary>Everything drawn by OnGUI in the last frame's Repaint, in drawing order.</summary>
        public static IReadOnlyList<DrawItem> LastFrame => _drawn;
        internal static List<DrawItem> Recording;

        public static void QueueMouseClick(Vector2 position, int button = 0) => Pending.Enqueue(new List<Event>
        {
            new Event { type = EventType.MouseDown, ScreenMouse = position, button = button },
            new Event { type = EventType.MouseUp, ScreenMouse = position, button = button },
        });

        public static void QueueKey(KeyCode key) => Pending.Enqueue(new List<Event>
        {
            new Event { type = EventType.KeyDown, keyCode = key },
            new Event { type = EventType.KeyUp, keyCode = key },
        });

        /// <summary>The key goes down in the next frame, stays down for that many frames, and comes up in the frame after.</summary>
        public static void QueueKeyHold(KeyCode key, int frames)
        {
            Pending.Enqueue(new List<Event> { new Event { type = EventType.KeyDown, keyCode = key } });
            for (int i = 1; i < frames; i++) Pending.Enqueue(new List<Event>());
            Pending.Enqueue(new List<Event> { new Event { type = EventType.KeyUp, keyCode = key } });
        }

        public static void QueueText(string text)
        {
            var batch = new List<Event>();
            foreach (char ch in text)
            {
                batch.Add(new Event { type = EventType.KeyDown, character = ch, keyCode = ch == '\n' ? KeyCode.Return : KeyCode.None });
                if (ch == '\n') batch.Add(new Event { type = EventType.KeyUp, keyCode = KeyCode.Return });
            }
            Pending.Enqueue(batch);
        }

        public static void QueueScroll(Vector2 position, float lines) => Pending.Enqueue(new List<Event>
        {
            new Event { type = EventType.ScrollWheel, ScreenMouse = position, delta = new Vector2(0f, lines) },
        });

        public static void RunFrame()
        {
            List<Event> inputs = Pending.Count > 0 ? Pending.Dequeue() : new List<Event>();
            float step = Time.captureFramerate > 0 ? 1f / Time.captureFramerate : FrameStep;
            Time.Advance(step);
            Input.BeginFrame(inputs);

            foreach (var mb in Snapshot())
                if (!mb._started && mb.isActiveAndEnabled) { mb._started = true; Send(mb, Message.Start); }
            foreach (var mb in Snapshot()) if (mb.isActiveAndEnabled) Send(mb, Message.Update);
            StepRoutines(false);
            foreach (var mb in Snapshot()) if (mb.isActiveAndEnabled) Send(mb, Message.LateUpdate);
            // FixedUpdate runs here after LateUpdate, but Unity runs its fixed steps before Update
            // in a frame. So Update sees the results of this frame's fixed steps only in the next
            // frame.
            Time.InFixedStep = true;
            while (_fixedClock + Time.fixedDeltaTime <= Time.time + 1e-5f)
            {
                _fixedClock += Time.fixedDeltaTime;
                foreach (var mb in Snapshot()) if (mb.isActiveAndEnabled) Send(mb, Message.FixedUpdate);
            }
            Time.InFixedStep = false;

            var events = new List<Event> { new Event { type = EventType.Layout } };
            events.AddRange(inputs);
            events.Add(new Event { type = EventType.Repaint });
            var record = new List<DrawItem>();
            foreach (var e in events)
            {
                if (!e.ScreenMouseSet) e.ScreenMouse = Input.GuiMouse;
                Recording = e.type == EventType.Repaint ? record : null;
                foreach (var mb in Snapshot())
                {
                    if (!mb.isActiveAndEnabled || Method(mb, Message.OnGUI) == null) continue;
                    if (e.type == EventType.Layout && !mb.useGUILayout) continue;
                    GUI.BeginPass();
                    Event.current = e;
                    Send(mb, Message.OnGUI);
                    Event.current = null;
                }
                if (e.rawType == EventType.MouseUp) GUIUtility.hotControl = 0;
                if (e.rawType == EventType.Repaint) GUIUtility.EndRepaint();
            }
            Recording = null;
            _drawn = record;

            StepRoutines(true);
            for (int i = 0; i < Doomed.Count; i++)
            {
                if (Doomed[i].at > Time.time + 1e-5f) continue;
                Object o = Doomed[i].obj;
                Doomed.RemoveAt(i--);
                if (Object.Alive(o)) o.DestroyNow();
            }
            Behaviours.RemoveAll(b => b._destroyed);
        }

        static MonoBehaviour[] Snapshot() => Behaviours.ToArray();

        internal static void Register(MonoBehaviour mb) => Behaviours.Add(mb);
        internal static void QueueDestroy(Object obj, float delay) => Doomed.Add((obj, Time.time + delay));

        static MethodInfo Method(MonoBehaviour mb, Message m)
        {
            Type type = mb.GetType();
            if (!Messages.TryGetValue(type, out var table))
            {
                var names = Enum.GetNames(typeof(Message));
                table = new MethodInfo[names.Length];
                for (int i = 0; i < names.Length; i++)
                    for (Type t = type; t != null && t != typeof(MonoBehaviour) && table[i] == null; t = t.BaseType)
                        foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (mi.Name == names[i] && mi.GetParameters().Length <= 1 && !mi.ContainsGenericParameters) { table[i] = mi; break; }
                Messages[type] = table;
            }
            return table[(int)m];
        }

        internal static void Send(MonoBehaviour mb, Message m, object arg = null)
        {
            MethodInfo mi = Method(mb, m);
            if (mi == null) return;
            try
            {
                object result = mi.Invoke(mb, mi.GetParameters().Length == 0 ? null : new[] { arg });
                if (m == Message.Start && result is IEnumerator routine) StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            Advance(co);
            if (!co.Done) Routines.Add(co);
            return co;
        }

        // Runs the coroutine until its next yield and records what it waits for.
        static void Advance(Coroutine co)
        {
            while (co.Frames.Count > 0)
            {
                IEnumerator top = co.Frames.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); co.Done = true; return; }
                if (!more) { co.Frames.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { co.Frames.Push(nested); continue; }
                co.Waiting = y;
                co.YieldFrame = Time.frameCount;
                if (y is WaitForSecondsRealtime w) co.ResumeAt = Time.unscaledTime + w.Seconds;
                return;
            }
            co.Done = true;
        }

        static void StepRoutines(bool endOfFrame)
        {
            foreach (var co in Routines.ToArray())
            {
                if (co.Done) continue;
                if (!Object.Alive(co.Owner) || !co.Owner.gameObject.activeInHierarchy) { co.Done = true; continue; }
                bool ready = co.Waiting switch
                {
                    WaitForEndOfFrame _ => endOfFrame,
                    WaitForSecondsRealtime _ => !endOfFrame && Time.unscaledTime >= co.ResumeAt - 1e-5f,
                    Coroutine other => !endOfFrame && other.Done,
                    _ => !endOfFrame && Time.frameCount > co.YieldFrame,
                };
                if (ready) Advance(co);
            }
            Routines.RemoveAll(c => c.Done);
        }
    }

    public static class Time
    {
        static float _time, _delta;
        internal static bool InFixedStep;
        public static int frameCount { get; private set; }
        public static float time => _time;
        public static float unscaledTime => _time;
        /// <summary>
        /// realtimeSinceStartup gives the same stepped clock as time, so no wall-clock time passes
        /// between frames. In Unity it follows the real clock.
        /// </summary>
        public static float realtimeSinceStartup => _time;
        public static float deltaTime => InFixedStep ? fixedDeltaTime : _delta;
        public static float unscaledDeltaTime => _delta;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int captureFramerate { get; set; }
        internal static void Advance(float step) { _delta = step; _time += step; frameCount++; }
    }

    public static class Input
    {
        // Keys pressed in this frame; keys still down from an earlier frame (a KeyDown not yet followed by its KeyUp).
        static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>(), Held = new HashSet<KeyCode>();
        static readonly HashSet<int> MouseDown = new HashSet<int>();
        internal static Vector2 GuiMouse;

        internal static void BeginFrame(List<Event> inputs)
        {
            Down.Clear();
            MouseDown.Clear();
            mouseScrollDelta = Vector2.zero;
            foreach (var e in inputs)
            {
                if (e.type == EventType.KeyDown && e.keyCode != KeyCode.None) { Down.Add(e.keyCode); Held.Add(e.keyCode); }
                if (e.type == EventType.KeyUp) Held.Remove(e.keyCode);
                if (e.type == EventType.MouseDown) { MouseDown.Add(e.button); GuiMouse = e.ScreenMouse; }
                if (e.type == EventType.ScrollWheel) { mouseScrollDelta = new Vector2(0f, -e.delta.y); GuiMouse = e.ScreenMouse; }
            }
        }

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKey(KeyCode key) => Down.Contains(key) || Held.Contains(key);
        public static bool GetMouseButtonDown(int button) => MouseDown.Contains(button);
        /// <summary>
        /// This is true only in the frame the button went down, because the stub keeps no held
        /// buttons. Unity keeps it true for every frame the button stays down.
        /// </summary>
        public static bool GetMouseButton(int button) => MouseDown.Contains(button);
        public static bool anyKeyDown => Down.Count > 0 || MouseDown.Count > 0;
        /// <summary>Pixels from the bottom-left corner, as the engine reports it.</summary>
        public static Vector3 mousePosition => new Vector3(GuiMouse.x, Screen.height - GuiMouse.y, 0f);
        public static Vector2 mouseScrollDelta { get; private set; }
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
    }

    public static class Screen
    {
        /// <summary>Screen size in pixels; the host may change it (default 1600x900).</summary>
        public static int width { get; set; } = 1600;
        public static int height { get; set; } = 900;
        /// <summary>
        /// refreshRate is always 60 here, while Unity reports the display's actual rate.
        /// </summary>
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
    }

    public static class Application
    {
        public static string dataPath => EngineLoop.DataFolder;
        /// <summary>
        /// isPlaying is always true here. In Unity it is false outside Play mode in the editor.
        /// </summary>
        public static bool isPlaying => true;
        public static int targetFrameRate { get; set; } = -1;
        public static string unityVersion => "stand-in";
        /// <summary>
        /// Quit only sets QuitRequested here and the loop keeps running, while Unity closes the
        /// player.
        /// </summary>
        public static void Quit() => EngineLoop.QuitRequested = true;
        /// <summary>
        /// The address is only printed to the console here, while Unity opens it.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("[Engine] Open URL: " + url);
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }
}
