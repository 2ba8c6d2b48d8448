  /*
   * Keeps a CAD document's placement data and local-import record in step with two stores. Units,
   * origin, rotation and positioning live in a binary attribute of the document's Props5 database.
   * They are decoded into vim.UnitTransform, with the list of positionings loaded separately, and
   * written back by reading the stored value, overlaying the set fields of TransformData and
   * saving it again. Import-local settings live in the project SQLite table ImportLocal, keyed by
   * document id, and the row with id 0 serves as a temporary slot. CDELink describes an external
   * file link, and a nested builder turns the Hierarhy table into a VimedTreeNode tree.
   */
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Security.Cryptography;
  using System.Text.RegularExpressions;
  using SQLite;
  using ralveto.db;

namespace ralveto
{
  public partial class Project : IDisposable
  {

    public partial class Cad : Document, ISceneWithOldTask
    {
      /// <summary> Проверяет, есть ли прописанное позиционирование у сцены, и если есть, то лежит ли оно в правильном списке.
      /// Если нет, то назначает сцене одно из этих позиционирований - приоритетное (defaultValue), либо первое из списка </summary>
      /// <param name="positionings">Список допустимых позиционирований</param>
      /// <param name="defaultValue">Приоритетное позиционирование</param>
      /// <param name="savedPositioningType">Сохраненное в бд позиционирование - гарантированно подходящее</param>
      /// <returns>true, если в бд сохранилось новое верное позиционирование, иначе false</returns>
      public bool ValidatePositioning(IEnumerable<vim.PositioningType> positionings, vim.PositioningType? defaultValue, out vim.PositioningType savedPositioningType)
      {
        // A null or empty list writes nothing: the caller gets SharedCoordinates and false.
        if (positionings == null || !positionings.Any())
        {
          savedPositioningType = vim.PositioningType.SharedCoordinates;
          amazon.lib.Log.Write("ValidatePositioning: no positionings data");
          return false;
        }
        TransformData transformData;
        // The result is ignored, so if the read fails the data stays default and PositioningType
        // is null, which leads to the reassignment path below.
        TryGetTransformData(out transformData);
        var savedPositioning = transformData.PositioningType;
        // A stored type counts as valid only when it equals one of the allowed entries. In that
        // case the database is left alone and false is returned.
        if (savedPositioning.HasValue)
        {
          foreach (var validPositioning in positionings)
          {
            if (savedPositioning.Value == validPositioning)
            {
              savedPositioningType = validPositioning;
              return false;
            }
          }
        }

        // A defaultValue that has a value always wins and is not checked against the list.
        // Otherwise the first list entry is used.
        var newPositioningType = defaultValue ?? positionings.FirstOrDefault();

        amazon.lib.Log.Write($"ValidatePositioning: type {transformData.PositioningType} not found in positionings list, set to {newPositioningType}");
        transformData.PositioningType = newPositioningType;

        savedPositioningType = newPositioningType;

        // true reports that a new type was chosen and a write was attempted. The outcome of the
        // write is not passed on.
        TryUpdateTransformData(transformData);
        return true;
      }

      /// <summary>
      /// Reads the attribute through this document's evvirel id. Positionings are then loaded from
      /// the entity built from the connection's factory id with the fixed values 1 and 0.
      /// </summary>
      public bool TryReadUnitTransform(Props5.DBConnection dbc, out vim.UnitTransform unitTransform)
      {
        var evvirelUnitsAndTrasformAttribValue = dbc.GetValueByEvvirelId((long)GetEvvirelId(UUID), EntityAttributes.EvvirelUnitsAndTrasformAttrib);
        var entity = new Props5.EntityID(dbc.EntitiesFactoryId, 1, 0);

        return ParseUnitTransform(evvirelUnitsAndTrasformAttribValue, entity, dbc, out unitTransform);
      }

      /// <summary>
      /// Reads the attribute directly from the given entity instead of going through an evvirel id.
      /// </summary>
      public static bool TryReadUnitTransform(Props5.DBConnection dbc, Props5.EntityID entity, out vim.UnitTransform unitTransform)
      {
        var evvirelUnitsAndTrasformAttribValue = dbc.GetValue(entity, EntityAttributes.EvvirelUnitsAndTrasformAttrib);

        return ParseUnitTransform(evvirelUnitsAndTrasformAttribValue, entity, dbc, out unitTransform);
      }

