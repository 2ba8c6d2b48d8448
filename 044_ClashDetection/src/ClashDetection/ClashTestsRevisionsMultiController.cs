/*
 * Drives a screen that lists the revisions of several clash tests together and reverts all of them
 * to one chosen point in time. Open stores the tests and activates the view. It then requests
 * history pages, and ApplyHistoryData turns each page into row presenters that the list builder
 * shows and the search component filters. Selecting a row updates the revert button's caption, and
 * CanRevertTests decides whether the button is enabled from the selection, the user's rights,
 * locks, visibility and view-only mode. Reverting runs on the scene operations queue in three
 * steps: find the selected revision, find the closest revision per test, loading more pages if
 * needed, and ask for confirmation before the actual revert is queued. Close clears the state and
 * drops the manager subscriptions that Open added.
 */
using vim;
using static vim.Marker;
using aux;
using ClashDetection.TestPanel;
using UnityEngine;
using UnityEngine.UI;
using input2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vector2 = UnityEngine.Vector2;

namespace ClashDetection
{
	public class ClashTestsRevisionsMultiController : MonoBehaviour, IAdvancedGestureHandler, IToggleConsumer
	{
		/// <summary>
		/// A revision whose Number equals this is the first revision of its test.
		/// FindClashTestsCreatedLater uses it to detect tests that did not yet exist at the target
		/// revision.
		/// </summary>
		private const int FirstRevisionNumber = 1;

		[SerializeField]
		ClashTestsRevisionsMultiView view;

		/// <summary>
		/// The Name column header. It is kept outside headers because its width sets the main
		/// scroll area's preferred width, and the other columns' widths are summed separately.
		/// </summary>
		MultiClashTestRevision.HeaderPresenter mainHeader;
		/// <summary>
		/// The non-name column headers. The same list instance is handed to presenterContext and
		/// HeadersHolder, so rows and header resizing share one set of widths.
		/// </summary>
		List<MultiClashTestRevision.HeaderPresenter> headers;
		MultiClashTestRevision.MultiRevisionPresenter.Context presenterContext;

		HeightChangeObserver mainScrollHeightObs;
		Action onCloseRequested;
		MultiClashTestRevision.SearchComponent searchComponent;
		ResizableColumnBuilder resizableHeadersBuilder = new ResizableColumnBuilder();
		List<MultiClashTestRevision.MultiRevisionPresenter> presenters = new List<MultiClashTestRevision.MultiRevisionPresenter>();
		/// <summary>
		/// Holds the single selected row. Every change runs SelectedPresenterChangedHandler, which
		/// rewrites the revert caption and the interactable state.
		/// </summary>
		EventedProperty<MultiClashTestRevision.MultiRevisionPresenter> selectedPresenter = new EventedProperty<MultiClashTestRevision.MultiRevisionPresenter>();
		/// <summary>
		/// Timestamp of the last successfully loaded history page, passed to the next request to
		/// continue from there. Open starts with null, and a failed page leaves it unchanged.
		/// </summary>
		string lastStampSync;
		WidthChangeObserver addScrollViewportWidthObs;
		CanRevertTests canRevertClashTest;
		/// <summary>
		/// Set by RevertClashTests and read later by RevertToRevisions, after the user confirms, to
		/// choose the result message and its buttons.
		/// </summary>
		bool formatVersionDecreased;

		public bool IsActive { get; private set; }
		/// <summary>
		/// This same list instance is given to CanRevertTests, so it is only ever changed in place
		/// (AddRange, Clear, Remove) and never reassigned.
		/// </summary>
		List<ClashTestDataWrapper> currentTests = new List<ClashTestDataWrapper>();
		UpDownArrowsConsumer verticalArrowsConsumer; 
		/// <summary>
		/// The Escape key maps to Close and the Return key maps to Revert. Consume feeds input to
		/// these triggers.
		/// </summary>
		IEnumerable<TriggerData> triggers;

		#region MonoBehaviour

		void Awake()
		{
			// CanRevertTests is built first so the revert button's interactable state is bound
			// before any selection handler runs.
			canRevertClashTest = new CanRevertTests(currentTests);
			canRevertClashTest.SetHandlerAndCall(value => view.ButtonRevert.interactable = value);

			mainScrollHeightObs = new HeightChangeObserver(view.MainScrollRect.content);
			mainScrollHeightObs.OnChanged += () => {
				// Keeps the additional-columns scroll content exactly as tall as the main scroll
				// content, so both panes scroll the same rows in step.
				view.AddScrollRect.content.sizeDelta = new Vector2(view.AddScrollRect.content.sizeDelta.x, view.MainScrollRect.content.sizeDelta.y);
			};
			addScrollViewportWidthObs = new WidthChangeObserver(view.AddScrollRect.viewport);
			addScrollViewportWidthObs.OnChanged += () => {
				RefreshMainAndAddHeadersWidth();
			};
			// Registers this controller as the gesture handler, so drags and hovers reach the
			// resizable column headers.
			view.GestureSystem.Refresh(new List<IGestureHandler>() { this });

			resizableHeadersBuilder.OnHeaderWidthChanged += HeaderChangedWidthHandler;
			resizableHeadersBuilder.OnMainHeaderWidthChanged += RefreshMainAndAddHeadersWidth;
			// Must run before presenterContext is built below, because the context stores the
			// headers list this call creates.
			BuildHeadersAndHolder();

			// The search component works on the presenters list instance; ClearPrevData clears
			// that list rather than replacing it so this link stays valid.
			searchComponent = new MultiClashTestRevision.SearchComponent(view.Filter, presenters);
			searchComponent.OnSearchingEnded += () => view.ListBuilder.SetDirty();
			SetupListBuilder();

			presenterContext = new MultiClashTestRevision.MultiRevisionPresenter.Context {
				Headers = headers,
				AddViewParent = view.PresenterAddViewParent
			};

			view.ButtonRevert.onClick.AddListener(ButtonRevertClickedHandler);
			view.ButtonClose.onClick.AddListener(ButtonCloseClickHandler);
			view.LoadMoreComponent.OnClicked += ButtonLoadMoreClickedHandler;
			selectedPresenter.SetHandlerAndCall(value => {
				SelectedPresenterChangedHandler();
			});

			InitHotkeys();
			LSingleton<Input2>.Instance.RegisterBlocker(this);

			// Language changes are forwarded to every current presenter. After Close the
			// presenters list is empty, so nothing happens.
			Localization.LocalizationImpl.Instance.OnLanguageWasChanged += () => {
				foreach (var presenter in presenters)
				{
					presenter.LocalizationChangedHandler();
				}
			};
		}

