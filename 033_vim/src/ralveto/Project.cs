using amazon.lib;
using SQLite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;

using ralveto.db;
using vim;

using System.Diagnostics.CodeAnalysis;
using static vim.MarkerAPI;
using amazon;
using static ralveto.Project;
using vim.AppOp;
using System.Net.NetworkInformation;

namespace ralveto {
  /// <summary>
  /// Revision data
  /// </summary>
  public partial class Project : IDisposable {
    /// <summary>
    /// Обработчик переключения текущей ветки просмотра
    /// </summary>
    public static Action<Boolean> OnViewerBranchChanged;

    /// <summary>
    /// Shared sql connect pool
    /// </summary>
    private readonly SharedSqlConnectionPool _sharedSqlConnectionPool;

    /// <summary>
    /// Pool cache
    /// </summary>
    private CDEsCache _cdesCache;

    [Obsolete("Фактически отсутствует в путях")]
    public const string Extension = ".vimproj";
    public const string ScreenshotExtension = ".jpg";
    public const string ProjectFolder = "project";
    public const string CadsFolder = ".cad";
    public const string ProjectTitleFileName = "ProjectTitle.txt";
    public const int CACHE_FORMAT = 501;

    protected bool _disposed;
    protected ProjectReference projectReference;
    private Storage _storage;
    protected DB data;

    public static Action OnEditorSettingsChanged;
    public static Action OnViewerSceneChanged;
    public static Action OnTrumbChanged;
    public static Action<ViewPoint> OnHomeViewPointChanged;
    public static Action<List<IDocument>> OnDocumentListAdded;
    public static Action<List<IDocument>> OnDocumentListRemoved;
    public static Action<List<DocumentChange>> OnDocumentListChanged;
    public static Action<List<IDocument>> OnDocumentListClosed;
    public static Action OnUserPropsInserted;
    public static Action OnUserPropsUpdated;
    public static Action OnUserPropsDeleted;

    private bool _userPropsInserted;
    private bool _userPropsUpdated;
    private bool _userPropsDeleted;
    private bool _editorSettingsChanged;
    private bool _viewerSceneChanged;
    private bool _trumbChanged;
    private bool _documentsCacheHomeViewPointChanged;
    private List<IDocument> _documentsCacheAdded;
    private List<IDocument> _documentsCacheRemoved;
    private List<DocumentChange> _documentsCacheChanged;
    private Action doDocumentsCacheAction;
    private bool documents_cache_viewpoints_valid;
    private bool documents_cache_sheets_valid;

    public static Action<vim.ProjectExternalLinks> OnExternalLinksChanged;

    public const string ThumbnailDir = ".thumbnails";
    protected const string LocalCopyDir = ".localcopy/";

    private ProjectParams localParams;
    private ralveto.db.ProjectRev __currentProjectRev;
    private bool _currentProjectRev_isSelected;

    private const string ExportFileIdent = "UserProperties";
    private const int ExportFileVersionMajor = 1;
    private const int ExportFileVersionMinor = 0;

    private SceneDesc oldestSceneDesc;
    private Guid scene3dState;
    private bool scene3dStateValid;

    public static Action<Project> OnLastDateLoadFullCache;
    public static Action<Project> OnLastDateUpdateDB;

    /// <summary>
    /// Загружает пользовательские подписи типов и статусов из параметров проекта
    /// </summary>
    public (IReadOnlyDictionary<string, string>, IReadOnlyDictionary<MarkerAPI.TypeStatus, string>) LoadCustomTranslate() {
      // A missing parameter yields (null, null), the same result as a stored map with no usable
      // entries.
      byte[] blob = ParamAsBlob(ProjectParamType.customMapping);
      if (blob == null) return (null, null);
      SCustomTypeStatusMap map = SCustomTypeStatusMap.Deserialize(blob);
      Dictionary<string, string> typeMapping = new Dictionary<string, string>();
      Dictionary<MarkerAPI.TypeStatus, string> statusMapping = new Dictionary<MarkerAPI.TypeStatus, string>();
      // The map stores each dictionary as parallel lists. If their counts differ, the whole
      // section is ignored rather than pairing entries at the wrong index.
      if (map.TypeKey != null) {
        int count = map.TypeKey.Count;
        if (count == map.TypeValue?.Count) {
          for (int idx = 0; idx < count; idx++) {
            string key = map.TypeKey[idx];
            string value = map.TypeValue[idx];
            // Null keys or values are skipped, and on a duplicate key the first occurrence wins,
            // so a repeated key never overwrites an earlier value.
            if (key != null && value != null && !typeMapping.ContainsKey(key)) typeMapping[key] = value;
          }
        }
      }
      if (map.StatusTypeKey != null) {
        int count = map.StatusTypeKey.Count;
        // A status entry is split across three lists of equal length. Any length mismatch drops
        // all status entries.
        if (count == map.StatusStatusKey?.Count && count == map.StatusValue?.Count) {
          for (int idx = 0; idx < count; idx++) {
            string type = map.StatusTypeKey[idx];
            string status = map.StatusStatusKey[idx];
            string value = map.StatusValue[idx];
            if (type != null && status != null && value != null) {
              MarkerAPI.TypeStatus key = new MarkerAPI.TypeStatus(type, status);
              // Type and status together form the key. The same pair appearing twice keeps only
              // its first value.
              if (!statusMapping.ContainsKey(key)) statusMapping[key] = value;
            }
          }
        }
      }
      // An empty mapping is returned as null, never as an empty dictionary, so callers only need a
      // null check.
      return (
        typeMapping.Count > 0 ? new ReadOnlyDictionary<string, string>(typeMapping) : null,
        statusMapping.Count > 0 ? new ReadOnlyDictionary<MarkerAPI.TypeStatus, string>(statusMapping) : null
      );
    }

