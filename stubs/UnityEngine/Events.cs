// Stand-in for UnityEngine.Events (UnityEvent, UnityAction), UnityEngine.Pool (ObjectPool, ListPool, ...),
// SceneManagement, Assertions and Serialization: plain working implementations.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);
    public enum PersistentListenerMode { EventDefined, Void, Object, Int, Float, String, Bool }
    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> calls = new List<Delegate>();
        public void RemoveAllListeners() => calls.Clear();
        public int GetPersistentEventCount() => 0;
        public string GetPersistentMethodName(int index) => "";
        public Object GetPersistentTarget(int index) => null;
        public void SetPersistentListenerState(int index, UnityEventCallState state) { }
        protected void Add(Delegate d) { if (d != null) calls.Add(d); }
        protected void Remove(Delegate d) { var i = calls.LastIndexOf(d); if (i >= 0) calls.RemoveAt(i); }
        protected Delegate[] Snapshot() => calls.ToArray();
    }
    [Serializable] public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { foreach (UnityAction c in Snapshot()) c(); }
    }
    [Serializable] public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> c in Snapshot()) c(arg0); }
    }
    [Serializable] public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1) { foreach (UnityAction<T0, T1> c in Snapshot()) c(arg0, arg1); }
    }
    [Serializable] public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) { foreach (UnityAction<T0, T1, T2> c in Snapshot()) c(arg0, arg1, arg2); }
    }
    [Serializable] public class UnityEvent<T0, T1, T2, T3> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2, T3> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2, T3> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2, T3 arg3) { foreach (UnityAction<T0, T1, T2, T3> c in Snapshot()) c(arg0, arg1, arg2, arg3); }
    }
}

namespace UnityEngine.Pool
{
    public interface IObjectPool<T> where T : class
    {
        int CountInactive { get; }
        T Get();
        PooledObject<T> Get(out T v);
        void Release(T element);
        void Clear();
    }
    public struct PooledObject<T> : IDisposable where T : class
    {
        readonly T m_ToReturn; readonly IObjectPool<T> m_Pool;
        internal PooledObject(T value, IObjectPool<T> pool) { m_ToReturn = value; m_Pool = pool; }
        void IDisposable.Dispose() => m_Pool.Release(m_ToReturn);
    }
    public class ObjectPool<T> : IDisposable, IObjectPool<T> where T : class
    {
        readonly Stack<T> m_Stack = new Stack<T>(); readonly Func<T> m_CreateFunc; readonly Action<T> m_ActionOnGet, m_ActionOnRelease, m_ActionOnDestroy; readonly int m_MaxSize; readonly bool m_CollectionCheck;
        public ObjectPool(Func<T> createFunc, Action<T> actionOnGet = null, Action<T> actionOnRelease = null, Action<T> actionOnDestroy = null, bool collectionCheck = true, int defaultCapacity = 10, int maxSize = 10000)
        {
            m_CreateFunc = createFunc ?? throw new ArgumentNullException(nameof(createFunc)); m_ActionOnGet = actionOnGet; m_ActionOnRelease = actionOnRelease; m_ActionOnDestroy = actionOnDestroy; m_MaxSize = maxSize; m_CollectionCheck = collectionCheck;
        }
        public int CountAll { get; private set; }
        public int CountActive => CountAll - CountInactive;
        public int CountInactive => m_Stack.Count;
        public T Get() { T e; if (m_Stack.Count == 0) { e = m_CreateFunc(); CountAll++; } else e = m_Stack.Pop(); m_ActionOnGet?.Invoke(e); return e; }
        public PooledObject<T> Get(out T v) => new PooledObject<T>(v = Get(), this);
        public void Release(T element)
        {
            if (m_CollectionCheck && m_Stack.Count > 0 && m_Stack.Contains(element)) throw new InvalidOperationException("Trying to release an object that has already been released to the pool.");
            m_ActionOnRelease?.Invoke(element);
            if (CountInactive < m_MaxSize) m_Stack.Push(element); else m_ActionOnDestroy?.Invoke(element);
        }
        public void Clear() { if (m_ActionOnDestroy != null) foreach (var i in m_Stack) m_ActionOnDestroy(i); m_Stack.Clear(); CountAll = 0; }
        public void Dispose() => Clear();
    }
    public class LinkedPool<T> : ObjectPool<T> where T : class
    {
        public LinkedPool(Func<T> createFunc, Action<T> actionOnGet = null, Action<T> actionOnRelease = null, Action<T> actionOnDestroy = null, bool collectionCheck = true, int maxSize = 10000) : base(createFunc, actionOnGet, actionOnRelease, actionOnDestroy, collectionCheck, 10, maxSize) { }
    }
    public static class GenericPool<T> where T : class, new()
    {
        static readonly ObjectPool<T> s_Pool = new ObjectPool<T>(() => new T());
        public static T Get() => s_Pool.Get();
        public static PooledObject<T> Get(out T value) => s_Pool.Get(out value);
        public static void Release(T toRelease) => s_Pool.Release(toRelease);
    }
    public static class UnsafeGenericPool<T> where T : class, new()
    {
        static readonly ObjectPool<T> s_Pool = new ObjectPool<T>(() => new T(), null, null, null, false);
        public static T Get() => s_Pool.Get();
        public static PooledObject<T> Get(out T value) => s_Pool.Get(out value);
        public static void Release(T toRelease) => s_Pool.Release(toRelease);
    }
    public class CollectionPool<TCollection, TItem> where TCollection : class, ICollection<TItem>, new()
    {
        static readonly ObjectPool<TCollection> s_Pool = new ObjectPool<TCollection>(() => new TCollection(), null, l => l.Clear());
        public static TCollection Get() => s_Pool.Get();
        public static PooledObject<TCollection> Get(out TCollection value) => s_Pool.Get(out value);
        public static void Release(TCollection toRelease) => s_Pool.Release(toRelease);
    }
    public class ListPool<T> : CollectionPool<List<T>, T> { }
    public class HashSetPool<T> : CollectionPool<HashSet<T>, T> { }
    public class DictionaryPool<TKey, TValue> : CollectionPool<Dictionary<TKey, TValue>, KeyValuePair<TKey, TValue>> { }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public struct Scene
    {
        internal int handle;
        public string name => handle == 0 ? "Main" : "Scene" + handle;
        public string path => name;
        public int buildIndex => handle;
        public bool isLoaded => true;
        public bool IsValid() => true;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects() { var l = new List<GameObject>(); foreach (var t in Object.FindObjectsOfType<Transform>(true)) if (t.parent == null) l.Add(t.gameObject); return l.ToArray(); }
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }
    public static class SceneManager
    {
        public static int sceneCount => 1;
        public static int sceneCountInBuildSettings => 1;
        public static Scene GetActiveScene() => new Scene();
        public static bool SetActiveScene(Scene scene) => true;
        public static Scene GetSceneAt(int index) => new Scene { handle = index };
        public static Scene GetSceneByName(string name) => new Scene();
        public static Scene GetSceneByBuildIndex(int index) => new Scene { handle = index };
        public static void LoadScene(string sceneName) { sceneLoaded?.Invoke(new Scene(), LoadSceneMode.Single); }
        public static void LoadScene(string sceneName, LoadSceneMode mode) { sceneLoaded?.Invoke(new Scene(), mode); }
        public static void LoadScene(int sceneBuildIndex) { sceneLoaded?.Invoke(new Scene { handle = sceneBuildIndex }, LoadSceneMode.Single); }
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) { sceneLoaded?.Invoke(new Scene { handle = sceneBuildIndex }, mode); }
        public static AsyncOperation LoadSceneAsync(string sceneName) { LoadScene(sceneName); return new AsyncOperation(); }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) { LoadScene(sceneName, mode); return new AsyncOperation(); }
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) { LoadScene(sceneBuildIndex); return new AsyncOperation(); }
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) { LoadScene(sceneBuildIndex, mode); return new AsyncOperation(); }
        public static AsyncOperation UnloadSceneAsync(string sceneName) => new AsyncOperation();
        public static AsyncOperation UnloadSceneAsync(Scene scene) => new AsyncOperation();
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { }
        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event Events.UnityAction<Scene> sceneUnloaded;
        public static event Events.UnityAction<Scene, Scene> activeSceneChanged;
    }
}

