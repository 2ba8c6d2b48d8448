/*
 * Shows a list of models as a scrollable, virtualised set of pooled item views. Views exist only
 * for rows that fall inside the current scroll window. A refresh walks Models in order and stacks
 * rows of elemHeight separated by spaceBetweenElements. It skips models that the
 * IsNodeFilteredExternalChecher handler rejects, and spawns or repaints each visible row; views
 * not repainted in the current rendered frame are then released back to the pool. Refreshes are
 * requested when Models, visibility or the sampled scroll position change, and run from the base
 * class's LateUpdate once per frame at most.
 */
namespace ui
{
    using System;
    using System.Collections.Generic;
    using common;
    using UnityEngine;

    public abstract partial class BaseDynamicRadioGroup<DataType, ItemView> : BaseRadioGroup<DataType>
        where ItemView : BaseDynamicRadioGroupItem<DataType>
    {
        /// <summary>
        /// Row geometry in pixels; maxElementsCount does not limit how many models are listed, it
        /// only caps the viewport height through MaxViewHeight.
        /// </summary>
        [Header("Elements settings")]
        [SerializeField]
        protected int maxElementsCount = 6;
        [SerializeField]
        protected float elemHeight = 30;
        [SerializeField]
        protected float minElemWidth = 150;
        [SerializeField]
        protected float maxElemWidth = 300;
        [SerializeField]
        protected float spaceBetweenElements = 9;

        [Header("Scroll settings")]
        [SerializeField]
        private ui.iGUIScrollViewExtented scrollView;
        [Header("Scroll settings")]
        [SerializeField]
        private float updateInterval = 0.2f;

        [SerializeField]
        protected ItemView itemViewPrefab;

        /// <summary>
        /// Starts at -1 so the first sample normally counts as a change and triggers a refresh.
        /// </summary>
        private float previousScrollPosition = -1;
        /// <summary>
        /// Countdown in seconds to the next scroll sample; starting at 0 means the first visible
        /// LateUpdate samples at once.
        /// </summary>
        private float scrollCurrentTime;
        /// <summary>
        /// Margin added above and below the viewport when deciding which rows get a view.
        /// </summary>
        private float heightGap;
        /// <summary>
        /// Largest content height seen since the last ResetHeight; RefreshNodes only grows it, so
        /// the scroll area does not shrink when rows are filtered out while others remain.
        /// </summary>
        private float heightCache;

        /// <summary>
        /// Scratch list reused by ReleaseObsoleteNodes so that model2viewCache is not modified
        /// while it is being enumerated.
        /// </summary>
        private List<KeyValuePair<DataType, ItemView>> obsoleteNodes = new List<KeyValuePair<DataType, ItemView>>();
        /// <summary>
        /// One live view per model, keyed with default equality, so a model listed twice reuses a
        /// single view for both rows.
        /// </summary>
        private IDictionary<DataType, ItemView> model2viewCache = new Dictionary<DataType, ItemView>();

        private void ResetHeight()
        {
            this.heightCache = 0;
        }

        protected IReadOnlyCollection<DataType> models;

        public bool IsVisible
        {
            get => base.IsVisible;
            // Toggles the Holder area. Hiding it releases every view and the height cache. A
            // refresh is requested either way, but LateUpdate only runs it while the group is
            // visible.
            set
            {
                if (this.Holder.enabled == value)
                {
                    return;
                }

                this.Holder.enabled = value;
                if (!IsVisible)
                {
                    this.ResetView();
                }
                FireRefreshRequest();
            }
        }

        public float ViewWidth
        {
            get
            {
                return Mathf.Min(scrollView.rect.width, MaxViewHeight);
            }
        }
        public float ViewHeight
        {
            get
            {
                return Mathf.Min(scrollView.rect.height, MaxViewHeight);
            }
        }
        public float MaxViewHeight
        {
            get
            {
                // Height of maxElementsCount rows with gaps only between them; with the defaults
                // this is 6*30 + 9*5 = 225.
                return maxElementsCount * elemHeight + spaceBetweenElements * (maxElementsCount - 1);
            }
        }

        protected override void RefreshImpl()
        {
            // Order matters: ReleaseObsoleteNodes keeps only views whose WasRenderedInFrame has
            // reached Time.renderedFrameCount, so the visible rows are repainted first.
            this.RefreshNodes();
            this.ReleaseObsoleteNodes();
        }
        private void RefreshNodes()
        {
            float scrollY = scrollView.scrollPosition.y;

            // The content range that gets views is the viewport at the current offset widened by
            // heightGap on each side; e.g. scrollY 100, ViewHeight 225 and gap 0 cover rows
            // overlapping 100..325.
            float minY = scrollY - heightGap;
            float maxY = scrollY + ViewHeight + heightGap;

            float estimatedHeight = RefreshNodes(minY, maxY);

            scrollView.setAreaHeight(estimatedHeight);

            // If the content is now shorter than the current offset, the view is scrolled to the
            // new height and another refresh is queued so rows for the new window can be built.
            if (scrollView.areaHeight < scrollY)
            { 
                scrollView.setVerticalScrollPosition(estimatedHeight);
                FireRefreshRequest();
            }
        }
        private float RefreshNodes(float minY, float maxY)
        {
            // Starts at 1 and advances only for visible rows, so spawned views are ordered top to
            // bottom among the scroll view's children.
            int siblingIndex = 1;
            float estimatedNodeYPosition = 0;

            if (this.models != null)
            {
                foreach (DataType model in this.models)
                {
                    estimatedNodeYPosition = RefreshNode(model, estimatedNodeYPosition, minY, maxY, ref siblingIndex);
                }
            }

            // A total of zero means no model produced a row (no models, or all filtered), so the
            // cached height is cleared instead of kept.
            if (estimatedNodeYPosition > 0)
            {
                // Vertical padding is added once to the row total; e.g. rows ending at 195 with
                // padding 5 and 5 give 205.
                int paddingHeight = scrollView.padding.top + scrollView.padding.bottom;
                this.heightCache = Mathf.Max(estimatedNodeYPosition + paddingHeight, this.heightCache);
            }
            else
            {
                this.ResetHeight();
            }
            return this.heightCache;
        }
        private float RefreshNode(DataType model, float y, float minY, float maxY, ref int siblingIndex)
        {
            // A model is filtered only when a subscribed handler returns true, and with several
            // subscribers only the last handler's result counts. Filtered models take no space, so
            // y comes back unchanged.
            bool isNodeFiltered = IsNodeFilteredExternalChecher?.Invoke(model) == true;
            if (isNodeFiltered)
            {
                return y;
            }

            // Each row is preceded by one gap, so with the defaults the first row spans 9..39 and
            // the second 48..78.
            float nodeMinY = this.spaceBetweenElements + y;
            float nodeMaxY = nodeMinY + this.elemHeight;

            // Rows that only touch the window edge still count as visible.
            bool isNodeVisible = nodeMaxY >= minY && nodeMinY <= maxY;
            if (isNodeVisible)
            {
                this.RepaintNode(model, nodeMinY, siblingIndex++);
            }

            y = nodeMaxY;
            return y;
        }

        private void RepaintNode(DataType model, float y, int siblingIndex)
        {
            // Spawn yields null for a null model or an empty pool result; that row is then not
            // drawn, but RefreshNode still reserves its space.
            this.Spawn(model)?.Repaint(y, this.ViewWidth, siblingIndex);
        }

        public event Func<DataType, bool> IsNodeFilteredExternalChecher;

        public virtual float EstimateWidth()
        {
            if (this.Models == null || this.Models.Count == 0)
            {
                return 0;
            }

            float width = 0;
            foreach (DataType model in this.Models)
            {
                string text = String.Empty;
                if (!String.IsNullOrEmpty(text))
                {
                    width = Mathf.Max(width, this.itemViewPrefab.holder.EstimateWidth(text));
                }
            }
            // Clamped into minElemWidth..maxElemWidth, so a non-empty list reports at least
            // minElemWidth.
            width = Mathf.Min(this.maxElemWidth, width);
            width = Mathf.Max(this.minElemWidth, width);
            return width;
        }

        public virtual float EstimateHeight()
        {
            if (this.Models == null || this.Models.Count == 0)
            {
                return 0;
            }
            // Counts every model, including ones the filter would hide; e.g. 3 models with the
            // defaults give 2*9 + 3*30 = 108, and 10 models are capped at MaxViewHeight, 225.
            return Mathf.Min(spaceBetweenElements * (this.Models.Count - 1) + this.Models.Count * this.elemHeight, this.MaxViewHeight);
        }

        protected override void Start()
        {
            base.Start();
            ObjectPoolExtensions.CreatePool(this.itemViewPrefab, 8);
        }
        
        public IReadOnlyCollection<DataType> Models
        {
            get
            {
                return this.models;
            }
            set
            {
                // Compared by reference, so assigning the same collection instance again after
                // changing its contents neither releases views nor queues a refresh.
                if (this.models == value)
                {
                    return;
                }

                this.models = value;
                // All views are released because cached views are keyed by model and may not
                // belong to the new collection.
                this.ResetView();
                FireRefreshRequest();
            }
        }

        protected override void LateUpdateImpl()
        {
            if (!IsVisible)
            {
                return;
            }

            // Scroll movement is ORed into the pending flag before the base class decides whether
            // to run RefreshImpl.
            this.doesNeedRefresh |= this.WasScrollChanged(Time.deltaTime);
            base.LateUpdateImpl();
        }

        private bool WasScrollChanged(float delta)
        {
            // Throttle: the scroll offset is read once per updateInterval, so with 0.2 s, rows for
            // newly exposed content can appear up to 0.2 s late.
            this.scrollCurrentTime -= delta;
            if (scrollCurrentTime > 0f)
            {
                return false;
            }

            this.scrollCurrentTime = this.updateInterval;

            float scrollPosition = this.scrollView.scrollPosition.y;
            // previousScrollPosition is updated only when a change is found.
            if (Mathf.Approximately(this.previousScrollPosition - scrollPosition, 0))
            {
                return false;
            }
            this.previousScrollPosition = this.scrollView.scrollPosition.y;
            return true;
        }

        private ItemView Build()
        {
            return ObjectPoolExtensions.Spawn(this.itemViewPrefab);
        }
        /// <summary>
        /// Returns every view to the pool and clears the height cache, so the next refresh rebuilds
        /// the list from scratch.
        /// </summary>
        private void ReleaseNodes()
        {
            foreach (var pair in this.model2viewCache)
            {
                pair.Value.Release();
            }

            this.model2viewCache.Clear();
            this.ResetHeight();
        }
        private void ReleaseObsoleteNodes()
        {
            foreach (var pair in this.model2viewCache)
            {
                // A view not repainted in this rendered frame is off-screen, filtered or no longer
                // in Models, so it is collected for release.
                if (pair.Value.WasRenderedInFrame < Time.renderedFrameCount)
                {
                    obsoleteNodes.Add(pair);
                }
            }

            if (obsoleteNodes.Count != 0)
            {
                foreach (var pair in obsoleteNodes)
                {
                    pair.Value.Release();
                    this.model2viewCache.Remove(pair.Key);
                }

                obsoleteNodes.Clear();
            }
        }
        public void ResetView()
        {
            this.ReleaseNodes();
        }

        /// <summary>
        /// Returns null for models without a live view, such as rows that are off-screen, filtered
        /// out or not yet refreshed.
        /// </summary>
        public virtual ItemView GetView(DataType model)
        {
            if (this.model2viewCache.TryGetValue(model, out ItemView view))
            {
                return view;
            }
            return null;
        }

        private ItemView Spawn(DataType model)
        {
            if (model == null)
            {
                return null;
            }
            ItemView view = this.GetView(model);
            if (view != null)
            {
                return view;
            }

            view = this.Build();
            if (view == null)
            {
                return null;
            }

            // The view is reset and subscribed to clicks before its model is set; SetParent with
            // false keeps its local transform values under the scroll view.
            this.Initialize(view);
            view.Model = model;

            view.transform.SetParent(scrollView.transform, false);
            // Add cannot meet an existing key here, because GetView just found none for this
            // model.
            this.model2viewCache.Add(model, view);

            return view;
        }
    }
}
