/*
 * Wraps one group panel of the find-items UI. Clicks on the expand, close and settings controls
 * become events for the group's owner. The view also exposes the header, content and item
 * containers and layout offsets that an outside layout pass reads. Input from the
 * IInteractableConsumer members goes to the settings dropdown only while it is open. The
 * search-within picker adds gesture blockers and is collapsed here, but is not fed input. The
 * expand state is not stored, so SetExpanded must be called to show it.
 */
using System.Collections.Generic;
using UnityEngine;
using ui6;
using UnityEngine.UI;

namespace FindItems
{
    /// <summary>
    /// Bridges user input to FindItems
    /// </summary>
    public class GroupView : BaseView5, input2.IInteractableConsumer
    {
        [SerializeField] private RectTransform headerArea;
        [SerializeField] private RectTransform contentArea;
        public RectTransform ContentArea => contentArea;

        [Header("Header")]
        [SerializeField] public float headerHeight;
        
        [SerializeField] private RectTransform dragElement;
        public RectTransform DragArea => dragElement;

        [SerializeField] private FindItemsGroupDropdown settingsDropdown;
        [SerializeField] private GameObject expandIcon;
        [SerializeField] private GameObject collapseIcon;
        [SerializeField] private Button expandBtn;
        [SerializeField] private Button closeBtn;

        [Header("Content")]
        [SerializeField] private int layoutVerticalOffset;
        [SerializeField] private RectOffset contentOffset;
        
        [SerializeField] private RectTransform itemsContainer;

        [SerializeField] private SearchWithinPicker searchWithinPicker;
        public SearchWithinPicker SearchWithinView => searchWithinPicker;

        public event System.Action OnInteracted;
        public event System.Action OnCloseRequested;
        public event System.Action OnToggleExpandRequested;
        public event System.Action<FindItemsGroupDropdown.MenuAction> OnMenuActionClicked;

        /// <summary>
        /// Subscribes once on wake. The buttons only raise requests, so the owner decides whether
        /// the group really closes or toggles.
        /// </summary>
        void Awake()
        {
            expandBtn.onClick.AddListener(ExpandBtn_OnClick);
            closeBtn.onClick.AddListener(CloseBtn_OnClick);
            
            settingsDropdown.OnClick += SettingsDropdown_OnClick;
            settingsDropdown.OnInteracted += CallOnInteracted;
        }

        /// <summary>
        /// Both dropdowns are closed before the menu action is raised, so the menu is already shut
        /// when listeners handle the action.
        /// </summary>
        private void SettingsDropdown_OnClick(FindItemsGroupDropdown.MenuAction action)
        {
            CollapseDropdowns();
            OnMenuActionClicked?.Invoke(action);
        }

        private void CallOnInteracted()
        {
            OnInteracted?.Invoke();
        }
        
        /// <summary>
        /// Only the width is set, and the height keeps its current value.
        /// </summary>
        public void SetAvailableWidth(float availableWidth)
        {
            thisContainer.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, availableWidth);
        }

        /// <summary>
        /// Expanded shows the collapse icon and the content area. Collapsed shows the expand icon
        /// and hides the content, so the two icons end up in opposite states.
        /// </summary>
        public void SetExpanded(bool expanded)
        {
            expandIcon.gameObject.SetActive(!expanded);
            collapseIcon.gameObject.SetActive(expanded);
            contentArea.gameObject.SetActive(expanded);
        }

        private void ExpandBtn_OnClick()
        {
            OnToggleExpandRequested?.Invoke();
        }

        private void CloseBtn_OnClick()
        {
            OnCloseRequested?.Invoke();
        }

        public RectTransform RectTransform => thisContainer;
        public RectTransform ItemsContainer => itemsContainer;
        public int LayoutVerticalOffset => layoutVerticalOffset;
        public RectOffset ContentOffset => contentOffset;

        public void CollapseDropdowns()
        {
            settingsDropdown.Expanded = false;
            searchWithinPicker.CollapseDropdown();
        }

        /// <summary>
        /// Appends the areas of open dropdowns to the caller's list without clearing it, so one
        /// list can collect blockers from many views.
        /// </summary>
        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            settingsDropdown.GetActiveGesturesBlockers(list);
            searchWithinPicker.GetActiveGesturesBlocker(list);
        }

        public bool IsActive => settingsDropdown.IsActive;
        
        /// <summary>
        /// Forwards input only while the settings dropdown is open, which matches IsActive.
        /// Otherwise the call does nothing.
        /// </summary>
        public void Consume(input2.IReusableData inputData)
        {
            if (settingsDropdown.IsActive)
            {
                settingsDropdown.Consume(inputData);
            }
        }

        public void Fill(input2.Input2Log log)
        {
            settingsDropdown.Fill(log);
        }
    }
}
