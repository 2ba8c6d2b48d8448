/*
 * Keeps the project's optimization settings as one lazily created model: cloud compression,
 * texture optimization for desktop and iPad, texture purging and a last-hope switch. Values are
 * read from the loaded project's editor scene settings on first access, whenever the loaded
 * project changes, and when the project manager reports those settings changed or loaded. Setters
 * store a value only if it differs, the database is not locked and the project allows editing
 * settings; they then mark the model changed and raise OnModelWasChanged. ApplyChanges writes the
 * stored values back, and Revert reloads them.
 */
using System;
using amazon.lib;
using aux;
using @async;

using ralveto;
using ralveto.JsonSerializable;

namespace project.settings {

  /// <summary>
  /// Модель оптимизации отвечает за настройки Оптимизации проекта.
  /// Сама по себе модель ничего не знает о диалоге, используется для задания начальных условий для запуска сборки, если она нужна.
  /// </summary>
  public sealed class ProjectOptimizationModel : IProjectOptimizationModel {
    //Общие настройки
    bool _shouldTexturesAreOptimizedForDesctop = false;
    bool _shouldTexturesAreOptimizedForIPad    = false;
    bool _shouldTexturesArePurged              = false;

    /// <summary>
    /// Кешируется для разграничения кеша между проектами
    /// </summary>
    static Project last_project;

    /// <summary>
    /// Замена проектов в модели запрещена, <br/>
    /// Нужно для того чтобы, гаратировать что не возникнет ошибок при модфикации несуществующего проекта.
    /// </summary>
    bool tryGetProject(out Project project) {
      // The check p?.IsDisposed == false is false for a null project as well as a disposed one, so
      // callers get a project only when one is loaded and not disposed.
      Project p = LoadedProject.Instance;
      if (p?.IsDisposed == false) {
        project = p;
        return true;
      }
      project = null;
      return false;
    }

    bool isBusyDB {
      get {
        // Reading this while the database is locked shows an error popup, so every blocked setter
        // or ApplyChanges call informs the user.
        if (DorviLin.ViewerMaster.Instance != null && DorviLin.ViewerMaster.Instance.IsLockHostDB) {
          SingletonShared<IMessageBoxPopup>.Instance.ShowError(aux.UserText.ErrorProjectIsLocked);
          return true;
        }
        return false;
      }
    }

#pragma warning disable CS1570 // Тег XML-комментария "c" указан неверно.
                              //Публичные поля. Эти поля обеспечивают гейдеры, для того чтобы устанвливать значения.
                              //Геттеры всегда инициализированы.
                              //Сеттер обеспечивею запись уникального значения для проекта и запись маркера, что модель была изменена.
    CloudCompresionTypeEnum _cloudCompresionType = CloudCompresionTypeEnum.None;
    public CloudCompresionTypeEnum CloudCompresionType {
      get {
        // While last-hope optimization is On, the getter reports Maximum, but the stored choice is
        // kept and comes back when last hope is switched off.
        if (this._lastHopeOptimization != LastHopeOptimizationEnum.On) return this._cloudCompresionType;
        return CloudCompresionTypeEnum.Maximum;
      }
      set {
        // Guards run in this order. An equal value returns before the lock check, so a no-op
        // assignment shows no popup. A locked database, or a project without the edit-settings
        // right, leaves the value unchanged without any error returned. The comparison uses the
        // stored field, not the getter, so setting Maximum while last hope is On still stores it.
        if (_cloudCompresionType == value) return;

        if (this.isBusyDB) {
          return;
        }
        if (LoadedProject.Instance?.IsEnable(vim.Marker.OP.OPR_EDIT_SETTINGS) != true) return;

        this._cloudCompresionType = value;
        
        this.FierOnModelWasChanged();
      }
    }

    public bool IsCloudCompresionGroupActive {
      get {
        Project project;
        if (!tryGetProject(out project)) return false;

        // Hidden when there is no usable project, when last hope is On, or for a local project.
        return (LastHopeOptimization != LastHopeOptimizationEnum.On) && (!project.IsLocal);
      }
    }

    LastHopeOptimizationEnum _lastHopeOptimization = LastHopeOptimizationEnum.None;
    public bool ShouldTexturesAreOptimizedForDesctop {
      get {
        // Last hope On forces every texture option to read true; the stored flags stay as set.
        if (this._lastHopeOptimization == LastHopeOptimizationEnum.On) return true;
        return _shouldTexturesAreOptimizedForDesctop;
      }
      set {
        if (_shouldTexturesAreOptimizedForDesctop == value) return;

        if (this.isBusyDB) {
          return;
        }
        if (LoadedProject.Instance?.IsEnable(vim.Marker.OP.OPR_EDIT_SETTINGS) != true) return;

        this._shouldTexturesAreOptimizedForDesctop = value;


        this.FierOnModelWasChanged();
      }
    }

