/*
 * Unity panel that lists the revisions of the project in Context inside a virtualized scroll view
 * and lets the user open a revision or make it current. Models are kept in revisions, keyed by
 * revision number. The models that pass the search filter are also kept in filteredElements, keyed
 * by display Order. The Current, Latest and Selected properties each mark one model by setting a
 * flag in its State. Refresh lays out fixed 30-unit rows and repaints only the rows near the
 * visible window. Update polls the scroll position every 0.1 s and triggers Refresh after
 * movement. Enabling the holder resets the marks and rebuilds the list, and disabling it clears
 * everything.
 */
using System;
using System.Collections.Generic;
using aux;
using iGUI;
using ui.common;
using ui.screens.revisions;
using UnityEngine;
using UnityEngine.UI;
using input2;
using System.Collections;
using System.Linq;
using project;
using ralveto;
using DorviLin;
using application.logic;
using vim;

namespace ui.screens {
	[RequireComponent(typeof(iGUIElement))]
	public sealed class RevisionsHistoryPanel : MonoBehaviour {

		#region api

		/// <summary>
		/// Mapped directly to the holder's enabled flag, which the enable and disable callbacks
		/// from Awake react to.
		/// </summary>
		public bool IsVisible {
			set { holder.enabled = value; }
			get { return holder.enabled; }
		}

		public IProjectRevisionContext Context {
			get { return _context; }
			set {
				// Assigning the same context again is a no-op. A new context first clears the old
				// list, and it is built right away only when the panel is visible; otherwise the
				// enable callback builds it later.
				if (ReferenceEquals(_context, value))
					return;

				if (_context != null)
					Clear();

				_context = value;

				if (IsVisible) {
					builder.Build();
					Refresh();
				}
			}
		}

		public void OpenRevision() {
			if (Context == null)
				return;

			// On iPhone, projects in local storage cannot be opened from this panel.
			if (Application.platform == RuntimePlatform.IPhonePlayer && Context.Reference.IsLocalStorage)
				return;

			// When nothing is selected, the latest version is opened with -1 as the revision. If
			// the selected model is also the current one, for example when all three are null, no
			// opening is attempted and the app just returns to the scene screen.
			if (ReferenceEquals(SelectedRevision, LatestRevision) || SelectedRevision == null) {
				// load the latest version
				if (ReferenceEquals(SelectedRevision, CurrentRevision) || !Singleton<ProjectOpener>.Instance.Open(Context.Title, Context.Reference, -1)) {
					// The app also returns to the scene screen when the opener reports failure.
					Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
				}
			}
			else {
				// load a particular version
				Statistics.AddStat(StatActionType.ProjectVersionsOpenRevision);
				// The long revision number is narrowed to int for the opener.
				if (!Singleton<ProjectOpener>.Instance.Open(Context.Title, Context.Reference, (int)SelectedRevision.Revision)) {
					Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
				}
			}
		}

		private void MakeCurrent() {
			if (Context == null)
				return;

			if (Application.platform == RuntimePlatform.IPhonePlayer && Context.Reference.IsLocalStorage)
				return;

			Project p = LoadedProject.Instance;
			bool canMakeCurrent = p != null && p.IsEnable(Marker.OP.VIEW_OPEN_PROJECT, true);
			// p can be null here, so it is checked again before GetProjectReference is called on
			// p.
			if (p != null && ViewerMaster.Instance.IsLockHostDBProject(p.GetProjectReference()))
				canMakeCurrent = false;
			if (!canMakeCurrent)
				return;

			// Making a revision current needs both a selection and a known latest revision.
			if (SelectedRevision == null || LatestRevision == null)
				return;

			// load a particular version
			Statistics.AddStat(StatActionType.ProjectVersionsMakeCurrent);
			if (!Singleton<ProjectOpener>.Instance.MakeCurrent(Context.Reference, Context.Title, (int)SelectedRevision.Revision)) {
				Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
			}
		}

		#endregion

		#region	binders

