using System.Collections.Generic;
using System.Linq;

using amazon.lib;
using ralveto.db;

namespace ralveto
{
  public partial class Project
  {
    public sealed partial class Sheet : DocumentPart
    {
      public enum BodyTypeEnum
      {
        UNKNOWN = 0,
        Tiles   = 1,
        PDF     = 2,
        DWF     = 3,
        Drafting = PDF, // the viewer's names (SheetRevision.IsVector) for the vector sheet bodies
        Legacy2D = DWF,
      }

      /// <summary>
      /// Эта функция находится в классе Sheet (вместо DocumentPart). Дело в том,
      /// что сейчас DocumentPart существует только для класса Sheet, отдельно содержимое
      /// пути документа не обрабатывается (там все очень сложно, и отрыв дочерней таблицы
      /// чего-то к чему-то не помогает тут. Видимо, по идее, нужно переделывать запись
      /// (а не добаление) содержимого документа в документе).
      /// </summary>
      public override bool RestoreRevision(ProjectRev revision)
      {
        if (!base.RestoreRevision(revision))
          return false;

        // Тут едет полностью транзакция, как ни странно. Так как для DocumentPart нет
        // в нее необходимости, эта функция существует не в нем, а в этом классе.
        bool res = true;
        // Runs as one committed transaction: the current revision slice is created first, contents
        // are re-pointed, and the slice is dropped before commit, so later reads see only the
        // restored state.
        var ri = project.try_transaction_commit(delegate(SQLite.SQLiteConnection dbc)
        {
          project.revisionSliceCreate(dbc, revision);

          Responce path_responce = project.queryDocumentExistPath(id, revision);
          // A missing path or body in the target revision is not a database error: the transaction
          // still commits (returns Ok) and only the local flag makes the method return false.
          if (path_responce == null)
          {
            res = false;
            project.revisionSliceDrop(dbc, revision);
            return ResultInfo.Ok;
          }

          Responce body_responce   = project.queryDocumentExistLocation(id, DocumentContentType.body, revision);
          if (body_responce == null)
          {
            res = false;
            project.revisionSliceDrop(dbc, revision);
            return ResultInfo.Ok;
          }

          Responce path_responce_now = project.queryDocumentExistPath(id, null);
          // Only acts when both the row and the stored bytes differ; a shared content row or
          // identical location means nothing needs restoring.
          if (path_responce.content_id != path_responce_now.content_id &&
            !Utils.IsEquals(path_responce.location, path_responce_now.location))
          {
            // В текущей ревизии значених нет, или они есть но относятся не к
            // текущей ревизии - цепляем только недостающиее.
            if (path_responce_now.project_revision_id != project.currentProjectRev.id)
              Insert(dbc,
                new db.DocumentContent() {
                  document_id         = id,
                  project_revision_id = project.currentProjectRev.id,
                  type                = DocumentContentType.path
                },
                System.Guid.NewGuid().ToString("N"),
                path_responce.location);
            else
            {
              // В текущей ревизии значения есть, но для других документов
              // или даже сам документ - обновляем запись.
              var dc = dbc.Find<DocumentContent>(path_responce_now.content_id);
              Project.Update(dbc, dc, path_responce.location);
            }
          }

          Responce body_responce_now = project.queryDocumentExistLocation(id, DocumentContentType.body, null);
          if (body_responce.content_id != body_responce_now.content_id &&
            !Utils.IsEquals(body_responce.location, body_responce_now.location))
          {
            // В текущей ревизии значених нет, или они есть но относятся не к
            // текущей ревизии - цепляем только недостающиее.
            if (body_responce_now.project_revision_id != project.currentProjectRev.id)
              Insert(dbc,
                new db.DocumentContent() {
                  document_id         = id,
                  project_revision_id = project.currentProjectRev.id,
                  type                = DocumentContentType.body,
                  sub_type            = body_responce.sub_type
                },
                System.Guid.NewGuid().ToString("N"),
                body_responce.location);
            else
            {
              // The row is already owned by the current revision, so it is edited directly; the
              // sub type is copied too, so a PDF body restored over a DWF one keeps its own type.
              var dc = dbc.Find<DocumentContent>(body_responce_now.content_id);
              dc.sub_type = body_responce.sub_type;

              // в текущей ревизии значения есть, но для других документов
              // в этом случае не просто ставим ссылку, а редактируем запись
              Project.Update(dbc, dc, body_responce.location);
            }
          }

          project.revisionSliceDrop(dbc, revision);
          return ResultInfo.Ok;
        });

        // Both the in-transaction outcome and the commit result must succeed before the cache is
        // refreshed.
        res = res && ri.IsOk;

        // В случае успешного отката обновляем содержимое кэша. (Это внутри
        // блока транзакции не работает.)

        if (res)
          UpdateAfterSynk();

        return res;
      }

