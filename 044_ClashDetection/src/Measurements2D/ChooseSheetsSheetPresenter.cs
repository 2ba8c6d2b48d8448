/*
 * Keeps the state of one sheet or folder row in a choose-sheets tree and mirrors it onto an
 * optional view. Each setter stores its value first and pushes it to the view only when one
 * exists. A view attached later gets every stored value at once through RefreshView. Clicks,
 * toggles and expand requests from the view are re-raised as this presenter's own events, so a
 * list owner can react per row. Folders hold child presenters, and RunActionRecursive walks that
 * subtree.
 */
using ui6;
using System;
using System.Collections.Generic;
using ralveto;

namespace Measurements2D
{
    public class ChooseSheetsSheetPresenter : Presenter<ChooseSheetsSheetElement>, IDrawableCustomHeight
    {
        public float height => HelperV5.UIElementHeight;

        public string UUID;
        public string Name;
        /// <summary>
        /// Remembers the last expansion state set with byUser true. Calls with byUser false change
        /// IsExpanded without touching it, so RefreshUserIsExpanded can restore the user's own
        /// choice.
        /// </summary>
        private bool isExpandedUserState;
        public bool IsExpanded;
        public bool IsSelected;
        public bool IsFolder;
        public bool IsLocked;
        /// <summary>
        /// Only SetHierarchyLevel writes this, so the view's indent stays in step with the stored
        /// value.
        /// </summary>
        public int HierarchyLevel { get; private set; }
        public Project.Sheet SheetData;
        public ChooseSheetsSheetPresenter Parent;
        /// <summary>
        /// Created only for folders in the constructor; for plain sheets it stays null, which is
        /// what stops RunActionRecursive at leaves.
        /// </summary>
        public List<ChooseSheetsSheetPresenter> Childs;

        public event Action OnClick;
        public event Action OnToggle;
        public event Action OnExpand;

        public ChooseSheetsSheetPresenter(string name, bool isFolder, Project.Sheet sheetData, ChooseSheetsSheetElement prefab)
            : base(prefab)
        {
            IsFolder = isFolder;
            SheetData = sheetData;
            Name = name;
            if (isFolder)
                Childs = new List<ChooseSheetsSheetPresenter>();
        }

        public void SetIsLocked(bool value)
        {
            IsLocked = value;
            if (IsViewExist)
                View.SetIsLocked(value);
        }

        public void SetHierarchyLevel(int value)
        {
            HierarchyLevel = value;
            if (IsViewExist)
                View.SetHierarchyLevel(value);
        }

        /// <summary>
        /// With byUser false the visible state changes but the remembered user state does not, e.g.
        /// a temporary expand that RefreshUserIsExpanded later undoes.
        /// </summary>
        public void SetIsExpanded(bool value, bool byUser)
        {
            IsExpanded = value;
            if (byUser)
                isExpandedUserState = value;
            if (IsViewExist)
                View.SetIsExpanded(value);
        }

        public void RefreshUserIsExpanded()
        {
            SetIsExpanded(isExpandedUserState, byUser: true);
        }

        public void SetIsSelected(bool value)
        {
            IsSelected = value;
            if (IsViewExist)
                View.SetIsSelected(value);
        }

        /// <summary>
        /// Pre-order depth-first walk: the action runs on this node, then on each child's subtree
        /// in list order. A null action is skipped, but the tree is still walked.
        /// </summary>
        public void RunActionRecursive(Action<ChooseSheetsSheetPresenter> action)
        {
            action?.Invoke(this);
            Childs?.ForEach(c => c.RunActionRecursive(action));
        }

        /// <summary>
        /// Pushes every stored field to the view, so changes made while no view existed are not
        /// lost.
        /// </summary>
        protected override void RefreshView()
        {
            View.SetName(Name);
            View.SetIsFolder(IsFolder);
            View.SetIsExpanded(IsExpanded);
            View.SetIsSelected(IsSelected);
            View.SetHierarchyLevel(HierarchyLevel);
            View.SetIsLocked(IsLocked);
        }

        protected override void SubscribeForView()
        {
            if (IsViewExist)
            {
                View.OnClick += OnClickHandler;
                View.OnToggle += OnToggleClickHandler;
                View.OnExpand += OnExpandHandler;
            }
        }

        protected override void UnsubscribeFromView()
        {
            if (IsViewExist)
            {
                View.OnClick -= OnClickHandler;
                View.OnToggle -= OnToggleClickHandler;
                View.OnExpand -= OnExpandHandler;
            }
        }

        private void OnClickHandler()
        {
            OnClick?.Invoke();
        }

        private void OnToggleClickHandler()
        {
            OnToggle?.Invoke();
        }

        private void OnExpandHandler()
        {
            OnExpand?.Invoke();
        }
    }
}
