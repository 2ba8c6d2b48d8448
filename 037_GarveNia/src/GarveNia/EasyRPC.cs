/*
 * Exports one RPC element and shares its mesh across all RPC elements of the same name in a scene.
 * The first element with a given name collects its Revit meshes into a MeshComponent, finishes the
 * element and stores the mesh ids in scene.RpcInfos. Later elements with that name only start a
 * node and finish it with the stored RpcInfo and their own transform.
 */
using vimexp;

namespace GarveNia
{
  internal class EasyRPC
  {
    private Autodesk.Revit.DB.RPCNode rpcNode;
    private Autodesk.Revit.DB.Element element;
    private MeshComponent mc;
    private ElementInfo elementInfo;
    private Scene scene;

    public EasyRPC(Scene _scene, Autodesk.Revit.DB.RPCNode node, Autodesk.Revit.DB.Element _element, ElementInfo _elementInfo)
    {
      rpcNode = node;
      element = _element;
      elementInfo = _elementInfo;
      mc = new MeshComponent();
      scene = _scene;
    }

    /// <summary>
    /// Returns false only when an exception is caught and logged.
    /// </summary>
    public bool ExportRPC()
    {
      try
      {
        string name = element.Name;

        if(scene.RpcInfos.ContainsKey(name))
        {
          RpcInfo rpcinfo;
          scene.RpcInfos.TryGetValue(name, out rpcinfo);

          var transform = rpcNode.GetTransform();

          scene.StartNode(name, "RPC", null, null, out elementInfo.entityId);
          Export.FinishElement(null, null, elementInfo, transform, rpcinfo);
          return true;
        }

        else
        {
          var geoElem = element.get_Geometry(new Autodesk.Revit.DB.Options());
          ExportGeometryElement(geoElem);
          elementInfo.MeshData.mesh = mc;
          scene.StartNode(name, "RPC", null, null, out elementInfo.entityId);
          var meshInfo = Export.FinishElement(null, null, elementInfo, rpcNode.GetTransform());


          scene.RpcInfos.Add(name, new RpcInfo()
          {
            MeshId = meshInfo.MeshId,
            SkinId = meshInfo.SkinId,
            MeshCount = meshInfo.MeshCount,
            Scale = 1.0f,
            mesh_height = 1.0
          });
        }
      }
      catch(System.Exception ex)
      {
        amazon.lib.Log.Write("During Export RPC exception occurred: {0}", ex.ToString());
        return false;
      }
      return true;
    }

    /// <summary>
    /// Instances recurse into their symbol geometry; only Mesh objects are collected, and other
    /// geometry types are skipped.
    /// </summary>
    private void ExportGeometryElement(Autodesk.Revit.DB.GeometryElement gel)
    {
      foreach(Autodesk.Revit.DB.GeometryObject geoObj in gel)
      {
        if(geoObj is Autodesk.Revit.DB.GeometryInstance geoInstance)
        {
          var symbolGeometry = geoInstance.GetSymbolGeometry();
          ExportGeometryElement(symbolGeometry);
        }
        else if(geoObj is Autodesk.Revit.DB.Mesh revMesh)
        {
          ExportRevitMesh(revMesh);
        }
      }
    }

    private void ExportRevitMesh(Autodesk.Revit.DB.Mesh revMesh)
    {
      vim.Vector3d svec3d = new vim.Vector3d();
      SurfaceDef surface = new SurfaceDef();
      // Faces are counted as points divided by three because every triangle adds three unshared
      // points; for example, starting from 30 points, a 4-triangle mesh gives first_face 10 and
      // face_count 42/3 - 10 = 4.
      surface.first_face = mc.NumPoints / 3;

      for(int i = 0; i < revMesh.NumTriangles; i++)
      {
        var triangle = revMesh.get_Triangle(i);
        for(int j = 0; j < 3; j++)
        {
          CommonUtils.ToSVector3d(triangle.get_Vertex(j), ref svec3d, false);

          mc.AddPoint(svec3d.x, svec3d.y, svec3d.z, true);

          // Each point gets its own index, so vertices are never shared between triangles.
          mc.Indexes.Add((uint)(mc.Indexes.Count));
        }
      }

      surface.face_count = mc.NumPoints / 3 - surface.first_face;
      mc.data.surfaces.Add(surface);

      MaterialDesc materialDesc = new MaterialDesc(0f, null);
      // Looks up the material in the document on top of DocumentStack, so the element's document
      // must already be pushed; an id that is not a Material keeps the default description.
      var material = DocumentStack.GetCurrentDocument().GetElement(revMesh.MaterialElementId) as Autodesk.Revit.DB.Material;

      if(material != null)
      {
        materialDesc = new MaterialDesc(material);
      }
      scene.Add(materialDesc);
      var materialId = materialDesc.Id;
      elementInfo.MeshData.AddMaterial(ref materialId);
    }
  }
}
