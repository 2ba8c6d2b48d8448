/*
 * A separator row for the dropdown list: it has no caption, cannot be selected and is never hidden
 * by search. Its height is fixed when the object is constructed. Create takes a view from
 * ElementsPool and Release returns it; both are guarded, so repeated calls spawn or release at
 * most one view.
 */
using UnityEngine;
using ui6;

namespace AppProfiler {
    public class DropdownSeparatorPresenter : IDropdownElement, IDrawableCustomHeight
    {
        private RectTransform prefab;
        private RectTransform view;

        public string Caption { get { return null; } }
        /// <summary>
        /// False keeps the separator visible while a search filters the other items.
        /// </summary>
        public bool CanBeFilteredBySearch { get => false; }
        public bool IsViewExist => view != null;


        public bool isFiltered { get; set; }
        public float height { get; private set; }
        public bool IsSelectable => false;


        public DropdownSeparatorPresenter(RectTransform prefab, float height)
        {
            this.prefab = prefab;
            this.height = height;
        }

        public RectTransform GetClickContent()
        {
            return null;
        }

        public void Create(Transform parent)
        {
            if (view == null)
            {
                view = ElementsPool.Spawn(prefab, parent);
            }
        }

        public void Release()
        {
            if (view != null)
            {
                ElementsPool.Release(view);
                // Cleared after release so IsViewExist turns false and a later Create spawns a new
                // view.
                view = null;
            }
        }

        public void SetPosition(float x, float y)
        {
            if (view != null)
            {
                // Y is passed as a distance down the list, while the anchored position grows
                // upward, so it is negated.
                view.anchoredPosition = new Vector2(x, -y);
            }
        }

        public float GetPreferredWidth()
        {
            return 0;
        }

        public void SetWidth(float width)
        {
        }

        public void SetIsSelected(bool value)
        {
        }
    }
}
