/*
 * Stands for a pack without markups. Unpack returns a fresh empty list each time, and vector
 * unpacking goes through MarkupHelper using this pack.
 */
using System.Collections.Generic;
using UnityEngine;
using aux;

namespace markup {
    public class EmptyMarkupsPack : IMarkupsPack, IVectorPack {
        List<IRawData> IMarkupsPack.Unpack(Vector2 sheetSize) {
            return new List<IRawData>();
        }

        List<VectorDocumentProcessor.MarkupData> IVectorPack.UnpackVector(Vector2 extents) {
            return MarkupHelper.UnpackVector(this, extents);
        }
    }
}
