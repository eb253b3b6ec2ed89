// Stand-in for the Unity engine (UnityEngine), which cannot be had here: objects, GameObjects with
// components in a parent/child hierarchy (scripts wake when active), copies of prefabs (Instantiate),
// vectors, colours, time, keys and the engine's frame loop, which the host drives through EngineLoop.
// Only what Burrow and the other stand-ins call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Object compares by reference and counts a destroyed object as equal to null. A GameObject
    /// keeps its components and a Transform whose Children list forms the hierarchy. Every
    /// SetActive or SetParent calls Wake, which runs Awake on scripts that have not woken once
    /// their object is active in the hierarchy. Awake adds a script to EngineLoop's list, from
    /// which Frame calls Start and Update, and destroying a woken script removes it after calling
    /// OnDestroy. Instantiate builds the copy's root inactive through CloneTree, fills the copied
    /// fields, and only then activates it.
    /// </summary>
    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        internal bool destroyed;
        public string name { get; set; } = "";
        public int GetInstanceID() => id;
        public override string ToString() => name;
        public override bool Equals(object other) => other is Object o ? ReferenceEquals(this, o) : (other == null && destroyed);
        public override int GetHashCode() => id;
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Destroy takes effect at once in this stub, while Unity defers it until after the current
        /// frame's Update loop.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o)
        {
            if (!o) return;
            switch (o)
            {
                case GameObject go: go.DestroyTree(); break;
                case Component c: c.gameObject.RemoveComponent(c); break;
                default: o.destroyed = true; break;
            }
        }
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();

        /// <summary>
        /// A copy of a GameObject (or of the GameObject a component sits on) with its children, placed at
        /// the top of the scene. As in Unity, public fields of serializable types are copied (plain
        /// [Serializable] classes, arrays and lists deep, references into the copied tree re-pointed);
        /// other fields keep their initial values. Awake runs on the copy once it is built, if active.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = source.CloneTree(map);
            foreach (var pair in map.Where(p => p.Key is Component && !(p.Key is Transform)))
                foreach (FieldInfo field in pair.Key.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                    if (!field.IsNotSerialized && !field.IsInitOnly && Serialized(field.FieldType))
                        field.SetValue(pair.Value, Copy(field.GetValue(pair.Key), map));
            copy.SetActive(source.activeSelf);
            return (T)map[original];
        }
        public static T Instantiate<T>(T original, Vector3 position) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            Vector3 kept = source.transform.position;
            source.transform.position = position;
            try { return Instantiate(original); } finally { source.transform.position = kept; }
        }
        private static bool Serialized(Type type) =>
            type.IsValueType || type == typeof(string) || typeof(Object).IsAssignableFrom(type) ||
            (type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)
                ? Serialized(type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0])
                : type.IsClass && type.IsSerializable && !type.FullName.StartsWith("System.", StringComparison.Ordinal));
        private static object Copy(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _: return value;
                case Array array:
                    var arrayCopy = (Array)array.Clone();
                    for (int i = 0; i < array.Length; i++) arrayCopy.SetValue(Copy(array.GetValue(i), map), i);
                    return arrayCopy;
                case IList list:
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) listCopy.Add(Copy(item, map));
                    return listCopy;
            }
            Type type = value.GetType();
            if (type.IsValueType) return value;
            object copy = Activator.CreateInstance(type, true);
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsNotSerialized && Serialized(field.FieldType)) field.SetValue(copy, Copy(field.GetValue(value), map));
            return copy;
        }
    }

    /// <summary>Scripts with a lower order wake first when a built hierarchy becomes active.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool active = true;
        public GameObject() : this("GameObject") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Live.Add(this);
            transform = typeof(RectTransform).IsAssignableFrom(components.FirstOrDefault() ?? typeof(object)) || components.Contains(typeof(RectTransform))
                ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }
        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { active = value; Wake(); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type) && type.IsInstanceOfType(transform)) return transform;
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.RunAwake();
            return component;
        }
        // As in Unity, scripts on an inactive object wake when it first becomes active in the hierarchy.
        internal void Wake()
        {
            if (destroyed || !activeInHierarchy) return;
            foreach (MonoBehaviour behaviour in Components.OfType<MonoBehaviour>().Where(b => !b.awoken)
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0).ToArray())
                if (behaviour && !behaviour.awoken) behaviour.RunAwake();
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.Wake();
        }
        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name + (map.Count == 0 ? "(Clone)" : ""), transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            map[this] = copy;
            copy.active = map.Count > 1 && active;
            copy.transform.position = transform.position;
            copy.transform.localScale = transform.localScale;
            map[transform] = copy.transform;
            foreach (Component c in Components.Where(c => !(c is Transform)))
            {
                var component = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(component);
                map[c] = component;
            }
            foreach (Transform child in transform.Children) child.gameObject.CloneTree(map).transform.SetParent(copy.transform);
            return copy;
        }
        internal void Attach(Component component) { component.gameObject = this; component.name = name; Components.Add(component); }
        internal void RemoveComponent(Component component)
        {
            if (!Components.Remove(component)) return;
            component.destroyed = true;
            if (component is MonoBehaviour behaviour && behaviour.awoken) behaviour.RunOnDestroy();
        }
        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in Components.ToArray()) if (!(c is Transform)) RemoveComponent(c);
            transform.SetParent(null);
            transform.destroyed = true;
            destroyed = true;
            Live.Remove(this);
        }
        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }
        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(Components.OfType<T>());
            foreach (Transform child in transform.Children) child.gameObject.Collect(found, includeInactive);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 position;
        public Vector3 localScale = new Vector3(1, 1, 1);
        public void SetParent(Transform newParent) => SetParent(newParent, true);
        /// <summary>
        /// worldPositionStays is ignored and position is left as it was, so false acts like true
        /// here. In Unity, false keeps the local position, and the world position then moves with
        /// the new parent.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
            gameObject?.Wake();
        }
        /// <summary>
        /// Only a direct child with exactly this name is found, while Unity's Find also follows a
        /// path through descendants separated by '/'.
        /// </summary>
        public Transform Find(string childName) => Children.FirstOrDefault(c => c.name == childName);
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta, anchorMin, anchorMax, pivot, anchoredPosition;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => this && enabled && gameObject.activeInHierarchy;
    }

    /// <summary>
    /// A script. Awake runs when it is added, Start once before its first Update, Update each frame
    /// while it is active, OnDestroy when it is destroyed: as EngineLoop calls them.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool started, awoken;
        /// <summary>
        /// Unity also calls OnEnable after Awake and OnDisable when a script is deactivated, but
        /// this stub calls neither.
        /// </summary>
        internal void RunAwake() { awoken = true; EngineLoop.Behaviours.Add(this); EngineLoop.Call(this, "Awake"); }
        internal void RunOnDestroy() { EngineLoop.Behaviours.Remove(this); EngineLoop.Call(this, "OnDestroy"); }
    }

    /// <summary>The engine's frame loop, driven by the host: one call a frame.</summary>
    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        public static void Frame(float seconds)
        {
            Time.Advance(seconds);
            // Update runs in the order scripts awoke, not by DefaultExecutionOrder as in Unity,
            // where that order also applies to Update.
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (!behaviour.isActiveAndEnabled) continue;
                if (!behaviour.started) { behaviour.started = true; Call(behaviour, "Start"); }
                if (behaviour) Call(behaviour, "Update");
            }
            Input.EndFrame();
        }
        internal static void Call(MonoBehaviour behaviour, string method)
        {
            var info = behaviour.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { info?.Invoke(behaviour, null); }
            catch (System.Reflection.TargetInvocationException e) { throw e.InnerException ?? e; }
        }
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float unscaledTime => (float)realtimeSinceStartupAsDouble;
        public static float time => (float)realtimeSinceStartupAsDouble;
        /// <summary>
        /// Both clocks advance only by the seconds passed to EngineLoop.Frame. In Unity, time
        /// follows the time scale and realtimeSinceStartup follows the real clock.
        /// </summary>
        public static double realtimeSinceStartupAsDouble { get; private set; }
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        internal static void Advance(float seconds) { frameCount++; realtimeSinceStartupAsDouble += seconds; }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, Mouse0, Mouse1, Mouse2
    }

    /// <summary>Key state, which the host sets: a key set down counts as pressed for the next frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed) { if (held.Add(key)) down.Add(key); }
            else held.Remove(key);
        }
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        internal static void EndFrame() => down.Clear();
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public override string ToString() => $"({x}, {y})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        /// <summary>
        /// The comparison is exact, unlike Unity's Vector3 ==, which also counts nearly equal
        /// vectors as equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float v) => Math.Abs(v);
        public static int Abs(int v) => Math.Abs(v);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    /// <summary>An image; the stand-in holds no pixels, only a name.</summary>
    public sealed class Sprite : Object
    {
        public static Sprite Create(string name) => new Sprite { name = name };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { name = texture.name };
    }

    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public int width { get; }
        public int height { get; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
}
