/*
 * Dropdown row for a linked model that adds a missing-model warning and an info line to the base
 * row's refresh.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

public sealed class LinkedModelView : DropdownItemBase
{
	[SerializeField]
	private GameObject warningGroup;

	[SerializeField]
	private Text informationElement;

	public void Refresh(string value, int? numberOfGrids, bool isSelected, bool isToggled, bool isPassive, bool isMissed)
	{
		Refresh(value, isSelected, isToggled, isPassive);
		warningGroup.SetActive(isMissed);
		// Missing takes precedence; otherwise a null count shows unloaded, 0 shows no grids, and 3
		// shows 3 grids.
		string text = (isMissed ? UserText.missing : (numberOfGrids.HasValue ? ((numberOfGrids == 0) ? UserText.GetLocalizedString("no grids") : string.Format(UserText.GetLocalizedString("{0} grids"), numberOfGrids)) : UserText.unloaded));
		informationElement.text = text;
	}
}
