/*
 * Writes Tekla Structures model objects as entities with attributes into the EntityStorage
 * inherited from EntityExport. A caller opens an entity with a StartEntity overload, which takes
 * an item id from the base class, writes its name, type and property attributes, and pushes a path
 * item onto the id generator. DoneEntity closes the entity and pops that item, so calls must be
 * paired and properly nested. For model objects, ExportEntityAttributes picks a part,
 * reinforcement, bolt array or assembly writer by runtime type, then adds property sets listed by
 * the external parser. The static name lists filled by InitUserPropsArray are shared by all
 * instances and say which report properties to request, so they are filled before exporting.
 */
using amazon.lib;
using ObneRen;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Tekla.Structures.Catalogs;
using Tekla.Structures.Model;
using Tekla.Structures.Datatype;
using Tekla.Structures.Dialog;
using ralveto.db;
using vim;
using vimexp;

namespace Evvirel
{
    /// <summary>
    /// Per-instance state is the unit scale, the parser and the id generator; the report-property
    /// name lists are static and so are shared by every instance.
    /// </summary>
    public sealed class TeklaEntityExport : EntityExport
    {
        /// <summary>
        /// Created from the same storage in the constructor; StartEntity and DoneEntity reach it
        /// through ?. so a null generator only skips path tracking.
        /// </summary>
        private readonly EvvirelIdGenerator _evvirelIdGenerator;
        /// <summary>
        /// Divisor for length values, squared for areas and cubed for volumes, e.g. a scale of 1000
        /// turns 2500 into 2.5.
        /// </summary>
        private readonly double _unitScale;
        /// <summary>
        /// Read only by AddExternalPropertySet, inside its try block, so a null parser there ends
        /// up as a logged error rather than a thrown one.
        /// </summary>
        private ExternalPsParser _psParser = null;
        /// <summary>
        /// These three lists are passed in this order (string, double, int) as the name lists to
        /// GetAllReportProperties for parts, bolt arrays and assemblies.
        /// </summary>
        static ArrayList m_user_prop_nasmes_string = new ArrayList();
        static ArrayList m_user_prop_nasmes_double = new ArrayList();
        static ArrayList m_user_prop_nasmes_int = new ArrayList();

        /// <summary>
        /// Rebuilds the shared name lists from the catalog, sorted by property type: TYPE_INT names
        /// go to the int list, TYPE_DOUBLE names to the double list, and any other type to the
        /// string list.
        /// </summary>
        public static void InitUserPropsArray()
        {
            HashSet<string> pickPoint   = new HashSet<string>();
            HashSet<string> distToPoint = new HashSet<string>();
            HashSet<string> viewName    = new HashSet<string>();

            CatalogHandler catalogHandler = new CatalogHandler();
            // Clearing comes before the connection check, so calling again never duplicates names
            // and a failed connection leaves all three lists empty instead of stale.
            m_user_prop_nasmes_string.Clear();
            m_user_prop_nasmes_double.Clear();
            m_user_prop_nasmes_int.Clear();

            // Without a catalog connection nothing is enumerated and the export later requests no
            // report properties.
            if (catalogHandler.GetConnectionStatus())
            {
                UserPropertyItemEnumerator enumUserProp = catalogHandler.GetUserPropertyItems();

                while (enumUserProp.MoveNext())
                {
                    UserPropertyItem upi = enumUserProp.Current;
                    Tekla.Structures.PropertyTypeEnum t = upi.Type;
                    switch (t) {
                        case Tekla.Structures.PropertyTypeEnum.TYPE_INT:
                            m_user_prop_nasmes_int.Add(upi.Name);
                            break;
                        case Tekla.Structures.PropertyTypeEnum.TYPE_DOUBLE:
                            m_user_prop_nasmes_double.Add(upi.Name);
                            break;
                        default:
                            m_user_prop_nasmes_string.Add(upi.Name);
                            break;
                    } 
                }
                // Pick Point
                foreach (string item in pickPoint) m_user_prop_nasmes_string.Add(item);
                // Dist to Point(n)
                foreach (string item in distToPoint) m_user_prop_nasmes_string.Add(item);
                // View Name(n)
                foreach (string item in viewName) m_user_prop_nasmes_string.Add(item);
            }
        }