		void Update()
		{
			// The observers are ticked only while the screen is active, so the height and width
			// sync handlers from Awake run only then.
			if (!IsActive) return;
			mainScrollHeightObs.Tick();
			addScrollViewportWidthObs.Tick();
		}

		#endregion

		/// <summary>
		/// A bool property that drives the revert button. It is false when there are no tests, no
		/// revertable row is selected, or change operations are disabled. Otherwise it is true only
		/// if every test is either unlocked or locked by the current user on this device, has admin
		/// rights, and is visible. Example: with three tests where the second is locked by someone
		/// else, the loop stops at the second test and Value becomes false.
		/// </summary>
		private class CanRevertTests : EventedProperty<bool>
		{
			List<ClashTestDataWrapper> clashTests;
			bool isInteractable;
			bool isViewOnlyMode;
			/// <summary>
			/// A project-level clash admin rights observer. Its changes only trigger Refresh, which
			/// rechecks the per-test admin rights.
			/// </summary>
			ProjectRightsObserver clashAdminRightsObs = new ProjectRightsObserver(OP.Clash_admin);

			public CanRevertTests(List<ClashTestDataWrapper> tests)
			{
				clashTests = tests;
				clashAdminRightsObs.Awake();
				clashAdminRightsObs.SetHandlerAndCall(ClashAdminRightsChangedHandler);
				// View-only mode is simply the inverse of the global change-operations flag. Each
				// change recomputes Value.
				RuntimeProperties.Instance.IsChangeOperationsEnabled.SetHandlerAndCall(value => { isViewOnlyMode = !value; Refresh(); });
			}

			public void SetIsInteractable(bool value)
			{
				isInteractable = value;
				Refresh();
			}

			/// <summary>
			/// The reported rights value is ignored because Refresh re-evaluates each test's rights
			/// itself.
			/// </summary>
			private void ClashAdminRightsChangedHandler(bool hasRights) => Refresh();

			public void Refresh()
			{
				if (clashTests.Count == 0 || !isInteractable || isViewOnlyMode)
				{
					Value = false;
				}
				else
				{
					bool res = true;
					foreach (var clashTest in clashTests)
					{
						res = (!clashTest.Data.IsLocked || ClashTestsRightsHelper.IsClashTestsLockedByCurrentUser(clashTest, ClashTestsRightsHelper.eLockType.LockedByMeOnThisDevice))
							&& ClashTestsRightsHelper.HasAdminRightsForTest(clashTest) && ClashTestsManager.Instance.IsVisible(clashTest);
						if (!res)
						{
							// The first test that fails any condition decides the result, so the
							// remaining tests are not checked.
							break;
						}
					}
					Value = res;
				}
			}
		}

		public void Open(List<ClashTestDataWrapper> tests, Action onCloseRequested)
		{
			this.onCloseRequested = onCloseRequested;

			// Old presenters are released and the test list is emptied before the new tests are
			// added, so rows from a previous Open never mix with these tests.
			ClearPrevData();
			currentTests.AddRange(tests);
			SetIsActive(true);

			// A null stamp requests the first page. Later pages come from Load More or from the
			// revert search, both using lastStampSync.
			StartLoadingRevisions(null);

			searchComponent.Clear();

			// The bold tags are passed as format arguments around the test count, so the localized
			// string only places them.
			view.DisplayingVersionsCaption.text = string.Format(UserText.ClashTestsRevisions_DisplayingVersionsCaption, "<b>", tests.Count, "</b>");
			SubscribeToEvents();
		}

		public void Close()
		{
			// Releases presenters and resets the selection before the canvas is hidden. The
			// onCloseRequested callback is kept as is.
			ClearPrevData();
			SetIsActive(false);

			UnsubscribeFromEvents();
		}

		/// <summary>
		/// One switch for the view's gestures, the list builder and the canvas. Update also checks
		/// IsActive before polling the observers.
		/// </summary>
		void SetIsActive(bool value)
		{
			IsActive = value;
			view.GestureSystem.SetActive(value);
			view.ListBuilder.IsActive = value;
			view.Canvas.enabled = value;
		}

		void ClearPrevData()
		{
			foreach (var presenter in presenters)
			{
				// Each presenter is released before the list is cleared. Clearing in place keeps
				// the references held by the search component, the list holder and CanRevertTests
				// valid.
				presenter.Release();
			}
			currentTests.Clear();
			presenters.Clear();
			// Setting null fires the selection handler, which resets the revert caption and
			// disables the button.
			selectedPresenter.Value = null;
			lastStampSync = null;
		}

		void StartLoadingRevisions(string stampSync)
		{
			// The load-more control shows its loading state until ApplyHistoryData sets the error,
			// normal or hidden state.
			view.LoadMoreComponent.SetLoadingState();
			ClashTestsManager.Instance.RequestGetHistoryTests(currentTests, stampSync, ApplyHistoryData);
		}

		void ApplyHistoryData(ClashTestsManager.HistoryDataContainer historyData)
		{
			ClashTestRevision.LoadMoreComponent loadMoreComponent = view.LoadMoreComponent;
			// On failure the error is shown and lastStampSync is not advanced, so Load More
			// repeats the same request.
			if (!historyData.ResultInfo.IsOk)
			{
				loadMoreComponent.SetErrorState(historyData.ResultInfo.UserInfo);
				return;
			}

			lastStampSync = historyData.LastTimeStamp;

			string creator = UserInfo.CurrentUser.FullName;
			foreach (ClashTestDataWrapper test in currentTests)
			{
				// Adds one "local changes" row per test that has unsaved changes. The Any check
				// stops later pages from adding a second such row for the same test.
				if (ClashTestsManager.HasTestLocalChanges(test.Data) && !presenters.Any(p => p.IsLocalChanges && p.Data.TestGUID.Equals(test.GUID)))
				{
					ClashTestRevision.RevisionData localData = ClashTestRevision.RevisionData.CreateLocalChanges(test.Name, test.Data, creator);
					SpawnPresenter(localData);
				}
			}

			// Page rows are appended after any local rows in the order the page delivers them.
			// GetSortedListOfRevisions re-sorts by time when that matters.
			foreach (ClashTestRevision.RevisionData revision in historyData.ListOfRevisions)
			{
				SpawnPresenter(revision);
			}

			// The load-more control stays clickable only while the server reports more pages;
			// otherwise it is hidden.
			if (historyData.ShowLoadMore)
			{
				loadMoreComponent.SetNormalState();
				return;
			}

			loadMoreComponent.Hide();
		}

