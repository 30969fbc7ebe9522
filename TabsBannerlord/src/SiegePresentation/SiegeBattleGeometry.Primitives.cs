/*
 * Builds the siege scene's Unity objects from geometry batches. Static helpers append boxes,
 * beams, logs, frustums, roofs, rocks, banners and stone facing to a Batch. Emit later turns the
 * Batch's per-material parts into one mesh, with a submesh for each non-empty part, under a new
 * child GameObject. Collider helpers add box or mesh colliders under the given parent or Root, and
 * the box variants also record their pose as an obstacle. Every mesh created here goes into
 * _meshes, so Dispose can destroy it together with Root and the materials, then reset counters and
 * cached references. Child reads Root.layer, so Root must exist before any emit or collider call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        #region support

        /// <summary>Adds one batch under a child GameObject with a shared mesh and per-part materials, returning that child.</summary>
        private UnityEngine.GameObject Emit(string name, Batch batch, UnityEngine.Transform parent, bool shadows = true,
            bool bannerCloth = false)
        {
            var go = Child(name, parent);
            // Props are placed before the empty check, so a batch with no vertices still gets its
            // child and its props.
            PlaceProps(batch, go.transform, shadows);
            if (batch.VertexCount == 0)
            {
                return go;
            }

            // The retint runs on the batch itself, before its vertices are copied into the mesh
            // lists.
            if (_timberRetint)
            {
                RetintTimber(batch);
            }
            var verts = new List<UnityEngine.Vector3>(batch.VertexCount);
            var normals = new List<UnityEngine.Vector3>(batch.VertexCount);
            var uvs = new List<UnityEngine.Vector2>(batch.VertexCount);
            var subs = new List<List<int>>();
            var materials = new List<UnityEngine.Material>();
            // The part index doubles as the SiegeMat value, which picks the material below. A
            // skipped part adds neither a submesh nor a material, so subs and materials stay the
            // same length and in the same order.
            for (var m = 0; m < batch.Parts.Length; m++)
            {
                var part = batch.Parts[m];
                if (part == null || part.Vertices.Count == 0)
                {
                    continue;
                }

                // Vertices are stored as an unindexed triangle list, so each part's indices are
                // simply its vertices' positions in the merged list. Example: part 0 with 6
                // vertices gets 0..5 and a following part with 3 vertices gets 6, 7, 8.
                var indices = new List<int>(part.Vertices.Count);
                for (var i = 0; i < part.Vertices.Count; i++)
                {
                    indices.Add(verts.Count + i);
                }

                verts.AddRange(part.Vertices);
                normals.AddRange(part.Normals);
                uvs.AddRange(part.Uvs);
                subs.Add(indices);
                // The palette slot always uses PaletteMaterial. The cloth slot uses the banner
                // material only when bannerCloth is set, and every other slot uses its entry in
                // _materials.
                materials.Add(m == (int)SiegeMat.Palette ? PaletteMaterial
                    : bannerCloth && m == (int)SiegeMat.Cloth ? _bannerMaterial
                    : _materials[m]);
            }

            var input = new UnityEngine.Mesh { name = name };
            // The default 16-bit index format cannot address more than 65535 vertices, so larger
            // meshes switch to 32-bit indices before any vertices are set.
            if (verts.Count > 65000)
            {
                input.indexFormat = IndexFormat.UInt32;
            }
            input.SetVertices(verts);
            input.SetNormals(normals);
            input.SetUVs(0, uvs);
            input.subMeshCount = subs.Count;
            for (var s = 0; s < subs.Count; s++)
            {
                input.SetTriangles(subs[s], s);
            }
            input.RecalculateBounds();
            // Registering the mesh here lets Dispose destroy it. Destroying the GameObject alone
            // would leave the mesh behind.
            _meshes.Add(input);
            // Each three vertices form one triangle. Example: the 6 and 3 vertices above add 3 to
            // TriangleCount.
            TriangleCount += verts.Count / 3;

            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = input;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = materials.ToArray();
            renderer.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            // Shadow receiving stays on even when casting is turned off through the shadows flag.
            renderer.receiveShadows = true;
            return go;
        }

        /// <summary>An axis-aligned collider child with a center and full size.</summary>
        private UnityEngine.BoxCollider BoxCollider(string name, UnityEngine.Vector3 center, UnityEngine.Vector3 size,
            UnityEngine.Transform parent = null)
        {
            // The collider's offset goes on the component, so the child sits at the parent's
            // origin. The obstacle record uses the same center and size with no rotation.
            var go = Child(name, parent ?? Root.transform);
            var col = go.AddComponent<UnityEngine.BoxCollider>();
            col.center = center;
            col.size = size;
            RecordObstacle(name, center, size, UnityEngine.Quaternion.identity);
            return col;
        }

        /// <summary>A box collider child given a local pose, for a timber laid along the run or slanted a few degrees. The pose is recorded as an obstacle.</summary>
        private UnityEngine.BoxCollider RotatedBoxCollider(string name, UnityEngine.Vector3 center, UnityEngine.Vector3 size, UnityEngine.Quaternion rotation,
            UnityEngine.Transform parent = null)
        {
            // Here the pose is carried by the child's transform and the collider keeps a zero
            // center. The obstacle still gets the same center, size and rotation values.
            RecordObstacle(name, center, size, rotation);
            var go = Child(name, parent ?? Root.transform);
            go.transform.localPosition = center;
            go.transform.localRotation = rotation;
            var col = go.AddComponent<UnityEngine.BoxCollider>();
            col.size = size;
            return col;
        }

        /// <summary>A mesh collider child filled with every part of a batch, merged into one mesh.</summary>
        private UnityEngine.MeshCollider MeshColliderFrom(string name, Batch batch, UnityEngine.Transform parent = null)
        {
            // Only positions are gathered; the collision mesh gets no normals or UVs. Null parts
            // are skipped and empty parts add nothing.
            var verts = new List<UnityEngine.Vector3>();
            foreach (var part in batch.Parts)
            {
                if (part != null)
                {
                    verts.AddRange(part.Vertices);
                }
            }
            // Triangles index the vertices in order, using the same three-vertices-per-triangle
            // layout that Emit uses.
            var tris = new int[verts.Count];
            for (var i = 0; i < tris.Length; i++)
            {
                tris[i] = i;
            }
            var mesh = new UnityEngine.Mesh { name = name + " collision" };
            if (verts.Count > 65000)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            // The collision mesh is tracked with the render meshes so Dispose destroys it too.
            _meshes.Add(mesh);
            var go = Child(name, parent ?? Root.transform);
            var col = go.AddComponent<UnityEngine.MeshCollider>();
            col.sharedMesh = mesh;
            return col;
        }

        /// <summary>
        /// Creates a named child on Root's layer. Passing false to SetParent keeps the child's
        /// local pose at identity relative to its parent instead of preserving a world position.
        /// </summary>
        private UnityEngine.GameObject Child(string name, UnityEngine.Transform parent)
        {
            var go = new UnityEngine.GameObject(name) { layer = Root.layer };
            go.transform.SetParent(parent, false);
            return go;
        }

        public void Dispose()
        {
            if (Root != null)
            {
                // In play mode Destroy is deferred to the end of the frame, so deactivating first
                // hides the whole hierarchy at once.
                Root.SetActive(false);
            }
            DestroyOwned(Root);
            Root = null;
            _gate = null;
            _brokenGate = null;
            RamRoot = null;
            RamBeam = null;
            KeepLights.Clear();
            KeepLightBase.Clear();
            _keepDoorLeft = null;
            _keepDoorRight = null;
            HasKeepHall = false;
            GaolLights.Clear();
            AlleyLights.Clear();
            TownAlleys.Clear();
            _gaolCellDoor = null;
            HasGaol = false;
            // The tower and ladder arrays keep their length; only their slots are cleared.
            for (var i = 0; i < Towers.Length; i++)
            {
                Towers[i] = null;
            }
            for (var i = 0; i < Ladders.Length; i++)
            {
                Ladders[i] = null;
            }
            ArrowSills.Clear();
            _vanillaRenderers.Clear();
            VanillaPropCount = 0;
            DrawnPropCount = 0;
            // Meshes and materials were created in code and are only referenced by renderers, so
            // they are destroyed one by one here rather than through Root.
            foreach (var mesh in _meshes)
            {
                DestroyOwned(mesh);
            }
            _meshes.Clear();
            for (var i = 0; i < _materials.Length; i++)
            {
                DestroyOwned(_materials[i]);
                _materials[i] = null;
            }
            DestroyOwned(_bannerMaterial);
            _bannerMaterial = null;
            DisposeField();
            DisposeMap();
            TriangleCount = 0;
            GateOpen = false;
        }

        /// <summary>
        /// Unity's overloaded == treats an already destroyed object as null, so such values are
        /// skipped. Object.Destroy is not allowed outside play mode, which is why edit mode uses
        /// DestroyImmediate.
        /// </summary>
        private static void DestroyOwned(UnityEngine.Object value)
        {
            if (value == null)
            {
                return;
            }
            if (UnityEngine.Application.isPlaying)
            {
                UnityEngine.Object.Destroy(value);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(value);
            }
        }
        #endregion

        #region topology

        private static UnityEngine.Vector3 V(float x, float y, float z)
        {
            return new UnityEngine.Vector3(x, y, z);
        }

        /// <summary>A deterministic value for a grid cell; only the shape of the building depends on it, never the random stream.</summary>
        private static float Hash(int x, int y)
        {
            return SiegeTextures.Hash(x, y, 977);
        }

        /// <summary>
        /// Builds an axis-aligned box from its bottom corners a, e, c, d, taken in order around the
        /// base, each lifted by up for the top. The four sides and the top are always emitted; the
        /// underside is emitted only when bottom is true.
        /// </summary>
        private static void Box(Batch b, SiegeMat m, UnityEngine.Vector3 center, UnityEngine.Vector3 size,
            bool bottom = false)
        {
            var hs = size * 0.5f;
            var a = center + V(-hs.x, -hs.y, -hs.z);
            var c = center + V(hs.x, -hs.y, hs.z);
            var d = center + V(-hs.x, -hs.y, hs.z);
            var e = center + V(hs.x, -hs.y, -hs.z);
            var up = V(0f, size.y, 0f);
            b.Quad(m, a, a + up, e + up, e);
            b.Quad(m, e, e + up, c + up, c);
            b.Quad(m, c, c + up, d + up, d);
            b.Quad(m, d, d + up, a + up, a);
            b.Quad(m, a + up, d + up, c + up, e + up);
            if (bottom)
            {
                b.Quad(m, d, a, e, c);
            }
        }

        /// <summary>A quad or triangle face wound to point outward (by the outward direction). p3 is omitted for a triangle.</summary>
        private static void Face(Batch b, SiegeMat m, UnityEngine.Vector3 outward, UnityEngine.Vector3 p0,
            UnityEngine.Vector3 p1, UnityEngine.Vector3 p2, UnityEngine.Vector3? p3 = null)
        {
            // The right-hand cross product of the first two edges gives the face's normal as
            // listed. When that normal points against outward, the vertex order is reversed.
            // Example: p0=(0,0,0), p1=(1,0,0), p2=(0,1,0) give (0,0,1); with outward (0,0,-1) the
            // dot product is -1, so the face is flipped.
            var flip = UnityEngine.Vector3.Dot(
                UnityEngine.Vector3.Cross(p1 - p0, p2 - p0), outward) < 0f;
            if (!p3.HasValue)
            {
                if (flip)
                {
                    b.Tri(m, p0, p2, p1);
                }
                else
                {
                    b.Tri(m, p0, p1, p2);
                }
                return;
            }
            if (flip)
            {
                b.Quad(m, p3.Value, p2, p1, p0);
            }
            else
            {
                b.Quad(m, p0, p1, p2, p3.Value);
            }
        }

        /// <summary>One, two or three blocks placed inside a cell, their layout picked by hash and reduced until it fits.</summary>
        private static List<UnityEngine.Rect> StoneCluster(float cx, float cy, float cw, float ch, int i, int j, int seed)
        {
            var blocks = new List<UnityEngine.Rect>();
            // Block size, row height, style, position and lean all come from the same cell
            // coordinates and seed, so a cell always produces the same cluster. If the hash
            // returns values in [0,1), dim lies between 0.44 and 0.62 and bh is 0.5 to 0.58 of
            // dim.
            var dim = 0.44f + 0.18f * SiegeTextures.Hash(i, j, seed + 1);
            var bh = dim * (0.5f + 0.08f * SiegeTextures.Hash(i, j, seed + 2));
            var style = (int)(SiegeTextures.Hash(i, j, seed + 5) * 5f);
            while (true)
            {
                // Footprint for each style: styles 1 and 4 are two blocks wide plus a gap, style 2
                // is dim times StoneDoorHalf wide, and styles 2 to 4 stack two rows.
                var w = style == 4 || style == 1 ? dim * 2f + StoneGap : style == 2 ? dim * StoneDoorHalf : dim;
                var h = style >= 2 ? bh * 2f + StoneGap : bh;
                // A style must fit the cell with 0.04 to spare. Otherwise the loop drops to the
                // next lower style, and style 0 is always accepted, so the loop ends.
                if ((w <= cw - 0.04f && h <= ch - 0.04f) || style == 0)
                {
                    if (style == 0 && (dim > cw - 0.04f || bh > ch - 0.04f))
                    {
                        // A style-0 block that still overflows is scaled down evenly by the
                        // tighter ratio. Example: cw 0.5, ch 0.3, dim 0.6, bh 0.33 give
                        // min(0.46/0.6, 0.26/0.33) = 0.767, so the block becomes 0.46 by 0.253.
                        var shrink = Mathf.Min((cw - 0.04f) / dim, (ch - 0.04f) / bh);
                        dim *= shrink;
                        bh *= shrink;
                        w = dim;
                        h = bh;
                    }
                    // The cluster is shifted by a hashed share of the cell's leftover room on each
                    // axis.
                    var x = cx + (cw - w) * SiegeTextures.Hash(i, j, seed + 3);
                    var y = cy + (ch - h) * SiegeTextures.Hash(i, j, seed + 4);
                    var tall = dim * (ScaffoldHeight + 0.25f * SiegeTextures.Hash(i, j, seed + 6));
                    switch (style)
                    {
                        case 0: blocks.Add(new UnityEngine.Rect(x, y, dim, bh)); break;
                        case 1:
                            blocks.Add(new UnityEngine.Rect(x, y, dim, bh));
                            // The neighbour block's width is capped at dim, so it is never wider
                            // than the first block.
                            blocks.Add(new UnityEngine.Rect(x + dim + StoneGap, y, Mathf.Min(tall, dim), bh));
                            break;
                        case 2:
                            blocks.Add(new UnityEngine.Rect(x, y, dim, bh));
                            blocks.Add(new UnityEngine.Rect(x + dim * 0.5f, y + bh + StoneGap, dim, bh));
                            break;
                        case 3:
                            blocks.Add(new UnityEngine.Rect(x, y, dim, bh));
                            // The upper block is centred over the lower one and is at most dim
                            // wide.
                            blocks.Add(new UnityEngine.Rect(x + (dim - Mathf.Min(tall, dim)) * 0.5f, y + bh + StoneGap, Mathf.Min(tall, dim), bh));
                            break;
                        default:
                            blocks.Add(new UnityEngine.Rect(x, y, dim, bh));
                            blocks.Add(new UnityEngine.Rect(x + dim + StoneGap, y, dim, bh));
                            // Style 4 puts two blocks side by side and a third, shifted half a
                            // block plus 0.035, in the row above.
                            blocks.Add(new UnityEngine.Rect(x + dim * 0.5f + 0.035f, y + bh + StoneGap, dim, bh));
                            break;
                    }
                    return blocks;
                }
                style = style == 0 ? 0 : style - 1;
            }
        }

        /// <summary>A run of stone face blocks along a wall, set proud of the wall's own plane (each cluster placed by its own chance) and skipping any whose position skip accepts.</summary>
        private static void WallStones(Batch b, UnityEngine.Vector3 origin, UnityEngine.Vector3 along, UnityEngine.Vector3 up, UnityEngine.Vector3 outward, float length, float height, int seed,
            float chance = 0.42f, Func<UnityEngine.Vector3, bool> skip = null, float margin = 0.3f, float cell = 1.3f, SiegeMat m = SiegeMat.WallStone)
        {
            // The margin is trimmed from both ends of each axis; a wall shorter than 0.5 or lower
            // than 0.26 after trimming gets no stones. Example: length 10 and height 4 with margin
            // 0.3 leave 9.4 by 3.4.
            var len = length - margin * 2f;
            var hgt = height - margin * 2f;
            if (len < 0.5f || hgt < 0.26f)
            {
                return;
            }
            // Continuing the example with cell 1.3, there are round(9.4/1.3) = 7 columns and
            // round(3.4/0.806) = 4 rows, giving cells of about 1.34 by 0.85.
            var cols = Mathf.Max(1, Mathf.RoundToInt(len / cell));
            var rows = Mathf.Max(1, Mathf.RoundToInt(hgt / (cell * 0.62f)));
            var cw = len / cols;
            var ch = hgt / rows;
            // The block's local z points along outward and its local y along up, so a Rect's width
            // and height lie along the wall face.
            var rot = UnityEngine.Quaternion.LookRotation(outward, up);
            for (var i = 0; i < rows; i++)
            {
                for (var j = 0; j < cols; j++)
                {
                    // A cell gets a cluster only when its hash is at or below chance.
                    if (SiegeTextures.Hash(j, i, seed) > chance)
                    {
                        continue;
                    }
                    var k = 0;
                    foreach (var blk in StoneCluster(margin + j * cw, margin + i * ch, cw, ch, j, i, seed))
                    {
                        // Rect coordinates are measured from origin along the wall and up it, and
                        // already include the margin.
                        var center = origin + along * blk.center.x + up * blk.center.y;
                        // k advances before the skip test, so skipping a block does not change the
                        // hashes used by the blocks after it.
                        k++;
                        if (skip != null && skip(center))
                        {
                            continue;
                        }
                        var left = 0.10f + 0.05f * SiegeTextures.Hash(j * 4 + k, i, seed + 7);
                        var bump = (SiegeTextures.Hash(j * 5 + k, i, seed + 8) - 0.5f) * 3f;
                        var bRot = UnityEngine.Quaternion.AngleAxis(bump, outward) * rot;
                        // The box depth is left + 0.04, centred at (left - 0.04)/2, so it runs
                        // from 0.04 behind the wall plane to left in front of it. If the hash is
                        // in [0,1), the block sticks out 0.10 to 0.15 and leans within 1.5 degrees
                        // about the outward axis.
                        BevelBox(b, m, center + outward * (left - 0.04f) * 0.5f,
                            bRot, V(blk.width, blk.height, left + 0.04f), 0.028f);
                    }
                }
            }
        }

        /// <summary>Stone blocks across a round tower's surface, clustered the way the flat walls place them; taper narrows the surface radius with height.</summary>
        private static void TowerStones(Batch b, UnityEngine.Vector3 basePoint, float r, int sides, float y0, float y1,
            int seed, float chance = 0.42f, Func<UnityEngine.Vector3, bool> skip = null, float taper = 0f, SiegeMat m = SiegeMat.WallStone)
        {
            var circ = r * Mathf.PI * 2f;
            // A band of 0.3 is left at the bottom and top of the span, matching the 0.3 row offset
            // below.
            var len = y1 - y0 - 0.6f;
            if (len < 0.26f)
            {
                return;
            }
            // There are at least three columns, and rows use 0.806, the flat walls' 1.3 x 0.62
            // spacing. Example: r=3 gives a circumference of 18.85 and 14 columns about 1.35
            // apart.
            var cols = Mathf.Max(3, Mathf.RoundToInt(circ / 1.3f));
            var rows = Mathf.Max(1, Mathf.RoundToInt(len / 0.806f));
            var cw = circ / cols;
            var ch = len / rows;
            // The gap between the true circle and the middle of a facet of the sides-gon. Example:
            // r=3, sides=12 gives 3(1 - cos 15°), about 0.10.
            var chord = r * (1f - Mathf.Cos(Mathf.PI / sides));
            for (var i = 0; i < rows; i++)
            {
                for (var j = 0; j < cols; j++)
                {
                    if (SiegeTextures.Hash(j, i, seed) > chance)
                    {
                        continue;
                    }
                    var k = 0;
                    foreach (var blk in StoneCluster(j * cw, 0.3f + i * ch, cw, ch, j, i, seed))
                    {
                        k++;
                        var y = y0 + blk.center.y;
                        // Taper lowers the radius linearly with height above y0, while the angle
                        // below still uses the base radius, so columns keep the spacing they have
                        // at the base.
                        var rr = r - taper * (y - y0);
                        // Arc length is turned into an angle measured from +z toward +x, and the
                        // normal points straight out from the axis.
                        var a = blk.center.x / r;
                        var nrm = V(Mathf.Sin(a), 0f, Mathf.Cos(a));
                        var surface = basePoint + nrm * rr + UnityEngine.Vector3.up * y;
                        if (skip != null && skip(surface))
                        {
                            continue;
                        }
                        // The sagitta of an arc of chord w on radius rr: how far a flat block bows
                        // off the curved surface at its middle.
                        var sag = blk.width * blk.width / (8f * rr);
                        var left = 0.10f + 0.05f * SiegeTextures.Hash(j * 4 + k, i, seed + 7);
                        // Adding the facet gap and the sagitta makes the block's back reach behind
                        // both the faceted wall and the curve, while its front face stays left in
                        // front of the surface.
                        var depth = left + chord + sag + 0.04f;
                        BevelBox(b, m, surface + nrm * (left - depth * 0.5f), UnityEngine.Quaternion.LookRotation(nrm),
                            V(blk.width, blk.height, depth), 0.028f);
                    }
                }
            }
        }

        /// <summary>
        /// Converts opposite corners to the center and size form that Box expects.
        /// </summary>
        private static void Block(Batch b, SiegeMat m, UnityEngine.Vector3 min, UnityEngine.Vector3 max, bool bottom = false)
        {
            Box(b, m, (min + max) * 0.5f, max - min, bottom);
        }

        /// <summary>
        /// Corners are built in the box's local frame by sign, then rotated and moved to center.
        /// Unlike Box, the underside is always emitted, because a rotated box can show any face.
        /// </summary>
        private static void RotatedBox(Batch b, SiegeMat m, UnityEngine.Vector3 center, UnityEngine.Vector3 size, UnityEngine.Quaternion rotation)
        {
            var hs = size * 0.5f;
            UnityEngine.Vector3 P(float x, float y, float z)
            {
                return center + rotation * V(x * hs.x, y * hs.y, z * hs.z);
            }
            var a = P(-1f, -1f, -1f);
            var c = P(1f, -1f, -1f);
            var d = P(1f, -1f, 1f);
            var e = P(-1f, -1f, 1f);
            var f = P(-1f, 1f, -1f);
            var h = P(1f, 1f, -1f);
            var g = P(1f, 1f, 1f);
            var i = P(-1f, 1f, 1f);
            b.Quad(m, a, f, h, c);
            b.Quad(m, c, h, g, d);
            b.Quad(m, d, g, i, e);
            b.Quad(m, e, i, f, a);
            b.Quad(m, f, i, g, h);
            b.Quad(m, e, a, c, d);
        }

        /// <summary>A rectangular-section beam between two points.</summary>
        private static void Beam(Batch b, SiegeMat m, UnityEngine.Vector3 from, UnityEngine.Vector3 to, float width, float depth)
        {
            // Beams shorter than 0.01 are dropped, because their cross-section directions could
            // not be derived.
            var axis = to - from;
            if (axis.sqrMagnitude < 0.0001f)
            {
                return;
            }
            // The width direction is perpendicular to the axis and to world up. When the axis is
            // within about 18 degrees of vertical (|dot| > 0.95), world forward is used instead,
            // so the cross product never collapses to zero.
            var edge1 = UnityEngine.Vector3.Cross(axis.normalized,
                Mathf.Abs(UnityEngine.Vector3.Dot(axis.normalized, UnityEngine.Vector3.up)) > 0.95f
                    ? UnityEngine.Vector3.forward : UnityEngine.Vector3.up).normalized * width / 2f;
            var edge2 = UnityEngine.Vector3.Cross(edge1.normalized, axis.normalized) * depth / 2f;
            var a = from - edge1 - edge2;
            var c = from + edge1 - edge2;
            var d = from + edge1 + edge2;
            var e = from - edge1 + edge2;
            // Both ends are capped and the four long sides follow the corners in order around the
            // section.
            b.Quad(m, a, c, d, e);
            b.Quad(m, a + axis, e + axis, d + axis, c + axis);
            b.Quad(m, a, a + axis, c + axis, c);
            b.Quad(m, c, c + axis, d + axis, d);
            b.Quad(m, d, d + axis, e + axis, e);
            b.Quad(m, e, e + axis, a + axis, a);
        }

        /// <summary>A faceted log cylinder between two points (7 sides by default), optionally capped.</summary>
        private static void Log(Batch b, SiegeMat m, UnityEngine.Vector3 from, UnityEngine.Vector3 to, float radius,
            int sides = 7, bool caps = false, SiegeMat? capMat = null)
        {
            var axis = to - from;
            var length = axis.magnitude;
            if (length < 0.001f)
            {
                return;
            }
            // The ring directions edge1 and edge2 are unit length and perpendicular to the axis;
            // near-vertical logs use forward instead of up, as in Beam.
            var dir = axis / length;
            var edge1 = UnityEngine.Vector3.Cross(dir,
                Mathf.Abs(dir.y) > 0.95f ? UnityEngine.Vector3.forward : UnityEngine.Vector3.up).normalized;
            var edge2 = UnityEngine.Vector3.Cross(edge1, dir);
            // Dividing by the material's UV scale keeps texture density in world units the same
            // across materials.
            var scale = 1f / SiegeTextures.UvScale(m);
            for (var i = 0; i < sides; i++)
            {
                var a0 = i * Mathf.PI * 2f / sides;
                var a1 = (i + 1) * Mathf.PI * 2f / sides;
                var n0 = edge1 * Mathf.Cos(a0) + edge2 * Mathf.Sin(a0);
                var n1 = edge1 * Mathf.Cos(a1) + edge2 * Mathf.Sin(a1);
                var a = from + n0 * radius;
                var c = from + n1 * radius;
                // U runs around the log as arc length (angle times radius) times StoneDoorHalf,
                // and V runs along its length, so the grain follows the axis.
                var u0 = a0 * radius * scale * StoneDoorHalf;
                var u1 = a1 * radius * scale * StoneDoorHalf;
                var v = length * scale;
                // Each vertex takes its ring direction as normal, so the faceted sides shade as a
                // smooth round log.
                b.Tri(m, a, a + axis, c + axis, n0, n0, n1,
                    new UnityEngine.Vector2(u0, 0f), new UnityEngine.Vector2(u0, v), new UnityEngine.Vector2(u1, v));
                b.Tri(m, a, c + axis, c, n0, n1, n1,
                    new UnityEngine.Vector2(u0, 0f), new UnityEngine.Vector2(u1, v), new UnityEngine.Vector2(u1, 0f));
                if (caps)
                {
                    // Caps fan from the end centres in opposite windings, using capMat when given.
                    b.Tri(capMat ?? m, from, a, c);
                    b.Tri(capMat ?? m, to, c + axis, a + axis);
                }
            }
        }

        /// <summary>A faceted, optionally capped frustum of the given ring radii over a height (a cone when the top radius reaches zero).</summary>
        private static void Frustum(Batch b, SiegeMat m, UnityEngine.Vector3 bottom, float r0, float r1, float height,
            int sides, bool topCap = false, bool bottomCap = false, float phase = 0f)
        {
            var scale = 1f / SiegeTextures.UvScale(m);
            // The slope tilts the side normals upward by how much the radius shrinks per unit
            // height. The height is floored at 0.001 to avoid dividing by zero. Example: r0=2,
            // r1=1, height 2 gives 0.5, so each normal is (n + 0.5 up) normalized.
            var slope = (r0 - r1) / Mathf.Max(0.001f, height);
            for (var i = 0; i < sides; i++)
            {
                // Phase rotates where the first facet starts around the vertical axis.
                var a0 = phase + i * Mathf.PI * 2f / sides;
                var a1 = phase + (i + 1) * Mathf.PI * 2f / sides;
                var n0 = V(Mathf.Sin(a0), 0f, Mathf.Cos(a0));
                var n1 = V(Mathf.Sin(a1), 0f, Mathf.Cos(a1));
                var p0 = (n0 + UnityEngine.Vector3.up * slope).normalized;
                var p1 = (n1 + UnityEngine.Vector3.up * slope).normalized;
                var a = bottom + n0 * r0;
                var c = bottom + n1 * r0;
                var t = bottom + n0 * r1 + UnityEngine.Vector3.up * height;
                var u = bottom + n1 * r1 + UnityEngine.Vector3.up * height;
                // U is arc length at the bottom radius and V is world height, so stacked pieces at
                // the same scale line up vertically.
                var u0 = i * r0 * Mathf.PI * 2f / sides * scale;
                var u1 = (i + 1) * r0 * Mathf.PI * 2f / sides * scale;
                var v = bottom.y * scale;
                var h = (bottom.y + height) * scale;
                // Once the top radius is at most 0.001, the upper triangle of each side is dropped
                // and the lower one closes at the apex t, forming a cone; a top cap is then
                // skipped too.
                if (r1 > 0.001f)
                {
                    b.Tri(m, a, u, t, p0, p1, p0,
                        new UnityEngine.Vector2(u0, v), new UnityEngine.Vector2(u1, h), new UnityEngine.Vector2(u0, h));
                }
                b.Tri(m, a, c, r1 > 0.001f ? u : t, p0, p1, p1,
                    new UnityEngine.Vector2(u0, v), new UnityEngine.Vector2(u1, v), new UnityEngine.Vector2(u1, h));
                if (topCap && r1 > 0.001f)
                {
                    b.Tri(m, bottom + UnityEngine.Vector3.up * height, t, u);
                }
                if (bottomCap)
                {
                    // The bottom cap fans from the base centre in the order opposite to the top
                    // cap.
                    b.Tri(m, bottom, c, a);
                }
            }
        }

        /// <summary>A double-pitched roof ridging along z, with timber faces under both pitches, an optional soffit closing the eaves and an optional snow fold laid over the upper half of each pitch.</summary>
        private static void GableRoof(Batch b, SiegeMat m, UnityEngine.Vector3 bottom, float width, float depth,
            float height, SiegeMat? snow = null, bool soffit = true)
        {
            // Eave corners: l00 and l11 are on the -z end, l10 and l01 on the +z end, and the
            // ridge runs from r0 to r1 at full height.
            var l00 = bottom + V(-width / 2f, 0f, -depth / 2f);
            var l01 = bottom + V(width / 2f, 0f, depth / 2f);
            var l10 = bottom + V(-width / 2f, 0f, depth / 2f);
            var l11 = bottom + V(width / 2f, 0f, -depth / 2f);
            var r0 = bottom + V(0f, height, -depth / 2f);
            var r1 = bottom + V(0f, height, depth / 2f);
            b.Quad(m, l00, l10, r1, r0);
            b.Quad(m, r0, r1, l01, l11);
            // The same two pitches are emitted again in timber with reversed order, so each pitch
            // has a timber face on its other side.
            b.Quad(SiegeMat.Timber, l00, r0, r1, l10);
            b.Quad(SiegeMat.Timber, r0, l11, l01, r1);
            if (soffit)
            {
                // The flat quad closes the eaves. The raised quad sits 0.04 up, inset by the
                // horizontal run over which the pitch rises 0.04, so its edges meet the pitch
                // planes. Example: width 6, height 3 gives shift = min(1.5, 0.04 x 3 / 3) = 0.04.
                b.Quad(m, l00, l11, l01, l10);
                var pitch = 0.04f;
                var shift = Mathf.Min(width * 0.25f, pitch * width * 0.5f / Mathf.Max(0.05f, height));
                var eave = V(0f, pitch, 0f);
                var hip = V(shift, 0f, 0f);
                b.Quad(m, l00 + eave + hip, l10 + eave + hip,
                    l01 + eave - hip, l11 + eave - hip);
            }
            if (snow.HasValue)
            {
                var fold = V(0f, 0.12f, 0f);
                // Snow covers each pitch from the ridge down 55% of the way to the eave, lifted
                // 0.12 so it does not sit in the same plane as the roof.
                b.Quad(snow.Value, Vector3.Lerp(r0, l00, 0.55f) + fold, Vector3.Lerp(r1, l10, 0.55f) + fold,
                    r1 + fold, r0 + fold);
                b.Quad(snow.Value, r0 + fold, r1 + fold, Vector3.Lerp(r1, l01, 0.55f) + fold,
                    Vector3.Lerp(r0, l11, 0.55f) + fold);
            }
        }

        /// <summary>
        /// Closes the two triangular ends of a GableRoof of the same size. The two ends use
        /// opposite windings, so each faces outward along its own z sign.
        /// </summary>
        private static void Gables(Batch b, SiegeMat m, UnityEngine.Vector3 bottom, float width, float depth,
            float height)
        {
            foreach (var z in new[] { -1f, 1f })
            {
                var p = bottom + V(-width / 2f, 0f, z * depth / 2f);
                var q = bottom + V(width / 2f, 0f, z * depth / 2f);
                var apex = bottom + V(0f, height, z * depth / 2f);
                if (z < 0f)
                {
                    b.Tri(m, p, apex, q);
                }
                else
                {
                    b.Tri(m, q, apex, p);
                }
            }
        }

        /// <summary>
        /// Four sides meet at a centred apex and a base quad closes the bottom. The optional snow
        /// cap joins the midpoints of the four apex edges, lifted 0.1.
        /// </summary>
        private static void PyramidRoof(Batch b, SiegeMat m, UnityEngine.Vector3 bottom, float width, float depth, float height,
            SiegeMat? snow = null)
        {
            var c00 = bottom + V(-width / 2f, 0f, -depth / 2f);
            var c11 = bottom + V(width / 2f, 0f, depth / 2f);
            var c10 = bottom + V(-width / 2f, 0f, depth / 2f);
            var c01 = bottom + V(width / 2f, 0f, -depth / 2f);
            var apex = bottom + V(0f, height, 0f);
            b.Tri(m, c00, apex, c01);
            b.Tri(m, c01, apex, c11);
            b.Tri(m, c11, apex, c10);
            b.Tri(m, c10, apex, c00);
            b.Quad(m, c00, c01, c11, c10);
            if (snow.HasValue)
            {
                var fold = V(0f, 0.1f, 0f);
                var mid0 = UnityEngine.Vector3.Lerp(apex, c00, 0.5f) + fold;
                var mid1 = UnityEngine.Vector3.Lerp(apex, c01, 0.5f) + fold;
                var mid2 = UnityEngine.Vector3.Lerp(apex, c11, 0.5f) + fold;
                var mid3 = UnityEngine.Vector3.Lerp(apex, c10, 0.5f) + fold;
                b.Tri(snow.Value, mid0, apex + fold, mid1);
                b.Tri(snow.Value, mid1, apex + fold, mid2);
                b.Tri(snow.Value, mid2, apex + fold, mid3);
                b.Tri(snow.Value, mid3, apex + fold, mid0);
            }
        }

        /// <summary>
        /// The rock is a ring of seven vertices joined to an off-centre top point and to a bottom
        /// point 0.6 of size.y below centre. Each vertex's radius and height jitter come from Hash
        /// with the seed, so a seed always produces the same shape.
        /// </summary>
        private static void Rock(Batch b, SiegeMat m, UnityEngine.Vector3 center, UnityEngine.Vector3 size, int seed)
        {
            var top = center + V(0.13f * size.x, size.y, -0.1f * size.z);
            var bot = center - V(0f, size.y * 0.6f, 0f);
            for (var i = 0; i < 7; i++)
            {
                var a0 = i * Mathf.PI * 2f / 7f;
                var a1 = (i + 1) * Mathf.PI * 2f / 7f;
                // The last sector wraps to vertex 0 and reuses its hashes, so the ring closes
                // without a seam.
                var i2 = i + 1 == 7 ? 0 : i + 1;
                var r0 = ScaffoldHeight + Hash(i, seed) * 0.25f;
                var r1 = ScaffoldHeight + Hash(i2, seed) * 0.25f;
                var v0 = center + V(Mathf.Cos(a0) * size.x * r0,
                    size.y * (Hash(i, seed + 1) - 0.5f) * 0.4f, Mathf.Sin(a0) * size.z * r0);
                var v1 = center + V(Mathf.Cos(a1) * size.x * r1,
                    size.y * (Hash(i2, seed + 1) - 0.5f) * 0.4f, Mathf.Sin(a1) * size.z * r1);
                b.Tri(m, v0, top, v1);
                b.Tri(m, v1, bot, v0);
            }
        }

        private static void Banner(Batch b, UnityEngine.Vector3 top, float width, float height, UnityEngine.Vector3 facing)
        {
            // The horizontal direction across the banner's face; it is perpendicular to both world
            // up and facing.
            var across = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, facing).normalized;
            var local = facing.normalized * 0.03f;
            var tl = top - across * width / 2f;
            var tr = top + across * width / 2f;
            var bl = tl + UnityEngine.Vector3.down * height * 0.82f;
            var br = tr + UnityEngine.Vector3.down * height * 0.82f;
            var fork = top + UnityEngine.Vector3.down * height;
            // The cloth is drawn twice, 0.03 in front of and behind the centre plane, with
            // opposite windings so it shows from both sides. The rectangle covers 82% of the
            // height and a triangle tapers the rest to a point.
            foreach (var s in new[] { 1f, -1f })
            {
                var off = local * s;
                if (s < 0f)
                {
                    b.Quad(SiegeMat.Cloth, tl + off, tr + off, br + off, bl + off);
                    b.Tri(SiegeMat.Cloth, bl + off, br + off, fork + off);
                }
                else
                {
                    b.Quad(SiegeMat.Cloth, tr + off, tl + off, bl + off, br + off);
                    b.Tri(SiegeMat.Cloth, br + off, bl + off, fork + off);
                }
                // A gold diamond centred 42% down, set 1.6 times further out than the cloth on its
                // side, with half-height 0.17 of the height and half-width 0.22 of the width.
                var dev = top + UnityEngine.Vector3.down * height * 0.42f + off * 1.6f;
                var up = UnityEngine.Vector3.up * height * 0.17f;
                var right = across * width * 0.22f;
                if (s < 0f)
                {
                    b.Quad(SiegeMat.Gold, dev + up, dev + right, dev - up, dev - right);
                }
                else
                {
                    b.Quad(SiegeMat.Gold, dev + up, dev - right, dev - up, dev + right);
                }
            }
            // A timber crossbar along the top edge that overhangs 0.15 on each side.
            Beam(b, SiegeMat.Timber, tl - across * 0.15f, tr + across * 0.15f, 0.1f, 0.1f);
        }

        private static void FlagPole(Batch b, UnityEngine.Vector3 bottom, float height, float bannerWidth, UnityEngine.Vector3 facing)
        {
            Log(b, SiegeMat.Timber, bottom, bottom + UnityEngine.Vector3.up * height, 0.09f, 6);
            // The banner hangs 0.25 below the pole top and is shifted sideways by half its width
            // plus 0.1, so its near edge stays 0.1 clear of the pole's axis. Its height is
            // bannerWidth times StoneDoorHalf.
            Banner(b, bottom + UnityEngine.Vector3.up * (height - 0.25f)
                + UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, facing).normalized * (bannerWidth * 0.5f + 0.1f),
                bannerWidth, bannerWidth * StoneDoorHalf, facing);
        }
        #endregion
    }
}