        /// <summary>
        /// Formats a raw distance as text in the current unit system: fractional feet and inches
        /// when the unit is Foot or Inch, a decimal string otherwise. It is static and does not
        /// divide by _unitScale, unlike AddLenghtProp.
        /// </summary>
        private static string ConvertDistance(double dInput)
        {
            string result;

            Distance distValue = new Distance(dInput);

            if (Distance.CurrentUnitType == Tekla.Structures.Datatype.Distance.UnitType.Foot ||
                Distance.CurrentUnitType == Tekla.Structures.Datatype.Distance.UnitType.Inch)
            {
                result = distValue.ToFractionalFeetAndInchesString();
            }
            else 
            {
                result = distValue.ToDecimalString();
            }

            return result;
        }

        /// <summary>
        /// ConvertToCurrentUnits fills sResult through the ref argument; when it reports false, the
        /// profile string is written unchanged.
        /// </summary>
        private static string ConvertProfileString(string sInput)
        {
            string sResult = null;

            if (ProfileConversion.ConvertToCurrentUnits(sInput, ref sResult))
            {
                return sResult; 
            }
            else
            {
                return sInput; // Return it non-converted when there's a problem.
            }
        }

        /// <summary>
        /// Adds three entries under the "Phase" group, but only when the object reports a phase.
        /// </summary>
        private void GetPhase(ModelObject mo, int item_id)
        {
            Phase phase = null;
            string group_name = "Phase";
                
            if (mo.GetPhase(out phase)) {
                AddGroupProperty("Phase Name", phase.PhaseName, group_name, item_id);
                AddGroupProperty("Phase Number", phase.PhaseNumber.ToString(), group_name, item_id);
                AddGroupProperty("Phase Comment", phase.PhaseComment, group_name, item_id);
            }
        }

        /// <summary>
        /// Writes number, type and phase, then catalog report values, then user properties, and
        /// finally category, name attribute and GUID. The assembly number joins prefix and start
        /// number with no separator, e.g. prefix "A" and 12 give "A12".
        /// </summary>
        public void AddAssemblyPropComponent(Assembly ass, int item_id)
        {
            string sGroup = "Assembly";
            AddGroupProperty("Assembly Number", ass.AssemblyNumber.Prefix + ass.AssemblyNumber.StartNumber.ToString(), sGroup, item_id);
            AddGroupProperty("Assembly Type",   ass.GetAssemblyType().ToString(),sGroup, item_id);
            GetPhase(ass, item_id);

            // One Hashtable serves both queries; keys land in "User-defined attributes" or "User
            // Properties" depending on which call filled it.
            Hashtable user_prop_string = new Hashtable();
            if (ass.GetAllReportProperties(m_user_prop_nasmes_string, m_user_prop_nasmes_double, m_user_prop_nasmes_int, ref user_prop_string)) {
                foreach (DictionaryEntry kv in user_prop_string) {
                    AddGroupProperty(kv.Key.ToString(), kv.Value.ToString(), "User-defined attributes", item_id);
                }
            }
            // Clearing here keeps report values from being written a second time under "User
            // Properties".
            user_prop_string.Clear();
            if (ass.GetAllUserProperties(ref user_prop_string))
            {
                foreach (DictionaryEntry kv in user_prop_string)
                {
                    AddGroupProperty(kv.Key.ToString(), kv.Value.ToString(), "User Properties", item_id);
                } 
            }

            // The category is the .NET runtime type name of the object, not a catalog value.
            AddGroupProperty("Category name", ass.GetType().Name, null, item_id);
            
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, ass.Name);
            AddGroupProperty("Id", ass.Identifier.GUID.ToString(), null, item_id);
        }

