/*
 * Draws a set of grid lines as one spawned GameObject per line, each owning a two-vertex line
 * mesh, plus text labels at both ends of each line. Show clears any previous grid, keeps the
 * GridMem list, creates the lines and reserves two empty label slots per entry; UpdateLines
 * rewrites their geometry, and subclasses place labels and dash directions in Refresh, which
 * TryRefresh calls only while the grid is visible. Line vertices lie at local height zero, so
 * SetHeight on the container decides where the grid sits vertically. Clear releases every mesh,
 * line and label and drops the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using static SceneBuilder;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityProfilerMarker = Unity.Profiling.ProfilerMarker;

public abstract class GridRenderer
{
    private static readonly int DirXPropertyId = Shader.PropertyToID("_dirX");
    private static readonly int DirYPropertyId = Shader.PropertyToID("_dirY");

    private class GridLine
    {
        public GameObject GameObject;
        public MeshFilter MeshFilter;
        public Renderer Renderer;

        /// <summary>
        /// Each line has its own MaterialPropertyBlock, so _dirX and _dirY can differ per line
        /// without changing the shared material.
        /// </summary>
        public void SetShaderProperties(in Vector2 dirNormal, in Color color)
        {
            propertyBlock.SetFloat(DirXPropertyId, dirNormal.x);
            propertyBlock.SetFloat(DirYPropertyId, dirNormal.y);
        
            Renderer.SetPropertyBlock(propertyBlock);
        }

        /// <summary>
        /// The mesh was made for this line alone in CreateLineMesh, so it is destroyed before the
        /// GameObject goes back through Recycle.
        /// </summary>
        public void Recycle()
        {
            UnityEngine.Object.Destroy(MeshFilter.sharedMesh);
            MeshFilter.sharedMesh = null;
            MeshFilter = null;
            Renderer = null;
        
            GameObject.Recycle(true);
            GameObject = null;
        }    
    
        private readonly MaterialPropertyBlock propertyBlock = new MaterialPropertyBlock();
    }

    /// <summary>
    /// Scratch arrays shared by every instance; they are overwritten right before each SetVertices
    /// or SetColors call, which copy the data into the mesh, so the same arrays serve all lines.
    /// </summary>
    private static readonly Vector3[] verticesBuffer = new Vector3[2];
    private static readonly Color[] colorsBuffer = new Color[2];
    private static readonly int[] lineIndices = { 0, 1 };

    private readonly GameObject linePrefab;
    private readonly Transform gridContainer;
    private readonly List<GridLine> lines = new List<GridLine>();

    private readonly Text labelPrefab;
    private readonly Canvas labelCanvas;
    private readonly Transform labelContainer;
    private readonly List<Text> labels = new List<Text>();

    private readonly Color color;

    protected readonly Camera MainCamera;

    /// <summary>
    /// Kept from Show until Clear; entry i matches lines[i] and label slots 2i and 2i+1.
    /// </summary>
    protected IReadOnlyList<GridMem> GridModel;
    

    protected GridRenderer(
        GameObject linePrefab, Transform gridContainer, 
        Text labelPrefab, Canvas labelCanvas, 
        Color color)
    {
        this.linePrefab = linePrefab;
        this.gridContainer = gridContainer;

        this.labelPrefab = labelPrefab;
        this.labelCanvas = labelCanvas;
        labelContainer = labelCanvas.transform;

        this.color = color;

        MainCamera = UnityHelpersShared.Camera3d;
    }

    public virtual void Show(IReadOnlyList<GridMem> gridModel)
    {
        Clear();

        GridModel = gridModel;

        if (!HasGridModel)
            return;

        var gridsCount = GridModel.Count;
        if (lines.Capacity < gridsCount)
            lines.Capacity = gridsCount;

        for (var i = 0; i < gridsCount; i++)
        {
            var grid = GridModel[i];
            var gridLine = CreateLine(grid);
            lines.Add(gridLine);
        }

        var labelsCount = gridsCount * 2;
        if (labels.Capacity < labelsCount)
            labels.Capacity = labelsCount;
        // Label slots stay null until a subclass spawns them through TrySpawnLabelIfNull.
        labels.AddRange(Enumerable.Repeat<Text>(null, labelsCount));
    }

    private static UnityEngine.Mesh CreateLineMesh()
    {
        var mesh = new UnityEngine.Mesh
        {
            name = "GridLine",
            vertices = verticesBuffer,
            colors = colorsBuffer
        };
        // Two 16-bit indices drawn as a single segment from vertex 0 to vertex 1.
        mesh.SetIndexBufferParams(2, IndexFormat.UInt16);
        mesh.SetIndices(lineIndices, MeshTopology.Lines, 0);

        return mesh;
    }

    public void UpdateLines()
    {
        if (!IsVisible)
            return;

        // Relies on GridModel and lines matching one to one, as Show builds them.
        for (int i = 0, count = GridModel.Count; i < count; i++)
        {
            var grid = GridModel[i];
            RefreshLine(lines[i].MeshFilter, grid.start, grid.end, color);
        }
    }
    
    private GridLine CreateLine(GridMem grid)
    {
        var lineObject = linePrefab.Spawn(gridContainer);
        var meshFilter = lineObject.GetComponent<MeshFilter>();
        meshFilter.sharedMesh = CreateLineMesh();
        RefreshLine(meshFilter, grid.start, grid.end, color);

        return new GridLine
        {
            GameObject = lineObject,
            MeshFilter = meshFilter,
            Renderer = lineObject.GetComponent<Renderer>()
        };
    }

    /// <summary>
    /// Only x and z of each end are used and y is forced to zero, so (10,5,0) to (10,5,40) becomes
    /// (10,0,0) to (10,0,40) in container space.
    /// </summary>
    private static void RefreshLine(MeshFilter meshFilter, in vim.Vector3 pos1, in vim.Vector3 pos2,
        in Color lineColor)
    {
        var mesh = meshFilter.sharedMesh;

        var vertices = verticesBuffer;
        vertices[0] = new Vector3(pos1.x, 0, pos1.z);
        vertices[1] = new Vector3(pos2.x, 0, pos2.z);
        mesh.SetVertices(vertices);
        mesh.RecalculateBounds();

        var colors = colorsBuffer;
        Array.Fill(colors, lineColor);
        mesh.SetColors(colors);

        meshFilter.sharedMesh = mesh;
    }

    protected void SetLineDashDir(int index, in Vector2 dirNormal)
    {
        var lineComponent = lines[index];
        if (lineComponent == null)
            return;

        lineComponent.SetShaderProperties(dirNormal, color);
    }

    
    /// <summary>
    /// False after Clear, after Show got an empty model, and while the container object is
    /// inactive.
    /// </summary>
    protected bool IsVisible => gridContainer.gameObject.activeSelf && lines.Count > 0;

    protected abstract void Refresh();

    public void TryRefresh()
    {
        if (!IsVisible)
            return;

        var profileMarker = new UnityProfilerMarker($"{nameof(GridRenderer)}.{nameof(Refresh)}()");
        Refresh();
    }

    public void SetHeight(float h)
    {
        var position = gridContainer.position;
        gridContainer.position =
            new Vector3(position.x, h, position.z);
    }


    ////Labels

    protected bool HasGridModel => GridModel != null && GridModel.Count > 0;

    protected float LineContainerElevation => gridContainer.position.y;

    protected void PrepareLabelData(
        int gridIndex,
        out int firstLabelIndex, out int secondLabelIndex,
        out Vector3 firstLabelPos, out Vector3 secondLabelPos)
    {
        // Slots pair up per grid line: grid 3 uses slot 6 for its start and slot 7 for its end.
        firstLabelIndex = 2 * gridIndex;
        secondLabelIndex = 2 * gridIndex + 1;

        // Both labels sit at the container's world height, not at the vertices' local zero.
        var elevation = LineContainerElevation;
        var gridStart = GridModel[gridIndex].start.toUnity2();
        var gridEnd = GridModel[gridIndex].end.toUnity2();

        firstLabelPos = new Vector3(gridStart.x, elevation, gridStart.z);
        secondLabelPos = new Vector3(gridEnd.x, elevation, gridEnd.z);
    }

    /// <summary>
    /// Returns false with the existing label when the slot is filled, true when a new one was
    /// spawned.
    /// </summary>
    protected bool TrySpawnLabelIfNull(int index, out Text label)
    {
        label = labels[index];
        if (label != null)
            return false;

        label = labelPrefab.Spawn(labelContainer);
        // A slot maps back to its entry by halving and rounding down, e.g. slot 7 gives 3.5 and so
        // entry 3.
        label.text = GridModel[Mathf.FloorToInt(index / (float)2)].name;
        label.color = color;
        labels[index] = label;

        return true;
    }

    protected void RecycleLabel(int i)
    {
        if (labels[i] == null)
            return;
        
        labels[i].Recycle(true);
        labels[i] = null;
    }

    protected void RecycleAllLabels()
    {
        for (int i = 0, count = labels.Count; i < count; i++)
        {
            RecycleLabel(i);
        }
    }


    ////Common

    public void Clear()
    {
        foreach (var line in lines)
        {
            line?.Recycle();
        }

        lines.Clear();

        
        foreach (var label in labels)
        {
            if (label != null)
                label.gameObject.Recycle(true);
        }
        labels.Clear();

        GridModel = null;
    }


    /// <summary>
    /// Hides or shows the grid without destroying anything: the label canvas is toggled and every
    /// line renderer is forced off or back on.
    /// </summary>
    public bool IsRendering
    {
        set
        {
            labelCanvas.enabled = value;

            foreach (var line in lines)
            {
                line.Renderer.forceRenderingOff = !value;
            }
        }
    }
}
