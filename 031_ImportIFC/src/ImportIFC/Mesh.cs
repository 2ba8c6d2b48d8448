/*
 * Builds scene mesh data for one IfcItem. Vertex coordinates are read through a VertexSource
 * callback while the item's linked list of material segments is walked. The current topology picks
 * the face, line or point path. Each path appends vertices, indices and surface records to the
 * shared mesh state and queues materials in _skinMaterials. StoreMaterials must run afterwards to
 * push the queued materials and a linker into the scene and empty the queue.
 */
using ImportIFC.RDF;
using ImportIFC.RDF.Materials;
using System;
using System.Collections.Generic;
using System.Linq;
using vim;
using vim.Vimexp2;
using Vimexp = vimexp;

namespace ImportIFC;

public class Mesh : vim.Vimexp2.vMesh
{
  public const long MaxVertSize = 6400000;
  private readonly double _thickness;
  private readonly LinesExportMode _linesExportMode;
  private readonly List<Material> _skinMaterials = [];

  public Vector3d? MeshDataOffset => MeshData.vOffset;

  public Mesh(LinesExportMode linesExportMode)
  {
    var unitScale = Export.GetScene().UnitInfo.Scale;
    // Line thickness follows the scene unit scale: up to 0.3048 gives 0.2, up to 30.48 gives 2,
    // and anything larger gives 20. A scale of 1 therefore gives 2.
    _thickness = unitScale <= 0.3048 ? 0.2 : unitScale <= 30.48 ? 2 : 20;
    _linesExportMode = linesExportMode;
    MeshData = new();
  }

  public int StoreMaterials()
  {
    // Materials are added to the scene before the linker that refers to them. The scene's result
    // for the linker is returned to the caller.
    vMaterialLinker linker = new();
    foreach (var material in _skinMaterials)
    {
      Export.GetScene().Add(material);
    }

    linker.SetMaterials(_skinMaterials);

    var res = Export.GetScene().Add(linker);

    // Clearing lets the same Mesh collect a fresh set for the next call.
    _skinMaterials.Clear();

    return res;
  }

  /// <summary>
  /// Takes a flat index into the engine's vertex buffer. Each vertex spans 10 values with x, y, z
  /// at offsets 0, 1 and 2, so vertex 4 reads 40, 41 and 42.
  /// </summary>
  public delegate double VertexSource(uint index);

  public void UpdateMeshPositions(IfcItem ifcItem, VertexSource vertexSource)
  {
    // Any exception, including the unknown-topology one below, is only logged; geometry appended
    // before the failure stays.
    try
    {
      switch (data.topology)
      {
        case Vimexp.MeshDesc.TopologyType.TRIANGLES:
          UpdateTrianglesMeshPositions(ifcItem, vertexSource);
          break;
        case Vimexp.MeshDesc.TopologyType.LineStrip:
        case Vimexp.MeshDesc.TopologyType.LINES:
          UpdateLinesMeshPositions(ifcItem, vertexSource);
          break;
        case Vimexp.MeshDesc.TopologyType.POINTS:
          UpdatePointsMeshPositions(ifcItem, vertexSource);
          break;
        default:
          throw new ArgumentOutOfRangeException(nameof(data.topology), data.topology, "Unknown type of topology");
      }
    }
    catch (Exception ex)
    {
      amazon.lib.Log.Write("During parse line exception occurred: {0}", ex);
    }
  }

  /// <summary>
  /// Culling is turned off, so faces are drawn from both sides.
  /// </summary>
  private static Material CreateNoneMaterial(Materials materials, string ifcType)
  {
    return new(materials.Material, ifcType)
    {
      data = { cullMode = Vimexp.MaterialDesc.CullMode.MD_CM_NONE }
    };
  }

