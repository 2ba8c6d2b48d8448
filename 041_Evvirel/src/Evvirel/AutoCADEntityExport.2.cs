// Rest of AutoCADEntityExport: the AEC base properties that ExportEntityAttributes asks for in
// Architecture, Civil 3D and MEP drawings, missing from both copies (011, 041).
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Evvirel
{
    public sealed partial class AutoCADEntityExport
    {
        /// <summary>
        /// For AEC objects, the style name and the description go under the "AEC" group. Other
        /// entities add nothing. Failures are logged and leave the other properties in place.
        /// </summary>
        private void GetAecBaseProperties(Entity entity, int item_id)
        {
            try
            {
                var aecEntity = entity as Autodesk.Aec.DatabaseServices.Geo;
                if (aecEntity == null)
                    return;

                const string sGroup = "AEC";
                if (!aecEntity.StyleId.IsNull)
                {
                    var style = Export.m_transaction.GetObject(aecEntity.StyleId, OpenMode.ForRead) as Autodesk.Aec.DatabaseServices.DictionaryRecord;
                    if (style != null)
                        base.AddGroupProperty("Style", style.Name, sGroup, item_id);
                }
                if (!string.IsNullOrEmpty(aecEntity.Description))
                    base.AddGroupProperty("Description", aecEntity.Description, sGroup, item_id);
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("Exception occured in GetAecBaseProperties: {0}", ex.ToString());
            }
        }
    }
}
