// Stand-in for the Unity engine's rendering and asset types (UnityEngine.dll). Nothing is drawn:
// Mesh and Material keep what is set, a Shader knows the property names it declares, and an
// AssetBundle file is read as the list of its asset names, one a line (a .shader name loads as a Shader).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontSave = 52
    }

    [Flags]
    public enum DepthTextureMode
    {
        None = 0,
        Depth = 1
    }

    public sealed class Camera : Behaviour
    {
        public DepthTextureMode depthTextureMode { get; set; }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; }

        public int[] triangles { get; set; }

        /// <summary>
        /// Both bodies are empty, so normals and bounds are never computed; Unity derives them from
        /// the vertices and triangles.
        /// </summary>
        public void RecalculateNormals()
        {
        }

        public void RecalculateBounds()
        {
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }

        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }

        public bool receiveShadows { get; set; }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class Shader : Object
    {
        private readonly string[] _properties;

        internal Shader(string name, params string[] properties)
        {
            this.name = name;
            _properties = properties;
        }

        /// <summary>
        /// Knows the engine's built-in shaders that RescueSmoke falls back on.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == "Legacy Shaders/Particles/Alpha Blended")
            {
                return new Shader(name, "_TintColor");
            }
            if (name == "Sprites/Default")
            {
                return new Shader(name, "_Color");
            }
            // Any other name gives null here, while Unity finds any shader the build includes.
            return null;
        }

        internal bool Declares(string property)
        {
            return Array.IndexOf(_properties, property) >= 0;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Vector4> _vectors = new Dictionary<string, Vector4>();
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; private set; }

        public bool HasProperty(string property)
        {
            return shader.Declares(property);
        }

        public void SetFloat(string property, float value)
        {
            _floats[property] = value;
        }

        public void SetVector(string property, Vector4 value)
        {
            _vectors[property] = value;
        }

        public void SetColor(string property, Color value)
        {
            _colors[property] = value;
        }

        public float GetFloat(string property)
        {
            float value;
            // An unset property reads as zero here; Unity gives the shader's declared default.
            return _floats.TryGetValue(property, out value) ? value : 0f;
        }

        public Vector4 GetVector(string property)
        {
            Vector4 value;
            return _vectors.TryGetValue(property, out value) ? value : Vector4.zero;
        }

        public Color GetColor(string property)
        {
            Color value;
            return _colors.TryGetValue(property, out value) ? value : new Color(0f, 0f, 0f, 0f);
        }
    }

    public sealed class AssetBundle : Object
    {
        private static readonly List<AssetBundle> _loaded = new List<AssetBundle>();
        private readonly string[] _assetNames;

        private AssetBundle(string[] assetNames)
        {
            _assetNames = assetNames;
        }

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            List<string> names = new List<string>();
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Trim().Length > 0)
                {
                    names.Add(line.Trim());
                }
            }
            // Loading the same file twice gives a second bundle here; Unity logs an error and
            // returns null while the first is still loaded.
            AssetBundle bundle = new AssetBundle(names.ToArray());
            _loaded.Add(bundle);
            return bundle;
        }

        public static AssetBundle[] GetAllLoadedAssetBundles()
        {
            return _loaded.ToArray();
        }

        public string[] GetAllAssetNames()
        {
            return (string[])_assetNames.Clone();
        }

        /// <summary>
        /// Takes an asset by its name, with or without its extension, in any case.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            foreach (string asset in _assetNames)
            {
                string bare = Path.ChangeExtension(asset, null);
                if (!string.Equals(asset, name, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(bare, name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (asset.EndsWith(".shader", StringComparison.OrdinalIgnoreCase) && typeof(T).IsAssignableFrom(typeof(Shader)))
                {
                    return (T)(Object)new Shader(bare);
                }
                // A name that matches an asset not ending in .shader gives null here, where Unity
                // would load that asset.
                return null;
            }
            return null;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            // The argument is ignored and the bundle only leaves the loaded list; Unity, given
            // true, also destroys every object loaded from it.
            _loaded.Remove(this);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        Null = 4,
        OpenGLCore = 17
    }

    public enum ShadowCastingMode
    {
        Off = 0
    }
}
