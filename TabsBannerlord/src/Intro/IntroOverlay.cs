/*
 * Draws full-screen effect layers over an already rendered frame with immediate-mode GL, in a unit
 * orthographic space where (0,0) is bottom-left and (1,1) top-right. The constructor builds three
 * materials from one built-in coloured shader that differ only in blend factors: alpha-over,
 * multiply and additive. Draw takes an IntroLook and a time, and stacks its passes in a fixed
 * order: tint, wash, glow, rain, vignette, grain, letterbox, flash and fade, so each later layer
 * covers the earlier ones. Rain and grain positions come from an integer hash, so the same time
 * always gives the same picture. Dispose destroys the materials.
 */
using UnityEngine;

namespace TabsBannerlord.Intro
{
    /// <summary>
    /// Immediate-mode post passes for the intro, with multiply, alpha and additive blending.
    /// Drawn as GL quads on top of the composited frame, including rain, grain and vignette.
    /// </summary>
    public sealed class IntroOverlay : System.IDisposable
    {
        /// <summary>
        /// All three stay null if the shader is not found; otherwise they are created together.
        /// </summary>
        Material _alpha, _multiply, _add;

        public IntroOverlay()
        {
            var sh = Shader.Find("Hidden/Internal-Colored");
            // With no shader every material stays null, Available is false and Draw returns at
            // once.
            if (sh == null) return;
            _alpha = Make(sh, UnityEngine.Rendering.BlendMode.SrcAlpha, UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // Result = src * dst + dst * 0, a per-channel multiply: white leaves the frame as it
            // is and darker colours darken it.
            _multiply = Make(sh, UnityEngine.Rendering.BlendMode.DstColor, UnityEngine.Rendering.BlendMode.Zero);
            // Result = src * srcAlpha + dst, so this pass can only brighten.
            _add = Make(sh, UnityEngine.Rendering.BlendMode.SrcAlpha, UnityEngine.Rendering.BlendMode.One);
        }

        /// <summary>
        /// Checking one material is enough because the constructor creates all three or none.
        /// </summary>
        public bool Available => _alpha != null;

        static Material Make(Shader shader, UnityEngine.Rendering.BlendMode src,
            UnityEngine.Rendering.BlendMode dst)
        {
            // HideAndDontSave keeps the material out of the hierarchy and out of scene saving and
            // unloading, so Dispose has to destroy it.
            var m = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, name = "Intro overlay" };
            m.SetInt("_SrcBlend", (int)src);
            m.SetInt("_DstBlend", (int)dst);
            // Culling off draws the quads whatever their winding; no depth write and an Always
            // test let the overlay cover everything.
            m.SetInt("_Cull", 0);
            m.SetInt("_ZWrite", 0);
            m.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            return m;
        }

        public void Draw(RenderTexture target, IntroLook look, float time)
        {
            if (!Available) return;
            // The previous target is restored in the finally block, so the caller's active render
            // texture is unchanged afterwards.
            var prev = RenderTexture.active;
            if (target != null) RenderTexture.active = target;
            int rw = target != null ? target.width : Screen.width;
            int rh = target != null ? target.height : Screen.height;

            GL.PushMatrix();
            GL.LoadOrtho();
            try
            {
                // Max(1, rh) avoids a divide by zero; for 1920x1080 aspect is about 1.778.
                float aspect = (float)rw / Mathf.Max(1, rh);

                if (look.MultiplyAmount > 0f)
                {
                    _multiply.SetPass(0);
                    GL.Begin(GL.QUADS);
                    // Lerping from white scales the tint by the amount: with Multiply red (1,0,0)
                    // and amount 0.5 the quad is (1,0.5,0.5), which halves green and blue.
                    Quad(0, 0, 1, 1, Color.Lerp(Color.white, look.Multiply, Mathf.Clamp01(look.MultiplyAmount)));
                    GL.End();
                }

                if (look.WashAmount > 0f)
                {
                    _alpha.SetPass(0);
                    GL.Begin(GL.QUADS);
                    Quad(0, 0, 1, 1, Alpha(look.Wash, look.WashAmount));
                    GL.End();
                }

                if (look.BloomAmount > 0f)
                {
                    _add.SetPass(0);
                    GL.Begin(GL.TRIANGLES);
                    // The glow centre sits a little above the middle of the screen.
                    Glow(0.5f, 0.56f, 0.62f, aspect, Alpha(look.Bloom, look.BloomAmount));
                    GL.End();
                }

                // Rain and Grain set their own pass and open their own GL batch.
                if (look.Rain > 0f) Rain(look.Rain, look.RainSpeed, time, rw, rh);

                if (look.Vignette > 0f)
                {
                    _alpha.SetPass(0);
                    GL.Begin(GL.QUADS);
                    Vignette(look.Vignette);
                    GL.End();
                }
                if (look.Grain > 0f) Grain(look.Grain, time, rw, rh);

                if (look.Letterbox > 0f)
                {
                    _alpha.SetPass(0);
                    GL.Begin(GL.QUADS);
                    // Each bar is up to 12% of the height; Letterbox 0.5 gives bars 0.06 tall at
                    // the bottom and top.
                    float bar = 0.12f * Mathf.Clamp01(look.Letterbox);
                    Quad(0, 0, 1, bar, Color.black);
                    Quad(0, 1 - bar, 1, 1, Color.black);
                    GL.End();
                }
                if (look.Flash > 0f)
                {
                    _alpha.SetPass(0);
                    GL.Begin(GL.QUADS);
                    Quad(0, 0, 1, 1, Alpha(look.FlashColor, look.Flash));
                    GL.End();
                }
                if (look.Fade > 0f)
                {
                    _alpha.SetPass(0);
                    GL.Begin(GL.QUADS);
                    // Fade is drawn last, so at full strength it blacks out every layer, flash
                    // included.
                    Quad(0, 0, 1, 1, Alpha(Color.black, look.Fade));
                    GL.End();
                }
            }
            finally
            {
                // Runs even if a pass throws, so the matrix stack and the render target are always
                // restored.
                GL.PopMatrix();
                if (target != null) RenderTexture.active = prev;
            }
        }

