/*
 * Serialized layout for one action row: it exposes the row's widgets to its controller and derives
 * the width left for the create-issue area by subtracting both horizontal paddings.
 */
using UnityEngine;
using ui6;

namespace ClashDetection.IssueAutomation.Advanced
{
    public class AdvancedAutomationActionView : MonoBehaviour
    {
        public bool Visible
        {
            // Visibility switches the holder's GameObject, not this component's own one.
            get => holder.gameObject.activeSelf;
            set => holder.gameObject.SetActive(value);
        }

        [SerializeField] public RectTransform holder;

        [SerializeField] private RectOffset selfPadding;

        [SerializeField] public ZText conditionThenOtherwiseLabel;

        [SerializeField] public ToggleButton6 actionTypeBtn;
        [SerializeField] public ZText actionTypeBtnText;
        [SerializeField] public RectTransform actionTypeBtnTransform;

        [SerializeField] private RectOffset createIssueAreaPadding;
        [SerializeField] public CreateIssueActionView createIssueActionView;

        [SerializeField] public float staticHeight;
        [SerializeField] public float createIssueAreaBaseHeight;

        public void SetTotalAvailableWidth(float totalAvailableWidth)
        {
            var freeWidth = GetFreeWidthForCreateIssueAction(totalAvailableWidth);
            createIssueActionView.SetTotalAvailableWidth(freeWidth);
        }

        public float GetFreeWidthForCreateIssueAction(float totalAvailableWidth)
        {
            // RectOffset.horizontal is left plus right. For example, a total of 400 with padding
            // 10+10 and area padding 8+8 leaves 364.
            return totalAvailableWidth - (selfPadding.horizontal + createIssueAreaPadding.horizontal);
        }
    }
}
