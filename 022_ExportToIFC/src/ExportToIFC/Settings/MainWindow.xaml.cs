/*
 * Settings window for IFC export: it shows the stored export flags and the mapping file's
 * AssignTypes option as check boxes, and on OK writes the flags to the registry and the option to
 * the mapping file.
 */
using System;
using ExportToIFC.Common.Mapping;
using Microsoft.Win32;
using ralveto;

namespace ExportToIFC.Settings;

public partial class MainWindow {
    private readonly IIfcExportSettings _settings = new IfcExportSettings();
    /// <summary>
    /// When FromFile returns null, a new mapping file object is used, so _mappingFile is never
    /// null.
    /// </summary>
    private readonly IfcTypeMappingFile _mappingFile = IfcTypeMappingFile.FromFile() ?? new IfcTypeMappingFile();

    public MainWindow() {
        InitializeComponent();
        LoadSettingsFromRegistry();
    }

    /// <summary>
    /// The boxes show the values read when the window was created; nothing refreshes them later.
    /// </summary>
    private void LoadSettingsFromRegistry() {
        MultiThreaded.IsChecked = _settings.MultiThreaded;
        KeepGlobalId.IsChecked = _settings.KeepGlobalId;
        ExportPointClouds.IsChecked = _settings.ExportPointClouds;
        ExportHierarchy.IsChecked = _settings.ExportHierarchy;
        UseRefElevation.IsChecked = _settings.UseRefElevation;
        DuplicateElevation.IsChecked = _settings.DuplicateElevation;
        SwapPlacementLocations.IsChecked = _settings.SwapPlacementLocations;
        AssignTypes.IsChecked = _mappingFile.AssignTypes;
    }

    /// <summary>
    /// An indeterminate box, with IsChecked null, is saved as false. The flags go under the
    /// ExportToIFC registry key, while AssignTypes is saved only through the mapping file.
    /// </summary>
    private void SaveSettings() {
        Utils.SetRegistryFlag("ExportToIFC", "MultiThreaded", MultiThreaded.IsChecked.GetValueOrDefault());
        Utils.SetRegistryFlag("ExportToIFC", "KeepGlobalId", KeepGlobalId.IsChecked.GetValueOrDefault());
        Utils.SetRegistryFlag("ExportToIFC", "ExportPointClouds", ExportPointClouds.IsChecked.GetValueOrDefault());
        Utils.SetRegistryFlag("ExportToIFC", "ExportHierarchy", ExportHierarchy.IsChecked.GetValueOrDefault());
        Utils.SetRegistryFlag("ExportToIFC", "UseRefElevation", UseRefElevation.IsChecked.GetValueOrDefault());
        Utils.SetRegistryFlag("ExportToIFC", "DuplicateElevation", DuplicateElevation.IsChecked.GetValueOrDefault());
        Utils.SetRegistryFlag("ExportToIFC", "SwapPlacementLocations", SwapPlacementLocations.IsChecked.GetValueOrDefault());
        
        _mappingFile.AssignTypes = AssignTypes.IsChecked.GetValueOrDefault();
        _mappingFile.ToFile();
    }

    private void ButtonOk_OnClick(object sender, System.Windows.RoutedEventArgs e) {
        SaveSettings();
        Close();
    }

    /// <summary>
    /// Cancelling discards every change, because nothing is written until SaveSettings runs.
    /// </summary>
    private void ButtonCancel_OnClick(object sender, System.Windows.RoutedEventArgs e) {
        Close();
    }

    /// <summary>
    /// Unchecking UseRefElevation also clears DuplicateElevation; checking it again does not
    /// restore the old value.
    /// </summary>
    private void UseRefElevation_OnUnchecked(object sender, EventArgs e) {
        DuplicateElevation.IsChecked = false;
    }
}
