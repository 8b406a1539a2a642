/*
 * Tests the V2 encounter replacement. Each test builds a World, gets a stock v2_mdl renderer from
 * Level and runs frames, then checks the "SOLRABEX <encounter>" renderer fitted under it. Together
 * the tests cover these cases: a mesh cached for each encounter key and reused by clones, a
 * display rig that follows the stock head and carries hair that swings, and the return of animator
 * culling and created objects when the stock goes. They also cover skips that repeat only after a
 * scene load, and failed fits that leave no transforms behind.
 */
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

public class SolrabexV2Tests
{
    /// <summary>
    /// Finds the fitted renderer, named "SOLRABEX " plus the encounter key, anywhere under the
    /// stock renderer's transform.
    /// </summary>
    private static SkinnedMeshRenderer Fitted(SkinnedMeshRenderer stock, string encounter) =>
        World.Find<SkinnedMeshRenderer>(stock.transform, "SOLRABEX " + encounter);

    [Fact]
    public void FitsEachEncounterWithOneMeshPerKey()
    {
        using var world = new World();
        Level.Spawn();
        world.Frames();
        // The stock V2 under this arena is fitted as encounter 4-4. The log shows that 1-4 is
        // prewarmed and that both keys are first fitted with cached=False.
        var rematch = GameObject.Find("7 - Boss Arena 1").transform;
        var stock = World.Find<SkinnedMeshRenderer>(rematch, "V2/v2_mdl");
        var body = Fitted(stock, "4-4");
        Assert.Equal("SOLRABEX 4-4", body.sharedMesh.name);
        Assert.True(stock.forceRenderingOff);
        Assert.True(body.isVisible);
        Assert.Contains("SOLRABEX V2 PREWARM SOLRABEX 1-4", world.Log);
        Assert.Contains("SOLRABEX V2 FIT 1-4 V2 cached=False", world.Log);
        Assert.Contains("SOLRABEX V2 FIT 4-4 V2 cached=False", world.Log);
        // Cloning the V2 object also copies its fitted child. The log shows that the inherited
        // copy is removed and the clone is fitted again from the cache. That leaves one SOLRABEX
        // 4-4 renderer, which shares the first fit's mesh instance.
        var clone = Object.Instantiate(stock.transform.parent.gameObject, rematch, false);
        world.Frames(31);
        Assert.Contains("SOLRABEX V2 removed inherited visual 4-4", world.Log);
        Assert.Contains("SOLRABEX V2 FIT 4-4 V2(Clone) cached=True", world.Log);
        var cloneStock = World.Find<SkinnedMeshRenderer>(clone.transform, "v2_mdl");
        Assert.Single(cloneStock.GetComponentsInChildren<SkinnedMeshRenderer>(), r => r.name == "SOLRABEX 4-4");
        Assert.Same(body.sharedMesh, Fitted(cloneStock, "4-4").sharedMesh);
        Assert.True(cloneStock.forceRenderingOff);
    }

    [Fact]
    public void DisplayRigFollowsTheStockAndTheHairSwingsAtItsLengths()
    {
        using var world = new World();
        // Level.V2 returns the stock renderer of a V2 built under a new "V2 - Arena" root. The
        // checks use it as the 1-4 encounter.
        var stock = Level.V2(new GameObject("V2 - Arena").transform, Vector3.zero);
        world.Frames();
        var head = stock.bones.Single(b => b.name == "spine.006");
        // The display rig has its own copy of the stock head bone. The five hair joints HairL0 to
        // HairL4 hang from it.
        var display = Fitted(stock, "1-4").bones.Single(b => b.name == "spine.006 display");
        var hair = Enumerable.Range(0, 5).Select(i => display.Find("HairL" + i)).ToArray();
        // The four distances between neighbouring hair joints, from root to tip.
        float[] Lengths() => Enumerable.Range(1, 4).Select(i => Vector3.Distance(hair[i].position, hair[i - 1].position)).ToArray();
        var lengths = Lengths();
        var before = (display.localRotation, hair[4].position);
        // Turning the stock head 30 degrees must turn the display bone by 30 degrees, within 0.1
        // degree. The hair tip must move by more than 0.01, while every segment keeps its length
        // within 1e-3.
        head.localRotation = Quaternion.AngleAxis(30, Vector3.up);
        world.Frames(20);
        Assert.InRange(Quaternion.Angle(before.localRotation, display.localRotation), 29.9f, 30.1f);
        Assert.True(Vector3.Distance(before.position, hair[4].position) > 0.01f, "the hair swings");
        Assert.All(Lengths().Zip(lengths), pair => Assert.InRange(pair.First, pair.Second - 1e-3f, pair.Second + 1e-3f));
        Assert.Contains("SOLRABEX V2 POSE SOLRABEX 1-4 neckRatio=1.000", world.Log);
    }

