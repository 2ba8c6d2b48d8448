// Written from its callers (about 380 uses of prefab.CreatePool / prefab.Spawn / obj.Recycle through
// ObjectPoolExtensions, and ObjectPool.CreatePool / Spawn / Recycle / MySpawn /
// RelocateInstancesToGlobalTransformIfTheyInThePassedParent): pools of
// instances per prefab. Spawn takes a free instance of the prefab (or instantiates one), activates
// it and puts it under the parent; Recycle deactivates it and keeps it for the next Spawn, moved
// under the pool's own object when changeParent is set. Objects not spawned from a pool are
// destroyed by Recycle.
using System.Collections.Generic;
using UnityEngine;

public static class ObjectPool
{
    private static readonly Dictionary<GameObject, List<GameObject>> pooledObjects = new Dictionary<GameObject, List<GameObject>>();
    private static readonly Dictionary<GameObject, GameObject> spawnedObjects = new Dictionary<GameObject, GameObject>();
    private static Transform root;

    private static Transform Root
    {
        get
        {
            if (root == null)
                root = new GameObject("ObjectPool").transform;
            return root;
        }
    }

    public static void CreatePool<T>(T prefab) where T : Component => CreatePool(prefab.gameObject, 0);
    public static void CreatePool<T>(T prefab, int initialPoolSize) where T : Component => CreatePool(prefab.gameObject, initialPoolSize);
    public static void CreatePool(GameObject prefab) => CreatePool(prefab, 0);

    public static void CreatePool(GameObject prefab, int initialPoolSize)
    {
        if (prefab == null || pooledObjects.ContainsKey(prefab))
            return;
        var list = new List<GameObject>();
        pooledObjects.Add(prefab, list);
        for (int i = 0; i < initialPoolSize; i++)
        {
            var obj = Object.Instantiate(prefab, Root, false);
            obj.SetActive(false);
            list.Add(obj);
        }
    }

    public static T Spawn<T>(T prefab) where T : Component => Spawn(prefab.gameObject, null).GetComponent<T>();
    public static T Spawn<T>(T prefab, Transform parent) where T : Component => Spawn(prefab.gameObject, parent).GetComponent<T>();
    public static GameObject Spawn(GameObject prefab) => Spawn(prefab, null);
    public static GameObject Spawn(GameObject prefab, Transform parent) => MySpawn(prefab, parent, out _);

    /// <summary>Spawn that tells whether the instance was made now (isNew) or taken from the pool.</summary>
    public static GameObject MySpawn(GameObject prefab, Transform parent, out bool isNew)
    {
        CreatePool(prefab, 0);
        var list = pooledObjects[prefab];
        GameObject obj = null;
        while (list.Count > 0 && obj == null)
        {
            obj = list[list.Count - 1];
            list.RemoveAt(list.Count - 1);
        }
        isNew = obj == null;
        if (isNew)
            obj = Object.Instantiate(prefab, parent, false);
        else if (obj.transform.parent != parent)
            obj.transform.SetParent(parent, false);
        obj.SetActive(true);
        spawnedObjects[obj] = prefab;
        return obj;
    }

    public static void Recycle<T>(T obj, bool changeParent = true) where T : Component => Recycle(obj.gameObject, changeParent);

    public static void Recycle(GameObject obj, bool changeParent = true)
    {
        if (obj == null)
            return;
        if (!spawnedObjects.TryGetValue(obj, out var prefab))
        {
            Object.Destroy(obj);
            return;
        }
        spawnedObjects.Remove(obj);
        obj.SetActive(false);
        if (changeParent)
            obj.transform.SetParent(Root, false);
        pooledObjects[prefab].Add(obj);
    }

    /// <summary>Every instance spawned from the prefab and still out goes back to the pool.</summary>
    public static void RecycleAll<T>(T prefab, bool changeParent = true) where T : Component => RecycleAll(prefab.gameObject, changeParent);

    public static void RecycleAll(GameObject prefab, bool changeParent = true)
    {
        var spawned = new List<GameObject>();
        foreach (var pair in spawnedObjects)
            if (pair.Value == prefab)
                spawned.Add(pair.Key);
        foreach (var obj in spawned)
            Recycle(obj, changeParent);
    }

    /// <summary>
    /// Free (recycled) instances of the prefab still lying under parent are moved under the pool's
    /// object, when the parent holds more instances of the prefab than usedCount (the ones in use).
    /// </summary>
    public static void RelocateInstancesToGlobalTransformIfTheyInThePassedParent(Transform parent, GameObject prefab, int usedCount)
    {
        if (parent == null || prefab == null || !pooledObjects.TryGetValue(prefab, out var list))
            return;
        int inParent = 0;
        foreach (var pair in spawnedObjects)
            if (pair.Value == prefab && pair.Key != null && pair.Key.transform.parent == parent)
                inParent++;
        var free = list.FindAll(o => o != null && o.transform.parent == parent);
        if (inParent + free.Count <= usedCount)
            return;
        foreach (var o in free)
            o.transform.SetParent(Root, false);
    }
}

/// <summary>The pool calls as extension methods of prefabs and instances.</summary>
public static class ObjectPoolExtensions
{
    public static void CreatePool<T>(this T prefab) where T : Component => ObjectPool.CreatePool(prefab);
    public static void CreatePool<T>(this T prefab, int initialPoolSize) where T : Component => ObjectPool.CreatePool(prefab, initialPoolSize);
    public static void CreatePool(this GameObject prefab) => ObjectPool.CreatePool(prefab);
    public static void CreatePool(this GameObject prefab, int initialPoolSize) => ObjectPool.CreatePool(prefab, initialPoolSize);
    public static T Spawn<T>(this T prefab) where T : Component => ObjectPool.Spawn(prefab);
    public static T Spawn<T>(this T prefab, Transform parent) where T : Component => ObjectPool.Spawn(prefab, parent);
    public static GameObject Spawn(this GameObject prefab) => ObjectPool.Spawn(prefab);
    public static GameObject Spawn(this GameObject prefab, Transform parent) => ObjectPool.Spawn(prefab, parent);
    public static void Recycle<T>(this T obj, bool changeParent = true) where T : Component => ObjectPool.Recycle(obj, changeParent);
    public static void Recycle(this GameObject obj, bool changeParent = true) => ObjectPool.Recycle(obj, changeParent);
    public static void RecycleAll<T>(this T prefab, bool changeParent = true) where T : Component => ObjectPool.RecycleAll(prefab, changeParent);
}
