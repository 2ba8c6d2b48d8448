/*
 * Stores and reads CAD part records in the project's SQLite database and converts coordinates
 * between world and viewer space. Prj5_AddCadPart writes a document part row plus one content row
 * per supplied location inside a commit transaction. The readers run their queries inside rollback
 * transactions and turn each path response into a CadPart, then attach user-property and content
 * responses to it. Bind3D supplies default lookups that report nothing found, plus world/viewer
 * conversions built on a single projectOffset transform. MoveImportToViewerLogic checks that a
 * move goes from an import revision to a viewer revision and holds the state for that run.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using amazon.lib;
using SQLite;
using ralveto.db;
using vim;
using Exception = System.Exception;
using Log = amazon.lib.Log;
using Thread = System.Threading.Thread;
using vim.AppOp;
using vim.Switchback;
using System.Text.Json.Serialization;
using static ralveto.Project.Document;
using Result = amazon.lib.Result;

namespace ralveto
{
  //===============================================================
  //===============================================================
  public partial class Project : IDisposable
  {
    /// <summary>
    /// Sequential layout with Pack = 4 keeps the fields in declaration order on 4-byte alignment:
    /// the long sits at offset 0 and the two ints at 8 and 12, for 16 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct PermanentInstanceCadPartId
    {
      public long sceneBindUniqueId;
      public int cad_id;                      // hash 32 of cad uuid
      public int instance_cad_part_id;        // only one-based part (not Root(0))

      /// <summary>
      /// Only sceneBindUniqueId and instance_cad_part_id are tested, so a value that has just
      /// cad_id set still counts as empty.
      /// </summary>
      public bool IsEmpty()
      {
        return sceneBindUniqueId == 0 && instance_cad_part_id == 0;
      }

      /// <summary>
      /// The hash of the uuid string is narrowed to int by the cast, so it fits the 32-bit cad_id
      /// field.
      /// </summary>
      public static int GetCadId(string cadUuid)
      {
        return (int)vim.Hash.Int(cadUuid);
      }

      /// <summary>
      /// Only the low 32 bits of evvirelId are kept, and cad_id is left at 0. For example,
      /// 0x0000000500000007 gives instance_cad_part_id 7, and the upper word 5 is dropped.
      /// </summary>
      public static PermanentInstanceCadPartId Create(ulong evvirelId, long uniqueId)
      {
        return new PermanentInstanceCadPartId
        {
          sceneBindUniqueId = uniqueId,
          instance_cad_part_id = (int)(evvirelId & 0xFFFFFFFF)
        };
      }
    };

    /// <summary>
    /// Base binding with no data. Every lookup returns false, or 0 for GetCadHostAppId, and derived
    /// classes override them. The Convert pairs apply projectOffset inversely for world-to-viewer
    /// and forward for viewer-to-world, so each pair undoes the other.
    /// </summary>
    public class Bind3D
    {
      /// <summary>
      /// Only this class and derived classes can assign the offset, and it starts as identity in
      /// the constructor.
      /// </summary>
      public Transform_d projectOffset { get; protected set; }

      /// <summary>
      /// The base version sets entityId to Empty and returns false, so callers must check the
      /// return value before using the out value.
      /// </summary>
      public virtual bool Find(PermanentInstanceCadPartId permanentLinkId, out Project.Props5.EntityID entityId)
      {
        entityId = Project.Props5.EntityID.Empty;
        return false;
      }

      /// <summary>
      /// The base version returns a default-constructed id, which IsEmpty reports as empty,
      /// together with false.
      /// </summary>
      public virtual bool Find(Project.Props5.EntityID entityId, out PermanentInstanceCadPartId permanentLinkId)
      {
        permanentLinkId = new PermanentInstanceCadPartId();
        return false;
      }

      public virtual long GetCadHostAppId(Project.Props5.EntityID entityId)
      {
        return (long)0;
      }

      /// <summary>
      /// In the base version the out transform is null whenever false is returned, so callers must
      /// not use it without checking.
      /// </summary>
      public virtual bool GetTransform(Project.Props5.EntityID instanceCadPartEntityId, out Transform_d transformWorldToViewer, bool virt = false)
      {
        transformWorldToViewer = null;
        return false;
      }

      public virtual bool GetTransform(PermanentInstanceCadPartId permanentId, out Transform_d transformLocalToWorld, bool virt = false)
      {
        transformLocalToWorld = null;
        return false;
      }

      /// <summary>
      /// Unlike the GetTransform overloads, virt has no default here and must be passed explicitly.
      /// </summary>
      public virtual bool GetUserTransform(PermanentInstanceCadPartId permanentId, out Transform_d transformLocalToWorld, bool virt)
      {
        transformLocalToWorld = null;
        return false;
      }

      /// <summary>
      /// A null input is replaced with identity before the call, so the result is then just the
      /// offset applied relatively to an identity transform. The reverse conversion below does no
      /// null substitution.
      /// </summary>
      public Transform_d ConvertWorldToViewer(Transform_d transformLocalToWorld) { if (transformLocalToWorld == null) transformLocalToWorld = Transform_d.CreateIdentity(); return Transform_d.AbsToRel(projectOffset, transformLocalToWorld); }
      public Transform_d ConvertViewerToWorld(Transform_d transformViewer) { return Transform_d.RelToAbs(projectOffset, transformViewer); }

      /// <summary>
      /// Points go through the inverse of projectOffset for world-to-viewer. ConvertViewerToWorld
      /// applies the forward transform, so a round trip returns the original point.
      /// </summary>
      public Vector3d ConvertWorldToViewer(Vector3d worldCoordinates) { return projectOffset.TransformPointInv(worldCoordinates); }
      public Vector3d ConvertViewerToWorld(Vector3d viewerCoordinates) { return projectOffset.TransformPoint(viewerCoordinates); }

      public Vector3 ConvertWorldToViewer(Vector3 worldCoordinates) { return projectOffset.TransformPointInv(worldCoordinates); }
      public Vector3 ConvertViewerToWorld(Vector3 viewerCoordinates) { return projectOffset.TransformPoint(viewerCoordinates); }

      public Plane ConvertWorldToViewer(Plane worldCoordinates) { return projectOffset.TransformPlaneInv(worldCoordinates); }
      public Plane ConvertViewerToWorld(Plane viewerCoordinates) { return projectOffset.TransformPlane(viewerCoordinates); }

      public SPlane5 ConvertWorldToViewer(SPlane5 worldCoordinates) { return projectOffset.TransformPlaneInv(worldCoordinates); }
      public SPlane5 ConvertViewerToWorld(SPlane5 viewerCoordinates) { return projectOffset.TransformPlane(viewerCoordinates); }

      /// <summary>
      /// Cameras follow the same rule as points and planes: inverse offset for world-to-viewer,
      /// forward offset for viewer-to-world.
      /// </summary>
      public vim.Switchback.CameraSwitchback ConvertWorldToViewer(vim.Switchback.CameraSwitchback worldCoordinates)
      {
        return projectOffset.TransformCameraInv(worldCoordinates);
      }
      public vim.Switchback.CameraSwitchback ConvertViewerToWorld(vim.Switchback.CameraSwitchback viewerCoordinates)
      {
        return projectOffset.TransformCamera(viewerCoordinates);
      }

      /// <summary>
      /// Starting from identity means the conversions apply an identity offset until a derived
      /// class sets projectOffset.
      /// </summary>
      public Bind3D() { projectOffset = Transform_d.CreateIdentity(); }
    }

    protected const string JsonExt = ".json";
    /// <summary>
    /// One ItemInfo per FileType, each pairing the type with a dotted name, two flags, the
    /// ChangesFlags value to raise and two extensions. The Unknown entry carries empty strings and
    /// ChangesFlags.NONE.
    /// </summary>
    protected readonly static ItemInfo[] ItemsInfo =
    {
      new ItemInfo(FileType.Unknown, "", false, false, ChangesFlags.NONE, "", ""),
      new ItemInfo(FileType.VimTable, ".vims", false, false, ChangesFlags.SCENE, "", ""),
      new ItemInfo(FileType.Screenshot, ".screenshots", true, true, ChangesFlags.SCREENSHOTS, ".jpg", ".jpg"),
      new ItemInfo(FileType.Marker, ".markers", true, false, ChangesFlags.MARKERS, JsonExt, ""),
      new ItemInfo(FileType.Track, ".tracks", true, true, ChangesFlags.MOVIES, ".video_save_gpu", ""),
      new ItemInfo(FileType.Sound, ".sounds", false, false, ChangesFlags.UNKNOWN, "", ""),
      new ItemInfo(FileType.Sheets, ".sheets", true, true, ChangesFlags.SHEETS, JsonExt, vim.SSheet.IMAGE_EXT),
      new ItemInfo(FileType.Views, ".views", true, false, ChangesFlags.VIEWS, JsonExt, ""),
    };

    public static readonly Version Beldelin_13 = new Version(5, 13);

    private static KeyValuePair<string, System.UInt64> _sheetHash = new KeyValuePair<string, System.UInt64>(null, 0);

    private readonly static SourceNameWriter sourceNameWriter = new SourceNameWriter();

    /// <summary>
    /// The lookup runs inside a rollback transaction, so nothing is written. The ResultInfo is not
    /// inspected: the caller gets either the built part or null when no path response exists or it
    /// has no location.
    /// </summary>
    public CadPart Prj5_GetCadPart(string external_uuid, ProjectRev? projectRev = null)
    {
      CadPart cadPart = null;
      ResultInfo result = try_transaction_rollback(dbc =>
      {
        Responce path_responce = queryDocumentPartExistPathExternal(external_uuid, projectRev);
        if (path_responce != null)
        {
          cadPart = Prj5_CreateCadPart(path_responce, projectRev);
        }
        return ResultInfo.Ok;
      });
      return cadPart;
    }

    /// <summary>
    /// The returned sequence is a lazy projection of part_external_uuid over the cad_part path
    /// responses for the document. It is evaluated when enumerated, not inside the transaction.
    /// </summary>
    public IEnumerable<string> ExistingCadPartExternalUuids(int documentId, ProjectRev? projectRev = null)
    {
      List<Responce> responce = null;
      var result = try_transaction_rollback(dbc =>
      {
        responce = queryDocumentPartsExistPathByDocId(documentId, DocumentPartType.cad_part, projectRev);
        return ResultInfo.Ok;
      });
      var list = responce.Select(item => item.part_external_uuid);
      return list;
    }

    /// <summary>
    /// Uses the same query as Prj5_GetCadPart by external uuid but only records whether a path
    /// response came back, without building a CadPart.
    /// </summary>
    public bool IsCadPartExist(string externalUuid, ProjectRev? projectRev = null)
    {
      bool cadPartExists = false;
      ResultInfo result = try_transaction_rollback(dbc =>
      {
        Responce path_responce = queryDocumentPartExistPathExternal(externalUuid, projectRev);
        if (path_responce != null)
        {
          cadPartExists = true;
        }
        return ResultInfo.Ok;
      });
      return cadPartExists;
    }

    /// <summary>
    /// Same flow as the external-uuid overload, but the path is looked up by the numeric part id.
    /// </summary>
    public CadPart Prj5_GetCadPart(int part_id, ProjectRev? projectRev = null)
    {
      CadPart cadPart = null;
      ResultInfo result = try_transaction_rollback(dbc =>
      {
        Responce path_responce = queryDocumentPartExistPath(part_id, projectRev);
        if (path_responce != null)
        {
          cadPart = Prj5_CreateCadPart(path_responce, projectRev);
        }
        return ResultInfo.Ok;
      });
      return cadPart;
    }

    public void Prj5_AddCadPart(
    string externalUUID,
    List<string> path,
    CadPartLocation loc_props,
    CadPartLocation loc_definition = null,
    CadPartLocation loc_items = null,
    CadPartLocation loc_texs = null,
    CadPartLocation loc_texs_dxt = null,
    CadPartLocation loc_texs_pvrtc = null,
    CadPartLocation loc_texs_hires = null,
    CadPartLocation loc_texs_dxt_hires = null,
    bool clean = false)
    {
      // Preconditions: a current document must be selected and the current revision must be on the
      // import branch. Otherwise the method throws before any transaction starts.
      if ((this.data == null) || (this.data.CurrentDocumentId == 0))
        throw new InvalidOperationException("Invalid data or CurrentDocumentId");

      if (this.currentProjectRev.branch_type != ProjectBranchType.import)
        throw new InvalidOperationException("Invalid branch type");

      // All inserts and updates below run in one commit transaction. A failed ResultInfo is turned
      // into an exception after it returns.
      ResultInfo rinfo = try_transaction_commit(dbc =>
      {
        int document_part_id = 0;
        // An existing part with the same external uuid in the current document is reused.
        // Otherwise a new row is inserted with a fresh 32-hex-digit GUID ("N" format) and tagged
        // with the current revision.
        Responce find_part = queryDocumentPartPathExternal(this.data.CurrentDocumentId, externalUUID);
        if (find_part != null)
        {
          document_part_id = find_part.part_id;
        }
        else
        {
          db.DocumentPart part_data = new db.DocumentPart
          {
            uuid = Guid.NewGuid().ToString("N"),
            external_uuid = externalUUID,
            document_id = this.data.CurrentDocumentId,
            type = DocumentPartType.cad_part,
            created_project_revision_id = this.currentProjectRev.id
          };
          dbc.Insert(part_data);
          // The new part id is read from part_data after Insert, which relies on the insert
          // filling in the generated key.
          document_part_id = part_data.id;
        }

        // Writes one content entry of the given type for the part. Path content is found with
        // queryDocumentPartPath and the other types with queryDocumentPartExistLocation. A null
        // loc leaves locbytes null and stores no payload, which is how clean=true blanks an entry.
        Action<object, DocumentContentType> setLoc = (loc, documentContentType) =>
        {
          Responce responce = null;

          if (documentContentType == DocumentContentType.path)
            responce = queryDocumentPartPath(document_part_id);
          else
            responce = queryDocumentPartExistLocation(document_part_id, documentContentType);

          byte[] locbytes = null;
          if (loc != null)
          {
            switch (documentContentType)
            {
              case DocumentContentType.path:
                locbytes = PathLocation.SerializeToBytes(loc as PathLocation);
                break;
              case DocumentContentType.property:
              case DocumentContentType.cad_part_scene_definition:
              case DocumentContentType.cad_part_scene_items:
              case DocumentContentType.cad_part_scene_texs:
              case DocumentContentType.cad_part_scene_texs_dxt:
              case DocumentContentType.cad_part_scene_texs_pvrtc:
              case DocumentContentType.cad_part_scene_texs_hires:
              case DocumentContentType.cad_part_scene_texs_dxt_hires:
                locbytes = CadPartLocation.SerializeToBytes(loc as CadPartLocation);
                break;
              // Only the path type and the property and scene-location types listed above can be
              // serialized; any other type throws inside the transaction.
              default: throw new ArgumentException("Unknown documentContentType : " + documentContentType.ToString());
            }
          }

          // A new content row is inserted when none exists or when the latest one belongs to
          // another revision, so older revisions keep their content. For example, a row from
          // revision 3 with current revision 5 gets a new row for 5, while a row already from
          // revision 5 is updated in place.
          if ((responce == null) || (responce.project_revision_id != this.currentProjectRev.id))
          {
            var content_info = new DocumentPartContent()
            {
              document_part_id = document_part_id,
              project_revision_id = this.currentProjectRev.id,
              type = documentContentType
            };
            Insert(dbc, content_info, Guid.NewGuid().ToString("N"), locbytes);
            Log.Write("insert content : " + documentContentType.ToString() + (locbytes == null ? " (null)" : ""));
          }
          else
          {
            DocumentPartContent cont = dbc.Find<DocumentPartContent>(responce.content_id);
            Update(dbc, cont, locbytes);
          }
        };

        // The path is written on every call. Each other location is written only when supplied or
        // when clean is set. With clean=false and only loc_props given, just the path and property
        // entries change.
        setLoc(new PathLocation { items = path }, DocumentContentType.path);
        if (loc_props != null || clean) setLoc(loc_props, DocumentContentType.property);
        if (loc_definition != null || clean) setLoc(loc_definition, DocumentContentType.cad_part_scene_definition);
        if (loc_items != null || clean) setLoc(loc_items, DocumentContentType.cad_part_scene_items);
        if (loc_texs != null || clean) setLoc(loc_texs, DocumentContentType.cad_part_scene_texs);
        if (loc_texs_dxt != null || clean) setLoc(loc_texs_dxt, DocumentContentType.cad_part_scene_texs_dxt);
        if (loc_texs_pvrtc != null || clean) setLoc(loc_texs_pvrtc, DocumentContentType.cad_part_scene_texs_pvrtc);
        if (loc_texs_hires != null || clean) setLoc(loc_texs_hires, DocumentContentType.cad_part_scene_texs_hires);
        if (loc_texs_dxt_hires != null || clean) setLoc(loc_texs_dxt_hires, DocumentContentType.cad_part_scene_texs_dxt_hires);

        return ResultInfo.Ok;
      });
      if (!rinfo.IsSucceeded) throw new Exception("Prj5_AddCadPart:" + rinfo.ToString());
    }

    /// <summary>
    /// Returns null when the response or its location is missing. For non-local projects the
    /// main-branch user_property response is attached first, then every content response of the
    /// part is applied through SetResponce with the project's IsLocal flag.
    /// </summary>
    private CadPart Prj5_CreateCadPart(Responce path_responce, ProjectRev projectRev = null)
    {
      CadPart cadPart = null;
      if (path_responce?.location != null)
      {
        cadPart = new CadPart(this, path_responce);

        if (!IsLocal)
        {
          Responce user_props_responce = queryDocumentPartExistLocationFromMainBranch(cadPart.part_id, DocumentContentType.user_property, projectRev);
          if (user_props_responce != null)
          {
            cadPart.scene_user_props_responce = user_props_responce;
          }
        }
        {
          List<Responce> responces = queryDocumentPartContents(cadPart.part_id, projectRev);
          foreach (var resp in responces)
          {
            cadPart.SetResponce(resp, IsLocal);
          }
        }
      }
      return cadPart;
    }

    /// <summary>
    /// Passing doc_id 0 to Prj5_CreateCadParts selects the project-wide queries, so this returns
    /// cad parts across all documents. lastUpdateUserPropsRev is forwarded for the user-property
    /// lookup.
    /// </summary>
    public List<CadPart> Prj5_GetCadParts(ProjectRev projectRev = null, ProjectRev lastUpdateUserPropsRev = null)
    {
      List<CadPart> lst = new List<CadPart>();
      ResultInfo result = try_transaction_rollback(dbc =>
      {
        List<Responce> path_responces = queryDocumentPartsExistPath(DocumentPartType.cad_part, projectRev);
        if (path_responces != null)
        {
          lst = Prj5_CreateCadParts(0, path_responces, projectRev, lastUpdateUserPropsRev);
        }
        return ResultInfo.Ok;
      });
      return lst;
    }

    /// <summary>
    /// lastUpdateUserPropsRev is not forwarded here, so user properties are looked up with
    /// projectRev.
    /// </summary>
    public List<CadPart> Prj5_GetCadPartsByDocId(int doc_id, ProjectRev projectRev = null)
    {
      List<CadPart> lst = new List<CadPart>();
      ResultInfo result = try_transaction_rollback(dbc =>
      {
        List<Responce> path_responces = queryDocumentPartsExistPathByDocId(doc_id, DocumentPartType.cad_part, projectRev);
        if (path_responces != null)
        {
          lst = Prj5_CreateCadParts(doc_id, path_responces, projectRev);
        }

        return ResultInfo.Ok;
      });

      return lst;
    }

    /// <summary>
    /// Builds one CadPart per path response and indexes them by part_id; Dictionary.Add throws if
    /// two responses share a part_id. It then distributes user-property and content responses to
    /// matching parts, and responses whose part_id has no entry are skipped. A doc_id of 0 switches
    /// every query to its project-wide form.
    /// </summary>
    private List<CadPart> Prj5_CreateCadParts(int doc_id, List<Responce> path_responces, ProjectRev projectRev = null, ProjectRev lastUpdateUserPropsRev = null)
    {
      List<CadPart> lst = new List<CadPart>();
      if (path_responces != null)
      {
        Dictionary<int, CadPart> map = new Dictionary<int, CadPart>();
        foreach (Responce path_responce in path_responces)
        {
          var item = new CadPart(this, path_responce);
          lst.Add(item);
          map.Add(item.part_id, item);
        }

        // When lastUpdateUserPropsRev is given it takes precedence over projectRev for the
        // user-property query.
        if (!IsLocal)
        {
          // Since user props can only be changed on server (and in main branch), we can directly query the latest main branch instead of the request ProjectRev
          List<Responce> user_props = doc_id != 0
            ? queryDocumentPartsExistLocationFromMainBranchByDocId(doc_id, DocumentContentType.user_property, lastUpdateUserPropsRev ?? projectRev)
            : queryDocumentPartsExistLocationFromMainBranch(DocumentContentType.user_property, lastUpdateUserPropsRev ?? projectRev);

          if (user_props != null)
          {
            // The map is only read inside the parallel loop, and each matching response is written
            // onto its own CadPart.
            Parallel.ForEach(user_props, responce =>
            {
              if (map.TryGetValue(responce.part_id, out CadPart t))
              {
                t.scene_user_props_responce = responce;
              }
            });
          }
        }

        // Contents are applied after user properties, following the same order as
        // Prj5_CreateCadPart.
        List<Responce> responces = doc_id != 0
          ? queryDocumentPartsContentsByDocId(doc_id, projectRev)
          : queryDocumentPartsContents(projectRev);

        if (responces != null)
        {
          Parallel.ForEach(responces, responce =>
          {
            if (map.TryGetValue(responce.part_id, out CadPart t))
            {
              t.SetResponce(responce, IsLocal);
            }
          });
        }
      }

      return lst;
    }

    /// <summary>
    /// Returns null when the parameter blob is absent or fails to deserialize. The deserialization
    /// error is logged rather than thrown.
    /// </summary>
    public vim.SavedHeadsLoaded GetSavedHeadsLoaded()
    {
      var data = this.ParamAsBlob(ProjectParamType.saved_heads_loaded);
      if (data == null)
        return null;

      try
      {
        var ret = vim.SavedHeadsLoaded.Deserialize(data);
        return ret;
      }
      catch (Exception err)
      {
        Log.Write(err.ToString());
        return null;
      }
    }

    /// <summary>
    /// A null argument stores a null blob for the parameter instead of serialized bytes.
    /// </summary>
    public void SetSavedHeadsLoaded(vim.SavedHeadsLoaded saved)
    {
      byte[] data = (saved == null)
        ? null
        : vim.SavedHeadsLoaded.SerializeToBytes(saved);
      this.ParamSet(ProjectParamType.saved_heads_loaded, data);
    }

    /// <summary>
    /// Clears the cloud flag on every stored content in three passes: project contents for
    /// ContentType values 0 through 13, then document contents and document part contents for
    /// values 0 through 12. Documents and parts are scanned only when they have a path. Afterwards
    /// every CloudContent row is deleted and an Ok result is returned.
    /// </summary>
    private ResultInfo ClearCloudContents(SQLiteConnection dbc)
    {
      for (int int_type = 0; int_type <= 13; int_type++)
      {
        Responce pt = this.queryContent((ContentType)int_type);

        if (pt != null && pt.location != null)
        {
          db.Content content_data = dbc.Find<db.Content>(pt.content_id);
          ClearCloudFlag(createContent(content_data, ReadLocation(dbc, content_data)));
        }
      }

      // Documents without a path response are skipped entirely.
      foreach (var doc in dbc.Table<db.Document>())
      {
        Responce path = queryDocumentExistPath(doc.id);
        if (path != null)
        {
          for (int int_type = 0; int_type <= 12; int_type++)
          {
            Responce pt = queryDocumentExistLocation(doc.id, (DocumentContentType)int_type);
            if (pt != null)
            {
              DocumentContent content_data = dbc.Find<DocumentContent>(pt.content_id);
              ClearCloudFlag(createDocumentContent(content_data, doc.type, pt.location));
            }
          }
        }
      }

      foreach (var part in dbc.Table<db.DocumentPart>())
      {
        Responce path = queryDocumentPartExistPath(part.id);
        if (path != null)
        {
          for (int int_type = 0; int_type <= 12; int_type++)
          {
            Responce pt = queryDocumentPartExistLocation(part.id, (DocumentContentType)int_type);
            if (pt != null)
            {
              DocumentPartContent content_data = dbc.Find<DocumentPartContent>(pt.content_id);
              ClearCloudFlag(createDocumentPartContent(content_data, part.type, pt.location));
            }
          }
        }
      }

      // Deletion comes after the flag-clearing passes and removes the rows one by one.
      foreach (var row in dbc.Table<CloudContent>())
      {
        dbc.Delete(row);
      }

      return new ResultInfo(Result.Ok, null);
    }

    /*Helper*/

    internal static vim.SSheet CopySheet(vim.SSheet toCopy)
    {
      byte[] data = vim.SSheet.SerializeToBytes(toCopy);
      return vim.SSheet.Deserialize(data);
    }

    /*Nested classes*/
    struct contentNumInfo
    {
      internal int skipped_empty;
      internal int skipped_cde;
      internal int moved;
      internal int exists;

      /// <summary>
      /// Only nonzero counters are appended, so all zeros give an empty string. For example, moved
      /// 2 and exists 1 give " moved: 2 exists: 1", with the leading space coming from the moved
      /// label.
      /// </summary>
      public override string ToString()
      {
        StringBuilder sb = new StringBuilder();
        if (skipped_empty > 0) { sb.Append("skipped_empty: "); sb.Append(skipped_empty); }
        if (skipped_cde > 0) { sb.Append(" skipped_cde: "); sb.Append(skipped_cde); }
        if (moved > 0) { sb.Append(" moved: "); sb.Append(moved); }
        if (exists > 0) { sb.Append(" exists: "); sb.Append(exists); }
        return sb.ToString();
      }
    }

    protected partial class MoveImportToViewerLogic
    {
      private readonly Context ctx;
      private readonly IProgressReporter pr;
      private readonly Project project;
      private readonly ProjectRev fromRevision;
      private readonly ProjectRev toRevision;
      private readonly MoveImportToViewerArgs moveImportToViewerArgs;
      private readonly bool updateScene;

      //Inner state
      private bool editorSettingsChanged;
      private bool viewerSceneChanged;

      /// <summary>
      /// Both collections start empty for every run.
      /// </summary>
      private readonly Dictionary<string, IDocument> removes = new Dictionary<string, IDocument>();
      private readonly List<IContent> move_contents = new List<IContent>();
      private readonly ViewPoint prevHomeViewPoint;
      /// <summary>
      /// changes and prevHomeViewPoint are assigned only under the Unity runtime and stay null
      /// otherwise.
      /// </summary>
      private readonly Dictionary<string, IDocument> changes;

      private bool FromScheduler { get; }

      public static ResultInfo Execute(Context ctx, IProgressReporter pr, Project project, ProjectRev from, ProjectRev to,
        MoveImportToViewerArgs moveImportToViewerArgs, bool updateScene, bool fromScheduler)
      {
        // Any pairing other than import to viewer returns WrongParameters without creating the
        // logic object.
        if (from.branch_type != ProjectBranchType.import || to.branch_type != ProjectBranchType.viewer)
          return new ResultInfo(Result.WrongParameters);
          
       var logic = new MoveImportToViewerLogic(ctx, pr, project, from, to,moveImportToViewerArgs, updateScene, fromScheduler);
        return logic.Execute();
      }

      public static ResultInfo SaveSchedulerSettings(Context ctx, IProgressReporter pr, Project project, ProjectRev @from, ProjectRev to,
        MoveImportToViewerArgs moveImportToViewerArgs)
      {
        if (from.branch_type != ProjectBranchType.import || to.branch_type != ProjectBranchType.viewer)
          return new ResultInfo(Result.WrongParameters);

        // updateScene is passed as true, and fromScheduler keeps its false default here.
        var logic = new MoveImportToViewerLogic(ctx, pr, project, from, to, moveImportToViewerArgs, true);
        return logic.SaveSchedulerSettings();
      }

      private MoveImportToViewerLogic(Context ctx, IProgressReporter pr, Project project, ProjectRev fromRevision, ProjectRev toRevision,MoveImportToViewerArgs moveImportToViewerArgs, bool updateScene = true, bool fromScheduler = false)
      {
        this.ctx = ctx;
        this.pr = pr;
        this.project = project;
        this.fromRevision = fromRevision;
        this.toRevision = toRevision;
        this.moveImportToViewerArgs = moveImportToViewerArgs;
        this.updateScene = updateScene;
        FromScheduler = fromScheduler;

        // Runtime is a flag set, so the bitwise test matches whenever the Unity bit is present.
        if ((HostApp.runtime & HostApp.Runtime.Unity) != 0)
        {
          changes = new Dictionary<string, IDocument>();
          // The home view point is captured at construction, before the move changes anything.
          prevHomeViewPoint = project.HomeViewPoint;
        }
      }

      /// <summary>
      /// Returns true only when the temporary import location from the converted scene has the same
      /// host app id and cad id as the arguments, and either the file path or the model name
      /// matches ignoring case.
      /// </summary>
      private bool NeedUpdatePositioningForRegularExport(SQLiteConnection dbc)
      {
        //Cad location from converted(runtime or scheduler) scene
        ImportLocalLocation cadLocation = Cad.GetTmpImportLocal(dbc);

        // The null-conditional avoids dereferencing a missing location on the first test; the
        // later tests run only after that one passes.
        if (cadLocation?.cad_host_app_id == moveImportToViewerArgs.import_local.cad_host_app_id
           && string.Equals(cadLocation.cad_id, moveImportToViewerArgs.import_local.cad_id)
           && (string.Equals(cadLocation.cad_file_path, moveImportToViewerArgs.import_local.cad_file_path, StringComparison.InvariantCultureIgnoreCase)
               || string.Equals(cadLocation.model_name, moveImportToViewerArgs.import_local.model_name, StringComparison.InvariantCultureIgnoreCase)))
        {
          return true;
        }
        return false;
      }

      /// <summary>
      /// A requested cancellation returns true without reporting progress. Otherwise progress is
      /// reported if a reporter exists and false is returned, so callers stop as soon as this
      /// returns true.
      /// </summary>
      private bool IsCancel(float progress)
      {
        if (ctx.CancellationToken.IsCancellationRequested)
          return true;
        pr?.Report(new ProgressReporterCmd().SetProgress(progress));
        return false;
      }

      /// <summary>
      /// Reads the imported document in a rollback transaction. It throws if the document is not of
      /// cad type, and returns true when the document's creating revision equals the import
      /// revision named in the arguments.
      /// </summary>
      private bool IsCadCreatedInImportRevision()
      {
        var importedCadId = moveImportToViewerArgs.imported_cad_id;
        db.Document cadDocument = null;
        project.try_transaction_rollback(dbc =>
        {
          cadDocument = dbc.Find<db.Document>(importedCadId);
          return ResultInfo.Ok;
        });


        if (cadDocument.type != DocumentType.cad)
        {
          throw new InvalidOperationException("Imported document should be of Cad type");
        }

        return cadDocument.created_project_revision_id == moveImportToViewerArgs.import_revision_id;
      }
    }
  }
}
