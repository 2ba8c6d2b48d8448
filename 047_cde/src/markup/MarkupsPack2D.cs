/*
 * Abstract pack of raw markup data that, when unpacked, returns a copy of the stored markups with
 * a pin markup from the subclass inserted at the index it asks for.
 */
using aux;
using System.Collections.Generic;
using UnityEngine;

namespace markup
{
  /// <summary>
  /// Marks on vector doc, define MarkupsPack type used by MarkupCommentsPackModel
  /// </summary>
  public abstract class MarkupsPack2D : IMarkupsPack, IVectorPack
  {
    List<IRawData> markups;
    public MarkupsPack2D(List<IRawData> markups = null)
    {
      this.markups = markups;
    }
    List<IRawData> IMarkupsPack.Unpack(Vector2 sheetSize)
    {
      var markupStates = new List<IRawData>();
      if (markups != null)
      { markupStates.AddRange(markups); }
      var pin = CreatePinMarkup(sheetSize, out var ind);
      if (pin != null)
      {
        // Out-of-range indices are clamped: with 3 markups, a pin index of 10 appends the pin and
        // -1 puts it first. A null pin is logged, and the list is returned without it.
        ind = Mathf.Clamp(ind, 0, markupStates.Count);
        markupStates.Insert(ind, pin);
      }
      else { Debug.LogError("could not create pin markup"); }
      return markupStates;
    }

    List<VectorDocumentProcessor.MarkupData> IVectorPack.UnpackVector(Vector2 extents)
    {
      return MarkupHelper.UnpackVector(this, extents);
    }

    public abstract IRawData CreatePinMarkup(Vector2 sheetSize, out int pinIndex);
  }
}
