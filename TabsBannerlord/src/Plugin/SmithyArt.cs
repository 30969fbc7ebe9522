using System;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The smithy's pictures, painted in code so the forge needs no art files: each painter
    /// lays filled shapes with soft edges into a Picture, in the sizes AnvilView draws them at
    /// (anvil 520x300, hammer 300x130, forge 420x230, trough 260x120, bar 240x28). The bar,
    /// flame and steam are pale so that AnvilView can tint them with heat and light.
    /// </summary>
    internal static class SmithyArt
    {
        /// <summary>A picture in rows from the top: pixel (x, y) is Px[y * W + x].</summary>
        internal sealed class Picture
        {
            internal readonly int W;
            internal readonly int H;
            internal readonly Color[] Px;

            internal Picture(int w, int h)
            {
                W = w;
                H = h;
                Px = new Color[w * h];
            }

            /// <summary>
            /// Lays a shape over the picture. The shape is a signed distance (negative inside), so
            /// its edge fades over one pixel; colour is asked for each covered pixel centre.
            /// </summary>
            internal Picture Paint(Func<float, float, float> shape, Func<float, float, Color> colour)
            {
                for (int y = 0; y < H; y++)
                {
                    for (int x = 0; x < W; x++)
                    {
                        float px = x + 0.5f, py = y + 0.5f;
                        float cover = Mathf.Clamp01(0.5f - shape(px, py));
                        if (cover <= 0f)
                        {
                            continue;
                        }

                        Color src = colour(px, py);
                        float a = src.a * cover;
                        Color dst = Px[y * W + x];
                        float outA = a + dst.a * (1f - a);
                        Px[y * W + x] = outA <= 0f
                            ? new Color(0f, 0f, 0f, 0f)
                            : new Color((src.r * a + dst.r * dst.a * (1f - a)) / outA,
                                (src.g * a + dst.g * dst.a * (1f - a)) / outA,
                                (src.b * a + dst.b * dst.a * (1f - a)) / outA, outA);
                    }
                }

                return this;
            }

            internal Picture Paint(Func<float, float, float> shape, Color colour) => Paint(shape, (x, y) => colour);
        }

        // ------------------------------------------------------------------ shapes

        /// <summary>A box from (x0, y0) to (x1, y1) with rounded corners.</summary>
        private static Func<float, float, float> Box(float x0, float y0, float x1, float y1, float radius = 0f) => (x, y) =>
        {
            float hx = (x1 - x0) / 2f - radius, hy = (y1 - y0) / 2f - radius;
            float dx = Mathf.Abs(x - (x0 + x1) / 2f) - hx, dy = Mathf.Abs(y - (y0 + y1) / 2f) - hy;
            float outside = Mathf.Sqrt(Mathf.Max(dx, 0f) * Mathf.Max(dx, 0f) + Mathf.Max(dy, 0f) * Mathf.Max(dy, 0f));
            return outside + Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
        };

        /// <summary>An ellipse; the distance is scaled by the shorter radius, close enough for soft edges.</summary>
        private static Func<float, float, float> Oval(float cx, float cy, float rx, float ry) => (x, y) =>
        {
            float nx = (x - cx) / rx, ny = (y - cy) / ry;
            return (Mathf.Sqrt(nx * nx + ny * ny) - 1f) * Mathf.Min(rx, ry);
        };

        /// <summary>A closed polygon given as x, y pairs: distance to the nearest edge, negative inside.</summary>
        private static Func<float, float, float> Poly(params float[] p) => (x, y) =>
        {
            int n = p.Length / 2;
            float best = float.MaxValue;
            bool inside = false;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                float ax = p[j * 2], ay = p[j * 2 + 1], bx = p[i * 2], by = p[i * 2 + 1];
                float ex = bx - ax, ey = by - ay;
                float t = Mathf.Clamp01(((x - ax) * ex + (y - ay) * ey) / (ex * ex + ey * ey));
                float dx = x - ax - ex * t, dy = y - ay - ey * t;
                best = Mathf.Min(best, dx * dx + dy * dy);
                // Crossing test along a ray to the right decides inside or out.
                if ((ay > y) != (by > y) && x < ax + (y - ay) / (by - ay) * ex)
                {
                    inside = !inside;
                }
            }

            return inside ? -Mathf.Sqrt(best) : Mathf.Sqrt(best);
        };

        /// <summary>A colour running from top to bottom between two rows.</summary>
        private static Func<float, float, Color> Fall(Color top, Color bottom, float y0, float y1) =>
            (x, y) => Color.Lerp(top, bottom, Mathf.InverseLerp(y0, y1, y));

        private static Color Grey(float v, float a = 1f) => new Color(v, v, v, a);

        // ---------------------------------------------------------------- painters

        internal static Picture Anvil()
        {
            var iron = new Color(0.30f, 0.31f, 0.34f);
            var dark = new Color(0.13f, 0.13f, 0.15f);
            var pic = new Picture(520, 300);
            // Horn to the left, the face from 130 to 470 at row 70, the heel to the right.
            pic.Paint(Poly(6, 76, 150, 70, 160, 118, 96, 106, 40, 90), Fall(iron, dark, 70, 118));
            pic.Paint(Poly(130, 70, 470, 70, 508, 74, 508, 102, 470, 112, 160, 118), Fall(iron, dark, 70, 118));
            pic.Paint(Poly(200, 112, 430, 112, 390, 210, 240, 210), Fall(new Color(0.22f, 0.23f, 0.26f), dark, 112, 210));
            pic.Paint(Poly(150, 206, 480, 206, 508, 284, 122, 284), Fall(new Color(0.26f, 0.27f, 0.30f), dark, 206, 284));
            pic.Paint(Box(110, 280, 520 - 2, 298, 3), dark);
            // The worn face catches the light.
            pic.Paint(Box(136, 70, 472, 77, 2), new Color(0.66f, 0.68f, 0.72f));
            pic.Paint(Box(330, 84, 344, 98, 2), dark);
            return pic;
        }

        internal static Picture Hammer()
        {
            var pic = new Picture(300, 130);
            // The handle runs to the pivot end at (290, 66); the head's face strikes at its foot.
            pic.Paint(Box(70, 57, 298, 75, 8), Fall(new Color(0.62f, 0.43f, 0.25f), new Color(0.36f, 0.23f, 0.12f), 57, 75));
            pic.Paint(Box(12, 8, 90, 122, 6), Fall(new Color(0.52f, 0.54f, 0.58f), new Color(0.18f, 0.18f, 0.20f), 8, 122));
            pic.Paint(Box(8, 112, 94, 124, 3), new Color(0.24f, 0.24f, 0.27f));
            pic.Paint(Box(22, 14, 30, 104, 3), Grey(0.8f, 0.35f));
            pic.Paint(Box(90, 54, 104, 78, 3), new Color(0.22f, 0.22f, 0.24f));
            return pic;
        }

        internal static Picture Bar()
        {
            var pic = new Picture(240, 28);
            pic.Paint(Box(2, 2, 238, 26, 5), Fall(Grey(1f), Grey(0.62f), 2, 26));
            pic.Paint(Box(8, 5, 232, 9, 2), Grey(1f, 0.6f));
            return pic;
        }

        internal static Picture Flame()
        {
            var pic = new Picture(32, 64);
            // A tongue: full at its foot, narrowing to a point, brighter in the core.
            Func<float, float, float> tongue = (x, y) =>
            {
                float t = Mathf.Clamp01((64f - y) / 62f);
                float half = 15f * Mathf.Sqrt(Mathf.Min(1f, t * 4f)) * Mathf.Pow(1f - t, 0.8f);
                return Mathf.Abs(x - 16f) - half;
            };
            pic.Paint(tongue, (x, y) => Grey(1f, 0.55f + 0.45f * Mathf.Clamp01(1f - Mathf.Abs(x - 16f) / 10f) * (y / 64f)));
            return pic;
        }

        internal static Picture Steam()
        {
            var pic = new Picture(128, 96);
            // A few overlapping puffs, thin at their rims.
            float[] puffs = { 44, 58, 30, 70, 50, 26, 88, 56, 28, 64, 40, 24, 30, 70, 20, 96, 72, 20 };
            for (int i = 0; i < puffs.Length; i += 3)
            {
                float cx = puffs[i], cy = puffs[i + 1], r = puffs[i + 2];
                pic.Paint(Oval(cx, cy, r, r * 0.85f), (x, y) =>
                {
                    float d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) / r;
                    return Grey(1f, 0.45f * (1f - d * d));
                });
            }

            return pic;
        }

        internal static Picture Forge()
        {
            var stone = new Color(0.40f, 0.36f, 0.32f);
            var shade = new Color(0.20f, 0.18f, 0.17f);
            var pic = new Picture(420, 230);
            // The hood and flue over the hearth, then the hearth of stone courses.
            pic.Paint(Poly(160, 0, 260, 0, 300, 44, 120, 44), Fall(shade, stone, 0, 44));
            var hearth = Box(24, 40, 396, 230, 6);
            pic.Paint(hearth, Fall(stone, shade, 40, 230));
            pic.Paint((x, y) =>
            {
                // Mortar lines: every 24 rows, and every 60 pixels offset on alternate courses.
                int course = (int)((y - 40f) / 24f);
                float row = Mathf.Abs(Mathf.Repeat(y - 40f, 24f) - 12f);
                float joint = Mathf.Abs(Mathf.Repeat(x - 24f + (course % 2) * 30f, 60f) - 30f);
                return Mathf.Max(hearth(x, y), Mathf.Min(11f - row, 29f - joint));
            }, new Color(0.14f, 0.12f, 0.11f, 0.7f));
            // The mouth: dark, lit red where the coals lie.
            pic.Paint(Box(92, 50, 328, 108, 22), Fall(new Color(0.05f, 0.03f, 0.03f), new Color(0.45f, 0.12f, 0.04f), 50, 108));
            pic.Paint(Box(84, 104, 336, 118, 3), new Color(0.28f, 0.25f, 0.23f));
            return pic;
        }

        internal static Picture Trough()
        {
            var wood = new Color(0.48f, 0.33f, 0.19f);
            var pic = new Picture(260, 120);
            pic.Paint(Poly(2, 26, 258, 26, 238, 118, 22, 118), Fall(wood, new Color(0.24f, 0.16f, 0.09f), 26, 118));
            for (int plank = 1; plank < 4; plank++)
            {
                float py = 26f + plank * 23f;
                pic.Paint(Box(8, py - 1, 252, py + 1), new Color(0.16f, 0.10f, 0.06f, 0.8f));
            }

            pic.Paint(Box(10, 26, 250, 38, 4), Fall(new Color(0.42f, 0.55f, 0.62f), new Color(0.18f, 0.27f, 0.33f), 26, 38));
            pic.Paint(Box(0, 20, 260, 27, 3), new Color(0.58f, 0.41f, 0.24f));
            return pic;
        }
    }
}
