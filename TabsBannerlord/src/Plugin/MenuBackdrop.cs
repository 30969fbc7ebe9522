using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>The siege you see behind the start screen, every time you are off a map.</summary>
    internal sealed class MenuBackdrop : IDisposable
    {
        /// <summary>
        /// Waiting until the world is ready, Building in time slices, Settling for a few frames,
        /// then Showing; Failed is final until Dispose puts it back to Waiting.
        /// </summary>
        private enum Phase { Waiting, Building, Settling, Showing, Failed }
        private const float FramesPerSecond = 30f;
        private const float FadeIn = 1.6f;
        private const float Scale = 0.75f;

        private readonly BannerlordPlugin _plugin;
        private Phase _phase = Phase.Waiting;
        // Built over a few frames by <c>IntroStage.BuildMenu</c>.
        private Intro.IntroStage _stage;
        private IntroCast _cast;
        private IEnumerator<string> _build;
        private readonly Stopwatch _clock = new Stopwatch();
        private int _settleFrames;
        private float _time;
        private float _shown;
        private float _nextRender;
        private RenderTexture _texture;
        private Texture2D _shade;
        private int _lastFrame = -1;
        private int _drawnFrame = -1;

        public MenuBackdrop(BannerlordPlugin plugin)
        {
            _plugin = plugin;
        }

        /// <summary>True once the backdrop has been given up on. Drawing keeps working without it.</summary>
        public bool Failed => _phase == Phase.Failed;

        /// <summary>Draws the siege behind what was drawn under it. False when there is nothing to
        /// draw yet (loading the scene, or no world at all) and the screen should be as it was.</summary>
        public bool Draw(float w, float h, Action under)
        {
            if (_phase == Phase.Failed) return false;
            // IMGUI calls Draw several times a frame; advancing only on the first event of a frame
            // keeps the scene stepping once per frame (the plugin turns off the Layout event).
            if (_lastFrame != Time.frameCount)
            {
                _lastFrame = Time.frameCount;
                try { Advance(); }
                catch (Exception ex) { Fail(ex.Message); return false; }
            }
            // Until the first picture exists, false tells the caller to draw the screen as it was.
            if (_phase != Phase.Showing || _texture == null || !_texture.IsCreated()) return false;
            _drawnFrame = Time.frameCount;
            // Fraction of the fade done, 0 to 1 over FadeIn seconds: 0.8 s after showing starts
            // the alpha is 0.5.
            var shown = Mathf.Clamp01((Time.unscaledTime - _shown) / FadeIn);
            // While fading, the old screen is drawn first so the siege blends over it instead of
            // over black.
            if (shown < 1f && under != null) under();
            var full = new Rect(0f, 0f, w, h);
            var old = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, shown);
            // Alpha blending is only asked for during the fade; once fully shown the picture is
            // drawn opaque.
            GUI.DrawTexture(full, _texture, ScaleMode.ScaleAndCrop, shown < 1f);
            GUI.color = new Color(1f, 1f, 1f, shown);
            GUI.DrawTexture(full, Shade(), ScaleMode.StretchToFill);
            GUI.color = old;
            return true;
        }

        /// <summary>True once the backdrop is under way but has not been drawn or advanced for more
        /// than a second's worth of frames.</summary>
        public bool Idle =>
            _phase != Phase.Waiting && _phase != Phase.Failed && Time.frameCount - Math.Max(_drawnFrame, _lastFrame) > FramesPerSecond;

        private void Advance()
        {
            switch (_phase)
            {
                case Phase.Waiting:
                    // Needs a world to spawn into and a prefab to spawn; until both are there,
                    // the screen behind the menu is the game's own.
                    if (!TabsAdapter.DatabaseReady || _plugin.Content == null) return;
                    Begin();
                    break;
                case Phase.Building:
                    // Build steps run for about 12 ms per frame so the menu keeps responding while
                    // the scene is made.
                    var spent = Stopwatch.StartNew();
                    while (spent.ElapsedMilliseconds < 12)
                    {
                        // A step that yields goes straight on to the next; the loop only stops at
                        // the time budget or at the end of the build.
                        if (_build.MoveNext()) continue;
                        if (!_stage.Ready)
                        {
                            Fail(_stage.Error.Length > 0 ? _stage.Error : "the stage was not finished");
                            return;
                        }
                        _plugin.Log.LogInfo("[menu] the siege backdrop was built in " + _clock.ElapsedMilliseconds + " ms"
                            + (_stage.Missing.Count > 0 ? "; left out: " + string.Join(", ", _stage.Missing.Concat(_cast.Log).Take(6).ToArray()) : ""));
                        // The root is switched on only after the build finishes, so nothing in the
                        // scene runs half built.
                        _stage.Root.SetActive(true);
                        _phase = Phase.Settling;
                        _settleFrames = 0;
                        break;
                    }
                    break;
                case Phase.Settling:
                    // A few frames for the scene's Start to run before behaviours are switched off.
                    if (++_settleFrames < 3) break;
                    var behaviours = _stage.Root.GetComponentsInChildren<MonoBehaviour>(true);
                    for (var i = 0; i < behaviours.Length; i++)
                    {
                        var b = behaviours[i];
                        if (b == null) continue;
                        // The googly eyes keep their own logic running.
                        if (b.GetType().Name == "GooglyEye") continue;
                        // Switching the rest off freezes the scene; only the menu time drives what
                        // is seen from here on.
                        b.enabled = false;
                    }
                    _phase = Phase.Showing;
                    _shown = Time.unscaledTime;
                    _time = 0f;
                    _nextRender = 0f;
                    Render();
                    break;
                case Phase.Showing:
                    // Each frame adds at most 0.1 s, so a stall or hitch does not make the scene
                    // jump ahead.
                    _time += Mathf.Min(Time.unscaledDeltaTime, 0.1f);
                    // Renders at most 30 times a second, however fast the game itself draws.
                    if (Time.unscaledTime >= _nextRender) Render();
                    break;
            }
        }

        private void Begin()
        {
            // Seeded from the tick count, so each visit to the menu gets a different scene.
            var rng = new System.Random(Environment.TickCount);
            // One roll picks both: below 0.6 a stone castle, otherwise a timber fort; 0.82 and
            // above adds snow, so snow falls only on timber forts.
            var kind = rng.NextDouble();
            var options = new Intro.IntroOptions
            {
                Style = kind < 0.6 ? SiegePresentation.SiegeStyle.StoneCastle : SiegePresentation.SiegeStyle.TimberFort,
                Snow = kind >= 0.82,
                Offset = new Vector3(0f, -15000f, 0f),
                Layer = 31,
                Attackers = 30,
                Defenders = 18,
                TownBanner = new Color(0.56f, 0.09f, 0.09f),
                EnemyColor = Color.HSVToRGB((float)rng.NextDouble(), 0.7f, 0.62f),
            };
            _cast = new IntroCast(null, null, _plugin.Content);
            options.MakeBody = _cast.Make;
            _stage = new Intro.IntroStage();
            _build = _stage.BuildMenu(options).GetEnumerator();
            _clock.Start();
            _phase = Phase.Building;
        }

        private void Render()
        {
            _nextRender = Time.unscaledTime + 1f / FramesPerSecond;
            // Three quarters of the screen, kept between 64 and 2560 wide and 1440 high: a 1920 by
            // 1080 screen gives 1440 by 810.
            var width = Mathf.Clamp(Mathf.RoundToInt(Screen.width * Scale), 64, 2560);
            var height = Mathf.Clamp(Mathf.RoundToInt(Screen.height * Scale), 64, 1440);
            // A new texture is made only when the size changes or the device lost the old one.
            if (_texture == null || !_texture.IsCreated() || _texture.width != width || _texture.height != height)
            {
                ReleaseTexture();
                _texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
                    { name = "Bannerlord menu siege", hideFlags = HideFlags.HideAndDontSave, antiAliasing = 2 };
                _texture.filterMode = FilterMode.Bilinear;
                _texture.wrapMode = TextureWrapMode.Clamp;
                if (!_texture.Create()) { Fail("the graphics device could not create the picture"); return; }
            }
            _stage.EvaluateMenu(_time);
            // The active render target is restored even if rendering throws, so later drawing is
            // not left pointed at the backdrop.
            var previous = RenderTexture.active;
            try { _stage.Render(_texture); }
            finally { RenderTexture.active = previous; }
        }

        /// <summary>Dusk over the field, as a picture: lightly tinted in the middle, where the
        /// siege is, and darker towards the edges, corners most of all.</summary>
        private Texture2D Shade()
        {
            // Built once and reused; it is destroyed only by Dispose.
            if (_shade != null) return _shade;
            _shade = new Texture2D(128, 128, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            _shade.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color[128 * 128];
            for (var y = 0; y < 128; y++)
            {
                for (var x = 0; x < 128; x++)
                {
                    // Pixel centres mapped to -1 to 1 across the texture.
                    var dx = (x + 0.5f) / 128f * 2f - 1f;
                    var dy = (y + 0.5f) / 128f * 2f - 1f;
                    // Horizontal distance weighted a little less, so the falloff is elliptical.
                    var distance = Mathf.Sqrt(dx * dx * 0.8f + dy * dy);
                    // No extra darkening inside 0.45, full darkening at 1.35 and beyond; alpha
                    // rises from 0.22 to 0.82 along t squared, so the edges darken quickly near
                    // the corners.
                    var t = Mathf.Clamp01((distance - 0.45f) / 0.9f);
                    pixels[y * 128 + x] = new Color(0.040f, 0.025f, 0.015f, 0.22f + 0.60f * t * t);
                }
            }
            _shade.SetPixels(pixels);
            _shade.Apply();
            return _shade;
        }

        private void Fail(string why)
        {
            _plugin.Log.LogWarning("[menu] no siege behind the start screen: " + why);
            Release();
            // Set after Release so the phase is Failed even when cleanup has logged a problem.
            _phase = Phase.Failed;
        }

        private void ReleaseTexture()
        {
            if (_texture == null) return;
            _texture.Release();
            UnityEngine.Object.Destroy(_texture);
            _texture = null;
        }

        private void Release()
        {
            ReleaseTexture();
            // A failing stage cleanup is logged rather than thrown, so the rest of the release
            // still runs.
            try { _stage?.Dispose(); }
            catch (Exception ex) { _plugin.Log.LogWarning("[menu] backdrop cleanup: " + ex.Message); }
            _stage = null;
            _cast = null;
            _build = null;
        }

        /// <summary>Back to waiting for a menu, for when one is opened again after a visit to a map.</summary>
        public void Dispose()
        {
            Release();
            if (_shade != null) { UnityEngine.Object.Destroy(_shade); _shade = null; }
            _phase = Phase.Waiting;
        }
    }
}
