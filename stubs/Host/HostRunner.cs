// The host example: stands in for the game and its loader. It lays out a work folder, builds the game's main menu,
// creates each [BepInPlugin] class of TabsBannerlord.dll on a GameObject, and runs the engine's frames, feeding the
// input of script commands. Everything printed (the plugin's log too) goes to the console and to the command's result.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Host
{
    /// <summary>
    /// Script commands: <c>click &lt;text&gt;</c>, <c>clickat &lt;x&gt; &lt;y&gt;</c>, <c>rightclickat &lt;x&gt; &lt;y&gt;</c>,
    /// <c>scroll &lt;x&gt; &lt;y&gt; &lt;lines&gt;</c>, <c>key &lt;KeyCode&gt;</c>, <c>hold &lt;KeyCode&gt; &lt;frames&gt;</c>,
    /// <c>type &lt;text&gt;</c>, <c>frames &lt;n&gt;</c>, <c>screen</c>; a line starting with <c>#</c> is a comment.
    /// </summary>
    public sealed class HostRunner : IDisposable
    {
        /// <summary>Frames run after each input command, so the input is consumed and the screen shows its result.</summary>
        public const int SettleFrames = 3;

        readonly StringBuilder _printed = new StringBuilder();
        readonly TextWriter _out = Console.Out, _error = Console.Error;
        GameObject _manager;

        /// <summary>What was printed while the host started: the plugin's log of its Awake.</summary>
        public string StartLog { get; private set; }

        public static HostRunner Start(string workDir)
        {
            var host = new HostRunner();
            Console.SetOut(new Tee(host._out, host._printed));
            Console.SetError(new Tee(host._error, host._printed));
            // 1. The work folder, and the loader's and the engine's folders in it.
            string root = Path.Combine(Path.GetFullPath(workDir), "BepInEx");
            Paths.BepInExRootPath = root;
            Paths.ConfigPath = Directory.CreateDirectory(Path.Combine(root, "config")).FullName;
            Paths.PluginPath = Directory.CreateDirectory(Path.Combine(root, "plugins")).FullName;
            EngineLoop.DataFolder = Directory.CreateDirectory(Path.Combine(workDir, "Game_Data")).FullName;
            // 2. The game's main menu; one frame lets a scene left by an earlier host go.
            TABSSceneManager.LoadMainMenu();
            EngineLoop.RunFrame();
            // 3. The loader's part: the plugin's folder is the folder of its assembly, here the host's own.
            host._manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(host._manager);
            Chainloader.LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "TabsBannerlord.dll")), host._manager);
            // Then a second plugin installed beside it, the example mod (ExampleMod.cs): once a process, as what it registers with the mod API stays.
            if (!Chainloader.PluginInfos.ContainsKey(ExampleMod.Guid)) Chainloader.LoadPlugins(typeof(ExampleMod).Assembly, host._manager);
            host.Frames(SettleFrames);
            lock (host._printed) host.StartLog = host._printed.ToString();
            return host;
        }

        /// <summary>Runs one script line and returns what it printed.</summary>
        public string Run(string line)
        {
            int from;
            lock (_printed) from = _printed.Length;
            string command = line.Trim();
            if (command.Length == 0 || command.StartsWith("#")) return "";
            Console.WriteLine("> " + command);
            int space = command.IndexOf(' ');
            string verb = space < 0 ? command : command.Substring(0, space);
            string rest = space < 0 ? "" : command.Substring(space + 1).Trim();
            try
            {
                switch (verb)
                {
                    case "click": Click(rest); break;
                    case "clickat":
                    case "rightclickat":
                        string[] xy = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        EngineLoop.QueueMouseClick(new Vector2(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture)), verb == "clickat" ? 0 : 1);
                        Frames(SettleFrames);
                        break;
                    case "scroll":
                        string[] at = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        EngineLoop.QueueScroll(new Vector2(float.Parse(at[0], CultureInfo.InvariantCulture), float.Parse(at[1], CultureInfo.InvariantCulture)), float.Parse(at[2], CultureInfo.InvariantCulture));
                        Frames(SettleFrames);
                        break;
                    case "key": EngineLoop.QueueKey(Enum.Parse<KeyCode>(rest, true)); Frames(SettleFrames); break;
                    case "hold":
                        string[] held = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        int count = int.Parse(held[1], CultureInfo.InvariantCulture);
                        EngineLoop.QueueKeyHold(Enum.Parse<KeyCode>(held[0], true), count);
                        Frames(count + SettleFrames);
                        break;
                    case "type": EngineLoop.QueueText(rest); Frames(SettleFrames); break;
                    case "frames": Frames(int.Parse(rest, CultureInfo.InvariantCulture)); break;
                    case "screen": PrintScreen(); break;
                    default: Console.WriteLine("Unknown command: " + verb + " (click, clickat, rightclickat, scroll, key, hold, type, frames, screen, #)"); break;
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                Console.WriteLine("Bad command: " + command + " (" + e.Message + ")");
            }
            lock (_printed) return _printed.ToString(from, _printed.Length - from);
        }

        /// <summary>
        /// Runs frames at the engine's pace at most (a frame step of wall-clock time each), as a game does, so the
        /// plugin's worker threads get the time they would have in the game.
        /// </summary>
        public void Frames(int count)
        {
            var clock = Stopwatch.StartNew();
            for (int i = 0; i < count && !EngineLoop.QuitRequested; i++)
            {
                EngineLoop.RunFrame();
                int ahead = (int)((i + 1) * EngineLoop.FrameStep * 1000f - clock.ElapsedMilliseconds);
                if (ahead > 0) Thread.Sleep(ahead);
            }
        }

        // The control drawn with that text in the last frame (an enabled button, toggle or field before a label,
        // the last drawn first); else a main-menu button of the game with that label.
        void Click(string text)
        {
            DrawItem hit = EngineLoop.LastFrame.Where(d => Same(d.Text, text))
                .OrderBy(d => d.Enabled && (d.Kind == "button" || d.Kind.StartsWith("toggle") || d.Kind == "field" || d.Kind == "textarea") ? 1 : 0)
                .LastOrDefault();
            Button button = hit == null ? MenuButtons().LastOrDefault(b => Same(Label(b), text)) : null;
            if (hit != null) EngineLoop.QueueMouseClick(hit.ScreenRect.center);
            else if (button != null) button.onClick.Invoke();
            else { Console.WriteLine("Nothing drawn with the text \"" + text + "\"."); return; }
            Frames(SettleFrames);
        }

        // Nameless textures (plain fills and lines) are left out: they show nothing to read or click.
        void PrintScreen()
        {
            foreach (DrawItem d in EngineLoop.LastFrame) if (d.Kind != "texture" || d.Text.Length > 0) Console.WriteLine(d);
            foreach (Button b in MenuButtons()) Console.WriteLine("menu button \"" + Label(b) + "\"");
        }

        static bool Same(string a, string b) => string.Equals(a?.Trim(), b, StringComparison.OrdinalIgnoreCase);

        // The game's retained-mode buttons that take a click: active, interactable, not in a locked canvas group.
        static IEnumerable<Button> MenuButtons() =>
            Object.FindObjectsOfType<Button>().Where(b => b.interactable && b.GetComponentInParent<CanvasGroup>()?.interactable != false);

        static string Label(Button b) => b.GetComponentInChildren<TMPro.TextMeshProUGUI>()?.text ?? "";

        /// <summary>Unloads the plugin (its OnDestroy runs) and gives the console back.</summary>
        public void Dispose()
        {
            Object.Destroy(_manager);
            EngineLoop.RunFrame();
            Console.SetOut(_out);
            Console.SetError(_error);
        }

        // Writes to the console and keeps a copy of the text.
        sealed class Tee : TextWriter
        {
            readonly TextWriter _to;
            readonly StringBuilder _copy;
            public Tee(TextWriter to, StringBuilder copy) { _to = to; _copy = copy; }
            public override Encoding Encoding => _to.Encoding;
            public override void Write(char value) { lock (_copy) _copy.Append(value); _to.Write(value); }
            public override void Write(string value) { lock (_copy) _copy.Append(value); _to.Write(value); }
        }
    }
}
