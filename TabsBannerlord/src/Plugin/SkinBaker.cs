/*
 * Replaces each enabled skinned renderer of a model with an ordinary MeshRenderer whose mesh is
 * re-posed on demand, so a pose can be frozen and drawn. The constructor turns off detail levels
 * beyond the first and their LOD groups, then builds a hidden holder with its own mesh for each
 * skin and hides the skin. Bake then fills each mesh, either by CPU skinning from the mesh's own
 * data or by BakeMesh with the scale root briefly rescaled. On the first bake it writes a line per
 * skin to Report. An exception during a bake undoes the constructor's changes and marks the baker
 * failed, after which Bake does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    internal sealed class SkinBaker : IDisposable
    {
        /// <summary>
        /// Transform whose localScale Bake divides while BakeMesh runs; every path out of Bake and
        /// Describe sets it back to the value read at the start.
        /// </summary>
        private readonly Transform _scaleRoot;
        private readonly List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// Only the renderers and groups this class switched off are recorded, so Revert re-enables
        /// exactly those and no others.
        /// </summary>
        private readonly List<Renderer> _hiddenLevels = new List<Renderer>();
        private readonly List<LODGroup> _groups = new List<LODGroup>();
        private bool _failed;
        /// <summary>
        /// Counts Bake calls that get past its guard; only the first one writes descriptions to
        /// Report.
        /// </summary>
        private int _bakes;

        public readonly List<string> Report = new List<string>();

        public SkinBaker(GameObject model, Transform scaleRoot, int layer)
        {
            _scaleRoot = scaleRoot;

            // Only the nearest-detail level of each group is drawn.
            foreach (var group in model.GetComponentsInChildren<LODGroup>(true))
            {
                var levels = group.GetLODs();
                if (levels.Length > 1)
                {
                    // Renderers that also appear on level 0 are kept, so a renderer shared between
                    // levels is not hidden.
                    var keep = new HashSet<Renderer>(levels[0].renderers.Where(r => r != null));
                    for (var l = 1; l < levels.Length; l++)
                        foreach (var r in levels[l].renderers)
                            if (r != null && r.enabled && !keep.Contains(r)) { r.enabled = false; _hiddenLevels.Add(r); }
                }
                // The group is disabled too, so it cannot switch the hidden levels back on.
                if (group.enabled) { group.enabled = false; _groups.Add(group); }
            }

            foreach (var skin in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Disabled skins and skins without a mesh get no entry and are left exactly as
                // they are.
                if (skin == null || !skin.enabled || skin.sharedMesh == null) continue;

                // Parenting with worldPositionStays false gives the holder the skin's own local
                // space, which is the space both SkinManual and BakeMesh write vertices in.
                var holder = new GameObject("Baked " + skin.name) { hideFlags = HideFlags.HideAndDontSave, layer = layer };
                holder.transform.SetParent(skin.transform, false);
                var mesh = new Mesh { name = "Baked " + skin.name, hideFlags = HideFlags.HideAndDontSave };
                mesh.MarkDynamic();

                var entry = new Entry { Skin = skin, Holder = holder, Mesh = mesh };
                // For readable meshes this copies the topology now; otherwise the mesh stays empty
                // until the first BakeMesh.
                PrepareManual(entry);
                holder.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = holder.AddComponent<MeshRenderer>();
                r.sharedMaterials = skin.sharedMaterials;
                var properties = new MaterialPropertyBlock();   // any per-instance value
                skin.GetPropertyBlock(properties);
                if (!properties.isEmpty) r.SetPropertyBlock(properties);
                r.shadowCastingMode = skin.shadowCastingMode;
                r.receiveShadows = skin.receiveShadows;
                // Kept off until Bake has filled the mesh, so an empty mesh is never drawn; the
                // skin is switched off so the model is not drawn twice.
                r.enabled = false;
                entry.Renderer = r;
                skin.enabled = false;

                _entries.Add(entry);
            }
        }

        // Readable meshes are skinned on the CPU from their own vertices, weights and bind
        // poses instead of going through BakeMesh.
        private static void PrepareManual(Entry e)
        {
            var source = e.Skin.sharedMesh;
            var bones = e.Skin.bones;
            // Any missing or mismatched data below leaves Manual false, and Bake falls back to
            // BakeMesh for this entry.
            if (!source.isReadable || bones == null || bones.Length == 0) return;

            var bindPoses = source.bindposes;
            var weights = source.boneWeights;
            var vertices = source.vertices;
            if (bindPoses == null || bindPoses.Length != bones.Length ||
                weights == null || weights.Length != vertices.Length || vertices.Length == 0) return;
            if (bones.Any(b => b == null)) return;

            e.Manual = true;
            e.Bones = bones;
            e.BindPoses = bindPoses;
            e.Weights = weights;
            e.SourceVertices = vertices;
            e.SourceNormals = source.normals;
            // Normals whose count does not match the vertices are dropped; SkinManual then skips
            // normals and the mesh gets none.
            if (e.SourceNormals == null || e.SourceNormals.Length != vertices.Length) e.SourceNormals = null;
            e.Vertices = new Vector3[vertices.Length];
            e.Normals = new Vector3[vertices.Length];
            e.SkinMatrices = new Matrix4x4[bones.Length];

            var mesh = e.Mesh;
            mesh.indexFormat = source.indexFormat;
            // Triangles, UVs, colours and tangents are copied once here; each bake rewrites only
            // positions and normals.
            mesh.vertices = vertices;
            if (e.SourceNormals != null) mesh.normals = e.SourceNormals;
            var uv0 = new List<Vector2>(); source.GetUVs(0, uv0); if (uv0.Count == vertices.Length) mesh.SetUVs(0, uv0);
            var uv1 = new List<Vector2>(); source.GetUVs(1, uv1); if (uv1.Count == vertices.Length) mesh.SetUVs(1, uv1);
            var colors = source.colors32;
            if (colors != null && colors.Length == vertices.Length) mesh.colors32 = colors;
            var tangents = source.tangents;
            if (tangents != null && tangents.Length == vertices.Length) mesh.tangents = tangents;
            mesh.subMeshCount = source.subMeshCount;
            for (var i = 0; i < source.subMeshCount; i++)
                mesh.SetTriangles(source.GetTriangles(i), i, false);
            mesh.RecalculateBounds();
        }

        private static void SkinManual(Entry e)
        {
            // Each matrix maps a bind-pose vertex to the bone's current world pose and then into
            // holder-local space, matching where the MeshRenderer draws.
            var holderInverse = e.Holder.transform.worldToLocalMatrix;
            for (var k = 0; k < e.Bones.Length; k++)
                e.SkinMatrices[k] = holderInverse * e.Bones[k].localToWorldMatrix * e.BindPoses[k];

            var matrices = e.SkinMatrices;
            for (var i = 0; i < e.SourceVertices.Length; i++)
            {
                var w = e.Weights[i];
                var source = e.SourceVertices[i];
                var p = matrices[w.boneIndex0].MultiplyPoint3x4(source) * w.weight0;
                if (w.weight1 > 0) p += matrices[w.boneIndex1].MultiplyPoint3x4(source) * w.weight1;
                if (w.weight2 > 0) p += matrices[w.boneIndex2].MultiplyPoint3x4(source) * w.weight2;
                if (w.weight3 > 0) p += matrices[w.boneIndex3].MultiplyPoint3x4(source) * w.weight3;
                // Dividing by the weight sum renormalises the blend: weights 0.3 and 0.3 give a
                // sum of 0.6, so p / 0.6 is an even mix of both bones. A sum near zero falls back
                // to bone 0 unweighted.
                var total = w.weight0 + w.weight1 + w.weight2 + w.weight3;
                e.Vertices[i] = total > .000001f ? p / total : matrices[w.boneIndex0].MultiplyPoint3x4(source);

                if (e.SourceNormals != null)
                {
                    var sourceNormal = e.SourceNormals[i];
                    var normal = matrices[w.boneIndex0].MultiplyVector(sourceNormal) * w.weight0;
                    if (w.weight1 > 0) normal += matrices[w.boneIndex1].MultiplyVector(sourceNormal) * w.weight1;
                    if (w.weight2 > 0) normal += matrices[w.boneIndex2].MultiplyVector(sourceNormal) * w.weight2;
                    if (w.weight3 > 0) normal += matrices[w.boneIndex3].MultiplyVector(sourceNormal) * w.weight3;
                    // A normal that blends to almost zero length keeps its source direction
                    // instead of being normalised into garbage.
                    e.Normals[i] = normal.sqrMagnitude > .000000000001f ? normal.normalized : sourceNormal;
                }
            }

            e.Mesh.vertices = e.Vertices;
            if (e.SourceNormals != null) e.Mesh.normals = e.Normals;
            e.Mesh.RecalculateBounds();
        }

        public int Count => _entries.Count;
        public int ManualCount => _entries.Count(e => e.Manual);
        public bool Failed => _failed;

        public void Bake()
        {
            // Does nothing after a failure, without a scale root, or with no entries.
            if (_failed || _scaleRoot == null || _entries.Count == 0) return;
            var firstBake = _bakes++ == 0;
            // BakeMesh also copies the world scale of the object that owns the skin.
            var scale = _scaleRoot.localScale;
            try
            {
                foreach (var e in _entries)
                {
                    if (e.Skin == null || e.Mesh == null) continue;
                    if (e.Manual) SkinManual(e);
                    else
                    {
                        // Resetting first makes lossyScale below read against the original scale,
                        // not a value left by the previous entry.
                        _scaleRoot.localScale = scale;
                        var skinScale = e.Skin.transform.lossyScale.x;
                        // Only the x component is used. Example: a skin with world scale 2 under a
                        // root of scale 1 sets the root to 0.5, cancelling the scale BakeMesh
                        // would otherwise copy in.
                        if (skinScale > .000001f && Mathf.Abs(skinScale - 1f) > .00001f) _scaleRoot.localScale = scale / skinScale;
                        e.Skin.enabled = true;
                        // The skin is enabled only for the call, and finally disables it again
                        // even if BakeMesh throws.
                        try { e.Skin.BakeMesh(e.Mesh); }
                        finally { e.Skin.enabled = false; }
                        _scaleRoot.localScale = scale;
                        // An empty result fails the whole bake, sending control to the catch that
                        // reverts every entry.
                        if (e.Mesh.vertexCount == 0) throw new InvalidOperationException(e.Skin.name + " could not be baked.");
                        e.Mesh.RecalculateBounds();
                    }
                    e.Renderer.enabled = true;
                    if (firstBake) Describe(e, scale);
                }
            }
            catch (Exception ex)
            {
                // The scale is restored before Revert so the model keeps its normal size in the
                // unposed state.
                _scaleRoot.localScale = scale;
                Report.Add("BAKE FAILED: " + ex);
                Revert();
                // When no plugin instance exists the warning is skipped; the failure is still
                // recorded in Report.
                BannerlordPlugin.Instance?.Log.LogWarning("[map] the hero's body could not be posed (" + ex.Message + "); it is shown in its default pose.");
            }
            finally { _scaleRoot.localScale = scale; }
        }

        /// <summary>
        /// Adds the world bounds of a baked entry; for CPU-skinned entries it also bakes a
        /// throwaway mesh with BakeMesh, under the same scale compensation, and reports both local
        /// bounds for comparison. A failure here only adds a line and never fails the bake.
        /// </summary>
        private void Describe(Entry e, Vector3 scale)
        {
            var bounds = e.Renderer.bounds;
            Report.Add(
                $"skin '{e.Skin.name}': {(e.Manual ? "CPU-skinned" : "BakeMesh")}, {e.Mesh.vertexCount} vertices, " +
                $"world size {bounds.size.x:0.###} x {bounds.size.y:0.###} x {bounds.size.z:0.###}, centre {bounds.center}");
            if (!e.Manual) return;

            var system = new Mesh { hideFlags = HideFlags.HideAndDontSave };
            try
            {
                var skinScale = e.Skin.transform.lossyScale.x;
                if (skinScale > .000001f && Mathf.Abs(skinScale - 1f) > .00001f) _scaleRoot.localScale = scale / skinScale;
                e.Skin.enabled = true;
                e.Skin.BakeMesh(system);
                e.Skin.enabled = false;
                _scaleRoot.localScale = scale;
                system.RecalculateBounds();
                var systemBounds = system.bounds;
                var manualBounds = e.Mesh.bounds;
                Report.Add(
                    $"   local bounds: CPU {manualBounds.size} at {manualBounds.center}; " +
                    $"BakeMesh {systemBounds.size} at {systemBounds.center}");
            }
            catch (Exception ex) { Report.Add("   BakeMesh comparison failed: " + ex.Message); }
            finally
            {
                // Runs on success and failure alike, so the skin, the root scale and the temporary
                // mesh are always put back.
                e.Skin.enabled = false;
                _scaleRoot.localScale = scale;
                UnityEngine.Object.Destroy(system);
            }
        }

        /// <summary>
        /// Lazy iterator: nothing runs until the caller enumerates it. It lists every skinned
        /// renderer under the given model, disabled ones included, independently of the entries
        /// built here; the posed set is checked against each skin's own transform.
        /// </summary>
        public IEnumerable<string> DescribeSkins(Transform model, ISet<Transform> posed)
        {
            if (model == null || posed == null) yield break;
            foreach (var skin in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (skin == null) continue;
                string weights;
                var mesh = skin.sharedMesh;
                if (mesh == null) weights = "no mesh";
                else
                {
                    var per = mesh.GetBonesPerVertex();
                    // The largest per-vertex bone count over all vertices, reported as the most
                    // bones any vertex uses.
                    var bones = per.Length == 0 ? 0 : per.Max(w => (int)w);
                    weights = per.Length == 0 ? "no weights" :
                        $"{mesh.vertexCount} vertices, up to {bones} bone(s)";
                }
                yield return
                    $"skin '{skin.name}': enabled={skin.enabled}, {weights}, {skin.bones.Length} bones, " +
                    $"{skin.sharedMaterials.Count(m => m != null)} materials, posed by a character bone={posed.Contains(skin.transform)}";
            }
        }

        private void Revert()
        {
            // Setting this first stops every later Bake at its guard.
            _failed = true;
            foreach (var e in _entries)
            {
                // Entries were only made for skins that were enabled, so enabling them restores
                // their state from before construction.
                if (e.Skin != null) e.Skin.enabled = true;
                if (e.Holder != null) UnityEngine.Object.Destroy(e.Holder);
                if (e.Mesh != null) UnityEngine.Object.Destroy(e.Mesh);
            }
            _entries.Clear();
            foreach (var r in _hiddenLevels) if (r != null) r.enabled = true;
            foreach (var g in _groups) if (g != null) g.enabled = true;
        }

        /// <summary>
        /// Destroys the baked meshes and clears the entries; holders, skin enabled state and LOD
        /// state are not touched here.
        /// </summary>
        public void Dispose()
        {
            foreach (var e in _entries)
                if (e.Mesh != null) UnityEngine.Object.Destroy(e.Mesh);
            _entries.Clear();
        }

        /// <summary>
        /// Per-skin state; the arrays from Bones on are set only when Manual is true.
        /// </summary>
        private sealed class Entry
        {
            public SkinnedMeshRenderer Skin;
            public GameObject Holder;
            public MeshRenderer Renderer;
            public Mesh Mesh;
            public bool Manual;
            public Transform[] Bones;
            public Matrix4x4[] BindPoses;
            public BoneWeight[] Weights;
            /// <summary>
            /// Vertices and Normals are output buffers reused by every bake, each sized to the
            /// source vertex count.
            /// </summary>
            public Vector3[] SourceVertices, SourceNormals, Vertices, Normals;
            public Matrix4x4[] SkinMatrices;
        }
    }
}
