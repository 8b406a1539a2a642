// The start: does the host's part around the plug-ins. It loads them as BepInEx does, spawns the game's level
// objects, runs frames while the game moves bones and changes the equipped arm, lists what would be drawn, and unloads
// them. What it prints is mostly the plug-ins' own log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Host
{
    private static string Guid(Type type) => type.GetCustomAttribute<BepInPlugin>().GUID;

    /// <summary>Adds every plug-in class of the plug-in assembly to one manager object, as BepInEx's chainloader does:
    /// each registered under its GUID with its location (by default the assembly's own), after the plug-ins it depends on.</summary>
    public static GameObject LoadPlugins(string location = null)
    {
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        var pending = typeof(SolrabexArms).Assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null).ToList();
        while (pending.Count > 0)
        {
            var type = pending.First(t => t.GetCustomAttributes<BepInDependency>().All(d => pending.All(p => Guid(p) != d.DependencyGUID)));
            pending.Remove(type);
            Chainloader.PluginInfos[Guid(type)] = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>(), Location = location ?? type.Assembly.Location };
            manager.AddComponent(type);
        }
        return manager;
    }

    public static string PathOf(Transform t) => t.parent ? PathOf(t.parent) + "/" + t.name : t.name;

    /// <summary>The scene's renderers, each marked drawn or hidden, with its mesh.</summary>
    public static IEnumerable<string> Listing(Transform under = null) =>
        Resources.FindObjectsOfTypeAll<SkinnedMeshRenderer>()
            .Where(r => r.gameObject.scene.IsValid() && r.gameObject.activeInHierarchy && (!under || r.transform.IsChildOf(under)))
            .Select(r => $"{(r.isVisible ? "drawn " : "hidden")} {PathOf(r.transform)} [{(r.sharedMesh ? r.sharedMesh.name : "no mesh")}]");

    public static void Main()
    {
        Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "config");
        var manager = LoadPlugins();
        var player = Level.Spawn();
        var body = player.transform.Find("v1_combined");
        var upperArm = body.Find("spine/spine.001/spine.002/spine.003/shoulder.R/upper_arm.R");
        var v2Heads = Resources.FindObjectsOfTypeAll<Transform>().Where(t => t.name == "spine.006" && t.parent.name == "spine.005").ToList();
        void Show(string what)
        {
            Console.WriteLine("game: " + what + "; the player's body:");
            foreach (var line in Listing(body)) Console.WriteLine("  " + line);
        }
        for (int frame = 1; frame <= 420; frame++)
        {
            // The game's part: the animators move the stock bones.
            float t = Time.unscaledTime;
            upperArm.localRotation = Quaternion.AngleAxis(25 * Mathf.Sin(t * 2), Vector3.right);
            foreach (var head in v2Heads) head.localRotation = Quaternion.AngleAxis(35 * Mathf.Sin(t * 3), Vector3.up);
            if (frame == 90) FistControl.Instance.currentArmObject = GameObject.Find("Arm Red");
            if (frame == 150)
            {
                var arena = GameObject.Find("7 - Boss Arena 1").transform;
                Object.Instantiate(arena.Find("V2").gameObject, arena, false).transform.localPosition = new Vector3(3, 0, 20);
                GameObject.Find("V2 - Arena").transform.GetChild(0).gameObject.SetActive(true);
            }
            if (frame == 210) HookArm.Instance.state = HookState.Thrown;
            PlayerLoop.Frame();
            if (frame == 60) Show("standard fist equipped");
            if (frame == 120) Show("heavy fist equipped");
            if (frame == 240) Show("hook thrown");
        }
        Console.WriteLine("listing:");
        foreach (var line in Listing()) Console.WriteLine("  " + line);
        Object.Destroy(manager);
        PlayerLoop.Frame();
        Console.WriteLine("unloaded; still hidden:");
        foreach (var line in Listing().Where(l => l.StartsWith("hidden"))) Console.WriteLine("  " + line);
    }
}
