// Rest of AutoCADScene: the Civil 3D profile-view swap that ExportAutoCADEntity calls, missing from both
// copies (011 MeshExport.cs, 041 AutoCADScene.cs).
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Evvirel
{
    public partial class AutoCADScene
    {
        /// <summary>
        /// A pipe-network part drawn in a profile view is replaced by the network part it shows, so
        /// the part's own geometry and data are exported. Any other entity, or a profile-view part
        /// whose model part cannot be opened, is returned unchanged.
        /// </summary>
        private static Entity CivilProfileVieweInto_Part(Entity entity)
        {
            var profileViewPart = entity as Autodesk.Civil.DatabaseServices.ProfileViewPart;
            if (profileViewPart == null || profileViewPart.ModelPartId.IsNull)
                return entity;
            try
            {
                return Export.m_transaction.GetObject(profileViewPart.ModelPartId, OpenMode.ForRead) as Entity ?? entity;
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("Exception occured in CivilProfileVieweInto_Part: {0}", ex.ToString());
                return entity;
            }
        }
    }
}