		void SetupListBuilder()
		{
			// The holder wraps the live presenters list, so SpawnPresenter and RemoveClashTest
			// only need SetDirty to update the visible list.
			ui6.ElementsHolderCustom<MultiClashTestRevision.MultiRevisionPresenter> holder = new ui6.ElementsHolderCustom<MultiClashTestRevision.MultiRevisionPresenter>(presenters);
			view.ListBuilder.LinkList(holder);
		}

		void BuildHeadersAndHolder()
		{
			mainHeader = new MultiClashTestRevision.HeaderPresenter(view.NameHeader, MultiClashTestRevision.HeaderPresenter.eHeaderType.Name);
			headers = new List<MultiClashTestRevision.HeaderPresenter>(){
				new MultiClashTestRevision.HeaderPresenter(view.NumberHeader, MultiClashTestRevision.HeaderPresenter.eHeaderType.Number),
				new MultiClashTestRevision.HeaderPresenter(view.DateTimeHeader, MultiClashTestRevision.HeaderPresenter.eHeaderType.DateTime),
				new MultiClashTestRevision.HeaderPresenter(view.AuthorHeader, MultiClashTestRevision.HeaderPresenter.eHeaderType.Author),
				new MultiClashTestRevision.HeaderPresenter(view.TotalClashesHeader, MultiClashTestRevision.HeaderPresenter.eHeaderType.TotalClashes),
				new MultiClashTestRevision.HeaderPresenter(view.ClashGroupsHeader, MultiClashTestRevision.HeaderPresenter.eHeaderType.ClashGroups),
				new MultiClashTestRevision.HeaderPresenter(view.IssuesHeader, MultiClashTestRevision.HeaderPresenter.eHeaderType.Issues),
				new MultiClashTestRevision.HeaderPresenter(view.CompatibilityHeader, MultiClashTestRevision.HeaderPresenter.eHeaderType.Compatibility)
			};
			// Only the non-name headers go into the holder; the name header is linked separately
			// as the main header.
			var headersHolder = new HeadersHolder(headers);
			resizableHeadersBuilder.LinkHeaders(mainHeader, headersHolder);
		}

		void HeaderChangedWidthHandler()
		{
			// After a column resize, the content width is recomputed first, then every row
			// repositions its cells against the new header widths.
			RefreshAdditionalColumnsViewWidth();
			foreach (var presenter in presenters)
			{
				presenter.RefreshColumnsSizeAndPosition();
			}
		}

		void RefreshMainAndAddHeadersWidth()
		{
			// The main pane's preferred width follows the name column, then the additional pane is
			// resized for the remaining columns.
			view.MainScrollLayoutElement.preferredWidth = mainHeader.Width;
			RefreshAdditionalColumnsViewWidth();
		}

		void RefreshAdditionalColumnsViewWidth()
		{
			// Sums the widths of all headers that are not of the name type. The content is never
			// narrower than the viewport. Example: columns summing to 600 in an 800-wide viewport
			// give 800, so there is no horizontal scroll; columns summing to 1000 give 1000, and
			// the pane scrolls.
			float width = 0;
			foreach (var header in headers)
			{
				if (header.Type == mainHeader.Type) continue;
				width += header.Width;
			}

			float viewwidth = view.AddScrollRect.viewport.rect.width;
			view.AddScrollRect.content.sizeDelta = new Vector2(Math.Max(width, viewwidth), view.AddScrollRect.content.rect.height);
			// The header strip gets the same width as the row content so the two stay aligned when
			// scrolled horizontally.
			view.AddHeadersScrollRect.content.sizeDelta = new Vector2(Math.Max(width, viewwidth), view.AddHeadersScrollRect.content.sizeDelta.y);
		}

		void SpawnPresenter(ClashTestRevision.RevisionData data)
		{
			var presenter = new MultiClashTestRevision.MultiRevisionPresenter(data, view.RevisionMainViewPrefab, view.RevisionAddViewPrefab, presenterContext);
			presenters.Add(presenter);
			// The lambda captures this presenter, so each row's click selects itself.
			presenter.OnClicked += () => PresenterClickedHandler(presenter);
			view.ListBuilder.SetDirty();
		}

		void PresenterClickedHandler(MultiClashTestRevision.MultiRevisionPresenter presenter)
		{
			// The previous row is deselected before the new one, so only one row shows as
			// selected.
			ClearSelection();
			presenter.SetIsSelected(true);
			selectedPresenter.Value = presenter;
		}

		void ClearSelection()
		{
			if (selectedPresenter.Value != null)
			{
				selectedPresenter.Value.SetIsSelected(false);
				selectedPresenter.Value = null;
			}
		}

		void ButtonCloseClickHandler()
		{
			onCloseRequested?.Invoke();
		}

		void SelectedPresenterChangedHandler()
		{
			string buttonCaption = UserText.ClashTestRevision_Revert;
			bool canRevert = false;
			// Only a row that is neither local changes nor archived can be a revert target. The
			// caption then shows the test count and the row's date and time joined by a space.
			if (selectedPresenter.Value != null && !selectedPresenter.Value.IsLocalChanges && !selectedPresenter.Value.IsArchived)
			{
				canRevert = true;
				string stampSync = selectedPresenter.Value.DateCaption + " " + selectedPresenter.Value.TimeCaption;
				buttonCaption = string.Format(UserText.ClashTestsRevisions_RevertToCaption, currentTests.Count, stampSync);
			}
			view.ButtonRevertCaption.text = buttonCaption;
			canRevertClashTest.SetIsInteractable(canRevert);
		}

