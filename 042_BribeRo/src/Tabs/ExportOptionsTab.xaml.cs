/*
 * Loads an ExportParams object into the tab's checkboxes, combo boxes and radio buttons, and shows
 * or hides blocks for the current host app. When the user closes, cancels or confirms, it writes
 * the controls back into that same ExportParams object. Show must run before any button handler,
 * because it stores the Answer callback. Each closing handler takes that callback once and clears
 * it, so the caller gets a single reply. Views are requested lazily when the views drop-down first
 * opens, and the grid layout and advanced options are set up only on the first Show.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using DorviLin;
using Scheduler.Library.Extensions;
using SharedGui;
using SharedGui.CustomControls;
using SharedGui.Helpers;
using vim;
using vimexp;
using static ralveto.Utils;
using ComboBox = System.Windows.Controls.ComboBox;

namespace BribeRo.Tabs
{
    public partial class ExportOptionsTab : UserControl, IExportParamsHolder
    {
        /// <summary>
        /// Replaced on every Show from the caller's args; FillExportParamsFromForm writes the form
        /// state back into this same instance.
        /// </summary>
        public ExportParams ExportParams { get; set; }
        /// <summary>
        /// Nothing in this class assigns it; it is only handed to ModelsWindow when model selection
        /// is opened.
        /// </summary>
        public CadMergeData cadMergeData { get; set; }
        /// <summary>
        /// Set to false when a views request starts; nothing here sets it back to true.
        /// </summary>
        public bool ViewsNotBusy { get; set; }
        /// <summary>
        /// Rebuilt on Show for hosts that support additional property sets; its first entry is
        /// always ExternalPropertySet.None.
        /// </summary>
        public ObservableCollection<ExternalPropertySet> ExternalPropertySets { get; } = new();

        public ExportOptionsTab()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gates the one-time layout and advanced-option setup at the end of Show.
        /// </summary>
        private bool _firstSessionOpen = true;
        /// <summary>
        /// The caller's reply callback. Each closing handler copies it, nulls it, then invokes the
        /// copy, so only the first close, cancel, OK or relink gets through.
        /// </summary>
        internal OptionsTabs.AnswerDelegate Answer = null!;

        /// <summary>
        /// Marks the title label with a trailing asterisk, dark blue text and a tooltip when log
        /// flags are non-zero or global settings differ. The ref string caches the label's original
        /// text so repeated calls don't stack asterisks.
        /// </summary>
        internal static void ShowConfigDiff(HostApp.Id cadHostId, System.Windows.Controls.Label Title, ref string initialTitleContent)
        {
            // Caching only on the first call keeps later calls starting from the unmarked text,
            // for example "Options" rather than "Options*".
            if (initialTitleContent == null) initialTitleContent = Title.Content.ToString();
            string title = initialTitleContent;
            string toolTip = string.Empty;
            string settingsDifferentString = GlobalSettingsHelper.GetChangesMessageString();
            var c = Title.Foreground;
            // The tooltip takes one of two resource formats, depending on whether a
            // settings-difference message also exists; both include the registry path and the flag
            // value.
            if (GlobalConfig.LogFlags != 0)
            {

                if (GlobalConfig.LogFlags != 0)
                {
                    string logFlagsPath = "HKEY_CURRENT_USER\\Software\\Daltalia\\Beldelin\\LogFlags";
                    toolTip =
                        string.IsNullOrEmpty(settingsDifferentString)
                            ? string.Format(PellaTia.Resources.PublishToEvvirel_GlobalConfig_SettingsModifiedMessage, logFlagsPath, GlobalConfig.LogFlags)
                            : string.Format(PellaTia.Resources.PublishToEvvirel_GlobalConfigAndGlobalSettings_SettingsModifiedMessage, logFlagsPath, GlobalConfig.LogFlags, settingsDifferentString);
                }

                c = System.Windows.Media.Brushes.DarkBlue;
            }

            // With no log-flag tooltip, the settings-difference message alone becomes the tooltip,
            // so either source produces the asterisk.
            if (string.IsNullOrEmpty(toolTip))
                toolTip = settingsDifferentString;

            if (!string.IsNullOrEmpty(toolTip))
            {
                title += "*";
                c = System.Windows.Media.Brushes.DarkBlue;
                Title.ToolTip = toolTip;
            }

            Title.Foreground = c;
            Title.Content = title;
        }

        /// <summary>
        /// Each access builds a new three-entry list in this fixed order.
        /// </summary>
        public static List<string> HighPerformanceTriangulationOptions => 
            [
                PellaTia.Resources.HighPerformanceTriangulation,
                PellaTia.Resources.BalancedTriangulation,
                PellaTia.Resources.HighqualityTriangulation
            ];
        
        /// <summary>
        /// Copies the stored parameters into the controls, then applies per-host visibility.
        /// SetupOptionsBlockVisual runs after visibility is set, because it places only the
        /// children that are visible.
        /// </summary>
        internal void Show(OptionsTabs.ShowExportArgs args, OptionsTabs.AnswerDelegate answer)
        {
            PointCloudDistance.UpdateNames();
            var cadHostId = Converters.HostAppId(args.AppCad!.config.type);
            ExportParams = args.ExportParams!;
            Answer = answer;
            LinkedProjectNameLabel.Text = args.ExportTo;
            LinkedProjectNameLabel.ToolTip = args.ExportTo;
            // The 3D, sheets and viewpoints boxes are checked only when the caller enables that
            // kind of export and the stored flag is also true.
            OptionExportModel3d.IsChecked = args.Enable3d && ExportParams.model3d;
            OptionExportModel3d.IsEnabled = args.Enable3d;
            ShowConfigDiff(cadHostId, Title, ref initialTitleContent);
            
            ChangeLinkedProjectButton.Visibility = Visibility.Visible;
            ExportTexturesCheckBox.IsChecked = ExportParams.render_appearance;
            ExportSheetsCheckBox.IsChecked = args.Enable2d && ExportParams.sheets;
            ExportSheetsCheckBox.IsEnabled = args.Enable2d;
            ExportViewpointsCheckBox.IsChecked = args.EnableView && ExportParams.views;
            ExportRoomsCheckBox.IsChecked = ExportParams.rooms;
            ExportAreasCheckBox.IsChecked = ExportParams.areas;
            ExportGridsCheckBox.IsChecked = ExportParams.grids;
            // Hosts that always export lines get this box checked whatever the stored flag says.
            ExportLinesCheckBox.IsChecked = ExportParams.lines || HostApp.IsPluginAlwaysExportLines(cadHostId);
            // Enum values are used directly as combo indices; FillExportParamsFromForm casts the
            // index back the same way.
            ExportModelTypeBox.SelectedIndex = (int)ExportParams.export_type;
            CurveTriangulationComboBox.SelectedIndex = (int)ExportParams.Triangulation_Quality;
            ExportPointCloudCheckBox.IsChecked = ExportParams.point_cloud;

            VisualSettings visualSettings = VisualSettings.GetByHost(cadHostId, ExportParams.file_descrip);

            if (HostApp.IsPluginSupportAdditionalPropertySets(cadHostId))
            {
                ExternalPropertySets.Clear();

                foreach (var set in GetAdditionalProperySets(ExportParams))
                {
                    ExternalPropertySets.Add(set);
                }

                // When the key is absent, selectedPath stays null. When the saved path matches no
                // entry, FirstOrDefault yields null and nothing is selected.
                ExportParams.settings_dictionary.TryGetValue("EXTERNAL_PROPERTY_SET", out var selectedPath);
                if (selectedPath != null)
                {
                    AdditionalPropertySetsComboBox.SelectedItem = ExternalPropertySets.FirstOrDefault(p => p.Path == selectedPath);
                }
                else if (ExternalPropertySets.Any())
                {
                    // Falls back to the first entry, which is ExternalPropertySet.None because
                    // GetAdditionalProperySets always prepends it.
                    AdditionalPropertySetsComboBox.SelectedItem = ExternalPropertySets.First();
                }
                
            }

            if (!HostApp.IsPluginSupportExportViewSelection(cadHostId))
            {
                ViewsComboBox.Visibility = Visibility.Collapsed;
            }

            // For import plugins, or hosts that always need a view, 3D export is forced on and
            // hidden, and the view selector is moved flush left.
            if (HostApp.IsImportPlugin(cadHostId) || HostApp.IsPluginAlwaysNeedExportViewSelection(cadHostId))
            {
                OptionExportModel3d.IsChecked = true;
                OptionExportModel3d.Visibility = Visibility.Collapsed;
                SelectViewText.Content = PellaTia.Resources.SelectView;
                SelectViewText.Padding = new Thickness(0,0,0,0);
                var viewsMargin = ViewsComboBox.Margin;
                viewsMargin.Left = 0;
                ViewsComboBox.Margin = viewsMargin;
                ExportOptionsBlock.Margin = new Thickness(0,0,0,0);
            }
            
            if (cadHostId == HostApp.Id.Autocad)
            {
                ExportTexturesCheckBox.Content = PellaTia.Resources.ImportTextures;
            }
            
            OptionsSelect3dModels.Visibility = visualSettings.OptionsSelect3dModels;
            SheetsBlock.Visibility = visualSettings.SheetsBlockVisibility;
            CurveTriangulationBlock.Visibility = visualSettings.CurveTriangulationBlockVisibility;
            ExportViewpointsCheckBox.Visibility = visualSettings.ViewpointsCheckBoxVisibility;
            ExportRoomsCheckBox.Visibility = visualSettings.RoomsCheckBoxVisibility;
            ExportAreasCheckBox.Visibility = visualSettings.AreasCheckBoxVisibility;
            ExportGridsCheckBox.Visibility = visualSettings.GridsCheckBoxVisibility;
            LinesOptionsBlock.Visibility = visualSettings.LinesBlockVisibility;
            ExportLinesCheckBox.Visibility = visualSettings.LinesCheckBoxVisibility;
            LinesRadioGroupBlock.Visibility = visualSettings.LinesRadioGroupVisibility;
            
            // With the lines checkbox hidden, the radio group gets a left margin of 5.
            if (visualSettings.LinesCheckBoxVisibility == Visibility.Collapsed)
            {
                var linesMargin = LinesRadioGroupBlock.Margin;
                linesMargin.Left = 5;
                LinesRadioGroupBlock.Margin = linesMargin;
            }
            
            ExportTexturesCheckBox.Visibility = visualSettings.TexturesCheckBoxVisibility;
            ExportModelType.Visibility = visualSettings.ExportModelViaIfc;
            AdditionalPropertySetsBlock.Visibility = visualSettings.AdditionalPropertySets;

            // This must come after the visualSettings assignment of textures visibility, which
            // would otherwise show the box again for point-cloud imports.
            if (args.IsPointCloudImport)
                ExportTexturesCheckBox.Visibility = Visibility.Collapsed;

            PointCloudBlock.Visibility = visualSettings.PointCloudBlockVisibility;
            // A distance of 0 is treated as unset and selects index 1; any other value selects the
            // closest preset index.
            ExportPointCloudQualityComboBox.SelectedIndex = ExportParams.pointCloudDistance == 0
                ? 1
                : PointCloudDistance.GetClosestDistanceIndex(ExportParams.pointCloudDistance);
            
            // Any mode other than True2d, including null, selects the compatibility option.
            if (ExportParams.LinesExportMode == LinesExportMode.True2d)
                LinesTrueOption.IsChecked = true;
            else
                LinesCompatibilityOption.IsChecked = true;
            
            // FakeViews is passed by ref so the helper can replace it; FillExportParamsFromForm
            // falls back to it when ExportViewsAndWorksets is null.
            OptionsTabs.SetupViewsComboBox(ref FakeViews, ExportViewsAndWorksets, args.ExportViews, ExportParams, "{3D}", ViewsComboBox);
            if (_firstSessionOpen)
            {
                SetupOptionsBlockVisual();
                SetupAdvancedOptions(cadHostId);
                _firstSessionOpen = false;
            }
        }

        /// <summary>
        /// Splits the semicolon-separated PROPERTY_SET_PATHS value into entries after a leading
        /// None. For example, "a.xml;b.xml" gives None, a.xml, b.xml. A null descriptor or an empty
        /// value gives just None, and an empty segment becomes an entry with an empty path.
        /// </summary>
        private static List<ExternalPropertySet> GetAdditionalProperySets(ExportParams exportParams)
        {
            var propertySetPathsString = exportParams.file_descrip?.GetDesc("PROPERTY_SET_PATHS");
            if (string.IsNullOrEmpty(propertySetPathsString))
            {
                return [ ExternalPropertySet.None ];
            }

            return propertySetPathsString.Split(';').Select(p => new ExternalPropertySet(p)).Prepend(ExternalPropertySet.None).ToList();
        }
        
        private void SetupAdvancedOptions(HostApp.Id cadHostId)
        {
            // Hosts without an entry get the block hidden and leave _advancedImportOptions unset;
            // options flagged SchedulerOnly are dropped.
            if (AdvancedPublishOptions.AdvancedImportOptionsByHostAppId.TryGetValue(cadHostId,
                    out IReadOnlyList<AdvancedPublishOption>? advancedPublishOptions))
            {
                _advancedImportOptions = advancedPublishOptions.Where(p => !p.SchedulerOnly).ToList();
                AdvancedOptionsBlock.Visibility = Visibility.Visible;
            }
            else
            {
                AdvancedOptionsBlock.Visibility = Visibility.Collapsed;
            }
        }


        /// <summary>
        /// Places the visible children left to right, top to bottom, so hidden ones leave no gaps.
        /// With 3 columns and 5 visible children, the cells are (0,0), (0,1), (0,2), (1,0) and
        /// (1,1). First-row items lose their top margin. Because this runs only on the first Show,
        /// later visibility changes are not re-laid out.
        /// </summary>
        private void SetupOptionsBlockVisual()
        {
            int colCount = ExportOptionsCheckBoxBlock.ColumnDefinitions.Count;
            int colIndex = 0;
            int rowIndex = 0;
            foreach (var control in ExportOptionsCheckBoxBlock.Children.OfType<FrameworkElement>())
            {
                if (control.Visibility == Visibility.Visible)
                {
                    if (rowIndex == 0)
                    {
                        var margin = control.Margin;
                        margin.Top = 0;
                        control.Margin = margin;
                    }

                    Grid.SetRow(control, rowIndex);
                    Grid.SetColumn(control, colIndex);

                    ++colIndex;
                    if (colIndex >= colCount)
                    {
                        colIndex = 0;
                        ++rowIndex;
                    }
                }
            }

            // Both counters are still zero only when no visible child was placed, so the empty
            // grid is collapsed.
            if (rowIndex == 0 && colIndex == 0)
                ExportOptionsCheckBoxBlock.Visibility = Visibility.Collapsed;
        }
        
        /// <summary>
        /// Requests views only once, while none are loaded and the drop-down is actually open.
        /// ExportOptions_WindowClosed is passed along as the completion Action.
        /// </summary>
        private void ViewComboBox_DropDownOpened(object sender, EventArgs e)
        {
            var comboBox = sender as ComboBox;
            if (comboBox == null) { return; }
            if (ExportViewsAndWorksets != null) { return; }
            if (!comboBox.IsDropDownOpen) { return; }

            ViewsNotBusy = false;
            RequestViewsUpdate?.Invoke(comboBox, ExportParams, ExportOptions_WindowClosed);
        }

        /// <summary>
        /// The owner assigns these hooks; they start as null! and are invoked with ?. so an
        /// unassigned hook does nothing.
        /// </summary>
        internal delegate void RequestLinksUpdateDelegate(string viewName);
        internal Action<ComboBox, ExportParams, Action> RequestViewsUpdate = null!;
        internal Action<IExportParamsHolder> RequestSheetsUpdate = null!;
        internal RequestLinksUpdateDelegate RequestLinksUpdate = null!;
        internal ExportNightViewsAndWorksets ExportViewsAndWorksets = null!;
        internal ExportNightViewsAndWorksets? FakeViews = null!;
        private IReadOnlyList<AdvancedPublishOption> _advancedImportOptions;

        private string initialTitleContent;

        /// <summary>
        /// An unchecked or indeterminate (null) checkbox counts as false. The view name and uuid
        /// are reset to null, then taken from the selected index of whichever views list exists, so
        /// the combo order must match that list.
        /// </summary>
        internal void FillExportParamsFromForm()
        {
            ExportParams.model3d = OptionExportModel3d.IsChecked ?? false;
            ExportParams.render_appearance = ExportTexturesCheckBox.IsChecked ?? false;
            ExportParams.sheets = ExportSheetsCheckBox.IsChecked ?? false;
            ExportParams.views = ExportViewpointsCheckBox.IsChecked ?? false;
            ExportParams.rooms = ExportRoomsCheckBox.IsChecked ?? false;
            ExportParams.areas = ExportAreasCheckBox.IsChecked ?? false;
            ExportParams.grids = ExportGridsCheckBox.IsChecked ?? false;
            ExportParams.lines = ExportLinesCheckBox.IsChecked ?? false;
            ExportParams.export_type = (vim.ExportType) ExportModelTypeBox.SelectedIndex;
            ExportParams.Triangulation_Quality = (ExportParams.TriangQual) CurveTriangulationComboBox.SelectedIndex;
            // Levels are always exported, whatever the form shows.
            ExportParams.levels = true;
            ExportParams.point_cloud = ExportPointCloudCheckBox.IsChecked ?? false;
            ExportParams.pointCloudDistance =
                PointCloudDistance.GetByIndex(ExportPointCloudQualityComboBox.SelectedIndex);
            ExportParams.view = null;
            ExportParams.view_uuid = null;
            if (ViewsComboBox.Items.Count > 0 && ViewsComboBox.SelectedIndex >= 0)
            {
                var exportViewsAndWorksets = (ExportViewsAndWorksets ?? FakeViews)!;
                ExportParams.view = exportViewsAndWorksets.views[ViewsComboBox.SelectedIndex].name;
                ExportParams.view_uuid = exportViewsAndWorksets.views[ViewsComboBox.SelectedIndex].uuid;
            }
            ExportParams.show_editor = DevelopementShowEditorCheckBox.IsChecked ?? false;
            ExportParams.show_do_import = DevelopementShowDoImportCheckBox.IsChecked ?? false;

            // The dictionary is created if missing. The property-set key is stored only when the
            // block is visible and the selection has a non-empty path; otherwise it is removed, so
            // choosing None clears a saved choice.
            ExportParams.settings_dictionary ??= new Dictionary<string, string>();
            if (AdditionalPropertySetsBlock.Visibility == Visibility.Visible &&
                AdditionalPropertySetsComboBox.SelectedItem is ExternalPropertySet { Path: { } path } externalPropertySet &&
                !string.IsNullOrEmpty(path))
            {
                ExportParams.settings_dictionary["EXTERNAL_PROPERTY_SET"] = externalPropertySet.Path;
            }
            else
            {
                if (ExportParams.settings_dictionary.ContainsKey("EXTERNAL_PROPERTY_SET"))
                    ExportParams.settings_dictionary.Remove("EXTERNAL_PROPERTY_SET");
            }

            // When lines are off, the mode is null and the radio state is ignored.
            if (ExportParams.lines)
                ExportParams.LinesExportMode = LinesTrueOption.IsChecked == true ? LinesExportMode.True2d : LinesExportMode.CompatibilityMode;
            else
                ExportParams.LinesExportMode = null;
        }

        /// <summary>
        /// Works only while a reply is still pending.
        /// </summary>
        private void SelectSheetsButton_Click(object sender, EventArgs e)
        {
            if (Answer == null) { return; }
            RequestSheetsUpdate?.Invoke(this);
        }

        /// <summary>
        /// Copying and nulling Answer before saving means a re-entrant close triggered by the
        /// callback finds it already null and does nothing.
        /// </summary>
        internal void ExportOptions_WindowClosed()
        {
            if (Answer != null)
            {
                var localAnswer = Answer;
                Answer = null;
                FillExportParamsFromForm();
                localAnswer(OptionsTabs.ExportOptionsStatus.Close, ExportParams);
            }
        }

        /// <summary>
        /// Relink replies without reading the form and passes null instead of parameters.
        /// </summary>
        private void ChangeLinkedProjectButton_Click(object sender, EventArgs e)
        {
            if (Answer != null)
            {
                var localAnswer = Answer;
                Answer = null;
                localAnswer(OptionsTabs.ExportOptionsStatus.Relink, null);
            }
        }

        /// <summary>
        /// Cancel still saves the form state into ExportParams and hands it back.
        /// </summary>
        private void CancelButton_Click(object sender, EventArgs e)
        {
            if (Answer != null)
            {
                var localAnswer = Answer;
                Answer = null;
                FillExportParamsFromForm();
                localAnswer(OptionsTabs.ExportOptionsStatus.Cancel, ExportParams);
            }
        }

        /// <summary>
        /// Only OK calls updateProductInfo(false), and it does so after the form is saved and
        /// before answering.
        /// </summary>
        private void OkButton_Click(object sender, EventArgs e)
        {
            if (Answer != null)
            {
                var localAnswer = Answer;
                Answer = null;
                FillExportParamsFromForm();
                ExportParams.updateProductInfo(false);
                localAnswer(OptionsTabs.ExportOptionsStatus.Ok, ExportParams);
            }
        }

        /// <summary>
        /// Reformats the text in the current UI culture. A failed parse leaves 0, so invalid text
        /// becomes "0"; in en-US, "1,234.5" becomes "1234.5".
        /// </summary>
        private void Coordinate_LostFocus(object sender, RoutedEventArgs e)
        {
            var textBox = e.Source as TextBox;
            if (textBox == null)
                return;
            double.TryParse(textBox.Text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentUICulture, out double val);
            textBox.Text = val.ToString(CultureInfo.CurrentUICulture);
        }
        private void DevelopementOptionsButton_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Opens a modal window with the host's filtered options list and the current parameters.
        /// </summary>
        private void AdvancedOptionButton_OnClick(object sender, RoutedEventArgs e)
        {
            var wnd = new AdvancedPublishOptionsWindow();
            wnd.Setup(_advancedImportOptions, ExportParams);
            wnd.ShowDialog();
        }

        /// <summary>
        /// linkStates is replaced only when the dialog returns true; false or null leaves it
        /// unchanged.
        /// </summary>
        private void ModelSelection_OnClick(object sender, RoutedEventArgs e)
        {
            var wnd = new ModelsWindow(cadMergeData, ExportParams);
            if (wnd.ShowDialog() ?? false)
            {
                ExportParams.linkStates = wnd.selectedModels;
            }
        }
    }
}
