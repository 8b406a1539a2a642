/*
 * Checks through World that, after frames run, the plug-ins put a Teto hand mesh under the held
 * revolver arm and under the Feedbacker arm, hide those stock renderers, reuse the held arm's
 * bones and build its materials with logged fallbacks. A second test renames one finger bone so
 * fitting the held arm is skipped once while the Feedbacker still fits. A third checks that a
 * colour row becomes a one-pixel texture.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class TetoFirstPersonTests
{
    /// <summary>
    /// Paths are relative to the player transform; the log lines name the same arms with a
    /// "Player/" prefix.
    /// </summary>
    private const string Held = "Main Camera/Revolver/RightArm", Feedbacker = "Main Camera/Punch/Arm Blue/Feedbacker";

    [Fact]
    public void FitsTheRightHandToTheHeldArmAndTheRestToTheFeedbacker()
    {
        using var world = new World();
        var player = Level.Player().transform;
        world.Frames();
        var held = World.Find<SkinnedMeshRenderer>(player, Held);
        // GetComponentsInChildren also returns the arm's own renderer, so the predicate drops it
        // and exactly one renderer must remain below it.
        var right = Assert.Single(held.GetComponentsInChildren<SkinnedMeshRenderer>(), r => r != held);
        var blue = World.Find<SkinnedMeshRenderer>(player, Feedbacker);
        var left = Assert.Single(blue.GetComponentsInChildren<SkinnedMeshRenderer>(), r => r != blue);
        Assert.Equal("Teto Right hand", right.name);
        Assert.Equal("Teto Left hand", left.name);
        Assert.Contains("TETO FIT Player/Main Camera/Revolver/RightArm", world.Log);
        Assert.Contains("TETO FIT Player/Main Camera/Punch/Arm Blue/Feedbacker", world.Log);
        Assert.True(held.forceRenderingOff && blue.forceRenderingOff);
        Assert.Equal(held.bones, right.bones);
        // Each first bone index must fall inside held.bones, which the shared bone array above
        // makes meaningful.
        Assert.All(right.sharedMesh.boneWeights, w => Assert.InRange(w.boneIndex0, 0, held.bones.Length - 1));
        // The first vertex sits on the source hand joint: it is weighted to, and drawn on, the stock hand.
        var hand = held.bones.Single(b => b.name == "Hand");
        Assert.Same(hand, right.bones[right.sharedMesh.boneWeights[0].boneIndex0]);
        // World.Skinned moves vertex 0 through its bind pose and the hand bone's current matrix,
        // which must land within 1e-3 of the hand.
        World.Near(hand.position, World.Skinned(right, 0));
        Assert.Equal(new[] { "Teto Skin (Teto Lit)", "Teto Nails (Teto Lit)", "Teto Sleeve" }, left.sharedMaterials.Select(m => m.name));
        Assert.Equal("teto-skin.png", left.sharedMaterials[0].mainTexture.name);
        Assert.Equal(1, world.Count("TETO MATERIAL FALLBACK Teto Sleeve"));
        Assert.Contains("TETO LIGHTING Teto Nails uses Standard", world.Log);
    }

    [Fact]
    public void RigWithoutItsPalmBonesIsSkippedOnceAtItsStage()
    {
        using var world = new World();
        var player = Level.Player().transform;
        // The rename happens before any frame runs, so the fit cannot find this bone by name.
        World.Find<SkinnedMeshRenderer>(player, Held).bones.Single(b => b.name == "Finger_Little_Base").name = "Little";
        // 150 frames give the fit many chances, so a count of 1 shows the skip is not logged again
        // each frame.
        world.Frames(150);
        Assert.Equal(1, world.Count("TETO FIT SKIPPED Player/Main Camera/Revolver/RightArm at read target rig"));
        Assert.Contains("TETO FIT Player/Main Camera/Punch/Arm Blue/Feedbacker", world.Log);
        // No child means no hand object was added under the held arm.
        Assert.Equal(0, World.Find<Transform>(player, Held).childCount);
    }

    [Fact]
    public void ColourRowBecomesAOnePixelTexture()
    {
        using var world = new World();
        var player = Level.Player().transform;
        world.Frames();
        var nails = World.Find<SkinnedMeshRenderer>(player, Feedbacker + "/Teto Left hand").sharedMaterials[1];
        var texture = (Texture2D)nails.mainTexture;
        Assert.Equal((1, 1), (texture.width, texture.height));
        // The stored pixel must equal the colour's gamma form, not the raw row values.
        Assert.Equal(new Color(0.85f, 0.35f, 0.45f).gamma, texture.GetPixel(0, 0));
        Assert.Equal(Color.white, nails.color);
        Assert.False(nails.IsKeywordEnabled("_EMISSION"));
    }
}
