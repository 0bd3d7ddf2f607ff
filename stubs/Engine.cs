// Stand-in for the host game engine (UnityEngine objects, components, frame loop, input, time,
// debug log). Plain stand-in: it only calls the lifecycle methods and keeps the state that the
// plug-in and the example read back; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }
        internal bool destroyed;

        public static implicit operator bool(Object o) => (object)o != null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => (!(bool)a && !(bool)b) || ((bool)a && ReferenceEquals(a, b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction happens at once here, and OnDisable and OnDestroy run during this call,
        /// whereas Unity delays destroying the object until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) { return; }
            if (obj is Component c) { c.gameObject.RemoveComponent(c); return; }
            ((GameObject)obj).DestroyTree();
        }

        /// <summary>A live copy of a prefab: new components of the same types, Awake and OnEnable run in order.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            GameObject copy = new GameObject(source.name + "(Clone)", false);
            // Only the component types are copied: field values and child objects of the original
            // are not. Unity instead clones the whole hierarchy with its serialized values.
            foreach (Component c in source.components.Where(c => !(c is Transform))) { copy.Attach(c.GetType()); }
            copy.GoLive();
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.GetComponent(original.GetType());
        }

        /// <summary>
        /// Components on inactive objects are returned here too, while Unity's FindObjectsOfType
        /// skips inactive objects by default.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Component =>
            GameObject.live.Where(g => !g.destroyed).SelectMany(g => g.components.OfType<T>()).ToArray();

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            T copy = Instantiate(original);
            (copy as GameObject ?? ((Component)(Object)copy).gameObject).transform.SetParent(parent, false);
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal static List<GameObject> live = new List<GameObject>();
        internal List<Component> components = new List<Component>();
        internal bool isLive;
        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public GameObject gameObject => this;

        /// <summary>A new object made at run time is live at once.</summary>
        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool live)
        {
            this.name = name;
            transform = (Transform)Attach(typeof(RectTransform));
            if (live) { GoLive(); }
        }

        internal Component Attach(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        internal void GoLive()
        {
            isLive = true;
            live.Add(this);
            foreach (Component c in components.ToList()) { PlayerLoop.Call(c, "Awake"); PlayerLoop.Call(c, "OnEnable"); }
        }

        public T AddComponent<T>() where T : Component
        {
            if (typeof(Transform).IsAssignableFrom(typeof(T))) { return (T)(Component)transform; }
            Component c = Attach(typeof(T));
            if (isLive) { PlayerLoop.Call(c, "Awake"); PlayerLoop.Call(c, "OnEnable"); }
            return (T)c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c));

        public void SetActive(bool value)
        {
            if (value == activeSelf) { return; }
            activeSelf = value;
            // Only this object's own components are told. Child objects get no OnEnable or
            // OnDisable here, and the frame loop checks only activeSelf. In Unity, deactivating a
            // parent also deactivates its whole hierarchy.
            if (isLive) { foreach (Component c in components.ToList()) { PlayerLoop.Call(c, value ? "OnEnable" : "OnDisable"); } }
        }

        /// <summary>
        /// Inactive objects can be found here, while Unity's GameObject.Find returns only active
        /// ones.
        /// </summary>
        public static GameObject Find(string name) => live.FirstOrDefault(g => g.name == name && !g.destroyed);

        internal void RemoveComponent(Component c)
        {
            if (isLive) { PlayerLoop.Call(c, "OnDisable"); PlayerLoop.Call(c, "OnDestroy"); }
            c.destroyed = true;
            components.Remove(c);
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToList()) { child.gameObject.DestroyTree(); }
            foreach (Component c in components.ToList()) { RemoveComponent(c); }
            destroyed = true;
            live.Remove(this);
            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>() =>
            gameObject.components.OfType<T>().Concat(transform.children.SelectMany(c => c.GetComponentsInChildren<T>())).ToArray();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain field here, so setting it calls no OnEnable or OnDisable, unlike Unity's
        /// enabled property. The frame loop still gives a disabled MonoBehaviour no Start,
        /// FixedUpdate or Update.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 forward => rotation * new Vector3(0, 0, 1);

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion turn = Quaternion.Euler(eulers.x, eulers.y, eulers.z);
            rotation = relativeTo == Space.World ? turn * rotation : rotation * turn;
        }

        /// <summary>
        /// worldPositionStays is ignored and position is left as it is. In Unity, passing true
        /// keeps the world position by changing the local one.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, sizeDelta, anchoredPosition;
    }

    /// <summary>The frame loop the example drives: one Step is one fixed tick and one frame.</summary>
    public static class PlayerLoop
    {
        private static Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Component c, string method)
        {
            if (!(c is Behaviour)) { return; }
            if (!methods.TryGetValue((c.GetType(), method), out MethodInfo m))
            {
                for (Type t = c.GetType(); t != null && m == null; t = t.BaseType)
                {
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                methods[(c.GetType(), method)] = m;
            }
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }

        private static void Each(string method)
        {
            foreach (GameObject g in GameObject.live.ToList())
            {
                foreach (Component c in g.components.ToList())
                {
                    if (g.activeSelf && !c.destroyed && c is MonoBehaviour b && b.enabled)
                    {
                        if (!b.started) { b.started = true; Call(c, "Start"); }
                        Call(c, method);
                    }
                }
            }
        }

        public static void Step()
        {
            Each("FixedUpdate");
            Each("Update");
            Time.realtimeSinceStartup += Time.fixedDeltaTime;
            Input.pressed.Clear();
        }
    }

    public static class Time
    {
        public static float fixedDeltaTime = 1f / 60f;
        /// <summary>
        /// This is a plain field that only PlayerLoop.Step advances, by fixedDeltaTime per step,
        /// rather than Unity's wall-clock time since startup.
        /// </summary>
        public static float realtimeSinceStartup;
    }

    public enum Space { World, Self }

    public enum KeyCode
    {
        None = 0, Space = 32, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        internal static HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        internal static HashSet<KeyCode> held = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        public static bool GetKey(KeyCode key) => held.Contains(key) || pressed.Contains(key);

        /// <summary>Host side: the player presses a key (down this frame), holds it, or lets it go.</summary>
        public static void Press(KeyCode key) => pressed.Add(key);
        public static void Hold(KeyCode key) { if (held.Add(key)) { pressed.Add(key); } }
        public static void Release(KeyCode key) => held.Remove(key);
    }

    public static class Debug
    {
        private static BepInEx.Logging.ManualLogSource unityLog = new BepInEx.Logging.ManualLogSource("Unity Log");
        public static void Log(object message) => unityLog.LogInfo(message);
        public static void LogWarning(object message) => unityLog.LogWarning(message);
        public static void LogError(object message) => unityLog.LogError(message);
    }
}
