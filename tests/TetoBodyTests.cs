/*
 * Tests the full-body model that replaces each V1 rig. The Model helper finds the fitted renderer
 * under v1_mdl, along with its arm variant children, and the Middle helper finds the midpoint of
 * two joints. The tests check placement on the feet and head, bones that follow the stock, and arm
 * variants picked from FistControl and HookArm state. They also check weapons moved only while a
 * camera renders, cleanup when a body goes or the plugins unload, and skips caused by a broken
 * palette or a missing arm file.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

public class TetoBodyTests
{
    private const string Spine = "v1_combined/spine/spine.001/spine.002/spine.003";

    /// <summary>
    /// The part string is appended to the renderer's path, so "/SOLRABEX Knuckleblaster" reaches
    /// the arm variant fitted under the body.
    /// </summary>
    private static SkinnedMeshRenderer Model(Transform root, string part = "") =>
        World.Find<SkinnedMeshRenderer>(root, "v1_combined/v1_mdl/CYDETRO Full Body/CYDETRO Body and Outfit" + part);
    /// <summary>
    /// Midpoint between the first descendants named left and right, used to compare the stock and
    /// the model at points other than their roots.
    /// </summary>
    private static Vector3 Middle(Transform root, string left, string right) =>
        (root.GetComponentsInChildren<Transform>().First(t => t.name == left).position + root.GetComponentsInChildren<Transform>().First(t => t.name == right).position) * 0.5f;

    [Fact]
    public void AttachesToEveryV1BodyOnItsFeet()
    {
        using var world = new World();
        // The log must show a fit with 32 joints for each of four roots: the player, the
        // mannequin, the corpse and the extra opponent.
        SceneManager.LoadScene("45addc6c3730dae418321e00af1116c5");
        var player = Level.Spawn().transform;
        Level.V1(new GameObject("Arena Opponent").transform, new Vector3(0, 0, -3));
        world.Frames();
        foreach (var root in new[] { "Player", "V1Mannequin", "V1 Corpse", "Arena Opponent" })
            Assert.Contains("Full body fitted to " + root + " (32 joints", world.Log);
        var model = Model(player);
        var stock = World.Find<SkinnedMeshRenderer>(player, "v1_combined/v1_mdl");
        Assert.True(stock.forceRenderingOff);
        Assert.True(model.isVisible);
        Assert.Equal(AnimatorCullingMode.AlwaysAnimate, player.Find("v1_combined").GetComponent<Animator>().cullingMode);
        // The midpoint of the model's feet must match the midpoint of the stock feet, and the
        // model's head joint must sit on the stock spine.006. Together these check both placement
        // and scale.
        World.Near(Middle(player, "foot.L", "foot.R"), Middle(model.transform.parent, "J_Bip_L_Foot", "J_Bip_R_Foot"));
        World.Near(player.Find(Spine + "/spine.005/spine.006").position, model.transform.parent.GetComponentsInChildren<Transform>().First(t => t.name == "J_Bip_C_Head").position);
        Assert.All(model.sharedMaterials, m => Assert.Equal("CYDETRO/ReflectionBody", m.shader.name));
        Assert.Equal("skin", model.sharedMaterials[0].mainTexture.name);
        // The second material's render queue and RenderType tag are pinned to exact values.
        Assert.Equal((2450, "TransparentCutout"), (model.sharedMaterials[1].renderQueue, model.sharedMaterials[1].GetTag("RenderType", false)));
    }

    [Fact]
    public void ModelFollowsTheStockBonesAndTheMannequinRests()
    {
        using var world = new World();
        var player = Level.Spawn().transform;
        world.Frames();
        var thigh = Model(player).bones.Single(b => b.name == "J_Bip_L_UpperLeg");
        var before = thigh.rotation;
        // Rotating the stock thigh.L by 30 degrees turns the model's J_Bip_L_UpperLeg by the same
        // angle, so the model is driven by the stock bones.
        player.Find("v1_combined/spine/thigh.L").localRotation = Quaternion.AngleAxis(30, Vector3.right);
        world.Frames();
        Assert.InRange(Quaternion.Angle(before, thigh.rotation), 29.9f, 30.1f);
        // Hang is the dot product of the upper-to-lower arm direction with up. A value of -1 means
        // the arm points straight down and 0 means it is level.
        float Hang(string root)
        {
            var bones = Model(GameObject.Find(root).transform).bones;
            return Vector3.Dot((bones.Single(b => b.name == "J_Bip_L_LowerArm").position - bones.Single(b => b.name == "J_Bip_L_UpperArm").position).normalized, Vector3.up);
        }
        // The mannequin's arm must point clearly down. The corpse's arm must stay level, within
        // 0.01.
        Assert.True(Hang("V1Mannequin") < -0.1f, "the mannequin's arm hangs");
        Assert.InRange(Hang("V1 Corpse"), -0.01f, 0.01f);
    }

    [Fact]
    public void EquippedArmPicksTheMirrorArm()
    {
        using var world = new World();
        var player = Level.Spawn().transform;
        world.Frames();
        var host = Model(player);
        var full = host.sharedMesh;
        var heavy = Model(player, "/SOLRABEX Knuckleblaster");
        var hook = Model(player, "/SOLRABEX Whiplash");
        // While no arm is equipped, both variants are disabled and the full mesh is drawn.
        Assert.Contains("Mirror arm variants fitted (2 default arm triangles masked)", world.Log);
        Assert.False(heavy.enabled || hook.enabled);
        FistControl.Instance.currentArmObject = GameObject.Find("Arm Red");
        world.Frames();
        // Equipping Arm Red swaps in a new mesh with 6 fewer triangle indices: the 2 masked
        // triangles times 3 indices each. The Knuckleblaster variant is then shown.
        Assert.NotSame(full, host.sharedMesh);
        Assert.Equal(full.triangles.Length - 6, host.sharedMesh.triangles.Length);
        Assert.True(heavy.enabled && !hook.enabled);
        // A thrown hook shows the Whiplash variant instead and hides the Knuckleblaster variant.
        HookArm.Instance.state = HookState.Thrown;
        world.Frames();
        Assert.True(hook.enabled && !heavy.enabled);
        FistControl.Instance.currentArmObject = GameObject.Find("Arm Blue");
        HookArm.Instance.state = HookState.Inactive;
        world.Frames();
        // With Arm Blue equipped and the hook inactive, the host gets the original mesh back, and
        // Assert.Same checks that it is the same instance.
        Assert.Same(full, host.sharedMesh);
    }

    [Fact]
    public void WeaponsMoveToTheModelsHandOnlyWhileRendering()
    {
        using var world = new World();
        var player = Level.Spawn().transform;
        world.Frames();
        var revolver = player.Find(Spine + "/shoulder.R/upper_arm.R/forearm.R/hand.R/Revolver");
        var before = revolver.localPosition;
        Vector3 during = before;
        // The probe records the revolver's local position during Camera.onPreCull. The test
        // expects it to have moved to the model's hand there and to be back at its old place after
        // the frames.
        Camera.CameraCallback probe = camera => during = revolver.localPosition;
        Camera.onPreCull += probe;
        world.Frames();
        Camera.onPreCull -= probe;
        Assert.True(Vector3.Distance(before, during) > 1e-3f, $"moved from {before} to {during}");
        World.Near(before, revolver.localPosition, 1e-6f);
    }

    [Fact]
    public void GoneBodyIsDroppedAndUnloadRestoresTheStock()
    {
        using var world = new World();
        var player = Level.Spawn().transform;
        var animator = player.Find("v1_combined").GetComponent<Animator>();
        // CullCompletely is set before the fit so that the test can check that the same mode comes
        // back at unload.
        animator.cullingMode = AnimatorCullingMode.CullCompletely;
        world.Frames();
        FistControl.Instance.currentArmObject = GameObject.Find("Arm Red");
        world.Frames();
        var heavy = Model(player, "/SOLRABEX Knuckleblaster");
        var cut = Model(player).sharedMesh;
        // Destroying the player's stock renderer drops that body. Two frames later the arm variant
        // and the cut mesh made for it are both destroyed.
        Object.Destroy(World.Find<SkinnedMeshRenderer>(player, "v1_combined/v1_mdl"));
        world.Frames(2);
        Assert.False(heavy);
        Assert.False(cut);
        var mannequin = GameObject.Find("V1Mannequin").transform;
        var model = Model(mannequin);
        var materials = model.sharedMaterials;
        // Unloading puts the mannequin's stock rendering back and destroys the model and its
        // materials, so those materials were made for the fit.
        Object.Destroy(world.Manager);
        world.Frames();
        Assert.False(World.Find<SkinnedMeshRenderer>(mannequin, "v1_combined/v1_mdl").forceRenderingOff);
        Assert.Equal(AnimatorCullingMode.CullCompletely, animator.cullingMode);
        Assert.False(model);
        Assert.All(materials, m => Assert.False(m));
    }

    [Fact]
    public void PaletteMissingAMaterialSkipsTheBodyUntilASceneLoads()
    {
        using var world = new World(folder =>
        {
            var path = Path.Combine(folder, "cydetrobody");
            var bundle = JObject.Parse(File.ReadAllText(path));
            var palette = JObject.Parse((string)bundle["assets"][1]["text"]);
            // Renaming item 1 of the palette JSON inside the bundle leaves the palette without a
            // material the body needs.
            palette["items"][1]["name"] = "Outfit Silk";
            bundle["assets"][1]["text"] = palette.ToString();
            File.WriteAllText(path, bundle.ToString());
        });
        var player = Level.Player();
        // DontDestroyOnLoad keeps the player through the scene load. One skip after 150 frames,
        // and a second skip after the load, show that skips are remembered until a scene loads.
        Object.DontDestroyOnLoad(player);
        world.Frames(150);
        Assert.Equal(1, world.Count("Full body fit skipped for v1_mdl"));
        Assert.Null(player.transform.Find("v1_combined/v1_mdl/CYDETRO Full Body"));
        Assert.False(World.Find<SkinnedMeshRenderer>(player.transform, "v1_combined/v1_mdl").forceRenderingOff);
        SceneManager.LoadScene("Next");
        world.Frames();
        Assert.Equal(2, world.Count("Full body fit skipped for v1_mdl"));
    }

    [Fact]
    public void WithoutSolrabexArmsTheFullMeshStays()
    {
        // Without knuckleblaster.mesh there are no mirror variants. The body still fits, keeps its
        // full mesh when Arm Red is equipped, and has only its own skinned renderer under the
        // model root.
        using var world = new World(folder => File.Delete(Path.Combine(folder, "knuckleblaster.mesh")));
        var player = Level.Player().transform;
        world.Frames();
        var full = Model(player).sharedMesh;
        FistControl.Instance.currentArmObject = GameObject.Find("Arm Red");
        world.Frames();
        Assert.Contains("Mirror arm variants unavailable", world.Log);
        Assert.Contains("Full body fitted to Player", world.Log);
        Assert.Same(full, Model(player).sharedMesh);
        Assert.Single(Model(player).transform.parent.GetComponentsInChildren<SkinnedMeshRenderer>());
    }
}