        /// <summary>
        /// Writes bolt properties and builds a display name in csHelper as "Bolt " + size + " " +
        /// standard + " " + cut length, each distance formatted by ConvertDistance. If any getter
        /// throws, the rest of the try block is skipped and logged, but the name built so far and
        /// the GUID are still written after the catch.
        /// </summary>
        public void AddBoltArrayPropComponent(BoltArray boltarray, int item_id)
        {
            boltarray.GetChildren();
            Phase phase = null;

            string boltDistX = "";
            string boltDistY = "";
            string csHelper = "Bolt ";

            AddGroupProperty("Category name", boltarray.GetType().Name, null, item_id);
            try
            {
                AddGroupProperty("Bolt Size", ConvertDistance(boltarray.BoltSize), null, item_id);
                csHelper += ConvertDistance(boltarray.BoltSize) + " ";
                AddGroupProperty("Bolt Standard", boltarray.BoltStandard, null, item_id);
                csHelper+= boltarray.BoltStandard + " ";
                AddGroupProperty("Bolt Type", boltarray.BoltType.ToString(), null, item_id);
                AddGroupProperty("Cut Length", ConvertDistance(boltarray.CutLength), null, item_id);
                csHelper += ConvertDistance(boltarray.CutLength);
                AddGroupProperty("Extra Length", ConvertDistance(boltarray.ExtraLength), null, item_id);
                AddGroupProperty("Length", ConvertDistance(boltarray.Length), null, item_id);
                AddGroupProperty("Tolerance", ConvertDistance(boltarray.Tolerance), null, item_id);

                // Each spacing is followed by "; ", so two spacings 50 and 70 give "50; 70; "; the
                // length test writes the entry only when the list has more than the two separator
                // characters.
                for (int i=0; i< boltarray.GetBoltDistXCount(); i++)
                {
                    boltDistX+= ConvertDistance(boltarray.GetBoltDistX(i)) + "; ";
                }
                if (boltDistX.Length>2) AddGroupProperty("Bolt dits X", boltDistX, "Bolt Group", item_id);
                for (int i = 0; i < boltarray.GetBoltDistYCount(); i++)
                {
                    boltDistY += ConvertDistance(boltarray.GetBoltDistY(i)) + "; ";
                }
                if (boltDistY.Length > 2) AddGroupProperty("Bolt dits Y", boltDistY, "Bolt Group", item_id);

                // Unlike assemblies, only the phase number is stored, as CreatedPhaseId.
                if (boltarray.GetPhase(out phase))
                {
                    AddGroupProperty("CreatedPhaseId", phase.PhaseNumber.ToString(), null, item_id);
                }

                Hashtable user_prop_string = new Hashtable();
                if (boltarray.GetAllReportProperties(m_user_prop_nasmes_string, m_user_prop_nasmes_double, m_user_prop_nasmes_int, ref user_prop_string))
                {
                    foreach (DictionaryEntry kv in user_prop_string)
                    {
                        AddGroupProperty(kv.Key.ToString(), kv.Value.ToString(), "User-defined attributes", item_id);
                    }
                }
                user_prop_string.Clear();
                if (boltarray.GetAllUserProperties(ref user_prop_string))
                {
                    foreach (DictionaryEntry kv in user_prop_string)
                    {
                        AddGroupProperty(kv.Key.ToString(), kv.Value.ToString(), "User Properties", item_id);
                    }
                }
                 
            }
            catch (Exception ex)
            {
                // Logging instead of rethrowing lets the name attribute and Id below still be
                // written for this item.
                Log.Write("During getting props by bolt array exception ocurred: {0}", ex.ToString());
            }

            // csHelper is set as the name, so bolt arrays are named by their description rather
            // than a model Name.
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, csHelper);
            AddGroupProperty("Id", boltarray.Identifier.GUID.ToString(), null, item_id);
        }

        /// <summary>
        /// Reinforcement gets name, category, class, grade, optional numbering series, phase number
        /// and GUID; no catalog report or user properties are requested for it.
        /// </summary>
        public void AddReinfocementPropComponent(Reinforcement reinforcement, int item_id)
        {
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, reinforcement.Name);
            AddGroupProperty("Category name", reinforcement.GetType().Name, null, item_id);
            AddGroupProperty("Class", reinforcement.Class.ToString(), null, item_id);
            AddGroupProperty("Grade", reinforcement.Grade, null, item_id);
            // The series is written as prefix, hyphen, start number, e.g. "R" and 1 give "R-1",
            // and is skipped entirely when NumberingSeries is null.
            if (reinforcement.NumberingSeries != null)
                AddGroupProperty("Numbering Series", reinforcement.NumberingSeries.Prefix.ToString()+"-"+ reinforcement.NumberingSeries.StartNumber.ToString(), null, item_id);

            Phase phase = null;
            if (reinforcement.GetPhase(out phase))
            {
                AddGroupProperty("CreatedPhaseId", phase.PhaseNumber.ToString(), null, item_id);
            }

            AddGroupProperty("Id", reinforcement.Identifier.GUID.ToString(), null, item_id);
        }

        /// <summary>
        /// Writes identity, position, profile, phase and type-specific values, then report and user
        /// properties. Beams and bent plates get extra entries.
        /// </summary>
        public void AddPartPropComponent(Part part, int item_id)
        {
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, part.Name);

            AddGroupProperty("Category name", part.GetType().Name, null, item_id);
            // The assembly number is added only when the part belongs to an assembly.
            if (part.GetAssembly()!=null) AddGroupProperty("Assembly Number", part.AssemblyNumber.Prefix + part.AssemblyNumber.StartNumber.ToString(), null, item_id);
            AddGroupProperty("Part Number", part.PartNumber.Prefix + part.PartNumber.StartNumber.ToString(), null, item_id);
            AddGroupProperty("Finish", part.Finish, null, item_id);
            AddGroupProperty("Material", part.Material.MaterialString, null, item_id);
            AddGroupProperty("Class", part.Class, null, item_id);

            // Offsets go through AddLenghtProp and are divided by the unit scale; each label is
            // the axis word followed by the enum value, so the chosen reference shows in the
            // property name.
            if (part.Position != null)
            {
                string sGroup = "Position";
                AddLenghtProp(item_id, part.Position.RotationOffset, "Rotation " + part.Position.Rotation.ToString(), sGroup);
                AddLenghtProp(item_id, part.Position.PlaneOffset, "Plane " + part.Position.Plane.ToString(), sGroup);
                AddLenghtProp(item_id, part.Position.DepthOffset, "Depth " + part.Position.Depth.ToString(), sGroup);
                if (part is Beam)
                {
                    Beam myBeam = part as Beam;
                    
                    // Top and Bottom are the larger and smaller end Z, e.g. start Z 3000 and end Z
                    // 0 give Top 3000 and Bottom 0 before scaling.
                    double zHigh = myBeam.StartPoint.Z>myBeam.EndPoint.Z? 
                        myBeam.StartPoint.Z:myBeam.EndPoint.Z;
                    double zLow = myBeam.StartPoint.Z < myBeam.EndPoint.Z ? 
                        myBeam.StartPoint.Z : myBeam.EndPoint.Z;
                    AddLenghtProp(item_id, zHigh, "Top", sGroup);
                    AddLenghtProp(item_id, zLow, "Bottom ", sGroup);
                    AddLenghtProp(item_id, myBeam.StartPoint.X, "StartPointX", sGroup);
                    AddLenghtProp(item_id, myBeam.EndPoint.X, "EndPointPointX", sGroup);
                    AddLenghtProp(item_id, myBeam.StartPoint.Y, "StartPointY", sGroup);
                    AddLenghtProp(item_id, myBeam.EndPoint.Y, "EndPointPointY", sGroup);

                    // These are extents along each axis, not the beam length: start (0,0,0) and
                    // end (3000,4000,0) give Length X 3000, Length Y 4000 and Height 0, never
                    // 5000.
                    AddLenghtProp(item_id, Math.Abs(myBeam.EndPoint.X - myBeam.StartPoint.X), "Length X", sGroup);
                    AddLenghtProp(item_id, Math.Abs(myBeam.EndPoint.Y - myBeam.StartPoint.Y), "Length Y", sGroup);
                    AddLenghtProp(item_id, Math.Abs(myBeam.EndPoint.Z - myBeam.StartPoint.Z), "Height", sGroup);
                }

            }

            AddGroupProperty("Cast unit type", part.CastUnitType.ToString(), null, item_id);
            // The profile is shown in current units when conversion succeeds.
            AddGroupProperty("Profile", ConvertProfileString(part.Profile.ProfileString), null, item_id);

            Phase phase = null;
            if (part.GetPhase(out phase))
            {
                AddGroupProperty("CreatedPhaseId", phase.PhaseNumber.ToString(), null, item_id);
            }

            if (part is Beam) {
                string sGroup = "Beam";
                Beam myBeam = part as Beam;

                AddGroupProperty("Beam Type", myBeam.Type.ToString(), sGroup, item_id);
                // Only the first non-null surface treatment is used; the loop breaks after writing
                // its thickness.
                var treatments = myBeam.GetSurfaceTreatments();
                while (treatments.MoveNext())
                {
                    if (treatments.Current != null)
                    {
                        SurfaceTreatment st = treatments.Current as SurfaceTreatment;
                        AddGroupProperty("Thickness", st.Thickness.ToString(), sGroup, item_id);
                        break;
                    }
                }

            }
            // Bent plate thickness is written as formatted text through ConvertDistance, not as a
            // scaled length attribute.
            if (part is BentPlate)
            {
                BentPlate myPlate = part as BentPlate;
                AddGroupProperty("Thickness", ConvertDistance(myPlate.Thickness), null, item_id);
            }

            
            // Same two-pass pattern as for assemblies: report values first, then the cleared table
            // refilled with user properties.
            Hashtable user_prop_string = new Hashtable();
            if (part.GetAllReportProperties(m_user_prop_nasmes_string, m_user_prop_nasmes_double, m_user_prop_nasmes_int, ref user_prop_string))
            {
                foreach (DictionaryEntry kv in user_prop_string)
                {
                    AddGroupProperty(kv.Key.ToString(), kv.Value.ToString(), "User-defined attributes", item_id);
                }
            }
            user_prop_string.Clear();
            if (part.GetAllUserProperties(ref user_prop_string))
            {
                foreach (DictionaryEntry kv in user_prop_string)
                {
                    AddGroupProperty(kv.Key.ToString(), kv.Value.ToString(), "User Properties", item_id);
                }
            }
        }

        /// <summary>
        /// Adds a typed Length attribute in the given display group after dividing the value by
        /// _unitScale. category_name and name are set to null and only the display names are
        /// filled.
        /// </summary>
        void AddLenghtProp(int item_id, double lengval, string strName, string sGroup)
        {
            // Every field used is assigned on the TempAttrib before AddAttribute, so nothing set
            // by an earlier caller of that object remains.
            AttribBase tempAtr = storage.TempAttrib;
            tempAtr.category_display_name = sGroup;
            tempAtr.category_name = null;
            lengval /= _unitScale;
            tempAtr.value_type_enum = AttribBase.ValueType.Length;
            tempAtr.display_name = strName;
            tempAtr.name = null;
            storage.AddAttribute(item_id, tempAtr, lengval);
        }

        /// <summary>
        /// Real values are stored as given, with no unit scaling.
        /// </summary>
        void AddDoubleProp(int item_id, double lengval, string strName, string sGroup)
        {
            AttribBase tempAtr = storage.TempAttrib;
            tempAtr.category_display_name = sGroup;
            tempAtr.category_name = null;
            tempAtr.value_type_enum = AttribBase.ValueType.Real;
            tempAtr.display_name = strName;
            tempAtr.name = null;
            storage.AddAttribute(item_id, tempAtr, lengval);
        }

        /// <summary>
        /// Area scales by the square of _unitScale, e.g. with a scale of 1000, 2,000,000 becomes 2.
        /// </summary>
        void AddAreaProp(int item_id, double lengval, string strName, string sGroup)
        {
            AttribBase tempAtr = storage.TempAttrib;
            tempAtr.category_display_name = sGroup;
            tempAtr.category_name = null;
            lengval /= (_unitScale* _unitScale);
            tempAtr.value_type_enum = AttribBase.ValueType.Area;
            tempAtr.display_name = strName;
            tempAtr.name = null;
            storage.AddAttribute(item_id, tempAtr, lengval);
        }

        /// <summary>
        /// Volume scales by the cube of _unitScale, e.g. with a scale of 1000, 3,000,000,000
        /// becomes 3.
        /// </summary>
        void AddVolumeProp(int item_id, double lengval, string strName, string sGroup)
        {
            AttribBase tempAtr = storage.TempAttrib;
            tempAtr.category_display_name = sGroup;
            tempAtr.category_name = null;
            lengval /= (_unitScale * _unitScale* _unitScale);
            tempAtr.value_type_enum = AttribBase.ValueType.Volume;
            tempAtr.display_name = strName;
            tempAtr.name = null;
            storage.AddAttribute(item_id, tempAtr, lengval);
        }

        /// <summary>
        /// The int is widened to long for AddAttribute; no scaling applies.
        /// </summary>
        void AddIntegerProp(int item_id, int ival, string strName, string sGroup)
        {
            AttribBase tempAtr = storage.TempAttrib;
            tempAtr.category_display_name = sGroup;
            tempAtr.category_name = null;
            tempAtr.value_type_enum = AttribBase.ValueType.Integer;
            tempAtr.display_name = strName;
            tempAtr.name = null;
            storage.AddAttribute(item_id, tempAtr, (long)ival);
        }

        /// <summary>
        /// The base constructor receives the storage first, so the id generator below is created
        /// against the same storage that EntityExport writes to.
        /// </summary>
        public TeklaEntityExport(EntityStorage storage, double unitScale, ExternalPsParser psParser)
            : base(storage)
        {
            _evvirelIdGenerator = EvvirelIdGenerator.Create(storage);
            _unitScale = unitScale;
            _psParser = psParser;
        }

        /// <summary>
        /// Factory that only forwards to the constructor.
        /// </summary>
        public static TeklaEntityExport Create(EntityStorage storage, double unitScale, ExternalPsParser psParser)
        {
            return new TeklaEntityExport(storage, unitScale, psParser);
        }

        /// <summary>
        /// Names the entity by Type.ToString, which gives the full type name including namespace.
        /// </summary>
        public void ExportEntityAttributes(int item_id, Type vt)
        {
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, vt.ToString());
        }

        public void ExportEntityAttributes(int item_id, string group_name)
        {
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, group_name);
        }

        /// <summary>
        /// Stores the model name and a source path built by Path.Combine of ModelPath and
        /// ModelName.
        /// </summary>
        public void ExportEntityAttributes(int item_id, Model model)
        {
            ModelInfo modelInfo = model.GetInfo();
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, modelInfo.ModelName);
            storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib, Path.Combine(modelInfo.ModelPath, modelInfo.ModelName));
        }
        
        /// <summary>
        /// The type attribute is written first, then the first matching branch adds its properties;
        /// objects matching none still get the external property sets. Any exception is logged, so
        /// one bad object does not stop the export.
        /// </summary>
        public void ExportEntityAttributes(int item_id, ModelObject modelObject)
        {
            try
            {
                storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib, modelObject.GetType().ToString());

                if (modelObject is Part part)
                {
                    AddPartPropComponent(part, item_id);
                }
                else if (modelObject is Reinforcement reinforcement)
                {
                    AddReinfocementPropComponent(reinforcement, item_id);
                }
                else if (modelObject is BoltArray boltarray)
                {
                    AddBoltArrayPropComponent(boltarray, item_id);
                }
                else if (modelObject is Assembly assembly)
                {
                    AddAssemblyPropComponent(assembly, item_id);
                }


                // Runs for every model object, whatever its type.
                AddExternalPropertySet(item_id, modelObject);
            }
            catch (Exception ex)
            {
                Log.WriteError("ExportEntityAttributes", ex);
            }
        }

        /// <summary>
        /// For each external definition, requests its named report properties from the object and
        /// writes only the keys the definition lists in ExtProperties, typed by TypeValue and, for
        /// measures, MeasureType. Area, volume and length measures are scaled; other measures are
        /// written as plain reals.
        /// </summary>
        private void AddExternalPropertySet(int item_id, ModelObject modelObject)
        {
            try
            {
                if (_psParser.externalDefinitions?.Count > 0)
                {
                    foreach (ExtProperyDefinition definition in _psParser.externalDefinitions)
                    {
                        // Capacity is the total count of requested names, the most entries one
                        // call can return.
                        Hashtable myReportVal = new Hashtable(definition.doubleNames.Count + definition.stringNames.Count + definition.intNames.Count);
                        if (modelObject.GetAllReportProperties(definition.stringNames, definition.doubleNames, definition.intNames, ref myReportVal))
                        {
                            foreach (DictionaryEntry el in myReportVal)
                            {
                                // Keys missing from the definition's ExtProperties are dropped
                                // silently.
                                if (definition.ExtProperties.TryGetValue((string)el.Key, out ExtProperty val))
                                {
                                    switch (val.TypeValue)
                                    {
                                        case "MeasureValueType":
                                            if (val.MeasureType == "IfcAreaMeasure")
                                            {
                                                // The casts assume the boxed value matches the
                                                // declared type; a mismatch throws and, since the
                                                // try wraps the whole loop, ends processing of all
                                                // remaining definitions for this object.
                                                AddAreaProp(item_id, (double)el.Value, (string)el.Key, definition.NameEternalProperies);
                                            }
                                            else if (val.MeasureType == "IfcVolumeMeasure")
                                            {
                                                AddVolumeProp(item_id, (double)el.Value, (string)el.Key, definition.NameEternalProperies);
                                            }
                                            else if (val.MeasureType == "IfcLengthMeasure")
                                            {
                                                AddLenghtProp(item_id, (double)el.Value, (string)el.Key, definition.NameEternalProperies);
                                             }
                                             else AddDoubleProp(item_id, (double)el.Value, (string)el.Key, definition.NameEternalProperies);
                                            break;
                                        case "StringValueType":
                                            AddGroupProperty((string)el.Key, (string)el.Value, definition.NameEternalProperies, item_id);
                                            break; 
                                        case "IntegerValueType":
                                            AddIntegerProp(item_id, (int)el.Value, (string)el.Key, definition.NameEternalProperies);
                                            break;
                                        default:
                                            // An unknown TypeValue is logged and the loop goes on
                                            // with the next key.
                                            Log.Write("External propery ste, unknown type value: {0}", val.TypeValue);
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
                Log.WriteError("Exception occurred in mithod AddExternalPropertySet", ex);
            }
        }

        /// <summary>
        /// Stores a string value against a given Attrib directly, with no group or unit handling.
        /// </summary>
        private void ExportPropertyAttributes(int item_id, Attrib att, string pValue)
        {
            storage.AddAttribute(item_id, att, pValue);
        }
        /// <summary>
        /// Order matters: the id comes from the base class, attributes are written, and only then
        /// is the path item pushed; each call must be matched by DoneEntity.
        /// </summary>
        public int StartEntity(ModelObject modelObject)
        {
            int item_id = base.StartEntity();

            ExportEntityAttributes(item_id, modelObject);
            _evvirelIdGenerator?.PushPathItemFor(item_id, modelObject);

            return item_id;
        }

        /// <summary>
        /// Group entities are named by the group string and pushed to the id generator under it.
        /// </summary>
        public int StartEntity(string group_name)
        {
            int item_id = base.StartEntity();
            ExportEntityAttributes(item_id, group_name);
            _evvirelIdGenerator?.PushPathItemFor(item_id, group_name);
            return item_id;
        }

        /// <summary>
        /// Type entities are named by the full type name and pushed to the id generator under the
        /// Type.
        /// </summary>
        public int StartEntity(Type tp)
        {
            int item_id = base.StartEntity();
            ExportEntityAttributes(item_id, tp);
            _evvirelIdGenerator?.PushPathItemFor(item_id, tp);
            return item_id;
        }

        /// <summary>
        /// Closes the base entity and then pops the path item pushed by the matching StartEntity.
        /// </summary>
        public void DoneEntity()
        {
            base.DoneEntity();
            _evvirelIdGenerator?.PopPathItem();
        }

        // grids
        public void StoreLevels(string gridSystemName, LevelDefCollection levels, GridDefCollection grids)
        {
            // Passes the grid system's levels and grids straight to storage; no entity is opened
            // for them.
            storage.AddLevelsGrids(gridSystemName, levels, grids);
        }
    }
}