		void ButtonRevertClickedHandler()
		{
			var presenter = selectedPresenter.Value;
			// The button can be triggered by the Return hotkey, so the selection is checked again
			// here and not only through the button's interactable state.
			if (presenter == null || presenter.IsArchived)
			{
				return;
			}

			// The revert runs as a queued threading operation and receives that operation's
			// cancellation token.
			SceneOperationsQueue.Instance.EnqueueThreadingOperation("Collect revisions and tests to archive", token => RevertClashTests(token));
		}

		async Task RevertClashTests(System.Threading.CancellationToken token)
		{
			// Reset on every attempt so a value from an earlier revert never affects this one.
			formatVersionDecreased = false;

			List<ClashTestRevision.RevisionData> sortedListOfRevisions = GetSortedListOfRevisions();
			// Index of the selected revision in the newest-first list, matched by both test GUID
			// and revision Number. Rows at lower indices are newer than the target.
			int targetRevisionIndex = sortedListOfRevisions.FindIndex(r => r.TestGUID.Equals(selectedPresenter.Value.Data.TestGUID) && r.Number == selectedPresenter.Value.Data.Number);
			// Tests whose first revision is newer than the target, meaning they did not exist at
			// that time. They are archived rather than reverted.
			List<ClashTestDataWrapper> didntExistsTests = FindClashTestsCreatedLater(sortedListOfRevisions, targetRevisionIndex);

			// Tests whose current revision format is above the supported maximum. A test with no
			// revision counts as version 0, so it never lands here.
			List<ClashTestDataWrapper> unsupportedVersionTests = new List<ClashTestDataWrapper>(currentTests.Where(t => (t.Data.Revision?.Version ?? 0) > ClashTestsManager.MaxSupportedVersion));
			// If every test has an unsupported version, nothing could be reverted, so the user is
			// only warned.
			if (unsupportedVersionTests.Count == currentTests.Count)
			{
				SingletonShared<IMessageBoxPopup>.Instance.ShowWarning("ClashDetection.Revisions.Multi.AllTestsHigherVersion".LocalizeString());
				return;
			}

			// Only tests that existed at the target and have a supported version are searched for
			// a closest revision.
			List<ClashTestDataWrapper> validClashTests = new List<ClashTestDataWrapper>(currentTests.Except(didntExistsTests).Except(unsupportedVersionTests));

			List<ClashTestRevision.RevisionData> listOfClosestRevisions = null;

			ClosestRevisionsGettingResult closestRevisionsResult = await GetClosestRevisionsToTarget(token, targetRevisionIndex, sortedListOfRevisions, validClashTests);
			listOfClosestRevisions = closestRevisionsResult.Revisions;

			// Cancellation is checked after the await, before the possibly incomplete search
			// result is used.
			if (token.IsCancellationRequested)
			{
				Debug.LogError("Canceled by user");
				return;
			}

			// A null list means the search ended without finding revisions for every test. The
			// result info explains why.
			if (listOfClosestRevisions == null)
			{
				SingletonShared<IMessageBoxPopup>.Instance.ShowError(string.Format(UserText.ClashTestsRevisions_CouldNotCompleteOperation, closestRevisionsResult.Result.ToString()));
				return;
			}

			using RevertStats stats = new RevertStats(unsupportedVersionTests, listOfClosestRevisions, didntExistsTests);
			MultiClashTestRevision.MultiRevisionPresenter currentSelectedPresenter = selectedPresenter.Value;
			string dateCaption = currentSelectedPresenter.DateCaption + " " + currentSelectedPresenter.TimeCaption;

			// Every counted entry is a found revision of unsupported version, so there is nothing
			// to revert.
			if (stats.AllSelectedRevisionsHasUnsupportedVersion)
			{
				SingletonShared<IMessageBoxPopup>.Instance.ShowWarning(
					"ClashDetection.Revisions.Multi.AllRevisionsHigherVersion".LocalizeString().FormatString(dateCaption));
				return;
			}

			// Remembered for RevertToRevisions: true when any found revision that is not archived
			// is in a legacy format.
			formatVersionDecreased = listOfClosestRevisions != null && listOfClosestRevisions.Any(WillNewFormatVersionBecomeLegacy);

			System.Text.StringBuilder sb = new System.Text.StringBuilder();

			async.IconTypeEnum iconType = async.IconTypeEnum.Info;

			// A short message is used when every counted entry is a normal revertable revision.
			// Otherwise one section is written per non-empty category.
			if (stats.AllOk)
			{
				sb.AppendLine("ClashDetection.Revisions.Multi.RevertAllTests".LocalizeString().FormatString(stats.Count, dateCaption));
			}
			else
			{
				sb.AppendLine("ClashDetection.Revisions.Multi.OutOfSelected".LocalizeString().FormatString(stats.Count));
				sb.AppendLine();

				// The icon becomes an error when any test or revision has an unsupported version,
				// and stays info otherwise.
				iconType = stats.HasAnyUnsupportedVersion ? async.IconTypeEnum.Error : async.IconTypeEnum.Info;
				if (stats.TestsWithUnsupportedVersion?.Count > 0)
				{
					sb.AppendLine("ClashDetection.Revisions.Multi.HigherVersionTests".LocalizeString()
						.FormatString(stats.TestsWithUnsupportedVersion.Count, 
							ListUtil.FormStringWithQuotes(stats.TestsWithUnsupportedVersion)));
					sb.AppendLine();
				}
				ActionWithTests("ClashDetection.Revisions.Multi.HigherVersionRevision", dateCaption, stats.RevisionsWithUnsupportedVersion);
				ActionWithTests("ClashDetection.Revisions.Multi.NormalTests", dateCaption, stats.NormalTests);
				ActionWithTests("ClashDetection.Revisions.Multi.WereArchivedTests", dateCaption, stats.WereArchivedTests);
				ActionWithTests("ClashDetection.Revisions.Multi.DidntExists", dateCaption, stats.DidntExistsTests);
			}

			// Appends a category section only when that list exists and is non-empty, each
			// followed by a blank line.
			void ActionWithTests(string _key, string _dateCaption, List<string> _tests)
			{
				if (_tests?.Count > 0)
				{
					sb.AppendLine(_key.LocalizeString().FormatString(_tests.Count, _dateCaption, ListUtil.FormStringWithQuotes(_tests)));
					sb.AppendLine();
				}
			}

			// When nothing is revertable, the summary is shown as a warning without a confirm
			// button.
			if (stats.CanRevertCount == 0)
			{
				SingletonShared<IMessageBoxPopup>.Instance.ShowWarning(sb.ToString().Trim());
				return;
			}
			// CanRevertCount covers tests to archive, archived revisions and normal revisions.
			// Example: 1 archive test, 1 archived revision and 2 normal revisions give a button
			// that reads 4.
			var viewParams = new async.InterruptionViewParams
			{
				iconType = iconType,
				DecisionTitle1 = "ClashDetection.Revisions.RevertNTests.Button".LocalizeString().FormatString(stats.CanRevertCount),
				DecisionReaction1 = () =>
				{
					Statistics.AddStat(StatActionType.ClashTestHistoryRevert);
					// Unsupported revisions are dropped only after confirmation. The list itself
					// is not pooled, so it stays usable after the stats are disposed.
					listOfClosestRevisions.RemoveAll(r => r.IsVersionUnsupported);
					SceneOperationsQueue.Instance.EnqueueThreadingOperation("Revert operation", 
						_token => RevertToRevisions(_token, listOfClosestRevisions, didntExistsTests));
				},
				DecisionTitle2 = UserText.Cancel,
				DecisionReaction2 = () => { }
			};

			SingletonShared<IMessageBoxPopup>.Instance.ShowMessage(sb.ToString().Trim(), viewParams);
		}

