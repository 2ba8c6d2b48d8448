/*
 * The pooled row view for one grouping rule. It forwards edit, warning and remove clicks as
 * events, shows the name, the warning icon and the drop lines, and answers the drag hit tests. The
 * drag handle and the remove button follow edit mode, and the edit button also needs the rule to
 * be editable. Positions take a y that grows downward.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.GroupingPopupComponents
{
    public class GroupsGroupingRuleElement : MonoBehaviour
    {
        /// <summary>
        /// None hides both drop lines. Top and Bot each show one of them.
        /// </summary>
        public enum eDropPosition
        {
            Top,
            Bot,
            None
        }

        public event Action OnEditClicked;
        public event Action OnRemoveClicked;

        [SerializeField]
        private RectTransform rectTransform;
        [SerializeField]
        private RectTransform dragAndDropArea;
        [SerializeField]
        private Text nameCaption;
        [SerializeField]
        private Button buttonEdit;
        [SerializeField]
        private Button iconWarning;
        [SerializeField]
        private StaticTooltip warningTooltip;
        [SerializeField]
        private Button buttonRemove;
        [SerializeField]
        private GameObject topDropLine;
        [SerializeField]
        private GameObject bottomDropLine;

        private bool isEditable;
        private bool isEditMode;
        
        
        private void Awake()
        {
            buttonEdit.onClick.AddListener(() => OnEditClicked?.Invoke());
            buttonRemove.onClick.AddListener(() => OnRemoveClicked?.Invoke());
            // Clicking the warning icon raises the same event as the edit button.
            iconWarning.onClick.AddListener(() => OnEditClicked?.Invoke());
        }
        
        public void SetIsEditable(bool value)
        {
            isEditable = value;
            RefreshEditButtonView();
        }

        public void SetIsEditMode(bool value)
        {
            isEditMode = value;
            dragAndDropArea.gameObject.SetActive(value);
            buttonRemove.gameObject.SetActive(value);
            RefreshEditButtonView();
        }
        
        public void SetPosition(float x, float y)
        {
            // y grows downward in the list, so it is negated: y 66 gives an anchored y of -66.
            rectTransform.anchoredPosition = new Vector2(x, -y);
        }
        
        public void Refresh(string name)
        {
            nameCaption.text = name;
        }

        public void SetIsWarningEnabled(bool value, string tooltipCaption)
        {
            iconWarning.gameObject.SetActive(value);
            // The tooltip text is set even when the icon is hidden.
            warningTooltip.SetText(tooltipCaption);
        }
        
        public void RefreshDropLine(eDropPosition pos)
        {
            bottomDropLine.SetActive(pos == eDropPosition.Bot);
            topDropLine.SetActive(pos == eDropPosition.Top);
        }
        
        /// <summary>
        /// A drag can start only from the handle area, not from the whole row.
        /// </summary>
        public bool IsDragStartHandled(Vector2 mouse)
        {
            return UnityHelpersShared.RectangleContainsUIPoint(dragAndDropArea, mouse);
        }
        
        /// <summary>
        /// Drop targeting uses the whole row rectangle.
        /// </summary>
        public bool IsDragHandled(Vector2 mouse)
        {
            return UnityHelpersShared.RectangleContainsUIPoint(rectTransform, mouse);
        }

        public bool IsMouseYHigher(Vector2 mouse)
        {
            // The reference line is half the row's height below its world y. The mouse is
            // converted to screen space before the comparison.
            float y = rectTransform.position.y - rectTransform.rect.height / 2;
            mouse = UnityHelpersShared.AdoptUIToScreen(mouse);
            return mouse.y > y;
        }
        
        /// <summary>
        /// Both the edit button's visibility and the warning icon's clickability need editable and
        /// edit mode together, so either setter refreshes them.
        /// </summary>
        private void RefreshEditButtonView()
        {
            buttonEdit.gameObject.SetActive(isEditable && isEditMode);
            iconWarning.interactable = isEditable && isEditMode;
        }
    }
}
