/*
 * Replaces scene placeholders with window prefabs the first time each window type is requested.
 * Load<T> calls InnerLoad on Singleton<DynamicUI>.Instance. InnerLoad finds the DynamicUIData
 * whose typeString equals typeof(T).ToString() and loads the prefab of that name from
 * Resources/DynamicUI. The copy is put where the placeholder was, and then the placeholder is
 * destroyed. Built type names go into instantiatedWindows, so a repeat request logs an error and
 * returns Singleton<T>.Instance instead of building again. The component also runs in edit mode,
 * where placeholders are destroyed immediately.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using aux;
using JetBrains.Annotations;

// ------------------------------------------------- CAUTION -----------------------------
//
// ! Use this only on windows, from which you can avoid opening another, may be inappropriate ones (because they were turned into dynamic windows),
// ! Try not to use this on windows, from which you could has opened another windows, because in a build it will raise exceptions (because it was converted into dynamic window)
//
// ----------------------------------------------------------------------------------------

[Serializable]
public class DynamicUIData
{
    [UsedImplicitly]
    public string name;
    
    /// <summary>
    /// The scene object the window replaces. Its parent, sibling index and name are reused for the
    /// instantiated copy.
    /// </summary>
    public GameObject placeholder;
    /// <summary>
    /// Compared with typeof(T).ToString(), and also used as the prefab name under
    /// Resources/DynamicUI.
    /// </summary>
    public string typeString;
    public string lastPlaceHolderPath;

    public void RefreshLastPath()
    {
        lastPlaceHolderPath = placeholder.transform.FullName();
    }
}


[ExecuteInEditMode]
public class DynamicUI : MonoBehaviour
{
    [SerializeField] string DynamicUIFolder = "Assets/ViewerData/Resources/DynamicUI/";

    /// <summary>
    /// Names are only ever added here, so each type is built at most once by this instance.
    /// </summary>
    private readonly HashSet<string> instantiatedWindows = new();

    public static T Load<T>() where T : MonoBehaviour => Singleton<DynamicUI>.Instance.InnerLoad<T>();

    private T InnerLoad<T>() where T : MonoBehaviour
    {
        string typeString = typeof(T).ToString();

        if (instantiatedWindows.Contains(typeString))
        {
            Debug.LogError("already instantiated: " + typeString);
            return Singleton<T>.Instance;
        }

        // A null list or no matching entry gives null, and so does any exception thrown while
        // building, after it is logged.
        var targetData = dynamicWindows?.Find(d => d.typeString == typeString);
        
        if (targetData != null)
        {
            try
            {
                return InstantiateDynamicUI<T>(targetData);
            }
            catch (Exception exception)
            {
                Debug.LogError(exception);
            }
        }

        return null;
    }

    [Header("Actions")]
    [SerializeField] MonoBehaviour toConvertField;
    [SerializeField] bool removeAt;
    
    [SerializeField] int removeAtIndex = -1;
    
    [Header("Lists")]
    [SerializeField] List<DynamicUIData> dynamicWindows;
    [SerializeField] List<PrepareDynamicUI> preparedDynamicWindows;
    

    T InstantiateDynamicUI<T>(DynamicUIData targetData) where T : MonoBehaviour
    {
        string typeString = targetData.typeString;

        Debug.Log($"instantiate {typeString} on frame: {Time.frameCount}");
        var stopwatch = new Stopwatch();
        stopwatch.Start();
        T originalScript = Resources.Load<T>("DynamicUI/" + typeString);
        var placeHolder = targetData.placeholder;
        // Read before the placeholder is destroyed so the copy can take over its position in the
        // parent's child order.
        var placeholderSiblingIndex = placeHolder.transform.GetSiblingIndex();
        T script = Instantiate(originalScript, placeHolder.transform.parent, false);
        script.name = placeHolder.name;
        // Unity does not allow Destroy outside play mode, hence DestroyImmediate in the editor.
        if (Application.isPlaying)
            Destroy(placeHolder);
        else
            DestroyImmediate(placeHolder);
        script.transform.SetSiblingIndex(placeholderSiblingIndex);

        if (Application.isPlaying)
        {
            if (VRManagerShared.Active)
            {
                SingletonShared<IPlatformSpecific>.Instance.ChangeChildRaycastersToVR(script.gameObject);
            }
            
        }
        instantiatedWindows.Add(typeString);

        // Skipped in edit mode and on frame 0.
        if (Time.frameCount > 0 && Application.isPlaying)
        {
            SingletonShared<IPlatformSpecific>.Instance.HandleDynamicUIInstantiated(script.transform);
        }
        stopwatch.Stop();

        return script;
    }

    public void ConvertToDynamicUI(MonoBehaviour toConvert)
    {
    }
}
