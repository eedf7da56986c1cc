// Stand-in for the Unity engine's assets and rendering objects (textures, sprites, meshes, materials, renderers, cameras, resources): plain replacement, see README.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        R16 = 9,
        DXT1 = 10,
        DXT5 = 12,
        RGBA4444 = 13,
        BGRA32 = 14,
        RHalf = 15,
        RGHalf = 16,
        RGBAHalf = 17,
        RFloat = 18,
        RGFloat = 19,
        RGBAFloat = 20,
    }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public partial class Texture : Object
    {
        internal int m_width, m_height;
        public virtual int width { get { return m_width; } set { m_width = value; } }
        public virtual int height { get { return m_height; } set { m_height = value; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    /// <summary>A texture with its pixels held in memory (row 0 is the bottom row).</summary>
    public partial class Texture2D : Texture
    {
        Color[] m_pixels;
        public TextureFormat format { get; private set; }
        public int mipmapCount { get; private set; }
        /// <summary>How many times Apply has uploaded the pixels.</summary>
        public int appliedCount { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture dimensions must be non-negative.");
            m_width = width;
            m_height = height;
            format = textureFormat;
            mipmapCount = 1;
            if (mipChain) for (int s = Math.Max(width, height); s > 1; s >>= 1) mipmapCount++;
            m_pixels = new Color[width * height];
        }

        internal override void AfterClone() { m_pixels = (Color[])m_pixels.Clone(); }

        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x %= m_width; if (x < 0) x += m_width;
                y %= m_height; if (y < 0) y += m_height;
            }
            else
            {
                x = x < 0 ? 0 : (x >= m_width ? m_width - 1 : x);
                y = y < 0 ? 0 : (y >= m_height ? m_height - 1 : y);
            }
            return y * m_width + x;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_width || y >= m_height) return;
            m_pixels[y * m_width + x] = color;
        }
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != m_pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, m_pixels, colors.Length);
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least blockWidth*blockHeight");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != m_pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++) m_pixels[i] = From32(colors[i]);
        }
        /// <summary>
        /// Apply only counts calls in this stub; Unity's Apply uploads the pixel changes to the
        /// GPU, while this stub never uploads anything and ignores both arguments.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { appliedCount++; }

        static byte B(float v) { return (byte)Math.Round((v < 0f ? 0f : (v > 1f ? 1f : v)) * 255f); }
        static Color From32(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>Pivot in pixels, relative to the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        /// <summary>Border sizes in pixels: left, bottom, right, top.</summary>
        public Vector4 border { get; private set; }
        public SpriteMeshType meshType { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default(Vector4))
        {
            if (IsNull(texture)) return null;
            if (rect.x < 0f || rect.y < 0f || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
            {
                Debug.LogError("Could not create sprite: the rect lies outside the texture.");
                return null;
            }
            Sprite s = new Sprite();
            s.texture = texture;
            s.rect = rect;
            s.pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height);
            s.pixelsPerUnit = pixelsPerUnit;
            s.border = border;
            s.meshType = meshType;
            return s;
        }
    }

    public partial class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0];
        int[] m_triangles = new int[0];
        public Bounds bounds { get; set; }

        public int[] triangles
        {
            get { return (int[])m_triangles.Clone(); }
            set { m_triangles = value == null ? new int[0] : (int[])value.Clone(); }
        }
        internal Vector3[] rawVertices { get { return m_vertices; } }
        internal int[] rawTriangles { get { return m_triangles; } }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = new Bounds(new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f)); return; }
            Vector3 mn = m_vertices[0], mx = m_vertices[0];
            foreach (Vector3 v in m_vertices)
            {
                mn = new Vector3(Math.Min(mn.x, v.x), Math.Min(mn.y, v.y), Math.Min(mn.z, v.z));
                mx = new Vector3(Math.Max(mx.x, v.x), Math.Max(mx.y, v.y), Math.Max(mx.z, v.z));
            }
            bounds = new Bounds((mn + mx) * 0.5f, mx - mn);
        }
        public void Clear() { m_vertices = new Vector3[0]; m_triangles = new int[0]; RecalculateBounds(); }

        internal override void AfterClone()
        {
            m_vertices = (Vector3[])m_vertices.Clone();
            m_triangles = (int[])m_triangles.Clone();
        }
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_byName = new Dictionary<string, Shader>();
        /// <summary>The shader of that name (one instance per name).</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any name that is not empty gives a shader in this stub, made on first request and
            // reused after that. Unity's Shader.Find returns null for a name it cannot find.
            if (!s_byName.TryGetValue(name, out Shader s)) s_byName[name] = s = new Shader { name = name };
            return s;
        }
    }

    /// <summary>A material: a shader and named properties.</summary>
    public partial class Material : Object
    {
        Dictionary<string, object> m_props = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader) { this.shader = shader; name = shader == null ? "" : shader.name; }
        public Material(Material source)
        {
            shader = source.shader;
            renderQueue = source.renderQueue;
            name = source.name;
            m_props = new Dictionary<string, object>(source.m_props);
        }
        internal override void AfterClone() { m_props = new Dictionary<string, object>(m_props); }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        public void SetColor(string name, Color value) { m_props[name] = value; }
        public Color GetColor(string name) { return m_props.TryGetValue(name, out object v) && v is Color c ? c : new Color(0f, 0f, 0f, 0f); }
        public void SetTexture(string name, Texture value) { m_props[name] = value; }
        public Texture GetTexture(string name) { return m_props.TryGetValue(name, out object v) ? v as Texture : null; }
    }

    public partial class Renderer : Component
    {
        Material[] m_shared = new Material[0];
        bool m_instanced;

        public bool enabled { get; set; } = true;
        public Material sharedMaterial
        {
            get { return m_shared.Length > 0 ? m_shared[0] : null; }
            set { if (m_shared.Length == 0) m_shared = new Material[1]; m_shared[0] = value; m_instanced = false; }
        }
        public Material[] sharedMaterials { get { return (Material[])m_shared.Clone(); } set { m_shared = value == null ? new Material[0] : (Material[])value.Clone(); m_instanced = false; } }
        /// <summary>The renderer's own copy of its materials (made on first access, as the engine does).</summary>
        public Material material
        {
            get { Instance(); return sharedMaterial; }
            set { sharedMaterial = value; m_instanced = true; }
        }
        public Material[] materials
        {
            get { Instance(); return sharedMaterials; }
            set { sharedMaterials = value; m_instanced = true; }
        }
        void Instance()
        {
            if (m_instanced) return;
            for (int i = 0; i < m_shared.Length; i++)
                if (!IsNull(m_shared[i])) m_shared[i] = new Material(m_shared[i]) { name = m_shared[i].name + " (Instance)" };
            m_instanced = true;
        }
        internal override void AfterClone() { m_shared = (Material[])m_shared.Clone(); }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// In this stub, mesh is the shared mesh itself. Unity's mesh getter makes and keeps a copy
        /// of the shared mesh on first access, so edits through it leave the shared mesh unchanged
        /// there.
        /// </summary>
        public Mesh mesh { get { return sharedMesh; } set { sharedMesh = value; } }
    }

    /// <summary>A pinhole camera looking along its transform's forward axis.</summary>
    public partial class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public int pixelWidth { get { return Screen.width; } }
        public int pixelHeight { get { return Screen.height; } }
        float m_aspect = -1f;
        /// <summary>Width over height: the screen's until set; ResetAspect returns to the screen's.</summary>
        public float aspect
        {
            get { return m_aspect > 0f ? m_aspect : (pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight); }
            set { m_aspect = value; }
        }
        public void ResetAspect() { m_aspect = -1f; }

        /// <summary>The enabled camera tagged "MainCamera"; created on a "Main Camera" GameObject when there is none.</summary>
        public static Camera main
        {
            get
            {
                foreach (GameObject go in GameObject.FindGameObjectsWithTag("MainCamera"))
                {
                    Camera c = go.GetComponent<Camera>();
                    if (c != null && c.enabled) return c;
                }
                // When no enabled camera is tagged "MainCamera", this stub creates a new tagged
                // camera GameObject and returns it. Unity returns null in that case.
                GameObject g = new GameObject("Main Camera");
                g.tag = "MainCamera";
                return g.AddComponent<Camera>();
            }
        }

        float Tan() { return (float)Math.Tan(fieldOfView * 0.5 * Math.PI / 180.0); }
        float FocalX() { return pixelWidth * 0.5f / (Tan() * aspect); }
        float FocalY() { return pixelHeight * 0.5f / Tan(); }

        /// <summary>Screen pixels (origin bottom-left) and, in z, the depth in world units in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 l = Quaternion.Inverse(t.rotation) * (position - t.position);
            float z = l.z == 0f ? 1e-6f : l.z;
            return new Vector3(pixelWidth * 0.5f + l.x * FocalX() / z, pixelHeight * 0.5f + l.y * FocalY() / z, l.z);
        }
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector3 d = new Vector3((pos.x - pixelWidth * 0.5f) / FocalX(), (pos.y - pixelHeight * 0.5f) / FocalY(), 1f);
            Transform t = transform;
            return new Ray(t.position, t.rotation * d);
        }
    }

    public static partial class Resources
    {
        static readonly Dictionary<string, Object> s_builtin = new Dictionary<string, Object>();
        static readonly Dictionary<string, Object> s_assets = new Dictionary<string, Object>();

        /// <summary>The engine's built-in resources: the engine ships the "Arial.ttf" font.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            return GetBuiltinResource(typeof(T), path) as T;
        }
        public static Object GetBuiltinResource(Type type, string path)
        {
            if (path == null) return null;
            if (!s_builtin.TryGetValue(path, out Object o))
            {
                if (path == "Arial.ttf") s_builtin[path] = o = new Font("Arial");
                else { Debug.LogError("The resource " + path + " could not be loaded from the resource file!"); return null; }
            }
            return type.IsInstanceOfType(o) ? o : null;
        }

        /// <summary>Assets under a Resources folder; the host or tests place them with Register.</summary>
        public static void Register(string path, Object asset) { s_assets[path] = asset; }
        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }
        public static Object Load(string path) { return Load(path, typeof(Object)); }
        public static Object Load(string path, Type systemTypeInstance)
        {
            return path != null && s_assets.TryGetValue(path, out Object o) && !IsNull(o) && systemTypeInstance.IsInstanceOfType(o) ? o : null;
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> res = new List<T>();
            foreach (Object o in s_assets.Values) if (o is T t && !IsNull(t) && !res.Contains(t)) res.Add(t);
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (go.m_destroyed) continue;
                if (go is T g) res.Add(g);
                foreach (Component c in go.m_components) if (!c.m_destroyed && c is T t) res.Add(t);
            }
            return res.ToArray();
        }
        static bool IsNull(Object o) { return o is null || o.m_destroyed; }
    }
}
