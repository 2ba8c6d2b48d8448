/*
 * Sizes a scroll view to its content: the scrollable area grows to hold all counted children, and
 * the visible size follows it up to maximalSize. Start subscribes Refresh to the view's rect
 * refreshes, zeroes the fitted area dimensions, and flags a refresh that Update runs once the view
 * is visible. Refresh compares the measured content with the current area and writes both sizes
 * only when they differ, then refreshes the view and its container.
 */
using iGUI;
using UnityEngine;

namespace ui.common
{
    [RequireComponent(typeof(iGUIScrollViewExtented))]
    public sealed class ui3ScrollContentSizeFitter : MonoBehaviour
    {
        [SerializeField]
        private bool fitByX = true;
        [SerializeField]
        private bool fitByY = true;
        /// <summary>
        /// Caps the visible size on each axis; a value of zero or less means no cap, so the view is
        /// as large as its content.
        /// </summary>
        [SerializeField]
        private Vector2 maximalSize;
        /// <summary>
        /// Lower bound for the content area; RefreshAndUpdateMinimalSize overwrites it with the
        /// measured size.
        /// </summary>
        [SerializeField]
        private Vector2 minimalSize;
        
        private iGUIScrollViewExtented holder;
		/// <summary>
		/// Set by ResetView and cleared by Update after the refresh has run; it stays set while the
		/// view is hidden.
		/// </summary>
		private bool _doesNeedRefresh;
		
        void Start()
        {
            Initialize();
            ResetView();
        }

        private void Initialize()
        {
            holder = GetComponent<iGUIScrollViewExtented>();
            holder.OnRectRefreshed += () => { Refresh(); };
        }

        private void FireRepaintRequest()
        {
            _doesNeedRefresh = true;
        }

        void Update()
        {
            if (!holder.IsVisible())
            {
                return;
            }
            if (_doesNeedRefresh)
            {
                Refresh();
                _doesNeedRefresh = false;
            }
        }

        private void ResetView()
        {
            // Zeroing the fitted dimensions makes the first Refresh see a change and write both
            // sizes, unless the content also measures zero.
            if (fitByX) holder.areaWidth = 0.0f;
            if (fitByY) holder.areaHeight = 0.0f;
            FireRepaintRequest();
        }

        [ContextMenu("Refresh")]
        private bool Refresh()
        {
            bool contentPositionOrSizeWasChanged = false;
            float areaWidth = holder.areaWidth;
            float areaHeight = holder.areaHeight;
            float newWidth = ContentWidth;
            if (!Mathf.Approximately(areaWidth, newWidth))
            {
                holder.areaWidth = newWidth;
                // Example: content 500 wide with maximalSize.x 300 gives a 500-wide area inside a
                // 300-wide view, so it scrolls; with maximalSize.x 0 the view is 500 wide.
                holder.positionAndSize.width = maximalSize.x > 0 ? Mathf.Min(maximalSize.x, newWidth) : newWidth;
                contentPositionOrSizeWasChanged = true;
            }

            float newHeight = ContentHeight;
            if (!Mathf.Approximately(areaHeight, newHeight))
            {
                holder.areaHeight = newHeight;
                holder.positionAndSize.height = maximalSize.y > 0 ? Mathf.Min(maximalSize.y, newHeight) : newHeight;
                contentPositionOrSizeWasChanged = true;
            }

            if (contentPositionOrSizeWasChanged)
            {
                holder.refreshRect();
                holder.container.refreshRect();
            }

            return contentPositionOrSizeWasChanged;
        }

        private float ContentWidth
        {
            get
            {
                if (holder == null)
                {
                    return 0f;
                }

                if (!fitByX)
                {
                    return holder.areaWidth;
                }

                int visibleCount = 0;
                // The view's own margin and padding count toward the area width, along with each
                // counted child.
                float num = holder.margin.left + holder.margin.right + holder.padding.left + holder.padding.right;
                for (int i = 0; i < holder.itemCount; i++)
                {
                    var child = holder.items[i];
                    if (child != null && child.isActiveAndEnabled)
                    {
                        var layout = child.GetComponent<ui3ElementLayout>();
                        if (layout == null || !layout.ignore)
                        {
                            visibleCount++;
                            float rectWidth = child.rect.width;
                            num += rectWidth;
                        }
                        
                    }
                }

                if (visibleCount > 0)
                {
                    // itemsMargin.left is added for every counted child and itemsMargin.right for
                    // all but one, so three children with left 4 and right 2 add 12 + 4 = 16.
                    int horizontalMargins = holder.itemsMargin.left * visibleCount + holder.itemsMargin.right * (visibleCount - 1);
                    num += horizontalMargins;
                }

                // Only a floor applies to the area; maximalSize limits the visible size in
                // Refresh, not the area.
                return Mathf.Max(minimalSize.x, num);
            }
        }

        private float ContentHeight
        {
            get
            {
                if (holder == null)
                {
                    return 0f;
                }

                if (!fitByY)
                {
                    return holder.areaHeight;
                }

                int visibleCount = 0;
                float num = holder.margin.top + holder.margin.bottom + holder.padding.top + holder.padding.bottom;
                for (int i = 0; i < holder.itemCount; i++)
                {
                    var child = holder.items[i];
                    if (child != null && child.isActiveAndEnabled)
                    {
                        var layout = child.GetComponent<ui3ElementLayout>();
                        if (layout == null || !layout.ignore)
                        {
                            visibleCount++;
                            float rectHeight = child.rect.height;
                            num += rectHeight;
                        }
                    }
                }
                if (visibleCount > 0)
                {
                    num += holder.itemsMargin.top * visibleCount + holder.itemsMargin.bottom * (visibleCount - 1);
                }

                return Mathf.Max(minimalSize.y, num);
            }
        }

        private void OnValidate()
        {
            // In the editor, OnValidate can run before Start, so the holder and its refresh
            // handler are set up here. Initialize runs only while the holder is null.
            if (holder == null)
            {
                Initialize();
            }
        }

        [ContextMenu("Refresh and update minimal size")]
        private void RefreshAndUpdateMinimalSize()
        {
            if (holder == null)
            {
                Initialize();
            }
            
            // The floor is zeroed, the content is measured, and the resulting visible size becomes
            // the new minimum. That size is already capped by maximalSize.
            minimalSize.x = 0;
            minimalSize.y = 0;
            
            Refresh();
            
            minimalSize.x = holder.positionAndSize.width;
            minimalSize.y = holder.positionAndSize.height;
        }
    }
}
