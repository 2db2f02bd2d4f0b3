// Stand-in for the engine's rendering types (Renderer, SkinnedMeshRenderer, LODGroup, Mesh, Material,
// Shader, Texture2D, Camera): they hold the values they are given and draw nothing.
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set => _materials = new[] { value };
        }

        /// <summary>This renderer's own copy of its first material, made on first use as the engine does.</summary>
        public Material material
        {
            get
            {
                Material m = sharedMaterial;
                if (m == null || _owned.Contains(m)) return m;
                var copy = new Material(m) { name = m.name + " (Instance)" };
                _owned.Add(copy);
                sharedMaterial = copy;
                return copy;
            }
            set => sharedMaterial = value;
        }
        private readonly HashSet<Material> _owned = new();
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> _weights = new();
        private Transform[] _bones = new Transform[0];
        /// <summary>As in the engine, a fresh copy each time: changing it changes nothing until it is set back.</summary>
        public Il2CppReferenceArray<Transform> bones { get => new(_bones); set => _bones = value.ToArray(); }
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        public float GetBlendShapeWeight(int i) => _weights.TryGetValue(i, out float w) ? w : 0f;
        public void SetBlendShapeWeight(int i, float w) => _weights[i] = w;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float height, Renderer[] renderers) { screenRelativeTransitionHeight = height; this.renderers = renderers; }
    }

    public class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        /// <summary>
        /// Set only by RecalculateNormals in this stub, while Unity lets callers assign mesh
        /// normals directly. The same goes for bounds and RecalculateBounds.
        /// </summary>
        public Vector3[] normals { get; private set; } = new Vector3[0];
        public Bounds bounds { get; private set; }
        /// <summary>
        /// Always 0 in this stub, whatever the mesh holds, while Unity reports the number of blend
        /// shapes the mesh really has.
        /// </summary>
        public int blendShapeCount => 0;

        /// <summary>Each vertex normal is the sum of its triangles' face normals, normalised.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                Vector3 f = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var min = new Vector3(vertices.Min(v => v.x), vertices.Min(v => v.y), vertices.Min(v => v.z));
            var max = new Vector3(vertices.Max(v => v.x), vertices.Max(v => v.y), vertices.Max(v => v.z));
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class Shader : Object
    {
        internal readonly string[] textures, colors, floats;
        internal readonly string mainTexture, mainColor;

        private Shader(string name, string[] textures, string[] colors, string[] floats)
        {
            this.name = name;
            this.textures = textures;
            this.colors = colors;
            this.floats = floats;
            mainTexture = textures[0];
            mainColor = colors[0];
        }

        private static readonly string[] LitTextures = { "_BaseMap", "_BumpMap", "_EmissionMap", "_MetallicGlossMap", "_OcclusionMap" };
        private static readonly Dictionary<string, Shader> _shaders = new[]
        {
            new Shader("Universal Render Pipeline/Lit", LitTextures, new[] { "_BaseColor", "_EmissionColor" }, new[] { "_Smoothness", "_Metallic" }),
            new Shader("Universal Render Pipeline/Simple Lit", LitTextures, new[] { "_BaseColor", "_EmissionColor" }, new[] { "_Smoothness" }),
            new Shader("Universal Render Pipeline/Unlit", new[] { "_BaseMap" }, new[] { "_BaseColor" }, new string[0]),
            new Shader("Sprites/Default", new[] { "_MainTex" }, new[] { "_Color" }, new string[0]),
        }.ToDictionary(s => s.name);

        /// <summary>The shaders the game ships; null for any other name.</summary>
        public static Shader Find(string name) => _shaders.TryGetValue(name, out Shader s) ? s : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> _textures = new();
        private readonly Dictionary<string, Color> _colors = new();
        private readonly Dictionary<string, float> _floats = new();
        private readonly HashSet<string> _keywords = new();

        public Shader shader { get; set; }

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
            foreach (string c in shader.colors) _colors[c] = Color.white;
        }

        /// <summary>A copy with the same shader and every value of the source.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source._textures) _textures[kv.Key] = kv.Value;
            foreach (var kv in source._colors) _colors[kv.Key] = kv.Value;
            foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
        }

        public Texture mainTexture { get => GetTexture(shader.mainTexture); set => SetTexture(shader.mainTexture, value); }
        public Color color { get => GetColor(shader.mainColor); set => SetColor(shader.mainColor, value); }

        public bool HasProperty(string n) => shader.textures.Contains(n) || shader.colors.Contains(n) || shader.floats.Contains(n);
        public string[] GetTexturePropertyNames() => (string[])shader.textures.Clone();
        public Texture GetTexture(string n) => _textures.TryGetValue(n, out Texture t) ? t : null;
        public void SetTexture(string n, Texture t) => _textures[n] = t;
        public Color GetColor(string n) => _colors.TryGetValue(n, out Color c) ? c : default;
        public void SetColor(string n, Color c) => _colors[n] = c;
        public void SetFloat(string n, float f) => _floats[n] = f;
        public void DisableKeyword(string k) => _keywords.Remove(k);
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private readonly Color[] _pixels;
        public int width { get; }
        public int height { get; }
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        /// <summary>
        /// Does nothing here, while Unity's Apply uploads the pixels set so far to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object tagged MainCamera.</summary>
        public static Camera main =>
            FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");
    }
}
