/*
 * Sets up the export settings panel from an ExportSettingsViewModel taken from DataContext. When
 * the data context is set, and again whenever the view model's ExportParams changes,
 * SetVisibilitySettingsAsync is started on a worker thread. It switches to the UI thread and shows
 * or hides each option block according to the host's CadId, forcing some view model flags along
 * the way. Button clicks hand loading work to the view model on worker threads, and the view
 * model's other-window events toggle the main window's dialog-shown state.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SharedGui.Helpers;
using SharedGui.Scheduler.ViewModels;
using vim;
using vim.AppOp;

namespace SharedGui.Scheduler.Controls;

public partial class ExportSettingsControl : UserControl
{
    public ExportSettingsControl()
    {
        InitializeComponent();
    }

    #region Event handle

    /// <summary>
    /// Order matters here: the Views block is first set by the AutoCAD check, then hidden again
    /// when the host can't select export views, and Export3DModel may be forced true early yet
    /// cleared at the end when there are no views to pick.
    /// </summary>
    private async Task SetVisibilitySettingsAsync(ExportSettingsViewModel viewModel)
    {
        await AsyncUtil.SynchronizationContextUI; // SwitchToMainThread

        var hostId = viewModel.CadId;
        
        // Worksets are shown only when the CAD file uses them and the host isn't an import plugin.
        Worksets.Visibility = (viewModel.IsCadUsingWorksets && !HostApp.IsImportPlugin(hostId))
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Autocad specific, always export models
        if (hostId == HostApp.Id.Autocad)
        {
            viewModel.Export3DModel = true;
            Views.Visibility = Visibility.Collapsed;
        }
        else
        {
            Views.Visibility = Visibility.Visible;
        }

        // Export View options are unavailable for import plugins and some others
        if (HostApp.IsImportPlugin(hostId) || HostApp.IsPluginAlwaysNeedExportViewSelection(hostId))
        {
            viewModel.Export3DModel = true;
            Export3DModel.Visibility = Visibility.Collapsed;
        }
        else
        {
            Export3DModel.Visibility = Visibility.Visible;
        }

        if (hostId == HostApp.Id.Rhino)
        {
            ExportTextures.Content = PellaTia.Resources.ImportTextures;
        }

        if (HostApp.IsPluginAlwaysExportLines(hostId))
        {
            viewModel.ExportLines = true;
        }

        // Most blocks take their visibility straight from the host's VisualSettings, but import
        // plugins override two of them: point cloud is always shown and sheets are always hidden.
        var settings = VisualSettings.GetByHost(hostId);

        OptionsSelect3dModels.Visibility = settings.OptionsSelect3dModels;
        ExportViewpoints.Visibility = settings.ViewpointsCheckBoxVisibility;
        ExportRooms.Visibility = settings.RoomsCheckBoxVisibility;
        ExportAreas.Visibility = settings.AreasCheckBoxVisibility;
        ExportLinesCheckBox.Visibility = settings.LinesCheckBoxVisibility;
        ExportLinesRadioGroup.Visibility = settings.LinesRadioGroupVisibility;
        ExportGrids.Visibility = settings.GridsCheckBoxVisibility;
        PointCloud.Visibility = !HostApp.IsImportPlugin(hostId) ? settings.PointCloudBlockVisibility : Visibility.Visible;
        Sheets.Visibility = !HostApp.IsImportPlugin(hostId) ? settings.SheetsBlockVisibility : Visibility.Collapsed;
        ExportModelTypes.Visibility = settings.ExportModelViaIfc;
        CurveTriangulations.Visibility = settings.CurveTriangulationBlockVisibility;
        // Textures stay hidden during a point cloud import, whatever the host settings say.
        ExportTextures.Visibility = !viewModel.IsPointCloudImport
            ? settings.TexturesCheckBoxVisibility
            : Visibility.Collapsed;

        if (!HostApp.IsPluginSupportExportViewSelection(hostId))
        {
            Views.Visibility = Visibility.Collapsed;
        }
        else
        {
            // When ViewsAndWorksets holds zero views and ExportParams names no view, the 3D export
            // and 3D access right are turned off; if ViewsAndWorksets or its views list is null,
            // the comparison is false and the Views block is shown instead.
            if (viewModel.ViewsAndWorksets?.views?.Count == 0 && string.IsNullOrEmpty(viewModel.ExportParams?.view))
            {
                viewModel.Export3DModel = false;
                // SceneAccessRights is replaced by a copy with only Enable3D changed.
                viewModel.SceneAccessRights = viewModel.SceneAccessRights with { Enable3D = false };
            }
            else
            {
                Views.Visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// Marks the main window as having a dialog shown while another window is open, so the flag
    /// follows the view model's loaded and unloaded events.
    /// </summary>
    private async Task AnotherWindowLoadedOrUnloaded(bool isLoaded)
    {
        await AsyncUtil.SynchronizationContextUI; // SwitchToMainThread

        var mainWindow = Application.Current.MainWindow;

        DialogManager.SetIsDialogShown(mainWindow, isLoaded);
    }
    
    #endregion

    private void ViewModel_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only an ExportParams change re-runs the visibility pass; other property changes are
        // ignored.
        if (sender is not ExportSettingsViewModel viewModel || e.PropertyName != nameof(ExportSettingsViewModel.ExportParams))
        {
            return;
        }

        Task.Run(() => SetVisibilitySettingsAsync(viewModel));
    }

    private void PublishSettings_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (DataContext is not ExportSettingsViewModel viewModel)
        {
            return;
        }

        // These handlers are attached each time the data context becomes a view model; only the
        // PropertyChanged handler is detached when the control unloads.
        viewModel.PropertyChanged += ViewModel_OnPropertyChanged;
        viewModel.AnotherWindowLoaded += async (_, _) => await AnotherWindowLoadedOrUnloaded(true);
        viewModel.AnotherWindowUnloaded += async (_, _) => await AnotherWindowLoadedOrUnloaded(false);

        Task.Run(() => SetVisibilitySettingsAsync(viewModel));
    }

    private void PublishSettings_OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is ExportSettingsViewModel viewModel)
        {
            viewModel.PropertyChanged -= ViewModel_OnPropertyChanged;
        }
    }

    private void WorksetsChangeButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ExportSettingsViewModel vm || vm.RpcProvider == null)
        {
            return;
        }

        // Loaders run through Task.Run so the UI thread isn't blocked while they work.
        Task.Run(vm.OpenWorksetsWindowAsync);
    }

    private void ViewsButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ExportSettingsViewModel vm)
        {
            return;
        }
        Task.Run(vm.LoadViewsAndWorksetsAsync);
    }

    private void SheetsButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ExportSettingsViewModel vm)
        {
            return;
        }

        Task.Run(vm.LoadSheetsAsync);
    }

    private void AdvancedOptionCheckBox_OnClick(object sender, RoutedEventArgs e)
    {
        // The clicked checkbox's own DataContext is the option it represents, while the control's
        // DataContext supplies the view model.
        if (sender is not CheckBox checkBox || checkBox.DataContext is not AdvancedPublishOptionViewModel option)
        {
            return;
        }

        if (DataContext is not ExportSettingsViewModel viewModel)
        {
            return;
        }

        // An indeterminate (null) IsChecked counts as false.
        viewModel.SetAdvancedOptionValue(option, checkBox.IsChecked == true);
    }

    private void OptionsSelect3dModels_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ExportSettingsViewModel vm)
        {
            return;
        }

        Task.Run(vm.LoadModelsAsync);
    }
}
