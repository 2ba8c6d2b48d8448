// Rest of AutoCADEntityExport: members ExportEntityAttributes calls that are missing from both copies
// (011, 041): the AEC base properties, the Civil 3D properties and the Fabrication properties.
using System;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using ralveto.db;
using vim;
using vimexp;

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

        /// <summary>
        /// Civil 3D objects: an alignment adds its start/end coordinates, a pipe-network part its part
        /// data (the helpers above), and a named Civil object's name replaces the type name. Anything
        /// else keeps the name passed in.
        /// </summary>
        private string GetCivilEntityProperties(Entity entity, int item_id, string sType)
        {
            try
            {
                var alignment = entity as Autodesk.Civil.DatabaseServices.Alignment;
                if (alignment != null)
                {
                    this.AddSomeAlignmentProps(alignment, "Alignment", item_id);
                    return string.IsNullOrEmpty(alignment.Name) ? sType : alignment.Name;
                }
                var part = entity as Autodesk.Civil.DatabaseServices.Part;
                if (part != null)
                {
                    this.GettingPartData(part, item_id);
                    return string.IsNullOrEmpty(part.Name) ? sType : part.Name;
                }
                var surface = entity as Autodesk.Civil.DatabaseServices.TinSurface;
                if (surface != null && !string.IsNullOrEmpty(surface.Name))
                    return surface.Name;
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("Exception occured in GetCivilEntityProperties: {0}", ex.ToString());
            }
            return sType;
        }

        /// <summary>
        /// Fabrication (CADmep) items, through the Fabrication API the plug-in loads at start
        /// (FabricationAPI.dll): the item behind the entity's handle gives its name and its simple
        /// public properties under "Fabrication". False when the API is not loaded or the entity is
        /// not a fabrication item, so the generic properties are exported instead.
        /// </summary>
        private bool AddFabricationProperies(Entity entity, int item_id)
        {
            try
            {
                var api = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "FabricationAPI");
                var job = api?.GetType("Autodesk.Fabrication.Job");
                var find = job?.GetMethod("GetFabricationItemFromACADHandle", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                var item = find?.Invoke(null, new object[] { entity.Handle.ToString() });
                if (item == null)
                    return false;

                const string sGroup = "Fabrication";
                foreach (var prop in item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (prop.GetIndexParameters().Length != 0)
                        continue;
                    var type = prop.PropertyType;
                    if (!(type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)))
                        continue;
                    object value;
                    try { value = prop.GetValue(item, null); }
                    catch (Exception) { continue; }
                    if (value != null)
                        base.AddGroupProperty(prop.Name, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), sGroup, item_id);
                }
                var name = item.GetType().GetProperty("Name")?.GetValue(item, null) as string;
                this.ExportPropertyAttributes(item_id, EntityAttributes.NwNameAttrib, string.IsNullOrEmpty(name) ? entity.GetType().Name : name);
                base.AddGroupProperty("AutoCADLayer", entity.Layer, null, item_id);
                return true;
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("Exception occured in AddFabricationProperies: {0}", ex.ToString());
                return false;
            }
        }
    }
}
