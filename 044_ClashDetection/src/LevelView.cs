/*
 * Displays one level as a list row, with its name and its elevation relative to the project,
 * formatted in the current length units.
 */
using vim;
using ui.common;
using UnityEngine;
using UnityEngine.UI;
using aux;
using amazon.lib;


public sealed class LevelView : ListNodeView
{
    [SerializeField] Text titleElement;
    [SerializeField] Text heightElement;

    public override bool Refresh(int nodeId)
    {
        NodeId = nodeId;
        // Reports whether the row's rect is currently visible.
        return rect.IsVisible();
    }

    public void Repaint(vim.LevelDef model, bool useOffsetToSurvey)
    {
        titleElement.text = model.GetName();

        if (model == null || LoadedProject.Instance == null)
        {
            heightElement.text = "--";
        }
        else
        {
            // The elevation is adjusted to the project and, if requested, offset to the survey
            // point before it is formatted.
            double elevation = Scene3DHelperShared.GetLevelElevationAdjustedToProject(model, useOffsetToSurvey);
            heightElement.text = UnitsConverter.FormatLengthToString(elevation, true);
        }

        UnityObjectName = titleElement.text;
    }

}
