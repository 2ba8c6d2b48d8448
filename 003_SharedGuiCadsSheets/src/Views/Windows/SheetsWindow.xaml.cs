/*
 * Code-behind of the sheets window that copies export settings between the provider and the
 * controls and forwards button clicks to view-model commands. On Loaded it fills the controls from
 * ExportParams, where the host supports each option, applies the visibility settings and then runs
 * LoadedCommand. On Save it writes the controls back into ExportParams before SaveCommand runs, so
 * the command sees the edited values. A checkbox press stores its Uid in CheckBoxId.Id, which
 * decides which SheetNode starts check propagation. Each click handler passes the window as the
 * command parameter and does nothing if the DataContext is not a SheetsWindowViewModel or the
 * command is null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SharedGui.Cads.Sheets.Components.Controls.Buttons;
using SharedGui.Cads.Sheets.Helpers;
using SharedGui.Cads.Sheets.Infrastructure.Interfaces;
using SharedGui.Cads.Sheets.ViewModels;
using vim;

namespace SharedGui.Cads.Sheets.Views.Windows
{
    /// <summary>
    /// Логика взаимодействия для SheetsWindow.xaml
    /// </summary>
    public partial class SheetsWindow
    {
        /// <summary>
        /// SharedGuiInitializer.Load runs before InitializeComponent. The view model is built
        /// before DispatcherHelper gets this window's dispatcher.
        /// </summary>
        public SheetsWindow(IProvider provider)
        {
            SharedGuiInitializer.Load();
            InitializeComponent();
            
            DataContext = new SheetsWindowViewModel(provider, this);
            DispatcherHelper.Init(Dispatcher);
        }
        
        public void UpdateAvatar(string avatarUrl)
        {
            SignButton.UserImage = avatarUrl;
        }
        
        public void UpdateOnlineStatus(bool isOnline)
        {
            SignButton.IsOnline = isOnline;
        }

        /// <summary>
        /// Brings the window to the foreground once its content is first drawn.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            Activate();
        }
        
        /// <summary>
        /// A control whose option the host lacks is left at its XAML state.
        /// </summary>
        private void SetStateLoadedSettings(SheetsWindowViewModel viewModel)
        {
            var hostId = viewModel.Provider.VisualSettings.HostID;
            var exportParams = viewModel.Provider.ExportParams;

            if (HostApp.IsSheetsSupportProceedLinkedDocuments(hostId))
            {
                ProceedLinkedDocumentsCheckBox.IsChecked = exportParams.sheets_from_linked_docs;
            }

            if (HostApp.IsSheetsSupportMultithreadedExport(hostId))
            {
                MultithreadedExportCheckBox.IsChecked = exportParams.multithreaded_export;
            }

            if (HostApp.IsSheetsSupportExportSheetCoordinatesOnly(hostId))
            {
                // The checkbox reflects a single bit of the export flags.
                ExportSheetCoordinatesOnlyCheckBox.IsChecked =
                    exportParams.HasExportFlag(ExportParams.ExportFlags.ExportSheetCoordinatesOnly);
            }

            if (HostApp.IsSheetsSupportMatch(hostId))
            {
                SheetsMatchComboBox.SelectedValue = exportParams.sheet_matching_type;
            }
        }
        
        /// <summary>
        /// Width and each Visibility are taken from VisualSettings as they are. The match label and
        /// combo box share one setting.
        /// </summary>
        private void SetVisibilitySettings(SheetsWindowViewModel viewModel)
        {
            var visualSettings = viewModel.Provider.VisualSettings;

            Width = visualSettings.WindowWidth;
            StackPanelExpand.Visibility = visualSettings.SupportExpand;
            CategoriesComboBox.Visibility = visualSettings.SupportCategory;
            MultithreadedExportCheckBox.Visibility = visualSettings.SupportMultithreadedExport;
            ExportSheetCoordinatesOnlyCheckBox.Visibility = visualSettings.SupportExportSheetCoordinatesOnly;
            SheetsMatchLabel.Visibility = visualSettings.SupportMatch;
            SheetsMatchComboBox.Visibility = visualSettings.SupportMatch;
            AdditionalFilesGrid.Visibility = visualSettings.SupportAdditionalFiles;
        }

        /// <summary>
        /// The mirror of SetStateLoadedSettings, with the same host checks; an indeterminate or
        /// null checkbox is written as false.
        /// </summary>
        private void SetStateUnLoadedSettings(SheetsWindowViewModel viewModel)
        {
            var hostId = viewModel.Provider.VisualSettings.HostID;
            var exportParams = viewModel.Provider.ExportParams;

            if (HostApp.IsSheetsSupportProceedLinkedDocuments(hostId))
            {
                exportParams.sheets_from_linked_docs = ProceedLinkedDocumentsCheckBox.IsChecked.GetValueOrDefault();
            }

            if (HostApp.IsSheetsSupportMultithreadedExport(hostId))
            {
                exportParams.multithreaded_export = MultithreadedExportCheckBox.IsChecked.GetValueOrDefault();
            }

            if (HostApp.IsSheetsSupportExportSheetCoordinatesOnly(hostId))
            {
                exportParams.SetExportFlag(ExportParams.ExportFlags.ExportSheetCoordinatesOnly,
                    ExportSheetCoordinatesOnlyCheckBox.IsChecked.GetValueOrDefault());
            }

            if (HostApp.IsSheetsSupportMatch(hostId))
            {
                exportParams.sheet_matching_type = (ExportParams.SheetMatchingType) SheetsMatchComboBox.SelectedValue;
            }
        }

        /// <summary>
        /// Turning off SizeToContent keeps the sizes set below from being recalculated. Each size
        /// is then capped at the work area minus 60, so a 2000-wide window on a 1920-wide work area
        /// becomes 1860. A window above the top edge moves down to 20.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            SizeToContent = SizeToContent.Manual;

            if (Width > SystemParameters.WorkArea.Width - 60)
            {
                Width = SystemParameters.WorkArea.Width - 60;
            }

            if (Height > SystemParameters.WorkArea.Height - 60)
            {
                Height = SystemParameters.WorkArea.Height - 60;
            }

            if (Top < 0)
            {
                Top = 20;
            }
        }

        /// <summary>
        /// Preview runs before the checkbox toggles, so CheckBoxId.Id already names this box when
        /// the bound IsChecked changes.
        /// </summary>
        private void CheckBox_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            CheckBoxId.Id = ((UIElement) sender).Uid;

            if (sender is System.Windows.Controls.Primitives.ToggleButton)
            {
                // Leaves the event unhandled, so the toggle still happens.
                e.Handled = false;
            }
        }

        /// <summary>
        /// Marking the request handled stops an enclosing ScrollViewer from scrolling to the
        /// element that asked to be brought into view.
        /// </summary>
        private void EventSetter_OnHandler(object sender, RequestBringIntoViewEventArgs e)
        {
            e.Handled = true;
        }
        
        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is SheetsWindowViewModel viewModel))
            {
                return;
            }

            // Must come before SaveCommand, or the command saves the values loaded at startup.
            SetStateUnLoadedSettings(viewModel);

            viewModel.SaveCommand?.Execute(this);
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is SheetsWindowViewModel viewModel))
            {
                return;
            }

            viewModel.CancelCommand?.Execute(this);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is SheetsWindowViewModel viewModel))
            {
                return;
            }

            // Controls are filled and shown or hidden before LoadedCommand runs.
            SetStateLoadedSettings(viewModel);
            SetVisibilitySettings(viewModel);

            viewModel.LoadedCommand?.Execute(this);
        }

        private void HelpButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is SheetsWindowViewModel viewModel))
            {
                return;
            }

            viewModel.HelpMessageCommand?.Execute(this);
        }

        private void RemoveAllAdditionalFilesButton_OnClik(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is SheetsWindowViewModel viewModel))
            {
                return;
            }

            viewModel.RemoveAllAdditionalFilesCommand?.Execute(this);
        }

        private void AddAdditionalFilesButton_OnClik(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is SheetsWindowViewModel viewModel))
            {
                return;
            }

            viewModel.AddAdditionalFilesCommand?.Execute(this);
        }

        private void RemoveAdditionalFilesButton_OnClik(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is SheetsWindowViewModel viewModel))
            {
                return;
            }

            viewModel.RemoveAdditionalFilesCommand?.Execute(this);
        }
    }
}
