/*
 * Header strip of a list filter dropdown. It turns the toggle and close button clicks into plain
 * events, and shows the title, the value caption and an optional warning. Listeners are attached
 * in Awake, so subscribers only need the two events.
 */
using System;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
    /// <summary>
    /// Header view for the ListFilterDropdown.
    /// Common element for any List-filters, used to toggle the expanded/collapsed state of filter.
    /// </summary>
    public class FilterDropdownHeader: MonoBehaviour
    {
        [SerializeField] private RectTransform rt;
        [SerializeField] private ToggleButton6 toggleExpandedBtn;
        [SerializeField] private RectTransform warningHolder;
        [SerializeField] private StaticTooltip warningTooltip;
        [SerializeField] private Button closeFilterButton;
        [SerializeField] private ZText titleLabel;
        [SerializeField] private ZText valueLabel;
            
        public event Action OnCloseFilterClick;
        public event Action OnToggleExpandedClick;
        
        public RectTransform RectTransform => rt;
        
        private void Awake()
        {
            // The lambdas read the events at click time, so handlers added after Awake still
            // receive clicks.
            toggleExpandedBtn.OnClick.AddListener(() => { OnToggleExpandedClick?.Invoke(); });
            closeFilterButton.onClick.AddListener(() => { OnCloseFilterClick?.Invoke(); });
        }

        public void SetCloseFilterAvailable(bool available)
        {
            closeFilterButton.gameObject.SetActive(available);
        }

        public void SetToggled(bool isToggled)
        {
            toggleExpandedBtn.SetState(isToggled);
        }
        
        public void SetTitle(string caption)
        {
            // An empty caption hides the title label. Otherwise a colon is appended, so "Status"
            // becomes "Status:".
            bool hasCaption = !string.IsNullOrEmpty(caption);
            titleLabel.gameObject.SetActive(hasCaption);

            if (hasCaption)
                titleLabel.text = string.Format("{0}:", caption);
        }
        
        public void SetValueCaption(string caption)
        {
            valueLabel.text = caption;
        }

        public void SetWarning(string caption)
        {
            var hasWarning = !string.IsNullOrEmpty(caption);
            // The holder is hidden for an empty warning, but the tooltip text is updated in both
            // cases.
            warningHolder.gameObject.SetActive(hasWarning);
            warningTooltip.SetText(caption);
        }
    }
}
