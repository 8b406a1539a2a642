/*
 * Swaps a character's stock skinned mesh for a custom body loaded from two binary model files,
 * refitted onto the stock skeleton's bind poses. LateUpdate scans twice a second for renderers
 * whose prefab name and ancestors mark one of two encounters. Inactive matches only get their mesh
 * and materials built into caches. Active matches get a Fitted record from Attach, which adds a
 * hidden-stock replacement renderer skinned to parallel display transforms. Every frame DrivePose
 * copies stock bone poses onto those transforms, AnimateHair simulates two spring hair chains, and
 * Release undoes renderer hiding and reference-counted animator culling overrides.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// DefaultExecutionOrder 20000 places this LateUpdate after components with lower order values, so
/// animated stock bones are usually already posed when DrivePose reads them.
/// </summary>
[BepInPlugin("solrabex.v2","SOLRABEX V2 Encounters","0.2.3"),DefaultExecutionOrder(20000)]
public sealed class SolrabexV2 : BaseUnityPlugin
{
    /// <summary>
    /// Joints and Rest are parallel arrays indexed by joint number, and the bone indices in every
    /// Vertex.Weight refer to that numbering until Attach remaps them.
    /// </summary>
    private sealed class Model
    {
        public string[] Joints;
        public Vector3[] Rest;
        public Surface[] Surfaces;
    }
    /// <summary>
    /// Triangle indices are local to this surface's Vertices; Attach adds an offset when it
    /// concatenates surfaces into one mesh. An empty Texture makes Lit build a one-pixel texture
    /// from Color instead.
    /// </summary>
    private sealed class Surface
    {
        public string Name,Texture;
        public Color Color;
        public Vertex[] Vertices;
        public int[] Triangles;
    }
    /// <summary>
    /// Weight holds one to four influences as read; unused slots keep bone 0 with weight 0.
    /// </summary>
    private struct Vertex
    {
        public Vector3 Position,Normal;
        public Vector2 UV;
        public BoneWeight Weight;
    }
    /// <summary>
    /// Per-stock-renderer state built by Attach and owned until Release. Body renders under
    /// RigRoot, Head is the display transform for spine.006 that hair bones hang from, and Hidden
    /// keeps each hidden renderer's original forceRenderingOff so it can be restored.
    /// </summary>
    private sealed class Fitted
    {
        public SkinnedMeshRenderer Body;
        public Transform Head;
        /// <summary>
        /// False makes the next AnimateHair call snap every hair node to its goal instead of
        /// simulating.
        /// </summary>
        public bool HairRunning;
        public float WorldScale;
        /// <summary>
        /// ChestToHead is the offset from the chest's bind position to the mapped head pivot;
        /// DrivePose reapplies it every frame so the neck keeps that length.
        /// </summary>
        public Vector3 ChestToHead,HeadBindPivot,RestUp;
        public JointDriver HeadDriver,ChestDriver;
        public Transform RigRoot;
        public JointDriver[] Drivers;
        public Animator[] Animators;
        /// <summary>
        /// SamplePose limits its logging to eight samples taken at least 1.5 unscaled seconds
        /// apart.
        /// </summary>
        public float SampleAt;
        public int Samples;
        /// <summary>
        /// Two chains of five springs each, ordered root first; node 0 moves rigidly with the head
        /// and the rest are simulated.
        /// </summary>
        public Spring[][] HairChains;
        public readonly List<Spring> Hair=new List<Spring>();
        public readonly List<(Renderer Renderer,bool Hidden)> Hidden=new List<(Renderer,bool)>();
    }

    /// <summary>
    /// Source is the animated stock bone, Output its flat copy under RigRoot that the replacement
    /// mesh is skinned to. RestPosition is the bind position; InverseRestRotation removes the bind
    /// orientation so Output rotates relative to rest. Parent indexes Fitted.Drivers and is only
    /// set for spine bones.
    /// </summary>
    private sealed class JointDriver
    {
        public Transform Source,Output;
        public Vector3 RestPosition;
        public Quaternion InverseRestRotation;
        public int Parent=-1;
        public JointDriver SegmentEnd;
    }
    /// <summary>
    /// Rest is the node's bind position in Head space. WorldTarget is last frame's goal, which the
    /// substeps interpolate toward the new Goal. Gain is the joint name's last character read as a
    /// digit and divided by four, and it blends stiffness, sag and goal bias.
    /// </summary>
    private sealed class Spring
    {
        public Transform Bone;
        public Vector3 Rest,WorldPosition,WorldTarget,Goal,Velocity,PreviousStep;
        public float Length,Gain;
    }
    private string folder;
    private Model first,rematch;
    /// <summary>
    /// Original culling mode and the number of Fitted records that forced each Animator to
    /// AlwaysAnimate; the mode comes back only when the count reaches zero.
    /// </summary>
    private readonly Dictionary<Animator,(AnimatorCullingMode Mode,int Owners)> animatorClaims=new Dictionary<Animator,(AnimatorCullingMode,int)>();
    private readonly Dictionary<SkinnedMeshRenderer,Fitted> fitted=new Dictionary<SkinnedMeshRenderer,Fitted>();
    /// <summary>
    /// Built meshes keyed by model, stock mesh and the joined bone names, so renderers sharing mesh
    /// and skeleton reuse one geometry.
    /// </summary>
    private readonly Dictionary<(Model Model,Mesh Stock,string Skeleton),Mesh> fittedMeshes=new Dictionary<(Model,Mesh,string),Mesh>();
    /// <summary>
    /// Keys whose prewarm threw are not prewarmed again, but an active renderer with that key still
    /// tries a full Attach.
    /// </summary>
    private readonly HashSet<(Model Model,Mesh Stock,string Skeleton)> prewarmFailures=new HashSet<(Model,Mesh,string)>();
    /// <summary>
    /// Textures loaded from files, keyed by file name and shared; solid-colour textures are stored
    /// under unique keys only so OnDestroy frees them.
    /// </summary>
    private readonly Dictionary<string,Texture2D> textures=new Dictionary<string,Texture2D>();
    private readonly Dictionary<(Surface Surface,Material Stock),Material> materials=new Dictionary<(Surface,Material),Material>();
    /// <summary>
    /// Instance IDs of renderers whose Attach threw; they are skipped until the next scene unload
    /// clears the set.
    /// </summary>
    private readonly HashSet<int> failed=new HashSet<int>();
    private float next;

    /// <summary>
    /// Reads a 16-bit byte count and then that many UTF-8 bytes, so one label holds at most 65535
    /// bytes.
    /// </summary>
    private static string Label(BinaryReader r)
    {
        return System.Text.Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16()));
    }

    private static Vector3 Vec(BinaryReader r)
    {
        return new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
    }

    /// <summary>
    /// Format: four-character tag, joint count, each joint's label and rest position, surface
    /// count, then per surface name, texture, RGB colour, vertex and index counts, vertices with
    /// one to four (byte bone, float weight) influences, and the indices. Weights are kept as read,
    /// without normalising.
    /// </summary>
    private static Model Load(string file)
    {
        using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
        {
            if (new string(reader.ReadChars(4))!="G4V2") throw new InvalidDataException(file);
            int joints = reader.ReadInt32();
            Model model = new Model{Joints=new string[joints],Rest=new Vector3[joints]};
            for (int i = 0; i < joints; ++i)
            {
                model.Joints[i]=Label(reader);
                model.Rest[i]=Vec(reader);
            }
            model.Surfaces=new Surface[reader.ReadInt32()];
            for (int surface = 0; surface < model.Surfaces.Length; ++surface)
            {
                Surface s = new Surface{Name=Label(reader),Texture=Label(reader)};
                Vector3 color=Vec(reader);
                s.Color=new Color(color.x,color.y,color.z,1);
                s.Vertices=new Vertex[reader.ReadInt32()];
                s.Triangles=new int[reader.ReadInt32()];
                for (int vertex = 0; vertex < s.Vertices.Length; ++vertex)
                {
                    Vertex v = new Vertex{Position=Vec(reader),Normal=Vec(reader)};
                    v.UV=new Vector2(reader.ReadSingle(),reader.ReadSingle());
                    int influences=reader.ReadByte();
                    // Influence counts outside one to four, bone bytes at or past the joint count
                    // and triangle indices outside the surface all throw InvalidDataException.
                    if (influences<1 || influences>4) throw new InvalidDataException("Invalid skin influences");
                    BoneWeight weight=new BoneWeight();
                    for (int i = 0; i < influences; ++i)
                    {
                        int bone=reader.ReadByte();
                        float amount=reader.ReadSingle();
                        if (bone>=joints) throw new InvalidDataException("Invalid bone index");
                        switch (i)
                        {
                            case 0: weight.boneIndex0=bone; weight.weight0=amount; break;
                            case 1: weight.boneIndex1=bone; weight.weight1=amount; break;
                            case 2: weight.boneIndex2=bone; weight.weight2=amount; break;
                            case 3: weight.boneIndex3=bone; weight.weight3=amount; break;
                        }
                    }
                    v.Weight=weight;
                    s.Vertices[vertex]=v;
                }
                for (int triangle = 0; triangle < s.Triangles.Length; ++triangle)
                {
                    s.Triangles[triangle]=reader.ReadInt32();
                    if (s.Triangles[triangle]<0 || s.Triangles[triangle]>=s.Vertices.Length) throw new InvalidDataException("Invalid triangle index");
                }
                model.Surfaces[surface]=s;
            }
            // Leftover bytes mean the counts did not describe the whole file, so the file is
            // rejected.
            if (reader.BaseStream.Position!=reader.BaseStream.Length) throw new InvalidDataException(file);
            return model;
        }
    }

    /// <summary>
    /// Any failure logs and disables the component, so Unity stops calling LateUpdate and nothing
    /// is ever scanned. The scene hook is only added after both models load.
    /// </summary>
    private void Awake()
    {
        try
        {
            folder=Path.GetDirectoryName(Info.Location);
            first=Load(Path.Combine(folder,"v2-1-4.mesh"));
            rematch=Load(Path.Combine(folder,"v2-4-4.mesh"));
            Logger.LogInfo($"SOLRABEX V2 READY ({first.Surfaces.Length}/{rematch.Surfaces.Length} surfaces)");
            // Each unloaded scene clears the failure list so renderers in the next scene get
            // another attempt.
            SceneManager.sceneUnloaded+=ResetProbe;
        }
        catch (Exception error)
        {
            Logger.LogError(error);
            enabled=false;
        }
    }

    private void ResetProbe(Scene scene)
    {
        failed.Clear();
    }

    /// <summary>
    /// Drops a trailing "(Clone)" and any spaces before it, so "v2_mdl(Clone)" and "v2_mdl (Clone)"
    /// both give "v2_mdl".
    /// </summary>
    private static string PrefabName(Transform t)
    {
        return t.name.EndsWith("(Clone)",StringComparison.Ordinal)
            ? t.name.Substring(0,t.name.Length-"(Clone)".Length).TrimEnd()
            : t.name;
    }

    /// <summary>
    /// Walks ancestors upward from the parent. A rematch marker returns at once, while an intro
    /// marker only sets a flag, so with parent "V2 Event" and grandparent "7 - Boss Arena 1" the
    /// result is "4-4". With no marker it returns null and the renderer is ignored.
    /// </summary>
    private static string EncounterOf(Transform t)
    {
        bool intro = false;
        for (Transform current=t.parent; current; current=current.parent)
            switch (PrefabName(current))
            {
                case "v2_GreenArm":
                case "V2 Green Arm":
                case "7 - Boss Arena 1":
                    return "4-4";
                case "V2 - Arena":
                case "V2 Event":
                case "Fake V2":
                    intro=true;
                    break;
            }
        return intro ? "1-4" : null;
    }

    private void LateUpdate()
    {
        // Capping the step at 0.025 s keeps a long frame from feeding one large step into the hair
        // springs.
        float dt=Mathf.Min(Time.deltaTime,0.025f);
        // Iterates a copy because entries for destroyed renderers are removed inside the loop.
        foreach (var pair in fitted.ToArray())
        {
            if (!pair.Key || !pair.Value.Body) { Release(pair.Value); fitted.Remove(pair.Key); continue; }
            Fitted f=pair.Value;
            // Mirrors the stock renderer's enabled flag, which ClaimAnimators and Hide leave
            // untouched.
            f.Body.enabled=pair.Key.enabled;
            if (pair.Key.gameObject.activeInHierarchy) DrivePose(f);
            // Hair only runs while time advances and both objects are active and enabled;
            // otherwise HairRunning is cleared so the next run starts from a snap.
            if (dt>0 && f.Head && f.Body.enabled && pair.Key.gameObject.activeInHierarchy) { AnimateHair(f,dt); SamplePose(f); }
            else f.HairRunning=false;
        }
        // The scan is throttled on unscaled time, so it keeps running at two per second while the
        // game is paused.
        if (Time.unscaledTime<next) return;
        next=Time.unscaledTime+0.5f;
        // At most one inactive renderer is prewarmed per scan, spreading mesh building over
        // several scans.
        bool preparedStockMesh=false;
        // FindObjectsOfTypeAll also returns inactive objects and assets; the scene validity check
        // below drops prefab assets that are not in a loaded scene.
        foreach (SkinnedMeshRenderer renderer in Resources.FindObjectsOfTypeAll<SkinnedMeshRenderer>())
        {
            if (!renderer || !renderer.sharedMesh || PrefabName(renderer.transform)!="v2_mdl") continue;
            if (!renderer.gameObject.scene.IsValid() || fitted.ContainsKey(renderer) || failed.Contains(renderer.GetInstanceID())) continue;
            string encounter=EncounterOf(renderer.transform);
            if (encounter==null) continue;
            bool rematch=encounter=="4-4";
            Model model=rematch?this.rematch:first;
            // Inactive renderers never get a Fitted record here; they only prime the mesh and
            // material caches until they become active.
            if (!renderer.gameObject.activeInHierarchy)
            {
                var candidateKey=MeshKey(model,renderer);
                if (!preparedStockMesh && !fittedMeshes.ContainsKey(candidateKey) && !prewarmFailures.Contains(candidateKey))
                {
                    preparedStockMesh=true;
                    try { Attach(renderer,model,rematch,candidateKey,warmOnly:true); }
                    catch (Exception error) { prewarmFailures.Add(candidateKey); Logger.LogWarning($"SOLRABEX V2 could not prewarm {encounter}: {error.Message}"); }
                }
                continue;
            }
            // This renderer is not in fitted, so any child carrying the host prefix was not
            // created for it by this instance. The child is deactivated immediately because
            // Destroy only takes effect at frame end, and stock rendering is turned back on since
            // no Release would restore it.
            for (int i = 0; i < renderer.transform.childCount; ++i)
            {
                Transform child=renderer.transform.GetChild(i);
                if (child.name.StartsWith("SOLRABEX ",StringComparison.Ordinal))
                {
                    child.gameObject.SetActive(false);
                    Destroy(child.gameObject);
                    renderer.forceRenderingOff=false;
                    Logger.LogInfo($"SOLRABEX V2 removed inherited visual {encounter}");
                }
            }
            try
            {
                var key=MeshKey(model,renderer);
                bool cached=fittedMeshes.ContainsKey(key);
                Stopwatch timer=Stopwatch.StartNew();
                fitted.Add(renderer,Attach(renderer,model,rematch,key,false));
                Logger.LogInfo($"SOLRABEX V2 FIT {encounter} {renderer.transform.parent.name} cached={cached} {timer.Elapsed.TotalMilliseconds:F1}ms");
            }
            catch (Exception error)
            {
                // A failed renderer is skipped by later scans until the next scene unload clears
                // the set.
                failed.Add(renderer.GetInstanceID());
                Logger.LogWarning("SOLRABEX V2 FIT SKIPPED "+error);
            }
        }
    }

    /// <summary>
    /// Gathers the animators above the stock renderer and above every source bone, without
    /// duplicates, and forces AlwaysAnimate so culling cannot freeze bones whose stock renderer is
    /// now hidden. Each claim adds one owner per Fitted record.
    /// </summary>
    private void ClaimAnimators(Fitted f,SkinnedMeshRenderer stock)
    {
        f.Animators=stock.GetComponentsInParent<Animator>(true).Concat(f.Drivers.SelectMany(d=>d.Source.GetComponentsInParent<Animator>(true))).Where(a=>a).Distinct().ToArray();
        foreach (Animator animator in f.Animators)
        {
            if (animatorClaims.TryGetValue(animator,out var claim)) animatorClaims[animator]=(claim.Mode,claim.Owners+1);
            else animatorClaims.Add(animator,(animator.cullingMode,1));
            animator.cullingMode=AnimatorCullingMode.AlwaysAnimate;
        }
        Logger.LogInfo("SOLRABEX V2 ANIMATORS "+string.Join(", ",f.Animators.Select(a=>a.name)));
    }

    private void SamplePose(Fitted f)
    {
        // Logs nothing after eight samples, before the next sample time, or while the body is not
        // visible to any camera.
        if (f.Samples>=8 || Time.unscaledTime<f.SampleAt || !f.Body.isVisible) return;
        f.SampleAt=Time.unscaledTime+1.5f;
        f.Samples++;
        JointDriver head=f.HeadDriver,leftFoot=f.Drivers.First(d=>d.Source.name=="foot.L"),rightFoot=f.Drivers.First(d=>d.Source.name=="foot.R");
        // hairLag is the largest gap between a node's simulated position and its last goal;
        // hairLengthError is the largest deviation of a segment from its target length.
        float hairLag=f.Hair.Max(h=>Vector3.Distance(h.WorldPosition,h.WorldTarget));
        float hairLength=f.HairChains.Max(chain=>Enumerable.Range(1,chain.Length-1).Max(i=>Mathf.Abs(Vector3.Distance(chain[i].WorldPosition,chain[i-1].WorldPosition)-chain[i].Length)));
        string animation=string.Join(",",f.Animators.Where(a=>a && a.layerCount>0).Select(a=>{var i=a.GetCurrentAnimatorStateInfo(0);return $"{a.name}:{i.shortNameHash}/{i.normalizedTime:F2}";}));
        // A ratio of 1 means the head sits exactly ChestToHead away from the chest, which
        // DrivePose enforces every frame.
        float neckRatio=Vector3.Distance(f.HeadDriver.Output.localPosition,f.ChestDriver.Output.localPosition)/f.ChestToHead.magnitude;
        Logger.LogInfo($"SOLRABEX V2 POSE {f.Body.name} neckRatio={neckRatio:F3} "+
            $"head={head.Output.localPosition} feet={leftFoot.Output.localPosition}/{rightFoot.Output.localPosition} "+
            $"hairLag={hairLag:F3} hairLengthError={hairLength:F4} anim={animation}");
    }

    /// <summary>
    /// Column lengths give per-axis scale; a negative determinant marks a mirror and is assigned to
    /// x. A matrix scaling by (-2,1,1) has columns of length 2, 1, 1 and determinant -2, so it
    /// returns (-2,1,1).
    /// </summary>
    private static Vector3 SignedScale(Matrix4x4 m)
    {
        Vector3 scale=new Vector3(((Vector3)m.GetColumn(0)).magnitude,((Vector3)m.GetColumn(1)).magnitude,((Vector3)m.GetColumn(2)).magnitude);
        if (m.determinant<0) scale.x=-scale.x;
        return scale;
    }

    /// <summary>
    /// Builds the rotation from the z and y columns with their scale signs removed; LookRotation
    /// normalises the columns, so their magnitudes do not matter.
    /// </summary>
    private static Quaternion RotationWithoutScale(Matrix4x4 m,Vector3 sign)
    {
        Vector3 forward=m.GetColumn(2)*Mathf.Sign(sign.z),up=m.GetColumn(1)*Mathf.Sign(sign.y);
        return Quaternion.LookRotation(forward,up);
    }

    /// <summary>
    /// All poses are taken in RigRoot's space; the display transforms are direct children of
    /// RigRoot, so their localPosition and localRotation are in that space too.
    /// </summary>
    private static void DrivePose(Fitted f)
    {
        Matrix4x4 toRoot=f.RigRoot.worldToLocalMatrix;
        foreach (JointDriver driver in f.Drivers)
        {
            if (!driver.Source) continue;
            Matrix4x4 m=toRoot*driver.Source.localToWorldMatrix;
            Vector3 position=m.GetColumn(3);
            // Spine bones follow their parent's Output rather than its Source, and their offset is
            // clamped to 104% of the rest length. A rest length of 0.1 with a stock offset of 0.2
            // gives 0.104 in the same direction. Parents are driven first because drivers are
            // ordered by depth.
            if (driver.Parent>=0)
            {
                JointDriver parent=f.Drivers[driver.Parent];
                Vector3 parentPosition=(toRoot*parent.Source.localToWorldMatrix).GetColumn(3);
                Vector3 offset=position-parentPosition;
                float restLength=(driver.RestPosition-parent.RestPosition).magnitude;
                if (restLength>0.0001f) offset=Vector3.ClampMagnitude(offset,restLength*1.04f);
                driver.Output.localPosition=parent.Output.localPosition+offset;
            }
            else driver.Output.localPosition=position;
            // A near-zero column would give an undefined rotation, so that bone keeps its previous
            // rotation for the frame.
            if (((Vector3)m.GetColumn(2)).sqrMagnitude>1e-10f && ((Vector3)m.GetColumn(1)).sqrMagnitude>1e-10f)
                driver.Output.localRotation=RotationWithoutScale(m,Vector3.one)*driver.InverseRestRotation;
        }
        // The head is pinned at the rest neck offset rotated by the chest, and its rotation is
        // limited to 52 degrees away from the chest's rotation.
        Transform head=f.HeadDriver.Output,chest=f.ChestDriver.Output;
        head.localPosition=chest.localPosition+chest.localRotation*f.ChestToHead;
        head.localRotation=Quaternion.RotateTowards(chest.localRotation,head.localRotation,52);
        // Second pass: each limb segment is turned by the smallest rotation that points its rest
        // direction at its end joint's final position, so rotation agrees with the clamped
        // positions.
        foreach (JointDriver driver in f.Drivers)
        {
            JointDriver end=driver.SegmentEnd;
            if (end==null) continue;
            Vector3 restVector=end.RestPosition-driver.RestPosition;
            Vector3 currentVector=end.Output.localPosition-driver.Output.localPosition;
            if (restVector.sqrMagnitude < 0.00000001f || currentVector.sqrMagnitude < 0.00000001f) continue;
            Quaternion currentRotation=driver.Output.localRotation;
            driver.Output.localRotation=Quaternion.FromToRotation(currentRotation*restVector,currentVector)*currentRotation;
        }
    }

    /// <summary>
    /// Counts the transforms from t up to the scene root, including t; CreateDrivers sorts by it so
    /// parents come before children.
    /// </summary>
    private static int Depth(Transform t)
    {
        int depth=0;
        for (; t; t=t.parent) ++depth;
        return depth;
    }

    /// <summary>
    /// Makes one flat display transform under the host for every non-null stock bone and writes it
    /// back into bones, so the replacement mesh is skinned to these copies while the stock bones
    /// stay under animator control. Null bones stay null.
    /// </summary>
    private static void CreateDrivers(Fitted f,GameObject host,List<Transform> bones,List<Matrix4x4> bind)
    {
        f.RigRoot=host.transform;
        Transform[] source=bones.ToArray();
        List<JointDriver> drivers=new List<JointDriver>();
        Dictionary<Transform,int> ordered=new Dictionary<Transform,int>();
        foreach (int i in Enumerable.Range(0,source.Length).Where(i=>source[i]).OrderBy(i=>Depth(source[i])))
        {
            Transform stock=source[i];
            Matrix4x4 inverseBind=bind[i].inverse;
            Vector3 renderScale=SignedScale(inverseBind);
            Transform output=new GameObject(stock.name+" display").transform;
            output.SetParent(f.RigRoot,false);
            output.localScale=Vector3.one;
            JointDriver driver=new JointDriver{Source=stock,Output=output,RestPosition=inverseBind.GetColumn(3),
                InverseRestRotation=Quaternion.Inverse(RotationWithoutScale(inverseBind,renderScale))};
            // Finds the nearest ancestor that already has a driver. A failed TryGetValue writes 0
            // into Parent, so it is reset to -1 before climbing further.
            if (stock.name.StartsWith("spine.",StringComparison.Ordinal))
                for (Transform parent=stock.parent; parent; parent=parent.parent)
                {
                    if (ordered.TryGetValue(parent,out driver.Parent)) break;
                    driver.Parent=-1;
                }
            ordered[stock]=drivers.Count;
            drivers.Add(driver);
            bones[i]=output;
        }
        f.Drivers=drivers.ToArray();
        // ToDictionary throws on duplicate bone names; Attach's catch then cleans up the partly
        // built rig.
        var byName=f.Drivers.ToDictionary(d=>d.Source.name,d=>d);
        f.HeadDriver=byName["spine.006"];
        f.ChestDriver=byName["spine.003"];
        foreach (JointDriver driver in f.Drivers)
        {
            string child=Child(driver.Source.name);
            // Only side-suffixed limb bones get a SegmentEnd, for example "thigh.L" aims at
            // "shin.L"; spine links from Child are excluded.
            if (child.Length>0 && driver.Source.name.Contains(".") && !driver.Source.name.StartsWith("spine",StringComparison.Ordinal))
                byName.TryGetValue(child,out driver.SegmentEnd);
        }
        // The host's vertical world scale sets hair collision distances, speed limits and the
        // teleport threshold.
        f.WorldScale=Mathf.Abs(host.transform.lossyScale.y);
        // Posing once at creation puts the display bones in place before the first render.
        DrivePose(f);
    }

    private static void AnimateHair(Fitted f,float dt)
    {
        Transform head=f.Head;
        // Scale is floored at 0.1 so the hair thresholds never collapse towards zero.
        float scale=Mathf.Max(0.1f,f.WorldScale);
        bool atRest=!f.HairRunning;
        // Convert between the unchanged bind frames instead of assuming zero roll.
        Transform root=f.RigRoot;
        // Rotation that carries the rig's rest up direction, in world space, onto world up; it
        // gives a hanging version of each rest offset.
        Quaternion headFrame=Quaternion.FromToRotation(root.TransformDirection(f.RestUp),Vector3.up);
        foreach (Spring[] chain in f.HairChains)
        {
            for (int i = 0; i < chain.Length; ++i)
            {
                Spring node=chain[i];
                if (i==0) node.Goal=head.TransformPoint(node.Rest);
                else
                {
                    Spring parent=chain[i-1];
                    Vector3 restOffset=node.Rest-parent.Rest;
                    // Each goal direction blends the gravity-aligned rest offset with the
                    // head-attached one, weighted 0.25 at Gain 0 and 0.07 at Gain 1, so goals
                    // mostly follow the head. Length takes on the head's world scale through
                    // TransformVector.
                    Vector3 stockHeadOffset=head.TransformVector(restOffset);
                    Vector3 projectedOffset=Vector3.Slerp(headFrame*root.TransformVector(restOffset),stockHeadOffset,
                        Mathf.Lerp(0.25f,0.07f,node.Gain));
                    node.Length=stockHeadOffset.magnitude;
                    node.Goal=parent.Goal+projectedOffset.normalized*node.Length;
                }
            }
            // A chain root moving more than one scale unit since last frame counts as a teleport
            // and forces a snap.
            atRest|=(chain[0].Goal-chain[0].WorldTarget).sqrMagnitude>scale*scale;
        }
        // Snapping places every node on its goal with zero velocity, so no spring energy is
        // carried over after teleports or pauses.
        if (atRest)
        {
            foreach (Spring node in f.Hair)
            {
                node.WorldPosition=node.WorldTarget=node.Goal;
                node.Velocity=Vector3.zero;
                node.Bone.localPosition=head.InverseTransformPoint(node.Goal);
                node.Bone.localRotation=Quaternion.identity;
            }
            f.HairRunning=true;
            return;
        }
        // One substep per 1/120 s, between one and four; a 0.016 s frame gives two substeps of
        // 0.008 s.
        int steps=Mathf.Clamp(Mathf.CeilToInt(dt*120f),1,4);
        float step=dt/steps;
        // Nodes are pushed out of a capsule of radius 0.14 scale around the segment from the
        // shallowest driver to the chest.
        Vector3 shoulderA=f.Drivers[0].Output.position,shoulderB=f.ChestDriver.Output.position;
        float maxDistance=0.14f*scale;
        foreach (Spring[] chain in f.HairChains)
        {
            for (int iteration=1; iteration<=steps; ++iteration)
            {
                float alpha=(float)iteration/steps;
                // The root is interpolated from last frame's goal to this frame's across the
                // substeps, so fast head motion is spread evenly.
                chain[0].WorldPosition=Vector3.Lerp(chain[0].WorldTarget,chain[0].Goal,alpha);
                for (int i=1;i<chain.Length;++i)
                {
                    Spring node=chain[i];
                    node.PreviousStep=node.WorldPosition;
                    Vector3 target=Vector3.Lerp(node.WorldTarget,node.Goal,alpha);
                    // Stiffness runs from 160 at Gain 0 to 34 at Gain 1, sag grows with Gain,
                    // damping is exp(-6.5 per second), and speed is capped at 4.5 scale units per
                    // second.
                    float stiffness=Mathf.Lerp(160,34,node.Gain);
                    Vector3 acceleration=(target-node.WorldPosition)*stiffness+Vector3.down*(3.4f*node.Gain);
                    node.Velocity=Vector3.ClampMagnitude((node.Velocity+acceleration*step)*Mathf.Exp(-6.5f*step),4.5f*scale);
                    node.WorldPosition+=node.Velocity*step;
                    Vector3 along=shoulderB-shoulderA;
                    float fraction=Vector3.Dot(node.WorldPosition-shoulderA,along)/Mathf.Max(0.001f,along.sqrMagnitude);
                    Vector3 closest=shoulderA+along*Mathf.Clamp01(fraction);
                    Vector3 away=node.WorldPosition-closest;
                    // A node lying almost exactly on the segment has no usable push direction and
                    // is left where it is.
                    if (away.sqrMagnitude>1e-8f && away.sqrMagnitude<maxDistance*maxDistance) node.WorldPosition=closest+away.normalized*maxDistance;
                }
                // Constraint pass: each node is placed at its exact Length from its parent, its
                // direction kept within 48 degrees of the goal direction, and velocity recomputed
                // from the corrected displacement.
                for (int i=1;i<chain.Length;++i)
                {
                    Spring node=chain[i],parent=chain[i-1];
                    Vector3 direction=node.WorldPosition-parent.WorldPosition,restDirection=node.Goal-parent.Goal;
                    Vector3 fallback=restDirection.normalized;
                    if (direction.sqrMagnitude<1e-8f) direction=fallback;
                    // Bound the swing angle to the rest chain so the strand keeps hanging as a tail.
                    const float maximumSwing=48f*Mathf.Deg2Rad;
                    Vector3 bounded=Vector3.RotateTowards(fallback,direction.normalized,maximumSwing,0);
                    node.WorldPosition=parent.WorldPosition+bounded*node.Length;
                    node.Velocity=Vector3.ClampMagnitude((node.WorldPosition-node.PreviousStep)/step,4.5f*scale);
                }
            }
            // Storing Goal as WorldTarget starts the next frame's interpolation here. Bone
            // rotations are limited to 34 degrees from rest; the root node's rotation is not set
            // in this loop.
            for (int i = 0; i < chain.Length; ++i)
            {
                Spring node=chain[i];
                node.WorldTarget=node.Goal;
                node.Bone.localPosition=head.InverseTransformPoint(node.WorldPosition);
                if (i>0)
                {
                    Spring parent=chain[i-1];
                    Vector3 localRest=node.Rest-parent.Rest;
                    Vector3 localCurrent=head.InverseTransformVector(node.WorldPosition-parent.WorldPosition);
                    node.Bone.localRotation=Quaternion.RotateTowards(Quaternion.identity,
                        Quaternion.FromToRotation(localRest,localCurrent),34);
                }
            }
        }
    }

    /// <summary>
    /// Materials are cached per surface and stock material. A stock material with the matching
    /// shader is copied so its properties carry over; otherwise a Standard material is made.
    /// </summary>
    private Material Lit(Surface surface,Material stock)
    {
        var key=(surface,stock);
        if (materials.TryGetValue(key,out var cached)) return cached;
        bool copyStock=stock && stock.shader && stock.shader.name=="ULTRAKILL/Master";
        Shader fallback=copyStock?stock.shader:Shader.Find("Standard");
        if (!fallback) throw new InvalidOperationException("V2 lighting shader unavailable");
        Material material=copyStock?new Material(stock):new Material(fallback);
        material.name=surface.Name;
        // Surfaces whose names contain alloy, shell or steel get higher glossiness and some
        // metallic on shaders that have those properties.
        bool shell=surface.Name.Contains("alloy") || surface.Name.Contains("shell") || surface.Name.Contains("steel");
        Texture2D texture;
        if (!string.IsNullOrEmpty(surface.Texture))
        {
            if (!textures.TryGetValue(surface.Texture,out texture))
            {
                // File textures get mipmaps, become non-readable after loading and use point
                // filtering; a failed decode throws so the whole fit fails.
                texture=new Texture2D(2,2,TextureFormat.RGBA32,true) { name=surface.Texture };
                if (!ImageConversion.LoadImage(texture,File.ReadAllBytes(Path.Combine(folder,surface.Texture)),true)) throw new InvalidDataException(surface.Texture);
                texture.filterMode=FilterMode.Point;
                textures.Add(surface.Texture,texture);
            }
        }
        else
        {
            // Surfaces without a texture get a one-pixel texture of their colour in gamma space;
            // the count in its key makes each entry unique.
            texture=new Texture2D(1,1,TextureFormat.RGBA32,false);
            texture.SetPixel(0,0,surface.Color.gamma);
            texture.Apply(false,true);
            textures["solid:"+surface.Name+":"+textures.Count]=texture;
        }
        material.mainTexture=texture;
        material.mainTextureOffset=Vector2.zero;
        material.mainTextureScale=Vector2.one;
        material.color=Color.white;
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness",shell?0.32f:0.1f);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic",shell?0.18f:0);
        // Only surfaces named as a cyan indicator emit, at intensity 0.65 using their own texture;
        // every other copied material has emission turned off.
        if (copyStock)
        {
            bool cyan=surface.Name.Contains("cyan indicator");
            material.SetTexture("_EmissiveTex",cyan?texture:Texture2D.blackTexture);
            material.SetColor("_EmissiveColor",Color.white);
            material.SetFloat("_UseAlbedoAsEmissive",0);
            material.SetFloat("_EmissiveIntensity",cyan?0.65f:0);
            if (cyan) material.EnableKeyword("EMISSIVE"); else material.DisableKeyword("EMISSIVE");
        }
        // Textured surfaces are alpha-tested at cutoff 0.42 in queue 2450, except textures whose
        // names start with "G4Band". _Mode 1 is set only on Standard materials.
        if (!string.IsNullOrEmpty(surface.Texture) && !surface.Texture.StartsWith("G4Band"))
        {
            material.SetFloat("_Cutoff",0.42f);
            material.SetOverrideTag("RenderType","TransparentCutout");
            material.EnableKeyword("_ALPHATEST_ON");
            if (!copyStock) material.SetFloat("_Mode",1);
            material.renderQueue=2450;
        }
        materials.Add(key,material);
        return material;
    }

    /// <summary>
    /// Maps a model joint to a stock bone name. Finger and thumb joints step back one segment, then
    /// fall back to the hand: "f_ring.03.L" becomes "f_ring.02.L" if that exists, otherwise
    /// "hand.L", because ".01" is only tried for names containing ".02". Other unknown joints go to
    /// "spine".
    /// </summary>
    private static string Existing(string name,Dictionary<string,int> index)
    {
        if (index.ContainsKey(name)) return name;
        if (name.StartsWith("f_") || name.StartsWith("thumb."))
        {
            string suffix=name.Substring(name.Length-2);
            if (name.Contains(".03") && index.ContainsKey(name.Replace(".03",".02"))) return name.Replace(".03",".02");
            if (name.Contains(".02") && index.ContainsKey(name.Replace(".02",".01"))) return name.Replace(".02",".01");
            return "hand"+suffix;
        }
        return "spine";
    }
    /// <summary>
    /// Next joint down a chain: spine to spine.003 to spine.005, and limbs by side, such as
    /// "shin.R" to "foot.R"; any other name gives an empty string.
    /// </summary>
    private static string Child(string name)
    {
        if (name=="spine") return "spine.003";
        if (name=="spine.003") return "spine.005";
        if (name.Length<3) return "";
        string s=name.Substring(name.Length-2);
        if (s!=".L" && s!=".R") return "";
        switch (name.Substring(0,name.Length-2))
        {
            case "upper_arm": return "forearm"+s;
            case "forearm": return "hand"+s;
            case "thigh": return "shin"+s;
            case "shin": return "foot"+s;
            case "foot": return "toe"+s;
        }
        return "";
    }

    /// <summary>
    /// Two-bone weight with the heavier bone in slot 0: a=3, b=5, amount 0.7 gives bone 5 at 0.7
    /// and bone 3 at 0.3.
    /// </summary>
    internal static BoneWeight Blend(int a,int b,float amount)
    {
        return amount>=.5f?new BoneWeight{boneIndex0=b,weight0=amount,boneIndex1=a,weight1=1-amount}:
            new BoneWeight{boneIndex0=a,weight0=1-amount,boneIndex1=b,weight1=amount};
    }

    /// <summary>
    /// Null bones join as empty names, so skeletons that differ only in where nulls fall still get
    /// different keys.
    /// </summary>
    private static (Model,Mesh,string) MeshKey(Model model,SkinnedMeshRenderer stock)
    {
        return (model,stock.sharedMesh,string.Join("|",stock.bones.Select(b=>b?b.name:"")));
    }

    /// <summary>
    /// Aligns the model to the stock skeleton using hips, feet and shoulders, places each model
    /// joint, then builds or reuses the fitted mesh. With warmOnly it caches mesh and materials,
    /// destroys the host and returns null. On any failure it destroys what it created and rethrows.
    /// </summary>
    private Fitted Attach(SkinnedMeshRenderer stock,Model model,bool isRematch,(Model Model,Mesh Stock,string Skeleton) key,bool warmOnly)
    {
        List<Transform> bones=stock.bones.ToList();
        List<Matrix4x4> bind=stock.sharedMesh.bindposes.ToList();
        if (bones.Count!=bind.Count) throw new InvalidOperationException("V2 bind pose count differs from skeleton");
        Dictionary<string,int> index=new Dictionary<string,int>();
        // The first bone with each name wins; null bones are skipped.
        for (int i = 0; i < bones.Count; ++i) if (bones[i] && !index.ContainsKey(bones[i].name)) index.Add(bones[i].name,i);
        foreach (string required in new[]{"spine","spine.003","spine.005","spine.006","upper_arm.R","upper_arm.L","wing_1_1",
            "thigh.L","thigh.R","foot.L","foot.R","shin.L","shin.R","spine.001","f_index.01.L","f_index.01.R"})
            if (!index.ContainsKey(required)) throw new InvalidOperationException("Missing "+required);
        Dictionary<string,Vector3> source=model.Joints.Select((name,i)=>(name,i)).ToDictionary(x=>x.name,x=>model.Rest[x.i]);
        // Rise is the hips-above-feet direction with its shoulder-line component removed, forward
        // is shoulder line cross rise, and alignment turns model forward and up onto them.
        Vector3 hips=(Bind("thigh.L")+Bind("thigh.R"))*.5f,feet=(Bind("foot.L")+Bind("foot.R"))*.5f;
        Vector3 srcHips=(source["thigh.L"]+source["thigh.R"])*.5f,srcFeet=(source["foot.L"]+source["foot.R"])*.5f;
        Vector3 across=Bind("upper_arm.R")-Bind("upper_arm.L");
        Vector3 rise=Vector3.ProjectOnPlane(hips-feet,across).normalized;
        Vector3 forward=Vector3.Cross(across,rise).normalized;
        Quaternion alignment=Quaternion.LookRotation(forward,rise);
        // Stock leg height over model leg height: 0.9 against 0.45 gives 2. Values outside 0.2 to
        // 5 throw, and a NaN ratio fails the negated test and throws too.
        float bodyScale=((hips-feet).magnitude)/((srcHips-srcFeet).magnitude);
        if (!(bodyScale>.2f && bodyScale<5f)) throw new InvalidOperationException("Invalid V2 scale "+bodyScale);
        // Bind position of a stock bone, taken as the origin of its inverse bind pose.
        Vector3 Bind(string name)
        {
            return bind[index[name]].inverse.MultiplyPoint3x4(Vector3.zero);
        }
        // Model point to stock space around the hips. Within model height 1.12 to 1.37, x is
        // widened by up to 35%, fully at 1.31, then the offset is rotated and scaled.
        Vector3 MapBody(Vector3 p)
        {
            Vector3 offset=p-srcHips;
            float widen=Mathf.SmoothStep(0,1,Mathf.InverseLerp(1.12f,1.31f,p.y))*(1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(1.31f,1.37f,p.y)));
            offset.x*=1+.35f*widen;
            return hips+alignment*offset*bodyScale;
        }
        Fitted fitted=new Fitted{RestUp=alignment*Vector3.up,HeadBindPivot=MapBody(source["spine.006"])};
        fitted.ChestToHead=MapBody(source["spine.006"])-Bind("spine.003");
        // Per model joint: maps is the skinning bone, positions and rotations place the joint
        // rigidly, axis and stretch lengthen along the bone, and baseJoint picks whose frame is
        // used; fingers use their hand.
        int[] maps=new int[model.Joints.Length];
        Vector3[] positions=new Vector3[maps.Length],axis=new Vector3[maps.Length];
        Quaternion[] rotations=new Quaternion[maps.Length];
        float[] stretch=new float[maps.Length];
        int[] baseJoint=new int[maps.Length];
        // Remaps a vertex's influences to stock bones, then replaces them in seams with smooth
        // two-bone blends chosen by model-space height, side and distance to joints.
        BoneWeight Weight(BoneWeight current,Vector3 p,string surface)
        {
            // Goes from 0 to 1 over ±0.022 around the 'to' joint, measured along the from-to
            // direction.
            float Along(string from,string to)
            {
                Vector3 direction=(source[to]-source[from]).normalized;
                float distance=Vector3.Dot(p-source[to],direction);
                return Mathf.SmoothStep(0,1,Mathf.InverseLerp(-.022f,.022f,distance));
            }
            string originalJoint=model.Joints[current.boneIndex0];
            current.boneIndex0=maps[current.boneIndex0];current.boneIndex1=maps[current.boneIndex1];
            current.boneIndex2=maps[current.boneIndex2];current.boneIndex3=maps[current.boneIndex3];
            // Two-influence vertices get their heavier bone into slot 0.
            if (current.weight1>current.weight0 && current.weight2==0)
            { float w=current.weight1;current.weight1=current.weight0;current.weight0=w;int b=current.boneIndex1;current.boneIndex1=current.boneIndex0;current.boneIndex0=b; }
            // Neck band of the Base surface blends chest to head by height: p.y 1.35 gives t about
            // 0.49, so chest 0.51 and head 0.49.
            if (surface=="Base" && p.y>=1.315f && p.y<1.38f && Mathf.Abs(p.x)<.07f)
            {
                float t=Mathf.SmoothStep(0,1,Mathf.InverseLerp(1.322f,1.379f,p.y));
                return Blend(index["spine.003"],index["spine.006"],t);
            }
            // Hair, wing and head vertices keep their remapped original weights.
            if (originalJoint.StartsWith("Hair") || originalJoint.StartsWith("Wing") || originalJoint=="spine.006") return current;
            int torso=index["spine.001"],chest=index["spine.003"];
            // Leg vertices below 0.78 take their side from the sign of x, blending shin and thigh
            // across the knee band above 0.25 and foot and shin across the ankle band below.
            if (p.y<.78f && (surface.StartsWith("Matte boot",StringComparison.Ordinal) || surface=="SOLRABEX | teal trim" || surface=="Base"))
            {
                string side=p.x<0?".L":".R";
                float knee=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.473f,.562f,p.y));
                float ankle=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.121f,.204f,p.y));
                return p.y>.25f
                    ? Blend(index["shin"+side],index["thigh"+side],knee)
                    : Blend(index["foot"+side],index["shin"+side],ankle);
            }
            if (originalJoint.StartsWith("spine",StringComparison.Ordinal))
            {
                float t=Mathf.SmoothStep(0,1,Mathf.InverseLerp(1.025f,1.19f,p.y));
                return Blend(torso,chest,t);
            }
            // Vertices within 0.038 of the elbow or 0.031 of the wrist blend across that joint;
            // other upper-arm vertices blend from chest to the arm bone as |x| goes from 0.096 to
            // 0.165.
            if (originalJoint.StartsWith("upper_arm",StringComparison.Ordinal) || originalJoint.StartsWith("forearm",StringComparison.Ordinal) || originalJoint.StartsWith("hand",StringComparison.Ordinal))
            {
                string side=originalJoint.Substring(originalJoint.Length-2);
                string upper="upper_arm"+side,lower="forearm"+side,hand="hand"+side;
                if (index.ContainsKey(lower) && index.ContainsKey(hand))
                {
                    if ((p-source[lower]).sqrMagnitude<0.038f*0.038f && originalJoint!=hand)
                        return Blend(index[upper],index[lower],Along(upper,lower));
                    if ((p-source[hand]).sqrMagnitude<0.031f*0.031f && originalJoint!=upper)
                        return Blend(index[lower],index[hand],Along(lower,hand));
                }
                if (originalJoint==upper)
                {
                    float t=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.096f,.165f,Mathf.Abs(p.x)));
                    return Blend(chest,current.boneIndex0,t);
                }
            }
            return current;
        }
        // Declared before the try so the catch can destroy a host or mesh that was made before the
        // failure.
        Mesh mesh=null;
        GameObject host=null;
        try
        {
        host=new GameObject("SOLRABEX "+(isRematch?"4-4":"1-4"));
        host.layer=stock.gameObject.layer;
        host.transform.SetParent(stock.transform,false);
        // After this call bones holds display transforms, so Head is the display copy of
        // spine.006.
        CreateDrivers(fitted,host,bones,bind);
        fitted.Head=bones[index["spine.006"]];
        Dictionary<string,int> byName=model.Joints.Select((name,i)=>(name,i)).ToDictionary(x=>x.name,x=>x.i);
        for (int i = 0; i < maps.Length; ++i)
        {
            string name=model.Joints[i];
            baseJoint[i]=i;
            stretch[i]=1;
            // Each hair joint gets a new transform under Head at its mapped point, appended to
            // bones and bind, and maps points at that new index.
            if (name.StartsWith("Hair",StringComparison.Ordinal))
            {
                Vector3 point=MapBody(model.Rest[i]);
                Transform transform=new GameObject(name).transform;
                transform.SetParent(fitted.Head,false);
                transform.localPosition=point-fitted.HeadBindPivot;
                fitted.Hair.Add(new Spring{Bone=transform,Rest=transform.localPosition,Gain=(name[name.Length-1]-'0')/4f});
                maps[i]=bones.Count;
                bones.Add(transform);
                bind.Add(Matrix4x4.Translate(-point));
                positions[i]=point;
                rotations[i]=alignment;
                continue;
            }
            // Wing joints skin to the chest and are placed only through MapBody.
            if (name.StartsWith("Wing",StringComparison.Ordinal))
            {
                maps[i]=index["spine.003"];
                positions[i]=MapBody(model.Rest[i]);
                rotations[i]=alignment;
                continue;
            }
            string skinned=Existing(name,index);
            maps[i]=index[skinned];
            positions[i]=MapBody(model.Rest[i]);
            rotations[i]=alignment;
            // Spine and shoulder joints are placed through MapBody alone, keeping the plain
            // alignment rotation.
            if (name.StartsWith("spine",StringComparison.Ordinal) || name.StartsWith("shoulder")) continue;
            if (name.StartsWith("f_") || name.StartsWith("thumb."))
            {
                baseJoint[i]=byName["hand"+name.Substring(name.Length-2)];
                continue;
            }
            // Limb joints sit at their stock bind position and are turned so the model's bone
            // direction points at the stock child; hands aim at the index finger base. Upper arms
            // are pulled 58% toward their mapped model position first.
            positions[i]=Bind(skinned);
            string childName=Child(name);
            Vector3 restVector,currentVector;
            if (name.StartsWith("hand"))
            {
                string suffix=name.Substring(name.Length-2);
                restVector=source["f_index.01"+suffix]-model.Rest[i];
                currentVector=Bind("f_index.01"+suffix)-Bind(skinned);
            }
            else
            {
                if (!index.ContainsKey(childName) || !source.ContainsKey(childName)) continue;
                restVector=source[childName]-model.Rest[i];
                currentVector=Bind(childName)-Bind(skinned);
                if (name.StartsWith("upper_arm"))
                {
                    positions[i]=Vector3.Lerp(positions[i],MapBody(model.Rest[i]),.58f);
                    currentVector=Bind(childName)-positions[i];
                }
            }
            if (restVector.sqrMagnitude<=1e-7f || currentVector.sqrMagnitude<=1e-7f) continue;
            rotations[i]=Quaternion.FromToRotation(alignment*restVector,currentVector)*alignment;
            axis[i]=restVector.normalized;
            // Stock bone length over scaled model length: 0.3 against 0.12 times scale 2 gives
            // 1.25. Hands keep 1.
            if (!name.StartsWith("hand")) stretch[i]=currentVector.magnitude/(restVector.magnitude*bodyScale);
        }
        // Hair joints are grouped by their fifth name character and sorted by name; anything other
        // than two chains of five throws. This runs before the cache check, so every Fitted has
        // chains.
        fitted.HairChains=fitted.Hair.GroupBy(h=>h.Bone.name[4]).Select(group=>group.OrderBy(h=>h.Bone.name).ToArray()).ToArray();
        if (fitted.HairChains.Length!=2 || fitted.HairChains.Any(chain=>chain.Length!=5)) throw new InvalidDataException("Expected two five-joint hair chains");
        if (!fittedMeshes.TryGetValue(key,out mesh))
        {
        Stopwatch geometryTimer=Stopwatch.StartNew();
        List<Vector3> vertices=new List<Vector3>(),normals=new List<Vector3>();
        List<Vector2> uvs=new List<Vector2>();
        List<BoneWeight> weights=new List<BoneWeight>();
        List<int[]> submeshes=new List<int[]>();
        foreach (Surface surface in model.Surfaces)
        {
            int offset=vertices.Count;
            foreach (Vertex v in surface.Vertices)
            {
                Vector3 position=Vector3.zero,normal=Vector3.zero;
                BoneWeight current=v.Weight;
                // Each influence places the vertex rigidly by its joint. A stretch of 1.25 turns a
                // 0.1 offset along the axis into 0.125, leaving the perpendicular part unchanged,
                // before bodyScale applies. Spine, shoulder, hair and wing influences use MapBody
                // instead.
                void Add(int j,float amount)
                {
                    if (amount<=0) return;
                    int restJoint=baseJoint[j];
                    Vector3 rel=v.Position-model.Rest[restJoint];
                    Vector3 stretchedRel=rel+axis[restJoint]*Vector3.Dot(rel,axis[restJoint])*(stretch[restJoint]-1);
                    string joint=model.Joints[j];
                    Vector3 p=joint.StartsWith("spine") || joint.StartsWith("shoulder") || joint.StartsWith("Hair") || joint.StartsWith("Wing") ?
                        MapBody(v.Position) :
                        positions[restJoint]+rotations[restJoint]*stretchedRel*bodyScale;
                    position+=amount*p;
                    normal+=amount*(rotations[restJoint]*v.Normal);
                }
                Add(current.boneIndex0,current.weight0);Add(current.boneIndex1,current.weight1);
                Add(current.boneIndex2,current.weight2);Add(current.boneIndex3,current.weight3);
                vertices.Add(position);
                normals.Add(normal.normalized);
                uvs.Add(v.UV);
                // Weights are chosen from the model-space position, so Weight's height thresholds
                // are in model units.
                weights.Add(Weight(current,v.Position,surface.Name));
            }
            submeshes.Add(surface.Triangles.Select(i=>i+offset).ToArray());
        }
        // 32-bit indices allow more than 65535 vertices.
        mesh=new Mesh{name="SOLRABEX "+(isRematch?"4-4":"1-4"),indexFormat=UnityEngine.Rendering.IndexFormat.UInt32};
        mesh.SetVertices(vertices);mesh.SetNormals(normals);mesh.SetUVs(0,uvs);
        mesh.colors32=Enumerable.Repeat(new Color32(255,255,255,255),vertices.Count).ToArray();
        mesh.subMeshCount=submeshes.Count;
        for (int i = 0; i < submeshes.Count; ++i) mesh.SetTriangles(submeshes[i],i,false);
        // Bind poses become pure translations because display bones already carry rotation
        // relative to rest; the head uses the mapped pivot, matching where DrivePose places it.
        Matrix4x4[] fitBind=bind.Select(b=>Matrix4x4.Translate(-(Vector3)b.inverse.GetColumn(3))).ToArray();
        fitBind[index["spine.006"]]=Matrix4x4.Translate(-fitted.HeadBindPivot);
        mesh.bindposes=fitBind;
        mesh.boneWeights=weights.ToArray();
        mesh.RecalculateBounds();
        // Passing false keeps the mesh data readable on the CPU after upload.
        mesh.UploadMeshData(false);
        fittedMeshes.Add(key,mesh);
        Logger.LogInfo($"SOLRABEX V2 {(warmOnly?"PREWARM":"BUILD")} {mesh.name} "+
            $"{mesh.vertexCount} vertices in {geometryTimer.Elapsed.TotalMilliseconds:F1}ms");
        }
        Material stockMaterial=stock.sharedMaterials.FirstOrDefault(m=>m && m.shader && m.shader.name=="ULTRAKILL/Master");
        Material[] materials=model.Surfaces.Select(surface=>Lit(surface,stockMaterial)).ToArray();
        // Destroying the host also removes its display transforms and the hair bones under Head,
        // while the cached mesh and materials remain.
        if (warmOnly) { Destroy(host); return null; }
        fitted.Body=host.AddComponent<SkinnedMeshRenderer>();
        fitted.Body.sharedMesh=mesh;
        fitted.Body.bones=bones.ToArray();
        fitted.Body.rootBone=host.transform;
        fitted.Body.quality=SkinQuality.Bone4;
        fitted.Body.sharedMaterials=materials;
        Logger.LogInfo("SOLRABEX V2 SHADER "+fitted.Body.sharedMaterials[0].shader.name);
        Bounds bounds=mesh.bounds;
        // Bounds are enlarged so hair and stretched limbs moving past the bind shape are not
        // culled.
        bounds.Expand(2);
        fitted.Body.localBounds=bounds;
        fitted.Body.enabled=stock.enabled;
        fitted.Body.shadowCastingMode=stock.shadowCastingMode;
        fitted.Body.receiveShadows=stock.receiveShadows;
        ClaimAnimators(fitted,stock);
        Hide(fitted,stock);
        return fitted;
        }
        catch
        {
        foreach (Spring node in fitted.Hair) if (node.Bone) Destroy(node.Bone.gameObject);
        if (host) Destroy(host);
        if (mesh && !fittedMeshes.ContainsKey(key)) Destroy(mesh);
        throw;
        }
    }
    /// <summary>
    /// Records the renderer's current flag before hiding it, so Release restores that value rather
    /// than false.
    /// </summary>
    private static void Hide(Fitted f,Renderer r)
    {
        f.Hidden.Add((r,r.forceRenderingOff));
        r.forceRenderingOff=true;
    }
    /// <summary>
    /// Restores hidden renderers that still exist, drops one animator claim per animator and
    /// restores the culling mode on the last one, then destroys the host with its display bones and
    /// body.
    /// </summary>
    private void Release(Fitted f)
    {
        foreach (var hidden in f.Hidden)
        {
            if (hidden.Renderer) hidden.Renderer.forceRenderingOff=hidden.Hidden;
        }
        foreach (Spring node in f.Hair) if (node.Bone) Destroy(node.Bone.gameObject);
        if (f.Animators!=null)
            foreach (Animator animator in f.Animators)
                if (animatorClaims.TryGetValue(animator,out var claim))
                {
                    if (claim.Owners>1) animatorClaims[animator]=(claim.Mode,claim.Owners-1);
                    else { if (animator) animator.cullingMode=claim.Mode; animatorClaims.Remove(animator); }
                }
        if (f.RigRoot) Destroy(f.RigRoot.gameObject);
    }
    /// <summary>
    /// Frees every fit and then the shared caches, since cached meshes, materials and textures
    /// outlive individual fits.
    /// </summary>
    private void OnDestroy()
    {
        SceneManager.sceneUnloaded-=ResetProbe;
        foreach (Fitted f in fitted.Values) Release(f);
        foreach (Mesh mesh in fittedMeshes.Values) if (mesh) Destroy(mesh);
        foreach (Material material in materials.Values) Destroy(material);
        foreach (Texture2D texture in textures.Values) Destroy(texture);
    }
}