		async Task RevertToRevisions(System.Threading.CancellationToken token, List<ClashTestRevision.RevisionData> listOfRevisions, List<ClashTestDataWrapper> testsToArchive)
		{
			// The caption is taken from the selection at the time this runs, after the user has
			// confirmed.
			MultiClashTestRevision.MultiRevisionPresenter selectedPresenter = this.selectedPresenter.Value;
			string stampSync = selectedPresenter.DateCaption + " " + selectedPresenter.TimeCaption;

			ClashTestsManager.RevertRevisionsData revertResult = await ClashTestsManager.Instance.RevertRevisionsAsync(token, listOfRevisions, testsToArchive);
			if (token.IsCancellationRequested)
			{
				Debug.LogError("Canceled by user");
				return;
			}

			// A failure in either the revert or the archive step shows an error. A wrong-version
			// revert result is replaced by a dedicated localized message.
			if (!revertResult.RevertResult.IsOk || !revertResult.ArchiveResult.IsOk)
			{
				string errorMsg = revertResult.ToString();
				if (revertResult.RevertResult.res == amazon.lib.Result.TEST_WRONG_VERSION)
				{
					errorMsg = UserText.GetLocalizedString("ClashDetection.CheckoutError.WrongVersionMessage.Multiple");
				}
				SingletonShared<IMessageBoxPopup>.Instance.ShowError(string.Format(UserText.ClashTestsRevisions_CouldNotCompleteOperation, errorMsg));
				return;
			}

			// The screen is closed before the result message appears.
			onCloseRequested?.Invoke();

			var sb = new System.Text.StringBuilder();
			if (formatVersionDecreased)
			{
				// Finds the highest RevisionVersion among non-archived legacy revisions and asks
				// for the latest unsupported version starting one above it. Example: legacy
				// versions 2 and 3 lead to a query with 4.
				string GetNewFormatVersionCaption()
				{
					var latestLegacyRevisionNumber = 0;
					foreach (var revision in listOfRevisions)
					{
						if (WillNewFormatVersionBecomeLegacy(revision))
						{
							latestLegacyRevisionNumber = Mathf.Max(latestLegacyRevisionNumber, revision.RevisionVersion);
						}
					}
					var latestUnsupportedVersion = ClashTestsManager.GetLatestUnsupportedVersion(latestLegacyRevisionNumber + 1);
					return string.Format(UserText.GetLocalizedString("ClashDetection.RevertVersion.MultipleTests.RevertFormatVersion"), stampSync, latestUnsupportedVersion);
				}
				sb.AppendLine(GetNewFormatVersionCaption());
			}
			else
			{
				sb.AppendLine(string.Format(UserText.ClashTestsRevisions_AfterRevertCaption, stampSync));
			}
			// The archived count is the tests created after the target plus the restored revisions
			// that are marked archived.
			var testsArchived = testsToArchive.Count;
			foreach(var revisionDataToArchive in listOfRevisions)
			{
				if(revisionDataToArchive.IsArchived)
				{
					testsArchived++;
				}
			}
			if (testsArchived > 0)
			{
				sb.AppendLine(string.Format(UserText.ClashTestsRevisions_ClashTestsWereArchivedAndSycned, testsArchived));
			}
			string message = sb.ToString().Trim();

			// Relinquishes the tests that were reverted and not removed. Only the "now" button
			// calls this; the "later" button does nothing.
			void RelinquishNow()
			{
				if (revertResult.RevertedNotRemovedClashTests == null)
				{
					Debug.LogError("Can't get reverted tests to relinquish");
					return;
				}
				ClashTestsManager.Instance.RelinquishClashTests(revertResult.RevertedNotRemovedClashTests, null);
			}

			// A format downgrade shows a two-button message offering to relinquish now or later. A
			// normal revert shows plain information.
			if (formatVersionDecreased)
			{
				var buttons = new Styles.MessageBoxContext
				{
					HeaderContext = new Styles.MessageBoxHeader(Styles.eMessageBoxHeaderType.Info),
					Button1 = new Styles.MessageBoxButton(UserText.GetLocalizedString("ClashDetection.RelinquishNow.Button"), RelinquishNow, Styles.eButtonStyle.Secondary),
					Button2 = new Styles.MessageBoxButton(UserText.GetLocalizedString("ClashDetection.RelinquishLater.Button"), () => { }, Styles.eButtonStyle.Secondary)
				};
				SingletonShared<IMessageBoxPopup>.Instance.ShowMessage(message, buttons);
			}
			else
			{
				SingletonShared<IMessageBoxPopup>.Instance.ShowInformation(message);
			}
		}