		/// <summary>
		/// Falls back to the cached revision when the loaded project revision is unknown. For
		/// example, with no project loaded and a cloud context whose valid cache revision parses to
		/// 12, the result is 12.
		/// </summary>
		private long LoadedProjectOrCacheRevision => (LoadedProjectRevision == -1) ? CacheRevision : LoadedProjectRevision;
		/// <summary>
		/// The parsed revision is cached in _loadedProjectRevision, where long.MinValue means not
		/// resolved yet. It returns -1 when there is no project or context, when the project's
		/// bucket differs from Context.Id, or when parsing fails. None of these -1 results are
		/// cached, so they are recomputed on the next read.
		/// </summary>
		private long LoadedProjectRevision {
			get {
				if (_loadedProjectRevision != long.MinValue) {
					return _loadedProjectRevision;
				}

				Project loadedProject = LoadedProject.Instance;

				if (loadedProject == null || Context == null)
					return -1;

				var projects = loadedProject.Params;
				if (projects.bucketName != Context.Id)
					return -1;

				try {
					if (!long.TryParse(projects.revision, out _loadedProjectRevision)) {
						// TryParse writes 0 into the field on failure, so the sentinel has to be
						// restored.
						_loadedProjectRevision = long.MinValue;
						return -1;
					}
				}
				catch (Exception exception) {
					Debug.LogException(exception);
					return -1;
				}

				return _loadedProjectRevision;
			}
			// Clear and the project-change handler set long.MinValue to force a new parse.
			set => _loadedProjectRevision = value;
		}
		private long CacheRevision {
			get {
				// Only cloud contexts with a valid cache have a cache revision; all other cases
				// give -1.
				if (Context == null || !Context.IsCloud || !Context.IsCacheValid)
					return -1;

				try {
					long cacheRevision = -1;
					if (!long.TryParse(Context.CacheRevision, out cacheRevision))
						return -1;

					return cacheRevision;
				}
				catch (Exception exception) {
					Debug.LogException(exception);
					return -1;
				}
			}
		}

		public RevisionModel CurrentRevision {
			get => _currentRevision;
			set {
				if (ReferenceEquals(_currentRevision, value))
					return;

				// The flag was added with |= when this model was assigned, so XOR here removes it
				// from the model being replaced. The same pattern is used for Latest and Selected.
				if (_currentRevision != null)
					_currentRevision.State ^= RevisionModelStateEnum.Current;

				_currentRevision = value;

				if (_currentRevision != null)
					_currentRevision.State |= RevisionModelStateEnum.Current;

				Refresh();
			}
		}

		public RevisionModel LatestRevision {
			get => _latestRevision;
			set {
				if (ReferenceEquals(_latestRevision, value))
					return;

				if (_latestRevision != null)
					_latestRevision.State ^= RevisionModelStateEnum.Latest;

				_latestRevision = value;

				if (_latestRevision != null)
					_latestRevision.State |= RevisionModelStateEnum.Latest;

				Refresh();
			}
		}

		public RevisionModel SelectedRevision {
			get => _selectedRevision;
			set {
				if (ReferenceEquals(_selectedRevision, value))
					return;

				if (_selectedRevision != null)
					_selectedRevision.State ^= RevisionModelStateEnum.Selected;

				_selectedRevision = value;

				if (_selectedRevision != null)
					_selectedRevision.State |= RevisionModelStateEnum.Selected;

				// State 0 (no selection, or the latest version selected) makes Refresh show "Open
				// Latest Version"; state 1 shows "Open Version".
				openRevisionElement.CurrentState = _selectedRevision == null || ReferenceEquals(_selectedRevision, _latestRevision) ? 0 : 1;
				Refresh();
			}
		}

		/// <summary>
		/// The Current, Latest and Selected marks are not reset here; the holder's enable callback
		/// resets them.
		/// </summary>
		private void Clear() {
			Release();
			revisions.Clear();
			filteredElements.Clear();
			scrollView.scrollPosition.y = 0;
			scrollView.areaHeight = 0;
			scrollView.refreshRect();
			searchView.Clear();
			LoadedProjectRevision = long.MinValue;
		}

		private void Release() {
			foreach (var pair in revisions) {
				pair.Value.Release();
			}
		}

		#endregion

		#region search

