/*
 * Builds the siege field's look and its fortress walls. Flat-shaded geometry is written into
 * Batches: field objects take a single palette colour through their UVs, while ground parts get
 * noise-painted materials tiled by world position. Palette colours build up while the batches are
 * filled. The palette texture is created on first use of PaletteMaterial, and FinishPalette writes
 * and uploads it once the last colour is in. Trunk stores the trunk path it just built so that
 * TrunkAt, called right after it, can hang branches on it. Every texture made here goes into
 * _fieldTextures so DisposeFieldStyle can destroy them and reset the palette state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    /// <summary>
    /// The fortress, clutter and civilians, painted on the engine's cartoon shader.
    /// </summary>
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        /// <summary>
        /// One flat shaded triangle in the palette part, its normal taken from its own winding.
        /// A degenerate triangle is dropped.
        /// </summary>
        private static void PTri(Batch b, Vector2 uv, Vector3 a, Vector3 bb, Vector3 c)
        {
            // The cross product of the two edges gives the face normal, following a, bb, c winding
            // order, and its length is twice the triangle's area.
            Vector3 tn = Vector3.Cross(bb - a, c - a);
            // A squared length under 1e-12 means an edge length product under about 1e-6, so the
            // triangle is zero-area and is skipped instead of normalising a zero vector.
            if (tn.sqrMagnitude < 1e-12f)
            {
                return;
            }

            tn.Normalize();
            // All three corners share one normal, so the face is lit flat, and one UV, so the
            // whole face samples a single palette colour.
            b.Tri(SiegeMat.Palette, a, bb, c, tn, tn, tn, uv, uv, uv);
        }

        /// <summary>The shared palette material for the field, built once and kept.</summary>
        private Material PaletteMaterial
        {
            get
            {
                // Built lazily on first use and then reused, so every palette mesh shares one
                // material and one texture.
                if (_paletteMaterial != null)
                {
                    return _paletteMaterial;
                }

                // The texture holds an 8 by 8 pixel block for each of the _paletteSide by
                // _paletteSide colour slots. Its pixels stay unwritten until FinishPalette runs.
                _paletteTexture = new Texture2D(_paletteSide * 8, _paletteSide * 8, TextureFormat.RGBA32, false)
                {
                    name = "Field palette",
                    hideFlags = HideFlags.DontSave,
                };
                _paletteTexture.filterMode = FilterMode.Bilinear;
                _paletteTexture.wrapMode = TextureWrapMode.Clamp;
                // Recording the texture in _fieldTextures means DisposeFieldStyle destroys it
                // along with the paints.
                _fieldTextures.Add(_paletteTexture);
                _paletteMaterial = FlatMaterial("Field palette", _paletteTexture, Color.white, 0f);
                return _paletteMaterial;
            }
        }

        /// <summary>
        /// Writes the accumulated colours into the palette and uploads it, once, after the last colour is in
        /// </summary>
        private void FinishPalette()
        {
            // If nothing ever asked for PaletteMaterial there is no texture to fill, so there is
            // nothing to do.
            if (_paletteTexture == null)
            {
                return;
            }

            int side = _paletteSide * 8;
            Color[] pixels = new Color[side * side];
            // Slots fill in row-major order. Any slot past the last collected colour is painted
            // magenta, so a UV pointing at an unused slot is easy to spot.
            for (int index = 0; index < _paletteSide * _paletteSide; index++)
            {
                Color colour = index < _paletteColors.Count ? _paletteColors[index] : Color.magenta;
                // For example, with _paletteSide 8 the texture is 64 pixels wide, and index 10
                // lands at x0 = (10 % 8) * 8 = 16 and y0 = (10 / 8) * 8 = 8.
                int x0 = (index % _paletteSide) * 8;
                int y0 = (index / _paletteSide) * 8;
                // Each colour fills a whole 8 by 8 block, so bilinear filtering near the middle of
                // a block reads that colour alone.
                for (int p = 0; p < 8; p++)
                {
                    for (int q = 0; q < 8; q++)
                    {
                        pixels[((y0 + p) * side) + x0 + q] = colour;
                    }
                }
            }

            _paletteTexture.SetPixels(pixels);
            // The upload builds no mipmaps, which matches the texture being created without them,
            // and leaves the pixels readable.
            _paletteTexture.Apply(false, false);
        }

        /// <summary>
        /// Emits a mesh whose every part is drawn with the shared palette material; the colour
        /// comes from each vertex's palette UV.
        ///
        /// tile > 0 emits the mesh through EmitTiles instead.
        /// </summary>
        private void EmitPalette(string name, Batch b, bool shadows, float tile = 0f)
        {
            // A batch with no vertices and no props emits nothing at all.
            if (b.VertexCount == 0 && b.Props.Count == 0)
            {
                return;
            }

            // The material is read once into a local so that the selector lambdas below hand the
            // same instance to every part.
            Material material = PaletteMaterial;
            if (tile > 0f)
            {
                EmitTiles(name, b, tile, shadows, m => material);
                return;
            }

            // Every part, whatever its SiegeMat, is retinted to the one palette material; the
            // per-vertex UVs carry the colour.
            Retint(Emit(name, b, Root.transform, shadows), b, m => material);
        }

        /// <summary>
        /// A material on the field shader carrying the given texture and tint. No specular
        /// highlight unless smoothness is above 0.3, and never any reflections.
        /// </summary>
        private Material FlatMaterial(string name, Texture texture, Color tint, float smoothness)
        {
            // The property checks below let the same code serve shaders that use either the older
            // or the newer property names; only the names the shader actually has are set.
            Shader shader = _fieldShader;
            // When no field shader is set, the stone material's shader is borrowed.
            if (shader == null && _materials[(int)SiegeMat.Stone] != null)
            {
                // If neither a field shader nor a stone material is set, shader stays null here.
                shader = _materials[(int)SiegeMat.Stone].shader;
            }

            Material material = new Material(shader) { name = name, hideFlags = HideFlags.DontSave };
            if (material.HasProperty("_MainTex"))
            {
                material.SetTexture("_MainTex", texture);
            }

            if (material.HasProperty("_BaseMap"))
            {
                material.SetTexture("_BaseMap", texture);
            }

            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", tint);
            }

            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", tint);
            }

            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", smoothness);
            }

            if (material.HasProperty("_Smoothness"))
            {
                material.SetFloat("_Smoothness", smoothness);
            }

            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", 0f);
            }

            if (material.HasProperty("_SpecularHighlights"))
            {
                // Specular highlights switch on only above 0.3 smoothness. At 0.3 or below the
                // property is 0 and the keyword below is enabled as well.
                material.SetFloat("_SpecularHighlights", smoothness > 0.3f ? 1f : 0f);
            }

            if (material.HasProperty("_GlossyReflections"))
            {
                material.SetFloat("_GlossyReflections", 0f);
            }

            if (material.HasProperty("_EnvironmentReflections"))
            {
                material.SetFloat("_EnvironmentReflections", 0f);
            }

            if (smoothness <= 0.3f)
            {
                // The shader only gates some of this behind keywords rather than a branch.
                material.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
            }

            // Glossy and environment reflections are disabled through both the float properties
            // above and these keywords.
            material.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
            material.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");

            // Every material made here is recorded in _fieldMaterials.
            _fieldMaterials.Add(material);
            return material;
        }

        /// <summary>
        /// A painted ground: a 64px noise map blended between two colours, shaded by a finer
        /// noise. Kept per key; the dispose pass destroys the lot.
        /// </summary>
        private Material Paint(string key, Color a, Color b, int seed)
        {
            // The cache is keyed only by key. A later call with the same key but other colours or
            // seed gets the first material back.
            if (_paints.TryGetValue(key, out Material cached))
            {
                return cached;
            }

            const int size = 64;
            Texture2D paint = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                name = "Field paint " + key,
                hideFlags = HideFlags.DontSave,
            };
            paint.filterMode = FilterMode.Bilinear;
            paint.wrapMode = TextureWrapMode.Repeat;

            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = x / (float)size;
                    float v = y / (float)size;
                    // Coarse noise is remapped so that values up to 0.38 give pure colour a and
                    // values from 0.62 give pure colour b; smoothstep softens the band between.
                    // For example, an Fbm of 0.5 gives (0.5 - 0.38) / 0.24 = 0.5, which smoothstep
                    // keeps at 0.5, an even blend.
                    float patch = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((SiegeTextures.Fbm(u, v, 3, 3, seed) - 0.38f) / 0.24f));
                    // A finer noise with its own seed darkens or lightens the blend a little; the
                    // factor starts at 0.96 and rises with StoneGap times the noise.
                    float stone = 0.96f + (StoneGap * SiegeTextures.Fbm(u, v, 6, 2, seed + 7));
                    Color col = Color.Lerp(a, b, patch) * stone;
                    // Alpha is forced back to 1 because multiplying by stone also scaled it.
                    col.a = 1f;
                    pixels[(y * size) + x] = col;
                }
            }

            paint.SetPixels(pixels);
            // Unlike the palette, this texture is mipmapped. Its Repeat wrap lets world-space UVs
            // run past 1 and tile.
            paint.Apply(true, false);
            _fieldTextures.Add(paint);
            Material material = FlatMaterial("Field paint " + key, paint, Color.white, 0f);
            _paints[key] = material;
            return material;
        }

        /// <summary>
        /// Scene coordinates are metres, so a triangle's texture follows the GROUND rather than
        /// its own bounding box: every vertex takes its UV from its world x and z.
        /// </summary>
        private static void PaintUvs(Batch b, SiegeMat? only = null)
        {
            // Parts are indexed by the integer value of SiegeMat, which is how only picks a single
            // part.
            for (int m = 0; m < b.Parts.Length; m++)
            {
                Part part = b.Parts[m];
                // A null only rewrites every part; otherwise just the part whose index matches it
                // is touched.
                if (part == null || (only.HasValue && (int)only.Value != m))
                {
                    continue;
                }

                for (int v = 0; v < part.Vertices.Count; v++)
                {
                    // Dividing by PaintMetres means the texture repeats once every PaintMetres
                    // metres of world x and z, so neighbouring triangles line up seamlessly.
                    part.Uvs[v] = new Vector2(part.Vertices[v].x / PaintMetres, part.Vertices[v].z / PaintMetres);
                }
            }
        }

        /// <summary>
        /// Emits a ground mesh whose painted-ground parts take their painted materials, with UVs
        /// laid out from their world position
        /// </summary>
        private void EmitPaintedGround(string name, Batch b, bool shadows)
        {
            // UVs are rewritten only for the painted-ground parts; other parts keep the UVs the
            // batch already holds.
            foreach (SiegeMat material in PaintedGround)
            {
                PaintUvs(b, material);
            }

            // The selector returns a paint for materials listed in PaintedGround and null for
            // every other part.
            Retint(Emit(name, b, Root.transform, shadows), b, m =>
                Array.IndexOf(PaintedGround, m) >= 0 ? GroundPaint(m) : null);
        }

        /// <summary>
        /// The painted material for each kind of ground this rig paints
        /// </summary>
        private Material GroundPaint(SiegeMat m)
        {
            // Each ground kind uses a fixed key and its own seed, so every paint has a distinct
            // noise pattern and is built once per key.
            FieldColors g = _colors;
            switch (m)
            {
                case SiegeMat.Snow:
                    return Paint("snow", C(TabsBridgeRise, 0.95f, 0.99f), C(0.86f, 0.89f, 0.97f), 31);
                case SiegeMat.Sand:
                    return Paint("sand", C(TabsBridgeRise, 0.81f, 0.56f), C(0.88f, 0.74f, 0.49f), 32);
                case SiegeMat.Mountain:
                    // Mountains are painted as ash or as cliff depending on the ground, and each
                    // has its own cache key.
                    return _look.Ground == FieldGround.Ash
                        ? Paint("ash", g.Ground, g.GroundAlt, 33)
                        : Paint("cliff", g.Rock, g.RockLight, 34);
                case SiegeMat.Rock:
                    return Paint("rock", g.Rock, g.RockDark, 35);
                case SiegeMat.Mud:
                    return Paint("mud", C(0.50f, 0.40f, 0.31f), C(0.45f, 0.36f, 0.28f), 36);
                case SiegeMat.Dirt:
                    return Paint("road", g.Road, g.RoadAlt, 37);
                case SiegeMat.Meadow:
                    return Paint("ground-dark", g.Ground * TabsBridgeRise, g.GroundAlt * 0.92f, 38);
                case SiegeMat.Hay:
                    return Paint("ground-light", g.GroundAlt * 1.03f, g.Tuft, 39);
                // Any material without a case shares the plain "ground" paint.
                default:
                    return Paint("ground", g.Ground, g.GroundAlt, 30);
            }
        }

        /// <summary>
        /// The shared unit spheres behind every blob on the field, built once: an icosahedron
        /// (20 triangles) for coarse volumes and its once subdivided form (80 triangles) where
        /// the shading should follow the surface more smoothly.
        /// </summary>
        private static void EnsureIcospheres()
        {
            // _icoVerts1 is assigned last, so once it is non-null both mesh levels are ready.
            if (_icoVerts1 != null)
            {
                return;
            }

            // The golden ratio places the 12 corners of an icosahedron on three perpendicular
            // rectangles; normalising them puts them on the unit sphere.
            float phi = (1f + Mathf.Sqrt(5f)) * 0.5f;
            List<Vector3> verts = new List<Vector3>
            {
                new Vector3(-1,  phi, 0), new Vector3(1,  phi, 0), new Vector3(-1, -phi, 0), new Vector3(1, -phi, 0),
                new Vector3(0, -1,  phi), new Vector3(0, 1,  phi), new Vector3(0, -1, -phi), new Vector3(0, 1, -phi),
                new Vector3(phi, 0, -1), new Vector3(phi, 0, 1), new Vector3(-phi, 0, -1), new Vector3(-phi, 0, 1),
            };
            for (int i = 0; i < verts.Count; i++)
            {
                verts[i] = verts[i].normalized;
            }

            // Twenty faces, three indices each, wound consistently so that PTri's cross-product
            // normals all face the same way.
            List<int> faces = new List<int>
            {
                0, 11, 5,   0, 5, 1,    0, 1, 7,    0, 7, 10,   0, 10, 11,
                1, 5, 9,   5, 11, 4,  11, 10, 2,  10, 7, 6,   7, 1, 8,
                3, 9, 4,   3, 4, 2,   3, 2, 6,   3, 6, 8,   3, 8, 9,
                4, 9, 5,   2, 4, 11,  6, 2, 10,  8, 6, 7,   9, 8, 1,
            };
            _icoVerts0 = verts.ToArray();
            _icoTris0 = faces.ToArray();

            // Maps an edge to its midpoint vertex so that the two faces sharing an edge reuse one
            // vertex and leave no crack.
            Dictionary<long, int> mid = new Dictionary<long, int>();
            int Mid(int a, int c)
            {
                // The smaller index goes in the high 32 bits, so (a, c) and (c, a) give the same
                // key.
                long key = a < c ? (((long)a) << 32) | (uint)c : (((long)c) << 32) | (uint)a;
                if (mid.TryGetValue(key, out int found))
                {
                    return found;
                }

                // The midpoint is pushed back out to the unit sphere. New vertices are appended to
                // verts, so the first 12 entries of the fine level are the coarse vertices.
                verts.Add(((verts[a] + verts[c]) * 0.5f).normalized);
                return mid[key] = verts.Count - 1;
            }

            List<int> subdivided = new List<int>();
            for (int f = 0; f < faces.Count; f += 3)
            {
                int a = faces[f], c = faces[f + 1], e = faces[f + 2];
                int ab = Mid(a, c), cb = Mid(c, e), ea = Mid(e, a);
                // Each face is split into its three corner triangles plus the middle one, all kept
                // in the parent's winding. This gives 80 triangles over 12 + 30 = 42 vertices.
                subdivided.AddRange(new[] { a, ab, ea, c, cb, ab, e, ea, cb, ab, cb, ea });
            }

            _icoVerts1 = verts.ToArray();
            _icoTris1 = subdivided.ToArray();
        }

        /// <summary>
        /// A jagged unit blob: the icosphere with every vertex pushed out or in by a stable amount.
        /// The lumpiness is what turns a round field object into a rock rather than a labelled sphere,
        /// and the fine shading hides what the vertex work costs.
        /// </summary>
        private static void Blob(Batch b, Vector2 uv, Vector3 center, Vector3 radius, int seed, bool fine, float lumpy = 0.12f)
        {
            EnsureIcospheres();
            // fine picks the 80-triangle sphere and otherwise the 20-triangle one; radius scales
            // each axis, so the blob can be an ellipsoid.
            Vector3[] verts = fine ? _icoVerts1 : _icoVerts0;
            int[] faces = fine ? _icoTris1 : _icoTris0;
            Vector3[] world = new Vector3[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                // The lump depends only on vertex index and seed, so a given seed always gives the
                // same shape. If Hash returns values in 0..1, the default lumpy of 0.12 scales
                // each vertex between 0.88 and 1.12 of its radius.
                float lump = 1f + (((SiegeTextures.Hash(i, seed, 811)) - 0.5f) * 2f * lumpy);
                world[i] = center + Vector3.Scale(verts[i], radius) * lump;
            }

            for (int f = 0; f < faces.Length; f += 3)
            {
                // Each face goes through PTri, so the lumps show as flat facets, and a face
                // squeezed to zero area is dropped.
                PTri(b, uv, world[faces[f]], world[faces[f + 1]], world[faces[f + 2]]);
            }
        }

        /// <summary>A tapered tube along the axis between two points. Shared by the trunks and
        /// the branches, which is why none of them write their own loop any more</summary>
        private static void Limb(Batch b, Vector2 uv, Vector3 from, Vector3 to, float r0, float r1, int sides = 6)
        {
            Vector3 span = to - from;
            // Points closer than 0.001 (squared 1e-6) give no usable axis, so nothing is drawn.
            if (span.sqrMagnitude < 1e-6f)
            {
                return;
            }

            Vector3 axis = span.normalized;
            // The helper up vector switches to forward when the axis is nearly vertical, keeping
            // the cross product away from zero. sideA and sideB then form a ring frame
            // perpendicular to the axis.
            Vector3 sideA = Vector3.Cross(axis, Mathf.Abs(axis.y) > 0.95f ? Vector3.forward : Vector3.up).normalized;
            Vector3 sideB = Vector3.Cross(sideA, axis);
            for (int i = 0; i < sides; i++)
            {
                float a0 = i * Mathf.PI * 2f / sides;
                float a1 = (i + 1) * Mathf.PI * 2f / sides;
                Vector3 p0 = (sideA * Mathf.Cos(a0)) + (sideB * Mathf.Sin(a0));
                Vector3 p1 = (sideA * Mathf.Cos(a1)) + (sideB * Mathf.Sin(a1));
                // The same ring direction is scaled by r0 at the start and by r1 at the end, which
                // makes the tube taper.
                Vector3 f0 = from + (p0 * r0), f1 = from + (p1 * r0), t0 = to + (p0 * r1), t1 = to + (p1 * r1);
                PTri(b, uv, f0, t0, t1);
                PTri(b, uv, f0, t1, f1);
                // Only the far end is capped, and only when its radius exceeds 0.01; the start end
                // stays open.
                if (r1 > 0.01f)
                {
                    PTri(b, uv, to, t1, t0);
                }
            }
        }

        private static float H3(int a, int c, int salt)
        {
            // A thin wrapper over Hash. The salt keeps separate uses on the same indices from
            // drawing the same number.
            return SiegeTextures.Hash(a, c, 7000 + salt);
        }

        /// <summary>
        /// A trunk that leans and twists up into its canopy, with roots flaring out at its foot.
        /// Everything here is deterministic per tree.
        ///
        /// Returns the top of the trunk, where the canopy sits.
        /// </summary>
        private Vector3 Trunk(Batch b, Vector2 uv, Vector3 p, float height, float radius, int seed, float bend = 0.07f)
        {
            // _treeSimple must be set before this call; TabsTree sets it from detail.
            int sides = _treeSimple ? 4 : 6;
            // Three waymarks climb the trunk, each one drifting a little off the last.
            Vector3 m1 = p + new Vector3((H3(seed, 1, 1) - 0.5f) * (height * bend * 2f), height * 0.38f,
                (H3(seed, 2, 1) - 0.5f) * (height * bend * 2f));
            Vector3 m2 = m1 + new Vector3((H3(seed, 3, 1) - 0.5f) * (height * bend * 2.4f), height * 0.32f,
                (H3(seed, 4, 1) - 0.5f) * (height * bend * 2.4f));
            Vector3 top = m2 + new Vector3((H3(seed, 5, 1) - 0.5f) * (height * bend * 2f), height * 0.25f,
                (H3(seed, 6, 1) - 0.5f) * (height * bend * 2f));
            // TrunkAt reads this saved path, so branches must be added right after this call and
            // before the next Trunk.
            _trunk = _treeSimple ? new[] { p, m2, top } : new[] { p, m1, m2, top };

            // The simple tree drops the root flare and the middle segment, and uses 4 sides.
            if (_treeSimple)
            {
                // The base starts 0.4 m under p so the trunk sinks into uneven ground.
                Limb(b, uv, p + Vector3.down * 0.4f, m2, radius, radius * 0.64f, sides);
                Limb(b, uv, m2, top, radius * 0.64f, radius * 0.45f, sides);
                return top;
            }

            Limb(b, uv, p + Vector3.down * 0.4f, m1, radius, radius * 0.82f, sides);
            Limb(b, uv, m1, m2, radius * 0.82f, radius * 0.64f, sides);
            Limb(b, uv, m2, top, radius * 0.64f, radius * 0.45f, sides);
            // Three root flares at the foot, so the trunk does not stand on the ground like a pole.
            for (int i = 0; i < 3; i++)
            {
                // Three flares roughly a third of a turn apart, each shifted by its own hash,
                // reach out to 2.4 radii and 0.2 m below the foot.
                float a = (i + H3(seed, i, 2)) * Mathf.PI * 2f / 3f;
                Vector3 tip = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                Limb(b, uv, p + (Vector3.up * (height * 0.12f)), p + (tip * (radius * 2.4f)) + (Vector3.down * 0.2f),
                    radius * 0.5f, radius * 0.15f, 4);
            }

            return top;
        }

        private Vector3 TrunkAt(float t)
        {
            // Before any Trunk has run, or with a path shorter than two points, this returns the
            // origin.
            if (_trunk.Length < 2)
            {
                return Vector3.zero;
            }

            // t reads a height along the trunk, never a trunk segment by vertex index.
            float height = Mathf.Lerp(_trunk[0].y, _trunk[_trunk.Length - 1].y, Mathf.Clamp01(t));
            for (int i = 0; i + 1 < _trunk.Length; i++)
            {
                // The last segment also catches any leftover height. For example, with path
                // heights 0, 3.8, 7.0 and 9.5, t = 0.5 asks for 4.75, which lands between 3.8 and
                // 7.0 at a fraction of about 0.3.
                if (height <= _trunk[i + 1].y || i + 2 == _trunk.Length)
                {
                    return Vector3.Lerp(_trunk[i], _trunk[i + 1],
                        Mathf.InverseLerp(_trunk[i].y, _trunk[i + 1].y, height));
                }
            }

            return _trunk[_trunk.Length - 1];
        }

        /// <summary>
        /// detail: 2 the anchor tree, 1 ordinary trees, 0 the dense forest behind the ground
        /// </summary>
        private void TabsTree(Batch b, Vector3 p, float height, int seed, int detail)
        {
            // Only the anchor tree (detail 2) gets fine blobs, and only the dense forest (detail
            // 0) gets the simple trunk.
            bool full = detail == 2;
            _treeSimple = detail == 0;

            FieldColors f = _colors;
            bool snow = _look.Ground == FieldGround.Snow;
            bool desert = _look.Ground == FieldGround.Sand;
            // The checks below run in order and the first kind that matches returns: dead, palm,
            // snow fir, autumn, cherry, pine, and broadleaf last. A swamp tree is dead or not by
            // its own hash.
            bool dead = _look.Ground == FieldGround.Ash || _look.Flavor == FieldFlavor.Volcanic ||
                        (_look.Ground == FieldGround.Swamp && H3(seed, 0, 9) < 0.5f);
            Vector2 wood = Pal(f.Trunk);
            Vector2[] foliage = new[] { Pal(f.Leaves), Pal(f.LeavesDark), Pal(f.LeavesLight) };

            // Dead wood: a short trunk with bare branches.
            if (dead)
            {
                Trunk(b, wood, p, (height * ScaffoldHeight), (0.22f + (height * 0.015f)), seed, 0.1f);
                for (int i = 0; i < 4; i++)
                {
                    float a = (i + H3(seed, i, 3)) * Mathf.PI * 0.5f;
                    // Branches leave the trunk at 0.45, 0.6, 0.75 and 0.9 of its height, a quarter
                    // turn apart plus jitter.
                    Vector3 root = TrunkAt(0.45f + (0.15f * i));
                    Limb(b, wood, root, root + new Vector3(Mathf.Cos(a) * (height * 0.25f), height * (0.12f + (0.1f * H3(seed, i, 4))), Mathf.Sin(a) * (height * 0.25f)),
                        0.12f, 0.03f, 4);
                }

                return;
            }

            // A palm on the dunes: a bent, segmented trunk with a spiky crown.
            if (desert)
            {
                Vector3 lean = new Vector3(H3(seed, 1, 5) - 0.5f, 0f, H3(seed, 2, 5) - 0.5f).normalized * (height * 0.2f);
                Vector3 previous = p + Vector3.down * 0.3f;
                for (int i = 1; i <= 4; i++)
                {
                    float t = i / 4f;
                    // The lean grows with t squared, so the palm stays nearly straight at the foot
                    // and curves near the crown; it reaches 0.2 of height at the top.
                    Vector3 point = p + Vector3.up * (height * t) + (lean * t * t);
                    Limb(b, Pal(C(0.72f, 0.56f, 0.38f)), previous, point, 0.22f - (0.03f * t), 0.2f - (0.03f * t));
                    previous = point;
                }

                Vector2 frond = Pal(C(0.50f, 0.68f, 0.30f));
                for (int i = 0; i < 7; i++)
                {
                    float a = (i + H3(seed, i, 6)) * Mathf.PI * 2f / 7f;
                    Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    Vector3 side = Vector3.Cross(Vector3.up, dir) * 0.6f;
                    Vector3 mid = previous + (dir * 1.9f) + Vector3.up * 0.35f, tip = previous + (dir * 3.5f) + Vector3.down * ArchDepth;
                    // Each frond is drawn twice with opposite windings, so its flat normals light
                    // it from both sides.
                    PTri(b, frond, previous, mid + side, mid - side);
                    PTri(b, frond, previous, mid - side, mid + side);
                    PTri(b, frond, mid - side, mid + side, tip);
                    PTri(b, frond, mid + side, mid - side, tip);
                }

                return;
            }

            // A fir on the snow: a trunk and three cone tiers, each capped with snow.
            if (snow && H3(seed, 0, 7) < ScaffoldHeight)
            {
                Limb(b, wood, p + Vector3.down * 0.3f, p + Vector3.up * (height * 0.35f),
                    0.2f + (height * 0.01f), 0.14f, 6);
                Vector2 green = Pal(f.Conifer), white = Pal(C(0.95f, 0.97f, 1f));
                // Tiers start higher and narrow as they go, each radius a quarter smaller than the
                // first per step. A half-radius white cone sits on the upper half of each tier.
                for (int t = 0; t < 3; t++)
                {
                    float top = height * (0.2f + (t * 0.24f));
                    float radius = height * 0.26f * (1f - (t * 0.25f));
                    float tier = height * (0.4f - (t * 0.05f));
                    // The hashed phase turns each tier, so the corners of the seven-sided cones do
                    // not line up.
                    Cone(b, green, p + (Vector3.up * top), radius, tier, 7, H3(seed, t, 8) * 3f);
                    Cone(b, white, p + (Vector3.up * (top + (tier * 0.5f))), radius * 0.52f, (tier * 0.5f) + 0.02f,
                        7, H3(seed, t, 8) * 3f);
                }

                return;
            }

            // An autumn tree: one crown blob on a leaning trunk, sometimes a second on a side branch.
            if (_look.Flavor == FieldFlavor.Autumn && _look.Ground == FieldGround.Grass)
            {
                Vector2 barkColour = Pal(f.Trunk);
                Vector3 crown = p + (Vector3.up * height * 0.82f) + new Vector3((H3(seed, 1, 10) - 0.5f) * ScaffoldHeight, 0f,
                    (H3(seed, 2, 10) - 0.5f) * ScaffoldHeight);
                Limb(b, barkColour, p + Vector3.down * 0.3f, crown, 0.14f, 0.09f, 5);
                // The modulo keeps the index at 2 or below even if the hash times 3 rounds up to
                // 3.
                Vector2 leaf = foliage[(int)(H3(seed, 3, 10) * 3f) % 3];
                float r = (height * (0.2f + (StoneBevel * H3(seed, 4, 10))));
                Blob(b, leaf, crown + (Vector3.up * (r * ArchRing)), new Vector3(r, r * 1.05f, r), seed, full, StoneBevel);
                if (H3(seed, 5, 10) < 0.4f)
                {
                    Vector3 branchEnd = crown + new Vector3((H3(seed, 6, 10) - 0.5f) * r * 2f, -(height * 0.18f),
                        (H3(seed, 7, 10) - 0.5f) * r * 2f);
                    Limb(b, barkColour, Vector3.Lerp(p, crown, 0.6f), branchEnd, StoneGap, 0.05f, 4);
                    Blob(b, foliage[(int)(H3(seed, 8, 10) * 3f) % 3], branchEnd + (Vector3.up * (r * 0.4f)),
                        new Vector3(r * 0.7f, r * 0.72f, r * 0.7f), seed + 3, full, StoneBevel);
                }

                return;
            }

            // A cherry tree: wide blobs on branches spreading from the trunk.
            if (_look.Flavor == FieldFlavor.Sakura)
            {
                Vector3 trunkTop = Trunk(b, wood, p, (height * 0.6f), (0.26f + (height * 0.02f)), seed, 0.16f);
                // The dense forest gets just two flat blobs on the trunk and no branches.
                if (detail == 0)
                {
                    Blob(b, foliage[0], trunkTop + (Vector3.up * (height * 0.1f)), new Vector3(height * 0.34f, height * 0.17f, height * 0.32f), seed, false);
                    Blob(b, foliage[2], trunkTop + new Vector3(height * 0.12f, height * 0.2f, -(height * StoneBevel)), new Vector3(height * 0.2f, height * 0.12f, height * 0.2f), seed + 21, false);
                    return;
                }

                for (int i = 0; i < 3; i++)
                {
                    float a = (i + H3(seed, i, 11)) * Mathf.PI * 2f / 3f;
                    Vector3 centre = trunkTop + new Vector3(Mathf.Cos(a) * height * 0.28f, height * (0.05f + (0.1f * H3(seed, i, 12))),
                        Mathf.Sin(a) * height * 0.28f);
                    // Each of the three branches starts where TrunkAt places that height fraction
                    // on the trunk that was just built.
                    Limb(b, wood, TrunkAt(ScaffoldHeight), centre, 0.14f, StoneGap, 5);
                    float r = height * (0.15f + (0.05f * H3(seed, i, 13)));
                    Blob(b, foliage[i % 3], centre + (Vector3.up * (r * 0.3f)), new Vector3(r * 1.3f, r * 0.75f, r * 1.2f),
                        seed + (i * 5), full);
                }

                Blob(b, foliage[1], trunkTop + (Vector3.up * height * 0.14f), new Vector3(height * 0.2f, height * 0.13f, height * 0.2f), seed + 21, full);
                return;
            }

            // Pines are rarer on the snow.
            float chance = (snow || desert) ? 0.2f : 0.25f;
            if (H3(seed, 0, 14) < chance)
            {
                // A pine.
                Vector3 apex = p + (Vector3.up * height * 1.1f);
                Limb(b, wood, p + Vector3.down * 0.3f, apex, 0.16f, 0.08f, 5);
                Vector2 pine = Pal(f.Conifer);
                // At detail 0 the step is 2, so only tiers 0 and 2 are drawn.
                for (int t = 0; t < 4; t += detail == 0 ? 2 : 1)
                {
                    float z = height * (0.42f + (0.2f * t));
                    float zz = height * (0.17f - (0.025f * t));
                    Vector3 c = p + (Vector3.up * z) + new Vector3((H3(seed, t, 15) - 0.5f) * zz * 0.6f, 0f,
                        (H3(seed, t, 16) - 0.5f) * zz * 0.6f);
                    Blob(b, pine, c, new Vector3(zz, zz * BridgeWiden, zz), seed + (t * 7), full);
                }

                return;
            }

            // Broadleaf: a crown of blobs above a bole that stops at the bottom blobs.
            Vector3 trunk = Trunk(b, wood, p, height * (0.62f), 0.24f + (height * 0.02f), seed, StoneGap);
            float rBlob = height * 0.27f;
            // The dense forest gets 2 blobs; other trees get 3 to 5, going by the hash. Blob 0
            // sits on the trunk top and the rest ring it evenly.
            int blobs = detail == 0 ? 2 : 3 + (int)(H3(seed, 1, 17) * 2.99f);
            Blob(b, foliage[0], trunk + (Vector3.up * rBlob * ArchRing), new Vector3(rBlob, rBlob * 0.85f, rBlob), seed, full);
            for (int i = 1; i < blobs; i++)
            {
                float a = (i + H3(seed, i, 18)) * Mathf.PI * 2f / (blobs - 1);
                float r = rBlob * (0.62f + (0.25f * H3(seed, i, 19)));
                Vector3 c = trunk + new Vector3(Mathf.Cos(a) * rBlob * 0.75f, rBlob * (0.1f + (0.7f * H3(seed, i, 20))),
                    Mathf.Sin(a) * rBlob * 0.75f);
                Blob(b, foliage[i % 3], c, new Vector3(r, r * 0.85f, r), seed + (i * 11), full);
            }
        }

        /// <summary>
        /// A cone of the given side count, with a base cap fanned to the bottom centre so it is
        /// closed underneath. The phase turns the ring.
        /// </summary>
        private static void Cone(Batch b, Vector2 uv, Vector3 bottom, float r, float h, int sides, float phase)
        {
            Vector3 apex = bottom + (Vector3.up * h);
            for (int i = 0; i < sides; i++)
            {
                float a0 = phase + (i * Mathf.PI * 2f / sides);
                float a1 = phase + ((i + 1) * Mathf.PI * 2f / sides);
                Vector3 p0 = bottom + new Vector3(Mathf.Sin(a0), 0f, Mathf.Cos(a0)) * r;
                Vector3 p1 = bottom + new Vector3(Mathf.Sin(a1), 0f, Mathf.Cos(a1)) * r;
                PTri(b, uv, p0, p1, apex);
                PTri(b, uv, p1, p0, bottom);
            }
        }

        private static void Boulder(Batch b, Vector2 uv, Vector3 center, Vector3 size, int seed)
        {
            // A coarse blob with almost twice the default lumpiness, for a rougher, blockier
            // stone.
            Blob(b, uv, center, size, seed, false, 0.22f);
        }

        private static void GrassClump(Batch b, Vector2 uv, Vector3 p, float height, int seed, int blades = 5)
        {
            for (int i = 0; i < blades; i++)
            {
                // Blades spread evenly around a turn, each angle offset by a hashed fraction of
                // ScaffoldHeight.
                float a = (i + (H3(seed, i, 21) * ScaffoldHeight)) * Mathf.PI * 2f / blades;
                Vector3 axis = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                Vector3 side = Vector3.Cross(Vector3.up, axis) * (0.1f + (StoneBevel * H3(seed, i, 22)));
                Vector3 root = p + (axis * (0.04f + (0.1f * H3(seed, i, 23))));
                Vector3 tip = root + (axis * height * (0.25f + (0.25f * H3(seed, i, 24)))) + (Vector3.up * (height * (0.75f + (0.3f * H3(seed, i, 25)))));
                // Both windings are emitted so each blade shows and is lit from either side.
                PTri(b, uv, root - side, tip, root + side);
                PTri(b, uv, root + side, tip, root - side);
            }
        }

        /// <summary>
        /// Destroys this field's textures and forgets its paints, palette, colours and look.
        /// </summary>
        private void DisposeFieldStyle()
        {
            // _fieldTextures holds every texture this field built.
            foreach (Texture2D texture in _fieldTextures)
            {
                // Every texture that PaletteMaterial and Paint created is destroyed here.
                DestroyOwned(texture);
            }

            _fieldTextures.Clear();
            _paints.Clear();
            _paletteColors.Clear();
            _paletteIndex.Clear();
            // Clearing the texture and material means the next PaletteMaterial access builds a
            // fresh palette.
            _paletteTexture = null;
            _paletteMaterial = null;
            // The palette returns to a side of 8, which is 64 slots in a 64 pixel texture.
            _paletteSide = 8;
            _colors = null;
            _look = null;
        }

        private bool Stone => _options.Style == SiegeStyle.StoneCastle;

        /// <summary>
        /// Null when snow is off.
        /// </summary>
        private SiegeMat? RoofSnow => _options.Snow ? SiegeMat.Snow : (SiegeMat?)null;

        private void BuildFortification()
        {
            Batch walls = new Batch();
            Batch battlements = new Batch();
            // The walk paving and roof batches are kept as fields while the helpers below add to
            // them, then emitted with the palette and cleared.
            _walkPaving = new Batch();
            _towerRoofs = new Batch();

            if (Stone)
            {
                // In the stone style the walk grout, the walk stone tones and the roof colours go
                // to Pal before any wall geometry is built.
                Pal(WalkGrout);
                foreach (Color tone in WalkStoneTones)
                {
                    Pal(tone);
                }

                RoofColours(_options.Snow);
            }

            // Curtains, flank towers, the gatehouse, the side walls and rear.
            foreach (Vector2 span in SiegeLayout.CurtainSpans(_options.LeftBreach, _options.RightBreach))
            {
                Curtain(walls, battlements, span.x, span.y);
            }

            foreach (Vector3 tower in SiegeLayout.FlankTowers())
            {
                FlankTower(walls, battlements, tower);
            }

            Gatehouse(walls, battlements);
            SideAndRearWalls(walls, battlements);

            foreach (float x in SiegeLayout.StairXs)
            {
                Stairs(battlements, x);
            }

            WalkGuards();

            // Breaches are added after all walls and stairs.
            if (_options.LeftBreach)
            {
                Breach(battlements, -1);
            }

            if (_options.RightBreach)
            {
                Breach(battlements, 1);
            }

            Emit(WallsMeshName, walls, Root.transform, true);
            Emit(BattlementsMeshName, battlements, Root.transform, true, true);
            EmitPalette(WalkPavingMeshName, _walkPaving, false);
            EmitPalette("Tower roofs", _towerRoofs, true);
            // The batches are dropped once emitted, so they do not outlive the build.
            _walkPaving = null;
            _towerRoofs = null;
            BuildGate();
        }

        private bool InBridgeGap(float x)
        {
            // True only for x within BridgeGapHalf of x = -42 or x = 42, and only on a side whose
            // tower flag is set.
            return (_leftTower && Mathf.Abs(x + 42f) < BridgeGapHalf) ||
                   (_rightTower && Mathf.Abs(x - 42f) < BridgeGapHalf);
        }
    }
}