      /// <summary>
      /// Starts from UnitTransform.DefaultValue. A binary value is decoded over it and its origin
      /// is validated. A value of any other type is only logged, and a missing value keeps the
      /// default. The method always returns true, so the public Try wrappers report failure only
      /// through exceptions.
      /// </summary>
      static bool ParseUnitTransform(Props5.Value value, Props5.EntityID entity, Props5.DBConnection dbc, out vim.UnitTransform unitTransform)
      {
        var resultUnitTransform = vim.UnitTransform.DefaultValue;

        if (value != null)
        {
          if (value.Type == AttribBase.ValueType.Binary)
          {
            // The default is passed by reference, and the returned struct replaces it.
            resultUnitTransform = vim.UnitTransform.Deserialize(value.Blob, ref resultUnitTransform);
            resultUnitTransform.ValidateOrigin_d();
          }
          else
          {
            amazon.lib.Log.Warning($"GetUnitTransform: invalid value type ({value.Type})");
          }
        }

        // Positionings are attached only for a non-empty entity. LoadPositionings gives null when
        // neither attribute holds any.
        if (entity.IsEmpty == false)
          resultUnitTransform.positionings = LoadPositionings(dbc, entity);
        else
          amazon.lib.Log.Write("TryReadUnitTransform: UnitTransform.positionings not loaded for empty entity. CadTransform may be innacurate");

        unitTransform = resultUnitTransform;

        return true;
      }

      /// <summary>
      /// Every field is nullable: null means "not provided", and ToExportParams and
      /// FillUnitTransform leave the target's value untouched for it.
      /// </summary>
      public struct TransformData
      {
        public vim.Units? Units;
        public vim.PositioningType? PositioningType;
        public string PositioningName;
        public vim.Vector3d? OriginVector;
        public vim.Vector3d? RotationVector;
        public float? RotationAngle;

        /// <summary>
        /// Copies every export field, casting the integer units to vim.Units.
        /// </summary>
        public static TransformData FromExportParams(vim.ExportParams export_params)
        {
          var result = new TransformData
          {
            Units = (vim.Units)export_params.units,
            OriginVector = export_params.origin_position,
            RotationAngle = export_params.origin_angle,
            RotationVector = export_params.rotationVector,
            PositioningType = export_params.positioning_type,
            PositioningName = export_params.positioning_name
          };

          return result;
        }

        /// <summary>
        /// Only fields with a value overwrite exportParams. An empty PositioningName counts as
        /// unset.
        /// </summary>
        public void ToExportParams(vim.ExportParams exportParams)
        {
          var data = this;
          if(data.PositioningType.HasValue) 
            exportParams.positioning_type = data.PositioningType.Value;

          if(!string.IsNullOrEmpty(data.PositioningName))
            exportParams.positioning_name = data.PositioningName;

          if(data.OriginVector.HasValue)
            exportParams.origin_position = data.OriginVector.Value;
          
          if(data.RotationVector.HasValue)
            exportParams.rotationVector = data.RotationVector.Value;
          
          if(data.RotationAngle.HasValue)
            exportParams.origin_angle = data.RotationAngle.Value;
          
          if(data.Units.HasValue)
            exportParams.units = (int)data.Units.Value;
        }

        /// <summary>
        /// Passed by ref so the caller's transform receives the changes. Units sets both units and
        /// exported_units to the same value.
        /// </summary>
        public void FillUnitTransform(ref vim.UnitTransform unitTransform)
        {
          if(Units.HasValue) 
          {
            unitTransform.units = Units.Value;
            unitTransform.exported_units = Units.Value;
           amazon.lib.Log.Write($"units: {Units.Value}");
          }
            
          if(OriginVector.HasValue)
            unitTransform.Origin = OriginVector.Value;

          if(PositioningType.HasValue)
            unitTransform.positioning_type = PositioningType.Value;
          
          if(!string.IsNullOrEmpty(PositioningName))
            unitTransform.positioning_name = PositioningName;

          if(RotationAngle.HasValue) 
            unitTransform.rotationAngle = RotationAngle.Value;
            
          // The stored rotation vector is converted with ToVector3 before it is assigned.
          if(RotationVector.HasValue)
            unitTransform.rotationVector = RotationVector.Value.ToVector3();
        }
      }

      /// <summary>
      /// Besides filling data, this caches unitTransform, matrix_d, user_matrix_d and unitScale on
      /// the Cad. It returns false without opening anything when the property has no local path at
      /// index 0, and returns false after logging any exception.
      /// </summary>
      public bool TryGetTransformData(out TransformData data)
      {
        using (Utils.LogStopwatch.New($"TryGetPositioningAndRotationData ('{GetModelName()}')", skip_log_name_and_parent_group_name: true, log_in_child_group: true, min_total_time_ms_to_log: 10))
        {
          // Assigning data first gives every early return and the catch path a defined out value.
          data = default;
          try
          {
            if (property?.FullLocalPathByIndex(0) == null)
              return false;

            var r = Props5.DBConnection.Open(this, null, true, out var dbc);
            if (!r.IsOk)
            {
              // A failed open becomes an exception that the catch below logs before returning
              // false.
              throw r.ex;
            }

            using (dbc)
            {
              // Writes into the instance field unitTransform, which the matrices below are derived
              // from.
              bool result = TryReadUnitTransform(dbc, out unitTransform);
              if(result)
              {
                matrix_d       = unitTransform.GetCadMatrix();
                // GetUserMatrix also sets unitScale, which otherwise keeps its initial value of 1.
                user_matrix_d  = unitTransform.GetUserMatrix(out unitScale);
              }

              data.Units = unitTransform.units;
              data.OriginVector = unitTransform.origin_d;
              data.PositioningType = unitTransform.positioning_type;
              data.PositioningName = unitTransform.positioning_name;
              data.RotationAngle = unitTransform.rotationAngle;
              data.RotationVector = unitTransform.rotationVector.ToVector3d();

              return result;
            }
          }
          catch (Exception ex)
          {
            amazon.lib.Log.Write($"Exception occured during TryGetPositioningAndRotationData for cad {UUID}: {ex}");
            return false;
          }
        }
      }

