/*
 * Holds the shared VR manager set through SetInstance, and moves canvases onto the tools sorting
 * layer.
 */
using UnityEngine;

public static class VRManagerShared
{
    public static IVRManager Instance { get; private set; }

    public static void SetInstance(IVRManager instance)
    {
        Instance = instance;
    }

    /// <summary>
    /// False while no manager is set, and also when one is set but does not force VR.
    /// </summary>
    public static bool Active => (Instance != null) && (Instance.VRForced);

    public static void FixSortingLayerInChildCanvases(GameObject root)
    {
        // Passing true includes inactive children.
        var canvaces = root.GetComponentsInChildren<Canvas>(true);
        foreach (var canvas in canvaces)
        {
            FixSortingLayer(canvas);
        }
    }

    public static void FixSortingLayer(Canvas canvas)
    {
        // Fix sorting order in VR
        canvas.sortingLayerID = (int)aux.SortingLayersHelper.ToolsLayer;
    }
}