    /// <summary>
    /// Сохраняет пользовательские подписи типов и статусов в параметры проекта
    /// </summary>
    public void SaveCustomTranslate(IReadOnlyDictionary<string, string> defaultTypeMapping, IReadOnlyDictionary<MarkerAPI.TypeStatus, string> defaultStatusMapping) {
      // The lists are created only when the first usable entry is met. A map without entries
      // therefore leaves them null, and that is what decides whether anything is serialized.
      SCustomTypeStatusMap map = new SCustomTypeStatusMap();
      if (defaultTypeMapping != null && defaultTypeMapping.Count > 0) {
        foreach (string key in defaultTypeMapping.Keys) {
          if (key == null) continue;
          string value = defaultTypeMapping[key];
          if (value == null) continue;
          // TypeKey and TypeValue are always created and filled together, so their counts stay
          // equal, as LoadCustomTranslate requires.
          if (map.TypeKey == null) {
            map.TypeKey = new List<string>();
            map.TypeValue = new List<string>();
          }
          map.TypeKey.Add(key);
          map.TypeValue.Add(value);
        }
      }
      if (defaultStatusMapping != null && defaultStatusMapping.Count > 0) {
        foreach (MarkerAPI.TypeStatus key in defaultStatusMapping.Keys) {
          // Entries with a null type, status or value are dropped here because LoadCustomTranslate
          // would discard them anyway.
          if (key.Type == null || key.Status == null) continue;
          string value = defaultStatusMapping[key];
          if (value == null) continue;
          if (map.StatusTypeKey == null) {
            map.StatusTypeKey = new List<string>();
            map.StatusStatusKey = new List<string>();
            map.StatusValue = new List<string>();
          }
          map.StatusTypeKey.Add(key.Type);
          map.StatusStatusKey.Add(key.Status);
          map.StatusValue.Add(value);
        }
      }
      byte[] bytes = null;
      // With nothing to store the parameter is set to null, so a later load returns (null, null)
      // and not an empty map.
      if (map.TypeKey != null || map.StatusTypeKey != null) bytes = SCustomTypeStatusMap.SerializeToBytes(map);
      ParamSet(ProjectParamType.customMapping, bytes);
    }

    /// <summary>
    /// Задать связь с Bind3D (для вызова его методов)
    /// </summary>
    public void SetBind3D(Bind3D bind) {
      bind3D = bind;
    }

    /// <summary>
    /// SharedSqlConnectionPool.GetOrCreateSharedSqlc
    /// </summary>
    internal SharedSqlConnectionPool.SharedSqlc GetOrCreateSharedSqlc(string dbPropsPath, bool createOnly = false, SharedSqlConnectionPool.SharedSqlc.Flags initFlags = SharedSqlConnectionPool.SharedSqlc.Flags.None) => _sharedSqlConnectionPool.GetOrCreateSharedSqlc(dbPropsPath, createOnly, initFlags);

    /// <summary>
    /// Событие : после открытия сцены в sceneBuilder
    /// </summary>
    public void OnSceneBuilderAfterOpen() {
      Marker.api.UpdateLocalCoordSystem(); // updates through the marker list
      UpdateSheetsTransform();
    }

    /// <summary>
    /// Событие : перед закрытием сцены в sceneBuilder
    /// </summary>
    public void OnSceneBuilderBeforeClose() {
      Marker.api.UpdateLocalCoordSystem(); // updates through the marker list
      UpdateSheetsTransform();
    }

    /// <summary>
    /// Событие : links moved
    /// </summary>
    public void OnSceneLinksMoved() {
      Marker.api.UpdateLocalCoordSystem(); // updates through the marker list
      UpdateSheetsTransform();
      opScene3dStateChange();
    }

    /// <summary>
    /// TRUE если текущая viewer ветка (VRB) отличается от основной ветки (MRB)
    /// </summary>
    public bool IsViewerBranchChanged() {
      return viewer_branch_changed;
    }

    /// <summary>
    /// Обновляет информацию об изменениях в ветке просмотра
    /// </summary>
    public void UpdateViewerBranchChanges() {
      // The documents cache is switched on before the check, so it is active whenever the changed
      // state is recalculated.
      documents_cache_enabled = true;
      bool changed = is_viewer_branch_changed();
      viewer_branch_changed = changed;
      // This raises the event on every call, even if the value did not change.
      // do_viewer_branch_changed raises it only on a real change.
      if (OnViewerBranchChanged != null) OnViewerBranchChanged(changed);
    }

    /// <summary>
    /// Обновляет внутреннюю информацию и вызывает событие об изменениях в ветке просмотра
    /// </summary>
    private void do_viewer_branch_changed(bool changed = true) {
      // Subscribers are told only when the state actually flips, so repeated calls with the same
      // value raise no events.
      if (viewer_branch_changed != changed) {
        viewer_branch_changed = changed;
        if (OnViewerBranchChanged != null) OnViewerBranchChanged(changed);
      }
    }

