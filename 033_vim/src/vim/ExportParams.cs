/*
 * Holds the settings of one export run as a mutable object and converts them to and from Protocol
 * Buffers bytes with the SilentOrbit ProtocolParser. Values arrive either through the properties
 * and helper methods or through the Deserialize entry points. Those entry points reset several
 * fields to defaults, create empty collections and then apply each field found in the stream;
 * Serialize writes the fields back in a fixed order. Equals compares every stored member except
 * productInfo, while SameAsForMultiimport compares a smaller set of settings and
 * SetScheduledParams copies that same set, so the two must change together. Other helpers derive a
 * transform from origin_position and origin_angle, build an ExportNightEnv for a model path, and
 * read typed values out of settings_dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;

namespace vim
{
    /// <summary>
    /// A plain new ExportParams() leaves every list, dictionary and object member null and the
    /// booleans false, apart from the initializers below. The Deserialize entry points instead
    /// create empty collections and set rooms, grids, levels, overwrite_sheets_with_same_name and
    /// sheets_from_linked_docs to true before reading. Code that receives instances from both
    /// sources has to cope with null collections, and the two kinds never compare equal through
    /// Equals even when no value was set.
    /// </summary>
    public class ExportParams
    {
        public bool model3d { get; set; }
        public bool sheets { get; set; }
        public bool clashes { get; set; }
        public bool views { get; set; }
        public bool render_appearance { get; set; }
        /// <summary>
        /// Public fields rather than properties because the deserializers pass origin_position and
        /// rotationVector by ref to Vector3d.DeserializeLengthDelimited, which a property cannot
        /// be. CalculateTransform scales origin_position; rotationVector is only copied, compared
        /// and serialized in this class.
        /// </summary>
        public Vector3d origin_position;
        public Vector3d rotationVector;
        /// <summary>
        /// The sheet lists keep their order through Serialize and Deserialize, since each element
        /// is written under its own key and appended on reading; Equals compares them position by
        /// position.
        /// </summary>
        public List<int> int_sheets { get; set; }
        public List<string> string_sheets { get; set; }
        public bool all_sheets { get; set; }
        public string view { get; set; }
        public bool rooms { get; set; }
        public bool grids { get; set; }
        public bool levels { get; set; }
        public string view_uuid { get; set; }
        /// <summary>
        /// Filled by SetWorksets and read by GetEnvForRevit, which uses only each workset's uuid; a
        /// non-empty list is what makes that method switch on sync_with_central.
        /// </summary>
        public List<ExportWorkset> night_worksets { get; set; }
        public ExportParams.SheetFormat sheet_format { get; set; }
        public bool night_sync_with_central { get; set; }
        public bool night_sync_with_central_relinquish { get; set; }
        public bool overwrite_sheets_with_same_name { get; set; }
        /// <summary>
        /// Names whose positions getOrAddDocIndex returns, so removing or reordering entries
        /// changes what the indices already handed out point at.
        /// </summary>
        public List<string> docs_sheets { get; set; }
        public List<int> int_sheets_doc_id { get; set; }
        public bool multithreaded_export { get; set; }
        public PositioningType positioning_type { get; set; }
        /// <summary>
        /// Compared through VisGroup.isEquals and copied through clone(); the deserializers read
        /// into an existing group instead of replacing it.
        /// </summary>
        public VisGroup sheetGroup { get; set; }
        public bool sheets_from_linked_docs { get; set; }
        /// <summary>
        /// Backing bits for show_editor and show_do_import, which store nothing of their own;
        /// serializing develFlags carries both, and assigning develFlags overwrites both.
        /// </summary>
        public ExportParams.DevelFlags develFlags { get; set; }
        /// <summary>
        /// Setting true ORs SHOW_EDITOR into develFlags and setting false clears only that bit:
        /// with develFlags 1, show_editor = true gives 3 and show_editor = false returns it to 1,
        /// leaving SHOW_DO_IMPORT_MSG as it was.
        /// </summary>
        public bool show_editor
        {
            get => DevelHasFlags(DevelFlags.SHOW_EDITOR);
            set
            {
                if (value) develFlags |= DevelFlags.SHOW_EDITOR;
                else develFlags &= ~DevelFlags.SHOW_EDITOR;
            }
        }
        /// <summary>
        /// Same pattern over SHOW_DO_IMPORT_MSG: develFlags 2 becomes 3 when this is set and 2
        /// again when it is cleared.
        /// </summary>
        public bool show_do_import
        {
            get => DevelHasFlags(DevelFlags.SHOW_DO_IMPORT_MSG);
            set
            {
                if (value) develFlags |= DevelFlags.SHOW_DO_IMPORT_MSG;
                else develFlags &= ~DevelFlags.SHOW_DO_IMPORT_MSG;
            }
        }
        /// <summary>
        /// True when any bit of flag is set, not all of them: with develFlags 1, asking for
        /// SHOW_EDITOR | SHOW_DO_IMPORT_MSG gives 1 &amp; 3 = 1, so true. Asking for DF_DEFAULT is
        /// always false because 0 masks every bit away. HasExportFlag below uses Enum.HasFlag,
        /// which needs every bit.
        /// </summary>
        public bool DevelHasFlags(DevelFlags flag)
        {
            return (develFlags & flag) != 0;
        }

        /// <summary>
        /// Written as an unsigned varint through a cast to ulong and read back through a cast to
        /// int, so in the default unchecked context a negative value survives a round trip: -1
        /// travels as 18446744073709551615 and comes back as -1.
        /// </summary>
        public int units { get; set; } = 0;
        /// <summary>
        /// Degrees, since CalculateTransform multiplies it by π/180; it only turns the transform
        /// about the Z axis.
        /// </summary>
        public float origin_angle { get; set; } = 0;
        public bool point_cloud { get; set; } = false;
        /// <summary>
        /// Replaced by UpdateFileDescripAndDefaultSheetExportFlags, turned into a dictionary for
        /// ExportNightEnv by GetEnvForRevit and copied through its copy constructor by Clone.
        /// </summary>
        public ObjectDescripData file_descrip { get; set; }
        public bool night_suppress_all_popups { get; set; }
        public bool export_dwf_to_pdf { get; set; } = false;
        /// <summary>
        /// Changed bit by bit through SetExportFlag or replaced whole by the deserializers. Whether
        /// any EF_EXPORT_SHEET_TYPE_MASK bit is set decides if
        /// UpdateFileDescripAndDefaultSheetExportFlags may add a default sheet output.
        /// </summary>
        public ExportParams.ExportFlags exportFlags { get; set; } = ExportParams.ExportFlags.EF_NONE;
        /// <summary>
        /// JSON text from updateProductInfo. It is serialized when non-null but left out of Equals,
        /// SameAsForMultiimport, SetScheduledParams and Clone, so a clone holds null here and still
        /// compares equal to its source.
        /// </summary>
        public string productInfo { get; set; }
        public ExportParams.LicenseType night_license { get; set; } = ExportParams.LicenseType.AdLM;
        public bool lines { get; set; } = false;
        /// <summary>
        /// Compared with an absolute tolerance of 1e-6 by both Equals and SameAsForMultiimport; a
        /// NaN on either side makes the difference NaN, the test false and the instances unequal.
        /// </summary>
        public float pointCloudDistance { get; set; }
        /// <summary>
        /// Clone copies each item through new LinkState(item), whereas night_worksets items go into
        /// the new list as they are.
        /// </summary>
        public List<LinkState> linkStates { get; set; }
        public bool user_properties { get; set; }
        public bool areas { get; set; }
        /// <summary>
        /// Integer form of ralveto.WorksetsHelper.LoadedWorksetsType, set by SetWorksets and passed
        /// on by GetEnvForRevit; no range check applies to it anywhere here.
        /// </summary>
        public int worksets_load_type { get; set; }
        /// <summary>
        /// Equals tells null from the empty string here, while SameAsForMultiimport treats null and
        /// "" as the same name.
        /// </summary>
        public string positioning_name { get; set; }
        public ExportParams.TriangQual Triangulation_Quality { get; set; }
        public ExportType export_type { get; set; }
        public PersistentExportOptions persistent_options { get; set; }
        public ExportParams.SheetMatchingType sheet_matching_type { get; set; }
        public bool force_export_ignore_skip_link { get; set; }
        /// <summary>
        /// String store behind LinesExportMode and RevitLinksSkipSetting, keyed by the
        /// SettingsDictionaryKeys constants. It is compared entry by entry with IsDictionaryEquals,
        /// copied into a new dictionary by Clone and SetScheduledParams, and serialized as one
        /// nested key/value message per entry.
        /// </summary>
        public Dictionary<string, string> settings_dictionary { get; set; }

        /// <summary>
        /// Derived only, never stored or serialized: true just when model3d and views are both
        /// true.
        /// </summary>
        public bool views_within_model => model3d && views;

        /// <summary>
        /// Returns the position of docName in docs_sheets, appending it first when absent, so
        /// repeated calls with one name return one index. The search uses ordinal, case-sensitive
        /// string equality and is linear in the list length. docs_sheets must be non-null, which
        /// holds after deserialization but not for a plain new instance.
        /// </summary>
        public int getOrAddDocIndex(string docName)
        {
            // Null is folded to "" before the search, so null and "" find or add the same entry.
            if (docName == null)
                docName = string.Empty;
            // With docs_sheets ["A", "B"], "B" gives 1; "C" is missing, so it is appended and gets
            // the old Count, 2.
            int result = docs_sheets.IndexOf(docName);
            if (result < 0) {
                result = docs_sheets.Count;
                docs_sheets.Add(docName);
            }
            return result;
        }
        /// <summary>
        /// Setting ORs in every bit of flag; clearing keeps every other bit. With exportFlags 96
        /// (EF_EXPORT_PDF_ADOBE | EF_EXPORT_PDF_MS), clearing EF_EXPORT_PDF_ADOBE leaves 64.
        /// Clearing EF_EXPORT_SHEET_TYPE_MASK removes all sheet output bits at once while keeping
        /// EF_HI_RES_TEXTURES and the other bits outside the mask.
        /// </summary>
        public void SetExportFlag(ExportParams.ExportFlags flag, bool set)
        {
            if (set)
                exportFlags |= flag;
            else
                exportFlags = (ExportParams.ExportFlags)((int)this.exportFlags & ~(int)flag);
        }
        /// <summary>
        /// Enum.HasFlag is true only when all bits of flag are present.
        /// HasExportFlag(EF_EXPORT_SHEET_TYPE_MASK) is therefore false unless all seven sheet bits
        /// are set, and HasExportFlag(EF_NONE) is always true.
        /// UpdateFileDescripAndDefaultSheetExportFlags masks exportFlags directly when it needs to
        /// know whether any of those bits is set.
        /// </summary>
        public bool HasExportFlag(ExportParams.ExportFlags flag)
        {
            return exportFlags.HasFlag(flag);
        }
        /// <summary>
        /// Replaces productInfo with the JSON that LitJson's JsonMapper.ToJson produces for a
        /// ProductInfo holding ralveto.Utils.ProductVer, the current local time and the night
        /// argument. The time is taken at each call, so two calls yield different text; productInfo
        /// takes no part in Equals, so refreshing it does not change comparisons.
        /// </summary>
        public void updateProductInfo(bool night)
        {
            ProductInfo object2 = new ProductInfo { product = ralveto.Utils.ProductVer, updated = DateTime.Now, night = night  };
            productInfo = LitJson.JsonMapper.ToJson(object2);
        }
        /// <summary>
        /// Builds a transform that turns about Z by origin_angle degrees and puts its origin at
        /// origin_position divided by scale. For origin_angle 90, origin_position (100, 50, 10) and
        /// scale 2, the angle becomes π/2, giving BasisX ≈ (0, 1, 0), BasisY ≈ (-1, 0, 0), BasisZ =
        /// (0, 0, 1) and Orig = (50, 25, 5). The basis depends on neither scale nor rotationVector.
        /// A scale of zero gives non-finite coordinates rather than an exception, as the components
        /// are floating point.
        /// </summary>
        public Transform_d CalculateTransform(double scale)
        {
            double num = origin_angle * Math.PI / 180.0;
            Transform_d result = new Transform_d();
            // Columns of a rotation about Z, so BasisX and BasisY stay unit length and
            // perpendicular: for 30 degrees BasisX ≈ (0.866, 0.5, 0) and BasisY ≈ (-0.5, 0.866,
            // 0).
            result.BasisX = new Vector3d() { x = Math.Cos(num), y =  Math.Sin(num), z = 0f};
            result.BasisY = new Vector3d() { x = -Math.Sin(num), y = Math.Cos(num), z = 0f };
            result.BasisZ = new Vector3d() { x = 0f, y = 0f, z = 1f };


            // Only the origin is divided by scale; the basis vectors are left unscaled.
            result.Orig = new Vector3d() { x = origin_position.x / scale, 
                y = origin_position.y / scale, 
                z = origin_position.z / scale };
            
            return result;
        }

        /// <summary>
        /// Decides whether two instances agree on the settings compared below plus
        /// settings_dictionary. Among the members it ignores are the sheet lists, view, view_uuid,
        /// worksets, origin_position, file_descrip, linkStates, sheetGroup, persistent_options and
        /// productInfo. A null argument gives false and the same object gives true.
        /// SetScheduledParams copies the same fields, so adding a field to one of the two methods
        /// without the other lets a copied instance disagree with its source here.
        /// </summary>
        public bool SameAsForMultiimport(ExportParams other)
        {
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;

            // Each check is ANDed into result with &=, so all of them run even after a mismatch
            // and one difference is enough to return false.
            bool result = true;
            result &= this.all_sheets == other.all_sheets;
            result &= this.clashes == other.clashes;
            result &= this.export_dwf_to_pdf == other.export_dwf_to_pdf;
            result &= this.grids == other.grids;
            result &= this.levels == other.levels;
            result &= this.lines == other.lines;
            result &= this.model3d == other.model3d;
            result &= this.multithreaded_export == other.multithreaded_export;
            result &= this.night_suppress_all_popups == other.night_suppress_all_popups;
            result &= this.night_sync_with_central == other.night_sync_with_central;
            result &= this.night_sync_with_central_relinquish == other.night_sync_with_central_relinquish;
            result &= this.overwrite_sheets_with_same_name == other.overwrite_sheets_with_same_name;
            result &= this.point_cloud == other.point_cloud;
            result &= this.render_appearance == other.render_appearance;
            result &= this.rooms == other.rooms;
            result &= this.areas == other.areas;
            result &= this.sheets == other.sheets;
            result &= this.sheets_from_linked_docs == other.sheets_from_linked_docs;
            result &= this.show_do_import == other.show_do_import;
            result &= this.show_editor == other.show_editor;
            result &= this.user_properties == other.user_properties;
            result &= this.views == other.views;
            // Follows from the model3d and views checks above and so adds no condition of its own.
            result &= this.views_within_model == other.views_within_model;
            // Absolute tolerance on floats: 2.0 against 2.0000005 passes, 2.0 against 2.001 fails.
            result &= Math.Abs(this.pointCloudDistance - other.pointCloudDistance) < 1e-6;
            result &= this.night_license == other.night_license;
            // float.Equals treats two NaN values as equal, unlike the == that Equals uses for
            // origin_angle, so a NaN angle passes here but fails there.
            result &= this.origin_angle.Equals(other.origin_angle);
            // Uses Vector3d's Equals overload that takes 1e-6, whereas Equals uses the overload
            // without it.
            result &= this.rotationVector.Equals(other.rotationVector, 1e-6);
            result &= this.exportFlags == other.exportFlags;
            result &= this.develFlags == other.develFlags;
            result &= this.positioning_type == other.positioning_type;
            /*model requires specific positioning (doesn't use xml), 
             "ClosedShared" case - use model's empty positioning name for revit model with pre-defined positioning*/
            result &= (string.IsNullOrEmpty(this.positioning_name) && string.IsNullOrEmpty(other.positioning_name)) ||
                string.Equals(this.positioning_name, other.positioning_name);
            result &= this.units == other.units;
            // Entry by entry: an extra key fails the check even when it only holds the value a
            // getter falls back to, e.g. LINKS_SKIP_MODE set to SkipBrokenLinks on one side and
            // absent on the other.
            result &= ExportParams.IsDictionaryEquals(this.settings_dictionary, other.settings_dictionary);
            return result;
        }

        /// <summary>
        /// Null-aware entry point: two nulls are equal, one null is not, otherwise the instance
        /// Equals decides. It is a static overload for two ExportParams. The class overrides
        /// neither Equals(object) nor GetHashCode, so dictionaries, hash sets and List.Contains
        /// still compare ExportParams by reference.
        /// </summary>
        public static bool Equals(ExportParams original, ExportParams other)
        {
            if (original == null)
            {
                return other == null;
            }
            return original.Equals(other);
        }

        /// <summary>
        /// Field-by-field equality over every stored member except productInfo. Lists count as
        /// equal when they are the same object or both non-null with the same elements in the same
        /// order, so a null list against an empty one is unequal. Floats use == except
        /// pointCloudDistance, which allows 1e-6. All checks run even after one fails.
        /// </summary>
        public bool Equals(ExportParams other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            bool result = this.model3d == other.model3d;
            result &= this.sheets == other.sheets;
            result &= this.clashes == other.clashes;
            result &= this.views == other.views;
            result &= this.render_appearance == other.render_appearance;
            // Order counts: SequenceEqual pairs elements by position, so [1, 2] and [2, 1] are
            // unequal.
            result &= ReferenceEquals(this.int_sheets, other.int_sheets) || (this.int_sheets != null && other.int_sheets != null && this.int_sheets.SequenceEqual(other.int_sheets));
            result &= ReferenceEquals(this.string_sheets, other.string_sheets) || (this.string_sheets != null && other.string_sheets != null && this.string_sheets.SequenceEqual(other.string_sheets));
            result &= this.all_sheets == other.all_sheets;
            // String == is ordinal and case-sensitive, and it tells null from "".
            result &= this.view == other.view;
            result &= this.rooms == other.rooms;
            result &= this.grids == other.grids;
            result &= this.levels == other.levels;
            result &= this.view_uuid == other.view_uuid;
            result &= ReferenceEquals(this.night_worksets, other.night_worksets) || (this.night_worksets != null && other.night_worksets != null && this.night_worksets.SequenceEqual(other.night_worksets));
            result &= this.sheet_format == other.sheet_format;
            result &= this.night_sync_with_central == other.night_sync_with_central;
            result &= this.night_sync_with_central_relinquish == other.night_sync_with_central_relinquish;
            result &= this.overwrite_sheets_with_same_name == other.overwrite_sheets_with_same_name;
            result &= ReferenceEquals(this.docs_sheets, other.docs_sheets) || (this.docs_sheets != null && other.docs_sheets != null && this.docs_sheets.SequenceEqual(other.docs_sheets));
            result &= ReferenceEquals(this.int_sheets_doc_id, other.int_sheets_doc_id) || (this.int_sheets_doc_id != null && other.int_sheets_doc_id != null && this.int_sheets_doc_id.SequenceEqual(other.int_sheets_doc_id));
            result &= this.multithreaded_export == other.multithreaded_export;
            result &= this.positioning_type == other.positioning_type;
            // Delegated whole to VisGroup.isEquals, which receives both references as they are,
            // nulls included.
            result &= VisGroup.isEquals(this.sheetGroup, other.sheetGroup);
            result &= this.sheets_from_linked_docs == other.sheets_from_linked_docs;
            result &= this.develFlags == other.develFlags;
            result &= this.units == other.units;
            // Compared without tolerance here, although SameAsForMultiimport does not look at
            // origin_position at all.
            result &= this.origin_position.Equals(other.origin_position);
            result &= this.origin_angle == other.origin_angle;
            result &= this.point_cloud == other.point_cloud;
            // The same reference, both null included, is equal; otherwise this side must be
            // non-null and its Equals must return true, so null here against non-null there is
            // unequal. persistent_options below follows the same rule.
            result &= ReferenceEquals(this.file_descrip, other.file_descrip) || this.file_descrip?.Equals(other.file_descrip) == true;
            result &= this.night_suppress_all_popups == other.night_suppress_all_popups;
            result &= this.export_dwf_to_pdf == other.export_dwf_to_pdf;
            result &= this.exportFlags == other.exportFlags;
            result &= this.night_license == other.night_license;
            result &= this.lines == other.lines;
            result &= Math.Abs(this.pointCloudDistance - other.pointCloudDistance) < 1e-6;
            result &= this.rotationVector.Equals(other.rotationVector);
            result &= ReferenceEquals(this.linkStates, other.linkStates) || (this.linkStates != null && other.linkStates != null && this.linkStates.SequenceEqual(other.linkStates));
            result &= this.user_properties == other.user_properties;
            result &= this.areas == other.areas;
            result &= this.worksets_load_type == other.worksets_load_type;
            result &= this.positioning_name == other.positioning_name;
            result &= this.Triangulation_Quality == other.Triangulation_Quality;
            result &= this.export_type == other.export_type;
            result &= ReferenceEquals(this.persistent_options, other.persistent_options) || this.persistent_options?.Equals(other.persistent_options) == true;
            result &= this.sheet_matching_type == other.sheet_matching_type;
            result &= this.force_export_ignore_skip_link == other.force_export_ignore_skip_link;
            result &= ExportParams.IsDictionaryEquals(this.settings_dictionary, other.settings_dictionary);
            return result;
        }

        /// <summary>
        /// Copies every stored member except productInfo into a new instance. Lists and the
        /// dictionary become new containers, and sheetGroup, file_descrip, persistent_options and
        /// each LinkState go through their own copy routines. night_worksets items, strings and the
        /// two vectors are assigned as they are. A null collection stays null and an empty one
        /// becomes a new empty one, so the null-versus-empty rule of Equals sees the same state on
        /// both sides.
        /// </summary>
        public ExportParams Clone()
        {
            ExportParams result = new ExportParams()
            {
                model3d = this.model3d,
                sheets = this.sheets,
                clashes = this.clashes,
                views = this.views,
                render_appearance = this.render_appearance,
                int_sheets = ((this.int_sheets == null) ? null : new List<int>(this.int_sheets)),
                string_sheets = ((this.string_sheets == null) ? null : new List<string>(this.string_sheets)),
                all_sheets = this.all_sheets,
                view = this.view,
                rooms = this.rooms,
                grids = this.grids,
                levels = this.levels,
                view_uuid = this.view_uuid,
                night_worksets = ((this.night_worksets == null) ? null : new List<ExportWorkset>(this.night_worksets)),
                sheet_format = this.sheet_format,
                night_sync_with_central = this.night_sync_with_central,
                night_sync_with_central_relinquish = this.night_sync_with_central_relinquish,
                overwrite_sheets_with_same_name = this.overwrite_sheets_with_same_name,
                docs_sheets = ((this.docs_sheets == null) ? null : new List<string>(this.docs_sheets)),
                int_sheets_doc_id = ((this.int_sheets_doc_id == null) ? null : new List<int>(this.int_sheets_doc_id)),
                multithreaded_export = this.multithreaded_export,
                positioning_type = this.positioning_type,
                sheetGroup = this.sheetGroup?.clone(),
                sheets_from_linked_docs = this.sheets_from_linked_docs,
                develFlags = this.develFlags,
                units = this.units,
                origin_position = this.origin_position,
                origin_angle = this.origin_angle,
                point_cloud = this.point_cloud,
                file_descrip = ((this.file_descrip == null) ? null : new ObjectDescripData(this.file_descrip)),
                night_suppress_all_popups = this.night_suppress_all_popups,
                export_dwf_to_pdf = this.export_dwf_to_pdf,
                exportFlags = this.exportFlags,
                night_license = this.night_license,
                lines = this.lines,
                pointCloudDistance = this.pointCloudDistance,
                rotationVector = this.rotationVector,
                linkStates = this.linkStates?.Select((LinkState item) => new LinkState(item)).ToList(),
                user_properties = this.user_properties,
                areas = this.areas,
                worksets_load_type = this.worksets_load_type,
                positioning_name = this.positioning_name,
                Triangulation_Quality = this.Triangulation_Quality,
                export_type = this.export_type,
                persistent_options = ((this.persistent_options == null) ? null : new PersistentExportOptions(this.persistent_options)),
                sheet_matching_type = this.sheet_matching_type,
                force_export_ignore_skip_link = this.force_export_ignore_skip_link,
                settings_dictionary = ((this.settings_dictionary == null) ? null : new Dictionary<string, string>(this.settings_dictionary))
            };
            return result;
        }

        /// <summary>
        /// The same reference, two nulls included, is equal, and exactly one null is unequal.
        /// Otherwise counts must match and a.Except(b) must be empty; because a dictionary holds
        /// each key once, this means both hold the same pairs. For {x:1, y:2} against {x:1, y:3},
        /// counts are 2 and 2 but Except yields (y, 2), so false. Pairs are compared with
        /// KeyValuePair's default equality, not with the dictionaries' own key comparers.
        /// </summary>
        public static bool IsDictionaryEquals<TKey, TValue>(IDictionary<TKey, TValue> a, IDictionary<TKey, TValue> b)
        {
            if (ReferenceEquals(a, b))
                return true;
            if ((a == null) ^ (b == null))
                return false;
            return a.Count == b.Count && !a.Except(b).Any();
        }

        /// <summary>
        /// Copies from other the settings that SameAsForMultiimport compares and leaves the sheet
        /// lists, view, worksets, origin_position, file_descrip and the other members untouched.
        /// other and other.settings_dictionary must be non-null, since the Dictionary copy
        /// constructor throws ArgumentNullException on null. The copy is a new dictionary, so later
        /// edits on either side stay separate.
        /// </summary>
        public void SetScheduledParams(ExportParams other)
        {
            this.all_sheets = other.all_sheets;
            this.clashes = other.clashes;
            this.export_dwf_to_pdf = other.export_dwf_to_pdf;
            this.grids = other.grids;
            this.levels = other.levels;
            this.lines = other.lines;
            this.model3d = other.model3d;
            this.multithreaded_export = other.multithreaded_export;
            this.night_suppress_all_popups = other.night_suppress_all_popups;
            this.night_sync_with_central = other.night_sync_with_central;
            this.night_sync_with_central_relinquish = other.night_sync_with_central_relinquish;
            this.overwrite_sheets_with_same_name = other.overwrite_sheets_with_same_name;
            this.point_cloud = other.point_cloud;
            this.render_appearance = other.render_appearance;
            this.rooms = other.rooms;
            this.areas = other.areas;
            this.sheets = other.sheets;
            this.sheets_from_linked_docs = other.sheets_from_linked_docs;
            // These two assignments go through develFlags, which is itself assigned from other
            // further down, so the end result is other's develFlags whatever their order.
            this.show_do_import = other.show_do_import;
            this.show_editor = other.show_editor;
            this.user_properties = other.user_properties;
            this.views = other.views;
            this.pointCloudDistance = other.pointCloudDistance;
            this.night_license = other.night_license;
            this.origin_angle = other.origin_angle;
            this.rotationVector = other.rotationVector;    
            this.exportFlags = other.exportFlags;
            this.develFlags = other.develFlags;
            this.positioning_type = other.positioning_type;
            this.positioning_name = other.positioning_name;
            this.units = other.units;
            this.settings_dictionary = new Dictionary<string, string> (other.settings_dictionary);
        }

        /// <summary>
        /// Rebuilds night_worksets from worksets according to worksetsLoadType, reusing the
        /// existing list after clearing it, and stores worksetsLoadType as it is. Because Clear
        /// runs before worksets is read, passing night_worksets itself ends with an empty list.
        /// worksets must be non-null.
        /// </summary>
        public void SetWorksets(List<ExportWorkset> worksets, int worksetsLoadType)
        {
            worksets_load_type = worksetsLoadType;
            //преобразуем worksets для экспорта
            if (night_worksets == null)
                night_worksets = new List<ExportWorkset>();
            night_worksets.Clear();
            switch ((ralveto.WorksetsHelper.LoadedWorksetsType)worksetsLoadType)
            {
                case ralveto.WorksetsHelper.LoadedWorksetsType.Previously:
                    // Keeps only worksets whose open is true and leaves their open values alone.
                    night_worksets.AddRange(worksets.Where(w => w.open));
                    break;
                case ralveto.WorksetsHelper.LoadedWorksetsType.All:
                    foreach (var ws in worksets)
                    {
                        // Changes the caller's workset object itself before storing it, so open is
                        // true on it afterwards wherever else it is held.
                        ws.open = true;
                        night_worksets.Add(ws);
                    }
                    break;
                // The int is cast without a check, so any value naming no member of
                // LoadedWorksetsType lands here and keeps every workset as given.
                default:
                    night_worksets.AddRange(worksets);
                    break;
            }
        }

        /// <summary>
        /// Typed view over the LINES_EXPORT_MODE entry. The getter returns null when the dictionary
        /// is null, the key is absent or Enum.TryParse rejects the text; TryParse also accepts
        /// digits, so numeric text parses even with no member of that value. The setter creates the
        /// dictionary when needed, stores value.ToString() for a value and removes the key for
        /// null, so setting null and reading back gives null.
        /// </summary>
        public LinesExportMode? LinesExportMode
        {
            get =>
                settings_dictionary?.TryGetValue(SettingsDictionaryKeys.LinesExportMode, out string str) == true 
                && Enum.TryParse<LinesExportMode>(str, out LinesExportMode mode) 
                ? mode 
                : (LinesExportMode?)null;
            set
            {
                if (settings_dictionary == null)
                    settings_dictionary = new Dictionary<string, string>();

                if (value is LinesExportMode mode)
                    settings_dictionary[SettingsDictionaryKeys.LinesExportMode] = mode.ToString();
                else
                    settings_dictionary.Remove(SettingsDictionaryKeys.LinesExportMode);
            }
        }

        /// <summary>
        /// Reads LINKS_SKIP_MODE and falls back to SkipBrokenLinks when the dictionary, the key or
        /// a parsable value is missing. The setter always writes, even SkipBrokenLinks, so it can
        /// add the key but never remove it. An instance with SkipBrokenLinks set reads the same as
        /// one without the key, yet IsDictionaryEquals, and so Equals, tells them apart.
        /// </summary>
        public RevitLinksSetting RevitLinksSkipSetting
        {
            get => 
                settings_dictionary?.TryGetValue(SettingsDictionaryKeys.LinksSkipMode, out string strVal) == true 
                && Enum.TryParse<RevitLinksSetting>(strVal, out RevitLinksSetting val) 
                ? val 
                : RevitLinksSetting.SkipBrokenLinks;
            set
            {
                if (settings_dictionary == null)
                    settings_dictionary = new Dictionary<string, string>();

                // Stores the enum's ToString(), so a value without a member name is kept as digits
                // and still parses back through the getter.
                settings_dictionary[SettingsDictionaryKeys.LinksSkipMode] = value.ToString();
            }
        }

        /// <summary>
        /// Builds an ExportNightEnv for modelFilePath from view_uuid, night_suppress_all_popups,
        /// worksets_load_type and file_descrip turned into a dictionary. The workset fields are
        /// filled only when night_worksets has entries: the uuid of each, sync_with_central set to
        /// true and the stored relinquish flag. With a null or empty list the sync fields keep
        /// whatever a new ExportNightEnv holds.
        /// </summary>
        public ExportNightEnv GetEnvForRevit(string modelFilePath)
        {
            ExportNightEnv exportNightEnv = new ExportNightEnv();
            exportNightEnv.path = modelFilePath;
            exportNightEnv.view_uuid = this.view_uuid;
            exportNightEnv.suppress_popups = this.night_suppress_all_popups;

            exportNightEnv.worksets_load_type = this.worksets_load_type;

            exportNightEnv.file_descrip = ObjectDescripData.ToDictionary(file_descrip);
            if (night_worksets != null && night_worksets.Count > 0)
            {
                exportNightEnv.worksetUUIDs = (from w in this.night_worksets
                                               select w.uuid).ToList<string>();
                // Set to true whenever worksets are present, without consulting
                // night_sync_with_central.
                exportNightEnv.sync_with_central = true;
                exportNightEnv.sync_with_central_relinquish = this.night_sync_with_central_relinquish;

                Log.Write("LaunchCad: Revit use worksets, sync = " + exportNightEnv.sync_with_central);
            }
            return exportNightEnv;
        }

        /// <summary>
        /// Does nothing for null data; otherwise stores data as file_descrip. A default sheet
        /// output is added only while no bit of EF_EXPORT_SHEET_TYPE_MASK is set, so a choice
        /// already present is never overridden. Bits outside the mask, such as
        /// EF_SHEET_BINDING_ONLY, do not block the default.
        /// </summary>
        public void UpdateFileDescripAndDefaultSheetExportFlags(ObjectDescripData data)
        {
            if (data == null)
                return;
            file_descrip = data;

            // Mask test for any bit: with exportFlags 512 the result is 512, not 0, and the method
            // returns with file_descrip already replaced.
            if ((this.exportFlags & ExportParams.ExportFlags.EF_EXPORT_SHEET_TYPE_MASK) != 0)
                return;
            // Enum.TryParse accepts a member name, any alias, a comma-separated list of names or
            // digits, case-sensitively; null or unknown text leaves exportFlags as it was.
            // Whatever parses is ORed in whole, so EF_EXPORT_PDF_REVIT adds 512, and a name
            // outside the mask, such as EF_HI_RES_TEXTURES, would be added as well.
            string str = file_descrip.GetDesc("DEFAULT_SHEET_EXPORT_FLAGS");
            if (Enum.TryParse<ExportParams.ExportFlags>(str, out ExportParams.ExportFlags val))
            {
                exportFlags |= val;
                Log.Write("exportFlags: set default sheet printer to " + str);
            }
        }

