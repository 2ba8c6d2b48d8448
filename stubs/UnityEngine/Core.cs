// Stand-in for UnityEngine's object model (Object, GameObject, Component, Transform, MonoBehaviour,
// coroutines, Debug, Time, Application, Screen, Input, PlayerPrefs, attributes): a plain in-memory
// scene graph that holds values; EngineLoop does what the engine's player loop does (Awake, Start, Update).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
    public enum Space { World, Self }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        static int nextId = 1;
        internal static readonly List<Object> live = new List<Object>();
        readonly int id = nextId++;
        internal bool destroyed;
        string m_Name;
        public Object() { lock (live) live.Add(this); }
        public virtual string name { get => m_Name; set => m_Name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => (name ?? "") + " (" + GetType().FullName + ")";
        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object x, Object y) { var xn = IsNull(x); var yn = IsNull(y); if (xn || yn) return xn && yn; return ReferenceEquals(x, y); }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !IsNull(exists);
        internal virtual void OnDestroyInternal() { destroyed = true; lock (live) live.Remove(this); }
        public static void Destroy(Object obj) { if (!IsNull(obj)) obj.OnDestroyInternal(); }
        public static void Destroy(Object obj, float t) => Destroy(obj);
        public static void DestroyImmediate(Object obj) => Destroy(obj);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Destroy(obj);
        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
        public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);
        public static Object FindObjectOfType(Type type, bool includeInactive) => FindObjectsOfType(type, includeInactive).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object => FindObjectOfType<T>(inactive == FindObjectsInactive.Include);
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object => FindObjectOfType<T>(inactive == FindObjectsInactive.Include);
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(inactive == FindObjectsInactive.Include);
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            Object[] all; lock (live) all = live.ToArray();
            return all.Where(o => type.IsInstanceOfType(o) && !o.destroyed && (includeInactive || !(o is Component c) || c.gameObject == null || c.gameObject.activeInHierarchy)).ToArray();
        }
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { var r = (T)Instantiate((Object)original, null); var t = (r as GameObject)?.transform ?? (r as Component)?.transform; if (t != null) { t.position = position; t.rotation = rotation; } return r; }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object { var r = (T)Instantiate((Object)original, parent); var t = (r as GameObject)?.transform ?? (r as Component)?.transform; if (t != null) { t.position = position; t.rotation = rotation; } return r; }
        public static Object Instantiate(Object original) => Instantiate(original, null);
        public static Object Instantiate(Object original, Transform parent)
        {
            if (original is GameObject go) { var c = go.CloneTree(parent); c.name = go.name + "(Clone)"; return c; }
            if (original is Component comp) { var c = comp.gameObject.CloneTree(parent); c.name = comp.gameObject.name + "(Clone)"; return c.GetComponent(comp.GetType()); }
            var clone = (Object)original.MemberwiseCloneInternal(); clone.name = original.name + "(Clone)"; return clone;
        }
        internal Object MemberwiseCloneInternal() { var o = (Object)MemberwiseClone(); typeof(Object).GetField("id", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, nextId++); lock (live) live.Add(o); return o; }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool m_Active = true;
        /// <summary>Made by SceneDefaults for a serialized reference: held like a prefab asset, its copies are live.</summary>
        internal bool placeholder;
        /// <summary>Made by SceneDefaults (or copied from one): stands for the scene's art, so asked for a mesh renderer it
        /// has none of, it gives a blank one (missing art), and so does GetComponent for a mesh filter (a renderer's art
        /// holds its mesh).</summary>
        internal bool art;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; AddComponentInternal(typeof(Transform) , true); }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }
        Component AddComponentInternal(Type t, bool rect)
        {
            var c = (Component)Activator.CreateInstance(t, true); c.m_GameObject = this; components.Add(c);
            return c;
        }
        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();
        public GameObject gameObject => this;
        public bool activeSelf => m_Active;
        public bool activeInHierarchy => m_Active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (m_Active == value) return;
            var was = activeInHierarchy; m_Active = value;
            if (was != activeInHierarchy) EngineLoop.ActiveChanged(this, activeInHierarchy);
        }
        public bool CompareTag(string tag) => this.tag == tag;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        readonly HashSet<Type> requiring = new HashSet<Type>();
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType) && components.Count > 0)
            {
                if (componentType == typeof(RectTransform) && !(components[0] is RectTransform)) { var old = (Transform)components[0]; var rt = new RectTransform(); rt.m_GameObject = this; rt.CopyFrom(old); components[0] = rt; old.OnDestroyInternal(); return rt; }
                return components[0];
            }
            // components that require each other are added once each (requiring holds those being added)
            requiring.Add(componentType);
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 }) if (rt != null && !rt.IsAbstract && GetComponents(rt).Length == 0 && !requiring.Contains(rt)) AddComponent(rt);
            requiring.Remove(componentType);
            var c = AddComponentInternal(componentType, false);
            EngineLoop.Added(c);
            return c;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed) ?? (art && (type == typeof(MeshRenderer) || type == typeof(MeshFilter)) ? AddComponent(type) : SceneDefaults.SceneComponent(this, type));
        public Component GetComponent(string type) => components.FirstOrDefault(c => c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => components.Where(c => type.IsInstanceOfType(c) && !c.destroyed).ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => GetComponentsInChildren(type, includeInactive).FirstOrDefault() ?? SceneDefaults.SceneChild(this, type);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(false)); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var res = new List<Component>();
            void Walk(GameObject g) { if (!includeInactive && !g.activeInHierarchy) return; res.AddRange(g.GetComponents(type)); foreach (var ch in g.transform.children) Walk(ch.gameObject); }
            Walk(this);
            if (res.Count == 0 && art && type == typeof(MeshRenderer)) res.Add(AddComponent(type));
            return res.ToArray();
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInParent(Type type) => GetComponentsInParent(type, false).FirstOrDefault();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => GetComponentsInParent(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInParent<T>(includeInactive)); }
        public Component[] GetComponentsInParent(Type type, bool includeInactive)
        {
            var res = new List<Component>();
            for (var t = transform; t != null; t = t.parent) if (includeInactive || t.gameObject.activeInHierarchy) res.AddRange(t.gameObject.GetComponents(type));
            if (res.Count == 0 && type == typeof(Canvas)) res.Add(SceneDefaults.SceneCanvas);
            return res.ToArray();
        }
        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            foreach (var c in components.ToArray()) EngineLoop.Call(c, methodName, value);
        }
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            SendMessage(methodName, parameter, options); foreach (var ch in transform.children.ToArray()) ch.gameObject.BroadcastMessage(methodName, parameter, options);
        }
        public static GameObject Find(string name) => FindObjectsOfType<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.name == name);
        public static GameObject FindWithTag(string tag) => FindObjectsOfType<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.tag == tag);
        public static GameObject CreatePrimitive(PrimitiveType type) { var g = new GameObject(type.ToString()); g.AddComponent<MeshFilter>().mesh = new Mesh(); g.AddComponent<MeshRenderer>(); return g; }
        internal override void OnDestroyInternal()
        {
            if (destroyed) return;
            foreach (var ch in transform.children.ToArray()) ch.gameObject.OnDestroyInternal();
            // the transform goes last: the behaviours' OnDisable/OnDestroy still reach the object through it
            foreach (var c in components.Skip(1).ToArray()) c.OnDestroyInternal();
            transform.SetParent(null); components[0].OnDestroyInternal(); base.OnDestroyInternal();
        }
        internal GameObject CloneTree(Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var g = CloneTree(parent, map);
            if (placeholder) { g.placeholder = false; g.m_Active = true; }
            // as the engine does, the copies' references into the copied tree point at the copies
            foreach (var c in map.Values)
                if (c is MonoBehaviour)
                    for (var ty = c.GetType(); ty != typeof(MonoBehaviour) && ty != null; ty = ty.BaseType)
                        foreach (var f in ty.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out var copy)) f.SetValue(c, copy);
            // and the copies' events are their own: the engine copies an event's serialized calls only, the listeners
            // added at run time stay with the original's
            foreach (var c in map.Values.OfType<Component>())
                for (var ty = c.GetType(); ty != typeof(Component); ty = ty.BaseType)
                    foreach (var f in ty.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Events.UnityEventBase e) f.SetValue(c, Activator.CreateInstance(e.GetType(), true));
            foreach (var c in map.Values) if (c is Behaviour b) EngineLoop.Added(b, true);
            return g;
        }
        GameObject CloneTree(Transform parent, Dictionary<Object, Object> map)
        {
            var g = (GameObject)MemberwiseCloneInternal();
            map[this] = g;
            typeof(GameObject).GetField("components", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(g, new List<Component>());
            foreach (var c in components) { var cc = (Component)c.MemberwiseCloneInternal(); cc.m_GameObject = g; g.components.Add(cc); map[c] = cc; }
            var t = g.transform; t.children = new List<Transform>(); t.m_Parent = null;
            foreach (var ch in transform.children) ch.gameObject.CloneTree(t, map);
            if (parent != null) t.SetParent(parent, false);
            return g;
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public override string name { get => m_GameObject?.name; set { if (m_GameObject != null) m_GameObject.name = value; } }
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type t) => m_GameObject.GetComponentInChildren(t);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_GameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type t) => m_GameObject.GetComponentInParent(t);
        public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInParent(includeInactive, results);
        public void SendMessage(string methodName) => m_GameObject.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => m_GameObject.SendMessage(methodName, value);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => m_GameObject.SendMessage(methodName, value, options);
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => m_GameObject.BroadcastMessage(methodName, parameter, options);
        internal override void OnDestroyInternal()
        {
            if (destroyed) return;
            if (this is Behaviour b) EngineLoop.Removed(b);
            base.OnDestroyInternal(); m_GameObject?.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; if (gameObject != null && gameObject.activeInHierarchy) EngineLoop.Call(this, value ? "OnEnable" : "OnDisable", null); }
        }
        public bool isActiveAndEnabled => m_Enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;
        public static void print(object message) => Debug.Log(message);
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return StartCoroutine((IEnumerator)m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value }));
        }
        public void StopCoroutine(Coroutine routine) => EngineLoop.StopCoroutine(routine);
        public void StopCoroutine(IEnumerator routine) => EngineLoop.StopCoroutine(this, routine);
        public void StopCoroutine(string methodName) => EngineLoop.StopAllCoroutines(this);
        public void StopAllCoroutines() => EngineLoop.StopAllCoroutines(this);
        public void Invoke(string methodName, float time) => EngineLoop.Invoke(this, methodName, time, -1f);
        public void CancelInvoke() => EngineLoop.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => EngineLoop.CancelInvoke(this, methodName);
        public bool IsInvoking() => EngineLoop.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => EngineLoop.IsInvoking(this, methodName);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { var o = (T)Activator.CreateInstance(typeof(T), true); EngineLoop.Call(o, "Awake", null); EngineLoop.Call(o, "OnEnable", null); return o; }
        public static ScriptableObject CreateInstance(Type type) { var o = (ScriptableObject)Activator.CreateInstance(type, true); EngineLoop.Call(o, "Awake", null); return o; }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner; internal Stack<IEnumerator> stack = new Stack<IEnumerator>(); internal bool done; internal IEnumerator root;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until; public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction { readonly Func<bool> p; public WaitUntil(Func<bool> predicate) { p = predicate; } public override bool keepWaiting => !p(); }
    public sealed class WaitWhile : CustomYieldInstruction { readonly Func<bool> p; public WaitWhile(Func<bool> predicate) { p = predicate; } public override bool keepWaiting => p(); }
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
        public float progress => isDone ? 1f : 0f;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed { add { value?.Invoke(this); } remove { } }
    }

    /// <summary>The engine's player loop, run by the host (the example) instead of the Unity player.</summary>
    public static class EngineLoop
    {
        static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly HashSet<Behaviour> started = new HashSet<Behaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        class Pending { public MonoBehaviour owner; public string method; public float at, repeat; }
        static readonly List<Pending> invokes = new List<Pending>();
        static readonly Dictionary<Coroutine, float> waits = new Dictionary<Coroutine, float>();
        // The engine resumes awaits on its main thread; off it (a test's thread pool) a behaviour, coroutine or invoke can
        // be added while a frame runs: the lists change and are copied under this lock.
        static readonly object loop = new object();
        static T[] Copy<T>(List<T> list) { lock (loop) return list.ToArray(); }
        public static int FrameCount { get; private set; }
        /// <summary>The engine's main-thread context (Unity's UnitySynchronizationContext), which the host sets on the
        /// player's main thread: what is posted to it runs in a frame, after Update and the coroutines (what that posts,
        /// in the next frame).</summary>
        public static SynchronizationContext MainThread => mainContext;
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object)> posted = new System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => posted.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Current == this) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }
            public override SynchronizationContext CreateCopy() => this;
            internal void Run()
            {
                for (int n = posted.Count; n > 0 && posted.TryDequeue(out var item); n--)
                    try { item.Item1(item.Item2); } catch (Exception e) { Debug.LogException(e); }
            }
        }
        static readonly MainThreadContext mainContext = new MainThreadContext();
        internal static bool Call(object target, string method, object arg)
        {
            for (var t = target.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (m == null) continue;
                var ps = m.GetParameters();
                if (ps.Length > 1) continue;
                object r;
                // As in the engine, an exception thrown by a message (Awake, Start, Update, ...) is logged and the
                // frame goes on.
                try { r = m.Invoke(target, ps.Length == 0 ? null : new[] { arg }); }
                catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); return true; }
                if (r is IEnumerator e && target is MonoBehaviour mb) StartCoroutine(mb, e);
                return true;
            }
            return false;
        }
        internal static void Added(Component c, bool instantiated = false)
        {
            if (!(c is Behaviour b)) return;
            if (b is MonoBehaviour) SceneDefaults.Fill(b);
            lock (loop) behaviours.Add(b);
            if (!b.gameObject.activeInHierarchy) { lock (loop) awaitingAwake.Add(b); return; }
            // A behaviour made while another one wakes stands for an object of the same loading scene: like the
            // engine's scene load, it is found not yet awake, and wakes after the one waking now.
            // A copy made by Instantiate wakes at once, as the engine's does.
            if (waking > 0 && !instantiated) { wakeQueue.Enqueue(b); return; }
            waking++;
            try
            {
                Wake(b);
                while (wakeQueue.Count > 0) Wake(wakeQueue.Dequeue());
            }
            finally { waking--; }
        }
        static int waking;
        static readonly Queue<Behaviour> wakeQueue = new Queue<Behaviour>();
        static void Wake(Behaviour b)
        {
            if (b.destroyed) return;
            Call(b, "Awake", null);
            if (b.enabled && !b.destroyed) Call(b, "OnEnable", null);
        }
        static readonly HashSet<Behaviour> awaitingAwake = new HashSet<Behaviour>();
        internal static void Removed(Behaviour b)
        {
            if (b.isActiveAndEnabled) Call(b, "OnDisable", null);
            if (!awaitingAwake.Contains(b)) Call(b, "OnDestroy", null);
            lock (loop) { behaviours.Remove(b); started.Remove(b); awaitingAwake.Remove(b); }
            if (b is MonoBehaviour mb) { StopAllCoroutines(mb); CancelInvoke(mb, null); }
        }
        internal static void ActiveChanged(GameObject g, bool active)
        {
            // as in the engine, what stays hidden under a child still inactive does not wake
            foreach (var b in g.GetComponentsInChildren<Behaviour>(true).ToArray())
            {
                if (active && b.gameObject.activeInHierarchy && awaitingAwake.Remove(b)) Call(b, "Awake", null);
                if (b.enabled && b.gameObject.activeInHierarchy == active) Call(b, active ? "OnEnable" : "OnDisable", null);
                if (!active && b is MonoBehaviour mb) StopAllCoroutines(mb);
            }
        }
        /// <summary>One frame: Start for new behaviours, Update, coroutines, LateUpdate, the cameras' render, the end of its input.</summary>
        public static void Tick(float deltaTime)
        {
            Time.Advance(deltaTime); FrameCount++;
            foreach (var b in Copy(behaviours)) Message(b, null);
            foreach (var b in Copy(behaviours)) Message(b, "Update");
            foreach (var p in Copy(invokes))
                if (p.at <= Time.time) { if (p.repeat >= 0) p.at += Math.Max(p.repeat, 1e-4f); else lock (loop) invokes.Remove(p); Call(p.owner, p.method, null); }
            foreach (var c in Copy(coroutines)) Step(c);
            mainContext.Run();
            foreach (var b in Copy(behaviours)) Message(b, "LateUpdate");
            // then each enabled camera renders: the scripts on its object get OnPreCull (what they draw is kept for the frame)
            Graphics.Drawn.Clear();
            foreach (var c in Copy(behaviours).OfType<Camera>()) if (!c.destroyed && c.isActiveAndEnabled)
                foreach (var b in c.GetComponents<MonoBehaviour>()) if (b.isActiveAndEnabled) Call(b, "OnPreCull", null);
            // and the frame's input ends: a key is down (or up) in the frame it was pressed (or released) only
            Input.EndFrame();
        }
        /// <summary>A frame's message to a live behaviour; as in the engine, its Start runs before its first Update or
        /// LateUpdate (one made or shown amid the frame starts before the frame's LateUpdate reaches it).</summary>
        static void Message(Behaviour b, string message)
        {
            if (b.destroyed || !b.isActiveAndEnabled) return;
            bool first; lock (loop) first = started.Add(b);
            if (first) Call(b, "Start", null);
            if (message != null && !b.destroyed && b.isActiveAndEnabled) Call(b, message, null);
        }
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, root = routine }; c.stack.Push(routine); lock (loop) coroutines.Add(c); Step(c); return c;
        }
        static void Step(Coroutine c)
        {
            if (c.done) return;
            lock (loop) if (waits.TryGetValue(c, out var until)) { if (Time.time < until) return; waits.Remove(c); }
            while (c.stack.Count > 0)
            {
                var top = c.stack.Peek();
                if (top is Coroutine) { }
                bool moved;
                moved = top.MoveNext();
                if (!moved) { c.stack.Pop(); continue; }
                var cur = top.Current;
                if (cur is IEnumerator inner) { c.stack.Push(inner); continue; }
                if (cur is Coroutine other) { if (!other.done) { c.stack.Push(Wait(other)); } return; }
                if (cur is WaitForSeconds w) lock (loop) waits[c] = Time.time + w.seconds;
                return;
            }
            c.done = true; lock (loop) coroutines.Remove(c);
        }
        static IEnumerator Wait(Coroutine other) { while (!other.done) yield return null; }
        internal static void StopCoroutine(Coroutine c) { if (c == null) return; c.done = true; lock (loop) coroutines.Remove(c); }
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator e) { foreach (var c in Copy(coroutines).Where(x => x.owner == owner && x.root == e)) StopCoroutine(c); }
        internal static void StopAllCoroutines(MonoBehaviour owner) { foreach (var c in Copy(coroutines).Where(x => x.owner == owner)) StopCoroutine(c); }
        internal static void Invoke(MonoBehaviour owner, string method, float time, float repeat) { lock (loop) invokes.Add(new Pending { owner = owner, method = method, at = Time.time + time, repeat = repeat }); }
        internal static void CancelInvoke(MonoBehaviour owner, string method) { lock (loop) invokes.RemoveAll(p => p.owner == owner && (method == null || p.method == method)); }
        internal static bool IsInvoking(MonoBehaviour owner, string method) => Copy(invokes).Any(p => p.owner == owner && (method == null || p.method == method));
    }

    public static class Time
    {
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static double fixedUnscaledTimeAsDouble => unscaledTime;
        public static float deltaTime { get; private set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; private set; } = 1f / 60f;
        public static float smoothDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => EngineLoop.FrameCount;
        public static int renderedFrameCount => EngineLoop.FrameCount;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        internal static void Advance(float dt) { unscaledDeltaTime = dt; deltaTime = dt * timeScale; time += deltaTime; unscaledTime += dt; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum LogOption { None, NoStacktrace }
    public interface ILogHandler { void LogFormat(LogType logType, Object context, string format, params object[] args); void LogException(Exception exception, Object context); }
    public interface ILogger : ILogHandler { bool logEnabled { get; set; } LogType filterLogType { get; set; } ILogHandler logHandler { get; set; } void Log(LogType logType, object message); }
    public class Logger : ILogger
    {
        public Logger(ILogHandler logHandler) { this.logHandler = logHandler; }
        public ILogHandler logHandler { get; set; }
        public bool logEnabled { get; set; } = true;
        public LogType filterLogType { get; set; } = LogType.Log;
        public void Log(LogType logType, object message) { if (logEnabled && logType <= filterLogType) logHandler?.LogFormat(logType, null, "{0}", message); }
        public void LogFormat(LogType logType, Object context, string format, params object[] args) { if (logEnabled && logType <= filterLogType) logHandler?.LogFormat(logType, context, format, args); }
        public void LogException(Exception exception, Object context) { if (logEnabled) logHandler?.LogException(exception, context); }
    }
    class ConsoleLogHandler : ILogHandler
    {
        public void LogFormat(LogType logType, Object context, string format, params object[] args)
        {
            var msg = args == null || args.Length == 0 ? format : string.Format(format, args);
            Console.Error.WriteLine("[" + logType + "] " + msg);
            Application.RaiseLog(msg, "", logType);
        }
        public void LogException(Exception exception, Object context) { Console.Error.WriteLine("[Exception] " + exception); Application.RaiseLog(exception.Message, exception.StackTrace, LogType.Exception); }
    }

    public static class StackTraceUtility
    {
        public static string ExtractStackTrace() => new System.Diagnostics.StackTrace(1, true).ToString();
    }

    public static class Debug
    {
        public static ILogger unityLogger { get; } = new Logger(new ConsoleLogHandler());
        public static bool isDebugBuild => true;
        public static void Log(object message) => unityLogger.Log(LogType.Log, message);
        public static void Log(object message, Object context) => unityLogger.Log(LogType.Log, message);
        public static void LogFormat(string format, params object[] args) => unityLogger.LogFormat(LogType.Log, null, format, args);
        public static void LogFormat(Object context, string format, params object[] args) => unityLogger.LogFormat(LogType.Log, context, format, args);
        public static void LogFormat(LogType logType, LogOption logOptions, Object context, string format, params object[] args) => unityLogger.LogFormat(logType, context, format, args);
        public static void LogWarning(object message) => unityLogger.Log(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => unityLogger.Log(LogType.Warning, message);
        public static void LogWarningFormat(string format, params object[] args) => unityLogger.LogFormat(LogType.Warning, null, format, args);
        public static void LogWarningFormat(Object context, string format, params object[] args) => unityLogger.LogFormat(LogType.Warning, context, format, args);
        public static void LogError(object message) => unityLogger.Log(LogType.Error, message);
        public static void LogError(object message, Object context) => unityLogger.Log(LogType.Error, message);
        public static void LogErrorFormat(string format, params object[] args) => unityLogger.LogFormat(LogType.Error, null, format, args);
        public static void LogErrorFormat(Object context, string format, params object[] args) => unityLogger.LogFormat(LogType.Error, context, format, args);
        public static void LogException(Exception exception) => unityLogger.LogException(exception, null);
        public static void LogException(Exception exception, Object context) => unityLogger.LogException(exception, context);
        public static void LogAssertion(object message) => unityLogger.Log(LogType.Assert, message);
        public static void Assert(bool condition) { if (!condition) unityLogger.Log(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) unityLogger.Log(LogType.Assert, message); }
        public static void Assert(bool condition, string message) { if (!condition) unityLogger.Log(LogType.Assert, message); }
        public static void Assert(bool condition, object message, Object context) { if (!condition) unityLogger.Log(LogType.Assert, message); }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
        public static void Break() { }
    }
}
