// Stand-in for the game's level objects that the plug-ins look for, by the names and paths in their code: the player
// with its first-person arms and its own V1 body, a V1 mannequin and corpse, V2 bodies in a 1-4 and a 4-4 encounter and
// the V2 Whiplash pickup. Each is a skinned rig (one vertex per bone) with bind poses from its pose and a stock material.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static class Level
{
    /// <summary>The game's master shader, under the name the V2 plug-in checks.</summary>
    public const string MasterShaderName = "ULTRAKILL/Master";

    private static Material Stock(string name, Shader shader = null) => new Material(shader ? shader : Shader.Find("Standard"))
    {
        name = name, mainTexture = new Texture2D(1, 1) { name = name + " texture" }
    };

    public static Transform Node(string name, Transform parent, Vector3 local = default)
    {
        var node = new GameObject(name).transform;
        node.SetParent(parent, false);
        node.localPosition = local;
        return node;
    }

    /// <summary>Joints as (name, parent or null for the holder, local offset); "$" in a name stands for L and R, the left
    /// side mirrored in x.</summary>
    private static (string, string, Vector3)[] Sides(params (string Name, string Parent, Vector3 At)[] joints) =>
        new[] { ("L", -1f), ("R", 1f) }.SelectMany(s => joints.Select(j =>
            (j.Name.Replace("$", s.Item1), j.Parent?.Replace("$", s.Item1), new Vector3(j.At.x * s.Item2, j.At.y, j.At.z)))).ToArray();

    private static SkinnedMeshRenderer Rig(Transform holder, string name, Material material, IEnumerable<(string Name, string Parent, Vector3 At)> joints)
    {
        var bones = new List<Transform>();
        foreach (var (bone, parent, at) in joints)
            bones.Add(Node(bone, parent == null ? holder : bones.First(b => b.name == parent), at));
        var renderer = Node(name, holder).gameObject.AddComponent<SkinnedMeshRenderer>();
        var mesh = new Mesh { name = name };
        mesh.vertices = bones.Select(b => renderer.transform.InverseTransformPoint(b.position)).ToArray();
        mesh.boneWeights = bones.Select((b, i) => new BoneWeight { boneIndex0 = i, weight0 = 1 }).ToArray();
        mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * renderer.transform.localToWorldMatrix).ToArray();
        mesh.SetTriangles(Enumerable.Range(0, bones.Count - 2).SelectMany(i => new[] { i, i + 1, i + 2 }).ToArray(), 0);
        mesh.RecalculateNormals();
        renderer.sharedMesh = mesh;
        renderer.bones = bones.ToArray();
        renderer.rootBone = bones[0];
        renderer.localBounds = mesh.bounds;
        renderer.sharedMaterials = new[] { material };
        return renderer;
    }

    /// <summary>An arm: its upper arm, forearm and hand as "upper|lower|hand", and each finger's joints, space-separated.</summary>
    private static IEnumerable<(string, string, Vector3)> Hand(string arm, params string[] fingers)
    {
        var a = arm.Split('|');
        var joints = new List<(string, string, Vector3)> { (a[0], null, Vector3.zero), (a[1], a[0], new Vector3(0, 0, 0.3f)), (a[2], a[1], new Vector3(0, 0, 0.25f)) };
        for (int f = 0; f < fingers.Length; f++)
        {
            var names = fingers[f].Split(' ');
            for (int j = 0; j < names.Length; j++)
                joints.Add((names[j], j == 0 ? a[2] : names[j - 1], j == 0 ? new Vector3(0.03f - 0.02f * f, 0, 0.09f - 0.005f * f) : new Vector3(0, 0, 0.03f)));
        }
        return joints;
    }

    /// <summary>The player: camera, first-person arms (Knuckleblaster, Feedbacker, Whiplash with its hook, the held
    /// right arm), the fist and hook singletons, and its own V1 body with display weapons.</summary>
    public static GameObject Player()
    {
        var player = new GameObject("Player");
        var camera = Node("Main Camera", player.transform, new Vector3(0, 1.6f, 0));
        camera.gameObject.AddComponent<Camera>();
        var punch = Node("Punch", camera);
        var fists = punch.gameObject.AddComponent<FistControl>();
        var red = Node("Arm Red", punch);
        red.gameObject.AddComponent<Punch>().type = FistType.Heavy;
        Rig(red, "arm_lp", Stock("Knuckleblaster"), Hand("upperarm|lowerarm|hand", "index.1 index.2", "thumb.1 thumb.2", "pinkie.1 pinkie.2")
            .Append(("barrel.1", "lowerarm", new Vector3(0, 0.05f, 0.1f))).Append(("barrel.2", "barrel.1", new Vector3(0, 0, 0.05f))));
        var blue = Node("Arm Blue", punch);
        blue.gameObject.AddComponent<Punch>().type = FistType.Standard;
        fists.currentArmObject = blue.gameObject;
        Rig(blue, "Feedbacker", Stock("Feedbacker"), Hand("UpperArm|Forearm|Hand", "Index_01 Index_02", "Middle_01", "Pinky_01"));
        var hookArm = Node("Hook Arm", punch);
        hookArm.gameObject.AddComponent<HookArm>().equipped = true;
        Whiplash(Node("GreenArmFinal", hookArm), Stock("Whiplash hook"));
        Rig(Node("Revolver", camera), "RightArm", Stock("Revolver arm"), Hand("Upper Arm|Forearm|Hand", "Finger_Index_Base Finger_Index_Bridge",
            "Finger_Middle_Base", "Finger_Little_Base"));
        var body = V1(player.transform, Vector3.zero);
        body.gameObject.AddComponent<Animator>().Play("Idle");
        var animations = body.gameObject.AddComponent<PlayerAnimations>();
        var hand = body.Find("spine/spine.001/spine.002/spine.003/shoulder.R/upper_arm.R/forearm.R/hand.R");
        // The game's scene data fills these private fields, as Unity's serialization does.
        foreach (var (field, weapon) in new[] { ("weapons", "Revolver"), ("altweapons", "Shotgun") })
            typeof(PlayerAnimations).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(animations, new[] { Node(weapon, hand, new Vector3(0, -0.05f, 0.1f)).gameObject });
        return player;
    }

    /// <summary>A Whiplash arm ("Arm", with the game's bone names as they are) and its "Hook" under GreenArmFinal.</summary>
    public static void Whiplash(Transform greenArmFinal, Material hookMaterial)
    {
        Rig(greenArmFinal, "Arm", Stock("Whiplash"), Hand("upperarm|lowerarm|hand", "index.1 index.2 index.003", "middle.001 middle-002 middle-003",
            "ring.001 ring.002 ring.003", "pinkie.001 pinkie.002 pinkie.003", "thumb.1 thumb.2"));
        Rig(greenArmFinal, "Hook", hookMaterial, new[] { ("hook", (string)null, Vector3.zero), ("hook.001", "hook", new Vector3(0, 0, 0.1f)),
            ("hook.002", "hook.001", new Vector3(0, 0.02f, 0.1f)) });
    }

    /// <summary>A V1 body: v1_mdl and its bones under v1_combined, under the given parent.</summary>
    public static Transform V1(Transform parent, Vector3 at)
    {
        var combined = Node("v1_combined", parent, at);
        Rig(combined, "v1_mdl", Stock("V1"), new (string, string, Vector3)[] {
            ("spine", null, new Vector3(0, 1, 0)), ("spine.001", "spine", new Vector3(0, 0.12f, 0)), ("spine.002", "spine.001", new Vector3(0, 0.12f, 0)),
            ("spine.003", "spine.002", new Vector3(0, 0.12f, 0)), ("spine.005", "spine.003", new Vector3(0, 0.16f, 0)), ("spine.006", "spine.005", new Vector3(0, 0.08f, 0)) }
            .Concat(Sides(("shoulder.$", "spine.003", new Vector3(0.04f, 0.12f, 0)), ("upper_arm.$", "shoulder.$", new Vector3(0.14f, 0, 0)),
                ("forearm.$", "upper_arm.$", new Vector3(0, -0.28f, 0.01f)), ("hand.$", "forearm.$", new Vector3(0, -0.25f, 0)),
                ("f_index.01.$", "hand.$", new Vector3(0, -0.06f, 0.025f)), ("f_index.02.$", "f_index.01.$", new Vector3(0, -0.03f, 0)),
                ("f_index.03.$", "f_index.02.$", new Vector3(0, -0.02f, 0)), ("thumb.01.$", "hand.$", new Vector3(0, -0.03f, 0.045f)),
                ("thumb.02.$", "thumb.01.$", new Vector3(0, -0.02f, 0.02f)), ("thigh.$", "spine", new Vector3(0.1f, -0.05f, 0)),
                ("shin.$", "thigh.$", new Vector3(0, -0.45f, 0.01f)), ("foot.$", "shin.$", new Vector3(0, -0.45f, -0.01f)),
                ("toe.$", "foot.$", new Vector3(0, -0.05f, 0.12f)))));
        return combined;
    }

    /// <summary>A V2 body (v2_mdl under "V2", which holds its Animator) under an encounter's root, on the master shader.</summary>
    public static SkinnedMeshRenderer V2(Transform encounter, Vector3 at)
    {
        var v2 = Node("V2", encounter, at);
        v2.gameObject.AddComponent<Animator>().Play("Intro");
        var shader = Shader.Find(MasterShaderName) ?? new Shader(MasterShaderName,
            new[] { "_Color", "_MainTex", "_EmissiveTex", "_EmissiveColor", "_EmissiveIntensity", "_UseAlbedoAsEmissive", "_Cutoff" });
        return Rig(v2, "v2_mdl", Stock("V2", shader), new (string, string, Vector3)[] {
            ("spine", null, new Vector3(0, 0.95f, 0)), ("spine.001", "spine", new Vector3(0, 0.12f, 0)), ("spine.003", "spine.001", new Vector3(0, 0.18f, 0)),
            ("spine.005", "spine.003", new Vector3(0, 0.13f, 0)), ("spine.006", "spine.005", new Vector3(0, 0.07f, 0)),
            ("wing_1_1", "spine.003", new Vector3(0, 0.05f, -0.15f)) }
            .Concat(Sides(("upper_arm.$", "spine.003", new Vector3(0.18f, 0.1f, 0)), ("forearm.$", "upper_arm.$", new Vector3(0.02f, -0.27f, 0)),
                ("hand.$", "forearm.$", new Vector3(0, -0.25f, 0)), ("f_index.01.$", "hand.$", new Vector3(0, -0.08f, 0.03f)),
                ("thigh.$", "spine", new Vector3(0.1f, -0.05f, 0)), ("shin.$", "thigh.$", new Vector3(0, -0.42f, 0.01f)),
                ("foot.$", "shin.$", new Vector3(0, -0.42f, -0.01f)))));
    }

    /// <summary>The whole level: the player, a V1 mannequin and corpse, V2 in the 1-4 arena (one more inactive) and in the
    /// 4-4 arena, and the V2 Whiplash pickup there. Returns the player.</summary>
    public static GameObject Spawn()
    {
        var player = Player();
        // The mannequin stands leaning back, as the game poses it.
        V1(new GameObject("V1Mannequin").transform, new Vector3(2, 0, 3)).Find("spine/spine.001").localRotation = Quaternion.AngleAxis(-20, Vector3.right);
        V1(new GameObject("V1 Corpse").transform, new Vector3(-2, 0, 3));
        var intro = new GameObject("V2 - Arena").transform;
        V2(intro, new Vector3(0, 0, 10)).transform.parent.gameObject.SetActive(false);
        V2(intro, new Vector3(1, 0, 10));
        var rematch = new GameObject("7 - Boss Arena 1").transform;
        V2(rematch, new Vector3(0, 0, 20));
        Whiplash(Node("GreenArmFinal", Node("RedArmPickup", Node("V2 Target(Clone)", rematch))), Stock("Pickup hook"));
        return player;
    }
}