#region Serializer/Deserializer
		/// <summary>
		/// Reads a whole stream into a new instance; reading stops only at end of stream, so the
		/// stream must hold this one message and nothing after it.
		/// </summary>
		public static ExportParams Deserialize(Stream stream)
		{
			var instance = new ExportParams();
			Deserialize(stream, instance);
			return instance;
		}
		/// <summary>
		/// Reads one message preceded by its varint length and leaves the stream right after it, so
		/// several messages can follow one another.
		/// </summary>
		public static ExportParams DeserializeLengthDelimited(Stream stream)
		{
			ExportParams instance = new ExportParams();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		/// <summary>
		/// Reads a message whose byte length the caller already knows and that has no prefix in the
		/// stream.
		/// </summary>
		public static ExportParams DeserializeLength(Stream stream, int length)
		{
			ExportParams instance = new ExportParams();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		/// <summary>
		/// Parses a byte array that holds exactly one message, through a MemoryStream over that
		/// array.
		/// </summary>
		public static ExportParams Deserialize(byte[] buffer)
		{
			var instance = new ExportParams();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Same, but reads into the caller's instance, which is first reset as Deserialize(Stream,
		/// instance) does, and returns it.
		/// </summary>
		public static ExportParams Deserialize(byte[] buffer, ExportParams instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
			
		/// <summary>
		/// Core reader: resets defaults, then reads key after key until ReadByte reports end of
		/// stream. Collections are created only when null, so a reused instance keeps its list
		/// items and dictionary entries, and repeated fields are appended after them. The scalars
		/// set before the loop return to their defaults, while the others keep the instance's
		/// current values when the stream lacks them.
		/// </summary>
		public static ExportParams Deserialize(Stream stream, ExportParams instance)
		{
			if(instance.int_sheets == null)
				instance.int_sheets = new List<int>();
			if(instance.string_sheets == null)
				instance.string_sheets = new List<string>();
			// These defaults apply whenever the stream lacks the field, and they differ from the
			// false and zero a plain constructor gives.
			instance.rooms = true;
			instance.grids = true;
			instance.levels = true;
			if(instance.night_worksets == null)
				instance.night_worksets = new List<ExportWorkset>();
			instance.sheet_format = ExportParams.SheetFormat.DEFAULT;
			instance.overwrite_sheets_with_same_name = true;
			if(instance.docs_sheets == null)
				instance.docs_sheets = new List<string>();
			if(instance.int_sheets_doc_id == null)
				instance.int_sheets_doc_id = new List<int>();
			instance.positioning_type = PositioningType.SharedCoordinates;
			instance.sheets_from_linked_docs = true;
			instance.develFlags = DevelFlags.DF_DEFAULT;
			instance.exportFlags = ExportParams.ExportFlags.EF_NONE;
			instance.night_license = ExportParams.LicenseType.AdLM;
            if (instance.linkStates == null)
                instance.linkStates = new List<LinkState>();
            instance.Triangulation_Quality = ExportParams.TriangQual.HighPerformance;
			instance.export_type = ExportType.Direct;
			instance.sheet_matching_type = ExportParams.SheetMatchingType.Combo;
			// Created here so that the dictionary entries read in the loop have a target.
			if(instance.settings_dictionary == null)
				instance.settings_dictionary = new Dictionary<string, string>();
			// Each turn reads one key. A Protocol Buffers key is a varint holding field number and
			// wire type; keys that fit one byte are matched whole by the cases below, each reading
			// its value in the encoding that field is written with.
			while(true)
			{
				int keyByte = stream.ReadByte();
				// The only normal exit: the stream has ended between fields.
				if(keyByte == -1)
					break;
				switch(keyByte)
				{
					case 8:
					{
						instance.model3d = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					}
					case 16:
					{
						instance.sheets = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					}
					case 24:
					{
						instance.clashes = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					}
					case 32:
					{
						instance.views = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					}
					case 40:
					{
						instance.render_appearance = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					}
					case 48:
					{
						// Repeated field: each key adds one element, so n keys give n elements in
						// stream order. The varint is read as ulong and cast to int, undoing the
						// cast Serialize applies.
						instance.int_sheets.Add((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					}
					case 58:
					{
						instance.string_sheets.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
						continue;
					}
					case 64:
					{
						instance.all_sheets = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					}
					case 74:
					{
						instance.view = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					}
					case 80:
					{
						instance.rooms = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					}
					case 88:
					{
						instance.grids = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					}
					case 96:
					{
						instance.levels = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					}
					case 106:
					{
						instance.view_uuid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					}
					case 114:
					{
						// Each workset arrives as its own length-prefixed message and is appended.
						instance.night_worksets.Add(ExportWorkset.DeserializeLengthDelimited(stream));
						continue;
					}
					case 120:
					{
						// Read as a number and cast without validation, so an unknown value
						// becomes an unnamed SheetFormat.
						instance.sheet_format = (ExportParams.SheetFormat)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					}
					default:
					{
						// Keys that no case above names, including all keys longer than one byte,
						// are decoded by ReadKey into field number and wire type and dispatched on
						// the field number.
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch(key.Field)
						{
							default:
							{
								// Unknown field numbers are skipped according to their wire type,
								// so data carrying extra fields still loads.
								SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								break;
							}
							case 0:
								// Field number 0 is never valid in Protocol Buffers, so meeting it
								// means the reader is out of step with the data.
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							case 16:
							{
								// Every case checks the wire type first, so its read runs only
								// when the key carries the encoding this field is written with.
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								break;

								instance.night_sync_with_central = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
								continue;
							}
							case 17:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								break;

								instance.night_sync_with_central_relinquish = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
								continue;
							}
							case 22:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								break;

								instance.overwrite_sheets_with_same_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
								continue;
							}
							case 23:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								break;

								instance.docs_sheets.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
								continue;
							}
							case 24:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								break;

								instance.int_sheets_doc_id.Add((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							}
							case 26:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								break;

								instance.multithreaded_export = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
								continue;
							}
							case 27:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								break;

								instance.positioning_type = (PositioningType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							}
							case 28:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								break;

								// An existing group is read into rather than replaced, so values
								// the stream lacks keep what that object held.
								if(instance.sheetGroup == null)
									instance.sheetGroup = VisGroup.DeserializeLengthDelimited(stream);
								else
									VisGroup.DeserializeLengthDelimited(stream, instance.sheetGroup);
								continue;
							}
							case 29:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								break;

								instance.sheets_from_linked_docs = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
								continue;
							}
							case 30:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								break;

								instance.develFlags = (DevelFlags)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							}
							case 31:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								break;

								instance.units = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							}
							case 32:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								break;

                                // Read in place through ref, which is why origin_position is a
                                // field.
                                Vector3d.DeserializeLengthDelimited(stream, ref instance.origin_position);
								continue;
							}
							case 33:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Fixed32)
								break;

								// Fixed32 wire type: four bytes read as a float, matching
								// WriteFloat in Serialize.
								instance.origin_angle = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
								continue;
							}
							case 34:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								break;

								instance.point_cloud = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
								continue;
							}
							case 35:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								break;

								if(instance.file_descrip == null)
									instance.file_descrip = ObjectDescripData.DeserializeLengthDelimited(stream);
								else
									ObjectDescripData.DeserializeLengthDelimited(stream, instance.file_descrip);
								continue;
							}
							case 36:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								break;

								instance.night_suppress_all_popups = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
								continue;
							}
							case 37:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								break;

								instance.export_dwf_to_pdf = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
								continue;
							}
							case 38:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								break;

								instance.exportFlags = (ExportParams.ExportFlags)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							}
							case 39:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								break;

								instance.productInfo = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
								continue;
							}
							case 40:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								break;

								instance.night_license = (ExportParams.LicenseType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							}
							case 41:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								break;

								instance.lines = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
								continue;
							}
							case 42:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Fixed32)
								break;

								instance.pointCloudDistance = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
								continue;
							}
							case 43:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								break;

                                Vector3d.DeserializeLengthDelimited(stream, ref instance.rotationVector);
                                continue;
							}
							case 44:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								break;
								// Appended like the other repeated fields; linkStates was created
								// above, so Add always has a list.
								instance.linkStates.Add(LinkState.DeserializeLengthDelimited(stream));
								continue;
							}
							case 45:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								break;

								instance.user_properties = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
								continue;
							}
							case 46:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								break;

								instance.areas = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
								continue;
							}
							case 47:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								break;

								instance.worksets_load_type = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							}
							case 48:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								break;

								instance.positioning_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
								continue;
							}
							case 49:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								break;

								instance.Triangulation_Quality = (ExportParams.TriangQual)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							}
							case 50:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								break;

								instance.export_type = (ExportType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							}
							case 51:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								break;

								if(instance.persistent_options == null)
									instance.persistent_options = PersistentExportOptions.DeserializeLengthDelimited(stream);
								else
									PersistentExportOptions.DeserializeLengthDelimited(stream, instance.persistent_options);
								continue;
							}
							case 52:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								break;

								instance.sheet_matching_type = (ExportParams.SheetMatchingType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							}
							case 53:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								break;

								instance.force_export_ignore_skip_link = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
								continue;
							}
							case 54:
							{
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								break;

								kvp_54_string_string val_54 = kvp_54_string_string.DeserializeLengthDelimited(stream);
								// Dictionary.Add throws ArgumentException when the key is already
								// present, whether it came twice in the stream or was left in a
								// reused instance, and ArgumentNullException when the entry
								// carried no Key.
								instance.settings_dictionary.Add(val_54.Key, val_54.Value);
								continue;
							}
						}
						// Reached after a skipped field; control falls to the end of the loop body
						// and the next key is read.
						break;
					}
				}
			}
			return instance;
		}
		/// <summary>
		/// Same resets and field handling as Deserialize(Stream, instance), but bounded: a varint
		/// length is read first and fields are read while Position is below the end that length
		/// marks. The stream must report Position.
		/// </summary>
		public static ExportParams DeserializeLengthDelimited(Stream stream, ExportParams instance)
		{
			if(instance.int_sheets == null)
				instance.int_sheets = new List<int>();
			if(instance.string_sheets == null)
				instance.string_sheets = new List<string>();
			instance.rooms = true;
			instance.grids = true;
			instance.levels = true;
			if(instance.night_worksets == null)
				instance.night_worksets = new List<ExportWorkset>();
			instance.sheet_format = ExportParams.SheetFormat.DEFAULT;
			instance.overwrite_sheets_with_same_name = true;
			if(instance.docs_sheets == null)
				instance.docs_sheets = new List<string>();
			if(instance.int_sheets_doc_id == null)
				instance.int_sheets_doc_id = new List<int>();
			instance.positioning_type = PositioningType.SharedCoordinates;
			instance.sheets_from_linked_docs = true;
			instance.develFlags = DevelFlags.DF_DEFAULT;
			instance.exportFlags = ExportParams.ExportFlags.EF_NONE;
			instance.night_license = ExportParams.LicenseType.AdLM;
            if (instance.linkStates == null)
                instance.linkStates = new List<LinkState>();
            instance.Triangulation_Quality = ExportParams.TriangQual.HighPerformance;
			instance.export_type = ExportType.Direct;
			instance.sheet_matching_type = ExportParams.SheetMatchingType.Combo;
			if(instance.settings_dictionary == null)
				instance.settings_dictionary = new Dictionary<string, string>();
			// limit becomes an absolute position: at position 100 with a one-byte prefix holding
			// 5, Position moves to 101 and limit is 106.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(true)
			{
				if(stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					// Inside the bound, end of stream means the data is shorter than its prefix
					// said, so here it is an error rather than the normal exit.
					if(keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch(keyByte)
					{
						case 8:
						{
							instance.model3d = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						}
						case 16:
						{
							instance.sheets = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						}
						case 24:
						{
							instance.clashes = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						}
						case 32:
						{
							instance.views = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						}
						case 40:
						{
							instance.render_appearance = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						}
						case 48:
						{
							instance.int_sheets.Add((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
							continue;
						}
						case 58:
						{
							// Strings are length-delimited UTF-8, as Protocol Buffers defines
							// them.
							instance.string_sheets.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
							continue;
						}
						case 64:
						{
							instance.all_sheets = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						}
						case 74:
						{
							instance.view = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						}
						case 80:
						{
							instance.rooms = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						}
						case 88:
						{
							instance.grids = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						}
						case 96:
						{
							instance.levels = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						}
						case 106:
						{
							instance.view_uuid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						}
						case 114:
						{
							instance.night_worksets.Add(ExportWorkset.DeserializeLengthDelimited(stream));
							continue;
						}
						case 120:
						{
							instance.sheet_format = (ExportParams.SheetFormat)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						}
						default:
						{
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch(key.Field)
							{
								default:
								{
									SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
									break;
								}
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								case 16:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.night_sync_with_central = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
									continue;
								}
								case 17:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.night_sync_with_central_relinquish = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
									continue;
								}
								case 22:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.overwrite_sheets_with_same_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
									continue;
								}
								case 23:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;

									instance.docs_sheets.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
									continue;
								}
								case 24:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.int_sheets_doc_id.Add((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
									continue;
								}
								case 26:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.multithreaded_export = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
									continue;
								}
								case 27:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.positioning_type = (PositioningType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
									continue;
								}
								case 28:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;

									if(instance.sheetGroup == null)
										instance.sheetGroup = VisGroup.DeserializeLengthDelimited(stream);
									else
										VisGroup.DeserializeLengthDelimited(stream, instance.sheetGroup);
									continue;
								}
								case 29:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.sheets_from_linked_docs = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
									continue;
								}
								case 30:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									// Replaces the whole bit set, so show_editor and
									// show_do_import take their values from here.
									instance.develFlags = (DevelFlags)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
									continue;
								}
								case 31:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.units = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
									continue;
								}
								case 32:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;

                                    Vector3d.DeserializeLengthDelimited(stream, ref instance.origin_position);
									continue;
								}
								case 33:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Fixed32)
									break;

									instance.origin_angle = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
									continue;
								}
								case 34:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.point_cloud = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
									continue;
								}
								case 35:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;

									if(instance.file_descrip == null)
										instance.file_descrip = ObjectDescripData.DeserializeLengthDelimited(stream);
									else
										ObjectDescripData.DeserializeLengthDelimited(stream, instance.file_descrip);
									continue;
								}
								case 36:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.night_suppress_all_popups = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
									continue;
								}
								case 37:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.export_dwf_to_pdf = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
									continue;
								}
								case 38:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									// Replaces exportFlags outright; the EF_NONE reset before the
									// loop only shows when this key is absent.
									instance.exportFlags = (ExportParams.ExportFlags)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
									continue;
								}
								case 39:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;

									// Taken as stored; nothing in this class parses the JSON back.
									instance.productInfo = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
									continue;
								}
								case 40:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.night_license = (ExportParams.LicenseType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
									continue;
								}
								case 41:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.lines = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
									continue;
								}
								case 42:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Fixed32)
									break;

									instance.pointCloudDistance = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
									continue;
								}
								case 43:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;

                                    Vector3d.DeserializeLengthDelimited(stream, ref instance.rotationVector);
                                    continue;
								}
								case 44:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
									instance.linkStates.Add(LinkState.DeserializeLengthDelimited(stream));
									continue;
								}
								case 45:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.user_properties = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
									continue;
								}
								case 46:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.areas = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
									continue;
								}
								case 47:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.worksets_load_type = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
									continue;
								}
								case 48:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;

									instance.positioning_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
									continue;
								}
								case 49:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.Triangulation_Quality = (ExportParams.TriangQual)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
									continue;
								}
								case 50:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.export_type = (ExportType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
									continue;
								}
								case 51:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;

									if(instance.persistent_options == null)
										instance.persistent_options = PersistentExportOptions.DeserializeLengthDelimited(stream);
									else
										PersistentExportOptions.DeserializeLengthDelimited(stream, instance.persistent_options);
									continue;
								}
								case 52:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.sheet_matching_type = (ExportParams.SheetMatchingType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
									continue;
								}
								case 53:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.force_export_ignore_skip_link = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
									continue;
								}
								case 54:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;

									kvp_54_string_string val_54 = kvp_54_string_string.DeserializeLengthDelimited(stream);
									instance.settings_dictionary.Add(val_54.Key, val_54.Value);
									continue;
								}
							}
							break;
						}
					}
					// After any field, read or skipped, control returns to the bound check.
					continue;
				}
				// Landing exactly on limit ends the message; a field that ran past it means prefix
				// and content disagree, and InvalidOperationException is thrown.
				if(stream.Position == limit)
					break;
				else
					throw new System.InvalidOperationException("Read past max limit");
			}
			return instance;
		}
		/// <summary>
		/// Bounded reader whose length comes from the caller instead of a prefix: limit is Position
		/// plus length, e.g. 40 + 12 = 52, and the same end checks apply. A length of zero reads no
		/// fields but still applies the resets.
		/// </summary>
		public static ExportParams DeserializeLength(Stream stream, int length, ExportParams instance)
		{
			if(instance.int_sheets == null)
				instance.int_sheets = new List<int>();
			if(instance.string_sheets == null)
				instance.string_sheets = new List<string>();
			instance.rooms = true;
			instance.grids = true;
			instance.levels = true;
			if(instance.night_worksets == null)
				instance.night_worksets = new List<ExportWorkset>();
			instance.sheet_format = ExportParams.SheetFormat.DEFAULT;
			instance.overwrite_sheets_with_same_name = true;
			if(instance.docs_sheets == null)
				instance.docs_sheets = new List<string>();
			if(instance.int_sheets_doc_id == null)
				instance.int_sheets_doc_id = new List<int>();
			instance.positioning_type = PositioningType.SharedCoordinates;
			instance.sheets_from_linked_docs = true;
			instance.develFlags = DevelFlags.DF_DEFAULT;
			instance.exportFlags = ExportParams.ExportFlags.EF_NONE;
			instance.night_license = ExportParams.LicenseType.AdLM;
            if (instance.linkStates == null)
                instance.linkStates = new List<LinkState>();
            instance.Triangulation_Quality = ExportParams.TriangQual.HighPerformance;
			instance.export_type = ExportType.Direct;
			instance.sheet_matching_type = ExportParams.SheetMatchingType.Combo;
			if(instance.settings_dictionary == null)
				instance.settings_dictionary = new Dictionary<string, string>();
			long limit = stream.Position + length;
			while(true)
			{
				if(stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch(keyByte)
					{
						case 8:
						{
							instance.model3d = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						}
						case 16:
						{
							instance.sheets = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						}
						case 24:
						{
							instance.clashes = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						}
						case 32:
						{
							instance.views = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						}
						case 40:
						{
							instance.render_appearance = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						}
						case 48:
						{
							instance.int_sheets.Add((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
							continue;
						}
						case 58:
						{
							instance.string_sheets.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
							continue;
						}
						case 64:
						{
							instance.all_sheets = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						}
						case 74:
						{
							instance.view = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						}
						case 80:
						{
							instance.rooms = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						}
						case 88:
						{
							instance.grids = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						}
						case 96:
						{
							instance.levels = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						}
						case 106:
						{
							instance.view_uuid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						}
						case 114:
						{
							instance.night_worksets.Add(ExportWorkset.DeserializeLengthDelimited(stream));
							continue;
						}
						case 120:
						{
							instance.sheet_format = (ExportParams.SheetFormat)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						}
						default:
						{
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch(key.Field)
							{
								default:
								{
									SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
									break;
								}
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								case 16:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.night_sync_with_central = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
									continue;
								}
								case 17:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.night_sync_with_central_relinquish = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
									continue;
								}
								case 22:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.overwrite_sheets_with_same_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
									continue;
								}
								case 23:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;

									instance.docs_sheets.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
									continue;
								}
								case 24:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.int_sheets_doc_id.Add((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
									continue;
								}
								case 26:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.multithreaded_export = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
									continue;
								}
								case 27:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.positioning_type = (PositioningType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
									continue;
								}
								case 28:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;

									if(instance.sheetGroup == null)
										instance.sheetGroup = VisGroup.DeserializeLengthDelimited(stream);
									else
										VisGroup.DeserializeLengthDelimited(stream, instance.sheetGroup);
									continue;
								}
								case 29:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.sheets_from_linked_docs = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
									continue;
								}
								case 30:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.develFlags = (DevelFlags)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
									continue;
								}
								case 31:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									// Varint cast to int; the units field notes how negative
									// values round trip.
									instance.units = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
									continue;
								}
								case 32:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;

                                    Vector3d.DeserializeLengthDelimited(stream, ref instance.origin_position);
									continue;
								}
								case 33:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Fixed32)
									break;

									instance.origin_angle = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
									continue;
								}
								case 34:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.point_cloud = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
									continue;
								}
								case 35:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;

									if(instance.file_descrip == null)
										instance.file_descrip = ObjectDescripData.DeserializeLengthDelimited(stream);
									else
										ObjectDescripData.DeserializeLengthDelimited(stream, instance.file_descrip);
									continue;
								}
								case 36:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.night_suppress_all_popups = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
									continue;
								}
								case 37:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.export_dwf_to_pdf = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
									continue;
								}
								case 38:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.exportFlags = (ExportParams.ExportFlags)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
									continue;
								}
								case 39:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;

									instance.productInfo = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
									continue;
								}
								case 40:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.night_license = (ExportParams.LicenseType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
									continue;
								}
								case 41:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.lines = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
									continue;
								}
								case 42:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Fixed32)
									break;

									instance.pointCloudDistance = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
									continue;
								}
								case 43:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;

                                    Vector3d.DeserializeLengthDelimited(stream, ref instance.rotationVector);
                                    continue;
								}
								case 44:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
									instance.linkStates.Add(LinkState.DeserializeLengthDelimited(stream));
									continue;
								}
								case 45:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.user_properties = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
									continue;
								}
								case 46:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.areas = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
									continue;
								}
								case 47:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									// Stored as a plain int; the LoadedWorksetsType cast happens
									// only in SetWorksets.
									instance.worksets_load_type = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
									continue;
								}
								case 48:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;

									instance.positioning_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
									continue;
								}
								case 49:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.Triangulation_Quality = (ExportParams.TriangQual)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
									continue;
								}
								case 50:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.export_type = (ExportType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
									continue;
								}
								case 51:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;

									// An existing options object is read into, as with sheetGroup
									// and file_descrip.
									if(instance.persistent_options == null)
										instance.persistent_options = PersistentExportOptions.DeserializeLengthDelimited(stream);
									else
										PersistentExportOptions.DeserializeLengthDelimited(stream, instance.persistent_options);
									continue;
								}
								case 52:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.sheet_matching_type = (ExportParams.SheetMatchingType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
									continue;
								}
								case 53:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;

									instance.force_export_ignore_skip_link = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
									continue;
								}
								case 54:
								{
									if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;

									kvp_54_string_string val_54 = kvp_54_string_string.DeserializeLengthDelimited(stream);
									instance.settings_dictionary.Add(val_54.Key, val_54.Value);
									continue;
								}
							}
							break;
						}
					}
					continue;
				}
				if(stream.Position == limit)
					break;
				else
					throw new System.InvalidOperationException("Read past max limit");
			}
			return instance;
		}

		/// <summary>
		/// Writes every field of instance in a fixed order, with no length prefix for the message
		/// as a whole, which DeserializeLengthDelimited would expect. Booleans, enums, numbers and
		/// the two vectors are always written, even at their defaults. Strings and single nested
		/// messages are written only when non-null, and each list item under its own key, so a null
		/// or empty list writes nothing. A null instance throws on the first field access.
		/// </summary>
		public static void Serialize(Stream stream, ExportParams instance)
		{
			stream.WriteByte(8);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.model3d);
			stream.WriteByte(16);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.sheets);
			stream.WriteByte(24);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.clashes);
			stream.WriteByte(32);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.views);
			stream.WriteByte(40);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.render_appearance);
			// Unpacked repeated field: one key and one varint per item; a negative int becomes a
			// ten-byte varint after the cast to ulong.
			if(instance.int_sheets != null)
			{
				foreach(int i in instance.int_sheets)
				{
					stream.WriteByte(48);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)i);
				}
			}
			if(instance.string_sheets != null)
			{
				foreach(string i in instance.string_sheets)
				{
					stream.WriteByte(58);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, i);
				}
			}
			
			stream.WriteByte(64);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.all_sheets);
            // A null string is left out, so after a round trip it stays as the receiving instance
            // had it; an empty string is written and comes back as "".
            string val_9 = instance.view;
			if(val_9 != null)
			{
				stream.WriteByte(74);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, val_9);
			}
			
			stream.WriteByte(80);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.rooms);
			stream.WriteByte(88);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.grids);
			stream.WriteByte(96);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.levels);
			string val_10 = instance.view_uuid;
			if(val_10 != null)
			{
				stream.WriteByte(106);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, val_10);
			}
			if(instance.night_worksets != null)
			{
				foreach(var instance_night_worksets in instance.night_worksets)
				{
					stream.WriteByte(114);
					// The nested message is first written to a pooled RecyclableMemoryStream so
					// its length is known, then the length varint and the bytes go to the output;
					// every nested message below is framed this way.
					using (var memStream = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						ExportWorkset.Serialize(memStream, instance_night_worksets);
						uint size = (uint)memStream.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
						// Write to actual stream
						memStream.WriteTo(stream);
					}
				}
			}
			stream.WriteByte(120);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.sheet_format);
			
			// field.name: night_sync_with_central
			// tag = 16
			stream.Write(new byte[]{128, 1},0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.night_sync_with_central);
			
			// field.name: night_sync_with_central_relinquish
			// tag = 17
			stream.Write(new byte[]{136, 1},0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.night_sync_with_central_relinquish);
			
			// field.name: overwrite_sheets_with_same_name
			// tag = 22
			stream.Write(new byte[]{176, 1},0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.overwrite_sheets_with_same_name);
			if(instance.docs_sheets != null)
			{
				foreach(string i in instance.docs_sheets)
				{
					// field.name: docs_sheets
					// tag = 23
					stream.Write(new byte[]{186, 1},0, 2);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, i);
				}
			}
			
			if(instance.int_sheets_doc_id != null)
			{
				foreach(int i in instance.int_sheets_doc_id)
				{
					// field.name: int_sheets_doc_id
					// tag = 24
					stream.Write(new byte[]{192, 1},0, 2);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)i);
				}
			}
			
			// field.name: multithreaded_export
			// tag = 26
			stream.Write(new byte[]{208, 1},0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.multithreaded_export);
			
			// field.name: positioning_type
			// tag = 27
			stream.Write(new byte[]{216, 1},0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.positioning_type);
			VisGroup val_28 = instance.sheetGroup;
			if(val_28 != null)
			{
				// field.name: sheetGroup
				// tag = 28
				stream.Write(new byte[]{226, 1},0, 2);
				using (var memStream = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					VisGroup.Serialize(memStream, val_28);
					uint size = (uint)memStream.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
					// Write to actual stream
					memStream.WriteTo(stream);
				}
				
			}
			
			// field.name: sheets_from_linked_docs
			// tag = 29
			stream.Write(new byte[]{232, 1},0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.sheets_from_linked_docs);
			
			// field.name: develFlags
			// tag = 30
			stream.Write(new byte[]{240, 1},0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.develFlags);
			
			// field.name: units
			// tag = 31
			stream.Write(new byte[]{248, 1},0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.units);
			
			// origin_position is always written, framed like the nested messages above.
			stream.Write(new byte[]{130, 2}, 0, 2);
			using (var memStream = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
                Vector3d.Serialize(memStream, instance.origin_position);
				uint size = (uint)memStream.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
				// Write to actual stream
				memStream.WriteTo(stream);
			}

			// field.name: origin_angle
			// tag = 33
			stream.Write(new byte[]{141, 2},0, 2);
			// Fixed32 float: always four bytes after the key, whatever the value.
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.origin_angle);
			
			// field.name: point_cloud
			// tag = 34
			stream.Write(new byte[]{144, 2},0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.point_cloud);
			
            ObjectDescripData val_35 = instance.file_descrip;
			if(val_35 != null)
			{
				// field.name: file_descrip
				// tag = 35
				stream.Write(new byte[]{154, 2},0, 2);
				using (var memStream = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					ObjectDescripData.Serialize(memStream, val_35);
					uint size = (uint)memStream.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
					// Write to actual stream
					memStream.WriteTo(stream);
				}
				
			}
			
			// field.name: night_suppress_all_popups
			// tag = 36
			stream.Write(new byte[]{160, 2},0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.night_suppress_all_popups);
			
			// field.name: export_dwf_to_pdf
			// tag = 37
			stream.Write(new byte[]{168, 2},0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.export_dwf_to_pdf);
			
			// field.name: exportFlags
			// tag = 38
			stream.Write(new byte[]{176, 2},0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.exportFlags);
			
            // Written only once updateProductInfo or a deserializer has set it.
            string val_39 = instance.productInfo;
			if(val_39 != null)
			{
				// field.name: productInfo
				// tag = 39
				stream.Write(new byte[]{186, 2},0, 2);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, val_39);
			}
			
			// field.name: night_license
			// tag = 40
			stream.Write(new byte[]{192, 2},0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.night_license);
			
			// field.name: lines
			// tag = 41
			stream.Write(new byte[]{200, 2},0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.lines);
			
			// pointCloudDistance is written as a fixed32 float, then rotationVector is framed like
			// origin_position.
			stream.Write(new byte[]{213, 2}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.pointCloudDistance);
			
			stream.Write(new byte[]{218, 2}, 0, 2);
			using (var memStream = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
                Vector3d.Serialize(memStream, instance.rotationVector);
				uint size = (uint)memStream.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
				// Write to actual stream
				memStream.WriteTo(stream);
			}
			if(instance.linkStates != null)
			{
				foreach(var instance_linkStates in instance.linkStates)
				{
					// field.name: linkStates
					// tag = 44
					stream.Write(new byte[]{226, 2},0, 2);
					using (var memStream = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						LinkState.Serialize(memStream, instance_linkStates);
						uint size = (uint)memStream.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
						// Write to actual stream
						memStream.WriteTo(stream);
					}
				}
			}
			
			// field.name: user_properties
			// tag = 45
			stream.Write(new byte[]{232, 2},0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.user_properties);
			
			// field.name: areas
			// tag = 46
			stream.Write(new byte[]{240, 2},0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.areas);
			
			// field.name: worksets_load_type
			// tag = 47
			stream.Write(new byte[]{248, 2},0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.worksets_load_type);
			
            string val_48 = instance.positioning_name;
			if(val_48 != null)
			{
				// field.name: positioning_name
				// tag = 48
				stream.Write(new byte[]{130, 3},0, 2);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, val_48);
			}
			
			// field.name: Triangulation_Quality
			// tag = 49
			stream.Write(new byte[]{136, 3},0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Triangulation_Quality);
			
			// field.name: export_type
			// tag = 50
			stream.Write(new byte[]{144, 3},0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.export_type);
            PersistentExportOptions val_51 = instance.persistent_options;
			if(val_51 != null)
			{
				// field.name: persistent_options
				// tag = 51
				stream.Write(new byte[]{154, 3},0, 2);
				using (var memStream = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					PersistentExportOptions.Serialize(memStream, val_51);
					uint size = (uint)memStream.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
					// Write to actual stream
					memStream.WriteTo(stream);
				}
				
			}
			
			// field.name: sheet_matching_type
			// tag = 52
			stream.Write(new byte[]{160, 3},0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.sheet_matching_type);
			
			// field.name: force_export_ignore_skip_link
			// tag = 53
			stream.Write(new byte[]{168, 3},0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.force_export_ignore_skip_link);
			// One nested key/value message per entry; Dictionary enumeration order is not fixed by
			// contract, so two equal dictionaries can produce different bytes.
			if(instance.settings_dictionary != null)
			{
				foreach(System.Collections.Generic.KeyValuePair<string, string> i in instance.settings_dictionary)
				{
					// field.name: settings_dictionary
					// tag = 54
					stream.Write(new byte[]{178, 3},0, 2);
					using (var memStream = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						// Throws ArgumentNullException on a null Value after the entry's key has
						// already gone to stream, leaving the output partly written.
						kvp_54_string_string.Serialize(memStream, i);
						uint size = (uint)memStream.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
						// Write to actual stream
						memStream.WriteTo(stream);
					}
				}
			}
			
		}
		/// <summary>
		/// Serializes into a pooled stream and returns a copy of its contents through ToArray, so
		/// the array stays valid after the stream is disposed.
		/// </summary>
		public static byte[] SerializeToBytes(ExportParams instance)
		{
			using (var stream = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(stream, instance);
				return stream.ToArray();
			}

		}