    /// <summary>
    /// Возвращает TRUE если есть изменения во вьюерной ветке
    /// </summary>
    public bool is_viewer_branch_changed() {
      ralveto.db.ProjectRev cur = currentProjectRev;
      // The main branch is the reference point and is never reported as changed.
      if (cur.branch_type == ProjectBranchType.main) return false; //основная ветка
      if (IsLocal && cur.branch_type == ProjectBranchType.viewer) return false; //в локальном проекте ветка в ProjectRev всегда viewer
      if (ParamAsBool(ProjectParamType.title_changed)) return true; //изменен заголовок проекта
      if (ParamAsBool(ProjectParamType.home_viewpoint_changed)) return true; //изменен домашний вид
      if (UserProps.IsChanged) return true;
      // The cheap parameter checks come first. The table lookups in IsEmptyBranch run only if none
      // of them already answered.
      return !IsEmptyBranch(cur); //проверяем что в ветке viewer есть хоть одна запись в основной таблице (сцена)
    }

    /// <summary>
    /// Создает новую ветку ревизий, относительно которой можно сравнивать основную ветку
    /// </summary>
    public bool CreateRevisionBranch(ralveto.db.ProjectBranchType branchType, bool isChangeCurrent = true, bool useMainLastRevision = true) {
      // Returns false without creating anything, because a main branch is created only together
      // with the project.
      if (branchType == ProjectBranchType.main) return false; //основную ветку можно создавать только при создании проекта
      ralveto.db.ProjectRev previousRevision = _currentProjectRev;

      // The new branch is based on the last main revision recorded in the project parameters. A
      // stored id of 0 means no such revision, so the current revision is kept as the base.
      if (useMainLastRevision) {
        //при создании новой ветки основываемся на последнюю основную ветку
        try_transaction_rollback((dbc) => {
          int last_revision_id = ParamAsInt(ProjectParamType.last_revision_id);
          if (last_revision_id != 0)
            previousRevision = dbc.Find<ralveto.db.ProjectRev>(last_revision_id);
          return ResultInfo.Ok;
        });
      }

      if (previousRevision != null) {
        //проверяем что предыдущая ревизия аналогичного типа для просто выбираем её и работаем с ней без создания новой ветки ревизий
        if (string.Compare(previousRevision.project_version, ProjectParams.ClassVersion) < 0) { //если версия старее, то надо переключиться на мастер ветку
          Log.Write($"CreateRevisionBranch : old project version : {previousRevision.project_version}");
          return false;
        }
        // An existing base of the same type is reused and true is returned. No second branch of
        // that type is created.
        if (previousRevision.branch_type == branchType) return true; //уже есть ветка данного типа, НЕ создаем новую
      }
      string uuid = Guid.NewGuid().ToString("N");
      String folderName = null; //viewer ветка не имеет папку
      if (branchType != ProjectBranchType.viewer) {
        //для остальных типов ветки создаем папку
        //формируем случайное имя папки
        folderName = String.Format(".branch_{0}", vim.Hash.Long(uuid));
        //создаем папку для ветки, в ней будут хранится копии документов для последующей синхронизации с mangoDB и анализом изменений
        try {
          string branchPath = Path.Combine(Prj4_FolderPath(), folderName);
          // A leftover folder with the same name is wiped first, so the branch always starts with
          // an empty folder.
          if (Directory.Exists(branchPath)) Directory.Delete(branchPath, true);
          _ = Directory.CreateDirectory(branchPath);
        } catch (Exception ex) {
          Log.Write(ex.ToString());
          // If the folder cannot be prepared, no revision row is written.
          return false;
        }
      }
      //создаем новую ревизию
      return try_transaction_commit((dbc) => {
        ralveto.db.ProjectRev projectRev = new ralveto.db.ProjectRev() {
          uuid = uuid,
          branch_type = branchType,
          branch_folder = folderName,
          author = UserInfo.CurrentUserEMail,
          created = DateTime.Now.ToUniversalTime(),
          project_version = previousRevision == null ? ProjectParams.ClassVersion : previousRevision.project_version,
          home_viewpoint_uuid = previousRevision == null ? null : previousRevision.home_viewpoint_uuid, //наследуем домашний вид
          number = previousRevision == null ? 0 : previousRevision.number
        };
        _ = dbc.Insert(projectRev);
        // Only main and viewer branches get a workspace slice. Other branch types keep their data
        // in the branch folder.
        switch (branchType) {
          case ProjectBranchType.main:
          case ProjectBranchType.viewer:
            //создаем slice на workspace
            revisionSliceCreate(dbc, projectRev);
            break;
        }
        // With isChangeCurrent false, the row is created but the current revision and local
        // parameters stay as they were.
        if (isChangeCurrent) {
          _currentProjectRev = projectRev;
          updateLocalParams();
        }
        return ResultInfo.Ok;
      }).IsOk;
    }

    /// <summary>
    /// Создает слепки текущего состояния в виджа ветке (VRB)
    /// </summary>
    public void ForceUpdateViewerScene() {
      opViewerSceneChanged(false, true);
    }

