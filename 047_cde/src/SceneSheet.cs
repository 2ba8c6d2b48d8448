// Written from its callers (Markers2, NetworkClient, SectionPlaneModel, SectionViewTransitionTool,
// Scene3DHelperShared, ViewpointsManager, the sheet toggles): a sheet viewport placed in the 3D
// scene. It keeps which sheet document and viewport are shown, where its container stands and
// whether it is visible; listeners hear of a changed sheet (sheet id, port id, position) and of a
// moved sheet. Drawing the sheet tiles is the engine's part and is not done here.
using System;
using System.Linq;
using aux;
using UnityEngine;

public class SceneSheet : MonoBehaviour
{
    public static SceneSheet Instance => Singleton<SceneSheet>.Instance;

    /// <summary>Layer the sheet tiles are rendered on (ray casts against the sheet use it).</summary>
    public int layerSheetTiles = 8;

    /// <summary>sheet id (document UUID), viewport id, position of the sheet container.</summary>
    public event Action<string, string, Vector3> visibleSheetChanged;
    public event Action<Vector3> positionChanged;

    public ralveto.Project.Sheet currentSheetDoc { get; private set; }
    public vim.SSheet currentSSheet => currentSheetDoc?.sheet;
    public vim.SViewPort sheetPort { get; private set; }

    private Transform sheetContainer;
    private bool visible;
    private bool dragging;
    private bool collisionMode;
    private bool repositionMode;

    /// <summary>Overlap of two rects; an empty rect at a's position when they do not overlap.</summary>
    public static Rect Intersect(Rect a, Rect b)
    {
        float xMin = Mathf.Max(a.xMin, b.xMin);
        float yMin = Mathf.Max(a.yMin, b.yMin);
        float xMax = Mathf.Min(a.xMax, b.xMax);
        float yMax = Mathf.Min(a.yMax, b.yMax);
        if (xMax < xMin || yMax < yMin)
            return new Rect(a.x, a.y, 0, 0);
        return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
    }

    public Transform GetSheetContainer()
    {
        if (sheetContainer == null)
        {
            sheetContainer = new GameObject("SheetContainer").transform;
            sheetContainer.SetParent(transform, false);
        }
        return sheetContainer;
    }

    /// <summary>Shows the viewport of the sheet where it stands now; lookAtSheet is the camera's concern.</summary>
    public void SetSheet(ralveto.Project.Sheet doc, vim.SViewPort port, bool lookAtSheet = false)
    {
        SetSheet(doc, port, GetSheetContainer().position, true);
    }

    public void SetSheet(ralveto.Project.Sheet doc, vim.SViewPort port, Vector3 position, bool initAfterLoad = true)
    {
        currentSheetDoc = doc;
        sheetPort = port;
        GetSheetContainer().position = position;
        visible = doc != null && port != null;
        visibleSheetChanged?.Invoke(doc?.UUID, port?.Id, position);
    }

    /// <summary>The sheet a master viewer shares: looked up in the loaded project by its UUID and viewport id.</summary>
    public void SetSheetFromCameraShare(string sheetId, string portId, Vector3 position)
    {
        if (string.IsNullOrEmpty(sheetId))
        {
            Clear();
            return;
        }
        var doc = currentSheetDoc != null && currentSheetDoc.UUID == sheetId ? currentSheetDoc : LoadedProject.Instance?.GetSheet(sheetId);
        var port = doc?.sheet?.viewPorts?.FirstOrDefault(p => p.Id == portId);
        if (doc == null || port == null)
        {
            Clear();
            return;
        }
        SetSheet(doc, port, position, false);
    }

    public void SetSheetVisible(bool value)
    {
        visible = value && IsActive();
    }

    public bool IsVisible() => visible;

    /// <summary>A sheet is set (it may be hidden).</summary>
    public bool IsActive() => currentSheetDoc != null && sheetPort != null;

    public bool IsDragging() => dragging;

    public void Clear()
    {
        bool wasActive = IsActive();
        currentSheetDoc = null;
        sheetPort = null;
        visible = false;
        dragging = false;
        if (wasActive)
            visibleSheetChanged?.Invoke(null, null, GetSheetContainer().position);
    }

    /// <summary>The plane the sheet lies in.</summary>
    public Plane GetPlane()
    {
        var container = GetSheetContainer();
        return new Plane(container.forward, container.position);
    }

    /// <summary>Where the sheet's origin stands in the scene.</summary>
    public Vector3 GetOriginOffset() => GetSheetContainer().position;

    public void PositionSheet(Vector3 position)
    {
        GetSheetContainer().position = position;
        positionChanged?.Invoke(position);
    }

    public void MoveSheet(Vector3 shift) => PositionSheet(GetSheetContainer().position + shift);

    /// <summary>While on, the sheet takes part in collisions (placing 3D issues and stamps on it).</summary>
    public void ToggleCollisionMode(bool state) => collisionMode = state;

    /// <summary>While on, the next SetSheet moves the sheet along with the section plane.</summary>
    public void ToggleSheetRepositionMode(bool state) => repositionMode = state;
}
