/*
 * Runs the selection mode for deleting stamp templates and categories, built on
 * ManageStampsSelectMode. Multi-select is turned off for all items at start. Apply with nothing
 * selected just raises OnDone. Otherwise it counts folders as categories and nodes as templates,
 * and asks for confirmation with a localized message. It deletes through Marker.api only if the
 * user confirms. OnDone is raised after the confirmation answer whether or not deletion happened,
 * and also on cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Localization;
using vim;

public class ManageStampsDeleteMode : ManageStampsSelectMode<IManageStampDeleteUI>
{
    public override ManageStampsUI.ViewMode     ListElementsMode { get { return ManageStampsUI.ViewMode.DELETE; } }
    public event Action                         OnDone = () => {};

    public ManageStampsDeleteMode(ManageStampsSharedData shared, IManageStampDeleteUI ui) :
        base(shared, ui, true)
    {
        ToggleAllItemsMultiSelect(false);
    }

    internal override void HandleApply()
    {
        List<MarkerPreset> selectedPresets = GetSelectedPresets();
        if (selectedPresets.Count() == 0)
        {
            OnDone();
            return;
        }

        DeletePresets(selectedPresets);
    }

    internal override void HandleCancel()
    {
        OnDone();
    }

    /// <summary>
    /// The message wording depends on the counts. For example, 2 folders and 3 nodes give "Delete 2
    /// categories and 3 templates?", while 0 folders and 3 nodes give "Delete 3 templates?".
    /// Presets with any other role are not counted. If both counts are zero, no confirmation is
    /// shown.
    /// </summary>
    private void DeletePresets(List<MarkerPreset> presets)
    {
        int templatesToDelete = 0;
        int categoriesToDelete = 0;

        foreach (MarkerPreset preset in presets)
        {
            if (preset.node_role == MarkerPreset.NodeRole.Folder)
                categoriesToDelete++;
            else if (preset.node_role == MarkerPreset.NodeRole.Node)
                templatesToDelete++;
        }

        LocalizationImpl loc = LocalizationImpl.Instance;
        string message = null;
        if (categoriesToDelete != 0)
        {
            if (templatesToDelete != 0)
                message = string.Format(loc.Localize("Delete {0} categories and {1} templates?"), categoriesToDelete, templatesToDelete);
            else
                message = string.Format(loc.Localize("Delete {0} categories?"), categoriesToDelete);
        }
        else if (templatesToDelete != 0)
        {
            message = string.Format(loc.Localize("Delete {0} templates?"), templatesToDelete);
        }

        if (message != null)
            aux.SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(message, (x) => DeletePresetsCallback(x, presets));
    }

    /// <summary>
    /// When confirmed, the whole list is deleted in a single call.
    /// </summary>
    private void DeletePresetsCallback(bool result, List<MarkerPreset> presetsToDelete)
    {
        if (result)
            Marker.api.Presets.Delete(presetsToDelete);
        OnDone();
    }
}
