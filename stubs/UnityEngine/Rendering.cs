// Stand-in for the Unity engine: meshes, renderers, materials, shaders, textures, lights, cameras
// and model loading. It keeps what the scripts set and read; it draws nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SpriteMeshType { FullRect, Tight }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Mesh : Object
    {
        private Vector3[] positions = new Vector3[0];
        private Vector3[] normalArray = new Vector3[0];
        private Vector2[] uvArray = new Vector2[0];
        private readonly List<int[]> submeshes = new List<int[]> { new int[0] };
        private readonly List<string> shapeNames = new List<string>();

        public Bounds bounds { get; set; }
        /// <summary>
        /// This is always true here, while Unity reports false for a mesh imported without
        /// read/write access.
        /// </summary>
        public bool isReadable => true;
        public Vector3[] vertices { get => (Vector3[])positions.Clone(); set => positions = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])normalArray.Clone(); set => normalArray = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvArray.Clone(); set => uvArray = (Vector2[])value.Clone(); }

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                while (submeshes.Count < value) submeshes.Add(new int[0]);
                if (submeshes.Count > value) submeshes.RemoveRange(value, submeshes.Count - value);
            }
        }

        public void SetVertices(Vector3[] values) => vertices = values;
        public void SetNormals(Vector3[] values) => normals = values;
        /// <summary>
        /// The channel is ignored and the values always go to uv, where Unity writes the channel
        /// given.
        /// </summary>
        public void SetUVs(int channel, Vector2[] values) => uv = values;
        public int[] GetTriangles(int submesh) => (int[])submeshes[submesh].Clone();

        public void SetTriangles(int[] values, int submesh)
        {
            // An index past the last submesh grows subMeshCount here, while Unity reports an
            // out-of-range submesh index instead.
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            submeshes[submesh] = (int[])values.Clone();
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (positions.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            var b = new Bounds(positions[0], Vector3.zero);
            foreach (var p in positions) b.Encapsulate(p);
            bounds = b;
        }

        public int blendShapeCount => shapeNames.Count;
        public string GetBlendShapeName(int shapeIndex) => shapeNames[shapeIndex];

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            // Only the shape's name is kept and the weight and deltas are dropped, so blend shape
            // weights never move a vertex here, unlike Unity, which stores each frame.
            if (!shapeNames.Contains(shapeName)) shapeNames.Add(shapeName);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        [NonSerialized] private MaterialPropertyBlock whole;
        [NonSerialized] private Dictionary<int, MaterialPropertyBlock> perSlot = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set => materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }

        internal virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;

        /// <summary>The world-space box around the mesh's bounds.</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = BoundsMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var local = mesh.bounds;
                Bounds world = default;
                for (int i = 0; i < 8; i++)
                {
                    var corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var point = transform.TransformPoint(corner);
                    if (i == 0) world = new Bounds(point, Vector3.zero);
                    else world.Encapsulate(point);
                }
                return world;
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(whole);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => whole = properties?.Copy();

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
            => properties.CopyFrom(perSlot.TryGetValue(materialIndex, out var b) ? b : null);

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) perSlot.Remove(materialIndex);
            else perSlot[materialIndex] = properties.Copy();
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        private float[] weights = new float[0];
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Mesh BoundsMesh => sharedMesh;

        public float GetBlendShapeWeight(int index) => index < weights.Length ? weights[index] : 0f;

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index >= weights.Length) Array.Resize(ref weights, index + 1);
            weights[index] = value;
        }
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();
        public void SetColor(int id, Color value) => values[id] = value;
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetVector(int id, Vector4 value) => values[id] = value;
        public void SetTexture(int id, Texture value) => values[id] = value;
        public Color GetColor(int id) => values.TryGetValue(id, out var v) && v is Color c ? c : default;
        public float GetFloat(int id) => values.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public Texture GetTexture(int id) => values.TryGetValue(id, out var v) ? v as Texture : null;

        internal MaterialPropertyBlock Copy()
        {
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(this);
            return copy;
        }

        internal void CopyFrom(MaterialPropertyBlock source)
        {
            values.Clear();
            if (source != null) foreach (var pair in source.values) values[pair.Key] = pair.Value;
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly List<string> idNames = new List<string>();
        private static Dictionary<string, Shader> known;
        internal HashSet<string> properties = new HashSet<string>();

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out var id))
            {
                id = idNames.Count;
                ids[name] = id;
                idNames.Add(name);
            }
            return id;
        }

        internal static string NameOf(int id) => idNames[id];

        /// <summary>The pipeline's own shaders that the project names, and every *.shader file in the data folder.</summary>
        public static Shader Find(string name)
        {
            // Only the two HDRP shaders listed below and the shaders named in .shader files under
            // the data folder can be found. Each shader knows only the property names listed or
            // parsed from its Properties block, which is all that HasProperty consults.
            if (known == null)
            {
                known = new Dictionary<string, Shader>();
                Add("HDRP/Lit", "_BaseColor", "_BaseColorMap", "_Smoothness", "_SmoothnessRemapMax", "_Metallic", "_EmissiveColor",
                    "_EmissiveExposureWeight", "_AlphaCutoffEnable", "_SurfaceType", "_ZWrite", "_SrcBlend", "_DstBlend",
                    "_CullMode", "_CullModeForward", "_DoubleSidedEnable");
                Add("HDRP/Unlit", "_UnlitColor", "_UnlitColorMap", "_EmissiveColor", "_EmissiveColorMap", "_EmissiveExposureWeight",
                    "_AlphaCutoffEnable", "_SurfaceType", "_ZWrite", "_SrcBlend", "_DstBlend", "_CullMode", "_DoubleSidedEnable");
                foreach (var file in Directory.EnumerateFiles(Application.dataPath, "*.shader", SearchOption.AllDirectories))
                {
                    var text = File.ReadAllText(file);
                    var header = Regex.Match(text, "Shader\\s+\"([^\"]+)\"");
                    var block = Regex.Match(text, "Properties\\s*\\{(.*?)\\n\\s*\\}", RegexOptions.Singleline);
                    if (!header.Success) continue;
                    var names = Regex.Matches(block.Groups[1].Value, "^\\s*(?:\\[[^\\]]*\\]\\s*)*(_\\w+)\\s*\\(", RegexOptions.Multiline);
                    Add(header.Groups[1].Value, names.Select(m => m.Groups[1].Value).ToArray());
                }
            }
            return known.TryGetValue(name, out var shader) ? shader : null;
        }

        private static void Add(string name, params string[] declared)
            => known[name] = new Shader { name = name, properties = new HashSet<string>(declared) };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        private readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        private int queue = -1;

        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var pair in source.values) values[pair.Key] = pair.Value;
            keywords.UnionWith(source.keywords);
            foreach (var pair in source.tags) tags[pair.Key] = pair.Value;
            queue = source.queue;
        }

        /// <summary>
        /// An unset queue reads 2000 whatever the shader declares, while Unity returns the shader's
        /// own queue.
        /// </summary>
        public int renderQueue { get => queue >= 0 ? queue : 2000; set => queue = value; }
        public bool HasProperty(string property) => shader != null && shader.properties.Contains(property);
        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id));
        /// <summary>
        /// An unset colour reads white and an unset float reads 0, not the shader's declared
        /// default as in Unity.
        /// </summary>
        public Color GetColor(string property) => values.TryGetValue(property, out var v) && v is Color c ? c : Color.white;
        public void SetColor(string property, Color value) => values[property] = value;
        public void SetColor(int id, Color value) => SetColor(Shader.NameOf(id), value);
        public float GetFloat(string property) => values.TryGetValue(property, out var v) && v is float f ? f : 0f;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetFloat(int id, float value) => SetFloat(Shader.NameOf(id), value);
        public int GetInt(string property) => (int)GetFloat(property);
        public void SetInt(string property, int value) => SetFloat(property, value);
        public Texture GetTexture(string property) => values.TryGetValue(property, out var v) ? v as Texture : null;
        public void SetTexture(string property, Texture value) => values[property] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private Color32[] pixels;
        private static Texture2D white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray());
                }
                return white;
            }
        }

        /// <summary>Rows run from the bottom of the image up.</summary>
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != width * height) throw new ArgumentException("SetPixels32 needs width × height colours");
            pixels = (Color32[])colors.Clone();
        }

        /// <summary>
        /// Apply does nothing here and makeNoLongerReadable is ignored, so pixels stay readable,
        /// while Unity uploads to the GPU and can drop the CPU copy.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        /// <summary>Decodes a PNG or JPEG into this texture, resizing it; false when the bytes don't decode.</summary>
        public bool LoadImage(byte[] data)
        {
            StbImageSharp.ImageResult image;
            try
            {
                image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            width = image.Width;
            height = image.Height;
            pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int i = ((height - 1 - y) * width + x) * 4;
                    pixels[y * width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }

        /// <summary>
        /// Pivot, pixelsPerUnit, extrude and meshType are dropped, and only texture, rect and
        /// border are kept, while Unity keeps pivot and pixelsPerUnit on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
            => new Sprite { texture = texture, rect = rect, border = border, name = texture.name };
    }

    public class Font : Object { }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public bool useColorTemperature { get; set; }
        public int cullingMask { get; set; } = -1;
        public LightUnit lightUnit { get; set; }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float aspect { get; set; } = 16f / 9f;

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.gameObject.CompareTag("MainCamera"));
    }

    public class ReflectionProbe : Behaviour
    {
        public ReflectionProbeMode mode { get; set; }
        public ReflectionProbeRefreshMode refreshMode { get; set; }
        public bool boxProjection { get; set; }
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public float intensity { get; set; } = 1f;
        public int resolution { get; set; } = 128;
        public bool hdr { get; set; } = true;
        public float shadowDistance { get; set; } = 100f;
        /// <summary>The stand-in's record of the renders asked for, as it draws nothing.</summary>
        public int rendersRequested { get; private set; }
        /// <summary>
        /// Only the request is counted here, and the running count is returned where Unity returns
        /// a render id.
        /// </summary>
        public int RenderProbe() => ++rendersRequested;
    }

    public class Collider : Component { }
    public class BoxCollider : Collider { }
    public class SphereCollider : Collider { }
    public class CapsuleCollider : Collider { }
    public class MeshCollider : Collider { }

    internal static class Primitives
    {
        private static Material defaultMaterial;

        /// <summary>The material a new primitive or an imported model starts with.</summary>
        internal static Material DefaultMaterial => defaultMaterial ??= new Material(Shader.Find("HDRP/Lit")) { name = "Default-Material" };

        /// <summary>A box mesh over the primitive's bounds at Unity's unit sizes, its renderer and collider.</summary>
        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Every type gets an eight-corner box. Plane and Capsule get a unit cube, where Unity
            // builds a 10 by 10 plane and a capsule two units tall, with real sphere, capsule and
            // cylinder meshes.
            var size = type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f) : Vector3.one;
            go.AddComponent<MeshFilter>().sharedMesh = Box(size, type.ToString());
            go.AddComponent<MeshRenderer>().sharedMaterial = DefaultMaterial;
            // Plane gets a CapsuleCollider here, where Unity gives it a MeshCollider.
            go.AddComponent(type == PrimitiveType.Cube ? typeof(BoxCollider) : type == PrimitiveType.Sphere ? typeof(SphereCollider)
                : type == PrimitiveType.Quad ? typeof(MeshCollider) : typeof(CapsuleCollider));
            return go;
        }

        private static Mesh Box(Vector3 size, string name)
        {
            var vertices = new Vector3[8];
            for (int i = 0; i < 8; i++)
                vertices[i] = Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            var mesh = new Mesh { name = name, vertices = vertices };
            mesh.SetTriangles(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
            return mesh;
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, GameObject> loaded = new Dictionary<string, GameObject>();

        /// <summary>A Wavefront .obj under Resources/ in the data folder, imported as a model; null when there is none.</summary>
        public static T Load<T>(string path) where T : Object
        {
            var file = Path.Combine(Application.dataPath, "Resources", path + ".obj");
            // Only GameObjects built from .obj files are found here, and any other type gives
            // null, while Unity loads any asset type under a Resources folder.
            if (typeof(T) != typeof(GameObject) || !File.Exists(file)) return null;
            if (!loaded.TryGetValue(file, out var model) || model == null)
            {
                Host.loadingAsset = true;
                try
                {
                    model = new GameObject(Path.GetFileName(path));
                    model.AddComponent<MeshFilter>().sharedMesh = ReadObj(file);
                    model.AddComponent<MeshRenderer>().sharedMaterial = Primitives.DefaultMaterial;
                }
                finally
                {
                    Host.loadingAsset = false;
                }
                loaded[file] = model;
            }
            return (T)(Object)model;
        }

        /// <summary>
        /// Only v and f lines are read, so normals, UVs and materials are dropped. Each face corner
        /// becomes its own vertex, and faces are fanned into triangles.
        /// </summary>
        private static Mesh ReadObj(string file)
        {
            var positions = new List<Vector3>();
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            foreach (var raw in File.ReadLines(file))
            {
                var parts = raw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                if (parts[0] == "v") positions.Add(new Vector3(Float(parts[1]), Float(parts[2]), Float(parts[3])));
                if (parts[0] != "f") continue;
                var corners = parts.Skip(1).Select(p =>
                {
                    int index = int.Parse(p.Split('/')[0]);
                    vertices.Add(positions[index < 0 ? positions.Count + index : index - 1]);
                    return vertices.Count - 1;
                }).ToArray();
                for (int i = 1; i + 1 < corners.Length; i++) triangles.AddRange(new[] { corners[0], corners[i], corners[i + 1] });
            }
            var mesh = new Mesh { name = Path.GetFileNameWithoutExtension(file), vertices = vertices.ToArray() };
            mesh.SetTriangles(triangles.ToArray(), 0);
            return mesh;
        }

        private static float Float(string text) => float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CullMode { Off, Front, Back }
    public enum LightUnit { Lumen, Candela, Lux, Nits, Ev100 }
    public enum ReflectionProbeMode { Baked, Realtime, Custom }
    public enum ReflectionProbeRefreshMode { OnAwake, EveryFrame, ViaScripting }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; } = ScriptableObject.CreateInstance<HighDefinition.HDRenderPipelineAsset>();
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }
}