		/// <summary>
		/// Creates a model for the specified revision.
		/// </summary>
		/// <param name="data">The data for that revision.</param>
		/// <returns>The model that was created.</returns>
		public RevisionModel CreateRevisionModel(RevisionModel.RawData data) {
			// Duplicate revision numbers and null data yield null. Order starts as the insertion
			// index until ReorderElements reassigns it.
			if (data == null || revisions.ContainsKey(data.Revision))
				return null;

			var model = new RevisionModel(data, scrollView, revisionViewPrefab) {
				Order = revisions.Count
			};
			model.OnWasSelected += SelectRevision;
			model.OnWasOpened += OpenRevision;
			revisions.Add(model.Revision, model);

			// The model matching the loaded or cached revision becomes current.
			if (data.Revision == LoadedProjectOrCacheRevision) {
				CurrentRevision = model;
			}

			return model;
		}

		/// <summary>
		/// Removes a revision from the panel.
		/// </summary>
		/// <param name="model">The history model that is being removed.</param>
		/// <returns>True if the model was removed, false otherwise.</returns>
		public bool RemoveElement(RevisionModel model) {
			if (model == null)
				return false;

			// Hiding releases the model's view and drops it from the filtered list before the
			// model itself is removed.
			HideElement(model);
			return revisions.Remove(model.Revision);
		}

		public void ReorderElements() {
			filteredElements.Clear();

			// since several attributes could be changed at once
			// it makes sense to re-sort the whole list
			var columnsToSort = revisions.Values.ToArray();

			// sort the list according to the current comparer
			var result = columnsToSort.OrderBy(model => model, currentComparer);

			// update the view accordingly
			int order = 0;
			foreach (var model in result) {
				model.Order = order++;
				if (search.PassFilter(model)) {
					ShowElement(model);
				}
				else {
					HideElement(model);
				}
			}
		}

		private void SelectRevision(RevisionModel model) {
			SelectedRevision = model;
		}

		private void ShowElement(RevisionModel model) {
			// ShowElement is called repeatedly, so an Order that is already listed is skipped.
			if (!filteredElements.ContainsKey(model.Order))
				filteredElements.Add(model.Order, model);
		}

		private void HideElement(RevisionModel model) {
			model.Release();
			filteredElements.Remove(model.Order);
		}

		#endregion

		#region scroll processing

		private void Update() {
			if (!IsVisible)
				return;

			CheckScrollPosition();
		}

		private void CheckScrollPosition() {
			scrollCurrentTime -= Time.deltaTime;
			// Polls every checkScrollInterval seconds and refreshes only when the scroll has moved
			// by at least 2 units since the last refresh.
			if (scrollCurrentTime <= 0) {
				scrollCurrentTime = checkScrollInterval;
				if (Math.Abs(previousScrollPosition - scrollView.scrollPosition.y) < 2f)
					return;

				previousScrollPosition = scrollView.scrollPosition.y;
				Refresh();
			}
		}

		public void CenterTheElement(RevisionModel model) {
			if (model == null)
				return;

			var scrollViewRect = scrollView.getAbsoluteRectNonScaled();
			// order starts from 0, so need to add 1 to get how many elements are before
			// then multiply the height to get the height before it
			// at last subtract the half of the panel to get the center
			var y = (revisions.Count - model.Order) * 30f - scrollViewRect.height * 0.5f;
			// just in case the resulted scroll pos is in top, so we simply need some additional offset
			y = Mathf.Max(y, 0f);
			// Example: 10 revisions, the model with Order 9 (the top row), view height 300. Then y
			// = (10 - 9) * 30 - 150 = -120, which is clamped to 0.
			scrollView.scrollToVertical(y);
		}

		#endregion

		#region refreshing

		private void OnSearchChanged() {
			foreach (var pair in revisions) {
				// Every model is checked again against the filter; models that fail release their
				// views.
				if (!search.PassFilter(pair.Value)) {
					HideElement(pair.Value);
				}
				else {
					ShowElement(pair.Value);
				}
			}

			Refresh();
		}

