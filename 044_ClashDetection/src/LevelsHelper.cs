/*
 * Turns the level state of a linked model descriptor into a warning text and returns it together
 * with the state. There are three messages: not configured, unloaded (naming the model), and
 * missing level. Every other state gets an empty string.
 */
using aux;
using project;
using project.settings;
using UnityEngine;
using UnityEngine.UI;
using ralveto;
using static ralveto.Project.Props5;
using static vim.Marker;

internal static class LevelsHelper
{
    public static (string, ModelStateHelper.LevelsState) FormWarningMessage(EntityIdNamed descriptor)
    {
        var state = ModelStateHelper.GetLevelsModelState(descriptor);

        switch (state)
        {
            case ModelStateHelper.LevelsState.NO_CONFIG:
                return (UserText.ProjectLevelsAreNotConfigured, state);
            case ModelStateHelper.LevelsState.EXISTS_NOT_LOADED:
                // The model name is coloured with the same colour the level popup uses for its
                // header text.
                return (string.Format(UserText.GetLocalizedString("The model \"{0}\" is currently unloaded. In order to see the levels in the map, you should load it back."),
                    ModelStateHelper.FormatByColor(descriptor.Name, "2B2B2BFF")),
                    state);
            case ModelStateHelper.LevelsState.MISSING:
                var msg = ModelStateHelper.GetMsgMissingLevel(descriptor, string.Empty);
                return (msg, state);
            default:
                return (string.Empty, state);
        }
    }
}
