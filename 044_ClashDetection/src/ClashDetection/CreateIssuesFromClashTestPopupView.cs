/*
 * Passive view for the create-issues popup. It exposes the comment text, shows or hides the
 * fill-with-default button, sets the create button caption from the issue count, and reports the
 * width left for the create-issue action.
 */
using UnityEngine;
using UnityEngine.UI;
using ClashDetection.GroupingPopupComponents;
using ClashDetection.IssueAutomation.Advanced;

namespace ClashDetection
{
    public class CreateIssuesFromClashTestPopupView: PopupBaseView
    {
        [SerializeField] private RectOffset viewportOffset;
        [SerializeField] private VerticalLayoutGroup scrollContentLayout;
        [SerializeField] private VerticalLayoutGroup defaultIssueValuesBoxLayout;
        [SerializeField] private ZText createButtonText;
        [SerializeField] private Button fillWithDefaultButton;
        [SerializeField] private InputField commentInputField;

        public CreateIssueActionView createIssueActionView;
        public LayoutElement createIssueActionLayout;
        
        public string CommentText => commentInputField.text;
        public bool HasDefaultValues { set => fillWithDefaultButton.gameObject.SetActive(value); }
        
        public int IssueCount
        {
            // Counts below 2 use the singular caption. For example, 5 fills the plural format with
            // "5".
            set => createButtonText.text = value < 2 ? aux.UserText.IssueAutomation_CreateIssue : string.Format(aux.UserText.IssueAutomation_CreateMultipleIssues, value.ToString());
        }
        
        public void AddFillWithDefaultClickHandler(UnityEngine.Events.UnityAction listener)
        {
            fillWithDefaultButton.onClick.AddListener(listener);
        }
        
        public float GetTotalAvailableWidthForCreateIssueAction()
        {
            // Popup width minus the horizontal insets of the viewport, scroll content and defaults
            // box. For example, 600 - (10 + 20 + 16) = 554.
            return PopupRectTransform.rect.width - (viewportOffset.horizontal + scrollContentLayout.padding.horizontal + defaultIssueValuesBoxLayout.padding.horizontal);
        }
        
        public void Clear()
        {
            // Setting the text to null empties the field.
            commentInputField.text = null;
        }
    }
}
