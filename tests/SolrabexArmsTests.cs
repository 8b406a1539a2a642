/*
 * Tests the first-person arm replacement from start to finish. Each test builds a World, sometimes
 * patching one data file through the constructor callback, spawns a level and runs frames. It then
 * finds the fitted "SOLRABEX" renderer as a child of the stock renderer and checks the log, the
 * bones, the mesh, the materials and the visibility. A good fit reuses the stock bone array and
 * hides the stock with forceRenderingOff, while a skipped fit leaves the stock drawn. Tests that
 * destroy the manager or the stock renderer check that the fitted renderer and its mesh are
 * destroyed as well.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class SolrabexArmsTests
{
    /// <summary>
    /// Path from the spawned player to the stock renderer. Later tests build the hand and pinkie
    /// paths by replacing its last segment, "arm_lp".
    /// </summary>
    private const string Knuckle = "Main Camera/Punch/Arm Red/arm_lp";

    [Fact]
    public void FitsTheArmOnTheStockBones()
    {
        // `using var` disposes the World when the method returns, so no test shares a world with
        // another.
        using var world = new World();
        var player = Level.Spawn().transform;
        world.Frames();
        var stock = World.Find<SkinnedMeshRenderer>(player, Knuckle);
        var arm = World.Find<SkinnedMeshRenderer>(stock.transform, "SOLRABEX Knuckleblaster");
        // These three FIT lines show one fit for each stock arm: the player's two arms and the arm
        // on the pickup in the boss arena.
        Assert.Contains("SOLRABEX FIT Player/Main Camera/Punch/Arm Red/arm_lp", world.Log);
        Assert.Contains("SOLRABEX FIT Player/Main Camera/Punch/Hook Arm/GreenArmFinal/Arm", world.Log);
        Assert.Contains("SOLRABEX FIT 7 - Boss Arena 1/V2 Target(Clone)/RedArmPickup/GreenArmFinal/Arm", world.Log);
        // Assert.Equal on arrays compares them element by element, so the fitted arm must use the
        // same stock bone transforms in the same order. That is what lets it follow the stock
        // animation.
        Assert.Equal(stock.bones, arm.bones);
        // There are two submeshes, each with triangles, and two distinct materials: one for each
        // colour of the palette.
        Assert.Equal(2, arm.sharedMesh.subMeshCount);
        Assert.All(Enumerable.Range(0, 2), i => Assert.NotEmpty(arm.sharedMesh.GetTriangles(i)));
        Assert.Equal(2, arm.sharedMaterials.Distinct().Count());
        // The stock arm is hidden with forceRenderingOff rather than by disabling it. Disabling
        // the stock is a separate signal, checked at the end of this test.
        Assert.True(stock.forceRenderingOff);
        Assert.True(arm.isVisible);
        // The "Hand" part's first vertex sits at the file's Hand joint; it is drawn on the stock hand, and rides it.
        var hand = player.Find(Knuckle.Replace("arm_lp", "upperarm/lowerarm/hand"));
        World.Near(hand.position, World.Skinned(arm, 3));
        // Turning the lower arm 40 degrees about up moves the hand. The second Near check shows
        // that vertex 3 is skinned to the bone and not fixed in place.
        hand.parent.localRotation = Quaternion.AngleAxis(40, Vector3.up);
        World.Near(hand.position, World.Skinned(arm, 3));
        // After the stock renderer is disabled and frames run, the fitted arm is disabled too, so
        // its enabled state follows the stock's.
        stock.enabled = false;
        world.Frames();
        Assert.False(arm.enabled);
    }

    /// <summary>
    /// Latin-1 maps each byte to one char and back, so the string Replace edits raw bytes. The char
    /// before each name is its length (6 for Index3, 5 for Ring1), so the prefix is swapped along
    /// with the name.
    /// </summary>
    [Fact]
    public void WhiplashRingPartRidesTheRingBone()
    {
        // The Index3 joint becomes Ring1, so the fourth part (vertices 9-11) is a ring base.
        using var world = new World(folder => World.Patch(Path.Combine(folder, "whiplash.mesh"),
            bytes => Encoding.Latin1.GetBytes(Encoding.Latin1.GetString(bytes).Replace("\u0006Index3", "\u0005Ring1"))));
        var player = Level.Spawn().transform;
        world.Frames();
        var stock = World.Find<SkinnedMeshRenderer>(player, "Main Camera/Punch/Hook Arm/GreenArmFinal/Arm");
        var arm = World.Find<SkinnedMeshRenderer>(stock.transform, "SOLRABEX Whiplash");
        // Vertex 9 is the first vertex of the ring part, and the test expects it to sit on the
        // stock bone named ring.001.
        World.Near(stock.bones.Single(b => b.name == "ring.001").position, World.Skinned(arm, 9));
    }

    [Fact]
    public void PickupHookTakesThePlayersHookTexture()
    {
        using var world = new World();
        var player = Level.Spawn().transform;
        world.Frames();
        var texture = World.Find<SkinnedMeshRenderer>(player, "Main Camera/Punch/Hook Arm/GreenArmFinal/Hook").sharedMaterial.mainTexture;
        // The pickup hook sits under RedArmPickup. After frames, its only material uses the
        // Standard shader. Assert.Same checks that it holds the very texture object from the
        // player's hook, not a copy.
        var hook = World.Find<SkinnedMeshRenderer>(GameObject.Find("RedArmPickup").transform, "GreenArmFinal/Hook");
        var material = Assert.Single(hook.sharedMaterials);
        Assert.Equal("Standard", material.shader.name);
        Assert.Same(texture, material.mainTexture);
        // Exactly one PICKUP HOOK log line, so the hook is handled once however many frames run.
        Assert.Equal(1, world.Count("SOLRABEX WHIPLASH PICKUP HOOK"));
    }

    [Fact]
    public void BuildsTheWorldArmOnJBipBones()
    {
        using var world = new World();
        // Loads the bundle directly and calls BuildWorldArm without spawning a level, so only the
        // builder is tested.
        var bundle = AssetBundle.LoadFromFile(Path.Combine(world.Folder, "cydetrobody"));
        var body = Object.Instantiate(bundle.LoadAsset<GameObject>("Assets/CYDETRO.fbx")).GetComponentsInChildren<SkinnedMeshRenderer>().Single();
        var shader = bundle.LoadAsset<Shader>("assets/reflectionbody.shader");
        var arm = SolrabexArms.BuildWorldArm(body, false, shader);
        Assert.Equal(body.bones, arm.bones);
        Assert.All(arm.sharedMaterials, m => Assert.Same(shader, m.shader));
        // Building the world arm leaves the body drawn, unlike the first-person fits, which hide
        // the stock.
        Assert.False(body.forceRenderingOff);
        var hand = body.bones.Single(b => b.name == "J_Bip_L_Hand");
        World.Near(hand.position, World.Skinned(arm, 3));
    }

    [Fact]
    public void UnloadPutsBackTheStock()
    {
        using var world = new World();
        var player = Level.Spawn().transform;
        // The pickup hook materials are read before any frame runs, so they are the stock
        // materials compared after unload.
        var hook = World.Find<SkinnedMeshRenderer>(GameObject.Find("RedArmPickup").transform, "GreenArmFinal/Hook");
        var hookMaterials = hook.sharedMaterials;
        world.Frames();
        var arm = World.Find<SkinnedMeshRenderer>(player, Knuckle + "/SOLRABEX Knuckleblaster");
        // Destroying the manager object unloads the plugins. Object.Destroy takes effect after the
        // current frame, which is why Frames runs before the checks.
        Object.Destroy(world.Manager);
        world.Frames();
        Assert.False(World.Find<SkinnedMeshRenderer>(player, Knuckle).forceRenderingOff);
        Assert.Equal(hookMaterials, hook.sharedMaterials);
        // Unity's bool conversion is false for a destroyed object, so this shows the fitted arm
        // was destroyed.
        Assert.False(arm);
    }

    [Fact]
    public void RigWithoutAnAnchorBoneIsSkippedOnce()
    {
        using var world = new World();
        var player = Level.Spawn().transform;
        // Renaming pinkie.1 removes the stock bone that the fitter needs for its Little1 joint, as
        // the "Missing stock Little1" log line shows.
        player.Find(Knuckle.Replace("arm_lp", "upperarm/lowerarm/hand/pinkie.1")).name = "pinkie";
        world.Frames(150);
        // A count of exactly one after 150 frames shows that the failed rig is remembered and not
        // tried again each frame.
        Assert.Equal(1, world.Count("SOLRABEX FIT SKIPPED Player/Main Camera/Punch/Arm Red/arm_lp"));
        Assert.Contains("Missing stock Little1", world.Log);
        Assert.False(World.Find<SkinnedMeshRenderer>(player, Knuckle).forceRenderingOff);
    }

    [Fact]
    public void PartMaterialOutOfRangeMarksTheRendererFailed()
    {
        // The Barrel1 part's material index becomes 7, past the two-colour palette.
        var labels = Encoding.ASCII.GetBytes("\u0007Barrel1\u0007Barrel1");
        using var world = new World(folder => World.Patch(Path.Combine(folder, "knuckleblaster.mesh"), bytes =>
        {
            // Finds the first place where the doubled Barrel1 label appears and takes the index
            // just past it. BitConverter then overwrites the four bytes there with the Int32 7.
            int at = Enumerable.Range(0, bytes.Length).First(i => bytes.Skip(i).Take(labels.Length).SequenceEqual(labels)) + labels.Length;
            BitConverter.GetBytes(7).CopyTo(bytes, at);
            return bytes;
        }));
        var player = Level.Spawn().transform;
        world.Frames(70);
        // Only the Knuckleblaster fit is skipped and no fitted child is left behind. The Whiplash
        // arm still fits, so a bad part fails only its own renderer.
        Assert.Equal(1, world.Count("SOLRABEX FIT SKIPPED Player/Main Camera/Punch/Arm Red/arm_lp"));
        Assert.Null(player.Find(Knuckle + "/SOLRABEX Knuckleblaster"));
        Assert.Contains("SOLRABEX FIT Player/Main Camera/Punch/Hook Arm/GreenArmFinal/Arm", world.Log);
    }

    [Fact]
    public void DestroyedTargetReleasesItsArm()
    {
        using var world = new World();
        var player = Level.Spawn().transform;
        world.Frames();
        var stock = World.Find<SkinnedMeshRenderer>(player, Knuckle);
        var arm = World.Find<SkinnedMeshRenderer>(stock.transform, "SOLRABEX Knuckleblaster");
        var mesh = arm.sharedMesh;
        // Only the stock renderer component is destroyed. Two frames later the fitted renderer and
        // its generated mesh are both destroyed, so the fit owns that mesh.
        Object.Destroy(stock);
        world.Frames(2);
        Assert.False(arm);
        Assert.False(mesh);
    }
}
