// Stand-in for the Unity engine's object model: Object, GameObject, Component, Transform,
// Behaviour and MonoBehaviour with a parent-child hierarchy, active state, the lifecycle messages
// (Awake, OnEnable, Start, Update, OnDisable, OnDestroy), coroutines, Instantiate and Destroy.
// Engine.Step stands in for the engine's frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int _nextId = 1;
        readonly int _id = _nextId++;
        internal bool _destroyed;
        string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => _id;

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o._destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        /// <summary>
        /// Destroys at once, unlike Unity, which marks the object and destroys it only after the
        /// current frame's Update loop. So a destroyed object here is null and gone from its parent
        /// straight away.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);
        /// <summary>
        /// The delay is ignored here and the object is destroyed at once, unlike Unity, which waits
        /// the given seconds.
        /// </summary>
        public static void Destroy(Object o, float delay) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o)
        {
            if (!Alive(o)) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Transform t) t.gameObject.DestroyTree();
            else if (o is Component c) c.DestroyComponent();
            else o._destroyed = true;
        }
        /// <summary>
        /// Empty here, unlike Unity, which moves the object's root into a scene kept across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        /// <summary>
        /// worldPositionStays is ignored: the clone always keeps its local position, rotation and
        /// scale under the parent, whereas Unity keeps the world pose when it is true.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var o = Clone(original, null, position, rotation);
            return (T)o;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Clone(original, parent, position, rotation);

        static Object Clone(Object original, Transform parent, Vector3? pos = null, Quaternion? rot = null)
        {
            if (original is Component c)
            {
                var go = (GameObject)Clone(c.gameObject, parent, pos, rot);
                return go.GetComponent(c.GetType());
            }
            if (original is GameObject g) return GameObject.CloneTree(g, parent, pos, rot);
            var copy = (Object)original.MemberwiseCloneObject();
            copy.name = original.name + "(Clone)";
            return copy;
        }
        internal object MemberwiseCloneObject()
        {
            var o = (Object)MemberwiseClone();
            typeof(Object).GetField("_id", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(o, _nextId++);
            return o;
        }

        /// <summary>
        /// In both overloads the sort mode is ignored: results come in the order the objects were
        /// created, never sorted by instance ID as Unity does.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => FindObjectsOfType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object =>
            inactive == FindObjectsInactive.Include
                ? GameObject.Live.SelectMany(g => g.Components).OfType<T>().ToArray()
                : FindObjectsOfType<T>();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        bool _active = true;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public SceneManagement.Scene scene => default;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Live.Add(this);
            Components.Add(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            Components[0].gameObject = this;
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            if (was && !value) SleepTree(transform);
            _active = value;
            if (!was && activeInHierarchy) WakeTree(transform);
        }

        static void WakeTree(Transform t)
        {
            if (!t.gameObject._active) return;
            foreach (var c in t.gameObject.Components.ToArray()) (c as MonoBehaviour)?.Activated();
            foreach (var child in t.Children.ToArray()) WakeTree(child);
        }
        static void SleepTree(Transform t)
        {
            if (!t.gameObject._active) return;
            foreach (var c in t.gameObject.Components.ToArray()) (c as MonoBehaviour)?.Deactivated();
            foreach (var child in t.Children.ToArray()) SleepTree(child);
        }
        internal static void Reparented(Transform t, bool was)
        {
            bool now = t.gameObject.activeInHierarchy;
            if (!was && now) WakeTree(t);
            else if (was && !now) SleepTree(t);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            if (activeInHierarchy) (c as MonoBehaviour)?.Activated();
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => Components.FirstOrDefault(t.IsInstanceOfType);
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(Transform t, bool inactive, List<T> list)
        {
            if (!inactive && !t.gameObject.activeInHierarchy) return;
            list.AddRange(t.gameObject.Components.OfType<T>());
            foreach (var c in t.Children) Collect(c, inactive, list);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        /// <summary>
        /// includeInactive is ignored: components on inactive objects are always returned, whereas
        /// Unity leaves them out when it is false.
        /// </summary>
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = transform; t != null; t = t.parent) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            // Every primitive gets a BoxCollider and an empty named mesh here. Unity builds real
            // geometry and gives spheres a SphereCollider, capsules and cylinders a
            // CapsuleCollider, and planes and quads a MeshCollider.
            go.AddComponent<BoxCollider>();
            return go;
        }
        public static GameObject Find(string name) => Live.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal void DestroyTree()
        {
            if (_destroyed) return;
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            bool was = activeInHierarchy;
            foreach (var c in Components.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    if (was) mb.Deactivated();
                    mb.Destroyed();
                }
                c._destroyed = true;
            }
            transform.SetParent(null, false);
            _destroyed = true;
            Live.Remove(this);
        }

        // Copies a hierarchy: every component is copied field by field, and references into the
        // copied hierarchy are pointed at the copies, as the engine does.
        internal static GameObject CloneTree(GameObject original, Transform parent, Vector3? pos, Quaternion? rot)
        {
            var map = new Dictionary<Object, Object>();
            var pending = new List<(Component, Component)>();
            GameObject root = CopyShallow(original, map, pending);
            root.name = original.name + "(Clone)";
            foreach (var (src, copy) in pending) CopyFields(src, copy, typeof(Component), map);
            root._active = false;
            if (parent != null) root.transform.SetParent(parent, false);
            if (pos.HasValue) root.transform.position = pos.Value;
            if (rot.HasValue) root.transform.rotation = rot.Value;
            root._active = original._active;
            if (root.activeInHierarchy) WakeTree(root.transform);
            return root;
        }

        static GameObject CopyShallow(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pending)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            go._active = src._active;
            map[src] = go;
            go.Components.Clear();
            foreach (var c in src.Components)
            {
                Component copy;
                if (c is Transform t)
                {
                    var nt = t is RectTransform rt ? rt.CopyRect() : new Transform();
                    nt.localPosition = t.localPosition; nt.localRotation = t.localRotation; nt.localScale = t.localScale;
                    copy = nt;
                }
                else
                {
                    copy = (Component)Activator.CreateInstance(c.GetType(), true);
                    if (c is Behaviour b) ((Behaviour)copy).EnabledRaw = b.EnabledRaw;
                    pending.Add((c, copy));
                }
                copy.gameObject = go;
                go.Components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in src.transform.Children)
            {
                var cg = CopyShallow(child.gameObject, map, pending);
                cg.transform.parentRaw = go.transform;
                go.transform.Children.Add(cg.transform);
            }
            return go;
        }

        // The engine copies what it serializes: public and [SerializeField] fields of plain
        // values, engine objects (pointed at the copies where they lie inside the hierarchy),
        // arrays, lists and [Serializable] classes. Anything else keeps its initial value.
        static void CopyFields(object src, object dst, Type stop, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != null && t != stop && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // The engine's own components keep all their state.
                    bool engine = t.Namespace != null && t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal)
                        && t != typeof(MonoBehaviour) && t != typeof(Behaviour);
                    if (!engine && (f.IsInitOnly || f.IsNotSerialized)) continue;
                    if (!engine && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (Serializable(f.FieldType)) f.SetValue(dst, CopyValue(f.GetValue(src), map));
                }
        }

        static bool Serializable(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsValueType || typeof(Object).IsAssignableFrom(t)
            || (t.IsArray && Serializable(t.GetElementType()))
            || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0]))
            || (t.IsClass && t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t) && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null);

        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var to) ? to : o;
                case string _: return v;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
                    return arr;
                case IList l when v.GetType().IsGenericType:
                    var list = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in l) list.Add(CopyValue(e, map));
                    return list;
            }
            var type = v.GetType();
            if (type.IsValueType) return v;
            var copy = Activator.CreateInstance(type, true);
            CopyFields(v, copy, typeof(object), map);
            return copy;
        }
    }


    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        // A component is named after its object, as in the engine.
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.tag == t;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T c) => gameObject.TryGetComponent(out c);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);

        internal virtual void DestroyComponent()
        {
            if (this is MonoBehaviour mb)
            {
                if (gameObject.activeInHierarchy) mb.Deactivated();
                mb.Destroyed();
            }
            _destroyed = true;
            gameObject.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        internal bool EnabledRaw { get => _enabled; set => _enabled = value; }
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && gameObject.activeInHierarchy)
                {
                    if (value) mb.Activated(); else mb.Deactivated();
                }
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal float WaitUntil;
        internal Func<bool> WaitFor;
        internal bool Done;
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    public class YieldInstruction { }
    public class WaitForSeconds : YieldInstruction { internal readonly float Seconds; public WaitForSeconds(float s) { Seconds = s; } }
    public class WaitForSecondsRealtime : YieldInstruction { internal readonly float Seconds; public WaitForSecondsRealtime(float s) { Seconds = s; } }
    public class WaitForEndOfFrame : YieldInstruction { }
    public class WaitForFixedUpdate : YieldInstruction { }
    public class WaitUntil : YieldInstruction { internal readonly Func<bool> Predicate; public WaitUntil(Func<bool> p) { Predicate = p; } }
    public class WaitWhile : YieldInstruction { internal readonly Func<bool> Predicate; public WaitWhile(Func<bool> p) { Predicate = p; } }

    public class MonoBehaviour : Behaviour
    {
        bool _awoken, _started, _enabledCalled;
        readonly List<Coroutine> _routines = new List<Coroutine>();

        internal void Activated()
        {
            if (_destroyed) return;
            if (!_awoken) { _awoken = true; Send("Awake"); }
            if (_destroyed || !enabled || _enabledCalled) return;
            _enabledCalled = true;
            Engine.Behaviours.Add(this);
            Send("OnEnable");
        }
        internal void Deactivated()
        {
            if (!_enabledCalled) return;
            _enabledCalled = false;
            // Coroutines are dropped both when the object is deactivated and when the behaviour is
            // disabled, unlike Unity, where disabling the behaviour alone leaves its coroutines
            // running.
            _routines.Clear();
            Send("OnDisable");
        }
        internal void Destroyed()
        {
            if (_awoken) Send("OnDestroy");
            Engine.Behaviours.Remove(this);
        }

        internal void Tick()
        {
            if (_destroyed || !_enabledCalled) return;
            if (!_started) { _started = true; Send("Start"); }
            if (_destroyed || !_enabledCalled) return;
            Send("Update");
        }

        internal void TickRoutines()
        {
            foreach (var r in _routines.ToArray())
            {
                if (_destroyed || !_enabledCalled) break;
                Advance(r);
            }
            _routines.RemoveAll(r => r.Done);
        }

        internal void TickLate()
        {
            if (!_destroyed && _enabledCalled && _started) Send("LateUpdate");
        }

        internal void Send(string message)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                // As in the engine, an exception in a message is logged and the frame goes on.
                try
                {
                    if (m.ReturnType == typeof(IEnumerator)) StartCoroutine((IEnumerator)m.Invoke(this, null));
                    else m.Invoke(this, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
                return;
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine();
            c.Stack.Push(routine);
            _routines.Add(c);
            Advance(c);
            return c;
        }
        public void StopCoroutine(Coroutine c) { if (c != null) { c.Done = true; _routines.Remove(c); } }
        public void StopCoroutine(IEnumerator e) { _routines.RemoveAll(r => r.Stack.Contains(e)); }
        public void StopAllCoroutines() => _routines.Clear();
        public void Invoke(string method, float delay) => StartCoroutine(Delayed(method, delay));
        IEnumerator Delayed(string method, float delay) { yield return new WaitForSeconds(delay); Send(method); }

        static void Advance(Coroutine c)
        {
            if (c.Done) return;
            if (c.WaitFor != null) { if (!c.WaitFor()) return; c.WaitFor = null; }
            if (Time.time < c.WaitUntil) return;
            while (c.Stack.Count > 0)
            {
                var top = c.Stack.Peek();
                if (!top.MoveNext()) { c.Stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator inner: c.Stack.Push(inner); continue;
                    case Coroutine other: c.WaitFor = () => other.Done || other.Stack.Count == 0; return;
                    case WaitForSeconds w: c.WaitUntil = Time.time + w.Seconds; return;
                    // Real time is not tracked here, so this waits on Time.time like
                    // WaitForSeconds, unlike Unity, where it waits on unscaled real time.
                    case WaitForSecondsRealtime w: c.WaitUntil = Time.time + w.Seconds; return;
                    case WaitUntil w: c.WaitFor = w.Predicate; return;
                    case WaitWhile w: c.WaitFor = () => !w.Predicate(); return;
                    // Any other yield, including null, WaitForEndOfFrame and WaitForFixedUpdate,
                    // resumes on the next Step. Unity resumes WaitForEndOfFrame later in the same
                    // frame and WaitForFixedUpdate after the next physics step.
                    default: return;
                }
            }
            c.Done = true;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// unscaledTime and realtimeSinceStartup both equal Time.time here, unlike Unity, where the
        /// first ignores timeScale and the second is wall-clock time.
        /// </summary>
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => time;
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float unscaledDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// timeScale is stored but Step never reads it, so game time here advances by the full
        /// deltaTime, unlike Unity, where Time.time scales with it.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    /// <summary>The engine's frame loop, which only the host (or a test) drives.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        /// <summary>One frame: time moves on, then Start, Update and coroutines run on every live behaviour.</summary>
        public static void Step(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            // Only Start, Update, coroutines and LateUpdate are run; no FixedUpdate is ever sent,
            // unlike Unity's physics loop.
            foreach (var b in Behaviours.ToArray()) b.Tick();
            foreach (var b in Behaviours.ToArray()) b.TickRoutines();
            foreach (var b in Behaviours.ToArray()) b.TickLate();
            Behaviours.RemoveAll(b => b._destroyed);
        }

        /// <summary>Frames of deltaTime until the given seconds have passed.</summary>
        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            for (float t = 0; t < seconds; t += deltaTime) Step(deltaTime);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentRaw;
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        /// <summary>
        /// Never set by this stub, unlike Unity, which sets hasChanged to true whenever the
        /// transform is changed.
        /// </summary>
        public bool hasChanged { get; set; }
        public Matrix4x4 localToWorldMatrix => parentRaw == null ? Matrix4x4.TRS(localPosition, localRotation, localScale)
            : parentRaw.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Vector3 s = lossyScale;
                var inv = Quaternion.Inverse(rotation);
                return Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1f / s.x, 1f / s.y, 1f / s.z))
                    * Matrix4x4.TRS(Vector3.zero, inv, Vector3.one) * Matrix4x4.TRS(-position, Quaternion.identity, Vector3.one);
            }
        }

        public Transform parent { get => parentRaw; set => SetParent(value, true); }
        public Transform root => parentRaw == null ? this : parentRaw.root;
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
        public int GetSiblingIndex() => parentRaw == null ? 0 : parentRaw.Children.IndexOf(this);
        public void SetAsLastSibling() { if (parentRaw != null) { parentRaw.Children.Remove(this); parentRaw.Children.Add(this); } }
        public void SetAsFirstSibling() { if (parentRaw != null) { parentRaw.Children.Remove(this); parentRaw.Children.Insert(0, this); } }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            bool was = gameObject.activeInHierarchy;
            parentRaw?.Children.Remove(this);
            parentRaw = p;
            p?.Children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(ws.x / ps.x, ws.y / ps.y, ws.z / ps.z);
            }
            GameObject.Reparented(this, was);
        }

        public Vector3 lossyScale => parentRaw == null ? localScale : Vector3.Scale(parentRaw.lossyScale, localScale);
        public Quaternion rotation
        {
            get => parentRaw == null ? localRotation : parentRaw.rotation * localRotation;
            set => localRotation = parentRaw == null ? value : Quaternion.Inverse(parentRaw.rotation) * value;
        }
        public Vector3 position
        {
            get => parentRaw == null ? localPosition : parentRaw.TransformPoint(localPosition);
            set => localPosition = parentRaw == null ? value : parentRaw.InverseTransformPoint(value);
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(rotation) * (p - position), s = lossyScale;
            return new Vector3(l.x / s.x, l.y / s.y, l.z / s.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void Rotate(float x, float y, float z) => localRotation = localRotation * Quaternion.Euler(x, y, z);
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentRaw) if (t == p) return true; return false; }
        /// <summary>
        /// Destroying a Transform here destroys its whole GameObject, unlike Unity, which refuses
        /// to destroy a Transform and logs an error.
        /// </summary>
        internal override void DestroyComponent() => gameObject.DestroyTree();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        /// <summary>
        /// offsetMin and offsetMax are plain stored values here, unlike Unity, where they are
        /// derived from anchoredPosition and sizeDelta and write back to them.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// The size comes from sizeDelta alone, unlike Unity, where stretched anchors add the
        /// parent's size. For example, anchors 0 to 1 under a 200-wide parent with sizeDelta.x 0
        /// give a width of 200 in Unity but 0 here.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
        internal RectTransform CopyRect() => new RectTransform
        {
            anchorMin = anchorMin, anchorMax = anchorMax, pivot = pivot, anchoredPosition = anchoredPosition,
            sizeDelta = sizeDelta, offsetMin = offsetMin, offsetMax = offsetMax
        };
        public void SetSizeWithCurrentAnchors(RectTransform.Axis axis, float size) =>
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
        public enum Axis { Horizontal, Vertical }
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        /// <summary>
        /// Just constructs the object, unlike Unity, which also sends Awake and OnEnable to the new
        /// instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name => "main"; }
}