      /// <summary>
      /// Works as read-modify-write: it reads the current transform, overlays the fields of data
      /// that have a value, serialises the result and stores it with InsertOrReplace under this
      /// document's evvirel id. Exceptions are logged and give false.
      /// </summary>
      public bool TryUpdateTransformData(TransformData data)
      {
        using (Utils.LogStopwatch.New($"TryUpdatePositioningAndRotationData", skip_log_name_and_parent_group_name: true, log_in_child_group: true, min_total_time_ms_to_log: 10))
        {
          try
          {
            var r = Props5.DBConnection.Open(this, null, true, out var dbc);
            if (!r.IsOk)
            {
              // When the result carries no exception, one is built from its info text so the catch
              // still logs a reason.
              throw r.ex ?? new Exception(r.info);
            }

            using (dbc)
            {
              var oldValueExists = TryReadUnitTransform(dbc, out var transform);
              // Fields that data leaves null keep their stored values. For example, a call that
              // sets only PositioningType leaves origin and rotation unchanged.
              data.FillUnitTransform(ref transform);
              var newValue = new Props5.Value(AttribBase.ValueType.Binary, vim.UnitTransform.SerializeToBytes(transform));
              
              var r_ = dbc.InsertOrReplace((long)GetEvvirelId(UUID), EntityAttributes.EvvirelUnitsAndTrasformAttrib, newValue);

              if (!r_.IsOk)
              {
                // A failure that carries an exception is rethrown into the catch. Without one, it
                // is only logged and gives false.
                if (r_.ex != null)
                  throw r_.ex;

                amazon.lib.Log.Write($"Error updating data: '{r_}'");
                return false;
              }
            }

            amazon.lib.Log.Write($"Positioning: '{data.PositioningType}', Rotation Vector: {data.RotationVector} has written to db (null means nothing to update)");

            return true;
          }
          catch (Exception ex)
          {
            amazon.lib.Log.Write($"Exception occured during TryUpdatePositioningAndRotationData for cad {UUID}: {ex}");
            return false;
          }
        }
      }

      /// <summary>
      /// The getter copies responce, sets content_id from link_id and sets location to the
      /// serialised link, or to null when there is no link. The setter decodes location only when
      /// it is present, so a null location keeps the current link, while content_id is always
      /// copied.
      /// </summary>
      public Responce link_responce
      {
        get
        {
          Responce r = responce;
          r.content_id = link_id;
          if (link != null)
            r.location = vim.LinkLocation.SerializeToBytes(link);
          else
            r.location = null;
          return r;
        }
        set
        {
          if (value.location != null)
          {
            link          = vim.LinkLocation.Deserialize(value.location);
          }

          link_id = value.content_id;
        }
      }

      public Cad(Project project, Responce responce) : this(project) => this.responce = responce;

      /// <summary>
      /// Returns false when there is no body. Otherwise it returns false as soon as a path is
      /// non-empty, has no local copy and has bit 2 clear in cloud_flags. A body whose paths are
      /// all empty or all local gives true.
      /// </summary>
      public bool IsCloudExist()
      {
        bool ret = true;
        if (body != null)
        {
          var path_count = body.Pathes();
          for (int i = 0; i < path_count; ++i)
          {
            if (!body.IsEmpty(i) && !body.IsLocalExistByIndex(i) &&
              (body.GetLocation(i).cloud_flags & 2) == 0)
            {
              ret = false;
              break;
            }
          }
        }
        else
        {
          ret = false;
        }

        return ret;
      }

      /// <summary>
      /// A second call returns true without doing anything. After a successful base removal, the
      /// ImportLocal row tied to this document id is deleted, but only when import_local is loaded.
      /// The viewer is then notified of the scene change.
      /// </summary>
      public override bool Remove()
      {
        if (removed)
          return true;

        var r = base.Remove();
        if (r)
        {
          if (import_local != null)
          {
            project.try_transaction_commit((dbc) =>
            {
              var m = dbc.Table<ImportLocal>().FirstOrDefault(row => row.document_id == this.id);
              if (m != null)
                dbc.Delete<ImportLocal>(m);

              return amazon.lib.ResultInfo.Ok;
            });
          }

          project.opViewerSceneChanged(false, true);
        }

        return r;
      }

