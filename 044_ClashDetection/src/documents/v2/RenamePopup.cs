/*
 * One popup serves three tasks: creating a folder, renaming a folder, and editing a sheet's number
 * and title. Each Open method wraps the caller's callback in a common three-argument result
 * handler. It then switches the state machine to a state that fills in captions, the character
 * limit, initial values and validation, shows the canvas and focuses the first field. Validation
 * writes error captions into the groups, and their error flags decide whether OK can be pressed.
 * OK reports success with the formatted field values. Cancel, Close and Escape report failure with
 * null values.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;
using UnityEngine.UI;

using input2;
using static StringExtensions;
using static UIHelperShared;
using static iGUIHelper;

namespace documents.v2 {
    public class RenamePopup : MonoBehaviour, IToggleConsumer
    {
        [SerializeField]
        private Canvas canvas;

        [SerializeField]
        private Text headerCaption;
        [SerializeField]
        private Group firstGroup;
        [SerializeField]
        private Group titleGroup;
        [SerializeField]
        private Text okButtonCaption;

        [SerializeField]
        private Button okButton;
        [SerializeField]
        private Button cancelButton;

        private enum StateEnum
        {
            Folder,
            Sheet
        }

        [Serializable]
        private class Group
        {
            public GameObject Container;
            public Text HeaderCaption;
            [SerializeField]
            private GameObject errorLabelContainer;
            [SerializeField]
            private Text errorLabel;
            [SerializeField]
            private ui7.ErrorBehaviour errorBehaviour;
            public ui7.InputField7 InputField;

            private EventedProperty<bool> errorState = new EventedProperty<bool>();
            public IGetEventedProperty<bool> ErrorState => errorState;

            public void SetErrorCaption(string text)
            {
                // Null or empty text clears the error and hides the label. Any other text shows
                // it, so validators return null when the value is valid.
                bool isError = string.IsNullOrEmpty(text) == false;
                errorLabel.text = text;
                errorLabelContainer.SetActive(isError);
                errorState.Value = isError;
                errorBehaviour.SetIsError(isError);
            }
        }


        private StateMachine<State> stateMachine;
        /// <summary>
        /// The arguments are success, the first field's value and the title value. The folder
        /// wrappers drop the third.
        /// </summary>
        private Action<bool, string, string> resultHandler;

        /// <summary>
        /// Drives the canvas; its value is also what IsActive reports.
        /// </summary>
        private EventedProperty<bool> isVisible = new EventedProperty<bool>(false);
        private IEnumerable<TriggerData> hotkeys;

        public bool IsActive => isVisible.Value;
        public IGetEventedProperty<bool> VisibleProp => isVisible;

        public delegate void FolderCallback(bool succes, string name);
        public delegate void SheetCallback(bool success, string number, string title);

        private void Awake()
        {
            stateMachine = new StateMachine<State>();
            isVisible.SetHandlerAndCall(value =>
            {
                canvas.enabled = value;
            });


            okButton.onClick.AddListener(OkButtonClickHandler);
            cancelButton.onClick.AddListener(CancelButtonClickHandler);

            // A change in either group's error flag recomputes whether OK can be pressed.
            firstGroup.ErrorState.SetHandlerAndCall(_ =>
            {
                RefreshOkButtonInteractable();
            });

            titleGroup.ErrorState.SetHandlerAndCall(_ =>
            {
                RefreshOkButtonInteractable();
            });

            InitializeHotkeys();
            iGUIHelper.RegisterUI5Msg(VisibleProp);
        }

        public void OpenToCreateFolder(string name, FolderCallback callback)
        {
            resultHandler = (success, folderName, _) =>
            {
                callback?.Invoke(success, folderName);
            };

            // A factory is passed so the new state is built only after the previous state has
            // ended and removed its field handlers.
            stateMachine.ChangeStateTo(() => new CreateFolderState(this, name));
            SetIsActive(true);
        }

        public void OpenToRenameFolder(string name, FolderCallback callback)
        {
            resultHandler = (success, folderName, _) =>
            {
                callback?.Invoke(success, folderName);
            };

            stateMachine.ChangeStateTo(() => new RenameFolderState(this, name));
            SetIsActive(true);
        }

        public void OpenToRenameSheet(string number, string title, SheetCallback callback)
        {
            resultHandler = (success, sheetNumber, sheetTitle) =>
            {
                callback?.Invoke(success, sheetNumber, sheetTitle);
            };

            stateMachine.ChangeStateTo(() => new RenameSheetState(this, number, title));
            SetIsActive(true);
        }

        public void Close()
        {
            CloseWithCancel();
        }

        private void RefreshView(StateEnum state)
        {
            // The title field is shown only for sheets. Its visibility also decides whether its
            // error counts toward the OK button.
            titleGroup.Container.SetActive(state == StateEnum.Sheet);
        }

        private void SetIsActive(bool value)
        {
            isVisible.Value = value;
            if (value == true)
            {
                // Focuses the first field each time the popup opens.
                firstGroup.InputField.InputField.Select();
            }
        }

        private void OkButtonClickHandler()
        {
            SetIsActive(false);
            // In folder mode the hidden title field is still read, but the folder wrapper ignores
            // that value.
            resultHandler?.Invoke(true,
                firstGroup.InputField.Value.FormatStringFromInputField(),
                titleGroup.InputField.Value.FormatStringFromInputField());
        }

        private void CancelButtonClickHandler()
        {
            CloseWithCancel();
        }

        private void CloseWithCancel()
        {
            SetIsActive(false);
            // A cancel passes false with null values; folder callbacks receive false and null.
            resultHandler?.Invoke(false, null, null);
        }

        private void RefreshOkButtonInteractable()
        {
            // The title's error counts only while its container is active, which happens in sheet
            // mode. For example, in folder mode an empty name disables OK, whatever the title
            // field holds.
            bool actual = firstGroup.ErrorState.Value == false && (titleGroup.Container.activeSelf == false || titleGroup.ErrorState.Value == false);
            okButton.interactable = actual;
        }

        public void InitializeHotkeys()
        {
            hotkeys = GetTriggers();
        }

        protected IEnumerable<TriggerData> GetTriggers()
        {
            return new List<TriggerData>() {
                Generate(okButton,
                new HotKeyConfig(KeyCode.Return)),
                Generate(cancelButton,
                new HotKeyConfig(KeyCode.Escape))
            };
        }

        public void Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, hotkeys);
            // After the hotkeys run, all remaining input is marked consumed while the popup
            // consumes input.
            inputData.ConsumeAllData();
        }

        void IConsumer.Fill(Input2Log log)
        {
            log.Add(aux.UnityHelpersShared.FullName(this));
            UIHelperShared.Fill(log, hotkeys);
        }

        private abstract class State : StateMachineStateBase
        {
            protected readonly RenamePopup popup;

            protected State(RenamePopup popup)
            {
                this.popup = popup;
            }

            protected abstract string headerName { get; }
            protected abstract string firstGroupName { get; }
            protected abstract int firstGroupCharLimit { get; }
            protected abstract string okButtonCaption { get; }
            protected abstract StateEnum state { get; }

            public override void Start()
            {
                popup.headerCaption.text = LocalizeString(headerName);
                popup.okButtonCaption.text = okButtonCaption;
                popup.firstGroup.HeaderCaption.text = LocalizeString(firstGroupName);
                popup.firstGroup.InputField.InputField.characterLimit = firstGroupCharLimit;
                popup.RefreshView(state);

                // Subclasses set initial field values after calling base.Start, so the validators
                // are already subscribed when those values are set.
                popup.firstGroup.InputField.ValueChanged += ValidateFirstGroupInputField;
                popup.titleGroup.InputField.ValueChanged += ValidateTitleGroupInputField;
            }

            public override void End()
            {
                popup.firstGroup.InputField.ValueChanged -= ValidateFirstGroupInputField;
                popup.titleGroup.InputField.ValueChanged -= ValidateTitleGroupInputField;
            }

            protected void ValidateFirstGroupInputField(string value)
            {
                string error = GetFirstGroupErrorCaption();
                popup.firstGroup.SetErrorCaption(error);
            }

            protected void ValidateTitleGroupInputField(string value)
            {
                string error = GetTitleErrorCaption();
                popup.titleGroup.SetErrorCaption(error);
            }

            protected abstract string GetFirstGroupErrorCaption();

            /// <summary>
            /// A title never produces an error, so in sheet mode only the number is validated.
            /// </summary>
            protected string GetTitleErrorCaption()
            {
                return null;
            }
        }

        private class RenameSheetState : State
        {
            protected override string headerName => LocalizeString("DocumentsGallery.EditSheetNumberAndTitle");
            protected override string firstGroupName => LocalizeString("Number");
            protected override int firstGroupCharLimit => 254;
            protected override string okButtonCaption => LocalizeString("DocumentsGallery.RenamePopup.Button.Save");

            protected override StateEnum state => StateEnum.Sheet;

            private readonly string number,
                title;

            public RenameSheetState(RenamePopup popup, string number, string title) : base(popup)
            {
                this.number = number;
                this.title = title;
            }

            public override void Start()
            {
                base.Start();
                // Both fields are filled with the current sheet values so the user edits them in
                // place.
                popup.firstGroup.InputField.SetValue(number);
                popup.titleGroup.InputField.SetValue(title);
            }


            protected override string GetFirstGroupErrorCaption()
            {
                // A number made only of whitespace counts as missing. For example, "  " produces
                // the enter-sheet-number error and disables OK.
                if (string.IsNullOrWhiteSpace(popup.firstGroup.InputField.Value))
                {
                    return LocalizeString("DocumentsGallery.EnterSheetNumber");
                }

                return null;
            }
        }
        /// <summary>
        /// Shared by folder creation and folder rename: both fill only the first field and require
        /// a name that is not blank. The subclasses supply only their captions.
        /// </summary>
        private abstract class FolderState : State
        {
            private readonly string name;

            protected override StateEnum state => StateEnum.Folder;
            protected override int firstGroupCharLimit => 254;

            protected FolderState(RenamePopup popup, string name) : base(popup)
            {
                this.name = name;
            }

            public override void Start()
            {
                base.Start();
                popup.firstGroup.InputField.SetValue(name);
            }


            protected override string GetFirstGroupErrorCaption()
            {
                // A blank or whitespace-only name gives an error caption; any other name clears
                // the error.
                if (string.IsNullOrWhiteSpace(popup.firstGroup.InputField.Value))
                {
                    return LocalizeString("DocumentsGallery.EnterFolderName");
                }

                return null;
            }
        }

        private class CreateFolderState : FolderState
        {
            protected override string headerName => LocalizeString("Create new folder");
            protected override string firstGroupName => LocalizeString("DocumentsGallery.FolderName");
            protected override int firstGroupCharLimit => 254;
            protected override string okButtonCaption => LocalizeString("Create");

            public CreateFolderState(RenamePopup popup, string name) : base(popup, name)
            {
            }
        }

        private class RenameFolderState : FolderState
        {
            protected override string headerName => LocalizeString("DocumentsGallery.EditFolderName");
            protected override string firstGroupName => LocalizeString("DocumentsGallery.FolderName");
            protected override int firstGroupCharLimit => 254;
            protected override string okButtonCaption => LocalizeString("DocumentsGallery.RenamePopup.Button.Save");

            public RenameFolderState(RenamePopup popup, string name) : base(popup, name)
            {
            }
        }
    }
}
