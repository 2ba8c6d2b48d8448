/*
 * A search box panel that keeps its dropdown open while the input field has focus. It publishes a
 * focused state that is true while the field is focused or the dropdown is expanded. Cancelling
 * the edit collapses the dropdown, and so does pressing Escape, Return or keypad Enter through the
 * input2 hotkey triggers. Content-search checkbox changes and warning button clicks are passed on
 * as events, and callers can show the warning button or set the checkbox.
 */
using System;
using System.Collections.Generic;
using ui6;
using ui7;
using UnityEngine;
using UnityEngine.UI;

namespace documents.v2 {
	public class FTSContainer : MonoBehaviour, input2.IToggleConsumer, input2.IConsumer {
		public event Action<bool> OnSearchByContentCheckboxStateChanged;
		public event Action OnWarningButtonClicked;

		[SerializeField]
		private InputField inputField;
		[SerializeField]
		private DropdownWithCanvas dropdown;
		[SerializeField]
		private Checkbox7 checkbox;
		[SerializeField]
		private Button warningButton;

		private List<input2.TriggerData> triggers;
		private readonly EventedProperty<bool> isFocused = new EventedProperty<bool>();

		public bool IsActive { get => isFocused.Value; }
		public IGetEventedProperty<bool> IsFocused => isFocused; 

		private void Awake() {
			InitHotkeys();
			checkbox.CheckedChanged += value => OnSearchByContentCheckboxStateChanged?.Invoke(value);
			inputField.onEndEdit.AddListener(_ => EndEditInputFieldHandler());
			warningButton.onClick.AddListener(NoFtsSheetsButtonClickedHandler);
		}

		/// <summary>
		/// Runs after every Update in each frame. Focus forces the dropdown open, and then
		/// isFocused is recomputed, so IsActive stays true while the dropdown alone is still
		/// expanded.
		/// </summary>
		private void LateUpdate() {
			if (inputField.isFocused && !dropdown.Expanded) {
				dropdown.Expanded = true;
			}
			isFocused.Value = inputField.isFocused || dropdown.Expanded;
		}

		public void SetHasWarning(bool value) {
			warningButton.gameObject.SetActive(value);
		}

		public void SetContentSearchEnabled(bool value) {
			checkbox.SetIsChecked(value, true);
		}

		private void NoFtsSheetsButtonClickedHandler() {
			OnWarningButtonClicked?.Invoke();
		}

		private void EndEditInputFieldHandler() {
			// Only a cancelled edit closes the dropdown; a normal end of edit leaves it as it is.
			if(inputField.wasCanceled && dropdown.Expanded) {
				dropdown.Expanded = false;
			}
		}

		#region confirm
		private void InitHotkeys()
		{
			triggers = new List<input2.TriggerData>()
			{
				new input2.TriggerData("Escape", UnfocusKeyHandler,new input2.HotKeyConfig(KeyCode.Escape, input2.HotkeyOptions.FullMatch_Blocker_NotLetter)),
				new input2.TriggerData("Enter", UnfocusKeyHandler,new input2.HotKeyConfig(KeyCode.Return, input2.HotkeyOptions.FullMatch_Blocker_NotLetter)),
				new input2.TriggerData("Enter", UnfocusKeyHandler,new input2.HotKeyConfig(KeyCode.KeypadEnter, input2.HotkeyOptions.FullMatch_Blocker_NotLetter)),
			};
		}

		public void Consume(input2.IReusableData inputData) {
			input2.Strategy.Consume(inputData, triggers);
		}

		public void Fill(input2.Input2Log log) {
			global::UIHelperShared.Fill(log, triggers, true);
		}

		private void UnfocusKeyHandler() {
			dropdown.Expanded = false;
		}
		#endregion
	}
}
