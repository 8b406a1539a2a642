// Stand-in for the Unity engine's rendering and asset types (UnityEngine, UnityEngine.Rendering): renderers, meshes,
// materials, shaders, textures, animators, cameras and asset bundles. Nothing is drawn: a renderer counts as visible
// when a camera has rendered and it would be drawn. An asset bundle here is this stand-in's own plain file (see
// AssetBundle). Only what the plug-ins, the start and the game stand-in call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Imitates Unity's rendering, mesh, material, texture, animator, camera and asset-bundle types
    /// with no GPU behind them, so how they behave here proves nothing about the engine's own
    /// classes.
    /// </summary>
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 = 4 }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public Material sharedMaterial => materials.FirstOrDefault();
        /// <summary>True once a camera has rendered, while the renderer would be drawn.</summary>
        public bool isVisible => Camera.rendered && enabled && !forceRenderingOff && gameObject.activeInHierarchy
            && gameObject.scene.IsValid() && HasGeometry;
        internal virtual bool HasGeometry => true;
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        private Transform[] boneList = new Transform[0];
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        public Transform[] bones { get => (Transform[])boneList.Clone(); set => boneList = (Transform[])value.Clone(); }
        internal override bool HasGeometry => sharedMesh;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] positions = new Vector3[0], normalList = new Vector3[0];
        private Vector2[] uv0 = new Vector2[0];
        private Color32[] colorList = new Color32[0];
        private BoneWeight[] weights = new BoneWeight[0];
        private Matrix4x4[] binds = new Matrix4x4[0];
        private List<int[]> submeshes = new List<int[]> { new int[0] };
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => positions.Length;
        public Vector3[] vertices { get => (Vector3[])positions.Clone(); set => positions = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])normalList.Clone(); set => normalList = (Vector3[])value.Clone(); }
        public Color32[] colors32 { get => (Color32[])colorList.Clone(); set => colorList = (Color32[])value.Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])binds.Clone(); set => binds = (Matrix4x4[])value.Clone(); }
        public int subMeshCount
        {
            get => submeshes.Count;
            set { while (submeshes.Count < value) submeshes.Add(new int[0]); submeshes.RemoveRange(value, submeshes.Count - value); }
        }
        public void SetVertices(List<Vector3> list) => vertices = list.ToArray();
        public void SetNormals(List<Vector3> list) => normals = list.ToArray();
        /// <summary>
        /// Only channel 0 is stored, and UVs for any other channel are dropped without notice,
        /// whereas Unity keeps UVs for each channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> list) { if (channel == 0) uv0 = list.ToArray(); }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            if (triangles.Length % 3 != 0 || triangles.Any(i => i < 0 || i >= positions.Length))
                throw new ArgumentException("Triangles must be whole and reference existing vertices");
            submeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => (int[])submeshes[submesh].Clone();
        public int[] triangles => submeshes.SelectMany(t => t).ToArray();
        public void RecalculateBounds()
        {
            if (positions.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = positions[0], max = positions[0];
            foreach (var p in positions)
            {
                min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
        /// <summary>Each vertex normal is the area-weighted sum of the normals of the triangles that use it.</summary>
        public void RecalculateNormals()
        {
            var sum = new Vector3[positions.Length];
            foreach (var t in submeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var n = Vector3.Cross(positions[t[i + 1]] - positions[t[i]], positions[t[i + 2]] - positions[t[i]]);
                    sum[t[i]] += n; sum[t[i + 1]] += n; sum[t[i + 2]] += n;
                }
            normalList = sum.Select(n => n.normalized).ToArray();
        }
        /// <summary>Nothing to upload without a GPU; the data stays readable.</summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
        internal override Object Clone()
        {
            var copy = (Mesh)base.Clone();
            copy.submeshes = submeshes.Select(t => (int[])t.Clone()).ToList();
            return copy;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly string[] StandardProperties =
            { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic", "_Mode", "_EmissionColor", "_EmissionMap" };
        internal readonly string[] properties;
        internal Shader(string name, IEnumerable<string> properties) { this.name = name; this.properties = properties.ToArray(); }
        /// <summary>
        /// Always true in this stub, while Unity reports false for a shader that the current
        /// hardware cannot run.
        /// </summary>
        public bool isSupported => true;
        /// <summary>Finds a loaded shader by name; "Standard" is built in.</summary>
        public static Shader Find(string name) => Live.OfType<Shader>().FirstOrDefault(s => s.name == name)
            ?? (name == "Standard" ? new Shader(name, StandardProperties) : null);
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
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
            tags = new Dictionary<string, string>(source.tags);
            queue = source.queue;
        }
        /// <summary>Answers from the shader's property names.</summary>
        public bool HasProperty(string property) => shader && shader.properties.Contains(property);
        private T Get<T>(string key, T fallback) => values.TryGetValue(key, out var v) && v is T t ? t : fallback;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetInt(string property, int value) => values[property] = (float)value;
        public void SetColor(string property, Color value) => values[property] = value;
        public Color GetColor(string property) => Get(property, property == "_Color" ? Color.white : new Color(0, 0, 0, 0));
        public void SetTexture(string property, Texture value) => values[property] = value;
        public Texture GetTexture(string property) => Get<Texture>(property, null);
        public void SetTextureOffset(string property, Vector2 value) => values[property + "_Offset"] = value;
        public void SetTextureScale(string property, Vector2 value) => values[property + "_Scale"] = value;
        public Vector2 GetTextureOffset(string property) => Get(property + "_Offset", Vector2.zero);
        public Vector2 GetTextureScale(string property) => Get(property + "_Scale", Vector2.one);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
        /// <summary>
        /// The searchFallbacks argument is ignored and only override tags are searched, so a tag
        /// that the shader itself declares comes back empty here; Unity also looks up the shader's
        /// own tags.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks) => tags.TryGetValue(tag, out var v) ? v : "";
        /// <summary>2000 (geometry) unless set.</summary>
        public int renderQueue { get => queue >= 0 ? queue : 2000; set => queue = value; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D black;
        private Color[] pixels;
        /// <summary>
        /// The format and mipChain arguments are ignored; Unity allocates the texture in the
        /// requested format, with or without mipmaps as asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true) => Resize(width, height);
        private void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
        public static Texture2D blackTexture
        {
            get
            {
                if (black) return black;
                black = new Texture2D(4, 4) { name = "BlackTexture" };
                for (int i = 0; i < 16; i++) black.pixels[i] = Color.black;
                return black;
            }
        }
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        /// <summary>Nothing to upload without a GPU.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        /// <summary>Takes the size from a PNG or JPEG header; the pixels are not decoded. Other data is refused.</summary>
        internal bool Load(byte[] data)
        {
            int Big(int at, int count) { int v = 0; for (int i = 0; i < count; i++) v = v << 8 | data[at + i]; return v; }
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data.Length >= 24 && data.Take(8).SequenceEqual(png)) Resize(Big(16, 4), Big(20, 4));
            else if (data.Length > 4 && data[0] == 0xFF && data[1] == 0xD8)
            {
                int at = 2;
                while (at + 9 < data.Length && data[at] == 0xFF && !(data[at + 1] >= 0xC0 && data[at + 1] <= 0xC3)) at += 2 + Big(at + 2, 2);
                if (at + 9 >= data.Length || data[at] != 0xFF) return false;
                Resize(Big(at + 7, 2), Big(at + 5, 2));
            }
            else return false;
            return width > 0 && height > 0;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable = false) => texture.Load(data);
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    /// <summary>Keeps a culling mode and one layer's current state, whose normalized time runs one unit a second.</summary>
    public sealed class Animator : Behaviour
    {
        private AnimatorStateInfo state;
        public AnimatorCullingMode cullingMode { get; set; }
        /// <summary>
        /// Fixed at one in this stub, where Unity reports the number of layers in the assigned
        /// controller.
        /// </summary>
        public int layerCount => 1;
        public void Play(string stateName) => state = new AnimatorStateInfo { shortNameHash = StringToHash(stateName) };
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => state;
        internal void Advance(float delta) => state.normalizedTime += delta;
        public static int StringToHash(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera camera);
        public static CameraCallback onPreCull, onPostRender;
        internal static bool rendered;
        /// <summary>
        /// Raises only onPreCull and onPostRender; Unity's camera rendering also fires onPreRender
        /// between them.
        /// </summary>
        internal void Render()
        {
            void Call(CameraCallback callback) { try { callback?.Invoke(this); } catch (Exception e) { Debug.LogException(e); } }
            Call(onPreCull);
            rendered = true;
            Call(onPostRender);
        }
    }

    public sealed class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }

    /// <summary>
    /// Reads this stand-in's own bundle file: JSON {"assets":[...]}, each asset with a "path" and a "type":
    /// "GameObject" with "objects" (the first is the root; each has "name", "parent", "position" and "rotation" in its
    /// parent's space, and a renderer's "mesh" with "bones", "vertices" in its own space, one bone index per vertex in
    /// "weights", "submeshes" and "materials"; bind poses come from the pose in the file), "TextAsset" with "text",
    /// "Shader" with "name" and "properties", "Texture2D" with "width" and "height". Assets belong to no scene.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private readonly List<(string Path, Object Asset)> assets = new List<(string, Object)>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) { Debug.Log("Unable to open archive file: " + path); return null; }
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            try
            {
                foreach (JObject asset in JObject.Parse(File.ReadAllText(path))["assets"])
                {
                    string assetPath = (string)asset["path"];
                    Object loaded = (string)asset["type"] switch
                    {
                        "GameObject" => LoadTree((JArray)asset["objects"]),
                        "TextAsset" => new TextAsset((string)asset["text"]),
                        "Shader" => new Shader((string)asset["name"], asset["properties"].Values<string>()),
                        "Texture2D" => new Texture2D((int)asset["width"], (int)asset["height"]),
                        _ => throw new InvalidDataException("Unknown asset type " + asset["type"])
                    };
                    if (!(loaded is Shader)) loaded.name = Path.GetFileNameWithoutExtension(assetPath);
                    bundle.assets.Add((assetPath, loaded));
                }
                return bundle;
            }
            catch (Exception e) { Debug.Log("Invalid bundle " + path + ": " + e.Message); bundle.DestroyNow(); return null; }
        }

        private static GameObject LoadTree(JArray objects)
        {
            Vector3 V(JToken t) => t == null ? Vector3.zero : new Vector3((float)t[0], (float)t[1], (float)t[2]);
            var made = new List<GameObject>();
            var materials = new Dictionary<string, Material>();
            foreach (JObject o in objects)
            {
                var go = new GameObject((string)o["name"], default(Scene));
                var parent = (string)o["parent"];
                if (parent != null) go.transform.SetParent(made.First(m => m.name == parent).transform, false);
                go.transform.localPosition = V(o["position"]);
                if (o["rotation"] is JArray q) go.transform.localRotation = new Quaternion((float)q[0], (float)q[1], (float)q[2], (float)q[3]);
                made.Add(go);
            }
            for (int i = 0; i < objects.Count; i++)
            {
                if (!(objects[i]["mesh"] is JObject m)) continue;
                var renderer = made[i].AddComponent<SkinnedMeshRenderer>();
                var bones = m["bones"].Values<string>().Select(b => made.First(g => g.name == b).transform).ToArray();
                var mesh = new Mesh { name = made[i].name };
                mesh.vertices = m["vertices"].Select(V).ToArray();
                mesh.boneWeights = m["weights"].Values<int>().Select(b => new BoneWeight { boneIndex0 = b, weight0 = 1 }).ToArray();
                mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * renderer.transform.localToWorldMatrix).ToArray();
                var submeshes = m["submeshes"].Select(s => s.Values<int>().ToArray()).ToArray();
                mesh.subMeshCount = submeshes.Length;
                for (int s = 0; s < submeshes.Length; s++) mesh.SetTriangles(submeshes[s], s);
                mesh.RecalculateNormals();
                renderer.sharedMesh = mesh;
                renderer.bones = bones;
                renderer.rootBone = bones.FirstOrDefault();
                renderer.localBounds = mesh.bounds;
                renderer.sharedMaterials = m["materials"].Values<string>()
                    .Select(n => materials.TryGetValue(n, out var mat) ? mat : materials[n] = new Material(Shader.Find("Standard")) { name = n }).ToArray();
            }
            return made[0];
        }

        /// <summary>
        /// Matches only the full stored path, ignoring case; Unity also finds an asset by its bare
        /// name.
        /// </summary>
        public T LoadAsset<T>(string path) where T : Object =>
            assets.Where(a => string.Equals(a.Path, path, StringComparison.OrdinalIgnoreCase)).Select(a => a.Asset).OfType<T>().FirstOrDefault();
        public T[] LoadAllAssets<T>() where T : Object => assets.Select(a => a.Asset).OfType<T>().ToArray();
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var asset in assets) Destroy(asset.Asset);
            assets.Clear();
            Destroy(this);
        }
    }
}
