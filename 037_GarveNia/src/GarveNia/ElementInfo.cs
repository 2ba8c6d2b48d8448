using Autodesk.Revit.DB;
using ralveto.db;
using vim;
using vimexp;

namespace GarveNia
{
  internal class ElementInfo : vimexp.ElementInfo
  {
    internal RevitMeshData MeshData { get; set; } = new RevitMeshData();

    internal ElementInfo(ElementInfo.Flags info, ElementId elementId, ElementInfo parentElemInfo = null, string name = null) : base(info)
    {
      Path = GetEntityPath(elementId, parentElemInfo, name);
    }

    internal ElementInfo(ElementInfo.Flags info, ElementId elementId, string ifcGuid, ElementInfo parentElemInfo = null, string name = null) : base(info)
    {
      Path = GetEntityPath(elementId, parentElemInfo, name, ifcGuid);
    }

    // Count instances going to be exported for this element.
    internal int InstancesCount { get; set; }
    // all instances of this element should be filed with this one
    /// <summary>
    /// If element does not have a mesh data, and it has instances, we assign the first
    /// instance ID to it, then let that instance to have the geometry.
    /// </summary>
    internal Autodesk.Revit.DB.ElementId NoMeshInstanceId { get; set; }
    // If element has no mesh data, keep its instance transform, so the instance with mesh can use it
    internal Transform InstanceTransform { get; set; }
    internal static Transform ElementTransform => null;

    internal EntityPath Path { get;  }

    internal bool Proceeded { get; set; }

    internal bool RevitLinkInstance
    {
      get
      {
        // Both null and InvalidElementId mean the element is not a link instance.
        return RevitLinkElementId != null && RevitLinkElementId != ElementId.InvalidElementId;
      }
    }

    internal ElementId RevitLinkElementId { get; set; }

    internal bool HasGeometry { get; set; }

    internal bool HasRpc { get; set; }

    internal bool InstanceExists { get; set; }

    internal bool IsComposite => MeshData?.IsComposite ?? false;

    private static EntityPath GetEntityPath(ElementId elementId, ElementInfo parentElemInfo, string name, string ifcGuid = null)
    {
      // An IFC guid, when present, replaces the element id; a null id becomes "-1".
      var autodeskId = string.IsNullOrEmpty(ifcGuid) ? elementId?.IntegerValue.ToString() ?? "-1" : ifcGuid;

      // A child path extends its parent's; a name, if given, is used instead of the id.
      if(parentElemInfo?.Path != null)
      {
        if(!string.IsNullOrEmpty(name))
        {
          return parentElemInfo.Path.AppendName(name);
        }

        return parentElemInfo.Path.AppendAuthoringToolId(autodeskId);
      }

      if(!string.IsNullOrEmpty(name))
      {
        return EntityPath.CreateFromName(name);
      }

      return EntityPath.CreateFromAuthoringToolId(autodeskId);
    }
  }
}