      /// <summary>
      /// Обновляет кэш документов для этого документа.
      /// </summary>
      public override void UpdateAfterSynk()
      {
        // If cache disabled, do nothing.
        if (!project.isDocumentsCacheEnabled())
          return;

        IDocument document_cur = project.documentsCacheGet(UUID);
        if (document_cur != null)
        {
          // The cache may hold a different document under the same UUID; only the same database
          // row is synced here.
          if ((document_cur as Document)?.id == id)
          // То в кэше тот же файл который нужно синхронизировать
          {
            // Read-only pass: it runs in a rolled-back transaction, so nothing written to the
            // database here persists.
            project.try_transaction_rollback(delegate(SQLite.SQLiteConnection dbc)
            {
              var path_responce_ = project.queryDocumentExistPath(id, null);
              // With no path in the current revision, the document no longer exists and is dropped
              // from the cache.
              if (path_responce_ == null)
              {
                project.documentsCacheRemove(external_uuid, this, true);
                return ResultInfo.Ok;
              }

              DocumentChange.Field f_mask = DocumentChange.Field.None;
              if (!Utils.IsEquals(path_responce_.location, responce.location))
              {
                f_mask |= DocumentChange.Field.Path;
                responce = path_responce_;
              }

              var body_responce_ = project.queryDocumentExistLocation(id, DocumentContentType.body, null);
              // A body change is a change of either the sub type or the stored location bytes; the
              // body object is rebuilt from the new sub type, and the transform is recomputed
              // because the sheet data may have changed.
              if ((body_responce_ != null) &&
                ((body_responce_.sub_type != CurrentBodySubType()) ||
                  !Utils.IsEquals(body_responce_.location, body_responce.location)
                )
              )
              {
                f_mask |= DocumentChange.Field.Body;
                ResetBody(body_responce_.sub_type);
                makeBody(body_responce_);
                UpdateTransform();
              }

              // Сообщаем об изменениях (не в кеше). Обязательно в одном блоке транзакции с просмотром БД!
              if (f_mask != DocumentChange.Field.None)
                project.documentsCacheChange(UUID, this, f_mask, null, true);
              return ResultInfo.Ok;
            });
          }
        }
        else
          project.GetSheet(UUID);
      }

      /// <summary>
      /// Отдельно хранится часть Body для обеспечения обратной совместимости.
      /// </summary>
      public Responce body_responce
      {
        get
        {
          return body.responce;
        }
        set
        {
          body.responce = value;
        }
      }
      void makeBody(Responce responce_body)
          {
            body_responce            = responce_body;
          }

      /// <summary>
      /// С этим свойством нужно быть аккуратным. Конкретный лист может находиться в нескольких
      /// комбинаторно различных местах, таких ситуаций, например, требуют функции Xref.Pages.
      /// Для понимания смотрите следующий пример:
      /// Sheet1 PDF, page 2, rotated (90) ------------ -------------------
      /// Sheet1 PDF, page 3, rotated (0)  ------------Project Untitled 01------------ - Project Check_20211102_21_38_13
      /// Sheet1 DWF, page 3, rotated (90) -------------------
      /// Sheet2 PDF, page 2, rotated (0)  ------------
      /// Sheet2 DWF, page 2, rotated (0)  ------------
      /// Sheet2 DWF, page 2, rotated (90) ------------
      /// Sheet3 PDF, page 2, rotated (90) ------------ -------------------
      /// Sheet3 DWF, page 2, rotated (270) ---------- -Project Untitled 02- - Project Check_20211102_21_38_39
      /// Sheet3 DWF, page 5, rotated (0)  --------------
      /// В этом примере, само по себе свойство PageNumber будет возвращать одно и тоже значение
      /// даже тогда, когда несколько листов в проекте указывают на одну и ту же страницу xref
      /// или даже файла диска (но с различными поворотами)
      /// </summary>
      public int PageNumber
      {
        get
        {
          return body.location.page_num;
        }
      }

