/*
 * Holds one object's geometry data as read through the IFC engine: vertex and index counts,
 * primitive counts for points, lines and faces, and the index buffers behind them. Assigning
 * IndicesCount reallocates Indices. SetIndices copies the three index lists from a FacesIndices
 * value and derives the primitive counts from their lengths. Clear drops Indices, LinesIndices and
 * FacesIndices once the meshes are written.
 */
using System.Xml.Serialization;
using ImportIFC.RDF.Materials;

namespace ImportIFC.RDF
{
    public class IfcItem
    {
        public const int DefaultCircleSegmentsCount = 36;

        private long _indicesCount;

        public long Id { get; set; }

        public IntPtr Instance { get; init; }

        public bool IsPointCloud { get; init; }

        public long VerticesCount { get; set; }

        public long IndicesCount
        {
            get => _indicesCount;
            set
            {
                _indicesCount = value;
                // Each assignment allocates a fresh zero-filled array of that length, so any
                // earlier index data is lost; a negative value makes the allocation throw.
                Indices = new int[value];
            }
        }

        public long PrimitivesForPointsCount { get; set; }

        public long PrimitivesForFacesCount { get; set; }

        public long PrimitivesForLinesCount { get; set; }

        /// <summary>
        /// The scene's ParseMeshes keeps writing further parts of this item while this stays above
        /// zero.
        /// </summary>
        public long NextIndex { get; set; }

        public bool HasGeometry => VerticesCount > 0;

        public bool MustBeTrimmed => VerticesCount > 6_400_000;

        public string IfcType { get; init; } = string.Empty;

        public long CircleSegments { get; init; } = DefaultCircleSegmentsCount;

        public Materials.Materials Materials { get; set; }

        public void SetIndices(FacesIndices facesIndices)
        {
            // A triangle takes three indices and a line two, so 9 triangle indices give 3 face
            // primitives and 4 line indices give 2 line primitives; integer division drops any
            // leftover indices.
            PrimitivesForFacesCount = facesIndices.TrianglesIndices.Count / 3;
            FacesIndices = facesIndices.TrianglesIndices.ToArray();

            PrimitivesForLinesCount = facesIndices.LinesIndices.Count / 2;
            LinesIndices = facesIndices.LinesIndices.ToArray();

            PrimitivesForPointsCount = facesIndices.PointsIndices.Count;
            PointsIndices = facesIndices.PointsIndices.ToArray();
        }

        public int[] Indices { get; set; } = Array.Empty<int>();

        public uint[] PointsIndices { get; set; } = Array.Empty<uint>();

        public uint[] LinesIndices { get; set; } = Array.Empty<uint>();

        public uint[] FacesIndices { get; set; } = Array.Empty<uint>();

        public void Clear()
        {
            Indices = Array.Empty<int>();
            LinesIndices = Array.Empty<uint>();
            FacesIndices = Array.Empty<uint>();
        }
    }
}
