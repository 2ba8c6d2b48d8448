/*
 * Moves GUI focus to a requested window on the next OnGUI. Just before a message box or modal box
 * screen opens, it remembers the focused window. When the window it focused is disabled, the
 * remembered window is queued to get focus back.
 */
using application.logic;
using iGUI;
using UnityEngine;

public sealed class WindowFocusController : MonoBehaviour
{
	iGUIWindow LastFocusedWindow { get; set; }
	public iGUIWindow FocusedWindow { get; private set; }
	public iGUIWindow ToFocusWindow { get; set; }

	void Start()
	{
		aux.Singleton<FeaturesController>.Instance.CurrentStateChanged += (from, to) =>
		{
			if (to != ScreensEnum.MEASSAGE_BOX && to != ScreensEnum.MODAL_BOX) return;
			LastFocusedWindow = FocusedWindow;
		};
	}

	void OnGUI()
	{
		if (ToFocusWindow == null) return;
		GUI.FocusWindow(ToFocusWindow.windowId);
		// This handler is detached in RestoreLastFocusedWindow when this window is disabled.
		ToFocusWindow.disableCallback += RestoreLastFocusedWindow;
		FocusedWindow = ToFocusWindow;
		ToFocusWindow = null;
	}

	void RestoreLastFocusedWindow(iGUIElement e)
	{
		if (FocusedWindow != e) return;
		FocusedWindow.disableCallback -= RestoreLastFocusedWindow;
		if (LastFocusedWindow == null) return;
		ToFocusWindow = LastFocusedWindow;
	}
}