      public int Rotation
      {
        get
        {
          return body.location.rotation;
        }
      }

      public BodyTypeEnum BodyType
      {
        get
        {
          return body.BodyType;
        }
      }

      public CDEsCache.FileExt GetBodyCDELinkCacheFileExt()
      {
        if (body == null)
          return null;
        // Index 1 is the sheet document item; the thumbnail is index 0 and meta is index 2.
        if (!body.IsCDELinkByIndex(1))
          return null;
        return project.cdesCache.GetFileExt(body.GetCDELinkByIndex(1));
      }

      public vim.SSheet sheet
      {
        get
        {
          return body.sheet;
        }
      }

      public bool IsValid()
      {
        // A valid body needs at least the thumbnail and sheet items (indices 0 and 1); the meta
        // item is optional.
        if (body?.location?.items == null || body.location.items.Count < 2)
        {
          amazon.lib.Log.Write("Sheet content is invalid: ignore");
          return false;
        }
        return true;
      }

      public vim.Transform_d transform
      {
        get
        {
          if (_transform != null) return _transform;

          UpdateTransform();
          return _transform;
        }
      }

      public bool HasBinding
      {
        get
        {
          // A binding exists when both the cad id and the instance part id are non-zero, or when
          // the scene bind id is non-zero on its own.
          return sheet != null
              && (sheet.cad_id != 0 && sheet.instance_cad_part_id != 0 || sheet.sceneBindUniqueId != 0);
        }
      }

      PermanentInstanceCadPartId BindPermanentId
      {
        get
        {
          return new PermanentInstanceCadPartId
          {
            cad_id                = sheet?.cad_id ?? 0,
            instance_cad_part_id  = sheet?.instance_cad_part_id ?? 0,
            sceneBindUniqueId     = (long)(sheet?.sceneBindUniqueId ?? 0ul),
          };
        }
      }

      internal void UpdateTransform()
      {
        vim.Transform_d world = null;

        // A bound sheet takes its world transform from the 3D part; otherwise the stored
        // rel_to_abs is converted to viewer space.
        if (HasBinding && project.bind3D.GetTransform(BindPermanentId, out world, true))
        {
          _transform = new vim.Transform_d(world);
        }
        else
        {
          world      = sheet?.rel_to_abs;
          _transform = project.bind3D.ConvertWorldToViewer(world);
        }
      }

      public Dictionary<string, string> GetDescriptions()
      {
        return sheet?.GetDesc();
      }

      public void SetBinding(Project.Props5.EntityID bind)
      {
        if (sheet?.viewPorts == null || sheet.viewPorts.Count == 0)
          // Sheet has no viewports. Nothing to bind.
          return;

        if (bind.IsEmpty)
          // Nothing to bind
          return;

        if (HasBinding)
          // Binding already set. Nothing to do
          return;

        if (!project.bind3D.Find(bind, out var instanceBinding) || !project.bind3D.GetTransform(bind, out var transform, false))
        {
          amazon.lib.Log.Write("Trying to bind sheet to nonexistent instance cad part!");
          return;
        }

        // Viewport crop boxes are made relative to the part transform before the binding ids are
        // written, so they stay fixed to the part.
        foreach (var vport in GetOverlayViewports())
          vport.cropBox.transform = vim.Transform_d.AbsToRel(transform, vport.cropBox.transform);

        sheet.cad_id = instanceBinding.cad_id;
        sheet.instance_cad_part_id = instanceBinding.instance_cad_part_id;
        sheet.sceneBindUniqueId = (ulong)instanceBinding.sceneBindUniqueId;
        
        UpdateSSheet(sheet, SheetBodyChange.ChangeType.Binding);
      }

      private bool StoreSSheet(vim.SSheet newSheet)
      {
        var ri = project.try_transaction_commit(delegate(SQLite.SQLiteConnection dbc)
        {
          // The previous responce is kept so that the in-memory body can be restored if the
          // database write fails.
          var _responce = body_responce;
          body._setSSheet(newSheet);

          var _responce1 = body_responce;
          bool res = saveChangesDocumentContent(
                       DocumentContentType.body,
                       _responce1) != null;

          if (res)
          {
            // A successful save moves the content to the current revision, so the responce is
            // marked with that revision.
            _responce1.project_revision_id = project.currentProjectRev.id;
            body_responce = _responce1;
          }
          else
          {
            body_responce = _responce;
            return new ResultInfo(Result.SQLError, null, null);
          }
          return ResultInfo.Ok;
        });
        return ri.IsOk;
      }

