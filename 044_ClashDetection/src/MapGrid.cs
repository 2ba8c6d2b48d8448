/*
 * Draws grid lines and their labels on a canvas for the map view, through a MapGridRenderer built
 * in Awake from pooled label and line prefabs. Create and Clear show or hide the grid.
 * FireUpdateRequest only sets a flag; LateUpdate consumes it while the canvas is enabled and 3D
 * rendering is active, rebuilding at the map clipping level plus 0.1, and then lets the renderer
 * refresh.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

public class MapGrid : MonoBehaviour
{
    private const int defaultPoolSize = 10;

    [SerializeField]
    private Canvas canvas;

    [SerializeField]
    private Text labelPrefab;

    [SerializeField]
    private GameObject linePrefab;

    private Transform gridContainer;

    private MapGridRenderer gridRenderer;

    private bool doesNeedUpdate;

    private void Awake()
    {
        gridContainer = new GameObject("Map Grid Container").transform;

        labelPrefab.CreatePool(20);
        linePrefab.CreatePool(defaultPoolSize);

        gridRenderer = new MapGridRenderer(canvas, Color.green, labelPrefab, linePrefab, gridContainer);

        // Starts hidden, so LateUpdate does nothing until Create enables the canvas.
        ToggleVisible(false);
    }

    public void FireUpdateRequest()
    {
        doesNeedUpdate = true;
    }

    private void UpdateModel()
    {
        if (!doesNeedUpdate)
        {
            return;
        }

        // Cleared first, so several requests within one frame cause a single rebuild.
        doesNeedUpdate = false;

        if (canvas.enabled)
        {
            Create(SceneBuilder.Instance.MapClippingLevel + 0.1f);
        }
    }

    private void ToggleVisible(bool visible)
    {
        gridRenderer.IsRendering = visible;

        gridContainer.gameObject.SetActive(visible);
        canvas.enabled = visible;
    }

    public void Create(float downHeight = 0)
    {
        // Without a scene builder the call returns and visibility is unchanged.
        if (SceneBuilder.Instance == null)
        {
            return;
        }

        var dBScenesManager = Scene.vimRoot?.DBScenesManager;

        // With no scene root the renderer receives null grids.
        gridRenderer.Show(dBScenesManager?.AppliedGrids);
        gridRenderer.SetHeight(downHeight);

        ToggleVisible(true);
        
        DisableScreenshot.Call();
    }

    public void Clear()
    {
        gridRenderer.Clear();
        ToggleVisible(false);
    }

    private void LateUpdate()
    {
        if (!canvas.enabled)
        {
            return;
        }

        if (UnityHelpersShared.IsRendering3D)
        {
            UpdateModel();
            gridRenderer.TryRefresh();
        }
    }

    public void SetHeight(float downHeight)
    {
        gridRenderer.SetHeight(downHeight);
    }
}