    /// <summary>
    /// Обновляет вьюерную ветку ревизий, копируя состояние workspace-а из основной ветки.<para/>
    /// Используется для тех. задачи : PMANGO-143
    /// </summary>
    /// <returns>NoChanges если ветка уже свежая, Ok если обновили ветку</returns>
    public ResultInfo UpdateViewerRevizionBranch(bool documentsCacheApplyChanges = true, bool fixRemovedViewpointsAndFolders = true) {
      int from_number = 0;
      // from_number is captured inside the transaction so that, after commit, the cache update
      // knows which revision numbers were skipped.
      ResultInfo res = try_transaction_commit((dbc) => {
        int last_revision_id = ParamAsInt(ProjectParamType.last_revision_id);
        ralveto.db.ProjectRev main_revision = dbc.Find<ralveto.db.ProjectRev>(last_revision_id);
        if (main_revision == null) return new ResultInfo(Result.UnexpectedError, "last_main_revision == null");
        ralveto.db.ProjectRev viewer_revision = dbc.Table<ralveto.db.ProjectRev>().FirstOrDefault(row => row.branch_type == ProjectBranchType.viewer);
        if (viewer_revision == null) return new ResultInfo(Result.UnexpectedError, "viewer_revision == null");
        from_number = viewer_revision.number;
        // If the viewer branch already has the main branch's number, nothing is written and
        // NoChanges is returned.
        if (from_number == main_revision.number) return new ResultInfo(Result.NoChanges);
        viewer_revision.number = main_revision.number;
        // If the viewer row is current, the in-memory copy is replaced with the updated row, so
        // local parameters see the new number.
        if (_currentProjectRev?.branch_type == ProjectBranchType.viewer) {
          _currentProjectRev = viewer_revision;
          updateLocalParams(); //если текущая ревизия была вьюерной, то обновляем параметры
        }
        _ = dbc.Update(viewer_revision);
        // The slice is rebuilt after the number update, so it reflects the main revision being
        // caught up to.
        revisionSliceCreate(dbc, viewer_revision);
        if (fixRemovedViewpointsAndFolders) FixRemovedViewpointsAndFolders(dbc, viewer_revision, main_revision);
        return ResultInfo.Ok;
      });
      if (!res.IsOkOrNoChanges) {
        Log.Write($"UpdateViewerRevizionBranch : !res.IsOk : {res.info}");
        return res;
      }
      if (res.res == Result.NoChanges) return res; //ветка уже свежая, обновлять не надо
      // Only revisions after the old viewer number are applied. For example, if the viewer was at
      // 5 and main is at 8, changes from 6 onward are applied.
      if (documentsCacheApplyChanges) DocumentsCacheApplyChangesAfterUpdate(from_number + 1);
      return res;
    }

    /// <summary>
    /// При обновлении ветки revision (обновлении последних данных из main ветки) удаленные объекты в main ветке не удаляются из UI.<para/>
    /// Данная функция проверяет ветку viewer revision на наличие DocumentContent из viewpoint и folder, которые содержат path из slice,
    /// для которых не сущетсвует документа из ActualDocuments, то удаляем данный документ из ощей ветки вида
    /// </summary>
    private void FixRemovedViewpointsAndFolders(SQLiteConnection dbc, ralveto.db.ProjectRev viewer_revision, ralveto.db.ProjectRev main_revision) {
      string slice_dc_table_name = selectSliceDCName(dbc, viewer_revision);
      // This selects path contents of views and folders that the viewer branch holds but did not
      // create itself. Only those can have been deleted upstream in main.
      List<ralveto.db.Responce> dc_response_list = dbc.Query<ralveto.db.Responce>("SELECT d.id AS id, dc.id AS content_id, dc.loc_id AS loc_id FROM " + slice_dc_table_name + " dc INNER JOIN Document d ON dc.document_id == d.id INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id WHERE pr.id == ? AND d.created_project_revision_id != pr.id AND (d.type == ? OR d.type == ?) AND dc.type == ?", viewer_revision.id, ralveto.db.DocumentType.view, ralveto.db.DocumentType.folder, ralveto.db.DocumentContentType.path);
      if (dc_response_list != null) {
        foreach (Responce row in dc_response_list) {
          var actualDcoument = queryDocumentExistPath(row.id, main_revision);
          // A missing document in the main revision means it was deleted there, so its path
          // content is removed from the viewer branch as well.
          if (actualDcoument == null) { //в основной ветке актуального viewpoint или folder не найдено, значит его удалили
            ralveto.db.DocumentContent document_content = new ralveto.db.DocumentContent() { id = row.content_id, loc_id = row.loc_id };
            Delete(dbc, document_content);
          }
        }
      }
    }

    /// <summary>
    /// Проверяет ветку на пустоту<para/>
    /// Это означает что viewer_rev_id != last_main_rev_id и нет записей в slice workspace_viewer с таким viewer_rev_id
    /// </summary>
    private bool IsEmptyBranch(ralveto.db.ProjectRev cur) {
      // Main branches, and viewer branches of local projects, count as empty. No links are
      // generated from them.
      if (cur.branch_type == ProjectBranchType.main) return true; //пока проверяем только вьюерную ветку
      if (IsLocal && cur.branch_type == ProjectBranchType.viewer)
        return true; //проект локальный + ветка - вьюерная - значит считаем что она пуста , чтобы на её основании не генерировать ссылки

      bool empty = false;
      _ = try_transaction_rollback((dbc) => {
        //проверяем наличие сцены данного типа ветки
        TableQuery<ralveto.db.Content> req1 = dbc.Table<ralveto.db.Content>().Where(row => row.project_revision_id == cur.id);
        if (req1 != null) {
          if (req1.Any()) return ResultInfo.Ok;
        }
        //проверяем на наличие документов, которые основаны на данной slice вьюерной ветке
        TableQuery<ralveto.db.DocumentContent> req2 = dbc.Table<ralveto.db.DocumentContent>().Where(row => row.project_revision_id == cur.id);
        if (req2 != null) {
          if (req2.Any()) return ResultInfo.Ok;
        }
        TableQuery<ralveto.db.DocumentPartContent> req3 = dbc.Table<ralveto.db.DocumentPartContent>().Where(row => row.project_revision_id == cur.id);
        if (req3 != null) {
          if (req3.Any()) return ResultInfo.Ok;
        }
        // This is reached only when all three tables have no rows for this revision.
        empty = true;
        return ResultInfo.Ok;
      });
      return empty;
    }

