/*
 * Backs an export-settings form by mirroring an ExportParams object into bindable properties, and
 * each property setter writes its value back into that object. SetStateSettings copies the
 * parameters into the properties whenever the parameters, the scene access rights or the chosen
 * worksets change. Validation goes through an ErrorsViewModel and requires either the 3D model or
 * sheets to be chosen. Actions that need live CAD data first call LaunchCadAndGetDefaultStuff. It
 * refuses while a running export task uses the same CAD, then launches the CAD through the RPC
 * provider and loads views, worksets and description data.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using amazon.lib;
using Scheduler.Library.Cache;
using Scheduler.Library.Tasks.Export;
using Scheduler.Library.Tasks.ScenesMerge;
using SharedGui.CustomControls;
using SharedGui.Helpers;
using SharedGui.Scheduler.Controls;
using SharedGui.Scheduler.Windows;
using SharedGui.ViewModels;
using ralveto;
using vim;
using vim.AppOp;
using vimexp;
using SharedGui.Extensions;
using SharedGui.Data;
using Loc = PellaTia.Resources;
using System.Windows;
using System.Windows.Controls;
using SharedGui.Commands;
using Evvirel;
using static vim.AppOp.AsyncUtil;


namespace SharedGui.Scheduler.ViewModels
{
    /// <summary>
    /// Exposes validation through INotifyDataErrorInfo by delegating to an ErrorsViewModel and
    /// re-raising its ErrorsChanged with this instance as sender.
    /// </summary>
    public class ExportSettingsViewModel : BaseViewModel, INotifyDataErrorInfo
    {
        public bool IsSupportedVersion { get; init; } = true;
        
        /// <summary>
        /// Last-resort view name in FillViewsAsync, matched case-insensitively when neither the
        /// parameters nor the CAD's current view supply a name.
        /// </summary>
        private const string DefaultSelectionViewName = "{3D}";
        private readonly ErrorsViewModel _errorsVm;
        /// <summary>
        /// Stays null until SetCacheClientWorker is called; while it is null or not ready,
        /// IsExistRunningCadInTaskRun reports no running CAD.
        /// </summary>
        private CacheClientWorker _cacheClientWorker;
        private HostApp.Id _cadId;
        private ExportParams _exportParams;
        /// <summary>
        /// Starts with all rights off, so until TaskHeader_OnScenesMatched supplies rights,
        /// SetStateSettings forces Export3DModel, ExportViewpoints and ExportSheets to false
        /// whatever the parameters say.
        /// </summary>
        private SceneAccessRights _sceneAccessRights = new(false, false, false);
        private bool _isCadRunning;
        private bool _isPointCloudImport;
        private bool _isCadUsingWorksets;
        private bool _export3DModel;
        private bool _exportViewpoints;
        private bool _exportTextures;
        private bool _exportGrids;
        private bool _exportRooms;
        private bool _exportAreas;
        private bool _exportLines;
        private LinesExportMode _selectedLinesExportMode;
        private bool _exportPointCloud;
        private int _selectedPointCloudIndex;
        private bool _exportSheets;
        private ExportType _selectedExportModelType;
        private ExportParams.TriangQual _selectedTriangulationQuality;
        private string _worksetsType;
        private ExportNightViewsAndWorksets? _viewsAndWorksets;
        private ExportWorkset _selectedView;
        private ExportParams.LicenseType _navisworksLicenseType;
        private RevitLinksSetting _selectedRevitLinksSetting;
        /// <summary>
        /// Default Revit language id, replaced by SetStateSettings only when the plugin supports
        /// languages.
        /// </summary>
        private string _selectedRevitLanguageId = "ENG";

        private bool _showAdvancedOptions;
        private bool _isReadOnly;
        /// <summary>
        /// Derived flag, true when either the 3D model or sheets are exported; a false value also
        /// records a validation error.
        /// </summary>
        private bool _exportOptionIsChosen;
        private bool _isProjectSelected;

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public event EventHandler? AnotherWindowLoaded;
        public event EventHandler? AnotherWindowUnloaded;

        public ExportSettingsViewModel()
        {
            _errorsVm = new ErrorsViewModel(this);
            // Lets form bindings see errors raised by the inner errors view model as errors of
            // this view model.
            _errorsVm.ErrorsChanged += ErrorsVm_OnErrorsChanged;
        }

        public ObservableCollection<AdvancedPublishOptionViewModel> AdvancedOptions { get; } = new ObservableCollection<AdvancedPublishOptionViewModel>();
        public IEnumerable<string> PointCloudNames { get; } = ExportSettingsData.PointCloudDistances.Values;
        public ObservableCollection<ExportWorkset> Views { get; set; } = new ObservableCollection<ExportWorkset>();

        /// <summary>
        /// Maps each links-handling setting to its localized label for display.
        /// </summary>
        public Dictionary<RevitLinksSetting, string> RevitLinksSettings { get; } = new()
        {
            { RevitLinksSetting.SkipBrokenLinks, Loc.Scheduler_ExportSettings_RevitLinksSettings_SkipBrokenLinks },
            { RevitLinksSetting.SkipBrokenLinksAndSetPartialFailure, Loc.Scheduler_ExportSettings_RevitLinksSettings_SkipBrokenLinksAndSetPartialFailure },
            { RevitLinksSetting.DoNotPublishAndSetFailure, Loc.Scheduler_ExportSettings_RevitLinksSettings_DoNotPublishAndSetFailure }
        };

        /// <summary>
        /// Keyed by Revit language id and built once per instance by GetRevitLanguages.
        /// </summary>
        public Dictionary<string, Language> RevitLanguages { get; } = GetRevitLanguages();

        public HostApp.Id CadId
        {
            get => _cadId;
            set
            {
                // The two derived properties below depend only on CadId, so their change
                // notifications are raised by hand.
                SetField(ref _cadId, value);
                OnPropertyChanged(nameof(CadSupportsOnlyNewLines));
                OnPropertyChanged(nameof(CadAlwaysExportLines));

                // Fire-and-forget because a setter cannot await; the advanced options are rebuilt
                // even when the id did not change, since the SetField result is ignored.
                _ = SetAdvancedPublishOptions();
            }
        }

        /// <summary>
        /// True only when the plugin supports the new lines mode and not the old one.
        /// </summary>
        public bool CadSupportsOnlyNewLines => HostApp.IsPluginSupportNewLines(CadId) && !HostApp.IsPluginSupportOldLines(CadId);
        public bool CadAlwaysExportLines => HostApp.IsPluginAlwaysExportLines(CadId);

        public ExportParams ExportParams
        {
            get => _exportParams;
            set
            {
                SetField(ref _exportParams, value);
                // Pushes the new parameters into every bound property; this runs even when the
                // same instance is assigned again.
                SetStateSettings(value);
            }
        }

        public SceneAccessRights SceneAccessRights 
        {
            get => _sceneAccessRights;
            set => SetField(ref _sceneAccessRights, value);
        }

        public bool IsCadRunning
        {
            get => _isCadRunning;
            set => SetField(ref _isCadRunning, value);
        }

        /// <summary>
        /// Answers whether an export task currently in the running state targets the same CadId,
        /// based on the task runs returned by the cache client worker.
        /// </summary>
        public async Task<bool> IsExistRunningCadInTaskRun()
        {
            if (_cacheClientWorker == null || !_cacheClientWorker.IsReady)
            {
                return false;
            }

            var (_, taskRuns) = await _cacheClientWorker.GetTaskRunsAsync(new Context("IsExistRunningCadInTaskRun"), global::Scheduler.Proto.TaskRunStateEnum.TaskrunstateRunning);
            // Only task runs whose settings are ExportTaskData count; other task kinds never block
            // launching.
            return taskRuns.Exists(t => t.Settings is ExportTaskData exportTaskData && exportTaskData.CadId == CadId);
        }

        public bool IsPointCloudImport
        {
            get => _isPointCloudImport;
            set => SetField(ref _isPointCloudImport, value);
        }

        public bool IsCadUsingWorksets
        {
            get => _isCadUsingWorksets;
            set => SetField(ref _isCadUsingWorksets, value);
        }

        /// <summary>
        /// For checkBox 3D Models "model3D" export
        /// </summary>
        public bool Export3DModel
        {
            get => _export3DModel;
            set
            {
                // With no parameters the value is dropped, so the field and the UI keep their
                // previous state; the setters below follow the same guard.
                if (ExportParams == null)
                {
                    return;
                }

                SetField(ref _export3DModel, value);
                ExportParams.model3d = value;
                // Recomputed from both checkboxes: unchecking the 3D model while sheets stay
                // checked keeps the flag true, and clearing both adds the validation error.
                ExportOptionIsChosen = value || ExportSheets;
            }
        }

        /// <summary>
        /// For checkBox Viewpoints "views" export
        /// </summary>
        public bool ExportViewpoints
        {
            get => _exportViewpoints;
            set
            {
                if (ExportParams == null)
                {
                    return;
                }

                SetField(ref _exportViewpoints, value);
                ExportParams.views = value;
            }
        }

        /// <summary>
        /// For checkBox textures "render_appearance" export
        /// </summary>
        public bool ExportTextures
        {
            get => _exportTextures;
            set
            {
                if (ExportParams == null)
                {
                    return;
                }

                SetField(ref _exportTextures, value);
                ExportParams.render_appearance = value;
            }
        }

        public bool ExportGrids
        {
            get => _exportGrids;
            set
            {
                if (ExportParams == null)
                {
                    return;
                }

                SetField(ref _exportGrids, value);
                ExportParams.grids = value;
            }
        }

        public bool ExportRooms
        {
            get => _exportRooms;
            set
            {
                if (ExportParams == null)
                {
                    return;
                }

                SetField(ref _exportRooms, value);
                ExportParams.rooms = value;
            }
        }

        public bool ExportAreas
        {
            get => _exportAreas;
            set
            {
                if (ExportParams == null)
                {
                    return;
                }

                SetField(ref _exportAreas, value);
                ExportParams.areas = value;
            }
        }

        /// <summary>
        /// For checkBox Lines "lines" export
        /// </summary>
        public bool ExportLines
        {
            get => _exportLines;
            set
            {
                if (ExportParams == null)
                {
                    return;
                }

                SetField(ref _exportLines, value);
                ExportParams.lines = value;
            }
        }

        public LinesExportMode SelectedLinesExportMode
        {
            get => _selectedLinesExportMode;
            set
            {
                if (ExportParams == null)
                {
                    return;
                }

                SetField(ref _selectedLinesExportMode, value);
                ExportParams.LinesExportMode = value;
            }
        }

        /// <summary>
        /// For checkBox PointCloud "point_cloud" export
        /// </summary>
        public bool ExportPointCloud
        {
            get => _exportPointCloud;
            set
            {
                if (ExportParams == null)
                {
                    return;
                }

                SetField(ref _exportPointCloud, value);
                ExportParams.point_cloud = value;
            }
        }

        public int SelectedPointCloudIndex
        {
            get => _selectedPointCloudIndex;
            set
            {
                if (ExportParams == null)
                {
                    return;
                }

                SetField(ref _selectedPointCloudIndex, value);
                // The list index is turned into a distance, and the distance is what gets stored
                // in the parameters.
                var distance = PointCloudDistance.GetByIndex(value);
                ExportParams.pointCloudDistance = distance;
            }
        }

        /// <summary>
        /// For checkBox Sheets "sheets" export
        /// </summary>
        public bool ExportSheets
        {
            get => _exportSheets;
            set
            {
                if (ExportParams == null)
                {
                    return;
                }

                SetField(ref _exportSheets, value);
                ExportParams.sheets = value;
                // Mirrors the rule in Export3DModel so that either checkbox alone satisfies
                // validation.
                ExportOptionIsChosen = value || Export3DModel;
            }
        }

        public ExportType SelectedExportModelType
        {
            get => _selectedExportModelType;
            set
            {
                if (ExportParams == null)
                {
                    return;
                }

                SetField(ref _selectedExportModelType, value);
                ExportParams.export_type = value;
            }
        }

        public ExportParams.TriangQual SelectedTriangulationQuality
        {
            get => _selectedTriangulationQuality;
            set
            {
                if (ExportParams == null)
                {
                    return;
                }

                SetField(ref _selectedTriangulationQuality, value);
                ExportParams.Triangulation_Quality = value;
            }
        }

        public string WorksetsType
        {
            get => _worksetsType;
            set => SetField(ref _worksetsType, value);
        }

        public ExportNightViewsAndWorksets? ViewsAndWorksets
        {
            get => _viewsAndWorksets;
            set
            {
                // No change notification is raised here; the visible result is the refilled Views
                // collection.
                _viewsAndWorksets = value;
                // The current parameters are passed along so their stored view can serve as a
                // fallback entry and selection.
                _ = FillViewsAsync(_viewsAndWorksets, ExportParams); // fire and forget
            }
        }
        
        public ExportWorkset SelectedView
        {
            get => _selectedView;
            set
            {
                // Returns when nothing changed, so reselecting the same view does not rewrite the
                // parameters.
                if (!SetField(ref _selectedView, value))
                {
                    return;
                }

                // A null selection leaves the stored view name and uuid untouched.
                if (ExportParams == null || value == null)
                {
                    return;
                }

                ExportParams.view = value.name;
                // The uuid is looked up by name in Views, so with duplicate names the first match
                // wins; an empty string is stored when no entry matches.
                ExportParams.view_uuid = this.Views.FirstOrDefault(v => v.name == value.name)?.uuid ?? string.Empty;
            }
        }

        public ExportParams.LicenseType NavisworksLicenseType
        {
            get => _navisworksLicenseType;
            set
            {
                // The field is updated even without parameters, unlike the guarded setters above;
                // it is written into the parameters only when they exist.
                SetField(ref _navisworksLicenseType, value);

                if (ExportParams != null)
                {
                    ExportParams.night_license = _navisworksLicenseType;
                }
            }
        }

        public RevitLinksSetting SelectedRevitLinksSetting
        {
            get => _selectedRevitLinksSetting;
            set
            {
                SetField(ref _selectedRevitLinksSetting, value);

                if (ExportParams != null)
                {
                    ExportParams.RevitLinksSkipSetting = value;
                }
            }
        }

        public string SelectedRevitLanguageId
        {
            get => _selectedRevitLanguageId;
            set
            {
                SetField(ref _selectedRevitLanguageId, value);
                // Without parameters only the displayed selection changes.
                ExportParams?.SetRevitLanguage(value);
            }
        }

        public bool ShowAdvancedOptions
        {
            get => _showAdvancedOptions;
            set => SetField(ref _showAdvancedOptions, value);
        }

        public bool IsReadOnly
        {
            get => _isReadOnly;
            set => SetField(ref _isReadOnly, value);
        }

        public bool ExportOptionIsChosen
        {
            get => _exportOptionIsChosen;
            set
            {
                // Clearing first keeps at most one copy of the message, whether the flag is set to
                // true or false.
                _errorsVm.ClearErrors(nameof(ExportOptionIsChosen));

                if (!value)
                {
                    _errorsVm.AddError(Loc.Scheduler_PublishSettings_SelectAnyOptionMessage, nameof(ExportOptionIsChosen));
                }

                SetField(ref _exportOptionIsChosen, value);
            }
        }

        public bool IsProjectSelected
        {
            get => _isProjectSelected;
            set => SetField(ref _isProjectSelected, value);
        }

        public IRpcProvider RpcProvider { get; set; }

        #region ValidationErrors
        public bool HasErrors => _errorsVm.HasErrors;

        /// <summary>
        /// With an unknown CAD id the settings are treated as valid and nothing is checked;
        /// otherwise the chosen-option rule is applied again so a stale or missing error is
        /// corrected.
        /// </summary>
        public bool IsValid()
        {
            if (CadId == HostApp.Id.Unknown)
            {
                return true;
            }

            _errorsVm.ClearErrors(nameof(ExportOptionIsChosen));

            if (!ExportOptionIsChosen)
            {
                _errorsVm.AddError(Loc.Scheduler_PublishSettings_SelectAnyOptionMessage, nameof(ExportOptionIsChosen));
            }

            return !HasErrors;
        }

        public void SetAdvancedOptionValue(AdvancedPublishOptionViewModel option, bool value)
        {
            // The option applies the value to whatever parameters object is current at call time.
            option.SetAdvancedOptionValue(ExportParams, value);
        }

        public void ClearErrors()
        {
            _errorsVm.Clear();
        }

        public IEnumerable GetErrors(string propertyName)
        {
            return _errorsVm.GetErrors(propertyName);
        }
        #endregion

        /// <summary>
        /// Ensures the CAD is loaded, shows the worksets dialog with the current selection and load
        /// type, and applies the result only when it is accepted.
        /// </summary>
        public async Task OpenWorksetsWindowAsync()
        {
            if (ExportParams is not null)
            {
                // ensure CAD is loaded
                var cadIsLoaded = await LaunchCadAndGetDefaultStuff();
                if (!cadIsLoaded)
                    return;

                if (ViewsAndWorksets?.worksets != null)
                {
                    // The window is created after several awaits, so execution is switched back to
                    // the UI context first.
                    await SynchronizationContextUI;

                    var window = new WorksetsWindow(ExportParams.night_worksets, ExportParams.worksets_load_type, ViewsAndWorksets.worksets);
                    // The two events bracket the modal dialog so listeners can react while it is
                    // open.
                    AnotherWindowLoaded?.Invoke(this, EventArgs.Empty);
                    window.ShowDialog();
                    AnotherWindowUnloaded?.Invoke(this, EventArgs.Empty);

                    // A cancelled dialog, or one that returns no worksets, leaves the earlier
                    // selection unchanged.
                    if (!window.IsCancel
                        && window.NightWorksets?.Any() == true)
                    {
                        ExportParams.SetWorksets(window.NightWorksets, (int)window.WorksetsLoadType);
                        // Refreshes the displayed properties, such as WorksetsType, from the
                        // updated parameters.
                        SetStateSettings(ExportParams);
                    }
                }
            }
        }

        public async Task LoadViewsAndWorksetsAsync()
        {
            // The success flag is ignored; the useful effect is that ViewsAndWorksets gets filled.
            await LaunchCadAndGetDefaultStuff();
        }

        public async Task LoadSheetsAsync()
        {
            if (!await LaunchCadAndGetDefaultStuff()) // we have to be sure CAD is loaded first
            {
                return;
            }

            AnotherWindowLoaded?.Invoke(this, EventArgs.Empty);
            // The returned object replaces the parameters through the property setter, which
            // reapplies every bound property.
            ExportParams = await this.RpcProvider.GetSheetsUpdateAsync(ExportParams);
            AnotherWindowUnloaded?.Invoke(this, EventArgs.Empty);
        }

        public async Task LoadModelsAsync()
        {
            if (!await LaunchCadAndGetDefaultStuff())
            {
                return;
            }

            // A null result from the provider ends the action without showing anything.
            var mergeData = await this.RpcProvider.GetMergeDataAsync();
            if (mergeData is null)
            {
                return;
            }

            await SynchronizationContextUI;

            // The dialog starts from the merge-data models and the link states already stored in
            // the parameters.
            var viewModel = new ModelsSelectionViewModel(mergeData.models, this.ExportParams.linkStates);
            var dialogWindow = new ModalDialog
            {
                Title = Loc.Select3DModels,
                InnerContent = new ModelsSelectionControl { DataContext = viewModel },
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                ButtonsType = ModalDialogButtons.ProceedAndCloseButtons,
                ProceedButtonContent = Loc.Save
            };

            // Only the proceed result (true) saves the selection; closing the dialog keeps the old
            // linkStates.
            bool? dialogResult = dialogWindow.ShowDialogWithOverlay();
            if (dialogResult == true)
            {
                this.ExportParams.linkStates = viewModel.GetSelectedModels().ToList();
            }
        }

        /// <summary>
        /// Returns true only after every check passes and the CAD was found or launched. The order
        /// is: no running export task on the same CAD, an RPC provider present, parameters present,
        /// then launch. When another task is running, the user also sees an error dialog; the other
        /// failures are only logged.
        /// </summary>
        private async Task<bool> LaunchCadAndGetDefaultStuff()
        {
            if (await IsExistRunningCadInTaskRun())
            {
                await ShowErrorMessageForExistingRunningCad();
                return false;
            }
            if (RpcProvider is null)
            {
                Log.Write("RpcProvider is null at LaunchCadAndGetDefaultStuff !");
                return false;
            }
            if (ExportParams is null)
            {
                Log.Write("ExportParams is null at LaunchCadAndGetDefaultStuff !");
                return false;
            }
            
            // The launch is told to show the CAD's user interface because these values feed the
            // settings form.
            var cadLaunched = await CadLauncher.FindOrLaunchCad(RpcProvider, CadId, ExportParams, forceGuiForSettings: true);
            if (!cadLaunched)
            {
                return false;
            }
            IsCadRunning = true;
            // Setting this property starts FillViewsAsync without awaiting it, so Views may still
            // be filling when this method returns.
            ViewsAndWorksets = await RpcProvider.GetViewsAndWorksetsAsync();
            var additionalDesc = await RpcProvider.GetAdditionalDescAsync();
            // Merges the additional description data into the parameters, including the default
            // sheet-export flags.
            ExportParams.UpdateFileDescripAndDefaultSheetExportFlags(additionalDesc);
            
            return true;
        }
        
        /// <summary>
        /// Compares the CAD id, the parameters (a null-aware Equals over both objects), the two
        /// flags, each scene access right, the language and the advanced-options flag. Checkbox
        /// fields, views and other selections are not compared on their own.
        /// </summary>
        public bool IsSameAs(ExportSettingsViewModel? other)
        {
            if (other is null)
            {
                return false;
            }

            // Differing runtime types are never equal, even when one derives from the other.
            if (this.GetType() != other.GetType())
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return _cadId == other._cadId
                   && ExportParams.Equals(_exportParams, other._exportParams)
                   && _isPointCloudImport == other._isPointCloudImport
                   && _isCadUsingWorksets == other._isCadUsingWorksets
                   && SceneAccessRights.Enable2D == other.SceneAccessRights.Enable2D
                   && SceneAccessRights.Enable3D == other.SceneAccessRights.Enable3D
                   && SceneAccessRights.EnableViewpoints == other.SceneAccessRights.EnableViewpoints
                   && _selectedRevitLanguageId == other._selectedRevitLanguageId
                   && _showAdvancedOptions == other._showAdvancedOptions;
        }

        /// <summary>
        /// Takes the scene access rights from a scene match and reapplies the parameters so the 3D,
        /// viewpoint and sheet checkboxes are gated again.
        /// </summary>
        public void TaskHeader_OnScenesMatched(object? sender, ScenesMatchResult e)
        {
            if (ExportParams is null)
            {
                return;
            }

            if (e.SceneAccessRights is not null)
            {
                // The with expression stores a copy, so later changes to the event's object do not
                // reach this view model.
                SceneAccessRights = e.SceneAccessRights with { };
            }
            else
            {
                // A match without rights enables all three kinds of export.
                SceneAccessRights = new SceneAccessRights(true, true, true);
            }

            SetStateSettings(ExportParams);
        }

        /// <summary>
        /// Reloads persistent and project options into the parameters, then refreshes the form and
        /// rebuilds the advanced options; with null parameters only the rebuild has any effect.
        /// </summary>
        public void SetPersistentAndProjectOptions(ProjectReference reference, string cadExternalUUid, bool reinitialize = true)
        {
            ExportParams?.RetrievePersistentAndProjectOptions(reference, cadExternalUUid, reinitialize);
            SetStateSettings(ExportParams);
            _ = SetAdvancedPublishOptions();
        }

        public void SetCacheClientWorker(CacheClientWorker cacheClientWorker)
        {
            _cacheClientWorker = cacheClientWorker;
        }

        /// <summary>
        /// Rebuilds Views on the UI context. When views are available they are listed sorted by
        /// name; otherwise the view stored in the parameters becomes the only entry. One entry is
        /// then selected.
        /// </summary>
        private async Task FillViewsAsync(ExportNightViewsAndWorksets? viewsAndWorksets, ExportParams exportParams)
        {
            await SynchronizationContextUI;

            Views.Clear();

            if (viewsAndWorksets?.views?.Any() == true)
            {
                foreach ((ExportWorkset exportWorkset, int index) in viewsAndWorksets.views.OrderBy(x => x.name).ToList().Select((val, ind) => (val, ind)))
                {
                    Views.Add(exportWorkset);
                }
            }
            else if (exportParams?.view != null)
            {
                // Without view data from the CAD, an existing setting still shows its saved view
                // so the selection survives.
                Views.Add(new ExportWorkset { name = exportParams.view, uuid = exportParams.view_uuid });
            }

            //NOTE: if we open an existing publish settings tab in the scheduler then we do not have for now CurrentView information,
            //because viewsAndWorsets may be null in this case. But if we open a publish settings tab to configure it before creating a task, so that in this case we will have CurrentView info.
            //And dafault selection view can be {3D} if we open just "+" a new task to create, so in this case we will not have CurrentView info.
            //NOTE: 3D View is the default option used as a fallback when we can't retrieve all the views.
            if (Views.Any())
            {
                // Preference order is the stored view, then the CAD's current view, then the
                // default name; for example, with no stored view and a current view named Level 1,
                // that name is looked up first.
                var selectionName = exportParams?.view ?? viewsAndWorksets?.current_view?.name ?? DefaultSelectionViewName;
                // When no name matches, case-insensitively, the first view in the list is
                // selected.
                var exportWorkset = this.Views.FirstOrDefault(v => selectionName.Equals(v.name, StringComparison.OrdinalIgnoreCase)) ?? this.Views.First();
                this.SelectedView = exportWorkset;
            }
        }
        
        /// <summary>
        /// Inverts the language-to-Revit-id mapping into Revit id to Language. ToDictionary throws
        /// on a repeated Revit id, and the indexer throws when a language key is missing from the
        /// second dictionary.
        /// </summary>
        private static Dictionary<string, Language> GetRevitLanguages()
        {
            return Languages.LanguageToRevitIdDictionary.ToDictionary(
                kvp => kvp.Value,
                kvp => Languages.LanguageIdToLanguageDictionary[kvp.Key]);
        }

        /// <summary>
        /// Copies the parameters into every bound property. Because each setter writes back, gated
        /// values are also cleared in the parameters: with Enable3D off and model3d true, both
        /// Export3DModel and model3d end up false. ExportSheets is set last, so
        /// ExportOptionIsChosen ends up reflecting both the 3D and sheets values.
        /// </summary>
        private void SetStateSettings(ExportParams? exportParams)
        {
            if (exportParams is null)
            {
                return;
            }
            
            // Reads the property rather than the argument; a null load type falls back to entry 1
            // of the workset type table.
            WorksetsType = WorksetLoadedType.WorksetLoadedTypes[(ExportParams?.worksets_load_type ?? 1)];

            Export3DModel = SceneAccessRights.Enable3D && exportParams.model3d;
            ExportViewpoints = SceneAccessRights.EnableViewpoints && exportParams.views;
            ExportTextures = exportParams.render_appearance;
            ExportRooms = exportParams.rooms;
            ExportAreas = exportParams.areas;
            ExportGrids = exportParams.grids;
            ExportLines = exportParams.lines;
            SelectedLinesExportMode = exportParams.LinesExportMode ?? LinesExportMode.GenerateMeshes;
            ExportPointCloud = exportParams.point_cloud;
            // A zero distance selects index 1; any other distance selects the closest available
            // index.
            SelectedPointCloudIndex = exportParams.pointCloudDistance != 0 ? PointCloudDistance.GetClosestDistanceIndex(exportParams.pointCloudDistance) : 1;
            NavisworksLicenseType = exportParams.night_license;
            SelectedExportModelType = exportParams.export_type;
            SelectedTriangulationQuality = exportParams.Triangulation_Quality;
            ExportSheets = SceneAccessRights.Enable2D && exportParams.sheets;

            // For plugins without language support, the current selection and the parameters'
            // language are left as they are.
            if (HostApp.IsPluginSupportLanguages(CadId))
            {
                SelectedRevitLanguageId = exportParams.GetRevitLanguage();
            }
            SelectedRevitLinksSetting = exportParams.RevitLinksSkipSetting;
        }

        /// <summary>
        /// Runs on the UI context: it clears and hides the options, then shows them again only when
        /// the CadId has an entry in the option table.
        /// </summary>
        private async Task SetAdvancedPublishOptions()
        {
            await SynchronizationContextUI;

            AdvancedOptions.Clear();
            ShowAdvancedOptions = false;
            if (!AdvancedPublishOptions.AdvancedImportOptionsByHostAppId.TryGetValue(CadId, out var options))
            {
                return;
            }

            ShowAdvancedOptions = true;
            // generation per Host App and visibility for main tab 
            foreach (AdvancedPublishOption option in options)
            {
                // Each option view model is bound to the parameters current at build time, so it
                // is rebuilt here when the CAD id or the project options change.
                AdvancedOptions.Add(new AdvancedPublishOptionViewModel(option, ExportParams));
            }
        }

        /// <summary>
        /// Re-raises the inner error change with this instance as sender so the binding engine
        /// queries this view model.
        /// </summary>
        private void ErrorsVm_OnErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
            ErrorsChanged?.Invoke(this, e);
        }

        private async Task ShowErrorMessageForExistingRunningCad()
        {
            await SynchronizationContextUI;

            string title = Loc.Scheduler_ExportSettings_RunningCadErrorDialog_Title;
            // The message text is formatted with the CadId of the CAD that is already running.
            string message = string.Format(Loc.Scheduler_ExportSettings_RunningCadErrorDialog_Message, CadId);
            ModalDialog.ShowError(title, message);
        }
    }
}
