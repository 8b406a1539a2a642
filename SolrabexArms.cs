/*
 * Replaces stock arm meshes with custom meshes read from two binary files beside the plugin. Awake
 * loads both assets, and LateUpdate scans all skinned mesh renderers about once a second, matching
 * stock arms by hierarchy path. Each match is retargeted onto the stock skeleton as a new child
 * renderer, and the stock renderer is hidden. Pickup hooks instead get a material that reuses the
 * player hook's texture. BuildWorldArm exposes the same retargeting to other callers through the
 * static instance, and OnDestroy restores stock renderers and materials and destroys every created
 * mesh, material and texture.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

[BepInPlugin("solrabex.firstperson", "SOLRABEX First Person Arms", "0.1.5")]
public sealed class SolrabexArms : BaseUnityPlugin
{
    /// <summary>
    /// Maps each stock renderer to its overlay; LateUpdate releases entries whose stock renderer
    /// has been destroyed.
    /// </summary>
    private readonly Dictionary<SkinnedMeshRenderer, Fit> fitted = new();
    /// <summary>
    /// Original shared materials of pickup hooks, put back in OnDestroy.
    /// </summary>
    private readonly Dictionary<SkinnedMeshRenderer, Material[]> pickupMaterials = new();
    /// <summary>
    /// One hook material per player hook material, reused by every pickup.
    /// </summary>
    private readonly Dictionary<Material, Material> pickupHookMaterials = new();
    /// <summary>
    /// Instance IDs of renderers whose Retarget threw, so later scans skip them instead of
    /// retrying.
    /// </summary>
    private readonly HashSet<int> failed = new();
    /// <summary>
    /// Keyed by (isRed, stock material); green always uses a null material, so all green arms share
    /// one set.
    /// </summary>
    private readonly Dictionary<(bool, Material), Material[]> materials = new();
    /// <summary>
    /// 1x1 textures made for red materials, kept only so OnDestroy can destroy them.
    /// </summary>
    private readonly List<Texture2D> albedos = new();
    private Arm red;
    private Arm green;
    /// <summary>
    /// Set only after both assets load; BuildWorldArm depends on it.
    /// </summary>
    private static SolrabexArms instance;
    /// <summary>
    /// Unscaled time at which the next scan may run.
    /// </summary>
    private float next;

    /// <summary>
    /// Triangles index into this part's own Vertices, and Material indexes the arm's Palette.
    /// </summary>
    private sealed class Part
    {
        public string Joint, Animated;
        public int Material;
        public Vector3[] Vertices;
        public int[] Triangles;
    }
    private sealed class Arm
    {
        /// <summary>
        /// Rest positions of named joints in the asset's own space.
        /// </summary>
        public readonly Dictionary<string, Vector3> Rest = new();
        public Color[] Palette;
        public Part[] Parts;
    }
    private sealed class Fit
    {
        /// <summary>
        /// PreviousForceOff holds the stock renderer's forceRenderingOff value so OnDestroy can
        /// restore it.
        /// </summary>
        public SkinnedMeshRenderer Render;
        public bool PreviousForceOff;
    }
    /// <summary>
    /// Length-prefixed ASCII with a one-byte length, so labels hold at most 255 characters.
    /// </summary>
    private static string Label(BinaryReader r) => System.Text.Encoding.ASCII.GetString(r.ReadBytes(r.ReadByte()));
    private static Vector3 Point(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
    /// <summary>
    /// Reads the "G4A1" header, joint/rest-point pairs, RGB palette entries, then each part's joint
    /// label, animated label, material index, vertex and index counts and their data. A duplicate
    /// joint name throws from Dictionary.Add.
    /// </summary>
    private static Arm Load(string path)
    {
        using var r = new BinaryReader(File.OpenRead(path));
        if (new string(r.ReadChars(4)) != "G4A1") throw new InvalidDataException(path);
        var arm = new Arm();
        for (int i = r.ReadInt32(); i-- > 0;) arm.Rest.Add(Label(r), Point(r));
        arm.Palette = Enumerable.Range(0, r.ReadInt32()).Select(_ => { var c = Point(r); return new Color(c.x, c.y, c.z); }).ToArray();
        arm.Parts = Enumerable.Range(0, r.ReadInt32()).Select(_ =>
        {
            var part = new Part { Joint = Label(r), Animated = Label(r), Material = r.ReadInt32() };
            int vertexCount = r.ReadInt32(), triangleCount = r.ReadInt32();
            part.Vertices = Enumerable.Range(0, vertexCount).Select(i => Point(r)).ToArray();
            part.Triangles = Enumerable.Range(0, triangleCount).Select(i => r.ReadInt32()).ToArray();
            return part;
        }).ToArray();
        // Leftover bytes mean the layout did not match, so the file is rejected.
        if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException(path);
        return arm;
    }
    /// <summary>
    /// Any failure logs, disables the component so LateUpdate never runs, and leaves instance
    /// unset.
    /// </summary>
    private void Awake()
    {
        try
        {
            string dir = Path.GetDirectoryName(Info.Location);
            red = Load(Path.Combine(dir, "knuckleblaster.mesh"));
            green = Load(Path.Combine(dir, "whiplash.mesh"));
            if (red.Parts.Length == 0 || green.Parts.Length == 0) throw new InvalidDataException("Empty arm");
            instance = this;
            Logger.LogInfo($"SOLRABEX ARMS READY {red.Parts.Length} Knuckleblaster parts, {green.Parts.Length} Whiplash parts");
        }
        catch (Exception ex) { Logger.LogError(ex); enabled = false; }
    }
    /// <summary>
    /// Builds a slash-separated path from the root down, such as "Player/.../Punch/Arm Red/arm_lp".
    /// </summary>
    private static string PathOf(Transform t)
    {
        string path = t.name;
        while (t.parent) { t = t.parent; path = t.name + "/" + path; }
        return path;
    }
    private void LateUpdate()
    {
        // Iterates a copy because entries are removed inside the loop; surviving overlays mirror
        // the stock renderer's enabled flag every frame.
        foreach (var pair in fitted.ToArray())
            if (!pair.Key) { Release(pair.Value); fitted.Remove(pair.Key); }
            else if (pair.Value.Render) pair.Value.Render.enabled = pair.Key.enabled;
        // Unscaled time keeps scanning even when the time scale is zero.
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 1f;
        foreach (var dead in pickupMaterials.Keys.Where(r => !r).ToArray()) pickupMaterials.Remove(dead);
        // This also returns assets and inactive objects; the scene validity checks below drop
        // those not in a loaded scene.
        var renderers = Resources.FindObjectsOfTypeAll<SkinnedMeshRenderer>();
        // First pass finds a textured material on the player's hook to copy onto pickup hooks.
        Material pickupArm = null;
        foreach (var r in renderers)
        {
            if (!r || r.name != "Hook" || !r.gameObject.scene.IsValid()) continue;
            string path = PathOf(r.transform);
            if (!path.StartsWith("Player/", StringComparison.Ordinal) || !path.Contains("/Punch/Hook Arm/GreenArmFinal/")) continue;
            pickupArm = r.sharedMaterials.FirstOrDefault(m => m && m.mainTexture);
            if (pickupArm) break;
        }
        foreach (var r in renderers)
        {
            if (!r || !r.sharedMesh || !r.gameObject.scene.IsValid() || fitted.ContainsKey(r) || failed.Contains(r.GetInstanceID())) continue;
            if (r.name is not ("arm_lp" or "Arm" or "Hook")) continue;
            string path = PathOf(r.transform);
            bool player = path.StartsWith("Player/", StringComparison.Ordinal);
            // Stripping "(Clone)" lets instantiated pickups match the path.
            bool pickup = path.Replace("(Clone)", "").Contains("/V2 Target/RedArmPickup/GreenArmFinal/");
            if (pickup && r.name == "Hook")
            {
                // Without a player hook texture the pickup is not recorded, so the next scan tries
                // it again.
                if (!pickupArm || pickupMaterials.ContainsKey(r)) continue;
                var sharedHooks = r.sharedMaterials;
                pickupMaterials.Add(r, sharedHooks);
                if (!pickupHookMaterials.TryGetValue(pickupArm, out var hookMaterial))
                {
                    hookMaterial = new Material(Shader.Find("Standard")) { name = "SOLRABEX pickup hook", mainTexture = pickupArm.mainTexture,
                        mainTextureScale = pickupArm.mainTextureScale, mainTextureOffset = pickupArm.mainTextureOffset };
                    hookMaterial.SetFloat("_Glossiness", 0.2f);
                    pickupHookMaterials.Add(pickupArm, hookMaterial);
                }
                // Every material slot gets the same hook material.
                r.sharedMaterials = sharedHooks.Select(_ => hookMaterial).ToArray();
                Logger.LogInfo("SOLRABEX WHIPLASH PICKUP HOOK " + pickupArm.name);
                continue;
            }
            bool knuckle = player && r.name == "arm_lp" && path.Contains("/Punch/Arm Red");
            // Whiplash arms come from the player or from pickups; Knuckleblaster only from the
            // player.
            bool whiplash = r.name == "Arm" && (pickup || player && path.Contains("/Punch/Hook Arm/GreenArmFinal/"));
            if (!knuckle && !whiplash) continue;
            try { fitted.Add(r, Retarget(r, knuckle ? red : green, knuckle)); Logger.LogInfo("SOLRABEX FIT " + path); }
            catch (Exception ex) { failed.Add(r.GetInstanceID()); Logger.LogWarning($"SOLRABEX FIT SKIPPED {path}: {ex}"); }
        }
    }
    /// <summary>
    /// Maps the asset's joint keys to stock bone names; the green rig names fingers differently and
    /// adds middle, ring and third joints.
    /// </summary>
    private static Dictionary<string, string> BoneNames(bool isRed)
    {
        var result = new Dictionary<string, string>
        {
            ["UpperArm"]="upperarm",["LowerArm"]="lowerarm",["Hand"]="hand",["Thumb1"]="thumb.1",["Thumb2"]="thumb.2",
            ["Index1"]="index.1",["Index2"]="index.2",["Little1"]=isRed?"pinkie.1":"pinkie.001",["Little2"]=isRed?"pinkie.2":"pinkie.002"
        };
        if (isRed) { result["Barrel1"]="barrel.1"; result["Barrel2"]="barrel.2"; }
        else { result["Index3"]="index.003"; result["Middle1"]="middle.001"; result["Middle2"]="middle-002"; result["Middle3"]="middle-003";
            result["Ring1"]="ring.001"; result["Ring2"]="ring.002"; result["Ring3"]="ring.003"; result["Little3"]="pinkie.003"; }
        return result;
    }
    /// <summary>
    /// Builds a palm orientation: z from wrist to the midpoint of the index and little knuckles, x
    /// from index to little, y = z × x. Coincident or collinear points throw.
    /// </summary>
    private static Quaternion Frame(Vector3 wrist, Vector3 index, Vector3 little)
    {
        Vector3 z = ((index + little) * .5f - wrist), x = little - index;
        if (z.sqrMagnitude < 1e-16f || x.sqrMagnitude < 1e-16f) throw new InvalidOperationException("Degenerate palm frame");
        z /= z.magnitude; x /= x.magnitude; var y = Vector3.Cross(z, x);
        if (y.sqrMagnitude < 1e-6f) throw new InvalidOperationException("Collinear palm joints");
        return Quaternion.LookRotation(z, y);
    }
    /// <summary>
    /// Makes one material per palette colour, cached per key. Red copies a usable stock material
    /// and swaps its texture for a 1x1 palette-colour albedo with white tints and grey emission;
    /// green uses plain Standard materials tinted by colour.
    /// </summary>
    private Material[] BuildMaterials(Arm arm, Material stock, bool isRed)
    {
        if (materials.TryGetValue((isRed, isRed ? stock : null), out var cached)) return cached;
        var shader = isRed && stock && stock.shader && stock.shader.isSupported && stock.HasProperty("_MainTex")
            ? stock.shader : Shader.Find("Standard");
        if (!shader) throw new InvalidOperationException("Arm lighting shader unavailable");
        var result = arm.Palette.Select(color =>
        {
            if (!isRed)
            {
                var claw = new Material(shader) { name = "SOLRABEX claw", color = color.gamma };
                claw.SetFloat("_Glossiness", 0.25f);
                return claw;
            }
            var material = stock && stock.shader == shader ? new Material(stock) : new Material(shader);
            var albedo = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "SOLRABEX arm albedo" };
            // Apply with makeNoLongerReadable true frees the CPU copy of the pixel.
            albedo.SetPixel(0, 0, color.gamma); albedo.Apply(false, true); albedos.Add(albedo);
            foreach (string name in new[]{"_MainTex","_BaseMap"}) if (material.HasProperty(name)) { material.SetTexture(name, albedo); material.SetTextureOffset(name, Vector2.zero); material.SetTextureScale(name, Vector2.one); }
            foreach (string name in new[]{"_Color","_BaseColor"}) if (material.HasProperty(name)) material.SetColor(name, Color.white);
            foreach (string name in new[]{"_EmissiveTex","_EmissionMap"}) if (material.HasProperty(name)) material.SetTexture(name, albedo);
            foreach (string name in new[]{"_EmissionColor","_EmissiveColor"}) if (material.HasProperty(name)) material.SetColor(name, new Color(.21f, .21f, .21f, 1));
            if (material.HasProperty("_UseAlbedoAsEmissive")) material.SetInt("_UseAlbedoAsEmissive", 0);
            material.EnableKeyword("EMISSIVE"); material.EnableKeyword("_EMISSION"); return material;
        }).ToArray();
        materials.Add((isRed, isRed ? stock : null), result);
        return result;
    }
    /// <summary>
    /// Uses "J_Bip_L_" plus each rest joint name as bone names. The stock body is not hidden and
    /// the result is not tracked, so the caller owns it.
    /// </summary>
    public static SkinnedMeshRenderer BuildWorldArm(SkinnedMeshRenderer body, bool heavy, Shader shader)
    {
        if (!instance) throw new InvalidOperationException("SOLRABEX arm assets are unavailable");
        return instance.Retarget(body, heavy ? instance.red : instance.green, heavy, shader).Render;
    }
    private Fit Retarget(SkinnedMeshRenderer target, Arm arm, bool isRed, Shader worldShader = null)
    {
        // Unity's object-to-bool conversion: a null shader means first-person mode.
        bool world = worldShader;
        var bones = target.bones; var binds = target.sharedMesh.bindposes;
        if (bones.Length != binds.Length) throw new InvalidOperationException("Bone and bindpose counts differ");
        var names = world ? arm.Rest.Keys.ToDictionary(name => name, name => "J_Bip_L_" + name) : BoneNames(isRed);
        // Joints whose bone name is absent are dropped; the five required ones throw below.
        var index = names.Select(kv => new { kv.Key, Index = Array.FindIndex(bones, b => b && b.name == kv.Value) })
            .Where(kv => kv.Index >= 0).ToDictionary(kv => kv.Key, kv => kv.Index);
        foreach (var requiredBone in new[]{"UpperArm","LowerArm","Hand","Index1","Little1"}) if (!index.ContainsKey(requiredBone)) throw new InvalidOperationException("Missing stock " + requiredBone);
        // A bone's mesh-space position is its inverse bindpose applied to the origin.
        Vector3 StockRest(string name) => binds[index[name]].inverse.MultiplyPoint3x4(Vector3.zero);
        Vector3 ArmRest(string name) => arm.Rest[name];
        // Rotates the asset's palm frame onto the stock palm frame.
        var palmRotation = Frame(StockRest("Hand"), StockRest("Index1"), StockRest("Little1")) * Quaternion.Inverse(Frame(ArmRest("Hand"), ArmRest("Index1"), ArmRest("Little1")));
        // Ratio of wrist-to-knuckle-midpoint distances; for example stock 0.08 over asset 0.1
        // gives 0.8.
        float scale = (((StockRest("Index1") + StockRest("Little1")) * .5f - StockRest("Hand")).magnitude) / (((ArmRest("Index1") + ArmRest("Little1")) * .5f - ArmRest("Hand")).magnitude);
        // The negated comparison also rejects NaN.
        if (!(scale > 0) || float.IsInfinity(scale)) throw new InvalidOperationException("Invalid palm scale");
        var vertices = new List<Vector3>(); var weights = new List<BoneWeight>();
        var submeshes = arm.Palette.Select(_ => new List<int>()).ToArray();
        foreach (var part in arm.Parts)
        {
            string local = part.Joint;
            while (!index.ContainsKey(local) && char.IsDigit(local[^1]) && local[^1] > '1') local = local[..^1] + (char)(local[^1] - 1);
            if (!index.ContainsKey(local)) local = "Hand";
            // Next joint along the chain: Index1 to Index2, LowerArm to Hand; Hand and third
            // joints get none.
            string child = local == "UpperArm" ? "LowerArm" : local == "LowerArm" ? "Hand"
                : local.EndsWith("1") || local.EndsWith("2") ? local[..^1] + (char)(local[^1] + 1) : "";
            float localScale = scale;
            var localRotation = palmRotation;
            // With both ends known, the bone's own direction and length refine the palm rotation
            // and scale.
            if (index.ContainsKey(child) && arm.Rest.ContainsKey(child))
            {
                var armAxis = ArmRest(child) - ArmRest(local); var stockAxis = StockRest(child) - StockRest(local);
                if (armAxis.sqrMagnitude > 1e-9f && stockAxis.sqrMagnitude > 1e-9f)
                {
                    localRotation = Quaternion.FromToRotation(palmRotation * armAxis, stockAxis) * palmRotation;
                    localScale = stockAxis.magnitude / armAxis.magnitude;
                }
            }
            int vertexStart = vertices.Count;
            // Barrel parts follow their animated barrel bone when present; every vertex gets a
            // single full-weight bone.
            int bone = part.Animated.StartsWith("Barrel", StringComparison.Ordinal) && index.TryGetValue(part.Animated, out int animated)
                ? animated : index[local];
            foreach (var point in part.Vertices)
            {
                // Offset from the asset joint, rotated, scaled, then placed at the stock joint.
                vertices.Add(StockRest(local) + localRotation * (point - ArmRest(local)) * localScale);
                weights.Add(new BoneWeight { boneIndex0 = bone, weight0 = 1f });
            }
            // Indices are shifted by vertexStart because all parts share one vertex list.
            foreach (int triangle in part.Triangles) submeshes[part.Material].Add(vertexStart + triangle);
        }
        // World materials are made fresh on each call and are not cached.
        var submaterials = world ? arm.Palette.Select(color => new Material(worldShader) { color = color.gamma }).ToArray()
            : BuildMaterials(arm, target.sharedMaterials.FirstOrDefault(m => m), isRed);
        // 32-bit indices allow more than 65535 vertices.
        var mesh = new Mesh { name = "SOLRABEX arm", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        GameObject holder = null;
        try
        {
            mesh.SetVertices(vertices); mesh.subMeshCount = submeshes.Length;
            for (int i = 0; i < submeshes.Length; i++) mesh.SetTriangles(submeshes[i], i);
            // Reusing the target's bindposes and bones lets the stock skeleton drive the new mesh.
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); mesh.bindposes = binds; mesh.boneWeights = weights.ToArray();
            holder = new GameObject(isRed ? "SOLRABEX Knuckleblaster" : "SOLRABEX Whiplash");
            holder.layer = target.gameObject.layer;
            holder.transform.SetParent(target.transform, false);
            var render = holder.AddComponent<SkinnedMeshRenderer>();
            render.sharedMesh = mesh; render.sharedMaterials = submaterials; render.bones = bones; render.rootBone = target.rootBone;
            render.localBounds = target.localBounds; render.updateWhenOffscreen = target.updateWhenOffscreen;
            render.shadowCastingMode = target.shadowCastingMode; render.receiveShadows = target.receiveShadows; render.enabled = target.enabled;
            var result = new Fit { Render = render, PreviousForceOff = target.forceRenderingOff };
            // Only first-person fits hide the stock renderer.
            if (!world) target.forceRenderingOff = true;
            return result;
        }
        catch { if (holder) UnityEngine.Object.Destroy(holder); UnityEngine.Object.Destroy(mesh); throw; }
    }
    /// <summary>
    /// Materials are shared through the caches, so only the mesh and holder are destroyed here.
    /// </summary>
    private void Release(Fit fit) { if (!fit.Render) return; UnityEngine.Object.Destroy(fit.Render.sharedMesh); UnityEngine.Object.Destroy(fit.Render.gameObject); }
    private void OnDestroy()
    {
        // Restores each stock renderer's previous flag before destroying its overlay.
        foreach (var fit in fitted) { if (fit.Key) fit.Key.forceRenderingOff = fit.Value.PreviousForceOff; Release(fit.Value); }
        foreach (var p in pickupMaterials) if (p.Key) p.Key.sharedMaterials = p.Value;
        foreach (var m in pickupHookMaterials.Values) UnityEngine.Object.Destroy(m);
        foreach (var albedo in albedos) UnityEngine.Object.Destroy(albedo);
        foreach (var group in materials.Values) foreach (var m in group) UnityEngine.Object.Destroy(m);
    }
}