        /// <summary>
        /// The colour's own alpha is ignored and replaced by the clamped amount.
        /// </summary>
        static Color Alpha(Color c, float a) { c.a = Mathf.Clamp01(a); return c; }

        /// <summary>
        /// Adds one quad to the open QUADS batch, with corners going counter-clockwise from
        /// (x0,y0).
        /// </summary>
        static void Quad(float x0, float y0, float x1, float y1, Color c)
        {
            GL.Color(c);
            GL.Vertex3(x0, y0, 0); GL.Vertex3(x1, y0, 0);
            GL.Vertex3(x1, y1, 0); GL.Vertex3(x0, y1, 0);
        }

        // additive glow: bright at the centre, fading to nothing a radius out
        static void Glow(float cx, float cy, float radius, float aspect, Color c)
        {
            // The rim has the same colour at zero alpha; because the additive pass weights by
            // source alpha, the added light falls off linearly to nothing at the edge.
            Color rim = new Color(c.r, c.g, c.b, 0);
            // A fan of 40 triangles, each made of the centre and two neighbouring rim points.
            const int segs = 40;
            for (int k = 0; k < segs; k++)
            {
                float a0 = k * Mathf.PI * 2f / segs;
                float a1 = (k + 1) * Mathf.PI * 2f / segs;
                GL.Color(c);
                GL.Vertex3(cx, cy, 0);
                GL.Color(rim);
                // Dividing the x radius by aspect makes the glow round in pixels, and 1.6 then
                // stretches it sideways; at 16:9 the x radius is about 0.62 / 1.778 * 1.6 ≈ 0.56
                // against 0.62 in y.
                GL.Vertex3(cx + Mathf.Cos(a0) * radius / aspect * 1.6f, cy + Mathf.Sin(a0) * radius, 0);
                GL.Color(rim);
                GL.Vertex3(cx + Mathf.Cos(a1) * radius / aspect * 1.6f, cy + Mathf.Sin(a1) * radius, 0);
            }
        }

        /// <summary>
        /// Alpha is 0 inside radius 0.36, rises to 0.55 * amount at 0.62, then to amount at 1.10,
        /// which lies past the corners at about 0.707 from the centre.
        /// </summary>
        static void Vignette(float amount)
        {
            // two rings from clear centre to dark edges
            Color inner = new Color(0, 0, 0, 0), mid = new Color(0, 0, 0, Mathf.Clamp01(amount * 0.55f)),
                  outer = new Color(0, 0, 0, Mathf.Clamp01(amount));
            const int segs = 48;
            for (int k = 0; k < segs; k++)
            {
                float a0 = k * Mathf.PI * 2f / segs;
                float a1 = (k + 1) * Mathf.PI * 2f / segs;
                Ring(a0, a1, 0.36f, 0.62f, inner, mid);
                Ring(a0, a1, 0.62f, 1.10f, mid, outer);
            }
        }

        /// <summary>
        /// Emits one quad of an annulus sector around the screen centre, with c0 on the inner edge
        /// and c1 on the outer edge, blended across.
        /// </summary>
        static void Ring(float a0, float a1, float r0, float r1, Color c0, Color c1)
        {
            float ca0 = Mathf.Cos(a0), sa0 = Mathf.Sin(a0), ca1 = Mathf.Cos(a1), sa1 = Mathf.Sin(a1);
            GL.Color(c0); GL.Vertex3(0.5f + ca0 * r0, 0.5f + sa0 * r0, 0);
            GL.Color(c1); GL.Vertex3(0.5f + ca0 * r1, 0.5f + sa0 * r1, 0);
            GL.Color(c1); GL.Vertex3(0.5f + ca1 * r1, 0.5f + sa1 * r1, 0);
            GL.Color(c0); GL.Vertex3(0.5f + ca1 * r0, 0.5f + sa1 * r0, 0);
        }

