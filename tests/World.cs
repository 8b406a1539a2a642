/*
 * Gives each test a fresh run. The constructor sends Console output into a StringWriter, destroys
 * leftover DontDestroyOnLoad roots, reloads the Test scene, copies the asset files into a new temp
 * folder, lets the caller change them, points the BepInEx config path there and loads the
 * plug-ins. Tests then step frames and read the log. Dispose destroys the manager, runs one more
 * frame, restores the console and deletes the folder. Parallel tests are turned off because the
 * console and Paths are shared by the whole process.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One test's run: a fresh scene, a copy of the plug-in's files that the test may change, the four plug-ins
/// loaded from there as the start loads them, and their log.</summary>
public sealed class World : IDisposable
{
    /// <summary>
    /// Captured once per process so every Dispose can restore the real console after redirecting
    /// it.
    /// </summary>
    private static readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new StringWriter();
    public readonly string Folder = Directory.CreateTempSubdirectory("plugins").FullName;
    public readonly GameObject Manager;

    public World(Action<string> prepare = null)
    {
        Console.SetOut(log);
        // Only root objects are picked, since destroying a root also takes its children.
        foreach (var kept in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.scene.name == "DontDestroyOnLoad" && !g.transform.parent)) Object.Destroy(kept);
        SceneManager.LoadScene("Test");
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => f.EndsWith(".mesh") || f.EndsWith(".png") || f.EndsWith(".tsv")
            || f.EndsWith("tetoarms") || f.EndsWith("cydetrobody")))
            File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
        // Runs after the copy and before loading, so a test can alter or remove files the plug-ins
        // read at load.
        prepare?.Invoke(Folder);
        Paths.ConfigPath = Folder;
        Manager = Host.LoadPlugins(Path.Combine(Folder, "Plugins.dll"));
    }

    public string Log => log.ToString();
    /// <summary>
    /// Counts lines, not matches: a line holding the text twice counts once.
    /// </summary>
    public int Count(string text) => Log.Split('\n').Count(line => line.Contains(text));
    public T Plugin<T>() where T : Component => Manager.GetComponent<T>();
    public void Frames(int count = 1) { for (int i = 0; i < count; i++) PlayerLoop.Frame(); }
    public static void Patch(string file, Func<byte[], byte[]> change) => File.WriteAllBytes(file, change(File.ReadAllBytes(file)));

    /// <summary>Where a vertex skinned to one bone is drawn.</summary>
    public static Vector3 Skinned(SkinnedMeshRenderer r, int vertex)
    {
        var bone = r.sharedMesh.boneWeights[vertex].boneIndex0;
        // The bind pose takes the mesh-space vertex into bone space, and the bone's world matrix
        // places it; only the first weight is used.
        return r.bones[bone].localToWorldMatrix.MultiplyPoint3x4(r.sharedMesh.bindposes[bone].MultiplyPoint3x4(r.sharedMesh.vertices[vertex]));
    }
    public static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
        Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");
    public static T Find<T>(Transform root, string path) where T : Component => root.Find(path).GetComponent<T>();

    public void Dispose()
    {
        if (Manager) Object.Destroy(Manager);
        // Runs before the console is restored, so anything written in this frame still lands in
        // this log.
        PlayerLoop.Frame();
        Console.SetOut(console);
        Directory.Delete(Folder, true);
    }
}
