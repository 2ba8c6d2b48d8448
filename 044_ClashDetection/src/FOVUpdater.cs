/*
 * Shows the FOV setting in a label, on Start and on every FOVChanged. The ##0 format prints whole
 * numbers, e.g. 60.4 as 60.
 */
using aux;
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUILabel))]
public class FOVUpdater : MonoBehaviour
{
	private iGUILabel info;
	
	private void Start()
	{
		info = this.GetComponent<iGUILabel>();
		
		Singleton<SettingsService>.Instance.CurrentSettings.FOVChanged += UpdateValue;
		UpdateValue(Singleton<SettingsService>.Instance.CurrentSettings.FOV);
	}

	private void UpdateValue(float value)
	{
		info.label.text = string.Format("{0:##0}", value);
	}
}
