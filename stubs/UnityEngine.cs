/*
 * Stands in for the Unity engine: a plain stand-in that lets the mod's code run on a machine
 * without Unity, not a rebuild of Unity. It keeps objects with identity (a destroyed one equals
 * null), GameObjects with components and a parent chain, Instantiate as a fresh copy of a
 * hierarchy, and a frame runner the host calls (EngineLoop.Step: time, Start, Update, one OnGUI
 * pass). Physics is axis-aligned boxes over the live colliders. IMGUI draws nothing: GUIRecorder
 * records each control of a pass and lets the host click, type and drag. Maths, animation clips
 * and overrides, line renderers and materials keep just the state the mod reads back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off }
}

namespace UnityEngine
{
    // ------------------------------------------------------------------ objects

    public class Object
    {
        private static int lastId;
        private readonly int id = ++lastId;
        private string objectName;
        internal bool dead;                  // set by Destroy; == null from then on

        public virtual string name { get { return objectName; } set { objectName = value; } }

        public int GetInstanceID() => id;

        /// <summary>
        /// Destruction happens at once here: by the time Destroy returns, the object compares equal
        /// to null and its OnDestroy has run. Unity waits until after the current frame's update
        /// loop before it destroys anything.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) { return; }
            if (obj is GameObject go) { go.DestroyTree(); return; }
            var c = obj as Component;
            if (c == null) { obj.dead = true; return; }
            // Still alive while its OnDestroy runs, as in Unity.
            if (!c.gameObject.isPrefab) { (c as MonoBehaviour)?.RunMessage("OnDestroy"); }
            c.gameObject.components.Remove(c);
            EngineLoop.components.Remove(c);
            c.dead = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // Nothing here loads scenes, so every object already lives until it is destroyed;
            // EngineLoop.Reset is a fresh start and clears these as well.
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var comp = original as Component;
            var source = comp != null ? comp.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<Object, Object>();
            var pairs = new List<KeyValuePair<Component, Component>>();
            var root = CloneTree(source, source, null, position, rotation, map, pairs);
            root.name = source.name + "(Clone)";

            foreach (var p in pairs)
            {
                p.Value.CopyState(p.Key);
                // Only public instance fields are copied. Unity also copies private fields marked
                // SerializeField, and it gives the clone its own copy of a nested serializable
                // class. Here the clone gets the same object by reference, unless that object is
                // one of the copied engine objects or a List.
                foreach (var f in p.Key.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    // Fields of the engine's own base classes, read-only and non-serialized ones
                    // are not part of what a prefab carries, nor are sets and dictionaries; a list
                    // is copied into a list of the clone's own.
                    var ft = f.FieldType;
                    bool list = ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>);
                    if (f.IsInitOnly || f.IsNotSerialized || (f.DeclaringType.Namespace ?? "").StartsWith("UnityEngine")
                        || (ft.IsGenericType && !list)) { continue; }
                    var v = f.GetValue(p.Key);
                    if (v is Object o && map.TryGetValue(o, out var counterpart)) { v = counterpart; }
                    else if (list && v != null) { v = Activator.CreateInstance(ft, v); }
                    f.SetValue(p.Value, v);
                }
            }
            // Awake only once the whole copy stands, parents first.
            foreach (var p in pairs) { if (!p.Value.dead) { (p.Value as MonoBehaviour)?.RunMessage("Awake"); } }
            return comp != null ? (T)map[comp] : (T)(Object)root;
        }

        private static GameObject CloneTree(GameObject s, GameObject sourceRoot, Transform parent, Vector3 position,
            Quaternion rotation, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var c = new GameObject(s.name) { layer = s.layer };
            var t = c.transform;
            // Each descendant keeps its offset from the source root without rotating it, and it
            // keeps its own source rotation, so the rotation passed in turns only the root. In
            // Unity the whole hierarchy turns with the root, the children's offsets included.
            t.position = position + (s.transform.position - sourceRoot.transform.position);
            t.rotation = s == sourceRoot ? rotation : s.transform.rotation;
            t.localScale = s.transform.localScale;
            if (parent != null) { t.SetParent(parent); }
            map[s] = c;
            map[s.transform] = t;
            foreach (var sc in s.components)
            {
                if (sc is Transform) { continue; }
                var nc = c.Attach((Component)Activator.CreateInstance(sc.GetType(), true));
                map[sc] = nc;
                pairs.Add(new KeyValuePair<Component, Component>(sc, nc));
            }
            foreach (var child in s.transform.children) { CloneTree(child.gameObject, sourceRoot, t, position, rotation, map, pairs); }
            return c;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            IEnumerable<Object> live = typeof(Component).IsAssignableFrom(typeof(T)) ? EngineLoop.components.Cast<Object>() : EngineLoop.objects;
            return live.OfType<T>().ToArray();
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xMissing = (object)x == null, yMissing = (object)y == null;
            // A destroyed object equals null, but two real objects compare by identity.
            if (xMissing || yMissing) { return (xMissing || x.dead) && (yMissing || y.dead); }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => (object)exists != null && !exists.dead;

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => id;
    }

    public enum FindObjectsSortMode { None }

    public sealed class GameObject : Object
    {
        internal readonly bool isPrefab;
        internal readonly List<Component> components = new List<Component>();
        private bool dying;

        public Transform transform { get; }
        public int layer { get; set; }

        public GameObject(string name) : this(name, false) { }

        /// A prefab is an asset: never Awake/Start/Update/OnGUI, not in physics, not found by FindObjectsByType.
        internal GameObject(string name, bool prefab)
        {
            this.name = name;
            isPrefab = prefab;
            if (!prefab) { EngineLoop.objects.Add(this); }
            transform = (Transform)Attach(new Transform());
        }

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (!isPrefab) { EngineLoop.components.Add(c); }
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type t)
        {
            var c = Attach((Component)Activator.CreateInstance(t, true));
            // Unity sends OnEnable straight after Awake to an active object. This stub sends only
            // Awake, both here and in Instantiate.
            if (!isPrefab) { (c as MonoBehaviour)?.RunMessage("Awake"); }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) { return found; }
            }
            return default(T);
        }

        // Every object here is active, so includeInactive changes nothing.
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentInChildren<T>();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        /// Self first, then the children depth-first.
        public T[] GetComponentsInChildren<T>() => Tree().SelectMany(g => g.components.OfType<T>()).ToArray();

        /// This object and all below it, depth-first.
        internal List<GameObject> Tree()
        {
            var all = new List<GameObject> { this };
            foreach (var child in transform.children) { all.AddRange(child.gameObject.Tree()); }
            return all;
        }

        internal void DestroyTree()
        {
            if (dying) { return; }
            var all = Tree();
            foreach (var g in all) { g.dying = true; }
            transform.parent?.children.Remove(transform);
            // OnDestroy first, while everything is still alive; then all of it goes at once.
            foreach (var g in all)
            {
                if (g.isPrefab) { continue; }
                foreach (var c in g.components.ToArray()) { if (!c.dead) { (c as MonoBehaviour)?.RunMessage("OnDestroy"); } }
            }
            foreach (var g in all)
            {
                foreach (var c in g.components) { c.dead = true; EngineLoop.components.Remove(c); }
                g.dead = true;
                EngineLoop.objects.Remove(g);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        /// A component's name is its GameObject's name.
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        /// Instantiate: the engine's own component types copy their state from the original here.
        internal virtual void CopyState(Component from) { }
    }

    public class MonoBehaviour : Component
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool started;

        /// The engine's message methods (Awake, Start, Update, OnGUI, OnDestroy), any access, on the type or a base.
        internal MethodInfo MessageMethod(string message)
        {
            var type = GetType();
            if (messages.TryGetValue((type, message), out var m)) { return m; }
            for (var t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            }
            messages[(type, message)] = m;
            return m;
        }

        internal void RunMessage(string message)
        {
            var m = MessageMethod(message);
            if (m == null) { return; }
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform() { }

        /// World position, kept per object: children do not follow a moved parent.
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;
        public Transform parent { get; private set; }

        public void SetParent(Transform p)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }
    }

    // ------------------------------------------------------------------ frame runner

    public static class EngineLoop
    {
        /// Live scene objects and components, in creation order (prefabs are not here).
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();

        public static void Step(float dt)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.clock += dt;
            var live = components.OfType<MonoBehaviour>().ToList();
            // Start once, before a behaviour's first Update; a behaviour destroyed meanwhile is skipped.
            foreach (var b in live.Where(b => !b.dead && !b.started)) { b.started = true; b.RunMessage("Start"); }
            foreach (var b in live.Where(b => !b.dead)) { b.RunMessage("Update"); }
            GUIRecorder.Pass(live);
            Input.down.Clear();
            GUIRecorder.EndFrame();
        }

        /// Destroys every live scene object and clears input and GUI state; prefabs and time stay.
        public static void Reset()
        {
            foreach (var g in objects.ToArray()) { Object.Destroy(g); }
            Input.down.Clear();
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
            GUIRecorder.Clear();
        }
    }

    // ------------------------------------------------------------------ time, screen, input

    public static class Time
    {
        internal static double clock;        // simulated seconds; nothing reads the wall clock

        public static float time => (float)clock;
        public static float unscaledTime => (float)clock;
        /// <summary>
        /// In Unity, realtimeSinceStartup follows the real clock and unscaledTime ignores
        /// timeScale. Here all of these read the same simulated sum of the steps.
        /// </summary>
        public static float realtimeSinceStartup => (float)clock;
        public static double realtimeSinceStartupAsDouble => clock;
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Unity reports the size of the actual window or screen. Here it is always 1920 by 1080.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        LeftShift, LeftAlt, LeftControl, Mouse0,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        /// Host: the key is down during the next frame only.
        public static void PressKey(KeyCode k) => down.Add(k);

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        /// <summary>
        /// In Unity, GetKey stays true on every frame a key is held, while GetKeyDown is true only
        /// on the frame it is pressed. Here both read the same set, which holds a pressed key for
        /// one frame only.
        /// </summary>
        public static bool GetKey(KeyCode key) => down.Contains(key);

        /// Button 0 is held on the frame of a pending drag.
        public static bool GetMouseButton(int button) => button == 0 && GUIRecorder.drag.HasValue;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; }
        /// <summary>
        /// Unity starts with the cursor visible and lockState None. Here the cursor starts hidden
        /// and locked, and EngineLoop.Reset puts it back that way.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
    }

    public static class Random
    {
        private static readonly System.Random rng = new System.Random(20240611);   // fixed, so runs repeat

        public static int Range(int minInclusive, int maxExclusive) =>
            minInclusive < maxExclusive ? rng.Next(minInclusive, maxExclusive) : minInclusive;

        /// <summary>
        /// Unity's float Range can return maxInclusive itself. NextDouble stays below 1, so here
        /// the result stays below maxInclusive whenever min is less than max.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (float)rng.NextDouble() * (maxInclusive - minInclusive);

        public static float value => (float)rng.NextDouble();

        /// Points of the cube around the sphere, drawn until one falls inside it.
        public static Vector3 insideUnitSphere
        {
            get
            {
                var v = new Vector3(1f, 1f, 1f);
                while (v.sqrMagnitude > 1f) { v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); }
                return v;
            }
        }
    }

    public struct Mathf
    {
        public const float PI = (float)Math.PI;

        public static float Abs(float f) => Math.Abs(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(params int[] values) => values.Length == 0 ? 0 : values.Min();
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        /// Halves go to the even neighbour, as in Unity (2.5 → 2, 3.5 → 4).
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Round(float f) => (float)Math.Round(f);
    }

    // ------------------------------------------------------------------ maths

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        /// A vector too short to have a direction gives zero.
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public void Normalize() => this = normalized;

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Cross(Vector3 lhs, Vector3 rhs) =>
            new Vector3(lhs.y * rhs.z - lhs.z * rhs.y, lhs.z * rhs.x - lhs.x * rhs.z, lhs.x * rhs.y - lhs.y * rhs.x);
        public static float Dot(Vector3 lhs, Vector3 rhs) => lhs.x * rhs.x + lhs.y * rhs.y + lhs.z * rhs.z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        /// Equal when closer than about 1e-5, as in Unity.
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override bool Equals(object other) => other is Vector3 v && x == v.x && y == v.y && z == v.z;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        public override string ToString() =>
            "(" + x.ToString("F1", CultureInfo.InvariantCulture) + ", " + y.ToString("F1", CultureInfo.InvariantCulture)
            + ", " + z.ToString("F1", CultureInfo.InvariantCulture) + ")";
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public float xMax => x + width;
        public float yMax => y + height;
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        /// The rotation whose forward is `forward` and whose up leans to `up`. A zero forward gives identity
        /// (Unity warns and does the same).
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            var f = forward.normalized;
            if (f.sqrMagnitude == 0f) { return identity; }
            var r = Vector3.Cross(up, f);
            // Looking along `up` itself: any side axis will do.
            if (r.sqrMagnitude < 1e-10f) { r = Vector3.Cross(Math.Abs(f.x) < 0.9f ? Vector3.right : Vector3.forward, f); }
            r = r.normalized;
            var u = Vector3.Cross(f, r);
            // Rotation matrix with columns r, u, f, turned into a quaternion.
            float m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z;
            float trace = m00 + m11 + m22;
            // The largest of w, x, y, z is found first, so the division stays well away from zero.
            float s;
            if (trace > 0f)
            {
                s = (float)Math.Sqrt(trace + 1f) * 2f;
                return new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            if (m00 > m11 && m00 > m22)
            {
                s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f;
                return new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            if (m11 > m22)
            {
                s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f;
                return new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            s = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f;
            return new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var axis = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(axis, v) * 2f;
            return v + t * q.w + Vector3.Cross(axis, t);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Bounds
    {
        private Vector3 middle;
        private Vector3 half;

        public Bounds(Vector3 center, Vector3 size) { middle = center; half = size * 0.5f; }

        public Vector3 center => middle;
        public Vector3 size => half * 2f;
        public Vector3 extents => half;
        public Vector3 min => middle - half;
        public Vector3 max => middle + half;

        public void Encapsulate(Bounds bounds)
        {
            Vector3 lo = min, hi = max, blo = bounds.min, bhi = bounds.max;
            lo = new Vector3(Math.Min(lo.x, blo.x), Math.Min(lo.y, blo.y), Math.Min(lo.z, blo.z));
            hi = new Vector3(Math.Max(hi.x, bhi.x), Math.Max(hi.y, bhi.y), Math.Max(hi.z, bhi.z));
            middle = (lo + hi) * 0.5f;
            half = (hi - lo) * 0.5f;
        }

        /// The point itself when inside, else the nearest point on the box.
        public Vector3 ClosestPoint(Vector3 point) => new Vector3(Mathf.Clamp(point.x, min.x, max.x),
            Mathf.Clamp(point.y, min.y, max.y), Mathf.Clamp(point.z, min.z, max.z));

        /// Inside, or on the surface: the closest point is the point itself.
        public bool Contains(Vector3 point) => ClosestPoint(point).Equals(point);
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }

        public Vector3 origin { get; }
        public Vector3 direction { get; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    // ------------------------------------------------------------------ physics

    public struct LayerMask
    {
        /// <summary>
        /// Only the names in this table are known, and any other name gives -1. Unity reads the
        /// layer names from the project's settings.
        /// </summary>
        private static readonly Dictionary<string, int> layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "TransparentFX", 1 }, { "Ignore Raycast", 2 }, { "Water", 4 }, { "UI", 5 },
            { "character", 9 }, { "piece", 10 }, { "terrain", 11 }, { "item", 12 }, { "static_solid", 15 },
            { "Default_small", 16 },
        };

        public static int NameToLayer(string name) => layers.TryGetValue(name, out var layer) ? layer : -1;

        /// Unknown names add nothing.
        public static int GetMask(params string[] names) =>
            names.Select(NameToLayer).Where(layer => layer >= 0).Aggregate(0, (mask, layer) => mask | 1 << layer);
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        /// Live, enabled colliders on a layer of the mask whose box comes within radius; one entry each.
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Candidates(layerMask, queryTriggerInteraction)
                .Where(c => (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius)
                .ToArray();

        /// True when the segment crosses any such box.
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Candidates(layerMask, queryTriggerInteraction)
                .Any(c => Slab(c.bounds, start, end - start, out float near, out float far) && near <= 1f && far >= 0f);

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction qti) =>
            EngineLoop.components.OfType<Collider>()
                .Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0
                    && !(c.isTrigger && qti == QueryTriggerInteraction.Ignore));

        /// Where the line origin + t·dir is inside the box: from t = near to t = far.
        internal static bool Slab(Bounds b, Vector3 origin, Vector3 dir, out float near, out float far)
        {
            near = float.NegativeInfinity;
            far = float.PositiveInfinity;
            Vector3 lo = b.min, hi = b.max;
            float[] o = { origin.x, origin.y, origin.z }, d = { dir.x, dir.y, dir.z };
            float[] l = { lo.x, lo.y, lo.z }, h = { hi.x, hi.y, hi.z };
            for (int i = 0; i < 3; i++)
            {
                // Parallel to this pair of faces: inside between them all along, or never.
                if (d[i] == 0f) { if (o[i] < l[i] || o[i] > h[i]) { return false; } continue; }
                float t1 = (l[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            return near <= far;
        }
    }

    /// Every collider is an axis-aligned box at the object's position; rotation is ignored.
    public class Collider : Component
    {
        internal Vector3 boxCenter;
        internal Vector3 boxSize = new Vector3(1f, 1f, 1f);

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Bounds bounds => new Bounds(transform.position + boxCenter, boxSize);

        /// This collider only. A ray that starts inside the box does not hit it, as in Unity.
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            if (!enabled || !Physics.Slab(bounds, ray.origin, ray.direction, out float near, out float far)) { return false; }
            if (near < 0f || near > maxDistance) { return false; }
            hitInfo = new RaycastHit { point = ray.origin + ray.direction * near, distance = near };
            return true;
        }

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        internal override void CopyState(Component from)
        {
            var c = (Collider)from;
            enabled = c.enabled;
            isTrigger = c.isTrigger;
            boxCenter = c.boxCenter;
            boxSize = c.boxSize;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get { return boxCenter; } set { boxCenter = value; } }
        public Vector3 size { get { return boxSize; } set { boxSize = value; } }
    }

    public class MeshCollider : Collider
    {
        public bool convex { get; set; }

        internal override void CopyState(Component from)
        {
            base.CopyState(from);
            convex = ((MeshCollider)from).convex;
        }
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Nothing here moves the object by its velocity, and no gravity or collision acts on it.
        /// The property only holds what was last set.
        /// </summary>
        public Vector3 velocity { get; set; }
        /// <summary>
        /// Unity works out the centre of mass from the attached colliders, or from a set
        /// centerOfMass. Here it is simply the object's position.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;

        internal override void CopyState(Component from) => velocity = ((Rigidbody)from).velocity;
    }

    // ------------------------------------------------------------------ rendering

    public class Renderer : Component
    {
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
        /// <summary>
        /// In Unity, the first read of material gives this renderer its own copy of the shared
        /// material. Here the same Material object is returned and is also handed to clones by
        /// CopyState, so a colour set through one renderer shows on every renderer that shares it.
        /// </summary>
        public Material material { get; set; }

        internal override void CopyState(Component from)
        {
            var r = (Renderer)from;
            shadowCastingMode = r.shadowCastingMode;
            receiveShadows = r.receiveShadows;
            material = r.material;
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;

        /// Growing keeps the points already set; new ones start at zero.
        public int positionCount { get { return points.Length; } set { Array.Resize(ref points, value); } }

        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];

        internal override void CopyState(Component from)
        {
            base.CopyState(from);
            var l = (LineRenderer)from;
            useWorldSpace = l.useWorldSpace;
            loop = l.loop;
            widthMultiplier = l.widthMultiplier;
            points = (Vector3[])l.points.Clone();
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> builtIn = new Dictionary<string, Shader>();
        private static readonly string[] names = { "Sprites/Default", "Standard", "Particles/Standard Unlit" };

        internal Shader(string name) { this.name = name; }

        /// The built-in shader of that name, the same object every time; null for any other name.
        public static Shader Find(string name)
        {
            if (!names.Contains(name)) { return null; }
            if (!builtIn.TryGetValue(name, out var s)) { builtIn[name] = s = new Shader(name); }
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; set; }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }

        /// Every shader here has _Color; the particle shaders also tint through _TintColor.
        public bool HasProperty(string name) =>
            name == "_Color" || (name == "_TintColor" && shader != null && shader.name.StartsWith("Particles/"));

        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : default(Color);
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        private readonly Color[] pixels;

        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }

        public int width { get; }
        public int height { get; }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public Color GetPixel(int x, int y) => pixels[y * width + x];

        public void Apply()
        {
            // Unity uploads the pixels to the graphics card here; nothing is drawn in this stand-in.
        }
    }

    public class Sprite : Object { }

    // ------------------------------------------------------------------ animation

    public sealed class AnimationClip : Object
    {
        /// <summary>
        /// Unity's getter returns a copy of the events array, so a change counts only once the
        /// array is assigned back. Here the same array comes back, so changing an element in place
        /// changes the clip.
        /// </summary>
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
    }

    public sealed class AnimationEvent
    {
        public string functionName { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        private readonly AnimationClip[] clips;

        internal RuntimeAnimatorController(AnimationClip[] clips) { this.clips = clips; }

        public virtual AnimationClip[] animationClips => clips;
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly Dictionary<AnimationClip, AnimationClip> overrides = new Dictionary<AnimationClip, AnimationClip>();

        /// Built on the clips of the given controller, none of them overridden yet.
        public AnimatorOverrideController(RuntimeAnimatorController controller) : base(controller.animationClips) { }

        /// The base clips, each with its override put in its place.
        public override AnimationClip[] animationClips =>
            base.animationClips.Select(c => overrides.TryGetValue(c, out var o) ? o : c).ToArray();

        /// One (original, override or null) pair per clip of the base controller.
        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            overrides.Clear();
            overrides.AddRange(base.animationClips.Select(c =>
                new KeyValuePair<AnimationClip, AnimationClip>(c, this.overrides.TryGetValue(c, out var o) ? o : null)));
        }

        /// A null override takes the clip back to its original.
        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            foreach (var p in overrides)
            {
                if (p.Value != null) { this.overrides[p.Key] = p.Value; }
                else { this.overrides.Remove(p.Key); }
            }
        }
    }

    public class Animator : Component
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        internal override void CopyState(Component from) => runtimeAnimatorController = ((Animator)from).runtimeAnimatorController;
    }

    // ------------------------------------------------------------------ IMGUI

    public static class GUI
    {
        private static GUISkin defaultSkin;

        public delegate void WindowFunction(int id);

        public static GUISkin skin => defaultSkin ?? (defaultSkin = new GUISkin());

        public static bool enabled { get { return GUIRecorder.enabled; } set { GUIRecorder.enabled = value; } }
        public static string tooltip => GUIRecorder.tooltip;

        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent title, GUIStyle style) =>
            GUIRecorder.Window(id, clientRect, func, title);

        public static void BringWindowToFront(int windowID)
        {
            // Nothing is drawn on top of anything here: the recorded order is the draw order.
        }

        public static void DragWindow(Rect position) => GUIRecorder.dragWindow = true;

        public static void Label(Rect position, string text, GUIStyle style) => GUIRecorder.Record("label", new GUIContent(text));
        public static void Label(Rect position, GUIContent content, GUIStyle style) => GUIRecorder.Record("label", content);
    }

    public class GUISkin : Object
    {
        internal GUISkin() { }

        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle();
        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle textField { get; } = new GUIStyle();
        public GUIStyle window { get; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; } = new GUIStyle();
        public GUIStyle scrollView { get; } = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    /// No layout is computed: the groups only bracket controls, which are recorded in draw order.
    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }

        /// <summary>
        /// The position comes back exactly as given, so nothing ever scrolls here. Unity returns
        /// the position moved by the user's scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background, params GUILayoutOption[] options) =>
            scrollPosition;

        public static void EndScrollView() { }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUIRecorder.Record("label", new GUIContent(text));
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUIRecorder.Record("label", content);

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUIRecorder.Button(new GUIContent(text), style);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUIRecorder.Button(content, style);

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) =>
            GUIRecorder.TextField(text, maxLength);

        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, MiddleCenter }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            wordWrap = other.wordWrap;
            richText = other.richText;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
        }

        public static GUIStyle none { get; } = new GUIStyle();

        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal { get; set; } = new GUIStyleState();

        /// An estimate: lines of text (wrapped to the width when wordWrap is on) times the line height, plus padding.
        public float CalcHeight(GUIContent content, float width)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            var text = richText ? GUIRecorder.Plain(content.text) : content.text ?? "";
            int perLine = Math.Max(1, (int)((width - padding.left - padding.right) / (size * 0.55f)));
            int lines = text.Split('\n').Sum(part => wordWrap ? Math.Max(1, (part.Length + perLine - 1) / perLine) : 1);
            return lines * size * 1.3f + padding.top + padding.bottom;
        }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public class GUIContent
    {
        public GUIContent(string text) : this(text, "") { }

        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }

        public static GUIContent none { get; } = new GUIContent("");

        public string text { get; set; }
        public string tooltip { get; set; }
    }

    public sealed class Event
    {
        public static Event current { get; } = new Event();

        /// The pointer, local to the window being drawn.
        public Vector2 mousePosition =>
            new Vector2(GUIRecorder.pointer.x - GUIRecorder.origin.x, GUIRecorder.pointer.y - GUIRecorder.origin.y);
    }

    /// Records what each OnGUI pass draws, for the host to print, and carries the host's
    /// click, typing and drag into the next pass.
    public static class GUIRecorder
    {
        public sealed class Control
        {
            public string Kind;
            public string Text;
            public string Tooltip;
            public bool Enabled;
            public bool Bold;            // drawn in a bold style, as a chosen or main button is
            public int Window;
        }

        private static readonly Regex Tags = new Regex(@"</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);
        private static readonly StringComparer Same = StringComparer.OrdinalIgnoreCase;

        private static List<Control> pass = new List<Control>();
        private static readonly Dictionary<string, int> buttonsSeen = new Dictionary<string, int>(Same);
        private static string pointedText;           // the button the pointer rests on: its plain text ...
        private static int pointedNth;               // ... and which of the buttons with that text
        private static bool clicked;
        private static string typed;
        private static bool dragUsed;
        internal static Vector2? drag;
        internal static bool dragWindow;
        internal static bool enabled = true;
        internal static string tooltip = "";
        internal static int window;
        internal static Vector2 origin;
        internal static Vector2 pointer = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);

        public static IReadOnlyList<Control> LastPass { get; private set; } = new List<Control>();
        public static string LastTooltip { get; private set; } = "";

        public static string Plain(string text) => Tags.Replace(text ?? "", "").Trim();

        /// Picks a button of the last pass by its text (exact, else prefix; case ignored); it fires on the next pass.
        public static bool Click(string text, int nth = 1)
        {
            var buttons = LastPass.Where(c => c.Kind == "button").ToList();
            var hits = buttons.Where(c => Same.Equals(Plain(c.Text), text)).ToList();
            if (hits.Count == 0) { hits = buttons.Where(c => Plain(c.Text).StartsWith(text, StringComparison.OrdinalIgnoreCase)).ToList(); }
            if (nth < 1 || nth > hits.Count) { return false; }
            var hit = hits[nth - 1];
            pointedText = Plain(hit.Text);
            pointedNth = buttons.TakeWhile(c => c != hit).Count(c => Same.Equals(Plain(c.Text), pointedText)) + 1;
            clicked = true;
            return true;
        }

        /// The first text field of the next pass returns this text.
        public static void Type(string text) => typed = text;

        /// Next frame: mouse button 0 held, the first window that calls DragWindow moved by (dx, dy).
        public static void Drag(float dx, float dy)
        {
            drag = new Vector2(dx, dy);
            pointer = new Vector2(pointer.x + dx, pointer.y + dy);
        }

        internal static Control Record(string kind, GUIContent content)
        {
            var c = new Control { Kind = kind, Text = content.text ?? "", Tooltip = content.tooltip ?? "", Enabled = enabled, Window = window };
            pass.Add(c);
            return c;
        }

        internal static bool Button(GUIContent content, GUIStyle style)
        {
            var c = Record("button", content);
            c.Bold = style != null && (style.fontStyle == FontStyle.Bold || style.fontStyle == FontStyle.BoldAndItalic);
            var plain = Plain(c.Text);
            buttonsSeen.TryGetValue(plain, out int n);
            buttonsSeen[plain] = ++n;
            if (pointedText == null || !Same.Equals(plain, pointedText) || n != pointedNth) { return false; }
            tooltip = c.Tooltip;
            if (!clicked) { return false; }
            clicked = false;
            return c.Enabled;
        }

        internal static string TextField(string text, int maxLength)
        {
            var result = text;
            if (typed != null)
            {
                if (enabled) { result = typed.Length > maxLength ? typed.Substring(0, maxLength) : typed; }
                typed = null;
            }
            Record("field", new GUIContent(result));
            return result;
        }

        internal static Rect Window(int id, Rect rect, GUI.WindowFunction func, GUIContent title)
        {
            var c = Record("window", title);
            c.Window = id;
            window = id;
            origin = new Vector2(rect.x, rect.y);
            dragWindow = false;
            func(id);
            window = 0;
            origin = Vector2.zero;
            if (!dragWindow || !drag.HasValue || dragUsed) { return rect; }
            dragUsed = true;
            return new Rect(rect.x + drag.Value.x, rect.y + drag.Value.y, rect.width, rect.height);
        }

        /// One OnGUI pass over the live behaviours that have OnGUI.
        internal static void Pass(List<MonoBehaviour> behaviours)
        {
            pass = new List<Control>();
            buttonsSeen.Clear();
            tooltip = "";
            foreach (var b in behaviours)
            {
                if (b.dead || b.MessageMethod("OnGUI") == null) { continue; }
                enabled = true;
                b.RunMessage("OnGUI");
            }
            enabled = true;
            LastPass = pass;
            LastTooltip = tooltip;
        }

        internal static void EndFrame()
        {
            clicked = false;
            typed = null;
            drag = null;
            dragUsed = false;
        }

        internal static void Clear()
        {
            EndFrame();
            pass = new List<Control>();
            LastPass = pass;
            LastTooltip = tooltip = "";
            pointedText = null;
            enabled = true;
            pointer = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        }
    }
}
