/*
 * Holds the shared paint kit: static colours and fill helpers that need no instance, plus
 * per-instance textures read from a ui folder. The constructor loads two display faces and
 * generates the soft round shapes. It then builds the Wood and Paper InkTone sets, getting every
 * button, field and panel texture through Load. Every texture it creates, whether read from a file
 * or generated, is put in _owned, and Dispose destroys them. Paper sheets are loaded per kind on
 * first use. The drawing methods layer fills, frames and tinted textures by setting GUI.color, and
 * put the previous colour back after each draw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The house paint kit: the pigments, the wood and paper tones, the lettering faces and the
    /// chrome every panel is drawn with. Textures come from the ui folder by name; a missing or
    /// unreadable file gives a plain texture in the part's colour, never an exception.
    /// </summary>
    internal sealed class UiSkin : IDisposable
    {
        // ---------------------------------------------------------------- pigments
        internal static readonly Color Vermilion = new Color(0.78f, 0.23f, 0.13f);
        internal static readonly Color Umber = new Color(0.39f, 0.27f, 0.16f);
        internal static readonly Color GoldLeaf = new Color(0.86f, 0.68f, 0.32f);
        internal static readonly Color GoldShadow = new Color(0.55f, 0.40f, 0.16f);
        internal static readonly Color Lapis = new Color(0.17f, 0.28f, 0.56f);
        internal static readonly Color IronGall = new Color(0.17f, 0.13f, 0.10f);
        internal static readonly Color Verdigris = new Color(0.27f, 0.58f, 0.46f);
        internal static readonly Color Bone = new Color(0.93f, 0.88f, 0.78f);
        internal static readonly Color AgedBone = new Color(0.74f, 0.68f, 0.58f);
        internal static readonly Color Sepia = new Color(0.44f, 0.31f, 0.20f);
        internal static readonly Color Walnut0 = new Color(0.16f, 0.11f, 0.07f);

        /// <summary>Set while a panel is drawn into a cache that adds its own shadow.</summary>
        internal static bool SuppressShadows;

        /// <summary>
        /// A 1×1 white texture, created on the first Fill and shared by all instances. Fill tints
        /// it through GUI.color. It is not in _owned, so Dispose leaves it alive.
        /// </summary>
        private static Texture2D _white;

        /// <summary>
        /// Kinds without a case, such as Charter (the ground of the Paper tone), get the default
        /// tone.
        /// </summary>
        internal static Color PaperTone(PaperKind kind)
        {
            switch (kind)
            {
                case PaperKind.Ledger: return new Color(0.90f, 0.86f, 0.76f);
                case PaperKind.Muster: return new Color(0.91f, 0.84f, 0.70f);
                case PaperKind.Codex: return new Color(0.88f, 0.82f, 0.68f);
                case PaperKind.Proclamation: return new Color(0.94f, 0.88f, 0.72f);
                case PaperKind.Missive: return new Color(0.92f, 0.88f, 0.80f);
                case PaperKind.Note: return new Color(0.95f, 0.91f, 0.82f);
                default: return new Color(0.93f, 0.87f, 0.74f);
            }
        }

        /// <summary>
        /// The colour comes only from GUI.color multiplying the white texel. The old colour is put
        /// back so the tint does not carry into the caller's later draws.
        /// </summary>
        internal static void Fill(Rect r, Color c)
        {
            if (_white == null)
            {
                _white = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
                _white.SetPixel(0, 0, Color.white);
                _white.Apply();
            }
            Color old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, _white);
            GUI.color = old;
        }

        /// <summary>
        /// The side strips are shortened by 2×weight so corners are not painted twice, which would
        /// darken them with a translucent colour. For example, 100×40 at weight 2 gives 100×2
        /// strips for top and bottom and 2×36 strips for the sides.
        /// </summary>
        internal static void Frame(Rect r, Color c, float weight = 1f)
        {
            Fill(new Rect(r.x, r.y, r.width, weight), c);
            Fill(new Rect(r.x, r.yMax - weight, r.width, weight), c);
            Fill(new Rect(r.x, r.y + weight, weight, r.height - 2f * weight), c);
            Fill(new Rect(r.xMax - weight, r.y + weight, weight, r.height - 2f * weight), c);
        }

        /// <summary>
        /// Multiplies the alpha instead of replacing it: a colour with alpha 0.5 passed with 0.6
        /// comes out at 0.3.
        /// </summary>
        private static Color A(Color c, float a) => new Color(c.r, c.g, c.b, c.a * a);

        // ---------------------------------------------------------------- the kit
        internal readonly InkTone Wood, Paper;
        internal readonly DisplayFace Gothic, Versal;
        internal readonly Font Body;
        internal readonly string LetteringError;

        /// <summary>
        /// Never null after construction. When it is empty, Load skips the file check and goes
        /// straight to the generated texture.
        /// </summary>
        private readonly string _dir;
        /// <summary>
        /// Also passed to DisplayFace.Load, so anything the faces add there is destroyed by Dispose
        /// too.
        /// </summary>
        private readonly List<Texture2D> _owned = new List<Texture2D>();
        /// <summary>
        /// Caches one sheet texture per paper kind, so each kind's file is read only once per skin.
        /// </summary>
        private readonly Dictionary<PaperKind, Texture2D> _sheets = new Dictionary<PaperKind, Texture2D>();
        private readonly Texture2D _disc, _ring, _glow, _board, _table;

        internal UiSkin(string directory)
        {
            _dir = directory ?? "";
            // Only the Gothic face's load error is kept. Versal's error is thrown away.
            Gothic = DisplayFace.Load(_dir, "display-gothic", _owned, out string error);
            LetteringError = error ?? "";
            Versal = DisplayFace.Load(_dir, "display-versal", _owned, out _);
            // Soft round shapes, drawn once and tinted at use.
            _disc = Shape("disc", (d, e) => Mathf.Clamp01((1f - d) * e));
            // Alpha peaks at d = 0.85 and is zero at d = 0.7 and at 1.0. The factor e × 0.15 = 4.8
            // saturates most of the band. For example, d = 0.75 gives 0.33 × 4.8 → clamped to 1,
            // while d = 0.72 gives about 0.64. So only a thin edge on each side is soft.
            _ring = Shape("ring", (d, e) => Mathf.Clamp01((1f - Mathf.Abs(d - 0.85f) / 0.15f) * e * 0.15f));
            // A squared falloff, so the halo fades early: d = 0.5 gives 0.25, and anything at d ≥
            // 1, including the corners, is transparent.
            _glow = Shape("halo", (d, e) => Mathf.Clamp01(1f - d) * Mathf.Clamp01(1f - d));
            _board = Load("board", Walnut0, new Color(0.07f, 0.05f, 0.03f));
            _table = Load("table", new Color(0.22f, 0.15f, 0.09f), new Color(0.22f, 0.15f, 0.09f));
            // Arguments follow Tone's order: text, muted, accent, ground, line, rubric, good, bad,
            // hover, face, dark. Wood is light lettering on dark walnut.
            Wood = Tone("wood", Bone, AgedBone, GoldLeaf, Walnut0, new Color(0.36f, 0.26f, 0.16f),
                new Color(0.93f, 0.42f, 0.28f), Verdigris, Vermilion, new Color(1f, 0.93f, 0.76f),
                new Color(0.27f, 0.19f, 0.12f), new Color(0.10f, 0.07f, 0.04f));
            // Paper reverses this: dark ink on the Charter paper tone, with Umber as both the line
            // colour and the dark shade.
            Paper = Tone("paper", IronGall, Sepia, GoldShadow, PaperTone(PaperKind.Charter), Umber,
                Vermilion, new Color(0.16f, 0.42f, 0.31f), new Color(0.62f, 0.16f, 0.09f), Vermilion,
                new Color(0.84f, 0.76f, 0.60f), Umber);
        }

        /// <summary>The ui folder's image of that name, else a plain texture: a fill with a one-pixel edge.</summary>
        private Texture2D Load(string name, Color fill, Color edge)
        {
            // Any exception while reading the file or decoding it is swallowed, and the generated
            // texture below is used instead.
            try
            {
                string path = Path.Combine(_dir, name + ".png");
                if (_dir.Length > 0 && File.Exists(path))
                {
                    // The 2×2 size is only a placeholder: Unity's LoadImage resizes the texture to
                    // the image, and false leaves it readable.
                    var loaded = new Texture2D(2, 2) { name = "Bannerlord.Ui." + name, hideFlags = HideFlags.HideAndDontSave };
                    if (ImageConversion.LoadImage(loaded, File.ReadAllBytes(path), false)) { _owned.Add(loaded); return loaded; }
                    // A failed decode is destroyed here, so it never reaches _owned.
                    UnityEngine.Object.Destroy(loaded);
                }
            }
            catch (Exception) { }
            const int size = 16;
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    pixels[y * size + x] = x == 0 || y == 0 || x == size - 1 || y == size - 1 ? edge : fill;
            // Nothing is cached by name, so each Load call makes a new texture, even for the same
            // name.
            return Owned(size, size, pixels, name);
        }

        private Texture2D Owned(int w, int h, Color[] pixels, string name)
        {
            // Generated textures clamp at their borders. Textures read from files keep Unity's
            // default wrap mode.
            var t = new Texture2D(w, h) { name = "Bannerlord.Ui." + name, hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
            t.SetPixels(pixels);
            t.Apply();
            _owned.Add(t);
            return t;
        }

        /// <summary>A white round shape whose alpha is a function of the distance from the centre (0..1) and an edge softness.</summary>
        private Texture2D Shape(string name, Func<float, float, float> alpha)
        {
            const int size = 64;
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // d is measured from each pixel's centre and scaled so the inscribed circle's
                    // rim is 1. The corner pixel (0,0) sits at (-31.5, -31.5), so d ≈ 1.39.
                    float d = new Vector2(x + 0.5f - size / 2f, y + 0.5f - size / 2f).magnitude / (size / 2f);
                    // The edge softness passed in is always size / 2 = 32.
                    pixels[y * size + x] = new Color(1f, 1f, 1f, alpha(d, size / 2f));
                }
            return Owned(size, size, pixels, name);
        }

        /// <summary>
        /// Each state texture is looked up as name plus a suffix, for example
        /// "wood-button-hover.png". A missing file falls back to the listed fill and edge.
        /// </summary>
        private InkTone Tone(string name, Color text, Color muted, Color accent, Color ground, Color line,
            Color rubric, Color good, Color bad, Color hover, Color face, Color dark)
        {
            // The "on" (toggled) button states use the accent colour as their fill.
            Color on = accent;
            return new InkTone
            {
                Name = name, Text = text, Muted = muted, Accent = accent, Ground = ground, Line = line,
                Rubric = rubric, Good = good, Bad = bad, HoverText = hover,
                Button = Load(name + "-button", face, line),
                ButtonHover = Load(name + "-button-hover", Color.Lerp(face, hover, 0.12f), accent),
                ButtonActive = Load(name + "-button-active", Color.Lerp(face, dark, 0.35f), line),
                ButtonOn = Load(name + "-button-on", on, dark),
                ButtonOnHover = Load(name + "-button-on-hover", Color.Lerp(on, hover, 0.2f), dark),
                ButtonOnActive = Load(name + "-button-on-active", Color.Lerp(on, dark, 0.25f), dark),
                Field = Load(name + "-field", Color.Lerp(ground, dark, 0.3f), line),
                FieldFocus = Load(name + "-field-focus", Color.Lerp(ground, dark, 0.3f), accent),
                Box = Load(name + "-box", A(Color.Lerp(ground, face, 0.5f), 0.9f), line),
                Panel = Load(name + "-panel", Color.Lerp(ground, face, 0.3f), line),
                Bar = Load(name + "-bar", Color.Lerp(ground, dark, 0.5f), line),
                Track = Load(name + "-track", A(dark, 0.5f), A(dark, 0.5f)),
                Thumb = Load(name + "-thumb", muted, line),
                Tab = Load(name + "-tab", face, line),
                TabOn = Load(name + "-tab-on", Color.Lerp(face, accent, 0.35f), accent),
            };
        }

        private static void Tinted(Rect r, Texture t, Color c)
        {
            Color old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, t);
            GUI.color = old;
        }

        /// <summary>
        /// With d larger than half of either side, the width or height comes out negative.
        /// </summary>
        private static Rect Inset(Rect r, float d) => new Rect(r.x + d, r.y + d, r.width - 2f * d, r.height - 2f * d);

        // ---------------------------------------------------------------- lettering
        internal bool CanTitle(string text) => Gothic != null && Gothic.Covers(text);

        /// <summary>
        /// Does nothing when the Gothic face failed to load. Callers can use CanTitle beforehand to
        /// check that the face covers the text. The shadow is drawn first, 1 right and 2 down, so
        /// the ink lands on top of it.
        /// </summary>
        internal void Title(Rect r, string text, float size, Color ink, TextAnchor anchor, Color? shadow = null)
        {
            if (Gothic == null) return;
            if (shadow.HasValue) Gothic.Draw(new Rect(r.x + 1f, r.y + 2f, r.width, r.height), text, size, shadow.Value, anchor);
            Gothic.Draw(r, text, size, ink, anchor);
        }

        /// <summary>An illuminated capital: a gilt-edged ground with the letter in bone.</summary>
        internal void Initial(Rect r, char letter, Color ground)
        {
            Fill(r, ground);
            Frame(r, GoldLeaf, 2f);
            // If Versal is null, only the ground and the gilt frame are drawn.
            Versal?.DrawFitted(Inset(r, 3f), char.ToUpperInvariant(letter), Bone);
        }

        /// <summary>The ivy-leaf fleuron that opens a section: the face's own glyph, else a leaf-shaped mark.</summary>
        internal void HederaAt(Rect r, Color ink)
        {
            // If the face lacks the fleuron, a disc half the size of r is centred in it instead.
            if (Gothic != null && Gothic.Has('\u2767')) { Gothic.DrawFitted(r, '\u2767', ink); return; }
            Tinted(new Rect(r.x + r.width * 0.25f, r.y + r.height * 0.25f, r.width * 0.5f, r.height * 0.5f), _disc, ink);
        }

        // ---------------------------------------------------------------- surfaces
        internal void Sheet(Rect r, PaperKind kind, int edge = 0)
        {
            // The file name comes from the lower-cased kind, so PaperKind.Ledger reads
            // "paper-ledger.png".
            if (!_sheets.TryGetValue(kind, out Texture2D sheet))
                _sheets[kind] = sheet = Load("paper-" + kind.ToString().ToLowerInvariant(), PaperTone(kind), A(Umber, 0.6f));
            // The sheet is drawn first so the deckle sits on top. With edge 6, the six frames step
            // down in alpha from 0.18 at the rim to 0.03 at i = 5.
            GUI.DrawTexture(r, sheet);
            // A darker deckle band round the edge, fading inward.
            for (int i = 0; i < edge; i++)
                Frame(Inset(r, i), A(Umber, 0.18f * (1f - i / (float)edge)));
        }

        internal void Document(Rect r, PaperKind kind, Color ribbon)
        {
            // Order matters: the shadow goes first so the sheet covers it. The gold rule sits 8
            // pixels in, just inside the 6-pixel deckle band.
            Shadow(r, 10f, 0.5f, new Vector2(2f, 6f));
            Sheet(r, kind, 6);
            Frame(Inset(r, 8f), A(GoldShadow, 0.45f));
            // The ribbon hanging from the top edge in the owner's colour.
            Rect band = new Rect(r.x + 20f, r.y - 2f, 14f, 44f);
            Fill(band, ribbon);
            Frame(band, A(IronGall, 0.5f));
        }

        /// <summary>
        /// alpha fades the wood and both frames, but the iron brackets are always drawn fully
        /// opaque.
        /// </summary>
        internal void Board(Rect r, bool brackets = true, float alpha = 1f)
        {
            Tinted(r, _board, new Color(1f, 1f, 1f, alpha));
            Frame(r, A(new Color(0f, 0f, 0f, 0.8f), alpha), 2f);
            Frame(Inset(r, 2f), A(new Color(1f, 0.85f, 0.6f, 0.12f), alpha));
            // Bracket arms are at most 18 pixels and at most a third of the shorter side. For
            // example, a 40×30 board gets 10.
            if (brackets) IronCorners(r, Mathf.Min(18f, Mathf.Min(r.width, r.height) / 3f));
        }

        /// <summary>A sunken well: darker ground, shadowed on top and left, lit below and right.</summary>
        internal void Recess(Rect r)
        {
            Fill(r, new Color(0f, 0f, 0f, 0.28f));
            Fill(new Rect(r.x, r.y, r.width, 2f), new Color(0f, 0f, 0f, 0.45f));
            Fill(new Rect(r.x, r.y, 2f, r.height), new Color(0f, 0f, 0f, 0.35f));
            Fill(new Rect(r.x, r.yMax - 1f, r.width, 1f), new Color(1f, 0.85f, 0.6f, 0.10f));
            Fill(new Rect(r.xMax - 1f, r.y, 1f, r.height), new Color(1f, 0.85f, 0.6f, 0.08f));
        }

        internal void Shadow(Rect r, float spread, float alpha, Vector2 offset)
        {
            // Does nothing while shadows are suppressed or when spread is zero or negative.
            if (SuppressShadows || spread <= 0f) return;
            Rect s = new Rect(r.x + offset.x, r.y + offset.y, r.width, r.height);
            const int steps = 4;
            // Four nested fills, largest first, each with alpha / 5. They stack toward the middle,
            // so the shadow is darkest under the shape and fades over spread. With alpha 0.5, each
            // layer is 0.1.
            for (int i = steps; i >= 1; i--)
            {
                float grow = spread * i / steps;
                Fill(new Rect(s.x - grow, s.y - grow, s.width + 2f * grow, s.height + 2f * grow),
                    new Color(0f, 0f, 0f, alpha / (steps + 1)));
            }
        }

        /// <summary>
        /// At strength 1 the fill is 0.62 black. Strength scales that linearly.
        /// </summary>
        internal void Dim(Rect r, float strength) => Fill(r, new Color(0f, 0f, 0f, 0.62f * strength));

        /// <summary>The table the menus lie on, lit from one point.</summary>
        internal void TableTop(Rect r, Vector2 light)
        {
            GUI.DrawTexture(r, _table);
            // The glow square is centred on light and is 1.6 times the longer side across, so it
            // can reach past r.
            float reach = Mathf.Max(r.width, r.height) * 0.8f;
            Tinted(new Rect(light.x - reach, light.y - reach, reach * 2f, reach * 2f), _glow, new Color(1f, 0.78f, 0.45f, 0.22f));
        }

        /// <summary>A carved wooden frame of the given width round the outside of a view.</summary>
        internal void TableFrame(Rect r, float width)
        {
            // Everything is drawn outside r, so the view's content is left untouched. The side
            // strips only span r's height, so the top and bottom strips cover the corners.
            Rect outer = new Rect(r.x - width, r.y - width, r.width + 2f * width, r.height + 2f * width);
            Fill(new Rect(outer.x, outer.y, outer.width, width), Walnut0);
            Fill(new Rect(outer.x, r.yMax, outer.width, width), Walnut0);
            Fill(new Rect(outer.x, r.y, width, r.height), Walnut0);
            Fill(new Rect(r.xMax, r.y, width, r.height), Walnut0);
            Frame(outer, new Color(0f, 0f, 0f, 0.8f), 2f);
            Frame(new Rect(r.x - 1f, r.y - 1f, r.width + 2f, r.height + 2f), A(GoldShadow, 0.7f));
        }

        internal void BrassPlate(Rect r)
        {
            Fill(r, GoldShadow);
            Fill(Inset(r, 2f), Color.Lerp(GoldShadow, GoldLeaf, 0.45f));
            Frame(r, new Color(0f, 0f, 0f, 0.6f));
            // A one-pixel highlight along the top, just inside the bevel.
            Fill(new Rect(r.x + 2f, r.y + 2f, r.width - 4f, 1f), A(Bone, 0.5f));
        }

        // ---------------------------------------------------------------- marks
        internal void Token(Rect r, Color c)
        {
            // The shadow disc's alpha follows c.a, so a translucent token casts a lighter shadow.
            Tinted(r, _disc, new Color(0f, 0f, 0f, 0.7f * c.a));
            Tinted(Inset(r, 2f), _disc, c);
            Tinted(Inset(r, 2f), _ring, A(GoldLeaf, 0.8f));
        }

        internal void Ring(Rect r, Color c) => Tinted(r, _ring, c);

        internal void Halo(Rect r, Color c) => Tinted(r, _glow, c);

        /// <summary>A hanging banner in a colour; returns the field an emblem goes on.</summary>
        internal Rect Pennant(Rect r, Color c)
        {
            Shadow(r, 4f, 0.4f, new Vector2(1f, 3f));
            Fill(new Rect(r.x, r.y, r.width, r.height * 0.8f), c);
            // The swallow-tailed foot, stepped in from both sides.
            for (int i = 0; i < 4; i++)
            {
                // The body takes the top 80%, and the four steps take 5% each down to the foot.
                // The cut grows by 12% of the width per step: for a width of 40 it is 4.8, 9.6,
                // 14.4 and 19.2, leaving each half 15.2, 10.4, 5.6 and 0.8 wide.
                float y = r.y + r.height * (0.8f + 0.05f * i), cut = r.width * 0.12f * (i + 1);
                Fill(new Rect(r.x, y, r.width * 0.5f - cut, r.height * 0.05f), c);
                Fill(new Rect(r.center.x + cut, y, r.width * 0.5f - cut, r.height * 0.05f), c);
            }
            Fill(new Rect(r.x - 3f, r.y, r.width + 6f, 3f), IronGall);
            // The returned emblem field is square: the width less 12, inset 6 from the sides and 8
            // from the top.
            float s = r.width - 12f;
            return new Rect(r.x + 6f, r.y + 8f, s, s);
        }

        internal void Rule(Rect r, Color c, bool through = false)
        {
            // The disc's diameter is r.height. Unless through is set, the line leaves a gap of
            // height + 4 around the disc.
            float y = Mathf.Round(r.center.y), gap = through ? 0f : r.height + 4f;
            Fill(new Rect(r.x, y - 0.5f, r.width / 2f - gap / 2f, 1f), c);
            Fill(new Rect(r.center.x + gap / 2f, y - 0.5f, r.width / 2f - gap / 2f, 1f), c);
            Tinted(new Rect(r.center.x - r.height / 2f, r.center.y - r.height / 2f, r.height, r.height), _disc, c);
        }

        internal void IronStrap(Rect r)
        {
            Fill(r, new Color(0.16f, 0.16f, 0.17f));
            Fill(new Rect(r.x, r.y, 1f, r.height), new Color(1f, 1f, 1f, 0.12f));
            Fill(new Rect(r.xMax - 1f, r.y, 1f, r.height), new Color(0f, 0f, 0f, 0.5f));
            // The two rivets are as wide as the strap less 2, and never under 2 pixels.
            float d = Mathf.Max(2f, r.width - 2f);
            Tinted(new Rect(r.center.x - d / 2f, r.y + 2f, d, d), _disc, new Color(0.45f, 0.45f, 0.47f));
            Tinted(new Rect(r.center.x - d / 2f, r.yMax - 2f - d, d, d), _disc, new Color(0.45f, 0.45f, 0.47f));
        }

        /// <summary>Iron angle brackets on the four corners.</summary>
        internal void IronCorners(Rect r, float size)
        {
            Color iron = new Color(0.20f, 0.20f, 0.21f), lit = new Color(0.55f, 0.52f, 0.48f, 0.6f);
            const float t = 4f;
            foreach (Vector2 c in new[] { new Vector2(r.x, r.y), new Vector2(r.xMax - size, r.y),
                         new Vector2(r.x, r.yMax - size), new Vector2(r.xMax - size, r.yMax - size) })
            {
                // Whether a corner is on the left or top decides which end of each arm it hugs, so
                // every bracket opens toward the inside of r.
                bool left = c.x <= r.x, top = c.y <= r.y;
                Rect across = new Rect(c.x, top ? c.y : c.y + size - t, size, t);
                Rect down = new Rect(left ? c.x : c.x + size - t, c.y, t, size);
                Fill(across, iron); Fill(down, iron);
                // Only the horizontal arm gets the lit top edge.
                Fill(new Rect(across.x, across.y, across.width, 1f), lit);
            }
        }

        // ---------------------------------------------------------------- style textures
        internal Texture2D RibbonTexture(Color fill, Color edge)
        {
            const int w = 48, h = 16;
            var pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Notched ends: a V cut into each end.
                    int notch = 5 - Math.Abs(y - h / 2) * 5 / (h / 2);
                    // The notch is deepest at the middle row: y = 8 cuts 5 pixels from each end,
                    // while y = 15 gives 5 - 7×5/8 = 1 in integer maths.
                    bool cut = x < notch || x >= w - notch;
                    // The rim follows the notch's slanted boundary as well as the top and bottom
                    // rows, so the V cut is outlined too.
                    bool rim = y == 0 || y == h - 1 || x == notch || x == w - notch - 1;
                    pixels[y * w + x] = cut ? new Color(0f, 0f, 0f, 0f) : rim ? edge : fill;
                }
            return Owned(w, h, pixels, "ribbon");
        }

        internal Texture2D LeatherButtonTexture(Color fill, Color trim, bool pressed)
        {
            const int size = 32;
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    bool rim = x < 2 || y < 2 || x >= size - 2 || y >= size - 2;
                    // Lit from above: the top half a shade lighter, reversed when pressed.
                    float shade = (y >= size / 2) != pressed ? 1.08f : 0.92f;
                    pixels[y * size + x] = rim ? trim : new Color(fill.r * shade, fill.g * shade, fill.b * shade, fill.a);
                }
            return Owned(size, size, pixels, "leather");
        }

        /// <summary>
        /// Destroys every owned texture, including the tone textures and any from RibbonTexture or
        /// LeatherButtonTexture, so Wood and Paper must not be drawn after this. The sheet cache is
        /// cleared because its entries point at destroyed textures.
        /// </summary>
        public void Dispose()
        {
            foreach (Texture2D t in _owned)
                if (t != null) UnityEngine.Object.Destroy(t);
            _owned.Clear();
            _sheets.Clear();
        }
    }
}
