/*
 * Fills the import options form from the ExportParams passed to Show. It shows or hides blocks
 * according to what the host app supports, and on OK, Cancel or window close writes the form back
 * into _importParams and hands it to the stored Answer delegate with a status. Origin coordinates
 * are kept in feet in the params but are displayed in the linear units read from the registry, so
 * Show converts from feet and FillImportParamsFromForm converts back. Answer is nulled before it
 * is invoked, so only the first of OK, Cancel or close reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using amazon.lib;
using static BribeRo.Tabs.OptionsTabs;
using DorviLin;
using SharedGui;
using SharedGui.Helpers;
using SharedGui.Scheduler;
using vim;
using vimexp;

namespace BribeRo.Tabs;

public partial class ImportOptionsTab
{
    internal AnswerDelegate Answer;

    private ExportParams _importParams;
    /// <summary>
    /// Recommended origin from Show's arguments, kept so the navigate link can copy it into the
    /// origin fields later.
    /// </summary>
    private Vector3d? farSceneOffset;

    /// <summary>
    /// True for point-cloud imports and for IFC imports, even when the point-cloud block is hidden;
    /// it is copied into point_cloud on every fill.
    /// </summary>
    private bool _pointCloudEnabled;

    private IReadOnlyList<AdvancedPublishOption> _advancedImportOptions;

    private string initialTitleContent;

    public ImportOptionsTab()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Maps the registry value to units: 0 and 3 both give Foot, 1 gives Meter and 2 gives
    /// Millimeters. Any other value is logged and falls back to Foot.
    /// </summary>
    private static Units GetLinearUnits()
    {
        var unitsFormat = Register.GetIntRegistryValue("LinearUnits_h296641101");

        switch (unitsFormat)
        {
            case 0:
            case 3:
                return Units.Foot;

            case 1:
                return Units.Meter;

            case 2:
                return Units.Millimeters;

            default:
                SLog.Write($"Unknown value from LinearUnitsKey : {unitsFormat}");
                return Units.Foot;
        }
    }

    /// <summary>
    /// Multiplies each display-unit component by the to-feet scale; ConvertFromFeets divides by the
    /// same scale, so a round trip returns the typed value.
    /// </summary>
    internal static Vector3d ConvertToFeets(double x, double y, double z)
    {
        var unitsScale = ralveto.Utils.GetToFeetUnitsScale(GetLinearUnits());

        return new Vector3d(
            x * unitsScale,
            y * unitsScale,
            z * unitsScale
        );
    }

    internal static Vector3d ConvertFromFeets(Vector3d originFeets)
    {
        var unitsScale = ralveto.Utils.GetToFeetUnitsScale(GetLinearUnits());

        return new Vector3d(
            originFeets.x / unitsScale,
            originFeets.y / unitsScale,
            originFeets.z / unitsScale
        );
    }

    internal static double ConvertFromFeets(double v)
    {
        var unitsScale = ralveto.Utils.GetToFeetUnitsScale(GetLinearUnits());
        return v / unitsScale;
    }

    /// <summary>
    /// Reads the same registry value as GetLinearUnits. An unknown value gives an empty caption
    /// here, even though the conversions still use feet.
    /// </summary>
    internal static string GetLinearUnitsCaption()
    {
        var unitsFormat = Register.GetIntRegistryValue("LinearUnits_h296641101");

        return unitsFormat switch
        {
            0 or 3 => "ft",
            1 => "m",
            2 => "mm",
            _ => string.Empty,
        };
    }

    internal void Show(ShowImportArgs args, AnswerDelegate answer)
    {
        PointCloudDistance.UpdateNames();
        var host = Converters.HostAppId(args.AppCadType);
        _importParams = args.ExportParams;
        Answer = answer;
        // Keeps the first title across repeated Show calls, because ShowConfigDiff receives it by
        // ref together with the current Title.
        initialTitleContent ??= PellaTia.Resources.ImportOptions;
        ExportOptionsTab.ShowConfigDiff(host, Title, ref initialTitleContent);

        OkButton.Content = PellaTia.Resources.Menu_ImportIssue;

        ImportOptionsBlock.Visibility = Visibility.Visible;

        ImportProjectNameLabel.Text = args.ExportTo;
        ImportProjectNameLabel.ToolTip = args.ExportTo;

        ImportFileName.Text = args.AppCadDocumentActive;
        ImportFileName.ToolTip = args.AppCadDocumentActive;

        ImportOptionsFileBlock.Visibility = Visibility.Visible;

        OriginPositionLabel.Content = PellaTia.Resources.OriginPosition + " (" + GetLinearUnitsCaption() + ")";
        AboutVectorLabel.Content = GetAngularUnitsCaption() + " about vector";

        if (args.FarSceneOffset.HasValue)
        {
            RecommendedImportOriginBlock.Visibility = Visibility.Visible;
            RecommendedImportOriginX.Text = args.FarSceneOffset.Value.x.ToString("f2", CultureInfo.CurrentUICulture);
            RecommendedImportOriginY.Text = args.FarSceneOffset.Value.y.ToString("f2", CultureInfo.CurrentUICulture);
            RecommendedImportOriginZ.Text = args.FarSceneOffset.Value.z.ToString("f2", CultureInfo.CurrentUICulture);
        }
        else
        {
            RecommendedImportOriginBlock.Visibility = Visibility.Collapsed;
        }

        farSceneOffset = args.FarSceneOffset;

        SetupAdvancedOptions(host);

        // Unreal replaces the texture checkbox with a three-way combo. render_appearance off
        // selects None; when it is on, the UseBasicMaterials flag chooses between BaseMaterials
        // and Original.
        if (host == HostApp.Id.UeUnreal)
        {
            ImportTexturesCheckBox.Visibility = Visibility.Collapsed;
            TexturesBlock.Visibility = Visibility.Visible;
            if (_importParams.render_appearance)
            {
                if ((_importParams.exportFlags & ExportParams.ExportFlags.UseBasicMaterials) > 0)
                {
                    TexturesComboBox.SelectedItem = Textures.TextureNames.BaseMaterials;
                }
                else
                {
                    TexturesComboBox.SelectedItem = Textures.TextureNames.Original;
                }
            }
            else
            {
                TexturesComboBox.SelectedItem = Textures.TextureNames.None;
            }
        }
        else
        {
            TexturesBlock.Visibility = Visibility.Collapsed;
            // The checkbox appears only when the host supports render appearance and the import is
            // not a point cloud, but its checked state is set either way.
            ImportTexturesCheckBox.Visibility = HostApp.IsPluginSupportRenderAppearence(host) && !args.IsPointCloudImport ? Visibility.Visible : Visibility.Collapsed;
            ImportTexturesCheckBox.IsChecked = _importParams.render_appearance;
        }

        var linesVisual = VisualSettings.GetByHost(host);
        LinesOptionsBlock.Visibility = linesVisual.LinesBlockVisibility;
        ExportLinesCheckBox.Visibility = linesVisual.LinesCheckBoxVisibility;
        LinesRadioGroupBlock.Visibility = linesVisual.LinesRadioGroupVisibility;
        // When the lines checkbox is hidden, the radio group is pulled left to a margin of 5.
        if (linesVisual.LinesCheckBoxVisibility == Visibility.Collapsed)
        {
            var margin = LinesRadioGroupBlock.Margin;
            margin.Left = 5;
            LinesRadioGroupBlock.Margin = margin;
        }

        // Hosts that always export lines show the box checked even if the params have lines off.
        ExportLinesCheckBox.IsChecked = _importParams.lines || HostApp.IsPluginAlwaysExportLines(host);
        // Any mode other than True2d, including an unset one, selects the compatibility option.
        if (_importParams.LinesExportMode == LinesExportMode.True2d)
        {
            LinesTrueOption.IsChecked = true;
        }
        else
        {
            LinesCompatibilityOption.IsChecked = true;
        }

        if (HostApp.IsPluginSupportUnitsSettings(host) && args.PointCloudType != 0)
        {
            UnitsBlock.Visibility = Visibility.Visible;
        }
        else
        {
            UnitsBlock.Visibility = Visibility.Collapsed;
        }

        // The units index is taken directly from the params, whether or not the units block is
        // visible.
        UnitsComboBox.SelectedIndex = _importParams.units;

        PointCloudBlock.Visibility = args.IsPointCloudImport ? Visibility.Visible : Visibility.Collapsed;
        PointCloudLabel.Visibility = args.AppCadType != AppType.ImportIFC ? Visibility.Visible : Visibility.Collapsed;
        IfcPointCloudCaption.Visibility = args.AppCadType == AppType.ImportIFC ? Visibility.Visible : Visibility.Collapsed;
        _pointCloudEnabled = args.IsPointCloudImport || args.AppCadType == AppType.ImportIFC;
        // The stored distance is snapped to the nearest available quality entry, so it may come
        // back changed when the form is filled.
        PointCloudQualityComboBox.SelectedIndex = PointCloudDistance.GetClosestDistanceIndex(_importParams.pointCloudDistance);

        // The label widths are aligned only when both blocks are visible side by side.
        if (UnitsBlock.Visibility == Visibility.Visible && PointCloudBlock.Visibility == Visibility.Visible)
        {
            UnitsLabel.MinWidth = 60;
            PointCloudLabel.MinWidth = 60;
        }

        ImportOptionsCoordinatesBlock.Visibility = HostApp.IsPluginSupportCoordSettings(host) ? Visibility.Visible : Visibility.Collapsed;

        // Only the origin is converted from feet for display; the rotation angle and rotation
        // vector are shown as stored.
        var originPosition = ConvertFromFeets(_importParams.origin_position);

        ImportOriginX.Text = originPosition.x.ToString(CultureInfo.CurrentUICulture);
        ImportOriginY.Text = originPosition.y.ToString(CultureInfo.CurrentUICulture);
        ImportOriginZ.Text = originPosition.z.ToString(CultureInfo.CurrentUICulture);
        ImportRotation.Text = _importParams.origin_angle.ToString(CultureInfo.CurrentUICulture);

        ImportRotationX.Text = _importParams.rotationVector.x.ToString(CultureInfo.CurrentUICulture);
        ImportRotationY.Text = _importParams.rotationVector.y.ToString(CultureInfo.CurrentUICulture);
        ImportRotationZ.Text = _importParams.rotationVector.z.ToString(CultureInfo.CurrentUICulture);
        
        // This explicit return ends the method body before the local function declaration.
        return;

        static string GetAngularUnitsCaption()
        {
            var unitsFormat = Register.GetIntRegistryValue("AngularUnits_h2644871698");

            return unitsFormat switch
            {
                0 => "radians",
                1 => "degrees",
                _ => string.Empty,
            };
        }
    }

    /// <summary>
    /// Cancel still copies the form into _importParams before answering, so the caller receives the
    /// edited values with the Cancel status.
    /// </summary>
    private void CancelButton_Click(object sender, EventArgs e)
    {
        if (Answer != null)
        {
            var answer = Answer;
            Answer = null;
            FillImportParamsFromForm();
            answer(ExportOptionsStatus.Cancel, _importParams);
        }
    }

    private void OkButton_Click(object sender, EventArgs e)
    {
        if (Answer != null)
        {
            var answer = Answer;
            Answer = null;
            FillImportParamsFromForm();
            // Only OK calls updateProductInfo(false) before answering.
            _importParams.updateProductInfo(false);
            answer(ExportOptionsStatus.Ok, _importParams);
        }
    }

    internal void ImportOptions_WindowClosed()
    {
        if (Answer != null)
        {
            var answer = Answer;
            Answer = null;
            FillImportParamsFromForm();
            answer(ExportOptionsStatus.Close, _importParams);
        }
    }

    /// <summary>
    /// Normalizes a coordinate box when it loses focus. A failed parse leaves the value at 0, so
    /// text such as "abc" is replaced by "0".
    /// </summary>
    private void Coordinate_LostFocus(object sender, RoutedEventArgs e)
    {
        if (e.Source is not TextBox box)
        {
            return;
        }

        double.TryParse(box.Text, NumberStyles.Number, CultureInfo.CurrentUICulture, out var parsedValue);
        box.Text = parsedValue.ToString(CultureInfo.CurrentUICulture);
    }

    internal void FillImportParamsFromForm()
    {
        _importParams.model3d = true;

        if (TexturesBlock.Visibility == Visibility.Visible)
        {
            // Appearance is on unless None is selected, and the basic-materials flag is set or
            // cleared so that it matches the combo.
            _importParams.render_appearance = Textures.TextureNames.None.CompareTo(TexturesComboBox.SelectedItem) != 0;

            if (Textures.TextureNames.BaseMaterials.CompareTo(TexturesComboBox.SelectedItem) == 0)
            {
                _importParams.exportFlags |= ExportParams.ExportFlags.UseBasicMaterials;
            }
            else
            {
                _importParams.exportFlags &= ~ExportParams.ExportFlags.UseBasicMaterials;
            }
        }
        else
        {
            _importParams.render_appearance = ImportTexturesCheckBox.IsChecked ?? false;
        }

        _importParams.point_cloud = _pointCloudEnabled;
        _importParams.pointCloudDistance = PointCloudDistance.GetByIndex(PointCloudQualityComboBox.SelectedIndex);
        // The view and view_uuid fields are always cleared for imports.
        _importParams.view = null;
        _importParams.view_uuid = null;
        _importParams.units = UnitsComboBox.SelectedIndex;

        // Unparsable fields become 0, which is then scaled to feet; for example, an empty X field
        // gives an x of 0.
        double.TryParse(ImportOriginX.Text, NumberStyles.Number, CultureInfo.CurrentUICulture, out var x);
        double.TryParse(ImportOriginY.Text, NumberStyles.Number, CultureInfo.CurrentUICulture, out var y);
        double.TryParse(ImportOriginZ.Text, NumberStyles.Number, CultureInfo.CurrentUICulture, out var z);
        
        _importParams.origin_position = ConvertToFeets(x, y, z);

        // The angle is parsed as a float and stored without unit conversion, whatever
        // angular-units caption is shown.
        float.TryParse(ImportRotation.Text, NumberStyles.Number, CultureInfo.CurrentUICulture, out var originAngle);
        _importParams.origin_angle = originAngle;

        // The x, y and z variables are reused here for the rotation vector, which is stored
        // unscaled.
        double.TryParse(ImportRotationX.Text, NumberStyles.Number, CultureInfo.CurrentUICulture, out x);
        double.TryParse(ImportRotationY.Text, NumberStyles.Number, CultureInfo.CurrentUICulture, out y);
        double.TryParse(ImportRotationZ.Text, NumberStyles.Number, CultureInfo.CurrentUICulture, out z);
        _importParams.rotationVector = new Vector3d(x, y, z);


        _importParams.show_editor = DevelopementShowEditorCheckBox.IsChecked ?? false;
        _importParams.show_do_import = DevelopementShowDoImportCheckBox.IsChecked ?? false;

        _importParams.lines = ExportLinesCheckBox.IsChecked ?? false;

        // The lines mode is null when lines are off; otherwise the True2d radio choice picks
        // between the two modes.
        _importParams.LinesExportMode = _importParams.lines
            ? (LinesTrueOption.IsChecked ?? false ? LinesExportMode.True2d : LinesExportMode.CompatibilityMode)
            : null;
    }

    /// <summary>
    /// The recommended-origin link copies the far-scene offset into the origin fields with two
    /// decimals, the same format used for the recommended block. Without an offset it only logs.
    /// </summary>
    private void OriginPositionValue_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        if (farSceneOffset.HasValue)
        {
            var offset = farSceneOffset.Value;

            ImportOriginX.Text = offset.x.ToString("f2", CultureInfo.CurrentUICulture);
            ImportOriginY.Text = offset.y.ToString("f2", CultureInfo.CurrentUICulture);
            ImportOriginZ.Text = offset.z.ToString("f2", CultureInfo.CurrentUICulture);

            return;
        }

        Log.Write($"{nameof(OriginPositionValue_RequestNavigate)}: farSceneOffset is null");
    }

    /// <summary>
    /// Only non-scheduler options are kept. For a host that has no entry, the block is collapsed
    /// and _advancedImportOptions is not reassigned.
    /// </summary>
    private void SetupAdvancedOptions(HostApp.Id cadHostId)
    {
        if (AdvancedPublishOptions.AdvancedImportOptionsByHostAppId.TryGetValue(cadHostId, out var importOptions))
        {
            _advancedImportOptions = importOptions.Where(p => p.SchedulerOnly == false).ToList();
            AdvancedOptionsBlock.Visibility = Visibility.Visible;
        }
        else
        {
            AdvancedOptionsBlock.Visibility = Visibility.Collapsed;
        }
    }

    private void AdvancedOptionButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The advanced dialog opens modally with the filtered options and the current
        // _importParams, and ShowDialog blocks until the dialog closes.
        var advancedPublishOptionsWindow = new AdvancedPublishOptionsWindow();
        advancedPublishOptionsWindow.Setup(_advancedImportOptions, _importParams);

        advancedPublishOptionsWindow.ShowDialog();
    }
}
