/*
 * Component version of a row field with the same operations. SetPosition also resets y to 0, and
 * SetParent skips the call when the parent is already the requested one.
 */
namespace ui6.tableView
{
    using UnityEngine;

    public abstract class TableViewRowFieldBaseMono : MonoBehaviour, ITableViewRowField
    {
        [SerializeField]
        protected RectTransform container;

        /// <summary>
        /// Empty, and virtual so that subclasses can add setup.
        /// </summary>
        protected virtual void Awake()
        {

        }

        public void SetPosition(float x)
        {
            container.anchoredPosition = new Vector2(x, 0);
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
            if (container.parent != parent)
            {
                // The one-argument SetParent keeps the world position, unlike the plain field's
                // call with false.
                container.SetParent(parent);
            }
        }
    }
}
