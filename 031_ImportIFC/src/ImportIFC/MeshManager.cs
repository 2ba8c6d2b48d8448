/*
 * Turns the triangulated geometry of one IFC item into up to one mesh each for its triangles,
 * lines and points. GetMeshes reads the whole vertex and index buffers into memory. GetSplitMeshes
 * instead streams the vertex buffer into a temporary swap file and processes conceptual faces in
 * batches, keeping the resume position in the item's NextIndex. Both routes group face indices by
 * primitive, extract materials into the item and fill positions from the array or the swap file,
 * while successive meshes share a far-distance offset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using amazon.lib;
using ImportIFC.RDF;
using ImportIFC.RDF.Materials;
using IfcEngine;
using Evvirel;
using vim;
using vimexp;
using static ImportIFC.RDF.Materials.Primitive;

namespace ImportIFC
{
	public class MeshManager
	{
		/// <summary>
		/// Faces handled per trimmed call of GetFacesIndices, also used to size the progress range:
		/// 150,000 faces add 150,000 / 64,000 = 2 steps plus the 2 fixed ones.
		/// </summary>
		private const long IndexConstOffset = 64_000;
		private readonly double _maxFarSceneDistSq;
		private readonly IfcItem _ifcItem;
		private readonly LinesExportMode _linesExportMode;
		private readonly nint _itemOwlInstance;
		/// <summary>
		/// Null until the first mesh of this item has been checked.
		/// </summary>
		private Vector3d? _offset;
		private static string SwapFile => Path.Combine(Path.GetTempPath(), "evvirel_swap.bin");
		public MeshManager(IfcItem item, LinesExportMode linesExportMode)
		{
			_ifcItem = item;
			_linesExportMode = linesExportMode;
			var scene = Export.GetScene();
			var iIfcModel = scene.IfcModel.ModelPtr;

			SetDefaultColor(iIfcModel);
			_maxFarSceneDistSq = scene.MaxFarSceneDistScaledSquared;
			Engine.owlGetInstance(iIfcModel, item.Instance, out _itemOwlInstance);
		}

		public IEnumerable<Mesh> GetSplitMeshes(IProgressBar progress)
		{
			var count = _ifcItem.VerticesCount;
			var partCount = 6_400_000L;
			var vertices = new double[10 * partCount];
			_ifcItem.Indices = new int[_ifcItem.IndicesCount];

			progress.Maximum += (int)(Engine.getConceptualFaceCnt(_ifcItem.Instance) / IndexConstOffset) + 2;
			try
			{
				progress.PerformStep("Splitting mesh 1/3");
				using var vertexStream = File.Open(SwapFile, FileMode.Create);
				// Reads the vertex buffer in windows of at most 6,400,000 starting at i and
				// appends each window's bytes to the swap file. The last window shrinks to the
				// remaining count, so 10,000,000 gives windows of 6,400,000 and 3,600,000.
				for (long i = 0; count > 0; i += partCount, count -= partCount)
				{
					if (count < 6_400_000)
						partCount = count;
					Engine.UpdateInstanceVertexBufferTrimmed(_itemOwlInstance, vertices, i, partCount);
					var bytes = vertices.GetBytesAlt();
					vertexStream.Write(bytes, 0, bytes.Length);
				}
				// A true return from PerformStep ends the split with no meshes.
				if (progress.PerformStep("Splitting mesh 2/3"))
					return Enumerable.Empty<Mesh>();
				Engine.UpdateInstanceIndexBuffer(_itemOwlInstance, _ifcItem.Indices);

				if (progress.PerformStep("Splitting mesh 3/3")) 
					return Enumerable.Empty<Mesh>();
				// The index buffer is already in _ifcItem.Indices, so GetMeshes is told to skip
				// reading buffers and to take vertices from the swap file. Because GetMeshes is an
				// iterator, its work runs only when the result is enumerated.
				return GetMeshes(progress, true);
			}
			catch (Exception e)
			{
				Log.Write("Exception occurred by Mesh trimmed: {0}", e);
				return Enumerable.Empty<Mesh>();
			}
		}

		/// <summary>
		/// Each mesh kind is yielded only when its index list is non-empty. Lines are yielded in
		/// True2d mode, or in CompatibilityMode only when the item has no triangles.
		/// </summary>
		public IEnumerable<Mesh> GetMeshes(IProgressBar progress, bool isTrimmed = false) 
		{
			var prevMessage = progress.GetInfo();
			var vertices = isTrimmed ? null : GetFacesVertices().ToArray(); // Vertices are already defined while we do not
			var facesIndices = GetFacesIndices(progress, prevMessage, isTrimmed);
			_ifcItem.SetIndices(facesIndices);
			progress.SetInfo(prevMessage, true);

			if (facesIndices.TrianglesIndices.Any())
			{
				yield return CreateMesh(vertices, MeshDesc.TopologyType.Triangles, _linesExportMode,
								 isTrimmed ? CreateTrimmedMesh : CreateMesh,
								 progress, prevMessage);
			}
			if (facesIndices.LinesIndices.Any() && 
				(facesIndices.TrianglesIndices.Any() == false && _linesExportMode == LinesExportMode.CompatibilityMode || 
				 _linesExportMode == LinesExportMode.True2d))
			{
				yield return CreateMesh(vertices, MeshDesc.TopologyType.Lines, _linesExportMode,
								 isTrimmed ? CreateTrimmedMesh : CreateMesh,
								 progress, prevMessage);
			}
			if (facesIndices.PointsIndices.Any())
			{
				yield return CreateMesh(vertices, MeshDesc.TopologyType.Points, _linesExportMode,
								 isTrimmed ? CreateTrimmedMesh : CreateMesh,
								 progress, prevMessage);
			}
		}

		private delegate Mesh CreateMeshDelegate(IfcItem ifcItem, MeshDesc.TopologyType topology, LinesExportMode linesExportMode, IProgressBar progress, double[]? vertices = null);
		/// <summary>
		/// Needs the full vertex array, extracts materials for the requested primitive's indices,
		/// then fills positions by indexing the array. Errors after the vertex check are logged,
		/// and the mesh is returned as far as it was filled.
		/// </summary>
		private static Mesh CreateMesh(IfcItem ifcItem, MeshDesc.TopologyType topology, LinesExportMode linesExportMode, IProgressBar progress, double[]? vertices)
		{
			if (vertices is null)
			{
				throw new ArgumentException("Not found vertices while creating mesh", nameof(vertices));
			}
			var ret = new Mesh(linesExportMode);
			ret.data.topology = topology;
			try
			{
				switch (ret.data.topology)
				{
					case MeshDesc.TopologyType.Triangles:
						TryExtractMaterialsIntoItem(Face, ifcItem, progress, vertices);
						break;
					case MeshDesc.TopologyType.Lines:
					case MeshDesc.TopologyType.LineStrip:
						TryExtractMaterialsIntoItem(Line, ifcItem, progress, vertices);
						break;
					case MeshDesc.TopologyType.Points:
						TryExtractMaterialsIntoItem(Point, ifcItem, progress, vertices);
						break;
					default:
						throw new ArgumentOutOfRangeException(nameof(topology), ret.data.topology, "Unknown type of topology");
				}
				ret.UpdateMeshPositions(ifcItem, i => vertices[i]);
			}
			catch (Exception e)
			{
				Log.Write("Exception occurred in ProcessNormalMesh: {0}", e);
			}
			return ret;
		}
		/// <summary>
		/// Clears the item's materials before extraction, then fills positions by seeking to i * 8
		/// bytes in the swap file for each requested double, so index 25 is read from byte 200.
		/// </summary>
		private static Mesh CreateTrimmedMesh(IfcItem ifcItem, MeshDesc.TopologyType topology, LinesExportMode linesExportMode, IProgressBar progress, double[]? vertices)
		{
			var ret = new Mesh(linesExportMode);
			ret.data.topology = topology;
			ifcItem.Materials = null;
			try
			{
				switch (ret.data.topology)
				{
					case MeshDesc.TopologyType.Triangles:
						TryExtractMaterialsIntoItem(Face, ifcItem, progress);
						break;
					case MeshDesc.TopologyType.Lines:
					case MeshDesc.TopologyType.LineStrip:
						TryExtractMaterialsIntoItem(Line, ifcItem, progress);
						break;
					case MeshDesc.TopologyType.Points:
						TryExtractMaterialsIntoItem(Point, ifcItem, progress);
						break;
					default:
						throw new ArgumentOutOfRangeException(nameof(topology), ret.data.topology, "Unknown type of topology");
				}
				using var stream = new BinaryReader(File.Open(SwapFile, FileMode.Open));
				ret.UpdateMeshPositions(ifcItem, i =>
				{
					stream.BaseStream.Position = i * sizeof(double);
					return stream.ReadDouble();
				});
			}
			catch (Exception e)
			{
				Log.Write("Exception occurred in ProcessNormalMesh: {0}", e);
			}
			return ret;
		}

		/// <summary>
		/// Called from the constructor before any buffer is read; sets the engine's default colours
		/// for the model.
		/// </summary>
		public static void SetDefaultColor(nint ifcModel)
		{
			Engine.SetDefaultColor(ifcModel, 0x0AC8_0AFF, 0x0AC8_0AFF, 0x0AC8_0AFF, 0x0AC8_0AFF);
		}

		private static void TryExtractMaterialsIntoItem(Primitive primitive, IfcItem ifcItem, IProgressBar progress, double[]? vertices = null)
		{
			long pCount;
			uint[] pIndices;
			switch (primitive)
			{
				case Face:
					pIndices = ifcItem.FacesIndices;
					pCount = ifcItem.PrimitivesForFacesCount;
					break;
				case Line:
					pIndices = ifcItem.LinesIndices;
					pCount = ifcItem.PrimitivesForLinesCount;
					break;
				case Point:
					pIndices = ifcItem.PointsIndices;
					pCount = ifcItem.PrimitivesForPointsCount;
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(primitive), primitive, "Unknown type of primitives");
			}
			// Without a vertex array, the materials builder reads from the swap file. A warning
			// naming the item's GlobalId is logged only when no global material was found and the
			// item has primitives of this kind.
			var global = vertices is null
				? IfcMaterialsBuilder.TryExtractMaterialsIntoItem(ifcItem, pCount, pIndices, primitive, SwapFile, progress)
				: IfcMaterialsBuilder.TryExtractMaterialsIntoItem(ifcItem, pCount, pIndices, vertices, primitive, progress);
			if (global || pCount <= 0)
				return;

			Engine.sdaiGetAttrBN(ifcItem.Instance, Encoding.Unicode.GetBytes("GlobalId"), Engine.sdaiUNICODE, out var iStringResult);
			var aid = Marshal.PtrToStringUni(iStringResult);
			Log.Warning($"IfcItem {ifcItem.IfcType} ({aid}) has no styles and points for face primitives");
		}

		private Mesh CreateMesh(double[]? vertices, MeshDesc.TopologyType topology, LinesExportMode linesExportMode, CreateMeshDelegate createMesh, IProgressBar progress, string prevMessage)
		{
			// Each mesh's far-distance check receives the offset produced by the previous mesh of
			// this item, then stores its own for the next one.
			var result = createMesh.Invoke(_ifcItem, topology, linesExportMode, progress, vertices);
			result.CheckFarMesh(_maxFarSceneDistSq, true, _offset);
			_offset = result.MeshDataOffset;
			result.CalculateGuid(0);
			progress.SetInfo(prevMessage, true);
			return result;
		}

		private IEnumerable<double> GetFacesVertices()
		{
			var vertCnt = _ifcItem.VerticesCount;

			// Holds 10 doubles per vertex, the same stride as the split buffer.
			var vertices = new double[10 * vertCnt];

			Engine.UpdateInstanceVertexBuffer(_itemOwlInstance, vertices);
			return vertices;
		}

		private FacesIndices GetFacesIndices(IProgressBar progress, string prevMessage, bool isTrimmed = false)
		{
			var _indices = new int[_ifcItem.IndicesCount];
			if (!isTrimmed)
				Engine.UpdateInstanceIndexBuffer(_itemOwlInstance, _indices);
			var faceCnt = Engine.getConceptualFaceCnt(_ifcItem.Instance);
			var sw = Stopwatch.StartNew();
			var pro = 0;
			var ret = new FacesIndices();
			long currentIndex = 0;
			// Trimmed calls resume at NextIndex and advance it by 64,000. With 150,000 faces,
			// successive calls cover 0–63,999, 64,000–127,999 and 128,000–149,999; after the last
			// call NextIndex is 192,000, which is at least faceCnt, so it is reset to 0.
			if (isTrimmed)
			{
				currentIndex = _ifcItem.NextIndex;
				_ifcItem.NextIndex += IndexConstOffset;
			}

			var shouldForceLineRepresentation = CheckIfObjectShouldForceLineRepresentation();
			for (var i = currentIndex; i < faceCnt; ++i)
			{
				// After five seconds the stopwatch stops, but its elapsed time stays above the
				// limit. From then on the percentage is refreshed whenever it grows, e.g. face
				// 75,000 of 150,000 shows 50%.
				if (sw.ElapsedMilliseconds > 5_000)
				{
					sw.Stop();
					var p = (int)(i * 100 / faceCnt);
					if (p - pro > 0)
					{
						pro = p;
						progress.SetInfo($"{prevMessage} (faces: {pro}%)", false);
					}
				}

				if (isTrimmed && i >= _ifcItem.NextIndex)
				{
					_ifcItem.NextIndex = i; //current index of the for loop
					break;
				}

				ret.Add(_ifcItem.Instance, isTrimmed ? _ifcItem.Indices : _indices, i, shouldForceLineRepresentation);
			}


			if (isTrimmed)
				_ifcItem.NextIndex = _ifcItem.NextIndex >= faceCnt ? 0 : _ifcItem.NextIndex;
			return ret;
		}

		private bool CheckIfObjectShouldForceLineRepresentation()
		{
			// Forces line output when the first shape representation has type GeometricCurveSet,
			// Curve2D or Curve3D; any missing attribute along the way gives false.
			Engine.sdaiGetAttrBN(_ifcItem.Instance, Encoding.Unicode.GetBytes("Representation"), Engine.sdaiINSTANCE, out var iAttrValue);
			if (iAttrValue == IntPtr.Zero)
				return false;
			Engine.sdaiGetAttrBN(iAttrValue, Encoding.Unicode.GetBytes("Representations"), Engine.sdaiAGGR, out var iAggr);
			if (iAggr == IntPtr.Zero)
				return false;
			var cnt = Engine.sdaiGetMemberCount(iAggr);
			var ret = false;
			if (cnt > 0)
			{
				Engine.engiGetAggrElement(iAggr, 0, Engine.sdaiINSTANCE, out var shapeGeometry);
				if (shapeGeometry == IntPtr.Zero)
					return false;
				Engine.sdaiGetAttrBN(shapeGeometry, Encoding.Unicode.GetBytes("RepresentationType"), Engine.sdaiUNICODE, out var iResult);
				if (iResult == IntPtr.Zero)
					return false;

				var repType = Marshal.PtrToStringUni(iResult);
				if (repType is "GeometricCurveSet" or "Curve2D" or "Curve3D")
				{
					ret = true;
				}
			}

			return ret;
		}
	}
}
