// Stand-in for the game's own classes that the plug-ins use: only those classes and the members they read.
using UnityEngine;

public abstract class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    public static T Instance { get; private set; }
    protected virtual void Awake() => Instance = (T)this;
}

public enum HookState { Inactive, Thrown }

public sealed class HookArm : MonoSingleton<HookArm>
{
    public bool equipped;
    public HookState state;
}

public enum FistType { Standard, Heavy }

public sealed class Punch : MonoBehaviour
{
    public FistType type;
}

public sealed class FistControl : MonoSingleton<FistControl>
{
    public GameObject currentArmObject;
}

/// <summary>The player's third-person animation; the game fills its display weapons from the scene, as Level does.</summary>
public sealed class PlayerAnimations : MonoBehaviour
{
    private GameObject[] weapons;
    private GameObject[] altweapons;
}
