/*
 * Edits the schedule and export options of a scheduled ("night") job and sends the outcome back
 * through a single callback. Show copies an ImportLocalLocation and its ExportParams into the
 * controls, and picks which blocks are visible from the host application id. ActualizeNightParams
 * copies the controls back into the same objects. The OK, Cancel, change and window-closed paths
 * each take the stored Answer delegate, clear it, and call it once. The ExportParams property and
 * both worker methods go through night_params, so Show must run before any of them.
 */
using amazon.lib;
using Evvirel;
using DorviLin;
using BribeRo.Tabs.Overrides;
using SharedGui;
using SharedGui.CustomControls;
using SharedGui.Helpers;
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using vim;
using vimexp;
using TextureNames = SharedGui.Helpers.Textures.TextureNames;
using SharedGui.Scheduler.Windows;
using Window = System.Windows.Window;
using CheckBox = System.Windows.Controls.CheckBox;

namespace BribeRo.Tabs
{
    public partial class NightTab : UserControl, IExportParamsHolder, INotifyPropertyChanged
    {
        /// <summary>
        /// ok is true for OK and for change, false for Cancel and null when the window closes;
        /// relink is true only on the change path, which passes null params.
        /// </summary>
        public delegate void NightAnswerDelegate(bool? ok, ImportLocalLocation night_params, bool relink);
        /// <summary>
        /// Set by Show and cleared by whichever handler answers first, so later clicks or a later
        /// close do nothing until Show runs again.
        /// </summary>
        internal NightAnswerDelegate Answer;

        /// <summary>
        /// Input bundle for Show; the enable flags let the caller disable the 3D, sheets and
        /// viewpoint checkboxes regardless of saved values.
        /// </summary>
        internal class ShowNightArgs
        {
            private DorviLin.AppCadMirrorClient _appCad = null;
            public DorviLin.AppType AppType;
            /// <summary>
            /// Setting appCad also sets AppType from its config, or to Unknown when null; AppType
            /// can still be assigned directly, and Show reads only AppType.
            /// </summary>
            public DorviLin.AppCadMirrorClient appCad { get { return _appCad; } set { _appCad = value; AppType = value != null ? _appCad.config.type : DorviLin.AppType.Unknown; } }
            public vim.CadMergeData cadMergeData = null;
            public string exportTo;
            public vim.ImportLocalLocation night_params;
            public bool isLocal;
            public vim.ExportNightViewsAndWorksets exportNightViewsAndWorksets;
            public bool enable3d;
            public bool enable2d;
            public bool enableView;
            public bool isPointCloudImport;
        }

        /// <summary>
        /// Short file label shown for the CAD source; Show fills it only for hosts that take the
        /// file-and-units path.
        /// </summary>
        public static readonly DependencyProperty FilePathProperty = DependencyProperty.Register("FilePath", typeof(string), typeof(NightTab), new FrameworkPropertyMetadata("",
            FrameworkPropertyMetadataOptions.None
        ));

        /// <summary>
        /// Full path text, or one "- path" line per file when there are several; the FullFilePath
        /// getter falls back to FilePath when this is empty.
        /// </summary>
        public static readonly DependencyProperty FullFilePathProperty = DependencyProperty.Register("FullFilePath", typeof(string), typeof(NightTab), new FrameworkPropertyMetadata("",
            FrameworkPropertyMetadataOptions.None
        ));

        public static readonly DependencyProperty MultipleFilesProperty = DependencyProperty.Register("MultipleFiles", typeof(bool), typeof(NightTab), new FrameworkPropertyMetadata(false,
            FrameworkPropertyMetadataOptions.None
        ));

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string PropertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
        }

        /// <summary>
        /// Stores the value and raises PropertyChanged only when it differs by Equals; returns
        /// false and raises nothing when they are equal.
        /// </summary>
        protected virtual bool Set<T>(ref T field, T value, [CallerMemberName] string PropertyName = null)
        {
            if (Equals(field, value))
            {
                return false;
            }
            field = value;
            OnPropertyChanged(PropertyName);
            return true;
        }

        /// <summary>
        /// Job settings received in Show; controls are read from it and written back into the same
        /// object, which is then passed to Answer.
        /// </summary>
        private ImportLocalLocation night_params;
        /// <summary>
        /// Whether bit 0x80 of days_of_week was already set before Show set it; night_ok_Click
        /// records a statistic only when it was not.
        /// </summary>
        private bool night_prevEnabled;
        
