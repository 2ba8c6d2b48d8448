/*
 * Virtualizes a vertical scrolling list. Only models whose span overlaps the viewport, widened by
 * heightGap above and below, get a view. Views are cached per model in a dictionary, and any view
 * not refreshed during the current Repaint is released and recycled. Every item takes the prefab's
 * height and sits spaceBetweenElements below the previous one, and the summed height becomes the
 * content size. Assigning a different Models list releases all views and scrolls to the top, and
 * LateUpdateImpl also repaints when the scroll position has moved, sampled at most every
 * updateInterval seconds.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ui5
{
	public abstract class BaseDynamicItemCollection5<ItemDataType, ItemViewType> : BaseItemCollection5<ItemDataType, ItemViewType>
		where ItemViewType : BaseItem5<ItemDataType>
	{
		[Header("Scroll")] [SerializeField] private ScrollRect scrollView;
		[Header("Items builder")] [SerializeField] protected ItemViewType itemPrefab;

		private float scrollCurrentTime;
		private const float updateInterval = 0.2f;
		private const float heightGap = 100f;
		private float heightCache;
		private bool doesNeedRepaintNextFrame;

		// Properties
		public IReadOnlyList<ItemDataType> Models
		{
			get => this.models;
			set
			{
				if (this.models == value)
					return;
				this.models = value;
				this.ResetView();
				this.FireRepaintRequest();
			}
		}

		protected RectTransform ContentHolder => this.scrollView.content;
		protected RectTransform Viewport => this.scrollView.viewport;

		private float TopOffset
		{
			get => UIHelperShared.TopOffset(this.scrollView, this.Viewport);
			set
			{
				if (Mathf.Approximately(this.TopOffset, value))
					return;
				UIHelperShared.SetTopOffset(this.scrollView, this.Viewport, value);
			}
		}

		public ItemViewType GetView(ItemDataType id)
		{
			// Returns default when the model currently has no view, for example when it is out of
			// the visible range.
			return this.model2viewCache.TryGetValue(id, out var result) ? result : default;
		}

		/// <summary>
		/// The finally block reparents any non-null view, including a cached one returned early, so
		/// a reused view also moves under the current container.
		/// </summary>
		private ItemViewType Spawn(ItemDataType model, Transform container)
		{
			var view = this.GetView(model);
			try
			{
				if (view != null)
					return view;
				view = this.Build();
				if (view == null)
					return default;
				view.Model = model;
				// Dictionary.Add would throw on a duplicate key, but GetView above has already
				// returned any view cached for this model.
				this.model2viewCache.Add(model, view);
				this.InitializeItem(view);
				return view;
			}
			finally
			{
				if (view != null)
					view.transform.SetParent(container, false);
			}
		}

		private ItemViewType Build()
		{
			var copy = this.itemPrefab.Spawn();
			// The fresh copy is released at once, so it starts with WasRenderedInFrame at
			// int.MinValue until RepaintNode stamps it.
			copy.Release();
			return copy;
		}

		protected override void Repaint()
		{
			var contentHeight = this.RepaintNodes();
			this.RefreshLayout(contentHeight);
			this.ReleaseObsoleteNodes();
		}

		private float RepaintNodes()
		{
			var scrollY = this.TopOffset;
			const float heightGap = BaseDynamicItemCollection5<ItemDataType, ItemViewType>.heightGap;
			// With a top offset of 300 and a viewport height of 500, height is 600, minY is 200
			// and maxY is 900, so items overlapping 200..900 get views.
			var height = this.Viewport.rect.height + heightGap;
			var minY = scrollY - heightGap;
			var maxY = scrollY + height;
			return this.RepaintNodes(minY, maxY);
		}

		private float RepaintNodes(float minY, float maxY)
		{
			var y = 0f;
			// The index is incremented before each use, so the first model gets sibling index 2.
			var siblingIndex = 1;
			if (this.models != null)
				foreach (var model in this.models)
					y = RepaintNode(model, y, minY, maxY, ref siblingIndex);
			this.heightCache = y;
			return this.heightCache;
		}

		private float RepaintNode(ItemDataType model, float y, float minY, float maxY, ref int siblingIndex)
		{
			++siblingIndex;
			// x is this item's top and maxX its bottom. With spacing 9 and height 40, the first
			// item spans 9..49 and the second 58..98. Skipped items still advance y, so the
			// returned height covers every model.
			var x = this.spaceBetweenElements + y;
			var maxX = x + this.itemPrefab.Height;
			if (!(maxX < minY || x > maxY)) RepaintNode(model, x, siblingIndex);
			y = maxX;
			return y;
		}

		private void RepaintNode(ItemDataType model, float y, int siblingIndex)
		{
			var view = this.Spawn(model, this.ContentHolder);
			if (view == null) return;
			view.SiblingIndex.Value = siblingIndex;
			var item = view.RectTransform;
			var pos = item.anchoredPosition;
			// Rows extend downward from the content's top, so the offset is negated.
			pos.y = -y;
			item.anchoredPosition = pos;
			// This also stamps WasRenderedInFrame with the current frame, which keeps this view
			// out of ReleaseObsoleteNodes in the same Repaint.
			view.FireRepaintRequest();
		}

		private void RefreshLayout(float contentHeight)
		{
			// If the list shrank below the current scroll offset, the offset is pulled back.
			// Another repaint is then queued, because this frame's visible range was computed from
			// the old offset.
			if (contentHeight < this.TopOffset)
			{
				this.TopOffset = contentHeight;
				this.FireRepaintRequestNextFrame();
			}

			this.ContentHolder.sizeDelta = new Vector2(this.ContentHolder.sizeDelta.x, contentHeight);
		}

		public void FireRepaintRequestNextFrame()
		{
			this.doesNeedRepaintNextFrame = true;
		}

		protected override void LateUpdateImpl()
		{
			if (this.WasScrollChanged(Time.deltaTime) != ScrollChangingDirectionEnum.None ||
			    this.doesNeedRepaintNextFrame)
				this.FireRepaintRequest();
			// The flag is cleared before base.LateUpdateImpl runs, so a request raised here is
			// repainted in this same frame.
			this.doesNeedRepaintNextFrame = false;
			base.LateUpdateImpl();
		}

		private ScrollChangingDirectionEnum WasScrollChanged(float delta)
		{
			this.scrollCurrentTime -= delta;
			if (this.scrollCurrentTime > 0f) return ScrollChangingDirectionEnum.None;
			this.scrollCurrentTime = updateInterval;

			var currentY = this.scrollView.verticalNormalizedPosition;
			// lastUpdatePosition starts at -1, outside the usual 0..1 range, so the first sample
			// is treated as a change.
			var diffY = this.lastUpdatePosition - currentY;

			if (Mathf.Approximately(diffY, 0f))
				return ScrollChangingDirectionEnum.None;

			this.scrollView.verticalNormalizedPosition = Mathf.Clamp01(currentY);
			this.lastUpdatePosition = this.scrollView.verticalNormalizedPosition;
			var direction = this.scrollView.verticalScrollbar.direction;
			return diffY < 0f && direction == Scrollbar.Direction.BottomToTop
				? ScrollChangingDirectionEnum.Down
				: ScrollChangingDirectionEnum.Up;
		}

		private void ReleaseNodes()
		{
			foreach (var pair in this.model2viewCache)
			{
				var controller = pair.Value;
				controller.Release();
				controller.Recycle(true);
			}
			this.model2viewCache.Clear();
			this.heightCache = 0f;
		}

		private void ReleaseObsoleteNodes()
		{
			foreach (var pair in this.model2viewCache)
			{
				if (pair.Value.WasRenderedInFrame >= Time.renderedFrameCount) continue;
				// Pairs are collected first and removed in a second loop, because a Dictionary
				// cannot be modified while it is being enumerated.
				this._obsoleteNodesCache.Add(pair);
			}

			if (this._obsoleteNodesCache.Count == 0) return;


			foreach (var pair in this._obsoleteNodesCache)
			{
				pair.Value.Release();
				pair.Value.Recycle(true);
				this.model2viewCache.Remove(pair.Key);
			}

			this._obsoleteNodesCache.Clear();
		}

		private void ResetView()
		{
			this.ReleaseNodes();
			this.TopOffset = 0f;
		}

		[SerializeField] private float spaceBetweenElements = 9f;
		private float lastUpdatePosition = -1f;
		private readonly Dictionary<ItemDataType, ItemViewType> model2viewCache = new();
		private readonly ICollection<KeyValuePair<ItemDataType, ItemViewType>> _obsoleteNodesCache = new List<KeyValuePair<ItemDataType, ItemViewType>>();

		private enum ScrollChangingDirectionEnum
		{
			None,
			Up,
			Down
		}
	}
}