      /// <summary>
      /// Обновляет данные sheet документа в БД, в случае успеха — в кэше и генерит уведомление.
      /// </summary>
      /// <returns>Успешность операции.</returns>
      public bool UpdateSSheet(vim.SSheet newSheet, SheetBodyChange.ChangeType changeType)
      {
        // Rule: a sheet without viewports can never keep a binding; a bound sheet takes its
        // transform from the part, and an unbound one gets the identity.
        bool viewports_absent = (newSheet.viewPorts == null || newSheet.viewPorts.Count == 0);
        if (viewports_absent)
        {
          // Viewports absent -> cannot have cad_id
          newSheet.DropBinding();
        }
        else if (!BindPermanentId.IsEmpty())
        {
          // Viewports present and cad_id > 0
          // => update rel_to_abs
          if (project.bind3D.GetTransform(BindPermanentId, out var cadPartRelToAbsTransform, false))
          {
            var oldTransform = newSheet.rel_to_abs;
            amazon.lib.Log.Write(Utils.GlobalConfig.LogFlag.Content,
              $"Updating sheet transform: viewer: {oldTransform} -> world: {cadPartRelToAbsTransform}"
            );
            newSheet.rel_to_abs = cadPartRelToAbsTransform;
          }
          else
            amazon.lib.Log.Write("Ignore update rel_to_abs for sheet bound to nonexistent instance cad part");
        }
        else
        {
          // Didn't use to have one, but replaced with a fresh one now.
          newSheet.rel_to_abs = vim.Transform_d.CreateIdentity();
        }

        var ok = StoreSSheet(newSheet);
        if (ok)
        {
          // Вызов UpdateTransform() нужен, пока не реализован механизм перечитывания
          // .sheet файла при отрисовке.
          UpdateTransform();

          // Notifies the cache only after the store has succeeded, passing which kind of body
          // change happened.
          project.documentsCacheChange(UUID, this, DocumentChange.Field.Body, new SheetBodyChange { Change = changeType });
        }

        return ok;
      }

      public bool Update(string thumbPath, string sheetPath, string metaPath, DocumentContentSubType subType, int pageNumber, int rotation, vim.SSheet ssheet, string revision, bool useHashCache = false)
        => UpdateRegular(thumbPath, sheetPath, metaPath, subType, pageNumber, rotation, ssheet, revision, useHashCache, true).IsOk;

