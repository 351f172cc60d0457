// Stand-in for the Unity engine (UnityEngine): asset bundles (a text file naming the assets), shaders,
// compute shaders, materials, meshes, renderers, particle systems and canvases.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode
    {
        Camera = 0,
        Object = 1,
        ForceNoMotion = 2,
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2,
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2,
    }

    /// <summary>
    /// A bundle file; here a text file that lists the names of its assets, one a line (blank lines
    /// and lines starting with '#' are skipped). Only compute shaders can be loaded from it.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private readonly HashSet<string> _names;
        private readonly Dictionary<string, Object> _loaded = new Dictionary<string, Object>();

        private AssetBundle(IEnumerable<string> names)
        {
            _names = new HashSet<string>(names);
        }

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var names = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#"));
            return new AssetBundle(names) { name = Path.GetFileName(path) };
        }

        /// <summary>
        /// The listed asset of that name as a ComputeShader (the same object on every call), or
        /// null when it is not listed or T is another type.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            if (typeof(T) != typeof(ComputeShader) || !_names.Contains(name)) return null;
            Object asset;
            if (!_loaded.TryGetValue(name, out asset) || asset == null)
            {
                asset = new ComputeShader { name = name };
                _loaded[name] = asset;
            }
            return (T)asset;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object asset in _loaded.Values) DestroyImmediate(asset);
            }
            _loaded.Clear();
            DestroyImmediate(this);
        }
    }

    public sealed class ComputeShader : Object
    {
        public int FindKernel(string name)
        {
            return 0;
        }
    }

    /// <summary>
    /// A shader; only the built-in ones can be found by name.
    /// </summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> BuiltIn = new Dictionary<string, Shader>();

        private Shader()
        {
        }

        /// <summary>
        /// The built-in shader of that name ("Hidden/...", "Standard...", "Legacy Shaders/...",
        /// "Particles/..."), the same object on every call; null for any other name.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!(name.StartsWith("Hidden/") || name.StartsWith("Standard") || name.StartsWith("Legacy Shaders/") || name.StartsWith("Particles/")))
                return null;
            Shader shader;
            if (!BuiltIn.TryGetValue(name, out shader) || shader == null)
            {
                shader = new Shader { name = name };
                BuiltIn[name] = shader;
            }
            return shader;
        }

        /// <summary>
        /// One id for each property name, from 1000 up.
        /// </summary>
        public static int PropertyToID(string name)
        {
            int id;
            if (!Ids.TryGetValue(name, out id))
            {
                id = 1000 + Ids.Count;
                Ids[name] = id;
            }
            return id;
        }

        /// <summary>
        /// Nothing samples global textures here, so nothing is kept.
        /// </summary>
        public static void SetGlobalTexture(string name, Texture value)
        {
        }

        public static void SetGlobalTexture(int nameID, Texture value)
        {
        }
    }

    /// <summary>
    /// A material: its shader, queue, properties, tags and keywords; properties are kept by id.
    /// </summary>
    public class Material : Object
    {
        private readonly Dictionary<int, object> _properties = new Dictionary<int, object>();
        private readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        private readonly List<string> _keywords = new List<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            _properties = new Dictionary<int, object>(source._properties);
            _tags = new Dictionary<string, string>(source._tags);
            _keywords = new List<string>(source._keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public string[] shaderKeywords
        {
            get { return _keywords.ToArray(); }
            set
            {
                _keywords.Clear();
                _keywords.AddRange(value);
            }
        }

        public void EnableKeyword(string keyword)
        {
            if (!_keywords.Contains(keyword)) _keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            _keywords.Remove(keyword);
        }

        public bool IsKeywordEnabled(string keyword)
        {
            return _keywords.Contains(keyword);
        }

        public void SetColor(string name, Color value) { _properties[Shader.PropertyToID(name)] = value; }
        public void SetColor(int nameID, Color value) { _properties[nameID] = value; }
        public void SetInt(string name, int value) { _properties[Shader.PropertyToID(name)] = (float)value; }
        public void SetInt(int nameID, int value) { _properties[nameID] = (float)value; }
        public void SetFloat(string name, float value) { _properties[Shader.PropertyToID(name)] = value; }
        public void SetFloat(int nameID, float value) { _properties[nameID] = value; }
        public void SetTexture(string name, Texture value) { _properties[Shader.PropertyToID(name)] = value; }
        public void SetTexture(int nameID, Texture value) { _properties[nameID] = value; }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }

        public float GetFloat(int nameID)
        {
            object value;
            return _properties.TryGetValue(nameID, out value) && value is float ? (float)value : 0f;
        }

        public Texture GetTexture(int nameID)
        {
            object value;
            return _properties.TryGetValue(nameID, out value) ? value as Texture : null;
        }

        /// <summary>
        /// True once the property was set (the stand-in's shaders declare no properties).
        /// </summary>
        public bool HasProperty(int nameID)
        {
            return _properties.ContainsKey(nameID);
        }

        public void SetOverrideTag(string tag, string val)
        {
            _tags[tag] = val;
        }

        public string GetTag(string tag, bool searchFallbacks, string defaultValue)
        {
            string value;
            return _tags.TryGetValue(tag, out value) ? value : defaultValue;
        }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];

        public int vertexCount { get { return _vertices.Length; } }

        public Vector3[] vertices
        {
            get { return (Vector3[])_vertices.Clone(); }
            set { _vertices = (Vector3[])value.Clone(); }
        }

        /// <summary>
        /// Centred on the origin, one unit wide.
        /// </summary>
        public Bounds bounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);

        public void Clear()
        {
            _vertices = new Vector3[0];
        }

        public void MarkDynamic()
        {
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>
        /// This filter's own mesh: a new one when there is none.
        /// </summary>
        public Mesh mesh
        {
            get { return sharedMesh != null ? sharedMesh : (sharedMesh = new Mesh()); }
            set { sharedMesh = value; }
        }
    }

    /// <summary>
    /// Draws its object with its materials; visible when enabled on an active object.
    /// </summary>
    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private bool _instanced;

        public bool enabled { get; set; } = true;
        public bool isPartOfStaticBatch { get { return false; } }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool isVisible { get { return enabled && gameObject.activeInHierarchy; } }

        /// <summary>
        /// One unit wide, centred on the object's position.
        /// </summary>
        public Bounds bounds { get { return new Bounds(transform.position, Vector3.one); } }

        public Material sharedMaterial
        {
            get { return _materials.Length > 0 ? _materials[0] : null; }
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])_materials.Clone(); }
            set { _materials = (Material[])value.Clone(); }
        }

        /// <summary>
        /// The first material, copied for this renderer the first time it is read.
        /// </summary>
        public Material material
        {
            get
            {
                if (!_instanced && sharedMaterial != null)
                {
                    sharedMaterial = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
                    _instanced = true;
                }
                return sharedMaterial;
            }
            set
            {
                sharedMaterial = value;
                _instanced = true;
            }
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(_materials);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        /// <summary>
        /// Four vertices for each live particle of the object's particle system.
        /// </summary>
        public void BakeMesh(Mesh mesh, Camera camera, bool useTransform = false)
        {
            ParticleSystem system = GetComponent<ParticleSystem>();
            mesh.vertices = new Vector3[system != null ? 4 * system.particleCount : 0];
        }

        /// <summary>
        /// The particles leave no trails here: an empty mesh.
        /// </summary>
        public void BakeTrailsMesh(Mesh mesh, Camera camera, bool useTransform = false)
        {
            mesh.vertices = new Vector3[0];
        }
    }

    /// <summary>
    /// Particles that live until cleared: Emit adds to the count.
    /// </summary>
    public sealed class ParticleSystem : Component
    {
        private ParticleSystemSimulationSpace _simulationSpace;
        private Transform _customSimulationSpace;

        public int particleCount { get; private set; }

        public void Emit(int count)
        {
            particleCount += count;
        }

        public void Clear(bool withChildren = true)
        {
            particleCount = 0;
        }

        public MainModule main { get { return new MainModule(this); } }

        /// <summary>
        /// The system's main settings; a copy that writes through to its system.
        /// </summary>
        public struct MainModule
        {
            private readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system)
            {
                _system = system;
            }

            public ParticleSystemSimulationSpace simulationSpace
            {
                get { return _system._simulationSpace; }
                set { _system._simulationSpace = value; }
            }

            public Transform customSimulationSpace
            {
                get { return _system._customSimulationSpace; }
                set { _system._customSimulationSpace = value; }
            }
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public float planeDistance { get; set; } = 100f;

        /// <summary>
        /// True when no parent holds a Canvas.
        /// </summary>
        public bool isRootCanvas
        {
            get
            {
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    if (t.GetComponent<Canvas>() != null) return false;
                }
                return true;
            }
        }
    }
}