        // deterministic per-frame "random": the same rain and the same grain every replay
        static float Hash(int i, int salt)
        {
            unchecked
            {
                // unchecked lets the multiplications wrap; a shift-xor and a second multiply mix
                // the bits before the low 24 are kept.
                uint h = (uint)(i * 374761393 + salt * 668265263);
                h = (h ^ (h >> 13)) * 1274126177u;
                h = h ^ (h >> 16);
                // 24 bits fit exactly in a float mantissa, so the result lies in [0,1) with no
                // rounding up to 1.
                return (h & 0xffffff) / 16777216f;
            }
        }

        void Rain(float amount, float speed, float time, int width, int height)
        {
            _alpha.SetPass(0);
            GL.Begin(GL.QUADS);
            // Up to 320 streaks, scaled by the clamped amount.
            int count = Mathf.RoundToInt(320f * Mathf.Clamp01(amount));
            // About 1.4 pixels wide, expressed in unit space.
            float lenX = 1.4f / Mathf.Max(1, width);
            for (int k = 0; k < count; k++)
            {
                float x = Hash(k, 1), yOff = Hash(k, 2), len = Hash(k, 3);
                // Longer drops also fall faster: the speed factor runs from 1.6 to 2.5.
                float t = time * speed * (1.6f + len * 0.9f);
                // Repeat wraps into [0,1.25), so y runs from 1.1 down to -0.15 and enters and
                // leaves off screen; for yOff 0.3 and t 1.0, Repeat(1.3,1.25) = 0.05 gives y =
                // 1.05.
                float y = 1.1f - Mathf.Repeat(yOff + t, 1.25f);
                // Drops drift right by 0.18 per unit of t and wrap within [-0.05,1.05).
                float px = Mathf.Repeat(x + t * 0.18f, 1.1f) - 0.05f;
                // Length is 0.04 to 0.09, shortened to as little as 55% at low speed; Lerp clamps
                // speed to [0,1].
                float h = (0.04f + 0.05f * len) * Mathf.Lerp(0.55f, 1f, speed);
                // Longer drops are also more opaque, from 0.16 to 0.36 times the amount.
                GL.Color(new Color(0.8f, 0.86f, 0.98f, (0.16f + 0.2f * len) * amount));
                GL.Vertex3(px, y, 0);
                GL.Vertex3(px + lenX, y, 0);
                // The top edge is shifted right by 22% of the height, which slants the streak.
                GL.Vertex3(px + lenX + h * 0.22f, y + h, 0);
                GL.Vertex3(px + h * 0.22f, y + h, 0);
            }
            GL.End();
        }

        void Grain(float amount, float time, int width, int height)
        {
            _alpha.SetPass(0);
            GL.Begin(GL.QUADS);
            // Grain changes 24 times a second and stays the same between those steps.
            int frame = Mathf.FloorToInt(time * 24f);
            int count = Mathf.RoundToInt(500f * Mathf.Clamp01(amount));
            // Specks are about 2.2 pixels wide, grown by up to double by v.
            float sx = 2.2f / Mathf.Max(1, width), sy = 2.2f / Mathf.Max(1, height);
            for (int k = 0; k < count; k++)
            {
                // The salts frame*3+1..3 give each frame three separate hash streams for x, y and
                // shade.
                float x = Hash(k, frame * 3 + 1), y = Hash(k, frame * 3 + 2), v = Hash(k, frame * 3 + 3);
                // About half the specks are light and half are dark.
                Color c = v > 0.5f
                    ? new Color(1f, 0.95f, 0.85f, 0.22f * amount)
                    : new Color(0.1f, 0.07f, 0.04f, 0.3f * amount);
                Quad(x, y, x + sx * (1f + v), y + sy * (1f + v), c);
            }
            // a scratch now and then
            if (Hash(frame, 77) < 0.35f)
            {
                // Drawn in about 35% of frames: a thin full-height line at a hashed x.
                float x = Hash(frame, 78);
                Quad(x, 0, x + sx * 0.6f, 1, new Color(0.95f, 0.9f, 0.8f, 0.18f * amount));
            }
            GL.End();
        }

        public void Dispose()
        {
            // Kill skips null, so this also works when the shader was never found.
            Kill(_alpha); Kill(_multiply); Kill(_add);
        }

        static void Kill(Material m)
        {
            if (m == null) return;
            // Destroy is deferred and meant for play mode, so the editor path uses
            // DestroyImmediate.
            if (Application.isPlaying) Object.Destroy(m); else Object.DestroyImmediate(m);
        }
    }
}
