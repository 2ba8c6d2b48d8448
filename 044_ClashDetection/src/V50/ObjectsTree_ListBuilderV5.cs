/*
 * Lays out a tree as a virtual list of fixed-height rows split over two synced scroll views, a
 * checkbox column and a main column. While active, each Update walks the expanded tree when it is
 * dirty or has scrolled, gives every row a y, releases rows outside the viewport plus a margin and
 * queues view creation for the rest. The folder holding the top visible row is pinned into
 * separate containers. Selection highlights are rebuilt a slice per frame under a time budget, and
 * content width is recomputed once refreshes stop. Init and LinkRootNode must run before IsActive
 * is turned on.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UI = UnityEngine.UI;
using Diagnostics = System.Diagnostics;

namespace V50
{
	public class ObjectsTree_ListBuilderV50 : MonoBehaviour //not for animations
	{
		/// <summary>
		/// Instances pre-created by Start for each of the two regular row prefabs.
		/// </summary>
		[SerializeField]
		int startingPool = 10;
		/// <summary>
		/// Rows kept alive beyond each viewport edge; Start turns this into renderDistance, e.g. 2
		/// rows at elemHeight 40 give an 80 px margin above and below.
		/// </summary>
		[SerializeField]
		int extraRowsCount = 2;
		/// <summary>
		/// Seconds between scroll-position checks in DirtyUpdate while nothing is marked dirty.
		/// </summary>
		[SerializeField]
		float updateInterval = 0.2f;
		[SerializeField]
		private RectTransform currentFolderContainerCheckbox;
		[SerializeField]
		private RectTransform currentFolderContainerMain;
		[SerializeField]
		private RectTransform widthContainer;
		[SerializeField]
		public MyScroll scrollLeft;
		[SerializeField]
		public MyScroll scrollMiddle;
		[SerializeField]
		IntervalsHighlight selections;
		/// <summary>
		/// Row height in pixels, set from HelperV5.UIElementHeight; every y in the layout and
		/// selection passes is a multiple of it.
		/// </summary>
		int elemHeight;
		int offsetSetting = 8;// so the selection lines will be below checkboxes
		int infoElementOffset = 42;// so the info element tabs and selection lines will be below checkboxes
		
		int loaderElementOffset = 23;// so the loader element and selection lines will be below checkboxes
		[NonSerialized]
		private bool isEnabled;
		/// <summary>
		/// Rows inside the render window in top-to-bottom order, rebuilt on each refresh;
		/// RefreshAllViewsSelectionBorders depends on that order.
		/// </summary>
		List<ObjectsTreeNode> currentVisibleList = new List<ObjectsTreeNode>();
		/// <summary>
		/// Starts at -1 so the first position check differs from any normalized position in 0..1
		/// and forces a refresh.
		/// </summary>
		float lastUpdatePosition = -1;
		float renderDistance = 100;
		int startOffset;
		[SerializeField]
		private ObjectsTreeElementViewMain itemPrefabMain;
		[SerializeField]
		private ObjectsTreeElementViewCheckbox itemPrefabCheckbox;

		[SerializeField]
		private ObjectsTreeLoaderViewMain loaderItemPrefabMain;
		[SerializeField]
		private ObjectsTreeLoaderViewCheckbox loaderItemPrefabCheckbox;

		[SerializeField]
		private ObjectsTreeInfoViewMain infoItemPrefabMain;
		[SerializeField]
		private ObjectsTreeInfoViewCheckbox infoItemPrefabCheckbox;
		[SerializeField]
		private bool editorClear;
		/// <summary>
		/// Create-and-position actions gathered during the tree walk, run once the walk ends and
		/// then cleared.
		/// </summary>
		List<ITaskToCreate> tasksToCreate = new List<ITaskToCreate>();
		[SerializeField]
		private bool listIsDirty;
		[SerializeField]
		private bool selectionDirty;
		[SerializeField]
		private bool needRefreshWdth;
		/// <summary>
		/// Re-arms needRefreshWdth one frame after SetWidthDirsty, so the width is measured once
		/// more after the following refresh.
		/// </summary>
		private bool needRefreshWdthNextFrame;
		/// <summary>
		/// Time of the last list refresh; WidthRefreshUpdate waits 0.2 s past it.
		/// </summary>
		private DateTime lastDirtyRefresh;
		private ObjectsTreeNodeRegular root;
		/// <summary>
		/// Folder whose row views are moved into the currentFolderContainer transforms; null when
		/// the top visible row sits directly under root or is itself an expanded folder.
		/// </summary>
		private ObjectsTreeNodeRegular currentFolder;
		private float scrollCurrentTime;
		/// <summary>
		/// Scroll the user last touched; the scrolls in followers copy its position in UpdScrolls.
		/// </summary>
		private MyScroll main;
		private List<MyScroll> followers;
		private List<MyScroll> allScrolls;
		private HeightChangeObserver heightChangeObserver;
		private EventStackDelayer heightEventsDelayer;
		/// <summary>
		/// Milliseconds one frame may spend in SelectionIntervalsUpdate before it saves a resume
		/// point.
		/// </summary>
		const int MILLISECONDS_PER_FRAME_FOR_SELECTION_UPDATE = 70;

		/// <summary>
		/// Must run before Start: AdjustForCurrentPlatform sets elemHeight, which Start multiplies
		/// into renderDistance, leaving a margin of 0 otherwise.
		/// </summary>
		public void Init()
		{
			AdjustForCurrentPlatform();
			heightChangeObserver = new HeightChangeObserver(selections.container);
			heightEventsDelayer = new EventStackDelayer(1, heightChangeObserver);
			heightEventsDelayer.OnChanged += HeightEventsDelayer_OnChanged;
			allScrolls = new List<MyScroll>() { scrollLeft, scrollMiddle };
			// The middle scroll leads at first; touching its scrollbar, or any scroll's act event,
			// makes that scroll the leader.
			RebuildScrolls(scrollMiddle);
			(scrollMiddle.verticalScrollbar as MyScrollbar).touch += () => RebuildScrolls(scrollMiddle); ;
			foreach (var item in allScrolls)
			{
				var scroll = item;
				scroll.act += () => RebuildScrolls(scroll);
				// Each scroll's upd event resyncs the followers to whichever scroll currently
				// leads.
				scroll.upd += UpdScrolls;
			}
		}
		private void AdjustForCurrentPlatform() 
		{
			elemHeight = HelperV5.UIElementHeight;
			itemPrefabMain.SetHeight(elemHeight);
			itemPrefabCheckbox.SetHeight(elemHeight);
			loaderItemPrefabMain.SetHeight(elemHeight);
			loaderItemPrefabCheckbox.SetHeight(elemHeight);
			infoItemPrefabMain.SetHeight(elemHeight);
			infoItemPrefabCheckbox.SetHeight(elemHeight);
			scrollLeft.gameObject.SetActive(HelperV5.IsCheckboxesRequired);
		}

		private void HeightEventsDelayer_OnChanged()
		{
			selectionDirty = true;
		}
		/// <summary>
		/// Copies the leader's normalized position to each follower only when it differs. When the
		/// leader sits at normalized 0 but an active follower's content y differs, both contents
		/// are set to y 0 so the two columns line up.
		/// </summary>
		private void UpdScrolls()
		{
			foreach (var item in followers)
			{
				if (!Mathf.Approximately(item.verticalNormalizedPosition, main.verticalNormalizedPosition))
				{
					item.verticalNormalizedPosition = main.verticalNormalizedPosition;
				}

				if (item.gameObject.activeSelf)
				{
					if (Mathf.Approximately(main.verticalNormalizedPosition, 0) &&
						main.content.anchoredPosition.y != item.content.anchoredPosition.y)
					{
						main.content.anchoredPosition = new Vector2(main.content.anchoredPosition.x, 0);
						item.content.anchoredPosition = new Vector2(item.content.anchoredPosition.x, 0);
					}
				}
			}
		}

		/// <summary>
		/// Changes nothing when the same scroll is touched again; otherwise rebuilds followers as
		/// every scroll except the new leader.
		/// </summary>
		private void RebuildScrolls(MyScroll interacted) 
		{
			if (main != interacted) 
			{
				main = interacted;
				followers = new List<MyScroll>(allScrolls);
				followers.Remove(interacted);
			}
		}

		protected virtual void Start()
		{
			itemPrefabMain.gameObject.CreatePool(startingPool);
			itemPrefabCheckbox.gameObject.CreatePool(startingPool);
			renderDistance = extraRowsCount * elemHeight;
		}

		/// <summary>
		/// Turning it on marks the list dirty, so the first active Update rebuilds the rows;
		/// turning it off only stops Update's work.
		/// </summary>
		public bool IsActive 
		{
			get => isEnabled;
			set
			{
				isEnabled = value;
				if (isEnabled)
				{
					SetDirty();
				}
			}
		}

		public void LinkRootNode(ObjectsTreeNodeRegular tree)
		{
			this.root = tree;
			SetDirty();
		}

		public void SetDirty()
		{
			listIsDirty = true;
		}
		public void SetSelectionLineDirty()
		{
			selectionDirty = true;
		}
		/// <summary>
		/// Forces a list refresh now, then a width refresh after it and again one frame later.
		/// </summary>
		public void SetWidthDirsty()
		{
			listIsDirty = true;
			needRefreshWdth = true;
			needRefreshWdthNextFrame = true;
		}

		/// <summary>
		/// Unpins the current folder first so its views go back to the scroll contents, then
		/// releases each node returned by root's recursive enumeration.
		/// </summary>
		public void Clear()
		{
			SetCurrentFolderFromElement(null);
			foreach (var item in root.GetRecursiveEnumerationAll())
			{
				item.Release();
			}
		}

		/// <summary>
		/// The ticks run before DirtyUpdate so that any OnChanged raised by the delayer has already
		/// set selectionDirty for this frame's refresh. WidthRefreshUpdate follows DirtyUpdate so
		/// it sees the fresh lastDirtyRefresh, and SelectionIntervalsUpdate runs last so it can
		/// work on a pass DirtyUpdate may have just started.
		/// </summary>
		private void Update()
		{
			if (isEnabled)
			{
				if (editorClear)
				{
					editorClear = false;
					Clear();
					SetDirty();
				}
				heightChangeObserver.Tick(); //увеличили список выделения - разместили заранее
				heightEventsDelayer.Tick(); // выделили помечаем dirty, перезапишем заново после уменьшения списка

				DirtyUpdate();

				WidthRefreshUpdate();

				SelectionIntervalsUpdate();
			}
		}

		/// <summary>
		/// A dirty list or selection refreshes at once, on every frame it stays dirty. Otherwise
		/// the position is polled once per updateInterval: with 0.2, a scroll that moved at least
		/// 1e-6 since the last refresh triggers one at the next 0.2 s tick.
		/// </summary>
		private void DirtyUpdate()
		{
			scrollCurrentTime -= Time.deltaTime;
			var pos = scrollMiddle.verticalNormalizedPosition;
			var needUpdate = listIsDirty || selectionDirty;
			if (!needUpdate && scrollCurrentTime <= 0)
			{
				scrollCurrentTime = updateInterval;
				needUpdate |= Math.Abs(lastUpdatePosition - pos) >= 1e-6f;
			}

			if (needUpdate)
			{
				// Overscroll can push the position outside 0..1; it is clamped before being
				// stored, so the stored value stays in range.
				if (pos < 0 || pos > 1)
				{
					scrollMiddle.verticalNormalizedPosition = Mathf.Clamp01(pos);
				}
				lastUpdatePosition = scrollMiddle.verticalNormalizedPosition;
				RefreshElementsVisibility();// = dirty - in middle scroll - tree view
				RefreshAllViewsSelectionBorders();
				// Each list refresh also requests a width refresh, which WidthRefreshUpdate
				// delays.
				needRefreshWdth = true;
				lastDirtyRefresh = DateTime.Now;
			}
		}

		public bool IsCurrentFolder(ObjectsTreeNodeRegular node)
		{
			return currentFolder == node;
		}
		/// <summary>
		/// Rebuilds the visible rows from the current scroll offset: it pins the folder of the top
		/// row, walks the tree to assign positions and gather tasks, runs them, then sizes both
		/// contents to the total height y.
		/// </summary>
		private void RefreshElementsVisibility()
		{
			currentVisibleList.Clear();
			var topOffset = UIHelperShared.TopOffset(scrollMiddle);
			// Rows overlapping [min, max] are kept; e.g. top offset 500, viewport 300 and
			// renderDistance 80 keep rows touching 420..880.
			var min = topOffset - renderDistance;
			var max = topOffset + scrollMiddle.viewport.rect.height + renderDistance;
			// The tuple's second item is named root and shadows the field, which is why the walk
			// below uses this.root.
			var (_, root) = FindTreeTopElement(topOffset);
			SetCurrentFolderFromElement(root);//Found element is in currentFolder, set it
			
			float y = 0f;
			if (this.root.children != null)
			{
				for (int i = 0; i < this.root.children.Count; i++)
				{
					y = UpdateTree(currentVisibleList, y, this.root.children[i], startOffset, min, max);
				}
			}

			// Running the tasks after the walk means every out-of-range row has already been
			// released before any new view is created.
			foreach (var item in tasksToCreate)
			{
				item.Run();
			}
			tasksToCreate.Clear();

			listIsDirty = UIHelperShared.SetAreaHeight(y, scrollMiddle, scrollMiddle.content,
													   scrollMiddle.GetComponent<RectTransform>(), true);
			// Both columns get the same content height so their normalized positions map to the
			// same rows.
			allScrolls.ForEach(f =>
{
	f.content.sizeDelta = new Vector2(f.content.sizeDelta.x, y);
});

			// Selection highlights are rebuilt only here, with the height just computed.
			if (selectionDirty)
			{
				selectionDirty = false;
				RefreshSelectionsHighlight(y);
			}
		}

		/// <summary>
		/// Tells each visible row whether the row above it has selection borders; the first row
		/// gets false.
		/// </summary>
		public void RefreshAllViewsSelectionBorders()
		{
			ObjectsTreeNode prev = null;
			foreach (var item in currentVisibleList)
			{
				var bottom = prev != null ? prev.HasSelectionBorders() : false;
				item.RefreshSelectionBorders(bottom);
				prev = item;
			}
		}

		/// <summary>
		/// Resume point for the sliced selection pass: how many items are done and the y reached.
		/// </summary>
		struct SelectionIntervalsPause
		{
			public int index;
			public float y;
		}
		SelectionIntervalsPause? pauseDataP;

		/// <summary>
		/// Runs only while a pass is pending. It enumerates all descendants of root from the start,
		/// skips the first index items, and for each later one adds a highlight at y when the item
		/// is selected and advances y by a row. Once at least one new item is handled and 70 ms
		/// have passed, it saves the resume point; e.g. a stop after item 400 stores index 400 and
		/// y = 400 × elemHeight. Finish runs when the enumeration ends.
		/// </summary>
		private void SelectionIntervalsUpdate()
		{
			if (pauseDataP is SelectionIntervalsPause pauseData)
			{

				var items = root.GetRecursiveEnumerationAllWithoutSelf();
				int startIndex = pauseData.index;
				float y = pauseData.y;
				bool cutCalculation = false;

				Diagnostics.Stopwatch watch = new Diagnostics.Stopwatch();
				watch.Start();
				int index = 0;
				foreach (var elem in items)
				{
					if (index >= startIndex)
					{
						if (elem.IsSelectedInIntervals)
						{
							selections.AddElement(y, elemHeight);
						}
						y += elemHeight;
					}

					index++;
					// index > startIndex guarantees at least one new item per frame, so a slow
					// enumeration still advances.
					if (index > startIndex && watch.ElapsedMilliseconds > MILLISECONDS_PER_FRAME_FOR_SELECTION_UPDATE)
					{
						cutCalculation = true;
						break;
					}
				}
				watch.Stop();

				if (!cutCalculation)
				{
					pauseDataP = null;
					selections.Finish();
				}
				else
				{
					pauseDataP = new SelectionIntervalsPause() { index = index, y = y };
				}
			}
		}

		/// <summary>
		/// Clears the highlights and cancels any running pass; a new pass starts only when the
		/// total height exceeds selections.GetContainerSize(), so a list that fits gets no
		/// highlights.
		/// </summary>
		private void RefreshSelectionsHighlight(float totalHeight)
		{
			selections.Clear();
			pauseDataP = null;
			if (totalHeight <= selections.GetContainerSize())
				return;

			selections.Prepare(totalHeight);
			pauseDataP = new SelectionIntervalsPause() { y = 0, index = 0 };
		}
		/// <summary>
		/// An expanded folder given as the top row pins nothing; otherwise its parent is pinned
		/// unless that parent is root. On a change, the old folder's views return to the scroll
		/// contents, and the new folder's views are created in and moved to the folder containers
		/// at 0,0. E.g. a top row C inside expanded folder F under root pins F; a top row F pins
		/// nothing.
		/// </summary>
		private void SetCurrentFolderFromElement(ObjectsTreeNodeRegular node)
		{
			if (node != null && node.IsExpandedFolder)
			{
				node = null;
			}
			var folderNode = node != null ? node.parent : null;
			if (folderNode == root)
			{
				folderNode = null;
			}
			if (folderNode != currentFolder)
			{
				currentFolder?.MoveViewItemsToTransforms(scrollLeft.content, scrollMiddle.content);
				currentFolder = folderNode;
				if (currentFolder != null)
				{
					currentFolder.Create(itemPrefabCheckbox, currentFolderContainerCheckbox,
										 itemPrefabMain, currentFolderContainerMain);
					currentFolder.MoveViewItemsToTransforms(currentFolderContainerCheckbox, currentFolderContainerMain);
					currentFolder.SetPosition(0, 0);
				}
			}
		}
		/// <summary>
		/// Walks the top-level nodes in order, carrying y, and returns the first match; returns (0,
		/// null) when none matches.
		/// </summary>
		private (float y, ObjectsTreeNodeRegular found) FindTreeTopElement(float scrollPosition)
		{
			float y = 0;
			if (root.children != null)
			{
				for (int i = 0; i < root.children.Count; i++)
				{
					var (yy, found) = FindTopElement(y, root.children[i], scrollPosition);
					y = yy;
					if (found != null)
						return (yy, found);
				}
			}
			return (0, null);
		}
		/// <summary>
		/// A row matches when its top edge lies in (scrollPosition, scrollPosition + 2·elemHeight];
		/// with rows of 40 and a scroll of 100, a row at 100 misses and one at 120 matches. Info
		/// and loader rows add height but are never returned. The traversal order and row heights
		/// mirror UpdateTree, so both agree on y.
		/// </summary>
		private (float y, ObjectsTreeNodeRegular found) FindTopElement(float y, ObjectsTreeNodeRegular element, float scrollPosition)
		{
			var from = y;
			y += elemHeight;
			if (scrollPosition < from && from <= scrollPosition + 2 * elemHeight)
			{
				return (y, element);
			}
			if (element.IsExpanded)
			{
				if (element.infoElement != null)
				{
					y += elemHeight;
				}
				if (element.children != null)
				{
					for (int i = 0; i < element.children.Count; i++)
					{
						var (yy, found) = FindTopElement(y, element.children[i], scrollPosition);
						y = yy;
						if (found != null)
							return (yy, found);
					}
				}
				if (element.loaderChildrenElement != null)
				{
					y += elemHeight;
				}
			}
			return (y, null);
		}
		/// <summary>
		/// Lays out rows in the order row, info row, children, loader row, with each child indented
		/// offsetSetting more than its parent, and returns the y below the subtree. Only expanded
		/// nodes contribute descendants.
		/// </summary>
		private float UpdateTree(List<ObjectsTreeNode> currentVisibleList, float y, ObjectsTreeNodeRegular element, int offset, float min, float max)
		{
			var from = y;
			var to = y + elemHeight;

			// The pinned folder is always queued at y 0, in its own containers, even when outside
			// the window; it still takes up a row in the list height.
			if (element != currentFolder)
			{
				// With min 420 and max 880, a row spanning 400..440 is kept and one spanning
				// 360..400 is released.
				if (to < min || from > max)
				{
					element.Release();
				}
				else
				{
					element.offset = offset;
					tasksToCreate.Add(new TaskToCreate<ObjectsTreeNodeRegular>(from, element, CreateViewAndUpdatePosition));
					currentVisibleList.Add(element);
				}
			}
			else
			{//all folder should be in tree.currentFolder view
				element.offset = offset;
				tasksToCreate.Add(new TaskToCreate<ObjectsTreeNodeRegular>(0, element, CreateViewAndUpdatePosition));
				currentVisibleList.Add(element);
			}
			y = to;

			if (element.IsExpanded)
			{
				var newOffset = offset + offsetSetting;
				if (element.infoElement != null)
				{
					y = UpdateInfoElement(currentVisibleList, y, element.infoElement, newOffset, min, max);
				}

				if (element.children != null)
				{
					for (int i = 0; i < element.children.Count; i++)
					{
						y = UpdateTree(currentVisibleList, y, element.children[i], newOffset, min, max);
					}
				}

				if (element.loaderChildrenElement != null)
				{
					y = UpdateLoaderElement(currentVisibleList, y, element.loaderChildrenElement, newOffset, min, max);
				}
			}
			return y;
		}
		private float UpdateInfoElement(List<ObjectsTreeNode> currentVisibleList, float y, ObjectsTreeInfoNode element, int offset, float min, float max)
		{
			var from = y;
			var to = y + elemHeight;
			if (to < min || from > max)
			{
				element.Release();
			}
			else
			{
				element.offset = offset + infoElementOffset;
				tasksToCreate.Add(new TaskToCreate<ObjectsTreeInfoNode>(from, element, CreateViewAndUpdatePosition));
				currentVisibleList.Add(element);
			}
			y = to;
			return y;
		}
		private float UpdateLoaderElement(List<ObjectsTreeNode> currentVisibleList, float y, ObjectsTreeLoaderChildrenNode element, int offset, float min, float max)
		{
			var from = y;
			var to = y + elemHeight;
			if (to < min || from > max)
			{
				element.Release();
			}
			else
			{
				element.offset = offset + loaderElementOffset;
				tasksToCreate.Add(new TaskToCreate<ObjectsTreeLoaderChildrenNode>(from, element, CreateViewAndUpdatePosition));
				currentVisibleList.Add(element);
			}
			y = to;
			return y;
		}

		/// <summary>
		/// Stored in the ITaskToCreate list so tasks for all three node types can be queued
		/// together; Run calls Task with the saved position and element.
		/// </summary>
		struct TaskToCreate<T> : ITaskToCreate
		{
			public float Position;
			public T Element;
			public Action<float, T> Task;
			public TaskToCreate(float position, T element, Action<float, T> task)
			{
				this.Position = position;
				Task = task;
				Element = element;
			}
			public void Run()
			{
				Task?.Invoke(Position, Element);
			}
		}
		private interface ITaskToCreate
		{
			void Run();
		}
		/// <summary>
		/// The overload is chosen by node type when each TaskToCreate is built; each one creates
		/// the view only when it is missing, in the left and middle contents, then places it at x
		/// 0, y.
		/// </summary>
		private void CreateViewAndUpdatePosition(float y, ObjectsTreeInfoNode element)
		{
			if (!element.IsViewExist)
			{
				element.Create(infoItemPrefabCheckbox, scrollLeft.content, infoItemPrefabMain, scrollMiddle.content);
			}
			element.SetPosition(0, y);
		}
		private void CreateViewAndUpdatePosition(float y, ObjectsTreeLoaderChildrenNode element)
		{
			if (!element.IsViewExist)
			{
				element.Create(loaderItemPrefabCheckbox, scrollLeft.content, loaderItemPrefabMain, scrollMiddle.content);
			}
			element.SetPosition(0, y);
		}

		private void CreateViewAndUpdatePosition(float y, ObjectsTreeNodeRegular element)
		{
			if (!element.IsViewExist)
			{
				element.Create(itemPrefabCheckbox, scrollLeft.content, itemPrefabMain, scrollMiddle.content);
			}
			element.SetPosition(0, y);
		}


		/// <summary>
		/// Measures width only after refreshes settle: with needRefreshWdth set and the list clean,
		/// it waits until more than 0.2 s have passed since lastDirtyRefresh, so continuous
		/// scrolling keeps postponing it.
		/// </summary>
		private void WidthRefreshUpdate()
		{
			if (!listIsDirty && needRefreshWdth)
			{
				var dif = (DateTime.Now - lastDirtyRefresh).TotalSeconds;
				if (dif > 0.2f)
				{
					needRefreshWdth = false;
					RefreshElementsWidth();
				}
			}

			// Runs after the check above, so the re-armed request is only seen on the next frame.
			if (needRefreshWdthNextFrame)
			{
				needRefreshWdthNextFrame = false;
				needRefreshWdth = true;
			}
		}
		/// <summary>
		/// The width is the larger of the viewport width and the widest row plus 12; the container
		/// is only written when that value changes.
		/// </summary>
		private void RefreshElementsWidth()
		{
			const float buffer = 12;

			float elementsWidth = GetMaxWidth(root) + buffer;
			float size = Mathf.Max(scrollMiddle.viewport.rect.width, elementsWidth);
			if (widthContainer.sizeDelta.x != size)
			{
				widthContainer.sizeDelta = new Vector2(size, widthContainer.sizeDelta.y);
			}
		}

		/// <summary>
		/// Recursive maximum of preferred widths over a node and its expanded descendants; nodes
		/// with no preferred width count as -1, so a tree with none gives -1 and
		/// RefreshElementsWidth falls back to the viewport width.
		/// </summary>
		float GetMaxWidth(ObjectsTreeNodeRegular doc)
		{
			float maxw = -1;
			if (doc.GetPreferredWidth() is float w)
			{
				maxw = w;
			}
			if (doc.IsExpanded && doc.children != null)
			{
				for (int i = 0; i < doc.children.Count; i++)
				{
					var w1 = GetMaxWidth(doc.children[i]);
					if (w1 > maxw)
					{
						maxw = w1;
					}
				}
			}
			return maxw;
		}

		/// <summary>
		/// Finds the node's index in the full recursive enumeration; when it is not found (negative
		/// index) no scroll happens, but the list is still marked dirty.
		/// </summary>
		public void ScrollTo(ObjectsTreeNode elem, FocusOptions options)
		{
			int indx = ObjectsTree.GetIndexIn(elem, root.GetRecursiveEnumerationAllWithoutSelf());
			if (indx >= 0)
			{
				ScrollToIndex(indx, options);
			}
			SetDirty();
		}

		public void ScrollToIndex(int indx, FocusOptions options)
		{
			StartCoroutine(ShowElementCrt(indx, options));
		}
		public enum FocusOptions
		{
			CENTER_ON_ELEMENT,
			ELEMENT_TO_THE_TOP,
			ELEMENT_TO_THE_CLOSEST_EDGE
		}
		/// <summary>
		/// Waits one frame before reading the viewport height. Targets are in pixels from the row
		/// index: with row 10, height 40 and viewport 300, centering gives 400 − 150 = 250. To-top
		/// leaves one row above the element. Closest-edge scrolls only when the row is outside the
		/// viewport, leaving one row of space on the side it comes from.
		/// </summary>
		private System.Collections.IEnumerator ShowElementCrt(int indx, FocusOptions options)
		{
			yield return null;
			var mypocketHeight = scrollMiddle.viewport.rect.height;
			var top = indx * elemHeight;
			var bottom = top + elemHeight;
			switch (options)
			{
				case FocusOptions.CENTER_ON_ELEMENT:
					SetTopOffsetNow(Mathf.Max(top - mypocketHeight * 0.5f, 0));
					break;
				case FocusOptions.ELEMENT_TO_THE_TOP:
					SetTopOffsetNow(top - elemHeight);
					break;
				case FocusOptions.ELEMENT_TO_THE_CLOSEST_EDGE:
					var pocketLower = UIHelperShared.TopOffset(scrollMiddle);
					var pocketUpper = pocketLower + mypocketHeight;
					if (top < pocketLower)
					{
						SetTopOffsetNow(top - elemHeight);
					}
					else if (bottom > pocketUpper)
					{
						SetTopOffsetNow(top - mypocketHeight + elemHeight * 2);
					}
					break;
				default:
					Debug.LogError("unknown case: " + options.ToString());
					break;
			}
			SetDirty();
		}
		void SetTopOffsetNow(float offset)
		{
			// Applies the same offset to both scrolls so the columns stay aligned.
			allScrolls.ForEach(s => UIHelperShared.SetTopOffset(s, s.transform as RectTransform, offset));
			
		}

		/// <summary>
		/// Refreshes the pinned folder and each visible row's view without recomputing the layout.
		/// </summary>
		internal void RefreshAllViews()
		{
			if (currentFolder != null)
				currentFolder.RefreshView();
			
			foreach (var elem in currentVisibleList)
				elem.RefreshView();
		}
	}

	public class TestSelection
	{
	}
}