      /// <summary>
      /// Removes only through the base class: the ImportLocal row and the viewer notification are
      /// left untouched.
      /// </summary>
      public bool RemoveWithoutImport()
      {
        return base.Remove();
      }

      /// <summary>
      /// Matches when either the path or the model name equals the stored value, ignoring case.
      /// Without an import record the answer is false.
      /// </summary>
      public bool IsLocalImported(string cad_file_path, string model_name)
      {
        return import_local == null ? false :
          (string.Equals(cad_file_path, import_local.cad_file_path, StringComparison.InvariantCultureIgnoreCase)
           || string.Equals(model_name, import_local.model_name, StringComparison.InvariantCultureIgnoreCase));
      }

      public bool IsLocalImported(string cad_file_path)
      {
        return import_local == null ? false :
          (string.Equals(cad_file_path, import_local.cad_file_path, StringComparison.InvariantCultureIgnoreCase));
      }

      /// <summary>
      /// Uses the "Model Name" description and falls back to the file name of the last path entry.
      /// </summary>
      public string GetModelName() => GetDesc("Model Name") ?? Path.GetFileName(path.LastOrDefault());

      /// <summary>
      /// Takes the extension from the stored model name first and falls back to the last path entry
      /// when that gives none.
      /// </summary>
      public string GetModelExtension()
      {
        string ext = Path.GetExtension(GetDesc("Model Name"));
        if (String.IsNullOrEmpty(ext))
          ext = Path.GetExtension(path.LastOrDefault());
        return ext;
      }

      /// <summary>
      /// A missing or non-numeric "HostAppId" description gives Undefined.
      /// </summary>
      public vim.HostApp.Id GetHostAppId() => int.TryParse(GetDesc("HostAppId"), out var v) ? (vim.HostApp.Id)v : vim.HostApp.Id.Undefined;

      void UpdateModelName(string modelName)
      {
        SetDesc("Model Name", modelName);
      }

      void UpdateHostAppId(int hostAppId)
      {
        SetDesc("HostAppId", hostAppId.ToString());
      }

      /// <summary>
      /// Stores only the file-name part of modelName, then SaveChanges persists both descriptions
      /// together.
      /// </summary>
      public void UpdateModelNameAndHostAppId(string modelName, int hostAppId)
      {
        UpdateModelName(Path.GetFileName(modelName));
        UpdateHostAppId(hostAppId);

        SaveChanges();
      }

      /// <summary>
      /// Replaces only the first path entry, with the file name of newpath. Nothing is saved here.
      /// </summary>
      public void UpdateCadPath(string newpath)
      {
        var old = path[0];
        var newer = Path.GetFileName(newpath);

        if (old != newer)
        {
          path[0] = newer;
        }
      }

      static bool SameHostAppId(vim.HostApp.Id left, vim.HostApp.Id right)
      {
        return vim.HostApp.IsSameCadId(left, right);
      }

      /// <summary>
      /// Both checks must pass. An Undefined stored host id matches any host, and the extension
      /// test is skipped for hosts that ShouldIgnoreExtensionForCad flags.
      /// </summary>
      public bool IsSameCadType(vim.HostApp.Id hostAppId, string cadModelNameOrPath)
      {
        var currentHostAppId = GetHostAppId();

        return (currentHostAppId == vim.HostApp.Id.Undefined || SameHostAppId(currentHostAppId, hostAppId))
          && (vim.HostApp.ShouldIgnoreExtensionForCad(hostAppId) || IsSameCadByFileExtenstion(cadModelNameOrPath));
      }

      /// <summary>
      /// Both extensions are lowercased. A pair passes if the two are equal or if both match the
      /// same family pattern, so ".nwd" and ".nwc" pass together, and so do ".ifczip" and
      /// ".ifcxml".
      /// </summary>
      bool IsSameCadByFileExtenstion(string otherModelNameOrPath)
      {
        var currentExtension = GetModelExtension().ToLowerInvariant();
        var otherExtension = Path.GetExtension(otherModelNameOrPath).ToLowerInvariant();

        return _extRegexesToCheck.Any(regex => regex.IsMatch(currentExtension) && regex.IsMatch(otherExtension))
               || string.Compare(currentExtension, otherExtension, StringComparison.InvariantCultureIgnoreCase) == 0;
      }

      /// <summary>
      /// The score is the length of the case-sensitive common prefix, with anything under 5 treated
      /// as 0. "Tower_A" against "Tower_B" scores 6, while "Plan1" against "Plan2" scores 4 and so
      /// returns 0.
      /// </summary>
      public int GetImportCandidateSimilarity(string cad_file_name)
      {
        var card_model_name = GetModelName();
        int score = 0;
        var len = Math.Min(card_model_name.Length, cad_file_name.Length);
        for (var i = 0; i < len; i++)
          if (card_model_name[i] == cad_file_name[i])
            score++;
          else
            break;
        return score < 5 ? 0 : score;
      }