		/// <summary>
		/// Virtualized layout. The window runs from gapY above the scroll position to 180 units
		/// below the view's bottom. If that window reaches more than 120 units past the end of the
		/// list, it is shifted up. Example: 5 rows (150 high), view 200, scroll 0 give upY = -60
		/// and downY = 320; areaEnd = 320 - 120 - 150 = 50, so the window becomes -110 to 270.
		/// </summary>
		public void Refresh(float scrollPosition) {
			if (!IsVisible)
				return;

			SetDefaultEmptyMessage();

			// first of all calculate all needed sizes
			var totalHeight = 30f * filteredElements.Count;

			// handle a case when a lot of residue is displayed
			var upY = scrollPosition - gapY;
			var downY = upY + scrollView.rect.height + 180f;

			// add some gap in case an end of the list is reached
			var areaEnd = downY - 120f - totalHeight;
			if (areaEnd > 0) {
				upY -= areaEnd;
				downY -= areaEnd;
			}

			var runningHeight = 0f;
			var scrollViewWidth = scrollView.rect.width;
			// create or free revisions that are or aren't visible
			foreach (var pair in filteredElements) {
				// remember an old y value to compare with upY and downY
				var model = pair.Value;
				var runningHeightBase = runningHeight;
				runningHeight += 30f;
				// A row is released when its bottom is above upY or its top is below downY. All
				// other rows are queued with their top y and width for a deferred repaint.
				if (runningHeight < upY || runningHeightBase > downY) {
					model.Release();
					continue;
				}
				else
					// decelerate updating
					elementsRefresher.Add(new ElementToRepaint(model, runningHeightBase, scrollViewWidth));
			}
			elementsRefresher.Refresh();

			// we need to adjust the scroll area
			scrollView.areaHeight = runningHeight;
			scrollView.refreshRect();
		}

		public void Refresh() {
			var locationTitle = _context != null ? _context.Title : string.Empty;
			// A null context gives an empty title.
			panelTitle.Title = string.Format(UserText.versionsHistoryTitle, locationTitle);

			Refresh(scrollView.scrollPosition.y);

			openRevisionElement.Title = openRevisionElement.CurrentState == 0 ? UserText.GetLocalizedString("Open Latest Version") : UserText.GetLocalizedString("Open Version");

			makeCurrentElement.Title = UserText.GetLocalizedString("Make Current");
			Project loadedProject = LoadedProject.Instance;
			bool canMakeCurrent = loadedProject != null && loadedProject.IsEnable(Marker.OP.VIEW_OPEN_PROJECT, true);
			// This check also handles the null project, so canMakeCurrent stays false.
			if (loadedProject == null || ViewerMaster.Instance.IsLockHostDBProject(loadedProject.GetProjectReference()))
				canMakeCurrent = false;
			// On iPhone, both buttons are disabled when no project is loaded or the loaded project
			// is in local storage.
			if (Application.platform == RuntimePlatform.IPhonePlayer) {
				if ((loadedProject == null) || loadedProject.GetProjectReference().IsLocalStorage) {
					canMakeCurrent = false;
					openRevisionElement.Interactable = false;
				}
				else {
					openRevisionElement.Interactable = true;
				}
			}

			makeCurrentElement.Interactable = canMakeCurrent;
			
			// Blocked when there is nothing to promote: no selection, or the latest revision
			// selected.
			makeCurrentElement.Blocked = SelectedRevision == null || ReferenceEquals(SelectedRevision, LatestRevision);
		}

		#endregion

		#region view

		public void ActivateProgressIndicator() {
			SetLoadingEmptyMessage();
			progressIndicator.Transparent = false;
		}

		public void DeactivateProgressIndicator() {
			SetDefaultEmptyMessage();
			progressIndicator.Transparent = true;
		}

		private void SetLoadingEmptyMessage() {
			if (scrollView != null) {
				scrollView.NoElementsMessage = UserText.GetLocalizedString("Loading project versions...");
			}
		}

		private void SetDefaultEmptyMessage() {
			// An empty search means no revisions were received; otherwise the search simply
			// matched nothing.
			if (string.IsNullOrEmpty(searchView.TextField.Value)) {
				scrollView.NoElementsMessage = UserText.GetLocalizedString("Failed to load project versions. You are probably offline.");
			}
			else {
				scrollView.NoElementsMessage = UserText.NoMatchesFound;
			}
		}

		#endregion

		#region stuff

