/*
 * Adapts a MeasurementShape to the editable markup shape base so it can be selected, dragged and
 * edited as a run of vertices. Most properties and operations forward to the wrapped shape in
 * innerData. The class itself owns the pooled selection lines and snap markers spawned through
 * uidata. DrawSelection rebuilds those visuals only after selectionChanged is set, resizing the
 * pools when the edge or helper counts change, while ReleaseSelection and ClearView recycle them.
 * Creation runs between StartCreating and EndCreating, during which vertices are appended, moved
 * and removed at the end of the array.
 */
using markup;
using markup.create;
using Measurements2D;
using System.Collections.Generic;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;
using Color = UnityEngine.Color;

public class MPMeasurement : EditableMarkupShapeBase<MeasurementShape>
{
    /// <summary>
    /// Pooled lines, one per shape edge; DrawSelection recycles and respawns the whole list
    /// whenever its count differs from the edge count.
    /// </summary>
    public List<ISelectionLine> spawnedLines = new List<ISelectionLine>();
    /// <summary>
    /// Snap markers placed at the shape's helper positions; it is null whenever no markers are
    /// shown, so the null checks mean there is nothing to recycle.
    /// </summary>
    private ISnap[] spawnedSnap;
    /// <summary>
    /// Changed through SetIsDrawSnap; while true, DrawSelection places one marker at each helper
    /// position.
    /// </summary>
    private bool drawSnap = false;

    public Vector2[] vertices
    {
        get { return innerData.vertices; }
    }

    public override StatActionType? StatisticsEvent
    {
        get
        {
            return null;
        }
    }

    public MPMeasurement(MeasurementShape innerData, IUIData auxData) : base(innerData, auxData)
    {
        LoadProps();
    }

    public string Name => innerData.ShapeName;

    public bool CanAngleSnappingOnTablet => innerData.CanAngleSnappingOnTablet;

    /// <summary>
    /// True only with at least two vertices whose last two coincide, e.g. [(0,0),(2,3),(2,3)] gives
    /// true, while a single vertex gives false.
    /// </summary>
    public bool IsLastTwoVerticesEquals()
    {
        return vertices.Length >= 2 && vertices[vertices.Length - 2].Equals(vertices[vertices.Length - 1]);
    }

    /// <summary>
    /// Writes into the array returned by vertices and passes it to SetPosition, skipping the update
    /// when the last vertex already equals point.
    /// </summary>
    public void TrySetPositionOfLastPoint(Vector2 point)
    {
        var verticesLocal = vertices;
        if (!vertices[vertices.Length - 1].Equals(point))
        {
            verticesLocal[verticesLocal.Length - 1] = point;
            SetPosition(vertices);
        }
    }

    public void SubsctibeToInspector(IMeasurementInspector inspector)
    {
        innerData?.SubscribeToInspector(inspector);
    }

    public void UnsubscribeFromInspector(IMeasurementInspector inspector)
    {
        innerData?.UnsubscribeFromInspector(inspector);
    }

    public void RebuildTexts()
    {
        innerData.RebuildTexts();
    }
    public void AddTextsRawDataToList(List<IRawData> list)
    {
        innerData.AddTextsRawDataToList(list);
    }
    public void AddLinesRawDataToList(List<IRawData> list)
    {
        innerData.AddLinesRawDataToList(list);
    }

    /// <summary>
    /// Marks the shape as being created and shows the selection, while
    /// ForceSetUpdateRenderShape(false) holds back render-shape updates during creation.
    /// </summary>
    public void StartCreating()
    {
        innerData.IsCreating = true;
        ShowSelection = true;
        ForceSetUpdateRenderShape(false);
    }

    /// <summary>
    /// Reverses StartCreating: hides snaps and the selection, re-enables render updates on both
    /// this wrapper and the shape, and clears and then rebuilds the texts so the labels match the
    /// final vertices.
    /// </summary>
    public void EndCreating()
    {
        innerData.IsCreating = false;
        SetIsDrawSnap(false);
        ShowSelection = false;
        UpdateRenderShape = true;
        innerData.ClearText();
        innerData.RebuildTexts();
        innerData.UpdateRenderShape = true;
    }