      /// <summary>
      /// Exact, case-sensitive comparison with the current model name.
      /// </summary>
      public bool IsCadMatchesModelName(string modelName) => modelName.Equals(GetModelName(), StringComparison.Ordinal);

      static bool bUserIsMaster = true;

      static readonly Regex _reNavisworksExt  = new Regex(@"\.nw\S+$", RegexOptions.Compiled);
      static readonly Regex _reArchicadExt    = new Regex(@"\.pl\S+$", RegexOptions.Compiled);
      static readonly Regex _reVectorworksExt = new Regex(@"\.vw\S+$", RegexOptions.Compiled);
      static readonly Regex _reIfcExt         = new Regex(@"\.ifc\S+$", RegexOptions.Compiled);
      /// <summary>
      /// Each pattern needs at least one character after the prefix, so a bare ".ifc" matches none
      /// of them and relies on the direct string comparison.
      /// </summary>
      static readonly Regex[] _extRegexesToCheck = { _reNavisworksExt, _reArchicadExt, _reVectorworksExt, _reIfcExt };

      /// <summary>
      /// Standard positionings come first, then custom ones. It returns null instead of an empty
      /// list when both are absent.
      /// </summary>
      internal static List<vim.Positioning> LoadPositionings(Props5.DBConnection dbc, Props5.EntityID entity)
      {
        var positionings = LoadPositioningsByAttrib(dbc, entity, EntityAttributes.EvvirelPositioningAttrib);
        var customPositionings = LoadPositioningsByAttrib(dbc, entity, EntityAttributes.EvvirelCustomPositioningAttrib);
        var allPositionings = positionings.Concat(customPositionings).ToList();
        return allPositionings.Any() ? allPositionings : null;
      }

      /// <summary>
      /// A missing attribute yields an empty sequence. A non-binary one is logged and also yields
      /// an empty sequence.
      /// </summary>
      internal static IEnumerable<vim.Positioning> LoadPositioningsByAttrib(Props5.DBConnection dbc, Props5.EntityID entity, Attrib attrib)
      {
        var positioningBlob = dbc.GetValue(entity, attrib);
        if (positioningBlob?.Type == AttribBase.ValueType.Binary)
        {
          var positionings = vim.Positionings.Deserialize(positioningBlob.Blob);
          return positionings.list;
        }

        if (positioningBlob != null)
          amazon.lib.Log.Write($"positioningBlob.Type != AttribBase.ValueType.Binary ({positioningBlob?.Type})");
        return Enumerable.Empty<vim.Positioning>();
      }

      /// <summary>
      /// Clears export_params and scene_merge_params only for the duration of the JSON log, so they
      /// are left out of it. The finally block restores them even if serialisation throws.
      /// </summary>
      public static void logImportLocalUpdate(Project project, int doc_id, bool update, vim.ImportLocalLocation importLocalLocation)
      {
        var export_params = importLocalLocation.export_params;
        var scene_merge_params = importLocalLocation.scene_merge_params;

        try
        {
          importLocalLocation.export_params = null;
          importLocalLocation.scene_merge_params = null;

          amazon.lib.Log.Write(
              "importLocal.{0}: docId={1},\n  {2}", update ? "Update" : "Add",
              doc_id, LitJson.JsonMapper.ToJson(importLocalLocation));
        }
        catch (Exception ex)
        {
          amazon.lib.Log.Write(ex.ToString());
        }
        finally
        {
          importLocalLocation.export_params = export_params;
          importLocalLocation.scene_merge_params = scene_merge_params;
        }
      }

      /// <summary>
      /// Upserts by document_id. product_ver is stamped before serialising, so the stored blob
      /// carries it.
      /// </summary>
      internal static void importLocalUpdate(Project project, SQLiteConnection dbc,
          int doc_id, vim.ImportLocalLocation importLocalLocation)
      {
        var importLocal = dbc.Table<ImportLocal>().FirstOrDefault(row => row.document_id == doc_id);

        importLocalLocation.product_ver = Utils.ProductVer;

        if (importLocal != null)
        {
          importLocal.location = vim.ImportLocalLocation.SerializeToBytes(importLocalLocation);
          dbc.Update(importLocal);
          logImportLocalUpdate(project, doc_id, true, importLocalLocation);
        }
        else
        {
          importLocal = new ImportLocal
          {
            document_id = doc_id,
            location = vim.ImportLocalLocation.SerializeToBytes(importLocalLocation)
          };
          dbc.Insert(importLocal);
          logImportLocalUpdate(project, doc_id, false, importLocalLocation);
        }
      }

      /// <summary>
      /// Deletes the temporary row kept under document_id 0, if there is one.
      /// </summary>
      internal static void importLocalClearTmp(SQLiteConnection dbc)
      {
        var importLocal = dbc.Table<ImportLocal>().FirstOrDefault(row => row.document_id == 0);
        if (importLocal != null)
        {
          dbc.Delete<ImportLocal>(importLocal.id);
        }
      }

