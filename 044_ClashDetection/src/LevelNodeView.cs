/*
 * A row in the rooms list that shows a level's name and its elevation adjusted to the project,
 * formatted as a length. Rows that are off screen only record their node id and return false.
 */
using aux;
using UnityEngine.UI;

public sealed class LevelNodeView : ListNodeView
{
	[UnityEngine.SerializeField] private Text titleElement;
	[UnityEngine.SerializeField] private Text heightElement;

	#region Public interface
	public override bool Refresh(int nodeId)
    {
        NodeId = nodeId;
        if (!rect.IsVisible())
            return false;

        var level = (Controller as RoomsController)?.Model.GetLevel(NodeId);

        Repaint(level);
        UnityObjectName = titleElement.text;
        return true;
    }

    public void Repaint(vim.LevelDef level)
	{
		var title = UIHelperShared.GetName(level);
		titleElement.text = title;

		// With no level or no loaded project, the elevation shows "--" while the name is still
		// set.
		if (level == null || LoadedProject.Instance == null)
		{
			heightElement.text = "--";
			return;
		}

		var height = Scene3DHelperShared.GetLevelElevationAdjustedToProject(level, false);

		heightElement.text = UnitsConverter.FormatLengthToString(height, true);
	}
    #endregion //Public interface
}
