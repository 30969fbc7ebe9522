/*
 * Draws the icon-based controls of the campaign UI: icons, icon buttons, folder tabs, stat cards
 * and progress bars, each in two looks chosen by the host's _onPaper flag. IconTexture turns an
 * icon's line art from CampaignUi.IconArt into a 64-pixel texture, or takes one from ModRegistry,
 * and caches it in the host's _icons map; the controls draw those textures through Icon. Text uses
 * three shared styles that EnsureIconStyles builds once, and controls that change their colour or
 * weight put the old values back after drawing. Styles and textures live on the host and are read
 * through the forwarding properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Core = TabsBannerlord.Core;

namespace TabsBannerlord.Plugin {
  /// This panel holds icon & button drawing.
  internal sealed class IconsPanel {
    private readonly CampaignUi Ui;
    /// <summary>
    /// Cached navy style and the skin it was built from; BlueButton rebuilds the style when the
    /// host's skin object changes.
    /// </summary>
    private GUIStyle            _blueButton;
    private UiSkin              _blueSkin;
    internal IconsPanel(CampaignUi host) { Ui = host; }

    // The host's interfaces
    private Core.Campaign.Campaign                C               { get { return Ui.C; } }
    private static Dictionary<UiIcon, string>   IconArt         { get { return CampaignUi.IconArt; } }
    private GUIStyle                            _accentButton   { get { return Ui._accentButton; } }
    private GUIStyle                            _button         { get { return Ui._button; } }
    private GUIStyle                            _iconCaption    { get { return Ui._iconCaption; } }
    private GUIStyle                            _iconNumber     { get { return Ui._iconNumber; } }
    private GUIStyle                            _iconText       { get { return Ui._iconText; } }
    private Dictionary<UiIcon, Texture2D>       _icons          { get { return Ui._icons; } }
    private GUIStyle                            _label          { get { return Ui._label; } }
    private bool                                _onPaper        { get { return Ui._onPaper; } }
    private UiSkin                              _skin           { get { return Ui._skin; } }
    private GUIStyle                            _small          { get { return Ui._small; } }
    private GUIStyle                            _tabStyle       { get { return Ui._tabStyle; } }
    private List<Texture2D>                     _uiTextures     { get { return Ui._uiTextures; } }
    private GUIStyle                            _value          { get { return Ui._value; } }

    /// <summary>
    /// Checks the cache, then a pack texture, and only then rasterises the line art; only textures
    /// built here go into _uiTextures, while pack textures are only cached.
    /// </summary>
    internal Texture2D IconTexture(UiIcon icon) {
      Texture2D cached;
      if (_icons.TryGetValue(icon, out cached)) { return cached; }
      Texture2D pack = ModRegistry.Icon(icon.ToString());
      if (pack != null) { _icons[icon] = pack; return pack; }
      List<Vector4> segments = new List<Vector4>();
      List<Vector3> rings    = new List<Vector3>();
      // Art is parts split by ';': a part starting with '@' is a circle "x,y,r"; any other is
      // space-separated "x,y" points joined in order into strokes on a 24-unit grid.
      // An icon with no line art (and no pack texture) rasterises blank, keeping its place.
      string art;
      if (!IconArt.TryGetValue(icon, out art)) { art = ""; }
      string[] parts = art.Split(';');
      foreach (string part in parts) {
        if (part.Length == 0) { continue; }
        if (part[0] == '@') {      // a circle: center x, center y, radius
          string[] fields = part.Substring(1).Split(',');
          rings.Add(new Vector3(IconNumber(fields[0]), IconNumber(fields[1]), IconNumber(fields[2])));
          continue;
        }
        string[] points = part.Split(' ');       // a run of points joined into strokes
        Vector2 previous = Vector2.zero;
        for (int i = 0; i < points.Length; i++) {
          string[] coords = points[i].Split(',');
          Vector2 current = new Vector2(IconNumber(coords[0]), IconNumber(coords[1]));
          if (i > 0) { segments.Add(new Vector4(previous.x, previous.y, current.x, current.y)); }
          previous = current;
        }
      }
      // Each pixel gets the distance to the nearest stroke or circle outline in grid units, and
      // its alpha falls from opaque to clear around 0.92 units, giving strokes about 1.8 units
      // wide with roughly one pixel of soft edge.
      const int Size = 64;
      const float Grid = 24f;          // the design grid
      Color32[] pixels = new Color32[Size * Size];
      for (int py = 0; py < Size; py++) {
        for (int px = 0; px < Size; px++) {
          // Pixel centres map onto the 24-unit grid at 64/24 pixels per unit, so pixel 0 sits at
          // 0.1875; y is measured from the grid top because Texture2D rows count upward while the
          // art's y counts downward.
          float x = (px + 0.5f) / (Size / Grid), y = Grid - (py + 0.5f) / (Size / Grid);
          float distance = float.MaxValue;
          foreach (Vector4 seg in segments) {
            float dx = seg.z - seg.x, dy = seg.w - seg.y, len = dx * dx + dy * dy;
            // Projection onto the segment, clamped to its ends; a zero-length segment falls back
            // to t = 0, the distance to its single point.
            float t = len == 0f ? 0f : Mathf.Clamp01(((x - seg.x) * dx + (y - seg.y) * dy) / len);
            float ddx = x - seg.x - t * dx, ddy = y - seg.y - t * dy;
            distance = Math.Min(distance, Mathf.Sqrt(ddx * ddx + ddy * ddy));
          }
          foreach (Vector3 ring in rings) {
            float ddx = x - ring.x, ddy = y - ring.y;
            // Distance to a ring is how far the pixel lies from its radius, inside or outside.
            distance = Math.Min(distance, Math.Abs(Mathf.Sqrt(ddx * ddx + ddy * ddy) - ring.z));
          }
          // Worked values: on a stroke (distance 0) this is 0.92 * 2.667 + 0.5, clamped to 1, so
          // alpha 255; at distance 0.92 it is 0.5, alpha 127; from about 1.11 on, alpha 0. With no
          // strokes or rings the distance stays at MaxValue and every pixel is clear.
          byte alpha = (byte)(255f * Mathf.Clamp01((0.92f - distance) * (Size / Grid) + 0.5f));
          pixels[py * Size + px] = new Color32(255, 255, 255, alpha);
        }
      }
      var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false) {
                    name      = "Bannerlord.Icon." + icon,
                    hideFlags = HideFlags.HideAndDontSave,
                  };
      texture.filterMode = FilterMode.Bilinear;
      texture.wrapMode   = TextureWrapMode.Clamp;
      texture.SetPixels32(pixels);
      // Mipmaps are not rebuilt and the CPU copy is dropped, so these pixels cannot be read back
      // later.
      texture.Apply(false, true);
      _uiTextures.Add(texture);
      // Add rather than the indexer, since the lookup at the top showed the icon is absent.
      _icons.Add(icon, texture);
      return texture;
    }

    /// <summary>
    /// Invariant culture so art such as "1.5" parses the same under any system locale; malformed
    /// text throws as float.Parse does.
    /// </summary>
    internal static float IconNumber(string value) {
      return float.Parse(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The three styles are copied together from _label, _value and _small as they stand at the
    /// first call, so later changes to those bases are not picked up.
    /// </summary>
    internal void EnsureIconStyles() {
      if (_iconText != null) { return; }
      Ui._iconText   = new GUIStyle(_label) { alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip };
      Ui._iconNumber = new GUIStyle(_value) { alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip };
      Ui._iconCaption = new GUIStyle(_small) { alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip };
    }

    /// <summary>
    /// Shows the tooltip only while the pointer is inside r, through an invisible label that
    /// carries it.
    /// </summary>
    internal void Hint(Rect r, string tooltip) {
      if (string.IsNullOrEmpty(tooltip) || !r.Contains(Event.current.mousePosition)) { return; }
      bool saved = GUI.enabled;
      GUI.enabled = true;                                 // tooltips stay readable on disabled controls
      GUI.Label(r, new GUIContent("", tooltip), GUIStyle.none);
      GUI.enabled = saved;
    }

    internal void Icon(Rect r, UiIcon icon, Color? tint = null, string tooltip = null) {
      Color saved = GUI.color;
      // The tint is multiplied by the incoming GUI.color, so a fade set by the caller still
      // applies; the default tint is brass.
      GUI.color = (tint ?? Ui.Brass) * saved;
      if (!GUI.enabled) { GUI.color = new Color(GUI.color.r, GUI.color.g, GUI.color.b, GUI.color.a * 0.4f); }
      GUI.DrawTexture(r, IconTexture(icon), ScaleMode.ScaleToFit, true);
      GUI.color = saved;
      Hint(r, tooltip);
    }

    /// <summary>
    /// Caption colour: paper for plain buttons, and for accent ones bone on the Paper skin or ink
    /// otherwise.
    /// </summary>
    internal Color ControlInk(bool accent) {
      if (!accent) { return Ui.Paper; }
      return _onPaper ? UiSkin.Bone : Ui.Ink;
    }

    /// <summary>
    /// Icon colour for the same cases: paper or brass for plain buttons, gold leaf or ink for
    /// accent ones.
    /// </summary>
    internal Color ControlSymbol(bool accent) {
      if (!accent) { return _onPaper ? Ui.Paper : Ui.Brass; }
      return _onPaper ? UiSkin.GoldLeaf : Ui.Ink;
    }

    /// <summary>Leather button with a gilt icon, and an ink caption when there is text.</summary>
    internal bool IconButton(Rect r, UiIcon icon, string text, string tooltip,
                                    bool enabled = true, bool accent = false) {
      return IconButton(r, icon, text, tooltip, enabled, accent, null);
    }

    /// <summary>A navy-and-gild leather button with an icon.</summary>
    internal bool BlueButton(Rect r, UiIcon icon, string text, string tooltip) {
      if (_blueButton == null || _blueSkin != _skin) {
        EnsureIconStyles();
        _blueSkin = _skin;
        Color navy = new Color(0.130f, 0.240f, 0.520f);
        _blueButton = new GUIStyle(_button) {
          border = new RectOffset(6, 6, 6, 6),
          normal  = { background = _skin.LeatherButtonTexture(navy, UiSkin.GoldLeaf, false) },
          hover   = { background = _skin.LeatherButtonTexture(new Color(0.180f, 0.320f, 0.660f),
                                                              new Color(0.95f, 0.80f, 0.45f), false) },
          active  = { background = _skin.LeatherButtonTexture(new Color(0.090f, 0.170f, 0.380f),
                                                              UiSkin.GoldLeaf, true) },
          focused = { background = _skin.LeatherButtonTexture(navy, UiSkin.GoldLeaf, false) },
        };
      }
      // Always enabled and drawn as an accent, so a click plays the confirm sound and the caption
      // is bold.
      return IconButton(r, icon, text, tooltip, true, true, _blueButton);
    }

    /// <summary>
    /// Shared body of both public buttons: a GUI.Button with empty content takes the click and
    /// tooltip, then the icon and caption are drawn over it. A non-null style marks the blue
    /// button, whose icon and caption colours are fixed.
    /// </summary>
    private bool IconButton(Rect r, UiIcon icon, string text, string tooltip,
                                    bool enabled, bool accent, GUIStyle style) {
      EnsureIconStyles();
      bool wasEnabled = GUI.enabled;
      // Given the outer enabled state before GUI.enabled is narrowed below.
      Ui.DenyIfPressed(r, wasEnabled, enabled);
      GUI.enabled = wasEnabled && enabled;
      bool clicked = GUI.Button(r, new GUIContent("", tooltip), style ?? (accent ? _accentButton : _button));
      if (clicked) { Ui.PlayUi(accent ? Core.Audio.UiSound.Confirm : Core.Audio.UiSound.Click); }
      // Icon edge is the smaller of 22 and the height less 12: a 40-high button gets 22, a 30-high
      // one 18. Without text it is centred, otherwise it sits 12 in from the left.
      float iconSize = Math.Min(22f, r.height - 12f);
      float iconX = string.IsNullOrEmpty(text) ? r.x + (r.width - iconSize) / 2f : r.x + 12f;
      bool hot = GUI.enabled && r.Contains(Event.current.mousePosition);
      Color symbol = style != null ? UiSkin.GoldLeaf : ControlSymbol(accent);
      // Hover recolours the icon of plain buttons only; accent buttons keep their colour.
      if (hot && !accent) { symbol = _onPaper ? UiSkin.Vermilion : new Color(1f, 0.86f, 0.52f); }
      Icon(new Rect(iconX, r.y + (r.height - iconSize) / 2f, iconSize, iconSize), icon, symbol);
      if (!string.IsNullOrEmpty(text)) {
        Color saved = GUI.contentColor;
        GUI.contentColor = Color.white;                   // keep the skin from tinting the caption
        Color textColour = _iconText.normal.textColor;
        FontStyle textWeight = _iconText.fontStyle;
        _iconText.normal.textColor = style != null ? UiSkin.Bone : ControlInk(accent);
        if (accent) { _iconText.fontStyle = FontStyle.Bold; }
        // The caption starts 9 after the icon and stops 10 short of the right edge, with its width
        // floored at zero on narrow buttons.
        GUI.Label(new Rect(iconX + iconSize + 9f, r.y, Math.Max(0f, r.xMax - iconX - iconSize - 19f), r.height),
                  text, _iconText);
        // _iconText is shared by every control here, so its colour and weight are put back.
        _iconText.normal.textColor = textColour;
        _iconText.fontStyle = textWeight;
        GUI.contentColor = saved;
      }
      GUI.enabled = wasEnabled;
      Hint(r, tooltip);
      return clicked;
    }

    /// <summary>A drawn tab; on the Paper skin a lifted folder tab with ruby-tinted ink.</summary>
    internal bool TabButton(Rect r, UiIcon icon, string text, string tooltip,
                                   bool enabled = true, bool selected = false) {
      // Only the Paper skin has tab art; other skins draw an icon button, with the selected tab
      // shown as an accent.
      if (!_onPaper) { return IconButton(r, icon, text, tooltip, enabled, selected); }
      EnsureIconStyles();
      if (_tabStyle == null) {
        // One style serves all tabs, and its backgrounds are swapped to the tab's state on every
        // call.
        Ui._tabStyle = new GUIStyle(GUIStyle.none) { border = new RectOffset(10, 10, 9, 4) };
      }
      bool wasEnabled = GUI.enabled;
      Ui.DenyIfPressed(r, wasEnabled, enabled);
      GUI.enabled = wasEnabled && enabled;
      // Unselected tabs are lowered and shortened by 4 so the selected one stands taller; the
      // hover test, icon and tooltip all use this adjusted rect.
      Rect rect = selected ? r : new Rect(r.x, r.y + 4f, r.width, r.height - 4f);
      Texture2D state = selected ? _skin.Paper.TabOn : _skin.Paper.Tab;
      _tabStyle.normal.background = _tabStyle.hover.background = _tabStyle.active.background = state;
      bool clicked = GUI.Button(rect, new GUIContent("", tooltip), _tabStyle);
      if (clicked) { Ui.PlayUi(Core.Audio.UiSound.Click); }
      bool hot = GUI.enabled && rect.Contains(Event.current.mousePosition);
      // Icon edge is the smaller of 20 and the height less 14.
      float iconSize = Math.Min(20f, rect.height - 14f);
      float iconX = string.IsNullOrEmpty(text) ? rect.x + (rect.width - iconSize) / 2f : rect.x + 12f;
      Icon(new Rect(iconX, rect.y + (rect.height - iconSize) / 2f, iconSize, iconSize), icon,
           selected || hot ? UiSkin.Vermilion : Ui.Muted);
      if (!string.IsNullOrEmpty(text)) {
        Color textColour = _iconText.normal.textColor;
        FontStyle textWeight = _iconText.fontStyle;
        _iconText.normal.textColor = selected ? Ui.Paper : (hot ? Ui.Paper : Ui.Muted);
        _iconText.fontStyle = selected ? FontStyle.Bold : FontStyle.Normal;
        GUI.Label(new Rect(iconX + iconSize + 8f, rect.y,
                           Math.Max(0f, rect.xMax - iconX - iconSize - 16f), rect.height),
                  text, _iconText);
        _iconText.normal.textColor = textColour;
        _iconText.fontStyle = textWeight;
      }
      GUI.enabled = wasEnabled;
      Hint(rect, tooltip);
      return clicked;
    }

    /// <summary>An icon with drawn, readable text beside it.</summary>
    internal void IconValue(Rect r, UiIcon icon, string value,
                                   string tooltip = null, Color? tint = null) {
      EnsureIconStyles();
      // The icon is at most 22 square and vertically centred, with the value 8 to its right.
      float size = Math.Min(22f, r.height);
      Icon(new Rect(r.x, r.y + (r.height - size) / 2f, size, size), icon, tint);
      GUI.Label(new Rect(r.x + size + 8f, r.y, Math.Max(0f, r.width - size - 8f), r.height),
                 value, _iconText);
      Hint(r, tooltip);
    }

    /// <summary>Icon, a large drawn number, and its caption; for the dashboard.</summary>
    internal void IconStatCard(Rect r, UiIcon icon, string value, string label, string tooltip = null) {
      EnsureIconStyles();
      // Cards narrower than 180 get a 34 well; wider ones the smaller of 44 and the height less
      // 24.
      float well = r.width < 180f ? 34f : Math.Min(44f, r.height - 24f);
      Rect wellRect = new Rect(r.x + 4f, r.y + Math.Max(6f, (r.height - well) / 2f - 4f), well, well);
      if (_onPaper) {   // a blind of paper with an umber rule, in place of the bronze plinth
        Ui.Fill(new Rect(wellRect.x + 1f, wellRect.y + 2f, well, well), new Color(0f, 0f, 0f, 0.10f));
        Ui.Fill(wellRect, new Color(UiSkin.Umber.r, UiSkin.Umber.g, UiSkin.Umber.b, 0.85f));
        Ui.Fill(new Rect(wellRect.x + 2f, wellRect.y + 2f, well - 4f, well - 4f), UiSkin.PaperTone(PaperKind.Charter));
        Ui.Outline(new Rect(wellRect.x + 4f, wellRect.y + 4f, well - 8f, well - 8f),
                    new Color(UiSkin.Umber.r, UiSkin.Umber.g, UiSkin.Umber.b, 0.35f), 1f);
        Icon(new Rect(wellRect.x + well * 0.20f, wellRect.y + well * 0.20f,
                      well * 0.60f, well * 0.60f), icon, UiSkin.Umber);
      } else {
        _skin.BrassPlate(wellRect);
        Icon(new Rect(wellRect.x + well * 0.20f, wellRect.y + well * 0.20f,
                      well * 0.60f, well * 0.60f), icon, Ui.Ink);
      }
      float textX = wellRect.xMax + 12f;
      float textWidth = Math.Max(0f, r.xMax - textX - 6f);
      int numberSize = _iconNumber.fontSize;
      float naturalWidth = _iconNumber.CalcSize(new GUIContent(value)).x;
      // An over-wide number has its font shrunk in proportion, never below 13, and restored after
      // the label: a 28-point value 150 wide in a 100-wide column is drawn at 18.
      if (naturalWidth > textWidth) {
        _iconNumber.fontSize = Math.Max(13, (int)(numberSize * textWidth / naturalWidth));
      }
      const float NumberHeight = 32f;
      const float CaptionHeight = 22f;
      // Number (32 high) and caption (30 below it, 22 high) make a 52-high stack centred on the
      // well.
      float stackY = wellRect.y + well / 2f - 26f;
      GUI.Label(new Rect(textX, stackY, textWidth, NumberHeight), value, _iconNumber);
      _iconNumber.fontSize = numberSize;
      FontStyle saved = _iconCaption.fontStyle;
      _iconCaption.fontStyle = FontStyle.Italic;
      GUI.Label(new Rect(textX, stackY + 30f, textWidth, CaptionHeight),
                 label, _iconCaption);
      _iconCaption.fontStyle = saved;
      if (_onPaper) { _skin.Rule(new Rect(r.x, r.yMax - 5f, r.width, 6f),
                                 new Color(Ui.Edge.r, Ui.Edge.g, Ui.Edge.b, 0.55f), false); }
      else          { Ui.Divider(r.x, r.yMax - 2f, r.width); }
      // The tooltip always starts with "label: value", with any extra tooltip on the next line.
      Hint(r, string.IsNullOrEmpty(tooltip) ? label + ": " + value : label + ": " + value + "\n" + tooltip);
    }

    /// <summary>A slim brass bar showing a 0-1 fraction.</summary>
    internal void ProgressBar(Rect r, float fraction, Color? tint = null) {
      // The fill covers the fraction clamped to 0-1 of the width, so 1.5 draws a full bar and
      // negative values draw none.
      if (_onPaper) {                  // a ruled track with an umber fill
        Ui.Fill(r, new Color(Ui.Edge.r, Ui.Edge.g, Ui.Edge.b, 0.28f));
        Ui.Fill(new Rect(r.x, r.y, r.width * Mathf.Clamp01(fraction), r.height), tint ?? Ui.Brass);
        // The outline, like the glaze on the other skin, appears only when the bar is at least 4
        // high.
        if (r.height >= 4f) { Ui.Outline(r, new Color(Ui.Edge.r, Ui.Edge.g, Ui.Edge.b, 0.45f), 1f); }
        return;
      }
      Ui.Fill(r, new Color(0f, 0f, 0f, 0.55f));
      Ui.Fill(new Rect(r.x, r.y, r.width * Mathf.Clamp01(fraction), r.height), tint ?? Ui.Brass);
      if (r.height >= 4f) {
        Ui.Fill(new Rect(r.x, r.y, r.width * Mathf.Clamp01(fraction), 1f), new Color(1f, 1f, 1f, 0.25f));  // glazed top edge
      }
    }

    /// <summary>
    /// Maps the unit's role name to an icon; a missing campaign, an unknown unit id or any other
    /// role gives the sword.
    /// </summary>
    internal UiIcon UnitIcon(string unitId) {
      switch (C != null && C.UnitDef(unitId) != null ? C.UnitDef(unitId).Role.ToString() : "") {
        case "Ranged":  return UiIcon.Bow;
        case "Cavalry": return UiIcon.Horse;
        case "Support": return UiIcon.Surgeon;
        case "Monster": return UiIcon.Monster;
        case "Siege":   return UiIcon.Siege;
        default:        return UiIcon.Sword;
      }
    }
  }
}
