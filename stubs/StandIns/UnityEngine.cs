/*
 * Stand-in for the parts of the Unity engine that the plugin and the host call: objects and
 * components on GameObjects, transforms, vector math, input, physics queries and the frame loop
 * (Awake, Start, Update, OnEnable, OnDisable, OnDestroy, Invoke, InvokeRepeating, CancelInvoke).
 * Written from those callers only; it is not the engine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string m_name = "";
        internal bool m_destroyed;

        public string name
        {
            get => this is Component c ? ((Object)c.gameObject).m_name : m_name;
            set { if (this is Component c) ((Object)c.gameObject).m_name = value; else m_name = value; }
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.m_destroyed;
            bool bNull = ReferenceEquals(b, null) || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o == null);
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && m_destroyed);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            // Destruction happens at once here, so the object already compares equal to null right
            // after this call, whereas Unity waits until the end of the current frame to destroy
            // it.
            if (obj is GameObject go) Engine.DestroyGameObject(go);
            else if (obj is Component c) Engine.DestroyComponent(c);
            else obj.m_destroyed = true;
        }

        /// <summary>Copies a GameObject with its children and components; the copy wakes if active.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Only a GameObject may be passed here; a component throws an InvalidCastException.
            // Unity instead clones the component's whole GameObject and returns the matching
            // component on the copy.
            GameObject copy = Engine.Clone((GameObject)(Object)original, null);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            Engine.Activate(copy);
            return (T)(Object)copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Contains(typeof(RectTransform));
            Transform t = rect ? new RectTransform() : new Transform();
            t.m_gameObject = this;
            m_components.Add(t);
            Engine.s_roots.Add(this);
            foreach (Type type in components)
            {
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
            }
        }

        public Transform transform => (Transform)m_components[0];
        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    if (!t.gameObject.m_activeSelf) return false;
                }
                return !m_destroyed;
            }
        }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
            {
                if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                Component c = t.gameObject.GetComponent(typeof(T));
                if (c != null) return (T)(object)c;
            }
            return default;
        }

        /// <summary>
        /// Components on inactive children are found too, unlike Unity, whose
        /// GetComponentInChildren skips inactive objects by default.
        /// </summary>
        public T GetComponentInChildren<T>()
        {
            Component c = GetComponent(typeof(T));
            if (c != null) return (T)(object)c;
            foreach (Transform child in transform.m_children)
            {
                T found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default;
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            m_activeSelf = value;
            if (!wasActive && activeInHierarchy) Engine.Activate(this);
            else if (wasActive && !activeInHierarchy) Engine.Deactivate(this);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();

        /// <summary>Copy made by Instantiate; a component holding per-object data copies it here.</summary>
        internal protected virtual Component CloneComponent() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_gameObject != null && m_gameObject.activeInHierarchy && this is MonoBehaviour mb && mb.m_awoken)
                {
                    Engine.Call(this, value ? "OnEnable" : "OnDisable");
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_started;

        public void Invoke(string methodName, float time) => Engine.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Engine.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke(string methodName) => Engine.s_invokes.RemoveAll(i => i.Target == this && i.Method == methodName);
    }

    public class Transform : Component
    {
        private Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => m_parent;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            if (m_parent != null) m_parent.m_children.Remove(this);
            else Engine.s_roots.Remove(gameObject);
            bool wasActive = gameObject.activeInHierarchy;
            m_parent = parent;
            if (parent != null) parent.m_children.Add(this);
            else Engine.s_roots.Add(gameObject);
            // Only position and rotation are kept. World scale is not, whereas Unity also adjusts
            // localScale to keep the world scale when worldPositionStays is true.
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            bool isActive = gameObject.activeInHierarchy;
            if (!wasActive && isActive) Engine.Activate(gameObject);
            else if (wasActive && !isActive) Engine.Deactivate(gameObject);
        }

        /// <summary>
        /// Only a direct child's own name is matched, so a path with slashes finds nothing. Unity's
        /// Find walks such a path down the hierarchy.
        /// </summary>
        public Transform Find(string n)
        {
            foreach (Transform child in m_children)
            {
                if (!child.m_destroyed && child.gameObject.name == n) return child;
            }
            return null;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return m_parent == null ? local : m_parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = m_parent == null ? p : m_parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRotation) * (q - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }
    }

    /// <summary>The anchored position is the local x and y; offsets follow from size and pivot.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }
    }

    public class Collider : Component { }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
    }

    public class CanvasRenderer : Component { }

    public class Sprite : Object { }

    public static class Physics
    {
        /// <summary>
        /// Each collider is tested only by the distance from its transform position to the centre.
        /// Unity tests the collider's actual shape against the sphere.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            return Engine.AllComponents().OfType<Collider>()
                .Where(c => c.gameObject.activeInHierarchy && Vector3.Distance(c.transform.position, position) <= radius)
                .ToArray();
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Debug
    {
        /// <summary>Where log lines go; the host prints them.</summary>
        public static Action<string> Output = Console.WriteLine;
        public static void Log(object message) => Output(message?.ToString());
        /// <summary>
        /// Warnings and errors print exactly like plain log lines here, while Unity marks each
        /// entry with its log type.
        /// </summary>
        public static void LogWarning(object message) => Output(message?.ToString());
        public static void LogError(object message) => Output(message?.ToString());
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : s_random.Next(minInclusive, maxExclusive);
        /// <summary>
        /// NextDouble never returns 1, so maxInclusive itself can never come back, while Unity's
        /// float Range can return its upper bound.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)s_random.NextDouble() * (maxInclusive - minInclusive);
        public static float value => (float)s_random.NextDouble();
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2,
    }

    /// <summary>Keys held and keys pressed this frame, as the host sets them.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
    }

    /// <summary>
    /// The frame loop and object bookkeeping behind the classes above; the host drives it.
    /// </summary>
    public static class Engine
    {
        internal class PendingInvoke
        {
            public MonoBehaviour Target;
            public string Method;
            public float Due;
            public float Repeat;
        }

        internal static readonly List<GameObject> s_roots = new List<GameObject>();
        internal static readonly List<PendingInvoke> s_invokes = new List<PendingInvoke>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        public static IEnumerable<Component> AllComponents()
        {
            var stack = new Stack<Transform>(s_roots.Where(r => !r.m_destroyed).Select(r => r.transform));
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                foreach (Component c in t.gameObject.m_components.ToList())
                {
                    if (!c.m_destroyed) yield return c;
                }
                foreach (Transform child in t.m_children.ToList()) stack.Push(child);
            }
        }

        /// <summary>Runs one frame: Start for new behaviours, Update, then the due invokes.</summary>
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            List<MonoBehaviour> live = AllComponents().OfType<MonoBehaviour>().ToList();
            foreach (MonoBehaviour mb in live)
            {
                if (Runs(mb) && !mb.m_started)
                {
                    mb.m_started = true;
                    Call(mb, "Start");
                }
            }
            foreach (MonoBehaviour mb in live)
            {
                if (Runs(mb) && mb.m_started) Call(mb, "Update");
            }
            foreach (PendingInvoke inv in s_invokes.Where(i => i.Due <= Time.time + 1e-4f).ToList())
            {
                if (!s_invokes.Contains(inv)) continue;
                if (inv.Repeat > 0f) inv.Due += inv.Repeat;
                else s_invokes.Remove(inv);
                if (inv.Target == null) { s_invokes.Remove(inv); continue; }
                if (inv.Target.gameObject.activeInHierarchy) Call(inv.Target, inv.Method);
            }
        }

        /// <summary>Sends OnApplicationQuit to every behaviour, as quitting the application does.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour mb in AllComponents().OfType<MonoBehaviour>().ToList()) Call(mb, "OnApplicationQuit");
        }

        /// <summary>Destroys every object, as loading a new scene does.</summary>
        public static void Reset()
        {
            foreach (GameObject root in s_roots.ToList()) DestroyGameObject(root);
            s_roots.Clear();
            s_invokes.Clear();
            Input.s_held.Clear();
            Input.s_down.Clear();
        }

        private static bool Runs(MonoBehaviour mb) => !mb.m_destroyed && mb.enabled && mb.m_awoken && mb.gameObject.activeInHierarchy;

        internal static void AddInvoke(MonoBehaviour target, string method, float time, float repeat)
        {
            s_invokes.Add(new PendingInvoke { Target = target, Method = method, Due = Time.time + time, Repeat = repeat });
        }

        internal static void Call(Component target, string method)
        {
            Type type = target.GetType();
            if (!s_methods.TryGetValue((type, method), out MethodInfo mi))
            {
                for (Type t = type; t != null && mi == null; t = t.BaseType)
                {
                    mi = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_methods[(type, method)] = mi;
            }
            if (mi == null) return;
            try
            {
                mi.Invoke(target, null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogError(ex.InnerException);
            }
        }

        internal static void Wake(Component c)
        {
            if (c is MonoBehaviour mb && !mb.m_awoken && !mb.m_destroyed)
            {
                mb.m_awoken = true;
                Call(mb, "Awake");
                if (mb.enabled && !mb.m_destroyed) Call(mb, "OnEnable");
            }
        }

        internal static void Activate(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.m_components.ToList())
            {
                if (c is MonoBehaviour mb && mb.m_awoken && mb.enabled) Call(mb, "OnEnable");
                else Wake(c);
            }
            foreach (Transform child in go.transform.m_children.ToList())
            {
                if (child.gameObject.m_activeSelf) Activate(child.gameObject);
            }
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (Component c in go.m_components.ToList())
            {
                if (c is MonoBehaviour mb && mb.m_awoken && mb.enabled) Call(mb, "OnDisable");
            }
            foreach (Transform child in go.transform.m_children.ToList()) Deactivate(child.gameObject);
        }

        internal static void DestroyGameObject(GameObject go)
        {
            if (go.m_destroyed) return;
            bool active = go.activeInHierarchy;
            foreach (Transform child in go.transform.m_children.ToList()) DestroyGameObject(child.gameObject);
            foreach (Component c in go.m_components.ToList())
            {
                if (c is MonoBehaviour mb && mb.m_awoken && !mb.m_destroyed)
                {
                    if (active && mb.enabled) Call(mb, "OnDisable");
                    Call(mb, "OnDestroy");
                }
                c.m_destroyed = true;
            }
            s_invokes.RemoveAll(i => i.Target.m_gameObject == go);
            Transform parent = go.transform.parent;
            if (parent != null) parent.m_children.Remove(go.transform);
            s_roots.Remove(go);
            go.m_destroyed = true;
        }

        internal static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb && mb.m_awoken)
            {
                if (mb.enabled && mb.gameObject.activeInHierarchy) Call(mb, "OnDisable");
                Call(mb, "OnDestroy");
            }
            s_invokes.RemoveAll(i => i.Target == c);
            c.m_destroyed = true;
            c.gameObject.m_components.Remove(c);
        }

        internal static GameObject Clone(GameObject original, Transform parent)
        {
            string n = parent == null ? original.name + "(Clone)" : original.name;
            GameObject copy = new GameObject(n, original.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.m_activeSelf = false;
            if (parent != null) copy.transform.SetParent(parent, false);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (Component c in original.m_components.Skip(1))
            {
                // The default CloneComponent is a MemberwiseClone, so lists and other reference
                // fields stay shared between original and copy. Unity gives the copy its own
                // copies of serialized fields.
                Component cc = c.CloneComponent();
                cc.m_gameObject = copy;
                if (cc is MonoBehaviour mb) { mb.m_awoken = false; mb.m_started = false; }
                copy.m_components.Add(cc);
            }
            foreach (Transform child in original.transform.m_children) Clone(child.gameObject, copy.transform);
            // The root copy is always made active here, even when the original is inactive,
            // whereas Unity gives the copy the original's active state.
            copy.m_activeSelf = original.m_activeSelf || parent == null;
            return copy;
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        /// <summary>The rotation that turns forward (z) onto the given direction, keeping up above.</summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            if (forward.magnitude < 1e-5f) return identity;
            Vector3 f = forward.normalized;
            float yaw = (float)Math.Atan2(f.x, f.z);
            float pitch = (float)-Math.Asin(Math.Max(-1f, Math.Min(1f, f.y)));
            Quaternion qy = new Quaternion(0f, (float)Math.Sin(yaw / 2), 0f, (float)Math.Cos(yaw / 2));
            Quaternion qx = new Quaternion((float)Math.Sin(pitch / 2), 0f, 0f, (float)Math.Cos(pitch / 2));
            return qy * qx;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> m_listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_listeners.Add(call);
        public void Invoke() { foreach (UnityAction a in m_listeners.ToList()) a(); }
    }
}