    [Fact]
    public void DestroyedStockGivesBackWhatItClaimed()
    {
        using var world = new World();
        var stock = Level.V2(new GameObject("V2 - Arena").transform, Vector3.zero);
        var animator = stock.GetComponentInParent<Animator>();
        // Culling is set to CullUpdateTransforms before the fit. The fit forces AlwaysAnimate, and
        // destroying the stock gives the earlier mode back, together with the body and its hair
        // bones.
        animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
        world.Frames();
        var body = Fitted(stock, "1-4");
        var hair = body.bones.Single(b => b.name == "HairL0");
        Assert.Equal(AnimatorCullingMode.AlwaysAnimate, animator.cullingMode);
        Object.Destroy(stock);
        world.Frames(2);
        Assert.False(body);
        Assert.False(hair);
        Assert.Equal(AnimatorCullingMode.CullUpdateTransforms, animator.cullingMode);
    }

    [Fact]
    public void MissingRequiredBoneIsSkippedUntilTheSceneUnloads()
    {
        using var world = new World();
        var arena = new GameObject("V2 - Arena");
        // DontDestroyOnLoad keeps the arena through LoadScene, so the same broken stock is seen
        // again in the next scene.
        Object.DontDestroyOnLoad(arena);
        var stock = Level.V2(arena.transform, Vector3.zero);
        stock.bones.Single(b => b.name == "wing_1_1").name = "wing";
        world.Frames(70);
        // After 70 frames there is only one skip line, so the broken stock is not retried each
        // frame.
        Assert.Equal(1, world.Count("SOLRABEX V2 FIT SKIPPED System.InvalidOperationException: Missing wing_1_1"));
        SceneManager.LoadScene("Next");
        world.Frames(31);
        // A second skip line appears after the scene load, so the record of skipped rigs is
        // cleared when a scene loads.
        Assert.Equal(2, world.Count("SOLRABEX V2 FIT SKIPPED"));
        Assert.False(stock.forceRenderingOff);
    }

    [Fact]
    public void BadHairLayoutFailsTheFitAndLeavesNothing()
    {
        // Renaming one strand's tip onto the other leaves chains of six and four joints.
        using var world = new World(folder => World.Patch(Path.Combine(folder, "v2-1-4.mesh"),
            bytes => Encoding.Latin1.GetBytes(Encoding.Latin1.GetString(bytes).Replace("HairR4", "HairL5"))));
        var stock = Level.V2(new GameObject("V2 - Arena").transform, Vector3.zero);
        var animator = stock.GetComponentInParent<Animator>();
        animator.cullingMode = AnimatorCullingMode.CullCompletely;
        // Transforms are counted before the fit runs. The same count afterwards shows that the
        // failed fit destroyed every transform it made. The stock rendering and the CullCompletely
        // mode are left as they were.
        var count = Resources.FindObjectsOfTypeAll<Transform>().Length;
        world.Frames(2);
        Assert.Contains("Expected two five-joint hair chains", world.Log);
        Assert.Equal(count, Resources.FindObjectsOfTypeAll<Transform>().Length);
        Assert.False(stock.forceRenderingOff);
        Assert.Equal(AnimatorCullingMode.CullCompletely, animator.cullingMode);
    }
}
