/*
 * Gathers index ranges, face by face, from an IfcEngine shape into separate triangle, line and
 * point lists that grow with each Add call.
 */
using IfcEngine;

namespace ImportIFC;
public class FacesIndices
{
    public List<uint> TrianglesIndices { get; } = new();
    public List<uint> LinesIndices { get; } = new();
    public List<uint> PointsIndices { get; } = new();

    /// <summary>
    /// For one face, the engine returns start offsets and counts into the shared indices buffer.
    /// Normal and texture ranges are requested but discarded.
    /// </summary>
    public void Add(nint instance, IReadOnlyList<int> indices, long face, bool forceLineForThisShape)
    {
        long trianglesStartIndex = 0;
        long triangleIndicesCount = 0;
        long edgesStartIndex = 0;
        long edgesCount = 0;
        long pointStartIndex = 0;
        long pointCount = 0;

        long dummyNormalsStartIndex = 0;
        long dummyNormalsCount = 0;
        long dummyTexturesStartIndex = 0;

        Engine.getConceptualFaceEx(instance, face, ref trianglesStartIndex, ref triangleIndicesCount, ref edgesStartIndex, ref edgesCount, ref pointStartIndex, ref pointCount, ref dummyNormalsStartIndex, ref dummyNormalsCount, ref dummyTexturesStartIndex, ref dummyTexturesStartIndex);
        TrianglesIndices.AddRange(GetIndices(indices, trianglesStartIndex, triangleIndicesCount));

        LinesIndices.AddRange(GetIndices(indices, edgesStartIndex, edgesCount));

        var pointsIndices = GetIndices(indices, pointStartIndex, pointCount);
        // Point indices go to the line list instead when the shape is forced to lines.
        if (forceLineForThisShape)
        {
            LinesIndices.AddRange(pointsIndices);
        }
        else
        {
            PointsIndices.AddRange(pointsIndices);
        }
    }

    /// <summary>
    /// Example: start 6 and count 3 copy indices[6], [7] and [8]. A range past the end is cut short
    /// rather than throwing.
    /// </summary>
    private static IEnumerable<uint> GetIndices(IReadOnlyList<int> indices, long startIndex, long indicesCount) => indices.Skip((int)startIndex).Take((int)indicesCount).Select(i => (uint)i);
}
