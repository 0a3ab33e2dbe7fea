// Stand-in for the engine's object model: Object, GameObject, Component, Transform, MonoBehaviour, coroutines,
// Instantiate and Destroy, Resources, Time, Random, scenes and layers. Nothing is drawn; only the state is kept.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61, DontUnloadUnusedAsset = 32 }

    public class Object
    {
        static int nextId;
        /// <summary>Every live object, in creation order, for Resources.FindObjectsOfTypeAll and the frame driver.</summary>
        internal static readonly SortedDictionary<int, Object> Live = new SortedDictionary<int, Object>();
        [NonSerialized] internal readonly int id = ++nextId;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] string ownName;
        public HideFlags hideFlags;
        public Object() { Live[id] = this; }
        public virtual string name { get => ownName ?? ""; set => ownName = value; }
        public int GetInstanceID() => id;
        static bool Alive(Object o) => !(o is null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && !Alive(this);
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>
        /// Unity defers Destroy until after the current update loop, so the object still tests true
        /// for the rest of that frame. Here it is destroyed at once and tests false on the very
        /// next line.
        /// </summary>
        public static void Destroy(Object obj) { if (obj) obj.DestroyNow(); }
        public static void Destroy(Object obj, float seconds) { if (obj) Frames.Delayed.Add((Time.time + seconds, obj)); }
        internal virtual void DestroyNow() { destroyed = true; Live.Remove(id); }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Copy(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Copy(original, null, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => Copy(original, null, null, null);
        /// <summary>Copies the hierarchy and each component field by field, then points references into the original hierarchy at their copies.</summary>
        static T Copy<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
        {
            // Unity's Instantiate also clones objects outside a hierarchy, such as
            // ScriptableObjects. This stub throws for anything that is not a GameObject or
            // Component.
            GameObject source = original as GameObject ?? (original as Component)?.gameObject ?? throw new ArgumentException("Only objects of a hierarchy can be copied here");
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(source, map);
            copy.transform.SetParent(parent, false);
            if (position.HasValue) { copy.transform.position = position.Value; copy.transform.rotation = rotation.Value; }
            foreach (Object made in map.Values) if (made is Component c && !(c is Transform))
                    foreach (FieldInfo f in Fields(c.GetType())) f.SetValue(c, Remap(f.GetValue(c), map));
            if (copy.activeInHierarchy) copy.AwakeTree();
            return (T)map[original];
        }
        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            // Unity names the copied root after the original with "(Clone)" appended; this copy
            // keeps the original's name unchanged.
            var go = new GameObject(source.name) { layer = source.layer, hideFlags = source.hideFlags };
            go.activeSelf = source.activeSelf;
            map[source] = go; map[source.transform] = go.transform;
            Transform t = go.transform, s = source.transform;
            t.localPosition = s.localPosition; t.localRotation = s.localRotation; t.localScale = s.localScale;
            foreach (Component c in source.components.Skip(1))
            {
                var made = (Component)Activator.CreateInstance(c.GetType(), true);
                // Each field is copied by assignment, private ones included, so a List or other
                // reference-type field ends up shared by original and copy. Unity clones only
                // serialized fields and gives the copy its own lists and serializable class
                // instances.
                foreach (FieldInfo f in Fields(c.GetType())) f.SetValue(made, f.GetValue(c));
                go.Attach(made); map[c] = made;
            }
            foreach (Transform child in s.children.ToArray()) CopyTree(child.gameObject, map).transform.SetParent(t, false);
            return go;
        }
        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            if (value is Array a)
            {
                var copy = (Array)a.Clone();
                if (typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            return value;
        }
        static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (; type != null && type != typeof(Object); type = type.BaseType)
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && !f.IsInitOnly) yield return f;
        }
    }

    public struct Scene
    {
        public string name { get; internal set; }
        public bool IsValid() => name != null;
    }

    public class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool activeSelfValue = true;
        public int layer;
        public Scene scene { get; internal set; } = SceneManagement.SceneManager.active;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; Attach(new Transform()); }
        public Transform transform => (Transform)components[0];
        public bool activeSelf { get => activeSelfValue; internal set => activeSelfValue = value; }
        public bool activeInHierarchy => activeSelfValue && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            bool was = activeInHierarchy; activeSelfValue = value;
            if (!was && activeInHierarchy) AwakeTree();
        }
        internal void AwakeTree()
        {
            foreach (Component c in components.ToArray()) if (c is MonoBehaviour b) b.AwakeOnce();
            foreach (Transform child in transform.children.ToArray()) if (child.gameObject.activeSelf) child.gameObject.AwakeTree();
        }
        internal void Attach(Component c) { c.gameObject = this; components.Add(c); }
        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true); Attach(c);
            if (c is MonoBehaviour b && activeInHierarchy) b.AwakeOnce();
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t; t = t.parent) { T found = t.gameObject.GetComponent<T>(); if (found != null) return found; }
            return default;
        }
        /// <summary>Without includeInactive, objects inactive in the hierarchy (this one too) are skipped with their children.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>(); if (includeInactive || activeInHierarchy) Collect(found, includeInactive); return found.ToArray();
        }
        void Collect<T>(List<T> found, bool includeInactive)
        {
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children) if (includeInactive || child.gameObject.activeSelf) child.gameObject.Collect(found, includeInactive);
        }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            destroyed = true; Transform own = transform;
            foreach (Transform child in own.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray()) c.DestroyNow();
            own.parent?.children.Remove(own);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        [NonSerialized] GameObject owner;
        public GameObject gameObject { get => owner; internal set => owner = value; }
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform && !owner.destroyed) { Destroy(owner); return; }
            owner.components.Remove(this);
            base.DestroyNow();
            if (this is MonoBehaviour b && b.awoken) b.Call("OnDestroy");
        }
    }

    public class Transform : Component
    {
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        [NonSerialized] Transform parentValue;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 p = position, s = lossyScale; Quaternion r = rotation;
            parentValue?.children.Remove(this);
            parentValue = newParent; newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = p; rotation = r;
            Vector3 ps = newParent ? newParent.lossyScale : Vector3.one;
            localScale = new Vector3(s.x / ps.x, s.y / ps.y, s.z / ps.z);
        }
        public Vector3 position
        {
            get => parentValue ? parentValue.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentValue ? parentValue.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentValue ? parentValue.rotation * localRotation : localRotation;
            set => localRotation = parentValue ? Quaternion.Inverse(parentValue.rotation) * value : value;
        }
        public Vector3 lossyScale => parentValue ? Vector3.Scale(parentValue.lossyScale, localScale) : localScale;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformPoint(Vector3 local) => position + rotation * Vector3.Scale(lossyScale, local);
        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 p = Quaternion.Inverse(rotation) * (world - position), s = lossyScale;
            return new Vector3(p.x / s.x, p.y / s.y, p.z / s.z);
        }
        /// <summary>
        /// Unity's Find also accepts a slash-separated path to a deeper descendant; this matches
        /// only a direct child's exact name.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);
        public bool IsChildOf(Transform other) { for (Transform t = this; t; t = t.parent) if (t == other) return true; return false; }
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        public bool enabled { get => enabledValue; set { bool was = enabledValue; enabledValue = value; if (was != value) Switched(value); } }
        internal virtual void Switched(bool on) { }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class Coroutine : YieldInstruction { }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started;
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        /// <summary>Finds a message method such as Awake or Update by name at any visibility, as the engine does.</summary>
        internal void Call(string message)
        {
            var key = (GetType(), message);
            if (!messages.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
        /// <summary>
        /// Only Awake is sent. Unity also calls OnEnable after Awake, and OnEnable or OnDisable
        /// whenever the enabled or active state changes; this stub never sends either.
        /// </summary>
        internal void AwakeOnce() { if (awoken) return; awoken = true; Call("Awake"); }
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var running = new Frames.Routine { owner = this, body = routine };
            if (Frames.Advance(running)) Frames.Routines.Add(running);
            return new Coroutine();
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity calls Awake and OnEnable on a ScriptableObject created this way; this stub only
        /// runs the constructor.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.Values.OfType<T>().Where(o => o).ToArray();
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Random
    {
        static System.Random source = new System.Random();
        public static void InitState(int seed) { source = new System.Random(seed); }
        /// <summary>The upper bound is excluded.</summary>
        public static int Range(int min, int max) => max <= min ? min : source.Next(min, max);
        public static float Range(float min, float max) => min + (float)source.NextDouble() * (max - min);
        public static float value => (float)source.NextDouble();
    }

    public static class LayerMask
    {
        static readonly string[] builtIn = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };
        public static int NameToLayer(string layerName) => Array.IndexOf(builtIn, layerName);
    }

    public sealed class AnimationCurve
    {
        /// <summary>
        /// The arguments are ignored. Unity returns a two-key curve holding value from timeStart to
        /// timeEnd, while this gives an empty curve.
        /// </summary>
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => new AnimationCurve();
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }

    /// <summary>
    /// Stands in for the engine's player loop: the host's part calls Frame once per frame.
    /// </summary>
    public static class Frames
    {
        internal sealed class Routine { public MonoBehaviour owner; public IEnumerator body; public float resumeAt; }
        internal static readonly List<Routine> Routines = new List<Routine>();
        internal static readonly List<(float at, Object target)> Delayed = new List<(float, Object)>();
        /// <summary>Advances time, moves agents, runs pending Starts, every active and enabled Update, coroutines and delayed destroys.</summary>
        public static void Frame(float delta)
        {
            Time.deltaTime = delta; Time.time += delta;
            AI.NavMeshAgent.MoveAll(delta);
            MonoBehaviour[] running = Running();
            foreach (MonoBehaviour b in running) if (!b.started && Runs(b)) { b.started = true; b.Call("Start"); }
            // Only Start and Update are sent. Unity also runs FixedUpdate and LateUpdate, which
            // this driver never calls.
            foreach (MonoBehaviour b in running) if (b.started && Runs(b)) b.Call("Update");
            foreach (Routine r in Routines.ToArray())
                if (!r.owner || !r.owner.gameObject.activeInHierarchy) Routines.Remove(r);
                else if (Time.time >= r.resumeAt && !Advance(r)) Routines.Remove(r);
            foreach (var due in Delayed.Where(d => d.at <= Time.time).ToArray()) { Delayed.Remove(due); Object.Destroy(due.target); }
        }
        static MonoBehaviour[] Running() => Object.Live.Values.OfType<MonoBehaviour>().ToArray();
        static bool Runs(MonoBehaviour b) => b && b.enabled && b.awoken && b.gameObject.activeInHierarchy;
        internal static bool Advance(Routine r)
        {
            bool more;
            try { more = r.body.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); return false; }
            // Any yielded value other than WaitForSeconds, a Coroutine included, resumes on the
            // next frame. Unity waits for a yielded Coroutine to finish first.
            if (more) r.resumeAt = r.body.Current is WaitForSeconds w ? Time.time + w.seconds : Time.time + 1e-6f;
            return more;
        }
        /// <summary>Destroys every live object and drops pending work; time keeps running forward.</summary>
        public static void Reset()
        {
            foreach (Object o in Object.Live.Values.ToArray()) if (o is GameObject g && g && g.transform.parent is null) Object.Destroy(g);
            foreach (Object o in Object.Live.Values.ToArray()) o.destroyed = true;
            Object.Live.Clear(); Routines.Clear(); Delayed.Clear(); Collider.All.Clear(); AI.NavMesh.ClearSurface();
            LethalLib.Modules.Enemies.Reset(); BepInEx.Logging.ManualLogSource.Lines.Clear();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        internal static Scene active = new Scene { name = "SampleScene" };
        /// <summary>
        /// Unity requires a root object and moves its whole hierarchy. Here only this object's
        /// scene changes, and its children keep theirs.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { go.scene = scene; }
    }
}
