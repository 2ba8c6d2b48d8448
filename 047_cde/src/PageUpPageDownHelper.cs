/*
 * Moves a ScrollRect up or down by one viewport height, and builds the Page Up and Page Down
 * hotkey triggers. Both triggers report the direction through one bool callback, where true means
 * down.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using input2;
using KeyCode = UnityEngine.KeyCode;

public static class PageUpPageDownHelper
{
	public static void ScrollToNextPage(bool down, ScrollRect scrollRect)
	{
		float topOffset = UIHelperShared.TopOffset(scrollRect);
		float viewportHeight = scrollRect.viewport.rect.height;
		// Example: a top offset of 200 with a viewport of 300 becomes 500 going down and -100
		// going up. This method does no clamping itself.
		topOffset += (down ? 1 : -1) * viewportHeight;
		UIHelperShared.SetTopOffset(scrollRect, topOffset);
	}
	
	public static float GetNextPagePos(bool down, float topOffset, float viewportHeight)
	{
		return topOffset + (down ? 1 : -1) * viewportHeight;
	}
	
	public static TriggerData[] GetPageUpDownTriggerDatas(Action<bool> callback)
	{
		TriggerData[] datas =
		{
			new TriggerData("Page Up", () => { callback?.Invoke(false); }, new HotKeyConfig(KeyCode.PageUp, HotkeyOptions.FullMatch_Blocker_NotLetter)),
			new TriggerData("Page Down", () => { callback?.Invoke(true); }, new HotKeyConfig(KeyCode.PageDown, HotkeyOptions.FullMatch_Blocker_NotLetter)),
		};
		return datas;
	}
}