      /// <summary>
      /// Overwrites the body content of the sheet with the provided parameters and writes
      /// additional files (thumbnail preview, sheet document etc) to the source project folder.
      /// </summary>
      /// <param name="thumbPath">Path to the thumbnail preview image. Can be empty.</param>
      /// <param name="sheetPath">
      /// Path to the sheet document file, can be empty if file is not available.
      /// Also, if useHashCache flag is set this path will be used to map to
      /// a .vim-generated hash, which will save sheet document file rehashing time.
      /// </param>
      /// <param name="metaPath">
      /// Path to the .meta file, can be empty if this file is not available.
      /// </param>
      /// <param name="subType">Defines type of the sheet body (pdf or dwf).</param>
      /// <param name="pageNumber">Encoded page number.</param>
      /// <param name="rotation">Sheet rotation. Equals to the rotation value specified in <param name="ssheet"/></param>
      /// <param name="ssheet">Sheet meta data.</param>
      /// <param name="revision">Sheet revision to set. This will overwrite
      /// the current value set in <param name="ssheet"/>
      /// </param>
      /// <param name="useHashCache">
      /// A flag indicates should the implementation try to map sheetPath to a hash value first
      /// before actually computing a hash value for the file located in the sheetPath.
      /// If not, the implementation will always compute hash.
      /// </param>
      /// <remarks>Note: sheet document files and meta files (if any) will be rewritten in the modifiable project rev only.
      /// If current rev if immutable (MAIN, synk in progress etc) both database and file system will stay untouched.
      /// </remarks>
      public amazon.lib.ResultInfo UpdateRegular(string thumbPath, string sheetPath, string metaPath, DocumentContentSubType subType, int pageNumber, int rotation, vim.SSheet ssheet, string revision, bool useHashCache = false,   bool sourceNameFromPath = false)
      {
        if (project.CurrentProjectRevIsMain())
          return new amazon.lib.ResultInfo(Result.UnexpectedError, "Current revizion is Main");

        if (subType != DocumentContentSubType.sheet_pdf && subType != DocumentContentSubType.sheet_dwf)
          return new amazon.lib.ResultInfo(Result.WrongParameters, "Unknown DocumentContentSubType");

        // The caller's SSheet is deep-copied by a serialize round trip, so edits below never touch
        // the caller's object.
        ssheet = ssheet != null ? vim.SSheet.Deserialize(vim.SSheet.SerializeToBytes(ssheet)) : vim.SSheet.Create(path[path.Count - 1], UUID);;
        if (ssheet != null)
        {
          if (!string.IsNullOrEmpty(revision))
            ssheet.SetRevision(revision);

          if (sourceNameFromPath)
            Project.sourceNameWriter.UpdateOnImportFromFile(ssheet, sheetPath);
          else
            Project.sourceNameWriter.UpdateOnDisconnectFromIntegration(sheet, ssheet);
        }

        var hasMeta = !string.IsNullOrEmpty(metaPath) && System.IO.File.Exists(metaPath);
        // Item slots are fixed: 0 is the thumbnail, 1 the sheet file and 2 the meta file, where
        // slot 2 exists only when hasMeta is true.
        var sheetLocation = Project.AddSheetHelper.GetSheetLocation(pageNumber, rotation, ssheet, hasMeta);

        if (!string.IsNullOrEmpty(thumbPath))
        {
          var tHashkSum = vim.Hash.file(thumbPath);
          // File names are content hashes, e.g. hash 12345 for a thumbnail gives "12345.png";
          // files with equal content share one file name.
          sheetLocation.items[0].file_name = tHashkSum.ToString() + ".png";
        }
        else
          sheetLocation.items[0].file_name = string.Empty;

        if (hasMeta)
        {
          var sMetaHashkSum = vim.Hash.file(metaPath);
          sheetLocation.items[2].file_name = sMetaHashkSum.ToString() + ".bin";
          sheetLocation.items[2].hash = sMetaHashkSum;
        }

        if (!string.IsNullOrEmpty(sheetPath))
        {
          ulong sHashSum;
          // The single cached pair stores only the last hashed path, so reuse needs useHashCache
          // and the same path as the previous call.
          if (useHashCache && Project._sheetHash.Key == sheetPath)
            sHashSum = Project._sheetHash.Value;
          else
          {
            sHashSum = vim.Hash.file(sheetPath);
            Project._sheetHash = new KeyValuePair<string, ulong>(sheetPath, sHashSum);
          }

          // The extension is lower-cased, so "A.PDF" with hash 7 is stored as "7.pdf".
          sheetLocation.items[1].file_name = sHashSum.ToString() + System.IO.Path.GetExtension(sheetPath).ToLower();
          sheetLocation.items[1].hash = sHashSum;
        }
        else
          sheetLocation.items[1].file_name = string.Empty;

        var sheetContent = new SheetContent(project, (Sheet.BodyTypeEnum)subType);
        sheetContent.setLocation(sheetLocation);

        try
        {
          if (!string.IsNullOrEmpty(thumbPath))
          {
            var fullThumbPath = sheetContent.FullLocalPath(ContentSubtype.Preview, project.currentProjectRev.branch_folder);
            // An existing target is never overwritten, because the hash-based name implies the
            // same content.
            if (System.IO.File.Exists(fullThumbPath) == false)
            {
              Utils.EnsureDirectory(fullThumbPath);
              System.IO.File.Copy(thumbPath, fullThumbPath);
            }
          }

          if (!string.IsNullOrEmpty(sheetPath))
          {
            var fullSheetPath = sheetContent.FullLocalPath(ContentSubtype.Sheet, project.currentProjectRev.branch_folder);
            if (System.IO.File.Exists(fullSheetPath) == false)
            {
              Utils.EnsureDirectory(fullSheetPath);
              System.IO.File.Copy(sheetPath, fullSheetPath);
            }
          }

          if (hasMeta)
          {
            var fullMetaPath = sheetContent.FullLocalPath(ContentSubtype.Meta, project.currentProjectRev.branch_folder);
            if (System.IO.File.Exists(fullMetaPath) == false)
            {
              Utils.EnsureDirectory(fullMetaPath);
              System.IO.File.Copy(metaPath, fullMetaPath);
            }
          }
        }
        catch (System.Exception e)
        {
          amazon.lib.Log.Write(e.ToString());
          return amazon.lib.ResultInfo.FromException(e);
        }

        DocumentContent body_content = new DocumentContent
        {
          project_revision_id = project.currentProjectRev.id,
          type                = DocumentContentType.body,
          sub_type            = subType
        };
        byte[] body_content_location = vim.SheetLocation.SerializeToBytes(sheetLocation);
        var ri = project.try_transaction_commit(delegate(SQLite.SQLiteConnection dbc)
        {
          var _content = dbc.Find<DocumentContent>(Body.content_id);
          // A body row that already belongs to the current revision is updated in place; otherwise
          // a new row is inserted so older revisions keep their own row.
          if (_content != null && _content.project_revision_id == project.currentProjectRev.id)
          {
            _content.sub_type = subType;
            Project.Update(dbc, _content, body_content_location);
            body_content = _content;
          }
          else
          {
            body_content.document_id = id;
            Insert(dbc, body_content, System.Guid.NewGuid().ToString("N"), body_content_location);
          }

          var _responce             = new Responce
          {
            content_id          = body_content.id,
            project_revision_id = project.currentProjectRev.id,
            location            = body_content_location,
            branch_folder       = project.currentProjectRev.branch_folder,
            isPart              = IsPart
          };
          // The body is rebuilt from the new sub type and the new responce, in that order, inside
          // the transaction, before the cache is notified.
          this.body                 = new SheetContent(project, (Sheet.BodyTypeEnum)subType);
          body_responce             = _responce;
          project.documentsCacheChange(UUID, this, DocumentChange.Field.Body);

          return ResultInfo.Ok;
        });

        return ri;
      }

