// Stand-in for Unity's object model and engine loop (Object, GameObject, Component, Transform, MonoBehaviour,
// Time, Input, Random, Screen, SystemInfo, Physics), plus StubEngine: the host's handle on the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";
        internal bool destroyed;
        public virtual string name { get => objectName; set => objectName = value; }
        /// <summary>
        /// Only this bool conversion treats a destroyed object as gone, so o == null stays false
        /// for it, unlike with Unity's overloaded ==.
        /// </summary>
        public static implicit operator bool(Object o) => o != null && !o.destroyed;
        public override string ToString() => $"{name} ({GetType().Name})";
        // The copy that Instantiate makes; GameObject and GUISkin copy deeper.
        internal virtual Object Copy(Transform parent) => (Object)MemberwiseClone();
        internal virtual void Kill() => destroyed = true;
        /// <summary>
        /// A component passed here is cloned alone and is left off its GameObject's component list,
        /// whereas Unity copies the component's whole GameObject.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Copy(null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)original.Copy(parent);
        /// <summary>
        /// This destroys the object at once, whereas Unity delays destruction until the end of the
        /// frame.
        /// </summary>
        public static void Destroy(Object obj) { if (obj) obj.Kill(); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        public Transform transform { get; }
        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            // The Transform stays out of the component list, so GetComponent<Transform>() gives
            // null here, unlike Unity.
            transform = new Transform(this);
            StubEngine.All.Add(this);
        }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => active = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            // Awake runs even on an inactive GameObject, such as one under PrefabRoot, whereas
            // Unity defers it until the object is first active.
            StubEngine.Send(c, "Awake");
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
        internal IEnumerable<GameObject> Tree() => new[] { this }.Concat(transform.children.SelectMany(t => t.gameObject.Tree()));

        // A copy of the tree: every component shallow-copied onto the new objects; Awake on those that are live.
        internal override Object Copy(Transform parent)
        {
            GameObject copy = CopyTree(this, parent);
            copy.name += "(Clone)";
            foreach (GameObject g in copy.Tree().ToList())
                if (g.activeInHierarchy) foreach (Component c in g.components.ToList()) StubEngine.Send(c, "Awake");
            return copy;
        }
        private static GameObject CopyTree(GameObject source, Transform parent)
        {
            var go = new GameObject(source.name) { active = source.active };
            go.transform.SetParent(parent);
            go.transform.localPosition = source.transform.localPosition;
            go.transform.rotation = source.transform.rotation;
            foreach (Component c in source.components)
            {
                // Fields are shallow-copied, so lists and other references are shared with the
                // source, whereas Unity's Instantiate copies serialized data into new objects.
                var copy = (Component)c.Copy(null);
                copy.gameObject = go;
                copy.Copied(source);
                go.components.Add(copy);
            }
            foreach (Transform child in source.transform.children) CopyTree(child.gameObject, go.transform);
            return go;
        }
        internal override void Kill()
        {
            foreach (Transform child in transform.children.ToList()) child.gameObject.Kill();
            foreach (Component c in components.ToList()) c.Kill();
            base.Kill();
            transform.parent?.children.Remove(transform);
            StubEngine.All.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        // Called on a fresh copy made by Instantiate, with the GameObject it was copied from.
        internal virtual void Copied(GameObject source) { }
        internal override void Kill()
        {
            gameObject.components.Remove(this);
            base.Kill();
            StubEngine.Send(this, "OnDestroy");
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        public Vector3 localPosition;
        public Quaternion rotation = Quaternion.identity;
        internal Transform(GameObject owner) => gameObject = owner;
        public Transform parent { get => parentTransform; set => SetParent(value); }
        public Vector3 position
        {
            // This ignores the parent's rotation and scale, which Unity applies to child
            // positions.
            get => parentTransform == null ? localPosition : parentTransform.position + localPosition;
            set => localPosition = parentTransform == null ? value : value - parentTransform.position;
        }
        // Keeps the world position, as Unity does.
        public void SetParent(Transform newParent)
        {
            Vector3 world = position;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            position = world;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal override void Copied(GameObject source) => started = false;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public static class StubEngine
    {
        // One entry of what a Repaint pass drew.
        public sealed class Drawn
        {
            public string Text, Kind;
            public Rect Screen, ScrollViewport;
            public bool Visible, Enabled;
            public override string ToString() => $"{Kind} \"{Text}\" {Screen}{(Visible ? "" : " hidden")}{(Enabled ? "" : " disabled")}";
        }
        public const float ScrollLine = 20f; // pixels that one wheel line scrolls
        internal static readonly List<GameObject> All = new List<GameObject>();
        public static GameObject PrefabRoot { get; } = InactiveRoot();
        public static IEnumerable<GameObject> Live => All.Where(g => g.activeInHierarchy).ToList();
        public static Vector2 MousePosition { get; set; } = new Vector2(-10000f, -10000f);
        public static List<Drawn> LastDrawn { get; } = new List<Drawn>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        private static readonly List<Event> events = new List<Event>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        private static GameObject InactiveRoot()
        {
            var root = new GameObject("PrefabRoot");
            root.SetActive(false);
            return root;
        }
        public static void PressKey(KeyCode key) => pressed.Add(key);
        public static void QueueMouseDown(Vector2 screenPoint) => events.Add(new Event(EventType.MouseDown, screenPoint, Vector2.zero));
        public static void QueueScroll(Vector2 screenPoint, float lines) => events.Add(new Event(EventType.ScrollWheel, screenPoint, new Vector2(0f, lines)));

        public static void Frame()
        {
            Time.unscaledTime += Time.deltaTime;
            Down.UnionWith(pressed);
            pressed.Clear();
            List<MonoBehaviour> live = All.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
            foreach (MonoBehaviour b in live) if (Alive(b) && !b.started) { b.started = true; Send(b, "Start"); }
            foreach (MonoBehaviour b in live) if (Alive(b)) Send(b, "Update");
            foreach (MonoBehaviour b in live) if (Alive(b)) Send(b, "LateUpdate");
            Gui.NewFrame();
            Pass(live, new Event(EventType.Layout, MousePosition, Vector2.zero));
            foreach (Event e in events.ToList()) Pass(live, e);
            events.Clear();
            LastDrawn.Clear();
            Pass(live, new Event(EventType.Repaint, MousePosition, Vector2.zero));
            Down.Clear();
        }
        private static bool Alive(MonoBehaviour b) => b && b.enabled && b.gameObject.activeInHierarchy;
        private static void Pass(List<MonoBehaviour> live, Event e)
        {
            foreach (MonoBehaviour b in live) if (Alive(b)) { Gui.Begin(b, e); Send(b, "OnGUI"); }
        }

        // Calls a message method (Awake, Start, Update, …) by name, as Unity does; an exception is logged, not thrown.
        internal static void Send(Component c, string message)
        {
            if (!messages.TryGetValue((c.GetType(), message), out MethodInfo method))
            {
                for (Type t = c.GetType(); method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(c.GetType(), message)] = method;
            }
            try { method?.Invoke(c, null); }
            catch (TargetInvocationException e) { System.Console.WriteLine($"[Error  :  Unity Log] {message} of {c}: {e.InnerException}"); }
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// Each frame takes a fixed 0.1 s here, whereas in Unity deltaTime is the measured frame
        /// time.
        /// </summary>
        public static float deltaTime { get; internal set; } = 0.1f;
    }

    /// <summary>
    /// The values are numbered in order here, unlike Unity's KeyCode, which uses character codes.
    /// </summary>
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, LeftShift, LeftControl, LeftAlt,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => StubEngine.Down.Contains(key);
    }

    public static class Random
    {
        private static System.Random random = new System.Random();
        public static void InitState(int seed) => random = new System.Random(seed);
        public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, Math.Max(minInclusive, maxExclusive));
        /// <summary>
        /// The value lies in [0, 1) here, whereas Unity's Random.value can also return 1.
        /// </summary>
        public static float value => (float)random.NextDouble();
    }

    public static class Screen
    {
        /// <summary>
        /// The width and height can be set here, whereas Unity's Screen.width and height are
        /// read-only.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }

    public static class Physics
    {
        /// <summary>
        /// This tests only each collider's position against the sphere and takes no layer mask,
        /// whereas Unity tests the collider's shape.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius) => StubEngine.Live
            .SelectMany(g => g.components.OfType<Collider>())
            .Where(c => c.enabled && Vector3.Distance(c.transform.position, position) <= radius).ToArray();
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Direct3D11, Vulkan, Metal }
}