    public bool ShouldTexturesAreOptimizedForIPad {
      get {
        if (this._lastHopeOptimization == LastHopeOptimizationEnum.On) return true;
        return _shouldTexturesAreOptimizedForIPad;
      }
      set {
        if (_shouldTexturesAreOptimizedForIPad == value) return;

        if (this.isBusyDB) {
          return;
        }
        if (LoadedProject.Instance?.IsEnable(vim.Marker.OP.OPR_EDIT_SETTINGS) != true) return;

        this._shouldTexturesAreOptimizedForIPad = value;


        this.FierOnModelWasChanged();
      }
    }

    public bool ShouldTexturesArePurged {
      get {
        if (this._lastHopeOptimization == LastHopeOptimizationEnum.On) return true;
        return _shouldTexturesArePurged;
      }
      set {
        if (_shouldTexturesArePurged == value) return;

        if (this.isBusyDB) {
          return;
        }
        if (LoadedProject.Instance?.IsEnable(vim.Marker.OP.OPR_EDIT_SETTINGS) != true) return;

        this._shouldTexturesArePurged = value;


        this.FierOnModelWasChanged();
      }
    }

    public bool IsTexturesGroupActive { get { return (this.LastHopeOptimization != LastHopeOptimizationEnum.On); } }

    public LastHopeOptimizationEnum LastHopeOptimization {
      get {
        return this._lastHopeOptimization;
      }
      set {
        if (this._lastHopeOptimization == value) return;

        if (this.isBusyDB) {
          return;
        }
        if (LoadedProject.Instance?.IsEnable(vim.Marker.OP.OPR_EDIT_SETTINGS) != true) return;

        this._lastHopeOptimization = value;
        this.FierOnModelWasChanged();
      }
    }
#pragma warning restore CS1570 // Тег XML-комментария "c" указан неверно.

    void FierOnModelWasChanged(bool setChanged = true) {
      // Load passes false so that observers are notified of reloaded data without the model being
      // marked as edited.
      if (setChanged) this.IsChanged = true;
      OnModelWasChanged?.Invoke();
    }
    public event Action OnModelWasChanged;

    public bool IsChanged { get; private set; }

    public vibAsyncProcess ApplyChanges() {
      // Returns null when there is nothing to apply or the database is locked. IsChanged is
      // cleared and observers are notified before Save runs, and the process is finished
      // synchronously before it is returned.
      if (this.IsChanged == false || this.isBusyDB) {
        return null;
      }
      this.IsChanged = false;
      this.OnModelWasChanged?.Invoke();
      // The result of Save is not used; a failed Save sets IsChanged again, so the edits stay to
      // be applied and the returned process finishes with the failure.
      var res = this.Save();
      vibAsyncProcess proc = new vibAsyncProcess();
      proc.Finish(this.IsChanged ? new ResultInfo(Result.UNHANDLED_EXCEPTION) : ResultInfo.Ok);
      return proc;
    }
    /// <summary>
    /// Reloads the fields from the project without raising OnModelWasChanged, then drops the
    /// changed mark.
    /// </summary>
    public void Revert() {
      this.EditorSceneSettingsLoaded();
      this.IsChanged = false;
    }


    private ProjectOptimizationModel() {
      // Both settings events reload the model, discarding unsaved edits.
      Singleton<ProjectManager>.Instance.Prj4_ChangedEditorSettings += this.dbChanged;
      Singleton<ProjectManager>.Instance.Prj4_LoadedEditorSettings  += this.dbChanged;
    }
    #region reload

    static ProjectOptimizationModel instance;
    public static ProjectOptimizationModel Instance {
      get {
        if (instance == null) {
          instance = new ProjectOptimizationModel();
        }

        // last_project is set only by a successful load, so with no usable project each access
        // tries again. A changed project reloads before the model is returned.
        if (last_project != LoadedProject.Instance) {
          instance.Load();
        }

        return instance;
      }

    }


    void dbChanged() {
      Project project;
      if (!tryGetProject(out project)) return;

      // Only an opened project reloads. IsChanged is cleared first, so pending edits are
      // overwritten rather than kept.
      if (project.IsOpened) {
        this.IsChanged = false;
        this.Load();
      }
    }


    void EditorSceneSettingsLoaded() {
      Project project;
      if (!tryGetProject(out project)) return;

      var eSceneSettings = project.Prj5_EditorSceneSettings();
      // Without stored settings the model takes Standart, all texture options off and last hope
      // Off, rather than the fields' initial None values.
      if (eSceneSettings == null) {
        _cloudCompresionType               = CloudCompresionTypeEnum.Standart;
        _shouldTexturesAreOptimizedForDesctop = false;
        _shouldTexturesAreOptimizedForIPad    = false;
        _shouldTexturesArePurged              = false;
        _lastHopeOptimization                 = LastHopeOptimizationEnum.Off;
      }
      else {
        int compresion_meth = eSceneSettings.ProjectSettings?.CompressionMethod ?? 1; // no settings? use default
        bool last_hope      = eSceneSettings.LmSettings?.LastHopeOptimization ?? false;
        int loss_meth       = eSceneSettings.LmSettings?.LossyCompressionMethod ?? 0;
        bool texture_optimization_dsk = eSceneSettings.LmSettings?.TextureOptimisationDesktop ?? false;
        bool texture_optimization_plf = eSceneSettings.LmSettings?.TextureOptimisationPlatforms ?? false;
        bool purge_texture            = eSceneSettings.LmSettings?.PurgeTextures ?? false;

        // Compression method 0 gives Low whatever the lossy value. Otherwise, lossy 0 gives
        // Standart and any other value gives Maximum. For example, method 1 with lossy 1 reads as
        // Maximum, and missing ProjectSettings counts as method 1.
        var cloud_comp =
          compresion_meth == 0 ? CloudCompresionTypeEnum.Low :
          loss_meth == 0       ? CloudCompresionTypeEnum.Standart :
                                 CloudCompresionTypeEnum.Maximum;

        this._cloudCompresionType               = cloud_comp;
        this._shouldTexturesAreOptimizedForDesctop = texture_optimization_dsk;
        this._shouldTexturesAreOptimizedForIPad    = texture_optimization_plf;
        this._shouldTexturesArePurged              = purge_texture;
        this._lastHopeOptimization                 = last_hope ? LastHopeOptimizationEnum.On : LastHopeOptimizationEnum.Off; ;
      }
    }

