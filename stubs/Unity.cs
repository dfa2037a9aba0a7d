// Stand-in for the Unity engine (UnityEngine), which can't be had here: the scripting API that src/
// calls, on a plain scene of GameObjects with no rendering. Prefabs are assets outside the scene;
// PlayerLoop.RunFrame is the host's frame: it advances Time and resumes the coroutines that are due.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static int _nextId;
        internal int _id = ++_nextId;
        private string _name = "";
        internal bool destroyed;

        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => _id;
        public override string ToString() => name;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => _id;

        // A destroyed object equals null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // Components are shallow copies, so references to objects under the original still
            // point there, and no Awake runs. Unity remaps such references to the copy and wakes
            // the clone.
            GameObject copy = GameObject.Copy(original, null);
            copy.name = original.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }

        // Destroys at once; Unity would wait for the end of the frame.
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                go.transform.parent = null;
                go.DestroyHierarchy();
            }
            else if (obj is Component c)
            {
                // A transform goes only with its object, as in Unity.
                if (c is Transform) return;
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else obj.destroyed = true;
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object =>
            GameObject.all.Where(g => g.IsInScene && (includeInactive || g.activeInHierarchy))
                .SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool _asset;
        private static readonly MethodInfo CloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            all.Add(this);
        }

        // A prefab: an asset that the scene does not hold until it is instantiated.
        public static GameObject CreatePrefab(string name) => new GameObject(name) { _asset = true };

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool IsInScene => !transform.root.gameObject._asset;

        /// <summary>
        /// This only sets the flag, with no OnEnable or OnDisable, which Unity would call.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            // Awake runs here even on an inactive object; Unity waits until the object is
            // activated.
            var component = new T { gameObject = this };
            components.Add(component);
            // Unity calls Awake when the component is added.
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform.children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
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

        internal static GameObject Copy(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name) { activeSelf = original.activeSelf };
            copy.transform.parent = parent;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.rotation = original.transform.rotation;
            foreach (Component c in original.components.Where(c => !(c is Transform)))
            {
                var clone = (Component)CloneMethod.Invoke(c, null);
                clone._id = ++_nextId;
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            foreach (Transform child in original.transform.children.ToList()) Copy(child.gameObject, copy.transform);
            return copy;
        }

        internal void DestroyHierarchy()
        {
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyHierarchy();
            foreach (Component c in components) c.destroyed = true;
            destroyed = true;
            all.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    // A child keeps its offset from its parent; the parent's rotation does not turn it.
    public sealed class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion rotation = Quaternion.identity;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }

        public Transform parent
        {
            get => _parent;
            set
            {
                Vector3 world = position;
                _parent?.children.Remove(this);
                _parent = value;
                _parent?.children.Add(this);
                position = world;
            }
        }

        public Transform root => _parent == null ? this : _parent.root;
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            if (coroutine.Step()) PlayerLoop.coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        private readonly IEnumerator _routine;
        private float _resumeAt = float.NegativeInfinity;
        private bool _realtime;

        internal Coroutine(IEnumerator routine) { _routine = routine; }

        internal bool Due => (_realtime ? Time.realtimeSinceStartup : Time.time) >= _resumeAt;

        // Runs to the next yield; false once the routine has ended.
        internal bool Step()
        {
            if (!_routine.MoveNext()) return false;
            _realtime = _routine.Current is WaitForSecondsRealtime;
            // A yielded Coroutine or IEnumerator resumes next frame; Unity waits for it to finish.
            _resumeAt = _routine.Current switch
            {
                WaitForSeconds w => Time.time + w.seconds,
                WaitForSecondsRealtime w => Time.realtimeSinceStartup + w.seconds,
                _ => float.NegativeInfinity
            };
            return true;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public static class PlayerLoop
    {
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();

        // One frame: time moves on by the seconds given, then every coroutine that is due resumes once.
        public static void RunFrame(float seconds)
        {
            Time.time += seconds;
            Time.realtimeSinceStartup += seconds;
            // Coroutines keep running after their behaviour is destroyed or its object
            // deactivated; Unity stops them.
            foreach (Coroutine c in coroutines.ToList())
                if (c.Due && !c.Step()) coroutines.Remove(c);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
    }

    public static class Random
    {
        private static System.Random _random = new System.Random();
        public static void InitState(int seed) => _random = new System.Random(seed);
        // The maximum is excluded.
        public static int Range(int min, int max) => max <= min ? min : _random.Next(min, max);
        // The maximum is included.
        public static float Range(float min, float max) => min + (max - min) * (_random.Next(0x1000001) / (float)0x1000000);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 0 ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        /// <summary>
        /// The comparison is exact; Unity's == treats vectors closer than about 1e-5 as equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        // Turns the forward axis (z) to the given direction, keeping the world's up: yaw, then pitch.
        public static Quaternion LookRotation(Vector3 forward)
        {
            Vector3 f = forward.normalized;
            double yaw = Math.Atan2(f.x, f.z) / 2, pitch = -Math.Asin(f.y) / 2;
            float cy = (float)Math.Cos(yaw), sy = (float)Math.Sin(yaw), cp = (float)Math.Cos(pitch), sp = (float)Math.Sin(pitch);
            return new Quaternion(cy * sp, sy * cp, -sy * sp, cy * cp);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public class Camera : Component
    {
        public float fieldOfView = 60f;
        public float aspect = 16f / 9f;

        /// <summary>
        /// This returns the first camera found; Unity returns the first enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault();

        // Perspective projection: x and y from 0 to 1 inside the view, z the depth in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = (float)Math.Tan(fieldOfView * Math.PI / 360) * local.z;
            return new Vector3(0.5f + local.x / (2 * h * aspect), 0.5f + local.y / (2 * h), local.z);
        }
    }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    // An axis-aligned box of the given size around its object's position.
    public class BoxCollider : Collider
    {
        public Vector3 size = new Vector3(1, 1, 1);

        internal bool Contains(Vector3 point)
        {
            Vector3 d = point - transform.position;
            return Math.Abs(d.x) <= size.x / 2 && Math.Abs(d.y) <= size.y / 2 && Math.Abs(d.z) <= size.z / 2;
        }
    }

    public struct RaycastHit
    {
        public float distance;
        public Collider collider;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        // Every box collider of an active object that the ray enters within maxDistance; a box that
        // holds the origin is not hit, as in Unity. Layers are not modelled.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                Vector3 min = box.transform.position - box.size / 2, max = box.transform.position + box.size / 2;
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                if (Slab(origin.x, d.x, min.x, max.x, ref enter, ref exit) && Slab(origin.y, d.y, min.y, max.y, ref enter, ref exit)
                    && Slab(origin.z, d.z, min.z, max.z, ref enter, ref exit) && enter >= 0 && enter <= exit && enter <= maxDistance)
                    hits.Add(new RaycastHit { distance = enter, collider = box });
            }
            return hits.ToArray();
        }

        private static bool Slab(float origin, float dir, float min, float max, ref float enter, ref float exit)
        {
            if (dir == 0) return origin >= min && origin <= max;
            float a = (min - origin) / dir, b = (max - origin) / dir;
            enter = Math.Max(enter, Math.Min(a, b));
            exit = Math.Min(exit, Math.Max(a, b));
            return true;
        }
    }
}