		[SerializeField]
		private ListBuilder builder;
		[SerializeField]
		private TransparencyAnimation progressIndicator;
		[SerializeField]
		private Element panelTitle;
		[SerializeField]
		private ToggleButton openRevisionElement;
		[SerializeField]
		private Element makeCurrentElement;
		[SerializeField]
		private RevisionView revisionViewPrefab;
		[SerializeField]
		private iGUIScrollViewExtented scrollView;
		private iGUIElement holder;
		private IProjectRevisionContext _context;
		private RevisionModel _currentRevision;
		private RevisionModel _latestRevision;
		private RevisionModel _selectedRevision;
		private long _loadedProjectRevision = long.MinValue;

		private class ByOrderDownComparer : IComparer<int> {
			/// <summary>
			/// Orders ints descending, so the highest Order comes first in filteredElements.
			/// </summary>
			public int Compare(int x, int y) {
				return y.CompareTo(x);
			}
		}

		private class ByRevisionDownComparer : IComparer<RevisionModel> {
			public int Compare(RevisionModel x, RevisionModel y) {
				// Sorts by ascending revision number.
				return x.Revision.CompareTo(y.Revision);
			}
		}

		/// <summary>
		/// Keyed by revision number in ascending order; CreateRevisionModel uses it to reject
		/// duplicates.
		/// </summary>
		private IDictionary<long, RevisionModel> revisions = new SortedList<long, RevisionModel>();
		/// <summary>
		/// Keyed by Order with the descending comparer, which gives the top-to-bottom row order
		/// that Refresh walks.
		/// </summary>
		private IDictionary<int, RevisionModel> filteredElements = new SortedList<int, RevisionModel>(20, new ByOrderDownComparer());
		private IComparer<RevisionModel> currentComparer = new ByRevisionDownComparer();
		private DelayedRefresher<ElementToRepaint> elementsRefresher = new DelayedRefresher<ElementToRepaint>();
		private const float checkScrollInterval = 0.1f;
		private float scrollCurrentTime;
		/// <summary>
		/// Last scroll position that triggered a refresh.
		/// </summary>
		private float previousScrollPosition = -1;
		private FilterImpl<RevisionModel> search = new FilterImpl<RevisionModel>();
		[SerializeField]
		private SimpleFilterViewImpl searchView;
		/// <summary>
		/// Extra height above the visible area that still keeps rows painted.
		/// </summary>
		private const float gapY = 60f;

		private void Awake() {
			holder = GetComponent<iGUIElement>();
			// Every time the panel is enabled, the three marks are cleared before the list is
			// rebuilt.
			holder.enableCallback += delegate {
				SelectedRevision = null;
				CurrentRevision = null;
				LatestRevision = null;
				SetDefaultEmptyMessage();
				builder.Build();
			};
			holder.disableCallback += delegate {
				Clear();
			};
			// Static event: while a message box with a scroll is visible, this panel's scroll
			// container is made passive.
			IGUIMsgWithScroll_VisibilityObserver.OnChangedS += HandleMessageBoxWithScroll;
		}

		private void HandleMessageBoxWithScroll(bool visible) {
			iGUIHelper.SetScrollsContainerPassive(scrollView, visible);
		}

		private void Start() {
			// Pre-creates 20 row views for reuse.
			revisionViewPrefab.CreatePool(20);

			// create filters
			search.ConnectRequest(new RevisionModelSearchRequest(searchView));
			search.OnFilterChanged += OnSearchChanged;

			LoadedProject.OnProjectWasChanged += (from, to) => {
				// A project change forces LoadedProjectRevision to parse the new project's
				// revision.
				LoadedProjectRevision = long.MinValue;
			};

			openRevisionElement.clickCallback += OpenRevision;
			makeCurrentElement.clickCallback += MakeCurrent;
		}

		#endregion

		#region ElementToRepaint structure

		/// <summary>
		/// Captures the row's position when Refresh runs, so that the deferred repaint draws the
		/// model where the layout placed it.
		/// </summary>
		private struct ElementToRepaint : ICanRefresh {
			public float Y;
			public float Width;
			public RevisionModel Model;

			public ElementToRepaint(RevisionModel model, float y, float width)
			{
				Model = model;
				Y = y;
				Width = width;
			}

			public void CallRefresh() {
				Model.Repaint(Y, Width);
			}
		}

		#endregion

	}

}
