/*
 * Shows a sheet's date information in one of several visual modes. Display sets the regular text
 * and the error tooltip caption, then switches on at most one of the four components, chosen by
 * the info type.
 */
using UnityEngine;
using UnityEngine.UI;

public class SheetDateDisplay : MonoBehaviour
{
	[SerializeField]
	Text regularLabel;
	[SerializeField]
	Text offlineLabel;
	[SerializeField]
	GameObject errorComponent;
	[SerializeField]
	StaticTooltip errorTooltip;
	[SerializeField]
	GameObject loadingComponent;

	public void Display(SheetsHelper.CompleteDateInfoType type, string regularText, string errorCaption)
	{
		errorTooltip.SetText(errorCaption);
		regularLabel.text = regularText;
		SetView(type);
	}

	void SetView(SheetsHelper.CompleteDateInfoType mode)
	{
		// Text and DateTime both use the regular label; a type that matches none of these checks
		// leaves all four components hidden.
		regularLabel.gameObject.SetActive(mode == SheetsHelper.CompleteDateInfoType.Text || mode == SheetsHelper.CompleteDateInfoType.DateTime);
		offlineLabel.gameObject.SetActive(mode == SheetsHelper.CompleteDateInfoType.Offline);
		errorComponent.SetActive(mode == SheetsHelper.CompleteDateInfoType.Error);
		loadingComponent.SetActive(mode == SheetsHelper.CompleteDateInfoType.Loading);
	}
}
