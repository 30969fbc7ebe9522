/*
 * Builds the flat-shaded low-poly look of a siege field. It picks a colour set from the ground
 * type and flavour, packs flat colours into one shared 64x64 palette texture addressed by UV, and
 * bakes tileable painted ground textures cached per key. It also emits low-poly geometry: single
 * flat triangles, lumpy icosphere blobs, tapered limbs and bent tree trunks. Colours pass through
 * Pal to a cell UV before PTri writes triangles. PaletteMaterial only creates the texture, so
 * FinishPalette must run after the last Pal call to fill its pixels. Trunk stores a spine in
 * _trunk that TrunkAt later samples.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation;

/// <summary>
/// Modern styling: flat-shaded low poly with a small shared palette, soft ground tiles and ragged geometry.
/// </summary>
public sealed partial class SiegeBattleGeometry : System.IDisposable
{
    /// <summary>
    /// Three passes, each overriding the last: the temperate defaults, then a ground-specific base,
    /// then the flavour. For example, Snow with Autumn keeps the snow colours, because the Autumn
    /// case only matches a Meadow field.
    /// </summary>
    private FieldColors ColorsFor(FieldBuildOptions o)
    {
        // Temperate palette by default; each ground type overrides its own base, then the flavour overrides
        // (Golden/Autumn re-tint a temperate field only)
        var c = new FieldColors
        {
            Ground = C(0.56f, 0.72f, 0.31f), GroundAlt = C(0.63f, 0.77f, 0.35f),
            Tuft = C(0.68f, 0.84f, 0.39f), TuftAlt = C(0.61f, 0.78f, 0.35f),
            Leaves = C(0.63f, 0.77f, 0.35f), LeavesDark = C(0.55f, 0.7f, 0.31f), LeavesLight = C(0.72f, 0.83f, 0.41f),
            Trunk = C(0.52f, 0.36f, 0.25f), Conifer = C(0.48f, 0.63f, 0.33f),
            Rock = C(0.6f, 0.61f, 0.73f), RockDark = C(0.53f, 0.54f, 0.66f), RockLight = C(0.68f, 0.69f, 0.8f),
            Road = C(0.7f, 0.52f, 0.33f), RoadAlt = C(0.66f, 0.49f, 0.31f), Water = C(0.4f, 0.82f, 0.84f),
        };
        // Meadow has no case here, so it keeps the temperate defaults; each listed ground replaces
        // only the fields it names.
        switch (o.Ground)
        {
            case FieldGround.Snow:
                c.Ground = C(0.93f, 0.95f, 0.99f); c.GroundAlt = C(0.86f, 0.89f, 0.97f);
                c.Tuft = C(0.82f, 0.73f, 0.5f); c.TuftAlt = C(0.74f, 0.66f, 0.46f);
                c.Conifer = C(0.36f, 0.52f, 0.4f);
                c.Leaves = C(0.52f, 0.64f, 0.4f); c.LeavesDark = C(0.44f, 0.57f, 0.36f);
                c.LeavesLight = C(0.6f, 0.7f, 0.46f);
                c.Road = C(0.64f, 0.54f, 0.44f); c.RoadAlt = C(0.58f, 0.49f, 0.4f);
                c.Water = C(0.42f, 0.74f, 0.86f);
                break;
            case FieldGround.Sand:
                c.Ground = C(0.93f, 0.81f, 0.56f); c.GroundAlt = C(0.89f, 0.75f, 0.49f);
                c.Tuft = C(0.78f, 0.72f, 0.42f); c.TuftAlt = C(0.7f, 0.64f, 0.36f);
                c.Rock = C(0.8f, 0.67f, 0.52f); c.RockDark = C(0.72f, 0.59f, 0.45f); c.RockLight = C(0.86f, 0.74f, 0.58f);
                c.Road = C(0.8f, 0.64f, 0.42f); c.RoadAlt = C(0.76f, 0.6f, 0.4f);
                c.Leaves = C(0.52f, 0.68f, 0.3f);
                break;
            case FieldGround.Swamp:
                c.Ground = C(0.46f, 0.59f, 0.31f); c.GroundAlt = C(0.53f, 0.63f, 0.33f);
                c.Tuft = C(0.56f, 0.67f, 0.34f); c.TuftAlt = C(0.48f, 0.6f, 0.3f);
                c.Water = C(0.4f, 0.64f, 0.56f);
                c.Leaves = C(0.5f, 0.62f, 0.3f); c.LeavesDark = C(0.42f, 0.55f, 0.27f);
                break;
            case FieldGround.Ash:
                c.Ground = C(0.39f, 0.36f, 0.39f); c.GroundAlt = C(0.45f, 0.41f, 0.43f);
                c.Tuft = C(0.58f, 0.5f, 0.38f); c.TuftAlt = C(0.5f, 0.43f, 0.34f);
                c.Rock = C(0.31f, 0.29f, 0.34f); c.RockDark = C(0.26f, 0.24f, 0.29f); c.RockLight = C(0.37f, 0.35f, 0.4f);
                c.Trunk = C(0.3f, 0.25f, 0.23f);
                c.Road = C(0.52f, 0.44f, 0.4f); c.RoadAlt = C(0.47f, 0.4f, 0.37f);
                break;
        }
        // This runs after the ground switch so the flavour wins. When a `when` guard fails, no
        // case matches and the ground palette stands unchanged.
        switch (o.Flavor)
        {
            case FieldFlavor.Golden when o.Ground == FieldGround.Meadow:
                c.Ground = C(0.79f, 0.74f, 0.4f); c.GroundAlt = C(0.85f, 0.79f, 0.46f);
                c.Tuft = C(0.91f, 0.8f, 0.44f); c.TuftAlt = C(0.83f, 0.72f, 0.38f);
                c.Leaves = C(0.63f, 0.71f, 0.34f); c.LeavesDark = C(0.55f, 0.64f, 0.3f); c.LeavesLight = C(0.71f, 0.77f, 0.39f);
                c.Conifer = C(0.5f, 0.6f, 0.31f);
                break;
            case FieldFlavor.Autumn when o.Ground == FieldGround.Meadow:
                c.Ground = C(0.76f, 0.72f, 0.38f); c.GroundAlt = C(0.82f, 0.75f, 0.41f);
                c.Tuft = C(0.9f, 0.64f, 0.3f); c.TuftAlt = C(0.84f, 0.55f, 0.27f);
                c.Leaves = C(0.96f, 0.56f, 0.28f); c.LeavesDark = C(0.9f, 0.4f, 0.26f); c.LeavesLight = C(0.98f, 0.76f, 0.35f);
                c.Trunk = C(0.93f, 0.91f, 0.88f);
                break;
            case FieldFlavor.Sakura:
                // Blossom canopies; a temperate field also gets fresher grass
                c.Leaves = C(0.87f, 0.73f, 0.93f); c.LeavesDark = C(0.8f, 0.66f, 0.9f); c.LeavesLight = C(0.93f, 0.8f, 0.95f);
                c.Trunk = C(0.47f, 0.32f, 0.24f);
                // The Sakura canopy and trunk apply on every ground, while the greener grass is
                // limited to Meadow.
                if (o.Ground == FieldGround.Meadow)
                {
                    c.Ground = C(0.55f, 0.75f, 0.36f); c.GroundAlt = C(0.63f, 0.8f, 0.41f);
                    c.Tuft = C(0.62f, 0.84f, 0.42f); c.TuftAlt = C(0.54f, 0.76f, 0.37f);
                }
                break;
        }
        return c;
    }

    /// <summary>Packs a flat colour into the palette texture (the first 64 unique colours get their own cell, any
    /// further colour shares the last cell) and returns its UV.</summary>
    private Vector2 Pal(Color color)
    {
        // Converting to Color32 quantises each channel to a byte, so colours that are equal at 8
        // bits share a cell; alpha is not part of the key.
        var key = (Color32)color;
        // A 24-bit key, for example (255, 128, 0) becomes 0xFF8000.
        int packed = key.r << 16 | key.g << 8 | key.b;
        if (!_paletteIndex.TryGetValue(packed, out int index))
        {
            // Below 64 entries the next free index is used. After that every new colour maps to
            // cell 63, which holds the 64th colour, and is not recorded, so each later lookup
            // repeats this path.
            index = Mathf.Min(_paletteColors.Count, 63);
            if (_paletteColors.Count < 64)
            {
                _paletteColors.Add(color);
                _paletteIndex[packed] = index;
            }
        }
        // Returns the centre of the cell, which lies 4 px inside an 8 px block, so bilinear
        // sampling stays on one colour. Index 10 is column 2, row 1, giving (2.5/8, 1.5/8) =
        // (0.3125, 0.1875).
        return new Vector2((index % 8 + 0.5f) / 8f, (index / 8 + 0.5f) / 8f);
    }

    /// <summary>Palette-UV triangle with a flat face normal (the flat-shaded low-poly look).</summary>
    private static void PTri(Batch b, Vector2 uv, Vector3 a, Vector3 bb, Vector3 c)
    {
        // The normal follows the winding of a, bb, c. Near-zero-area triangles are dropped before
        // Normalize, since their cross product has no usable direction.
        var n = Vector3.Cross(bb - a, c - a);
        if (n.sqrMagnitude < 1e-12f) return;
        n.Normalize();
        // The same normal on all three corners gives each face flat shading; palette triangles are
        // recorded in the SiegeMat.Gold part of the batch.
        b.Tri(SiegeMat.Gold, a, bb, c, n, n, n, uv, uv, uv);
    }

    /// <summary>Flat-shaded colour material (shared palette, a 64x64 texture of 8x8 cells, no mip chain): every
    /// face gets its own flat normal so neighbouring colours meet in hard planes like low-poly faceting.</summary>
    private Material PaletteMaterial
    {
        get
        {
            // Created lazily on first use; later calls return the same material.
            if (_paletteMaterial != null) return _paletteMaterial;
            // No mip chain, because smaller mip levels would average neighbouring cells into mixed
            // colours.
            _paletteTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                name = "Field palette", hideFlags = HideFlags.DontSave, filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            _fieldTextures.Add(_paletteTexture);
            _paletteMaterial = FlatMaterial("Field palette", _paletteTexture, Color.white, 0f);
            return _paletteMaterial;
        }
    }
    private void FinishPalette()
    {
        // If the palette material was never requested there is no texture to fill.
        if (_paletteTexture == null) return;
        const int size = 64;
        var cells = new Color[size * size];
        for (int i = 0; i < 64; i++)
        {
            var col = i < _paletteColors.Count ? _paletteColors[i] : Color.magenta; // unused slots show as an error probe
            // Cell i covers an 8x8 block at column i % 8 and row i / 8. For example, i = 10 starts
            // at (16, 8), matching the UV that Pal returns.
            int x0 = i % 8 * 8, y0 = i / 8 * 8;
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                    cells[(y0 + y) * size + x0 + x] = col;
        }
        _paletteTexture.SetPixels(cells);
        // Uploads without generating mips and leaves the pixel data readable.
        _paletteTexture.Apply(false, false);
    }
    /// <summary>
    /// Empty batches emit nothing. With a positive tile value the batch goes to EmitTiles;
    /// otherwise it is emitted once under Root. Either way, every material slot is mapped to the
    /// palette material.
    /// </summary>
    private void EmitPalette(string name, Batch b, bool shadows, float tile = 0f)
    {
        if (b.VertexCount == 0) return;
        var mat = PaletteMaterial;
        if (tile > 0f)
        {
            EmitTiles(name, b, tile, shadows, m => mat);
            return;
        }
        var slot = Emit(name, b, Root.transform, shadows, false);
        Retint(slot, b, m => mat);
    }

    /// <summary>Flat-shaded single-texture material on the field shader (or the shader of material slot 11):
    /// main texture, tint and gloss where exposed, no metallic, reflections off.</summary>
    private Material FlatMaterial(string name, Texture texture, Color tint, float smoothness)
    {
        // Falls back to the shader of material slot 11 when no field shader is set.
        var shader = _fieldShader;
        if (shader == null && _materials[11] != null) shader = _materials[11].shader;
        var mat = new Material(shader) { name = name, hideFlags = HideFlags.DontSave };
        // Both the built-in names (_MainTex, _Color, _Glossiness) and the URP names (_BaseMap,
        // _BaseColor, _Smoothness) are set, so the material works with either shader family.
        if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", texture);
        if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", texture);
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", tint);
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", tint);
        if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", smoothness);
        if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", smoothness);
        if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
        // Reflections stay off; specular highlights only on glossy surfaces (smoothness above 0.3)
        if (mat.HasProperty("_SpecularHighlights")) mat.SetFloat("_SpecularHighlights", smoothness > 0.3f ? 1f : 0f);
        if (mat.HasProperty("_GlossyReflections")) mat.SetFloat("_GlossyReflections", 0f);
        if (mat.HasProperty("_EnvironmentReflections")) mat.SetFloat("_EnvironmentReflections", 0f);
        // The keyword mirrors the _SpecularHighlights float at the same 0.3 threshold, for shaders
        // that branch on keywords.
        if (smoothness <= 0.3f) mat.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
        mat.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
        mat.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
        _fieldMaterials.Add(mat);
        return mat;
    }

    /// <summary>Baked, smoothly blended painted ground texture (64 px, repeating, integer noise periods so it
    /// tiles without seam); one material per key.</summary>
    private Material Paint(string key, Color a, Color b, int seed)
    {
        // Cached by key alone; a later call with the same key but different colours returns the
        // first material.
        if (_paints.TryGetValue(key, out var cached)) return cached;
        const int size = 64;
        // Mipmaps are enabled here, unlike the palette, since this texture repeats across large
        // ground areas.
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, true)
        {
            name = "Field paint " + key, hideFlags = HideFlags.DontSave, filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Repeat,
        };
        var px = new Color[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // u and v step by 1/64 in [0, 1), so the last column never repeats the first and
                // the wrap has no doubled edge.
                float u = x / (float)size, v = y / (float)size;
                // 3-cell patches blending into the alt shade
                float n = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((SiegeTextures.Fbm(u, v, 3, 3, seed) - 0.38f) / 0.24f));
                // Broad mottling: a faint 6-cell tonal shift so flats never read as one flat fill; 0.96..1.03
                float shift = 0.96f + 0.07f * SiegeTextures.Fbm(u, v, 6, 2, seed + 7);
                var col = Color.Lerp(a, b, n) * shift;
                col.a = 1f; // fully opaque
                px[y * size + x] = col;
            }
        tex.SetPixels(px);
        // Apply(true, ...) regenerates the mip levels from the new pixels.
        tex.Apply(true, false);
        _fieldTextures.Add(tex);
        var mat = FlatMaterial("Field paint " + key, tex, Color.white, 0f);
        _paints[key] = mat;
        return mat;
    }

    /// <summary>Projects a batch's parts onto their top-down UV plane (one texture tile per PaintMetres),
    /// optionally just one colour layer.</summary>
    private static void PaintUvs(Batch b, SiegeMat? only = null)
    {
        // Parts are indexed by SiegeMat value, which is why `only` is compared with the loop
        // index; null parts are skipped.
        for (int i = 0; i < b.Parts.Length; i++)
        {
            var p = b.Parts[i];
            if (p == null || (only != null && (int)only != i)) continue;
            for (int k = 0; k < p.Vertices.Count; k++)
                p.Uvs[k] = new Vector2(p.Vertices[k].x / PaintMetres, p.Vertices[k].z / PaintMetres);
        }
    }
    private Material GroundPaint(SiegeMat m)
    {
        var c = _colors; // the (flavoured) ground palette
        switch (m)
        {
            // Snow, Sand and Mud use fixed colours rather than the palette, so flavours do not
            // change them.
            case SiegeMat.Snow: return Paint("snow", C(0.93f, 0.95f, 0.99f), C(0.86f, 0.89f, 0.97f), 31);
            case SiegeMat.Sand: return Paint("sand", C(0.93f, 0.81f, 0.56f), C(0.88f, 0.74f, 0.49f), 32);
            // On Ash ground, mountains take the ash ground colours instead of the rock colours.
            case SiegeMat.Mountain: return _look.Ground == FieldGround.Ash
                ? Paint("ash", c.Ground, c.GroundAlt, 33)
                : Paint("cliff", c.Rock, c.RockLight, 34);
            case SiegeMat.Rock: return Paint("rock", c.Rock, c.RockDark, 35);
            case SiegeMat.Mud: return Paint("mud", C(0.5f, 0.4f, 0.31f), C(0.45f, 0.36f, 0.28f), 36);
            case SiegeMat.Dirt: return Paint("road", c.Road, c.RoadAlt, 37);
            // Multiplying a Color also scales alpha, but Paint forces alpha back to 1. Meadow
            // comes out about 7 to 8 percent darker than the base ground, and Hay 3 percent
            // lighter, blending into the tuft colour.
            case SiegeMat.Meadow: return Paint("ground-dark", c.Ground * 0.93f, c.GroundAlt * 0.92f, 38);
            case SiegeMat.Hay: return Paint("ground-light", c.GroundAlt * 1.03f, c.Tuft, 39);
            default: return Paint("ground", c.Ground, c.GroundAlt, 30);
        }
    }

    // ------------------------------------------------------------- flat low-poly organic detail

    /// <summary>Shared icosphere topologies for ragged balls: the base icosahedron and one subdivision of it.</summary>
    private static void EnsureIcospheres()
    {
        // _icoVerts1 is assigned last, so a non-null value means all four arrays are ready.
        if (_icoVerts1 != null) return;
        // The golden ratio: the 12 points (±1, ±t, 0) and their cyclic permutations form an
        // icosahedron, normalised here onto the unit sphere.
        float t = (1f + Mathf.Sqrt(5f)) / 2f;
        var v = new List<Vector3>
        {
            new Vector3(-1, t, 0), new Vector3(1, t, 0), new Vector3(-1, -t, 0), new Vector3(1, -t, 0),
            new Vector3(0, -1, t), new Vector3(0, 1, t), new Vector3(0, -1, -t), new Vector3(0, 1, -t),
            new Vector3(t, 0, -1), new Vector3(t, 0, 1), new Vector3(-t, 0, -1), new Vector3(-t, 0, 1),
        };
        for (int i = 0; i < v.Count; i++) v[i] = v[i].normalized;
        var tris = new List<int>
        {
            0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11, 1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8,
            3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9, 4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1,
        };
        _icoVerts0 = v.ToArray();
        _icoTris0 = tris.ToArray();
        // The edge key orders the pair so (a, c) and (c, a) match. The two triangles on an edge
        // therefore share one midpoint, giving 12 + 30 = 42 vertices and 80 triangles.
        var midCache = new Dictionary<long, int>();
        int Mid(int a, int c)
        {
            long key = a < c ? ((long)a << 32) | (uint)c : ((long)c << 32) | (uint)a;
            if (midCache.TryGetValue(key, out int found)) return found;
            v.Add(((v[a] + v[c]) * 0.5f).normalized);
            return midCache[key] = v.Count - 1;
        }
        var tris1 = new List<int>();
        for (int i = 0; i < tris.Count; i += 3)
        {
            int a = tris[i], c = tris[i + 1], e = tris[i + 2];
            int ab = Mid(a, c), bc = Mid(c, e), ca = Mid(e, a);
            // Each triangle splits into three corner triangles plus the central one.
            tris1.AddRange(new[] { a, ab, ca, c, bc, ab, e, ca, bc, ab, bc, ca });
        }
        _icoVerts1 = v.ToArray();
        _icoTris1 = tris1.ToArray();
    }
    private static void Blob(Batch b, Vector2 uv, Vector3 center, Vector3 radius, int seed, bool fine, float lumpy = 0.12f)
    {
        EnsureIcospheres();
        var verts = fine ? _icoVerts1 : _icoVerts0;
        var tris = fine ? _icoTris1 : _icoTris0;
        var p = new Vector3[verts.Length];
        for (int i = 0; i < verts.Length; i++)
        {
            // Each vertex is pushed out or in along its direction by up to ±lumpy. For example, a
            // hash of 0.75 with lumpy 0.12 gives s = 1.06. Shared vertices move together, so the
            // surface stays closed.
            float s = 1f + (SiegeTextures.Hash(i, seed, 811) - 0.5f) * 2f * lumpy;
            p[i] = center + Vector3.Scale(verts[i], radius) * s;
        }
        for (int i = 0; i < tris.Length; i += 3)
            PTri(b, uv, p[tris[i]], p[tris[i + 1]], p[tris[i + 2]]);
    }

    /// <summary>Tapered flat-shaded cylinder between two points (6 sides by default), capped at the far end:
    /// trunks and branches.</summary>
    private static void Limb(Batch b, Vector2 uv, Vector3 from, Vector3 to, float r0, float r1, int sides = 6)
    {
        var axis = to - from;
        if (axis.sqrMagnitude < 1e-6f) return;
        var n = axis.normalized;
        // The reference axis switches to forward when the limb is nearly vertical; otherwise
        // crossing with up would give a near-zero vector.
        var u = Vector3.Cross(n, Mathf.Abs(n.y) > 0.95f ? Vector3.forward : Vector3.up).normalized;
        var w = Vector3.Cross(u, n);
        for (int i = 0; i < sides; i++)
        {
            float a0 = i * Mathf.PI * 2f / sides, a1 = (i + 1) * Mathf.PI * 2f / sides;
            var d0 = u * Mathf.Cos(a0) + w * Mathf.Sin(a0);
            var d1 = u * Mathf.Cos(a1) + w * Mathf.Sin(a1);
            var p0 = from + d0 * r0; var p1 = from + d1 * r0;
            var q0 = to + d0 * r1; var q1 = to + d1 * r1;
            // Two triangles per side quad, joining matching ring points at both ends.
            PTri(b, uv, p0, q0, q1);
            PTri(b, uv, p0, q1, p1);
            // Only the far end is capped, and only when its radius exceeds 0.01; the near end
            // stays open.
            if (r1 > 0.01f) PTri(b, uv, to, q1, q0);
        }
    }

    private static float H3(int a, int b, int salt)
    {
        return SiegeTextures.Hash(a, b, 7000 + salt);
    }

    /// <summary>Bent trunk from the foot up to the fork (three limbs, two on simple trees), recorded as the trunk
    /// spine; full trees also get three root flares. Returns the fork.</summary>
    private Vector3 Trunk(Batch b, Vector2 uv, Vector3 p, float height, float radius, int seed, float bend = 0.07f)
    {
        // Side counts: 4 for simple trees, 6 for full ones.
        int s = _treeSimple ? 4 : 6;
        // Spine heights are 38%, 70% and 95% of height, with sideways jitter of up to ±bend ×
        // height (±1.2 times that at the top). For example, height 10 with bend 0.07 puts the
        // waist at y 3.8, up to 0.7 off-centre.
        var waist = p + new Vector3((H3(seed, 1, 1) - 0.5f) * height * bend * 2f, height * 0.38f, (H3(seed, 2, 1) - 0.5f) * height * bend * 2f);
        var top = waist + new Vector3((H3(seed, 3, 1) - 0.5f) * height * bend * 2.4f, height * 0.32f, (H3(seed, 4, 1) - 0.5f) * height * bend * 2.4f);
        var fork = top + new Vector3((H3(seed, 5, 1) - 0.5f) * height * bend * 2f, height * 0.25f, (H3(seed, 6, 1) - 0.5f) * height * bend * 2f);
        // Stored for TrunkAt; simple trees skip the waist, so their spine has three points.
        _trunk = _treeSimple ? new[] { p, top, fork } : new[] { p, waist, top, fork };
        if (_treeSimple)
        {
            // The base starts 0.4 below p so the trunk sinks into the ground; the radius tapers
            // from 1 to 0.64 to 0.45.
            Limb(b, uv, p + Vector3.down * 0.4f, top, radius, radius * 0.64f, s);
            Limb(b, uv, top, fork, radius * 0.64f, radius * 0.45f, s);
            return fork;
        }
        Limb(b, uv, p + Vector3.down * 0.4f, waist, radius, radius * 0.82f, s);
        Limb(b, uv, waist, top, radius * 0.82f, radius * 0.64f, s);
        Limb(b, uv, top, fork, radius * 0.64f, radius * 0.45f, s);
        // Three root flares splaying from the trunk base down into the ground
        for (int i = 0; i < 3; i++)
        {
            // Flares are spaced 120 degrees apart, each shifted by a hashed fraction of one step.
            float a = (i + H3(seed, i, 2)) * Mathf.PI * 2f / 3f;
            var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            // Each flare runs from 12% of the height down to 2.4 radii out and 0.2 below the foot.
            Limb(b, uv, p + Vector3.up * height * 0.12f, p + d * radius * 2.4f + Vector3.down * 0.2f, radius * 0.5f, radius * 0.15f, 4);
        }
        return fork;
    }

    /// <summary>Point on the trunk spine at a height fraction between its foot (0) and its fork (1).</summary>
    private Vector3 TrunkAt(float t)
    {
        // A spine with fewer than two points yields the origin; TrunkAt reads whatever the latest
        // Trunk call stored.
        if (_trunk.Length < 2) return Vector3.zero;
        // Maps t to a height and finds the segment containing it; the last segment takes any
        // remainder. Each spine point sits higher than the one before, so the search is ordered.
        // Example: spine heights 0, 7 and 9.5 with t = 0.5 give y = 4.75, which lands 0.68 of the
        // way along the first segment.
        float y = Mathf.Lerp(_trunk[0].y, _trunk[_trunk.Length - 1].y, Mathf.Clamp01(t));
        for (int i = 0; i + 1 < _trunk.Length; i++)
        {
            if (y <= _trunk[i + 1].y || i + 2 == _trunk.Length)
                return Vector3.Lerp(_trunk[i], _trunk[i + 1], Mathf.InverseLerp(_trunk[i].y, _trunk[i + 1].y, y));
        }
        return _trunk[_trunk.Length - 1];
    }
}
