// Stand-in for UnityEngine's renderers, meshes, materials, shaders, textures and sprites (the real engine can't be had here).
// Nothing is drawn: values are stored and read back; bounds come from the mesh vertices.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
        public bool forceRenderingOff;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        Material[] mats = new Material[0];
        bool instanced;
        MaterialPropertyBlock block;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { if (mats.Length == 0) mats = new Material[1]; else mats = (Material[])mats.Clone(); mats[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])value.Clone(); }

        // The first touch of material/materials gives this renderer its own copies, as the engine does.
        public Material material { get => materials.Length > 0 ? mats[0] : null; set { sharedMaterial = value; instanced = true; } }
        public Material[] materials
        {
            get
            {
                if (!instanced) { mats = Array.ConvertAll(mats, m => m ? new Material(m) : m); instanced = true; }
                return (Material[])mats.Clone();
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.CopyFrom(block); }
        public void SetPropertyBlock(MaterialPropertyBlock src) { block = new MaterialPropertyBlock(); block.CopyFrom(src); }

        /// <summary>
        /// A plain Renderer here reports a zero-size box at its transform's position, whereas Unity
        /// reports the world bounds of what it draws; only the mesh renderers below override this.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // World-space box around a mesh's local bounds placed by a transform.
        internal static Bounds WorldBounds(Mesh mesh, Transform t)
        {
            if (!mesh) return new Bounds(t.position, Vector3.zero);
            var mb = mesh.bounds;
            var m = t.localToWorldMatrix;
            Bounds b = new Bounds(m.MultiplyPoint3x4(mb.min), Vector3.zero);
            for (int corner = 1; corner < 8; corner++)
                b.Encapsulate(m.MultiplyPoint3x4(mb.center + Vector3.Scale(mb.extents,
                    new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1))));
            return b;
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds { get { var f = GetComponent<MeshFilter>(); return WorldBounds(f ? f.sharedMesh : null, transform); } }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public bool updateWhenOffscreen;
        public override Bounds bounds => WorldBounds(sharedMesh, transform);

        // No skinning is simulated: the baked mesh is the shared mesh's rest pose.
        public void BakeMesh(Mesh mesh) { mesh.CopyFrom(sharedMesh); }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        /// <summary>
        /// mesh is just sharedMesh in this stub. In Unity, the first read of mesh gives the filter
        /// its own copy, so edits made through it here reach every user of the shared mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        int[] tris = new int[0];
        public Bounds bounds;
        public bool isReadable = true;
        public Matrix4x4[] bindposes = new Matrix4x4[0];

        public Mesh() { name = ""; }

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
        public int[] triangles { get => (int[])tris.Clone(); set => tris = (int[])value.Clone(); }

        public void SetVertices(List<Vector3> v) { vertices = v.ToArray(); }
        /// <summary>
        /// Only channel 0 is kept and other channels are dropped, while Unity stores each UV
        /// channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> v) { if (channel == 0) uvs = v.ToArray(); }
        /// <summary>
        /// The submesh argument is ignored and the list replaces the whole triangle array, whereas
        /// Unity sets only that submesh's indices.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) { tris = t.ToArray(); }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        internal void CopyFrom(Mesh o)
        {
            verts = o.verts; norms = o.norms; uvs = o.uvs; tris = o.tris;
            bounds = o.bounds; bindposes = (Matrix4x4[])o.bindposes.Clone();
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            // Any name yields a shader here, created on first request and cached, while Unity's
            // Shader.Find returns null for an unknown name.
            if (!shaders.TryGetValue(name, out var s) || !s) shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        public Shader shader;
        public int renderQueue = 2000;
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly HashSet<string> keywords = new HashSet<string>();

        Material() : this((Shader)null) { }
        /// <summary>
        /// Every material starts with _Color and _MainTex whatever its shader, so HasProperty is
        /// true for both even with a null shader; in Unity the shader decides which properties
        /// exist.
        /// </summary>
        public Material(Shader shader) { name = ""; this.shader = shader; colors["_Color"] = Color.white; textures["_MainTex"] = null; }
        public Material(Material source)
        {
            name = source.name; shader = source.shader; renderQueue = source.renderQueue;
            colors = new Dictionary<string, Color>(source.colors); floats = new Dictionary<string, float>(source.floats);
            textures = new Dictionary<string, Texture>(source.textures); keywords = new HashSet<string>(source.keywords);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string n) => colors.ContainsKey(n) || floats.ContainsKey(n) || textures.ContainsKey(n);
        public void SetColor(string n, Color c) { colors[n] = c; }
        public Color GetColor(string n) => colors.TryGetValue(n, out var c) ? c : default;
        public void SetFloat(string n, float f) { floats[n] = f; }
        public void SetTexture(string n, Texture t) { textures[n] = t; }
        public Texture GetTexture(string n) => textures.TryGetValue(n, out var t) ? t : null;
        public void EnableKeyword(string k) { keywords.Add(k); }
    }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public void SetColor(string n, Color c) { colors[n] = c; }
        public void SetFloat(string n, float f) { floats[n] = f; }

        internal void CopyFrom(MaterialPropertyBlock o)
        {
            colors.Clear(); floats.Clear();
            if (o == null) return;
            foreach (var kv in o.colors) colors[kv.Key] = kv.Value;
            foreach (var kv in o.floats) floats[kv.Key] = kv.Value;
        }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { name = ""; Resize(width, height); }

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (!white) { white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" }; for (int i = 0; i < 16; i++) white.pixels[i] = Color.white; }
                return white;
            }
        }

        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }

        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public void SetPixels(Color[] colors) { Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
        public void Apply() { }
        // Nothing is rendered into the active RenderTexture, so there is nothing to read back.
        public void ReadPixels(Rect source, int destX, int destY) { }
    }

    public static class ImageConversion
    {
        // Reads a PNG's size from its IHDR chunk; the texture takes that size, its pixels left clear.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Only PNG is recognised, so a JPEG returns false here, though Unity's LoadImage also
            // decodes JPEG.
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != sig[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int BE(int o) => data[o] << 24 | data[o + 1] << 16 | data[o + 2] << 8 | data[o + 3];
            int w = BE(16), h = BE(20);
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { name = ""; this.width = width; this.height = height; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => new Sprite { texture = texture, rect = rect, name = texture ? texture.name : "" };
    }
}
