/*
 * Unpacks vector data into a list of MarkupData for the given extents, synchronously.
 */
#nullable enable
using System.Collections.Generic;
using UnityEngine;
using static VectorDocumentProcessor;

namespace markup
{
    public interface IVectorPack
    {
        List<MarkupData> UnpackVector(Vector2 extents);
    }
}