		/// <summary>
		/// This method returns revisions from newer to older
		/// </summary>
		/// <returns></returns>
		private List<ClashTestRevision.RevisionData> GetSortedListOfRevisions()
		{
			// Local-changes rows are included here. TryToFindClosestRevisions skips them later.
			return presenters.Select(p => p.Data).OrderByDescending(p => p.LocalDateTime).ToList();
		}

		private List<ClashTestDataWrapper> FindClashTestsCreatedLater(List<ClashTestRevision.RevisionData> revisions, int targetRevisionIndex)
		{
			// Each test GUID is resolved once. It is removed at the first revision newer than the
			// target that belongs to it.
			List<Guid> testsGuids = currentTests.Select(t => t.GUID).ToList();
			List<ClashTestDataWrapper> didntExistsTests = new List<ClashTestDataWrapper>();
			// Walks from the revision just newer than the target toward the newest one, so each
			// test's oldest newer revision is met first. If that revision is Number 1, the test
			// was created after the target. Example: with target at index 5 and test B at indices
			// 4 (Number 1) and 2, i=4 finds B first and adds it. An index of -1 or 0 runs no
			// iteration.
			for (int i = targetRevisionIndex - 1; i >= 0; i--)
			{
				if (!testsGuids.Contains(revisions[i].TestGUID)) continue;
				
				testsGuids.Remove(revisions[i].TestGUID);
				if (revisions[i].Number == FirstRevisionNumber)
				{
					ClashTestDataWrapper test = currentTests.Find(t => t.GUID.Equals(revisions[i].TestGUID));
					didntExistsTests.Add(test);
				}
				if (testsGuids.Count == 0)
				{
					break;
				}
			}
			return didntExistsTests;
		}

		private async Task<ClosestRevisionsGettingResult> GetClosestRevisionsToTarget(System.Threading.CancellationToken token, 
			int indexOfTargetRevision, List<ClashTestRevision.RevisionData> revisions, List<ClashTestDataWrapper> tests)
		{
			// Maps each valid test GUID to its closest revision at or older than the target. A
			// test is found when it leaves testsToFind.
			Dictionary<Guid, ClashTestRevision.RevisionData> dictOfClosestRevisions = new Dictionary<Guid, ClashTestRevision.RevisionData>();

			// A pooled set that is returned to the pool when the using block ends, on every return
			// path.
			using (var _ = UnityEngine.Pool.CollectionPool<HashSet<Guid>, Guid>.Get(out var testsToFind))  // all tests the that were selected
			{
				// copying search area
				foreach (var test in tests)
				{
					testsToFind.Add(test.GUID);
				}

				// tries fo find the revisions from the tapped one to older ones
				TryToFindClosestRevisions(revisions, dictOfClosestRevisions, testsToFind, indexOfTargetRevision);
				bool revisionsHaveBeenFound = testsToFind.Count == 0;

				amazon.lib.ResultInfo resultInfo = default;
				if (!revisionsHaveBeenFound)
				{
					// expands search area loading more revisions if needed
					while (!token.IsCancellationRequested)
					{
						// ApplyHistoryData both adds the page's rows to the list and advances
						// lastStampSync, so each loop pass requests the next older page.
						var data = await ClashTestsManager.Instance.GetHistoryTestAsync(token, currentTests, lastStampSync);
						ApplyHistoryData(data);
						if (!data.ResultInfo.IsOk)
						{
							resultInfo = data.ResultInfo;
							break;
						}

						var listOfOrderedRevisions = data.ListOfRevisions.OrderByDescending(r => r.LocalDateTime).ToList();
						// Each new page is older than everything already searched, so its
						// newest-first scan from index 0 still gives the closest revision per
						// test.
						TryToFindClosestRevisions(listOfOrderedRevisions, dictOfClosestRevisions, testsToFind);
						if (testsToFind.Count == 0)
						{
							revisionsHaveBeenFound = true;
							break;
						}

						if (!data.ShowLoadMore)
						{
							// No more pages exist while some tests are still unmatched. The
							// message reports how many remain.
							resultInfo = new amazon.lib.ResultInfo(amazon.lib.Result.NOT_FOUND, $"Can't find revisions for {tests.Count - dictOfClosestRevisions.Count} tests");
							break;
						}
					}
				}

				if (revisionsHaveBeenFound)
				{
					return new ClosestRevisionsGettingResult { Revisions = dictOfClosestRevisions.Values.ToList(), Result = amazon.lib.ResultInfo.Ok };
				}
				else
				{
					// A cancelled loop also ends here with a default result info. The caller
					// checks the token before reading the result.
					return new ClosestRevisionsGettingResult { Revisions = null, Result = resultInfo };
				}
			}
		}

