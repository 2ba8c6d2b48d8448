namespace Autodesk.ProcessPower.PnP3dObjects
{
    using System;
    using Autodesk.AutoCAD.BoundaryRepresentation;
    using Autodesk.AutoCAD.Runtime;
    using Autodesk.AutoCAD.Geometry;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.ProcessPower.PartsRepository;
    using Exception = Autodesk.AutoCAD.Runtime.Exception;
}
