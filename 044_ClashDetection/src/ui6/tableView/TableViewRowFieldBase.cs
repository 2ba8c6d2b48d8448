/*
 * Plain serializable row field, not a component, that positions, sizes, shows and reparents its
 * container RectTransform while keeping its current y position and height.
 */
namespace ui6.tableView
{
    using UnityEngine;

    public abstract class TableViewRowFieldBase : ITableViewRowField
    {
        [SerializeField]
        protected RectTransform container;

        public void SetPosition(float x)
        {
            container.anchoredPosition = new Vector2(x, container.anchoredPosition.y);
        }

        public void SetWidth(float w)
        {
            container.sizeDelta = new Vector2(w, container.sizeDelta.y);
        }

        public void SetIsVisible(bool value)
        {
            container.gameObject.SetActive(value);
        }

        public void SetParent(Transform parent)
        {
            // Passing false keeps the local anchored position and size rather than the world
            // position when the parent changes.
            container.SetParent(parent, false);
        }
    }
}
