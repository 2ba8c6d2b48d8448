/*
 * Declares the SQLite row types that the nested CDEsCache class uses to cache folder, file and
 * version data from several CDE providers, and a helper that checks whether a table exists. The
 * classes are plain sqlite-net mappings: each class becomes a table named after it unless a Table
 * attribute overrides the name. Most provider rows carry a text body, a mao flag and timestamps.
 * Box-style rows are keyed by the provider's string id. Procore and Forge rows use an
 * autoincrement integer key and keep the provider ids as ordinary columns. The SharePoint and
 * Asite classes inherit the Box rows and add indexed host and site or workspace columns.
 */
using SQLite;
using System;
using amazon;
using ralveto.db;

namespace ralveto
{
    public partial class Project
    {
        public partial class CDEsCache
        {
            /// <summary>
            /// Looks the name up in sqlite_master, binding it as a query parameter, and returns
            /// true when at least one table row comes back. Only the number of rows matters; the
            /// selected column's value is never read.
            /// </summary>
            bool tableExists(string name)
            {
                // The selected column is aliased so that rows can be materialised as Responce
                // objects.
                var val = sqliteConnection.Query<Responce>("SELECT name AS author FROM sqlite_master WHERE type='table' AND name=?", name);
                return val != null && val.Count > 0;
            }

            /// <summary>
            /// Each member has an explicit value from 1 to 5, so reordering or inserting members
            /// does not change the numbers of the existing ones.
            /// </summary>
            public enum ParamType
            {
                BoxFormat = 1,
                ProcoreFormat = 2,
                ForgeFormat = 3,
                SharepointFormat = 4,
                AsiteFormat = 5
            }

            /// <summary>
            /// ParamAsInt and ParamAsBlob both map to the one table "Param" with the same id key. A
            /// row can therefore be read as an integer or as bytes, depending on which class is
            /// queried. SQLite types columns by affinity, so either kind of value can be stored in
            /// the value column.
            /// </summary>
            [Table("Param")]
            public class ParamAsInt
            {
                [PrimaryKey]
                public int id { get; set; }
                public int value { get; set; }
            }

            [Table("Param")]
            public class ParamAsBlob
            {
                [PrimaryKey]
                public int id { get; set; }
                public byte[] value { get; set; }
            }

            /// <summary>
            /// FolderExt and FileExt have the same mao and timestamp fields as the provider rows
            /// below, but no key and no body.
            /// </summary>
            public class FolderExt
            {
                public bool mao { get; set; }
                public DateTime updated_at { get; set; }
            }

            public partial class FileExt
            {
                public bool mao { get; set; }
                public DateTime updated_at { get; set; }
                public DateTime synced_at { get; set; }
                public DateTime opened_at { get; set; }
            }

            /// <summary>
            /// Rows are keyed by a surrogate autoincrement id. The company, project and folder ids
            /// are 64-bit ordinary columns, and the schema declares them neither unique nor
            /// indexed.
            /// </summary>
            public class procoreFolderInfo
            {
                [PrimaryKey, AutoIncrement]
                public int id { get; set; }
                public Int64 company_id { get; set; }
                public Int64 project_id { get; set; }
                public Int64 folder_id { get; set; }
                public string body { get; set; }
                public bool mao { get; set; }
                public DateTime updated_at { get; set; }
            }

            /// <summary>
            /// Same layout as procoreFolderInfo, with synced_at and opened_at added for files.
            /// </summary>
            public class procoreFileInfo
            {
                [PrimaryKey, AutoIncrement]
                public int id { get; set; }
                public Int64 company_id { get; set; }
                public Int64 project_id { get; set; }
                public Int64 file_id { get; set; }
                public string body { get; set; }
                public bool mao { get; set; }
                public DateTime updated_at { get; set; }
                public DateTime synced_at { get; set; }
                public DateTime opened_at { get; set; }
            }

            /// <summary>
            /// folder_id is the primary key, so this table holds at most one row per folder id. A
            /// plain insert with an id that already exists is rejected by the key.
            /// </summary>
            public class boxFolderInfo
            {
                [PrimaryKey]
                public string folder_id { get; set; }
                public string body { get; set; }
                public bool mao { get; set; }
                public DateTime updated_at { get; set; }
            }

            /// <summary>
            /// Shared shape of a cached file row. boxFileInfo implements it, so sharePointFileInfo
            /// and asiteFileInfo satisfy it through inheritance.
            /// </summary>
            public interface ICDEFileInfo
            {
                string file_id { get; set; }
                string body { get; set; }
                bool mao { get; set; }
                DateTime updated_at { get; set; }
                DateTime synced_at { get; set; }
                DateTime opened_at { get; set; }
            }

            public class boxFileInfo : CDEsCache.ICDEFileInfo
            {
                [PrimaryKey]
                public string file_id { get; set; }
                public string body { get; set; }
                public bool mao { get; set; }
                public DateTime updated_at { get; set; }
                public DateTime synced_at { get; set; }
                public DateTime opened_at { get; set; }
            }