        /// <summary>
        /// Filled by SetupAdvancedOptions when the host has advanced options;
        /// AdvancedOptionsButton_OnClick passes it to the dialog.
        /// </summary>
        private IReadOnlyList<vimexp.AdvancedPublishOption> _advancedImportOptions;
        
        public vim.CadMergeData cadMergeData { get; set; } = null;

        /// <summary>
        /// Proxies night_params.export_params, so it throws until Show has assigned night_params.
        /// </summary>
        public ExportParams ExportParams
        {
            get => night_params.export_params;
            set => night_params.export_params = value;
        }

        /// <summary>
        /// Hands back control for relinking, with no params and no copy of the control values.
        /// </summary>
        private void night_button_change_Click(object sender, EventArgs e)
        {
            if (Answer != null)
            {
                NightAnswerDelegate verify = Answer;
                Answer = null;
                verify(true, null, true);
            }
        }

        /// <summary>
        /// Cancel still writes control values into night_params before answering, so the caller
        /// receives the edited object with ok = false.
        /// </summary>
        private void night_cancel_Click(object sender, RoutedEventArgs e)
        {
            if (Answer != null)
            {
                NightAnswerDelegate verify = Answer;
                Answer = null;

                ActualizeNightParams();

                verify(false, night_params, false);
            }
        }

        /// <summary>
        /// Called from outside when the hosting window closes; answers with ok = null only if no
        /// button has answered already.
        /// </summary>
        internal void night_WindowClosed()
        {
            if (Answer != null)
            {
                NightAnswerDelegate verify = Answer;
                Answer = null;

                ActualizeNightParams();

                verify(null, night_params, false);
            }
        }

        private void ConfigureWorksets_Click(object sender, RoutedEventArgs e)
        {
            // The dialog gets the current selection, the load type and the full workset list of
            // the linked project.
            WorksetsWindow worksetsWindow = new WorksetsWindow(ExportParams.night_worksets, ExportParams.worksets_load_type, ExportViewsAndWorksets.worksets);
            // The owner window drops Topmost so the modal dialog is not covered by it; it is set
            // back only when the debug Topmost flag is on.
            Window.GetWindow(this).Topmost = false;
            bool topmost = ralveto.Utils.Debug.Topmost;

            if (topmost)
            {
                worksetsWindow.Topmost = true;
            }

            worksetsWindow.ShowDialog();

            // The selection is applied only when the dialog was not cancelled and returned at
            // least one workset; an empty result keeps the old selection.
            if (!worksetsWindow.IsCancel)
            {
                if (worksetsWindow.NightWorksets?.Any() == true)
                {
                    ExportParams.SetWorksets(worksetsWindow.NightWorksets, (int)worksetsWindow.WorksetsLoadType);
                }
            }

            if (topmost == true)
            {
                Window.GetWindow(this).Topmost = true;
            }
        }

