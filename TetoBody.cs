/*
 * Replaces the stock "v1_mdl" skinned body with a rigged prefab from an asset bundle and drives
 * the prefab's bones from the stock skeleton. Awake loads the bundle, prefab and shader, builds
 * materials from a JSON palette, then hooks scene-load and camera callbacks. LateUpdate scans
 * every two seconds for supported stock renderers, fits each with Attach, drops bodies whose stock
 * or model is gone, and syncs poses. OnCameraPreCull syncs again and, for the outermost camera
 * only, moves weapon roots to the fitted hand; OnCameraPostRender or the next LateUpdate moves
 * them back. OnDestroy restores stock renderer flags and animator culling modes and destroys
 * everything it created.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

/// <summary>
/// The soft dependency makes BepInEx load the first-person plugin first when it is installed, but
/// this plugin still loads without it.
/// </summary>
[BepInPlugin("cydetro.body", "CYDETRO Full Body", "0.1.7")]
[BepInDependency("solrabex.firstperson", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class TetoBody : BaseUnityPlugin
{
    /// <summary>
    /// Unloaded with false in OnDestroy, so assets already taken from the bundle are not destroyed
    /// by the unload itself.
    /// </summary>
    private AssetBundle bundle;
    /// <summary>
    /// Also acts as the enable switch: Awake clears it on any load failure, and LateUpdate does
    /// nothing while it is null.
    /// </summary>
    private GameObject prefab;
    private Shader reflectionShader;
    /// <summary>
    /// One entry per fitted stock renderer; LateUpdate prunes entries whose stock or model has been
    /// destroyed.
    /// </summary>
    private readonly List<Body> bodies = new List<Body>();
    /// <summary>
    /// Instance IDs already tried in this scene, so a renderer whose fit threw is not retried every
    /// scan; cleared on scene load.
    /// </summary>
    private readonly HashSet<int> attempted = new HashSet<int>();
    /// <summary>
    /// Keyed by Key(name), so a prefab material and a palette entry match even if their case,
    /// spaces or punctuation differ.
    /// </summary>
    private readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
    /// <summary>
    /// Original culling mode of each animator forced to AlwaysAnimate, restored in OnDestroy;
    /// entries for destroyed animators are dropped in LateUpdate.
    /// </summary>
    private readonly Dictionary<Animator, AnimatorCullingMode> animatorModes =
        new Dictionary<Animator, AnimatorCullingMode>();
    /// <summary>
    /// Unscaled time of the next scan; resetting it to zero on scene load makes the next LateUpdate
    /// scan at once.
    /// </summary>
    private float nextSearch;
    /// <summary>
    /// Nesting depth of camera renders: weapons shift only when it goes from 0 to 1 and return when
    /// it falls back to 0.
    /// </summary>
    private int renderDepth;

    /// <summary>
    /// These index Body.Joints, not stock bones. Attach lists six spine joints, then 13 per side (8
    /// limb, 3 index, 2 thumb), so left upper_arm is 6+1=7 and right is 6+13+1=20; +1 is the
    /// forearm and +2 the hand.
    /// </summary>
    private const int LeftUpperArm = 7;
    private const int RightUpperArm = 20;
    /// <summary>
    /// Private instance fields read by reflection; names not found are filtered out, so
    /// BuildWeapons just sees fewer arrays.
    /// </summary>
    private static readonly FieldInfo[] WeaponFields = new[] { "weapons", "altweapons" }
        .Select(name => typeof(PlayerAnimations).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic))
        .Where(field => field != null)
        .ToArray();

    [System.Serializable] private sealed class Palette { public Entry[] items; }
    /// <summary>
    /// Color must hold at least four floats (RGBA); Awake indexes 0 to 3, and a shorter array
    /// throws and disables the plugin.
    /// </summary>
    [System.Serializable] private sealed class Entry
    {
        public string name;
        public string image;
        public float[] color;
        public float rough;
        public bool cutout;
    }
    /// <summary>
    /// Source is the stock bone and Target the prefab bone. StockRest is the source's bind-pose
    /// rotation in stock mesh space, TargetRest the target's world rotation relative to the stock
    /// transform at fit time, and TargetLocalRest its local rotation then.
    /// </summary>
    private sealed class Joint
    {
        public Transform Source;
        public Transform Target;
        public Quaternion StockRest;
        public Quaternion TargetRest;
        public Quaternion TargetLocalRest;
    }
    /// <summary>
    /// Basis is built from the stock bind pose (thigh left-to-right, hips-to-head) and gives body
    /// axes in stock space. ArmHost, FullMesh, CutMesh, Heavy and Hook hold the arm-swap state
    /// BuildArms sets up; Mannequin marks bodies not under a Player root.
    /// </summary>
    private sealed class Body
    {
        public SkinnedMeshRenderer Stock;
        public SkinnedMeshRenderer[] Renderers;
        public Transform Model, Hips, StockHips;
        public Vector3 HipRest, StockHipRest;
        public Joint[] Joints;
        public Animator Animator;
        public Quaternion Basis;
        public SkinnedMeshRenderer ArmHost, Heavy, Hook;
        public Mesh FullMesh, CutMesh;
        public WeaponVisual[] Weapons;
        public bool PreviousForceOff, PreviousOffscreen, Mannequin, RestingProp;
    }
    /// <summary>
    /// BeforeRender keeps the local position from before ShiftWeapons; Moved stops RestoreWeapons
    /// from writing back a stale value.
    /// </summary>
    private sealed class WeaponVisual
    {
        public Transform Root;
        public Vector3 BeforeRender;
        public bool Moved;
    }

    private void Awake()
    {
        // Returning here leaves prefab null and no callbacks hooked, so the plugin stays inert
        // until restart.
        if (!Config.Bind("Appearance", "FullBodyEnabled", true,
                "Replace V1's third-person body in mirrors and Clash Mode. Takes effect on restart.").Value)
            return;

        try
        {
            // The bundle file is looked up in the same folder as the plugin assembly.
            string root = Path.GetDirectoryName(Info.Location);
            bundle = AssetBundle.LoadFromFile(Path.Combine(root, "cydetrobody"));
            if (!bundle) throw new IOException("Could not load cydetrobody");
            prefab = bundle.LoadAsset<GameObject>("Assets/CYDETRO.fbx");
            if (!prefab) throw new IOException("CYDETRO prefab missing");

            Palette palette = JsonConvert.DeserializeObject<Palette>(
                bundle.LoadAsset<TextAsset>("Assets/Materials.json").text);
            reflectionShader = bundle.LoadAsset<Shader>("assets/reflectionbody.shader");
            // Every failure here throws into the catch below, which disables the whole plugin
            // rather than leaving it half loaded.
            if (!reflectionShader || !reflectionShader.isSupported)
                throw new System.InvalidOperationException("Reflection shader unavailable");
            foreach (Entry item in palette.items)
            {
                Material material = new Material(reflectionShader);
                material.color = new Color(item.color[0], item.color[1], item.color[2], item.color[3]);
                if (!string.IsNullOrEmpty(item.image))
                {
                    material.mainTexture = bundle.LoadAsset<Texture2D>(
                        "assets/textures/" + item.image.ToLowerInvariant());
                    if (!material.mainTexture) throw new IOException("Missing texture " + item.image);
                    // With a texture the tint goes back to white, so the palette color only
                    // applies to untextured entries.
                    material.color = Color.white;
                }
                if (item.cutout)
                {
                    // Alpha-tested material: pixels under alpha 0.4 are discarded, and queue 2450
                    // is Unity's AlphaTest queue.
                    material.SetOverrideTag("RenderType", "TransparentCutout");
                    material.SetFloat("_Cutoff", 0.4f);
                    material.renderQueue = 2450;
                }
                // Add throws on a duplicate key, so two palette names that normalize alike, such
                // as "Skin 1" and "skin-1", abort loading.
                materials.Add(Key(item.name), material);
            }

            // Hooks are registered only after every asset loaded, so a failure leaves no callbacks
            // running.
            SceneManager.sceneLoaded += OnSceneLoaded;
            Camera.onPreCull += OnCameraPreCull;
            Camera.onPostRender += OnCameraPostRender;
            Logger.LogInfo("Full body bundle and materials ready");
        }
        catch (System.Exception exception)
        {
            // Clearing prefab switches LateUpdate off; the bundle stays loaded until OnDestroy
            // unloads it.
            prefab = null;
            Logger.LogError(exception);
        }
    }

    /// <summary>
    /// Lowercases and keeps only letters and digits, e.g. "Body_Outfit 01" becomes "bodyoutfit01".
    /// A null name throws.
    /// </summary>
    internal static string Key(string name)
    {
        return new string(name.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Renderers in the new scene get a fresh attempt, and the zeroed timer makes the next
        // LateUpdate scan immediately.
        attempted.Clear();
        nextSearch = 0f;
    }

    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        Camera.onPreCull -= OnCameraPreCull;
        Camera.onPostRender -= OnCameraPostRender;
        // Destroyed animators fail the Unity null check and are skipped.
        foreach (KeyValuePair<Animator, AnimatorCullingMode> item in animatorModes)
            if (item.Key) item.Key.cullingMode = item.Value;
        foreach (Body body in bodies)
        {
            if (body.Stock)
            {
                body.Stock.forceRenderingOff = body.PreviousForceOff;
                body.Stock.updateWhenOffscreen = body.PreviousOffscreen;
            }
            // The model was created as a child of the stock renderer, so destroying it also
            // removes its prefab renderers.
            if (body.Model) Object.Destroy(body.Model.gameObject);
            // Destroys the cut mesh and arm variants; FullMesh is the prefab's own mesh and is not
            // destroyed here.
            ReleaseArms(body);
            RestoreWeapons(body);
        }
        // Only the materials Awake created are destroyed; the shader and textures belong to the
        // bundle.
        foreach (Material material in materials.Values) Object.Destroy(material);
        if (bundle) bundle.Unload(false);
    }

    private void LateUpdate()
    {
        if (!prefab) return;
        // A pre-cull with no matching post-render leaves weapons shifted; restoring here first
        // stops the next shift from building on an already moved position.
        if (renderDepth != 0) RestoreWeaponMounts();
        if (Time.unscaledTime >= nextSearch)
        {
            nextSearch = Time.unscaledTime + 2f;
            // FindObjectsOfTypeAll also returns inactive objects and assets; the scene.isLoaded
            // test removes those not in a loaded scene.
            foreach (SkinnedMeshRenderer candidate in Resources.FindObjectsOfTypeAll<SkinnedMeshRenderer>())
            {
                // attempted.Add comes last, so only a candidate that passes every other test is
                // recorded as tried.
                if (candidate.name != "v1_mdl" || !candidate.gameObject.scene.isLoaded
                    || !IsSupportedBody(candidate)
                    || bodies.Any(body => body.Stock == candidate)
                    || !attempted.Add(candidate.GetInstanceID()))
                    continue;
                // On failure the ID stays in attempted, so the renderer is not retried until the
                // next scene load.
                try { bodies.Add(Attach(candidate)); }
                catch (System.Exception exception)
                { Logger.LogWarning("Full body fit skipped for " + candidate.name + ": " + exception); }
            }
        }
        // A body is dropped once its stock or model is destroyed; its arm variants are released
        // and weapons restored first.
        bodies.RemoveAll(body =>
        {
            if (body.Stock && body.Model) return false;
            ReleaseArms(body);
            RestoreWeapons(body);
            return true;
        });
        foreach (Animator destroyed in animatorModes.Keys.Where(animator => !animator).ToArray())
            animatorModes.Remove(destroyed);
        // LateUpdate runs after the animators update, so the prefab copies this frame's stock
        // pose.
        SyncBodies();
    }

    private void OnCameraPreCull(Camera camera)
    {
        // Syncs again per camera so each render, mirrors included, sees the current pose.
        SyncBodies();
        // Nested cameras, such as a mirror rendered during another camera, only raise the depth
        // and do not shift again.
        if (renderDepth++ != 0) return;
        foreach (Body body in bodies) ShiftWeapons(body);
    }

    private void OnCameraPostRender(Camera camera)
    {
        // Guarded so a post-render without a matching pre-cull never drives the depth below zero.
        if (renderDepth > 0 && --renderDepth == 0) RestoreWeaponMounts();
    }

    private void RestoreWeaponMounts()
    {
        foreach (Body body in bodies) RestoreWeapons(body);
        // Forcing zero clears any depth left by pre-culls that never got a post-render.
        renderDepth = 0;
    }

    private void SyncBodies()
    {
        // The first active player body whose arms are not level; a player body resting in its
        // level-arm bind pose borrows this body's arm pose.
        Body poseSource = null;
        foreach (Body candidate in bodies)
            if (!candidate.Mannequin && candidate.Stock
                && candidate.Stock.gameObject.activeInHierarchy
                && !ArmsInBindPose(candidate))
            { poseSource = candidate; break; }
        // 0 for the default arm, 1 for the heavy fist, 2 for the hook.
        int arm = EquippedArm();
        foreach (Body body in bodies)
        {
            if (!body.Stock || !body.Model || !body.Stock.gameObject.activeInHierarchy) continue;
            foreach (SkinnedMeshRenderer renderer in body.Renderers)
            {
                // Prefab renderers follow the stock enabled flag; PreviousForceOff is the stock's
                // own flag from before Attach forced it off.
                renderer.enabled = body.Stock.enabled && !body.PreviousForceOff;
                if (renderer.gameObject.layer != body.Stock.gameObject.layer)
                    renderer.gameObject.layer = body.Stock.gameObject.layer;
            }
            if (!body.Stock.enabled) continue;

            Transform model = body.Model;
            Transform stock = body.Stock.transform;
            // Prefab hips = their model-space rest point plus the stock hips' offset from bind
            // position, taken in stock local space and made world; a 0.1 drop in the stock hips
            // drops the prefab hips by the same world vector.
            body.Hips.position = model.TransformPoint(body.HipRest)
                + stock.TransformVector(stock.InverseTransformPoint(body.StockHips.position) - body.StockHipRest);
            bool resting = !body.Mannequin && ArmsInBindPose(body);
            // Joints of every body come from the same pairs list, so an index means the same joint
            // in the borrowed body.
            Body armPoseSource = resting && poseSource != null ? poseSource : body;
            for (int index = 0; index < body.Joints.Length; index++)
            {
                Joint joint = body.Joints[index];
                Transform source = armPoseSource.Joints[index].Source;
                if (!source) continue;
                // Bone rotation relative to its stock transform, with the bind rotation removed,
                // is the change from rest; it is applied on top of the target's rest rotation
                // relative to this body's stock transform.
                Quaternion animationDelta = Quaternion.Inverse(armPoseSource.Stock.transform.rotation)
                    * source.rotation;
                joint.Target.rotation = stock.rotation * animationDelta
                    * Quaternion.Inverse(armPoseSource.Joints[index].StockRest)
                    * joint.TargetRest;
            }
            if (!body.Mannequin)
            {
                // The left arm reaches forward only while the hook is out; the right arm always
                // reaches.
                PoseArm(body, armPoseSource, LeftUpperArm, arm == 2);
                PoseArm(body, armPoseSource, RightUpperArm, true);
                UpdateArm(body, arm);
            }
            else if (body.RestingProp)
            {
                // Resting props replace the copied rotations with a fixed pose built from the
                // body's current layout.
                PoseRestingBody(body);
            }
        }
    }

    private static void PoseRestingBody(Body body)
    {
        Joint[] joints = body.Joints;
        // Joint 2 is the chest: this is the horizontal hips-to-chest direction. A chest straight
        // above the hips gives zero and no pose change.
        Vector3 spine = Vector3.ProjectOnPlane(joints[2].Target.position - body.Hips.position, Vector3.up).normalized;
        if (spine == Vector3.zero) return;
        // Lateral axis from up × spine, flipped when needed so it points from the left upper arm
        // toward the right.
        Vector3 lateralAxis = Vector3.Cross(Vector3.up, spine);
        if (Vector3.Dot(lateralAxis, joints[RightUpperArm].Target.position - joints[LeftUpperArm].Target.position) < 0f)
            lateralAxis = -lateralAxis;

        // Joint 4 is the neck, aimed at the head along the body line tipped slightly down; the
        // head then goes back to its local rest.
        Aim(4, 5, spine - 0.08f * Vector3.up, joints);
        joints[5].Target.localRotation = joints[5].TargetLocalRest;
        foreach (int upper in new[] { LeftUpperArm, RightUpperArm })
        {
            float side = upper == LeftUpperArm ? -1f : 1f;
            // Upper arms point back along the body, out and down; for the left side this is -spine
            // - 0.47 lateral - 0.22 up. Forearms bend closer in, and hands go back to local rest.
            Aim(upper, upper + 1, -spine + side * 0.47f * lateralAxis - 0.22f * Vector3.up, joints);
            Aim(upper + 1, upper + 2, -spine + side * 0.13f * lateralAxis - 0.09f * Vector3.up, joints);
            joints[upper + 2].Target.localRotation = joints[upper + 2].TargetLocalRest;
        }
    }

    /// <summary>
    /// Applies the smallest world rotation that turns the joint-to-child vector onto direction,
    /// leaving twist alone; direction need not be normalized.
    /// </summary>
    private static void Aim(int joint, int child, Vector3 direction, Joint[] joints)
    {
        Transform target = joints[joint].Target;
        Vector3 current = joints[child].Target.position - target.position;
        target.rotation = Quaternion.FromToRotation(current, direction) * target.rotation;
    }

    private WeaponVisual[] BuildWeapons(SkinnedMeshRenderer stock)
    {
        // Searches inactive parents too; with no PlayerAnimations it returns an empty array, never
        // null, which ShiftWeapons and RestoreWeapons rely on.
        PlayerAnimations animation = stock.GetComponentInParent<PlayerAnimations>(true);
        if (!animation) return System.Array.Empty<WeaponVisual>();
        // Both arrays are merged, duplicates removed, and only objects under the animation root
        // are kept.
        var weapons = WeaponFields
            .SelectMany(field => field.GetValue(animation) as GameObject[] ?? System.Array.Empty<GameObject>())
            .Where(weapon => weapon && weapon.transform.IsChildOf(animation.transform))
            .Distinct()
            .Select(weapon => new WeaponVisual { Root = weapon.transform })
            .ToArray();
        Logger.LogInfo("CYDETRO weapon grip bound " + weapons.Length + " complete display weapons");
        return weapons;
    }

    private static void ShiftWeapons(Body body)
    {
        // Only visible player bodies shift weapons; mannequins keep them in place.
        if (!body.Stock || !body.Stock.enabled || body.Mannequin || body.Weapons.Length == 0) return;
        Joint[] joints = body.Joints;
        // RightUpperArm + 2, + 7 and + 10 are the right hand, the right first index joint and the
        // right first thumb joint.
        Vector3 hand = WeaponHandAnchor(joints[RightUpperArm + 2].Target.position,
            joints[RightUpperArm + 7].Target.position, joints[RightUpperArm + 10].Target.position);
        // The same anchor on the stock skeleton; weapons move by the gap between prefab hand and
        // stock hand.
        Vector3 original = WeaponHandAnchor(joints[RightUpperArm + 2].Source.position,
            joints[RightUpperArm + 7].Source.position, joints[RightUpperArm + 10].Source.position);
        foreach (WeaponVisual visual in body.Weapons)
        {
            if (!visual.Root || !visual.Root.gameObject.activeInHierarchy) continue;
            Transform root = visual.Root;
            visual.BeforeRender = root.localPosition;
            visual.Moved = true;
            // The world offset is turned into parent space, parent scale included, so the weapon
            // lands exactly on the prefab hand.
            root.localPosition += root.parent.InverseTransformVector(hand - original);
        }
    }

    private static void RestoreWeapons(Body body)
    {
        foreach (WeaponVisual visual in body.Weapons)
        {
            // Moved is cleared even if the root was destroyed, so a later restore does nothing.
            if (!visual.Moved) continue;
            if (visual.Root) visual.Root.localPosition = visual.BeforeRender;
            visual.Moved = false;
        }
    }

    internal static Vector3 WeaponHandAnchor(Vector3 root, Vector3 index, Vector3 thumb)
    {
        // A point 75% from the hand bone toward the midpoint of index and thumb bases: root
        // (0,0,0), index (0.1,0,0), thumb (0,0.1,0) gives (0.0375,0.0375,0).
        return Vector3.Lerp(root, (index + thumb) * 0.5f, 0.75f);
    }

    private static bool ArmsInBindPose(Body body)
    {
        bool ArmLevel(int upper)
        {
            Transform shoulder = body.Joints[upper].Source;
            Transform elbow = body.Joints[upper + 1].Source;
            // The shoulder-to-elbow direction in stock local space, compared with the body's up
            // axis from Basis.
            Vector3 down = body.Stock.transform.InverseTransformVector(elbow.position - shoulder.position);
            Vector3 localUp = body.Basis * Vector3.up;
            // Level when |cos| < 0.25, i.e. the upper arm is within about 14.5° of horizontal;
            // both arms must pass.
            return Mathf.Abs(Vector3.Dot(down.normalized, localUp)) < 0.25f;
        }
        return ArmLevel(LeftUpperArm) && ArmLevel(RightUpperArm);
    }

    /// <summary>
    /// Two-bone IK for one arm. Targets are the source body's stock joint positions moved into this
    /// body's stock frame, then the prefab's upper arm, forearm and hand are rotated to reach them.
    /// </summary>
    private static void PoseArm(Body body, Body source, int index, bool reach)
    {
        Transform destination = body.Stock.transform;
        Quaternion basis = destination.rotation * body.Basis;
        Transform shoulder = body.Joints[index].Target;
        Transform elbow = body.Joints[index + 1].Target;
        Transform wrist = body.Joints[index + 2].Target;
        Transform sourceShoulder = source.Joints[index].Source;
        Transform sourceElbow = source.Joints[index + 1].Source;
        Transform sourceWrist = source.Joints[index + 2].Source;
        Transform sourceBody = source.Stock.transform;

        Vector3 shoulderPosition = shoulder.position;
        Vector3 wristTarget = World(sourceWrist, sourceBody, destination);
        Vector3 forearmTarget = World(sourceElbow, sourceBody, destination);
        Vector3 down = World(sourceWrist, sourceBody, destination)
            - World(sourceShoulder, sourceBody, destination);

        float side = index == LeftUpperArm ? -1f : 1f;
        float shoulderToElbow = Vector3.Distance(shoulderPosition, elbow.position);
        float elbowToWrist = Vector3.Distance(elbow.position, wrist.position);
        // Bones of near-zero length make the IK undefined, so the arm is left as copied.
        if (shoulderToElbow < 0.00001f || elbowToWrist < 0.00001f) return;
        // Muzzle-forward when the source shoulder-to-wrist line lies within about 32° of the
        // body's side axis, as in the level bind pose; a fixed pose replaces the copied one.
        bool muzzleForward = Mathf.Abs(Vector3.Dot(down.normalized, basis * Vector3.right)) > 0.85f;
        if (muzzleForward)
        {
            float reachLength = shoulderToElbow + elbowToWrist;
            // Components are side, up and forward in body space: reach is mostly forward and a
            // little down, otherwise mostly down and slightly forward, scaled by full arm length.
            wristTarget = shoulderPosition + reachLength * (basis * (reach
                ? new Vector3(side * 0.16f, -0.22f, 0.73f)
                : new Vector3(side * 0.18f, -0.73f, 0.22f)));
            forearmTarget = shoulderPosition + basis * new Vector3(side * 0.4f, -1f, -0.1f);
        }

        Vector3 forward = (wristTarget - shoulderPosition).normalized;
        if (forward == Vector3.zero) return;
        // Clamped strictly inside the reachable range so a triangle always exists: for bones 0.3
        // and 0.25 the range is 0.0501 to 0.5499.
        float distance = Mathf.Clamp(Vector3.Distance(wristTarget, shoulderPosition),
            Mathf.Abs(shoulderToElbow - elbowToWrist) + 0.0001f,
            shoulderToElbow + elbowToWrist - 0.0001f);
        // The pole is where the elbow bends: the source elbow direction at right angles to the
        // reach, with body down and then body forward as fallbacks when that is zero.
        Vector3 pole = Vector3.ProjectOnPlane(forearmTarget - shoulderPosition, forward).normalized;
        if (pole == Vector3.zero) pole = Vector3.ProjectOnPlane(basis * Vector3.down, forward).normalized;
        if (pole == Vector3.zero) pole = Vector3.ProjectOnPlane(basis * Vector3.forward, forward).normalized;
        // Law of cosines: project is the elbow's distance along the reach line, height its offset
        // from it. Bones 0.3 and 0.25 with distance 0.4 give project 0.234 and height 0.187.
        float project = (shoulderToElbow * shoulderToElbow - elbowToWrist * elbowToWrist + distance * distance)
            / (2f * distance);
        float height = Mathf.Sqrt(Mathf.Max(0f,
            shoulderToElbow * shoulderToElbow - project * project));
        Vector3 elbowPosition = shoulderPosition + forward * project + pole * height;
        Vector3 wristPosition = shoulderPosition + forward * distance;

        // The shoulder turns first; the elbow's rotation then uses the elbow position that moved
        // with it, so the order matters.
        shoulder.rotation = Quaternion.FromToRotation(elbow.position - shoulderPosition,
            elbowPosition - shoulderPosition) * shoulder.rotation;
        elbow.rotation = Quaternion.FromToRotation(wrist.position - elbow.position,
            wristPosition - elbow.position) * elbow.rotation;
        // The hand is reset to rest, then turned so the palm frame matches the source hand's.
        wrist.localRotation = body.Joints[index + 2].TargetLocalRest;

        if (muzzleForward) return;

        // +7 and +10 from the upper arm are the first index and first thumb joints; a degenerate
        // frame on either side leaves the hand at rest.
        if (!PalmFrame(wrist.position, body.Joints[index + 7].Target.position,
                body.Joints[index + 10].Target.position, out Quaternion finger)) return;
        if (!PalmFrame(wristTarget, World(source.Joints[index + 7].Source, sourceBody, destination),
                World(source.Joints[index + 10].Source, sourceBody, destination), out Quaternion desired)) return;
        // Rotates by the difference between current and desired palm frames, in world space.
        wrist.rotation = desired * Quaternion.Inverse(finger) * wrist.rotation;
    }

    private static bool PalmFrame(Vector3 wrist, Vector3 index, Vector3 thumb, out Quaternion frame)
    {
        Vector3 forward = (index - wrist).normalized;
        // Index and thumb directions nearly collinear (sin² under 0.001, about 1.8°) give no
        // usable up axis, so false is returned.
        Vector3 up = Vector3.Cross(forward, (thumb - wrist).normalized);
        frame = Quaternion.identity;
        if (forward == Vector3.zero || up.sqrMagnitude < 0.001f) return false;
        frame = Quaternion.LookRotation(forward, up);
        return true;
    }

    private static Vector3 World(Transform joint, Transform sourceBody, Transform destination)
    {
        // Re-expresses a joint position from the source body's stock frame in the destination's;
        // with the same transform for both it returns the position unchanged.
        return destination.TransformPoint(sourceBody.InverseTransformPoint(joint.position));
    }
    private static int EquippedArm()
    {
        HookArm hook = MonoSingleton<HookArm>.Instance;
        // The hook wins when it is equipped and not inactive; otherwise the heavy fist gives 1 and
        // anything else 0.
        if (hook && hook.equipped && hook.state != HookState.Inactive) return 2;
        FistControl controller = MonoSingleton<FistControl>.Instance;
        GameObject arm = controller ? controller.currentArmObject : null;
        Punch punch = arm ? arm.GetComponent<Punch>() : null;
        return punch && punch.type == FistType.Heavy ? 1 : 0;
    }
    private static void UpdateArm(Body body, int arm)
    {
        // ArmHost is null when BuildArms failed or never ran, so no mesh swap happens.
        if (!body.ArmHost) return;
        bool heavy = arm == 1 && body.Heavy;
        bool hook = arm == 2 && body.Hook;
        // The cut mesh is used only when the matching variant exists; otherwise the full arm
        // stays.
        Mesh wanted = heavy || hook ? body.CutMesh : body.FullMesh;
        if (body.ArmHost.sharedMesh != wanted) body.ArmHost.sharedMesh = wanted;
        if (body.Heavy)
        {
            body.Heavy.gameObject.layer = body.ArmHost.gameObject.layer;
            // Variants follow the host's layer and show only when the host itself is enabled.
            body.Heavy.enabled = heavy && body.ArmHost.enabled;
        }
        if (body.Hook)
        {
            body.Hook.gameObject.layer = body.ArmHost.gameObject.layer;
            body.Hook.enabled = hook && body.ArmHost.enabled;
        }
    }

    private void BuildArms(Body body)
    {
        try
        {
            // First throws when the prefab has no renderer with this name; the catch below turns
            // that into a warning.
            SkinnedMeshRenderer source = body.Renderers.First(renderer =>
                renderer.name == "CYDETRO Body and Outfit");
            Mesh full = source.sharedMesh;
            BoneWeight[] weights = full.boneWeights;
            Transform[] bones = source.bones;
            // Left-side bones: J_Bip_L_ ones except legs, feet, toes and the shoulder, plus
            // J_Sec_L_ sleeve bones; && binds tighter than ||, so either group qualifies.
            HashSet<int> arm = new HashSet<int>(Enumerable.Range(0, bones.Length).Where(i =>
                bones[i] && (
                    bones[i].name.StartsWith("J_Bip_L_") && !bones[i].name.Contains("Leg")
                    && !bones[i].name.EndsWith("Foot") && !bones[i].name.EndsWith("ToeBase")
                    && !bones[i].name.EndsWith("Shoulder")
                    || bones[i].name.StartsWith("J_Sec_L_") && bones[i].name.Contains("Sleeve"))));
            // A vertex counts as arm when its arm bone weights add up to more than 0.5.
            bool ArmVertex(int vertex)
            {
                BoneWeight weight = weights[vertex];
                return (arm.Contains(weight.boneIndex0) ? weight.weight0 : 0f)
                    + (arm.Contains(weight.boneIndex1) ? weight.weight1 : 0f)
                    + (arm.Contains(weight.boneIndex2) ? weight.weight2 : 0f)
                    + (arm.Contains(weight.boneIndex3) ? weight.weight3 : 0f) > 0.5f;
            }
            body.CutMesh = Object.Instantiate(full);
            body.FullMesh = full;
            body.ArmHost = source;
            int cutTriangles = 0;
            for (int submesh = 0; submesh < full.subMeshCount; submesh++)
            {
                int[] triangles = full.GetTriangles(submesh);
                List<int> kept = new List<int>(triangles.Length);
                for (int index = 0; index < triangles.Length; index += 3)
                {
                    // A triangle is dropped only when all three vertices are arm vertices, so
                    // seams at the shoulder stay.
                    if (ArmVertex(triangles[index]) && ArmVertex(triangles[index + 1])
                        && ArmVertex(triangles[index + 2])) { cutTriangles++; continue; }
                    kept.Add(triangles[index]);
                    kept.Add(triangles[index + 1]);
                    kept.Add(triangles[index + 2]);
                }
                // false keeps the mesh's existing bounds instead of recomputing them from the kept
                // triangles.
                body.CutMesh.SetTriangles(kept, submesh, false);
            }
            // Finding no arm triangles means the bone-name match failed; throwing puts the body
            // back to no arm swap.
            if (cutTriangles == 0) throw new System.InvalidOperationException("No left arm triangles identified");
            body.Heavy = SolrabexArms.BuildWorldArm(source, true, reflectionShader);
            body.Hook = SolrabexArms.BuildWorldArm(source, false, reflectionShader);
            body.Heavy.enabled = body.Hook.enabled = false;
            Logger.LogInfo("Mirror arm variants fitted (" + cutTriangles
                + " default arm triangles masked)");
        }
        catch (System.Exception exception)
        {
            if (body.Heavy) body.Heavy.enabled = false;
            if (body.Hook) body.Hook.enabled = false;
            ReleaseArms(body);
            // With ArmHost null, UpdateArm returns early and the full mesh stays.
            body.ArmHost = null;
            Logger.LogWarning("Mirror arm variants unavailable: " + exception);
        }
    }

    private void ReleaseArms(Body body)
    {
        // Destroys the cut copy plus each variant's mesh, materials and object; the fields keep
        // their references, which then fail Unity null checks.
        if (body.CutMesh) Object.Destroy(body.CutMesh);
        foreach (SkinnedMeshRenderer arm in new[] { body.Heavy, body.Hook })
        {
            if (!arm) continue;
            Object.Destroy(arm.sharedMesh);
            foreach (Material material in arm.sharedMaterials) Object.Destroy(material);
            Object.Destroy(arm.gameObject);
        }
    }

    private static bool IsPlayerRig(Transform rig)
    {
        // Walks every ancestor from the parent up, looking for a Player root or its clone.
        for (Transform root = rig.parent; root; root = root.parent)
            if (root.name == "Player" || root.name == "Player(Clone)") return true;
        return false;
    }

    private static bool IsSupportedBody(SkinnedMeshRenderer stock)
    {
        Transform rig = stock.transform;
        // Only renderers directly under a v1_combined object are accepted.
        if (!rig.parent || rig.parent.name != "v1_combined") return false;
        if (IsPlayerRig(rig) || stock.gameObject.scene.name == "45addc6c3730dae418321e00af1116c5") return true;

        // Above v1_combined, an ancestor named V1Mannequin, or containing "v1" and either "corpse"
        // or "dead" in any case, also qualifies.
        for (Transform root = rig.parent.parent; root; root = root.parent)
            if (root.name == "V1Mannequin" || root.name == "V1Mannequin(Clone)"
                || root.name.IndexOf("v1", System.StringComparison.OrdinalIgnoreCase) >= 0
                && (root.name.IndexOf("corpse", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || root.name.IndexOf("dead", System.StringComparison.OrdinalIgnoreCase) >= 0))
                return true;
        return false;
    }

    private Body Attach(SkinnedMeshRenderer stock)
    {
        Transform[] bones = stock.bones;
        Matrix4x4[] rest = stock.sharedMesh.bindposes;
        // ToDictionary throws on duplicate bone names, and the local functions throw on missing
        // names; Attach's caller logs and skips those.
        Dictionary<string, int> index = Enumerable.Range(0, bones.Length)
            .Where(i => bones[i])
            .ToDictionary(i => bones[i].name, i => i);
        // The inverse bind pose is the bone's rest transform in stock mesh space; Point takes its
        // origin.
        Matrix4x4 Rest(string name) { return rest[index[name]].inverse; }
        Vector3 Point(string name) { return Rest(name).MultiplyPoint3x4(Vector3.zero); }

        // Instantiated under the stock transform with local values kept, so the model follows the
        // stock renderer's movement.
        Transform model = Object.Instantiate(prefab, stock.transform, false).transform;
        try
        {
            model.name = "CYDETRO Full Body";
            Dictionary<string, Transform> output = model.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name.StartsWith("J_Bip_"))
                .ToDictionary(t => t.name, t => t);
            Transform Node(string name) { return output["J_Bip_" + name]; }
            Vector3 Local(string name) { return model.InverseTransformPoint(Node(name).position); }

            // Both bases use left-to-right thigh as right and hips-to-head as up; the correction
            // turns the prefab's frame onto the stock's.
            Quaternion stockBasis = LookRotation(Point("thigh.R") - Point("thigh.L"),
                Point("spine.006") - Point("spine"));
            Quaternion modelBasis = LookRotation(Local("R_UpperLeg") - Local("L_UpperLeg"),
                Local("C_Head") - Local("C_Hips"));
            Quaternion correction = stockBasis * Quaternion.Inverse(modelBasis);
            Vector3 stockFloor = (Point("foot.L") + Point("foot.R")) * 0.5f;
            Vector3 modelFloor = (Local("L_Foot") + Local("R_Foot")) * 0.5f;
            // Ratio of head-to-foot height, e.g. stock 1.8 over prefab 1.5 gives scale 1.2; zero,
            // NaN or infinity aborts the fit.
            float scale = Vector3.Distance(Point("spine.006"), stockFloor)
                / Vector3.Distance(Local("C_Head"), modelFloor);
            if (scale <= 0f || float.IsNaN(scale) || float.IsInfinity(scale))
                throw new System.InvalidOperationException("Invalid body scale");
            model.localRotation = correction;
            model.localScale = Vector3.one * scale;
            // Places the model so its rotated, scaled foot midpoint lands on the stock foot
            // midpoint.
            model.localPosition = stockFloor - correction * (modelFloor * scale);

            // The order of this list sets every Joints index, which LeftUpperArm, RightUpperArm
            // and the hard-coded offsets rely on.
            List<(string Source, string Target)> pairs = new List<(string, string)>
            {
                ("spine", "C_Hips"), ("spine.001", "C_Spine"), ("spine.002", "C_Chest"),
                ("spine.003", "C_UpperChest"), ("spine.005", "C_Neck"), ("spine.006", "C_Head")
            };
            foreach (string side in new[] { "L", "R" })
            {
                foreach (var mapping in new[]
                {
                    ("shoulder", "Shoulder"), ("upper_arm", "UpperArm"), ("forearm", "LowerArm"),
                    ("hand", "Hand"), ("thigh", "UpperLeg"), ("shin", "LowerLeg"), ("foot", "Foot"),
                    ("toe", "ToeBase")
                }) pairs.Add((mapping.Item1 + "." + side, side + "_" + mapping.Item2));
                for (int finger = 1; finger <= 3; finger++)
                    pairs.Add(("f_index.0" + finger + "." + side, side + "_Index" + finger));
                for (int thumb = 1; thumb <= 2; thumb++)
                    pairs.Add(("thumb.0" + thumb + "." + side, side + "_Thumb" + thumb));
            }

            SkinnedMeshRenderer[] renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (SkinnedMeshRenderer renderer in renderers)
            {
                // Each prefab material is swapped for the palette material of the same normalized
                // name; a name not in the palette throws and aborts the fit.
                renderer.sharedMaterials = renderer.sharedMaterials
                    .Select(m => materials[Key(m.name)]).ToArray();
                renderer.gameObject.layer = stock.gameObject.layer;
                renderer.updateWhenOffscreen = true;
                // Read before the stock is forced off below, so prefab renderers start with the
                // stock's visible state.
                renderer.enabled = stock.enabled && !stock.forceRenderingOff;
            }

            Body result = new Body
            {
                Stock = stock,
                Model = model,
                Hips = Node("C_Hips"),
                StockHips = bones[index["spine"]],
                Basis = stockBasis,
                HipRest = Local("C_Hips"),
                StockHipRest = Point("spine"),
                PreviousForceOff = stock.forceRenderingOff,
                PreviousOffscreen = stock.updateWhenOffscreen,
                Renderers = renderers,
                Animator = stock.GetComponentInParent<Animator>(true),
                Weapons = BuildWeapons(stock),
                Mannequin = !IsPlayerRig(stock.transform),
                RestingProp = stock.transform.parent.parent.name.StartsWith("V1Mannequin", System.StringComparison.Ordinal),
                Joints = pairs.Select(pair => new Joint
                {
                    Source = bones[index[pair.Source]],
                    Target = Node(pair.Target),
                    StockRest = Rest(pair.Source).rotation,
                    TargetRest = Quaternion.Inverse(stock.transform.rotation) * Node(pair.Target).rotation,
                    TargetLocalRest = Node(pair.Target).localRotation
                }).ToArray()
            };

            // When bodies share an animator, only the first records the original mode, so
            // OnDestroy restores the true original.
            if (result.Animator && !animatorModes.ContainsKey(result.Animator))
            {
                animatorModes.Add(result.Animator, result.Animator.cullingMode);
                result.Animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
            stock.updateWhenOffscreen = true;
            // The stock is hidden but kept updating offscreen so its bones stay posed as a source.
            stock.forceRenderingOff = true;
            // Only player bodies get arm variants.
            if (!result.Mannequin) BuildArms(result);
            Logger.LogInfo("Full body fitted to " + stock.transform.parent.parent.name
                + " (" + result.Joints.Length + " joints, animator "
                + (result.Animator ? result.Animator.name : "external pose source") + ")");
            return result;
        }
        catch
        {
            // Any failure destroys the half-fitted model and rethrows to LateUpdate, which logs
            // and skips the renderer.
            Object.Destroy(model.gameObject);
            throw;
        }
    }

    internal static Quaternion LookRotation(Vector3 right, Vector3 up)
    {
        // In Unity's left-handed space, right (1,0,0) and up (0,1,0) give forward (0,0,1) and the
        // identity; LookRotation keeps forward and bends up to be perpendicular.
        Vector3 forward = Vector3.Cross(right, up).normalized;
        return Quaternion.LookRotation(forward, up.normalized);
    }
}
