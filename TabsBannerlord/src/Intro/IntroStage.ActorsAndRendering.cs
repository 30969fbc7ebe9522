/*
 * Builds the intro stage's scenery, characters, camera and lights, and renders them offscreen on a
 * dedicated layer. BuildSpace makes a noise-displaced planet inside a sea sphere, both from cached
 * icosphere meshes, and a shell of star quads. BuildActors is an iterator that asks
 * Options.MakeBody for each role, measures hero heads and arms soldiers, yielding a label after
 * each actor. Render takes over the global RenderSettings and other lights' culling masks for one
 * Camera.Render call and restores both afterwards. Every mesh created here is added to _owned,
 * which Dispose destroys along with Root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TabsBannerlord.MapPresentation;
using TabsBannerlord.SiegePresentation;
using UnityEngine;
using UnityEngine.Rendering;

#nullable disable

namespace TabsBannerlord.Intro
{
    public sealed partial class IntroStage : IDisposable
    {
        #region build
        private void BuildSpace()
        {
            var land = _propsGeometry.TintedMaterial(SiegeMat.Meadow, new Color(0.8f, 1.05f, 0.7f), "planet land");
            var sea = _propsGeometry.TintedMaterial(SiegeMat.Snow, new Color(0.22f, 0.45f, 0.85f), "planet sea",
                new Color(0.03f, 0.07f, 0.16f));
            var starTint = _propsGeometry.TintedMaterial(SiegeMat.Snow, Color.white, "star", new Color(2f, 2f, 2.1f));

            // The radius function receives a unit direction and returns that vertex's distance
            // from the centre, so land rises wherever the result exceeds the sea's 40.5.
            _planet = Sphere("Planet", _space, 40f, land, 4,
                d =>
                {
                    // Two Perlin octaves, a broad one weighted 0.75 and a finer one weighted 0.35,
                    // give r roughly between 0 and 1.1.
                    var r = Mathf.PerlinNoise(d.x * 1.7f + 3.1f, d.z * 1.7f + d.y * 0.9f + 1.3f) * 0.75f
                          + Mathf.PerlinNoise(d.x * 4f + 9f, d.y * 4f + d.z * 2f) * 0.35f;
                    // m is the cosine between this direction and Continent, clamped to zero on the
                    // far hemisphere, so the squared bonus lifts land only around that direction.
                    var m = Mathf.Max(0f, Vector3.Dot(d, Continent));
                    r += m * m * 0.55f;

                    // Relief floored at -1.5, then the whole thing softened toward the mean.
                    var raw = 40f + Mathf.Max((r - 0.62f) * 9f, -1.5f) + m * m * 3.2f;
                    // Halving the offset from 40.5 flattens relief: with r = 0.62 and m = 0, raw
                    // is 40 and the result 40.25, under water; the deepest raw value of 38.5
                    // becomes 39.5.
                    return 40.5f + (raw - 40.5f) * 0.5f;
                });
            // The sea is parented to the planet so both turn together, and a null radius function
            // makes it a uniform sphere of 40.5.
            _ocean = Sphere("Sea", _planet, 40.5f, sea, 4, null);

            // A fixed seed gives the same star field on every build.
            var rng = new System.Random(9);
            var positions = new List<Vector3>();
            var normals = new List<Vector3>();
            var indices = new List<int>();
            // Rejection sampling in the unit cube keeps points inside the ball but away from its
            // centre, so directions stay uniform and normalizing is stable; rejected tries add no
            // star, so fewer than 900 are made.
            for (var i = 0; i < 900; i++)
            {
                var p = new Vector3((float)rng.NextDouble() * 2 - 1, (float)rng.NextDouble() * 2 - 1, (float)rng.NextDouble() * 2 - 1);
                if (p.sqrMagnitude < 0.05f || p.sqrMagnitude > 1f) continue;
                p = p.normalized * 1500f;
                // Most stars get a half-size from 1.4 to 3.6; about one in ten reaches up to 6.4.
                var size = 1.4f + (float)rng.NextDouble() * (rng.NextDouble() < 0.1 ? 5f : 2.2f);
                // The helper axis switches to forward near the poles because a cross product with
                // a nearly parallel up vector would collapse.
                var right = Vector3.Cross(p.normalized, Mathf.Abs(p.normalized.y) > 0.9f ? Vector3.forward : Vector3.up).normalized * size;
                var up = Vector3.Cross(right.normalized, p.normalized) * size;
                var b = positions.Count;
                positions.Add(p - right - up);
                positions.Add(p + right - up);
                positions.Add(p + right + up);
                positions.Add(p - right + up);
                indices.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
                // Normals point at the centre so the quads are lit as facing a viewer inside the
                // shell.
                normals.Add(-p.normalized); normals.Add(-p.normalized); normals.Add(-p.normalized); normals.Add(-p.normalized);
            }
            var mesh = new Mesh { name = "Intro stars" };
            mesh.SetVertices(positions);
            mesh.SetNormals(normals);
            mesh.SetTriangles(indices, 0);
            // Stars sit at radius 1500, so a 3100-wide box (extents 1550) encloses the shell plus
            // the largest quads.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 3100f);
            _owned.Add(mesh);
            var g = new GameObject("Stars") { layer = Options.Layer };
            g.transform.SetParent(_space, false);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = g.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = starTint;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            _stars = g.transform;
        }

        /// <summary>
        /// Flattens the cached icosphere into one vertex per triangle corner so each face gets its
        /// own normal and UVs, while heights are computed once per shared vertex so neighbouring
        /// faces still meet without cracks. A null radius gives a plain sphere of radius r; smooth
        /// uses the unit directions as normals instead of recalculated face normals.
        /// </summary>
        private Transform Sphere(string name, Transform parent, float r, Material material, int subdivisions,
            Func<Vector3, float> radius, bool smooth = false)
        {
            Icosphere(subdivisions, out var verts, out var tris);
            var positions = new Vector3[tris.Count];
            var uv = new Vector2[tris.Count];
            var indices = new int[tris.Count];
            var height = new float[verts.Count];
            // Icosphere vertices are unit directions, so one radius per direction turns them into
            // surface points.
            for (var i = 0; i < verts.Count; i++) height[i] = radius == null ? r : radius(verts[i]);
            for (var i = 0; i < tris.Count; i++)
            {
                var d = verts[tris[i]];
                positions[i] = d * height[tris[i]];
                indices[i] = i;
            }
            // Triplanar coordinates: each flat face is projected down its normal's dominant axis, so the
            // texture never stretches as it meets the poles and needs no seam at the date line.
            for (var f = 0; f + 2 < tris.Count; f += 3)
            {
                // The sum of the face's three directions points roughly along its normal; its
                // largest absolute component chooses the projection plane.
                var n = verts[tris[f]] + verts[tris[f + 1]] + verts[tris[f + 2]];
                var ax = Mathf.Abs(n.x); var ay = Mathf.Abs(n.y); var az = Mathf.Abs(n.z);
                for (var i = f; i < f + 3; i++)
                {
                    var d = verts[tris[i]];
                    // UVs come from the unit direction rather than the scaled position, so texture
                    // tiling is the same on the sea and the planet regardless of radius.
                    uv[i] = ax >= ay && ax >= az ? new Vector2(d.z, d.y) * 2.5f
                          : ay >= az ? new Vector2(d.x, d.z) * 2.5f
                          : new Vector2(d.x, d.y) * 2.5f;
                }
            }

            var mesh = new Mesh { name = "Intro " + name };
            // Sixteen-bit indices stop at 65535; subdivision 5 gives 20480 triangles and 61440
            // vertices, still under the limit, while subdivision 6 needs 32-bit.
            if (positions.Length > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.vertices = positions;
            mesh.uv = uv;
            mesh.triangles = indices;
            if (smooth)
            {
                var normals = new Vector3[tris.Count];
                for (var i = 0; i < tris.Count; i++) normals[i] = verts[tris[i]];
                mesh.normals = normals;
            }
            else mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            _owned.Add(mesh);
            var g = new GameObject(name) { layer = Options.Layer };
            g.transform.SetParent(parent, false);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>().sharedMaterial = material;
            return g.transform;
        }

        /// <summary>
        /// Builds a unit icosphere by splitting every triangle into four per level, giving 20 ×
        /// 4^subdivisions triangles. Results are cached per level in Icospheres and the same list
        /// instances are handed to every caller, so callers must treat them as read-only.
        /// </summary>
        private static void Icosphere(int subdivisions, out List<Vector3> vertices, out List<int> triangles)
        {
            if (Icospheres.TryGetValue(subdivisions, out var cached)) { vertices = cached.Key; triangles = cached.Value; return; }

            // phi is the golden ratio; the twelve cyclic permutations of (±1, ±phi, 0) are the
            // corners of an icosahedron.
            var phi = (1f + Mathf.Sqrt(5f)) / 2f;
            var verts = new List<Vector3>
            {
                new Vector3(-1, phi, 0), new Vector3(1, phi, 0), new Vector3(-1, -phi, 0), new Vector3(1, -phi, 0),
                new Vector3(0, -1, phi), new Vector3(0, 1, phi), new Vector3(0, -1, -phi), new Vector3(0, 1, -phi),
                new Vector3(phi, 0, -1), new Vector3(phi, 0, 1), new Vector3(-phi, 0, -1), new Vector3(-phi, 0, 1)
            };
            // Normalizing moves the corners onto the unit sphere.
            for (var i = 0; i < verts.Count; i++) verts[i] = verts[i].normalized;
            var tris = new List<int>
            {
                0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11, 1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8,
                3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9, 4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1
            };
            for (var s = 0; s < subdivisions; s++)
            {
                var next = new List<int>();
                // The midpoint cache lives for one level, so an edge shared by two triangles gets
                // a single new vertex.
                var cache = new Dictionary<long, int>();
                Func<int, int, int> mid = (a, b) =>
                {
                    // The smaller index goes in the high 32 bits, so (5, 11) and (11, 5) both map
                    // to (5 << 32) | 11.
                    var key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                    if (cache.TryGetValue(key, out var found)) return found;
                    // The midpoint is normalized back onto the unit sphere.
                    verts.Add(((verts[a] + verts[b]) * 0.5f).normalized);
                    cache[key] = verts.Count - 1;
                    return verts.Count - 1;
                };
                for (var i = 0; i < tris.Count; i += 3)
                {
                    var a = tris[i]; var b = tris[i + 1]; var c = tris[i + 2];
                    var ab = mid(a, b); var bc = mid(b, c); var ca = mid(c, a);
                    // Three corner triangles and the middle one, each keeping the parent's winding
                    // order.
                    next.AddRange(new[] { a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca });
                }
                tris = next;
            }
            Icospheres[subdivisions] = new KeyValuePair<List<Vector3>, List<int>>(verts, tris);
            vertices = verts;
            triangles = tris;
        }

        /// <summary>
        /// Nothing is created until the caller enumerates; each yield reports the actor just
        /// attempted so the work can be spread out and shown as progress. With no MakeBody factory
        /// nothing is built. A failed actor is left out of its list but its label is still yielded.
        /// </summary>
        private IEnumerable<string> BuildActors()
        {
            if (Options.MakeBody == null) yield break;

            _hero = Actor(IntroRole.Hero, 0, 1.9f, "Hero");
            yield return "the hero";

            // Missing variants fall back along a chain: rags to the hero, the young hero to rags,
            // which may itself be the hero.
            _rags = Actor(IntroRole.HeroRags, 0, 1.9f, "Hero in rags") ?? _hero;
            yield return "the hero in rags";

            _young = Actor(IntroRole.HeroYoung, 0, 1.68f, "Hero at eighteen") ?? _rags;
            yield return "the hero at eighteen";

            _parent = Actor(IntroRole.Parent, 0, 1.95f, "Parent");
            yield return "the parent";

            for (var i = 0; i < 2; i++)
            {
                var a = Actor(IntroRole.Thug, i, 2f, "Thug " + i);
                if (a != null) _thugs.Add(a);
                yield return "a thug";
            }

            for (var i = 0; i < Options.Fallen; i++)
            {
                var a = Actor(IntroRole.Fallen, i, 1.9f, "Fallen " + i);
                if (a != null) _fallen.Add(a);
                yield return "the fallen";
            }

            for (var i = 0; i < Options.Attackers; i++)
            {
                // Worked through: attacker 0 gets kind 1 with a shield, 1 gets kind 4 without, 2
                // gets kind 2 with, 3 gets kind 1 without, and so on.
                var a = Actor(IntroRole.Attacker, i, 1.9f, "Attacker " + i);
                if (a != null)
                {
                    // Alternate weapons and shields down the line.
                    Arm(a, i % 3 == 0 ? 1 : i % 3 == 1 ? 4 : 2, i % 2 == 0);
                    _attackers.Add(a);
                }
                yield return "an attacker";
            }

            for (var i = 0; i < Options.Defenders; i++)
            {
                var a = Actor(IntroRole.Defender, i, 1.9f, "Defender " + i);
                if (a != null)
                {
                    // Defenders alternate kind 3 on even indices and kind 2 on odd ones, never
                    // with a shield.
                    Arm(a, i % 2 == 0 ? 3 : 2, false);
                    _defenders.Add(a);
                }
                yield return "a defender";
            }

        }

        /// <summary>
        /// Kind 3 clones _p.Bow, 2 _p.Spear, 1 _p.Sword and any other value _p.Axe. The clones are
        /// parented under _actorsRoot, hidden and moved to the intro layer, so only the intro
        /// camera sees them once shown.
        /// </summary>
        private void Arm(IntroActor a, int kind, bool shield)
        {
            var socket = kind == 3 ? _p.Bow : kind == 2 ? _p.Spear : kind == 1 ? _p.Sword : _p.Axe;
            a.Weapon = UnityEngine.Object.Instantiate(socket.gameObject, _actorsRoot, false).transform;
            a.Weapon.gameObject.SetActive(false);
            SetLayer(a.Weapon.gameObject);
            a.WeaponKind = kind;
            if (shield)
            {
                a.OffHand = UnityEngine.Object.Instantiate(_p.Shield.gameObject, _actorsRoot, false).transform;
                a.OffHand.gameObject.SetActive(false);
                SetLayer(a.OffHand.gameObject);
            }
        }

        /// <summary>
        /// Wraps a body from Options.MakeBody in an IntroActor, recording the name in Missing and
        /// returning null when the body or model is null or anything throws. It stores a head-top
        /// offset for every actor, measures the mesh for hero roles only, then hides the actor and
        /// adds it to _actors.
        /// </summary>
        private IntroActor Actor(IntroRole role, int index, float height, string name)
        {
            try
            {
                var body = Options.MakeBody(role, index, _actorsRoot, Root);
                if (body == null || body.Model == null) { Missing.Add(name); return null; }
                var actor = new IntroActor(_actorsRoot, body.Model, body.Height, height, name) { Bake = body.Bake };
                SetLayer(actor.Root.gameObject);

                // The head transform is usually not the top of the head: with a hat the crown is far above,
                // and with long hair the fringe hangs below. Measure the head geometry itself.
                var fromPelvis = actor.Head == null ? 0f : actor.Root.InverseTransformPoint(actor.Head.position).y;
                // Without a mesh measurement the head top is the gap from the head bone to the
                // actor's height, clamped to 0.1 to 45% of height; e.g. height 1.9 with the bone
                // at 1.6 gives 0.3. With no head bone it is 0.25.
                var headTop = actor.Head == null ? 0.25f : Mathf.Clamp(actor.Height - fromPelvis, 0.1f, actor.Height * 0.45f);
                var note = "";
                if (role == IntroRole.Hero || role == IntroRole.HeroRags || role == IntroRole.HeroYoung)
                {
                    if (MeasureHead(actor, out var measured, out var radius))
                    {
                        // With no head bone there is no offset to take, so the measured crown is
                        // stored whole in _headCrown.
                        if (actor.Head != null) headTop = Mathf.Clamp(measured - fromPelvis, 0.1f, actor.Height * 0.45f);
                        else _headCrown[actor] = measured;
                        note = "; head top " + measured.ToString("0.00") + " of " + actor.Height.ToString("0.00");
                        if (!float.IsNaN(radius))
                        {
                            // The head prop scale follows the measured skull radius and is clamped
                            // to 0.4 to 1.6.
                            _headSize[actor] = Mathf.Clamp(0.65f * radius / HeadPropsFit, 0.4f, 1.6f);
                            note += ", radius " + radius.ToString("0.000") + ", props at " + _headSize[actor].ToString("0.00");
                        }
                    }
                }
                _headTop[actor] = headTop;
                // _actors is still empty only for the first successfully built actor, so only that
                // one writes a head description to Notes.
                if (_actors.Count == 0) Notes.Add(name + " head: " + actor.Poser.DescribeHead() + note);
                actor.Show(false);
                _actors.Add(actor);
                return actor;
            }
            catch (Exception e)
            {
                Missing.Add(name + ": " + e.Message);
                return null;
            }
        }

        /// <summary>True when the transform or one of its parents below the model carries a GooglyEye
        /// component.</summary>
        private static bool OnGooglyEye(Transform t, Transform model)
        {
            // The walk stops before the model, so the model itself is never checked, and matching
            // is by type name alone.
            for (var p = t; p != null && p != model; p = p.parent)
                foreach (var c in p.GetComponents<MonoBehaviour>())
                    if (c != null && c.GetType().Name == "GooglyEye") return true;
            return false;
        }

        /// <summary>Pelvis-to-crown in metres, measured from the head's own mesh, plus the radius of the
        /// skull ring just below the crown.</summary>
        private bool MeasureHead(IntroActor a, out float headTop, out float headRadius)
        {
            // NaN marks each output as not measured; the radius can stay NaN even when the method
            // returns true.
            headTop = headRadius = float.NaN;
            var kept = new List<Vector3>();
            var model = a.Model.transform;
            var root = a.Root;
            var found = a.Head != null;
            var axis = found ? root.InverseTransformPoint(a.Head.position) : Vector3.zero;
            // Only points within 16% of height of the head bone's vertical line and no lower than
            // 15% of height below the bone count; e.g. height 1.9 gives a 0.304 radius and a floor
            // 0.285 below. With no bone, anything above 60% of height counts.
            var capR = 0.16f * a.Height;
            var floor = found ? axis.y - 0.15f * a.Height : 0.6f * a.Height;
            var top = float.NaN;
            // A world point counts, in the actor's root space, when it lies above the floor and
            // within capR of the head's vertical axis (anywhere when no head bone was found).
            void Point(Vector3 world)
            {
                var p = root.InverseTransformPoint(world);
                if (p.y < floor || found && (p.x - axis.x) * (p.x - axis.x) + (p.z - axis.z) * (p.z - axis.z) > capR * capR) return;
                kept.Add(p);
                if (float.IsNaN(top) || p.y > top) top = p.y;
            }
            // Both the stage root and the actor root are switched on while measuring, and their
            // own activeSelf flags are put back in the finally block.
            var activeSelf = Root.activeSelf;
            var rootActiveSelf = root.gameObject.activeSelf;
            var mesh = new Mesh { name = "Intro head measure" };
            // One scratch mesh is reused for every skinned renderer and added to _owned so Dispose
            // destroys it.
            _owned.Add(mesh);
            try
            {
                Root.SetActive(true);
                root.gameObject.SetActive(true);
                var local = new List<Vector3>();
                foreach (var pull in model.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    if (!pull.enabled || pull.sharedMesh == null) continue;
                    var k = model.localScale;
                    var s = pull.transform.lossyScale.x;
                    local.Clear();
                    try
                    {
                        // BakeMesh includes the renderer's scale, so the model is shrunk by the
                        // renderer's lossy x scale (a 2 becomes 1/2) to bake at unit scale. The
                        // points are then taken into model-local space, which stays valid after
                        // the scale is restored.
                        if (s > 1e-6f && Mathf.Abs(s - 1f) > 1e-5f) model.localScale = k / s;
                        pull.BakeMesh(mesh);
                        var asRest = model.worldToLocalMatrix * Matrix4x4.TRS(pull.transform.position, pull.transform.rotation, Vector3.one);
                        foreach (var v in mesh.vertices) local.Add(asRest.MultiplyPoint3x4(v));
                    }
                    finally { model.localScale = k; }
                    // Points are converted to world space only after the model's scale is
                    // restored, then filtered by Point.
                    foreach (var p in local) Point(model.TransformPoint(p));
                }
                // Rigid meshes contribute the top and the four sides of their bounds.
                foreach (var f in model.GetComponentsInChildren<MeshRenderer>())
                    if (f.enabled && !OnGooglyEye(f.transform, model))
                    {
                        // Rigid meshes add the top centre and the four side midpoints of their
                        // world bounds.
                        var b = f.bounds;
                        Point(new Vector3(b.center.x, b.max.y, b.center.z));
                        foreach (var d in new[] { Vector3.right * b.extents.x, Vector3.left * b.extents.x, Vector3.forward * b.extents.z, Vector3.back * b.extents.z })
                            Point(b.center + d);
                    }

            }
            catch (Exception) { top = float.NaN; }
            finally
            {
                // Activation is restored in reverse order, even when measuring throws; an
                // exception clears top so the method returns false.
                root.gameObject.SetActive(rootActiveSelf);
                Root.SetActive(activeSelf);
            }
            if (float.IsNaN(top)) return false;
            headTop = top;
            const float stack = 0.07f;
            // The skull ring is the band from 1% to 7% of height below the crown; at height 1.9,
            // from 0.019 to 0.133 below.
            var upper = top - 0.01f * a.Height;
            var lower = top - stack * a.Height;
            // Of the skullcap vertices, the distances from the vertical axis through their own centroid.
            var pts = kept.Where(p => p.y > lower && p.y <= upper).ToList();
            // With fewer than six ring points the radius stays NaN, though the crown is still
            // reported.
            if (pts.Count >= 6)
            {
                var cx = pts.Average(p => p.x);
                var cz = pts.Average(p => p.z);
                var ring = pts.Select(p => Mathf.Sqrt((p.x - cx) * (p.x - cx) + (p.z - cz) * (p.z - cz))).OrderBy(d => d).ToList();
                // This takes the 90th-percentile distance to trim stray points: with 20 points,
                // ceil(18) − 1 picks index 17, the 18th smallest.
                headRadius = ring[Mathf.Clamp(Mathf.CeilToInt(ring.Count * 0.9f) - 1, 0, ring.Count - 1)];
            }
            return true;
        }

        private void BuildCameraAndLights()
        {
            // The camera stays disabled so it draws only when Render calls Camera.Render; it sees
            // just the intro layer, and its far plane of 3200 reaches the star shell at 1500.
            var cameraObject = new GameObject("Intro camera") { layer = Options.Layer };
            cameraObject.transform.SetParent(Root.transform, false);
            Camera = cameraObject.AddComponent<Camera>();
            Camera.enabled = false;
            Camera.cullingMask = 1 << Options.Layer;
            Camera.clearFlags = CameraClearFlags.SolidColor;
            Camera.nearClipPlane = 0.06f;
            Camera.farClipPlane = 3200f;
            Camera.allowHDR = false;
            Camera.useOcclusionCulling = false;
            Camera.depth = 90f;

            var sun = new GameObject("Intro sun light") { layer = Options.Layer };
            sun.transform.SetParent(Root.transform, false);
            _sun = sun.AddComponent<Light>();
            _sun.type = LightType.Directional;
            _sun.cullingMask = 1 << Options.Layer;
            _sun.shadows = LightShadows.Soft;
            _sun.shadowStrength = 0.8f;

            var glow = new GameObject("Intro glow light") { layer = Options.Layer };
            glow.transform.SetParent(Root.transform, false);
            _glow = glow.AddComponent<Light>();
            _glow.type = LightType.Point;
            _glow.cullingMask = 1 << Options.Layer;
            _glow.shadows = LightShadows.None;
            _glow.enabled = false;

            // A copy of the shadow material is darkened to near-black ink, and only properties the
            // shader actually has are set, so it works whichever colour and smoothness names it
            // uses.
            _black = Own(new Material(_propsGeometry.MaterialFor(SiegeMat.Shadow)) { name = "Intro silhouette" });
            var ink = new Color(0.012f, 0.008f, 0.01f);
            _black.color = ink;
            if (_black.HasProperty("_BaseColor")) _black.SetColor("_BaseColor", ink);
            if (_black.HasProperty("_Glossiness")) _black.SetFloat("_Glossiness", 0f);
            if (_black.HasProperty("_Smoothness")) _black.SetFloat("_Smoothness", 0f);
            if (_black.HasProperty("_SpecColor")) _black.SetColor("_SpecColor", Color.black);
            if (_black.HasProperty("_EmissionColor")) _black.SetColor("_EmissionColor", Color.black);
            if (_black.HasProperty("_MainTex")) _black.SetTexture("_MainTex", null);
        }
        #endregion

        #region rendering
        /// <summary>Re-bake the actors whose pose changed since the last render.</summary>
        public void BeforeRender()
        {
            // PoseDirty is cleared before baking, so a failing bake is not retried on the next
            // frame; on an exception the message goes to Error and Bake is nulled, so that actor
            // is never baked again.
            foreach (var a in _actors)
                if (a.Bake != null && a.PoseDirty && a.Root.gameObject.activeInHierarchy)
                {
                    a.PoseDirty = false;
                    try { a.Bake(); }
                    catch (Exception e) { Error = a.Root.name + ": " + e.Message; a.Bake = null; }
                }
        }

        /// <summary>Assign the scene's ambience and fog to the global RenderSettings for one render.</summary>
        public void ApplyRenderSettings()
        {
            // The ambient probe is built from the same colour as the flat ambient so probe-lit
            // objects match.
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = _ambient;
            var probe = new SphericalHarmonicsL2();
            probe.AddAmbientLight(_ambient);
            RenderSettings.ambientProbe = probe;
            RenderSettings.fog = _fog;
            RenderSettings.fogColor = _fogColor;
            RenderSettings.fogMode = FogMode.Exponential;
            RenderSettings.fogDensity = _fogDensity;
        }

        /// <summary>Keep every other light in the scene off the intro's layer, then put their culling masks
        /// back as they were.</summary>
        public void IsolateLights(bool isolate)
        {
            // Isolating saves each foreign light's mask in _foreignMasks at the same index as the
            // light in _foreign, then clears the intro layer bit. Restoring writes the masks back
            // by index, skipping lights destroyed meanwhile, and does nothing if nothing was
            // isolated.
            var layer = 1 << Options.Layer;
            if (isolate)
            {
                _foreign = UnityEngine.Object.FindObjectsOfType<Light>().Where(l => l != null && (Root == null || !l.transform.IsChildOf(Root.transform))).ToList();
                _foreignMasks.Clear();
                foreach (var light in _foreign) { _foreignMasks.Add(light.cullingMask); light.cullingMask = light.cullingMask & ~layer; }
            }
            else if (_foreign != null)
            {
                for (var i = 0; i < _foreign.Count; i++)
                    if (_foreign[i] != null) _foreign[i].cullingMask = _foreignMasks[i];
                _foreign = null;
            }
        }

        /// <summary>Render one frame into the target at the target's own aspect ratio.</summary>
        public void Render(RenderTexture target)
        {
            // Nothing is drawn once Dispose has cleared Root or without a camera or target.
            if (Root == null || Camera == null || target == null) return;

            // This scene owns the global RenderSettings for the duration; the previous values are
            // restored exactly afterwards.
            var savedAmbientMode = RenderSettings.ambientMode;
            var savedAmbientLight = RenderSettings.ambientLight;
            var savedAmbientProbe = RenderSettings.ambientProbe;
            var savedFog = RenderSettings.fog;
            var savedFogColor = RenderSettings.fogColor;
            var savedFogMode = RenderSettings.fogMode;
            var savedFogDensity = RenderSettings.fogDensity;
            var savedActive = Root.activeSelf;
            IsolateLights(true);
            try
            {
                // Root is activated before BeforeRender because that method skips actors not
                // active in the hierarchy.
                Root.SetActive(true);
                BeforeRender();
                ApplyRenderSettings();
                Camera.targetTexture = target;
                // Aspect comes from the target itself, e.g. 1920 × 1080 gives about 1.78.
                Camera.aspect = (float)target.width / target.height;
                Camera.Render();
            }
            finally
            {
                // Detaching the target and restoring every saved setting runs even when rendering
                // throws.
                Camera.targetTexture = null;
                RenderSettings.ambientMode = savedAmbientMode;
                RenderSettings.ambientLight = savedAmbientLight;
                RenderSettings.ambientProbe = savedAmbientProbe;
                RenderSettings.fog = savedFog;
                RenderSettings.fogColor = savedFogColor;
                RenderSettings.fogMode = savedFogMode;
                RenderSettings.fogDensity = savedFogDensity;
                IsolateLights(false);
                Root.SetActive(savedActive);
            }
        }

        public void Dispose()
        {
            // Lights are restored first, since IsolateLights needs Root for nothing here but must
            // run before Root is destroyed and nulled; Ready is cleared at the end.
            IsolateLights(false);
            if (Root != null) Root.SetActive(false);
            _propsGeometry?.DisposeIntroMaterials();
            _propsGeometry?.Dispose();
            _townGeometry?.Dispose();
            _siegeGeometry?.Dispose();
            _map?.Dispose();
            foreach (var o in _owned) Destroy(o);
            _owned.Clear();
            Destroy(Root);
            Root = null;
            Ready = false;
        }
        #endregion

        #region utilities
        private static void Destroy(UnityEngine.Object o)
        {
            if (o == null) return;
            // Object.Destroy is deferred and may only be used in play mode; outside it
            // DestroyImmediate is required.
            if (Application.isPlaying) UnityEngine.Object.Destroy(o);
            else UnityEngine.Object.DestroyImmediate(o);
        }
        #endregion
    }
}