namespace UnityEngine.Assertions
{
    public class AssertionException : Exception { public AssertionException(string message, string userMessage) : base(message + (userMessage != null ? " " + userMessage : "")) { } }
    public static class Assert
    {
        public static bool raiseExceptions = true;
        static void Fail(string m, string user) { if (raiseExceptions) throw new AssertionException(m, user); Debug.LogAssertion(m + " " + user); }
        public static void IsTrue(bool condition) => IsTrue(condition, null);
        public static void IsTrue(bool condition, string message) { if (!condition) Fail("Value was False", message); }
        public static void IsFalse(bool condition) => IsFalse(condition, null);
        public static void IsFalse(bool condition, string message) { if (condition) Fail("Value was True", message); }
        public static void IsNull<T>(T value) where T : class => IsNull(value, null);
        public static void IsNull<T>(T value, string message) where T : class { if (!(value == null || value is Object o && o == null)) Fail("Value was not Null", message); }
        public static void IsNotNull<T>(T value) where T : class => IsNotNull(value, null);
        public static void IsNotNull<T>(T value, string message) where T : class { if (value == null || value is Object o && o == null) Fail("Value was Null", message); }
        public static void AreEqual<T>(T expected, T actual) => AreEqual(expected, actual, null);
        public static void AreEqual<T>(T expected, T actual, string message) { if (!EqualityComparer<T>.Default.Equals(actual, expected)) Fail($"Values are not equal. Expected: {expected} == {actual}", message); }
        public static void AreNotEqual<T>(T expected, T actual) => AreNotEqual(expected, actual, null);
        public static void AreNotEqual<T>(T expected, T actual, string message) { if (EqualityComparer<T>.Default.Equals(actual, expected)) Fail($"Values are equal. Expected: {expected} != {actual}", message); }
        public static void AreApproximatelyEqual(float expected, float actual) => AreApproximatelyEqual(expected, actual, 1E-05f, null);
        public static void AreApproximatelyEqual(float expected, float actual, string message) => AreApproximatelyEqual(expected, actual, 1E-05f, message);
        public static void AreApproximatelyEqual(float expected, float actual, float tolerance) => AreApproximatelyEqual(expected, actual, tolerance, null);
        public static void AreApproximatelyEqual(float expected, float actual, float tolerance, string message) { if (Math.Abs(actual - expected) > tolerance) Fail($"Values are not close enough. {expected} {actual}", message); }
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class FormerlySerializedAsAttribute : Attribute { public FormerlySerializedAsAttribute(string oldName) { this.oldName = oldName; } public string oldName { get; } }
}

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All)] public class PreserveAttribute : Attribute { }
}

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)] public class MonoPInvokeCallbackAttribute : Attribute { public MonoPInvokeCallbackAttribute(Type type) { } }
}