    /// <summary>
    /// Удаление ветки проекта.<para/>
    /// Удаляем slice из текущего workspace, а если для данной ветки записи в workspace, то все её ревизии и их ветки-папки<para/>
    /// Отменить операцию невозможно<para/>
    /// </summary>
    public bool DeleteBranch(ralveto.db.ProjectRev cur, bool deleteBranchRecord = true) {
      // Returns true without touching anything. Callers treat a main branch as successfully
      // handled, so DeleteBranches over main does not fail.
      if (cur.branch_type == ProjectBranchType.main) return true; //основную ветку удалять ЗАПРЕЩЕНО
      ResultInfo res = try_transaction_commit((dbc) => {

        // With deleteBranchRecord false, the slice and the ProjectRev row survive and only the
        // branch data is cleared, so the branch can be refilled.
        if (deleteBranchRecord) revisionSliceDrop(dbc, cur);
        //удаляем ранее созданные данные, основанные на вьюерной ветке, оставшиеся от предыдущего viewer revision
        TableQuery<ralveto.db.Content> res1 = dbc.Table<ralveto.db.Content>().Where(row => row.project_revision_id == cur.id);
        if (res1 != null) {
          foreach (ralveto.db.Content row in res1)
            Delete(dbc, row);
        }

        TableQuery<ralveto.db.DocumentContent> res2 = dbc.Table<ralveto.db.DocumentContent>().Where(row => row.project_revision_id == cur.id);
        if (res2 != null) {
          foreach (ralveto.db.DocumentContent row in res2)
            Delete(dbc, row);
        }

        //удаляем данные всех Document(-ов), включая историю изменений
        TableQuery<ralveto.db.Document> resd = dbc.Table<ralveto.db.Document>().Where(row => row.created_project_revision_id == cur.id);
        if (resd != null) {
          foreach (ralveto.db.Document row in resd)
            _ = dbc.Delete<ralveto.db.Document>(row.id);
        }

        //удаляем слепки в контентах документов
        TableQuery<ralveto.db.DocumentPartContent> res4 = dbc.Table<ralveto.db.DocumentPartContent>().Where(row => row.project_revision_id == cur.id);
        if (res4 != null) {
          foreach (ralveto.db.DocumentPartContent row in res4)
            Delete(dbc, row);
        }

        //удаляем данные из части документов
        TableQuery<ralveto.db.DocumentPart> req5 = dbc.Table<ralveto.db.DocumentPart>().Where(row => row.created_project_revision_id == cur.id);
        if (req5 != null) {
          foreach (ralveto.db.DocumentPart row in req5)
            _ = dbc.Delete<ralveto.db.DocumentPart>(row.id);
        }

        // The revision row is deleted last, after every row that points to its id.
        if (deleteBranchRecord) _ = dbc.Delete<ralveto.db.ProjectRev>(cur.id);
        return ResultInfo.Ok;
      });
      if (!res.IsOk) return false;
      //после того как из slice удалили ссылки на ветку, можно попытаться удалить непосредственно папку ветки
      if (!String.IsNullOrEmpty(cur.branch_folder)) {
        try {
          string branchPath = Path.Combine(Prj4_FolderPath(), cur.branch_folder);
          if (Directory.Exists(branchPath)) Directory.Delete(branchPath, true);
        } catch (Exception ex) { Log.Write(ex.ToString()); }
      }
      return true;
    }

    /// <summary>
    /// Полное удаление всех указанных веток проекта. Если удалася все (до последней), то возвращает TRUE
    /// </summary>
    public bool DeleteBranches(ralveto.db.ProjectBranchType branchType) {
      return try_transaction_commit((dbc) => {
        TableQuery<ralveto.db.ProjectRev> all_mb = dbc.Table<ralveto.db.ProjectRev>().Where(row => row.branch_type == branchType);
        if (all_mb != null) {
          // The first branch that fails to delete aborts the transaction and the method returns
          // false.
          foreach (ralveto.db.ProjectRev record in all_mb) {
            if (!DeleteBranch(record, true)) return new ResultInfo(Result.SQLError);
          }
        }
        return ResultInfo.Ok;
      }).IsOk;
    }

    /// <summary>
    /// Возвращает TRUE если указанный автор является текущим пользователем
    /// </summary>
    static bool AuthorIsCurrentUser(string author) {
      return UserInfo.IsUserEmailSameAsCurrent(author);
    }

    /// <summary>
    /// Возвращает ветку ревизии импорта<para/>
    /// ResultHandleEnum.WrongParameters если переданная ревизия не импорт
    /// </summary>
    private ResultInfo GetImportRevision(int import_revision_id, out ralveto.db.ProjectRev importRev) {
      ralveto.db.ProjectRev importRevLocal = null;
      ResultInfo res = try_transaction_rollback((dbc) => {
        importRevLocal = dbc.Find<ralveto.db.ProjectRev>(import_revision_id);
        return ResultInfo.Ok;
      });
      // A missing revision and a revision that is not an import both report WrongParameters and
      // return a null revision.
      if (importRevLocal == null || importRevLocal.branch_type != ProjectBranchType.import) { res = new ResultInfo(Result.WrongParameters); }
      importRev = !res.IsOk ? null : importRevLocal;
      return res;
    }

