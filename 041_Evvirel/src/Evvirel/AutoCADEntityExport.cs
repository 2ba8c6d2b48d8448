/*
 * Writes AutoCAD-family drawing entities into an EntityStorage as attribute records: names, source
 * file names, a source-model hash and property sets chosen by the active CAD family (Advance
 * Steel, Fabrication, Civil 3D, Plant 3D, AEC/MEP). StartEntity opens a storage entity, writes its
 * attributes and pushes a path item onto the id generator, and DoneEntity or AbortEntity pops that
 * item, so each StartEntity must be matched by exactly one of them. Lengths, areas and volumes are
 * divided by the unit scale, its square or its cube before they are stored. The static Export
 * state (CadFamily, m_transaction, hierarchyBuilder, sceneManager) must be set before entities are
 * exported. Most property readers catch and log their own exceptions, so one failing source leaves
 * the attributes already written in place.
 */
using amazon.lib;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using ralveto.db;
using vim;
using vimexp;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Evvirel
{
    public sealed partial class AutoCADEntityExport : EntityExport
    {
        private const double scale_mm = 304.8;
        /// <summary>
        /// Tracks the path of the entity currently open. Every use goes through ?., so a null
        /// generator only turns path tracking off and leaves the export itself unchanged.
        /// </summary>
        private readonly EvvirelIdGenerator _evvirelIdGenerator;
        /// <summary>
        /// Drawing units per output unit. Lengths are divided by it, areas by its square and
        /// volumes by its cube: with 1000, a length of 2500 becomes 2.5 and an area of 2,000,000
        /// becomes 2.
        /// </summary>
        private readonly double _unitScale;

        /// <summary>
        /// The id generator is built from the same storage that receives the attributes, so both
        /// refer to the same entity ids.
        /// </summary>
        public AutoCADEntityExport(EntityStorage storage, double unitScale) : base(storage)
        {
            _evvirelIdGenerator = EvvirelIdGenerator.Create(storage);
            _unitScale = unitScale;
        }

        /// <summary>
        /// A layer record gets only a name attribute, with no source file and no model hash.
        /// </summary>
        public void ExportEntityAttributes(int item_id, LayerTableRecord layer)
        {
            this.storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, layer.Name);
        }

        public void ExportEntityAttributes(int item_id, string layer_name)
        {
            this.storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, layer_name);
        }

        /// <summary>
        /// The name comes from the caller, and the source file is the current Plant project's file.
        /// The model hash is looked up only when a hierarchy builder is given.
        /// </summary>
        public void ExportEntityAttributes(int item_id, string project_name, HierarchyBuilder hierarchyBuilder)
        {
            this.storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, project_name);
            this.storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib, Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject.FileName);

            if (hierarchyBuilder != null)
            {
                this.ExportModelModifData(item_id, project_name, hierarchyBuilder);
            }
        }

        /// <summary>
        /// The name attribute holds the file part of the document path, and the source attribute
        /// holds the full path, so "C:\models\site.dwg" gives "site.dwg" and the whole path.
        /// </summary>
        public void ExportEntityAttributes(int item_id, Autodesk.AutoCAD.ApplicationServices.Document doc, HierarchyBuilder hierarchyBuilder)
        {
            var sName = Path.GetFileName(doc.Name);
            this.storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, sName);
            this.storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib, doc.Name);

            if (hierarchyBuilder != null)
            {
                // Only the file name is passed on, because the hash lookup is keyed by file name.
                this.ExportModelModifData(item_id, sName, hierarchyBuilder);
            }
        }

        /// <summary>
        /// Writes the same name and source pair as a document but never looks up a model hash.
        /// </summary>
        public void ExportFakeSceneAttributes(int item_id, string docName)
        {
            this.storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, Path.GetFileName(docName));
            this.storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib, docName);
        }

        /// <summary>
        /// sName is already the file part of the xref's PathName, so both the name and the source
        /// attribute get the file name, not the full path.
        /// </summary>
        public void ExportEntityAttributes(int item_id, BlockTableRecord xref, HierarchyBuilder hierarchyBuilder)
        {
            var sName = Path.GetFileName(xref.PathName);
            this.storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, Path.GetFileName(sName));
            this.storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib, sName);

            if (hierarchyBuilder != null)
            {
                this.ExportModelModifData(item_id, sName, hierarchyBuilder);
            }
        }

        /// <summary>
        /// Uses the point cloud's active file, with the file part as name and the full path as
        /// source.
        /// </summary>
        public void ExportEntityAttributes(int item_id, PointCloudEx pcex)
        {
            var sName = Path.GetFileName(pcex.ActiveFileName);
            this.storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, sName);
            this.storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib, pcex.ActiveFileName);
        }

        /// <summary>
        /// Finds the hierarchy builder's hash for the file. A hash of zero is treated as no match,
        /// and then no hash attribute is written.
        /// </summary>
        private void ExportModelModifData(int item_id, string doc_name, HierarchyBuilder hierarchyBuilder)
        {
            var file_name = Path.GetFileName(doc_name);
            var document_hash = hierarchyBuilder.FindHashForFile(file_name);

            if (document_hash != 0)
            {
                this.storage.AddAttribute(item_id, EntityAttributes.EvvirelSourceModelHash, document_hash);
            }
        }

        /// <summary>
        /// Main per-entity exporter. Advance Steel objects that are recognised stop here after
        /// their own property set; Fabrication may replace the generic path. Otherwise the entity
        /// gets a display name, block custom properties, block attributes, its layer and properties
        /// for its CAD family. The outer catch logs, and any attributes already written stay on the
        /// entity.
        /// </summary>
        public void ExportEntityAttributes(int item_id, Entity entity)
        {
            var stat = ExportStats._sw;
            if (stat != null)
            {
                var time = stat.ElapsedMilliseconds;
            }

            try
            {
                // When ExportASProperties returns true, the method returns at once, so Advance
                // Steel elements never get the generic name, layer or block attributes.
                if (Export.CadFamily == CadFamily.AdvanceSteel)
                {
                    if (this.ExportASProperties(entity, item_id))
                        return;
                }

                var hasExportedFabricationProperties = false;
                // A Fabrication item that exports its own properties skips the whole generic block
                // below.
                if (Export.CadFamily == CadFamily.Fabrication)
                {
                    hasExportedFabricationProperties = AddFabricationProperies(entity, item_id);
                }

                if (!hasExportedFabricationProperties)
                {
                    string sType = "";
                    // A BlockReference is named after its block, and any other entity after its
                    // owning block. If reading the name throws, the short CLR type name is used,
                    // e.g. "Autodesk.AutoCAD.DatabaseServices.Line" becomes "Line".
                    try
                    {
                        sType = (entity is BlockReference ? ((BlockReference)entity).Name : entity.BlockName);
                    }
                    catch (Exception)
                    {
                        var type_splits = entity.GetType().ToString().Split('.');
                        sType = type_splits[type_splits.Length - 1];
                    }
                    // Entities owned straight by model space report the model-space block as their
                    // block name, which would tell them apart poorly, so they get the CLR type
                    // name instead. The test ignores case.
                    if (sType.ToLower().Contains("model_space"))
                    {
                        var type_splits = entity.GetType().ToString().Split('.');
                        sType = type_splits[type_splits.Length - 1];
                    }

                    // Civil 3D may replace the resolved name with one taken from the Civil object,
                    // so this runs before the name attribute is written.
                    if (Export.CadFamily == CadFamily.Civil3D)
                    {
                        sType = GetCivilEntityProperties(entity, item_id, sType);
                    }

                    // The name attribute is written only after every rule that may change sType
                    // has run.
                    this.ExportPropertyAttributes(item_id, EntityAttributes.NwNameAttrib, sType);
                    //gathering custom props
                    this.GatherBlockReferenceCustomProps(entity, item_id);
                    // Runs after the dynamic-block custom properties, and adds the block's
                    // attribute tags in a group of their own.
                    this.GettingAttributes(entity, item_id);
                    // The layer name is written with a null group.
                    base.AddGroupProperty("AutoCADLayer", entity.Layer, null, item_id);
                    if (Export.CadFamily == CadFamily.Plant3D)
                    {
                        GetPlant3DEntityProperties(entity, item_id);
                    }
                    // Architecture, Civil 3D and MEP share the AEC base properties. MEP then also
                    // gets part-catalog data from GetMEPProps.
                    if (Export.CadFamily == CadFamily.Architecture ||
                        Export.CadFamily == CadFamily.Civil3D ||
                        Export.CadFamily == CadFamily.MEP
                        )
                    {
                        this.GetAecBaseProperties(entity, item_id);
                    }
                    if (Export.CadFamily == CadFamily.MEP)
                    {
                        this.GetMEPProps(entity, item_id);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged without rethrowing, so one bad entity does not end the export of the
                // rest.
                amazon.lib.Log.WriteError("ExportEntityAttributes", ex);
            }
        }

        //attempt to gather all the given Entity Props
        private void AddReflectionProperties(Entity entity, int item_id)
        {
            // Reads every public property through TypeDescriptor and writes them to the group
            // "Misk". Values are typed by the property's CLR type name; null values and types not
            // listed in the switch are skipped. Each property has its own try, so one getter that
            // throws loses only that property.
            foreach (PropertyDescriptor propDesc in TypeDescriptor.GetProperties(entity.GetType()))
            {
                try
                { 
                    object val = propDesc.GetValue(entity);
                    string groupName = "Misk";
                    if (val == null)
                        continue;
                    string type = propDesc.PropertyType.Name;
                    string propertyName = propDesc.Name.ToLower();
                    switch (type)
                    {
                        case "Double":
                            {
                                // Doubles are sorted by substring of the lower-cased name, in this
                                // order: "area" first, then length, diameter, elevation or
                                // thickness, then "volume". So "SurfaceArea" is stored as an area,
                                // scaled by the square of the unit scale, and "Rotation" is stored
                                // as a plain double.
                                if (propertyName.Contains("area"))
                                    this.AddAreaProperty(propDesc.DisplayName, (double)val, groupName, item_id);
                                else  if (propertyName.Contains("length") ||
                                        propertyName.Contains("diameter") ||
                                        propertyName.Contains("elevation") ||
                                        propertyName.Contains("thickness"))
                                    this.AddLengthProperty(propDesc.DisplayName, (double)val, groupName, item_id);
                                else if (propertyName.Contains("volume"))
                                    this.AddVolumeProperty(propDesc.DisplayName, (double)val, groupName, item_id);
                                else
                                    this.AddDoubleProperty(propDesc.DisplayName, (double)val, groupName, item_id);
                                break;
                            }
                        case "String":
                            {
                                this.AddGroupProperty(propDesc.DisplayName, (string)val, groupName, item_id);
                                break;
                            }
                        case "Point3d":
                            {
                                this.AddPoint3DProperty(propDesc.DisplayName, (Point3d)val, groupName, item_id);
                                break;
                            }
                        case "Int32":
                            {
                                this.AddIntProperty(propDesc.DisplayName, (int)val, groupName, item_id);
                                break;
                            }
                        case "Boolean":
                            {
                                this.AddBoolProperty(propDesc.DisplayName, (bool)val, groupName, item_id);
                                break;
                            }
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteError("During AddReflectionProperies exception occurred", ex);
                }
            }
        }

        /// <summary>
        /// Returns true only when the Advance Steel filer object is an AtomicElement; the caller
        /// then writes nothing more. It writes the shared element fields first and then the groups
        /// for each matched subtype.
        /// </summary>
        private bool ExportASProperties(Entity entity, int item_id)
        {
            var filer_object = ASExport.GetFilerObject(entity);
            if (filer_object != null && filer_object is Autodesk.AdvanceSteel.ConstructionTypes.AtomicElement)
            {
                var ase = filer_object as Autodesk.AdvanceSteel.ConstructionTypes.AtomicElement;
                int weight = 0;
                // GetName takes its weight argument by ref, so a local has to be passed.
                var nw_name = ase.GetName(ref weight);
                this.ExportPropertyAttributes(item_id, EntityAttributes.NwNameAttrib, nw_name);
                this.ExportPropertyAttributes(item_id, EntityAttributes.NwTypeAttrib, ase.Type().ToString());

                // Reads user attributes at indices 0 to AssemblyUsedForNumbering − 1, so a value
                // of 3 writes "User Attribute 0", "User Attribute 1" and "User Attribute 2".
                for (var i = 0; i < ase.AssemblyUsedForNumbering; ++i)
                {
                    var atribute = ase.GetUserAttribute(i);
                    base.AddGroupProperty($"User Attribute {i}", atribute, "User attributes", item_id);
                }

                // A level is optional. When there is one, its main plane height comes back through
                // an out parameter and is stored as a scaled length with no group.
                var ase_level = ase.GetLevel();
                if (ase_level != null)
                {
                    double level;
                    ase_level.CalculateMainPlaneHeight(out level);
                    this.AddLengthProperty($"Level", level, null, item_id);
                }

                var sGroup = "Material";
                base.AddGroupProperty("Material", ase.Material, sGroup, item_id);
                base.AddGroupProperty("Material Description", ase.MaterialDescription, sGroup, item_id);
                base.AddGroupProperty("Coating", ase.Coating, sGroup, item_id);
                base.AddGroupProperty("Coating Description", ase.CoatingDescription, sGroup, item_id);

                sGroup = "Part";
                // Assembly is written with a null group, but the following part numbers use sGroup
                // "Part".
                base.AddGroupProperty("Assembly", ase.Assembly, null, item_id);
                base.AddGroupProperty("MainPartNumber", ase.MainPartNumber, sGroup, item_id);
                base.AddGroupProperty("MainPartPrefix", ase.MainPartPrefix, sGroup, item_id);
                base.AddGroupProperty("PreliminaryPartNumber", ase.PreliminaryPartNumber, sGroup, item_id);
                base.AddGroupProperty("Preliminary Part Prefix", ase.PreliminaryPartPrefix, sGroup, item_id);
                base.AddGroupProperty("Single Part Number", ase.SinglePartNumber, sGroup, item_id);
                base.AddGroupProperty("Single Part Prefix", ase.SinglePartPrefix, sGroup, item_id);
                base.AddGroupProperty("ItemNumber", ase.ItemNumber, sGroup, item_id);

                sGroup = "Note";
                base.AddGroupProperty("Role", ase.Role, sGroup, item_id);
                base.AddGroupProperty("Role Description", ase.RoleDescription, sGroup, item_id);
                base.AddGroupProperty("Pure Role", ase.PureRole, sGroup, item_id);
                this.AddIntProperty("ReprMode", ase.ReprMode, sGroup, item_id);
                base.AddGroupProperty("Note", ase.Note, sGroup, item_id);

                this.AddDoubleProperty("Specific Gravity", ase.SpecificGravity, null, item_id);
                base.AddGroupProperty("Denotation", ase.Denotation, null, item_id);
                this.AddVolumeProperty("Volume", ase.Volume, null, item_id);
                ase.GetLevel();

                // Each "as" cast is tested on its own, so an object that matches more than one of
                // these types gets every matching group.
                var beam = filer_object as Autodesk.AdvanceSteel.Modelling.Beam;
                var plate = filer_object as Autodesk.AdvanceSteel.Modelling.Plate;
                var finit = filer_object as Autodesk.AdvanceSteel.Modelling.FinitRectScrewBoltPattern;
                var boltPattern = filer_object as Autodesk.AdvanceSteel.Modelling.ScrewBoltPattern;
                var anchorPattern = filer_object as Autodesk.AdvanceSteel.Modelling.AnchorPattern;
                var specialPart = filer_object as Autodesk.AdvanceSteel.Modelling.SpecialPart;

                if (beam != null)
                {
                    sGroup = "Beam";
                    base.AddGroupProperty("Approval Comment", beam.ApprovalComment, sGroup, item_id);
                    base.AddGroupProperty("Delivery Date", beam.DeliveryDate, sGroup, item_id);
                    base.AddGroupProperty("Profil Name", beam.ProfName, "Profil", item_id);
                    base.AddGroupProperty("Section Name", beam.ProfSectionName, "Profil", item_id);
                    base.AddGroupProperty("Section Type", beam.ProfSectionType, "Profil", item_id);
                    this.AddLengthProperty("Sys Length", beam.SysLength, sGroup, item_id);
                    this.AddDoubleProperty("Angle", beam.Angle, sGroup, item_id);
                    base.AddGroupProperty("Carrier", beam.Carrier, sGroup, item_id);
                    this.AddBoolProperty("Is Main Part", beam.IsMainPart, sGroup, item_id);
                    this.AddBoolProperty("Is Attached Part", beam.IsAttachedPart, sGroup, item_id);
                    base.AddGroupProperty("Heat Number", beam.HeatNumber, sGroup, item_id);
                    base.AddGroupProperty("Load Number", beam.LoadNumber, sGroup, item_id);
                    base.AddGroupProperty("Requisition Number", beam.RequisitionNumber, sGroup, item_id);
                    base.AddGroupProperty("Shipped Date", beam.ShippedDate, sGroup, item_id);
                    base.AddGroupProperty("Supplier", beam.Supplier, sGroup, item_id);
                }

                if (plate != null)
                {
                    sGroup = "Plate";
                    base.AddGroupProperty("Approval Comment", plate.ApprovalComment, sGroup, item_id);
                    base.AddGroupProperty("Load Number", plate.LoadNumber, sGroup, item_id);
                    base.AddGroupProperty("Heat Number", plate.HeatNumber, sGroup, item_id);
                    base.AddGroupProperty("Delivery Date", plate.DeliveryDate, sGroup, item_id);
                    // Plate area and circumference are scaled as area and length, while weight is
                    // stored unscaled as a plain double.
                    this.AddAreaProperty("Area", plate.GetArea(), sGroup, item_id);
                    this.AddLengthProperty("Circumference", plate.GetCircumference(), sGroup, item_id);
                    this.AddDoubleProperty("Weight", plate.GetWeight(), sGroup, item_id);
                    base.AddGroupProperty("Joint Transfer ID", plate.JointTransferID, sGroup, item_id);
                    this.AddLengthProperty("Length", plate.Length, sGroup, item_id);
                    this.AddLengthProperty("Length Increment", plate.LengthIncrement, sGroup, item_id);
                    base.AddGroupProperty("Main Part Number", plate.MainPartNumber, sGroup, item_id);
                    base.AddGroupProperty("PO Number", plate.PONumber, sGroup, item_id);
                    this.AddDoubleProperty("Portioning", plate.Portioning, sGroup, item_id);
                    this.AddLengthProperty("Radius", plate.Radius, sGroup, item_id);
                    base.AddGroupProperty("Requisition Number", plate.RequisitionNumber, sGroup, item_id);
                    base.AddGroupProperty("Shipped Date", plate.ShippedDate, sGroup, item_id);
                    base.AddGroupProperty("Supplier", plate.Supplier, sGroup, item_id);
                    this.AddLengthProperty("Thickness", plate.Thickness, sGroup, item_id);
                    this.AddLengthProperty("Width", plate.Width, sGroup, item_id);
                }

                if (boltPattern != null)
                {
                    sGroup = "Screw Bolt Pattern";
                    base.AddGroupProperty("Bolt Assembly", boltPattern.BoltAssembly, sGroup, item_id);
                    this.AddLengthProperty("Bolt Head Height", boltPattern.BoltHeadHeight, sGroup, item_id);
                    this.AddLengthProperty("Bolt Head Diameter", boltPattern.BoltHeadDiameter, sGroup, item_id);
                    base.AddGroupProperty("Grade", boltPattern.Grade, sGroup, item_id);
                    this.AddLengthProperty("Bottom Tool Height", boltPattern.BottomToolHeight, sGroup, item_id);
                    this.AddLengthProperty("Bottom Tool Diameter", boltPattern.BottomToolDiameter, sGroup, item_id);
                    this.AddIntProperty("Head Num Edges", boltPattern.BoltHeadNumEdges, sGroup, item_id);
                    this.AddIntProperty("Number Of Screws", boltPattern.NumberOfScrews, sGroup, item_id);

                    this.AddLengthProperty("Binding Length", boltPattern.BindingLength, sGroup, item_id);
                    this.AddLengthProperty("Nut Diameter", boltPattern.NutDiameter, sGroup, item_id);
                    this.AddLengthProperty("Nut Height", boltPattern.NutHeight, sGroup, item_id);
                    // Enum values are written as their ToString names.
                    base.AddGroupProperty("Screw Bolt Type", boltPattern.ScrewBoltType.ToString(), sGroup, item_id);
                    this.AddLengthProperty("Screw Diametert", boltPattern.ScrewDiameter, sGroup, item_id);
                    this.AddLengthProperty("Screw Length", boltPattern.ScrewLength, sGroup, item_id);

                    base.AddGroupProperty("Annotation", boltPattern.Annotation, sGroup, item_id);
                    base.AddGroupProperty("Standard", boltPattern.Standard, sGroup, item_id);
                }

                if (finit != null)
                {
                    sGroup = "Finit Rect Screw Bolt Pattern";
                    this.AddLengthProperty("Height", finit.Height, sGroup, item_id);
                    this.AddLengthProperty("Length", finit.Length, sGroup, item_id);

                    this.AddIntProperty("Number Of Screws", finit.NumberOfScrews, sGroup, item_id);
                }

                if (anchorPattern != null)
                {
                    sGroup = "Anchor Pattern";
                    base.AddGroupProperty("Anchor Part Name", anchorPattern.AnchorPartName, sGroup, item_id);
                    base.AddGroupProperty("Anchor Type", anchorPattern.AnchorType.ToString(), sGroup, item_id);
                    this.AddLengthProperty("Unfolded Length", anchorPattern.AnchorUnfoldedLength, sGroup, item_id);
                    this.AddLengthProperty("Height", anchorPattern.Height, sGroup, item_id);
                    this.AddLengthProperty("Length", anchorPattern.Length, sGroup, item_id);
                }

                if (specialPart != null)
                {
                    sGroup = "SpecialPart";
                    base.AddGroupProperty("Block Name", specialPart.BlockName, sGroup, item_id);
                    this.AddLengthProperty("Depth", specialPart.Depth, sGroup, item_id);
                    // Scale and weight are stored as plain doubles, so the unit scale does not
                    // apply to them.
                    this.AddDoubleProperty("Scale", specialPart.Scale, sGroup, item_id);
                    this.AddDoubleProperty("Weight", specialPart.Weight, sGroup, item_id);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies each attribute reference of a block reference into the "Attributes" group, with
        /// its tag as the name and its text as the value. The references are opened through
        /// Export.m_transaction, so that transaction must be open. A null tag or text skips that
        /// reference, and any exception stops the loop and is logged once.
        /// </summary>
        private void GettingAttributes(Entity entity, int item_id)
        {
            try
            {
                var attributedBlock = entity as BlockReference;
                if (attributedBlock != null)
                {
                    var groupName = "Attributes";
                    foreach (ObjectId obj in attributedBlock.AttributeCollection)
                    {
                        var attRef = (AttributeReference)Export.m_transaction.GetObject(obj, OpenMode.ForRead);
                        if (attRef.Tag != null && attRef.TextString != null)
                        {
                            base.AddGroupProperty(attRef.Tag, attRef.TextString, groupName, item_id);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                amazon.lib.Log.WriteError("During GettingAttributes exception occurred", ex);
            }
        }

        /// <summary>
        /// Reads MEP part-catalog data. The extended objects linked to the entity are opened, and
        /// those that are not DictionaryRecords are skipped. Only visible data fields are written,
        /// grouped under the record's display name.
        /// </summary>
        private void GetMEPProps(Entity ent, int item_id)
        {
            try
            {
                var objIds = Autodesk.Aec.PropertyData.DatabaseServices.PropertyDataServices.ExtractExtendedObjects(ent.Id);
                foreach (ObjectId objId in objIds)
                {
                    var dirRec = Export.m_transaction.GetObject(objId, OpenMode.ForRead) as Autodesk.Aec.Building.DatabaseServices.DictionaryRecord;
                    if (dirRec == null)
                        continue;
                    var partData = Autodesk.Aec.Building.ApplicationServices.PartManager.GetPartData(dirRec);

                    foreach (Autodesk.Aec.Building.ApplicationServices.DataField propData in partData.DataFields)
                    {
                        if (!propData.Visible)
                            continue;
                        // Double, integer and bool fields keep their types. Any other catalog type
                        // is written as its string value.
                        switch (propData.Type)
                        {
                            case Autodesk.Aec.Building.DatabaseServices.CatalogDataType.Double:
                                {
                                    this.AddDoubleProperty(propData.Name, propData.ValueDouble, dirRec.DisplayName, item_id);
                                    break;
                                }
                            case Autodesk.Aec.Building.DatabaseServices.CatalogDataType.Integer:
                                {
                                    this.AddIntProperty(propData.Name, propData.ValueInteger, dirRec.DisplayName, item_id);
                                    break;
                                }
                            case Autodesk.Aec.Building.DatabaseServices.CatalogDataType.Bool:
                                {
                                    this.AddBoolProperty(propData.Name, propData.ValueBoolean, dirRec.DisplayName, item_id);
                                    break;
                                }
                            default:
                                base.AddGroupProperty(propData.Name, propData.ValueString, dirRec.DisplayName, item_id);
                                break;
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
        /// Writes every data-links-manager property of a Plant 3D entity into "Data Properties".
        /// The global hierarchy builder is cast to P3D_Hierarchy_Builder; a builder of another type
        /// throws InvalidCastException, which the catch logs. Nothing is written when there is no
        /// piping project or the entity has no links.
        /// </summary>
        private void GetP3DPropsFromDataLinkManager(Entity ent, int item_id)
        {
            try
            {
                if (((P3D_Hierarchy_Builder)Export.hierarchyBuilder).PipingProject != null)
                {
                    var dlm = ((P3D_Hierarchy_Builder)Export.hierarchyBuilder).PipingProject.DataLinksManager;
                    if (dlm.HasLinks(ent.ObjectId))
                    {
                        var id = dlm.FindAcPpRowId(ent.ObjectId);
                        var props = dlm.GetAllProperties(id, true);
                        foreach (var pair in props)
                        {
                            const string sCategory = "Data Properties";
                            base.AddGroupProperty(pair.Key, pair.Value, sCategory, item_id);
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
        /// Data-link properties are written first, then part size properties. Entities that are not
        /// Plant 3D Parts get only the data-link properties.
        /// </summary>
        private void GetPlant3DEntityProperties(Entity ent, int item_id)
        {
            try
            {
                this.GetP3DPropsFromDataLinkManager(ent, item_id);
                var part = ent as Autodesk.ProcessPower.PnP3dObjects.Part;
                if (part == null)
                {
                    return;
                }

                foreach (var name in part.PartSizeProperties.PropNames)
                {
                    var val = part.PartSizeProperties.PropValue(name);
                    if (val != null)
                    {
                        string sGroup;

                        // Groups size properties by name: Class, Spec and Size go to "Plant 3D";
                        // Tag and LineNumberTag to "Tag"; the three material names to "Part Data";
                        // any other name to "Part Geometry".
                        switch (name)
                        {
                            case "Class":
                            case "Spec":
                            case "Size":
                                sGroup = ("Plant 3D");
                                break;
                            case "Tag":
                            case "LineNumberTag":
                                sGroup = ("Tag");
                                break;
                            case "MaterialClass":
                            case "Material":
                            case "MaterialCode":
                                sGroup = ("Part Data");
                                break;
                            default:
                                sGroup = ("Part Geometry");
                                break;
                        }

                        // Typed by runtime value. Doubles are stored unscaled and ints are widened
                        // to long; any other type falls back to its ToString text, and null values
                        // are skipped.
                        if (val is double)
                        {
                            var dVal = (double)val;
                            base.AddTypedGroupProperty(name, dVal, sGroup, item_id, AttribBase.ValueType.Double);
                        }
                        else if (val is string)
                        {
                            var sVal = val as string;
                            base.AddTypedGroupProperty(name, sVal, sGroup, item_id, AttribBase.ValueType.String);
                        }
                        else if (val is int)
                        {
                            var iVal = (int)val;
                            base.AddTypedGroupProperty(name, (long)iVal, sGroup, item_id, AttribBase.ValueType.Integer);
                        }
                        else
                        {
                            base.AddGroupProperty(name, val.ToString(), sGroup, item_id);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception occured in GetPlant3DEntityProperies: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Writes nothing for a null alignment. An offset of 0 places both points on the alignment
        /// itself.
        /// </summary>
        private void AddSomeAlignmentProps(Autodesk.Civil.DatabaseServices.Alignment alignment, string group, int itemId)
        {
            if (alignment != null)
            {
                // Start and end coordinates are located at the alignment's starting and ending
                // stations. They are written as unformatted strings with no unit scaling.
                double startEasting = 0, startNorthing = 0, endEasting = 0, endNorthing = 0;
                alignment.PointLocation(alignment.StartingStation, 0, ref startEasting, ref startNorthing);
                alignment.PointLocation(alignment.EndingStation, 0, ref endEasting, ref endNorthing);
                this.AddGroupProperty("Pipe Start Easting", startEasting.ToString(), group, itemId);
                this.AddGroupProperty("Pipe Start Northing", startNorthing.ToString(), group, itemId);
                this.AddGroupProperty("Pipe End Easting", endEasting.ToString(), group, itemId);
                this.AddGroupProperty("Pipe End Northing", endNorthing.ToString(), group, itemId);
            }
        }

        /// <summary>
        /// Formats a bearing in radians as prefix, degrees, minutes, seconds and suffix. For π/4:
        /// degrees = 45, prefix N (not negative), suffix E (|45| ≤ 90), 162000 seconds → 0 minutes,
        /// 0 seconds, giving "N45° 0' 0\" E". For 45.5°: 163800 seconds → 1800 after the modulo →
        /// 30 minutes and 0 seconds.
        /// </summary>
        private string BearingToString(double bearing)
        {
            // Convert from radians to degrees
            double degrees = 180 * bearing / System.Math.PI;
            string bearingPrefix = degrees >= 0 ? "N" : "S";
            string bearingSuffix = System.Math.Abs(degrees) > 90 ? "W" : "E";
            // Only values between −90 and 0 are shifted up by 90. For −30°, the prefix S and
            // suffix E are fixed first, then degrees becomes 60, and the result is "S60° 0' 0\"
            // E".
            degrees = degrees < 0 && degrees > -90 ? degrees + 90 : degrees;
            // Round to the nearest second
            int seconds = (int)System.Math.Round(degrees * 60 * 60);
            // GetBearing each degrees, minutes, seconds from the seconds value
            int d = seconds / 3600;
            seconds = System.Math.Abs(seconds % 3600);
            int m = seconds / 60;
            seconds = seconds % 60;
            // The degree field shown is the integer part of this adjusted absolute value; values
            // over 90 lose 90 here.
            degrees = System.Math.Abs(degrees) > 90 ? System.Math.Abs(degrees) - 90 : System.Math.Abs(degrees);

            return String.Format("{0}{1}° {2}' {3}\" {4}",
                bearingPrefix,
                (int)degrees,
                m,
                seconds,
                bearingSuffix);
        }

        /// <summary>
        /// Writes Civil 3D pipe-network part data into "Part Data": fixed identity fields first,
        /// then every catalog data field. Any exception stops the method and is logged.
        /// </summary>
        private void GettingPartData(Autodesk.Civil.DatabaseServices.Part part, int itemId)
        {
            try
            {
                var partData = part.PartData;
                const string sGroup = "Part Data";
                this.AddGroupProperty("Style", part.StyleName, sGroup, itemId);
                this.AddGroupProperty("Network", part.NetworkName, sGroup, itemId);
                this.AddGroupProperty("Part Type", part.PartType.ToString(), sGroup, itemId);
                this.AddGroupProperty("Part Subtype", part.PartSubType.ToString(), sGroup, itemId);
                this.AddGroupProperty("Part Description", part.PartDescription, sGroup, itemId);
                // Part size name has its own try, so a part whose size name cannot be read still
                // gets its catalog fields.
                try
                {
                    this.AddGroupProperty("Part Size Name", part.PartSizeName, sGroup, itemId);
                }
                catch (Exception)
                {
                }

                var dataFields = partData.GetAllDataFields();
                foreach (var field in dataFields)
                {
                    // A field is labelled with its description, or with its name when the
                    // description is empty.
                    var name = string.IsNullOrEmpty(field.Description) ? field.Name : field.Description;
                    // Double catalog fields are all stored as scaled lengths; other non-null
                    // values are stored as text, and null values are skipped.
                    if (field.Value != null && field.DataType == Autodesk.Civil.DatabaseServices.PartCatalogDataType.Double)
                    {
                        this.AddLengthProperty(name, (double)field.Value, sGroup, itemId);
                    }
                    else if (field.Value != null)
                    {
                        this.AddGroupProperty(name, field.Value.ToString(), sGroup, itemId);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception occured in GettingPartData: {0}", ex.ToString());
            }
        }

        //convert AutoCAD Point3d to Evvirel Point3d
        private void AddPoint3DProperty(string attribName, Point3d value, string groupName, int itemId)
        {
            this.AddTypedGroupProperty($"{attribName} X", value.X / _unitScale, groupName, itemId, AttribBase.ValueType.Length);
            this.AddTypedGroupProperty($"{attribName} Y", value.Y / _unitScale, groupName, itemId, AttribBase.ValueType.Length);
            this.AddTypedGroupProperty($"{attribName} Z", value.Z / _unitScale, groupName, itemId, AttribBase.ValueType.Length);
        }

        //convert AutoCAD to Evvirel 
        private void AddLengthProperty(string attribName, double value, string groupName, int itemId)
        {
            // Linear values are divided once by the unit scale.
            value = value / _unitScale;
            this.AddTypedGroupProperty(attribName, value, groupName, itemId, AttribBase.ValueType.Length);
        }

        //convert AutoCAD to Evvirel 
        private void AddAreaProperty(string attribName, double value, string groupName, int itemId)
        {
            // Area is divided by the square of the unit scale: at 1000, 3,000,000 becomes 3.
            value = value / (_unitScale * _unitScale);
            this.AddTypedGroupProperty(attribName, value, groupName, itemId, AttribBase.ValueType.Area);
        }

        //convert AutoCAD to Evvirel 
        private void AddVolumeProperty(string attribName, double value, string groupName, int itemId)
        {
            // Volume is divided by the cube of the unit scale: at 1000, 1e9 becomes 1.
            value = value / (_unitScale * _unitScale * _unitScale);
            this.AddTypedGroupProperty(attribName, value, groupName, itemId, AttribBase.ValueType.Volume);
        }

        private void AddIntProperty(string attribName, int value, string  groupName, int itemId)
        {
            // Integers are widened to long for the Integer value type.
            this.AddTypedGroupProperty(attribName, (long)value, groupName, itemId, AttribBase.ValueType.Integer);
        }

        /// <summary>
        /// Fills the storage's shared TempAttrib directly, so its fields are overwritten on each
        /// call. Only display names are set, with internal names left null, and the value is stored
        /// as long 1 or 0.
        /// </summary>
        private void AddBoolProperty(string sname, bool bval, string sgroup, int item_id)
        {
            var att = this.storage.TempAttrib;
            att.category_display_name = sgroup;
            att.category_name = null;
            att.display_name = sname;
            att.name = null;
            att.value_type = (int)AttribBase.ValueType.Boolean;

            this.storage.AddAttribute(item_id, att, (long)(bval ? 1 : 0));
        }

        private void AddDoubleProperty(string attribName, double value, string groupName, int itemId)
        {
            this.AddTypedGroupProperty(attribName, value, groupName, itemId, AttribBase.ValueType.Double);
        }

        /// <summary>
        /// Writes a string value against a predefined attribute descriptor, not a named group
        /// property.
        /// </summary>
        private void ExportPropertyAttributes(int itemId, AttribBase att, string pValue)
        {
            this.storage.AddAttribute(itemId, att, pValue);
        }

        /// <summary>
        /// Copies dynamic block properties into "Custom". Double values are scaled by their units
        /// type: distance as a Length, area as an Area, and any other units kept unscaled as a
        /// Double. Non-double values are written as ToString text. An exception from any property
        /// ends the loop, is logged once, and the properties already written are kept.
        /// </summary>
        private void GatherBlockReferenceCustomProps(Entity ent, int item_id)
        {
            try
            {
                var blockRef = ent as BlockReference;
                if (blockRef != null)
                {
                    foreach (DynamicBlockReferenceProperty prop in blockRef.DynamicBlockReferencePropertyCollection)
                    {
                        if (prop.Value is double)
                        {
                            var val = (double)prop.Value;
                            var unitScale = this._unitScale;

                            // At scale 1000, a distance of 1500 becomes 1.5 and an area of
                            // 4,000,000 becomes 4, while a value with other units, such as 90,
                            // stays 90.
                            var dVal = (prop.UnitsType == DynamicBlockReferencePropertyUnitsType.Distance) ? val / unitScale :
                                (prop.UnitsType == DynamicBlockReferencePropertyUnitsType.Area) ? val / (unitScale * unitScale) : val;
                            var att_type = (prop.UnitsType == DynamicBlockReferencePropertyUnitsType.Distance) ? AttribBase.ValueType.Length :
                                (prop.UnitsType == DynamicBlockReferencePropertyUnitsType.Area) ? AttribBase.ValueType.Area : AttribBase.ValueType.Double;

                            this.AddTypedGroupProperty(prop.PropertyName, dVal, "Custom", item_id, att_type);
                        }
                        else
                        {
                            this.AddGroupProperty(prop.PropertyName, prop.Value.ToString(), "Custom", item_id);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("Exception occured in ObjectPropertyManagerPropertyUtility: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Static factory with the same arguments as the constructor.
        /// </summary>
        public static AutoCADEntityExport Create(EntityStorage storage, double unitScale)
        {
            return new AutoCADEntityExport(storage, unitScale);
        }

        /// <summary>
        /// The three StartEntity overloads share one order: open the storage entity, write its
        /// attributes, then push a path item. The returned id must be closed with DoneEntity or
        /// AbortEntity.
        /// </summary>
        public int StartEntity(string layer_name)
        {
            int id = base.StartEntity();
            this.ExportEntityAttributes(id, layer_name);
            _evvirelIdGenerator?.PushPathItemFor(id, layer_name);
            return id;
        }

        public int StartEntity(LayerTableRecord layer)
        {
            int id = base.StartEntity();
            this.ExportEntityAttributes(id, layer);
            _evvirelIdGenerator?.PushPathItemFor(id, layer);
            return id;
        }

        /// <summary>
        /// Asks the current scene, if there is one, to create its layer event before the entity is
        /// opened.
        /// </summary>
        public int StartEntity(Entity entity)
        {
            Export.sceneManager.CurrentScene?.CreateEventForLayer();
            
            int id = base.StartEntity();
            this.ExportEntityAttributes(id, entity);
            _evvirelIdGenerator?.PushPathItemFor(id, entity);
            return id;
        }

        /// <summary>
        /// Passes the level and grid collections to storage under the grid-system name; no unit
        /// scaling is applied here.
        /// </summary>
        public void StoreLevels(string gridSystemName, LevelDefCollection levels, GridDefCollection grids)
        {
            this.storage.AddLevelsGrids(gridSystemName, levels, grids);
        }

        /// <summary>
        /// Hides the base method with new, so a call through an EntityExport reference runs only
        /// the base version and does not pop the path item.
        /// </summary>
        public new void DoneEntity()
        {
            base.DoneEntity();
            _evvirelIdGenerator?.PopPathItem();
        }

        /// <summary>
        /// Pops only the path item and makes no call to storage.
        /// </summary>
        public void AbortEntity()
        {
            _evvirelIdGenerator?.PopPathItem();
        }
    }
}
