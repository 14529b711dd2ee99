// Stand-in for UnityEngine rendering: renderers, meshes, materials, shaders, textures, camera, lights and text hold their state; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }

    public class Renderer : Component
    {
        public bool enabled = true, forceRenderingOff, receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        Material[] slots = new Material[0];

        public Material[] sharedMaterials
        {
            get => (Material[])slots.Clone();
            set => slots = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => slots.Length > 0 ? slots[0] : null;
            set { if (slots.Length == 0) slots = new[] { value }; else slots[0] = value; }
        }

        /// <summary>
        /// In this stub, the getter returns the shared material itself. Unity's material getter
        /// gives this renderer its own copy, so edits made through it here reach every renderer
        /// that shares the material.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }

        public Bounds bounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                var mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Vector3 lo = mesh.bounds.min, hi = mesh.bounds.max;
                var b = new Bounds(transform.TransformPoint(lo), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z)));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Bounds bounds;
        int[] tris = new int[0];

        public int[] triangles { get => tris; set { tris = value; RecalculateBounds(); } }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetUVs(int channel, List<Vector2> u)
        {
            if (channel != 0) throw new NotSupportedException("Only UV channel 0 is kept.");
            uv = u.ToArray();
        }
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = vertices[0], hi = lo;
            foreach (var v in vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new();
        internal readonly Dictionary<string, object> defaults = new()
        {
            ["_Color"] = Color.white, ["_BaseColor"] = Color.white, ["_MainTex"] = null, ["_BaseMap"] = null
        };

        Shader() { }
        public bool isSupported => true;

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any non-empty name yields a shader, created on first request and cached, and
            // isSupported is always true. Unity returns null for a name it cannot find.
            if (!found.TryGetValue(name, out var s) || s == null) found[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props;
        readonly HashSet<string> keywords;
        public Shader shader { get; }
        public int renderQueue = 2000;
        public Vector2 mainTextureOffset;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
            props = new(shader != null ? shader.defaults : new Dictionary<string, object>());
            keywords = new();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            props = new(source.props);
            keywords = new(source.keywords);
            renderQueue = source.renderQueue;
            mainTextureOffset = source.mainTextureOffset;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string key) => props.ContainsKey(key);
        public Color GetColor(string key) => props.TryGetValue(key, out var v) && v is Color c ? c : default;
        public void SetColor(string key, Color value) => props[key] = value;
        public void SetFloat(string key, float value) => props[key] = value;
        public Texture GetTexture(string key) => props.TryGetValue(key, out var v) ? v as Texture : null;
        public void SetTexture(string key, Texture value) => props[key] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
    }

    public class Texture2D : Texture
    {
        public readonly TextureFormat format;
        public readonly bool mipmaps;
        Color[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            mipmaps = mipChain;
            pixels = new Color[width * height];
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != width * height) throw new ArgumentException("SetPixels needs width*height colours.");
            pixels = (Color[])colors.Clone();
        }

        public void Apply() { }
        internal void Resize(int w, int h) { width = w; height = h; pixels = null; }
    }

    public static class ImageConversion
    {
        static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        // Reads the size from the IHDR header; the pixels themselves are not decoded.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // Data that does not begin with the eight bytes in Png returns false. JPG data, which
            // Unity also loads, therefore fails here.
            if (tex == null || data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(Png)
                || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int Int(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            int w = Int(16), h = Int(20);
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            return true;
        }
    }

    public static class ColorUtility
    {
        public static bool TryParseHtmlString(string html, out Color color)
        {
            color = default;
            // Only '#' followed by 3, 4, 6 or 8 hex digits parses here. Unity also accepts colour
            // names such as red.
            if (html == null || html.Length < 4 || html[0] != '#') return false;
            var hex = html.Substring(1);
            if (hex.Length is 3 or 4) hex = string.Concat(Array.ConvertAll(hex.ToCharArray(), c => new string(c, 2)));
            if (hex.Length == 6) hex += "FF";
            if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var v)) return false;
            color = new Color((v >> 24) / 255f, (v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f);
            return true;
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, aspect = 16f / 9f;

        public static Camera main
        {
            get
            {
                // This returns the first enabled camera of any tag. Unity returns only an enabled
                // camera tagged MainCamera.
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.None)) if (c.enabled) return c;
                return null;
            }
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight = p.z * MathF.Tan(fieldOfView * MathF.PI / 360f), halfWidth = halfHeight * aspect;
            return new Vector3(0.5f + 0.5f * p.x / halfWidth, 0.5f + 0.5f * p.y / halfHeight, p.z);
        }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
        public LightShadows shadows;
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text = "";
        public Font font;
        public int fontSize;
        public float characterSize = 1f, lineSpacing = 1f;
        public TextAnchor anchor;
        public TextAlignment alignment;
        public bool richText = true;
        public Color color = Color.white;
    }

    public class Font : Object
    {
        public Material material;
        public int fontSize;
        readonly HashSet<char> requested = new();

        public static Font CreateDynamicFontFromOSFont(string[] fontNames, int size) => new Font
        {
            name = fontNames[0], fontSize = size,
            material = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" }
        };

        public void RequestCharactersInTexture(string characters, int size = 0) => requested.UnionWith(characters);
    }
}
