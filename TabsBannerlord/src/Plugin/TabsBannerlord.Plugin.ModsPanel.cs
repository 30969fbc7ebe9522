/*
 * Draws the Mods page from ModRegistry.Mods: one row per mod with its icon, title, kinds, status
 * and Up, Down and On/Off buttons. Open remembers the screen to return to in _back, and Close
 * restores it. Draw runs on every GUI event and passes clicks to ModRegistry.Move and SetEnabled.
 * Those calls save mods.json and set ModRegistry.Changed, which switches the footer to the restart
 * note.
 */
using System;
using System.Linq;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The Mods page - what is installed, turned on or off, and in what order.
    /// Closing it goes back to the screen it was opened from.
    /// A change here is written to mods.json and takes effect the next time TABS is started, so the panel says so instead of pretending to reload.
    /// </summary>
    internal sealed class ModsPanel
    {
        private readonly CampaignUi Ui;

        private Vector2 _scroll;
        private UiScreen _back;

        internal ModsPanel(CampaignUi host) { Ui = host; }

        private GUIStyle _heading => Ui._heading;
        private GUIStyle _small => Ui._small;
        private GUIStyle _label => Ui._label;

        internal void Open()
        {
            // Calling Open while already on Mods keeps the earlier _back, so Close does not return
            // to the Mods page itself.
            _back = Ui.Screen == UiScreen.Mods ? _back : Ui.Screen;
            _scroll = Vector2.zero;
            Ui.Screen = UiScreen.Mods;
        }

        internal void Close()
        {
            // Falls back to Start when _back is Mods, so closing always leaves this page.
            Ui.Screen = _back == UiScreen.Mods ? UiScreen.Start : _back;
        }

        internal void Draw(float w, float h)
        {
            Ui.TableBackdrop(w, h);
            var panel = Ui.Center(w, h, 1060f, 740f);
            Ui.Document(panel, PaperKind.Codex);
            Ui.PanelHeading(panel, "Mods", "Mods for the campaign",
                "Turn mods on or off and set their order. Where two mods change the same thing, the lower one wins.");

            var mods = ModRegistry.Mods;
            var list = new Rect(panel.x + 24f, panel.y + 132f, 1012f, 490f);
            // Each row takes 104 pixels, but the content is never shorter than the view. For
            // example, 3 mods give 312, so 490 is used and nothing scrolls; 6 mods give 624, which
            // scrolls.
            _scroll = GUI.BeginScrollView(list, _scroll,
                new Rect(0f, 0f, list.width - 24f, Math.Max(list.height, mods.Count * 104f)));
            if (mods.Count == 0)
                GUI.Label(new Rect(24f, 24f, 940f, 120f),
                    "No mods installed.\nPut a mod's folder, with its mod.json, in " + ModRegistry.ModsDir
                    + ". C# mods are BepInEx plugins and show here once they have registered.", _label);
            // Each row is 94 pixels high on a 104-pixel pitch, which leaves a 10-pixel gap. Index
            // and count let DrawMod disable Up on the first row and Down on the last.
            for (int i = 0; i < mods.Count; i++)
                DrawMod(new Rect(0f, i * 104f, list.width - 24f, 94f), mods[i], i, mods.Count);
            GUI.EndScrollView();
            Ui.PanelFooter(panel);

            if (Ui.IconButton(new Rect(panel.x + 24f, panel.yMax - 64f, 180f, 44f), UiIcon.Back, "Back", "Back. [Escape]"))
            {
                Close();
                // Returns right after Close, so the rest of this frame is not drawn for a screen
                // that is gone.
                return;
            }
            if (Ui.IconButton(new Rect(panel.x + 216f, panel.yMax - 64f, 220f, 44f), UiIcon.Load, "Open mods folder", ModRegistry.ModsDir))
                OpenFolder();
            // Changed turns true once SaveSettings has written mods.json, and stays true for the
            // session, so the note then uses the heading style.
            var note = ModRegistry.Changed ? "Restart TABS for the changes to apply." : mods.Count > 0 ? "Changes apply when TABS is next started." : "";
            GUI.Label(new Rect(panel.x + 456f, panel.yMax - 62f, 580f, 44f), note, ModRegistry.Changed ? _heading : _small);

            var input = Event.current;
            if (input.type == global::UnityEngine.EventType.KeyDown && input.keyCode == KeyCode.Escape)
            {
                Close();
                // Using the event stops other handlers in the same frame from also acting on
                // Escape.
                input.Use();
            }
        }

        private void DrawMod(Rect row, ModInfo mod, int index, int count)
        {
            Ui.Surface(row);
            // A mod counts as failed only if it is running this session, so a mod that is off
            // shows the muted icon even when Error is set.
            bool failed = mod.Running && (mod.Error.Length > 0 || !mod.Loaded);
            Ui.Icon(new Rect(row.x + 16f, row.y + 20f, 30f, 30f),
                failed ? UiIcon.Warning : mod.Running ? UiIcon.Header : UiIcon.Utility,
                failed ? Ui.Rubric : mod.Running ? Ui.Brass : Ui.Muted);

            // With a version of 0 and an empty author, the title is just the name; with version 2,
            // it reads "Name v2".
            var title = mod.Name
                + (mod.Pack.Version > 0 ? " v" + mod.Pack.Version : "")
                + (mod.Pack.Author.Length > 0 ? " by " + mod.Pack.Author : "");
            GUI.Label(new Rect(row.x + 60f, row.y + 10f, 620f, 28f), new GUIContent(title, mod.Id), _heading);
            GUI.Label(new Rect(row.x + 60f, row.y + 38f, 620f, 24f), new GUIContent(Kinds(mod) + " · " + mod.Id, mod.Folder), _small);
            GUI.Label(new Rect(row.x + 60f, row.y + 62f, 620f, 30f), new GUIContent(Status(mod), mod.Error), _small);

            float right = row.xMax - 316f;
            // The third argument enables the button. Move also clamps at the ends and saves
            // nothing when the position does not change.
            if (Ui.Button(new Rect(right, row.y + 24f, 70f, 40f), "Up", index > 0))
                ModRegistry.Move(mod, -1);
            if (Ui.Button(new Rect(right + 78f, row.y + 24f, 70f, 40f), "Down", index < count - 1))
                ModRegistry.Move(mod, 1);
            // Toggling changes only Enabled; Running keeps its value until the next start, and
            // Status reads the two flags together.
            if (Ui.IconButton(new Rect(right + 160f, row.y + 24f, 140f, 40f),
                    mod.Enabled ? UiIcon.Header : UiIcon.Utility,
                    mod.Enabled ? "On" : "Off",
                    mod.Enabled ? "Turn this mod off from the next start." : "Turn this mod on from the next start.",
                    true, mod.Enabled))
                ModRegistry.SetEnabled(mod, !mod.Enabled);
        }

        private static string Kinds(ModInfo mod)
        {
            // A mod with content and code gives "Content, C#"; one with none of the three gives
            // "Nothing to load".
            var result = new[] { mod.HasContent ? "Content" : "", mod.HasAssets ? "Assets" : "", mod.HasCode ? "C#" : "" }
                .Where(k => k.Length > 0).ToArray();
            return result.Length > 0 ? string.Join(", ", result) : "Nothing to load";
        }

        private static string Status(ModInfo mod)
        {
            // The checks run in order: off this session, then error, then not loaded. An error
            // message therefore wins over "Not loaded.".
            if (!mod.Running) return mod.Enabled ? "Off this session; on from the next start." : "Off.";
            if (mod.Error.Length > 0) return "Not loaded: " + FirstLine(mod.Error);
            if (!mod.Loaded) return "Not loaded.";
            return mod.Enabled ? "Loaded." : "Loaded this session; off from the next start.";
        }

        private static string FirstLine(string text)
        {
            int at = text.IndexOf('\n');
            // A multi-line error keeps its first line plus " …". Anything longer than 150
            // characters is cut to 147 characters plus "…".
            var line = at < 0 ? text : text.Substring(0, at) + " …";
            return line.Length > 150 ? line.Substring(0, 147) + "…" : line;
        }

        private static void OpenFolder()
        {
            try
            {
                // Creating the folder first means the open still works on a fresh install.
                // Backslashes are turned into slashes for the file URL.
                System.IO.Directory.CreateDirectory(ModRegistry.ModsDir);
                Application.OpenURL("file:///" + ModRegistry.ModsDir.Replace('\\', '/'));
            }
            catch (Exception ex)
            {
                // A failure is only logged; the panel shows nothing.
                BannerlordPlugin.Instance?.Log.LogWarning($"[mods] could not open the mods folder: {ex.Message}");
            }
        }
    }
}