    /// <summary>
    /// Возвращает ветку ревизии просмотра с созданием при необходимости
    /// </summary>
    private ResultInfo GetViewerRevision(out ralveto.db.ProjectRev viewerRev) {
      ralveto.db.ProjectRev viewerRevLocal = null;
      ResultInfo res = try_transaction_rollback((dbc) => {
        viewerRevLocal = dbc.Table<ralveto.db.ProjectRev>().FirstOrDefault(row => row.branch_type == ProjectBranchType.viewer);
        if (viewerRevLocal == null) {
          // A missing viewer branch is created without making it current, so the caller's current
          // revision is left as it is.
          if (!CreateRevisionBranch(ProjectBranchType.viewer, isChangeCurrent : false)) {
            return new ResultInfo(Result.SQLError);
          } else {
            //если вьюерной ветки нет, то создаем
            viewerRevLocal = dbc.Table<ralveto.db.ProjectRev>().First(row => row.branch_type == ProjectBranchType.viewer);
          }
        }
        return ResultInfo.Ok;
      });
      viewerRev = !res.IsOk ? null : viewerRevLocal;
      return res;
    }

    /// <summary>
    /// Копирует все документы из импортированной ветки в вьюерную ветку.<para/>
    /// (метод работает в последовательном режиме выполнения)
    /// </summary>
    /// <param name="updateScene">Внутренний параметр. По умолчанию TRUE. Задает следует ли переместить сцену из импорта</param>
    [Obsolete("Use MoveImportToViewerAsync")]
    public ResultInfo MoveImportToViewer(vim.MoveImportToViewerArgs moveImportToViewerArgs, bool updateScene = true, bool fromScheduler = false) {
      // Blocks the calling thread until the asynchronous move completes.
      return MoveImportToViewerAsync(
        ResourceGuard.App.NewContext("MoveImportToViewer"),
        null,
        moveImportToViewerArgs,
        updateScene,
        fromScheduler
      ).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Копирует все документы из импортированной ветки в вьюерную ветку.<para/>
    /// (метод работает в последовательном режиме выполнения)
    /// </summary>
    /// <param name="updateScene">Внутренний параметр. По умолчанию TRUE. Задает следует ли переместить сцену из импорта</param>
    public System.Threading.Tasks.Task<ResultInfo> MoveImportToViewerAsync(
      Context ctx,
      IProgressReporter pr,
      vim.MoveImportToViewerArgs moveImportToViewerArgs,
      bool updateScene = true,
      bool fromScheduler = false
    ) {
      // The work runs on a thread-pool thread. Both revisions are resolved first, and any failure
      // is returned before the move logic starts.
      return System.Threading.Tasks.Task.Run(() => {
        ResultInfo res = GetImportRevision(moveImportToViewerArgs.import_revision_id, out ralveto.db.ProjectRev importRev);
        if (!res.IsOk) return res;

        res = GetViewerRevision(out ralveto.db.ProjectRev viewerRev);
        if (!res.IsOk) return res;

        using (var ts = new Utils.LogStopwatch("moveImportToViewer", null, true, false, 10)) {
          return MoveImportToViewerLogic.Execute(
            ctx,
            pr,
            this,
            importRev,
            viewerRev,
            moveImportToViewerArgs,
            updateScene,
            fromScheduler
          );
        }
      });
    }

    public ResultInfo SaveSchedulerSettings(
      vim.MoveImportToViewerArgs moveImportToViewerArgs
    ) {
      ResultInfo res = GetImportRevision(moveImportToViewerArgs.import_revision_id, out ralveto.db.ProjectRev importRev);
      if (!res.IsOk) return res;

      res = GetViewerRevision(out ralveto.db.ProjectRev viewerRev);
      if (!res.IsOk) return res;

      using (var ts = new Utils.LogStopwatch("saveSchedulerSettings", null, true, false, 10)) {
        return MoveImportToViewerLogic.SaveSchedulerSettings(
          ResourceGuard.App.NewContext("SaveSchedulerSettings"),
          null,
          this,
          importRev,
          viewerRev,
          moveImportToViewerArgs
        );
      }
    }

    /// <summary>
    /// Resets the cloud hash, size and bit 2 of the flags on every location. UpdateLocation is
    /// called only for locations that had one of these set.
    /// </summary>
    private static void ClearCloudFlag(IContent content) {
      if (content == null) return;
      int cnt = content.Pathes();
      for (int idx = 0; idx < cnt; idx++) {
        ItemLocation loc = content.GetLocation(idx);
        if (loc != null) {
          if (loc.cloud_hash != 0 || loc.cloud_size != 0 || (loc.cloud_flags & 2) != 0) {
            loc.cloud_hash = 0;
            loc.cloud_size = 0;
            loc.cloud_flags &= ~2;
            content.UpdateLocation(idx, loc);
          }
        }
      }
    }

    /// <summary>
    /// Вьюерная ветка (VRB) заменяется на ревизию
    /// </summary>
    public ResultInfo RestoreRevision(int rev_number) {
      ralveto.db.ProjectRev cur = _currentProjectRev;
      // A rollback is allowed only while the viewer branch is current. Any other branch returns
      // WrongParameters.
      if (cur.branch_type != ProjectBranchType.viewer)
        return new ResultInfo(Result.WrongParameters);

      ResultInfo res = try_transaction_commit((dbc) => {

        // Picks the revision that becomes current after the rollback. Import revisions match at
        // any number; main revisions match only up to rev_number, highest number first.
        var requestCur = dbc.Table<ralveto.db.ProjectRev>()
          .Where(row => row.branch_type == ProjectBranchType.import || (row.number <= rev_number && row.branch_type == ProjectBranchType.main))
          .OrderByDescending(row => row.number)
          .OrderBy(row => row.branch_type)
          .FirstOrDefault();

        // All viewer data is removed before the copy, so the restored state contains nothing left
        // from the old branch.
        revisionSliceDrop(dbc, cur);

        //удаляем сцену
        var requestContent = dbc.Table<ralveto.db.Content>().Where(row => row.project_revision_id == cur.id);
        if (requestContent != null) {
          foreach (ralveto.db.Content row in requestContent) {
            // Cloud fields are cleared before each row is deleted, so the deleted location no
            // longer refers to uploaded data.
            ClearCloudFlag(createContent(row, ReadLocation(dbc, row)));
            Delete(dbc, row);
          }
        }

        //удаляем контенты docs
        var requestdc = dbc.Table<ralveto.db.DocumentContent>().Where(row => row.project_revision_id == cur.id);
        if (requestdc != null) {
          foreach (ralveto.db.DocumentContent row in requestdc) {
            ClearCloudFlag(createDocumentContent(row, dbc.Find<db.Document>(row.document_id).type, ReadLocation(dbc, row)));
            Delete(dbc, row);
          }
        }

        //помечаем данные всех Document(-ов), для удаления
        var requestd = dbc.Table<ralveto.db.Document>().Where(row => row.created_project_revision_id == cur.id);
        if (requestd != null) {
          foreach (ralveto.db.Document row in requestd) {
            // Documents created in the viewer branch are not deleted here. They are scheduled for
            // removal after the time of revision rev_number + 1.
            drop_after(dateTime(rev_number + 1), row.uuid, amazon.MangoDbConst.DataType.document, false);
          }
        }

        //удаляем слепки в контентах документов
        var requestdpc = dbc.Table<ralveto.db.DocumentPartContent>().Where(row => row.project_revision_id == cur.id);
        if (requestdpc != null) {
          foreach (ralveto.db.DocumentPartContent row in requestdpc) {
            ClearCloudFlag(createDocumentPartContent(row, dbc.Find<db.DocumentPart>(row.document_part_id).type, ReadLocation(dbc, row)));
            Delete(dbc, row);
          }
        }

        //помечаем данные части документов для удаления
        var requestdp = dbc.Table<ralveto.db.DocumentPart>().Where(row => row.created_project_revision_id == cur.id);
        if (requestdp != null) {
          foreach (ralveto.db.DocumentPart row in requestdp) {
            drop_after(dateTime(rev_number + 1), row.uuid, amazon.MangoDbConst.DataType.document_part, false);
          }
        }

        //копируем данные из последней ревизии основной комманды в текущий workspace
        //копируем сцену из последней ревизии основной ветки
        var requestsc = dbc.Table<ralveto.db.Content>().Where(row => row.content_type < ContentType.v_scene_SIZE && row.project_revision_id == requestCur.id);
        if (requestsc != null) {
          foreach (ralveto.db.Content row in requestsc) {
            ralveto.db.Content new_row = new db.Content() { project_revision_id = cur.id, content_type = row.content_type };
            _ = Insert(dbc, new_row, Guid.NewGuid().ToString("N"), ReadLocation(dbc, row));
          }
        }

        //копируем последние ревизии документы основной ветки в текущий workspace
        var requestd2 = dbc.Query<ralveto.db.Document>(
          @"SELECT Document.* 
                      FROM Document
                      JOIN (
                          SELECT Document.uuid, MAX(Document.created) AS max_created
                          FROM Document
                          INNER JOIN ProjectRev ON Document.created_project_revision_id == ProjectRev.id
                          WHERE ProjectRev.number <= ? AND (ProjectRev.branch_type == ? OR ProjectRev.branch_type == ?)
                          GROUP BY Document.uuid
                      ) AS MaxTimes ON Document.uuid = MaxTimes.uuid AND Document.created = MaxTimes.max_created;",
          rev_number,
          ProjectBranchType.main,
          ProjectBranchType.import
        );
        if (requestd2 != null) {
          foreach (ralveto.db.Document row2 in requestd2) {
            ralveto.db.Document insRow = new db.Document() {
              type = row2.type,
              uuid = row2.uuid,
              created = row2.created,
              created_project_revision_id = row2.created_project_revision_id,
              author = row2.author,
              info = row2.info,
              parent_uuid = row2.parent_uuid,
              status_attr_uuid = row2.status_attr_uuid,
              user_attr1_uuid = row2.user_attr1_uuid,
              user_attr2_uuid = row2.user_attr2_uuid,
              property0 = row2.property0,
              property1 = row2.property1,
              property2 = row2.property2,
              property3 = row2.property3,
              property4 = row2.property4,
              property5 = row2.property5,
              property6 = row2.property6,
              property7 = row2.property7,
              property_color = row2.property_color,
              property_chs = row2.property_chs
            };
            _ = dbc.Insert(insRow);
          }
        }

        //копируем последний слепки в документы основной ветки в текущий workspace
        var requestdc2 = dbc.Query<ralveto.db.DocumentContent>(
          @"SELECT DocumentContent.* 
                      FROM DocumentContent
                      JOIN (
                          SELECT DocumentContent.document_uuid, DocumentContent.type, loc_id, cloud_hash, cloud_size, cloud_flags , MAX(DocumentContent.created) AS max_created
                          FROM DocumentContent
                          INNER JOIN ProjectRev ON DocumentContent.project_revision_id == ProjectRev.id
                          WHERE ProjectRev.number <= ? AND (ProjectRev.branch_type == ? OR ProjectRev.branch_type == ?)
                          GROUP BY DocumentContent.document_uuid, DocumentContent.type, loc_id
                      ) AS MaxTimes ON DocumentContent.document_uuid = MaxTimes.document_uuid AND DocumentContent.type = MaxTimes.type AND DocumentContent.loc_id = MaxTimes.loc_id AND DocumentContent.created = MaxTimes.max_created;",
          rev_number,
          ProjectBranchType.main,
          ProjectBranchType.import
        );
        if (requestdc2 != null) {
          foreach (ralveto.db.DocumentContent row2 in requestdc2) {
            // The source row's cloud fields are cleared and saved before copying, so the copy made
            // by CopyLocation starts with no cloud body.
            if (row2.cloud_hash != 0 || row2.cloud_size != 0 || (row2.cloud_flags & (int)ItemLocation.Flags.CLOUD_EXIST) != 0) {
              row2.cloud_hash = 0;
              row2.cloud_size = 0;
              row2.cloud_flags &= ~(int)ItemLocation.Flags.CLOUD_EXIST;
              dbc.Update(row2);
            }

            var row = new DocumentContent() {
              document_uuid = row2.document_uuid,
              type = row2.type,
              project_revision_id = cur.id,
              created = row2.created,
              author = row2.author,
              info = row2.info,
              active = row2.active,
              color = row2.color,
              chs = row2.chs,
              point_x = row2.point_x,
              point_y = row2.point_y,
              point_z = row2.point_z,
              snapshot_uuid = row2.snapshot_uuid,
              snapshot_subid = row2.snapshot_subid,
              parameter_uuid = row2.parameter_uuid,
            };
            _ = Insert(dbc, row, Guid.NewGuid().ToString("N"), ReadLocation(dbc, row2));
          }
        }

        //копируем последний слепки в части документа в текущий workspace
        var requestdpc2 = dbc.Query<ralveto.db.DocumentPartContent>(
          @"SELECT DocumentPartContent.* 
                      FROM DocumentPartContent
                      JOIN (
                          SELECT DocumentPartContent.document_part_uuid, DocumentPartContent.type, loc_id, cloud_hash, cloud_size, cloud_flags , MAX(DocumentPartContent.created) AS max_created
                          FROM DocumentPartContent
                          INNER JOIN ProjectRev ON DocumentPartContent.project_revision_id == ProjectRev.id
                          WHERE ProjectRev.number <= ? AND (ProjectRev.branch_type == ? OR ProjectRev.branch_type == ?)
                          GROUP BY DocumentPartContent.document_part_uuid, DocumentPartContent.type, loc_id
                      ) AS MaxTimes ON DocumentPartContent.document_part_uuid = MaxTimes.document_part_uuid AND DocumentPartContent.type = MaxTimes.type AND DocumentPartContent.loc_id = MaxTimes.loc_id AND DocumentPartContent.created = MaxTimes.max_created;",
          rev_number,
          ProjectBranchType.main,
          ProjectBranchType.import
        );
        if (requestdpc2 != null) {
          foreach (ralveto.db.DocumentPartContent row2 in requestdpc2) {
            // The same cloud reset as for document contents, applied before the location is copied
            // into the new row.
            if (row2.cloud_hash != 0 || row2.cloud_size != 0 || (row2.cloud_flags & (int)ItemLocation.Flags.CLOUD_EXIST) != 0) {
              row2.cloud_hash = 0;
              row2.cloud_size = 0;
              row2.cloud_flags &= ~(int)ItemLocation.Flags.CLOUD_EXIST;
              dbc.Update(row2);
            }

            ralveto.db.DocumentPartContent row = new DocumentPartContent() {
              document_part_uuid = row2.document_part_uuid,
              type = row2.type,
              project_revision_id = cur.id,
              created = row2.created,
              author = row2.author,
              active = row2.active
            };
            _ = Insert(dbc, row, Guid.NewGuid().ToString("N"), ReadLocation(dbc, row2));
          }
        }

        //копируем последние части документов основной ветки в текущий workspace
        var requestdp2 = dbc.Query<ralveto.db.DocumentPart>(
          @"SELECT DocumentPart.* 
                      FROM DocumentPart
                      JOIN (
                          SELECT DocumentPart.uuid, MAX(DocumentPart.created) AS max_created
                          FROM DocumentPart
                          INNER JOIN ProjectRev ON DocumentPart.created_project_revision_id == ProjectRev.id
                          WHERE ProjectRev.number <= ? AND (ProjectRev.branch_type == ? OR ProjectRev.branch_type == ?)
                          GROUP BY DocumentPart.uuid
                      ) AS MaxTimes ON DocumentPart.uuid = MaxTimes.uuid AND DocumentPart.created = MaxTimes.max_created;",
          rev_number,
          ProjectBranchType.main,
          ProjectBranchType.import
        );
        if (requestdp2 != null) {
          foreach (ralveto.db.DocumentPart row2 in requestdp2) {
            ralveto.db.DocumentPart insRow = new db.DocumentPart() {
              document_type = row2.document_type,
              uuid = row2.uuid,
              created = row2.created,
              created_project_revision_id = row2.created_project_revision_id,
              author = row2.author,
              pargent_document_uuid = row2.pargent_document_uuid,
              index = row2.index
            };
            _ = dbc.Insert(insRow);
          }
        }
        // The current revision is switched while still inside the transaction. If the commit
        // fails, the in-memory value still points to requestCur.
        _currentProjectRev = requestCur;
        // The target number is recorded as a rollback in the update info, which is saved just
        // below in the same transaction.
        _updateInfo.rollback = rev_number;
        opViewerSceneChanged(true, false);

        _ = Update(dbc, _updateInfo);

        QueryDataDump(dbc);

        return ResultInfo.Ok;
      });
      return res;
    }
  }
}