      public bool Update(string thumbPath, string cdeProvider, string cdeFileId, DocumentContentSubType subType, int pageNumber, int rotation, vim.SSheet ssheet, string revision)
      {
        if (project.CurrentProjectRevIsMain())
          return false;

        if (subType != DocumentContentSubType.sheet_pdf && subType != DocumentContentSubType.sheet_dwf)
          return false;

        ssheet = ssheet != null ? vim.SSheet.Deserialize(vim.SSheet.SerializeToBytes(ssheet)) : vim.SSheet.Create(path[path.Count - 1], UUID);;
        if (ssheet != null)
        {
          if (!string.IsNullOrEmpty(revision))
            ssheet.SetRevision(revision);

          Project.sourceNameWriter.UpdateOnConnectToIngegration(ssheet, new Project.CDELink(project, cdeProvider, cdeFileId), cde => project.GetCachedFilename(cde));
        }

        vim.SheetLocation sheetLocation = Project.AddSheetHelper.GetSheetLocation(pageNumber, rotation, ssheet, false);

        if (!string.IsNullOrEmpty(thumbPath))
        {
          var tHashkSum = vim.Hash.file(thumbPath);
          sheetLocation.items[0].file_name = tHashkSum.ToString() + ".png";
        }
        else
          sheetLocation.items[0].file_name = string.Empty;

        // A cloud-linked sheet stores no local file: slot 1 holds the last path element as its
        // name plus the provider and file id.
        sheetLocation.items[1].file_name = path[path.Count - 1];
        sheetLocation.items[1].cde_provider = cdeProvider;
        sheetLocation.items[1].cde_file_id = cdeFileId;

        var sheetContent = new SheetContent(project, (Sheet.BodyTypeEnum)subType);
        sheetContent.setLocation(sheetLocation);

        if (!string.IsNullOrEmpty(thumbPath))
        {
          try
          {
            var fullThumbPath = sheetContent.FullLocalPath(ContentSubtype.Preview, project.currentProjectRev.branch_folder);
            if (System.IO.File.Exists(fullThumbPath) == false)
            {
              Utils.EnsureDirectory(fullThumbPath);
              System.IO.File.Copy(thumbPath, fullThumbPath);
            }
          }
          catch (System.Exception e)
          {
            amazon.lib.Log.Write(e.ToString());
            return false;
          }
        }

        DocumentContent body_content = new DocumentContent
        {
          project_revision_id = project.currentProjectRev.id,
          type                = DocumentContentType.body,
          sub_type            = subType
        };
        byte[] body_content_location = vim.SheetLocation.SerializeToBytes(sheetLocation);
        var result = project.try_transaction_commit(delegate(SQLite.SQLiteConnection dbc)
        {
          var _content = dbc.Find<DocumentContent>(Body.content_id);
          if (_content != null && _content.project_revision_id == project.currentProjectRev.id)
          {
            _content.sub_type = subType;
            Project.Update(dbc, _content, body_content_location);
            body_content = _content;
          }
          else
          {
            body_content.document_id = id;
            Insert(dbc, body_content, System.Guid.NewGuid().ToString("N"), body_content_location);
          }

          var _responce = new Responce
          {
            content_id = body_content.id,
            project_revision_id = project.currentProjectRev.id,
            location = body_content_location,
            branch_folder = project.currentProjectRev.branch_folder
            , isPart              = IsPart
          };
          this.body = new SheetContent(project, (Sheet.BodyTypeEnum)subType);
          body_responce = _responce;
          project.documentsCacheChange(UUID, this, DocumentChange.Field.Body);
          return ResultInfo.Ok;
        });
        return result.res == Result.Ok;
      }