    public override void ClearView()
    {
        // Snap markers are recycled here because they are owned by this class, before the base
        // clears the rest of the view.
        if (spawnedSnap != null) { foreach (var e in spawnedSnap) { e.Recycle(); } spawnedSnap = null; }
        base.ClearView();
    }

    /// <summary>
    /// Only a real change sets selectionChanged, so repeated calls with the same value trigger no
    /// redraw; switching off recycles the markers at once instead of waiting for DrawSelection.
    /// </summary>
    public void SetIsDrawSnap(bool value)
    {
        if (drawSnap != value)
        {
            drawSnap = value;
            selectionChanged = true;
            if (drawSnap == false && spawnedSnap != null) { RecycleSnap(); }
        }
    }
    void RecycleSnap()
    {
        if (spawnedSnap != null) { foreach (var e in spawnedSnap) { e.Recycle(); } spawnedSnap = null; }
    }

    public override void CallInspector(IHasInspectors inspectors, bool dummyInspector, InspectorOpenData openData)
    {
    }

    /// <summary>
    /// Handle i is vertex i, so dragging handle 2 moves vertices[2] to finish, and an out-of-range
    /// handle changes nothing.
    /// </summary>
    public override void DragHandle(Vector2 start, Vector2 finish, int handle)
    {
        if (handle < 0 || handle >= innerData.vertices.Length)
        {
            return;
        }

        Vector2[] temp = vertices;
        temp[handle] = finish;
        innerData.SetPosition(temp);
    }

    /// <summary>
    /// Does work only when selectionChanged is set; the flag is cleared first, so later calls
    /// return early until something marks it again.
    /// </summary>
    public override void DrawSelection()
    {
        if (!selectionChanged)
        {
            return;
        }

        selectionChanged = false;

        Edge[] targetEdges = new Edge[innerData.edges.Length];

        for (int i = 0; i < targetEdges.Length; i++)
        {
            targetEdges[i] = innerData.edges[i];
        }

        // Lines are reused when the counts match; otherwise every line is recycled and respawned,
        // and refreshRect is set.
        if (spawnedLines.Count != targetEdges.Length)
        {
            foreach (var e in spawnedLines) { e.Recycle(); }
            spawnedLines.Clear();
            for (int i = 0; i < targetEdges.Length; i++)
            {
                var spawned = uidata.SpawnLine();
                spawnedLines.Add(spawned);
            }
            refreshRect = true;
        }

        if (!drawSnap && spawnedSnap != null)
        {
            RecycleSnap();
        }

        if (drawSnap && vertices.Length != 0)
        {
            // Each helper position is converted with relative2gui before its marker is placed.
            Vector2[] snaps = innerData.GetHelpersPosition();
            // The snap array is resized whenever the helper count changes while shown. RecycleSnap
            // resets it to null when snapping turns off.
            if (spawnedSnap != null && spawnedSnap.Length != snaps.Length) { RecycleSnap(); }
            if (spawnedSnap == null)
            {
                spawnedSnap = new ISnap[snaps.Length];
                for (int i = 0; i < snaps.Length; i++)
                {
                    spawnedSnap[i] = uidata.SpawnSnap();
                }
            }
            for (int i = 0; i < snaps.Length; i++)
            {
                spawnedSnap[i].SetPosition(relative2gui(snaps[i]));
            }
        }

        PositionLines(targetEdges, spawnedLines);

        if (isHandlesVisible)
        {
            RedrawHandles();
        }
    }


    /// <summary>
    /// handleIndex.val indexes vertices directly, in line with InnerGetHandlesCount returning the
    /// vertex count.
    /// </summary>
    public override Vector2 GetHandlePosition(HandleIndex handleIndex)
    {
        return vertices[handleIndex.val];
    }

    public override Vector2 GetMassCenter()
    {
        return aux.MarkupHelper.Math2d.GetMassCenter(vertices);
    }

    public override void Move(Vector2 offset)
    {
        innerData.Move(offset);
    }

    /// <summary>
    /// Returns null for fewer than two vertices, otherwise a snapshot that holds its own copy of
    /// the vertices.
    /// </summary>
    public override IPositionData GetCurrentPositionData()
    {
        return vertices != null && vertices.Length > 1 ? new PositionData(vertices) : null;
    }

