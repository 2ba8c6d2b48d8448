/*
 * Asks the user for a new preset name and passes it to
 * PropertiesPresetController.Instance.CreateNewPreset, together with the base preset, the callback
 * and the extra attributes. The caption variant picks the header shown in the prompt. The user's
 * rights over shared presets pick the popup. With those rights, a popup with a checkbox lets the
 * user choose whether the new preset is shared. Without them, an info popup shows a caption about
 * the missing rights instead of a checkbox. Either popup's confirmation performs the same creation
 * call.
 */
using aux;
using System;
using System.Collections.Generic;
using static ralveto.Project.Props5;

public static class PropertiesHelper
{
    public static void CreateNewPreset(PropertiesPresetController.eNewSetBasedOnCaption basedOn, PropertiesPresetData basePreset = null, 
        Action<PropertiesPresetData> onCreateCallback = null, List<AttribValue> addAttribs = null) {

        string header = string.Empty;
        // A caption value not listed below leaves the header empty, and the popup opens with that
        // empty header.
        switch (basedOn) {
            case PropertiesPresetController.eNewSetBasedOnCaption.NONE:
                header = UserText.PresetEditor_EnterNewSetName;
                break;
            case PropertiesPresetController.eNewSetBasedOnCaption.DEFAULT:
                header = UserText.PresetEditor_EnterNewSetNameBasedOnDefault;
                break;
            case PropertiesPresetController.eNewSetBasedOnCaption.SHARED://не имеем прав на создание шареного - выбран шаред сет
                header = UserText.Properties_UserAddToSharedPresetWithoutAccess;
                break;
        }

        if (PropertiesPresetController.Instance.HasRightsToChangeOrShareSharedPresets)//если у нас права есть, то можем спрашивать и создавать как уже просят
        {
            Singleton<SSet.InputPopupWithCheckbox>.Instance.OpenWithCheckbox(
                    UserText.Properites_NewPreset,
                    header,
                    UserText.PresetEditor_CreateNewPreset_CheckboxCapiton,
                    false, (presetName, isShared) => {
                        // Runs only when the popup confirms; presetName and isShared come from the
                        // user's input.
                        PropertiesPresetController.Instance.CreateNewPreset(presetName, isShared, basePreset, onCreateCallback, addAttribs);
                    }
            );
        }
        else//если прав нет, то создаем новую НЕ шареную в любом случае
        {
            // Same creation call as the branch above, but here isShared is whatever the info popup
            // reports, since it offers no checkbox.
            Singleton<SSet.InputPopupWithCheckbox>.Instance.OpenWithInfo(
                UserText.Properites_NewPreset,
                header,
                UserText.PresetEditor_CreateNewPreset_NoRightsToCreateSharedPresetCaption, 
                (presetName, isShared) => {
                    PropertiesPresetController.Instance.CreateNewPreset(presetName, isShared, basePreset, onCreateCallback, addAttribs);
                }
            );
        }
    }
}
