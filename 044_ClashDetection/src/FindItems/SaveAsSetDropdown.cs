/*
 * Dropdown offering three search-set actions: save as new, update existing, and update current
 * when a target set has been given. Each choice closes the dropdown and raises its matching event.
 * The height is one of two configured values, picked by whether the update-current button is
 * visible, and the list is placed against its square button inside a constraint area. Every change
 * of Expanded first asks listeners to refresh the target set, so SetSearchSetForUpdate can be
 * called from that event before sizing and the caption are done.
 */
using System;
using aux;
using ui6;
using UnityEngine;
using vim;

namespace FindItems
{
    /// <summary>
    /// v2.1
    /// Dropdown listing options for creating new \ updating existing search sets in a specific way
    /// There are currently 3 options
    ///     - Save as new search set
    ///     - Update existing search set (from the selected search sets)
    ///     - When user currently selected a specific search set, and pops up this dropdown - then we show the "Update current search set"
    /// </summary>
    public class SaveAsSetDropdown : DropdownWithCanvas, input2.IInteractableConsumer
    {
        [Header("Save as Set Dropdown")]
        [SerializeField] private RectTransform buttonAreaRT;
        [SerializeField] private RectTransform dropdownRT;
        [SerializeField] private RectTransform constraintRT;
        [SerializeField] private float twoButtonContentHeight;
        [SerializeField] private float threeButtonContentHeight;
        
        [SerializeField] private SmartHoverTextButton saveAsNewSetBtn;
        [SerializeField] private SmartHoverTextButton updateExistingSetBtn;
        [SerializeField] private SmartHoverTextButton updateCurrentSetBtn;

        private SmartHoverActionList actionList;
        private MarkerSearchSet searchSetToUpdate;

        public event Action OnSaveAsNewSetClick;
        public event Action OnUpdateExistingSetClick;
        public event Action<MarkerSearchSet> OnUpdateCurrentSetClick;
        
        public event System.Action OnInteracted;
        public event Action OnRefreshSetToUpdateRequested;

        public bool IsActive => Expanded;

        protected override void Awake()
        {
            base.Awake();
            InitButtons();
        }

        /// <summary>
        /// A null target hides the update-current button, which in turn selects the two-button
        /// height when the dropdown opens.
        /// </summary>
        public void SetSearchSetForUpdate(MarkerSearchSet targetSet)
        {
            searchSetToUpdate = targetSet;
            updateCurrentSetBtn.gameObject.SetActive(targetSet != null);
        }
        
        private void InitButtons()
        {
            actionList = new SmartHoverActionList();
            actionList.Add(saveAsNewSetBtn, SaveAsNewSetBtn_OnClick);
            actionList.Add(updateExistingSetBtn, UpdateExistingSetBtn_OnClick);
            actionList.Add(updateCurrentSetBtn, UpdateCurrentSetBtn_OnClick);
        }

        private void SaveAsNewSetBtn_OnClick()
        {
            Expanded = false;
            OnSaveAsNewSetClick?.Invoke();
        }

        private void UpdateExistingSetBtn_OnClick()
        {
            Expanded = false;
            OnUpdateExistingSetClick?.Invoke();
        }
        
        /// <summary>
        /// Collapsing first raises OnRefreshSetToUpdateRequested, so the set passed here is the
        /// field's value after any refresh made by that event's listeners.
        /// </summary>
        private void UpdateCurrentSetBtn_OnClick()
        {
            Expanded = false;
            OnUpdateCurrentSetClick?.Invoke(searchSetToUpdate);
        }
        
        public void Consume(input2.IReusableData inputData)
        {
            actionList.Consume(inputData);
        }
        
        public void Fill(input2.Input2Log log)
        {
            log.Add("'Save as Set' Dropdown");
            actionList.Fill(log);
        }

        public override bool Expanded
        {
            get => base.Expanded;

            // The refresh request comes before base.Expanded so a new target set is in place
            // before OnExpand reads it, and it also fires on closing. Opening sizes and places the
            // list and reports interaction. Closing clears the action list's hover selection.
            set
            {
                OnRefreshSetToUpdateRequested?.Invoke();
                base.Expanded = value;
                if (value)
                {
                    OnExpand();
                    OnInteracted?.Invoke();
                }
                else
                {
                    actionList.ResetSelection();
                }
            }
        }

        private void OnExpand()
        {
            float contentHeight = updateCurrentSetBtn.gameObject.activeSelf ? threeButtonContentHeight : twoButtonContentHeight;
            
            dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, contentHeight);
            DropdownOpener.UpdatePositionBySquareButton(dropdownRT, buttonAreaRT, constraintRT);
            
            // The caption is rewritten only when a target exists. Otherwise the button is hidden
            // and keeps its earlier text.
            if (searchSetToUpdate != null)
            {
                updateCurrentSetBtn.SetCaption(string.Format(aux.UserText.FI_SaveAsSetDropdown_UpdateCurrentSet, searchSetToUpdate.Name));
            }
        }
    }
}