		/// <summary>
		/// Sequentially finds the closest revisions for clash tests
		/// </summary>
		/// <param name="startIndex">the first revision index in a revision array that we need to start with</param>
		private void TryToFindClosestRevisions(List<ClashTestRevision.RevisionData> revisions, 
			Dictionary<Guid, ClashTestRevision.RevisionData> dictOfClosestRevisions, 
			HashSet<Guid> testsToFind, int startIndex = 0)
		{
			// initial dictionary and testsToFind are the same since user queried specific clash tests 
			// for which visible revisions are displayed in a presentation list
			for (int i = startIndex; i < revisions.Count; i++)
			{
				// With revisions in newest-first order, the first valid match per test is its
				// closest revision at or older than the start index. The match is removed from
				// testsToFind so it is never overwritten.
				var revision = revisions[i];
				// Local-changes rows and revisions without a clash test cannot be revert targets.
				if (revision.IsLocalChanges || revision.ClashTest == null)
				{
					continue;
				}
				// testsToFind contain a clash test guid, closest revision for which has not been found yet
				if (testsToFind.Contains(revision.TestGUID))
				{
					dictOfClosestRevisions[revision.TestGUID] = revision;
					testsToFind.Remove(revision.TestGUID); // stops searching further for this clash test
				}
				if (testsToFind.Count == 0)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Revisions is null exactly when the search failed, and Result then carries the reason.
		/// </summary>
		private struct ClosestRevisionsGettingResult
		{
			public List<ClashTestRevision.RevisionData> Revisions;
			public amazon.lib.ResultInfo Result;
		}

		/// <summary>
		/// Finds the closest to the target revision (one older or equal).
		/// </summary>
		// bool : success/found
		private bool TryGetClosestRevision(List<ClashTestRevision.RevisionData> revisions, ClashTestRevision.RevisionData targetRevision, out ClashTestRevision.RevisionData closestRevision)
		{
			closestRevision = default;
			bool found = false;
			// Keeps the newest revision whose time is not after the target's. On equal times the
			// first one met wins. Example: with targets at times 10, revisions at 8, 12 and 9 give
			// the one at 9.
			foreach (var revision in revisions)
			{
				if (revision.LocalDateTime > targetRevision.LocalDateTime) continue;
				
				if (!found || closestRevision.LocalDateTime < revision.LocalDateTime)
				{
					closestRevision = revision; 
					found = true;
				}
			}
			return found;
		}

		/// <summary>
		/// Sorts the outcome into named lists for the confirmation message, using pooled lists that
		/// Dispose returns. Count adds unsupported tests, tests that did not exist and all found
		/// revisions. CanRevertCount leaves out both kinds of unsupported entry. A category's list
		/// stays null until it gets an entry. Example: 1 unsupported test, 1 missing test, and
		/// revisions that are archived, unsupported and normal give Count 5 and CanRevertCount 3.
		/// </summary>
		private struct RevertStats : IDisposable
		{
			public int Count, CanRevertCount;
			public List<string> NormalTests, TestsWithUnsupportedVersion, RevisionsWithUnsupportedVersion, WereArchivedTests, DidntExistsTests;
			
			private List<IDisposable> disposers;
			private IDisposable mainDisposer;

			/// <summary>
			/// Count includes all categories, so this holds only when every entry is an unsupported
			/// revision.
			/// </summary>
			public bool AllSelectedRevisionsHasUnsupportedVersion => RevisionsWithUnsupportedVersion != null && Count == RevisionsWithUnsupportedVersion.Count;
			public bool AllOk => NormalTests != null && Count == NormalTests.Count;
			public bool HasAnyUnsupportedVersion => TestsWithUnsupportedVersion?.Count > 0 || RevisionsWithUnsupportedVersion?.Count > 0;

			public RevertStats(List<ClashTestDataWrapper> clashTestsWithWrongVersion, List<ClashTestRevision.RevisionData> listOfRevisions, List<ClashTestDataWrapper> didntExistTests) : this()
			{
				mainDisposer = UnityEngine.Pool.CollectionPool<List<IDisposable>, IDisposable>.Get(out disposers);
				if (clashTestsWithWrongVersion != null)
				{
					AddNewList(out TestsWithUnsupportedVersion);
					TestsWithUnsupportedVersion.AddRange(clashTestsWithWrongVersion.Select(t => t.Name));
					Count += clashTestsWithWrongVersion.Count;
				}
				if (didntExistTests != null)
				{
					AddNewList(out DidntExistsTests);
					DidntExistsTests.AddRange(didntExistTests.Select(t => t.Name));
					Count += didntExistTests.Count;
					CanRevertCount += DidntExistsTests.Count;
				}
				if (listOfRevisions != null)
				{
					foreach (var revision in listOfRevisions)
					{
						if (revision.IsArchived)
						{
							// Reassigned because the list is passed by value. TryCreateList
							// returns either the existing list or a new pooled one.
							this.WereArchivedTests = TryCreateList(WereArchivedTests);
							WereArchivedTests.Add(revision.Name);
							CanRevertCount++;
						}
						else if (revision.IsVersionUnsupported)
						{
							this.RevisionsWithUnsupportedVersion = TryCreateList(RevisionsWithUnsupportedVersion);
							RevisionsWithUnsupportedVersion.Add(revision.Name);
							// Unsupported revisions are counted in Count only and not in
							// CanRevertCount.
							continue;
						}
						else
						{
							this.NormalTests = TryCreateList(NormalTests);
							NormalTests.Add(revision.Name);
							CanRevertCount++;
						}
					}
					Count += listOfRevisions.Count;
				}
			}

			public void Dispose()
			{
				// Each category list goes back to its pool first, then the pooled list of
				// disposers itself.
				foreach (var disposer in disposers)
				{
					disposer.Dispose();
				}
				mainDisposer.Dispose();
			}

			private List<string> TryCreateList(List<string> list)
			{
				if (list == null)
				{
					AddNewList(out list);
				}
				return list;
			}

			private void AddNewList(out List<string> list)
			{
				disposers.Add(UnityEngine.Pool.CollectionPool<List<string>, string>.Get(out list));
			}
		}

		private bool WillNewFormatVersionBecomeLegacy(ClashTestRevision.RevisionData data)
		{
			// Archived revisions are excluded, so only restored active tests can trigger the
			// format downgrade message.
			return !data.IsArchived && ClashTestRevision.RevisionData.IsRevisionLegacy(data);
		}

		void InitHotkeys()
		{
			triggers = new List<TriggerData>()
			{
				UIHelperShared.Generate(view.ButtonClose, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)),
				UIHelperShared.Generate(view.ButtonRevert, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)),
			};

			verticalArrowsConsumer = new UpDownArrowsConsumer();
			// Up and down arrows move the selection through the rows that are not filtered out.
			verticalArrowsConsumer.HandleArrow += VerticalArrowHandler;
		}

		void VerticalArrowHandler(bool isDown, IReusableData inputData)
		{
			var visibleElements = GetAllVisiblePresenters();
			MultiClashTestRevision.MultiRevisionPresenter toFocus = null;
			// With no selection, the first visible row is chosen. Otherwise the FindNextOrFirst or
			// FindPreviousOrFirst helper picks the neighbour.
			if (selectedPresenter.Value == null)
			{
				toFocus = visibleElements.FirstOrDefault();
			}
			else if (isDown)
			{
				toFocus = visibleElements.FindNextOrFirst(selectedPresenter.Value);
			}
			else
			{
				toFocus = visibleElements.FindPreviousOrFirst(selectedPresenter.Value);
			}
			if (toFocus != null)
			{
				ClearSelection();
				toFocus.SetIsSelected(true);
				selectedPresenter.Value = toFocus;
				// The list scrolls to the newly selected row, so arrow navigation can reach rows
				// off screen.
				view.ListBuilder.FocusOnElem(toFocus, 0);
			}
		}

