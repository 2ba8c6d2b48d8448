using UnityEngine;
using iGUI;

/// <summary>
/// Editor tool. Ticking run deletes leftover iGUI completed-action components under this object.
/// </summary>
[ExecuteInEditMode]
public class DeleteLeftOverIGUIScripts : MonoBehaviour
{
    [SerializeField] private bool run = false;

    void Update()
    {
        if (run)
        {
            // The flag resets before the traversal so the pass runs once per tick.
            run = false;
            TraverseHierarchy(transform);
        }
    }

    /// <summary>
    /// Visits descendants only, so components on this object itself are kept.
    /// </summary>
    void TraverseHierarchy(Transform t)
    {
        // Use a foreach loop to iterate over child elements
        foreach (Transform child in t.transform)
        {
            DeleteLeftoverScripts(child);
            TraverseHierarchy(child);
        }
    }

    void DeleteLeftoverScripts(Transform t)
    {
        // Check if the target actually has an iGUIEnableCompletedAction component
        iGUIEnableCompletedAction enableques = t.gameObject.GetComponent<iGUIEnableCompletedAction>();

        // If it does, then delete it
        if (enableques != null)
        {
            // DestroyImmediate is needed because deferred Destroy does not run in edit mode.
            DestroyImmediate(enableques);
        }

        iGUIDisableCompletedAction disableques = t.gameObject.GetComponent<iGUIDisableCompletedAction>();
        if (disableques != null)
        {
            DestroyImmediate(disableques);
        }
    }
}