  private void UpdateTrianglesMeshPositions(IfcItem ifcItem, VertexSource vertexSource)
  {
    var material = ifcItem.Materials;
    while (material is not null && ifcItem.FacesIndices.Any())
    {
      if (material.PrimitivesForFacesCount <= 0)
      {
        material = material.Next;
        continue;
      }

      // Each segment with faces adds one material and one surface, keeping the two lists in the
      // same order.
      _skinMaterials.Add(CreateNoneMaterial(material, ifcItem.IfcType));
      // Faces count triangles, so 12 existing indices give a first face of 4. Adding two triangles
      // then gives face_count 18 / 3 - 4 = 2.
      var ic = Indexes.Count / 3;
      for (var j = 0; j < material.PrimitivesForFacesCount; ++j)
      {
        // Corners are taken in the order first, third, second, which reverses the source winding.
        // Each new index equals the index count before it was added.
        AddPoint(
          new(
            vertexSource(ifcItem.FacesIndices[material.IndexArrayOffset + j * 3] * 10),
            vertexSource(ifcItem.FacesIndices[material.IndexArrayOffset + j * 3] * 10 + 1),
            vertexSource(ifcItem.FacesIndices[material.IndexArrayOffset + j * 3] * 10 + 2)
          ),
          true
        );

        Indexes.Add((uint) Indexes.Count);
        AddPoint(
          new(
            vertexSource(ifcItem.FacesIndices[material.IndexArrayOffset + j * 3 + 2] * 10),
            vertexSource(ifcItem.FacesIndices[material.IndexArrayOffset + j * 3 + 2] * 10 + 1),
            vertexSource(ifcItem.FacesIndices[material.IndexArrayOffset + j * 3 + 2] * 10 + 2)
          ),
          true
        );

        Indexes.Add((uint) Indexes.Count);
        AddPoint(
          new(
            vertexSource(ifcItem.FacesIndices[material.IndexArrayOffset + j * 3 + 1] * 10),
            vertexSource(ifcItem.FacesIndices[material.IndexArrayOffset + j * 3 + 1] * 10 + 1),
            vertexSource(ifcItem.FacesIndices[material.IndexArrayOffset + j * 3 + 1] * 10 + 2)
          ),
          true
        );

        Indexes.Add((uint) Indexes.Count);
      }

      Vimexp.SurfaceDef surface = new()
      {
        first_face = ic,
        face_count = Indexes.Count / 3 - ic
      };

      data.surfaces.Add(surface);
      material = material.Next;
    }
  }

  private void UpdateLinesMeshPositions(IfcItem ifcItem, VertexSource vertexSource)
  {
    var material = ifcItem.Materials;
    while (material is not null && ifcItem.LinesIndices.Any())
    {
      if (material.PrimitivesForLinesCount <= 0)
      {
        material = material.Next;
        continue;
      }

      _skinMaterials.Add(CreateNoneMaterial(material, ifcItem.IfcType));
      switch (_linesExportMode)
      {
        case LinesExportMode.CompatibilityMode:
          // Compatibility mode builds thickened lines through AddLine below and counts them as
          // triangles, so the topology becomes TRIANGLES.
          data.topology = Vimexp.MeshDesc.TopologyType.TRIANGLES;
          AddLine(ifcItem, material, vertexSource);
          break;
        case LinesExportMode.New:
          AddLineNew(ifcItem, material, vertexSource);
          break;
        default:
          break;
      }

      material = material.Next;
    }
  }

  private void UpdatePointsMeshPositions(IfcItem ifcItem, VertexSource vertexSource)
  {
    var material = ifcItem.Materials;
    while (material is not null && ifcItem.PointsIndices.Any())
    {
      if (material.PrimitivesForPointsCount <= 0)
      {
        material = material.Next;
        continue;
      }

      // Each point adds one vertex and three colour values from its segment's diffuse colour.
      for (long j = 0; j < material.PrimitivesForPointsCount; ++j)
      {
        AddPoint(
          new(
            vertexSource(ifcItem.PointsIndices[material.IndexArrayOffset + j] * 10),
            vertexSource(ifcItem.PointsIndices[material.IndexArrayOffset + j] * 10 + 1),
            vertexSource(ifcItem.PointsIndices[material.IndexArrayOffset + j] * 10 + 2)
          ),
          true
        );

        Colors.Add(material.Material.Diffuse.R);
        Colors.Add(material.Material.Diffuse.G);
        Colors.Add(material.Material.Diffuse.B);
      }

      material = material.Next;
    }

    // After all points, one surface with a single face over indices 0, 1 and 2 is added, whatever
    // the point count.
    var surface = new Vimexp.SurfaceDef
    {
      first_face = 0,
      face_count = 1
    };

    Indexes.Add(0);
    Indexes.Add(1);
    Indexes.Add(2);

    data.surfaces.Add(surface);

    // With no materials nothing is queued. Otherwise the first segment's material is queued with
    // the default culling, not the culling-free copy used by faces and lines.
    if (ifcItem.Materials is null)
    {
      return;
    }

    var mat = new Material(ifcItem.Materials.Material, ifcItem.IfcType);
    _skinMaterials.Add(mat);
  }

