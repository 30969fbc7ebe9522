// Stand-in for the game engine: meshes, materials, shaders, textures (with a real pixel buffer and image codecs),
// render textures, renderers, cameras (with real projection), lights and render settings. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;
using Unity.Collections;

namespace UnityEngine
{
    /// <summary>
    /// Rendering types are imitated with plain managed state. Textures keep a CPU pixel buffer that
    /// is encoded and decoded through the StbImage libraries. Camera.Render only fills its target
    /// render texture, and ReadPixels copies back whatever that fill left in RenderTexture.active.
    /// Meshes keep vertex arrays and per-submesh index lists, from which primitives, normals and
    /// bounds are computed.
    /// </summary>
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
    }

    /// <summary>A texture with an RGBA pixel buffer; row 0 is the bottom row.</summary>
    public class Texture2D : Texture
    {
        internal Color32[] _pixels;
        static Texture2D _white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// mipChain is ignored and no mip levels are kept, whereas Unity allocates a mip chain when
        /// it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Reinit(width, height);
        }

        internal TextureFormat format { get; private set; }

        internal void Reinit(int w, int h)
        {
            base.width = w; base.height = h;
            _pixels = new Color32[Math.Max(0, w * h)];
        }

        public override int width { get => base.width; set { } }
        public override int height { get => base.height; set { } }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white) return _white;
                _white = new Texture2D(4, 4) { name = "white" };
                Array.Fill(_white._pixels, new Color32(255, 255, 255, 255));
                return _white;
            }
        }

        internal override void CopiedFrom(Object original) => _pixels = (Color32[])_pixels.Clone();

        int Index(int x, int y)
        {
            int w = width, h = height;
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % w) + w) % w; y = ((y % h) + h) % h; }
            else { x = Math.Clamp(x, 0, w - 1); y = Math.Clamp(y, 0, h - 1); }
            return y * w + x;
        }

        public Color GetPixel(int x, int y) => width == 0 || height == 0 ? default : _pixels[Index(x, y)];

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            _pixels[y * width + x] = Store(color);
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length < _pixels.Length) throw new ArgumentException("SetPixels: not enough colors for the texture size.");
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = Store(colors[i]);
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length < _pixels.Length) throw new ArgumentException("SetPixels32: not enough colors for the texture size.");
            Array.Copy(colors, _pixels, _pixels.Length);
            if (format == TextureFormat.RGB24) for (int i = 0; i < _pixels.Length; i++) _pixels[i].a = 255;
        }

        Color32 Store(Color c) { Color32 k = c; if (format == TextureFormat.RGB24) k.a = 255; return k; }

        /// <summary>
        /// Apply does nothing here, unlike Unity, where it uploads changed pixels to the GPU; reads
        /// and encodes in this stub use the buffer directly, so changes show without it.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Copies from the active render texture (what the last Camera.Render or GL.Clear left there).</summary>
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    // With no active render texture this stub writes opaque black, whereas Unity
                    // reads from the screen.
                    Color32 c = rt != null ? rt.Pixel(sx, sy) : new Color32(0, 0, 0, 255);
                    SetPixel(destX + x, destY + y, c);
                }
        }

        // The image library wants rows from the top.
        byte[] TopDownBytes(int channels)
        {
            int w = width, h = height;
            var bytes = new byte[w * h * channels];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color32 c = _pixels[(h - 1 - y) * w + x];
                    int o = (y * w + x) * channels;
                    bytes[o] = c.r; bytes[o + 1] = c.g; bytes[o + 2] = c.b;
                    if (channels == 4) bytes[o + 3] = c.a;
                }
            return bytes;
        }

        public byte[] EncodeToPNG()
        {
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(TopDownBytes(4), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }

        public byte[] EncodeToJPG(int quality)
        {
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(TopDownBytes(3), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlue, ms, Math.Clamp(quality, 1, 100));
            return ms.ToArray();
        }

        internal bool Decode(byte[] data)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            Reinit(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int o = (y * img.Width + x) * 4;
                    _pixels[(img.Height - 1 - y) * img.Width + x] = new Color32(img.Data[o], img.Data[o + 1], img.Data[o + 2], img.Data[o + 3]);
                }
            return true;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG or JPG into the texture, resizing it to the picture.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable) => tex != null && data != null && tex.Decode(data);
    }

    public static class Graphics
    {
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat) { }
    }

    public class RenderTexture : Texture
    {
        Color32[] _pixels;
        bool _created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        /// <summary>
        /// depth, format and readWrite are ignored here, unlike Unity, which keeps them as the
        /// texture's depth-buffer bits, format and colour space.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width; this.height = height;
        }

        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool Create() { _created = true; return true; }
        public bool IsCreated() => _created;
        public void Release() { _created = false; _pixels = null; }

        internal Color32 Pixel(int x, int y) =>
            _pixels == null || x < 0 || y < 0 || x >= width || y >= height ? new Color32(0, 0, 0, 255) : _pixels[y * width + x];

        internal void Fill(Color c)
        {
            _created = true;
            if (_pixels == null || _pixels.Length != width * height) _pixels = new Color32[width * height];
            Array.Fill(_pixels, (Color32)c);
        }
    }

    public sealed class Shader : Object
    {
        // The built-in shaders the game ships, with their properties (C colour, F float, T texture).
        static readonly Dictionary<string, string> Known = new Dictionary<string, string>
        {
            ["Standard"] = "_Color:C _MainTex:T _Cutoff:F _Glossiness:F _Metallic:F _BumpMap:T _EmissionColor:C _EmissionMap:T _Mode:F _SrcBlend:F _DstBlend:F _ZWrite:F",
            ["Legacy Shaders/Diffuse"] = "_Color:C _MainTex:T",
            ["Sprites/Default"] = "_MainTex:T _Color:C",
            ["Hidden/Internal-Colored"] = "_Color:C _SrcBlend:F _DstBlend:F _Cull:F _ZWrite:F _ZTest:F _ZBias:F",
            ["Unlit/Color"] = "_Color:C",
            ["Unlit/Texture"] = "_MainTex:T",
            ["Unlit/Transparent"] = "_MainTex:T",
        };
        static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
        readonly List<(string name, ShaderPropertyType type)> _props = new List<(string, ShaderPropertyType)>();

        /// <summary>A built-in shader by name, or null when the game has no such shader.</summary>
        public static Shader Find(string name)
        {
            if (name == null || !Known.TryGetValue(name, out string spec)) return null;
            if (Loaded.TryGetValue(name, out var s) && s) return s;
            s = new Shader { name = name };
            foreach (var p in spec.Split(' '))
                s._props.Add((p.Substring(0, p.Length - 2), p[^1] == 'C' ? ShaderPropertyType.Color : p[^1] == 'T' ? ShaderPropertyType.Texture : ShaderPropertyType.Float));
            return Loaded[name] = s;
        }

        public int GetPropertyCount() => _props.Count;
        public string GetPropertyName(int propertyIndex) => _props[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => _props[propertyIndex].type;
        internal bool Has(string property) => _props.Exists(p => p.name == property);
    }

    public class Material : Object
    {
        Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        Dictionary<string, float> _floats = new Dictionary<string, float>();
        Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        HashSet<string> _keywords = new HashSet<string>();
        int _queue = -1;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; CopiedFrom(source);
            _queue = source._queue; enableInstancing = source.enableInstancing; globalIlluminationFlags = source.globalIlluminationFlags;
        }

        internal override void CopiedFrom(Object original)
        {
            var m = (Material)original;
            _colors = new Dictionary<string, Color>(m._colors);
            _floats = new Dictionary<string, float>(m._floats);
            _textures = new Dictionary<string, Texture>(m._textures);
            _keywords = new HashSet<string>(m._keywords);
        }

        public Shader shader { get; set; }
        /// <summary>
        /// An unset queue reads 2000 whatever the shader, while Unity falls back to the shader's
        /// own queue, which is 3000 for transparent shaders.
        /// </summary>
        public int renderQueue { get => _queue >= 0 ? _queue : 2000; set => _queue = value; }
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => shader != null && shader.Has(name);
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out var c) ? c : name == "_Color" ? Color.white : new Color(0, 0, 0, 0);
        public void SetFloat(string name, float value) => _floats[name] = value;
        public void SetInt(string name, int value) => _floats[name] = value;
        public float GetFloat(string name) => _floats.TryGetValue(name, out var f) ? f : 0f;
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out var t) ? t : null;
        public bool SetPass(int pass) => shader != null;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> Colors = new Dictionary<string, Color>();
        public bool isEmpty => Colors.Count == 0;
        public void Clear() => Colors.Clear();
        public void SetColor(string name, Color value) => Colors[name] = value;
    }

    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        List<int[]> _subMeshes = new List<int[]> { new int[0] };
        readonly Vector2[][] _uvs = new Vector2[4][];

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set { _vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); } }
        /// <summary>
        /// normals, tangents, colors, bindposes and boneWeights hand back the very array they were
        /// given, unlike Unity, which copies on every get and set, so editing a returned array
        /// changes this mesh.
        /// </summary>
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Color[] colors { get; set; } = new Color[0];
        public Color32[] colors32 { get => Array.ConvertAll(colors, c => (Color32)c); set => colors = Array.ConvertAll(value ?? new Color32[0], c => (Color)c); }
        /// <summary>
        /// The uv setters also keep the caller's array without copying, whereas Unity copies it;
        /// the getters here do copy.
        /// </summary>
        public Vector2[] uv { get => Uv(0); set => _uvs[0] = value; }
        public Vector2[] uv2 { get => Uv(1); set => _uvs[1] = value; }
        public Vector2[] uv3 { get => Uv(2); set => _uvs[2] = value; }
        public Vector2[] uv4 { get => Uv(3); set => _uvs[3] = value; }
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public IndexFormat indexFormat { get; set; }
        public bool isReadable => true;
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;

        Vector2[] Uv(int channel) => (Vector2[])(_uvs[channel] ?? new Vector2[0]).Clone();

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set { while (_subMeshes.Count < value) _subMeshes.Add(new int[0]); if (value >= 0 && value < _subMeshes.Count) _subMeshes.RemoveRange(value, _subMeshes.Count - value); }
        }

        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in _subMeshes) all.AddRange(s); return all.ToArray(); }
            // Indices set through triangles are not checked against the vertex count here, unlike
            // SetTriangles below and unlike Unity, which rejects out-of-range indices with an
            // error.
            set { _subMeshes = new List<int[]> { (int[])(value ?? new int[0]).Clone() }; RecalculateBounds(); }
        }

        internal override void CopiedFrom(Object original)
        {
            var m = (Mesh)original;
            _subMeshes = m._subMeshes.ConvertAll(s => (int[])s.Clone());
            for (int i = 0; i < 4; i++) _uvs[i] = m._uvs[i] == null ? null : (Vector2[])m._uvs[i].Clone();
            _vertices = (Vector3[])m._vertices.Clone();
        }

        public void Clear()
        {
            _vertices = new Vector3[0]; normals = new Vector3[0]; tangents = new Vector4[0]; colors = new Color[0];
            for (int i = 0; i < 4; i++) _uvs[i] = null;
            _subMeshes = new List<int[]> { new int[0] }; boneWeights = new BoneWeight[0]; bounds = default;
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => _uvs[channel] = uvs.ToArray();
        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); uvs.AddRange(Uv(channel)); }
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= _subMeshes.Count) throw new ArgumentOutOfRangeException(nameof(submesh));
            foreach (int i in triangles) if (i < 0 || i >= _vertices.Length) throw new ArgumentException("Mesh.SetTriangles: an index is out of the vertex range.");
            _subMeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh) => (int[])_subMeshes[submesh].Clone();
        public uint GetIndexCount(int submesh) => (uint)_subMeshes[submesh].Length;
        public void MarkDynamic() { }
        /// <summary>
        /// UploadMeshData does nothing, so isReadable stays true even after markNoLongerReadable,
        /// whereas Unity frees the CPU copy and reports the mesh as unreadable.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }

        public NativeArray<byte> GetBonesPerVertex()
        {
            var counts = new byte[boneWeights.Length];
            for (int i = 0; i < counts.Length; i++)
            {
                var w = boneWeights[i];
                counts[i] = (byte)((w.weight0 > 0 ? 1 : 0) + (w.weight1 > 0 ? 1 : 0) + (w.weight2 > 0 ? 1 : 0) + (w.weight3 > 0 ? 1 : 0));
            }
            return new NativeArray<byte>(counts);
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Area-weighted face normals summed at each vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var tris in _subMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = _vertices[tris[i]], b = _vertices[tris[i + 1]], c = _vertices[tris[i + 2]];
                    Vector3 f = Vector3.Cross(b - a, c - a);
                    n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }

        internal IEnumerable<(Vector3, Vector3, Vector3)> Triangles()
        {
            foreach (var tris in _subMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                    yield return (_vertices[tris[i]], _vertices[tris[i + 1]], _vertices[tris[i + 2]]);
        }

        // Unit-sized primitives centred on the origin (the plane is 10 by 10, as in the engine).
        internal static Mesh Primitive(PrimitiveType type)
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            void Quad(Vector3 c, Vector3 u, Vector3 v)
            {
                int s = verts.Count;
                verts.Add(c - u - v); verts.Add(c - u + v); verts.Add(c + u + v); verts.Add(c + u - v);
                tris.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
            }
            switch (type)
            {
                case PrimitiveType.Quad: Quad(Vector3.zero, Vector3.right * 0.5f, Vector3.up * 0.5f); break;
                case PrimitiveType.Plane: Quad(Vector3.zero, Vector3.forward * 5f, Vector3.right * 5f); break;
                case PrimitiveType.Cube:
                    foreach (var f in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        Vector3 u = Vector3.Cross(f, Math.Abs(f.y) > 0.5f ? Vector3.forward : Vector3.up);
                        Quad(f * 0.5f, u * 0.5f, Vector3.Cross(u, f) * 0.5f);
                    }
                    break;
                // Capsule and Cylinder both become the same open tube with no end caps, unlike
                // Unity's capped cylinder and rounded capsule, and none of these primitives get
                // UVs, which Unity's do.
                default:
                    // Latitude rings: a sphere (radius 0.5), or a cylinder/capsule of height 2.
                    const int seg = 16, rings = 8;
                    for (int r = 0; r <= rings; r++)
                    {
                        float t = r / (float)rings;
                        for (int s = 0; s <= seg; s++)
                        {
                            float a = s * 2f * Mathf.PI / seg;
                            float radius = type == PrimitiveType.Sphere ? 0.5f * Mathf.Sin(t * Mathf.PI) : 0.5f;
                            float y = type == PrimitiveType.Sphere ? 0.5f * Mathf.Cos(t * Mathf.PI) : 1f - 2f * t;
                            verts.Add(new Vector3(radius * Mathf.Cos(a), y, radius * Mathf.Sin(a)));
                        }
                    }
                    for (int r = 0; r < rings; r++)
                        for (int s = 0; s < seg; s++)
                        {
                            int i0 = r * (seg + 1) + s, i1 = i0 + seg + 1;
                            tris.AddRange(new[] { i0, i0 + 1, i1, i1, i0 + 1, i1 + 1 });
                        }
                    break;
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            return mesh;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        MaterialPropertyBlock _block;
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        internal virtual Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh;
        Bounds? _localBounds;
        public Bounds localBounds { get => _localBounds ?? (DrawnMesh?.bounds ?? default); set => _localBounds = value; }

        /// <summary>World-space box around the drawn mesh.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 e = local.extents;
                    b.Encapsulate(m.MultiplyPoint3x4(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                }
                return b;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { _block = null; return; }
            _block = new MaterialPropertyBlock();
            foreach (var kv in properties.Colors) _block.Colors[kv.Key] = kv.Value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (_block != null) foreach (var kv in _block.Colors) dest.Colors[kv.Key] = kv.Value;
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public bool updateWhenOffscreen { get; set; }
        internal override Mesh DrawnMesh => sharedMesh;

        /// <summary>Copies the mesh in its current pose (the bind pose here: nothing animates it).</summary>
        public void BakeMesh(Mesh mesh)
        {
            mesh.Clear();
            if (sharedMesh == null) return;
            mesh.vertices = sharedMesh.vertices;
            mesh.normals = sharedMesh.normals;
            mesh.uv = sharedMesh.uv;
            mesh.colors = sharedMesh.colors;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetTriangles(sharedMesh.GetTriangles(i), i);
        }
    }

    public sealed class LineRenderer : Renderer
    {
        public int positionCount { get; set; }
        public float startWidth { get; set; } = 1f;
        public bool useWorldSpace { get; set; } = true;
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public Gradient colorGradient { get; set; } = new Gradient();
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public void Clear() { }
    }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public sealed class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
        internal LOD[] _lods = new LOD[0];
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
        public float time { get; set; }
        public float value { get; set; }
    }

    public class AnimationCurve
    {
        readonly Keyframe[] _keys;
        public AnimationCurve(params Keyframe[] keys) { _keys = keys ?? new Keyframe[0]; }
        public int length => _keys.Length;
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha; public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        GradientColorKey[] _colors = new GradientColorKey[0];
        GradientAlphaKey[] _alphas = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { _colors = colorKeys; _alphas = alphaKeys; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; internal set; }
        public Rect rect { get; internal set; }
        public Rect textureRect => rect;
    }

    public sealed class Camera : Behaviour
    {
        float? _aspect;

        public static Action<Camera> onPostRender;

        /// <summary>The first enabled camera on an active object tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in allCameras) if (c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        static readonly List<Camera> Made = new List<Camera>();
        public Camera() { Made.Add(this); }

        public static Camera[] allCameras
        {
            get { Made.RemoveAll(c => !c); return Made.FindAll(c => c.isActiveAndEnabled).ToArray(); }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public DepthTextureMode depthTextureMode { get; set; }

        int PixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int PixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect { get => _aspect ?? PixelWidth / (float)Math.Max(1, PixelHeight); set => _aspect = value; }

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; depth = other.depth;
            cullingMask = other.cullingMask; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture; allowHDR = other.allowHDR; allowMSAA = other.allowMSAA;
            useOcclusionCulling = other.useOcclusionCulling; depthTextureMode = other.depthTextureMode; _aspect = other._aspect;
            transform.position = other.transform.position; transform.rotation = other.transform.rotation;
        }

        /// <summary>Clears the target as the camera's clear flags say (no geometry is drawn), then calls onPostRender.</summary>
        public void Render()
        {
            if (targetTexture != null && clearFlags == CameraClearFlags.SolidColor) targetTexture.Fill(backgroundColor);
            onPostRender?.Invoke(this);
        }

        float TanHalf => MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            if (orthographic)
                return new Vector3(0.5f + p.x / (orthographicSize * aspect) * 0.5f, 0.5f + p.y / orthographicSize * 0.5f, p.z);
            float z = p.z == 0f ? 1e-6f : p.z;
            return new Vector3(0.5f + p.x / (z * TanHalf * aspect) * 0.5f, 0.5f + p.y / (z * TanHalf) * 0.5f, p.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * PixelWidth, v.y * PixelHeight, v.z);
        }

        public Ray ViewportPointToRay(Vector3 pos)
        {
            float sx = (pos.x - 0.5f) * 2f, sy = (pos.y - 0.5f) * 2f;
            Quaternion rot = transform.rotation;
            if (orthographic)
                return new Ray(transform.position + rot * new Vector3(sx * orthographicSize * aspect, sy * orthographicSize, nearClipPlane), rot * Vector3.forward);
            Vector3 dir = new Vector3(sx * TanHalf * aspect, sy * TanHalf, 1f);
            return new Ray(transform.position + rot * (dir * nearClipPlane), rot * dir);
        }

        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(new Vector3(pos.x / PixelWidth, pos.y / PixelHeight, pos.z));
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static Color ambientSkyColor { get => ambientLight; set => ambientLight = value; }
        public static Color ambientEquatorColor { get; set; } = new Color(0.11f, 0.13f, 0.13f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.05f, 0.04f, 0.03f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
        public static Material skybox { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
    }

    /// <summary>The engine cannot read asset bundles built for the real engine; loading one gives null.</summary>
    public sealed class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path) => null;
        public Object LoadAsset(string name, Type type) => null;
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }
    public enum IndexFormat { UInt16, UInt32 }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset renderPipelineAsset { get; set; }
    }

    /// <summary>Ambient light as nine spherical-harmonic coefficients per colour channel.</summary>
    public unsafe struct SphericalHarmonicsL2
    {
        fixed float _c[27];
        public float this[int rgb, int coefficient] { get => _c[rgb * 9 + coefficient]; set => _c[rgb * 9 + coefficient] = value; }

        public void AddAmbientLight(Color color)
        {
            // A constant term: the DC coefficient carries the whole ambient colour.
            const float k = 3.5449077f; // 2 * sqrt(pi)
            this[0, 0] += color.r * k; this[1, 0] += color.g * k; this[2, 0] += color.b * k;
        }
    }
}