            /// <summary>
            /// Holds at most one row per file_id. The SharePoint and Asite version tables inherit
            /// this key.
            /// </summary>
            public class boxFileVersions
            {
                [PrimaryKey]
                public string file_id { get; set; }
                public string body { get; set; }
                public DateTime updated_at { get; set; }
            }

            /// <summary>
            /// Forge ids are strings, unlike the Int64 ids in the Procore rows. Rows are looked up
            /// by hub and project columns, which carry no index or unique attribute.
            /// </summary>
            public class forgeTopFolders
            {
                [PrimaryKey, AutoIncrement]
                public int id { get; set; }
                public string hub_id { get; set; }
                public string project_id { get; set; }
                public string body { get; set; }
                public DateTime updated_at { get; set; }
            }

            public class forgeFolderInfo
            {
                [PrimaryKey, AutoIncrement]
                public int id { get; set; }
                public string project_id { get; set; }
                public string folder_id { get; set; }
                public string body { get; set; }
                public bool mao { get; set; }
                public DateTime updated_at { get; set; }
            }

            public class forgeFolderContents
            {
                [PrimaryKey, AutoIncrement]
                public int id { get; set; }
                public string project_id { get; set; }
                public string folder_id { get; set; }
                public string body { get; set; }
                public DateTime updated_at { get; set; }
            }

            /// <summary>
            /// Besides the usual file timestamps, adds thumbnail_opened_at, which is tracked
            /// separately from opened_at.
            /// </summary>
            public class forgeItemInfo
            {
                [PrimaryKey, AutoIncrement]
                public int id { get; set; }
                public string project_id { get; set; }
                public string item_id { get; set; }
                public string body { get; set; }
                public bool mao { get; set; }
                public DateTime updated_at { get; set; }
                public DateTime synced_at { get; set; }
                public DateTime opened_at { get; set; }
                public DateTime thumbnail_opened_at { get; set; }
            }

            public class forgeItemVersions
            {
                [PrimaryKey, AutoIncrement]
                public int id { get; set; }
                public string project_id { get; set; }
                public string item_id { get; set; }
                public string body { get; set; }
                public DateTime updated_at { get; set; }
            }

            /// <summary>
            /// Ties an item and a version id to a thumbnail flag. Unlike the other rows, it has no
            /// body and no timestamps.
            /// </summary>
            public class forgeFileName
            {
                [PrimaryKey, AutoIncrement]
                public int id { get; set; }
                public string project_id { get; set; }
                public string item_id { get; set; }
                public string version_id { get; set; }
                public bool thumbnail { get; set; }
            }

            /// <summary>
            /// The inherited folder_id is the key (sqlite-net makes one primary key column); host and
            /// site are looked up by their indexes.
            /// </summary>
            public class sharePointFolderInfo : boxFolderInfo
            {
                [Indexed]
                public string host_name { get; set; }
                [Indexed]
                public string site { get; set; }
            }

            /// <summary>
            /// Keyed by url, so each library URL has at most one cached body.
            /// </summary>
            public class sharePointLibraries
            {
                [PrimaryKey]
                public string url { get; set; }
                public string body { get; set; }
                public DateTime updated_at { get; set; }
            }

            /// <summary>
            /// file_id is still the only primary key. host_name and site are separate indexes used
            /// to narrow lookups.
            /// </summary>
            public class sharePointFileVersions : boxFileVersions
            {
                [Indexed]
                public string host_name { get; set; }
                [Indexed]
                public string site { get; set; }
            }

            public class sharePointFileInfo : boxFileInfo
            {
                [Indexed]
                public string host_name { get; set; }
                [Indexed]
                public string site { get; set; }
            }

            /// <summary>
            /// Same pattern as sharePointFolderInfo, but scoped by workspace instead of site.
            /// </summary>
            public class asiteFolderInfo : boxFolderInfo
            {
                [Indexed]
                public string host_name { get; set; }
                [Indexed]
                public string workspace { get; set; }
            }

            /// <summary>
            /// No member is marked as a primary key, so several rows can share one
            /// asiteFolderInfoId.
            /// </summary>
            public class asiteFolderInfoPages
            {
                public string asiteFolderInfoId { get; set; }
                public string body { get; set; }
            }

            /// <summary>
            /// Keyed by the workspace id string, and stores the workspace name with its update
            /// time.
            /// </summary>
            public class asiteWorkspaces
            {
                [PrimaryKey]
                public string id { get; set; }
                public string name { get; set; }
                public DateTime updated_at { get; set; }
            }

            public class asiteFileVersions : boxFileVersions
            {
                [Indexed]
                public string host_name { get; set; }
                [Indexed]
                public string workspace { get; set; }
            }

            /// <summary>
            /// Keyed by file_id inherited from boxFileInfo. fullFileId is a separate, unkeyed
            /// column.
            /// </summary>
            public class asiteFileInfo : boxFileInfo
            {
                [Indexed]
                public string host_name { get; set; }
                [Indexed]
                public string workspace { get; set; }
                public string fullFileId { get; set; }
            }
        }
    }
}