#endregion
        /// <summary>
        /// Bits combined in exportFlags. Many names are aliases of one bit, so parsing any of them
        /// yields the same number, while Enum.ToString on such a value may return any of its names.
        /// The enum has no [Flags] attribute, so ToString of a combination with no name of its own
        /// gives digits, e.g. "96" for EF_EXPORT_PDF_ADOBE | EF_EXPORT_PDF_MS.
        /// </summary>
        public enum ExportFlags
        {
            EF_NONE = 0,
            EF_SHEET_BINDING_ONLY = 1,
            EF_EXPORT_DWF_TO_PDF = 2,
            EF_EXPORT_DWFX = 16, // 0x00000010
            EF_EXPORT_PDF_ADOBE = 32, // 0x00000020
            EF_EXPORT_PDF_MS = 64, // 0x00000040
            EF_EXPORT_PDF_CUTE = 128, // 0x00000080
            EF_EXPORT_PDF_BULLZIP = 256, // 0x00000100
            EF_EXPORT_PDF_REVIT = 512, // 0x00000200
            /// <summary>
            /// Seven sheet output bits; values 1, 4, 8 and everything from 1024 up lie outside it.
            /// </summary>
            EF_EXPORT_SHEET_TYPE_MASK = EF_EXPORT_PDF_REVIT | EF_EXPORT_PDF_BULLZIP | EF_EXPORT_PDF_CUTE | EF_EXPORT_PDF_MS | EF_EXPORT_PDF_ADOBE | EF_EXPORT_DWFX | EF_EXPORT_DWF_TO_PDF, // 0x000003F2

            // хинты для оптимизации (bitmask)
            EF_USE_DEFAULT_MODEL_MATRIX = 4,
            EF_HI_RES_TEXTURES = 8,
            // sheets keep only their coordinates (the sheet picker's check box); next free bit above the mask
            ExportSheetCoordinatesOnly = 1024, SHEETS_COORDINATES_ONLY = ExportSheetCoordinatesOnly,
            BINDING_SHEET_ONLY = EF_SHEET_BINDING_ONLY, SheetBindingOnly = EF_SHEET_BINDING_ONLY, // names the bridges (021 Archicad, 009 Vectorworks) use
            // Names the Revit plug-in uses for the same bits: 037 PlansExporter, 045 PrinterManager, 037 SheetsProvider (by printer).
            None = EF_NONE, Default = EF_NONE, sheet_binding_only = EF_SHEET_BINDING_ONLY, ExportSheetsAsBinding = EF_SHEET_BINDING_ONLY,
            ExportAsDwfFromPlainPdf = EF_EXPORT_DWF_TO_PDF, ExportAsDwf = EF_EXPORT_DWFX, UseAdobeAcrobat = EF_EXPORT_PDF_ADOBE,
            UseBluebeamRevu = EF_EXPORT_PDF_MS, UseCutePdf = EF_EXPORT_PDF_CUTE, UseBullzipPdf = EF_EXPORT_PDF_BULLZIP, UseRevitNativePrinter = EF_EXPORT_PDF_REVIT,
            PdfViaDwf = EF_EXPORT_DWF_TO_PDF, PdfViaDwfx = EF_EXPORT_DWFX, PdfViaAdobe = EF_EXPORT_PDF_ADOBE, PdfViaBluebeam = EF_EXPORT_PDF_MS,
            PdfViaCutePdf = EF_EXPORT_PDF_CUTE, PdfViaBullZip = EF_EXPORT_PDF_BULLZIP, PdfViaRevit = EF_EXPORT_PDF_REVIT,
            ExportPDF = EF_EXPORT_DWF_TO_PDF, Export_120_60_v1_5 = EF_EXPORT_DWFX, Export_120_107_v1_7 = EF_EXPORT_PDF_ADOBE, Export_127_107_v1_8 = EF_EXPORT_PDF_MS,
            Export_120_60_v1_4 = EF_EXPORT_PDF_CUTE, Export_120_60_v1_7_image = EF_EXPORT_PDF_BULLZIP, Export_120_60_v1_7 = EF_EXPORT_PDF_REVIT,
            // sheets written as PDF by Revit itself (037 SheetExportState, ExportedFilesScanner); DWF: printed to DWF(x), then converted
            PdfSheets = EF_EXPORT_PDF_REVIT, PDF = EF_EXPORT_PDF_REVIT, DWF = EF_EXPORT_DWF_TO_PDF,
            // the scheduler's (020) statistics names for the sheet output formats
            SHEETS_FORMAT_PDF = PDF, SHEETS_FORMAT_DWFX = EF_EXPORT_DWFX, SHEETS_FORMAT_BOTH = SHEETS_FORMAT_PDF | SHEETS_FORMAT_DWFX,
            UseRevitTransparency = 2048, // the import editor's (034) "reflection colour with transparency" textures choice
            // 042's export statistics: the switch that keeps Revit's own PDF out (next free bit)
            IGNORE_REVIT_PDF = 4096,
            // 042's textures choices: basic materials (Unreal import), the appearance assets' own textures (night export)
            UseBasicMaterials = 8192, SaveAppearanceTextures = 16384,
        }

        /// <summary>
        /// Two independent bits behind show_do_import (1) and show_editor (2); DevelHasFlags tests
        /// for any of the bits it is given.
        /// </summary>
        public enum DevelFlags
        {
            DF_DEFAULT = 0,
            SHOW_DO_IMPORT_MSG = 1,
            SHOW_EDITOR = 2
        }

        /// <summary>
        /// Stored in night_license; AdLM (0) is the default both for a new instance and before a
        /// deserialized one reads the field.
        /// </summary>
        public enum LicenseType
        {
            AdLM = 0,
            BIM360 = 1,
        }

        /// <summary>
        /// Value handed to JsonMapper.ToJson by updateProductInfo; nothing else in the class uses
        /// it.
        /// </summary>
        private struct ProductInfo
        {
            public string product;
            public DateTime updated;
            public bool night;
        }

        /// <summary>
        /// Key strings under which settings_dictionary stores values. LinesExportMode and
        /// LinksSkipMode are read and written by the typed properties above, and renaming a string
        /// would leave entries already stored under the old text unread.
        /// </summary>
        public static class SettingsDictionaryKeys
        {
            public const string RevitLanguageCode = "REVIT_LANGUAGE_CODE";
            public const string LinesExportMode = "LINES_EXPORT_MODE";
            public const string LinksSkipMode = "LINKS_SKIP_MODE";
            public const string ExternalPropertySet = "EXTERNAL_PROPERTY_SET";
        }
		
		/// <summary>
		/// Png aliases DEFAULT and Dwf aliases DWF, so only 0 and 1 exist; the deserializers reset
		/// sheet_format to DEFAULT before reading.
		/// </summary>
		public enum SheetFormat
		{
			DEFAULT = 0,
			DWF = 1,
			Dwf = DWF,
			Png = DEFAULT,
		}

		/// <summary>
		/// Values 0 to 6; the later names are aliases, so Number_Combo and SheetNumber both stand
		/// for 4. Combo (0) is the default set before deserializing.
		/// </summary>
		public enum SheetMatchingType
		{
			Combo = 0,
			SheetNumber_RevitGuid = 1,
			SheetNumber_RevitFileName = 2,
			RevitGuid_RevitFileName = 3,
			SheetNumber = 4,
			SheetNumber_SheetName = 5,
			Legacy = 6,
			// 037 PlansExporter's names
			RevitFileName_RevitGuid = RevitGuid_RevitFileName, UUID_legacy = Legacy, Number_Combo = SheetNumber, Combo_And_SheetName = SheetNumber_SheetName,
		}

        /// <summary>
        /// Three levels, 0 to 2, plus aliases; HighPerformance (0) is both the deserializer default
        /// and the zero value of a new instance.
        /// </summary>
        public enum TriangQual
        {
            HighPerformance = 0,
            Balanced = 1,
            HighQuality = 2,
            // Names the MicroStation plug-in (007) uses.
            Medium = Balanced, High = HighQuality,
            // the Rhino plug-in's (051) names: render meshes for the best quality, preview meshes for the fastest
            Perfect = HighQuality, Fast = HighPerformance,
        }

		/// <summary>
		/// One settings_dictionary entry as a nested message with Key and Value strings. A field
		/// missing from the message stays null, and ExportParams' readers pass it to Dictionary.Add
		/// as it is.
		/// </summary>
		private class kvp_54_string_string
		{
			public string Key { get; set; }
			public string Value { get; set; }

			#region Serializer/Deserializer
			internal static kvp_54_string_string Deserialize(Stream stream)
			{
				var instance = new kvp_54_string_string();
				Deserialize(stream, instance);
				return instance;
			}
			internal static kvp_54_string_string DeserializeLengthDelimited(Stream stream)
			{
				kvp_54_string_string instance = new kvp_54_string_string();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}
			internal static kvp_54_string_string DeserializeLength(Stream stream, int length)
			{
				kvp_54_string_string instance = new kvp_54_string_string();
				DeserializeLength(stream, length, instance);
				return instance;
			}
			internal static kvp_54_string_string Deserialize(byte[] buffer)
			{
				var instance = new kvp_54_string_string();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			internal static kvp_54_string_string Deserialize(byte[] buffer, kvp_54_string_string instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			
			/// <summary>
			/// Reads until end of stream; it only takes the two string fields, skips unknown fields
			/// and throws on field 0.
			/// </summary>
			private static kvp_54_string_string Deserialize(Stream stream, kvp_54_string_string instance)
			{
				while(true)
				{
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						break;
					switch(keyByte)
					{
						case 10:
						{
							instance.Key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						}
						case 18:
						{
							instance.Value = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						}
						default:
						{
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch(key.Field)
							{
								default:
								{
									SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
									break;
								}
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							}
							break;
						}
					}
				}
				return instance;
			}
			/// <summary>
			/// Bounded by a varint length like ExportParams.DeserializeLengthDelimited; this is the
			/// reader ExportParams uses for each dictionary entry.
			/// </summary>
			private static kvp_54_string_string DeserializeLengthDelimited(Stream stream, kvp_54_string_string instance)
			{
				long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while(true)
				{
					if(stream.Position < limit)
					{
						int keyByte = stream.ReadByte();
						if(keyByte == -1)
							throw new System.IO.EndOfStreamException();
						switch(keyByte)
						{
							case 10:
							{
								instance.Key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
								continue;
							}
							case 18:
							{
								instance.Value = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
								continue;
							}
							default:
							{
								var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
								switch(key.Field)
								{
									default:
									{
										SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
										break;
									}
									case 0:
										throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								}
								break;
							}
						}
						continue;
					}
					if(stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				return instance;
			}
			/// <summary>
			/// Same loop bounded by a caller-given length, with the same end-of-data and overrun
			/// checks.
			/// </summary>
			private static kvp_54_string_string DeserializeLength(Stream stream, int length, kvp_54_string_string instance)
			{
				long limit = stream.Position + length;
				while(true)
				{
					if(stream.Position < limit)
					{
						int keyByte = stream.ReadByte();
						if(keyByte == -1)
							throw new System.IO.EndOfStreamException();
						switch(keyByte)
						{
							case 10:
							{
								instance.Key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
								continue;
							}
							case 18:
							{
								instance.Value = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
								continue;
							}
							default:
							{
								var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
								switch(key.Field)
								{
									default:
									{
										SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
										break;
									}
									case 0:
										throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								}
								break;
							}
						}
						continue;
					}
					if(stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				return instance;
			}

			/// <summary>
			/// Writes Key then Value, each as a length-delimited string; both are required, and the
			/// Key check runs before anything is written.
			/// </summary>
			internal static void Serialize(Stream stream, System.Collections.Generic.KeyValuePair<string, string> instance)
			{
				if(instance.Key == null)
					throw new ArgumentNullException("Key", "Required by proto specification.");
				
				stream.WriteByte(10);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Key);
				
				if(instance.Value == null)
					throw new ArgumentNullException("Value", "Required by proto specification.");
				
				stream.WriteByte(18);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Value);
			}
			/// <summary>
			/// Returns one entry's bytes without a length prefix, copied out of a pooled stream.
			/// </summary>
			private static byte[] SerializeToBytes(System.Collections.Generic.KeyValuePair<string, string> instance)
			{
				using (var stream = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Serialize(stream, instance);
					return stream.ToArray();
				}
			}
			#endregion
		}
    }
}
