/*
 * Shows tags as an editable list, as a placeholder when several documents differ, or as a none
 * view, and relays its buttons' and the tag editor's clicks as its own events. Awake forwards each
 * event, shows the expand button only while the editor can expand, and starts in the collapsed
 * state. Callers choose a mode with RefreshAsSingle, RefreshAsMultipleView or RefreshAsNone,
 * supply tags with RefreshTags, and set edit rights with SetCanEdit. Input is forwarded to the
 * editor only while the editor is active.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using ui7.tagsEditor;
using UnityEngine.UI;
using UnityEngine;

namespace documents.v2.infoPanel
{
    public class TagsFieldView : MonoBehaviour, IToggleConsumer
    {
        [Serializable]
        private struct ExpandButton
        {
            public Button ClickArea;
            public Image Icon;
            public Sprite ExpandedView;
            public Sprite CollapsedView;

            public void SetIsExpanded(bool value)
            {
                Icon.sprite = value ? ExpandedView : CollapsedView;
            }
        }

        private enum ViewMode
        {
            Common,
            Multiple,
            None
        }

        [SerializeField] private ZText editTagsButtonCaption;
        [SerializeField] private RectTransform buttonContainer;
        [SerializeField] private ExpandButton expandButton;
        [SerializeField] private TagsEditor tagsEditor;
        [SerializeField] private GameObject commonView;
        [SerializeField] private GameObject multipleView;
        [SerializeField] private GameObject noneView;
        [SerializeField] private Button clickedBackground;
        [SerializeField] private Button buttonOpenTagsMultiedit;
        [SerializeField] private ui7.Button7 addTagsButton;

        /// <summary>
        /// Both captions call LocalizeString on every read instead of caching the result.
        /// </summary>
        private static string addTagsCaption => "Documents2.Info.AddTags".LocalizeString();
        private static string editTagsCaption => "Documents2.Info.EditTags".LocalizeString();

        public event Action OnAddTagsButtonClicked;
        public event Action OnFieldBackgroundClicked;
        public event Action OnOpenTagsEditorPopupButtonClicked;
        public event Action OnTagsEditorBackgroundClicked;
        public event Action<string> OnAddTagClicked;
        public event Action<string> OnRemoveTagClicked;

        /// <summary>
        /// SheetsView uses this focus flag to decide whether to route input here.
        /// </summary>
        public bool IsActive => tagsEditor.IsFocused.Value;
        public TagsEditor TagsEditor => tagsEditor;
        public IGetEventedProperty<bool> IsFocused => tagsEditor.IsFocused;

        private void Awake()
        {
            addTagsButton.OnClicked += () => OnAddTagsButtonClicked?.Invoke();
            clickedBackground.onClick.AddListener(() => OnFieldBackgroundClicked?.Invoke());
            buttonOpenTagsMultiedit.onClick.AddListener(() => OnOpenTagsEditorPopupButtonClicked?.Invoke());
            tagsEditor.OnBackgroundClicked += () => OnTagsEditorBackgroundClicked?.Invoke();
            tagsEditor.OnAddTagClicked += (string tag) => OnAddTagClicked?.Invoke(tag);
            tagsEditor.OnRemoveTagClicked += (string tag) => OnRemoveTagClicked?.Invoke(tag);

            // The expand button's visibility follows the editor's IsExpandable property.
            tagsEditor.IsExpandable.SetHandlerAndCall(value => expandButton.ClickArea.gameObject.SetActive(value));
            expandButton.ClickArea.onClick.AddListener(() =>
            {
                // The new state is taken from the editor itself and then applied to both the
                // editor and the icon, which keeps them in step. For example, a collapsed editor
                // becomes expanded with the expanded icon on one click.
                var isExpanded = !tagsEditor.IsExpanded;
                tagsEditor.SetIsExpanded(isExpanded);
                expandButton.SetIsExpanded(isExpanded);
            });

            // The editor starts collapsed, with the icon set to match.
            tagsEditor.SetIsExpanded(false);
            expandButton.SetIsExpanded(false);
        }

        public void RefreshAsMultipleView(bool allSheetsHasSameTags)
        {
            // For several sheets, the editor's tags are cleared and the caption reads "edit".
            // Identical tags show the common view; differing tags show the multiple placeholder.
            tagsEditor.Clear();
            editTagsButtonCaption.text = editTagsCaption;
            if (allSheetsHasSameTags)
            {
                RefreshViewMode(ViewMode.Common);
                return;
            }

            RefreshViewMode(ViewMode.Multiple);
        }

        /// <summary>
        /// Unlike the multiple case, this does not clear the editor; it only switches the caption
        /// to "add".
        /// </summary>
        public void RefreshAsSingle()
        {
            editTagsButtonCaption.text = addTagsCaption;
            RefreshViewMode(ViewMode.Common);
        }

        public void RefreshAsNone()
        {
            RefreshViewMode(ViewMode.None);
        }

        public void RefreshTags(IEnumerable<string> allTags, IReadOnlyList<string> currentTags)
        {
            tagsEditor.Refresh(allTags, currentTags);
        }

        /// <summary>
        /// Adding and removing are gated separately: canAdd shows or hides the add button, and
        /// canRemove is passed to the editor.
        /// </summary>
        public void SetCanEdit(bool canAdd, bool canRemove)
        {
            addTagsButton.gameObject.SetActive(canAdd);
            tagsEditor.SetCanEdit(canRemove);
        }

        public void Focus()
        {
            tagsEditor.Focus();
        }

        /// <summary>
        /// Exactly one of the three views is active for any mode.
        /// </summary>
        private void RefreshViewMode(ViewMode mode)
        {
            commonView.SetActive(mode == ViewMode.Common);
            multipleView.SetActive(mode == ViewMode.Multiple);
            noneView.SetActive(mode == ViewMode.None);
        }

        /// <summary>
        /// This checks the editor's own IsActive rather than the focus flag that the panel checks.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            if (tagsEditor.IsActive)
            {
                tagsEditor.Consume(inputData);
            }
        }

        public void Fill(Input2Log log)
        {
            log.Add("tags field");
        }
    }
}
