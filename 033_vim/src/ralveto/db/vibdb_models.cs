/*
 * Declares the row classes that sqlite-net maps to tables of the project database, and a Model
 * record describing a link to a CAD model. Some tables are shared by several classes: the five
 * ProjectParamAs* classes all map to ProjectParam with differently typed value columns, and
 * ValueBlob and ValueString both map to Value. Content-like rows inherit loc_id from
 * ContentLocation. Model derives its CAD id from the file path when none was set, and compares two
 * links field by field, asking an IApplicationConfig (the registry one by default) to resolve CAD
 * locations.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.IO;
using SQLite;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Diagnostics;
using Evvirel.Config;
using vim;
using ralveto.Utility;

namespace ralveto.db
{
    // DB access classes use List<T> serializer for structure data
    [Table("ProjectParam")]
    public class ProjectParamAsLong
    {
        /// <summary>
        /// Each ProjectParamAs* class keys the shared ProjectParam table by ProjectParamType, so
        /// there is one row per parameter type, and each reads the value column as a different CLR
        /// type. A row is read through whichever class matches the type stored in its value.
        /// </summary>
        [PrimaryKey]
        public ProjectParamType id { get; set; }
        public long value { get; set; }
    }
    [Table("ProjectParam")]
    public class ProjectParamAsString
    {
        [PrimaryKey]
        public ProjectParamType id { get; set; }
        public string value { get; set; }
    }
    [Table("ProjectParam")]
    public class ProjectParamAsBool
    {
        [PrimaryKey]
        public ProjectParamType id { get; set; }
        public bool value { get; set; }
    }
    [Table("ProjectParam")]
    public class ProjectParamAsDateTime
    {
        [PrimaryKey]
        public ProjectParamType id { get; set; }
        public DateTime value { get; set; }
    }
    [Table("ProjectParam")]
    public class ProjectParamAsBlob
    {
        [PrimaryKey]
        public ProjectParamType id { get; set; }
        /// <summary>
        /// Nullable, so a parameter row can hold no blob.
        /// </summary>
        public byte[]? value { get; set; }
    }

    // ProjectRev

    public class ProjectRev
    {
        /// <summary>
        /// The database generates id; uuid is indexed so a revision can be found by uuid without a
        /// scan.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }

        [Indexed]
        public string uuid { get; set; }
        public ProjectBranchType branch_type { get; set; }
        // relative path: rev-0/, rev-2/ or branch name
        public string branch_folder { get; set; } 
        public int number { get; set; }
        public string author { get; set; } // design_id was replaced by author string
        public DateTime created { get; set; }
        public string notes { get; set; } // empty by default

        public string description { get; set; }

        // current product version
        public string project_version { get; set; }

        public string? home_viewpoint_uuid { get; set; }

        // As the server's revision list sends them (ClouderProject.RightsAndUpdateV6 updates from them): the number of
        // viewpoints the revision changed and its cover images as base64 text.
        public int vp_count { get; set; }
        public string? large_image_base64 { get; set; }
        public string? small_image_base64 { get; set; }
    }

    // other database classes

    public class Location
    {
        /// <summary>
        /// The database generates id; the location bytes are opaque to these classes.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public byte[]? location { get; set;  }
    }

    /// <summary>
    /// Base class that gives Content, DocumentContent, DocumentPartContent and Responce a shared
    /// loc_id column.
    /// </summary>
    public class ContentLocation { public int loc_id { get; set; } }

    public class ContentUUID
    {
        /// <summary>
        /// Not AutoIncrement, so the caller must supply id for each uuid row.
        /// </summary>
        [PrimaryKey]
        public int id { get; set; }
        public string uuid { get; set; }
    }
    
    public class Content : ContentLocation
    {
        /// <summary>
        /// Rows are indexed by project_revision_id so a revision's content can be selected
        /// directly.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }

        public ContentType content_type { get; set; }
        
        [Indexed]
        public int project_revision_id { get; set; }
    }

    public class Document
    {
        /// <summary>
        /// uuid, external_uuid and created_project_revision_id are indexed lookup keys; every other
        /// column is plain.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        [Indexed]
        public string uuid { get; set; }
        [Indexed]
        public string? external_uuid { get; set; }
        public DocumentType type { get; set; }
        [Indexed]
        public int created_project_revision_id { get; set; }
        // Columns copied with the document row when a revision is restored (Project.RestoreRevision).
        public DateTime created { get; set; }
        public string? author { get; set; }
        public string? info { get; set; }
        public string? parent_uuid { get; set; }
        public string? status_attr_uuid { get; set; }
        public string? user_attr1_uuid { get; set; }
        public string? user_attr2_uuid { get; set; }
        public string? property0 { get; set; }
        public string? property1 { get; set; }
        public string? property2 { get; set; }
        public string? property3 { get; set; }
        public string? property4 { get; set; }
        public string? property5 { get; set; }
        public string? property6 { get; set; }
        public string? property7 { get; set; }
        public int property_color { get; set; }
        public string? property_chs { get; set; }
    }

    public class DocumentContentUUID
    {
        /// <summary>
        /// As with ContentUUID, the caller supplies id.
        /// </summary>
        [PrimaryKey]
        public int id { get; set; }
        public string uuid { get; set; }
    }
    
    public class DocumentContent : ContentLocation
    {
        /// <summary>
        /// document_id is not indexed, unlike project_revision_id.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }

        public int document_id { get; set; }
        public DocumentContentType type { get; set; }
        public DocumentContentSubType sub_type { get; set; }
        [Indexed]
        public int project_revision_id { get; set; }
        // Columns copied with the content row when a revision is restored (Project.RestoreRevision),
        // and the cloud state of its body that the restore clears.
        public string? document_uuid { get; set; }
        public DateTime created { get; set; }
        public string? author { get; set; }
        public string? info { get; set; }
        public bool active { get; set; }
        public int color { get; set; }
        public string? chs { get; set; }
        public double point_x { get; set; }
        public double point_y { get; set; }
        public double point_z { get; set; }
        public string? snapshot_uuid { get; set; }
        public int snapshot_subid { get; set; }
        public string? parameter_uuid { get; set; }
        /// <summary>False for a path row that does not follow its document.</summary>
        public bool according_document { get; set; }
        /// <summary>
        /// The cloud_* trio is stored as plain numbers; these classes do not interpret it.
        /// </summary>
        public long cloud_hash { get; set; }
        public long cloud_size { get; set; }
        public int cloud_flags { get; set; }
    }

    public class DocumentPart
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        [Indexed]
        public string uuid { get; set; }
        [Indexed]
        public string? external_uuid { get; set; }
        public int document_id { get; set; }
        public DocumentPartType type { get; set; }
        [Indexed]
        public int created_project_revision_id { get; set; }
        // Columns copied with the part row when a revision is restored (Project.RestoreRevision).
        public DocumentType document_type { get; set; }
        public DateTime created { get; set; }
        public string? author { get; set; }
        /// <summary>
        /// The column is named pargent_document_uuid as written, and queries must use that exact
        /// name.
        /// </summary>
        public string? pargent_document_uuid { get; set; }
        public int index { get; set; }
    }

    public class DocumentPartContentUUID
    {
        /// <summary>
        /// The caller supplies id, as in the other *ContentUUID tables.
        /// </summary>
        [PrimaryKey]
        public int id { get; set; }
        public string uuid { get; set; }
    }

    public class DocumentPartContent : ContentLocation
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }

        public int document_part_id { get; set; }
        public DocumentContentType type { get; set; }
        public DocumentContentSubType sub_type { get; set; }
        [Indexed]
        public int project_revision_id { get; set; }
        // Columns copied with the part content row when a revision is restored
        // (Project.RestoreRevision), and the cloud state of its body that the restore clears.
        public string? document_part_uuid { get; set; }
        public DateTime created { get; set; }
        public string? author { get; set; }
        public bool active { get; set; }
        public long cloud_hash { get; set; }
        public long cloud_size { get; set; }
        public int cloud_flags { get; set; }
    }

    public class CloudContent
    {
        /// <summary>
        /// The hash itself is the key, so each hash maps to at most one stored location.
        /// </summary>
        [PrimaryKey]
        public long hash { get; set; } // data range hash
        public byte[]? location { get; set; }
    }

    // cache of unsaved imports

    public class ImportLocal
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }  // needed for DBAccess primary key

        /// <summary>
        /// document_id has no index, so lookups by document scan the table.
        /// </summary>
        public int document_id { get; set; }
        public byte[]? location { get; set; }
    }

    // cache of save with unknown id in DB - unknown document id will be set later

    public class ImportLocalSave
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }  // needed for DBAccess primary key

        /// <summary>
        /// The document is identified by uuid text rather than an int id.
        /// </summary>
        public string? document_uuid { get; set; }
        public byte[]? location { get; set; }
    }

    // serialized SwitchbackLink Handle for restore on import
    public class SwitchbackLinkLocal
    {
        /// <summary>
        /// [Column] gives the table snake_case names that differ from the property names; the path
        /// is the key, so there is one stored record per CAD file path.
        /// </summary>
        [Column("cad_file_path"), PrimaryKey]
        public string CadFilePath { get; set; }

        [Column("data")]
        public byte[]? SwitchbackLinkLocalRecord { get; set; }
    }

    // internal class to track specific changes in document_view_base thread
    public class Responce : ContentLocation
    {
        /// <summary>
        /// No [PrimaryKey] is declared; the class flattens revision, document, part and content
        /// fields into one row, alongside the inherited loc_id.
        /// </summary>
        public int number { get; set; }
        public int project_revision_id { get; set; }
        public string? branch_folder { get; set; }
        public string? author { get; set; }
        public DateTime created { get; set; }
        public int id { get; set; }
        public string? uuid { get; set; }
        public string? external_uuid { get; set; }
        public int created_project_revision_id { get; set; }
        public DocumentType document_type { get; set; }
        public int part_id { get; set; }
        public string? part_uuid { get; set; }
        public string? part_external_uuid { get; set; }
        public DocumentPartType document_part_type { get; set; }
        public int content_id { get; set; }

        public byte[]? location { get; set; }

        public DocumentContentSubType sub_type { get; set; }
        public DocumentContentType content_type { get; set; }
        public bool isPart { get; set; }
    }

    public class Notification
    {
        [PrimaryKey, AutoIncrement]
        public long id { get; set; }

        /// <summary>
        /// The nested enum is not a column; type is stored as a plain int.
        /// </summary>
        public enum TypeEnum { MarkerError }
        public string? uuid { get; set; }
        public int type { get; set; }
        public DateTime created { get; set; }
        public bool readed { get; set; }
        public byte[]? body { get; set; }
    }
    // store last bucket/folder used for serverless projects
    // project_uuid and cad_id are same for ALL DBs duplicate data in one file
    public class ProjectLink
    {
        /// <summary>
        /// The database generates id; the remaining columns describe the bucket and folder link.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }

        public string? bucketName { get; set; }
        public string? folderName { get; set; }
        public string? cad_id { get; set; } // uuid or title for complex docs
        public string? cad_file_path { get; set; } // normalised
        [Obsolete("Positioning now stored in scene transform. For switchback use SwitchbackLink. Both are in project DB", false)]
        public int positioning { get; set; } // for switchback below, mining, tunneling.

        /// <summary>
        /// Lowercases folderName with the invariant culture, and leaves null or empty unchanged.
        /// Example: "Site/Area" becomes "site/area". Equality compares folderName case-sensitively,
        /// so two links that differ only in folder case are equal only once both have been
        /// normalised.
        /// </summary>
        public void Normalise()
        {
            if (!string.IsNullOrEmpty(folderName))
                folderName = folderName.ToLowerInvariant();
        }

        public override bool Equals(object? obj)
        {
            // Equality ignores id and positioning, and a non-ProjectLink argument compares
            // unequal.
            ProjectLink? link = obj as ProjectLink;
            return link is not null && EqualsExceptPositioning(link);
        }

        public bool EqualsExceptPositioning(ProjectLink? other)
        {
            // bucketName, folderName and cad_id are compared ordinally and case-sensitively, while
            // cad_file_path ignores case. Example: "C:\A.dwg" equals "c:\a.dwg". Two nulls compare
            // equal.
            return other is not null && string.Equals(bucketName, other.bucketName) &&
                   string.Equals(folderName, other.folderName) &&
                   string.Equals(cad_id, other.cad_id) &&
                   string.Equals(cad_file_path, other.cad_file_path, StringComparison.InvariantCultureIgnoreCase);
        }
    }
    public class Import
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }

        public ImportRecordType type { get; set; } // new, update, error

        public DateTime date { get; set; }
        
        public string? bucketName { get; set; }
        public string? folderName { get; set; }
        public string? cad_uuid { get; set; }
        public string? cad_file_path { get; set; }
        public string? project_title { get; set; }
        
        public int result { get; set; } // Result enum protocol buffers (see library/amazon/IData.cs)
        public string? result_info { get; set; } // for errors - raw error info/message (same as used in kropka login check) no user related message here!
        public string? user_info { get; set; }   // User readable message - network status issue, cad returned error or plugin exception text

        // timing information in mStopWatch ticks
        public long update_time { get; set; }   // awaited task to get last folder revision on disk
        public long export_time { get; set; }   // awaited iExporter component result in Switchback link process - error, success.
        public long convert_time { get; set; }  // spend time for cad preprocess (.vim) or cad export (cadfile support mode), .vdf produced
        public long commit_time { get; set; }   // document commit process - network status prepare + httpclient code + upload

        public string? model_name { get; set; }    // concat(GetTitle(), GetFileName()) if !cadfile_support_mode    
    }

    // WorkingFolderProp - keeps once per project cachce of Working folder status
    public class WorkingFolderProp
    {
        /// <summary>
        /// The key is supplied by the caller, not generated.
        /// </summary>
        [PrimaryKey]
        public int key { get; set; }  // needed for DBAccess primary key

        public byte[]? value { get; set; }
    }

    public class FullCacheLinkPreset
    {
        /// <summary>
        /// project_uuid is the key, so each project has at most one preset guid.
        /// </summary>
        [PrimaryKey]
        public string project_uuid { get; set; }
        public string preset_guid { get; set; }
    }


    public class Attrib : AttribBase
    {
        /// <summary>
        /// Adds a generated id and the table placement numbers to the members inherited from
        /// AttribBase.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }

        public int table_num { get; set; }
        public int one_attrib_in_table { get; set; }
    }

    [Table("EntityAttribValue")]
    public class EntityAttribValue
    {
        /// <summary>
        /// A row links an entity id, an attribute id and a long value id, with a generated id of
        /// its own.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public int entity_id { get; set; }
        public int attrib_id { get; set; }
        public long value_id { get; set; }
    }

    [NoRowId]
    public class EntityObject
    {
        /// <summary>
        /// Keyed by entity_id, so each entity has at most one object_idx and object_count pair.
        /// </summary>
        [PrimaryKey, Unique]
        public int entity_id { get; set; }

        public int object_idx { get; set; }
        public int object_count { get; set; }
    }

    [NoRowId]
    public class Hierarhy
    {
        [PrimaryKey, Unique]
        public int id { get; set; }

        public int parent { get; set; }
        public int right { get; set; }

        /// <summary>
        /// Example: id 5, parent 2, right 7 prints "5 2 7".
        /// </summary>
        public override string ToString()
        {
            return $"{id} {parent} {right}";
        }
    }

    // UserAttrib has long as a key
    public class UserAttrib : AttribBase
    {
        /// <summary>
        /// A long key that the caller supplies, not generated.
        /// </summary>
        [PrimaryKey]
        public long id { get; set; }

        public UserAttrib() : base() { }
        /// <summary>
        /// Copies the five shared AttribBase members; id is not copied and stays 0 until it is set.
        /// </summary>
        public UserAttrib(AttribBase other)
        {
            this.category_name = other.category_name;
            this.category_display_name = other.category_display_name;
            this.name = other.name;
            this.display_name = other.display_name;
            this.value_type = other.value_type;
        }
    }

    [Table("Value")]
    public class ValueBlob
    {
        /// <summary>
        /// ValueBlob and ValueString both map to the Value table, reading the value column as bytes
        /// or as text.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public byte[]? value { get; set; }
    }

    [Table("Value")]
    [DebuggerDisplay("{id}:{value}")]
    public class ValueString
    {
        /// <summary>
        /// Shown in the debugger as "id:value".
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public string? value { get; set; }
    }
}


namespace ralveto.DataModels
{
    public record Model
    {
        /// <summary>
        /// True only when ModelComparisonErrors finds no difference at all.
        /// </summary>
        public bool IsLinkedToSameModelAndCad(Model? other,
            IApplicationConfig? config = null) =>
            ModelComparisonErrors(other, config) == ModelErrorType.None;

        /// <summary>
        /// Returns a flags value. A null other gives only ModelNotFound. When the CadFullId values
        /// match (ignoring case), including both null, only DifferentModel can be set. Otherwise
        /// both CAD locations are resolved and compared as full paths ignoring case, and the
        /// families are compared. Example: same name and path, CadFullId "X" vs "Y", same resolved
        /// path, different family gives DifferentCadFamily alone.
        /// </summary>
        public ModelErrorType ModelComparisonErrors(Model? other,
            IApplicationConfig? config = null)
        {
            if (other is null)
            {
                return ModelErrorType.ModelNotFound;
            }

            if (config is null)
            {
                config = RegistryApplicationConfig.Instance;
            }

            ModelErrorType errors = ModelErrorType.None;
            if (!IsLinkedToSameModel(other))
            {
                errors |= ModelErrorType.DifferentModel;
            }

            if (string.Equals(CadFullId, other.CadFullId, StringComparison.InvariantCultureIgnoreCase))
            {
                return errors;
            }

            // If resolving a location throws (Path.GetFullPath does on a null or empty path),
            // UnexpectedError is added to any DifferentModel flag already set, and the path and
            // family checks are not completed.
            try
            {
                string cadOurs = Path.GetFullPath(config.GetCadLocation(CadFullId));
                string cadTheirs = Path.GetFullPath(config.GetCadLocation(other.CadFullId));
                if (!string.Equals(cadOurs, cadTheirs, StringComparison.OrdinalIgnoreCase))
                {
                    errors |= ModelErrorType.DifferentCadFullPath;
                }

                if (!string.Equals(CadFamily, other.CadFamily, StringComparison.InvariantCultureIgnoreCase))
                {
                    errors |= ModelErrorType.DifferentCadFamily;
                }

                return errors;
            }
            catch (Exception)
            {
                errors |= ModelErrorType.UnexpectedError;
                return errors;
            }
        }

        /// <summary>
        /// Compares ModelName and FilePath ignoring case, and nulls on both sides count as equal;
        /// other must not be null.
        /// </summary>
        public bool IsLinkedToSameModel(Model other)
        {
            return string.Equals(ModelName, other.ModelName, StringComparison.InvariantCultureIgnoreCase) &&
                   string.Equals(FilePath, other.FilePath, StringComparison.InvariantCultureIgnoreCase);
        }

        public bool Exists()
        {
            // Non-local paths are reported as existing without any check.
            if (!IsLocal())
            {
                return true;
            }

            switch (CadId)
            {
                // For these two hosts the path may also be a folder; every other host needs a
                // file.
                case HostApp.Id.Autocad:
                case HostApp.Id.Plant3d:
                    return File.Exists(FilePath) || Directory.Exists(FilePath);
                default:
                    return File.Exists(FilePath);
            }
        }

        public bool IsLocal()
        {
            try
            {
                // An absolute local path such as "C:\m.dwg" parses with the file scheme. A
                // relative path or null makes the constructor throw, which returns false, so
                // Exists then reports true without checking disk.
                Uri uri = new Uri(FilePath);
                return uri.Scheme == Uri.UriSchemeFile;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns CadPublicId or take it from CadFullId if it presented.
        /// </summary>
        /// <returns>Always non empty string</returns>
        public string GetCadPublicId()
        {
            // An explicitly set CadPublicId wins; otherwise the id is derived from CadFullId and
            // CadId by HostApp.
            return CadPublicId ?? HostApp.GetPublicId(CadFullId, CadId);
        }

        public bool IsValid()
        {
            return CadFullId.HasValue() && FilePath.HasValue();
        }


        /// <summary>
        /// When unset or set to the default value, CadId is derived from FilePath on every read, so
        /// an explicit default cannot be told apart from no value. JSON output carries the derived
        /// id.
        /// </summary>
        private readonly HostApp.Id _cadId = default;
        [JsonPropertyName("cadId")]
        public HostApp.Id CadId
        {
            get
            {
                return _cadId == default ? Utils.GetImporterAppIdByFileName(FilePath) : _cadId;
            }
            init => _cadId = value;
        }

        private readonly string? _cadPublicId;
        /// <summary>
        /// Left out of the JSON entirely when null.
        /// </summary>
        [JsonPropertyName("cadPublicId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? CadPublicId
        {
            get => _cadPublicId;
            init => _cadPublicId = value;
        }

        private readonly string? _cadFullId;
        /// <summary>
        /// Computed from CadFullId and CadId and never serialized.
        /// </summary>
        [JsonIgnore]
        public string? CadFamily => HostApp.GetFamilyName(CadFullId, CadId);
        [JsonPropertyName("cadFullId")]
        public string? CadFullId
        {
            get => _cadFullId;
            init => _cadFullId = value;
        }

        private readonly string? _filePath;
        [JsonPropertyName("path")]
        public string? FilePath
        {
            get => _filePath;
            init => _filePath = value;
        }

        private readonly string? _modelName;
        [JsonPropertyName("modelName")]
        public string? ModelName
        {
            get => _modelName;
            init => _modelName = value;
        }
    }
}
