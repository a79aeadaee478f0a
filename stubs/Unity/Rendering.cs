// Stand-in for the Unity engine's rendering types (Camera, Renderer, Material, Shader, MaterialPropertyBlock,
// Texture2D, RenderTexture, Graphics.Blit, Sprite, Mesh, ImageConversion). Nothing is drawn: textures
// hold real pixels (rows from the bottom, as in Unity), Blit resamples them, and PNG files are read and
// written through the BigGustave package. The camera projects with a plain perspective.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BigGustave;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float aspect = 16f / 9f;
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled);
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float h = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            if (Math.Abs(l.z) < 1e-6f) return new Vector3(0.5f, 0.5f, l.z);
            return new Vector3(0.5f + 0.5f * l.x / (l.z * h * aspect), 0.5f + 0.5f * l.y / (l.z * h), l.z);
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        static Shader() { foreach (string n in new[] { "Sprites/Default", "Standard", "Unlit/Texture" }) Register(n); }
        /// <summary>Makes a shader findable by name, as a game's own shaders are.</summary>
        public static Shader Register(string n) { var s = new Shader { name = n }; known[n] = s; return s; }
        public static Shader Find(string n) => n != null && known.TryGetValue(n, out Shader s) ? s : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture> { { "_MainTex", null } };
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color> { { "_Color", Color.white } };
        public Shader shader;
        public int renderQueue = 2000;
        public Material(Shader s) { shader = s; name = s != null ? s.name : ""; }
        public Material(Material src)
        {
            shader = src.shader; renderQueue = src.renderQueue; name = src.name;
            textures = new Dictionary<string, Texture>(src.textures);
            colors = new Dictionary<string, Color>(src.colors);
        }
        public Color color { get => GetColor("_Color"); set => colors["_Color"] = value; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => textures["_MainTex"] = value; }
        public bool HasProperty(string n) => textures.ContainsKey(n) || colors.ContainsKey(n);
        public Texture GetTexture(string n) => textures.TryGetValue(n, out Texture t) ? t : null;
        public void SetTexture(string n, Texture t) => textures[n] = t;
        public Color GetColor(string n) => colors.TryGetValue(n, out Color c) ? c : Color.white;
        public void SetColor(string n, Color c) => colors[n] = c;
        public string[] GetTexturePropertyNames() => textures.Keys.ToArray();
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();
        public void SetTexture(string n, Texture t) => values[n] = t;
        public Texture GetTexture(string n) => values.TryGetValue(n, out object v) ? v as Texture : null;
        public bool HasTexture(string n) => values.TryGetValue(n, out object v) && v is Texture;
        public void SetColor(string n, Color c) => values[n] = c;
        public Color GetColor(string n) => values.TryGetValue(n, out object v) && v is Color c ? c : default;
        public bool HasColor(string n) => values.TryGetValue(n, out object v) && v is Color;
        internal void CopyFrom(MaterialPropertyBlock o) { values.Clear(); if (o != null) foreach (var kv in o.values) values[kv.Key] = kv.Value; }
    }

    public class Renderer : Component
    {
        private MaterialPropertyBlock block;
        private Material[] materials = new Material[0];
        public bool enabled = true;
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set => materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        public bool HasPropertyBlock() => block != null && !block.isEmpty;
        public void GetPropertyBlock(MaterialPropertyBlock dst) => dst.CopyFrom(block);
        public void SetPropertyBlock(MaterialPropertyBlock src)
        {
            if (src == null) { block = null; return; }
            block = new MaterialPropertyBlock(); block.CopyFrom(src);
        }
        protected virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.one);
        /// <summary>World-space box around the local bounds.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds l = LocalBounds; Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = l.center + Vector3.Scale(l.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 w = m.MultiplyPoint(c); lo = Vector3.Min(lo, w); hi = Vector3.Max(hi, w);
                }
                return new Bounds((lo + hi) * 0.5f, hi - lo);
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        protected override Bounds LocalBounds
        {
            get { MeshFilter f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null && f.sharedMesh.vertexCount > 0 ? f.sharedMesh.bounds : base.LocalBounds; }
        }
    }

    public class SpriteRenderer : Renderer { public Sprite sprite; }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Mesh : Object
    {
        private List<Vector3> vertices = new List<Vector3>();
        private List<Vector2> uvs = new List<Vector2>();
        private List<int> triangles = new List<int>();
        public Color[] colors = new Color[0];
        public Vector3[] normals { get; private set; } = new Vector3[0];
        public Bounds bounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
        public int vertexCount => vertices.Count;
        public void SetVertices(List<Vector3> v) => vertices = new List<Vector3>(v);
        public void SetUVs(int channel, List<Vector2> uv) => uvs = new List<Vector2>(uv);
        public void SetTriangles(List<int> t, int submesh) => triangles = new List<int>(t);
        public int[] GetTriangles(int submesh) => triangles.ToArray();
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Count];
            for (int i = 0; i + 2 < triangles.Count; i += 3)
            {
                Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
                Vector3 f = Vector3.Cross(b - a, c - a);
                n[triangles[i]] += f; n[triangles[i + 1]] += f; n[triangles[i + 2]] += f;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }
        public void RecalculateBounds()
        {
            if (vertices.Count == 0) return;
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (Vector3 v in vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public class Texture : Object
    {
        protected Color[] pixels = new Color[0];
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
        protected void Init(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
        internal Color Pixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        // Reads at a normalised position, nearest or bilinear by the filter mode.
        internal Color Sample(float u, float v)
        {
            float fx = u * width - 0.5f, fy = v * height - 0.5f;
            if (filterMode == FilterMode.Point) return Pixel(Mathf.Clamp((int)(u * width), 0, width - 1), Mathf.Clamp((int)(v * height), 0, height - 1));
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            return Color.Lerp(Color.Lerp(Pixel(x0, y0), Pixel(x0 + 1, y0), tx), Color.Lerp(Pixel(x0, y0 + 1), Pixel(x0 + 1, y0 + 1), tx), ty);
        }
        internal void Fill(Texture src)
        {
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++) pixels[y * width + x] = src.Sample((x + 0.5f) / width, (y + 0.5f) / height);
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int w, int h) { Init(w, h); }
        public Texture2D(int w, int h, TextureFormat format, bool mipChain) { Init(w, h); }
        public void Reinitialize(int w, int h) => Init(w, h);
        public Color GetPixel(int x, int y) => Pixel(x, y);
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public Color32[] GetPixels32() => pixels.Select(c => (Color32)c).ToArray();
        public void SetPixels(Color[] px) { if (px.Length != pixels.Length) throw new ArgumentException("pixel count"); pixels = (Color[])px.Clone(); }
        public void SetPixels32(Color32[] px) { if (px.Length != pixels.Length) throw new ArgumentException("pixel count"); pixels = px.Select(c => (Color)c).ToArray(); }
        public void Apply() { }
        /// <summary>Copies from the active render target, starting at the rect's corner, into this texture at (dx, dy).</summary>
        public void ReadPixels(Rect r, int dx, int dy)
        {
            RenderTexture src = RenderTexture.active ?? throw new InvalidOperationException("no active render target");
            for (int y = 0; y < (int)r.height; y++)
                for (int x = 0; x < (int)r.width; x++)
                    if (dx + x < width && dy + y < height) pixels[(dy + y) * width + dx + x] = src.Pixel((int)r.x + x, (int)r.y + y);
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int w, int h, int depth) { Init(w, h); }
        public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat f, RenderTextureReadWrite rw) => new RenderTexture(w, h, depth);
        public static void ReleaseTemporary(RenderTexture t) => Destroy(t);
        public Color[] ReadAll() => (Color[])pixels.Clone();
    }

    public static class Graphics
    {
        public static void Blit(Texture src, RenderTexture dst) => dst.Fill(src);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D tex, Rect rect, Vector2 pivot, float ppu) =>
            new Sprite { texture = tex, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = ppu };
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(Texture2D t)
        {
            PngBuilder b = PngBuilder.Create(t.width, t.height, true);
            for (int y = 0; y < t.height; y++)
                for (int x = 0; x < t.width; x++)
                {
                    Color32 c = t.GetPixel(x, y);
                    b.SetPixel(new Pixel(c.r, c.g, c.b, c.a, false), x, t.height - 1 - y);
                }
            using (var ms = new MemoryStream()) { b.Save(ms); return ms.ToArray(); }
        }

        /// <summary>Decodes PNG bytes into the texture, resizing it; false when the data is not a readable PNG.</summary>
        public static bool LoadImage(Texture2D t, byte[] data)
        {
            try
            {
                Png png = Png.Open(data);
                t.Reinitialize(png.Width, png.Height);
                for (int y = 0; y < png.Height; y++)
                    for (int x = 0; x < png.Width; x++)
                    {
                        Pixel p = png.GetPixel(x, png.Height - 1 - y);
                        t.SetPixel(x, y, new Color32(p.R, p.G, p.B, png.HasAlphaChannel ? p.A : (byte)255));
                    }
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
