using System;
using Newtonsoft.Json.Linq;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Xml.Serialization;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace amazon.lib.CDE
{
#pragma warning disable CS0649

   partial class Asite
   {
      /// <summary>
      /// DefaultNamingStrategy keeps JSON names exactly as declared, so renaming a field changes
      /// its wire name. The same holds for every type here that carries this attribute.
      /// </summary>
      [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
      public class Version
      {
         public string Editor;
         public bool IsLocked;
         public int Major;
         public int Minor;
         public string ModifiedBy;
         public string ModifiedDate;
         public string Notes;
         public bool ReadOnly;
         public long Size;
         public string VersionID;
         public int VersionNumber;

         /// <summary>
         /// Shows only the major number, so 3.2 prints as 3.
         /// </summary>
         public override string ToString()
         {
            return Major.ToString();
         }
      }

      /// <summary>
      /// A positional record, so two regions with the same three values compare equal.
      /// </summary>
      public record Region(string Key, string ShortName, string Name);

      [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
      public partial class Workspace
      {
         public Guid id;
         public string label;
         public string rootFolderId;
         public long size;

         /// <summary>
         /// Every key must be present. A missing id, label or rootFolderId throws on ToString, and
         /// a non-GUID id throws in Guid.Parse.
         /// </summary>
         public Workspace(JToken itoken)
         {
            id = Guid.Parse(itoken["id"].ToString());
            label = itoken["label"].ToString();
            rootFolderId = itoken["rootFolderId"].ToString();
            // size must be present and convertible to long, or the cast throws.
            size = (long)itoken["size"];
         }
      }

      [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
      public class Folders : Item
      {
         [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
         public class Col
         {
            public string FolderId;

            /// <summary>
            /// Only column 0 is mapped, to Name. Any other index gives None.
            /// </summary>
            public According GetColumn(int col)
            {
               switch (col)
               {
                  case 0: return According.Name;
                  default: return According.None;
               }
            }
         }

         /// <summary>
         /// Inside Folders the name Item means this nested class. Data therefore holds
         /// Folders.Item, not the base type.
         /// </summary>
         [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
         public class Item {
            public string FolderId; // Id as String
            public string FolderName; // Name as String
            public uint FolderType; // ObjectTypeId
            public string ParentFolderID; // Parent Folder ID as String
         }

         public Col[] Columns;
         public Item[] Data;

         // the listing answers for one folder: the parent of its rows
         public override ralveto.CDE.Asite.Id id => new ralveto.CDE.Asite.Id(Data != null && Data.Length > 0 ? Data[0].ParentFolderID : null);
      }

      [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
      public class BlockInfoVO
      {
         public int blockNo;
         /// <summary>
         /// hashValue is an int here but a string in UploadBlockParam. Values moved between the two
         /// need converting.
         /// </summary>
         public int hashValue;
         public string oid;
      }

      [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
      public class BlockInfosVO
      {
         public BlockInfoVO blockInfoVO;
         public Int64 size;
      }

      [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
      public class CreateFolderVO
      {
         public string assetId;
         public string workspaceID;

         public override string ToString()
         {
            // Formats as assetId@workspaceID; for example, a1 and w2 give a1@w2.
            return assetId + "@" + workspaceID;
         }
      }

      [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
      public class UploadfolderUploadPropertiesVO
      {
         public string workspacePath;
         public string path;
         public string parentId;

         public UploadfolderUploadPropertiesVO() { }
         /// <summary>
         /// path gets the folder's name, not a full path. The location goes in workspacePath and
         /// parentId.
         /// </summary>
#if ASITE_API_V2 // out of the build: written against a web/cache API the tree does not hold (see README)
         public UploadfolderUploadPropertiesVO(Folder folder) {
            workspacePath = folder.WorkspacePath;
            path = folder.Name;
            parentId = folder.ParentFolderID;
         }
#endif
      }

      [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
      public class Tag
      {
         public string tagId;
         public string tagName;
      }

      [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
      public class FileProgressInfo
      {
         public string fileId;
         public uint progress;
         public bool success;
      }

      [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
      public class CreateFileVO
      {
         public string fileId;
         public string versionName;

         public override string ToString()
         {
            return fileId + "@" + versionName;
         }
      }

      [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
      public class UploadfileUploadPropertiesVO
      {
         public string fileName;
         public string parentId;
         public string path;
         public string version;
         public string workspace_path;
         public bool priorityUpload;

         public UploadfileUploadPropertiesVO() { }
         /// <summary>
         /// version carries only the major number, as a string. priorityUpload is always false
         /// here.
         /// </summary>
#if ASITE_API_V2 // out of the build: written against a web/cache API the tree does not hold (see README)
         public UploadfileUploadPropertiesVO(File file, string file_path) {
            fileName = file.Name;
            parentId = file.ParentFolderID;
            path = file_path;
            version = file.VersionInfo.Major.ToString();
            workspace_path = file.WorkspacePath;
            priorityUpload = false;
         }
#endif
      }

      [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
      public class WorkSheetNameAndReviewInfo
      {
         public WorkSheetReview reviewInfo;
         public string workSheetName;
      }

      [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
      public class WorkSheetReview
      {
         public string comments;
         public string distribution;
         public string reviewRequired;
      }

      [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
      public class CreateSheetVO
      {
         public string assetId;
         public string workSheet1;
         public string workSheet2;
         public WorkSheetReview workSheet1Info;
         public WorkSheetReview workSheet2Info;
      }

      [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
      public class InitFileUploadVO
      {
         public string fileId;
         public string versionName;

         public override string ToString()
         {
            return fileId + "@" + versionName;
         }
      }

      [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
      public class UploadBlockInfo
      {
         public UploadBlockInfo() { }
         public UploadBlockInfo(int blockNo, string url, uint length)
         {
            this.blockNo = blockNo; this.url = url; this.length = length;
         }

         public int blockNo;
         /// <summary>
         /// uint allows block lengths up to 4,294,967,295 bytes but no negative values.
         /// </summary>
         public uint length;
         public string url;
      }

      [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
      public class GetUploadBlockInfoVO
      {
         public string fileId;
         public string position;
         public string size;

         public GetUploadBlockInfoVO() { }
         /// <summary>
         /// position and size are sent as decimal strings. Because position is an int, offsets are
         /// capped at 2,147,483,647.
         /// </summary>
         public GetUploadBlockInfoVO(string fileId, int position, uint size)
         {
            this.fileId = fileId;
            this.position = position.ToString();
            this.size = size.ToString();
         }
      }

      [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
      public class UploadBlockParam
      {
         public string hashValue;
         public uint length;
         public int noBlocks;
         public int position;
         public string url;
         public string workSheetName;

         public UploadBlockParam() { }
         public UploadBlockParam(int position, uint length, int noBlocks, string workSheetName, string hashValue, string url)
         {
            this.position = position;
            this.length = length;
            this.noBlocks = noBlocks;
            this.workSheetName = workSheetName;
            this.hashValue = hashValue;
            this.url = url;
         }
      }

      [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
      public class FinishFileUploadVO
      {
         /// <summary>
         /// As a uint, the reported size is limited to 4,294,967,295 bytes.
         /// </summary>
         public uint fileSize;

         public FinishFileUploadVO() { }

         public FinishFileUploadVO(uint fileSize)
         {
            this.fileSize = fileSize;
         }
      }

      [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
      public class FinishFileUploadStatus
      {
         public string fileId;
         public string workflow;
         public string errors;
         public string metadataErrors;
         public string metadataErrorFile;
         public string userViewAssetByLink;
         public string parsingFailureReason;
         public string[] filename;
         public UploadParseData parsedata;
         public string workspaceId;
      }

      [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
      public class UploadParseData
      {
         public ParsedValueInfo[] data;

         public class ParsedValueInfo
         {
            /// <summary>
            /// The @ only escapes the identifier; the JSON name is value.
            /// </summary>
            public string @value;
         }
      }

      [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
      public class DeleteFolderVO
      {
         public bool recursive;
         public string[] ids;
      }

      [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
      public class DeleteFolderStatus
      {
         public string[] idsDelSuccess;
         public idsDelFailedItem[] idsDelFailed;

         [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
         public class idsDelFailedItem
         {
            public string id;
            public string reason;
         }
      }

      [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
      public class DeleteFileVO
      {
         public bool recursive;
         public string[] ids;
      }

      [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
      public class DeleteFileStatus
      {
         public string[] idsDelSuccess;
         public idsDelFailedItem[] idsDelFailed;

         public class idsDelFailedItem
         {
            public string id;
            public string reason;
         }
      }

      [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
      public class DownloadType
      {
         public string fileDownloadLink;

         public DownloadType(string link)
         {
            fileDownloadLink = link;
         }
      }

      [JsonObject(NamingStrategyType = typeof(DefaultNamingStrategy))]
      public class DownloadFileVO
      {
         public string fileId;
         public string versionId;

         /// <summary>
         /// itemId is stored as fileId, and version is passed through as versionId.
         /// </summary>
         public DownloadFileVO(string itemId, string version)
         {
            fileId = itemId;
            versionId = version;
         }
      }
   }
#pragma warning restore CS0649
}
