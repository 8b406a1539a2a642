// Stand-in for the Unity engine's object model (UnityEngine, UnityEngine.SceneManagement): Object lifetime and lookup,
// GameObject, Component, Transform hierarchy, Behaviour and MonoBehaviour messages, scenes, Time, and the frame loop
// that a host calls in place of the engine's player loop. Only what the plug-ins, the start and the game stand-in call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        internal static readonly List<Object> Live = new List<Object>();
        private static readonly List<Object> pending = new List<Object>();
        private int id = ++nextId;
        internal bool destroyed;
        private string objectName = "";

        public Object() { Live.Add(this); }
        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public int GetInstanceID() => id;
        public override string ToString() => $"{name} ({GetType().Name})";
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || !a && !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;

        /// <summary>Destroys the object at the end of the frame; a GameObject takes its components and children with it.</summary>
        public static void Destroy(Object o) { if (o && !pending.Contains(o)) pending.Add(o); }
        /// <summary>
        /// Unity acts only on root GameObjects or components on them and warns otherwise; this stub
        /// silently moves the root of whatever hierarchy holds the object into the persistent
        /// scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go) go.transform.root.gameObject.ownScene = SceneManager.Persistent;
        }

        internal static void DestroyPending()
        {
            while (pending.Count > 0)
            {
                var o = pending[0];
                pending.RemoveAt(0);
                if (o) o.DestroyNow();
            }
        }
        internal virtual void DestroyNow() { destroyed = true; Live.Remove(this); }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        /// <summary>Copies an object; a GameObject is copied with its children and components, and references inside the
        /// copied hierarchy (bones, root bone) point at the copies.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (!(original is GameObject) && !(original is Component))
            {
                var copy = (T)original.Clone();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var root = CopyTree(source, map);
            root.name = source.name + "(Clone)";
            if (parent) root.transform.SetParent(parent, worldPositionStays);
            foreach (var copied in map.Values.OfType<Component>()) copied.Remap(map);
            // Unity sends Awake only to scripts whose GameObject is active in the hierarchy, then
            // OnEnable; this stub sends Awake to every copied script, active or not, and never
            // sends OnEnable.
            foreach (var behaviour in map.Values.OfType<MonoBehaviour>().ToList()) behaviour.Message("Awake");
            return (T)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer };
            copy.SetActive(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (var component in source.Components.Where(c => !(c is Transform)))
            {
                var clone = (Component)component.Clone();
                clone.gameObject = copy;
                copy.Components.Add(clone);
                map[component] = clone;
            }
            foreach (var child in source.transform.Children.ToList())
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        /// <summary>A shallow copy registered as a new object; arrays are copied so the two do not share them.</summary>
        internal virtual Object Clone()
        {
            // Unity's Instantiate copies scripts through serialization, so lists are copied too;
            // here only arrays are copied, other reference fields such as lists stay shared with
            // the original, and Remap rewrites only Object and Object[] fields.
            var copy = (Object)MemberwiseClone();
            copy.id = ++nextId;
            for (var type = GetType(); type != typeof(Object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.GetValue(copy) is Array array) field.SetValue(copy, array.Clone());
            Live.Add(copy);
            return copy;
        }
    }

    /// <summary>Finds live objects, inactive ones and loaded assets included.</summary>
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal Scene ownScene;
        public int layer;
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name) : this(name, SceneManager.GetActiveScene()) { }
        internal GameObject(string name, Scene scene)
        {
            this.name = name;
            ownScene = scene;
            Components.Add(new Transform { gameObject = this });
        }
        public Transform transform => (Transform)Components[0];
        public Scene scene => transform.root.gameObject.ownScene;
        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Unity's SetActive also sends OnEnable or OnDisable, and Awake on first activation; this
        /// stub only flips the flag.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        /// <summary>An active scene object by name.</summary>
        public static GameObject Find(string name) => Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy && g.scene.IsValid());

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            // As with Instantiate, Awake is sent even to an inactive GameObject, unlike Unity, and
            // OnEnable never follows.
            if (component is MonoBehaviour behaviour) behaviour.Message("Awake");
            return component;
        }
        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => transform.GetComponentInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            var t = transform;
            foreach (var child in t.Children.ToList()) child.gameObject.DestroyNow();
            if (t.parent) t.parent.Children.Remove(t);
            foreach (var component in Components.ToList()) component.DestroyNow();
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.Components.OfType<T>());
                foreach (var child in t.Children) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (var t = transform; t; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.Components.OfType<T>());
            return found.ToArray();
        }
        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();

        /// <summary>Points the copy's references to objects of the copied hierarchy at their copies.</summary>
        internal void Remap(Dictionary<Object, Object> map)
        {
            Object Map(Object o) => o is object && map.TryGetValue(o, out var copy) ? copy : o;
            for (var type = GetType(); type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(this);
                    if (value is Object o) field.SetValue(this, Map(o));
                    else if (value is Object[] array) for (int i = 0; i < array.Length; i++) array[i] = Map(array[i]);
                }
        }
        internal override void DestroyNow()
        {
            if (this is MonoBehaviour behaviour && !destroyed) behaviour.Message("OnDestroy");
            // Unity refuses to destroy a Transform and logs an error, and sends OnDisable before
            // OnDestroy; here a destroyed Transform is marked destroyed but stays in its
            // GameObject's list, and no OnDisable is sent.
            if (!(this is Transform)) gameObject.Components.Remove(this);
            base.DestroyNow();
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get; private set; }
        public Transform root => parent ? parent.root : this;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        /// <summary>Finds a descendant by a slash-separated path of names.</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
                if (!(t = t.Children.FirstOrDefault(c => c.name == part))) return null;
            return t;
        }
        public bool IsChildOf(Transform other) { for (var t = this; t; t = t.parent) if (t == other) return true; return false; }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 position = this.position, scale = lossyScale;
            Quaternion rotation = this.rotation;
            if (parent) parent.Children.Remove(this);
            parent = newParent;
            if (parent) parent.Children.Add(this);
            if (!worldPositionStays) return;
            this.position = position;
            this.rotation = rotation;
            var parentScale = parent ? parent.lossyScale : Vector3.one;
            localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
        }

        public Matrix4x4 localToWorldMatrix => parent
            ? parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale)
            : Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }
        /// <summary>The product of the scales up the hierarchy, as approximate as Unity's.</summary>
        public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Unity sends OnEnable or OnDisable when this changes; here it is a plain property.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls a message method (Awake, LateUpdate, OnDestroy) if the script has one; a throw is logged, as Unity does.</summary>
        internal void Message(string method)
        {
            var key = (GetType(), method);
            if (!messages.TryGetValue(key, out var info))
            {
                for (var type = GetType(); info == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = info;
            }
            try { info?.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogException(Exception e) => Console.WriteLine("[Exception] " + e);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>The host's side of the engine: one call runs one frame of the player loop.</summary>
    public static class PlayerLoop
    {
        /// <summary>Advances Time (unscaled, as the game runs at time scale 1), advances animators, calls LateUpdate on
        /// enabled scripts in DefaultExecutionOrder order, renders every enabled camera (Camera.onPreCull, then Camera.onPostRender), then carries out Destroy.</summary>
        public static void Frame(float unscaledDelta = 1 / 60f)
        {
            Time.unscaledTime += unscaledDelta;
            // Unity caps deltaTime at Time.maximumDeltaTime; here it equals the given delta
            // however large.
            Time.deltaTime = unscaledDelta;
            foreach (var animator in Running<Animator>()) animator.Advance(Time.deltaTime);
            // Unity calls Start and Update before LateUpdate each frame; this loop sends only
            // LateUpdate.
            foreach (var script in Running<MonoBehaviour>().OrderBy(s => s.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0))
                if (script && script.isActiveAndEnabled) script.Message("LateUpdate");
            foreach (var camera in Running<Camera>()) camera.Render();
            // Unity carries out Destroy after the update loop but before rendering; here it runs
            // after the cameras, so objects destroyed in LateUpdate are still seen by the render
            // callbacks.
            Object.DestroyPending();
        }
        private static List<T> Running<T>() where T : Behaviour =>
            Object.Live.OfType<T>().Where(b => b.isActiveAndEnabled && b.gameObject.scene.IsValid()).ToList();
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        internal int handle;
        internal bool loaded;
        public string name { get; internal set; }
        public bool IsValid() => handle != 0;
        public bool isLoaded => IsValid() && loaded;
    }

    public static class SceneManager
    {
        private static int handles;
        private static Scene active;
        internal static readonly Scene Persistent = new Scene { handle = -1, loaded = true, name = "DontDestroyOnLoad" };
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        /// <summary>
        /// Unlike Unity, which reports the scene actually loaded, this makes a fixed, empty scene
        /// named "SampleScene" on first call.
        /// </summary>
        public static Scene GetActiveScene() => active.IsValid() ? active : active = New("SampleScene");
        private static Scene New(string name) => new Scene { handle = ++handles, loaded = true, name = name };

        /// <summary>Unloads the active scene, destroying its objects but DontDestroyOnLoad ones, and loads a new one.</summary>
        public static void LoadScene(string name)
        {
            // Unity loads the scene in the next frame and builds its objects from the scene file;
            // here loading is immediate and the name only labels a new empty scene.
            var old = GetActiveScene();
            foreach (var go in Object.Live.OfType<GameObject>().Where(g => g.scene.handle == old.handle && !g.transform.parent).ToList())
                Object.Destroy(go);
            Object.DestroyPending();
            sceneUnloaded?.Invoke(old);
            active = New(name);
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}