        /// <summary>
        /// Copies every control back into night_params and its ExportParams; used by OK, Cancel and
        /// window close before they answer.
        /// </summary>
        private void ActualizeNightParams()
        {
            ExportParams.night_sync_with_central = true;
            ExportParams.model3d = OptionExportModel3d.IsChecked ?? false;
            // The texture combo box is shown only on the civil branch of Show; elsewhere the
            // single textures checkbox decides.
            if (TexturesBlock.Visibility == Visibility.Visible)
            {
                // Any choice except None turns render_appearance on; only AppearanceAssets also
                // sets SaveAppearanceTextures, so VisualMaterials means appearance on with the
                // flag cleared.
                ExportParams.render_appearance = TextureNames.None.CompareTo(TexturesComboBox.SelectedItem) != 0;
                if (TextureNames.AppearanceAssets.CompareTo(TexturesComboBox.SelectedItem) == 0)
                    ExportParams.exportFlags |= ExportParams.ExportFlags.SaveAppearanceTextures;
                else
                    ExportParams.exportFlags &= ~ExportParams.ExportFlags.SaveAppearanceTextures;
            }
            else
            {
                ExportParams.render_appearance = ExportTexturesCheckBox.IsChecked ?? false;
            }
            ExportParams.sheets = SheetsCheckBox.IsChecked ?? false;
            ExportParams.views = ExportViewpointsCheckBox.IsChecked ?? false;
            ExportParams.rooms = ExportRoomsCheckBox.IsChecked ?? false;
            ExportParams.areas = ExportAreasCheckBox.IsChecked ?? false;
            ExportParams.grids = ExportGridsCheckBox.IsChecked ?? false;
            ExportParams.lines = ExportLinesCheckBox.IsChecked ?? false;
            // Ensures the dictionary exists before the language code may be written into it at the
            // end of this method.
            ExportParams.settings_dictionary ??= new Dictionary<string, string>();

            if (ExportParams.lines)
            {
                // The line mode is kept only while lines are exported; when they are not it is
                // reset to null, and Show then selects the compatibility radio button.
                ExportParams.LinesExportMode = (LinesTrueOption.IsChecked ?? false) ? vim.LinesExportMode.True2d : vim.LinesExportMode.CompatibilityMode;
            }
            else
            {
                ExportParams.LinesExportMode = null;
            }

            ExportParams.levels = true;
            ExportParams.point_cloud = PointCloudCheckBox.IsChecked ?? false;
            // The combo index is converted to a distance here, and Show converts back with
            // GetClosestDistanceIndex, so a saved distance shows as its nearest entry.
            ExportParams.pointCloudDistance = PointCloudDistance.GetByIndex(PointCloudQualityComboBox.SelectedIndex);
            night_params.commit = night_cloud.IsChecked ?? false;

            // Days of week
            if (schedulePicker.cbMonday.IsChecked ?? false)
                night_params.days_of_week |= 0x02;
            else
                night_params.days_of_week &= ~0x02;
            // Each day owns one bit: Sunday 0x01, Monday 0x02 up to Saturday 0x40; every day's bit
            // is set or cleared, leaving 0x80 and higher bits unchanged.
            if (schedulePicker.cbTuesday.IsChecked ?? false)
                night_params.days_of_week |= 0x04;
            else
                night_params.days_of_week &= ~0x04;
            if (schedulePicker.cbWednesday.IsChecked ?? false)
                night_params.days_of_week |= 0x08;
            else
                night_params.days_of_week &= ~0x08;
            if (schedulePicker.cbThursday.IsChecked ?? false)
                night_params.days_of_week |= 0x10;
            else
                night_params.days_of_week &= ~0x10;
            if (schedulePicker.cbFriday.IsChecked ?? false)
                night_params.days_of_week |= 0x20;
            else
                night_params.days_of_week &= ~0x20;
            if (schedulePicker.cbSaturday.IsChecked ?? false)
                night_params.days_of_week |= 0x40;
            else
                night_params.days_of_week &= ~0x40;
            if (schedulePicker.cbSunday.IsChecked ?? false)
                night_params.days_of_week |= 1;
            else
                night_params.days_of_week &= ~1;

            // Time of day
            int hours;
            // A failed parse leaves 0, which is clamped to 1; the value is treated as a 12-hour
            // clock hour.
            int.TryParse(schedulePicker.tbHours.Text, out hours);
            if (hours < 1)
                hours = 1;
            if (hours > 12)
                hours = 12;
            // 12 maps to 0 before the PM offset, so 12 AM becomes 0:00 and 12 PM becomes 12:00;
            // for example "7" with PM visible gives 19.
            if (hours == 12)
                hours = 0;
            // AM or PM is read from which label is visible, not from a separate flag.
            if (schedulePicker.night_pm.Visibility == Visibility.Visible)
                hours += 12;

            int minutes;
            // A failed parse leaves 0; values outside 0..59 are clamped, so "75" is stored as 59.
            int.TryParse(schedulePicker.tbMinutes.Text, out minutes);
            if (minutes < 0)
                minutes = 0;
            if (minutes > 59)
                minutes = 59;

            var time = new TimeSpan(hours, minutes, 0);
            // Stored as TimeSpan ticks from midnight; Show reads it back with new TimeSpan(ticks).
            night_params.time_of_day = time.Ticks;

            // Setup 3d view & workset
            ExportParams.view = null;
            // The view is chosen by index into ExportViewsAndWorksets.views, so the combo items
            // must be in the same order as that list; with no selection the view stays null.
            if (night_views.Items.Count > 0 && night_views.SelectedIndex >= 0)
            {
                ExportParams.view = ExportViewsAndWorksets.views[night_views.SelectedIndex].name;
                ExportParams.view_uuid = ExportViewsAndWorksets.views[night_views.SelectedIndex].uuid;
            }

            // Without a workset list the selection is cleared; with one, a missing or empty
            // selection or load type 0 is rebuilt from the worksets marked open, and any other
            // saved selection is kept.
            if (ExportViewsAndWorksets?.worksets == null || ExportViewsAndWorksets.worksets.Count == 0)
            {
                ExportParams.night_worksets = null;
            }
            else if (ExportParams.night_worksets == null || ExportParams.night_worksets.Count == 0 || ExportParams.worksets_load_type == 0)
            {
                ExportParams.night_worksets = new List<ExportWorkset>();
                foreach (vim.ExportWorkset workset in ExportViewsAndWorksets.worksets)
                {
                    if (workset.open)
                    {
                        ExportParams.night_worksets.Add(
                            new ExportWorkset()
                            {
                                uuid = workset.uuid,
                                name = workset.name,
                                open = workset.open
                            });
                    }
                }
            }

            // License
            ExportParams.night_license = (night_license_bim360.IsChecked ?? false) ? ExportParams.LicenseType.BIM360 : ExportParams.LicenseType.AdLM;

            // The units combo is visible only for the pds host, and its index is stored directly
            // as the units value.
            if (units_comboBox.Visibility == Visibility.Visible)
            {
                this.ExportParams.units = units_comboBox.SelectedIndex;
            }

            if (RevitLanguageBlock.Visibility == Visibility.Visible)
            {
                // Written only when the language block is visible; Show reads this key first when
                // it restores the language.
                ExportParams.settings_dictionary["REVIT_LANGUAGE_CODE"] = SelectedRevitLanguage;
            }
        }