		private IEnumerable<MultiClashTestRevision.MultiRevisionPresenter> GetAllVisiblePresenters()
		{
			foreach (var presenter in presenters)
			{
				// Rows hidden by the search filter are skipped. The sequence is produced lazily
				// from the live list.
				if (presenter.isFiltered) continue;
				yield return presenter;
			}
		}

		#region IAdvancedGestureHandler

		public bool BlockMouseDown(Vector2 mouse)
		{
			return false;
		}

		public bool Click(Vector2 mouse)
		{
			return false;
		}

		public bool DoubleClick(Vector2 mouse)
		{
			return false;
		}

		public void Drag(Vector2 mouseFrom, Vector2 delta)
		{
			// Drags are forwarded to the column resize builder. DragStart returns whatever the
			// builder reports for the start point.
			resizableHeadersBuilder.ConsumeDrag(mouseFrom);
		}

		public bool DragStart(Vector2 mouseFrom, Vector2 delta)
		{
			return resizableHeadersBuilder.ConsumeDragStart(mouseFrom);
		}

		public void FinishDrag()
		{
			resizableHeadersBuilder.ConsumeDragEnd();
		}

		public bool Hover(Vector2 mouse)
		{
			// Shows the horizontal drag cursor when the builder reports the pointer is over a
			// resizable edge, and the arrow cursor otherwise.
			var res = resizableHeadersBuilder.ConsumeHover(mouse);
			if (res)
			{
				CursorManager.SetCursor(CursorManager.CURSOR.DragHorizontal);
				return res;
			}
			CursorManager.SetCursor(CursorManager.CURSOR.ARROW);
			return res;
		}

		public bool Press(Vector2 mouse)
		{
			return false;
		}

		public void PressUp()
		{
		}

		public bool RightClick(Vector2 mouse)
		{
			return false;
		}

		public bool Wheel(Vector2 center, float value)
		{
			return false;
		}

		public bool ZoomGesture(Vector2 center, float value)
		{
			return false;
		}

		#endregion //IAdvancedGestureHandler

		public class HeadersHolder : ResizableColumnBuilder.IHeadersHolder
		{
			private List<MultiClashTestRevision.HeaderPresenter> headers;

			/// <summary>
			/// A null header list counts as empty.
			/// </summary>
			public int Count => headers?.Count ?? 0;
			
			public HeadersHolder(List<MultiClashTestRevision.HeaderPresenter> headers)
			{
				this.headers = headers;
			}

			public ResizableColumnBuilder.IHeader Get(int index)
			{
				if (Count == 0)
				{
					return null;
				}
				// Out-of-range indices are clamped to the nearest header. Example: with 7 headers,
				// Get(10) returns index 6 and Get(-1) returns index 0.
				index = Mathf.Clamp(index, 0, headers.Count - 1);
				return headers[index];
			}
		}

		#region HotkeyHandling

		public void Consume(IReusableData inputData)
		{
			// Arrow keys are handled first, then the Escape and Return triggers are checked.
			verticalArrowsConsumer.Consume(inputData);
			Strategy.Consume(inputData, triggers);
		}

		public void Fill(Input2Log log)
		{
			log.Add("Clash test revisions screen");
		}

		#endregion //HotkeyHandling

		void SubscribeToEvents()
		{
			// Added by Open and removed by Close, so manager events only reach this screen while
			// it is open.
			ClashTestsManager.Instance.AddListenerToAllClashTests(ClashTestsManagerClashTestChangedHandler);
			ClashTestsManager.Instance.OnClashTestsRemoved += ClashTestsManagerClashTestRemovedHandler;
		}

		void UnsubscribeFromEvents()
		{
			ClashTestsManager.Instance.RemoveListener(ClashTestsManagerClashTestChangedHandler);
			ClashTestsManager.Instance.OnClashTestsRemoved -= ClashTestsManagerClashTestRemovedHandler;
		}

		private void ClashTestsManagerClashTestRemovedHandler(List<ClashTestDataWrapper> clashTests)
		{
			// Removals that do not involve any shown test are ignored.
			if (!currentTests.Any(clashTests.Contains))
			{
				return;
			}
			
			foreach (var removedTest in clashTests)
			{
				RemoveClashTest(removedTest);
			}
			// Availability is rechecked once after all removals, since the test list has shrunk.
			canRevertClashTest.Refresh();
		}

		private void RemoveClashTest(ClashTestDataWrapper clashTest)
		{
			currentTests.Remove(clashTest);
			if (currentTests.Count == 0)
			{
				// Removing the last shown test requests closing instead of cleaning up rows;
				// closing clears them.
				onCloseRequested?.Invoke();
				return;
			}

			// Iterates backwards so RemoveAt does not shift rows that are still to be checked. The
			// selection is cleared before its row is released.
			for (int i = presenters.Count - 1; i >= 0; i--)
			{
				if (!presenters[i].Data.TestGUID.Equals(clashTest.GUID)) continue;

				if (selectedPresenter.Value == presenters[i])
				{
					selectedPresenter.Value = null;
				}
				presenters[i].Release();
				presenters.RemoveAt(i);
			}
			view.ListBuilder.SetDirty();
		}

		private void ClashTestsManagerClashTestChangedHandler(ClashTestDataWrapper clashTest, 
			ClashTestsManager.eClashTestChangedField fields, ClashTestsManager.eChangeFieldSource _)
		{
			// Only visibility, editors or lock changes on shown tests can change whether revert is
			// allowed.
			if (ReactOnFields(fields) == true && currentTests.Contains(clashTest))
			{
				canRevertClashTest.Refresh();
			}
		}

		private bool ReactOnFields(ClashTestsManager.eClashTestChangedField fields)
		{
			if (fields.HasFlag(ClashTestsManager.eClashTestChangedField.IsVisible) ||
				fields.HasFlag(ClashTestsManager.eClashTestChangedField.Editors) ||
				fields.HasFlag(ClashTestsManager.eClashTestChangedField.IsLocked))
			{
				return true;
			}
			return false;
		}

		void ButtonLoadMoreClickedHandler()
		{
			// Continues from the last loaded page's timestamp.
			StartLoadingRevisions(lastStampSync);
		}
	}
}
