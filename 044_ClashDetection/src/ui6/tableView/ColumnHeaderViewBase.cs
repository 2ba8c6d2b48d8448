/*
 * Base view for one column header. It owns the header container, a click area and an optional
 * right-edge drag border, and offers the width, position and visibility setters that
 * ColumnPresenterBase calls. For drag-and-drop it classifies a screen point as None, Blocked, Body
 * or Border, and returns the same container as both the drag source and the drop target. The
 * nested Chevron shows the sort arrow while the column is the sort column or the header is
 * hovered.
 */
using System;
using ViewerData.GUI_5.Common.DragNDrop;
using UnityEngine;
using aux;
using UnityEngine.UI;

namespace ui6.tableView
{
    public class ColumnHeaderViewBase : MonoBehaviour, IDragNDropItem
    {
        [SerializeField] private RectTransform container;
        [SerializeField] private Button clickArea;
        [SerializeField] private RectTransform dragBorder;
        [SerializeField] Chevron chevron;

        /// <summary>
        /// Kept apart from the border object's active state because GetDragTarget checks it before
        /// returning Border. The flag is recorded even when dragBorder is null.
        /// </summary>
        bool rightBorderEnabled = true;
        public event Action OnClicked;

        protected virtual void Awake()
        {
            clickArea.onClick.AddListener(() => OnClicked?.Invoke());
            chevron.Init();
        }

        public void SetIsRightBorderEnabled(bool value)
        {
            this.rightBorderEnabled = value;

            if(dragBorder != null)
                dragBorder.gameObject.SetActive(value);
        }
        public void SetIsActive(bool value)
        {
            container.gameObject.SetActive(value);
        }

        public void SetClickAreaInteractable(bool value)
        {
            clickArea.interactable = value;
        }

        public DragTarget GetDragTarget(Vector2 screenPosition, bool canDrag, bool canResize)
        {
            // A point counts as a hit when it lies over the container, or over the border rect
            // when one exists.
            if (!RectTransformUtility.RectangleContainsScreenPoint(container, screenPosition) &&
                !(dragBorder != null && RectTransformUtility.RectangleContainsScreenPoint(dragBorder, screenPosition)))
                return DragTarget.None;

            // The order sets priority. With both flags off, every hit is Blocked. Resize wins when
            // the point is on an enabled border. Otherwise a hit with drag off is Blocked.
            // Example: canDrag false and canResize true gives Blocked on the body and Border on an
            // enabled border.
            if(!canDrag && !canResize)
            {
                return DragTarget.Blocked;
            }
            else if (canResize && dragBorder != null && rightBorderEnabled && RectTransformUtility.RectangleContainsScreenPoint(dragBorder, screenPosition))
            {
                return DragTarget.Border;
            }
            else if(!canDrag)
            {
                return DragTarget.Blocked;
            }
            else
            {
                return DragTarget.Body;
            }
        }

        public void SetWidth(float w)
        {
            container.sizeDelta = new Vector2(w, container.sizeDelta.y);
        }

        public void SetPosition(float x)
        {
            // Y is forced to 0, so all headers stay on one row and only x varies.
            container.anchoredPosition = new Vector2(x, 0);
        }

        public enum DragTarget
        {
            None,
            Body,
            Border,
            Blocked,
        }

        public RectTransform GetActiveDragableRT()
        {
            return container;
        }

        public RectTransform GetActiveDropTargetRT()
        {
            return container;
        }

        public virtual void OnLocalizationChanged()
        {
            
        }

        public void RefreshSortedView(bool sortedByThis, bool sortedAsc)
        {
            chevron.RefreshSortedView(sortedByThis, sortedAsc);
        }

        #region NESTED CLASSES

        /// <summary>
        /// Shows the sort arrow while the column is sorted by it or while the header is hovered.
        /// AnyTrueProps combines those two flags, and its OnChanged toggles the view.
        /// </summary>
        [System.Serializable]
        class Chevron
        {
            [SerializeField] private ChevronView view;
            [SerializeField] private SimpleHover hoverBehaviour;

            private EventedProperty<bool> isEnabled = new EventedProperty<bool>();

            public void Init()
            {
                // If the view or the hover behaviour is missing, nothing is wired, and this class
                // never toggles the arrow's visibility.
                if(view != null && hoverBehaviour != null)
                {
                    var isActive = new AnyTrueProps(isEnabled, hoverBehaviour.IsHover);
                    isActive.OnChanged += (val) =>
                    {
                        view.gameObject.SetActive(val);
                    };
                }
               
            }
            public void RefreshSortedView(bool enabled, bool sortedAsc)
            {
                if(view != null)
                {
                    isEnabled.Value = enabled;
                    // The arrow direction is updated even while the chevron is hidden, so it is
                    // already correct when it next appears.
                    view.RefreshView(sortedAsc);
                }                
            }
        }
        #endregion

    }
}
