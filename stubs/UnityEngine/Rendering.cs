// Stand-in for the Unity engine's rendering, physics and UI types. Nothing is drawn: meshes,
// materials and textures keep the data they are given (vertices, triangles, uvs, colours,
// properties, pixels); physics queries find nothing unless a collider's box is hit; cameras,
// lights and UI components only hold their settings.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
        public bool isSupported => true;
        public int GetPropertyCount() => 2;
        public string GetPropertyName(int i) => i == 0 ? "_Color" : "_MainTex";
        public Rendering.ShaderPropertyType GetPropertyType(int i) => i == 0 ? Rendering.ShaderPropertyType.Color : Rendering.ShaderPropertyType.Texture;
        /// <summary>
        /// Unity's Shader.Find gives null for a name it does not know, but this stub makes and
        /// caches a shader for any name.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!Known.TryGetValue(name, out var s)) Known[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> _props = new Dictionary<int, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { this.shader = shader; color = Color.white; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var kv in source._props) _props[kv.Key] = kv.Value;
            foreach (var k in source._keywords) _keywords.Add(k);
        }
        // The standard shader's properties exist on every stand-in shader.
        public bool HasProperty(int id) => true;
        public bool HasProperty(string name) => true;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void SetFloat(int id, float v) => _props[id] = v;
        public void SetFloat(string n, float v) => SetFloat(Shader.PropertyToID(n), v);
        public float GetFloat(int id) => _props.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public float GetFloat(string n) => GetFloat(Shader.PropertyToID(n));
        public void SetInt(string n, int v) => SetFloat(n, v);
        public void SetColor(int id, Color c) => _props[id] = c;
        public void SetColor(string n, Color c) => SetColor(Shader.PropertyToID(n), c);
        public Color GetColor(int id) => _props.TryGetValue(id, out var v) && v is Color c ? c : Color.white;
        public Color GetColor(string n) => GetColor(Shader.PropertyToID(n));
        public void SetTexture(int id, Texture t) => _props[id] = t;
        public void SetTexture(string n, Texture t) => SetTexture(Shader.PropertyToID(n), t);
        public Texture GetTexture(int id) => _props.TryGetValue(id, out var v) ? v as Texture : null;
        public Texture GetTexture(string n) => GetTexture(Shader.PropertyToID(n));
        public string[] GetTexturePropertyNames() => new[] { "_MainTex", "_BumpMap" };
        public Vector2 GetTextureScale(string n) => mainTextureScale;
        public void SetVector(string n, Vector4 v) => _props[Shader.PropertyToID(n)] = v;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
        public string[] shaderKeywords => _keywords.ToArray();
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; }
    }

    public class Texture2D : Texture
    {
        Color32[] _pixels;
        public TextureFormat format { get; }
        public bool isReadable => true;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.format = format;
            Reinitialize(width, height);
        }
        public bool Reinitialize(int w, int h)
        {
            width = w; height = h;
            _pixels = new Color32[Math.Max(0, w * h)];
            return true;
        }
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public Color[] GetPixels() => _pixels.Select(p => (Color)p).ToArray();
        public void SetPixels32(Color32[] px) { if (px.Length != _pixels.Length) throw new ArgumentException("wrong pixel count"); px.CopyTo(_pixels, 0); }
        public void SetPixels(Color[] px) => SetPixels32(px.Select(c => (Color32)c).ToArray());
        /// <summary>
        /// Unity clamps or repeats an out-of-range coordinate according to wrapMode, but this stub
        /// always clamps to the edge pixel.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = c; }
        /// <summary>
        /// Unity blends the four nearest pixels, but this stub returns the single pixel under the
        /// floored coordinate, clamped by GetPixel.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel(Mathf.FloorToInt(u * width), Mathf.FloorToInt(v * height));
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        /// <summary>
        /// Unity copies pixels from the active render target into this texture, but this stub
        /// leaves the pixels unchanged.
        /// </summary>
        public void ReadPixels(Rect source, int x, int y) { }
        /// <summary>An RGBA PNG of the pixels.</summary>
        public byte[] EncodeToPNG()
        {
            var raw = new System.IO.MemoryStream();
            for (int y = height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++) { var p = _pixels[y * width + x]; raw.WriteByte(p.r); raw.WriteByte(p.g); raw.WriteByte(p.b); raw.WriteByte(p.a); }
            }
            var z = new System.IO.MemoryStream();
            using (var zs = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Fastest, true)) raw.WriteTo(zs);
            var png = new System.IO.MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            void Chunk(string kind, byte[] data)
            {
                var head = System.Text.Encoding.ASCII.GetBytes(kind);
                png.Write(BE(data.Length));
                png.Write(head); png.Write(data);
                uint crc = 0xFFFFFFFF;
                foreach (var b in head.Concat(data)) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
                png.Write(BE((int)~crc));
            }
            Chunk("IHDR", BE(width).Concat(BE(height)).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray());
            Chunk("IDAT", z.ToArray());
            Chunk("IEND", new byte[0]);
            return png.ToArray();
        }
        static byte[] BE(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int w, int h, int depth) { width = w; height = h; }
        public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat f, RenderTextureReadWrite rw = RenderTextureReadWrite.Default) => new RenderTexture(w, h, depth);
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int w, int h, int depth) => new RenderTexture(w, h, depth);
        public static void ReleaseTemporary(RenderTexture t) { }
        public void Release() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = t, rect = r, name = t?.name ?? "" };
    }


    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector2[] uv2 { get; set; } = new Vector2[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
        public Color[] colors { get => colors32.Select(c => (Color)c).ToArray(); set => colors32 = value.Select(c => (Color32)c).ToArray(); }
        public int[] triangles { get; set; } = new int[0];
        public Rendering.IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Length;
        public bool isReadable => true;
        public int subMeshCount { get; set; } = 1;
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        public void SetUVs(int channel, List<Vector2> v) { if (channel == 0) uv = v.ToArray(); else uv2 = v.ToArray(); }
        public void SetColors(List<Color32> v) => colors32 = v.ToArray();
        /// <summary>
        /// Unity sets the indices of the given submesh only, but these overloads ignore the submesh
        /// and replace the single triangles array.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void SetTriangles(int[] t, int submesh) => triangles = (int[])t.Clone();
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds) { triangles = t.ToArray(); if (calculateBounds) RecalculateBounds(); }
        /// <summary>
        /// Unity returns a new array, but this stub returns the stored array itself, so writing
        /// into it changes the mesh.
        /// </summary>
        public int[] GetTriangles(int submesh) => triangles;
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
                Vector3 f = Vector3.Cross(b - a, c - a);
                n[triangles[i]] += f; n[triangles[i + 1]] += f; n[triangles[i + 2]] += f;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }
        /// <summary>
        /// Unity computes tangents from the normals and uvs, but this stub fills them with zero
        /// vectors.
        /// </summary>
        public void RecalculateTangents() { tangents = new Vector4[vertices.Length]; }
        public void UploadMeshData(bool markNoLongerReadable) { }
        /// <summary>
        /// Unity clears all vertex data, but this stub leaves tangents, uv2 and bounds as they
        /// were.
        /// </summary>
        public void Clear() { vertices = new Vector3[0]; normals = new Vector3[0]; uv = new Vector2[0]; triangles = new int[0]; colors32 = new Color32[0]; }
        public void MarkDynamic() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Unity gives each filter its own copy of the mesh on first access, but this stub returns
        /// the shared mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }


    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }
        /// <summary>
        /// Unity instantiates a per-renderer copy of the material here, but this stub returns and
        /// sets the shared material.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public bool receiveShadows { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                if (mf?.sharedMesh == null || mf.sharedMesh.vertexCount == 0) return new Bounds(transform.position, Vector3.zero);
                var b = new Bounds(transform.TransformPoint(mf.sharedMesh.vertices[0]), Vector3.zero);
                foreach (var v in mf.sharedMesh.vertices) b.Encapsulate(transform.TransformPoint(v));
                return b;
            }
        }
        public int sortingOrder { get; set; }
        MaterialPropertyBlock _block;
        public bool HasPropertyBlock() => _block != null;
        public void SetPropertyBlock(MaterialPropertyBlock b) => _block = b;
    }

    public class MaterialPropertyBlock { }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } }
    public class LineRenderer : Renderer { }

    public enum LightShadows { None, Hard, Soft }
    public enum LightType { Spot, Directional, Point }
    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; } = LightShadows.Soft;
        public float shadowStrength { get; set; } = 1f;
        public LightType type { get; set; } = LightType.Directional;
        public float range { get; set; } = 10f;
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public class Camera : Behaviour
    {
        public static Camera main { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public int cullingMask { get; set; } = -1;
        public void Render() { }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        /// <summary>
        /// Unity copies all of the other camera's settings, but this stub copies only the field of
        /// view and clip planes.
        /// </summary>
        public void CopyFrom(Camera c) { fieldOfView = c.fieldOfView; nearClipPlane = c.nearClipPlane; farClipPlane = c.farClipPlane; }
        /// <summary>
        /// Unity projects the point into pixel coordinates, but this stub returns it unchanged.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 p) => p;
    }

    public static class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
        public static int shadowCascades { get; set; } = 4;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.High;
    }
    public enum ShadowQuality { Disable, HardOnly, All }
    public enum ShadowResolution { Low, Medium, High, VeryHigh }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// Unity saves an image file, but this stub writes nothing; the next method returns a
        /// texture whose pixels are all zero.
        /// </summary>
        public static void CaptureScreenshot(string path) { }
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
    }

    // ---- physics

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        internal virtual bool Raycast(Vector3 from, Vector3 dir, float max, out float dist) { dist = 0; return false; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                Vector3 h = size * 0.5f;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)));
                return b;
            }
        }
        internal override bool Raycast(Vector3 from, Vector3 dir, float max, out float dist)
        {
            // A slab test against the world-space bounds.
            Bounds b = bounds;
            // The box is tested by its axis-aligned world bounds, so a rotated box counts as hit
            // anywhere in its enclosing box. Because tmin starts at 0, a ray that starts inside
            // the box hits it at distance 0, whereas Unity reports no hit for a collider
            // containing the origin.
            float tmin = 0f, tmax = max;
            dist = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1e-8f) { if (from[i] < b.min[i] || from[i] > b.max[i]) return false; continue; }
                float t1 = (b.min[i] - from[i]) / dir[i], t2 = (b.max[i] - from[i]) / dir[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                tmin = Math.Max(tmin, t1); tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            dist = tmin;
            return true;
        }
    }
    public class SphereCollider : Collider { public float radius { get; set; } = 0.5f; public Vector3 center { get; set; } }
    public class CapsuleCollider : Collider { public float radius { get; set; } = 0.5f; public float height { get; set; } = 2f; }
    public class MeshCollider : Collider { public Mesh sharedMesh { get; set; } public bool convex { get; set; } }
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider { get; internal set; }
        public Transform transform => collider?.transform;
    }

    public struct LayerMask
    {
        static readonly List<string> Names = new List<string>
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid",
            "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "", "smoke"
        };
        public int value;
        public static int NameToLayer(string n) => Names.IndexOf(n);
        public static string LayerToName(int l) => l >= 0 && l < Names.Count ? Names[l] : "";
        public static int GetMask(params string[] names)
        {
            int m = 0;
            foreach (var n in names) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    }

    public static class Physics
    {
        static IEnumerable<Collider> Solid(int mask, QueryTriggerInteraction q) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        public static bool Raycast(Vector3 origin, Vector3 dir, float max, int mask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, dir, out _, max, mask, q);
        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float max, int mask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = default;
            float best = float.PositiveInfinity;
            dir = dir.normalized;
            foreach (var c in Solid(mask, q))
                if (c.Raycast(origin, dir, max, out float d) && d < best)
                {
                    best = d;
                    hit = new RaycastHit { point = origin + dir * d, distance = d, collider = c };
                }
            return best < float.PositiveInfinity;
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 dir, float max, int mask)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Solid(mask, QueryTriggerInteraction.UseGlobal))
                if (c.Raycast(origin, dir.normalized, max, out float d))
                    hits.Add(new RaycastHit { point = origin + dir.normalized * d, distance = d, collider = c });
            return hits.ToArray();
        }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion rot, int mask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            // Unity tests an oriented box, but this stub ignores rot and tests axis-aligned
            // bounds.
            var box = new Bounds(center, halfExtents * 2f);
            return Solid(mask, q).Where(c => Overlaps(box, c.bounds)).ToArray();
        }
        public static Collider[] OverlapSphere(Vector3 center, float r, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            OverlapBox(center, Vector3.one * r, Quaternion.identity, mask, q);
        static bool Overlaps(Bounds a, Bounds b) =>
            a.min.x <= b.max.x && a.max.x >= b.min.x && a.min.y <= b.max.y && a.max.y >= b.min.y && a.min.z <= b.max.z && a.max.z >= b.min.z;
        public static void SyncTransforms() { }
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion rot, int mask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            OverlapBox(center, halfExtents, rot, mask, q).Length > 0;
    }

    // ---- logging and the application

    public enum LogType { Error, Assert, Warning, Log, Exception }
    public static class Debug
    {
        /// <summary>
        /// Unity also raises logMessageReceived for Log and LogWarning, but in this stub only
        /// LogError and LogException raise it.
        /// </summary>
        public static void Log(object m) => System.Console.WriteLine(m);
        public static void LogWarning(object m) => System.Console.WriteLine("Warning: " + m);
        /// <summary>
        /// The stack trace passed to listeners is always empty here, unlike in Unity.
        /// </summary>
        public static void LogError(object m) { System.Console.WriteLine("Error: " + m); Application.Raise(m?.ToString(), "", LogType.Error); }
        public static void LogException(Exception e) { System.Console.WriteLine("Exception: " + e); Application.Raise(e.Message, e.StackTrace, LogType.Exception); }
    }
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Raise(string m, string stack, LogType t) => logMessageReceived?.Invoke(m, stack, t);
        public static string persistentDataPath => System.IO.Path.GetTempPath();
        public static bool isBatchMode => true;
        public static bool runInBackground { get; set; }
        /// <summary>Set once the program has been asked to quit.</summary>
        public static bool quitting { get; private set; }
        public static string version => "stand-in";
        /// <summary>
        /// Unity ends the program, but this stub only sets quitting and keeps running.
        /// </summary>
        public static void Quit() { quitting = true; }
        public static int targetFrameRate { get; set; } = -1;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    // Audio is not played by the stand-in; clips keep their samples.
    public class AudioClip : Object
    {
        float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offset) { Array.Copy(data, 0, _data, offset, Math.Min(data.Length, _data.Length - offset)); return true; }
        public bool GetData(float[] data, int offset) { Array.Copy(_data, offset, data, 0, Math.Min(data.Length, _data.Length - offset)); return true; }
    }

    public class AudioSource : Behaviour
    {
        /// <summary>Clips played, newest last.</summary>
        public static readonly List<string> Played = new List<string>();
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) => Played.Add(clip.name);
    }
}
