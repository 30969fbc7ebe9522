/*
 * Loads a bitmap lettering face from a PNG atlas and a space-separated text file, then measures
 * and draws strings with it through IMGUI. Load reads the lines in file order: "font" key/value
 * lines set the metrics and atlas size, "g" lines add glyph boxes, and "k" lines add kerning
 * pairs. Glyph UVs are worked out with the atlas size known when each "g" line is read, so a font
 * line has to come before the glyph lines. Measure and Draw walk the same glyph and kerning tables
 * in the same way, and Draw aligns text by the width that Measure returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>A lettering face: an atlas image and a text file of metrics, glyph boxes and kerning
    /// pairs, drawn through IMGUI.</summary>
    internal sealed class DisplayFace
    {
        public Texture2D Atlas { get; private set; }
        public float Em { get; private set; }

        /// <summary>Cap-height and x-height from the file: what the eye sees of the size.</summary>
        public float CapHeight { get; private set; }
        public float XHeight { get; private set; }
        public float Descent { get; private set; }

        private struct Glyph
        {
            public Rect Uv;
            /// <summary>
            /// Ox and Oy place the ink box relative to the pen position. Draw puts the box top at
            /// baseline minus Oy, so Oy is the height of the top above the baseline.
            /// </summary>
            public float W, H;          // ink box, em units
            public float Ox, Oy;
            public float Advance;
            /// <summary>
            /// Ink is false for zero-width boxes such as spaces. These get no quad but still
            /// advance the pen.
            /// </summary>
            public bool Ink;
        }

        private readonly Dictionary<char, Glyph> _glyphs = new Dictionary<char, Glyph>();
        /// <summary>
        /// The key packs the first character code into the upper 16 bits and the second into the
        /// lower. For example, 'A' (65) then 'V' (86) gives 65&lt;&lt;16|86 = 4259926.
        /// </summary>
        private readonly Dictionary<int, float> _kerning = new Dictionary<int, float>();

        /// <summary>
        /// Returns null and fills error when a file is missing, the image cannot be read, em or
        /// glyphs are missing, or anything throws. The texture is added to owned before parsing, so
        /// it stays in that list even when a later failure returns null.
        /// </summary>
        public static DisplayFace Load(string directory, string name, List<Texture2D> owned, out string error)
        {
            error = "";
            try
            {
                string png = Path.Combine(directory, name + ".png");
                string txt = Path.Combine(directory, name + ".txt");
                if (!File.Exists(png) || !File.Exists(txt)) { error = "missing " + name; return null; }

                var face = new DisplayFace();
                // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the
                // PNG. The true flag asks for mipmaps.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                { name = "Bannerlord.Lettering." + name, hideFlags = HideFlags.HideAndDontSave };
                texture.wrapMode = TextureWrapMode.Clamp;
                if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(png), false)) { error = "unreadable " + name; return null; }

                texture.filterMode = FilterMode.Trilinear;
                texture.anisoLevel = 4;
                // A negative bias picks slightly sharper mip levels when the atlas is drawn small.
                texture.mipMapBias = -0.25f;

                owned.Add(texture);
                face.Atlas = texture;

                // Until a font line sets the width and height, the defaults of 1 leave glyph UVs
                // in unnormalised pixel units.
                float atlasW = 1f, atlasH = 1f, pad = 0f;
                foreach (string raw in File.ReadAllLines(txt))
                {
                    if (raw.Length == 0) continue;
                    string[] w = raw.Split(' ');
                    if (w[0] == "font")
                    {
                        // Keys start at word 2 and come in key/value pairs. Unknown keys are
                        // ignored, and so is a trailing key with no value.
                        for (int i = 2; i + 1 < w.Length; i += 2)
                        {
                            float v = F(w[i + 1]);
                            if (w[i] == "em") face.Em = v;
                            else if (w[i] == "descent") face.Descent = v;
                            else if (w[i] == "width") atlasW = v;
                            else if (w[i] == "height") atlasH = v;
                            else if (w[i] == "pad") pad = v;
                        }
                    }
                    else if (w[0] == "g" && w.Length >= 9)
                    {
                        var c = (char)int.Parse(w[1], CultureInfo.InvariantCulture);
                        float x = F(w[2]), y = F(w[3]), gw = F(w[4]), gh = F(w[5]);
                        // A repeated character code replaces the earlier glyph.
                        face._glyphs[c] = new Glyph
                        {
                            Uv = new Rect(x / atlasW, 1f - (y + gh) / atlasH, gw / atlasW, gh / atlasH),
                            W = gw, H = gh, Ox = F(w[6]), Oy = F(w[7]), Advance = F(w[8]), Ink = gw > 0f
                        };
                    }
                    else if (w[0] == "k" && w.Length >= 4)
                        face._kerning[(int.Parse(w[1], CultureInfo.InvariantCulture) << 16) | int.Parse(w[2], CultureInfo.InvariantCulture)] = F(w[3]);
                }

                // Without an 'H' glyph, cap height falls back to 0.7 em. The x-height below falls
                // back to 0.68 of the cap height.
                face.CapHeight = face._glyphs.TryGetValue('H', out var h) ? h.Oy - pad : face.Em * 0.7f;
                face.XHeight = face._glyphs.TryGetValue('x', out var x2) ? x2.Oy - pad : face.CapHeight * 0.68f;

                if (face.Em <= 0f || face._glyphs.Count == 0) { error = "empty " + name; return null; }
                return face;
            }
            catch (Exception ex)
            {
                error = name + ": " + ex.Message;
                return null;
            }
        }

        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        public bool Covers(string text)
        {
            if (string.IsNullOrEmpty(text)) return true;
            // Newlines pass this check, but Measure and Draw skip them like any missing glyph, so
            // they never break a line.
            foreach (char c in text) if (c != '\n' && !_glyphs.ContainsKey(c)) return false;
            return true;
        }

        public bool Has(char c) => _glyphs.ContainsKey(c);

        public float Measure(string text, float size)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            // Scale turns em units into pixels: em 64 drawn at size 32 gives 0.5.
            float scale = size / Em, width = 0f;
            char prev = '\0';
            foreach (char c in text)
            {
                if (!_glyphs.TryGetValue(c, out var g)) continue;
                // Skipped characters leave prev unchanged, so kerning applies between the glyphs
                // on either side of them.
                if (prev != 0 && _kerning.TryGetValue((prev << 16) | c, out float k)) width += k;
                width += g.Advance;
                prev = c;
            }
            return width * scale;
        }

        /// <summary>Draw in a box, aligned by the anchor, with the em at the given pixel size. Returns the width.</summary>
        public float Draw(Rect r, string text, float size, Color colour, TextAnchor anchor)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            float scale = size / Em;
            float width = Measure(text, size);
            float x = r.x;
            switch (anchor)
            {
                case TextAnchor.UpperCenter:
                case TextAnchor.MiddleCenter:
                // Centred text that is wider than the box starts left of r.x.
                case TextAnchor.LowerCenter: x = r.x + (r.width - width) / 2f; break;
                case TextAnchor.UpperRight:
                case TextAnchor.MiddleRight:
                case TextAnchor.LowerRight: x = r.xMax - width; break;
            }

            float cap = CapHeight * scale;
            float baseline;
            // With r.y=0, height 40, size 32, em 64 and cap 45, the scaled cap is 22.5 and the
            // middle baseline is (40+22.5)/2 = 31.25.
            if (anchor == TextAnchor.UpperLeft || anchor == TextAnchor.UpperCenter || anchor == TextAnchor.UpperRight)
                baseline = r.y + cap + size * 0.12f;
            else if (anchor == TextAnchor.LowerLeft || anchor == TextAnchor.LowerCenter || anchor == TextAnchor.LowerRight)
                baseline = r.yMax - Descent * scale * 0.6f;
            else
                baseline = r.y + (r.height + cap) / 2f;

            // Layout and input events get the width without anything being drawn.
            if (Event.current == null || Event.current.type != EventType.Repaint) return width;

            var saved = GUI.color;
            // GUI.color tints the atlas quads and is restored afterwards.
            GUI.color = colour;
            char prev = '\0';
            foreach (char c in text)
            {
                if (!_glyphs.TryGetValue(c, out var g)) continue;
                if (prev != 0 && _kerning.TryGetValue((prev << 16) | c, out float k)) x += k * scale;
                if (g.Ink)
                    GUI.DrawTextureWithTexCoords(new Rect(x + g.Ox * scale, baseline - g.Oy * scale, g.W * scale, g.H * scale), Atlas, g.Uv);
                x += g.Advance * scale;
                prev = c;
            }
            GUI.color = saved;
            return width;
        }

        /// <summary>Draw one glyph centred in the box, scaled to fill the given share of it.</summary>
        public void DrawFitted(Rect box, char c, Color colour, float fill = 0.78f)
        {
            // Glyphs with no ink are skipped here, which also prevents a division by zero width
            // below.
            if (!_glyphs.TryGetValue(c, out var g) || !g.Ink) return;
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            // The tighter axis sets a uniform scale. A 40x40 box, fill 0.78, and a 20x40 glyph
            // give min(1.56, 0.78) = 0.78, so the glyph is drawn at 15.6x31.2.
            float scale = Mathf.Min(box.width * fill / g.W, box.height * fill / g.H);
            float w = g.W * scale, h = g.H * scale;
            var saved = GUI.color;
            GUI.color = colour;
            GUI.DrawTextureWithTexCoords(new Rect(box.center.x - w / 2f, box.center.y - h / 2f, w, h), Atlas, g.Uv);
            GUI.color = saved;
        }
    }
}