      /// <summary>
      /// Runs in a transaction that is rolled back, so the lookup never changes the database.
      /// </summary>
      vim.ImportLocalLocation GetTmpImportLocal()
      {
        vim.ImportLocalLocation result = null;
        project.try_transaction_rollback((dbc) =>
        {
          result = GetTmpImportLocal(dbc);
          return amazon.lib.ResultInfo.Ok;
        });
        return result;
      }

      internal static vim.ImportLocalLocation GetTmpImportLocal(SQLiteConnection dbc)
      {
        var importLocal = dbc.Table<ImportLocal>().FirstOrDefault(row => row.document_id == 0);
        return importLocal?.location != null ? vim.ImportLocalLocation.Deserialize(importLocal.location) : null;
      }

      /// <summary>
      /// Reuses the temporary record only when host id, cad id (case-sensitive), file path and
      /// model name (ignoring case) all match. A null record fails the first comparison, so a new
      /// record with commit set to true is built.
      /// </summary>
      public vim.ImportLocalLocation importLocalCreate(int cad_host_app_id,
          string cad_id, string cad_file_path, string model_name)
      {
        var result = GetTmpImportLocal();

        if (result?.cad_host_app_id == cad_host_app_id
            && string.Equals(result.cad_id, cad_id)
            && string.Equals(result.cad_file_path, cad_file_path, StringComparison.InvariantCultureIgnoreCase)
            && string.Equals(result.model_name, model_name, StringComparison.InvariantCultureIgnoreCase)
            )
        {
          return result;
        }

        result = new vim.ImportLocalLocation
        {
          cad_host_app_id = cad_host_app_id,
          cad_id = cad_id,
          cad_file_path = cad_file_path,
          model_name = model_name,
          commit = true,
        };

        return result;
      }

      /// <summary>
      /// With update_db false, only the in-memory import_local is replaced and nothing is
      /// persisted. Otherwise transform data from export_params goes to the document database,
      /// persistent options to the project, and the record to the project database.
      /// </summary>
      public bool ImportLocalUpdate(vim.ImportLocalLocation importLocalLocation, bool update_db = true)
      {
        if (update_db == false)
        {
          import_local = importLocalLocation;
          return true;
        }

        // Transform data is written before the null check below; a null importLocalLocation
        // skips it and then returns false.
        if (property != null && importLocalLocation != null)
        {
          var data = TransformData.FromExportParams(importLocalLocation.export_params);

          TryUpdateTransformData(data);
        }

        if (importLocalLocation == null)
          return false;

        project.StorePersistentOptions(importLocalLocation.export_params.persistent_options);

        import_local = importLocalLocation;

        // The return value reflects only the project-database write, not the transform write
        // above.
        return StoreImportLocalInProjectDB(importLocalLocation);
      }

      public bool StoreImportLocalInProjectDB(vim.ImportLocalLocation importLocalLocation)
      {
        // The whole write runs in one committed transaction, and the method returns whether it
        // succeeded.
        return project.try_transaction_commit((dbc) =>
        {
          var doc_id = id;

          // Если текущая ревизия - ревизия импорта, и документ на ней же был создан,
          // то предполагается, что документ на ней же будет обновлён, и для
          // тех же параметров importLocal будет храниться не в записи документа,
          // а в записи документа с id 0.
          if (project.currentProjectRev.branch_type == ProjectBranchType.import)
          {
            var doc = dbc.Find<ralveto.db.Document>(doc_id);
            if (doc != null && doc.created_project_revision_id == project.currentProjectRev.id)
            {
              doc_id = 0;
            }
          }

          importLocalUpdate(project, dbc, doc_id, importLocalLocation);

          return amazon.lib.ResultInfo.Ok;
        }).IsOk;
      }

      public Cad(Project project) : base(project) {}
      
      /// <summary>
      /// Starts at 1 until TryGetTransformData derives it from the user matrix.
      /// </summary>
      double unitScale = 1;
      public vim.ModelBasePoints BasePoints => null;
    }

    /// <summary>
    /// Identifies an external file by provider, file id and version, plus company and project ids
    /// taken from the project's link settings.
    /// </summary>
    public class CDELink
    {
      public const string ProviderBox        = "box";
      public const string ProviderProcore    = "procore";
      public const string ProviderForge      = "forge";
      public const string ProviderSharePoint = "sharepoint";
      public const string ProviderAsite      = "asite";

      /// <summary>
      /// Builds a new list with the five provider names on each call.
      /// </summary>
      public static System.Collections.Generic.IEnumerable<string> Providers
      {
        get
        {
          var providers = new System.Collections.Generic.List<string>
                {
                    ProviderBox,
                    ProviderProcore,
                    ProviderForge,
                    ProviderSharePoint,
                    ProviderAsite
                };
          return providers;
        }
      }

      public String Provider { get; protected set; }
      public String FileId { get; protected set; }
      public String CompanyId { get; protected set; }
      public String ProjectId { get; protected set; }

      public String Name { get; protected set; }
      public String Url { get; protected set; }

