/*
 * Reads a binary glTF file into a tree of Unity GameObjects. Load checks the header, parses the
 * JSON chunk, finds the optional binary chunk and hands both to a Reader. The Reader builds nodes
 * recursively, starting from the chosen scene's root nodes, or from every node that is not a child
 * when there is no scene. Meshes, per-mesh material arrays, materials and textures are cached by
 * their glTF index, so each is built once however many nodes use it. A node without a mesh may be
 * filled from VanillaModels, whose files are closed after the walk even if it throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TabsBannerlord.Core.Serialization;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    /// <summary>
    /// A .glb as Unity objects: meshes with their normals and UVs, materials with their pictures,
    /// and the node tree that places them.
    ///
    /// glTF is right-handed and Unity is left-handed. A point is mirrored across the YZ plane
    /// (its x negated), node transforms are mirrored to match, and every triangle's winding is
    /// reversed so that it still faces outward.
    ///
    /// glTF's UV origin is the image's top, Unity's is its bottom, so V is flipped.
    /// </summary>
    public static class GlbScene
    {
        /// <summary>
        /// What Load returns. Triangles counts each glTF mesh once, when it is first built, plus
        /// one vanilla piece's submesh 0 for every node that places one.
        /// </summary>
        public sealed class Loaded
        {
            /// <summary>
            /// Set by Load after the Reader exists; every root node is parented under it.
            /// </summary>
            public GameObject Root;
            /// <summary>Whatever was made — for the host to destroy.</summary>
            public readonly List<UnityEngine.Object> Made = new List<UnityEngine.Object>();
            /// <summary>Whatever could not be used, and why.</summary>
            public readonly List<string> Problems = new List<string>();
            public int Triangles;
            /// <summary>
            /// Number of nodes filled by VanillaModels.TryMake.
            /// </summary>
            public int Vanilla;
        }

        /// <summary>
        /// Throws InvalidDataException on a bad header, bad chunk bounds, external buffers or
        /// out-of-range accessors. The material callback may be null, because MaterialOf checks it
        /// before calling. The name argument becomes the root object's name.
        /// </summary>
        public static Loaded Load(string path, string name, Func<string, Material> material)
        {
            // The whole file stays in memory; accessors and images are later read straight from
            // this array by offset.
            byte[] bytes = File.ReadAllBytes(path);
            // The 12-byte file header and the 8-byte JSON chunk header must both be present before
            // the chunk length and type at offsets 12 and 16 can be read.
            if (bytes.Length < 20 || BitConverter.ToUInt32(bytes, 0) != 0x46546C67)
                throw new InvalidDataException("not a .glb file");
            if (BitConverter.ToUInt32(bytes, 4) != 2) throw new InvalidDataException("not glTF 2.0");

            // JSON chunk length; its text starts at byte 20. For example, len 1000 puts the JSON
            // in bytes 20..1019, and any binary chunk header starts at 1020.
            int len = BitConverter.ToInt32(bytes, 12);
            if (BitConverter.ToUInt32(bytes, 16) != 0x4E4F534A || 20 + len > bytes.Length)
                throw new InvalidDataException("no JSON in the .glb");
            JsonObject gltf = JsonParser.Parse(Encoding.UTF8.GetString(bytes, 20, len)).AsObject;

            // binStart stays -1 when there is no binary chunk, and View then rejects every
            // accessor.
            int binStart = -1, binLength = 0;
            int bin = 20 + len;
            // The binary chunk is optional; its 8-byte header (length, then type) follows the JSON
            // directly.
            if (bin + 8 <= bytes.Length && BitConverter.ToUInt32(bytes, bin + 4) == 0x004E4942)
            {
                binLength = BitConverter.ToInt32(bytes, bin);
                binStart = bin + 8;
                if (binStart + binLength > bytes.Length) throw new InvalidDataException("the .glb is cut short");
            }

            // The constructor rejects a first buffer that names a uri before the root or any other
            // object is created.
            Reader reader = new Reader(gltf, bytes, binStart, binLength, material);
            Loaded loaded = reader.Result;
            loaded.Root = new GameObject(name);

            JsonArray scenes = gltf.GetArray("scenes");
            // The default scene comes from "scene", falling back to scene 0 when that key is
            // absent.
            JsonArray roots = scenes != null && scenes.Count > 0
                ? scenes[gltf.GetInt("scene", 0)].AsObject.GetArray("nodes")
                : null;
            if (roots == null)
            {
                // No scene at all: every node no other node claims.
                HashSet<int> claimed = new HashSet<int>();
                // Any node index listed as a child anywhere counts as claimed and is left out of
                // the roots.
                JsonArray nodes = gltf.GetArray("nodes");
                if (nodes != null)
                    foreach (JsonNode n in nodes.Items)
                    {
                        JsonArray kids = n.AsObject.GetArray("children");
                        if (kids != null)
                            foreach (JsonNode k in kids.Items) claimed.Add(k.AsInt);
                    }
                // A fresh array of plain node indices, so the loop below treats it the same as a
                // scene's "nodes" list.
                roots = new JsonArray();
                for (int i = 0; nodes != null && i < nodes.Count; i++)
                    if (!claimed.Contains(i)) roots.Add((JsonNode)i);
            }

            // The finally closes VanillaModels files whether the walk completes or throws; objects
            // made before a throw stay attached to Root.
            try
            {
                foreach (JsonNode r in roots.Items) reader.Node(r.AsInt, loaded.Root.transform, 0);
            }
            finally { VanillaModels.CloseFiles(); }
            return loaded;
        }

        /// <summary>
        /// Holds the parsed JSON and the raw bytes. Binary-chunk offsets in the JSON are relative
        /// to _binStart, and _binLength bounds them.
        /// </summary>
        private sealed class Reader
        {
            private readonly JsonObject _gltf;
            private readonly byte[] _bytes;
            private readonly int _binStart;
            private readonly int _binLength;
            private readonly Func<string, Material> _material;
            /// <summary>
            /// Shared default material for primitives with no material index; it is created once,
            /// lazily.
            /// </summary>
            private Material _plain;

            /// <summary>
            /// May hold null for a mesh with no usable primitives, so repeat lookups still return
            /// at once. _meshMaterials only gets an entry when a real mesh was built.
            /// </summary>
            private readonly Dictionary<int, Mesh> _meshes = new Dictionary<int, Mesh>();
            private readonly Dictionary<int, Material[]> _meshMaterials = new Dictionary<int, Material[]>();
            /// <summary>
            /// Keyed by glTF material index, including -1 for primitives that name none.
            /// </summary>
            private readonly Dictionary<int, Material> _materials = new Dictionary<int, Material>();
            /// <summary>
            /// May hold null for a texture that had no embedded image or failed to decode, so the
            /// work is not repeated.
            /// </summary>
            private readonly Dictionary<int, Texture2D> _textures = new Dictionary<int, Texture2D>();

            public readonly Loaded Result = new Loaded();

            public Reader(JsonObject gltf, byte[] bytes, int binStart, int binLength, Func<string, Material> material)
            {
                _gltf = gltf;
                _bytes = bytes;
                _binStart = binStart;
                _binLength = binLength;
                _material = material;

                JsonArray buffers = gltf.GetArray("buffers");
                // Only buffer 0 is checked, the buffer that a .glb's binary chunk backs.
                if (buffers != null && buffers.Count > 0 && buffers[0].AsObject.GetString("uri", null) != null)
                    throw new InvalidDataException("the .glb keeps its data in another file");
            }

            /// <summary>
            /// Makes one GameObject per glTF node and recurses into its children. A depth above 64
            /// throws, which bounds recursion on cyclic or very deep trees. A node listed under two
            /// parents is built twice.
            /// </summary>
            public void Node(int index, Transform parent, int depth)
            {
                if (depth > 64) throw new InvalidDataException("nodes nested too deep");
                JsonObject n = _gltf.GetArray("nodes")[index].AsObject;
                // A node without a name gets its index, e.g. "Node 3".
                GameObject go = new GameObject(n.GetString("name", "Node " + index));
                // worldPositionStays is false, so the local values set below are relative to the
                // parent.
                go.transform.SetParent(parent, false);

                Vector3 position = Vector3.zero, scale = Vector3.one;
                Quaternion rotation = Quaternion.identity;
                JsonArray matrix = n.GetArray("matrix");
                // A 16-entry matrix takes precedence over translation, rotation and scale; any
                // other length falls through to them.
                if (matrix != null && matrix.Count == 16)
                {
                    // glTF stores columns: list[0..15] is the 4x4, with translation in [12..14].
                    Func<int, float> m = i => (float)matrix[i].AsDouble;
                    position = new Vector3(m(12), m(13), m(14));
                    Vector3 c0 = new Vector3(m(0), m(1), m(2)), c1 = new Vector3(m(4), m(5), m(6)), c2 = new Vector3(m(8), m(9), m(10));
                    // Scale is taken as the length of each basis column, e.g. a first column of
                    // (2,0,0) gives scale.x 2.
                    scale = new Vector3(c0.magnitude, c1.magnitude, c2.magnitude);
                    // A negative determinant means the matrix contains a reflection, which is
                    // carried by the sign of x. For example, with c0=(-1,0,0), c1=(0,1,0),
                    // c2=(0,0,1), the cross product is (0,0,-1), the dot is -1, and scale.x
                    // becomes -1.
                    if (Vector3.Dot(Vector3.Cross(c0, c1), c2) < 0f) scale.x = -scale.x;
                    // Rotation is rebuilt from the normalized z and y columns; a zero scale on an
                    // axis falls back to that axis's default direction.
                    rotation = Quaternion.LookRotation(
                        scale.z != 0f ? c2 / scale.z : Vector3.forward,
                        scale.y != 0f ? c1 / scale.y : Vector3.up);
                }
                else
                {
                    // Arrays that are missing or the wrong length keep the identity defaults.
                    // glTF's x,y,z,w order matches Unity's Quaternion constructor.
                    JsonArray t = n.GetArray("translation"), r = n.GetArray("rotation"), s = n.GetArray("scale");
                    if (t != null && t.Count == 3) position = new Vector3(
                        (float)t[0].AsDouble, (float)t[1].AsDouble, (float)t[2].AsDouble);
                    if (r != null && r.Count == 4) rotation = new Quaternion(
                        (float)r[0].AsDouble, (float)r[1].AsDouble, (float)r[2].AsDouble, (float)r[3].AsDouble);
                    if (s != null && s.Count == 3) scale = new Vector3(
                        (float)s[0].AsDouble, (float)s[1].AsDouble, (float)s[2].AsDouble);
                }

                // The conjugation by the mirror, acting on a matrix rather than a vertex.
                go.transform.localPosition = new Vector3(-position.x, position.y, position.z);
                // Negating y and z reverses the turn about the y and z axes, as the x mirror
                // requires. For example, a turn of θ about y becomes a turn of -θ about y.
                go.transform.localRotation = new Quaternion(rotation.x, -rotation.y, -rotation.z, rotation.w);
                // Scale passes through unchanged, since mirroring x commutes with an axis-aligned
                // scale.
                go.transform.localScale = scale;

                int meshIndex = n.GetInt("mesh", -1);
                if (meshIndex >= 0)
                {
                    // Null when the mesh has no triangle primitive with positions; then the node
                    // stays empty unless a vanilla piece fills it.
                    Mesh mesh = MeshOf(meshIndex);
                    if (mesh != null)
                    {
                        go.AddComponent<MeshFilter>().sharedMesh = mesh;
                        // One material per submesh, in primitive order, as MeshOf stored them.
                        go.AddComponent<MeshRenderer>().sharedMaterials = _meshMaterials[meshIndex];
                    }
                }

                // A node without a mesh of its own may name a vanilla piece to stand there instead.
                JsonObject jack = n.GetObject("extras")?.GetObject("jack")?.GetObject("game");
                // The vanilla piece is only used when the glTF mesh gave this node no MeshFilter.
                if (jack != null && go.GetComponent<MeshFilter>() == null)
                {
                    if (VanillaModels.TryMake(jack, out Mesh mesh, out Material[] mats, out string why))
                    {
                        go.AddComponent<MeshFilter>().sharedMesh = mesh;
                        go.AddComponent<MeshRenderer>().sharedMaterials = mats;
                        Result.Vanilla++;
                        // Only submesh 0 of the vanilla mesh is counted.
                        Result.Triangles += (int)(mesh.GetIndexCount(0) / 3);
                    }
                    else if (Result.Problems.Count < 20) Result.Problems.Add(go.name + ": " + why);
                }

                // Children are built after this node is fully set up, so they are parented to a
                // finished transform.
                JsonArray children = n.GetArray("children");
                if (children != null)
                    foreach (JsonNode c in children.Items) Node(c.AsInt, go.transform, depth + 1);
            }

            /// <summary>
            /// Merges all triangle primitives of one glTF mesh into a single Mesh, one submesh per
            /// primitive. Vertices are appended, and each primitive's indices are shifted by first.
            /// Normals and UVs are kept the same length as the vertices.
            /// </summary>
            private Mesh MeshOf(int index)
            {
                if (_meshes.TryGetValue(index, out Mesh made)) return made;
                JsonObject m = _gltf.GetArray("meshes")[index].AsObject;

                List<Vector3> vertices = new List<Vector3>();
                List<Vector3> normals = new List<Vector3>();
                List<Vector2> uvs = new List<Vector2>();
                List<int[]> parts = new List<int[]>();
                List<Material> materials = new List<Material>();
                bool hadNormals = true;

                foreach (JsonNode pn in m.GetArray("primitives").Items)
                {
                    JsonObject p = pn.AsObject;
                    // An absent mode defaults to 4, which is the only mode kept.
                    if (p.GetInt("mode", 4) != 4) continue; // triangles, and only triangles

                    JsonObject a = p.GetObject("attributes");
                    int position = a.GetInt("POSITION", -1);
                    // A primitive with no positions adds nothing: no vertices, submesh or
                    // material.
                    if (position < 0) continue;
                    int first = vertices.Count;

                    // x is negated here; the matching winding reversal happens below.
                    float[] positions = Floats(position, 3);
                    int count = positions.Length / 3;
                    for (int v = 0; v < count; v++)
                        vertices.Add(new Vector3(-positions[v * 3], positions[v * 3 + 1], positions[v * 3 + 2]));

                    int normal = a.GetInt("NORMAL", -1);
                    if (normal >= 0)
                    {
                        float[] ns = Floats(normal, 3);
                        // A short normal accessor is padded with up, so normals stays aligned with
                        // vertices.
                        for (int v = 0; v < count; v++)
                            normals.Add(v * 3 + 2 < ns.Length
                                ? new Vector3(-ns[v * 3], ns[v * 3 + 1], ns[v * 3 + 2])
                                : Vector3.up);
                    }
                    else
                    {
                        hadNormals = false;
                        for (int v = 0; v < count; v++) normals.Add(Vector3.up);
                    }

                    int uv = a.GetInt("TEXCOORD_0", -1);
                    float[] texcoords = uv >= 0 ? Floats(uv, 2) : null;
                    // V is flipped, e.g. 0.25 becomes 0.75. Without UVs each vertex gets zero,
                    // keeping the list aligned.
                    for (int v = 0; v < count; v++)
                        uvs.Add(texcoords != null && v * 2 + 1 < texcoords.Length
                            ? new Vector2(texcoords[v * 2], 1f - texcoords[v * 2 + 1])
                            : Vector2.zero);

                    int indices = p.GetInt("indices", -1);
                    int[] tri;
                    if (indices >= 0) tri = Ints(indices);
                    else
                    {
                        // Unindexed vertices are used in order, dropping an incomplete last
                        // triangle: a count of 10 gives 9 indices.
                        tri = new int[count - count % 3];
                        for (int i = 0; i < tri.Length; i++) tri[i] = i;
                    }

                    // Trims the index list to whole triangles; leftover indices are ignored.
                    int[] part = new int[tri.Length - tri.Length % 3];
                    for (int i = 0; i + 2 < tri.Length; i += 3)
                    {
                        // Indices are checked against this primitive's own vertex count, before
                        // they are shifted by first.
                        if (tri[i] >= count || tri[i + 1] >= count || tri[i + 2] >= count)
                            throw new InvalidDataException("a triangle points past its vertices");
                        // Swapping the second and third index reverses the winding. For example,
                        // (0,1,2) with first 100 becomes (100,102,101).
                        part[i] = first + tri[i]; part[i + 1] = first + tri[i + 2]; part[i + 2] = first + tri[i + 1];
                    }
                    parts.Add(part);
                    // -1 here leads to the shared default material, unless the host supplies none
                    // and a glTF material exists.
                    materials.Add(MaterialOf(p.GetInt("material", -1)));
                    Result.Triangles += part.Length / 3;
                }

                // Null is cached, and no entry goes into _meshMaterials.
                if (parts.Count == 0) { _meshes[index] = null; return null; }
                Mesh mesh = new Mesh { name = m.GetString("name", "Mesh " + index) };
                // Meshes with more than 65000 vertices switch to 32-bit indices, so larger index
                // values are not cut off.
                if (vertices.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(vertices);
                mesh.SetNormals(normals);
                mesh.SetUVs(0, uvs);
                // subMeshCount must be set before SetTriangles can address submesh i.
                mesh.subMeshCount = parts.Count;
                for (int i = 0; i < parts.Count; i++) mesh.SetTriangles(parts[i], i);
                if (!hadNormals) mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                Result.Made.Add(mesh);

                _meshes[index] = mesh;
                _meshMaterials[index] = materials.ToArray();
                return mesh;
            }

            /// <summary>
            /// Returns a cached or newly made material for a glTF material index, where -1 means
            /// none.
            /// </summary>
            private Material MaterialOf(int index)
            {
                if (_materials.TryGetValue(index, out Material made)) return made;

                // Named materials are first asked of the host; the rest stand in plain,
                // with their color and picture.
                Material material = null;
                // With index -1, or with no materials array, gm is null and the shared default is
                // used.
                JsonObject gm = index >= 0 ? _gltf.GetArray("materials")?[index].AsObject : null;
                string name = gm?.GetString("name", "") ?? "";
                // The host callback is tried first for named materials; a null answer falls back
                // to building one here.
                if (_material != null && name.Length > 0) material = _material(name);

                if (material == null)
                {
                    // Falls back to a legacy diffuse shader if Standard is not found.
                    Shader shader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
                    if (gm == null)
                    {
                        if (_plain == null) { _plain = new Material(shader) { name = "glTF default" }; Result.Made.Add(_plain); }
                        material = _plain;
                    }
                    else
                    {
                        material = new Material(shader) { name = name };
                        JsonObject pbr = gm.GetObject("pbrMetallicRoughness");
                        JsonArray color = pbr?.GetArray("baseColorFactor");
                        // baseColorFactor is only applied when it has exactly 4 entries.
                        if (color != null && color.Count == 4)
                            material.color = new Color((float)color[0].AsDouble, (float)color[1].AsDouble,
                                (float)color[2].AsDouble, (float)color[3].AsDouble);
                        JsonObject texture = pbr?.GetObject("baseColorTexture");
                        if (texture != null)
                        {
                            Texture2D t = TextureOf(texture.GetInt("index", -1));
                            if (t != null) material.mainTexture = t;
                        }
                        // Glossiness is one minus roughness, e.g. a roughness of 0.3 gives 0.7.
                        // Absent roughness defaults to 1, so glossiness 0.
                        if (material.HasProperty("_Glossiness"))
                            material.SetFloat("_Glossiness", 1f - (float)(pbr?.GetDouble("roughnessFactor", 1.0) ?? 1.0));
                        // An absent metallicFactor defaults to 1, and it is only set if the shader
                        // has the property.
                        if (material.HasProperty("_Metallic"))
                            material.SetFloat("_Metallic", (float)(pbr?.GetDouble("metallicFactor", 1.0) ?? 1.0));
                        // Materials returned by the host are not added to Made; only those built
                        // here are.
                        Result.Made.Add(material);
                    }
                }

                // Host, default and built materials are all cached under the glTF index.
                _materials[index] = material;
                return material;
            }

            /// <summary>
            /// Decodes an embedded image into a Texture2D, applying the sampler's wrap and
            /// magnification filter. It returns null when the texture index is -1, when the image
            /// has no bufferView, or when decoding fails.
            /// </summary>
            private Texture2D TextureOf(int index)
            {
                if (index < 0) return null;
                if (_textures.TryGetValue(index, out Texture2D made)) return made;

                Texture2D result = null;
                JsonObject texture = _gltf.GetArray("textures")?[index].AsObject;
                int source = texture?.GetInt("source", -1) ?? -1;
                JsonObject image = source >= 0 ? _gltf.GetArray("images")?[source].AsObject : null;
                int view = image?.GetInt("bufferView", -1) ?? -1;
                if (view >= 0)
                {
                    JsonObject bv = _gltf.GetArray("bufferViews")[view].AsObject;
                    int offset = bv.GetInt("byteOffset", 0), length = bv.GetInt("byteLength", 0);
                    // Bounds are checked against the binary chunk, whose offsets are relative to
                    // _binStart.
                    if (offset < 0 || length < 0 || offset + length > _binLength)
                        throw new InvalidDataException("an image points past the data");
                    byte[] data = new byte[length];
                    Buffer.BlockCopy(_bytes, _binStart + offset, data, 0, length);
                    // The 2x2 size is only a starting size; LoadImage resizes the texture to the
                    // decoded image.
                    result = new Texture2D(2, 2) { name = image.GetString("name", "Texture " + index) };
                    // On a decode failure the texture is destroyed, and null is cached for this
                    // index.
                    if (!ImageConversion.LoadImage(result, data))
                    {
                        UnityEngine.Object.Destroy(result);
                        result = null;
                    }
                    else
                    {
                        int sampler = texture.GetInt("sampler", -1);
                        JsonObject s = sampler >= 0 ? _gltf.GetArray("samplers")?[sampler].AsObject : null;
                        // Only wrapS is read, and wrapMode applies it to both axes; an absent
                        // sampler gives Repeat.
                        int wrap = s?.GetInt("wrapS", 10497) ?? 10497;
                        result.wrapMode = wrap == 33648 ? TextureWrapMode.Mirror
                            : wrap == 33071 ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
                        // Only the magnification filter is consulted, and it is applied through
                        // filterMode.
                        result.filterMode = (s?.GetInt("magFilter", 9729) ?? 9729) == 9728
                            ? FilterMode.Point : FilterMode.Bilinear;
                        Result.Made.Add(result);
                    }
                }
                _textures[index] = result;
                return result;
            }

            /// <summary>An accessor's numbers, which may be strided views into the binary data.</summary>
            private float[] Floats(int index, int components)
            {
                // Normalized integers are scaled into [0,1], or into [-1,1] with clamping. For
                // example, an unsigned byte of 128 gives about 0.502, and a signed byte of -128
                // gives -1.008, which is clamped to -1.
                JsonObject accessor = _gltf.GetArray("accessors")[index].AsObject;
                int count = accessor.GetInt("count", 0);
                int type = accessor.GetInt("componentType", 5126);
                bool normalized = accessor.GetBool("normalized", false);
                // Bytes per component by type: 4 for 5126 and 5125, 2 for 5123 and 5122, otherwise
                // 1.
                int size = type == 5126 || type == 5125 ? 4 : (type == 5123 || type == 5122 ? 2 : 1);
                float[] result = new float[count * components];
                View(accessor, size * components, out int start, out int stride, count);
                for (int i = 0; i < count; i++)
                    for (int j = 0; j < components; j++)
                    {
                        // stride separates elements and size separates components within one
                        // element.
                        int at = start + i * stride + j * size;
                        float value;
                        switch (type)
                        {
                            case 5126: value = BitConverter.ToSingle(_bytes, at); break;
                            case 5121: value = _bytes[at]; if (normalized) value /= 255f; break;
                            case 5120: value = (sbyte)_bytes[at]; if (normalized) value = Math.Max(value / 127f, -1f); break;
                            case 5123: value = BitConverter.ToUInt16(_bytes, at); if (normalized) value /= 65535f; break;
                            case 5122: value = BitConverter.ToInt16(_bytes, at); if (normalized) value = Math.Max(value / 32767f, -1f); break;
                            // Any other type is read as a 4-byte unsigned value.
                            default: value = BitConverter.ToUInt32(_bytes, at); break;
                        }
                        result[i * components + j] = value;
                    }
                return result;
            }

            private int[] Ints(int index)
            {
                // Reads index accessors; types other than 5125 and 5123 are read as one byte per
                // index.
                JsonObject accessor = _gltf.GetArray("accessors")[index].AsObject;
                int count = accessor.GetInt("count", 0);
                int type = accessor.GetInt("componentType", 5125);
                int size = type == 5125 ? 4 : type == 5123 ? 2 : 1;
                int[] result = new int[count];
                View(accessor, size, out int start, out int stride, count);
                for (int i = 0; i < count; i++)
                {
                    int at = start + i * stride;
                    result[i] = type == 5125 ? (int)BitConverter.ToUInt32(_bytes, at)
                        : type == 5123 ? BitConverter.ToUInt16(_bytes, at) : _bytes[at];
                }
                return result;
            }

            /// <summary>
            /// Finds where an accessor's elements start in _bytes and their stride, after checking
            /// that the last element ends inside the buffer view and the view ends inside the
            /// binary chunk. For example, with count 4 and stride 12 for 12-byte elements, the last
            /// element ends 48 bytes past the accessor offset.
            /// </summary>
            private void View(JsonObject accessor, int elementSize, out int start, out int stride, int count)
            {
                int view = accessor.GetInt("bufferView", -1);
                // Accessors without a bufferView, or a file without a binary chunk, cannot be read
                // and throw.
                if (view < 0 || _binStart < 0) throw new InvalidDataException("an accessor without data");
                JsonObject bv = _gltf.GetArray("bufferViews")[view].AsObject;
                int offset = bv.GetInt("byteOffset", 0) + accessor.GetInt("byteOffset", 0);
                stride = bv.GetInt("byteStride", 0);
                // A byteStride of 0 or absent means tightly packed elements.
                if (stride == 0) stride = elementSize;
                int length = bv.GetInt("byteLength", 0);
                if (offset < 0 || stride < elementSize || count < 0
                    || (count > 0 && ((long)(count - 1) * stride + elementSize > length - accessor.GetInt("byteOffset", 0)
                        || bv.GetInt("byteOffset", 0) + length > _binLength)))
                    throw new InvalidDataException("an accessor points past its data");
                // Returns an absolute index into _bytes, not one relative to the chunk.
                start = _binStart + offset;
            }
        }
    }
}