      public void CreateMeta(string metaPath)
      {
        if (project.CurrentProjectRevIsMain())
          return;

        // The fts flag marks that meta was already created, so this method runs at most once per
        // body.
        if (body.location.fts)
        {
          amazon.lib.Log.Write("Trying to create meta over existing one");
          return;
        }
        body.location.fts = true;

        if (!string.IsNullOrEmpty(metaPath))
        {
          ulong sMetaHashkSum = vim.Hash.file(metaPath);
          var metaItem = new vim.ItemLocation { file_name = sMetaHashkSum.ToString() + ".bin", hash = sMetaHashkSum };
          // A body created without meta has only two items, so the meta item is appended;
          // otherwise it replaces the meta slot.
          if (body.location.items.Count < 3)
            body.location.items.Add(metaItem);
          else
            body.location.items[body.GetIndexBySubtype(ContentSubtype.Meta)] = metaItem;

          string metaPathDst = body.FullLocalPath(ContentSubtype.Meta, project.currentProjectRev.branch_folder);
          if (System.IO.File.Exists(metaPathDst) == false)
          {
            Utils.EnsureDirectory(metaPathDst);
            System.IO.File.Copy(metaPath, metaPathDst);
          }
        }

        Responce body_responce_ = body_responce;
        // The result of the save is not checked, so the revision id and the cache notification
        // below follow regardless of outcome.
        saveChangesDocumentContent(DocumentContentType.body, body_responce_);
        body_responce_.project_revision_id = project.currentProjectRev.id;
        body_responce = body_responce_;

        project.documentsCacheChange(UUID, this, DocumentChange.Field.Body, new SheetBodyChange { Change = SheetBodyChange.ChangeType.Meta });
      }
      public Sheet(Project project, Responce responce_path) : base(project)
      {
        responce             = responce_path;
      }
      public Sheet(Project project, Responce responce_path, Responce responce_body) : this(project, responce_path)
      {
        body      = new SheetContent(project, (Sheet.BodyTypeEnum)responce_body.sub_type);
        makeBody(responce_body);
      }
      public string LocalPath
      {
        get
        {
          if (Body.IsLocalExist(ContentSubtype.Sheet, null))
          {
            return Body.FullLocalPath(ContentSubtype.Sheet, null);
          }
          amazon.lib.Log.Write("Trying to access missing local sheet content.");
          return null;
        }
      }
      public override string ToString()
      {
        // Falls back to the last path element, and then to an empty string when there is no sheet
        // and no path.
        return sheet != null ? sheet.ToString() : path != null && path.Count > 0 ? path[path.Count - 1] : "";
      }

      private DocumentContentSubType CurrentBodySubType()
      {
        // The cast relies on BodyTypeEnum values matching the DocumentContentSubType values; the
        // same cast is made in the reverse direction elsewhere.
        return (DocumentContentSubType)BodyType;
      }

      private void ResetBody(DocumentContentSubType sub_type)
      {
        body = new SheetContent(project, (Sheet.BodyTypeEnum)sub_type);
      }
    }
  }
}
