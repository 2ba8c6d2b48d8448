/*
 * Pairs a grouping rule with an optional pooled row view for the list builder. It keeps the name,
 * broken state, tooltip, edit mode and editability while no view exists, and Create applies them
 * all when it spawns a view. Release unsubscribes and returns the view to the pool. Row clicks are
 * re-raised as presenter events only while a view exists, and the hit tests return false without
 * one.
 */
using System;
using aux;
using UnityEngine;
using ui6;

namespace ClashDetection.GroupingPopupComponents
{
    public class GroupsGroupingRulePresenter : IDrawableCustomHeight, IFilterable
    {
        public event Action OnButtonEditClicked;
        public event Action OnButtonRemoveClicked;

        /// <summary>
        /// GroupsComponent returns this field from GetAllRules.
        /// </summary>
        public IGroupingRule Rule;

        private GroupsGroupingRuleElement viewPrefab;
        private GroupsGroupingRuleElement view;
        
        /// <summary>
        /// Starts as the rule's grouping name. SetName can replace it.
        /// </summary>
        private string name;
        private bool isEditMode;
        private bool isBroken;
        private bool isEditable;
        private string brokenTooltip;

        public bool IsViewExist => view != null;
        public RectTransform RectTransform => view ? view.transform as RectTransform : null;
        /// <summary>
        /// Every row has a fixed height of 33.
        /// </summary>
        public float height => 33;
        public bool isFiltered { get; set; }


        public GroupsGroupingRulePresenter(IGroupingRule rule, GroupsGroupingRuleElement prefab, bool isEditMode, bool isBroken, bool canEdit)
        {
            Rule = rule;
            viewPrefab = prefab;
            name = rule.GetGroupingName();
            this.isBroken = isBroken;
            this.isEditMode = isEditMode;
            this.isEditable = canEdit;
        }
        
        /// <summary>
        /// The state is stored first, so a later Create shows it even when there is no view now.
        /// </summary>
        public void SetIsBroken(bool value, string tooltipCaption)
        {
            isBroken = value;
            brokenTooltip = tooltipCaption;
            
            if (IsViewExist)
                view.SetIsWarningEnabled(isBroken, brokenTooltip);
        }

        public void SetName(string value)
        {
            name = value;
            if (IsViewExist)
                view.Refresh(value);
        }
        
        /// <summary>
        /// Does nothing when a view already exists, so repeated calls neither spawn a duplicate nor
        /// subscribe twice.
        /// </summary>
        public void Create(Transform parent)
        {
            if (!IsViewExist)
            {
                view = ElementsPool.Spawn(viewPrefab, parent);
                RefreshView();
                Subscribe();
            }
        }

        public void Release()
        {
            if (IsViewExist)
            {
                // The handlers come off before pooling, so a reused view does not call back into
                // this presenter.
                Unsubscribe();
                ElementsPool.Release(view, false);
                view = null;
            }
        }
        
        private void RefreshView()
        {
            if (IsViewExist)
            {
                // Clears any drop line the pooled view may still show from earlier use.
                view.RefreshDropLine(GroupsGroupingRuleElement.eDropPosition.None);
                view.Refresh(name);
                view.SetIsWarningEnabled(isBroken, brokenTooltip);
                view.SetIsEditable(isEditable);
                view.SetIsEditMode(isEditMode);
            }
        }
        
        private void Subscribe()
        {
            if (IsViewExist)
            {
                view.OnEditClicked += OnButtonEditClickHandler;
                view.OnRemoveClicked += OnButtonRemoveClickHandler;
            }
        }

        private void Unsubscribe()
        {
            if (IsViewExist)
            {
                view.OnEditClicked -= OnButtonEditClickHandler;
                view.OnRemoveClicked -= OnButtonRemoveClickHandler;
            }
        }
        
        private void OnButtonEditClickHandler()
        {
            OnButtonEditClicked?.Invoke();
        }
        
        private void OnButtonRemoveClickHandler()
        {
            OnButtonRemoveClicked?.Invoke();
        }

        /// <summary>
        /// Unlike most members, this one does not check IsViewExist, so it needs a view from Create
        /// first.
        /// </summary>
        public void SetPosition(float x, float y)
        {
            view.SetPosition(x, y);
        }
        
        public void SetDropPosition(GroupsGroupingRuleElement.eDropPosition pos)
        {
            if (IsViewExist)
                view.RefreshDropLine(pos);
        }

        public bool IsDragStartHandled(Vector2 mouse)
        {
            return IsViewExist && view.IsDragStartHandled(mouse);
        }
        
        public bool IsDragHandler(Vector2 mouse)
        {
            return IsViewExist && view.IsDragHandled(mouse);
        }
        
        /// <summary>
        /// Hover uses the same handle area as the start of a drag.
        /// </summary>
        public bool IsHoverHandled(Vector2 mouse)
        {
            return IsViewExist && view.IsDragStartHandled(mouse);
        }

        public bool IsMouseYHigher(Vector2 mouse)
        {
            return IsViewExist && view.IsMouseYHigher(mouse);
        }
    }
}
