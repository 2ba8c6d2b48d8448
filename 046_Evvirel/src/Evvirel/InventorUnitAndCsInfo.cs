/*
 * Unit information for the export: units are fixed to centimeters, and the record notes whether
 * the active Inventor view is Y-up or Z-up, judged from the camera's up vector.
 */
using System;

namespace Evvirel
{
    public sealed class InventorUnitAndCsInfo : vimexp.UnitInfo
    {
        public INV_CoordSystem InvCoordinateSystem { get; }

        public InventorUnitAndCsInfo(INV_CoordSystem invCoordinateSystem) : base(vim.Units.Centimeters)
        {
            InvCoordinateSystem = invCoordinateSystem;
        }

        public static InventorUnitAndCsInfo Create(Inventor.ApplicationAddInSite addInSiteObject)
        {
            return new InventorUnitAndCsInfo(GetCoordinateSystem(addInSiteObject));
        }

        public static INV_CoordSystem GetCoordinateSystem(Inventor.ApplicationAddInSite addInSiteObject)
        {
            Inventor.View view = addInSiteObject.Application.ActiveView;
            Inventor.Camera camera = view != null && view.Camera != null ? addInSiteObject.Application.ActiveView.Camera : null;
            if (camera == null) {
                return INV_CoordSystem.Z_UP;
            }
            // Picks Y_UP when the up vector leans more toward Y than Z; for example, up (0,1,0)
            // gives Y_UP. A tie, or no active view or camera, gives Z_UP.
            return Math.Abs(camera.UpVector.Z) < Math.Abs(camera.UpVector.Y) ? INV_CoordSystem.Y_UP : INV_CoordSystem.Z_UP;
        }
    }
}
