/*
 * Replaces the player's first-person arm meshes at runtime with skinned meshes from a bundled
 * template model. Awake loads the bundle, records the template's J_Bip_ joint world positions and
 * skinned renderers, and builds per-material albedo textures from a tab-separated table.
 * LateUpdate scans the scene once per second for matching arm renderers under Player/. Fit warps
 * each template mesh into the target's rest pose, rebinds it to the target's bones, parents it
 * under the target and hides the original. The fitted dictionary owns the generated meshes and
 * ties each replacement's enabled state to its original.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

[BepInPlugin("cydetro.firstperson", "CYDETRO First Person", "0.1.6")]
public sealed class TetoFirstPerson : BaseUnityPlugin
{
    /// <summary>
    /// Bookkeeping for one fitted arm: the renderers created under it and the mesh copies it owns,
    /// which LateUpdate destroys once Original is gone.
    /// </summary>
    private sealed class Replacement
    {
        public SkinnedMeshRenderer Original;
        public SkinnedMeshRenderer[] Parts;
        public Mesh[] Meshes;
    }

    private AssetBundle bundle;
    private GameObject template;
    private Dictionary<string, Vector3> sourceJoints;
    private SkinnedMeshRenderer[] sourceMeshes;
    private readonly Dictionary<SkinnedMeshRenderer, Replacement> fitted = new();
    /// <summary>
    /// Instance IDs of renderers whose fit threw; they are never retried.
    /// </summary>
    private readonly HashSet<int> failed = new();
    private readonly Dictionary<string, Texture2D> armTextures = new();
    /// <summary>
    /// Lit materials cached per material key and stock material instance ID (0 when there is none),
    /// so each combination is built once.
    /// </summary>
    private readonly Dictionary<(string, int), Material> litMaterials = new();
    /// <summary>
    /// Material names already warned about, so each fallback is logged once.
    /// </summary>
    private readonly HashSet<string> missingMaterials = new();
    /// <summary>
    /// Unscaled time before which LateUpdate skips rescanning, limiting scans to one per second.
    /// </summary>
    private float next;
    /// <summary>
    /// Label of the current fitting step, quoted in the skip warning when Fit throws.
    /// </summary>
    private string fittingStage;

    void Awake()
    {
        bundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location), "tetoarms"));
        if (!bundle) { Logger.LogError("Cannot load tetoarms bundle"); enabled = false; return; }
        // Single throws unless the bundle holds exactly one GameObject.
        template = bundle.LoadAllAssets<GameObject>().Single();
        // Positions are world-space, matching the world-space vertices Fit reads; for duplicate
        // joint names only the first one found is kept.
        sourceJoints=template.GetComponentsInChildren<Transform>(true).Where(t=>t && t.name.StartsWith("J_Bip_", StringComparison.Ordinal)).GroupBy(t=>t.name).ToDictionary(group=>group.Key,group=>group.First().position);
        sourceMeshes=template.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        LoadArmMaterials(Path.GetDirectoryName(Info.Location));
        Logger.LogInfo($"TETO ARMS READY {sourceMeshes.Length} source meshes");
    }

    /// <summary>
    /// Each row holds a key, an image file name, then red, green and blue values. Column 0 is
    /// matched against TetoBody.Key of each template material name. Materials without a row get no
    /// texture and fall back in ResolveMaterial.
    /// </summary>
    void LoadArmMaterials(string folder)
    {
        var images = new Dictionary<string, Texture2D>();
        var rows = File.ReadAllLines(Path.Combine(folder, "arm-materials.tsv"));
        var materials = sourceMeshes.SelectMany(r => r.sharedMaterials).Where(m => m).Distinct().ToArray();
        foreach (var m in materials)
        {
            string key = TetoBody.Key(m.name);
            var row = rows.Select(x=>x.Split('\t')).FirstOrDefault(x=>x[0]==key);
            if (row==null) continue;
            bool image=row[1].Length>0;
            if (image)
            {
                // One texture per distinct file name, shared by every key that names it.
                if(!images.TryGetValue(row[1],out var texture))
                {
                    texture=new Texture2D(2,2,TextureFormat.RGBA32,true);
                    string path=Path.Combine(folder,row[1]);
                    // Looks next to the plugin first, then in its Textures subfolder; a decode
                    // failure throws out of Awake.
                    if(!File.Exists(path))path=Path.Combine(folder,"Textures",row[1]);
                    if(!texture.LoadImage(File.ReadAllBytes(path),true))throw new IOException("Could not decode "+row[1]);
                    texture.name=row[1];
                    texture.anisoLevel=4;
                    images.Add(row[1],texture);
                }
                armTextures[key]=texture;
            }
            else
            {
                // An empty image column means a flat color; the table values are converted with
                // Color.gamma before being written into a 1x1 texture.
                var color = new Color(float.Parse(row[2],CultureInfo.InvariantCulture),float.Parse(row[3],CultureInfo.InvariantCulture),float.Parse(row[4],CultureInfo.InvariantCulture),1);
                var texture=new Texture2D(1,1,TextureFormat.RGBA32,false);
                texture.SetPixel(0,0,color.gamma);
                texture.Apply(false,true);
                texture.name=m.name+" albedo";
                armTextures[key]=texture;
            }
        }
        Logger.LogInfo($"TETO MATERIALS {armTextures.Count}/{materials.Length}, {images.Count} image textures");
    }

    /// <summary>
    /// Returns the original unchanged when it is null or has no texture in armTextures. Otherwise
    /// copies the target's stock material when its shader is supported and has a main-texture slot,
    /// else builds a Standard-shader material. It sets the table texture with a white tint and
    /// clears emission, using both property-name conventions. Throws when neither shader is usable,
    /// which Fit turns into a skipped fit.
    /// </summary>
    Material ResolveMaterial(Material original, Material stock)
    {
        if (!original) return original;
        string key = TetoBody.Key(original.name);
        if (!armTextures.TryGetValue(key, out var texture))
        {
            if (missingMaterials.Add(original.name)) Logger.LogWarning("TETO MATERIAL FALLBACK " + original.name);
            return original;
        }
        var pair = (key, stock ? stock.GetInstanceID() : 0);
        if (litMaterials.TryGetValue(pair, out var lit)) return lit;
        bool stockUsable = stock && stock.shader && stock.shader.isSupported && (stock.HasProperty("_MainTex") || stock.HasProperty("_BaseMap"));
        var shader = stockUsable ? stock.shader : Shader.Find("Standard");
        if (!shader || !shader.isSupported) throw new InvalidOperationException("No compatible arm lighting shader");
        lit = stockUsable ? new Material(stock) : new Material(shader);
        lit.name = original.name + " (Teto Lit)";
        foreach (var p in new[]{"_MainTex", "_BaseMap"}) if (lit.HasProperty(p)) { lit.SetTexture(p, texture); lit.SetTextureOffset(p,Vector2.zero); lit.SetTextureScale(p,Vector2.one); }
        foreach (var p in new[]{"_Color", "_BaseColor"}) if (lit.HasProperty(p)) lit.SetColor(p, Color.white);
        foreach (var p in new[]{"_EmissiveTex", "_EmissionMap"}) if (lit.HasProperty(p)) lit.SetTexture(p, Texture2D.blackTexture);
        foreach (var p in new[]{"_EmissionColor", "_EmissiveColor"}) if (lit.HasProperty(p)) lit.SetColor(p, Color.black);
        if (lit.HasProperty("_UseAlbedoAsEmissive")) lit.SetInt("_UseAlbedoAsEmissive", 0);
        lit.DisableKeyword("EMISSIVE"); lit.DisableKeyword("_EMISSION");
        litMaterials.Add(pair, lit);
        Logger.LogInfo("TETO LIGHTING " + original.name + " uses " + shader.name);
        return lit;
    }

    /// <summary>
    /// Builds the slash-separated path from the root down, for example Player/Main Camera/RightArm.
    /// </summary>
    static string Hierarchy(Transform t)
    {
        string p = t.name;
        while (t.parent) { t = t.parent; p = t.name + "/" + p; }
        return p;
    }

    void LateUpdate()
    {
        // Frees the mesh copies of replacements whose original was destroyed and mirrors each
        // original's enabled flag onto its parts; ToArray is needed because the loop removes
        // entries.
        foreach (var pair in fitted.ToArray())
        {
            if (!pair.Key) { foreach (var mesh in pair.Value.Meshes) Destroy(mesh); fitted.Remove(pair.Key); }
            else foreach (var part in pair.Value.Parts) if (part) part.enabled = pair.Key.enabled;
        }

        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 1;
        // FindObjectsOfTypeAll also returns assets and inactive objects; the scene check keeps
        // only renderers in a loaded scene.
        foreach (var r in Resources.FindObjectsOfTypeAll<SkinnedMeshRenderer>())
        {
            if (!r || !r.sharedMesh || !r.gameObject.scene.IsValid() || fitted.ContainsKey(r) || failed.Contains(r.GetInstanceID())) continue;
            if (r.name!="RightArm"&&r.name!="Feedbacker")continue;
            string path=Hierarchy(r.transform);
            if(!path.StartsWith("Player/",StringComparison.Ordinal))continue;
            // A Feedbacker under /Punch/Arm Blue is fitted as the left hand; a RightArm under the
            // camera or a revolver arm is fitted as the right.
            bool blueFeedbacker=r.name=="Feedbacker"&&path.Contains("/Punch/Arm Blue");
            bool heldArm=r.name=="RightArm"&&(path.Contains("/Main Camera/")||path.Contains("/StandardRevolver_NewArm/")||path.Contains("/AltRevolver_NewArm/"));
            if(!blueFeedbacker && !heldArm)continue;
            // Any exception marks the renderer as failed and logs the stage it reached.
            try { fittingStage = "read target rig"; fitted.Add(r, Fit(r, blueFeedbacker)); Logger.LogInfo("TETO FIT " + path); }
            catch (Exception e) { failed.Add(r.GetInstanceID()); Logger.LogWarning("TETO FIT SKIPPED " + path + " at " + fittingStage + ": " + e.ToString().Replace("\r","").Replace("\n"," | ")); }
        }
    }

    /// <summary>
    /// For example SourceName(true, "Hand") gives J_Bip_L_Hand; an empty part gives the bare prefix
    /// Fit strips from bone names.
    /// </summary>
    static string SourceName(bool left, string part) => "J_Bip_" + (left ? "L" : "R") + "_" + part;

    /// <summary>
    /// Maps template joint parts to target bone names, which differ by side. Left fingers use names
    /// like Thumb_01, with Little called Pinky. Right fingers use Finger_X_Base, Bridge and Tip,
    /// and the right thumb maps both 2 and 3 to Finger_Thumb_Tip. Shoulder shares the upper-arm
    /// bone.
    /// </summary>
    static Dictionary<string, string> JointNames(bool left)
    {
        var r = new Dictionary<string, string> { ["UpperArm"] = left ? "UpperArm" : "Upper Arm", ["LowerArm"] = "Forearm", ["Hand"] = "Hand", ["Shoulder"] = left ? "UpperArm" : "Upper Arm" };
        foreach (var finger in new[] { "Thumb", "Index", "Middle", "Ring", "Little" })
            for (var i = 1; i <= 3; i++)
            {
                var side = left && finger == "Little" ? "Pinky" : finger;
                r[finger + i] = left ? side + "_0" + i : "Finger_" + finger + "_" + (i == 1 ? "Base" : i == 3 ? "Tip" : finger == "Thumb" ? "Tip" : "Bridge");
            }
        return r;
    }

    /// <summary>
    /// The z axis is forward and the up axis is perpendicular to both inputs; throws when forward
    /// is near zero or parallel to side, since no palm orientation exists then.
    /// </summary>
    static Quaternion Frame(Vector3 forward, Vector3 side)
    {
        if (forward.sqrMagnitude < 1e-8f || Vector3.Cross(forward, side).sqrMagnitude < 1e-10f) throw new InvalidOperationException("Degenerate palm frame");
        return Quaternion.LookRotation(forward, Vector3.Cross(forward, side));
    }

    Replacement Fit(SkinnedMeshRenderer target, bool left)
    {
        // fittedAnchor reads bone origins from these bindposes, so the two arrays must line up.
        var bones=target.bones;
        var targetRest=target.sharedMesh.bindposes;
        if(bones.Length!=targetRest.Length)throw new InvalidOperationException("Bone and bindpose counts differ");
        var targetNames=JointNames(left);
        var index=new Dictionary<string,int>();
        // Parts whose bone is absent stay out of index; any later lookup of such a part throws
        // KeyNotFoundException and the fit is skipped.
        foreach(var entry in targetNames){int i=Array.FindIndex(bones,b=>b&&b.name==entry.Value);if(i>=0)index[entry.Key]=i;}
        Vector3 anchor(string part)
        {
            if (!sourceJoints.TryGetValue(SourceName(left,part),out var value))throw new InvalidOperationException("Missing source joint "+SourceName(left,part));
            return value;
        }
        // The inverse bindpose maps the bone's origin back into mesh space, giving the joint's
        // rest position in the target mesh.
        Vector3 fittedAnchor(string part)=>targetRest[index[part]].inverse.MultiplyPoint3x4(Vector3.zero);
        var sourceAlong = anchor("Little1") - anchor("Index1");
        var targetAlong = fittedAnchor("Little1") - fittedAnchor("Index1");
        fittingStage = "map palm joints";
        // Undoes the template palm frame (hand to middle base, across index base to little base),
        // then applies the target's, turning template directions into target directions.
        var rotation = Frame(fittedAnchor("Middle1") - fittedAnchor("Hand"), targetAlong) * Quaternion.Inverse(Frame(anchor("Middle1") - anchor("Hand"), sourceAlong));
        // For example a target hand-to-middle distance of 0.08 against 0.1 in the template gives
        // 0.8.
        var scale = (fittedAnchor("Middle1") - fittedAnchor("Hand")).magnitude / (anchor("Middle1") - anchor("Hand")).magnitude;
        if (scale <= 0 || float.IsNaN(scale) || float.IsInfinity(scale)) throw new InvalidOperationException("Invalid hand scale");
        // First target material with a main-texture property, passed to ResolveMaterial as the
        // base for lit copies; may be null.
        var stockMaterial=target.sharedMaterials.FirstOrDefault(m=>m&&(m.HasProperty("_MainTex")||m.HasProperty("_BaseMap")));
        var parts=new List<SkinnedMeshRenderer>();
        var objects=new List<GameObject>();
        var meshes=new List<Mesh>();
        // On any failure the created objects and mesh copies are destroyed before the exception is
        // rethrown.
        try{
        foreach (var source in sourceMeshes)
        {
            bool rightSource = source.name == "Right hand" || source.name.Contains("Shaped right fabric sleeve");
            // Right-side template meshes are used only for the right fit, all others only for the
            // left.
            if (rightSource == left) continue;
            fittingStage = "read source mesh " + source.name;
            // Works on a copy so the template mesh stays untouched; the copy is tracked for
            // cleanup.
            var mesh = Instantiate(source.sharedMesh); meshes.Add(mesh);
            var vertices = mesh.vertices;
            var normals = mesh.normals;
            var weights = mesh.boneWeights;
            if (weights.Length != vertices.Length) throw new InvalidOperationException("Missing source skin weights");
            var sourceBones = source.bones;
            var boneMap = new int[sourceBones.Length];
            var anchors=new Vector3[sourceBones.Length];var fittedAnchors=new Vector3[sourceBones.Length];var rotations=new Quaternion[sourceBones.Length];var scales=new float[sourceBones.Length];
            fittingStage = "map source joints " + source.name;
            for(int i=0;i<sourceBones.Length;i++)
            {
                var b = sourceBones[i];
                var prefix = SourceName(left, "");
                // Null bones or bones outside the side's prefix fall back to UpperArm; unknown
                // part names go to LowerArm if they mention Sleeve, else UpperArm.
                var sourcePart = b && b.name.StartsWith(prefix) ? b.name.Substring(prefix.Length) : "UpperArm";
                if (!index.ContainsKey(sourcePart)) sourcePart = sourcePart.IndexOf("Sleeve", StringComparison.OrdinalIgnoreCase) >= 0 ? "LowerArm" : "UpperArm";
                // Every bone starts with the palm-wide rotation and scale.
                boneMap[i] = index[sourcePart]; anchors[i]=anchor(sourcePart);fittedAnchors[i]=fittedAnchor(sourcePart);rotations[i]=rotation;scales[i]=scale;
                // Child joint: UpperArm to LowerArm, LowerArm to Hand, finger 1 to 2, finger 2 to
                // 3; Hand and finger 3 keep the palm transform.
                var child=sourcePart=="UpperArm"?"LowerArm":sourcePart=="LowerArm"?"Hand":null;
                if(child==null&&sourcePart.Length>1&&(sourcePart.EndsWith("1")||sourcePart.EndsWith("2")))child=sourcePart.Substring(0,sourcePart.Length-1)+(sourcePart.EndsWith("1")?"2":"3");
                // Skipped when the child maps to the same target bone, as right Thumb2 and Thumb3
                // both do.
                if(child==null||!index.ContainsKey(child)||index[child]==index[sourcePart])continue;
                var sourceBone=anchor(child)-anchor(sourcePart);
                var fittedBone=fittedAnchor(child)-fittedAnchor(sourcePart);
                // Turns the palm-rotated template segment onto the target segment and scales by
                // the ratio of segment lengths.
                if(sourceBone.sqrMagnitude>1e-8f&&fittedBone.sqrMagnitude>1e-8f){rotations[i]=Quaternion.FromToRotation(rotation*sourceBone,fittedBone)*rotation;scales[i]=fittedBone.magnitude/sourceBone.magnitude;}
            }
            fittingStage = "remap vertices " + source.name;
            for (int v = 0; v < vertices.Length; v++)
            {
                // Without a full normal array a placeholder direction is used, and no normals are
                // written back.
                var worldPoint = source.transform.TransformPoint(vertices[v]);var normal=normals.Length==vertices.Length?source.transform.TransformDirection(normals[v]):Vector3.up;var w = weights[v];
                Vector3 sum = Vector3.zero; Vector3 norm=Vector3.zero;
                void contribute(int i,float amount)
                {
                    if(amount<=0)return;
                    // Each influence places the vertex relative to its bone's fitted anchor; with
                    // scale 0.8, a point 0.05 from the template anchor lands 0.04 from the fitted
                    // one. The blend assumes the four weights sum to one.
                    sum+=amount*(fittedAnchors[i]+rotations[i]*(worldPoint-anchors[i])*scales[i]);
                    norm+=amount*(rotations[i]*normal);
                }
                contribute(w.boneIndex0,w.weight0);contribute(w.boneIndex1,w.weight1);
                contribute(w.boneIndex2,w.weight2);contribute(w.boneIndex3,w.weight3);
                vertices[v] = sum; if(normals.Length==vertices.Length) normals[v]=norm.normalized;
                // Indices now refer to the target's bones array, matching the target bindposes
                // assigned below.
                w.boneIndex0 = boneMap[w.boneIndex0];
                w.boneIndex1 = boneMap[w.boneIndex1];
                w.boneIndex2 = boneMap[w.boneIndex2];
                w.boneIndex3 = boneMap[w.boneIndex3];
                weights[v] = w;
            }
            fittingStage = "bind replacement " + source.name;
            // Taking the target's bindposes lets the remapped mesh skin directly with the target's
            // bones.
            mesh.vertices = vertices; mesh.normals = normals; mesh.boneWeights = weights; mesh.bindposes = targetRest; mesh.RecalculateBounds();
            var part=new GameObject("Teto " + source.name); objects.Add(part); part.layer = target.gameObject.layer; part.transform.SetParent(target.transform, false);
            var replacement = part.AddComponent<SkinnedMeshRenderer>();
            replacement.sharedMesh = mesh; replacement.sharedMaterials = source.sharedMaterials.Select(m => ResolveMaterial(m, stockMaterial)).ToArray(); replacement.bones = bones; replacement.rootBone = target.rootBone;
            replacement.localBounds = target.localBounds; replacement.updateWhenOffscreen = target.updateWhenOffscreen;
            replacement.shadowCastingMode = target.shadowCastingMode; replacement.receiveShadows = target.receiveShadows; replacement.enabled = target.enabled;
            parts.Add(replacement);
        }
        if (parts.Count == 0) throw new InvalidOperationException("No replacement renderers");
        // Hides the original without disabling it, so its enabled flag still drives the parts in
        // LateUpdate.
        target.forceRenderingOff = true;
        return new Replacement { Original = target, Parts = parts.ToArray(), Meshes = meshes.ToArray() };
        }
        catch{foreach(var o in objects)Destroy(o);foreach(var m in meshes)Destroy(m);throw;}
    }
}