    /// <summary>
    /// Any IPositionData that is not a PositionData is ignored.
    /// </summary>
    public override void SetPositionFromData(IPositionData pData)
    {
        if (pData is PositionData data)
        {
            SetPosition(data.vertices);
        }
    }

    public void SetPosition(Vector2[] vertices)
    {
        innerData.SetPosition(vertices);
    }

    protected override int InnerGetHandlesCount()
    {
        return vertices.Length;
    }

    public override void SaveProps()
    {
        innerData?.SaveProps();
    }

    public override void LoadProps()
    {
        innerData?.LoadProps();
    }

    /// <summary>
    /// After the base release, recycles the lines and snap markers owned by this class.
    /// </summary>
    protected override void ReleaseSelection()
    {
        base.ReleaseSelection();
        this.RecycleItems(this.spawnedLines);
        RecycleSnap();
    }
    public override IPinMarkup As2DPin()
    {
        return null;
    }

    public override string text { get; set; }

    public override vim.ColorTypeEnum eTextColor
    {
        get
        {
            return innerData.eTextColor;
        }
        set
        {
            innerData.eTextColor = value;
        }
    }

    public override float textSize { get; set; }
    public override TextAlignmentEnum textAlignment { get; set; }

    public override float strokeThickness
    {
        get
        {
            return innerData.strokeThickness;
        }
        set
        {
            innerData.strokeThickness = value;
        }
    }
    public override Color strokeColor
    {
        get
        {
            return innerData.strokeColor;
        }
    }

    public override vim.ColorTypeEnum eStrokeColor
    {
        get
        {
            return innerData.eStrokeColor;
        }
        set
        {
            innerData.eStrokeColor = value;
        }
    }

    public override LineTypeEnum eStrokeType { get; set; }

    public override Color fillColor
    {
        get
        {
            return innerData.fillColor;
        }
    }

    public override vim.ColorTypeEnum eFillColor
    {
        get
        {
            return innerData.eFillColor;
        }
        set
        {
            innerData.eFillColor = value;
        }
    }

    public override float opacity
    {
        get
        {
            return innerData.opacity;
        }
    }

    public override OpacityTypeEnum eOpacity
    {
        get
        {
            return innerData.eOpacity;
        }
        set
        {
            innerData.eOpacity = value;
        }
    }

    public override float arrowSize { get; set; }
    public override ArrowheadTypeEnum eArrowStart { get; set; }
    public override ArrowheadTypeEnum eArrowEnd { get; set; }

    public override bool CanEditText
    {
        get
        {
            return false;
        }
    }

    public override bool Movable
    {
        get
        {
            return true;
        }
    }

    public override bool hasCalloutBorder
    {
        get
        {
            return false;
        }
        set
        {
        }
    }

    /// <summary>
    /// Copies each element so that later in-place edits to the shape's vertex array do not alter
    /// the stored snapshot.
    /// </summary>
    public class PositionData : IPositionData
    {
        public Vector2[] vertices;
        public PositionData(Vector2[] pvertices)
        {
            vertices = new Vector2[pvertices.Length];
            for (int i = 0; i < pvertices.Length; i++)
            {
                vertices[i] = pvertices[i];
            }
        }
    }

    /// <summary>
    /// Appends a duplicate of the current last vertex, e.g. [(0,0),(4,0)] becomes
    /// [(0,0),(4,0),(4,0)], so the new point starts at the end and can then be moved with
    /// SetLastVerticePosition; needs at least one vertex.
    /// </summary>
    public void AddVertice()
    {
        var arr = new Vector2[vertices.Length + 1];
        System.Array.Copy(vertices, arr, vertices.Length);
        arr[arr.Length - 1] = arr[arr.Length - 2];
        SetPosition(arr);
    }

    /// <summary>
    /// Drops the last vertex by copying all the others; needs at least one vertex.
    /// </summary>
    public void RemoveLastVert()
    {
        var arr = new Vector2[vertices.Length - 1];
        System.Array.Copy(vertices, arr, arr.Length);
        SetPosition(arr);
    }

    /// <summary>
    /// Unlike TrySetPositionOfLastPoint, this always calls SetPosition, even when the point is
    /// unchanged.
    /// </summary>
    public void SetLastVerticePosition(Vector2 p)
    {
        var arr = vertices;
        arr[arr.Length - 1] = p;
        SetPosition(vertices);
    }
}
