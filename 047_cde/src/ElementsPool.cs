/*
 * Reuses prefab instances instead of instantiating each time. Spawn takes an instance from the
 * prefab's release queue or free list, or instantiates a new one, then activates it under the
 * requested parent. Release only queues an instance; the next Update deactivates queued instances
 * and moves them to the free list. Three dictionaries on the shared Instance hold this state,
 * keyed by prefab or by instance, and CreatePool can prefill a free list before the first Spawn.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


/// <summary>
/// Pool for MonoBehaviours, which are reused usually and after the next use they are enabled/disabled.
/// Pool could be added using CreatePool() method. Or else it would be initialized dynamically when Spawn() called
/// <see cref="Spawn"/>. In order to release element back to the pool you should call next method Release()
/// <see cref="Release"/>.
/// </summary>
// ReSharper disable once CheckNamespace
public class ElementsPool : MonoBehaviour
{
    public static ElementsPool Instance => aux.Singleton<ElementsPool>.Instance;
    
    //map for faster releasing of element
    private Dictionary<GameObject, List<WaitForRelease>> waitForRelease = new Dictionary<GameObject, List<WaitForRelease>>();
    
    //element pool of current free objects. 
    private Dictionary<GameObject, List<GameObject>> pool = new Dictionary<GameObject, List<GameObject>>();

    //backup object for new creation circuit
    private Dictionary<GameObject, GameObject> gameObject2PrefabMap = new Dictionary<GameObject, GameObject>();


    /// <summary>
    /// Empties every release queue: each object is deactivated, optionally moved under the pool
    /// object, and appended to its prefab's free list. That list exists because TryToInitNewElement
    /// creates both lists together.
    /// </summary>
    private void Update()
    {
        foreach (var keyValuePair in waitForRelease)
        {
            var key = keyValuePair.Key;
            var value = keyValuePair.Value;

            foreach (var item in value)
            {
                item.GameObject.SetActive(false);

                if (item.ChangeParent)
                    item.GameObject.transform.SetParent(ElementsPool.Instance.transform, false);

                pool[key].Add(item.GameObject);
            }

            value.Clear();
        }
    }


    /// <summary>
    /// The release-queue key marks a prefab as known, so repeat calls do nothing.
    /// </summary>
    private void TryToInitNewElement(GameObject prefab)
    {
        if (waitForRelease.ContainsKey(prefab))
            return;

        waitForRelease[prefab] = new List<WaitForRelease>();
        pool[prefab] = new List<GameObject>();
    }

    public static T Spawn<T>(T prefab, Transform parent) where T : Component
    {
        return Spawn(prefab.gameObject, parent).GetComponent<T>();
    }

    /// <summary>
    /// Taking an object from the release queue removes it before Update processes it, so Update
    /// will not deactivate or pool it. New instances are mapped to their prefab so that Release
    /// recognises them later.
    /// </summary>
    public static GameObject Spawn(GameObject prefab, Transform parent)
    {
        var element = GetExistingElement(prefab);

        if (element == null)
        {
            element = Instantiate(prefab, parent);
            Instance.gameObject2PrefabMap[element] = prefab;
            Instance.TryToInitNewElement(prefab);
        }

        if (!element.gameObject.activeSelf)
            element.gameObject.SetActive(true);

        // worldPositionStays false keeps the instance's local position, rotation and scale under
        // the new parent.
        if (element.transform.parent != parent)           
            element.transform.SetParent(parent, false);

        return element;
    }

    public static void Release<T>(T element, bool changeParentOnRecycle = false) where T : Component
    {
        Release(element.gameObject, changeParentOnRecycle);
    }

    /// <summary>
    /// Objects the pool did not create are ignored. Until the next Update the object stays active
    /// where it is, and a Spawn can hand it out again. Without changeParentOnRecycle it also stays
    /// under its current parent while pooled.
    /// </summary>
    public static void Release(GameObject gameObject, bool changeParentOnRecycle = false)
    {
        if (!Instance.gameObject2PrefabMap.ContainsKey(gameObject))
            return;

        var prefab = Instance.gameObject2PrefabMap[gameObject];

        Instance.waitForRelease[prefab].Add(new WaitForRelease(gameObject, changeParentOnRecycle));
    }
    
    public static void CreatePool<T>(T element, int count, Transform parent = null) where T : Component
    {
        CreatePool(element.gameObject, count, parent);
    }

    /// <summary>
    /// Does nothing if the prefab already has a free list, including one made by an earlier Spawn.
    /// Example: count 3 without a parent adds three inactive instances under the pool object; count
    /// 0 only creates the empty lists.
    /// </summary>
    public static void CreatePool(GameObject prefab, int count, Transform parent = null)
    {
        if (Instance.pool.ContainsKey(prefab))
            return;

        if (parent == null)
            parent = ElementsPool.Instance.transform;

        Instance.TryToInitNewElement(prefab);
        for (int i = 0; i < count; i++)
        {
            var element = Instantiate(prefab, parent);
            Instance.gameObject2PrefabMap[element] = prefab;
            element.SetActive(false);

            Instance.pool[prefab].Add(element);
        }
    }

    private static GameObject GetExistingElement(GameObject prefab)
    {
        var preferingObject = GetLastElementFromList(prefab, Instance.waitForRelease, item => item.GameObject);
        if (preferingObject == null)
        {
            preferingObject = GetLastElementFromList(prefab, Instance.pool, obj => obj);
        }

        return preferingObject;
    }

    /// <summary>
    /// Takes from the end, so both lists act as stacks; returns null when the prefab has no list or
    /// the list is empty.
    /// </summary>
    private static GameObject GetLastElementFromList<T>(GameObject prefab, Dictionary<GameObject, List<T>> dict, Func<T, GameObject> objGetter)
    {
        if (dict.ContainsKey(prefab))
        {
            var list = dict[prefab];
            if (list.Count > 0)
            {
                var result = list[list.Count - 1];
                list.RemoveAt(list.Count - 1);

                return objGetter(result);
            }
        }

        return null;
    }

    /// <summary>
    /// Queue entry telling Update whether to move the object under the pool object.
    /// </summary>
    private struct WaitForRelease
    {
        public readonly GameObject GameObject;
        public readonly bool ChangeParent;

        public WaitForRelease(GameObject go, bool changeParent)
        {
            GameObject = go;
            ChangeParent = changeParent;
        }
    }
}
