/*
 * Tree node for a row that shows more of a folder's children, offering "show all" and "show few"
 * actions. It stores whether some elements are already shown and how many selected items are
 * inside. Create spawns a checkbox cell and a main cell from the pools and subscribes to the main
 * cell's buttons, re-raising them as OnShowAll and OnShowFew. Release unsubscribes and recycles
 * both cells. The row counts as selected for intervals when any selected item is inside.
 */
using System;
using ui6;
using UnityEngine;

namespace V50
{
    public class ObjectsTreeLoaderChildrenNode : ObjectsTreeNode
    {
        bool someElementsAreShown;
        int selectedInside;
        public event Action OnShowAll;
        public event Action OnShowFew;
        float? lastPreferredWidth;
        ObjectsTreeLoaderViewMain ViewMain;
        ObjectsTreeLoaderViewCheckbox ViewCheckbox;

        public ObjectsTreeLoaderChildrenNode(
            bool someElementsAreShown, 
            int selectedInside,
            ObjectsTreeNodeRegular parent) : base(parent)
        {
            // No view exists yet, so the RefreshView inside does nothing and only the fields are
            // set.
            RefreshSelectedDataAndView(someElementsAreShown, selectedInside);
        }

        public override bool IsSelectedInIntervals => selectedInside > 0;

        public bool IsViewExist => ViewMain != null;

        public void SetPosition(float x, float y)
        {
            if (IsViewExist)
            {
                ViewMain.SetPosition(x, y);
                ViewCheckbox.SetPosition(x, y);
            }
        }

        /// <summary>
        /// Unlike the info node's Refresh, this also redraws at once when a view exists.
        /// </summary>
        public void RefreshSelectedDataAndView(bool someElementsAreShown, int selectedInside)
        {
            this.someElementsAreShown = someElementsAreShown;
            this.selectedInside = selectedInside;
            RefreshView();
        }

        public override void RefreshView()
        {
            if (IsViewExist)
            {
                ViewMain.Refresh(this, someElementsAreShown, selectedInside);
            }
        }

        /// <summary>
        /// Must run only after ViewMain is assigned; Create calls it right after spawning.
        /// </summary>
        protected void SubscribeForView()
        {
            ViewMain.OnShowAll += ViewMain_OnShowAll;
            ViewMain.OnShowFew += ViewMain_OnShowFew;
        }

        protected void UnsubscribeFromView()
        {
            ViewMain.OnShowAll -= ViewMain_OnShowAll;
            ViewMain.OnShowFew -= ViewMain_OnShowFew;
        }

        private void ViewMain_OnShowFew()
        {
            OnShowFew?.Invoke();
        }

        private void ViewMain_OnShowAll()
        {
            OnShowAll?.Invoke();
        }

        public override void Release()
        {
            if (IsViewExist)
            {
                ViewMain.BeforeRelease();
                ViewCheckbox.BeforeRelease();
                // Unsubscribing before recycling matters because a pooled view keeps its event
                // subscribers and, when reused, would still call into this node.
                UnsubscribeFromView();
                ViewMain.CallRecycle();
                ViewCheckbox.CallRecycle();
                ViewMain = null;
                ViewCheckbox = null;
            }
        }

        public void Create(
            ObjectsTreeLoaderViewCheckbox checkboxPrefab,
            RectTransform content1,
            ObjectsTreeLoaderViewMain mainPrefab,
            RectTransform content2)
        {
            if (IsViewExist == false)
            {
                ViewCheckbox = ElementsPool.Spawn(checkboxPrefab, content1);
                ViewMain = ElementsPool.Spawn(mainPrefab, content2);
                // Create is guarded, so each spawned view is subscribed once, matching the single
                // unsubscribe in Release.
                SubscribeForView();
                RefreshView();
            }
        }

        public void MoveViewItemsToTransforms(RectTransform content1, RectTransform content2)
        {
            if (IsViewExist)
            {
                ViewCheckbox.GAME_OBJ.transform.SetParent(content1, false);
                ViewMain.GAME_OBJ.transform.SetParent(content2, false);
            }
        }

        public override float? GetPreferredWidth()
        {
            if (ViewMain != null)
            {
                // Refreshed while a view exists; otherwise the last measured value, or null, is
                // returned.
                lastPreferredWidth = ViewMain.GetPreferredWidth();
            }
            return lastPreferredWidth;
        }

        public override void RefreshSelectionBorders(bool previousHasTheBorders)
        {
            ViewMain?.RefreshSelectionBorders(previousHasTheBorders);
        }

        public override bool HasSelectionBorders()
        {
            // False when no view exists.
            return ViewMain?.HasSelectionBorders() == true;
        }
    }
}
