/*
 * Shows a reusable popup with a text field plus either a toggle checkbox or an info line, and
 * returns the trimmed text and a boolean to the OK callback. Awake creates two evented properties:
 * visibility drives the canvas, and checkbox state drives the toggle's look, flipping when the
 * toggle is clicked. OpenWithCheckbox and OpenWithInfo set the captions, choose which of the
 * toggle or info object is visible, store the callbacks, and call Open. Open resets the checkbox
 * and text, shows the canvas, and focuses the field on the next frame. Return and Escape are bound
 * to the OK and Cancel buttons; OK reports and closes, Cancel calls the optional cancel callback
 * and closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using aux;
using ui5;
using input2;
using ui6;

namespace SSet
{
	public class InputPopupWithCheckbox : MonoBehaviour, IInteractableConsumer
	{
		[SerializeField] private Canvas canvas;

		[SerializeField] private Text textTitle;
		[SerializeField] private Text textInputFieldName;

		[SerializeField] private InputField inputFieldName;
		[SerializeField] private ShareFolderToggle checkboxToggle;
		[SerializeField] private Text textCheckbox;

		[SerializeField] private Text textInfo;

		[SerializeField] private GameObject objectInfo;

		[SerializeField] private Button buttonOK;
		[SerializeField] private Button buttonCancel;

		[SerializeField] private GUIGesturesHandler5 gestureBlocker;

		public bool IsActive => isVisibleProp.Value;
		
		public event Action OnInteracted;

		/// <summary>
		/// Holds the value passed to onOK; its handler mirrors each change onto the toggle control.
		/// </summary>
		private EventedProperty<bool> checkboxStateProperty;
		private EventedProperty<bool> isVisibleProp;

		private System.Action<string, bool> onOK;
		private System.Action onCancel;
		private List<TriggerData> triggers;

		/// <summary>
		/// Groups the toggle's root object, used to show or hide it, with the controller that draws
		/// its on/off state; serializable so both can be assigned in the Inspector.
		/// </summary>
		[Serializable]
		private class ShareFolderToggle
		{
			public GameObject MainObject;
			public ButtonToggle5 ToggleController;


			public void SetIsActive(bool value)
			{
				MainObject.SetActive(value);
			}

			public void SetIsOn(bool value)
			{
				ToggleController.SetState(value);
			}
		}

		public void OpenWithCheckbox(string titleCaption, string inputFieldName, string checkboxCaption, bool checkboxState, Action<string, bool> okCallback, Action cancelCallback = null)
		{
			textTitle.text = titleCaption;
			// The inputFieldName parameter shadows the field of the same name, so this sets the
			// label caption, not the input field.
			textInputFieldName.text = inputFieldName;
			textCheckbox.text = checkboxCaption;

			checkboxToggle.SetIsActive(true);
			objectInfo.SetActive(false);

			onOK = okCallback;
			onCancel = cancelCallback;

			Open();

			// Set after Open because Open resets the checkbox state to false.
			checkboxStateProperty.Value = checkboxState;
		}

		public void OpenWithInfo(string titleCaption, string inputFieldName, string infoCaption, Action<string, bool> okCallback, Action cancelCallback = null)
		{
			textTitle.text = titleCaption;
			textInputFieldName.text = inputFieldName;

			checkboxToggle.SetIsActive(false);
			objectInfo.SetActive(true);
			textInfo.text = infoCaption;

			onOK = okCallback;
			onCancel = cancelCallback;

			Open();

			// In info mode no toggle is visible, so onOK always receives false.
			checkboxStateProperty.Value = false;
		}

		public IGestureHandler GetBlocker()
		{
			return gestureBlocker;
		}

		private void Awake()
		{
			// Starts hidden; SetHandlerAndCall runs the handler at once, so the canvas is disabled
			// from Awake on.
			isVisibleProp = new EventedProperty<bool>(false);
			isVisibleProp.SetHandlerAndCall(value => { canvas.enabled = value; });
			// A click flips the stored state; the toggle's own look is then updated through the
			// checkbox property's handler.
			checkboxToggle.ToggleController.clickCallback += ToggleController_clickCallback;
			checkboxStateProperty = new EventedProperty<bool>(false);
			checkboxStateProperty.SetHandlerAndCall(value => { checkboxToggle.SetIsOn(value); });

			buttonOK.onClick.AddListener(ButtonOK_ClickHandler);
			buttonCancel.onClick.AddListener(ButtonCancel_ClickHandler);

			inputFieldName.onValueChanged.AddListener(InputFieldName_ChangeValueHandler);

			iGUIHelper.RegisterUI5Msg(isVisibleProp);

			InitHotkeys();

			// OK stays disabled until the field holds non-whitespace text, enforced by
			// InputFieldName_ChangeValueHandler.
			buttonOK.interactable = false;

			LSingleton<Panels3D>.Instance.AddGestureBlocker(GetBlocker(), GestureHandlersBuilder.Priority.MIDDLE);
			LSingleton<Panels3D>.Instance.AddKeyConsumer(this);
		}
		
		void InputFieldName_ChangeValueHandler (string value)
		{
			buttonOK.interactable = !string.IsNullOrWhiteSpace(value);
		}

		void ButtonOK_ClickHandler()
		{
			onOK?.Invoke(inputFieldName.text.Trim(), checkboxStateProperty.Value);
			Close();
		}

		void ButtonCancel_ClickHandler()
		{
			// The cancel callback is optional and runs before the popup hides.
			onCancel?.Invoke();
			Close();
		}

		void Open()
		{
			checkboxStateProperty.Value = false;
			// When the field held text, clearing it raises the change handler, which disables OK.
			inputFieldName.text = string.Empty;
			OnInteracted?.Invoke();
			SetIsVisible(true);
			HelperV5.HackRefreshCanvasPixelPerfect(gameObject);
			// Waits one frame so the field is activated after the canvas refresh above.
			FocusInputFieldAfterLayoutRefreshing();
		}
		
		void FocusInputFieldAfterLayoutRefreshing()
		{
			StartCoroutine(FocusInputFieldAfterLayoutRefreshingCrt());
		}
		
		IEnumerator FocusInputFieldAfterLayoutRefreshingCrt()
		{
			yield return null;
			inputFieldName.ActivateInputField();
		} 

		void Close()
		{
			SetIsVisible(false);
		}

		void SetIsVisible(bool value)
		{
			isVisibleProp.Value = value;
		}

		void ToggleController_clickCallback()
		{
			checkboxStateProperty.Value = !checkboxStateProperty.Value;
		}

		private void InitHotkeys()
		{
			// Return and Escape triggers are built from the OK and Cancel buttons.
			triggers = new List<TriggerData>
			{
				UIHelperShared.Generate(buttonOK, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)),
				UIHelperShared.Generate(buttonCancel, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)),
			};
		}

		public void Consume(IReusableData inputData)
		{
			Strategy.Consume(inputData, triggers);
			inputData.ConsumeAllData();
		}

		public void Fill(Input2Log log)
		{
			log.Add($"{nameof(InputPopupWithCheckbox)}");
		}
	}
}
