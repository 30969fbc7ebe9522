/*
 * Builds every siege material's texture procedurally on the CPU, one pixel at a time. Create and
 * CreateGrey choose a resolution from the material, call Sample for each pixel, and upload the
 * buffer as a repeating, trilinear, mip-mapped Texture2D. Sample switches on the material and
 * combines base colours with pattern helpers such as walls, boards, tiles, weaves and cellular
 * creases. All patterns rest on Hash, an integer hash mapped into [0,1], and on Noise and Fbm,
 * which wrap their lattice by a period so each texture tiles seamlessly. UvScale and Smoothness
 * supply per-material tiling and gloss values. Output is deterministic for a given material, and
 * nothing is mutable except local buffers.
 */
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    /// <summary>
    /// Procedural tileable textures for the siege materials.
    /// </summary>
    public static class SiegeTextures
    {
        /// <summary>
        /// Number of declared SiegeMat values, read once through reflection when the type
        /// initialises; Sample also uses it as the RoofTile seed.
        /// </summary>
        public static readonly int Count = System.Enum.GetValues(typeof(SiegeMat)).Length;

        /// <summary>Tiling scale in wall-height units.</summary>
        public static float UvScale(SiegeMat mat)
        {
            // Ground materials get the largest values (Grass and Meadow 11, Mountain 60) and small
            // detail materials get 1 to 2. Any material not listed here, such as Shadow, Palette
            // or Heraldry, falls through to 4.
            switch (mat)
            {
                case SiegeMat.Stone: case SiegeMat.StoneDark: return 4.2f;
                case SiegeMat.StoneLight: return 3.2f;
                case SiegeMat.Brick: return 2.2f;
                case SiegeMat.Plaster: return 3.0f;
                case SiegeMat.Timber: return 2.0f;
                case SiegeMat.Planks: return 2.4f;
                case SiegeMat.Logs: return 2.2f;
                case SiegeMat.RoofTile: case SiegeMat.Slate: return 2.6f;
                case SiegeMat.Thatch: return 3.0f;
                case SiegeMat.Grass: case SiegeMat.Meadow: return 11f;
                case SiegeMat.Dirt: case SiegeMat.Mud: return 6f;
                case SiegeMat.Snow: return 10f;
                case SiegeMat.Rock: return 7f;
                case SiegeMat.Cloth: case SiegeMat.Canvas: case SiegeMat.Hide: return 3f;
                case SiegeMat.Gold: return 2f;
                case SiegeMat.Iron: return 1.5f;
                case SiegeMat.Foliage: case SiegeMat.Conifer: return 4f;
                case SiegeMat.Bark: case SiegeMat.Hay: return 2f;
                case SiegeMat.Mountain: return 60f;
                case SiegeMat.Sand: return 7f;
                case SiegeMat.Crowd: return 4f;
                case SiegeMat.Skin: return 3f;
                case SiegeMat.Rug: return 2.4f;
                case SiegeMat.Flame: return 1f;
                case SiegeMat.Beam: return 2f;
                case SiegeMat.BeamEnd: case SiegeMat.Glow: return 1f;
                case SiegeMat.DoorWood: case SiegeMat.Boards: case SiegeMat.PaintedBlue: return 1.8f;
                case SiegeMat.Fieldstone: return 3f;
                case SiegeMat.WallStone: return 1.5f;
                case SiegeMat.Paving:    return 3.2f;
                case SiegeMat.Straw:     return 2.5f;
                case SiegeMat.CastleStone: return 4.5f;
                case SiegeMat.PlasterCream: case SiegeMat.PlasterPlum: case SiegeMat.PlasterLavender:
                case SiegeMat.PlasterOchre: case SiegeMat.PlasterRose: case SiegeMat.PlasterSage:
                case SiegeMat.PlasterSky: return 5f;
                default: return 4f;
            }
        }

        /// <summary>
        /// Only Iron, Snow and Slate are given more gloss; every other material shares the matte
        /// default of 0.06.
        /// </summary>
        public static float Smoothness(SiegeMat mat)
        {
            switch (mat)
            {
                case SiegeMat.Iron: return 0.45f;
                case SiegeMat.Snow: return 0.25f;
                case SiegeMat.Slate: return 0.2f;
                default: return 0.06f;
            }
        }

        // palettes
        private static readonly Color[] CrowdPalette =
        {
            new Color(0.62f,0.16f,0.14f), new Color(0.18f,0.30f,0.58f), new Color(0.24f,0.45f,0.20f),
            new Color(0.80f,0.64f,0.20f), new Color(0.42f,0.28f,0.16f), new Color(0.82f,0.80f,0.74f),
            new Color(0.40f,0.22f,0.48f), new Color(0.18f,0.46f,0.46f), new Color(0.78f,0.42f,0.16f),
            new Color(0.30f,0.30f,0.32f),
        };

        public static Texture2D Create(SiegeMat mat)
        {
            // 512 for the large surfaces, 256 for small detail materials.
            int size = (mat == SiegeMat.Stone || mat == SiegeMat.Grass || mat == SiegeMat.Meadow
                || mat == SiegeMat.Snow || mat == SiegeMat.StoneDark) ? 512 : 256;
            // Row-major buffer with index y * size + x, which is the row order SetPixels32
            // expects. Sample receives integer pixel coordinates plus the size, so pixel-grid
            // patterns such as seams and weaves scale with resolution.
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    px[y * size + x] = Sample(mat, x, y, size);

            // Repeat wrapping works without visible seams because every pattern helper is periodic
            // over the unit square.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true)
            { name = "Siege " + mat.ToString(), wrapMode = TextureWrapMode.Repeat,
              filterMode = FilterMode.Trilinear, anisoLevel = 4 };
            tex.SetPixels32(px);
            // Rebuilds the mip chain from level 0, then makes the texture non-readable, which
            // releases the CPU-side copy, so callers cannot read its pixels back afterwards.
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>
        /// A greyscale version of a material, downsampled by the divisor (at least 16 pixels), with
        /// its luminance stretched by 1.12 about mid-grey.
        /// </summary>
        public static Texture2D CreateGrey(SiegeMat mat, int divisor)
        {
            // Uses the same resolution rule as Create, so the pattern is sampled exactly as the
            // full-size texture would lay it out.
            int source = (mat == SiegeMat.Stone || mat == SiegeMat.Grass || mat == SiegeMat.Meadow
                || mat == SiegeMat.Snow || mat == SiegeMat.StoneDark) ? 512 : 256;
            // Example: source 512 with divisor 8 gives 64; source 256 with divisor 32 gives 8,
            // which is raised to 16. A divisor of zero or below is treated as 1.
            int size = Mathf.Max(16, source / Mathf.Max(1, divisor));
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Nearest-neighbour downsample that takes one source pixel per output pixel.
                    // With size 64 and source 512, output x reads source pixel x * 8.
                    Color32 c = Sample(mat, x * source / size, y * source / size, source);
                    // Standard luma weights applied to byte channels, then scaled to 0..1.
                    float lum = (0.3f * c.r + 0.59f * c.g + 0.11f * c.b) / 255f;
                    // Contrast stretch about 0.5. Example: lum 0.9 becomes 0.5 + 0.4 * 1.12 =
                    // 0.948; lum 0.05 becomes -0.004, which is clamped to 0.
                    lum = Mathf.Clamp01(0.5f + (lum - 0.5f) * 1.12f);
                    byte g = (byte)Mathf.RoundToInt(lum * 255f);
                    // Alpha is copied from the sample, which Sample always sets to 255.
                    px[y * size + x] = new Color32(g, g, g, c.a);
                }
            }
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true)
            { name = "Siege grey " + mat.ToString(), wrapMode = TextureWrapMode.Repeat,
              filterMode = FilterMode.Trilinear, anisoLevel = 4 };
            tex.SetPixels32(px);
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>
        /// u and v run over [0,1) across the texture. Most helpers work in u and v, while Planks,
        /// Boards, Tiles, Masonry, Rug and Weave work on the pixel grid. The chosen colour is
        /// clamped and quantised by B, with alpha forced to 255, so alpha set by any helper is
        /// discarded. A material with no case here renders magenta.
        /// </summary>
        private static Color32 Sample(SiegeMat mat, int px, int py, int size)
        {
            float u = px / (float)size;
            float v = py / (float)size;
            Color c;

            switch (mat)
            {
                case SiegeMat.Stone:
                    // Each material passes its own seed, so materials that share a helper still
                    // get different noise.
                    c = SmoothWall(u, v, new Color(0.72f, 0.71f, 0.75f), 11);
                    break;
                case SiegeMat.StoneDark:
                    c = SmoothWall(u, v, new Color(0.55f, 0.54f, 0.59f), 12);
                    break;
                case SiegeMat.StoneLight:
                    c = SmoothWall(u, v, new Color(0.81f, 0.80f, 0.83f), 13);
                    break;

                case SiegeMat.Brick:
                {
                    c = SmoothWall(u, v, new Color(0.70f, 0.47f, 0.39f), 14);
                    break;
                }

                case SiegeMat.Plaster:
                    c = Lerp(new Color(0.80f, 0.75f, 0.62f), new Color(0.88f, 0.84f, 0.72f),
                        Fbm(u, v, 4, 4, 21));
                    // Fine grain at frequency 32 scales the broad two-tone blend by a factor
                    // between 0.94 and 1.02.
                    c *= 0.94f + 0.08f * Fbm(u, v, 32, 2, 22);
                    break;

                case SiegeMat.Timber:
                    // Half broad noise and half grain streaks, so the timber shows both large
                    // patches and fine lines.
                    c = Lerp(new Color(0.27f, 0.18f, 0.11f), new Color(0.40f, 0.28f, 0.17f),
                        Fbm(u, v, 2, 3, 31) * 0.5f + Streak(u, v, 24, 3, 32) * 0.5f);
                    break;

                case SiegeMat.Planks:
                    c = Planks(px, py, size);
                    break;

                case SiegeMat.Logs:
                    c = Lerp(new Color(0.25f, 0.19f, 0.13f), new Color(0.43f, 0.34f, 0.24f),
                        Streak(u, v, 36, 4, 41));
                    c *= 0.85f + 0.2f * Fbm(u, v, 8, 3, 42);
                    break;

                case SiegeMat.Bark:
                    c = Lerp(new Color(0.22f, 0.18f, 0.14f), new Color(0.40f, 0.34f, 0.27f),
                        Streak(u, v, 28, 3, 43));
                    break;

                case SiegeMat.RoofTile:
                    c = Tiles(px, py, size, rows: 10, perRow: 13,
                        new Color(0.60f, 0.27f, 0.17f), 0.22f, Count, curved: true);
                    break;

                case SiegeMat.Slate:
                    c = Tiles(px, py, size, rows: 12, perRow: 9,
                        new Color(0.30f, 0.33f, 0.37f), 0.16f, 52, curved: false);
                    break;

                case SiegeMat.Thatch:
                    // The u and v arguments are swapped compared to Hay, so the 48-per-tile fine
                    // variation runs along v instead of u.
                    c = Lerp(new Color(0.42f, 0.34f, 0.19f), new Color(0.68f, 0.57f, 0.33f),
                        Streak(v, u, 48, 3, 61));
                    // |sin(9πv)| repeats 9 times over the tile, giving 9 bands of thatch courses
                    // with a brightness factor of 0.82 to 1.07. The Fbm term bends band edges
                    // without breaking tiling.
                    c *= 0.82f + 0.25f * Mathf.Abs(Mathf.Sin((v * 9f
                        + Fbm(u, v, 4, 2, 62) * 0.4f) * Mathf.PI));
                    break;

                case SiegeMat.Hay:
                    c = Lerp(new Color(0.62f, 0.50f, 0.26f), new Color(0.86f, 0.74f, 0.42f),
                        Streak(u, v, 40, 3, 63));
                    break;

                case SiegeMat.Grass:
                    c = Grass(u, v, 0); break;
                case SiegeMat.Meadow:
                    c = Grass(u, v, 1); break;

                case SiegeMat.Dirt:
                    c = Lerp(new Color(0.38f, 0.30f, 0.21f), new Color(0.52f, 0.43f, 0.31f),
                        Fbm(u, v, 6, 5, 71));
                    // Gravel on a 40 by 40 cell grid breaks up the smooth gradient.
                    c = Pebbles(c, u, v, 40, 72);
                    break;

                case SiegeMat.Mud:
                    c = Lerp(new Color(0.24f, 0.19f, 0.14f), new Color(0.40f, 0.32f, 0.23f),
                        Fbm(u, v, 5, 5, 73));
                    // Ridge is brightest where the noise is near its midpoint, so mud gets thin
                    // lighter ridges.
                    c *= 0.85f + 0.2f * Ridge(u, v, 3, 74);
                    break;

                case SiegeMat.Snow:
                    c = Lerp(new Color(0.68f, 0.73f, 0.80f), new Color(0.84f, 0.86f, 0.90f),
                        Fbm(u, v, 5, 5, 81));
                    c *= 0.94f + 0.08f * Fbm(u, v, 40, 2, 83);
                    // A hash above 0.997 picks about 0.3% of pixels as bright sparkles.
                    if (Hash(px, py, 82) > 0.997f) c = new Color(0.95f, 0.96f, 0.98f);
                    break;

                case SiegeMat.Rock:
                    c = Lerp(new Color(0.36f, 0.35f, 0.33f), new Color(0.58f, 0.57f, 0.54f),
                        Fbm(u, v, 4, 5, 91));
                    c *= 0.78f + 0.25f * Ridge(u, v, 6, 92);
                    break;

                case SiegeMat.Mountain:
                    c = Lerp(new Color(0.36f, 0.38f, 0.41f), new Color(0.52f, 0.54f, 0.56f),
                        Fbm(u, v, 3, 5, 93));
                    break;

                case SiegeMat.Cloth:
                    // Weave gives a 2-pixel thread pattern that varies brightness by up to 10%.
                    c = new Color(0.56f, 0.09f, 0.09f) * (0.9f + 0.1f * Weave(px, py))
                        * (0.92f + 0.1f * Fbm(u, v, 4, 2, 101));
                    break;

                case SiegeMat.Gold:
                    c = new Color(0.86f, 0.66f, 0.22f) * (0.9f + 0.12f * Fbm(u, v, 8, 2, 102));
                    break;

                case SiegeMat.Canvas:
                    c = new Color(0.82f, 0.77f, 0.64f) * (0.93f + 0.07f * Weave(px, py))
                        * (0.9f + 0.12f * Fbm(u, v, 3, 3, 103));
                    break;

                case SiegeMat.Hide:
                    c = Hide(u, v);
                    break;

                case SiegeMat.Iron:
                    c = Lerp(new Color(0.17f, 0.17f, 0.18f), new Color(0.30f, 0.30f, 0.31f),
                        Fbm(u, v, 8, 3, 111));
                    break;

                case SiegeMat.Foliage:
                    c = Lerp(new Color(0.18f, 0.30f, 0.10f), new Color(0.38f, 0.52f, 0.20f),
                        Clumps(u, v, 121));
                    break;

                case SiegeMat.Conifer:
                    c = Lerp(new Color(0.08f, 0.18f, 0.10f), new Color(0.20f, 0.34f, 0.18f),
                        Clumps(u, v, 122));
                    break;

                case SiegeMat.Sand:
                    c = Lerp(new Color(0.74f, 0.62f, 0.43f), new Color(0.86f, 0.75f, 0.55f),
                        Fbm(u, v, 5, 5, 131));
                    // sin(46πv) completes 23 full periods over the tile, so the ripples meet
                    // seamlessly at v = 0 and v = 1.
                    c *= 0.93f + 0.07f * Mathf.Sin((v * 46f + Fbm(u, v, 3, 2, 133) * 3f) * Mathf.PI);
                    c = Pebbles(c, u, v, 70, 134);   // gravel, to clear tile banding
                    break;

                case SiegeMat.Crowd:
                {
                    // The texture is split into 8 by 8 blocks (32 pixels each at size 256), and
                    // each block takes one palette colour from a hash. The final % wraps the case
                    // of a hash of exactly 1.0, where the index would equal the length, back to 0.
                    int cell = size / 8;
                    c = CrowdPalette[(int)(Hash(px / cell, py / cell, 141)
                        * CrowdPalette.Length) % CrowdPalette.Length];
                    c *= (0.9f + 0.1f * Weave(px, py)) * (0.85f + 0.2f * Fbm(u, v, 16, 2, 142));
                    break;
                }

                case SiegeMat.Skin:
                    c = Lerp(new Color(0.76f, 0.56f, 0.42f), new Color(0.88f, 0.70f, 0.55f),
                        Fbm(u, v, 3, 3, 151));
                    break;

                case SiegeMat.Shadow:
                    c = new Color(0.08f, 0.08f, 0.09f);
                    break;

                case SiegeMat.Rug:
                    c = Rug(px, py, size);
                    break;

                case SiegeMat.Flame:
                    c = Lerp(new Color(1.0f, 0.52f, 0.12f), new Color(1.0f, 0.86f, 0.45f),
                        Fbm(u, v, 3, 3, 161));
                    break;

                case SiegeMat.Beam:
                    c = Lerp(new Color(0.60f, 0.45f, 0.29f), new Color(0.68f, 0.52f, 0.34f),
                        Streak(u, v, 10, 1, 501) * 0.6f + Fbm(u, v, 3, 2, 502) * 0.4f);
                    break;

                case SiegeMat.BeamEnd:
                {
                    // Radial distance from the tile centre drives sin(r * 60), giving about 4.8
                    // ring periods out to the middle of an edge (r = 0.5); Fbm wobbles the rings.
                    float r = Mathf.Sqrt((u - 0.5f) * (u - 0.5f) + (v - 0.5f) * (v - 0.5f));
                    float rings = Mathf.Sin(r * 60f + Fbm(u, v, 4, 2, 511) * 4f);
                    c = Lerp(new Color(0.76f, 0.62f, 0.43f), new Color(0.84f, 0.70f, 0.50f),
                        0.5f + 0.5f * rings);
                    break;
                }

                case SiegeMat.DoorWood:
                    c = Boards(px, py, size, new Color(0.33f, 0.22f, 0.15f),
                        new Color(0.40f, 0.28f, 0.19f), 6, 521);
                    break;

                case SiegeMat.Boards:
                    c = Boards(px, py, size, new Color(0.60f, 0.46f, 0.31f),
                        new Color(0.68f, 0.53f, 0.36f), 6, 531);
                    break;

                case SiegeMat.PaintedBlue:    // Vlandian shutters: pale blue on timber
                    c = Boards(px, py, size, new Color(0.31f, 0.42f, 0.60f),
                        new Color(0.36f, 0.48f, 0.66f), 6, 541);
                    break;

                case SiegeMat.Fieldstone:
                    c = Lerp(new Color(0.52f, 0.51f, 0.55f), new Color(0.60f, 0.59f, 0.62f),
                        Fbm(u, v, 4, 3, 551));
                    break;

                case SiegeMat.Glow:
                    c = Lerp(new Color(1.0f, 0.74f, 0.34f), new Color(1.0f, 0.90f, 0.58f),
                        Fbm(u, v, 2, 2, 561));
                    break;

                case SiegeMat.CastleStone:
                    c = SmoothWall(u, v, new Color(0.76f, 0.74f, 0.78f), 591);
                    break;

                case SiegeMat.Paving:
                    // Five courses of stones with plus or minus 10% per-stone tone.
                    c = Masonry(px, py, size, 5, new Color(0.75f, 0.72f, 0.65f), 0.1f, 13);
                    break;

                case SiegeMat.WallStone:
                    // Two shallow noise layers on a flat tone, the same form as SmoothWall but
                    // with its own factors.
                    c = new Color(0.58f, 0.60f, 0.69f) * (0.95f + 0.07f * Fbm(u, v, 3, 2, 601))
                        * (0.985f + 0.03f * Fbm(u, v, 16, 2, 602));
                    break;

                case SiegeMat.Straw:
                    c = Lerp(new Color(0.70f, 0.58f, 0.30f), new Color(0.80f, 0.68f, 0.38f),
                        Streak(u, v, 24, 2, 581) * 0.5f + Fbm(u, v, 3, 2, 582) * 0.5f);
                    break;

                // Plaster variants differ only in tone and seed; Wash supplies the mottling and
                // the lighter thick patches.
                case SiegeMat.PlasterCream:    c = Wash(u, v, new Color(0.87f, 0.81f, 0.66f), 571); break;
                case SiegeMat.PlasterPlum:     c = Wash(u, v, new Color(0.47f, 0.19f, 0.31f), 572); break;
                case SiegeMat.PlasterLavender: c = Wash(u, v, new Color(0.63f, 0.63f, 0.74f), 573); break;
                case SiegeMat.PlasterOchre:    c = Wash(u, v, new Color(0.84f, 0.62f, 0.32f), 574); break;
                case SiegeMat.PlasterRose:     c = Wash(u, v, new Color(0.78f, 0.36f, 0.39f), 575); break;
                case SiegeMat.PlasterSage:     c = Wash(u, v, new Color(0.56f, 0.64f, 0.47f), 576); break;
                case SiegeMat.PlasterSky:      c = Wash(u, v, new Color(0.50f, 0.61f, 0.78f), 577); break;

                // Palette geometry draws with the palette material; its slot texture is plain.
                case SiegeMat.Palette:         c = Color.white; break;
                // Near white, so the banner tint shows true.
                case SiegeMat.BannerCloth:     c = Color.white * (0.9f + 0.1f * Weave(px, py)); break;
                // Heraldry, Bone, the flower colours and the step colours reuse Wash; Teal and
                // Pennant reuse SmoothWall.
                case SiegeMat.Heraldry:        c = Wash(u, v, new Color(0.70f, 0.16f, 0.12f), 611); break;
                case SiegeMat.Green:           c = new Color(0.18f, 0.42f, 0.22f) * (0.9f + 0.1f * Weave(px, py)); break;
                case SiegeMat.Teal:            c = SmoothWall(u, v, new Color(0.36f, 0.60f, 0.58f), 612); break;
                case SiegeMat.Pennant:         c = SmoothWall(u, v, new Color(0.72f, 0.56f, 0.30f), 613); break;
                case SiegeMat.Bone:            c = Wash(u, v, new Color(0.86f, 0.82f, 0.70f), 614); break;
                case SiegeMat.Slush:           c = Lerp(new Color(0.62f, 0.62f, 0.64f), new Color(0.86f, 0.88f, 0.92f), Fbm(u, v, 6, 3, 615)); break;
                case SiegeMat.PaintedPlank:
                    c = Boards(px, py, size, new Color(0.46f, 0.20f, 0.14f), new Color(0.54f, 0.25f, 0.17f), 6, 616);
                    break;
                case SiegeMat.OilPaintRed:
                    c = Boards(px, py, size, new Color(0.55f, 0.16f, 0.12f), new Color(0.62f, 0.20f, 0.15f), 6, 617);
                    break;
                case SiegeMat.FlowerRed:       c = Wash(u, v, new Color(0.80f, 0.16f, 0.18f), 618); break;
                case SiegeMat.FlowerYellow:    c = Wash(u, v, new Color(0.92f, 0.78f, 0.22f), 619); break;
                case SiegeMat.StepDark:        c = Wash(u, v, new Color(0.42f, 0.24f, 0.52f), 620); break;
                case SiegeMat.StepMid:         c = Wash(u, v, new Color(0.86f, 0.52f, 0.70f), 621); break;

                default: c = Color.magenta; break;
            }
            // Every material ends here, so channels above 1 from the multiplied factors are
            // clipped to 255.
            return new Color32(B(c.r), B(c.g), B(c.b), 255);
        }

        /// <summary>
        /// Clamps before scaling, so out-of-range values saturate instead of wrapping. Example: 1.2
        /// becomes 255 and 0.2 becomes 51.
        /// </summary>
        private static byte B(float v)
        {
            return (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);
        }

        /// <summary>
        /// Clamps t to [0,1], so weighted sums of noise passed in can never extrapolate beyond the
        /// two colours.
        /// </summary>
        private static Color Lerp(Color a, Color b, float t)
        {
            return Color.Lerp(a, b, Mathf.Clamp01(t));
        }

        /// <summary>
        /// Running-bond stonework: the texture is cut into rows of height size / courses, and each
        /// row is split into stones of hashed widths. Mortar joints, per-stone tone, fine noise,
        /// edge darkening and speckles are then layered in that order.
        /// </summary>
        private static Color Masonry(int px, int py, int size, int courses, Color tone, float variation, int seed)
        {
            int cellH = size / courses;
            int course = py / cellH;
            int yIn = py % cellH;

            // stones of varying width, joints offset per course
            int offset = (int)(Hash(course, 0, seed) * size);
            int p = (px + offset) % size;

            int left = 0, right = 0, stone = 0;
            int start = 0;
            // Walks stones from left to right until one contains p. Each width is between cellH
            // and about 2.5 * cellH; for example, cellH 51 with hash 0.5 gives 51 * 1.85 = 94. The
            // stone that would reach the edge, or the 24th stone, is stretched to end exactly at
            // size.
            for (int s = 0; s < 24; s++)
            {
                int width = Mathf.Max(cellH, (int)(cellH * (1.2f + 1.3f * Hash(course, s, seed + 1))));
                if (start + width >= size || s == 23) width = size - start;
                if (p < start + width)
                {
                    left = start; right = start + width; stone = s;
                    break;
                }
                start += width;
            }

            // Pixel distance from p to the nearest of the stone's four edges, used for both the
            // mortar test and edge shading.
            int dist = Mathf.Min(Mathf.Min(p - left, right - p), Mathf.Min(yIn, cellH - yIn));
            float fu = px / (float)size, fv = py / (float)size;
            float local = Fbm(fu, fv, 16, 3, seed + 2);

            // Joint half-width is at least 2 pixels; size / 220 only exceeds that for textures of
            // 660 pixels or more.
            if (dist < Mathf.Max(2, size / 220))
                return new Color(tone.r * 0.55f, tone.g * 0.55f, tone.b * 0.53f) * (0.85f + 0.25f * local);

            // Per-stone brightness lies in [1 - variation, 1 + variation], keyed by course and
            // stone index so each stone differs.
            float gray = 1f - variation + 2f * variation * Hash(course * 31 + stone, 7, seed + 3);
            var c = tone * gray * (0.86f + 0.24f * Fbm(fu, fv, 24, 4, seed + 4));
            // stones darken toward their edges
            float fade = Mathf.Clamp01(dist / (size / 64f));
            c *= 0.8f + 0.2f * fade;
            // About 1.5% of pixels get a dark speckle.
            if (Hash(px, py, seed + 5) > 0.985f) c *= 0.82f;
            c.a = 1f;
            return c;
        }

        private static Color Blocks(int px, int py, int size, int courses, Color tone, int seed)
        {
            int cellH = size / courses;
            int course = py / cellH;
            int yIn = py % cellH;
            int p = (px + (int)(Hash(course, 0, seed) * size)) % size;

            int left = 0, right = size, stone = 0;
            int start = 0;
            for (int s = 0; s < 16; s++)
            {
                // blocks are longer than they are tall
                int width = (int)(cellH * (1.3f + 1.2f * Hash(course, s, seed + 1)));
                if (start + width > size - cellH || s == 15) width = size - start;
                if (p < start + width)
                {
                    left = start; right = start + width; stone = s;
                    break;
                }
                start += width;
            }

            // bevel the inner edge with highlight and shadow inside every joint
            float dL = Mathf.Min(p - left, right - 1 - p);
            float dR = cellH - 1 - yIn;
            float dT = yIn;
            float joint = Mathf.Max(2f, size / 110f);
            float bevel = cellH * 0.13f;

            if (Mathf.Min(dL, Mathf.Min(dR, dT)) < joint) return tone * 0.58f;

            float gray = 0.92f + 0.14f * Hash(course * 31 + stone, 7, seed + 3);
            float local = Fbm(px / (float)size, py / (float)size, 4, 2, seed + 4);
            Color c = tone * gray * (0.97f + 0.05f * local);

            if (dR - joint < bevel) c *= 1.10f;          // top edge lit
            else if (dT - joint < bevel || dL - joint < bevel) c *= 0.86f;   // shade below / inner

            c.a = 1f;
            return c;
        }

        /// <summary>
        /// Broad noise at frequency 3 scales the colour by 0.95 to 1.03, and fine noise at
        /// frequency 24 scales it by 0.985 to 1.015. Alpha is reset because multiplying a Color by
        /// a float also scales alpha.
        /// </summary>
        private static Color SmoothWall(float u, float v, Color wall, int seed)
        {
            Color c = wall * (0.95f + 0.08f * Fbm(u, v, 3, 3, seed))
                           * (0.985f + 0.03f * Fbm(u, v, 24, 2, seed + 1));
            c.a = 1f;
            return c;
        }

        // large-scale tonal shifts, like a hand-made plaster over a wall
        private static Color Wash(float u, float v, Color tone, int seed)
        {
            // Base mottle scales the tone by 0.95 to 1.02.
            Color c = tone * (0.95f + 0.07f * Fbm(u, v, 3, 3, seed));
            // bit of local thickness variation, kept subtle
            float thick = Fbm(u, v, 6, 3, seed + 1);
            // Only noise above 0.68 lightens the colour. The ramp reaches full strength at 0.763
            // and blends at most 55% toward the tone lifted 35% toward white. Example: thick 0.72
            // gives (0.04 * 12) * 0.55 = 0.264.
            if (thick > 0.68f)
                c = Color.Lerp(c, Color.Lerp(tone, Color.white, 0.35f),
                    Mathf.Clamp01((thick - 0.68f) * 12f) * 0.55f);
            c.a = 1f;
            return c;
        }

        // vertical boards with seams between them
        private static Color Boards(int px, int py, int size, Color dark, Color light,
            int boards, int seed)
        {
            // Boards are equal vertical strips of width size / boards, counted by b.
            int cell = size / boards;
            int b = px / cell;
            int inb = px % cell;
            float u = px / (float)size;
            float v = py / (float)size;
            // Board tone is 60% a per-board hash and 40% grain. Shifting v by b * 0.31 gives each
            // board a different grain phase, and since the noise is periodic in v, tiling is kept.
            Color c = Lerp(dark, light, Hash(b, 1, seed) * 0.6f + Streak(u, v + b * 0.31f, 40, 2, seed + 1) * 0.4f);
            // The seam is 3 pixels on a board's left side and 1 pixel on its right, so the shadow
            // sits mostly on one side of each joint.
            if (inb < 3 || inb >= cell - 1) c *= 0.62f;      // seam shadow between boards
            c.a = 1f;
            return c;
        }

        /// <summary>
        /// Eight vertical planks, each with its own brightness (0.8 to 1.15) and grain phase, plus
        /// dark edges, one butt-joint line per plank and a column of nail marks.
        /// </summary>
        private static Color Planks(int px, int py, int size)
        {
            // dark timber planks, each a separate board
            int cell = size / 8;
            int b = px / cell;
            int inb = px % cell;
            float u = px / (float)size;
            float v = py / (float)size;

            float board = 0.8f + 0.35f * Hash(b, 3, 201);
            Color c = Lerp(new Color(0.30f, 0.21f, 0.13f), new Color(0.50f, 0.37f, 0.23f),
                Streak(u, v + b * 0.37f, 64, 4, 202)) * board;

            // A hashed row per plank where a 3-pixel dark line marks the end joint.
            int knot = (int)(Hash(b, 9, 203) * size);
            if (inb < 2 || Mathf.Abs(py - knot) < 2) c *= 0.45f;   // edge + butt joint
            // Repeat(v * 3 + b * 0.41) places 3 nails per plank over the tile height, staggered
            // between planks. Each nail is about 4% of a period tall and within 3 pixels of the
            // plank centre.
            if (Mathf.Abs(Mathf.Repeat(v * 3f + b * 0.41f, 1f) - 0.5f) < 0.02f
                && Mathf.Abs(inb - cell * 0.5f) < 3f)
                c *= 0.6f;   // nail

            c.a = 1f;
            return c;
        }

        // overlapping curved tiles: each rectangle is shaded as its closed arc, so the rows
        // read as round pan-and-cap tiles rather than lozenges
        private static Color Tiles(int px, int py, int size, int rows, int perRow,
            Color tone, float variation, int seed, bool curved)
        {
            // Example at size 256 with 10 rows and 13 per row: rows are 25 pixels tall and tiles
            // 19 wide.
            int rh = size / rows;
            int tw = size / perRow;
            int row = py / rh;
            int yIn = py % rh;
            // Odd rows shift by half a tile, so joints alternate like laid roof tiles; the modulo
            // wraps columns back to 0.
            int j = px + (row % 2) * (tw / 2);
            int col = (j / tw) % perRow;
            int xIn = j % tw;

            // Per-tile brightness lies in [1 - variation, 1 + variation], hashed by row and
            // column.
            float gray = 1f - variation + 2f * variation * Hash(row, col, seed);
            Color c = tone * gray;

            // arc rises from 0 at a tile's side joints to 1 at its centre; flat tiles use 1 across
            // the whole width.
            float arc = curved ? Mathf.Sin((xIn / (float)tw) * Mathf.PI) : 1f;   // 0 at the joints
            // The first 3 pixel rows of each tile are darkened to 55% as the overlap shadow. Below
            // that, brightness grows from 0.80 with yIn; on curved tiles the growth is scaled by
            // 0.6 to 1.0 according to arc, so the centre ends brighter than the sides.
            if (yIn < 3)                       c *= 0.55f;   // where this tile meets the one above
            else c *= 0.80f + 0.22f * ((yIn / (float)rh) * (curved ? 0.6f + 0.4f * arc : 1f));
            // One-pixel columns at both sides of each tile are darkened to 70%.
            if (xIn < 1 || xIn >= tw - 1)      c *= 0.70f;   // joint between neighbours
            c *= 0.9f + 0.14f * Fbm(px / (float)size, py / (float)size, 16, 2, seed + 1);
            c.a = 1f;
            return c;
        }

        /// <summary>
        /// Variant 0 (Grass) and 1 (Meadow) differ in base colours and in the seeds for mottle and
        /// bare patches. Soil grain and blade streaks use fixed seeds, so they are shared by both.
        /// </summary>
        private static Color Grass(float u, float v, int variant)
        {
            float mottle = Fbm(u, v, 3, 4, 301 + variant * 11);
            float soil = Fbm(u, v, 64, 2, 302);
            // Blade streaks are very fine across (128) and long along v (24).
            float blade = Streak(u, v, 128, 24, 304);

            Color basec = variant == 0
                ? Lerp(new Color(0.25f, 0.36f, 0.13f), new Color(0.40f, 0.50f, 0.21f), mottle)
                : Lerp(new Color(0.31f, 0.40f, 0.15f), new Color(0.45f, 0.50f, 0.22f), mottle);

            // bare patches show as drier, more trampled green
            Color bare = new Color(0.55f, 0.52f, 0.30f);
            // Bare patches begin where noise passes 0.62 and are fully bare at about 0.953.
            float bareA = Mathf.Clamp01((Fbm(u, v, 6, 3, 303 + variant * 11) - 0.62f) * 3f);
            Color c = Lerp(basec, bare, bareA);

            // Final brightness factor ranges from 0.80 up to 1.16 with soil and blades.
            return c * (0.80f + 0.22f * soil + 0.14f * blade);
        }

        /// <summary>
        /// A diamond lattice from Repeat(4u ± 4v): gold lines where either diagonal coordinate
        /// nears a cell edge, a deep blue centre, an ivory ring and red between. Bands near the top
        /// and bottom edges only (through v) form the border; then weave and noise shading are
        /// applied.
        /// </summary>
        private static Color Rug(int px, int py, int size)
        {
            // red/blue contrast-weft carpet, stylised
            float u = px / (float)size;
            float v = py / (float)size;
            // Distance from the horizontal centre line, so the border bands appear near v = 0 and
            // v = 1 but not at the sides.
            float cv = Mathf.Abs(v - 0.5f);
            var red = new Color(0.46f, 0.08f, 0.07f);
            var deep = new Color(0.10f, 0.12f, 0.26f);
            var gold = new Color(0.80f, 0.60f, 0.24f);
            var ivory = new Color(0.82f, 0.76f, 0.62f);

            // interleaved basket-weave weft: blue squares against red
            float weft = Mathf.Abs(Mathf.Repeat(u * 4f + v * 4f, 1f) - 0.5f)
                       + Mathf.Abs(Mathf.Repeat(u * 4f - v * 4f, 1f) - 0.5f);
            Color c;
            if (Mathf.Abs(Mathf.Repeat(u * 4f + v * 4f, 1f) - 0.5f) > 0.44f
                || Mathf.Abs(Mathf.Repeat(u * 4f - v * 4f, 1f) - 0.5f) > 0.44f)
                c = gold;
            else if (weft < 0.18f)
                c = deep;
            else if (weft < 0.24f)
                c = ivory;
            else c = red;

            // border: a deep field with a gold line
            if (cv > 0.44f) c = deep;
            else if (cv > 0.41f && cv < 0.43f) c = gold;

            // Weave scales brightness by 0.86 to 1.00, and noise by 0.90 to 1.02.
            c *= 0.86f + 0.14f * Weave(px, py);
            c *= 0.9f + 0.12f * Fbm(u, v, 6, 2, 171);
            return c;
        }

        /// <summary>
        /// Cellular pattern: finds the nearest and second-nearest of 25 jittered points on a 5 by 5
        /// grid and darkens pixels where the two distances are nearly equal, which traces the cell
        /// borders as creases.
        /// </summary>
        private static Color Hide(float u, float v)
        {
            // tanned hide: broad vein mottle over a mid brown, with worn shallow creases
            float d1 = 9f, d2 = 9f;
            const int n = 5;
            // Looping from -1 to n includes a ring of neighbour cells. They hash with wrapped
            // indices, so a point beyond an edge repeats the point of the opposite cell and the
            // creases tile across borders.
            for (int j = -1; j <= n; j++)
            {
                for (int i = -1; i <= n; i++)
                {
                    float cx = (j + Hash(Wrap(j, n), Wrap(i, n), 401)) / n;
                    float cy = (i + Hash(Wrap(j, n), Wrap(i, n), 402)) / n;
                    float dd = (cx - u) * (cx - u) + (cy - v) * (cy - v);
                    // d1 and d2 start at 9, above any possible squared distance here (at most
                    // about 2.9), so the first points always replace them.
                    if (dd < d1) { d2 = d1; d1 = dd; }
                    else if (dd < d2) d2 = dd;
                }
            }
            // Distances are squared until here, so the square roots give the true gap. Below 0.012
            // the pixel lies on a crease and is darkened to 55%.
            float crease = Mathf.Sqrt(d2) - Mathf.Sqrt(d1);
            Color c = Lerp(new Color(0.33f, 0.21f, 0.12f), new Color(0.52f, 0.37f, 0.22f),
                Fbm(u, v, 6, 4, 403));
            if (crease < 0.012f) c *= 0.55f;
            return c;
        }

        private static int Wrap(int i, int n)
        {
            // Modulo that never returns a negative result, since C# % keeps the sign of the
            // dividend. Example: Wrap(-1, 5) gives (-1 + 5) % 5 = 4.
            return ((i % n) + n) % n;
        }

        private static float Weave(int px, int py)
        {
            // The first term is 1 on diagonal stripes 2 pixels wide, and the second is a
            // checkerboard of 2 by 2 blocks; each adds 0.5, so results are 0, 0.5 or 1.
            return ((px + py) % 4 < 2 ? 1f : 0f) * 0.5f + ((px / 2 + py / 2) % 2) * 0.5f;
        }

        // scatters light pebbles over a surface so tiled gradients are broken up rather than banding
        private static Color Pebbles(Color c, float u, float v, int cells, int seed)
        {
            // Splits the texture into cells by cells squares and works only on the cell containing
            // the pixel.
            float cu = u * cells, cv = v * cells;
            int i = Mathf.FloorToInt(cu), j = Mathf.FloorToInt(cv);
            // About 28% of cells (hash above 0.72) hold a pebble. The occupancy hash uses wrapped
            // indices.
            if (Hash(Wrap(i, cells), Wrap(j, cells), seed) <= 0.72f) return c;   // occupied cell only
            // The pebble centre is jittered up to a quarter of a cell from the cell centre, and
            // its radius is 0.12 to 0.30 cells, so it always stays inside its cell.
            float px = i + 0.5f + (Hash(i, j, seed + 1) - 0.5f) * 0.5f;
            float py = j + 0.5f + (Hash(i, j, seed + 2) - 0.5f) * 0.5f;
            float d = 0.12f + 0.18f * Hash(i, j, seed + 3);
            // Pixels inside the pebble are moved 70% toward a pale grey.
            return ((cu - px) * (cu - px) + (cv - py) * (cv - py) < d * d)
                ? Lerp(c, new Color(0.62f, 0.60f, 0.55f), 0.7f) : c;
        }

        private static float Clumps(float u, float v, int seed)
        {
            // Remaps noise so values at or below 0.3 give 0 and values at or above about 0.856
            // give 1, for patchy leaf clumps.
            return Mathf.Clamp01((Fbm(u, v, 8, 4, seed) - 0.3f) * 1.8f);
        }

        private static float Streak(float u, float v, int across, int along, int seed)
        {
            // Two noise layers, the second at double frequency, weighted 0.65 and 0.35. Different
            // across and along frequencies stretch features; for example, 24 across and 3 along
            // gives streaks elongated along v. Periods equal the frequencies, so streaks tile.
            return Mathf.Clamp01(Noise(u * across, v * along, across, along, seed) * 0.65f
                + Noise(u * across * 2f, v * along * 2f, across * 2, along * 2, seed + 1) * 0.35f);
        }

        private static float Ridge(float u, float v, int frequency, int seed)
        {
            // Ridge gives 1 where the noise equals 0.5 and falls to 0 at 0 and 1, which turns
            // noise midpoints into thin ridges.
            float f = Fbm(u, v, frequency, 4, seed);
            return 1f - Mathf.Abs(f * 2f - 1f);
        }

        /// <summary>Seamlessly tileable value noise.</summary>
        public static float Fbm(float u, float v, int frequency, int octaves, int seed)
        {
            // Octave o runs at frequency << o with the same period, so every octave tiles over the
            // unit square. Amplitudes halve each octave, and dividing by their sum keeps the
            // result in [0,1]. Example: frequency 3 with 3 octaves uses 3, 6 and 12, weighted 0.5,
            // 0.25 and 0.125 out of 0.875. octaves must be at least 1; at zero, norm stays 0 and
            // the result is NaN.
            float sum = 0f, amp = 0.5f, norm = 0f;
            for (int o = 0; o < octaves; o++)
            {
                int f = frequency << o;
                // Each octave takes its own seed offset, so the layers are not copies of each
                // other.
                sum += Noise(u * f, v * f, f, f, seed + o * 17) * amp;
                norm += amp;
                amp *= 0.5f;
            }
            return sum / norm;
        }

        /// <summary>
        /// Value noise: random values at integer lattice points, blended bilinearly with the
        /// smoothstep fade 3t² - 2t³ so there are no visible creases at lattice lines.
        /// </summary>
        private static float Noise(float x, float y, int periodX, int periodY, int seed)
        {
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
            float xf = x - xi, yf = y - yi;
            xf = xf * xf * (3f - 2f * xf);
            yf = yf * yf * (3f - 2f * yf);

            // Corner indices wrap by the period, so input x and x + periodX give the same value;
            // this is what makes the textures seamless.
            int x0 = Wrap(xi, periodX), x1 = Wrap(xi + 1, periodX);
            int y0 = Wrap(yi, periodY), y1 = Wrap(yi + 1, periodY);
            float a = Hash(x0, y0, seed), b = Hash(x1, y0, seed);
            float c = Hash(x0, y1, seed), d = Hash(x1, y1, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, xf), Mathf.Lerp(c, d, xf), yf);
        }

        /// <summary>
        /// Integer hash from coordinates and seed, deterministic for equal inputs. unchecked lets
        /// the multiplications wrap on overflow. The low 24 bits are divided by 0xFFFFFF, giving a
        /// float in [0,1] that can equal exactly 1.0.
        /// </summary>
        public static float Hash(int x, int y, int seed)
        {
            unchecked
            {
                int n = x * 374761393 + y * 668265263 + seed * 1442695041;
                n = (n ^ ((int)((uint)n >> 13))) * 1274126177;
                return ((uint)(n ^ ((int)((uint)n >> 16))) & 0xFFFFFF) / (float)0xFFFFFF;
            }
        }
    }
}
