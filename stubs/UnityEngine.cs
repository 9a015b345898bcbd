// Stand-in for the Unity engine: only the members the plugin calls, plus the host's part of the player
// loop (MonoBehaviour.Step), Resources.Add and Object.FindObjectsOfType for a host without the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        /// <summary>
        /// A Component keeps its own name here, which is null unless set, whereas in Unity a
        /// component's name is its GameObject's name.
        /// </summary>
        public string name { get; set; }

        /// <summary>Unity's rule: a destroyed object is false and equals null.</summary>
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => this == other as Object;
        public override int GetHashCode() => base.GetHashCode();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.scene.SelectMany(g => g.components).OfType<T>().ToArray();

        /// <summary>
        /// Everything here happens at once, including OnDisable and OnDestroy, whereas Unity
        /// destroys an object at the end of the current frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToList()) Destroy(child.gameObject);
                go.transform.SetParent(null, true);
                foreach (Component c in go.components.ToList()) Destroy(c);
                GameObject.scene.Remove(go);
            }
            else if (o is Component component)
            {
                (component as MonoBehaviour)?.Call("OnDisable");
                (component as MonoBehaviour)?.Call("OnDestroy");
                component.gameObject.components.Remove(component);
            }
            o.destroyed = true;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent = null)
        {
            GameObject copy = Copy(original, parent);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }

        private static GameObject Copy(GameObject original, Transform parent)
        {
            // The copy keeps the original's name, whereas Unity appends "(Clone)" to an
            // instantiated object's name.
            GameObject copy = new GameObject(original.name);
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            foreach (Component c in original.components.Where(c => !(c is Transform)))
                copy.Add((Component)c.MemberwiseClone());
            foreach (Transform child in original.transform.children)
                Copy(child.gameObject, copy.transform);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>Live objects of the scene; assets from Resources or a bundle stay out of it.</summary>
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            scene.Add(this);
        }

        /// <summary>
        /// Only Awake runs here; Unity also calls OnEnable right after Awake.
        /// </summary>
        public T AddComponent<T>() where T : Component => (T)Add((Component)Activator.CreateInstance(typeof(T), true));

        internal Component Add(Component component)
        {
            component.gameObject = this;
            component.destroyed = false;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                behaviour.started = false;
                behaviour.Call("Awake");
            }
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => components.OfType<T>()
            .Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        internal Transform parent;
        internal Vector3 localPosition;
        internal Quaternion localRotation = Quaternion.identity;

        public Vector3 position
        {
            get => parent is null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent is null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent is null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = p;
            rotation = r;
        }

        /// <summary>
        /// This matches only a direct child with exactly that name; Unity's Find also takes a path
        /// such as "a/b".
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.gameObject.name == childName);
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<(MonoBehaviour owner, IEnumerator routine, float at, int frame)> routines =
            new List<(MonoBehaviour, IEnumerator, float, int)>();
        internal bool started;

        public void StartCoroutine(IEnumerator routine)
        {
            if (!routine.MoveNext()) return;
            // Only WaitForSeconds delays here, and any other yielded value waits one frame. That
            // includes an IEnumerator, which Unity would run as a nested coroutine. This
            // StartCoroutine also returns nothing, where Unity returns a Coroutine.
            float wait = routine.Current is WaitForSeconds w ? w.seconds : 0f;
            routines.Add((this, routine, Time.time + wait, Time.frameCount));
        }

        /// <summary>
        /// The host's part of the player loop, one frame: Start once, then Update on every live
        /// behaviour, then the coroutines that are due.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.time += deltaTime;
            Time.frameCount++;
            foreach (MonoBehaviour b in FindObjectsOfType<MonoBehaviour>())
            {
                if (b && !b.started)
                {
                    b.started = true;
                    if (b.Call("Start") is IEnumerator start) b.StartCoroutine(start);
                }
                if (b) b.Call("Update");
            }
            foreach (var r in routines.ToList())
            {
                if (r.owner && (r.frame == Time.frameCount || Time.time < r.at)) continue;
                routines.Remove(r);
                if (r.owner) r.owner.StartCoroutine(r.routine);
            }
        }

        internal object Call(string method) => GetType()
            .GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
            ?.Invoke(this, null);
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public float this[int i] => i == 0 ? x : i == 1 ? y : z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static float Distance(Vector3 a, Vector3 b) { Vector3 d = a - b; return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z); }
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            float half = degrees * (float)Math.PI / 360f, s = (float)Math.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        /// <summary>The half-way rotation (from × to, |from||to| + from·to), normalized.</summary>
        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            float dot = from.x * to.x + from.y * to.y + from.z * to.z;
            float len = (float)Math.Sqrt((from.x * from.x + from.y * from.y + from.z * from.z) * (to.x * to.x + to.y * to.y + to.z * to.z));
            Quaternion q = new Quaternion(from.y * to.z - from.z * to.y, from.z * to.x - from.x * to.z, from.x * to.y - from.y * to.x, len + dot);
            float n = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color yellow => new Color(1f, 0.92f, 0.016f, 1f);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
    }

    public static class Random
    {
        private static readonly System.Random rng = new System.Random();
        public static float value => (float)rng.NextDouble();
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
    }

    public static class Physics
    {
        /// <summary>The nearest enabled BoxCollider of the scene on the ray, each as an axis-aligned box.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hit = default;
            bool found = false;
            // layerMask is ignored and every enabled box is tested, whereas Unity skips colliders
            // outside the mask.
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.enabled || (box.isTrigger && query == QueryTriggerInteraction.Ignore)) continue;
                Vector3 c = box.transform.position + box.center;
                float near = 0f, far = maxDistance;
                Vector3 normal = default;
                bool entered = false, miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    float lo = c[i] - box.size[i] * 0.5f, hi = c[i] + box.size[i] * 0.5f;
                    if (Math.Abs(direction[i]) < 1e-9f) { miss = origin[i] < lo || origin[i] > hi; continue; }
                    float t1 = (lo - origin[i]) / direction[i], t2 = (hi - origin[i]) / direction[i];
                    if (Math.Min(t1, t2) >= near)
                    {
                        near = Math.Min(t1, t2);
                        float s = direction[i] > 0 ? -1f : 1f;
                        normal = new Vector3(i == 0 ? s : 0f, i == 1 ? s : 0f, i == 2 ? s : 0f);
                        entered = true;
                    }
                    far = Math.Min(far, Math.Max(t1, t2));
                    miss = near > far;
                }
                // A ray that starts inside a box does not hit it, as in Unity.
                if (miss || !entered) continue;
                maxDistance = near;
                hit = new RaycastHit { point = origin + direction * near, normal = normal };
                found = true;
            }
            return found;
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size = new Vector3(1f, 1f, 1f);
        public Vector3 center;
    }

    public enum CollisionDetectionMode { Discrete, Continuous }
    public enum RigidbodyInterpolation { None, Interpolate }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePosition = 14, FreezeRotation = 112 }

    /// <summary>
    /// This only stores the settings; nothing is simulated, so bodies never fall or move as they
    /// would in Unity.
    /// </summary>
    public sealed class Rigidbody : Component
    {
        public bool useGravity = true, isKinematic;
        public CollisionDetectionMode collisionDetectionMode;
        public RigidbodyInterpolation interpolation;
        public RigidbodyConstraints constraints;
    }

    public sealed class AudioSource : Component { public bool mute; }

    /// <summary>
    /// main is whatever the host sets, null by default; Unity's read-only Camera.main finds the
    /// enabled camera tagged MainCamera.
    /// </summary>
    public sealed class Camera : Component { public static Camera main { get; set; } }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public sealed class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    /// <summary>Plain data: its calls read and write what a host sets; nothing is animated.</summary>
    public sealed class Animator : Component
    {
        public AnimatorCullingMode cullingMode;
        public AnimatorUpdateMode updateMode;
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        public readonly List<float> layerWeights = new List<float> { 1f };
        public readonly HashSet<int> states = new HashSet<int>();
        public readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        public int currentState;
        public int layerCount => layerWeights.Count;
        public void Rebind() => bools.Clear();
        /// <summary>
        /// This does nothing, unlike Unity, which advances the animation by deltaTime.
        /// </summary>
        public void Update(float deltaTime) { }
        public void SetLayerWeight(int layer, float weight) => layerWeights[layer] = weight;
        public void SetBool(string parameter, bool value) => bools[parameter] = value;
        public bool HasState(int layer, int stateHash) => states.Contains(stateHash);
        /// <summary>
        /// The state switches at once, and duration, layer and offset are ignored, unlike Unity,
        /// which blends over the duration.
        /// </summary>
        public void CrossFade(int stateHash, float duration, int layer, float offset) => currentState = stateHash;
        /// <summary>
        /// string.GetHashCode can differ between processes on modern .NET, whereas Unity's hash of
        /// a name is stable.
        /// </summary>
        public static int StringToHash(string stateName) => stateName.GetHashCode();
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> table = new Dictionary<string, Object>();

        /// <summary>The host's part: what the game's Resources folders hold, kept out of the scene.</summary>
        public static void Add(string path, GameObject asset)
        {
            GameObject.scene.Remove(asset);
            table[path] = asset;
        }

        public static T Load<T>(string path) where T : Object => table.TryGetValue(path, out Object o) ? o as T : null;
    }

    /// <summary>A bundle file here lists the names of the assets it holds, one on a line.</summary>
    public sealed class AssetBundle : Object
    {
        private string[] names;

        public static AssetBundle LoadFromFile(string path) =>
            File.Exists(path) ? new AssetBundle { names = File.ReadAllLines(path) } : null;

        public T LoadAsset<T>(string assetName) where T : Object
        {
            // Each call builds a new empty GameObject that has only the name and stays out of the
            // scene; a real bundle gives the stored asset with its components and children.
            if (typeof(T) != typeof(GameObject) || !names.Any(n => n.Trim() == assetName)) return null;
            GameObject asset = new GameObject(assetName);
            GameObject.scene.Remove(asset);
            return asset as T;
        }
    }
}
