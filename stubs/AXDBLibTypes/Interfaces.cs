// Stand-in for the COM interfaces of the AutoCAD ObjectDBX type library (AXDBLib) that the coclasses in
// 017_AXDBLib implement. The coclasses declare their members themselves; nothing in the suite calls them
// through these interfaces, so the interfaces carry only what the event plumbing calls.
namespace AXDBLib
{
    using System.Runtime.InteropServices;

    [ComImport, Guid("6F1B2E3A-0D7E-4F44-9C1E-1B8F3C6D0A01"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface AcadObject { }

    [ComImport, Guid("6F1B2E3A-0D7E-4F44-9C1E-1B8F3C6D0A02"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface AcadDictionary : AcadObject { }

    public interface IAcadSpline { }
    public interface AcadSpline : IAcadSpline { }
    public interface IAcadSubDMesh { }
    public interface AcadSubDMesh : IAcadSubDMesh { }
    public interface IAcadSubDMeshEdge { }
    public interface AcadSubDMeshEdge : IAcadSubDMeshEdge { }
    public interface IAcadSubDMeshFace { }
    public interface AcadSubDMeshFace : IAcadSubDMeshFace { }
    public interface IAcadSubDMeshVertex { }
    public interface AcadSubDMeshVertex : IAcadSubDMeshVertex { }
    public interface IAcadSubEntSolidEdge { }
    public interface AcadSubEntSolidEdge : IAcadSubEntSolidEdge { }
    public interface IAcadSubEntSolidFace { }
    public interface AcadSubEntSolidFace : IAcadSubEntSolidFace { }
    public interface IAcadSubEntSolidNode { }
    public interface AcadSubEntSolidNode : IAcadSubEntSolidNode { }
    public interface IAcadSubEntSolidVertex { }
    public interface AcadSubEntSolidVertex : IAcadSubEntSolidVertex { }
    public interface IAcadSubEntity { }
    public interface AcadSubEntity : IAcadSubEntity { }

    /// <summary>Outgoing (source) interface of AcadObject: the object calls Modified on each advised sink.</summary>
    public interface IAcadObjectEvents
    {
        void Modified(AcadObject a);
    }

    public delegate void IAcadObjectEvents_ModifiedEventHandler(AcadObject a);

    /// <summary>Event side of IAcadObjectEvents; the providers subscribe through add_Modified/remove_Modified.</summary>
    public interface IAcadObjectEvents_Event { }

    /// <summary>Outgoing interface of the ObjectDBX document; it declares no events the suite uses.</summary>
    public interface IAxDbDocumentEvents { }

    public interface IAxDbDocumentEvents_Event { }
}
