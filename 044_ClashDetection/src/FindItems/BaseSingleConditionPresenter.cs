/*
 * Shared base for a presenter of one search condition and its view. It re-raises the view's
 * interaction, close and menu events as its own events, and guards view access because the view
 * may not exist. It adds its condition to a builder only while it is marked findable. Findability
 * is an evented property that only subclasses change, through SetIsFindAvailable. Subclasses also
 * supply the condition itself and the cloning. The group flag given to the constructor is passed
 * to the view on each refresh.
 */
using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;
using static ralveto.Project.Props5.Search;

namespace FindItems
{
    public abstract class BaseSingleConditionPresenter<T, DD> 
        : Presenter<T>, ISingleConditionPresenter where T : BaseConditionView<DD> where DD : FindItemsSettingsDropdown
        
    {
        public event Action OnInteracted;
        public event Action OnCloseRequested;
        public event Action<FindItemsSettingsDropdown.MenuAction> OnMenuActionClicked;

        /// <summary>
        /// Fixed at construction and passed to the view on refresh to pick the header offset.
        /// </summary>
        private bool isInGroup;

        /// <summary>
        /// Exposes the flag for observation only; only derived classes can change it, through
        /// SetIsFindAvailable.
        /// </summary>
        public IGetEventedProperty<bool> IsFindAvailable
        {
            get
            {
                return isFindAvailable;
            }
        }

        public float height { get; protected set; }

        protected abstract Condition GetCondition();
        public abstract IConditionLikeItemPresenter CreateCloneIn(IConditionLikeItemCloner cloner);

        private readonly EventedProperty<bool> isFindAvailable = new EventedProperty<bool>();
        
        public BaseSingleConditionPresenter(T prefab, bool isInGroup) : base(prefab)
        {
            this.isInGroup = isInGroup;
        }

        /// <summary>
        /// A single condition has no children, so it counts as not findable exactly when its own
        /// flag is false.
        /// </summary>
        public bool CheckAnyConditionNotFindAvailable()
        {
            return !isFindAvailable.Value;
        }

        protected void SetIsFindAvailable(bool isFindAvailable)
        {
            this.isFindAvailable.Value = isFindAvailable;
        }
        
        /// <summary>
        /// Adds the view's blockers to the caller's list; with no view, nothing is added.
        /// </summary>
        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            if (IsViewExist)
            {
                View.GetActiveGesturesBlockers(list);
            }
        }

        /// <summary>
        /// Returns null when no view exists, so callers must handle a missing area.
        /// GetActiveViewArea does the same.
        /// </summary>
        public RectTransform GetActiveDragableArea()
        {
            if (IsViewExist)
            {
                return View.DragArea;
            }
            return null;
        }

        public RectTransform GetActiveViewArea()
        {
            if (IsViewExist)
            {
                return View.RectTransform;
            }
            return null;
        }

        public void CollapseDropdowns()
        {
            if (IsViewExist)
            {
                View.CollapseDropdowns();
            }
        }

        protected override void RefreshView()
        {
            if (IsViewExist)
            {
                View.RefreshHeaderOffset(isInGroup);
            }
        }

        /// <summary>
        /// These handlers are the same ones removed in UnsubscribeFromView, so the two methods must
        /// stay paired to keep events from being forwarded after the view is unbound.
        /// </summary>
        protected override void SubscribeForView()
        {
            View.OnInteracted += View_OnInteracted;
            View.OnCloseRequested += View_OnCloseRequested;
            View.OnMenuActionClicked += View_OnMenuActionClicked;
        }

        protected override void UnsubscribeFromView()
        {
            View.OnInteracted -= View_OnInteracted;
            View.OnCloseRequested -= View_OnCloseRequested;
            View.OnMenuActionClicked -= View_OnMenuActionClicked;
        }

        /// <summary>
        /// Re-raises view events as presenter events so listeners need no reference to the view.
        /// The null-conditional invoke means having no subscriber is harmless.
        /// </summary>
        private void View_OnMenuActionClicked(FindItemsSettingsDropdown.MenuAction actionType)
        {
            OnMenuActionClicked?.Invoke(actionType);
        }

        private void View_OnCloseRequested()
        {
            OnCloseRequested?.Invoke();
        }

        private void View_OnInteracted()
        {
            OnInteracted?.Invoke();
        }
        
        /// <summary>
        /// Both are empty by default; derived presenters override them when they need width layout
        /// or have blocker errors to report.
        /// </summary>
        public virtual void SetAvailableWidth(float availableWidth) { }

        public virtual void GetBlockerErrors(List<string> errorOutputList) { }

        /// <summary>
        /// GetCondition is called only while findable, so subclasses are not asked to build a
        /// condition from incomplete input, and an unfindable condition adds no token at all.
        /// </summary>
        public void FillInConditionExpression(IConditionBuilder conditionBuilder)
        {
            if (IsFindAvailable.Value)
            {
                Condition condition = GetCondition();
                conditionBuilder.AddCondition(condition);
            }
        }

        /// <summary>
        /// Active means only that a view is currently bound.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return IsViewExist;
            }
        }
        
        /// <summary>
        /// Input is dropped when no view exists; Fill does the same with the log.
        /// </summary>
        public void Consume(input2.IReusableData inputData)
        {
            View?.Consume(inputData);
        }

        public void Fill(input2.Input2Log log)
        {
            View?.Fill(log);            
        }
    }
}
