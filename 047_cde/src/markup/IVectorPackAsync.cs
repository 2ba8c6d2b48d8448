/*
 * Task-based form of IVectorPack: unpacks vector data for the given extents into a MarkupData
 * list.
 */
#nullable enable
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using static VectorDocumentProcessor;

namespace markup
{
    public interface IVectorPackAsync
    {
        Task<List<MarkupData>> UnpackVectorAsync(Vector2 extents);
    }
}
