/*
 * Builds the Anvil skin's textures from per-pixel formulas, each on first access, and caches them
 * in static fields. It also provides two colour ramps and a nine-slice draw helper. Each texture
 * property checks its field and, on null, calls Make, which runs a lambda for every pixel and
 * uploads the result. The lambdas share the Distance, Disc, Rounded and Edge helpers, which turn a
 * signed distance into 0..1 edge-softened coverage by adding half a pixel and clamping. HeatColour
 * and TemperColour interpolate fixed colour stop tables through Stops, and the two strip textures
 * sample them across 256 pixels.
 */
using System;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Procedural graphics for the Anvil skin.
    /// </summary>
    internal static class AnvilGfx
    {
        /// <summary>
        /// Null means not built yet. Unity's overloaded != also treats a destroyed texture as null,
        /// so the property then rebuilds it.
        /// </summary>
        private static Texture2D _pill, _pillLine, _gloss, _inset, _round, _roundLine, _triangle;
        private static Texture2D _vignette, _glow, _heat, _temper;

        internal static Texture2D Pill => _pill != null ? _pill : (_pill = Make("pill", 64, 64, (x, y) =>
        {
            return White(Disc(x, y, 32f, 31.5f));
        }));
        internal static Texture2D PillLine => _pillLine != null ? _pillLine : (_pillLine = Make("pill line", 64, 64, (x, y) =>
        {
            // Draws a soft ring about 29.6 pixels from the centre. A pixel at distance 29.6 scores
            // 1.7, clamped to 1, and one at 31.3 scores 0.
            return White(Mathf.Clamp01(1.7f - Mathf.Abs(Distance(x, y, 32f) - 29.6f)));
        }));
        internal static Texture2D Gloss => _gloss != null ? _gloss : (_gloss = Make("gloss", 64, 64, (x, y) =>
        {
            float alpha = Disc(x, y, 32f, 31.5f);
            // Make writes y = 0 to the top row, so t runs from 0 at the top edge to 1 at the
            // bottom edge.
            float t = (y + 0.5f) / 64f;
            // A white highlight over the upper 46 percent, strongest at the top edge (30 percent
            // alpha) and zero by t = 0.46. The band up to 0.58 is left clear, and the bottom part
            // darkens toward the lower edge.
            if (t < 0.46f) return new Color(1f, 1f, 1f, alpha * 0.30f * Mathf.Pow(1f - t / 0.46f, 1.4f));
            if (t > 0.58f) return new Color(0f, 0f, 0f, alpha * 0.34f * (t - 0.58f) / 0.42f);
            return new Color(1f, 1f, 1f, 0f);
        }));
        internal static Texture2D Inset => _inset != null ? _inset : (_inset = Make("inset", 64, 64, (x, y) =>
        {
            float alpha = Disc(x, y, 32f, 31.5f);
            float t = (y + 0.5f) / 64f;
            // This mirrors Gloss for a pressed look: dark shading from the top edge, and a faint
            // warm light below t = 0.82.
            if (t < 0.50f) return new Color(0f, 0f, 0f, alpha * 0.55f * Mathf.Pow(1f - t / 0.50f, 2f));
            if (t > 0.82f) return new Color(1f, 0.90f, 0.70f, alpha * 0.10f * (t - 0.82f) / 0.18f);
            return new Color(0f, 0f, 0f, 0f);
        }));
        internal static Texture2D Round => _round != null ? _round : (_round = Make("round", 32, 32, (x, y) =>
        {
            // A stroke of 0 makes Rounded fill the whole 12-pixel-radius rounded square rather
            // than draw its outline.
            return White(Rounded(x, y, 32, 12f, 0f));
        }));
        internal static Texture2D RoundLine => _roundLine != null ? _roundLine : (_roundLine = Make("round line", 32, 32, (x, y) =>
        {
            return White(Rounded(x, y, 32, 12f, 1.6f));
        }));
        internal static Texture2D Triangle => _triangle != null ? _triangle : (_triangle = Make("pointer", 32, 32, (x, y) =>
        {
            float px = x + 0.5f, py = y + 0.5f;
            // The smallest edge distance is the signed distance to the triangle. With rows
            // flipped, the vertex at y = 28 is at the bottom, so the pointer faces down. Adding
            // 0.5 gives pixels on an edge half coverage.
            float cov = Mathf.Min(Edge(px, py, 3, 5, 29, 5), Edge(px, py, 29, 5, 16, 28), Edge(px, py, 16, 28, 3, 5));
            return White(Mathf.Clamp01(cov + 0.5f));
        }));
        internal static Texture2D Vignette => _vignette != null ? _vignette : (_vignette = Make("vignette", 128, 128, (x, y) =>
        {
            // dx and dy span -1..1 across the texture. Scaling dx² by 0.8 stretches the falloff
            // sideways. Pixels with r below 0.55 stay clear, and those above 1.25 are fully black.
            float dx = (x + 0.5f) / 64f - 1f, dy = (y + 0.5f) / 64f - 1f;
            float r = Mathf.Sqrt(dx * dx * 0.8f + dy * dy);
            return new Color(0f, 0f, 0f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 1.25f, r)));
        }));
        internal static Texture2D Glow => _glow != null ? _glow : (_glow = Make("glow", 128, 128, (x, y) =>
        {
            // t is 0 at the centre and 1 at 63 pixels. The 2.2 power concentrates the glow near
            // the middle.
            float t = Distance(x, y, 64f) / 63f;
            return White(t < 1f ? Mathf.Pow(1f - t, 2.2f) : 0f);
        }));
        /// <summary>
        /// Dividing by 255 maps the first pixel to t = 0 and the last to t = 1.
        /// </summary>
        internal static Texture2D HeatStrip => _heat != null ? _heat : (_heat = Make("heat", 256, 1, (x, y) => HeatColour(x / 255f)));
        internal static Texture2D TemperStrip => _temper != null ? _temper : (_temper = Make("temper", 256, 1, (x, y) => TemperColour(x / 255f)));

        internal static Color HeatColour(float t)
        {
            Color[] stops = { new Color(0.17f, 0.14f, 0.14f), new Color(0.40f, 0.10f, 0.07f),
                new Color(0.74f, 0.17f, 0.05f), new Color(0.97f, 0.42f, 0.08f), new Color(1f, 0.7f, 0.24f),
                new Color(1f, 0.9f, 0.62f), new Color(1f, 0.98f, 0.92f) };
            float[] at = { 0f, 0.22f, 0.42f, 0.60f, 0.76f, 0.90f, 1f };
            return Stops(stops, at, t);
        }

        internal static Color TemperColour(float t)
        {
            Color[] stops = { new Color(0.95f, 0.90f, 0.74f), new Color(0.93f, 0.77f, 0.40f),
                new Color(0.80f, 0.50f, 0.24f), new Color(0.58f, 0.28f, 0.44f), new Color(0.30f, 0.34f, 0.76f),
                new Color(0.46f, 0.62f, 0.84f) };
            float[] at = { 0f, 0.20f, 0.40f, 0.60f, 0.80f, 1f };
            return Stops(stops, at, t);
        }

        private static Color Stops(Color[] stops, float[] at, float t)
        {
            // Stops expects the at array to be ascending and as long as stops. For heat at t =
            // 0.5, the first stop at or above t is 0.60, so the result lerps stops 2 and 3 by 0.08
            // / 0.18, about 0.44.
            t = Mathf.Clamp01(t);
            for (int i = 0; i + 1 < stops.Length; i++)
                if (t <= at[i + 1])
                    return Color.Lerp(stops[i], stops[i + 1], (t - at[i]) / (at[i + 1] - at[i]));
            return stops[stops.Length - 1];
        }

        /// <summary>
        /// Draws a texture scaled to the rect with each corner radius cut out from its own corner of
        /// the texture: a rectangle carrying a round texture comes out with rounded corners while
        /// only the middle strips stretch.
        /// </summary>
        internal static void Shape(Rect r, Texture2D t, Color c, float radius)
        {
            // The method draws only during Repaint events, and a zero or negative size draws
            // nothing.
            if (Event.current.type != EventType.Repaint || r.width <= 0f || r.height <= 0f) return;
            // Each corner cell samples half the texture's width, so a square texture gives each
            // corner a full quadrant.
            float src = t.width / 2f;
            // Clamping rad to half the rect's width and height keeps opposite corners from
            // overlapping.
            float rad = Mathf.Min(radius, r.width / 2f, r.height / 2f);
            float splitU = Mathf.Min(0.5f, src / t.width);
            float splitV = Mathf.Min(0.5f, src / t.height);
            float[] x = { r.x, r.x + rad, r.xMax - rad, r.xMax };
            float[] y = { r.y, r.y + rad, r.yMax - rad, r.yMax };
            float[] u = { 0f, splitU, 1f - splitU, 1f };
            // v runs from 1 to 0 because GUI y grows downward while texture v grows upward.
            float[] v = { 1f, 1f - splitV, splitV, 0f };
            Color previous = GUI.color;
            GUI.color = c;
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    Rect cell = new Rect(x[j], y[i], x[j + 1] - x[j], y[i + 1] - y[i]);
                    // This skips collapsed cells, such as the middle column when rad equals half
                    // the width.
                    if (cell.width <= 0.01f || cell.height <= 0.01f) continue;
                    // The cell samples from v[i + 1] upward by v[i] - v[i + 1] and is alpha
                    // blended.
                    GUI.DrawTextureWithTexCoords(cell, t, new Rect(u[j], v[i + 1], u[j + 1] - u[j], v[i] - v[i + 1]), true);
                }
            }
            // GUI.color is restored so the tint does not leak into later drawing.
            GUI.color = previous;
        }

        private static Color White(float alpha) { return new Color(1f, 1f, 1f, alpha); }
        private static float Distance(int x, int y, float centre)
        {
            float dx = x + 0.5f - centre, dy = y + 0.5f - centre;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }
        private static float Disc(int x, int y, float centre, float radius)
        {
            // Adding 0.5 gives a pixel exactly on the radius half coverage.
            return Mathf.Clamp01(radius - Distance(x, y, centre) + 0.5f);
        }
        private static float Rounded(int x, int y, int size, float radius, float stroke)
        {
            float px = x + 0.5f, py = y + 0.5f;
            // Clamping into the inner square gives the nearest point on the square's core. The
            // distance to that point minus the radius is the signed distance outside the rounded
            // shape.
            float cx = Mathf.Clamp(px, radius, size - radius);
            float cy = Mathf.Clamp(py, radius, size - radius);
            float d = Mathf.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy)) - radius + 0.5f;
            if (stroke <= 0f) return Mathf.Clamp01(-d + 0.5f);
            // With a stroke, coverage is a band stroke pixels wide, centred stroke / 2 inside the
            // outer edge.
            return Mathf.Clamp01(stroke - Mathf.Abs(d + stroke / 2f + 0.5f) + 0.5f);
        }
        /// <summary>Signed coverage of point p against the directed edge from a to b (inside positive).</summary>
        private static float Edge(float px, float py, float ax, float ay, float bx, float by)
        {
            // For a to b, (by - ay, ax - bx) is a normal to the edge. Negating the projection onto
            // it makes the triangle's inner side positive.
            float nx = by - ay, ny = ax - bx;
            float len = Mathf.Sqrt(nx * nx + ny * ny);
            return -((px - ax) * nx + (py - ay) * ny) / len;
        }
        private static Texture2D Make(string name, int w, int h, Func<int, int, Color> pixel)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                name = "Bannerlord anvil " + name,
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            // SetPixels starts at the bottom row, so rows are flipped to make y = 0 the top of the
            // image.
            var pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    pixels[(h - 1 - y) * w + x] = pixel(x, y);
            t.SetPixels(pixels);
            // The upload builds no mipmaps and leaves the texture readable.
            t.Apply(false, false);
            return t;
        }
    }
}