        public NightTab()
        {
            InitializeComponent();
            // Lets the tab size itself to its content in both width and height.
            SizeToContentTabOverride.ApplyTo(this, SizeToContent.WidthAndHeight);
        }

        internal void Show(ShowNightArgs args, NightAnswerDelegate answer)
        {
            // Refreshes the point-cloud quality names before the combo index is set further down.
            PointCloudDistance.UpdateNames();

            var hostAppId = Converters.HostAppId(args.AppType);
            Answer = answer;

            night_params = args.night_params;

            if (vim.HostApp.IsPluginSupportLanguages(hostAppId))
            {
                string savedLang = string.Empty;
                // The saved language is taken from settings_dictionary first, then from the file
                // description, then from the current UI language mapped to its id.
                this.ExportParams.settings_dictionary?.TryGetValue("REVIT_LANGUAGE_CODE", out savedLang);
                if (string.IsNullOrEmpty(savedLang))
                {
                    savedLang = this.ExportParams.file_descrip.GetDesc("REVIT_LANGUAGE_CODE");
                }

                this.SelectedRevitLanguage = string.IsNullOrEmpty(savedLang)
                        ? Languages.LanguageToRevitIdDictionary[Languages.CurrentEvvirelLanguage]
                        : savedLang;
            }

            var isPluginSupportExportViewSelection = vim.HostApp.IsPluginSupportExportViewSelection(hostAppId);
            bool isSupportSelect3dModels = vim.HostApp.IsSupportSelect3dModels(hostAppId);

            if (!isPluginSupportExportViewSelection)
            {
                night_page_view.Visibility = Visibility.Collapsed;
            }
            // The workset page is shown only for the Navisworks host id, whatever the other host
            // flags say.
            night_page_workset.Visibility = (hostAppId == HostApp.Id.Navisworks) ? Visibility.Visible : Visibility.Collapsed;

            LinkedProjectNameLabel.Text = args.exportTo;

            night_prevEnabled = ((night_params.days_of_week & 0x80) != 0);
            // Bit 0x80 is set on every Show, so saving from this tab always keeps it, even after
            // Cancel or close.
            night_params.days_of_week |= 0x80;

            ExportViewsAndWorksets = args.exportNightViewsAndWorksets;

            // Saved values are ANDed with the enable flags, so a disabled option always shows
            // unchecked and is saved as false by ActualizeNightParams.
            OptionExportModel3d.IsChecked = args.enable3d && ExportParams.model3d;
            OptionExportModel3d.IsEnabled = args.enable3d;
            ExportTexturesCheckBox.IsChecked = ExportParams.render_appearance;
            SheetsCheckBox.IsChecked = args.enable2d && ExportParams.sheets;
            SheetsCheckBox.IsEnabled = args.enable2d;
            ExportViewpointsCheckBox.IsChecked = args.enableView && ExportParams.views;
            if (!args.enableView)
            {
                ExportViewpointsCheckBox.IsEnabled = false;
            }
            ExportRoomsCheckBox.IsChecked = ExportParams.rooms;
            ExportAreasCheckBox.IsChecked = ExportParams.areas;
            ExportGridsCheckBox.IsChecked = ExportParams.grids;
            // Lines appear checked for hosts that always export them, even when the saved value is
            // false.
            ExportLinesCheckBox.IsChecked = ExportParams.lines || HostApp.IsPluginAlwaysExportLines(hostAppId);

            if (ExportParams.LinesExportMode == vim.LinesExportMode.True2d)
            {
                LinesTrueOption.IsChecked = true;
            }
            else
            {
                LinesCompatibilityOption.IsChecked = true;
            }

            PointCloudCheckBox.IsChecked = ExportParams.point_cloud;

            // Per-host visibility is applied first; later code overrides parts of it, such as the
            // point-cloud block for point-cloud imports.
            var settings = VisualSettings.GetByHost(hostAppId);

            SheetsBlock.Visibility = settings.SheetsBlockVisibility;
            OptionsSelect3dModels.Visibility = settings.OptionsSelect3dModels;
            ExportViewpointsCheckBox.Visibility = settings.ViewpointsCheckBoxVisibility;
            ExportRoomsCheckBox.Visibility = settings.RoomsCheckBoxVisibility;
            ExportAreasCheckBox.Visibility = settings.AreasCheckBoxVisibility;
            ExportGridsCheckBox.Visibility = settings.GridsCheckBoxVisibility;
            LinesOptionsBlock.Visibility = settings.LinesBlockVisibility;
            ExportLinesCheckBox.Visibility = settings.LinesCheckBoxVisibility;
            LinesRadioGroupBlock.Visibility = settings.LinesRadioGroupVisibility;

            if (vim.HostApp.IsImportPlugin(hostAppId))
            {
                FirstLinesImageWithPopup.PopupText = PellaTia.Resources.LinesImportSubPopupText;
                SecondLinesImageWithPopup.PopupText = PellaTia.Resources.LinesImportSubPopupText;
            }

            // With the lines checkbox hidden, the radio group's left margin is set to 5 so it does
            // not keep the checkbox's indent.
            if (settings.LinesCheckBoxVisibility == Visibility.Collapsed)
            {
                var margin = LinesRadioGroupBlock.Margin;
                margin.Left = 5.0;
                LinesRadioGroupBlock.Margin = margin;
            }

            PointCloudBlock.Visibility = settings.PointCloudBlockVisibility;
            RevitLanguageBlock.Visibility = settings.RevitLanguageBlockVisibility;
            PointCloudQualityComboBox.SelectedIndex = PointCloudDistance.GetClosestDistanceIndex(ExportParams.pointCloudDistance);

            if (args.isPointCloudImport)
            {
                PointCloudBlock.Visibility = Visibility.Visible;
            }

            night_cloud.IsChecked = night_params.commit;

            if (args.isLocal)
            {
                night_cloud.Visibility = Visibility.Collapsed;
            }

            // Days of week
            schedulePicker.cbMonday.IsChecked = ((night_params.days_of_week & 0x02) != 0);
            schedulePicker.cbTuesday.IsChecked = ((night_params.days_of_week & 0x04) != 0);
            schedulePicker.cbWednesday.IsChecked = ((night_params.days_of_week & 0x08) != 0);
            schedulePicker.cbThursday.IsChecked = ((night_params.days_of_week & 0x10) != 0);
            schedulePicker.cbFriday.IsChecked = ((night_params.days_of_week & 0x20) != 0);
            schedulePicker.cbSaturday.IsChecked = ((night_params.days_of_week & 0x40) != 0);
            schedulePicker.cbSunday.IsChecked = ((night_params.days_of_week & 0x01) != 0);

            // Time of day
            var time = new TimeSpan(night_params.time_of_day);
            schedulePicker.tbMinutes.Text = time.Minutes.ToString();
            int hours = time.Hours;
            // Converts the 24-hour value back to the 12-hour picker: 0 shows as 12 AM, 13 as 1 PM
            // and 12 as 12 PM; TimeSpan.Hours ignores whole days.
            if (hours < 12)
            {
                schedulePicker.night_am.Visibility = Visibility.Visible;
                schedulePicker.night_pm.Visibility = Visibility.Collapsed;
            }
            else
            {
                schedulePicker.night_am.Visibility = Visibility.Collapsed;
                schedulePicker.night_pm.Visibility = Visibility.Visible;
                hours = hours - 12;
            }
            if (hours == 0)
                hours = 12;
            schedulePicker.tbHours.Text = hours.ToString();

            // Fills the night_views combo from the view list; FakeViews is passed by ref, so this
            // call can replace it.
            OptionsTabs.SetupViewsComboBox(
                ref FakeViews,
                ExportViewsAndWorksets,
                args.exportNightViewsAndWorksets, 
                ExportParams,
                "evvirel scheduler",
                night_views);

            // Hosts that take the CAD-file layout; the range check depends on the numeric order of
            // the HostApp.Id values between ovipsurek and ovipkondor, inclusive.
            bool useAppCad = hostAppId == HostApp.Id.spm || hostAppId == HostApp.Id.pds || hostAppId == HostApp.Id.civil || hostAppId == HostApp.Id.accaCmd ||
              hostAppId >= HostApp.Id.ovipsurek && hostAppId <= HostApp.Id.ovipkondor;
            if (useAppCad)
            {
                FileAndUnitsGrid.Visibility = Visibility.Visible;

                // Multiple files are stored in one string joined by Path.PathSeparator; for
                // example "a\x.dwg;b\y.dwg" shows "x.dwg; y.dwg" with one "- " line per full path.
                if (night_params.cad_file_path.Contains(Path.PathSeparator))
                {
                    MultipleFiles = true;
                    var filePaths = night_params.cad_file_path.Split(Path.PathSeparator);
                    FilePath = string.Join("; ", filePaths.Select(Path.GetFileName));
                    FullFilePath = string.Join("\n", filePaths.Select(path => $"- {path}"));
                }
                else
                {
                    MultipleFiles = false;
                    // A single path shows as name plus full path, for example "x.dwg
                    // (C:\m\x.dwg)".
                    FilePath = Path.GetFileName(night_params.cad_file_path) + " (" + night_params.cad_file_path + ")";
                    FullFilePath = night_params.cad_file_path;
                }

                if (hostAppId == vim.HostApp.Id.civil)
                {
                    ImportTextures.Visibility = Visibility.Collapsed;
                    TexturesBlock.Visibility = Visibility.Visible;

                    // Reverses the combo mapping used in ActualizeNightParams: the flag selects
                    // AppearanceAssets, appearance without it VisualMaterials, and no appearance
                    // None.
                    if (ExportParams.render_appearance)
                    {
                        if (ExportParams.exportFlags.HasFlag(ExportParams.ExportFlags.SaveAppearanceTextures))
                            TexturesComboBox.SelectedItem = TextureNames.AppearanceAssets;
                        else
                            TexturesComboBox.SelectedItem = TextureNames.VisualMaterials;
                    }
                    else
                    {
                        TexturesComboBox.SelectedItem = TextureNames.None;
                    }
                }
                else
                {
                    TexturesBlock.Visibility = Visibility.Collapsed;
                    ExportTexturesCheckBox.Visibility = ((vim.HostApp.IsPluginSupportRenderAppearence(hostAppId)) && !args.isPointCloudImport) ? Visibility.Visible : Visibility.Collapsed;
                    ExportTexturesCheckBox.IsChecked = ExportParams.render_appearance;

                    ImportTextures.Visibility = (hostAppId == vim.HostApp.Id.spm || args.isPointCloudImport) ? Visibility.Collapsed : Visibility.Visible;
                }

                // The CAD-file layout hides the 3D option, the options grid and the link row;
                // SetupOptionsBlockVisual still runs later and skips hidden children.
                OptionExportModel3d.Visibility = Visibility.Collapsed;
                ExportOptionsCheckBoxBlock.Visibility = Visibility.Collapsed;
                LinkGrid.Visibility = Visibility.Collapsed;

                // For point-cloud imports the checkbox becomes a fixed label and textures are
                // hidden.
                if (args.isPointCloudImport)
                {
                    PointCloudCheckBox.Visibility = Visibility.Collapsed;
                    PointCloudLabel.Visibility = Visibility.Visible;
                    ExportTexturesCheckBox.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                FileAndUnitsGrid.Visibility = Visibility.Collapsed;
                OptionExportModel3d.Visibility = Visibility.Visible;
                LinkGrid.Visibility = Visibility.Visible;
                ExportOptionsCheckBoxBlock.Visibility = Visibility.Visible;
                ImportTextures.Visibility = Visibility.Collapsed;

                if ((vim.HostApp.IsPluginSupportRenderAppearence(hostAppId)) && !args.isPointCloudImport)
                    ExportTexturesCheckBox.Visibility = Visibility.Visible;
                else
                    ExportTexturesCheckBox.Visibility = Visibility.Collapsed;
            }

            if (hostAppId == vim.HostApp.Id.pds)
            {
                units_comboBox.Visibility = Visibility.Visible;
                int index = ExportParams.units;
                units_comboBox.SelectedIndex = index;
            }
            else
            {
                units_comboBox.Visibility = Visibility.Collapsed;
            }

            // License
            night_license.Visibility = (hostAppId == vim.HostApp.Id.Archicad || hostAppId == vim.HostApp.Id.allplan) ? Visibility.Visible : Visibility.Collapsed;
            night_license_adlm.IsChecked = ExportParams.night_license == ExportParams.LicenseType.AdLM;
            night_license_bim360.IsChecked = ExportParams.night_license == ExportParams.LicenseType.BIM360;

            // Hosts that always need a view selection force the 3D option on and hide it,
            // overriding the values set earlier in this method.
            if (vim.HostApp.IsPluginAlwaysNeedExportViewSelection(hostAppId))
            {
                OptionExportModel3d.IsChecked = true;
                OptionExportModel3d.Visibility = Visibility.Collapsed;
            }

            // Runs after all visibility changes, because the grid layout places only the children
            // that are visible at this point.
            this.SetupOptionsBlockVisual();
            this.SetupAdvancedOptions(hostAppId);
        }
        
        private void SetupAdvancedOptions(HostApp.Id cadHostId)
        {
            // A table entry for the host both shows the block and keeps the option list for the
            // advanced dialog; without one the field gets its default and the block is hidden.
            if (AdvancedPublishOptions.AdvancedImportOptionsByHostAppId.TryGetValue(cadHostId, out _advancedImportOptions))
            {
                AdvancedOptionsBlock.Visibility = Visibility.Visible;
                return;
            }

            AdvancedOptionsBlock.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Packs visible children of the options grid row by row: with 3 columns and 4 visible
        /// boxes they land at (0,0), (0,1), (0,2) and (1,0).
        /// </summary>
        private void SetupOptionsBlockVisual()
        {
            int columnsCount = this.ExportOptionsCheckBoxBlock.ColumnDefinitions.Count;
            int currentRow = 0;
            int currentColumn = 0;

            foreach (var element in this.ExportOptionsCheckBoxBlock.Children.OfType<FrameworkElement>())
            {
                if (element.Visibility == Visibility.Visible)
                {
                    Grid.SetRow(element, currentRow);
                    Grid.SetColumn(element, currentColumn);

                    currentColumn++;
                    if (currentColumn >= columnsCount)
                    {
                        currentColumn = 0;
                        currentRow++;
                    }
                }
            }

            // Both counters still at zero means no child was visible, so the whole grid is hidden.
            if (currentRow == 0 && currentColumn == 0)
            {
                this.ExportOptionsCheckBoxBlock.Visibility = Visibility.Collapsed;
            }
        }

        private void night_ok_Click(object sender, RoutedEventArgs e)
        {
            if (Answer != null)
            {
                NightAnswerDelegate verify = Answer;
                Answer = null;

                // The statistic is recorded only when bit 0x80 was clear before Show set it.
                if (!night_prevEnabled)
                {
                    var statProps = new Dictionary<string, string>
                    {
                        ["initiator"] = "exporter" };

                    amazon.lib.Statistic.Add(StatActionType.NightOn, 0.0f, statProps);
                }

                // Control values are written into night_params before updateProductInfo and before
                // the params are handed to Answer.
                ActualizeNightParams();

                ExportParams.updateProductInfo(true);

                verify(true, night_params, false);
            }
        }

        public string FilePath
        {
            get { return (string)GetValue(FilePathProperty); }
            private set { SetValue(FilePathProperty, value); }
        }

        /// <summary>
        /// Returns the stored full path, or FilePath when none was stored.
        /// </summary>
        public string FullFilePath
        {
            get
            {
                var fullFilePath = (string)GetValue(FullFilePathProperty);
                if (!string.IsNullOrEmpty(fullFilePath))
                    return fullFilePath;
                else
                    return this.FilePath;
            }
            private set { SetValue(FullFilePathProperty, value); }
        }

        public bool MultipleFiles
        {
            get { return (bool)GetValue(MultipleFilesProperty); }
            private set { SetValue(MultipleFilesProperty, value); }
        }

        #region Language

        public string SelectedRevitLanguage
        {
            get => this.selectedRevitLanguage;
            // Goes through Set, so the binding hears a change only when the code actually differs.
            set => this.Set(ref this.selectedRevitLanguage, value);
        }

        private string selectedRevitLanguage;

        /// <summary>
        /// Reverses LanguageToRevitIdDictionary into id → display name, so a bound combo can show
        /// names while holding ids.
        /// </summary>
        public Dictionary<string, string> LanguageIds { get; } = Languages.LanguageToRevitIdDictionary
            .ToDictionary(kvp => kvp.Value, kvp => Languages.LanguageIdToLanguageDictionary[kvp.Key].DisplayName);
        #endregion

        /// <summary>
        /// Does nothing once an answer has been given; otherwise asks the subscriber to refresh
        /// sheets through this tab's ExportParams.
        /// </summary>
        private void SelectSheetsButton_Click(object sender, EventArgs e)
        {
            if (this.Answer == null)
            {
                return;
            }

            this.RequestSheetsUpdate?.Invoke(this);
        }

        #region top form

        /// <summary>
        /// Called with this tab as the IExportParamsHolder, so the handler reads and writes
        /// ExportParams through it.
        /// </summary>
        internal Action<IExportParamsHolder> RequestSheetsUpdate;
        /// <summary>
        /// Source list for the view combo and the workset dialog; ActualizeNightParams relies on
        /// its views having the same order as the combo items.
        /// </summary>
        internal vim.ExportNightViewsAndWorksets ExportViewsAndWorksets;
        internal vim.ExportNightViewsAndWorksets FakeViews;

        /// <summary>
        /// The quality combo is enabled whenever the checkbox is checked; a null state counts as
        /// unchecked.
        /// </summary>
        private void OptionExportPointCloud_Checked(object sender, RoutedEventArgs e)
        {
            var checkbox = sender as CheckBox;
            if (checkbox != null)
            {
                PointCloudQualityComboBox.IsEnabled = checkbox.IsChecked ?? false;
            }
        }

        private void SelectModelsButton_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Uses the list stored by SetupAdvancedOptions and the live ExportParams, so the dialog
        /// works on the same object that is later passed to Answer.
        /// </summary>
        private void AdvancedOptionsButton_OnClick(object sender, RoutedEventArgs e)
        {
            AdvancedPublishOptionsWindow advancedPublishOptionsWindow = new AdvancedPublishOptionsWindow();
            advancedPublishOptionsWindow.Setup(_advancedImportOptions, ExportParams);
            advancedPublishOptionsWindow.ShowDialog();
        }

        /// <summary>
        /// Replaces linkStates only when the dialog returns true; a cancel or close leaves the old
        /// selection.
        /// </summary>
        private void ModelSelection_OnClick(object sender, RoutedEventArgs e)
        {
            var window = new ModelsWindow(this.cadMergeData, this.ExportParams);
            bool? result = window.ShowDialog();
            if (result == true)
            {
                this.ExportParams.linkStates = window.selectedModels;
            }
        }

        #endregion
    }
}
