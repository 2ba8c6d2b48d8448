/*
 * An editable wrapper for a regular pin. Position, size and visibility are delegated to the
 * PinShape data. The pin can be moved but not reshaped: it has no handles and DragHandle does
 * nothing. Its text and style members are plain auto-properties or fixed values not tied to the
 * shape, and save and load do nothing. When selected, it draws an outline from pooled lines, one
 * per polygon edge.
 */
using System.Collections.Generic;
using UnityEngine;
using vim;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;

namespace markup.create
{
  public class PinEditableShape : EditableMarkupShapeBase<PinShape>, IPinMarkup
  {
    private Edge[] PolygonEdges => innerData.PolygonEdges;
    public bool isStampPin => false;

    public bool PinVisible
    {
      get { return innerData.Visible; }
      set { innerData.Visible = value; }
    }

    public float PinSize
    {
      get { return innerData.PinSize; }
      set { innerData.PinSize = value; }
    }

    public Vector2 PinPosition => innerData.Position;

    /// <summary>
    /// Pooled selection lines, one per polygon edge; ReleaseSelection recycles them.
    /// </summary>
    public List<ISelectionLine> spawnedLines = new();

    public PinEditableShape(PinShape shape, IUIData data) : base(shape, data)
    {
    }

    public override StatActionType? StatisticsEvent => null;

    public override bool CanEditText => false;

    public override bool Movable => true;

    public override IPinMarkup As2DPin() => this;

    public override bool hasCalloutBorder
    {
      get { return false; }
      set { }
    }

    public override void CallInspector(IHasInspectors inspectors, bool dummyInspector, InspectorOpenData openData)
    {
      inspectors.HandleShowRegularPin(this, openData);
    }

    public override void DragHandle(Vector2 p1, Vector2 p2, int handle)
    {
    }

    public override void Move(Vector2 offset)
    {
      innerData.Move(offset);
    }

    public override void DrawSelection()
    {
      // The outline is redrawn only after the selection changed, and the flag is cleared first.
      if (selectionChanged == false) return;
      selectionChanged = false;
      var edges = PolygonEdges;
      // When the edge count differs from the pool size, the whole pool is replaced; going from 4
      // lines to 6 edges recycles all 4 lines and spawns 6.
      if (spawnedLines.Count != edges.Length)
      {
        foreach (var line in spawnedLines)
        {
          line.Recycle();
        }

        spawnedLines.Clear();
        for (var i = 0; i < edges.Length; i++)
        {
          var line = this.uidata.SpawnLine();
          spawnedLines.Add(line);
        }

        refreshRect = true;
      }

      PositionLines(edges, spawnedLines);
      if (isHandlesVisible) RedrawHandles();
    }

    protected override void ReleaseSelection()
    {
      base.ReleaseSelection();
      this.RecycleItems(spawnedLines);
    }

    /// <summary>
    /// With zero handles there is no handle position to report.
    /// </summary>
    public override Vector2 GetHandlePosition(HandleIndex handleIndex) => Vector2.zero;
    public override Vector2 GetMassCenter() => innerData.GetMassCenter();
    /// <summary>
    /// The hit test ignores visibility, so a hidden pin can still be clicked.
    /// </summary>
    public override bool IsClicked(Vector2 pos) => innerData.IsClickedWithoutCheckForVisible(pos);
#region Save/Load/Get/Set

    public override void LoadProps()
    {
    }

    public override void SaveProps()
    {
    }

    /// <summary>
    /// A position snapshot that SetPositionFromData can restore.
    /// </summary>
    public override IPositionData GetCurrentPositionData() => new PositionData(innerData.Position);

    public override void SetPositionFromData(IPositionData pData)
    {
      // Only this class's nested PositionData is accepted; the stamp's PositionData is a different
      // type and is ignored here.
      if (pData is PositionData cData) innerData.SetPosition(cData.pos);
    }

#endregion

#region Re-used code from Core Markups

    protected override int InnerGetHandlesCount() => 0;

    public override string text { get; set; }

    public override ColorTypeEnum eTextColor { get; set; }
    public override float textSize { get; set; }
    public override TextAlignmentEnum textAlignment { get; set; }
    public override float strokeThickness { get; set; }
    /// <summary>
    /// Stroke and fill colours are fixed at default and opacity at 1; the settable style properties
    /// are only stored on this object.
    /// </summary>
    public override Color strokeColor => default;
    public override ColorTypeEnum eStrokeColor { get; set; }
    public override LineTypeEnum eStrokeType { get; set; }
    public override Color fillColor => default;
    public override ColorTypeEnum eFillColor { get; set; }
    public override float opacity => 1f;
    public override OpacityTypeEnum eOpacity { get; set; }
    public override float arrowSize { get; set; }
    public override ArrowheadTypeEnum eArrowStart { get; set; }
    public override ArrowheadTypeEnum eArrowEnd { get; set; }

#endregion

    public class PositionData : IPositionData
    {
      public Vector2 pos;

      public PositionData(Vector2 pos)
      {
        this.pos = pos;
      }
    }
  }
}
