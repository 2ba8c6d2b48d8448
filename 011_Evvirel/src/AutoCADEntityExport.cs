/*
 * Writes attributes for exported items into an EntityStorage. For documents, layers, xrefs, Plant
 * projects and point clouds it writes names and source files. For drawing entities it writes
 * properties taken from the block name, dynamic block properties, block attributes and the layer,
 * plus product-specific sources chosen by Export.CadFamily. The StartEntity overloads open an item
 * in the base EntityExport, attach its attributes and push a path item on the id generator.
 * DoneEntity closes the item and pops the path item, and AbortEntity only pops it, so each
 * StartEntity needs a matching DoneEntity or AbortEntity to keep the path stack balanced. Measures
 * are divided by the unit scale given at construction, squared for areas and cubed for volumes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.Aec.Building.DatabaseServices;
using Autodesk.ProcessPower.PnP3dObjects;
using Autodesk.Aec.Building.ApplicationServices;
using Autodesk.ProcessPower.DataLinks;
using amazon.lib;
using Autodesk.Civil.DatabaseServices;

using Autodesk.Aec.DatabaseServices;
using ralveto.db;
using vim;
using vimexp;
using System.Reflection;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace Evvirel
{
    public sealed partial class AutoCADEntityExport : EntityExport
    {
        /// <summary>
        /// Every call on the generator goes through ?., so a null result from
        /// EvvirelIdGenerator.Create only turns off path tracking.
        /// </summary>
        private readonly EvvirelIdGenerator _evvirelIdGenerator;
        /// <summary>
        /// Divisor from drawing units to exported units: lengths are divided once, areas by its
        /// square and volumes by its cube. With 1000, a length of 2500 becomes 2.5 and an area of
        /// 2,000,000 becomes 2.
        /// </summary>
        private readonly double _unitScale;

        public AutoCADEntityExport(EntityStorage storage, double unitScale) : base(storage)
        {
            _evvirelIdGenerator = EvvirelIdGenerator.Create(storage);
            _unitScale = unitScale;
        }

        public void ExportEntityAttributes(int item_id, LayerTableRecord layer)
        {
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, layer.Name);
        }

        public void ExportEntityAttributes(int item_id, string layer_name)
        {
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, layer_name);
        }

        /// <summary>
        /// Names the item after a Plant project and takes the source file from the current Plant
        /// project. The model hash is added only when a hierarchy builder is given.
        /// </summary>
        public void ExportEntityAttributes(int item_id, string project_name, HierarchyBuilder hierarchyBuilder)
        {
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, project_name);
            storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib, Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject.FileName);
            if (hierarchyBuilder != null)
            {
                ExportModelModifData(item_id, project_name, hierarchyBuilder);
            }
        }
        public void ExportEntityAttributes(int item_id, Document doc, HierarchyBuilder hierarchyBuilder)
        {
            // doc.Name holds the document path: the name attribute gets only the file name, and
            // the source file attribute gets the full value.
            var name = System.IO.Path.GetFileName(doc.Name);
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, name);
            storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib, doc.Name);
            if (hierarchyBuilder != null)
            {
                ExportModelModifData(item_id, name, hierarchyBuilder);
            }
        }

        /// <summary>
        /// Same name and source attributes as the document overload, but built from a plain name
        /// and without the model hash lookup.
        /// </summary>
        public void ExportFakeSceneAttributes(int item_id, string docName)
        {
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, Path.GetFileName(docName));
            storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib, docName);
        }
        public void ExportEntityAttributes(int item_id, BlockTableRecord xref, HierarchyBuilder hierarchyBuilder)
        {
            // Both attributes receive the file name stripped from the xref path, not the full
            // path.
            string name = Path.GetFileName(xref.PathName);
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, Path.GetFileName(name));
            storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib, name);
            if (hierarchyBuilder != null)
            {
                ExportModelModifData(item_id, name, hierarchyBuilder);
            }
        }
        /// <summary>
        /// A point cloud is named after the file it currently has active.
        /// </summary>
        public void ExportEntityAttributes(int item_id, PointCloudEx pcex)
        {
            string name = Path.GetFileName(pcex.ActiveFileName);
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, name);
            storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib, pcex.ActiveFileName);
        }
        private const double scale_mm = 304.8;

        /// <summary>
        /// Tags the item with the hash the hierarchy builder holds for this file. A result of zero
        /// is taken as "no hash", and then no attribute is written.
        /// </summary>
        private void ExportModelModifData(int item_id, string doc_name, HierarchyBuilder hierarchyBuilder)
        {
            // The path is stripped here as well, so callers may pass either a full path or a bare
            // file name.
            string fileName = Path.GetFileName(doc_name);
            ulong hashForFile = hierarchyBuilder.FindHashForFile(fileName);
            if(hashForFile != default(ulong))
            {
                storage.AddAttribute(item_id, EntityAttributes.EvvirelSourceModelHash, hashForFile);
            }
        }

        /// <summary>
        /// Add Atribute entry for a common object. The layer info is texted as a layer.
        /// </summary>
        public void ExportEntityAttributes(int item_id, Entity entity)
        {
            if (ExportStats._sw != null) { long temp = ExportStats._sw.ElapsedMilliseconds; }
            try
            {
                // For Advance Steel, a true result from ExportASProperties ends the export of this
                // entity before any generic property is written.
                if (Export.CadFamily == CadFamily.AdvanceSteel)
                {
                    if (ExportASProperties(entity, item_id))
                    {
                        return;
                    }
                }

                // For Fabrication, the return value of AddFabricationProperies decides whether the
                // generic block, attribute, layer and product steps below are skipped.
                bool skipFurtherProperyExport = false;
                if (Export.CadFamily == CadFamily.Fabrication)
                {
                    skipFurtherProperyExport = AddFabricationProperies(entity, item_id);
                }
                if (!skipFurtherProperyExport)
                {
                    string BlkRefName = "";
                    try
                    {
                        // A block reference is named after its block. Any other entity gets the
                        // name of the block that owns it.
                        BlkRefName = entity is BlockReference ? ((BlockReference)entity).Name : entity.BlockName;
                    }
                    catch (Exception)
                    {
                        // If reading the name throws, the short type name is used instead: the
                        // text after the last dot of the full type name.
                        string[] name = entity.GetType().ToString().Split('.');
                        BlkRefName = name[name.Length - 1];
                    }
                    // Entities owned by model space would all share the model space block name, so
                    // they get their type name instead. For example, a line whose BlockName
                    // contains "model_space" in any case becomes "Line".
                    if (BlkRefName.ToLower().Contains("model_space"))
                    {
                        string[] name = entity.GetType().ToString().Split('.');
                        BlkRefName = name[name.Length - 1];
                    }

                    // The Civil 3D step receives the name chosen so far, and its return value
                    // replaces it.
                    if (Export.CadFamily == CadFamily.Civil3D)
                        BlkRefName = GetCivilEntityProperties(entity, item_id, BlkRefName);

                    // The name is written only after the Civil 3D step, so a name replaced there
                    // is the one that gets stored.
                    ExportPropertyAttributes(item_id, EntityAttributes.NwNameAttrib, BlkRefName);
                    GatherBlockReferenceCustomProps(entity, item_id);
                    GettingAttributes(entity, item_id);
                    // The layer is stored with a null group.
                    AddGroupProperty("AutoCADLayer", entity.Layer, null, item_id);

                    if (Export.CadFamily == CadFamily.Plant3D)
                    {
                        GetPlant3DEntityProperties(entity, item_id);
                    }
                    // AEC base properties apply to Architecture, Civil 3D and MEP, and MEP
                    // entities also get their part data below.
                    if (Export.CadFamily == CadFamily.Architecture || Export.CadFamily == CadFamily.Civil3D || Export.CadFamily == CadFamily.MEP)
                    {
                        GetAecBaseProperties(entity, item_id);
                    }
                    if (Export.CadFamily == CadFamily.MEP)
                    {
                        GetMEPProps(entity, item_id);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure anywhere above ends this entity's property export, but attributes
                // already added stay in storage.
                Log.WriteError("ExportEntityAttributes", ex);
            }
        }

        /// <summary>
        /// Turns every readable property of the entity's runtime type into an attribute in the
        /// "Misk" group. The declared type name selects the adder, and properties of other types
        /// are ignored.
        /// </summary>
        private void AddReflectionProperties(Entity entity, int item_id)
        {
            foreach (PropertyDescriptor propDescs in TypeDescriptor.GetProperties(entity.GetType()))
            {
                // Each property has its own try, so a getter that throws loses only that property.
                try
                {
                    object o = propDescs.GetValue(entity);
                    string propertyGroup = "Misk";
                    if (o == null)
                    {
                        continue;
                    }
                    string propName = propDescs.Name.ToLower();
                    switch (propDescs.PropertyType.Name)
                    {
                        // Doubles are sorted by substrings of the lowercased name, and area is
                        // tested first. A name holding both "area" and "length" is therefore
                        // scaled as an area, and "SurfaceArea" is divided by the squared unit
                        // scale.
                        case "Double":
                            if (propName.Contains("area"))
                            {
                                AddAreaProperty(propDescs.DisplayName, (double)o, propertyGroup, item_id);
                            }
                            else if (propName.Contains("length") || propName.Contains("diameter") || propName.Contains("elevation") || propName.Contains("thickness"))
                            {
                                AddLengthProperty(propDescs.DisplayName, (double)o, propertyGroup, item_id);
                            }
                            else if (propName.Contains("volume"))
                            {
                                AddVolumeProperty(propDescs.DisplayName, (double)o, propertyGroup, item_id);
                            }
                            else
                            {
                                // Doubles that match no measure word are stored unscaled as plain
                                // reals.
                                AddDoubleProperty(propDescs.DisplayName, (double)o, propertyGroup, item_id);
                            }
                            break;
                        case "String":
                            AddGroupProperty(propDescs.DisplayName, (string)o, propertyGroup, item_id);
                            break;
                        case "Point3d":
                            AddPoint3DProperty(propDescs.DisplayName, (Autodesk.AutoCAD.Geometry.Point3d)o, propertyGroup, item_id);
                            break;
                        case "Int32":
                            AddIntProperty(propDescs.DisplayName, (int)o, propertyGroup, item_id);
                            break;
                        case "Boolean":
                            AddBoolProperty(propDescs.DisplayName, (bool)o, propertyGroup, item_id);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteError("During AddReflectionProperies exception occurred", ex);
                }
            }
        }

        private bool ExportASProperties(Entity entity, int item_id)
        {
            return false;
        }

        /// <summary>
        /// Copies a block reference's attribute values into the "Attributes" group, using each tag
        /// as the attribute name. Entities that are not block references add nothing.
        /// </summary>
        private void GettingAttributes(Entity entity, int item_id)
        {
            try
            {
                BlockReference blk_ref = entity as BlockReference;
                if (blk_ref != null)
                {
                    string groupName = "Attributes";
                    foreach (ObjectId objId in blk_ref.AttributeCollection)
                    {
                        // Attribute references are opened through the shared Export.m_transaction,
                        // so that transaction must be open while entities are exported.
                        AttributeReference attRef = (AttributeReference)Export.m_transaction.GetObject(objId, OpenMode.ForRead);
                        // Attributes with a null tag or null text are skipped.
                        if (attRef.Tag != null && attRef.TextString != null)
                        {
                            AddGroupProperty(attRef.Tag, attRef.TextString, groupName, item_id);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("During GettingAttributes exception occurred", ex);
            }
        }

        /// <summary>
        /// Reads catalog part data from the entity's extended objects. Only objects that open as
        /// DictionaryRecord are used, and each record's display name becomes the group for its
        /// fields.
        /// </summary>
        private void GetMEPProps(Entity ent, int item_id)
        {
            try
            {
                ObjectIdCollection idCol = PropertyDataServices.ExtractExtendedObjects(ent.Id);
                foreach (ObjectId objId in idCol)
                {
                    DictionaryRecord dictRec = Export.m_transaction.GetObject(objId, OpenMode.ForRead) as DictionaryRecord;
                    if (dictRec != null)
                    {
                        {
                            PartProperties pp = PartManager.GetPartData(dictRec);
                            foreach (DataField df in pp.DataFields)
                            {
                                // Hidden data fields are not exported. Double, integer and boolean
                                // fields keep their type, and all other types are stored as their
                                // string value.
                                if (df.Visible)
                                {
                                    switch (df.Type)
                                    {
                                        case CatalogDataType.Double:
                                            AddDoubleProperty(df.Name, df.ValueDouble, dictRec.DisplayName, item_id);
                                            break;
                                        case CatalogDataType.Integer:
                                            AddIntProperty(df.Name, df.ValueInteger, dictRec.DisplayName, item_id);
                                            break;
                                        case CatalogDataType.Boolean:
                                            AddBoolProperty(df.Name, df.ValueBoolean, dictRec.DisplayName, item_id);
                                            break;
                                        default:
                                            AddGroupProperty(df.Name, df.ValueString, dictRec.DisplayName, item_id);
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("During GetMEPProps exception occured {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Copies the entity's Plant data link row as text into "Data Properties". It runs only
        /// when the piping project is set and the entity has links.
        /// </summary>
        private void GetP3DPropsFromDataLinkManager(Entity ent, int item_id)
        {
            try
            {
                // Export.hierarchyBuilder is cast to the Plant builder. If it is another type, the
                // cast throws, and the catch below logs it, so no link data is added.
                if (((P3D_Hierarchy_Builder)Export.hierarchyBuilder).PipingProject != null)
                {
                    DataLinksManager dataLinksManager = ((P3D_Hierarchy_Builder)Export.hierarchyBuilder).PipingProject.DataLinksManager;
                    if (dataLinksManager.HasLinks(ent.ObjectId))
                    {
                        // The entity's row id is looked up, and every property name and value of
                        // that row is written as text.
                        int pRowId = dataLinksManager.FindAcPpRowId(ent.ObjectId);
                        foreach (KeyValuePair<string, string> p in dataLinksManager.GetAllProperties(pRowId, true))
                        {
                            string group = "Data Properties";
                            AddGroupProperty(p.Key, p.Value, group, item_id);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception occured in GetP3DPropsFromDataLinkManager: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Adds data link properties first. Then, for Plant parts only, adds the part size
        /// properties, grouped by property name.
        /// </summary>
        private void GetPlant3DEntityProperties(Entity ent, int item_id)
        {
            try
            {
                GetP3DPropsFromDataLinkManager(ent, item_id);
                var part = ent as Autodesk.ProcessPower.PnP3dObjects.Part;
                // Entities that are not Plant parts stop here, after their data link properties.
                if (part == null) return;
                foreach (string propertyName in part.PartSizeProperties.PropNames)
                {
                    var pValue = part.PartSizeProperties.PropValue(propertyName);

                    if (pValue != null)
                    {
                        string group;
                        // Known names pick a group, for example "Size" goes to "Plant 3D",
                        // "Material" to "Part Data" and "LineNumberTag" to "Tag". Any other name
                        // goes to "Part Geometry".
                        switch (propertyName)
                        {
                            case "Class":
                            case "Spec":
                            case "Size":
                                group = "Plant 3D";
                                break;
                            case "Tag":
                            case "LineNumberTag":
                                group = "Tag";
                                break;
                            case "MaterialClass":
                            case "Material":
                            case "MaterialCode":
                                group = "Part Data";
                                break;
                            default:
                                group = "Part Geometry";
                                break;
                        }

                        // The runtime type of the value picks the stored type. Doubles are stored
                        // as unscaled reals, ints are widened to long, and anything else is stored
                        // through ToString.
                        if (pValue is double value)
                            AddTypedGroupProperty(propertyName, value, group, item_id, AttribBase.ValueType.Real);
                        else if (pValue is string sValue)
                            AddTypedGroupProperty(propertyName, sValue, group, item_id, AttribBase.ValueType.Text);
                        else if (pValue is int iValue)
                            AddTypedGroupProperty(propertyName, (long)iValue, group, item_id, AttribBase.ValueType.Integer);
                        else
                            AddGroupProperty(propertyName, pValue.ToString(), group, item_id);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception occured in GetPlant3DEntityProperies: {0}", ex.ToString());
            }
        }
        
        /// <summary>
        /// Start and end are located at the alignment's starting and ending stations.
        /// </summary>
        private void AddSomeAlignmentProps(Alignment alignment, string group, int itemId)
        {
            // The easting and northing of the start and end stations are taken at offset 0, on the
            // alignment itself. They are written as text with the default number format.
            double startEasting = 0, startNorthing = 0, endEasting = 0, endNorthing = 0;
            alignment.PointLocation(alignment.StartingStation, 0, ref startEasting, ref startNorthing);
            alignment.PointLocation(alignment.EndingStation, 0, ref endEasting, ref endNorthing);
            AddGroupProperty("Pipe Start Easting", startEasting.ToString(),
                group, itemId);
            AddGroupProperty("Pipe Start Northing", startNorthing.ToString(),
                group, itemId);
            AddGroupProperty("Pipe End Easting", endEasting.ToString(),
                group, itemId);
            AddGroupProperty("Pipe End Northing", endNorthing.ToString(),
                group, itemId);
        }

        /// <summary>
        /// Formats a bearing in radians as direction letters with degrees, minutes and seconds. For
        /// π/4: degrees is 45, the letters are "N" and "E", and 45×3600 = 162000 leaves 0 after the
        /// modulo. The result is N45° 0' 0" E.
        /// </summary>
        private string BearingToString(double bearing)
        {
            var degrees = 180 * bearing / Math.PI;
            string longit = degrees >= 0 ? "N" : "S";
            string latit = Math.Abs(degrees) > 90 ? "W" : "E";
            degrees = (degrees < 0) && (degrees > -90) ? degrees + 90 : degrees;
            // The angle is turned into whole arc seconds, and the modulo keeps only the part below
            // one degree. That part is then split into minutes (sec) and leftover seconds
            // (intDeg).
            int intDeg = (int)Math.Round((degrees * 3600));
            intDeg = Math.Abs(intDeg % 3600);
            var sec = intDeg / 60;
            intDeg = intDeg % 60;
            degrees = Math.Abs(degrees) > 90 ? Math.Abs(degrees) - 90 : Math.Abs(degrees);

            return String.Format("{0}{1}° {2}' {3}\" {4}", longit, (int)degrees, sec, intDeg, latit);
        }
        
        
        /// <summary>
        /// Writes a Civil part's style, network, type, subtype, description and size name into
        /// "Part Data", followed by every catalog field that has a non-null value.
        /// </summary>
        private void GettingPartData(Autodesk.Civil.DatabaseServices.Part part, int itemId)
        {
            try
            {
                PartDataRecord partData = part.PartData;
                string gr = "Part Data";
                AddGroupProperty("Style", part.StyleName, gr, itemId);
                AddGroupProperty("Network", part.NetworkName, gr, itemId);
                AddGroupProperty("Part Type", part.PartType.ToString(), gr, itemId);
                AddGroupProperty("Part Subtype", part.PartSubType.ToString(), gr, itemId);
                AddGroupProperty("Part Description", part.PartDescription, gr, itemId);
                // The size name has its own empty catch, so if it cannot be read only that field
                // is lost.
                try
                {
                    AddGroupProperty("Part Size Name", part.PartSizeName, gr, itemId);
                }
                catch (Exception) { }

                foreach (PartDataField PDF in partData.GetAllDataFields())
                {
                    // A field is labelled by its description, or by its name when the description
                    // is null or empty.
                    string label = string.IsNullOrEmpty(PDF.Description) ? PDF.Name : PDF.Description;

                    if (PDF.Value != null)
                    {
                        // Real catalog values are treated as lengths and divided by the unit
                        // scale. Other types are stored as text.
                        if (PDF.DataType == PartCatalogDataType.datatype_real)
                        {
                            AddLengthProperty(label, (double)PDF.Value, gr, itemId);
                        }
                        else
                        {
                            AddGroupProperty(label, PDF.Value.ToString(), gr, itemId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception occured in GettingPartData: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Splits a point into three Length attributes with " X", " Y" and " Z" appended to the
        /// name, each divided by the unit scale.
        /// </summary>
        private void AddPoint3DProperty(string attribName, Autodesk.AutoCAD.Geometry.Point3d value, string groupName, int itemId)
        {
            AddTypedGroupProperty(attribName + " X", value.X / _unitScale, groupName, itemId, AttribBase.ValueType.Length);
            AddTypedGroupProperty(attribName + " Y", value.Y / _unitScale, groupName, itemId, AttribBase.ValueType.Length);
            AddTypedGroupProperty(attribName + " Z", value.Z / _unitScale, groupName, itemId, AttribBase.ValueType.Length);
        }

        private void AddLengthProperty(string attribName, double value, string groupName, int itemId)
        {
            value /= _unitScale;
            AddTypedGroupProperty(attribName, value, groupName, itemId, AttribBase.ValueType.Length);
        }

        private void AddAreaProperty(string attribName, double value, string groupName, int itemId)
        {
            value /= (_unitScale * _unitScale);
            AddTypedGroupProperty(attribName, value, groupName, itemId, AttribBase.ValueType.Area);
        }
        
        private void AddVolumeProperty(string attribName, double value, string groupName, int itemId)
        {
            value /= (_unitScale * _unitScale * _unitScale);
            AddTypedGroupProperty(attribName, value, groupName, itemId, AttribBase.ValueType.Volume);
        }

        private void AddIntProperty(string attribName, int value, string groupName, int itemId)
        {
            AddTypedGroupProperty(attribName, (long)value, groupName, itemId, AttribBase.ValueType.Integer);
        }

        /// <summary>
        /// Fills the storage's shared temporary attribute, which is overwritten on every call, so
        /// all fields are set before AddAttribute. Only display names are set, and the value is
        /// stored as YesNo with 1 for true and 0 for false.
        /// </summary>
        private void AddBoolProperty(string sname, bool bval, string sgroup, int item_id)
        {
            AttribBase attrib = storage.TempAttrib;
            attrib.category_display_name = sgroup;
            attrib.category_name = null;
            attrib.display_name = sname;
            attrib.name = null;
            attrib.value_type = (int)AttribBase.ValueType.YesNo;

            storage.AddAttribute(item_id, attrib, (long)(bval ? 1 : 0));
        }

        /// <summary>
        /// No unit scaling here: the value is stored as a plain real.
        /// </summary>
        private void AddDoubleProperty(string attribName, double value, string groupName, int itemId)
        {
            AddTypedGroupProperty(attribName, value, groupName, itemId, AttribBase.ValueType.Real);
        }

        private void ExportPropertyAttributes(int itemId, AttribBase att, string pValue)
        {
            storage.AddAttribute(itemId, att, pValue);
        }
        
        /// <summary>
        /// Copies a block reference's dynamic properties into the "Custom" group.
        /// </summary>
        private void GatherBlockReferenceCustomProps(Entity ent, int item_id)
        {
            try
            {
                BlockReference blk_ref = ent as BlockReference;
                if (blk_ref != null)
                {
                    DynamicBlockReferencePropertyCollection dynPropCol = blk_ref.DynamicBlockReferencePropertyCollection;
                    {
                        foreach (DynamicBlockReferenceProperty dynProp in dynPropCol)
                        {
                            object val = dynProp.Value;
                            if (val is double)
                            {
                                double value = (double)val;
                                double temp;
                                // Distances are divided by the unit scale and areas by its square,
                                // and every other double is stored unchanged. With a scale of
                                // 1000, a distance of 1500 is stored as 1.5 of type Length.
                                switch (dynProp.UnitsType)
                                {
                                    case DynamicBlockReferencePropertyUnitsType.Distance:
                                        temp = value / _unitScale;
                                        break;
                                    case DynamicBlockReferencePropertyUnitsType.Area:
                                        temp = value / (_unitScale * _unitScale);
                                        break;
                                    default:
                                        temp = value;
                                        break;
                                }
                                double temp2 = temp;
                                AttribBase.ValueType format;
                                // The stored type follows the same units: Length, Area, or Real
                                // for the rest.
                                switch (dynProp.UnitsType)
                                {
                                    case DynamicBlockReferencePropertyUnitsType.Distance:
                                        format = AttribBase.ValueType.Length;
                                        break;
                                    case DynamicBlockReferencePropertyUnitsType.Area:
                                        format = AttribBase.ValueType.Area;
                                        break;
                                    default:
                                        format = AttribBase.ValueType.Real;
                                        break;
                                }
                                AttribBase.ValueType valueType = format;
                                AddTypedGroupProperty(dynProp.PropertyName, temp2, "Custom", item_id, valueType);
                            }
                            else
                            {
                                // Values that are not doubles are stored as text.
                                AddGroupProperty(dynProp.PropertyName, dynProp.Value.ToString(), "Custom", item_id);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception occured in ObjectPropertyManagerPropertyUtility: {0}", ex.ToString());
            }
        }

        public static AutoCADEntityExport Create(EntityStorage storage, double unitScale)
        {
            return new AutoCADEntityExport(storage, unitScale);
        }

        /// <summary>
        /// These overloads hide the base StartEntity with new, so a call made through an
        /// EntityExport reference runs the base version and skips the attributes and the path push.
        /// Each one opens an item, writes its attributes, then pushes a path item for it.
        /// </summary>
        public new int StartEntity(string layer_name)
        {
            int item_id = base.StartEntity();
            ExportEntityAttributes(item_id, layer_name);
            _evvirelIdGenerator?.PushPathItemFor(item_id, layer_name);
            return item_id;
        }
        public new int StartEntity(LayerTableRecord layer)
        {
            int item_id = base.StartEntity();
            ExportEntityAttributes(item_id, layer);
            _evvirelIdGenerator?.PushPathItemFor(item_id, layer);
            return item_id;
        }
        public new int StartEntity(Entity entity)
        {
            // For an entity, the current scene, if there is one, records a layer event before the
            // item is opened.
            Export.sceneManager.CurrentScene?.CreateEventForLayer();
            int item_id = base.StartEntity();
            ExportEntityAttributes(item_id, entity);
            _evvirelIdGenerator?.PushPathItemFor(item_id, entity);
            return item_id;
        }
        public void StoreLevels(string gridSystemName, LevelDefCollection levels, GridDefCollection grids)
        {
            storage.AddLevelsGrids(gridSystemName, levels, grids);
        }
        /// <summary>
        /// The item is closed in the base export before its path item is popped.
        /// </summary>
        public new void DoneEntity()
        {
            base.DoneEntity();
            _evvirelIdGenerator?.PopPathItem();
        }
        /// <summary>
        /// Pops the path item without calling base.DoneEntity.
        /// </summary>
        public void AbortEntity()
        {
            _evvirelIdGenerator?.PopPathItem();
        }
    }
}