      public String VersionId { get; protected set; }

      /// <summary>
      /// Two nulls are equal and one null is not. Provider, FileId and VersionId are compared
      /// ordinally, and CompanyId and ProjectId only when both links are vim.Marker.CDELink. Name
      /// and Url are never compared.
      /// </summary>
      public static bool IsEquals(CDELink c0, CDELink c1)
      {
        if (c0 == null)
        {
          if (c1 == null)
            return true;
          else
            return false;
        }
        else if (c1 == null)
        {
          return false;
        }
        if (!string.Equals(c0.Provider, c1.Provider))
          return false;
        if (!string.Equals(c0.FileId, c1.FileId))
          return false;
        if (!string.Equals(c0.VersionId, c1.VersionId))
          return false;
        if (c0 is vim.Marker.CDELink && c1 is vim.Marker.CDELink)
        {
          if (!string.Equals(c0.CompanyId, c1.CompanyId))
            return false;
          if (!string.Equals(c0.ProjectId, c1.ProjectId))
            return false;
        }

        return true;
      }

      /// <summary>
      /// Copies all seven values into a new vim.SMarker.CDELink.
      /// </summary>
      public vim.SMarker.CDELink create()
      {
        var link = new vim.SMarker.CDELink();
        link.provider = Provider;
        link.file_id = FileId;

        link.name = Name;
        link.url = Url;

        link.company_id = CompanyId;
        link.project_id = ProjectId;

        link.version_id = VersionId;

        return link;
      }

      /// <summary>
      /// Takes provider and file id from the item location and leaves VersionId null.
      /// </summary>
      public CDELink(Project project, vim.ItemLocation loc) :
        this(project, loc.cde_provider, loc.cde_file_id) {}

      public CDELink(CDELink s)
      {
        this.Provider  = s.Provider;
        this.FileId    = s.FileId;
        this.Name      = s.Name;
        this.Url       = s.Url;
        this.CompanyId = s.CompanyId;
        this.ProjectId = s.ProjectId;
        this.VersionId = s.VersionId;
      }

      /// <summary>
      /// Company and project ids are filled only for procore, forge, sharepoint and asite, and only
      /// when the project has settings for that provider. Box links keep them null. Provider names
      /// are matched case-sensitively, and procore's ids are converted from non-string values.
      /// </summary>
      internal CDELink(Project project, String provider, String FileId, String versionId = null)
      {
        this.Provider = provider;
        this.FileId   = FileId;

        this.VersionId = versionId;

        var ext_links = project?.Params?.ExternalLinks;
        if (ext_links != null)
        {
          if (Provider == CDELink.ProviderProcore && ext_links.procore != null)
          {
            CompanyId = ext_links.procore.externalCompanyId.ToString();
            ProjectId = ext_links.procore.relatedId.ToString();
          }

          if (Provider == CDELink.ProviderForge && ext_links.forge != null)
          {
            CompanyId = ext_links.forge.externalCompanyIdString;
            ProjectId = ext_links.forge.relatedIdString;
          }

          if (Provider == CDELink.ProviderSharePoint && ext_links.sharepoint != null)
          {
            CompanyId = ext_links.sharepoint.externalCompanyIdString;
            ProjectId = ext_links.sharepoint.relatedIdString;
          }

          if (Provider == CDELink.ProviderAsite && ext_links.asite != null)
          {
            CompanyId = ext_links.asite.externalCompanyIdString;
            ProjectId = ext_links.asite.relatedIdString;
          }
        }
      }

      protected CDELink() {}

      public enum FileDownloadSrc { Regular, Sync, Link, Any, Auto, Background, CDE, DiskCach, DownloadPB, Folder, MAO, Normal, OPEN, SHEET, SYNC, Task, Viewer, caller, cde, log, pinupDetails, sync, unknown };
    }

    partial class Cad
    {
      /// <summary>
      /// Builds a VimedTreeNode tree from Hierarhy rows inside one non-nested transaction. Its
      /// three query proxies are created on first use and reused for every node. Subclasses can
      /// change the node type and add per-node steps.
      /// </summary>
      class VimedTreeNodeHierarchyBuilder
      {
        protected virtual vim.VimedTreeNode CreateVtnHierNode() => new vim.VimedTreeNode();

        /// <summary>
        /// Each proxy is created lazily on first access and cached in the matching field below.
        /// </summary>
        QueryProxy<ValueBlob>         SceneNodeDataQueryProxy  => _sceneNodeDataQueryProxy  ?? (_sceneNodeDataQueryProxy  = Dbc.GetSceneNodeDataQueryProxy());
        QueryProxy<EntityAttribValue> EvvirelIdQueryProxy      => _evvirelIdQueryProxy      ?? (_evvirelIdQueryProxy      = Dbc.GetEvvirelIdQueryProxy());
        QueryProxy<ValueString>       EvvirelSceneUidQueryProxy => _evvirelSceneUidQueryProxy ?? (_evvirelSceneUidQueryProxy = Dbc.GetEvvirelSceneUidQueryProxy());

