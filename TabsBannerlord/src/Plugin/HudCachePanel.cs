/*
 * Caches IMGUI panels of the battle HUD in one screen-sized render texture. A panel is redrawn
 * into the texture only when its refresh time passes, its version changes or it gets input;
 * otherwise its image is copied from the texture. CachedPanel is called for each panel on every
 * event and asks HudCacheReady, which builds the texture and runs CalibrateHud once to learn
 * whether the copy must be read upside down. All state lives on the host CampaignUi and is read
 * through the forwarding properties. DisableHudCache sets the broken flag, after which
 * HudCacheReady returns false and every panel draws live.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.Plugin {
  /// This panel holds the battle HUD cache.
  internal sealed class HudCachePanel {
    /// <summary>
    /// Host that owns all cache state; the properties below only read it, and writes go through Ui
    /// directly.
    /// </summary>
    private readonly CampaignUi Ui;
    internal HudCachePanel(CampaignUi host) { Ui = host; }

    // The host's interfaces
    private bool                _hudBroken                      { get { return Ui._hudBroken; } }
    private bool                _hudCalibrated                  { get { return Ui._hudCalibrated; } }
    private bool                _hudFlip                        { get { return Ui._hudFlip; } }
    private int                 _hudInputFrame                  { get { return Ui._hudInputFrame; } }
    private Dictionary<string, CampaignUi.HudPanel> _hudPanels  { get { return Ui._hudPanels; } }
    private float               _hudScale                       { get { return Ui._hudScale; } }
    private RenderTexture       _hudTexture                     { get { return Ui._hudTexture; } }
    private BannerlordPlugin    _p                              { get { return Ui._p; } }
    private float               _scale                          { get { return Ui._scale; } }
    private UiSkin              _skin                           { get { return Ui._skin; } }

    /// <summary>Draws <paramref name="draw"/> into the key's cache slot while
    /// the pointer is elsewhere, draws it live on any repaint pass while it is over it,
    /// and behaves like plain IMGUI whenever the cache cannot be trusted.</summary>
    internal void CachedPanel(string key, Rect rect, float interval, object version,
                                     bool shadow, Action draw) {
      Event e = Event.current;
      // Outside repaint, the panel's controls get the event only when the pointer is over it, or
      // on a mouse-up while some control holds hot focus, so a press that started inside can still
      // release after leaving.
      if (e.type != EventType.Repaint) {
        bool over = rect.Contains(e.mousePosition);
        if (!over && !(e.type == EventType.MouseUp && GUIUtility.hotControl != 0)) { return; }
        // Input over the panel stamps the frame; the repaint test below treats this frame and the
        // next as dirty, so the cached image catches up with the click or scroll.
        if (over && (e.type == EventType.MouseDown || e.type == EventType.MouseUp ||
                     e.type == EventType.ScrollWheel || e.type == EventType.KeyDown)) {
          Ui._hudInputFrame = Time.frameCount;
        }
        draw();
        return;
      }
      // When the cache is off or the pointer hovers the panel, it draws live and marks its slot
      // invalid, so the next cached repaint redraws it rather than showing the image from before
      // the hover.
      if (!HudCacheReady() || rect.Contains(e.mousePosition)) {
        draw();
        CampaignUi.HudPanel live;
        if (_hudPanels.TryGetValue(key, out live)) { live.Valid = false; }
        return;
      }
      CampaignUi.HudPanel panel;
      if (!_hudPanels.TryGetValue(key, out panel)) { _hudPanels[key] = panel = new CampaignUi.HudPanel(); }
      float now = Time.unscaledTime;
      // Refreshes when the slot is new or invalidated, its time has run out, the version object
      // differs (static Equals, so two nulls count as equal), or input landed in this or the
      // previous frame.
      if (!panel.Valid || now >= panel.NextRefresh || !Equals(panel.Version, version) ||
          _hudInputFrame >= Time.frameCount - 1) {
        ClearHudArea(rect);
        RenderIntoHud(draw);
        panel.Valid       = true;
        panel.Version     = version;
        // Jitters the next refresh to 0.8 to 1.2 times the interval, spreading out panels that
        // share one; with an interval of 0.5 the next redraw falls between 0.4 and 0.6 seconds
        // later.
        panel.NextRefresh = now + interval * (0.8f + 0.4f * UnityEngine.Random.value);
      }
      // The shadow is drawn live around the blit because RenderIntoHud suppresses shadows while
      // filling the cache.
      if (shadow) { _skin.Shadow(rect, 8f, 0.55f, new Vector2(2f, 5f)); }
      BlitHud(rect);
    }

    /// <summary>Whether the battle HUD cache is on; creates the render texture and
    /// settles the copy check on first use.</summary>
    internal bool HudCacheReady() {
      if (_hudBroken || !_p.CfgHudCache.Value) { return false; }
      int screenWidth = Screen.width, screenHeight = Screen.height;
      // The texture is rebuilt when missing, when the screen size changed, when its contents were
      // lost (IsCreated false), or when the UI scale changed since it was made.
      bool stale = _hudTexture == null || _hudTexture.width  != screenWidth ||
                   _hudTexture.height != screenHeight || !_hudTexture.IsCreated() ||
                   !Mathf.Approximately(_hudScale, _scale);
      if (stale) {
        ReleaseHudCache();
        try {
          var texture = new RenderTexture(screenWidth, screenHeight, 0, RenderTextureFormat.ARGB32,
                                          RenderTextureReadWrite.Default) {
                    name = "Bannerlord HUD cache", hideFlags = HideFlags.HideAndDontSave,
                  };
          texture.filterMode = FilterMode.Point;
          texture.useMipMap  = false;
          Ui._hudTexture = texture;
          // A failed Create, like any exception in this block, turns the cache off through
          // DisableHudCache.
          if (!_hudTexture.Create()) { throw new InvalidOperationException("the render texture could not be created"); }
        } catch (Exception ex) { DisableHudCache(ex.Message); return false; }
        Ui._hudScale = _scale;
        // A new texture must be calibrated again, and every panel's stored image belonged to the
        // old texture, so all slots are invalidated.
        Ui._hudCalibrated = false;
        foreach (CampaignUi.HudPanel panel in _hudPanels.Values) { panel.Valid = false; }
      }
      if (!_hudCalibrated) { CalibrateHud(); }
      return !_hudBroken;
    }

    /// <summary>
    /// Learns whether drawing the cache with plain coordinates shows it upright. It paints a red
    /// square over a green one into the cache, copies that corner both ways into a scratch texture
    /// beside a freshly painted reference pair, and compares pixel columns. It sets _hudFlip and
    /// _hudCalibrated, or disables the cache when no single copy matches; the active target is
    /// restored and the scratch textures destroyed on every path.
    /// </summary>
    internal void CalibrateHud() {
      RenderTexture savedTarget = RenderTexture.active;
      RenderTexture check = null;
      Texture2D block = null;
      try {
        int texW = _hudTexture.width, texH = _hudTexture.height;
        // Units of 1/_scale make the 8-unit squares 8 pixels, matching HudUv, which treats units
        // times _scale as texture pixels.
        float unit = 1f / _scale;
        RenderTexture.active = _hudTexture;
        GL.Clear(false, true, new Color(0, 0, 0, 0));
        UiSkin.Fill(new Rect(0, 0,           8f * unit, 8f * unit), Color.red);
        UiSkin.Fill(new Rect(0, 8f * unit,   8f * unit, 8f * unit), Color.green);
        var checkTexture = new RenderTexture(texW, texH, 0, RenderTextureFormat.ARGB32,
                                             RenderTextureReadWrite.Default) { hideFlags = HideFlags.HideAndDontSave };
        checkTexture.filterMode = FilterMode.Point;
        checkTexture.useMipMap  = false;
        check = checkTexture;
        if (!check.Create()) { throw new InvalidOperationException("the check texture could not be created"); }
        RenderTexture.active = check;
        GL.Clear(false, true, new Color(0, 0, 0, 0));
        Rect probe = new Rect(0, 0, 16f * unit, 16f * unit);
        Color saved = GUI.color;
        GUI.color = Color.white;
        // The left 16-unit cell gets the unflipped copy and the next cell the flipped one; the
        // reference pair is painted at 32 units.
        GUI.DrawTextureWithTexCoords(new Rect(0, 0,           16f * unit, 16f * unit), _hudTexture, HudUv(probe, false), false);
        GUI.DrawTextureWithTexCoords(new Rect(16f * unit, 0,  16f * unit, 16f * unit), _hudTexture, HudUv(probe, true),  false);
        GUI.color = saved;
        UiSkin.Fill(new Rect(32f * unit, 0,              8f * unit, 8f * unit), Color.red);
        UiSkin.Fill(new Rect(32f * unit, 8f * unit, 8f * unit, 8f * unit), Color.green);
        block = new Texture2D(48, 16, TextureFormat.RGBA32, false);
        int verdict = -1;
        // The 48x16 block is read at the bottom rows and at the top rows of the scratch texture; a
        // read counts only when reference column 36 holds both red and green, and a later matching
        // read overrides an earlier one.
        foreach (int blockY in new int[] { 0, texH - 16 }) {
          block.ReadPixels(new Rect(0, blockY, 48, 16), 0, 0, false);
          if (!Marked(block, 36)) { continue; }
          bool plain = SameColumn(block, 4, 36);
          bool mirrored = SameColumn(block, 20, 36);
          // Column 4 lies in the unflipped copy and column 20 in the flipped one; a verdict is
          // taken only when exactly one of them matches the reference.
          if (plain != mirrored) { verdict = mirrored ? 1 : 0; }
        }
        RenderTexture.active = _hudTexture;
        GL.Clear(false, true, new Color(0, 0, 0, 0));
        if (verdict < 0) { DisableHudCache("the copy check did not match either way up"); return; }
        Ui._hudFlip = verdict == 1;
        Ui._hudCalibrated = true;
        _p.Log.LogInfo("[ui] battle HUD cache on (" + texW + "x" + texH + (_hudFlip ? ", flipped" : "") + ").");
      } catch (Exception ex) { DisableHudCache(ex.Message); }
      finally {
        RenderTexture.active = savedTarget;
        if (block != null) { UnityEngine.Object.Destroy(block); }
        if (check != null) { check.Release(); UnityEngine.Object.Destroy(check); }
      }
    }

    /// <summary>
    /// True when column x holds at least one clearly red pixel and at least one clearly green one,
    /// in any order.
    /// </summary>
    internal static bool Marked(Texture2D block, int x) {
      bool red = false, green = false;
      for (int y = 0; y < block.height; y++) {
        Color c = block.GetPixel(x, y);
        if (c.r > 0.6f && c.g < 0.3f) { red = true; }
        if (c.g > 0.6f && c.r < 0.3f) { green = true; }
      }
      return red && green;
    }

    /// <summary>
    /// Compares red and green of columns a and b row by row within 0.25, skipping the first and
    /// last rows so blended edges do not decide the result.
    /// </summary>
    internal static bool SameColumn(Texture2D block, int a, int b) {
      for (int y = 1; y < block.height - 1; y++) {
        Color ca = block.GetPixel(a, y), cb = block.GetPixel(b, y);
        if (Mathf.Abs(ca.r - cb.r) > 0.25f || Mathf.Abs(ca.g - cb.g) > 0.25f) { return false; }
      }
      return true;
    }

    /// <summary>The texture coordinates of a HUD rectangle in the cache, read
    /// upside down when <paramref name="flip"/> is set.</summary>
    internal Rect HudUv(Rect r, bool flip) {
      float scale = _scale;
      float texW = _hudTexture.width, texH = _hudTexture.height;
      float u      = r.x * scale / texW;
      float width  = r.width * scale / texW;
      float height = r.height * scale / texH;
      if (!flip) {
        return new Rect(u, 1f - r.yMax * scale / texH, width, height);
      }
      return new Rect(u, r.yMax * scale / texH, width, -height);
    }

    /// <summary>Runs the panel's own drawing into the cache, then
    /// restores everything it touched.</summary>
    internal void RenderIntoHud(Action draw) {
      RenderTexture saved     = RenderTexture.active;
      Color         savedTint = GUI.color;
      // Shadows stay out of the cached image and are drawn live by CachedPanel; GUI.color is
      // restored in case draw changed it.
      UiSkin.SuppressShadows = true;
      try {
        RenderTexture.active = _hudTexture;
        draw();
      } finally {
        RenderTexture.active = saved;
        UiSkin.SuppressShadows = false;
        GUI.color = savedTint;
      }
    }

    private static Material _hudClearMaterial;

    /// <summary>Overwrites the panel's cache area, including the one-unit blit margin, with
    /// transparent pixels so a new render starts from an empty area.</summary>
    private void ClearHudArea(Rect rect) {
      // Built once and shared by all panels; One/Zero blending writes the clear colour instead of
      // blending with it, so the old alpha becomes zero.
      if (_hudClearMaterial == null) {
        _hudClearMaterial = new Material(Shader.Find("Hidden/Internal-Colored")) { hideFlags = HideFlags.HideAndDontSave };
        _hudClearMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
        _hudClearMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
        _hudClearMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        _hudClearMaterial.SetInt("_ZWrite", 0);
        _hudClearMaterial.SetColor("_Color", Color.clear);
      }
      RenderTexture saved = RenderTexture.active;
      try {
        RenderTexture.active = _hudTexture;
        // Grown by one unit on each side to match the rectangle BlitHud copies, so no stale edge
        // survives.
        Graphics.DrawTexture(new Rect(rect.x - 1f, rect.y - 1f, rect.width + 2f, rect.height + 2f),
                             Texture2D.whiteTexture, _hudClearMaterial);
      } finally {
        RenderTexture.active = saved;
      }
    }

    /// <summary>Draws a cached panel from the cache over what was drawn this frame.</summary>
    internal void BlitHud(Rect rect) {
      // The one-unit margin, the same one ClearHudArea wipes, brings along antialiased edges drawn
      // just outside the rect.
      Rect grown = new Rect(rect.x - 1f, rect.y - 1f, rect.width + 2f, rect.height + 2f);
      Rect uv    = HudUv(grown, _hudFlip);
      Color saved = GUI.color;
      // White so the current tint does not recolour the cached pixels.
      GUI.color = Color.white;
      GUI.DrawTextureWithTexCoords(grown, _hudTexture, uv, false);
      GUI.color = saved;
    }

    /// <summary>
    /// Sets the broken flag, which keeps HudCacheReady returning false while it stays set, then
    /// frees the texture and logs the reason.
    /// </summary>
    internal void DisableHudCache(string reason) {
      Ui._hudBroken = true;
      ReleaseHudCache();
      _p.Log.LogWarning("[ui] battle HUD cache off, drawing live: " + reason);
    }

    internal void ReleaseHudCache() {
      if (_hudTexture == null) { return; }
      // Unbound before release so the active target never points at a destroyed texture.
      if (RenderTexture.active == _hudTexture) { RenderTexture.active = null; }
      _hudTexture.Release();
      UnityEngine.Object.Destroy(_hudTexture);
      Ui._hudTexture = null;
    }
  }
}
