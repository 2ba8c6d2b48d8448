/*
 * Shows a help panel with controller layouts for Xbox, Vive, Oculus Touch and keyboard, with
 * buttons to switch between them and a saved show-on-startup preference. VRControllersHelpLogic
 * picks the Oculus or Vive variant from VRManager.OculusVRForced. Each variant preselects a layout
 * and disables the other headset's button before making the panel visible. Hiding the panel raises
 * OnClosed, and the logic then sets its visibility property back to false.
 */
using aux;
using ui.common;
using UnityEngine;

public class VRControllersHelpGUI : MonoBehaviour
{
	private const string showOnstartupSaveString = "ShowControllersOnstartup2";
	private const string showOnstartupOculusSaveString = "ShowOculusControllersOnstartup";

	/// <summary>
	/// Forced-Oculus mode keeps its own preference, so choosing the setting in one mode leaves the
	/// other untouched.
	/// </summary>
	private static string currentSaveStartupKey
	{
		get => VRManager.OculusVRForced ? showOnstartupOculusSaveString : showOnstartupSaveString;
	}

	public bool Visible
	{
		get
		{
			return container.enabled;
		}
		private set
		{
			// Setting the same value again does nothing, so OnClosed fires only on a real change
			// from shown to hidden.
			if (Visible == value)
				return;
			container.setEnabled(value);
			if (!value && OnClosed != null)
				OnClosed();
		}
	}

	private enum Mode
	{
		XBOX = 1,
		VIVE = 2,
		KEYBOARD = 3,
		OCULUS_TOUCH = 4
	}

	[SerializeField] private iGUI.iGUIContainer container;
	[SerializeField] private Area area;

	[SerializeField, Space(10)] private iGUI.iGUIContainer containerXbox;
	[SerializeField] private iGUI.iGUIContainer containerVive;
	[SerializeField] private iGUI.iGUIContainer containerOculusTouch;
	[SerializeField] private iGUI.iGUIContainer containerKeyboard;
	[SerializeField, Space(10)] private ToggleButton2 xboxBtn;
	[SerializeField] private ToggleButton2 viveBtn;
	[SerializeField] private ToggleButton2 oculusTouchBtn;
	[SerializeField] private ToggleButton2 keyboardBtn;
	[SerializeField, Space(10)] private ToggleButton showOnStartupToggle;
	[SerializeField, Space(10)] private Element closeBtn;

	public event System.Action OnClosed;

	public static bool showOnSceneLoad
	{
		// A missing key reads as 1, so the panel shows on load until the user turns the toggle
		// off.
		get => PlayerPrefs.GetInt(currentSaveStartupKey, 1) == 1;
	}

	void Awake()
	{
		xboxBtn.clickCallback += XboxBtn_clickCallback;
		viveBtn.clickCallback += ViveBtn_clickCallback;
		oculusTouchBtn.clickCallback += OculusTouchBtn_clickCallback;
		keyboardBtn.clickCallback += KeyboardBtn_clickCallback;

		// The toggle starts from the same saved value, using the same default of 1.
		showOnStartupToggle.CurrentState = PlayerPrefs.GetInt(currentSaveStartupKey, 1);
		showOnStartupToggle.clickCallback += ShowOnStartupToggle_clickCallback;

		closeBtn.clickCallback += Close;
		area.clickCallback += () => { };
	}

	private void ShowOnStartupToggle_clickCallback()
	{
		// The state is flipped before saving, so the stored int is always the state now shown.
		showOnStartupToggle.Toggle();
		PlayerPrefs.SetInt(currentSaveStartupKey, showOnStartupToggle.CurrentState);
	}

	private void ViveBtn_clickCallback()
	{
		ToggleView(Mode.VIVE);
	}

	private void OculusTouchBtn_clickCallback()
	{
		ToggleView(Mode.OCULUS_TOUCH);
	}

	private void XboxBtn_clickCallback()
		=> ToggleView(Mode.XBOX);

	private void KeyboardBtn_clickCallback()
		=> ToggleView(Mode.KEYBOARD);

	public void Close()
	{
		Visible = false;
	}

	public void ShowForHTCVive()
	{
		ToggleView(Mode.VIVE);
		viveBtn.SetEnabled(true);
		oculusTouchBtn.SetEnabled(false);
		xboxBtn.SetEnabled(true);
		keyboardBtn.SetEnabled(true);
		Visible = true;
	}

	public void ShowForOculus()
	{
		// Touch layout is chosen only when both controllers are active; otherwise an active Xbox
		// 360 profile selects the gamepad, and the keyboard is the fallback.
		var vrController = Singleton<VRManager>.Instance.Controllers;
		if (vrController != null && vrController.IsBothControllersActive())
			ToggleView(Mode.OCULUS_TOUCH);
		else
		{
			if (GamepadRightAnalog.xbox360ProfileIsActive)
				ToggleView(Mode.XBOX);
			else
				ToggleView(Mode.KEYBOARD);
		}
		viveBtn.SetEnabled(false);
		oculusTouchBtn.SetEnabled(true);
		xboxBtn.SetEnabled(true);
		keyboardBtn.SetEnabled(true);
		Visible = true;
	}

	/// <summary>
	/// Exactly one button is set and one layout container enabled per mode; the others are cleared.
	/// </summary>
	void ToggleView(Mode mode)
	{
		xboxBtn.SetState(mode == Mode.XBOX);
		viveBtn.SetState(mode == Mode.VIVE);
		oculusTouchBtn.SetState(mode == Mode.OCULUS_TOUCH);
		keyboardBtn.SetState(mode == Mode.KEYBOARD);

		containerXbox.setEnabled(mode == Mode.XBOX);
		containerVive.setEnabled(mode == Mode.VIVE);
		containerOculusTouch.setEnabled(mode == Mode.OCULUS_TOUCH);
		containerKeyboard.setEnabled(mode == Mode.KEYBOARD);

	}
}

public class VRControllersHelpLogic
{
	public IGetEventedProperty<bool> IsViewVisibleProp => isViewVisibleProp;
	private EventedProperty<bool> isViewVisibleProp = new EventedProperty<bool>();

	public void ShowView()
	{
		// Read before Instance, this tells whether the view existed before this call.
		var isCreatedViewNow = !Singleton<VRControllersHelpGUI>.IsInstantiated();
		var viewVRGui = Singleton<VRControllersHelpGUI>.Instance;

		if (VRManager.OculusVRForced)
			viewVRGui.ShowForOculus();
		else
			viewVRGui.ShowForHTCVive();

		isViewVisibleProp.Value = true;

		// The handler is added only when the view did not exist before this call, so later shows
		// do not add it again.
		if (isCreatedViewNow)
			viewVRGui.OnClosed += Ui_OnClosed;
	}

	public void CloseView()
	{
		// Checking first means closing never touches Instance when no view exists.
		if (Singleton<VRControllersHelpGUI>.IsInstantiated())
			Singleton<VRControllersHelpGUI>.Instance.Close();
	}

	private void Ui_OnClosed()
	{
		isViewVisibleProp.Value = false;
	}
}
