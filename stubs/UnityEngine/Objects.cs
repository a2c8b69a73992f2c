// Stand-in for the game engine (UnityEngine): objects, game objects, components, behaviours, time and the frame loop.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        string objectName = "";

        public virtual string name { get { return objectName; } set { objectName = value ?? ""; } }

        public static bool operator ==(Object a, Object b)
        {
            // like the engine: two references compare by identity; against null, a destroyed object counts as null
            if (a is null)
                return b is null || b.destroyed;
            if (b is null)
                return a.destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !(o is null) && !o.destroyed; }
        public override bool Equals(object o) { return o is null ? destroyed : ReferenceEquals(this, o); }
        public override int GetHashCode() { return base.GetHashCode(); }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        /// <summary>Destroys at the end of the current frame, or once `t` seconds of frame time have passed.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj is null)
                return;
            FrameLoop.pending.Add((obj, Time.time + Mathf.Max(t, 0f)));
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            bool rect = types != null && Array.Exists(types, t => typeof(RectTransform).IsAssignableFrom(t));
            Transform tr = rect ? new RectTransform() : new Transform();
            tr.gameObject = this;
            components.Add(tr);
            if (types != null)
                foreach (Type t in types)
                    if (!typeof(Transform).IsAssignableFrom(t))
                        AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        /// <summary>
        /// Stores any integer, unlike Unity, which rejects layers outside 0 to 31 with a logged
        /// error.
        /// </summary>
        public int layer { get; set; }
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                    if (!t.gameObject.active)
                        return false;
                return !destroyed;
            }
        }

        /// <summary>
        /// Only Awake runs here, for not-yet-woken behaviours in the newly active subtree. OnEnable
        /// and OnDisable are never sent, whereas Unity sends OnEnable on activation and OnDisable
        /// on deactivation. Deactivating just clears the flag.
        /// </summary>
        public void SetActive(bool value)
        {
            if (active == value)
                return;
            active = value;
            if (value && activeInHierarchy)
                AwakeTree(transform);
        }

        static void AwakeTree(Transform t)
        {
            if (!t.gameObject.active)
                return;
            foreach (Component c in t.gameObject.components.ToArray())
                if (c is MonoBehaviour mb)
                    mb.RunAwake();
            for (int i = 0; i < t.childCount; i++)
                AwakeTree(t.GetChild(i));
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb)
            {
                FrameLoop.behaviours.Add(mb);
                if (activeInHierarchy)
                    mb.RunAwake();
            }
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (!c.destroyed && type.IsInstanceOfType(c))
                    return c;
            return null;
        }
        public T[] GetComponents<T>() { var list = new List<T>(); Collect(list, false, false); return list.ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, true, includeInactive);
            return list.Count > 0 ? list[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, true, includeInactive);
            return list.ToArray();
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (Component c in t.gameObject.components)
                        if (!c.destroyed && c is T found)
                            return found;
            return default;
        }

        internal void Collect<T>(List<T> list, bool children, bool includeInactive)
        {
            if (children && !includeInactive && !activeInHierarchy)
                return;
            foreach (Component c in components)
                if (!c.destroyed && c is T found)
                    list.Add(found);
            if (children)
                foreach (Transform child in transform.children)
                    if (includeInactive || child.gameObject.active)
                        child.gameObject.Collect(list, true, includeInactive);
        }

        internal override void DestroyNow()
        {
            if (destroyed)
                return;
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray())
                if (!(c is Transform))
                    c.DestroyNow();
            transform.DetachFromParent();
            transform.destroyed = true;
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get { return gameObject?.name ?? ""; } set { if (gameObject != null) gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>(bool includeInactive = false) { return gameObject.GetComponentInParent<T>(includeInactive); }

        internal override void DestroyNow()
        {
            if (destroyed)
                return;
            if (this is Transform && gameObject != null && !gameObject.destroyed)
            {
                Debug.LogError("Can't destroy Transform component of '" + name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
                return;
            }
            if (this is MonoBehaviour mb)
                mb.RunDestroy();
            destroyed = true;
            gameObject?.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        /// <summary>
        /// Setting this only flips the flag, and no OnEnable or OnDisable message is sent as in
        /// Unity. It matters only through isActiveAndEnabled, which FrameLoop.Step checks before
        /// Start, Update and LateUpdate.
        /// </summary>
        public bool enabled { get { return isEnabled; } set { isEnabled = value; } }
        public bool isActiveAndEnabled => isEnabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        internal void RunAwake()
        {
            if (awoken)
                return;
            awoken = true;
            FrameLoop.Invoke(this, "Awake");
        }
        internal void RunDestroy()
        {
            FrameLoop.behaviours.Remove(this);
            if (awoken)
                FrameLoop.Invoke(this, "OnDestroy");
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        /// <summary>
        /// Only FrameLoop.Step advances this, by the step's deltaTime, so it follows simulated
        /// frame time rather than wall-clock time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void LogError(object message) { Console.Error.WriteLine(message); }
        public static void LogException(Exception e) { Console.Error.WriteLine(e); }
    }

    /// <summary>
    /// The engine's player loop, driven by the example and the tests: each Step advances the clock, runs Start once
    /// for new behaviours, then Update and LateUpdate of active and enabled behaviours, then the destroys that are due.
    /// An exception in one behaviour is logged (as the engine does) and the loop goes on.
    /// </summary>
    public static class FrameLoop
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<(Object obj, float due)> pending = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.frameCount++;
            MonoBehaviour[] live = behaviours.ToArray();
            foreach (MonoBehaviour b in live)
                if (!b.destroyed && !b.started && b.isActiveAndEnabled)
                {
                    b.started = true;
                    Invoke(b, "Start");
                }
            foreach (MonoBehaviour b in live)
                if (!b.destroyed && b.started && b.isActiveAndEnabled)
                    Invoke(b, "Update");
            foreach (MonoBehaviour b in live)
                if (!b.destroyed && b.started && b.isActiveAndEnabled)
                    Invoke(b, "LateUpdate");
            var due = pending.FindAll(p => p.due <= Time.time);
            pending.RemoveAll(p => p.due <= Time.time);
            foreach (var p in due)
                p.obj.DestroyNow();
        }

        internal static void Invoke(MonoBehaviour b, string message)
        {
            Type type = b.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = m;
            }
            if (m == null)
                return;
            try
            {
                // The return value is dropped, so the body of an iterator method such as
                // IEnumerator Start never runs. Unity runs such a Start as a coroutine.
                m.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }
    }
}
