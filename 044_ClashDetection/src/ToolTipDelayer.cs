/*
 * On Start, sets the iGUI tooltip appear time to the platform's tooltip delay.
 */
using aux;
using UnityEngine;

public class ToolTipDelayer : MonoBehaviour
{
	private void Start()
	{
		iGUI.iGUIRoot.instance.tooltipAppearTime = PlatformHelperShared.TooltipDelay;
	}
}