    void Load() {
      Project project;
      if (!tryGetProject(out project)) return;

      this._load();
    }
    /// <summary>
    /// Load without project guards
    /// </summary>
    void _load() {
      // Recorded before reading, so Instance does not reload again for the same project.
      last_project = LoadedProject.Instance;
      this.EditorSceneSettingsLoaded();
      //-------> notify observers that model data was changed
      this.FierOnModelWasChanged(false);
    }

    

    #endregion

    #region save
    bool Save() {

      Project project;
      if (!tryGetProject(out project)) return false;

      try {
        // When the project has no settings, a new object is filled. If ProjectSettings or
        // LmSettings is null, the dereference throws and is handled by the catch below.
        var eSceneSettings = project.Prj5_EditorSceneSettings() ?? new ralveto.JsonSerializable.EditorSettings();
        int compresion_meth = eSceneSettings.ProjectSettings.CompressionMethod;
        bool last_hope      = eSceneSettings.LmSettings.LastHopeOptimization;
        int loss_meth       = eSceneSettings.LmSettings.LossyCompressionMethod;
        bool texture_optimization_dsk = eSceneSettings.LmSettings.TextureOptimisationDesktop;
        bool texture_optimization_plf = eSceneSettings.LmSettings.TextureOptimisationPlatforms;
        bool purge_texture            = eSceneSettings.LmSettings.PurgeTextures;

        bool isModelChanged = false;
        // The stored field is written, not the getter, so last hope On does not write Maximum
        // here. Low becomes method 0 and lossy 0, and Maximum becomes 1 and 1. Standart or any
        // other value, such as None through default, becomes 1 and 0. Only the lossy value is
        // compared for isModelChanged.
        switch (this._cloudCompresionType) {
          case CloudCompresionTypeEnum.Low:
            compresion_meth = 0;
            if (loss_meth != 0)
              isModelChanged  = true;
            loss_meth       = 0;
            break;

          default:
          case CloudCompresionTypeEnum.Standart:
            compresion_meth = 1;
            if (loss_meth != 0)
              isModelChanged  = true;
            loss_meth       = 0;
            break;


          case CloudCompresionTypeEnum.Maximum:
            compresion_meth = 1;
            if (loss_meth != 1)
              isModelChanged = true;
            loss_meth       = 1;
            break;
        }
        if (texture_optimization_dsk != _shouldTexturesAreOptimizedForDesctop)
          isModelChanged = true;
        texture_optimization_dsk = _shouldTexturesAreOptimizedForDesctop;

        if (texture_optimization_plf != _shouldTexturesAreOptimizedForIPad)
          isModelChanged = true;
        texture_optimization_plf = _shouldTexturesAreOptimizedForIPad;

        if (purge_texture != _shouldTexturesArePurged)
          isModelChanged = true;
        purge_texture = _shouldTexturesArePurged;

        if (last_hope != (this._lastHopeOptimization == LastHopeOptimizationEnum.On))
          isModelChanged = true;
        last_hope = (this._lastHopeOptimization == LastHopeOptimizationEnum.On);

        eSceneSettings.ProjectSettings.CompressionMethod = compresion_meth;
        eSceneSettings.LmSettings.LossyCompressionMethod = loss_meth;
        eSceneSettings.LmSettings.TextureOptimisationDesktop = texture_optimization_dsk;
        eSceneSettings.LmSettings.TextureOptimisationPlatforms = texture_optimization_plf;
        eSceneSettings.LmSettings.PurgeTextures = purge_texture;
        eSceneSettings.LmSettings.LastHopeOptimization = last_hope;

        project.Prj5_UpdateEditorSceneSettings(eSceneSettings, null);

        // True when any stored lossy, texture or last-hope value differed from what the project
        // held.
        return isModelChanged;
      }
      catch (Exception ex) {
        // Exceptions from reading or writing the settings are logged, and Save reports false.
        UnityEngine.Debug.LogException(ex);
        this.IsChanged = true;
        return false;
      }
    }
    #endregion
  }

}
