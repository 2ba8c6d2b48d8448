/*
 * Shows a modal popup that asks for a new search set name and a destination folder, then hands the
 * trimmed name and the chosen folder Guid to a callback supplied by the caller. Awake ties the
 * canvas to a visibility property, wires the buttons and name validation, builds a folder dropdown
 * controller from the serialized views, prepares Enter/Esc hotkeys, and registers the popup with
 * the Panels3D singleton as a gesture blocker and key consumer. OpenWithoutFolder stores the
 * callback, rebuilds the folder list with the root selected, and shows the popup. OK or Enter
 * reports the result and closes; Cancel or Esc only closes, and closing clears the dropdown's
 * entries.
 */
using ui6;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System;
using aux;
using ui5;
using input2;


namespace SSet
{
	public class CreateNewSearchSetPopup : MonoBehaviour, IInteractableConsumer
    {
        [SerializeField] private Canvas canvas;
        [SerializeField] private InputField inputFieldName;
        [SerializeField] private Text textInfo;
        [SerializeField] private Text textSelectedFolder;
        [SerializeField] private Image iconSelectedFolderIsShared;
        [SerializeField] private Sprite spriteShared;
        [SerializeField] private SearchSetsFolderDropdown foldersListDropdown;		
        [SerializeField] private Button buttonOK;
        [SerializeField] private Button buttonCancel;
        [SerializeField] private GUIGesturesHandler5 gestureBlocker;

        /// <summary>
        /// The handler enables the canvas on every change, so this property alone decides whether
        /// the popup is shown; IsActive and both hotkey handlers read it.
        /// </summary>
        private EventedProperty<bool> isVisibleProp = new EventedProperty<bool>();
		private Action<string, Guid> okCallback;
		private IList<TriggerData> triggers;
		
		private SearchSetsFolderDropdownController folderDropdownController;
		public bool IsActive => isVisibleProp.Value;
		
		public event Action OnInteracted;

        private void Awake()
		{
			isVisibleProp.SetHandlerAndCall(value => { canvas.enabled = value; });
			// OK stays disabled until the name field holds non-whitespace text.
			buttonOK.interactable = false;

			buttonOK.onClick.AddListener(ButtonOk_ClickHandler);
			buttonCancel.onClick.AddListener(ButtonCancel_ClickHandler);

			inputFieldName.onValueChanged.AddListener(InputFieldName_ValueChangedHandler);
			
			iGUIHelper.RegisterUI5Msg(isVisibleProp);

			var contextView = new SearchSetsFolderDropdownController.ContextView(foldersListDropdown, textSelectedFolder,
				iconSelectedFolderIsShared, spriteShared, textInfo);
			
			folderDropdownController = new SearchSetsFolderDropdownController(contextView);

			InitHotkeys();

			LSingleton<Panels3D>.Instance.AddGestureBlocker(GetBlocker(), GestureHandlersBuilder.Priority.MIDDLE);
            LSingleton<Panels3D>.Instance.AddKeyConsumer(this);
		}

		public void OpenWithoutFolder(IEnumerable<MarkerSearchSetWrapper> markerSearchSets, bool hasRightsToManageSharedSets, Action<string, Guid> _okCallback)
		{
			okCallback = _okCallback;
			
			// Guid.Empty with shared = false preselects the root entry, so OK without a folder
			// pick reports Guid.Empty.
			folderDropdownController.Refresh(Guid.Empty, false, hasRightsToManageSharedSets, markerSearchSets);
			
			// Started before Open, but the coroutine waits one frame, so the field is focused
			// again after the layout refresh that Open triggers.
			FocusInputFieldAfterLayoutRefreshing();
			Open();
		}

		public IGestureHandler GetBlocker()
        {
            return gestureBlocker;
        }

        void InputFieldName_ValueChangedHandler(string value)
		{
			var isInvalid = string.IsNullOrWhiteSpace(value);
			// For example, "   " disables OK, while " Walls " enables it.
			buttonOK.interactable = (isInvalid == false);
		}

        void ButtonOk_ClickHandler()
        {
            // SelectedFolderGuid is read before Close clears the dropdown; for example, " Walls "
            // is reported as "Walls".
            okCallback?.Invoke(inputFieldName.text.Trim(), folderDropdownController.SelectedFolderGuid);
            Close();
        }


        void ButtonCancel_ClickHandler()
        {
            Close();
        }

		void Open()
		{
			OnInteracted?.Invoke();
			// When the field held text, clearing it raises onValueChanged, which disables OK for
			// the new session.
			inputFieldName.text = string.Empty;

			SetIsActive(true);
			HelperV5.HackRefreshCanvasPixelPerfect(gameObject);
			inputFieldName.ActivateInputField();
		}

        void Close()
		{
            SetIsActive(false);
            folderDropdownController.Clear();
        }
        
        void SetIsActive(bool value)
        {
            isVisibleProp.Value = value;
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

		private void InitHotkeys()
		{
			triggers = new List<TriggerData>()
			{
				new TriggerData("Enter",KeyEnterPressHandler, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)),
				new TriggerData("Esc",KeyEscPressHandler, KeyCode.Escape),
			};
		}

		private void KeyEnterPressHandler()
		{
			// Enter follows the same rule as the OK button: it does nothing while the popup is
			// hidden or the name is blank.
			bool blockOk = !isVisibleProp.Value || string.IsNullOrWhiteSpace(inputFieldName.text);
			if (!blockOk)
			{
				ButtonOk_ClickHandler();
			}
		}

		private void KeyEscPressHandler()
		{
			// Esc is ignored while the popup is hidden, so this consumer does not close an already
			// closed popup.
			if(isVisibleProp.Value)
				ButtonCancel_ClickHandler();
		}

		public void Consume(IReusableData inputData)
		{
			// Runs the Enter/Esc triggers on the input, then calls ConsumeAllData on it.
			Strategy.Consume(inputData, triggers);
			inputData.ConsumeAllData();
		}

		public void Fill(Input2Log log)
		{
			log.Add($"{nameof(CreateNewSearchSetPopup)}");
		}
	}
}