        protected Props5.DBConnection Dbc { get; }

        public VimedTreeNodeHierarchyBuilder(Props5.DBConnection dbc)
        {
          Dbc = dbc;
        }

        QueryProxy<ValueBlob>         _sceneNodeDataQueryProxy;
        QueryProxy<EntityAttribValue> _evvirelIdQueryProxy;
        QueryProxy<ValueString> _evvirelSceneUidQueryProxy;

        vim.VimedTreeNode _rootNode;

        public bool TryBuild(out vim.VimedTreeNode rootNodeOut)
        {
          // _rootNode is filled by Build, so it stays null when no root is found.
          var res = Dbc.try_transaction(Build, allow_transaction_nesting: false);
          rootNodeOut = _rootNode;

          return res.IsOk;
        }

        amazon.lib.ResultInfo Build(SQLiteConnection sqlc)
        {
          // Rows with parent 0 are roots. There must be exactly one: none gives NoScenes, and more
          // than one throws.
          var roots = GetChildren(0).ToList();
          if (roots.Count == 0)
          {
            amazon.lib.Log.Write($"No roots");

            return new amazon.lib.ResultInfo(amazon.lib.Result.NoScenes);
          }
          if (roots.Count > 1)
          {
            throw new System.IO.InvalidDataException("Cad hierarchy should contain single root");
          }

          _rootNode = CreateVtnHierNode();
          TraverseNodes(roots[0], _rootNode);
          return amazon.lib.ResultInfo.Ok;
        }

        protected virtual void TraverseFunc(Hierarhy hier, vim.VimedTreeNode node)
        {
          TraverseFuncImpl(hier, node);
        }
          
        void TraverseFuncImpl(Hierarhy hier, vim.VimedTreeNode node)
        {
          // Node data is decoded into the existing node. When it is missing, a warning is logged
          // and the node keeps its defaults.
          var valueBlob = SceneNodeDataQueryProxy.With(hier.id).FirstOrDefault();
          if (valueBlob?.value != null)
          {
            vim.VimedTreeNode.Deserialize(valueBlob.value, node);
          }
          else
          {
            amazon.lib.Log.Warning("No SceneNode at attribs");
          }

          // First throws if a node has no EvvirelId row, and that aborts the whole build.
          var attrib = EvvirelIdQueryProxy.With(hier.id).First();
          node.EvvirelId = (ulong) attrib.value_id;

          // The root row, with id 1, has no scene uid lookup, while every deeper row must have one
          // or First throws.
          var isNotRoot = hier.id > RootHierId;
          if (isNotRoot)
          {
            var uuid = EvvirelSceneUidQueryProxy.With(hier.id).First();
            node.ExternalUuid = uuid.value;
          }
        }

        /// <summary>
        /// Fills the node, then recurses depth-first. A leaf keeps childs as null rather than an
        /// empty list.
        /// </summary>
        void TraverseNodes(Hierarhy hier, vim.VimedTreeNode node)
        {
          TraverseFunc(hier, node);

          var childs = GetChildren(hier.id).ToList();
          if (childs.Any() == false) return;
          node.childs = new List<vim.VimedTreeNode>();

          foreach (var child in childs)
          {
            var childNode = CreateVtnHierNode();
            node.childs.Add(childNode);
            TraverseNodes(child, childNode);
          }
        }

        /// <summary>
        /// Issues a fresh query for the given parent on each call.
        /// </summary>
        IEnumerable<Hierarhy> GetChildren(int hierId)
        {
          return Dbc.sqlc.Table<Hierarhy>().Where(row => row.parent == hierId);
        }
      }

      /// <summary>
      /// Produces MergeLinkNode instances, so the cast in TraverseFunc relies on the
      /// CreateVtnHierNode override.
      /// </summary>
      sealed class MergeDataVtnHierBuilder : VimedTreeNodeHierarchyBuilder
      {
        public MergeDataVtnHierBuilder(Props5.DBConnection dbc) : base(dbc) {}

        protected override vim.VimedTreeNode CreateVtnHierNode() => new vim.MergeLinkNode();

        /// <summary>
        /// Adds the user-visible name after the base fields, since it is looked up by the
        /// EvvirelId the base step set.
        /// </summary>
        protected override void TraverseFunc(Hierarhy hier, vim.VimedTreeNode node)
        {
          base.TraverseFunc(hier, node);
          
          var id   = node.EvvirelId;
          // A missing name leaves UserName null.
          var name = Dbc.GetValueByEvvirelId((long)id, new UserAttrib(EntityAttributes.EvvirelNameAttrib));
          ((vim.MergeLinkNode)node).UserName = name?.ToString();
        }
      }

      /// <summary>
      /// Hierarhy id of the single root row, used to skip the scene uid lookup for it.
      /// </summary>
      const int RootHierId = 1;
    }
  }
}
