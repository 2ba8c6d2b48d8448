/*
 * Combines a tag layout with an input field and a TagsDropdown. It raises add and remove events
 * and rebuilds from whatever Refresh is given. Focus is an evented flag: becoming true pushes the
 * entered text to the dropdown and opens it, and becoming false raises EndEdit, hides the dropdown
 * and clears the input. While focused, Update drops focus on a left click outside the layout, the
 * dropdown and any visible context menu, and otherwise refocuses the input field every frame.
 * Escape and the dropdown's keys arrive through Consume only while focused.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using UnityEngine;
using UnityEngine.UI;

namespace ui7.tagsEditor {
    public class TagsEditor : MonoBehaviour, IToggleConsumer {
        public bool      IsActive   => isFocused.Value;
        public bool      IsExpanded => tagsContainer.IsExpanded;
        public IGetEventedProperty<bool> IsExpandable => tagsContainer.IsExpandable;
        public IGetEventedProperty<bool> IsFocused => isFocused;

        public event Action<string> OnAddTagClicked;
        public event Action<string> OnRemoveTagClicked;
        public event Action         EndEdit;
        public event Action         OnBackgroundClicked;

        [SerializeField]
        private Button     clickedBackground;
        [SerializeField]
        private GameObject viewContainer;
        [SerializeField]
        private TagsLayout tagsContainer;
        [SerializeField]
        private TagsDropdown     tagsDropdown;
        [SerializeField]
        private RectTransform    dropdownAnchorRT;

        private List<TriggerData>           hotkeys;
        private readonly EventedProperty<bool> isFocused = new EventedProperty<bool>();
        private readonly EventedProperty<bool> hasTags = new EventedProperty<bool>();
        private          ITextContextMenuView _copyPasteMenuView;
        
        /// <summary>
        /// An existing-tag click keeps the input focused and selected, while a new-tag click clears
        /// the input. The view container is active whenever there are tags or the editor is
        /// focused.
        /// </summary>
        private void Awake() {
            clickedBackground.onClick.AddListener(() => {
                OnBackgroundClicked?.Invoke();
            });
            
            tagsContainer.Initialize();
            tagsDropdown.Initialize();
            tagsContainer.ClearInputField();
            
            tagsContainer.OnTagRemoveClicked += tag => OnRemoveTagClicked?.Invoke(tag);
            tagsContainer.OnEnteredValueChanged += OnTagsContainerEnteredValueChanged;
            tagsContainer.OnTouchScreenKeyboardClosed += TouchScreenKeyboardDoneKeyHandler;

            tagsDropdown.OnTagClicked += tag => {
                OnAddTagClicked?.Invoke(tag);
                tagsContainer.FocusAndSelectInputField();
            };
            tagsDropdown.OnNewTagClicked += tag => {
                OnAddTagClicked?.Invoke(tag);
                tagsContainer.ClearInputField();
            };

            isFocused.SetHandlerAndCall(value => {
                tagsContainer.SetIsFocused(value);
                if (value) {
                    tagsDropdown.RefreshEnteredTag(tagsContainer.EnteredTag);
                    tagsDropdown.Open();
                } else {
                    EndEdit?.Invoke();
                    tagsDropdown.Hide();
                    tagsContainer.ClearInputField();
                }
            });
            tagsContainer.UnfocusRequest += UnfocusRequestHandler;
            
            InitHotkeys();

            new AnyTrueProps(hasTags, isFocused).SetHandlerAndCall(val => {
                viewContainer.SetActive(val);
            });

            _copyPasteMenuView = SingletonShared<ITextContextMenuView>.Instance;
        }

        /// <summary>
        /// The typed text is normalized by both helpers before it reaches the dropdown, so matching
        /// and the new-tag value use the cleaned string.
        /// </summary>
        private void OnTagsContainerEnteredValueChanged() {
            var validated = ValidateTagInput(tagsContainer.EnteredTag);
            tagsDropdown.RefreshEnteredTag(validated);
        }

        private static string ValidateTagInput(string str) {
            str = str.FormatStringFromInputField();
            str = str.TrimExtraWhitespacesBetweenWords();
            return str;
        }

        /// <summary>
        /// Refocusing the input every frame keeps typing directed at the editor until an outside
        /// click or another unfocus path clears isFocused.
        /// </summary>
        private void Update() {
            if (isFocused.Value) {
                if (IsClickedOutside()) {
                    isFocused.Value = false;
                } else {
                    tagsContainer.FocusAndSelectInputField();
                }
            }
        }

        /// <summary>
        /// hasTags is set after rebuilding, so an empty tag list with no focus deactivates the view
        /// container.
        /// </summary>
        public void Refresh(IEnumerable<string> allTags, IReadOnlyList<string> currentTags) {
            Clear();
            tagsContainer.AddRange(currentTags);
            tagsDropdown.Refresh(allTags, currentTags);
            hasTags.Value = currentTags.Count > 0;
        }

        public void Clear() {
            tagsContainer.Clear();
        }

        public void SetIsExpanded(bool value) {
            tagsContainer.SetIsExpanded(value);
        }

        /// <summary>
        /// Turning editing off also drops focus, which hides the dropdown and raises EndEdit.
        /// </summary>
        public void SetCanEdit(bool value) {
            tagsContainer.SetCanEdit(value);
            if (!value) {
                isFocused.Value = false;
            }
        }

        public void Focus() => isFocused.Value = true;
        public void Unfocus() => isFocused.Value = false;
        
        /// <summary>
        /// Checked only on the frame the left button goes down. A click inside the layout, the
        /// dropdown or a visible copy/paste menu keeps focus.
        /// </summary>
        private bool IsClickedOutside() {
            if (!Input.GetMouseButtonDown(0))
                return false;
            
            var isMouseInsideContainer =
                RectTransformUtility.RectangleContainsScreenPoint(tagsContainer.Container, Input.mousePosition);
            
            var isMouseInsideDropdown =
                RectTransformUtility.RectangleContainsScreenPoint(tagsDropdown.Container, Input.mousePosition);

            var isMouseInsideContextMenu =
                _copyPasteMenuView.IsVisible && _copyPasteMenuView.IsMousePositionInsideContainer();
            
            return !isMouseInsideContainer && 
                   !isMouseInsideDropdown &&
                   !isMouseInsideContextMenu;
        }

        private void UnfocusRequestHandler() {
            Unfocus();
        }
        
        private void InitHotkeys() {
            hotkeys = new List<TriggerData> {
                new TriggerData("Escape", EscapeHandler, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.Default)),
            };
        }

        /// <summary>
        /// Done adds the typed tag only if the dropdown's new-tag row is shown. Every status,
        /// including cancel, then ends focus.
        /// </summary>
        private void TouchScreenKeyboardDoneKeyHandler(TouchScreenKeyboard.Status status) {
            if (status == TouchScreenKeyboard.Status.Done) {
                tagsDropdown.TryToAddNewTag();
            }
            
            Unfocus();
        }

        #region IToggleConsumer
        /// <summary>
        /// Input is ignored unless focused. The Escape hotkey is checked before the dropdown's
        /// arrow and Enter handling.
        /// </summary>
        public void Consume(IReusableData inputData) {
            if (!isFocused.Value)
                return;
            Strategy.Consume(inputData, hotkeys);
            tagsDropdown.Consume(inputData);
        }

        public void Fill(Input2Log log) {
            log.Add("Tags editor");
        }
        #endregion

        private void EscapeHandler() {
            Unfocus();
        }
    }
}
