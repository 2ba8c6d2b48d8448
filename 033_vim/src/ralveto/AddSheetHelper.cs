/*
 * Builds the records, location data and file copies needed to add a new sheet document to a
 * project. ValidateCommonArguments screens the inputs. GetDocumentPathContentAndSheetData creates
 * the document, its path content row and a SheetLocation. That SheetLocation is what
 * GetBodyContentAndLocation serializes into the body row and what TryCreateThumbAndSheetFiles uses
 * to work out where the preview, sheet and meta files are copied. TryAddSheetToDataBase then
 * writes the document and both content rows in a single transaction, and on success registers the
 * new Sheet in the project's documents cache.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using amazon.lib;
using ralveto.db;
using vim;

namespace ralveto
{
  public partial class Project
  {
    private static class AddSheetHelper
    {
      public static db.Document GetNewDefaultDocument(int currentProjectRevId)
      {
        // Each call generates two fresh GUIDs in "N" format (32 hex digits, no hyphens). The
        // external_uuid is the key used later, both for the SSheet and for the documents cache.
        return new db.Document
        {
          uuid = System.Guid.NewGuid().ToString("N"),
          external_uuid = System.Guid.NewGuid().ToString("N"),
          type = DocumentType.sheet,
          created_project_revision_id = currentProjectRevId
        };
      }

      public static DocumentContent GetNewDefaultDocumentContent(int currentProjectRevId)
      {
        return new DocumentContent
        {
          project_revision_id = currentProjectRevId,
          type = DocumentContentType.path
        };
      }

      public static SSheet GetSSheet(List<string> path, db.Document doc, string revision)
      {
        // The sheet is named after the last path element, so the path must not be empty or Last
        // throws; ValidateCommonArguments rejects null or empty paths. A null or empty revision
        // leaves whatever revision SSheet.Create sets.
        var sheet = SSheet.Create(path.Last(), doc.external_uuid);
        if (!string.IsNullOrEmpty(revision))
          sheet.SetRevision(revision);

        return sheet;
      }

      public static SheetLocation GetSheetLocation(int pageNumber, int rotation, SSheet ssheet, bool hasMeta)
      {
        return new SheetLocation
        {
          items = ItemLocation.CreateEmptyList(hasMeta ? 3 : 2),
          page_num = pageNumber,
          rotation = rotation,
          sheet = ssheet,
          fts = true
        };
      }

      public static DocumentContent GetBodyDocumentContent(
        int currentProjectRevId,
        DocumentContentSubType subType)
      {
        return new DocumentContent()
        {
          project_revision_id = currentProjectRevId,
          type = DocumentContentType.body,
          sub_type = subType
        };
      }

      /// <summary>
      /// Returns false rather than throwing. Inputs are rejected when the path is null or empty,
      /// when the current revision is main, or when the body subtype is anything other than PDF or
      /// DWF.
      /// </summary>
      public static bool ValidateCommonArguments(
        Project project,
        List<string> path,
        DocumentContentSubType subType)
      {
        // If path is invalid, wrong parameters
        if (path == null || path.Count == 0)
          return false;

        if (project.CurrentProjectRevIsMain())
          return false;

        if (subType != DocumentContentSubType.sheet_pdf && subType != DocumentContentSubType.sheet_dwf)
          return false;

        return true;
      }

      public static Sheet TryAddSheetToDataBase(
        Project project,
        db.Document doc,
        DocumentContent pathContent,
        byte[] pathContentLocation,
        DocumentContent bodyContent,
        byte[] bodyContentLocation)
      {
        Sheet ret = null;
        project.try_transaction_commit(delegate(SQLite.SQLiteConnection dbc)
        {
          // The document row must be inserted first, because both content rows copy doc.id as
          // their document_id.
          dbc.Insert(doc);

          pathContent.document_id = doc.id;
          Project.Insert(dbc, pathContent, System.Guid.NewGuid().ToString("N"), pathContentLocation);

          
          bodyContent.document_id = doc.id;
          Project.Insert(dbc, bodyContent, System.Guid.NewGuid().ToString("N"), bodyContentLocation);

          // The path and body responses are read back inside the same transaction, so the Sheet is
          // built from the rows just written.
          var path_responce = project.queryDocumentExistPath(doc.id);
          var body_responce = project.queryDocumentExistLocation(doc.id, DocumentContentType.body);
          ret = new Sheet(project, path_responce, body_responce);
          return ResultInfo.Ok;
        });
        // The cache is touched only when the delegate got as far as building a Sheet, and only
        // after the transaction has finished.
        if (ret != null)
          project.documentsCacheAdd(doc.external_uuid, ret);
        return ret;
      }

      public static void GetBodyContentAndLocation(
        ProjectRev projectRev,
        DocumentContentSubType subType,
        SheetLocation sheetLocation,
        out DocumentContent bodyContent,
        out byte[] bodyContentLocation)
      {
        bodyContent = GetBodyDocumentContent(projectRev.id, subType);
        bodyContentLocation = SheetLocation.SerializeToBytes(sheetLocation);
      }

      public static bool TryCreateThumbAndSheetFiles(Project project,
        ProjectRev projectRev,
        DocumentContentSubType subType,
        SheetLocation sheetLocation,
        string thumbPath,
        string sheetPath,
        string metaPath)
      {
        // The meta file is copied only when its path is given and the file exists, while thumb and
        // sheet only need a non-null path. Any copy exception is logged and returns false, and
        // files already copied stay in place.
        var hasMeta = metaPath != null && System.IO.File.Exists(metaPath);
        var sheetContent = new SheetContent(project, (Sheet.BodyTypeEnum)subType);
        sheetContent.setLocation(sheetLocation);

        try
        {
          if (thumbPath != null)
            CopyFileToPreviewFolder(sheetContent, ContentSubtype.Preview, thumbPath, projectRev);
          if (sheetPath != null)
            CopyFileToPreviewFolder(sheetContent, ContentSubtype.Sheet, sheetPath, projectRev);
          if (hasMeta)
            CopyFileToPreviewFolder(sheetContent, ContentSubtype.Meta, metaPath, projectRev);
        }
        catch (System.Exception e)
        {
          amazon.lib.Log.WriteError(nameof(TryCreateThumbAndSheetFiles), e);
          return false;
        }

        return true;
      }

      public static void GetDocumentPathContentAndSheetData(
        List<string> path,
        string revision,
        int pageNumber,
        int rotation,
        int currentProjectRevId,
        bool hasMeta,
        out db.Document doc,
        out DocumentContent pathContent,
        out byte[] pathContentLocation,
        out SheetLocation sheetLocation)
      {
        doc = GetNewDefaultDocument(currentProjectRevId);
        pathContent = GetNewDefaultDocumentContent(currentProjectRevId);
        pathContentLocation = PathLocation.SerializeToBytes(new PathLocation { items = path });
        var ssheet = GetSSheet(path, doc, revision);
        sheetLocation = GetSheetLocation(pageNumber, rotation, ssheet, hasMeta);
      }

      private static void CopyFileToPreviewFolder(SheetContent sheetContent, 
        ContentSubtype contentSubtype, 
        string sourceFileName,
        ProjectRev projectRev)
      {
        var fullThumbPath = sheetContent.FullLocalPath(contentSubtype, projectRev.branch_folder);
        // An existing destination file is never overwritten. The destination is derived from the
        // item file names in the sheet location.
        if (System.IO.File.Exists(fullThumbPath) == false)
        {
          Utils.EnsureDirectory(fullThumbPath);
          System.IO.File.Copy(sourceFileName, fullThumbPath);
        }
      }
    }
  }
}