  private void AddLineNew(IfcItem ifcItem, Materials materials, VertexSource vertexSource)
  {
    // Face numbering continues from the end of the last surface, or 0 if there is none. No indices
    // are written in this mode.
    var layer = data.surfaces.LastOrDefault();
    var ic = layer is not null ? layer.first_face + layer.face_count : 0;

    // face_count_per_layer
    var ic2 = 0;
    for (long i = 0; i < materials.PrimitivesForLinesCount; ++i)
    {
      AddPoint(
        new(
          vertexSource(ifcItem.LinesIndices[materials.IndexArrayOffset + i * 2] * 10),
          vertexSource(ifcItem.LinesIndices[materials.IndexArrayOffset + i * 2] * 10 + 1),
          vertexSource(ifcItem.LinesIndices[materials.IndexArrayOffset + i * 2] * 10 + 2)
        ),
        true
      );

      AddPoint(
        new(
          vertexSource(ifcItem.LinesIndices[materials.IndexArrayOffset + i * 2 + 1] * 10),
          vertexSource(ifcItem.LinesIndices[materials.IndexArrayOffset + i * 2 + 1] * 10 + 1),
          vertexSource(ifcItem.LinesIndices[materials.IndexArrayOffset + i * 2 + 1] * 10 + 2)
        ),
        true
      );

      // Two per line, so three lines give face_count 6.
      ic2 += 2;
    }

    var layer1 = new Vimexp.SurfaceDef
    {
      first_face = ic,
      face_count = ic2,
      topology = data.topology
    };
    data.surfaces.Add(layer1);
  }

  private void AddLine(IfcItem ifcItem, Materials materials, VertexSource vertexSource)
  {
    var ic = Indexes.Count / 3;
    // All of PrimitivesForLinesCount is walked, stepping two indices each time.
    for (long i = 0; i < materials.PrimitivesForLinesCount; ++i)
    {
      // Measures how many vertices the base AddLine adds, then appends one sequential index for
      // each.
      var oldNumPoints = NumPoints;
      AddLine(
        new(
          vertexSource(ifcItem.LinesIndices[materials.IndexArrayOffset + i * 2] * 10),
          vertexSource(ifcItem.LinesIndices[materials.IndexArrayOffset + i * 2] * 10 + 1),
          vertexSource(ifcItem.LinesIndices[materials.IndexArrayOffset + i * 2] * 10 + 2)
        ),
        new(
          vertexSource(ifcItem.LinesIndices[materials.IndexArrayOffset + i * 2 + 1] * 10),
          vertexSource(ifcItem.LinesIndices[materials.IndexArrayOffset + i * 2 + 1] * 10 + 1),
          vertexSource(ifcItem.LinesIndices[materials.IndexArrayOffset + i * 2 + 1] * 10 + 2)
        ),
        _thickness
      );

      var numPoints = NumPoints - oldNumPoints;
      for (var j = 0; j < numPoints; ++j)
      {
        Indexes.Add((uint) Indexes.Count);
      }
    }

    var surface = new Vimexp.SurfaceDef
    {
      first_face = ic,
      face_count = Indexes.Count / 3 - ic
    };

    data.surfaces.Add(surface);
  }
}
