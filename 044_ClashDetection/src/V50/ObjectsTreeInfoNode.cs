/*
 * Tree node for an information row that shows a total count and a selected count. It owns at most
 * one pair of pooled views, a checkbox cell and a main cell. Create spawns them into two
 * containers and Release returns them. IsViewExist tells whether the pair exists, and without
 * views the drawing and positioning calls do nothing. The last measured width stays available
 * after the views are recycled.
 */
using UnityEngine;

namespace V50
{
    public class ObjectsTreeInfoNode : ObjectsTreeNode
    {
        float? lastPreferredWidth;
        ObjectsTreeInfoViewMain ViewMain;
        ObjectsTreeInfoViewCheckbox ViewCheckbox;
        public bool IsViewExist => ViewMain != null;
        public override bool IsSelectedInIntervals => false;

        int total;
        int selected;

        public ObjectsTreeInfoNode(int total, int selected, ObjectsTreeNodeRegular parent) : base(parent)
        {
            // Only stores the counts; no view exists at construction, so nothing is drawn until
            // Create.
            Refresh(total, selected);
        }

        public void SetPosition(float x, float y)
        {
            if (IsViewExist)
            {
                ViewMain.SetPosition(x, y);
                ViewCheckbox.SetPosition(x, y);
            }
        }

        /// <summary>
        /// Stores the new counts without redrawing; call RefreshView afterwards to show them.
        /// </summary>
        public void Refresh(int total, int selected)
        {
            this.total = total;
            this.selected = selected;
        }

        public override void RefreshView()
        {
            if (IsViewExist)
            {
                ViewMain.Refresh(offset, total, selected);
            }
        }

        public override void Release()
        {
            if (IsViewExist)
            {
                ViewMain.BeforeRelease();
                ViewCheckbox.BeforeRelease();
                // BeforeRelease runs before the views go back to the pool so their cached state is
                // cleared. The references are then nulled so that IsViewExist turns false and a
                // later Create spawns new views.
                ViewMain.CallRecycle();
                ViewCheckbox.CallRecycle();
                ViewMain = null;
                ViewCheckbox = null;
            }
        }

        public void Create(
            ObjectsTreeInfoViewCheckbox checkboxPrefab,
            RectTransform content1,
            ObjectsTreeInfoViewMain mainPrefab,
            RectTransform content2)
        {
            // The guard stops repeated Create calls from spawning a second pair.
            if (IsViewExist == false)
            {
                ViewCheckbox = ElementsPool.Spawn(checkboxPrefab, content1);
                ViewMain = ElementsPool.Spawn(mainPrefab, content2);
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
                // Updated only while a view exists; after Release the last measured width is still
                // returned, and null if it was never measured.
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
