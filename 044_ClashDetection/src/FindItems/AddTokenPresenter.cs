/*
 * Turns clicks on the add-token view into request events that listeners use to add a group, a
 * property condition, the current selection, items below it, a search set, its conditions or a
 * section box. SubscribeForView attaches one private handler per view event, and
 * UnsubscribeFromView detaches the same handlers. Each handler re-raises the matching presenter
 * event, and a click with no subscribers is dropped. Calls for the view area, gesture blockers,
 * dropdown collapse, input consumption and log filling reach the view only while it exists, and
 * otherwise do nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using input2;
using ui6;
namespace FindItems
{
    public class AddTokenPresenter : Presenter<AddTokenView>, IItemPresenter, IConditionBuildBaseSource, IDrawableCustomHeight, IDrawable, IFilterable, IHasHeight, IInteractableConsumer, IToggleConsumer, IConsumer
    {
        public event Action OnAddPropertyConditionRequested;
        public event Action OnAddCurrentSelectionRequested;
        public event Action OnAddBelowCurrentSelectionRequested;
        public event Action OnAddSearchSetRequested;
        public event Action OnAddSearchSetConditionsRequested;
        public event Action OnAddSectionBoxRequested;
        public event Action OnAddGroupRequested;
        public event Action OnInteracted;

        /// <summary>
        /// Set only in the constructor, so it stays at the prefab's height for the presenter's
        /// whole life.
        /// </summary>
        public float height { get; private set; }

        public AddTokenPresenter(AddTokenView prefab) : base(prefab)
        {
            height = prefab.height;
        }

        protected override void RefreshView()
        {
        }

        protected override void SubscribeForView()
        {
            // This list must mirror UnsubscribeFromView handler for handler, or a detached view
            // would keep calling into this presenter.
            View.OnAddGroupClicked += View_OnAddGroupClicked;
            View.OnAddCurrentSelectionClicked += View_OnAddCurrentSelectionClicked;
            View.OnAddBelowCurrentSelectionClicked += View_OnAddBelowCurrentSelectionClicked;
            View.OnAddPropertyConditionClicked += View_OnAddPropertyConditionClicked;
            View.OnAddSearchSetClicked += View_OnAddSearchSetClicked;
            View.OnAddSearchSetConditionsClicked += View_OnAddSearchSetConditionsClicked;
            // The selection-box click is re-raised as OnAddSectionBoxRequested.
            View.OnAddSelectionBoxClicked += View_OnAddSelectionBoxClicked;
            View.OnInteracted += View_OnInteracted;
        }

        protected override void UnsubscribeFromView()
        {
            View.OnAddGroupClicked -= View_OnAddGroupClicked;
            View.OnAddCurrentSelectionClicked -= View_OnAddCurrentSelectionClicked;
            View.OnAddBelowCurrentSelectionClicked -= View_OnAddBelowCurrentSelectionClicked;
            View.OnAddPropertyConditionClicked -= View_OnAddPropertyConditionClicked;
            View.OnAddSearchSetClicked -= View_OnAddSearchSetClicked;
            View.OnAddSearchSetConditionsClicked -= View_OnAddSearchSetConditionsClicked;
            View.OnAddSelectionBoxClicked -= View_OnAddSelectionBoxClicked;
            View.OnInteracted -= View_OnInteracted;
        }

        private void View_OnAddGroupClicked()
        {
            OnAddGroupRequested?.Invoke();
        }

        private void View_OnAddPropertyConditionClicked()
        {
            OnAddPropertyConditionRequested?.Invoke();
        }

        private void View_OnAddCurrentSelectionClicked()
        {
            OnAddCurrentSelectionRequested?.Invoke();
        }

        private void View_OnAddBelowCurrentSelectionClicked()
        {
            OnAddBelowCurrentSelectionRequested?.Invoke();
        }

        private void View_OnAddSearchSetClicked()
        {
            OnAddSearchSetRequested?.Invoke();
        }

        private void View_OnAddSearchSetConditionsClicked()
        {
            OnAddSearchSetConditionsRequested?.Invoke();
        }

        private void View_OnAddSelectionBoxClicked()
        {
            OnAddSectionBoxRequested?.Invoke();
        }
        
        private void View_OnInteracted()
        {
            OnInteracted?.Invoke();
        }

        public RectTransform GetActiveViewArea()
        {
            // Callers get null rather than a stale transform when no view is instantiated.
            return IsViewExist ? View.RectTransform : null;
        }

        /// <summary>
        /// Appends the view's blockers to the caller's list, which is left unchanged when there is
        /// no view.
        /// </summary>
        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            if (IsViewExist)
            {
                View.GetActiveGesturesBlockers(list);
            }
        }

        public void CollapseDropdowns()
        {
            if (IsViewExist)
            {
                View.CollapseDropdown();
            }
        }

        public void SetAvailableWidth(float availableWidth)
        {
            
        }

        public void FillInConditionExpression(IConditionBuilder conditionBuilder)
        {
            
        }

        /// <summary>
        /// Active exactly while a view instance exists, the same test the forwarding methods use.
        /// </summary>
        public bool IsActive => IsViewExist;

        public void Consume(IReusableData inputData)
        {
            // Input is forwarded only when View is non-null, and is otherwise discarded.
            View?.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            View?.Fill(log);
        }
    }
}
