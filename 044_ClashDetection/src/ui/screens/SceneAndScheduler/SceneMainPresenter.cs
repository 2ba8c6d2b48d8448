/*
 * Holds the state of one scene tree row, whether or not its view currently exists. Each setter
 * stores the value and pushes it to the view only when a view is present. RefreshView replays all
 * stored state onto a view once it exists. The view's events are forwarded unchanged through the
 * presenter's own events, hooked and unhooked by the SubscribeForView and UnsubscribeFromView
 * overrides.
 */
using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;

namespace ui.screens.SceneAndScheduler
{
    public class SceneMainPresenter : Presenter<SceneMainElement>
    {
        public event Action OnExpandBtnClick;
        public event Action OnClick;
        public event Action OnRightClick;
        public event Action OnCheckboxClick;
        string name;
        bool isSelected;
        bool isExpanded;
        int hierarchyLevel;
        Sprite fileIconSpr;
        /// <summary>
        /// The list object passed in is kept, not copied. RefreshView reads its count to decide
        /// whether the expand button is shown.
        /// </summary>
        List<ScenePresenter> childs;
        public CheckboxState checkboxState;
        public SceneMainPresenter(SceneMainElement prefab, string name, Sprite icon, List<ScenePresenter> childs) : base(prefab)
        {
            this.name = name;
            this.childs = childs;
            fileIconSpr = icon;
        }
        public void SetName(string name)
        {
            this.name = name;
            if (IsViewExist)
            {
                View.SetText(name);
            }
        }
        public void SetHierarchyLevel(int lvl)
        {
            hierarchyLevel = lvl;
            if (IsViewExist)
            {
                View.SetHierarchyLevel(lvl);
            }
        }
        public void SetIsSelected(bool value)
        {
            isSelected = value;
            if (IsViewExist)
            {
                View.SetIsSelected(value);
            }
        }
        public void SetSelectionState(CheckboxState state)
        {
            checkboxState = state;
            if (IsViewExist)
            {
                View.SetCheckboxState(state);
            }
        }

        public void SetIsExpanded(bool value)
        {
            isExpanded = value;
            if (IsViewExist)
            {
                View.SetIsExpanded(value);
            }
        }
        protected override void RefreshView()
        {
            View.SetIsSelected(isSelected);
            View.SetCheckboxState(isSelected ? CheckboxState.Everything : CheckboxState.Nothing);
            View.SetIsExpanded(isExpanded);
            View.SetText(name);
            View.SetHierarchyLevel(hierarchyLevel);
            View.SetCheckboxState(checkboxState);
            View.SetIcon(fileIconSpr);
            // The expand button appears only when the child list is non-null and non-empty.
            View.SetHasChilds(childs != null && childs.Count > 0);

        }
        protected override void SubscribeForView()
        {
            View.OnClick += View_OnClick;
            View.OnRightClick += View_OnRightClick;
            View.OnExpandBtnClick += View_OnExpandBtnClick;
            View.OnCheckboxClick += View_OnCheckboxClick;
        }

        protected override void UnsubscribeFromView()
        {
            View.OnClick -= View_OnClick;
            View.OnRightClick -= View_OnRightClick;
            View.OnExpandBtnClick -= View_OnExpandBtnClick;
            View.OnCheckboxClick -= View_OnCheckboxClick;
        }
        /// <summary>
        /// The handlers are named methods rather than lambdas so that UnsubscribeFromView can
        /// remove exactly the delegates that were added.
        /// </summary>
        void View_OnCheckboxClick()
        {
            OnCheckboxClick?.Invoke();
        }

        void View_OnExpandBtnClick()
        {
            OnExpandBtnClick?.Invoke();
        }

        void View_OnRightClick()
        {
            OnRightClick?.Invoke();
        }

        void View_OnClick()
        {
            OnClick?.Invoke();
        }

        /// <summary>
        /// Returns null while no view exists, so callers that link controllers must create the view
        /// first, as ScenePresenter.Create does.
        /// </summary>
        public SelInspector.ButtonStateController GetButtonController()
        {
            if (IsViewExist)
            {
                return View.GetButtonController();
            }
            return null;
        }
    }
}
