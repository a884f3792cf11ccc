/*
 * Stand-in for the Unity engine, which is not served here. It holds only what the plug-in uses:
 * value types with real arithmetic, a plain object and component model, and a frame loop
 * (PlayerLoop.Step) that plays the engine's part: Awake on AddComponent, then Start, FixedUpdate,
 * Update, coroutines, LateUpdate and OnGUI for every live behaviour. The world is a flat ground
 * plane at y = 0: rays and casts meet it and the bounds boxes of the colliders placed on it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) { this.x = x; this.y = y; z = 0f; }
        public float this[int i]
        {
            get => i == 0 ? x : i == 1 ? y : z;
            set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; }
        }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() { this = normalized; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 o) => this == o;
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 MoveTowards(Vector3 a, Vector3 b, float maxStep)
        {
            Vector3 d = b - a; float m = d.magnitude;
            return m <= maxStep || m < 1e-6f ? b : a + d / m * maxStep;
        }
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 n = axis.normalized; float h = angle * Mathf.Deg2Rad * 0.5f; float s = (float)Math.Sin(h);
            return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(h));
        }
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
        /// <summary>Yaw only: the stand-in's creatures turn about the vertical axis.</summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            if (forward.x * forward.x + forward.z * forward.z < 1e-10f) return identity;
            return AngleAxis((float)Math.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, Vector3.up);
        }
        /// <summary>
        /// The up argument is ignored, unlike Unity, which uses it to set the roll, so the result
        /// is always a turn about the vertical axis.
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 up) => LookRotation(forward);
        /// <summary>
        /// Only the yaw comes back, from 0 to 360, and x and z are always 0, unlike Unity, which
        /// also returns pitch and roll.
        /// </summary>
        public Vector3 eulerAngles => new Vector3(0f, (Mathf.Atan2(2f * (w * y + x * z), 1f - 2f * (y * y + x * x)) * Mathf.Rad2Deg + 360f) % 360f, 0f);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
        /// <summary>
        /// Blends the two forward directions in a straight line and turns toward the blend, so any
        /// pitch or roll is lost, unlike Unity, which interpolates the full rotation along an arc.
        /// </summary>
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => LookRotation(Vector3.Lerp(a * Vector3.forward, b * Vector3.forward, t));
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object o) => o is Color c && c == this;
        public override int GetHashCode() => r.GetHashCode() ^ g.GetHashCode() ^ b.GetHashCode() ^ a.GetHashCode();
        public override string ToString() => $"RGBA({r:F2}, {g:F2}, {b:F2}, {a:F2})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public Vector3 ClosestPoint(Vector3 p) => new Vector3(
            Mathf.Clamp(p.x, min.x, max.x), Mathf.Clamp(p.y, min.y, max.y), Mathf.Clamp(p.z, min.z, max.z));
        public float SqrDistance(Vector3 p) => (ClosestPoint(p) - p).sqrMagnitude;
        public bool Contains(Vector3 p) => SqrDistance(p) <= 0f;
        public void Expand(float amount) { extents += Vector3.one * (amount * 0.5f); }
        public bool Intersects(Bounds b) => min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z;
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public const float Epsilon = 1.401298E-45f;
        public static float Abs(float v) => Math.Abs(v);
        public static int Abs(int v) => Math.Abs(v);
        public static float Sqrt(float v) => (float)Math.Sqrt(v);
        public static float Sin(float v) => (float)Math.Sin(v);
        public static float Cos(float v) => (float)Math.Cos(v);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(params float[] v) => v.Max();
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float v) => a == b ? 0f : Clamp01((v - a) / (b - a));
        public static float MoveTowards(float a, float b, float d) => Math.Abs(b - a) <= d ? b : a + Math.Sign(b - a) * d;
        public static int RoundToInt(float v) => (int)Math.Round(v, MidpointRounding.ToEven);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
        public static float Repeat(float t, float len) => Clamp(t - (float)Math.Floor(t / len) * len, 0f, len);
        public static float DeltaAngle(float a, float b) { float d = Repeat(b - a, 360f); return d > 180f ? d - 360f : d; }
        /// <summary>
        /// Uses a fixed tolerance of 1e-6, unlike Unity, whose tolerance grows with the larger
        /// operand, so large values that Unity counts as equal can differ here.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1e-6f;
    }

    public static class Time
    {
        public static float time, deltaTime = 0.02f, fixedDeltaTime = 0.02f, unscaledTime, realtimeSinceStartup;
        public static int frameCount;
    }

    public static class Random
    {
        /// <summary>Seeded, so a run of the stand-in repeats itself.</summary>
        public static System.Random Source = new System.Random(1);
        public static float value => (float)Source.NextDouble();
        public static float Range(float lo, float hi) => lo + (hi - lo) * value;
        public static int Range(int lo, int hi) => hi <= lo ? lo : Source.Next(lo, hi);
        public static Vector2 insideUnitCircle { get { float a = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(value); return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r); } }
    }

    public static class Screen { public static int width = 1920, height = 1080; }

    public static class Debug
    {
        public static void Log(object m) { Console.WriteLine(m); }
        public static void LogWarning(object m) { Console.WriteLine("Warning: " + m); }
    }

    public class Object
    {
        internal bool destroyed;
        public string name = "";
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;
        public int GetInstanceID() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        internal static readonly List<(Object obj, float at)> Doomed = new List<(Object, float)>();
        /// <summary>Destroyed by the frame loop once t seconds have passed.</summary>
        public static void Destroy(Object o, float t) { Doomed.Add((o, Time.time + t)); }

        /// <summary>
        /// Destroys at once, children first, unlike Unity, which waits until the end of the current
        /// frame; later code in the same frame already sees the object as null. Only OnDestroy
        /// runs; OnDisable is not called.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o == null) return;
            if (o is GameObject go)
            {
                foreach (Transform c in go.transform.children.ToArray()) Destroy(c.gameObject);
                foreach (Component c in go.components.ToArray()) Destroy(c);
                go.destroyed = true;
                GameObject.All.Remove(go);
                if (go.transform.parent != null) go.transform.parent.children.Remove(go.transform);
            }
            else if (o is Component c)
            {
                if (c is MonoBehaviour mb && !mb.destroyed) mb.Call("OnDestroy");
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
            else o.destroyed = true;
        }

        /// <summary>Copies the object and its components field by field, as the engine would clone a prefab.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Clone(original, null);
            Transform t = Owner(copy).transform;
            t.position = position; t.rotation = rotation;
            return Woken(copy);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Woken(Clone(original, parent));

        static GameObject Owner(Object o) => o as GameObject ?? ((Component)o).gameObject;

        /// <summary>As the engine does for a new active object: Awake on its behaviours and its active children's.</summary>
        static T Woken<T>(T copy) where T : Object
        {
            if (Owner(copy).activeInHierarchy) Wake(Owner(copy));
            return copy;
        }

        static void Wake(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour mb) mb.Call("Awake");
            foreach (Transform child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) Wake(child.gameObject);
        }

        /// <summary>
        /// Fields are copied by reflection, so references stay shallow: a field that points into
        /// the source hierarchy still points at the source, unlike Unity, which remaps such
        /// references to the copies.
        /// </summary>
        static T Clone<T>(T original, Transform parent) where T : Object
        {
            GameObject src = Owner(original);
            GameObject go = src.transform is RectTransform ? new GameObject(src.name + "(Clone)", typeof(RectTransform)) : new GameObject(src.name + "(Clone)");
            if (src.transform is RectTransform srt) ((RectTransform)go.transform).sizeDelta = srt.sizeDelta;
            go.transform.localScale = src.transform.localScale;
            go.SetParent(parent);
            // The source's world position and rotation are copied even under a parent, unlike
            // Unity, which by default places the copy at the source's local position relative to
            // the new parent.
            go.transform.position = src.transform.position;
            go.transform.rotation = src.transform.rotation;
            go.activeSelf = src.activeSelf;
            Component match = null;
            foreach (Component c in src.components)
            {
                if (c is Transform) continue;
                Component n = (Component)Activator.CreateInstance(c.GetType());
                for (Type t = c.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(n, f.GetValue(c));
                go.Attach(n);
                if (ReferenceEquals(c, original)) match = n;
            }
            foreach (Transform child in src.transform.children) Clone(child.gameObject, go.transform);
            return original is GameObject ? (T)(Object)go : (T)(Object)match;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; private set; }
        public bool activeSelf = true;
        public int layer;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            All.Add(this);
        }

        /// <summary>As in the engine, a RectTransform among the components replaces the plain Transform.</summary>
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components)
            {
                if (t == typeof(RectTransform))
                {
                    this.components.Remove(transform);
                    transform = new RectTransform();
                    Attach(transform);
                }
                else AddComponent(t);
            }
        }

        public GameObject gameObject => this;
        /// <summary>
        /// Matches the name only, unlike Unity, which also accepts a path separated by '/'.
        /// </summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes; no OnEnable, OnDisable or pending Awake runs, unlike Unity, which
        /// calls them as the object turns on or off.
        /// </summary>
        public void SetActive(bool on) { activeSelf = on; }

        internal void SetParent(Transform parent)
        {
            transform.parent = parent;
            if (parent != null) parent.children.Add(transform);
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            c.name = name;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            Component c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Call("Awake");
            return c;
        }

        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T);
        public Component GetComponent(Type t) => components.FirstOrDefault(c => t.IsInstanceOfType(c));
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> r = new List<T>();
            GetComponentsInChildren(includeInactive, r);
            return r.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> r)
        {
            r.Clear();
            Collect(includeInactive, r);
        }
        void Collect<T>(bool includeInactive, List<T> r)
        {
            if (!includeInactive && !activeSelf) return;
            foreach (Component c in components) if (c is T t) r.Add(t);
            foreach (Transform ch in transform.children) ch.gameObject.Collect(includeInactive, r);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> r) => gameObject.GetComponentsInChildren(includeInactive, r);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Vector3 lossyScale => parent == null ? localScale : new Vector3(localScale.x * parent.lossyScale.x, localScale.y * parent.lossyScale.y, localScale.z * parent.lossyScale.z);
        public Vector3 localPosition
        {
            // Offsets from the parent's position only and ignores its rotation and scale, unlike
            // Unity, which expresses the value in the parent's space.
            get => parent == null ? position : position - parent.position;
            set => position = parent == null ? value : parent.position + value;
        }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        /// <summary>
        /// Always world up, whatever the rotation, unlike Unity, where up turns with the transform.
        /// </summary>
        public Vector3 up => Vector3.up;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public void SetParent(Transform p) { parent?.children.Remove(this); parent = p; p?.children.Add(this); }
    }

    /// <summary>A flat rectangle of sizeDelta, centred on its position and scaled like its transform.</summary>
    public class RectTransform : Transform
    {
        public Vector2 sizeDelta = new Vector2(100f, 10f);
        /// <summary>
        /// Ignores rotation, unlike Unity, which places the corners through the pivot and the full
        /// transform.
        /// </summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Vector3 s = lossyScale;
            float hx = sizeDelta.x * 0.5f * s.x, hy = sizeDelta.y * 0.5f * s.y;
            corners[0] = position + new Vector3(-hx, -hy, 0f);
            corners[1] = position + new Vector3(-hx, hy, 0f);
            corners[2] = position + new Vector3(hx, hy, 0f);
            corners[3] = position + new Vector3(hx, -hy, 0f);
        }
    }

    public class ScriptableObject : Object { }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float waitUntil;
    }

    public class YieldInstruction { }
    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<Coroutine> routines = new List<Coroutine>();
        public bool useGUILayout = true;

        internal void Call(string method)
        {
            MethodInfo m = null;
            for (Type t = GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.Log("Exception in " + GetType().Name + "." + method + ": " + e.InnerException); }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine();
            c.stack.Push(routine);
            routines.Add(c);
            c.waitUntil = -1f;
            Advance(c);
            return c;
        }

        public void StopCoroutine(Coroutine c) { routines.Remove(c); }
        public void StopAllCoroutines() { routines.Clear(); }

        internal void Advance(Coroutine c)
        {
            if (Time.time < c.waitUntil) return;
            while (c.stack.Count > 0)
            {
                IEnumerator e = c.stack.Peek();
                if (!e.MoveNext()) { c.stack.Pop(); continue; }
                if (e.Current is WaitForSeconds w) { c.waitUntil = Time.time + w.seconds; return; }
                if (e.Current is IEnumerator inner) { c.stack.Push(inner); continue; }
                return;
            }
            routines.Remove(c);
        }
    }

    /// <summary>
    /// The engine's player loop: one Step is one frame. Awake ran at AddComponent; Start runs before
    /// a behaviour's first frame.
    /// </summary>
    public static class PlayerLoop
    {
        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            // FixedUpdate runs exactly once per Step with the same dt, unlike Unity, which runs it
            // zero or more times per frame on its own fixed timestep.
            Time.fixedDeltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            Time.frameCount++;
            Each(b => { if (!b.started) { b.started = true; b.Call("Start"); } });
            Each(b => b.Call("FixedUpdate"));
            Each(b => b.Call("Update"));
            // Coroutines of a disabled behaviour or an inactive object pause here and resume
            // later, unlike Unity, which keeps running them for a disabled behaviour and stops
            // them when the object is deactivated.
            Each(b => { foreach (Coroutine c in b.routines.ToArray()) b.Advance(c); });
            Each(b => b.Call("LateUpdate"));
            foreach (var d in Object.Doomed.ToArray())
                if (Time.time >= d.at) { Object.Doomed.Remove(d); Object.Destroy(d.obj); }
            GUI.drawn.Clear();
            Event.current = new Event { type = EventType.Repaint };
            // OnGUI runs once per frame for a Repaint event only, unlike Unity, which also sends
            // Layout and input events, so OnGUI code for those events never runs here.
            Each(b => b.Call("OnGUI"));
            Event.current = null;
        }

        static void Each(Action<MonoBehaviour> a)
        {
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour b && b.enabled && !b.destroyed) a(b);
            }
        }
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Vector3 size = new Vector3(1f, 2f, 1f);
        /// <summary>
        /// Treats the collider as a box of the given size standing on the transform's position,
        /// ignoring rotation and scale, unlike Unity, where colliders take their bounds from their
        /// shape and transform.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position + Vector3.up * (size.y * 0.5f), size);
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }
    public class CapsuleCollider : Collider { }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public bool detectCollisions = true;
        /// <summary>
        /// These values are only stored: nothing moves a body by its velocity or applies
        /// constraints, unlike Unity's physics.
        /// </summary>
        public Vector3 linearVelocity, angularVelocity;
        public RigidbodyConstraints constraints;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void WakeUp() { }
    }

    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezePosition = 14, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112, FreezeAll = 126 }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    /// <summary>Keeps the parameters that the creature's controller declares; no pose is computed.</summary>
    public class Animator : Behaviour
    {
        public float speed = 1f;
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        readonly Dictionary<string, bool> _values = new Dictionary<string, bool>();
        public bool GetBool(string n) => _values.TryGetValue(n, out bool v) && v;
        public void SetBool(string n, bool v) { _values[n] = v; }
        /// <summary>
        /// A trigger stays set until ResetTrigger, unlike Unity, where a transition consumes it.
        /// All parameters share one bool store, so there are no float or int values.
        /// </summary>
        public void SetTrigger(string n) { _values[n] = true; }
        public void ResetTrigger(string n) { _values[n] = false; }
        /// <summary>Back to the default pose: every value cleared.</summary>
        public void Rebind() { _values.Clear(); }
        public void Update(float dt) { }
    }

    public struct LayerMask
    {
        static readonly List<string> Names = new List<string> { "Default", "TransparentFX", "Ignore Raycast" };
        public static int GetMask(params string[] names)
        {
            int m = 0;
            foreach (string n in names)
            {
                // An unknown name is registered as a new layer, unlike Unity, whose layers are
                // fixed by the project; there GetMask skips such names and NameToLayer returns -1.
                if (!Names.Contains(n)) Names.Add(n);
                m |= 1 << Names.IndexOf(n);
            }
            return m;
        }
        public static int NameToLayer(string n) { GetMask(n); return Names.IndexOf(n); }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    /// <summary>
    /// The stand-in world is an open flat plain at y = 0. Casts report where they cross the ground
    /// and the bounds boxes of enabled colliders on the mask's layers (triggers only when asked
    /// to collide, a box the ray starts in is not hit), nearest first.
    /// </summary>
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        static readonly HashSet<(Collider, Collider)> Ignored = new HashSet<(Collider, Collider)>();

        static List<RaycastHit> Cast(Vector3 from, Vector3 dir, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = dir.normalized;
            float t = d.y < 0f ? from.y / -d.y : -1f;
            if (from.y >= 0f && t >= 0f && t <= maxDistance)
            {
                Vector3 pt = from + d * t; pt.y = 0f;
                hits.Add(new RaycastHit { point = pt, normal = Vector3.up, distance = t });
            }
            foreach (GameObject go in GameObject.All)
            {
                if (!go.activeInHierarchy || (mask & (1 << go.layer)) == 0) continue;
                foreach (Component c in go.components)
                    if (c is Collider col && col.enabled && (!col.isTrigger || q == QueryTriggerInteraction.Collide)
                        && HitBox(col.bounds, from, d, maxDistance, out RaycastHit h))
                    {
                        h.collider = col;
                        hits.Add(h);
                    }
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static bool HitBox(Bounds b, Vector3 from, Vector3 d, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            if (b.Contains(from)) return false;
            float near = 0f, far = maxDistance;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float o = from[i], v = d[i], lo = b.min[i], hi = b.max[i];
                if (Math.Abs(v) < 1e-6f) { if (o < lo || o > hi) return false; continue; }
                float t1 = (lo - o) / v, t2 = (hi - o) / v;
                if (t1 > t2) { float x = t1; t1 = t2; t2 = x; }
                if (t1 > near) { near = t1; axis = i; }
                far = Math.Min(far, t2);
                if (near > far) return false;
            }
            if (axis < 0) return false;
            hit.distance = near;
            hit.point = from + d * near;
            Vector3 n = Vector3.zero;
            n[axis] = d[axis] > 0f ? -1f : 1f;
            hit.normal = n;
            return true;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count > 0 ? hits[0] : default(RaycastHit);
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 from, Vector3 dir, float maxDistance, int mask, QueryTriggerInteraction q) => Cast(from, dir, maxDistance, mask, q).Count > 0;
        public static bool Raycast(Vector3 from, Vector3 dir, out RaycastHit hit, float maxDistance, int mask, QueryTriggerInteraction q) => First(Cast(from, dir, maxDistance, mask, q), out hit);
        /// <summary>
        /// UseGlobal is treated like Ignore, so triggers are missed, unlike Unity, whose global
        /// setting hits triggers by default.
        /// </summary>
        public static bool Raycast(Vector3 from, Vector3 dir, out RaycastHit hit, float maxDistance, int mask) => First(Cast(from, dir, maxDistance, mask, QueryTriggerInteraction.UseGlobal), out hit);
        public static bool Linecast(Vector3 a, Vector3 b, int mask, QueryTriggerInteraction q) => Cast(a, b - a, (b - a).magnitude, mask, q).Count > 0;
        /// <summary>
        /// Casts one ray from the sphere's lowest point, so it hits only what lies on that line,
        /// unlike Unity, which sweeps the whole sphere.
        /// </summary>
        public static bool SphereCast(Vector3 from, float radius, Vector3 dir, out RaycastHit hit, float maxDistance, int mask, QueryTriggerInteraction q) => First(Cast(from + Vector3.down * radius, dir, maxDistance, mask, q), out hit);
        public static int RaycastNonAlloc(Vector3 from, Vector3 dir, RaycastHit[] hits, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            List<RaycastHit> all = Cast(from, dir, maxDistance, mask, q);
            int n = Math.Min(all.Count, hits.Length);
            for (int i = 0; i < n; i++) hits[i] = all[i];
            return n;
        }
        /// <summary>
        /// Reports only whether the capsule dips more than 0.01 below the ground plane. Colliders,
        /// the mask and the trigger setting are ignored, unlike Unity, which tests all of them.
        /// </summary>
        public static bool CheckCapsule(Vector3 a, Vector3 b, float radius, int mask, QueryTriggerInteraction q) => Mathf.Min(a.y, b.y) - radius < -0.01f;
        /// <summary>
        /// Ignores the mask, the trigger flag and whether the object is active, unlike Unity, which
        /// filters by all three. Hits beyond the array's length are dropped.
        /// </summary>
        public static int OverlapSphereNonAlloc(Vector3 pos, float radius, Collider[] results, int mask, QueryTriggerInteraction q)
        {
            int n = 0;
            foreach (GameObject go in GameObject.All)
                foreach (Component c in go.components)
                    if (c is Collider col && n < results.Length && col.enabled && col.bounds.SqrDistance(pos) <= radius * radius)
                        results[n++] = col;
            return n;
        }
        public static bool GetIgnoreCollision(Collider a, Collider b) => Ignored.Contains((a, b)) || Ignored.Contains((b, a));
        public static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            if (ignore) Ignored.Add((a, b));
            else { Ignored.Remove((a, b)); Ignored.Remove((b, a)); }
        }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum EventType { MouseDown, MouseUp, KeyDown, KeyUp, Repaint, Layout }
    public class Event
    {
        public static Event current;
        public EventType type;
    }

    public class GUIStyleState { public Color textColor; }

    public class GUIStyle
    {
        public int fontSize = 12;
        public FontStyle fontStyle;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap; normal.textColor = other.normal.textColor; }
        /// <summary>A plain text measure: each character is 0.6 em wide and a line is 1.2 em high.</summary>
        public Vector2 CalcSize(GUIContent c) => new Vector2(c.text.Length * fontSize * 0.6f, fontSize * 1.2f);
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUISkin { public GUIStyle label = new GUIStyle(); }

    /// <summary>Nothing is drawn: each label is kept, with its place, for the frame that drew it.</summary>
    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        public static readonly List<(Rect rect, string text, GUIStyle style)> drawn = new List<(Rect, string, GUIStyle)>();
        public static void Label(Rect r, string text, GUIStyle style) { drawn.Add((r, text, style)); }
    }

    public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, LeftShift = 304, LeftControl = 306, LeftAlt = 308 }

    /// <summary>Samples kept in memory; nothing is played.</summary>
    public class AudioClip : Object
    {
        float[] _data = new float[0];
        public int samples, channels, frequency;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, spatialBlend;
        public bool isPlaying;
        /// <summary>
        /// isPlaying turns on and stays on, unlike Unity, where it turns off when a clip that does
        /// not loop finishes.
        /// </summary>
        public void Play() { isPlaying = clip != null; }
    }

    public class AudioListener : Behaviour
    {
        public static float volume = 1f;
    }
}

namespace UnityEngine.UI
{
    /// <summary>A coloured picture on the hud; nothing is drawn.</summary>
    public class Image : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    /// <summary>A text on the hud; nothing is drawn.</summary>
    public class Text : Behaviour
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public Color color { get; set; } = Color.white;
        public bool resizeTextForBestFit { get; set; }
    }
}
