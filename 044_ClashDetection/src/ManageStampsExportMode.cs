/*
 * Runs the selection mode for exporting stamp templates to a file, with multi-select turned on for
 * all items at start. Apply with nothing selected raises OnDone. Otherwise it builds a default
 * file name and opens a native save dialog. When the user confirms, it records a statistic and
 * exports the presets to the chosen path. OnDone follows the dialog result in either case, and is
 * also raised on cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using input2;
using vim;

public class ManageStampsExportMode : ManageStampsSelectMode<IManageStampExportUI>
{
    public event Action OnDone = () => {};

    public override ManageStampsUI.ViewMode     ListElementsMode { get { return ManageStampsUI.ViewMode.EXPORT; } }

    public ManageStampsExportMode(
        ManageStampsSharedData shared,
        IManageStampExportUI ui) : base(shared, ui, false)
    {
        ToggleAllItemsMultiSelect(true);
    }

    internal override void HandleApply()
    {
        List<MarkerPreset> selectedPresets = GetSelectedPresets();
        if (selectedPresets.Count() == 0)
        {
            OnDone();
            return;
        }

        ExportPresets(selectedPresets);
    }
    internal override void HandleCancel()
    {
        OnDone();
    }

    /// <summary>
    /// Builds the default name. For a single preset with both fields, "AB" and "Wall" give "AB -
    /// Wall template", and a title alone gives "Wall template". Several presets with a loaded
    /// project give "&lt;project title&gt; stamp templates". Every other case keeps "stamp
    /// templates".
    /// </summary>
    private void ExportPresets(List<MarkerPreset> presets)
    {
        string fileName = "stamp templates";
        if (presets.Count == 1)
        {
            MarkerPreset preset = presets[0];
            if (!string.IsNullOrEmpty(preset.Title) && !string.IsNullOrEmpty(preset.StampAbbr))
                fileName = preset.StampAbbr + " - " + preset.Title + " template";
            else if (!string.IsNullOrEmpty(preset.Title))
                fileName = preset.Title + " template";
        }
        else if (LoadedProject.Instance != null)
        {
            fileName = string.Format("{0} stamp templates", LoadedProject.Instance.Title);
        }

        // The save dialog filters for and defaults to the vimtmpl extension.
        string filter = NativeDialogs.MakeExtensionFilterString(new NativeDialogs.ExtensionFilter("vimtmpl", "Preset"));
        NativeDialogs.ShowSaveFileDialog((x, y) => ExportFileSelected(x, y, presets), fileName, filter, "vimtmpl");
    }

    private void ExportFileSelected(bool success, string file, List<MarkerPreset> presets)
    {
        if (success)
        {
            Statistics.AddStat(StatActionType.MARKER_PRESET_EXPORT_START);
            Marker.api.Presets.Export(file, presets);
        }
        OnDone();
    }
}
