/*
 * Shows a scrollable list of models as a popup, and spawns views only for rows that fall within
 * the visible window plus a margin. Views are cached per model and released when their
 * WasRenderedInFrame is behind the current frame at the end of a repaint. A repaint runs
 * RepaintNodes (positions rows and returns the content height), then an optional width
 * recalculation, RefreshLayout (sizes the content and the holder) and ReleaseObsoleteNodes.
 * UpdateImpl polls scroll movement on a timer and turns it into a repaint request. Assigning
 * Models drops every view and scrolls back to the top.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    public abstract partial class DynamicRadioGroupBase5<DataType, View> : RadioGroupBase5<DataType> where View : BaseRadioGroupItem5<DataType>
    {
        #region HIDE_PARENT_FIELDS

        /// <summary>
        /// elemHeight, maxElementsCount, spaceBetweenElements, baseHolderHeight
        /// </summary>
        [SerializeField] private float elemHeight = 30f;

        [Header("Popup size")]
        [SerializeField] private int maxElementsCount = 5;
        [SerializeField] private float spaceBetweenElements = 9f;
        [Space]
        [SerializeField] private float baseHolderHeight = 63f;

        #endregion

        #region СUSTOM_FIELDS

        [SerializeField] protected float minHolderWidth = 300f;
        [SerializeField] protected float maxHolderWidth = 512f;

        /// <summary>
        /// Holds the last result of EstimateWidth; Repaint recomputes it only when
        /// doesNeedRecalculateWidth is set, as it is after a Models assignment.
        /// </summary>
        private float holderWidth;
        private bool doesNeedRecalculateWidth;

        #region Scroll & Sort Register (dynamic popup)

        /// <summary>
        /// Seconds between scroll polls. lastUpdatePosition starts at -1, outside the normalized
        /// 0..1 range, so the first poll normally reports a change.
        /// </summary>
        private float updateInterval = 0.2f;
        private float lastUpdatePosition = -1f;
        /// <summary>
        /// Holds views only for models that Spawn has created and that have not been released yet;
        /// GetView returns null for rows scrolled out of the window.
        /// </summary>
        private Dictionary<DataType, View> model2viewCache = new Dictionary<DataType, View>();
        /// <summary>
        /// Scratch list for ReleaseObsoleteNodes, which cannot remove entries from model2viewCache
        /// while enumerating it; it is cleared after each use.
        /// </summary>
        private readonly ICollection<KeyValuePair<DataType, View>> _obsoleteNodesCache = new List<KeyValuePair<DataType, View>>();

        #endregion

        [Header("Scroll")]
        [SerializeField] private ScrollRect scrollView;
        [SerializeField] protected View itemViewPrefab;

        private float scrollCurrentTime;
        /// <summary>
        /// Margin added above and below the viewport when deciding which rows get a view.
        /// </summary>
        private const float heightGap = 100f;
        private float heightCache;

        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// A handler that returns true hides that model: it gets no height, no sibling index and no
        /// view. With several handlers, the invoke returns only the last handler's result.
        /// </summary>
        public event Func<DataType, bool> IsNodeFilteredExternalChecher;

        public IReadOnlyList<DataType> Models
        {
            get { return models; }
            // Assigning the same list instance again does nothing, even if its contents have
            // changed.
            set
            {
                if (ReferenceEquals(models, value))
                    return;

                models = value;

                ResetView();
                FireRecalculateWidthRequest();
                FireRepaintRequest();
            }
        }

        #endregion

        private void FireRecalculateWidthRequest()
        {
            doesNeedRecalculateWidth = true;
        }

        private void RecalculateWidth()
        {
            holderWidth = EstimateWidth(models);
        }

        #region PROPERTIES

        private RectTransform ContentHolder => scrollView.content;
        private RectTransform Viewport => scrollView.viewport;

        /// <summary>
        /// With the defaults this is 30 * 5 + 9 * 6 = 204, i.e. five rows plus a gap before,
        /// between and after them.
        /// </summary>
        private float MaxViewHeight => elemHeight * maxElementsCount + spaceBetweenElements * (maxElementsCount + 1);

        private float TopOffset
        {
            get { return UIHelperShared.TopOffset(scrollView, Viewport); }
            set
            {
                if (Mathf.Approximately(TopOffset, value))
                    return;
                UIHelperShared.SetTopOffset(scrollView, Viewport, value);
            }
        }

        #endregion

        #region HIDE_PARENT_METHODS

        public View GetView(DataType id)
        {
            if (model2viewCache.TryGetValue(id, out View result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// Reuses the cached view or builds, binds, caches and initializes a new one; either way
        /// the view ends up parented to container. Returns null when Build yields nothing.
        /// </summary>
        private View Spawn(DataType model, Transform container)
        {
            //Find cached view
            View view = GetView(model);

            // The lambda captures the variable view, so it sees the view that Build assigns below.
            // The using declaration disposes the disposer on every return path.
            using var onExitBehaviour = new aux.ActionDisposer(() =>
            {
                if (view == null)
                    return;
                view.transform.SetParent(container, false);
            });

            if (view != null)
                return view;

            view = Build();
            if (view == null)
                return null;

            view.Model = model;

            // Add is reached only after GetView missed. Equal models in the list therefore share
            // one view, which ends at the slot of the last visible one.
            model2viewCache.Add(model, view);
            Initialize(view);

            return view;
        }

        private View Build()
        {
            var view = itemViewPrefab.Spawn<View>();
            view.Release();
            return view;
        }

        /// <summary>
        /// Rows come first because RefreshLayout needs the content height; ReleaseObsoleteNodes
        /// runs after every view in this pass has been spawned or reused.
        /// </summary>
        protected override void Repaint()
        {
            var contentHeight = RepaintNodes();

            if (doesNeedRecalculateWidth)
            {
                RecalculateWidth();
                doesNeedRecalculateWidth = false;
            }

            RefreshLayout(holderWidth, contentHeight);

            ReleaseObsoleteNodes();
        }

        /// <summary>
        /// With TopOffset 0 and the defaults, the window is -100..304: rows 0 to 7 get views (row
        /// 7's top is 282) and row 8 (top 321) does not.
        /// </summary>
        private float RepaintNodes()
        {
            float realTopOffset = TopOffset;
            float varGap = heightGap;
            float minY = realTopOffset - varGap;
            float maxY = realTopOffset + MaxViewHeight + varGap;

            return RepaintNodes(minY, maxY);
        }

        private float RepaintNodes(float minY, float maxY)
        {
            float height = 0;
            // Incremented before use, so the first unfiltered row gets sibling index 2; rows
            // outside the window still consume an index.
            int siblingIndex = 1;

            if (models != null)
            {
                foreach (var item in models)
                {
                    height = RepaintNode(item, height, minY, maxY, ref siblingIndex);
                }
            }

            heightCache = height;
            return heightCache;
        }

        private float RepaintNode(DataType model, float y, float minY, float maxY, ref int siblingIndex)
        {
            if (IsNodeFilteredExternalChecher?.Invoke(model) == true)
            {
                return y;
            }

            siblingIndex++;
            // Each unfiltered row advances y by 39 with the defaults, whether or not it is
            // visible, so the result covers the whole list.
            var top = spaceBetweenElements + y;
            var bottom = top + elemHeight;
            // A row counts as visible if any part of it overlaps minY..maxY.
            var isVisible = !(bottom < minY || top > maxY);

            if (isVisible)
            {
                RepaintNode(model, top, siblingIndex);
            }

            y = bottom;

            return y;
        }

        private void RepaintNode(DataType model, float top, int siblingIndex)
        {
            var view = Spawn(model, ContentHolder);
            if (view == null)
                return;
            view.SiblingIndex.Value = siblingIndex;
            var item = view.RectTransform;
            var pos = item.anchoredPosition;
            // Stores the top negated in y and leaves x unchanged.
            pos.y = -top;
            item.anchoredPosition = pos;
            view.FireRepaintRequest();
        }

        /// <summary>
        /// Sets the flag before base.UpdateImpl reads it, so the repaint runs in the same frame.
        /// </summary>
        protected override void UpdateImpl()
        {
            var changingDirection = WasScrollChanged(Time.deltaTime);
            doesNeedRepaint |= changingDirection != ScrollChangingDirectionEnum.None;

            base.UpdateImpl();
        }

        /// <summary>
        /// Counts scrollCurrentTime down and reads the scroll position only every updateInterval.
        /// Returns None when the position has not moved; the caller only tests against None.
        /// </summary>
        private ScrollChangingDirectionEnum WasScrollChanged(float delta)
        {
            const ScrollChangingDirectionEnum DEFAULT = ScrollChangingDirectionEnum.None;

            scrollCurrentTime -= delta;
            if (scrollCurrentTime > 0)
                return DEFAULT;

            scrollCurrentTime = updateInterval;

            var newPosition = scrollView.verticalNormalizedPosition;
            var difference = lastUpdatePosition - newPosition;
            if (Mathf.Approximately(difference, 0))
                return DEFAULT;

            // The clamped value is written back and becomes the reference for the next poll.
            scrollView.verticalNormalizedPosition = Mathf.Clamp01(newPosition);
            lastUpdatePosition = scrollView.verticalNormalizedPosition;

            var elementsGrowDirection = scrollView.verticalScrollbar.direction;
            var isDown = difference < 0 && elementsGrowDirection == Scrollbar.Direction.BottomToTop;
            return isDown
                ? ScrollChangingDirectionEnum.Down
                : ScrollChangingDirectionEnum.Up;
        }

        protected virtual void RefreshLayout(float holderWidth, float contentHeight)
        {
            // If the list became shorter than the scroll offset, the offset is pulled back and
            // another repaint is queued, because this pass used the old window.
            if (contentHeight < TopOffset)
            {
                TopOffset = contentHeight;
                FireRepaintRequestNextFrame();
            }

            ContentHolder.sizeDelta = new Vector2(ContentHolder.sizeDelta.x, contentHeight);
            // With the defaults, min is 63 + 9 + 30 + 9 = 111 and max is 63 + 204 = 267. Three
            // rows (117) give 180, ten rows (390) clamp to 267 and an empty list rises to 111.
            float min = baseHolderHeight + spaceBetweenElements + elemHeight + spaceBetweenElements;
            float max = baseHolderHeight + MaxViewHeight;
            float height = Mathf.Max(baseHolderHeight + contentHeight, min);
            height = Mathf.Min(height, max);

            var holder = Holder;
            holder.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, holderWidth);
            holder.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        }

        private void ReleaseNodes()
        {
            foreach (var pair in model2viewCache)
            {
                var node = pair.Value;
                node.Release();
                node.Recycle(true);
            }

            model2viewCache.Clear();
            heightCache = 0;
        }

        /// <summary>
        /// The first pass only collects the obsolete pairs, because removing them from the
        /// dictionary inside this loop would throw.
        /// </summary>
        private void ReleaseObsoleteNodes()
        {
            foreach (var pair in model2viewCache)
            {
                var node = pair.Value;

                //node was rendered this frame -> not obsolete
                if (node.WasRenderedInFrame >= Time.renderedFrameCount)
                    continue;

                _obsoleteNodesCache.Add(pair);
            }

            if (_obsoleteNodesCache.Count == 0)
                return;

            foreach (var pair in _obsoleteNodesCache)
            {
                var key = pair.Key;
                var value = pair.Value;

                value.Release();
                value.Recycle(true);

                model2viewCache.Remove(key);
            }

            _obsoleteNodesCache.Clear();
        }

        private void ResetView()
        {
            ReleaseNodes();
            TopOffset = 0;
        }

        /// <summary>
        /// Takes this object's rect width, caps it at maxHolderWidth unless that is 0, then raises
        /// it to at least minHolderWidth: 800 gives 512 and 200 gives 300.
        /// </summary>
        protected virtual float EstimateWidth(IReadOnlyCollection<DataType> models)
        {
            var width = ((RectTransform) transform).rect.width;

            if (!Mathf.Approximately(maxHolderWidth, 0))
                width = Mathf.Min(maxHolderWidth, width);

            return Mathf.Max(minHolderWidth, width);
        }

        #endregion

        private enum ScrollChangingDirectionEnum
        {
            None,
            Up,
            Down
        }
    }
}
