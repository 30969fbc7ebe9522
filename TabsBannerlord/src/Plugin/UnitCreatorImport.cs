/*
 * Adds a button and panel over TABS's Unit Creator that load a chosen TABS unit's loadout into the
 * editor as a female or male starting look. Each GUI pass, Draw calls Find, which resets state on
 * every scene change and then looks for the UnitEditorManager; if the editor is usable, Draw shows
 * the button and, when the panel is open, a scrolling, filterable unit list. Picking a sex calls
 * Import, which builds a blueprint copy with LookStarters.MakeCopy, loads it into the editor and
 * opens the unit page. The copies are kept and destroyed on the next scene change. While the
 * pointer is over the button or panel, the game's EventSystem is disabled, and ReleaseClicks turns
 * it back on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin;

// Lets the Unit Creator start from a whole TABS unit: pick one and a sex, its loadout (clothing,
// colours, body, weapons) is loaded into the editor, then Save it under a "Female <unit>" or
// "Male <unit>" name.

internal static class UnitCreatorImport
{
  /// <summary>
  /// Last active scene name; when the active scene's name differs, Find resets everything.
  /// </summary>
  private static string _scene = "";
  /// <summary>
  /// Cached editor, null until Find locates it and cleared on each scene change.
  /// </summary>
  private static UnitEditorManager? _editor;

  // after a scene change the editor is looked for every half second, for a limited time
  private static float _searchUntil, _nextSearch;

  /// <summary>
  /// Panel visibility; closed on a scene change and after a successful import, left open after a
  /// failed one.
  /// </summary>
  private static bool _open;
  private static bool _plain;         // TABS's clothing as-is, or the mod's (beard off, hair/voice swapped) on top
  private static string _filter = "";
  private static Vector2 _scroll;
  private static string _status = "";
  private static float _statusUntil;
  /// <summary>
  /// Built once by Units on first use and then reused, never rebuilt.
  /// </summary>
  private static List<UnitDef>? _units;
  private static readonly List<UnitBlueprint> Copies = new(); // the Load()ed ones, destroyed on the next scene change

  // styles
  private static GUIStyle? _panel, _button, _accent, _label, _small, _title, _field, _toggle;
  /// <summary>
  /// Both rects are recomputed every Draw and are the hit areas BlockClicksUnder tests.
  /// </summary>
  private static Rect _buttonRect;
  private static Rect _panelRect;
  /// <summary>
  /// The EventSystem this class disabled, so ReleaseClicks only re-enables the one it switched off
  /// itself.
  /// </summary>
  private static UnityEngine.EventSystems.EventSystem? _paused;

  public static void Draw(BannerlordPlugin plugin)
  {
    // When nothing should be drawn, the game's clicks are given back so its UI isn't left
    // disabled.
    if (!Find(plugin))
    {
      ReleaseClicks();
      return;
    }
    Styles();
    // The button is 230 px wide and centred at the top, and the 560 px panel sits below it, capped
    // at 660 px or the screen height minus 70 (a 720 px screen gives 650).
    _buttonRect = new(Screen.width / 2f - 115, 10f, 230f, 36f);
    _panelRect = new(Screen.width / 2f - 280f, 52f, 560f, Mathf.Min(660, Screen.height - 70));
    // the main canvas's buttons sit under it - keep them from reacting over our own panels
    BlockClicksUnder();

    // For 6 seconds after Say, the status message replaces the button's label.
    string title = Time.unscaledTime < _statusUntil ? _status : _open ? "Close TABS units" : "Import TABS unit";
    if (GUI.Button(_buttonRect, title, _open ? _button : _accent))
    {
      _open = !_open;
      // Clearing the status lets the label show Open/Close straight away.
      _statusUntil = 0;
    }
    if (_open) DrawPanel(plugin);
  }

  private static bool Find(BannerlordPlugin plugin)
  {
    // Find returns false, and Draw shows nothing, once the plugin's mode has been entered.
    if (plugin.ModeEntered) return false;
    var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name ?? "";
    if (scene != _scene)
    {
      _scene = scene;
      ReleaseClicks();
      _editor = null;
      _open = false;
      // Polling for the editor lasts 20 seconds after each scene change.
      _searchUntil = Time.unscaledTime + 20f;
      // Unity's null check skips copies that were already destroyed.
      foreach (var copy in Copies) if (copy != null) UnityEngine.Object.Destroy(copy);
      Copies.Clear();
    }
    if (_editor == null && Time.unscaledTime < _searchUntil && Time.unscaledTime >= _nextSearch)
    {
      // The search runs at most every 0.5 s because FindObjectOfType scans the scene.
      _nextSearch = Time.unscaledTime + 0.5f;
      _editor = UnityEngine.Object.FindObjectOfType<UnitEditorManager>();
    }
    if (_editor == null || !_editor.isActiveAndEnabled || !TabsAdapter.DatabaseReady || plugin.Content == null) return false;
    // The editor's static isTestingUnit flag hides the UI while a unit is being tested; if the
    // reflection read fails, the unit is treated as not being tested.
    try { if (Traverse.Create(typeof(UnitEditorManager)).Field("isTestingUnit").GetValue<bool>()) return false; }
    catch (Exception) { }
    return true;
  }

  // While the pointer is over one of our panels, the game's event system is switched off so clicks
  // don't reach the buttons under it
  private static void BlockClicksUnder()
  {
    if (Event.current.type != EventType.Repaint) return;   // checked once per frame, on repaint
    var mouse = Event.current.mousePosition;
    if (!(_buttonRect.Contains(mouse) || (_open && _panelRect.Contains(mouse))))
    {
      ReleaseClicks();
      return;
    }
    if (_paused != null) return;
    var current = UnityEngine.EventSystems.EventSystem.current; // IMGUI over the Unit Creator's main screen
    // Nothing is recorded when there is no enabled event system, so ReleaseClicks never enables
    // one this class didn't turn off.
    if (current == null || !current.enabled) return;
    _paused = current;
    current.enabled = false;
  }

  private static void ReleaseClicks()
  {
    if (_paused == null) return;
    // A failed re-enable is swallowed, and the reference is dropped either way.
    try { _paused.enabled = true; } catch (Exception) { }
    _paused = null;
  }

  private static void DrawPanel(BannerlordPlugin plugin)
  {
    var panel = _panelRect;
    GUI.Box(panel, GUIContent.none, _panel);
    float x = panel.x + 18, w = panel.width - 36, y = panel.y + 14;
    GUI.Label(new Rect(x, y, w, 28), "Start from a TABS unit", _title); y += 32;
    GUI.Label(new Rect(x, y, w, 40), "Loads the unit's clothing, colours, body and weapons into the editor. Edit it, then press Save: a unit named \"Female <unit>\" is what the mod's women on that unit wear.", _small); y += 44;
    GUI.SetNextControlName("tbl-import-filter");
    // The search text is limited to 40 characters.
    _filter = GUI.TextField(new Rect(x, y, w - 190, 32), _filter ?? "", 40, _field);
    // The placeholder shows only while the field is empty and unfocused.
    if (string.IsNullOrEmpty(_filter) && GUI.GetNameOfFocusedControl() != "tbl-import-filter") GUI.Label(new Rect(x + 12, y + 7, 200, 20), "Search units…", _small);
    _plain = GUI.Toggle(new Rect(x + w - 178, y + 6, 178, 22), _plain, " Plain clothing", _toggle);
    y += 40;
    GUI.Label(new Rect(x, y, w, 20), _plain ? "Exactly as TABS dresses the unit." : "With the mod's current look for that sex (beard off, hair and voice swapped).", _small); y += 26;

    var units = Units(plugin);
    string filter = (_filter ?? "").Trim();
    // The filter is a case-insensitive substring match on the unit's name, its TABS faction or its
    // id.
    var shown = filter.Length == 0 ? units : units.Where(u => u.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 || u.TabsFaction.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 || u.Id.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
    var listArea = new Rect(x, y, w, panel.yMax - y - 14);
    // Rows are 38 px tall, and the content is at least as tall as the visible area so the view
    // doesn't collapse.
    var content = new Rect(0, 0, w - 18, Math.Max(listArea.height, shown.Count * 38));
    _scroll = GUI.BeginScrollView(listArea, _scroll, content);
    // Only the visible rows plus a margin are drawn: with a scroll of 400 and a 380 px area, first
    // = 10 and last = min(count, 10 + 10 + 2) = 22.
    int first = Mathf.Max(0, (int)(_scroll.y / 38)), last = Mathf.Min(shown.Count, first + (int)(listArea.height / 38) + 2);
    for (int i = first; i < last; i++)
    {
      var unit = shown[i];
      float rowTop = i * 38;
      GUI.Label(new Rect(4, rowTop + 4, content.width - 230, 20), unit.Name, _label);
      GUI.Label(new Rect(4, rowTop + 21, content.width - 230, 16), unit.TabsFaction, _small);
      // A look already saved for that unit and sex changes the button label and adds a tooltip,
      // but the button still loads a new copy.
      bool savedFemale = LookUnits.For(unit.Id, HeroSex.Female) != null, savedMale = LookUnits.For(unit.Id, HeroSex.Male) != null;
      if (GUI.Button(new Rect(content.width - 222, rowTop + 4, 108, 30), new GUIContent(savedFemale ? "Female (saved)" : "Female", savedFemale ? "You've already saved a look for this; this loads another copy." : ""), _button)) Import(unit, true);
      if (GUI.Button(new Rect(content.width - 110, rowTop + 4, 108, 30), new GUIContent(savedMale ? "Male (saved)" : "Male", savedMale ? "You've already saved a look for this; this loads another copy." : ""), _button)) Import(unit, false);
    }
    GUI.EndScrollView();
    if (shown.Count == 0) GUI.Label(new Rect(x, y + 6, w, 22), "No unit matches.", _small);
  }

  private static List<UnitDef> Units(BannerlordPlugin plugin)
  {
    if (_units != null) return _units;
    // Mounted units and units whose TABS blueprint has no UnitBase are left out, and the rest are
    // sorted by faction and then name, ignoring case.
    _units = plugin.Content.Units
      .Where(u => !u.Mounted && TabsAdapter.Blueprint(u.TabsUnitId)?.UnitBase != null)
      .OrderBy(u => u.TabsFaction, StringComparer.OrdinalIgnoreCase)
      .ThenBy(u => u.Name, StringComparer.OrdinalIgnoreCase)
      .ToList();
    return _units;
  }

  private static void Import(UnitDef unit, bool female)
  {
    string what = (female ? "Female " : "Male ") + unit.Name;
    try
    {
      // The game's event system is re-enabled before the editor takes over, because the panel
      // closes on success.
      ReleaseClicks();
      var copy = LookStarters.MakeCopy(unit, female, _plain, out _);
      // Recorded so Find destroys the copy on the next scene change.
      Copies.Add(copy);
      // Find has already confirmed the editor is non-null and active, so the null-forgiving
      // operator holds here.
      _editor!.LoadUnit(copy);
      // This runs after LoadUnit, so it replaces whatever loadedUnit value LoadUnit stored.
      Traverse.Create(_editor).Field("loadedUnit").SetValue(null);
      OpenUnitPage();
      Say($"Loaded {what} — edit, then Save");
      _open = false;
      BannerlordPlugin.Instance?.Log.LogInfo($"[looks] loaded {what} ({unit.Id}{(_plain ? ", plain" : "")}) into the Unit Creator.");
    }
    catch (Exception e)
    {
      Say($"Couldn't load {what}");
      BannerlordPlugin.Instance?.Log.LogWarning($"[looks] Unit Creator import of {what} failed: {e}");
    }
  }

  // Opens the editor's unit page through its UI manager
  private static void OpenUnitPage()
  {
    try
    {
      var uiManager = Traverse.Create(_editor).Field("UIManager").GetValue();
      var page = uiManager == null ? null : Traverse.Create(uiManager).Field("UnitPage").GetValue();
      if (page == null) return;
      var open = AccessTools.Method(uiManager!.GetType(), "OpenUIComponent");
      if (open == null) return;
      // The page is passed as the first argument, and each other parameter gets its declared
      // default, or the type's default value otherwise (OpenUIComponent(page, bool flag = false)
      // gets [page, false]).
      var args = open.GetParameters().Select((p, i) => (object?)(i == 0 ? page : p.HasDefaultValue ? p.DefaultValue : (p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null))).ToArray();
      open.Invoke(uiManager, args);
    }
    catch (Exception e) { BannerlordPlugin.Instance?.Log.LogWarning($"[looks] Unit Creator page did not open: {e.Message}"); }
  }

  /// <summary>
  /// The message stays up for 6 seconds of unscaled time, so a paused game doesn't stop the
  /// countdown.
  /// </summary>
  private static void Say(string text) { _status = text; _statusUntil = Time.unscaledTime + 6f; }

  private static void Styles()
  {
    // Styles are built once; a non-null _panel means the rest already exist.
    if (_panel != null) return;
    var ink = new Color(0.055f, 0.073f, 0.083f);
    var paper = new Color(0.93f, 0.91f, 0.83f);
    var gold = new Color(0.79f, 0.64f, 0.38f);
    var muted = new Color(0.64f, 0.70f, 0.69f);
    var wire = new Color(0.24f, 0.29f, 0.30f);
    _panel = new GUIStyle(GUI.skin.box) { border = new RectOffset(1, 1, 1, 1), normal = { background = Frame(new Color(0.105f, 0.135f, 0.145f, 0.97f), wire) } };
    _label = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = false, clipping = TextClipping.Clip, padding = new RectOffset(0, 0, 0, 0), normal = { textColor = paper } };
    _title = new GUIStyle(_label) { fontSize = 20, fontStyle = FontStyle.Bold };
    _small = new GUIStyle(_label) { fontSize = 13, wordWrap = true, normal = { textColor = muted } };
    _button = new GUIStyle(GUI.skin.button) { fontSize = 14, border = new RectOffset(1, 1, 1, 1), padding = new RectOffset(8, 8, 4, 4), normal = { background = Frame(new Color(0.150f, 0.190f, 0.200f), wire), textColor = paper }, hover = { background = Frame(new Color(0.220f, 0.270f, 0.270f), gold), textColor = Color.white }, active = { background = Frame(new Color(0.100f, 0.140f, 0.150f), gold), textColor = paper } };
    _accent = new GUIStyle(_button) { fontStyle = FontStyle.Bold, normal = { background = Frame(gold, new Color(0.91f, 0.77f, 0.49f)), textColor = ink }, hover = { background = Frame(new Color(0.90f, 0.76f, 0.49f), paper), textColor = ink }, active = { background = Frame(new Color(0.65f, 0.51f, 0.29f), gold), textColor = ink } };
    _field = new GUIStyle(GUI.skin.textField) { fontSize = 15, padding = new RectOffset(12, 12, 7, 7), border = new RectOffset(1, 1, 1, 1), normal = { background = Frame(ink, wire), textColor = paper }, focused = { background = Frame(ink, gold), textColor = Color.white } };
    _toggle = new GUIStyle(GUI.skin.toggle) { fontSize = 14, normal = { textColor = paper }, onNormal = { textColor = paper }, hover = { textColor = Color.white }, onHover = { textColor = Color.white } };
  }

  private static Texture2D Frame(Color body, Color border)
  {
    // A 3×3 texture with a one-pixel border ring around a body-coloured centre; with the styles'
    // 1-px borders, only the centre stretches. Point filtering keeps the edge hard, and
    // HideAndDontSave keeps the texture out of the hierarchy and from being unloaded with the
    // scene.
    var tex = new Texture2D(3, 3) { filterMode = FilterMode.Point, hideFlags = HideFlags.HideAndDontSave };
    for (int ty = 0; ty < 3; ty++) for (int tx = 0; tx < 3; tx++) tex.SetPixel(tx, ty, tx == 1 && ty == 1 ? body : border);
    tex.Apply();
    return tex;
  }
}
