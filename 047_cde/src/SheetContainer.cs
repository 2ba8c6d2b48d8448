using JetBrains.Annotations;
using UnityEngine;
using static aux.MarkupHelper;

/// <summary>
/// Places the sheet image inside its parent using a top-left anchor and reports moves and resizes.
/// </summary>
public sealed class SheetContainer2D:MonoBehaviour
{
    [SerializeField]
    private RectTransform container;

    private bool isVisible = false;

    [System.NonSerialized]
    private Rect currentRect = new Rect(0,0,1,1);
    
    public Rect CurrentRect => currentRect;

    public delegate void RectChangedDelegate(bool positionChanged, bool sizeChanged);
    public event RectChangedDelegate OnRectChanged;

    private void Awake()
    {
        // Top-left anchors make anchoredPosition measure from the parent's top-left corner, which
        // the y negation in SetSheetImageRect relies on.
        container.anchorMin       = Vector2.up;
        container.anchorMax       = Vector2.up;
    }

    public void SetSheetImageRect(in Rect rect)
    {
        // Changes within the approximate-equality tolerance are ignored, so tiny float jitter
        // neither moves the container nor raises events.
        var positionChanged = !Math2d.ApproximatelySame(currentRect.position, rect.position);
        var sizeChanged     = !Math2d.ApproximatelySame(currentRect.size, rect.size);
        
        if (!positionChanged && !sizeChanged)
            return;

        currentRect                       = rect;
        // Rect y grows downward while UI y grows upward, so y is negated: a rect at (10, 40) is
        // placed at (10, -40).
        container.anchoredPosition = new Vector2(currentRect.position.x, -currentRect.position.y);
        
        // sizeDelta equals the size only because both anchors share one point.
        if (sizeChanged)
            container.sizeDelta       = currentRect.size;
        
        OnRectChanged?.Invoke(positionChanged, sizeChanged);
    }
}

/// <summary>
/// Collects data for mapping sheet 2d pos to corresponding 3d point
/// </summary>
public struct SheetMarkerMappingData
{
    public vim.SViewPort port;
    public string portId => port.Id;
    
    /// <summary>
    /// marker position projected to port (screen). The project transform belongs to.
    /// </summary>
    public Vector2 markerPosPort { get; private set; }
    
    /// <summary>
    /// marker position relative to nearest object it hits.
    /// If none hit the point is directly below camera at some distance (parameter)
    /// </summary>
    public Vector3 position3d { get; private set; }
    
    /// <summary>
    /// normal of the surface at marker position
    /// </summary>
    public Vector3 forward3d { get; private set; }

    public SheetMarkerMappingData(vim.SViewPort port, Vector2 markerPosPort, Vector3 position3d, Vector3 forward3d)
    {
        this.port       = port;
        this.markerPosPort    = markerPosPort;
        this.position3d = position3d;
        this.forward3d  = forward3d;
    }
}

/// <summary>
/// Parsed sheet marker data
/// </summary>
public struct SheetMarkerData
{
    public ralveto.Project.Sheet sheetDoc {get; private set; }
    public vim.Marker.SheetRevision sheetRevision { get; private set; }
    
    /// <summary>
    /// Position of marker in sheet normalized (0-1) coordinate
    /// </summary>
    public Vector2 markerPosSheet { get; private set; }
    
    public Vector2 viewCenter { get; private set; }
    public float viewZoom { get; private set; }
    public SheetMarkerMappingData? mappingData { get; private set; }
    
    public SheetMarkerData([NotNull] ralveto.Project.Sheet sheetDoc, 
                           [NotNull] vim.Marker.SheetRevision sheetRevision,
                           Vector2 markerPosSheet,
                           float viewZoom)
    {
        this.sheetDoc       = sheetDoc;
        this.sheetRevision  = sheetRevision;
        this.markerPosSheet = markerPosSheet;
        // The view starts centred on the marker itself.
        this.viewCenter     = markerPosSheet;
        this.viewZoom       = viewZoom;
        // No 3D mapping exists until Set3dData is called.
        mappingData         = null;
    }

    /// <summary>
    /// This is a struct, so the mapping is kept only on the copy this is called on.
    /// </summary>
    public void Set3dData(SheetMarkerMappingData mappingData)
    {
        this.mappingData = mappingData;
    }
}
