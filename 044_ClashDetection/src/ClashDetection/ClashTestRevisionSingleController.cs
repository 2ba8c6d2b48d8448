/*
 * Shows the saved revisions of one clash test in a two-pane list and lets the user revert the test
 * to a chosen revision or discard its local changes. Awake must run before Open, because it builds
 * the headers, the observers and the shared presenter context. Open stores the test and the close
 * callback, clears old rows, subscribes to manager events and requests the first page of history.
 * Each reply appends row presenters to one shared list, which the list builder, the search filter
 * and the arrow-key navigation all read. Selecting a row sets the revert button's caption and
 * feeds CanRevertObserver, which also weighs view-only mode, edit rights and the lock state before
 * enabling the button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using @async;
using aux;
using ClashDetection.ClashTestRevision;
using ClashDetection.TestPanel;
using static IglooIntegration.IglooInputHelper;
using input2;
using Localization;
using static Evvirel.Clashes.ClashesAPI;
using Styles;
using UnityEngine;
using UnityEngine.UI;
using vim;
using static vim.Marker;
using Input = UnityEngine.Input;
using Vector2 = UnityEngine.Vector2;
using IglooIntegration;

namespace ClashDetection
{
    /// <summary>
    /// Of the gesture interface, only drag and hover are used, to resize the column headers; every
    /// other gesture returns false so it is not consumed here.
    /// </summary>
    public class ClashTestRevisionSingleController : MonoBehaviour, IAdvancedGestureHandler, IToggleConsumer
    {
        [SerializeField] ClashTestRevisionSingleView view;
        
        ResizableColumnBuilder resizableHeadersBuilder = new ResizableColumnBuilder();
        /// <summary>
        /// The list builder holder and the search component hold this same list object, so it is
        /// only ever cleared in place and never replaced.
        /// </summary>
        List<RevisionPresenter> presenters = new List<RevisionPresenter>();
        /// <summary>
        /// Setting Value runs SelectedPresenterChangedHandler, which refreshes the revert button's
        /// caption and whether it can be clicked.
        /// </summary>
        EventedProperty<RevisionPresenter> selectedPresenter = new EventedProperty<RevisionPresenter>();

        /// <summary>
        /// The Number column sits in the main scroll pane; the columns in headers sit in the
        /// additional pane, which scrolls sideways.
        /// </summary>
        HeaderPresenter mainHeader;
        List<HeaderPresenter> headers;
        ClashDetection.ClashTestRevision.Context presenterContext;

        HeightChangeObserver mainScrollHeightObs;
        /// <summary>
        /// The controller never closes itself; it only invokes this callback from Open and leaves
        /// closing to the caller.
        /// </summary>
        Action onCloseRequested;

        SearchComponent searchComponent;

        CanRevertObserver canRevertRevisionObs;

        /// <summary>
        /// CanRevertObserver reads this field through a lambda, so each refresh sees the test that
        /// is current at that moment.
        /// </summary>
        ClashTestDataWrapper currentTest;

        /// <summary>
        /// Timestamp from the last successful page, passed back as the start point for "load more";
        /// null means the first page.
        /// </summary>
        string lastStampSync;

        /// <summary>
        /// Incremented by ClearPrevData; a history reply whose captured id no longer matches is
        /// dropped.
        /// </summary>
        int loadRequestId;
        
        WidthChangeObserver addScrollViewportWidthObs;

        public class HeadersHolder : ResizableColumnBuilder.IHeadersHolder
        {
            List<HeaderPresenter> headers;

            public int Count => headers?.Count ?? 0;

            public HeadersHolder(List<HeaderPresenter> headers)
            {
                this.headers = headers;
            }

            /// <summary>
            /// Clamps out-of-range indexes rather than failing: with six headers, Get(9) returns
            /// headers[5] and Get(-1) returns headers[0]; an empty or null list returns null.
            /// </summary>
            public ResizableColumnBuilder.IHeader Get(int index)
            {
                if (Count == 0)
                {
                    return null;
                }

                index = Mathf.Clamp(index, 0, headers.Count - 1);
                return headers[index];
            }
        }

        /// <summary>
        /// The order matters: headers must exist before presenterContext takes them, and the
        /// presenters list must exist before the search component and the list builder wrap it.
        /// </summary>
        void Awake()
        {
            // The lambda reads currentTest lazily; in Awake it is still null, so the observer's
            // Refresh yields false and the revert button starts disabled.
            canRevertRevisionObs = new CanRevertObserver(() => currentTest);
            canRevertRevisionObs.SetHandlerAndCall(value => { view.ButtonRevert.interactable = value; });
            

            mainScrollHeightObs = new HeightChangeObserver(view.MainScrollRect.content);
            // Keeps the additional pane's content as tall as the main pane's content, so both
            // panes have the same scrollable height.
            mainScrollHeightObs.OnChanged += () =>
            {
                view.AddScrollRect.content.sizeDelta = new Vector2(view.AddScrollRect.content.sizeDelta.x, view.MainScrollRect.content.sizeDelta.y);
            };

            addScrollViewportWidthObs = new WidthChangeObserver(view.AddScrollRect.viewport);
            addScrollViewportWidthObs.OnChanged += () =>
            {
                RefreshMainAndAddHeadersWidth();
            };
            
            // This controller is the only gesture handler, and it is used only for header
            // resizing.
            view.GestureSystem.Refresh(new List<IGestureHandler> {this});

            resizableHeadersBuilder.OnHeaderWidthChanged += HeaderChangedWidthHandler;
            resizableHeadersBuilder.OnMainHeaderWidthChanged += RefreshMainAndAddHeadersWidth;

            BuildHeadersAndHolder();
            searchComponent = new SearchComponent(view.Filter, presenters);
            // Filtering changes which rows are shown, so the list builder is told to rebuild when
            // a search finishes.
            searchComponent.OnSearchingEnded += () =>
            {
                view.ListBuilder.SetDirty();
            };
            SetupListBuilder();

            presenterContext = new ClashDetection.ClashTestRevision.Context()
            {
                Headers = headers,
                AddViewParent = view.PresenterAddViewParent,
            };

            view.ButtonRevert.onClick.AddListener(ButtonRevertClickedHandler);
            view.ButtonClose.onClick.AddListener(ButtonCloseClickHandler);

            view.LoadMoreComponent.OnClicked += ButtonLoadMoreClickedHandler;
            selectedPresenter.SetHandlerAndCall(presenter => { SelectedPresenterChangedHandler(); });

            InitHotkeys();
            // Registering as a blocker makes Input2 route keys to Consume, which drives the
            // hotkeys and arrow navigation.
            Input2.Instance.RegisterBlocker(this);

            LocalizationImpl.Instance.OnLanguageWasChanged += () =>
            {
                foreach (var p in presenters)
                {
                    p.LocalizationChangedHandler();
                }
            };
        }

        /// <summary>
        /// The observers are polled for size changes only while the screen is open.
        /// </summary>
        void Update()
        {
            if (IsActive)
            {
                mainScrollHeightObs.Tick();
                addScrollViewportWidthObs.Tick();
            }
        }

        public bool IsActive { get; private set; }

        /// <summary>
        /// ClearPrevData bumps loadRequestId before StartLoadingRevisions captures it, so a late
        /// reply from an earlier opening is ignored.
        /// </summary>
        public void Open(ClashTestDataWrapper test, Action onCloseRequested)
        {
            currentTest = test;
            this.onCloseRequested = onCloseRequested;

            ClearPrevData();
            view.TextNameCaption.text = test.Name;
            SetIsActive(true);

            StartLoadingRevisions(null);

            searchComponent.Clear();
            SubscribeForEvents();
        }

        /// <summary>
        /// The screen is hidden by disabling the canvas, not the GameObject, so Update keeps
        /// running and the IsActive check skips the polling.
        /// </summary>
        public void SetIsActive(bool value)
        {
            IsActive = value;
            view.GestureSystem.SetActive(value);
            view.ListBuilder.IsActive = value;
            view.Canvas.enabled = value;
        }

        public void Close()
        {
            UnsubscribeFromEvents();
            ClearPrevData();

            SetIsActive(false);
        }

        /// <summary>
        /// Releases every presenter and clears the shared list in place. Nulling the selection
        /// refreshes the revert button, nulling lastStampSync makes the next load start from the
        /// first page, and bumping loadRequestId invalidates any reply still pending.
        /// </summary>
        void ClearPrevData()
        {
            foreach (var p in presenters)
            {
                p.Release();
            }
            presenters.Clear();
            selectedPresenter.Value = null;
            lastStampSync = null;
            loadRequestId++;
        }

        /// <summary>
        /// Example: Open sets loadRequestId to 1 and the request captures 1; if Close then raises
        /// it to 2, the late reply carrying 1 changes nothing.
        /// </summary>
        void StartLoadingRevisions(string stampSync)
        {
            view.LoadMoreComponent.SetLoadingState();
            var requestId = loadRequestId;
            ClashTestsManager.Instance.RequestGetHistoryTests(
                new List<ClashTestDataWrapper>{currentTest}, stampSync, historyData =>
            {
                if (requestId != loadRequestId)
                    return;

                if (historyData.ResultInfo.IsOk)
                {
                    lastStampSync = historyData.LastTimeStamp;

                    // The synthetic local-changes row is built from the test's current stats and
                    // spawned before the server revisions, so it sits at the top.
                    // It is added only with the first page, so a later "load more" does not add
                    // it again.
                    if (stampSync == null && ClashTestsManager.HasTestLocalChanges(currentTest.Data))
                    {
                        // Example: 7 clashing and 3 resolved clashes give TotalClashes 10;
                        // ClashGroups adds the two group counts the same way, while Clashing
                        // counts only the groups still clashing.
                        var test = currentTest.Data.Revision;
                        var data = new RevisionData
                        {
                            IsLocalChanges = true,
                            TotalClashes = test.Stat.ClashesClashing + test.Stat.ClashesResolved,
                            ClashGroups = test.Stat.GroupsClashing + test.Stat.GroupsResolved,
                            Clashing = test.Stat.GroupsClashing,
                            Issues = test.Stat.Issue,
                        };
                        SpawnPresenter(data);
                    }

                    // Rows are appended in reply order, so each page lands below the rows already
                    // shown.
                    foreach (var d in historyData.ListOfRevisions)
                    {
                        SpawnPresenter(d);
                    }
                }

                // On failure no rows are added and lastStampSync keeps its old value, so "load
                // more" retries from the same point.
                var loadMore = view.LoadMoreComponent;
                if (historyData.ResultInfo.IsOk)
                {
                    if (historyData.ShowLoadMore)
                    {
                        loadMore.SetNormalState();
                    }
                    else
                    {
                        loadMore.Hide();
                    }
                }
                else
                {
                    loadMore.SetErrorState(historyData.ResultInfo.UserInfo);
                }
            });
        }
        
        void SetupListBuilder()
        {
            // The holder wraps the presenters list itself, so rows added later appear after
            // SetDirty without being linked again.
            var holder = new ui6.ElementsHolderCustom<RevisionPresenter>(presenters);
            view.ListBuilder.LinkList(holder);
        }
        
        /// <summary>
        /// Number is the main column; the six other headers reach the resize builder through
        /// HeadersHolder.
        /// </summary>
        void BuildHeadersAndHolder()
        {
            mainHeader = new HeaderPresenter(view.NumberHeader, HeaderPresenter.eHeaderType.Number);
            headers = new List<HeaderPresenter>
            {
                new HeaderPresenter(view.DateTimeHeader, HeaderPresenter.eHeaderType.DateTime),
                new HeaderPresenter(view.AuthorHeader, HeaderPresenter.eHeaderType.Author),
                new HeaderPresenter(view.TotalClashesHeader, HeaderPresenter.eHeaderType.TotalClashes),
                new HeaderPresenter(view.ClashGroupsHeader, HeaderPresenter.eHeaderType.ClashGroups),
                new HeaderPresenter(view.IssuesHeader, HeaderPresenter.eHeaderType.Issues),
                new HeaderPresenter(view.CompatibilityHeader, HeaderPresenter.eHeaderType.Compatibility)
            };
            var holder = new HeadersHolder(headers);

            resizableHeadersBuilder.LinkHeaders(mainHeader, holder);
        }

        /// <summary>
        /// A header width change first resizes the additional pane's content, then makes each row
        /// re-lay out its cells to the new widths.
        /// </summary>
        void HeaderChangedWidthHandler()
        {
            RefreshAdditionalColumnsViewWidth();
            foreach (var pres in presenters)
            {
                pres.RefreshColumnsSizeAndPosition();
            }
        }

        void RefreshMainAndAddHeadersWidth()
        {
            view.MainScrollLayoutElement.preferredWidth = mainHeader.Width;
            RefreshAdditionalColumnsViewWidth();
        }
        
        /// <summary>
        /// mainHeader is never in headers, so the type check skips nothing and all six widths are
        /// summed. The content is never narrower than the viewport: widths 120+100+80+80+80+100 =
        /// 560 give 560 in a 400-wide viewport, which can then scroll, but 700 in a 700-wide one.
        /// </summary>
        void RefreshAdditionalColumnsViewWidth()
        {
            float totalWidthNeeded = 0;
            foreach (var pres in headers)
            {
                if (pres.Type != mainHeader.Type)
                {
                    totalWidthNeeded += pres.Width;
                }
            }

            var viewWidth = view.AddScrollRect.viewport.rect.width;
            view.AddScrollRect.content.sizeDelta = new Vector2(Mathf.Max(totalWidthNeeded, viewWidth), view.AddScrollRect.content.rect.height);
            // The header strip gets the same width as the data content so the header and data
            // panes have the same scrollable width.
            view.AddHeadersScrollRect.content.sizeDelta = new Vector2(Mathf.Max(totalWidthNeeded, viewWidth), view.AddHeadersScrollRect.content.sizeDelta.y);
        }

        void SpawnPresenter(RevisionData data)
        {
            // Every row shares presenterContext, so they all use the same header list and the same
            // parent for their additional-column view.
            var presenter = new RevisionPresenter(data, view.RevisionMainViewPrefab, view.RevisionAddViewPrefab, presenterContext);
            presenters.Add(presenter);

            // The lambda captures this presenter, so a click selects the row that was clicked.
            presenter.OnClicked += () => { PresenterClickedHandler(presenter); };

            view.ListBuilder.SetDirty();
        }

        /// <summary>
        /// The old row is deselected before the new one is marked, so only one row shows as
        /// selected.
        /// </summary>
        void PresenterClickedHandler(RevisionPresenter presenter)
        {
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

        /// <summary>
        /// Without a selection, or with an archived row, the button reads Revert and is disabled.
        /// The local-changes row turns it into Discard, and any other row allows Revert. This flag
        /// is only one input; CanRevertObserver can still disable the button.
        /// </summary>
        void SelectedPresenterChangedHandler()
        {
            string caption = string.Empty;
            bool canRevert = true;

            if (selectedPresenter.Value == null)
            {
                caption = UserText.ClashTestRevision_Revert;
                canRevert = false;
            }
            else if (selectedPresenter.Value.IsLocalChanges)
            {
                caption = UserText.ClashTestRevision_DiscardLocalChanges;
                canRevert = true;
            }
            else if (selectedPresenter.Value.IsArchived)
            {
                caption = UserText.ClashTestRevision_Revert;
                canRevert = false;
            }
            else
            {
                caption = UserText.ClashTestRevision_Revert;
                canRevert = true;
            }

            view.ButtonRevertCaption.text = caption;
            canRevertRevisionObs.SetIsInteractable(canRevert);
        }

        /// <summary>
        /// Rejects a test or a revision whose version is above MaxSupportedVersion before doing
        /// anything. After that, the local-changes row is discarded after a confirmation, a revert
        /// over unsaved local changes also asks first, and a plain revert runs at once.
        /// </summary>
        void ButtonRevertClickedHandler()
        {
            if (selectedPresenter.Value == null || selectedPresenter.Value.IsArchived)
                return;

            // A test with no Revision counts as version 0, so it passes this check.
            if ((this.currentTest.Data.Revision?.Version ?? 0) > ClashTestsManager.MaxSupportedVersion)
            {
                SingletonShared<IMessageBoxPopup>.Instance.ShowError("ClashDetection.Revisions.Single.SelectedTestHigherVersion".LocalizeString());
                return;
            }

            var selectedRevision = selectedPresenter.Value;
            if (selectedRevision.Data.RevisionVersion > ClashTestsManager.MaxSupportedVersion)
            {
                ShowHighVersionWarning();
                return;
            }

            // This local copy is captured by the callbacks, so they act on the test from the time
            // of the click even if Open later switches to another test.
            var currentTest = this.currentTest;
            if (selectedRevision.IsLocalChanges)
            {
                InterruptionViewParams ips = new InterruptionViewParams()
                {
                    iconType = IconTypeEnum.Questionmark,
                    DecisionTitle1 = UserText.OK,
                    DecisionReaction1 = () =>
                    {
                        Statistics.AddStat(StatActionType.MENU_CLASH_HISTORY_REVERT, null, default, null);
                        // The discard result is ignored and the close request follows at once,
                        // without waiting for the discard to finish.
                        ClashTestsManager.Instance.DiscardLocalChanges(new List<ClashTestDataWrapper>{currentTest},
                            true, result => { });
                        onCloseRequested?.Invoke();
                    },
                    DecisionTitle2 = UserText.Cancel,
                    DecisionReaction2 = () => { }
                };
                SingletonShared<IMessageBoxPopup>.Instance.ShowMessage(UserText.ClashTestRevision_ConfirmationDiscardLocalChangesMessage_Single,
                    ips);
            }
            else if (ClashTestsManager.HasTestLocalChanges(currentTest.Data))
            {
                InterruptionViewParams ips = new InterruptionViewParams()
                {
                    iconType = IconTypeEnum.Questionmark,
                    DecisionTitle1 = UserText.ClashTestRevision_ConfirmationRevertRevisionButtonCaption,
                    DecisionReaction1 = () =>
                    {
                        // The close request comes before the revert starts, so its outcome is
                        // shown in message boxes rather than on this screen.
                        onCloseRequested?.Invoke();
                        Statistics.AddStat(StatActionType.MENU_CLASH_HISTORY_REVERT, null, default, null);
                        ClashTestsManager.Instance.RevertRevision(currentTest, selectedRevision.Data, result =>
                        {
                            if (result.IsOk)
                            {
                                // A legacy revision gets a warning with relinquish-now or
                                // relinquish-later buttons instead of the plain success message.
                                // For example, a revision at version 2 asks the manager about
                                // versions from 3 upward.
                                if (RevisionData.IsRevisionLegacy(selectedRevision.Data))
                                {
                                    var nextUnsupportedVersion = ClashTestsManager.GetLatestUnsupportedVersion(selectedRevision.Data.RevisionVersion + 1);
                                    string message = StringExtensions.FormatString(
                                        "ClashDetection.RevertVersion.SingleTest.RevertFormatVersion".LocalizeString(),
                                        currentTest.Name, selectedRevision.NumberCaption, nextUnsupportedVersion);

                                    MessageBoxContext msgBoxContext = new MessageBoxContext()
                                    {
                                        HeaderContext = new MessageBoxHeader(eMessageBoxHeaderType.Warning),
                                        Button1 = new MessageBoxButton("ClashDetection.RelinquishNow.Button".LocalizeString(), () =>
                                        {
                                            var tests = new List<ClashTestDataWrapper> { currentTest };
                                            ClashTestsManager.Instance.RelinquishClashTests(tests, null);
                                        }, eButtonStyle.Secondary),
                                        Button2 = new MessageBoxButton("ClashDetection.RelinquishLater.Button".LocalizeString(), () => { }, eButtonStyle.Secondary)
                                    };

                                    SingletonShared<IMessageBoxPopup>.Instance.ShowMessage(message, msgBoxContext);
                                    return;
                                }
                                
                                SingletonShared<IMessageBoxPopup>.Instance.ShowInformation(
                                    StringExtensions.FormatString(UserText.ClashTestRevision_AfterRevisionMessage,
                                        currentTest.Name, selectedRevision.NumberCaption));
                            }
                            else
                            {
                                // A ForceCancel result shows nothing. WRONG_RECORD_VERSION gets a
                                // localized message, and any other error shows the result's own
                                // text.
                                if (result.res != Result.ForceCancel)
                                {
                                    var message = result.ToString();
                                    if (result.res == Result.WRONG_RECORD_VERSION)
                                    {
                                        message = UserText.GetLocalizedString("ClashDetection.CheckoutError.WrongVersionMessage.Single");
                                    }
                                    SingletonShared<IMessageBoxPopup>.Instance.ShowError(string.Format(UserText.ClashTestRevision_CouldNotCompliteOperation, message));
                                }
                            }
                        });
                    },
                    DecisionTitle2 = UserText.Cancel,
                    DecisionReaction2 = () => { }
                };
                SingletonShared<IMessageBoxPopup>.Instance.ShowMessage(UserText.ClashTestRevision_ConfirmationRevertRevisionMessage_Single, ips);
            }
            else
            {
                // With no local changes to lose, the revert runs without confirmation; its result
                // is handled the same way as in the branch above.
                onCloseRequested?.Invoke();
                Statistics.AddStat(StatActionType.MENU_CLASH_HISTORY_REVERT, null, default, null);
                ClashTestsManager.Instance.RevertRevision(currentTest, selectedRevision.Data, result =>
                {
                    if (result.IsOk)
                    {
                        if (RevisionData.IsRevisionLegacy(selectedRevision.Data))
                        {
                            var nextUnsupportedVersion = ClashTestsManager.GetLatestUnsupportedVersion(selectedRevision.Data.RevisionVersion + 1);
                            string message = StringExtensions.FormatString(
                                "ClashDetection.RevertVersion.SingleTest.RevertFormatVersion".LocalizeString(),
                                currentTest.Name, selectedRevision.NumberCaption, nextUnsupportedVersion);

                            MessageBoxContext msgBoxContext = new MessageBoxContext()
                            {
                                HeaderContext = new MessageBoxHeader(eMessageBoxHeaderType.Warning),
                                Button1 = new MessageBoxButton("ClashDetection.RelinquishNow.Button".LocalizeString(), () =>
                                {
                                    var tests = new List<ClashTestDataWrapper> { currentTest };
                                    ClashTestsManager.Instance.RelinquishClashTests(tests, null);
                                }, eButtonStyle.Secondary),
                                Button2 = new MessageBoxButton("ClashDetection.RelinquishLater.Button".LocalizeString(), () => { }, eButtonStyle.Secondary)
                            };

                            SingletonShared<IMessageBoxPopup>.Instance.ShowMessage(message, msgBoxContext);
                            return;
                        }
                        
                        SingletonShared<IMessageBoxPopup>.Instance.ShowInformation(
                            StringExtensions.FormatString(UserText.ClashTestRevision_AfterRevisionMessage, currentTest.Name,
                                selectedRevision.NumberCaption));
                    }
                    else
                    {
                        if (result.res != Result.ForceCancel)
                        {
                            var message = result.ToString();
                            if (result.res == Result.WRONG_RECORD_VERSION)
                            {
                                message = UserText.GetLocalizedString("ClashDetection.CheckoutError.WrongVersionMessage.Single");
                            }
                            SingletonShared<IMessageBoxPopup>.Instance.ShowError(string.Format(UserText.ClashTestRevision_CouldNotCompliteOperation, message));
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Continues the history from where the last successful page ended.
        /// </summary>
        void ButtonLoadMoreClickedHandler()
        {
            StartLoadingRevisions(lastStampSync);
        }
        
        /// <summary>
        /// Lazily yields the rows that the search filter has not hidden, in list order; each
        /// enumeration reads the list again.
        /// </summary>
        IEnumerable<RevisionPresenter> GetAllVisiblePresenters()
        {
            foreach (var ch in presenters)
            {
                if(ch.isFiltered)
                    continue;
                yield return ch;
            }
        }
                
        void SubscribeForEvents()
        {
            // The listener is keyed by the test's GUID, so only changes to this test reach
            // CurrentTestChangedHandler.
            ClashTestsManager.Instance.AddListenerToSpecificClashTest(currentTest.GUID, CurrentTestChangedHandler);
            ClashTestsManager.Instance.OnClashTestsRemoved += ClashTestsManagerTestRemovedHandler;
        }

        void UnsubscribeFromEvents()
        {
            ClashTestsManager.Instance.RemoveListener(CurrentTestChangedHandler);
            ClashTestsManager.Instance.OnClashTestsRemoved -= ClashTestsManagerTestRemovedHandler;
        }

        /// <summary>
        /// A change to the test's editors or lock re-evaluates whether revert is allowed. If the
        /// test becomes hidden, the screen asks to be closed.
        /// </summary>
        void CurrentTestChangedHandler(ClashTestDataWrapper clashTest, ClashTestsManager.eClashTestChangedField fields, ClashTestsManager.eChangeFieldSource source)
        {
            if (clashTest == currentTest)
            {
                if (fields.HasFlag(ClashTestsManager.eClashTestChangedField.Editors) ||
                    fields.HasFlag(ClashTestsManager.eClashTestChangedField.IsLocked))
                {
                    canRevertRevisionObs.CurrentTestChangedHandler();
                }

                if (fields.HasFlag(ClashTestsManager.eClashTestChangedField.IsVisible) && clashTest.IsVisible == false)
                {
                    onCloseRequested?.Invoke();
                }
            }
        }
        
        /// <summary>
        /// Removing the open test from the manager asks the caller to close this screen.
        /// </summary>
        void ClashTestsManagerTestRemovedHandler(List<ClashTestDataWrapper> tests)
        {
            if (tests.Contains(currentTest))
            {
                onCloseRequested?.Invoke();
            }
        }

        /// <summary>
        /// Reads selectedPresenter.Value without a null check; ButtonRevertClickedHandler only
        /// calls it after confirming a selection exists.
        /// </summary>
        void ShowHighVersionWarning()
        {
            string msg = UserText.GetLocalizedString("ClashDetection.Revisions.HigherVersionWarning.Single");
            msg = string.Format(msg, selectedPresenter.Value.NumberCaption);
            SingletonShared<IMessageBoxPopup>.Instance.ShowError(msg);
        }

        /// <summary>
        /// Value is true only when the app is not view-only, a test is open, the selection allows
        /// reverting, the user has admin rights for the test, and the test is either unlocked or
        /// locked by this user from this device.
        /// </summary>
        public class CanRevertObserver : EventedProperty<bool>
        {
            ProjectRightsObserver clashAdminRightsObs = new ProjectRightsObserver(OP.TEST_EDIT);

            /// <summary>
            /// The selection-based flag set by SelectedPresenterChangedHandler.
            /// </summary>
            bool isInteractable;

            Func<ClashTestDataWrapper> currentTestGetter;

            bool isViewOnlyMode;

            /// <summary>
            /// Subscribes to the edit-rights observer and to the change-operations switch; any
            /// change from either re-runs Refresh.
            /// </summary>
            public CanRevertObserver(Func<ClashTestDataWrapper> currentTestGetter)
            {
                this.currentTestGetter = currentTestGetter;

                clashAdminRightsObs.Awake();
                clashAdminRightsObs.SetHandlerAndCall(ClashAdminRightsChangedHandler);

                RuntimeProperties.Instance.IsChangeOperationsEnabled.SetHandlerAndCall(value =>
                {
                    isViewOnlyMode = !value;
                    Refresh();
                });
            }

            public void CurrentTestChangedHandler()
            {
                Refresh();
            }

            public void SetIsInteractable(bool value)
            {
                this.isInteractable = value;
                Refresh();
            }

            void ClashAdminRightsChangedHandler(bool value)
            {
                Refresh();
            }

            /// <summary>
            /// Example: an unlocked test with admin rights and a plain revision selected gives
            /// true; the same test locked from elsewhere gives false.
            /// </summary>
            void Refresh()
            {
                if (isViewOnlyMode)
                {
                    Value = false;
                    return;
                }

                var test = currentTestGetter();

                if (test == null)
                {
                    Value = false;
                    return;
                }

                // Despite its name, this is also true when the test is not locked at all.
                bool isLockedByCurrentUserFromCurrentDevice = !test.Data.IsLocked ||
                                                              ClashTestsRightsHelper
                                                                  .IsClashTestLocalOrLockedByCurrentUserFromThisDevice(
                                                                      test);

                Value = isInteractable && ClashTestsRightsHelper.HasAdminRightsForTest(test) &&
                        isLockedByCurrentUserFromCurrentDevice;
            }
        }

        #region Hotkeys

        List<TriggerData> triggers;
        UpDownArrowsConsumer verticalArrowsConsumer;

        /// <summary>
        /// Escape triggers the close button and Return triggers the revert button.
        /// </summary>
        void InitHotkeys()
        {
            triggers = new List<TriggerData>
            {
                UIHelperShared.Generate(view.ButtonClose, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)),
                UIHelperShared.Generate(view.ButtonRevert, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter))
            };

            verticalArrowsConsumer = new UpDownArrowsConsumer();
            verticalArrowsConsumer.HandleArrow += VerticalArrowHandler;
        }

        /// <summary>
        /// With no selection, the first visible row is selected. Otherwise the helper picks the
        /// next or previous visible row, and the list scrolls to it. With no visible rows, nothing
        /// changes.
        /// </summary>
        void VerticalArrowHandler(bool isDown, IReusableData inputData)
        {
            // This local shadows the presenters field and holds only the rows that the search
            // filter has not hidden.
            var presenters = GetAllVisiblePresenters();
            RevisionPresenter selectedPres = null;
            if (selectedPresenter.Value == null)
            {
                selectedPres = presenters.FirstOrDefault();
            }
            else
            {
                if (isDown)
                {
                    selectedPres = ClashHelperShared.FindNextOrFirst(presenters, selectedPresenter.Value);
                }
                else
                {
                    selectedPres = ClashHelperShared.FindPreviousOrFirst(presenters, selectedPresenter.Value);
                }
            }

            if (selectedPres != null)
            {
                ClearSelection();
                selectedPres.SetIsSelected(true);

                selectedPresenter.Value = selectedPres;
                view.ListBuilder.FocusOnElem(selectedPres);
            }
        }

        /// <summary>
        /// Arrow keys are handled before the hotkey triggers.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            verticalArrowsConsumer.Consume(inputData);
            Strategy.Consume(inputData, triggers);
        }

        /// <summary>
        /// Labels this screen in the input log.
        /// </summary>
        public void Fill(Input2Log log)
        {
            log.Add("Clash test revisions screen");
        }

        #endregion


        #region AdvancedGestureHandlerImpl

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
            resizableHeadersBuilder.ConsumeDrag(mouseFrom);
        }

        /// <summary>
        /// The return value reports whether the drag began on a header edge, so other drags are
        /// left unconsumed.
        /// </summary>
        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            return resizableHeadersBuilder.ConsumeDragStart(mouseFrom);
        }

        public void FinishDrag()
        {
            resizableHeadersBuilder.ConsumeDragEnd();
        }

        /// <summary>
        /// While the pointer is over a resizable edge, the cursor shows the drag cursor; otherwise
        /// it shows the normal one.
        /// </summary>
        public bool Hover(Vector2 mouse)
        {
            bool isConsumed = resizableHeadersBuilder.ConsumeHover(mouse);

            if (isConsumed)
                CursorManager.SetCursor(CursorManager.CURSOR.DRAG_UP);
            else
                CursorManager.SetCursor(CursorManager.CURSOR.NORMAL);
            return isConsumed;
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

        #endregion
    }
}
