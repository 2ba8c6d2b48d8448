/*
 * An editable wrapper for a stamp pin. Position, size, colour and visibility are delegated to the
 * StampShapeData. It can be moved but has no handles, no editable text and no saved style. Its
 * style members are plain auto-properties or fixed values not tied to the data, and save and load
 * do nothing. When selected, it outlines the stamp polygon with pooled lines.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using vim;
using Polygon = markup.Polygon;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;

namespace markup.create
{
  public class StampEditableShape : EditableMarkupShapeBase<StampShapeData>, IPinMarkup
  {
    /// <summary>
    /// Pooled selection lines, spawned one per polygon vertex and recycled on ReleaseSelection.
    /// </summary>
    public List<ISelectionLine> spawnedLines = new();

    public StampEditableShape(StampShapeData shape, IUIData data) : base(shape, data)
    {
    }

    public override StatActionType? StatisticsEvent => null;

    /// <summary>
    /// Lets IPinMarkup users tell a stamp from a regular pin, whose value is false.
    /// </summary>
    public bool isStampPin => true;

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
      inspectors.HandleShowStampPin(this, openData);
    }

    public override void DragHandle(Vector2 p1, Vector2 p2, int handle)
    {
    }

    public override void Move(Vector2 offset)
    {
      innerData.Move(offset);
    }

    public ColorTypeEnum PinColor
    {
      get { return innerData.PinColor; }
      set { innerData.PinColor = value; }
    }

    public float PinSize
    {
      get { return innerData.PinSize; }
      set { innerData.PinSize = value; }
    }

    public bool PinVisible
    {
      get { return innerData.Visible; }
      set { innerData.Visible = value; }
    }

    public Vector2 PinPosition => innerData.Position;

    public override void DrawSelection()
    {
      // The outline is redrawn only after the selection changed, and the flag is cleared first.
      if (selectionChanged == false) return;
      selectionChanged = false;
      var polygon = innerData.polygon;
      // Lines are spawned only while the pool is empty; after that the existing pool is
      // repositioned along the polygon's edges.
      if (!spawnedLines.Any())
      {
        for (var i = 0; i < polygon.vcount; i++)
        {
          var line = this.uidata.SpawnLine();
          spawnedLines.Add(line);
        }

        refreshRect = true;
      }

      PositionLines(polygon.edges, spawnedLines);
      if (isHandlesVisible) RedrawHandles();
    }

    protected override void ReleaseSelection()
    {
      base.ReleaseSelection();
      // The base release runs first, then the pooled lines are handed back.
      this.RecycleItems(spawnedLines);
    }

    public override Vector2 GetHandlePosition(HandleIndex handleIndex) => Vector2.zero;
    public override Vector2 GetMassCenter() => innerData.GetMassCenter();

#region Save/Load/Get/Set

    /// <summary>
    /// Loading and saving do nothing, so stamp style never reaches PlayerPrefs, unlike
    /// SingleEditableMarkupShape.
    /// </summary>
    public override void LoadProps()
    {
    }

    public override void SaveProps()
    {
    }

    public override IPositionData GetCurrentPositionData() => new PositionData(innerData.Position);

    public override void SetPositionFromData(IPositionData pData)
    {
      // Only this class's nested PositionData is accepted; the pin's PositionData is a different
      // type and is ignored here.
      if (pData is PositionData cData) innerData.SetPosition(cData.pos);
    }

#endregion

#region Re-used code from Core Markups

    /// <summary>
    /// Zero handles, so DragHandle and GetHandlePosition have nothing to act on.
    /// </summary>
    protected override int InnerGetHandlesCount()
    {
      return 0;
    }

    public override string text { get; set; }

    public override ColorTypeEnum eTextColor { get; set; }
    public override float textSize { get; set; }
    public override TextAlignmentEnum textAlignment { get; set; }
    public override float strokeThickness { get; set; }
    /// <summary>
    /// Colours are fixed at default and opacity at 1; the settable members only hold values on this
    /// object, not in StampShapeData.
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
