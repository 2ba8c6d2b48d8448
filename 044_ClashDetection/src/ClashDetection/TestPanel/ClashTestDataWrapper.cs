/*
 * Holds one clash test record as a list row: it caches the display values derived from the test
 * and binds pooled row views to them only while the row is shown. Refresh or RefreshByCurrentData
 * recomputes the statistics, access and clash-detection status, dates, authors, search sets and
 * issue-automation fields. Create takes three views from the pools in Context, draws every column
 * through ClashTestsColumnsHelper and re-raises view input as the wrapper's own events. Release
 * unsubscribes and returns the views to their pools. Each field refresh redraws its column only
 * while views exist, and GetSerializable builds an export record from the cached values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClashDetection.IssueAutomation;
using Date;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using SelInspector;
using ui6;
using UnityEngine;
using UnityEngine.Pool;
using static vim.Marker;
using static ralveto.Project.Props5.Search;
using vim;
using Color = UnityEngine.Color;

namespace ClashDetection.TestPanel
{
    public class ClashTestDataWrapper : IDrawableCustomHeight, IClashTestData
    {
        public bool IsDataDirty;
        /// <summary>
        /// Raised by a click on either the main view or the additional column view, since both are
        /// wired to the same handler.
        /// </summary>
        public event Action OnClick;
        public event Action OnToggleClick;
        public event Action OnOpenButtonClicked;
        public event Action OnRightClicked;
        public event Action OnDoubleClicked;

        /// <summary>
        /// Pooled view elements. They are null while the row is released, and IsViewExist needs all
        /// three to be set.
        /// </summary>
        private MainRowElement mainView;
        private ClashTestRowElement addView;
        private ButtonOpenElement buttonColumnView;
        private readonly Context context;
        /// <summary>
        /// Links the button state controllers of the main view and the additional view; it is
        /// relinked in Create and cleared in Release.
        /// </summary>
        private ButtonStatesAggregator buttonStatesAggregator;

        /// <summary>
        /// With no data the row reports Guid.Empty and an empty name instead of throwing.
        /// </summary>
        public Guid GUID => Data?.GUID ?? Guid.Empty;
        public string Name => Data?.Name ?? string.Empty;
        public eAccessState AccessState { get; private set; }
        public string BlockedBy => Data?.LockAuthor ?? string.Empty;
        /// <summary>
        /// Clashes adds clashing and resolved clashes, while Groups adds clashing and resolved
        /// groups (see RefreshStat).
        /// </summary>
        public int Clashes { get; private set; }
        public int Groups { get; private set; }
        public int Clashing { get; private set; }
        public int Resolved { get; private set; }
        public int NotReviewed { get; private set; }
        public int Reviewed { get; private set; }
        public int OnHold { get; private set; }
        public int Approved { get; private set; }
        public int New { get; private set; }
        /// <summary>
        /// True only when the revision's stored 3D, selection and rule states all match the current
        /// ones (see GetCDStatus).
        /// </summary>
        public bool isCDStateActual { get; private set; }
        public int Issues { get; private set; }
        public MultipleValuesField<Marker.PriorityEnum> Priority { get; private set; }
        public MultipleValuesField<IssueAutomationHelperShared.StampRef> StampRef { get; private set; }
        public MultipleValuesField<string> IssueCustomType { get; private set; }

        /// <summary>
        /// The stamp abbreviation, description and colour are filled only when StampRef holds a
        /// single value; otherwise they keep the defaults set in RefreshStampFieldData.
        /// </summary>
        public string StampAbr { get; private set; }

        public string StampDesc { get; private set; }

        public Color StampColor { get; private set; }
        public MultipleValuesField<string> Assignee { get; private set; }
        public bool IsVisible { get; private set; }
        public MultipleValuesField<DerivativeDateData> Deadline { get; private set; }
        public string CreatedAt { get; private set; }
        public string CreatedBy { get; private set; }
        public string ClashDetectionAt { get; private set; }
        public string ClashDetectionBy { get; private set; }
        public string SyncedWithITAt { get; private set; }
        public string SyncedWithITBy { get; private set; }
        public IClashesTest Data { get; private set; }

        public List<SetRef> SetsA { get; private set; }

        public List<SetRef> SetsB { get; private set; }

        /// <summary>
        /// A partly spawned row counts as having no view, so every refresh method skips drawing
        /// until all three elements exist.
        /// </summary>
        public bool IsViewExist => mainView != null && addView != null && buttonColumnView != null;
        public bool isFiltered { get; set; }
        public float height => HelperV5.UIElementHeight;
        public bool IsSelected { get; private set; }

        /// <summary>
        /// Refresh runs before context is assigned. No view exists yet, so every column redraw it
        /// triggers returns early and never reads the empty context.
        /// </summary>
        public ClashTestDataWrapper(IClashesTest data, Context context)
        {
            Refresh(data);
            buttonStatesAggregator = new ButtonStatesAggregator() {RefreshOnTick = false};
            this.context = context;
        }

        public void SetIsVisible(bool value)
        {
            IsVisible = value;
        }

        /// <summary>
        /// Does nothing if views are already bound. The order matters: views must exist before
        /// RefreshVisual draws them, and before Subscribe and the aggregator link reference them.
        /// </summary>
        public void Create(Transform parent)
        {
            if (!IsViewExist)
            {
                SpawnMainView();
                SpawnAddView();
                SpawnButtonOpenView();
                RefreshVisual();
                Subscribe();
                RefreshButtonStateAggregatorControllers();
            }
        }

        /// <summary>
        /// Unsubscribing before the views go back to the pools keeps a recycled element, later
        /// reused by another row, from raising this wrapper's events. Nulling the fields makes
        /// IsViewExist false, so later refreshes draw nothing.
        /// </summary>
        public void Release()
        {
            if (IsViewExist)
            {
                Unsubscribe();
                context.MainRowElementPool.Release(mainView);
                mainView = null;
                context.ClashTestRowElementPool.Release(addView);
                addView = null;
                context.ButtonOpenElementPool.Release(buttonColumnView);
                buttonColumnView = null;

                // The linked controllers belonged to the released views, so the aggregator is
                // emptied rather than left pointing at pooled objects.
                buttonStatesAggregator.Clear();
            }
        }

        /// <summary>
        /// Reads Data.Name directly, so it expects data to be set. It reapplies the stored
        /// selection to all three views, then redraws every column.
        /// </summary>
        public void RefreshVisual()
        {
            if (IsViewExist)
            {
                mainView.SetName(Data.Name);
                mainView.SetIsSelected(IsSelected);
                addView.SetIsSelected(IsSelected);
                buttonColumnView.SetIsSelected(IsSelected);
                RefreshColumns();
            }
        }

        /// <summary>
        /// All three views get the same row coordinates. Column offsets inside the additional view
        /// are set separately by RefreshAddColumnView.
        /// </summary>
        public void SetPosition(float x, float y)
        {
            if (IsViewExist)
            {
                mainView.SetPosition(x, y);
                addView.SetPosition(x, y);
                buttonColumnView.SetPosition(x, y);
            }
        }

        /// <summary>
        /// Columns are redrawn in the order of context.Headers, and then laid out once.
        /// </summary>
        private void RefreshColumns()
        {
            foreach (var headerData in context.Headers)
            {
                RefreshColumnVisual(headerData.Type);
            }

            RefreshColumnSizeAndPosition();
        }

        /// <summary>
        /// The drawing logic for each header type lives in ClashTestsColumnsHelper.ColumnsData. A
        /// type with no entry is logged as an error and left undrawn.
        /// </summary>
        public void RefreshColumnVisual(eHeaderType headerType)
        {
            if (!IsViewExist)
            {
                return;
            }

            if (ClashTestsColumnsHelper.ColumnsData.TryGetValue(headerType, out var column))
            {
                column.RefreshView(this, addView);
            }
            else
            {
                Debug.LogError($"Can't refresh column {headerType}");
            }
        }

        /// <summary>
        /// The controller list comes from ListPool and goes back when the using block ends. It
        /// holds the additional view's controllers followed by the main view's.
        /// </summary>
        private void RefreshButtonStateAggregatorControllers()
        {
            if (IsViewExist)
            {
                using (ListPool<IStateAggregatorElement>.Get(out var stateControllers))
                {
                    addView.GetButtonStateControllers(stateControllers);
                    stateControllers.Add(mainView.ButtonStateController);
                    buttonStatesAggregator.LinkControllers(stateControllers);
                }
            }
        }

        /// <summary>
        /// Takes an element from the pool only when none is held, so repeated calls do not leak
        /// pooled instances.
        /// </summary>
        private void SpawnMainView()
        {
            if (this.mainView == null)
            {
                this.mainView = this.context.MainRowElementPool.Get();
            }
        }

        private void SpawnAddView()
        {
            if (this.addView == null)
            {
                this.addView = this.context.ClashTestRowElementPool.Get();
            }
        }

        private void SpawnButtonOpenView()
        {
            if (this.buttonColumnView == null)
            {
                this.buttonColumnView = this.context.ButtonOpenElementPool.Get();
            }
        }

        /// <summary>
        /// The flag is stored even without views, so a later Create or RefreshVisual applies it.
        /// </summary>
        public void SetIsSelected(bool value)
        {
            IsSelected = value;
            if (IsViewExist)
            {
                mainView.SetIsSelected(value);
                addView.SetIsSelected(value);
                buttonColumnView.SetIsSelected(value);
            }
        }

        public void RefreshColumnSizeAndPosition()
        {
            if (IsViewExist)
            {
                RefreshAddColumnView();
            }
        }

        /// <summary>
        /// x carries the running left edge across headers. For example, with header A enabled at
        /// width 100, B disabled and C enabled at width 50, A sits at 0, B is hidden and C sits at
        /// 100.
        /// </summary>
        public void RefreshAddColumnView()
        {
            if (addView != null)
            {
                float x = 0f;
                foreach (var header in context.Headers)
                {
                    x = RefreshColumnPosition(x, header);
                }
            }
        }

        /// <summary>
        /// An enabled header whose own view does not exist still reserves its width but hides the
        /// column, which keeps later columns aligned. A disabled header reserves no width. If the
        /// row has no column for the type, x is returned unchanged.
        /// </summary>
        private float RefreshColumnPosition(float x, ClashTestHeaderPresenter header)
        {
            var column = addView.GetColumnByType(header.Type);
            if (column != null)
            {
                if (header.IsEnabled)
                {
                    if (header.IsViewExist)
                    {
                        column.SetMinWidth(header.MinWidth);
                        column.SetWidth(header.Width);
                        column.SetPosition(x);
                        column.SetIsActive(true);
                    }
                    else
                    {                        
                        column.SetIsActive(false);
                    }
                    x += header.Width;
                }
                else
                {
                    column.SetIsActive(false);
                }
            }

            return x;
        }

        /// <summary>
        /// Converts to local time first, because the formatter used here does no local conversion
        /// of its own.
        /// </summary>
        protected string DateTimeToString(DateTime dt)
        {
            dt = dt.ToLocalTime();
            return MarkersHelperShared.GetDateTimeStringNoLocalConvert(dt, true, false);
        }


        /// <summary>
        /// Click, right-click and double-click from both the main and the additional view go to
        /// shared handlers. The toggle comes only from the main view, and the open button from its
        /// own view. Unsubscribe must stay an exact mirror of this list.
        /// </summary>
        private void Subscribe()
        {
            this.mainView.OnClicked += this.ClickHandler;
            this.mainView.OnToggleClicked += this.ToggleClickHandler;
            this.mainView.OnRightClicked += this.RightClickHandler;
            this.mainView.OnDoubleClicked += this.DoubleClickHandler;

            this.addView.OnClicked += this.ClickHandler;
            this.addView.OnRightClicked += this.RightClickHandler;
            this.addView.OnDoubleClicked += this.DoubleClickHandler;

            this.buttonColumnView.OnClick += this.OpenButtonClickHandler;
        }

        private void Unsubscribe()
        {
            this.mainView.OnClicked -= this.ClickHandler;
            this.mainView.OnToggleClicked -= this.ToggleClickHandler;
            this.mainView.OnRightClicked -= this.RightClickHandler;
            this.mainView.OnDoubleClicked -= this.DoubleClickHandler;

            this.addView.OnClicked -= this.ClickHandler;
            this.addView.OnRightClicked -= this.RightClickHandler;
            this.addView.OnDoubleClicked -= this.DoubleClickHandler;

            this.buttonColumnView.OnClick -= this.OpenButtonClickHandler;
        }

        private void DoubleClickHandler()
        {
            this.OnDoubleClicked?.Invoke();
        }

        private void RightClickHandler()
        {
            this.OnRightClicked?.Invoke();
        }

        private void ClickHandler()
        {
            this.OnClick?.Invoke();
        }

        private void ToggleClickHandler()
        {
            this.OnToggleClick?.Invoke();
        }

        private void OpenButtonClickHandler()
        {
            this.OnOpenButtonClicked?.Invoke();
        }

        /// <summary>
        /// Recomputes the clash-detection status and redraws only the CDStatus column.
        /// </summary>
        public void RefreshCDStatus()
        {
            isCDStateActual = GetCDStatus();
            if (IsViewExist)
            {
                RefreshColumnVisual(eHeaderType.CDStatus);
            }
        }

        /// <summary>
        /// The counts are stored even without views. For example, ClashesClashing 7 and
        /// ClashesResolved 3 give Clashes 10. Issues adds in-progress, open and solved issues.
        /// </summary>
        public void RefreshStat(SClashesTestStat stat)
        {
            Clashes = stat.ClashesClashing + stat.ClashesResolved;
            Groups = stat.GroupsClashing + stat.GroupsResolved;
            Clashing = stat.GroupsClashing;
            Resolved = stat.GroupsResolved;
            New = stat.GroupsNew;
            NotReviewed = stat.GroupsNotReviewed;
            OnHold = stat.GroupsOnHold;
            Reviewed = stat.GroupsReviewed;
            Approved = stat.GroupsApproved;
            Issues = stat.IssueInprogress + stat.IssueOpen + stat.IssueSolved;

            if (IsViewExist)
            {
                RefreshClashStatsView();
            }
        }

        public void Refresh(IClashesTest data)
        {
            this.Data = data;
            RefreshByCurrentData();
        }

        /// <summary>
        /// StampRef is computed first because RefreshStampFields at the end reads it. Deadline is
        /// cleared here and rebuilt there. When the revision is missing, the date and user fields
        /// keep their previous values, because only the revision branch writes them.
        /// </summary>
        public void RefreshByCurrentData()
        {
            StampRef = GetStampRef();
            Deadline = null;
            // With no data or revision the default stat is used, so the counts are reset rather
            // than left stale.
            RefreshStat(Data?.Revision?.Stat ?? default);
            if (Data != null)
            {
                CreatedAt = ClashDetectionDataHelper.DateTimeToString(Data.Created);
                CreatedBy = Stamps.GetUserNameFromEMail(Data.Autor);
                if (Data.Revision != null)
                {
                    ClashDetectionAt =
                        ClashDetectionDataHelper.DateTimeToString(Data.Revision.ClashDetectionAt);
                    ClashDetectionBy = Stamps.GetUserNameFromEMail(Data.Revision.ClashDetectionBy);
                    SyncedWithITAt = ClashDetectionDataHelper.DateTimeToString(Data.Revision.SyncITAt);
                    SyncedWithITBy = Stamps.GetUserNameFromEMail(Data.Revision.SyncITBy);
                }

                AccessState = GetAccessState();
                RefreshCDStatus();
                SetsA = this.GetListOfSearchSet(Data, false);
                SetsB = this.GetListOfSearchSet(Data, true);
            }

            RefreshStampFields();
        }

        /// <summary>
        /// The flag picks which of the two search set lists the customization returns. A missing
        /// revision or customization yields a new empty list, never null.
        /// </summary>
        private List<SetRef> GetListOfSearchSet(IClashesTest clashTest, bool B)
        {
            if (clashTest != null && clashTest.Revision != null && clashTest.Revision.Customization != null)
            {
                return clashTest.Revision.Customization.SearchSets(B);
            }
            return new List<SetRef>();
        }

        /// <summary>
        /// Recomputes permission and lock state and redraws only the Access column.
        /// </summary>
        public void RefreshAccessState()
        {
            AccessState = GetAccessState();
            RefreshColumnVisual(eHeaderType.Access);
        }

        /// <summary>
        /// Each step recomputes one automation-derived field and redraws its column. Only the stamp
        /// step depends on another value, StampRef.
        /// </summary>
        public void RefreshStampFields()
        {
            RefreshStampFieldData();
            RefreshPriorityField();
            RefreshAssigneeField();
            RefreshDeadlineField();
            RefreshIssueCustomTypeField();
        }

        public void RefreshPriorityField()
        {
            Priority = GetPriority();
            RefreshColumnVisual(eHeaderType.Priority);
        }

        /// <summary>
        /// Simple automation gives one custom type, or an empty field if it has none. Advanced
        /// automation gives the merged custom types. The local function lets every branch fall
        /// through to the single assignment below.
        /// </summary>
        public void RefreshIssueCustomTypeField()
        {
            void refreshValue()
            {
                var automation = Data.Revision?.Customization?.IssueAutomation;

                MultipleValuesField<string> newField = null;
                if (automation != null)
                {
                    if (IssueAutomationHelperShared.IsSimpleAutomation(automation.Value))
                    {
                        var simpleCustomType = IssueAutomationHelperShared.GetSimpleAutomationCustomType(automation.Value);
                        if (simpleCustomType != null)
                        {
                            newField = new MultipleValuesField<string>(simpleCustomType);
                        }
                    }
                    else
                    {
                        newField = new MultipleValuesField<string>(
                            IssueAutomationHelperShared.GetAdvancedAutomationCustomTypesMerged(automation.Value));
                    }
                }

                // Guarantees IssueCustomType is never null, because GetSerializable reads
                // IsMultiple on it without a check.
                if (newField == null)
                {
                    newField =  new MultipleValuesField<string>();
                }

                this.IssueCustomType = newField;
            }

            refreshValue();

            RefreshColumnVisual(eHeaderType.IssueCustomType);
        }

        public void RefreshAssigneeField()
        {
            Assignee = GetAssigneeCaption();
            RefreshColumnVisual(eHeaderType.Assignee);
        }

        public void RefreshDeadlineField()
        {
            Deadline = GetDeadline();
            RefreshColumnVisual(eHeaderType.Deadline);
        }

        /// <summary>
        /// The defaults are set first, so a multiple, absent or null stamp reference shows the
        /// default colour and no captions. ResolveCaptions still runs when FindStamp returns null,
        /// so captions can come from the reference alone.
        /// </summary>
        public void RefreshStampFieldData()
        {
            StampColor = ColorsDef.wb_def;
            StampAbr = null;
            StampDesc = null;
            if (StampRef != null && !StampRef.IsMultiple)
            {
                if (StampRef.Value != null)
                {
                    var stamp = IssueAutomationHelperShared.FindStamp(StampRef.Value);
                    if (stamp != null)
                    {
                        StampColor =
                            ColorsDef.ConvertToColor(StampsHelperShared.GetColorOrDefault(stamp.vimStampData,
                                stamp.vimCategoryData));
                    }

                    IssueAutomationHelperShared.ResolveCaptions(StampRef.Value, stamp, out var stampAbr, out var stampDesc);
                    StampAbr = stampAbr;
                    StampDesc = stampDesc;
                }
            }
            RefreshColumnVisual(eHeaderType.Stamp);
        }

        public void RefreshClashStatsView()
        {
            if (IsViewExist)
            {
                RefreshColumnVisual(eHeaderType.Clashes);
                RefreshColumnVisual(eHeaderType.Clashing);
                RefreshColumnVisual(eHeaderType.Groups);
                RefreshColumnVisual(eHeaderType.New);
                RefreshColumnVisual(eHeaderType.Resolved);
                RefreshColumnVisual(eHeaderType.NotReviewed);
            }
        }
        
        public void RefreshCustomizationView()
        {
            if (IsViewExist)
            {
                RefreshColumnVisual(eHeaderType.Stamp);
                RefreshColumnVisual(eHeaderType.Assignee);
                RefreshColumnVisual(eHeaderType.Priority);
                RefreshColumnVisual(eHeaderType.Deadline);
                RefreshColumnVisual(eHeaderType.IssueCustomType);
            }
        }

        public void RefreshName()
        {
            if (IsViewExist)
            {
                mainView.SetName(Name);
            }
        }

        /// <summary>
        /// Checked in order of precedence. Missing edit rights win over everything, then a lock
        /// (Editing if it is our own lock, otherwise LockedByUser), then LocalTest. For example, a
        /// local test locked by the current user reports Editing.
        /// </summary>
        private eAccessState GetAccessState()
        {
            if (!ClashTestsRightsHelper.HasRightsToEditClashTest(this))
            {
                return eAccessState.NoPermission;
            }

            if (Data.IsLocked)
            {
                if (Data.IsLockedByMe)
                {
                    return eAccessState.Editing;
                }

                return eAccessState.LockedByUser;
            }

            if (Data.IsLocal)
            {
                return eAccessState.LocalTest;
            }
            
            return eAccessState.OK;
        }

        /// <summary>
        /// Returns the customization's own list rather than a copy, or null when the revision,
        /// customization or grouping items are missing.
        /// </summary>
        public List<GroupingItem> GetGroupingItems()
        {
            List<GroupingItem> result = null;

            var grouping = Data.Revision?.Customization?.Grouping.Items;
            if (grouping != null)
            {
                result = Data.Revision.Customization.Grouping.Items;
            }

            return result;
        }

        /// <summary>
        /// A local test is never treated as synced. Otherwise the test is in sync when the result
        /// state last synced to the issue tracker equals the revision's current result state.
        /// </summary>
        public bool GetSyncWithITState()
        {
            if (Data.IsLocal)
            {
                return false;
            }

            if (Data.Revision != null)
            {
                return Data.LastITSyncedResultState.Equals(Data.Revision.ResultState);
            }

            return false;
        }

        /// <summary>
        /// The local functions are declared first but run only after the null guard below, so they
        /// can dereference Revision and the scene project safely.
        /// </summary>
        private bool GetCDStatus()
        {
            bool isScene3dStateActual() => Data.Revision.Result3dState.Equals(SceneBuilder.Instance.project.Scene3dState);

            bool isClashRuleActual()
            {
                {
                    // Rules count as current only if the selection state matches first; then the
                    // rule state must also match.
                    var isSameSelRules = Data.Revision.CustomizationSelectionState.Equals(Data.Revision.ResultSelectionState);
                    {
                        if (isSameSelRules)
                        {
                            return Data.Revision.CustomizationRuleState.Equals(Data.Revision.ResultRuleState);
                        }

                        return false;
                    }
                }
            }

            // With no revision or no loaded scene project, the status is reported as out of date.
            if (Data.Revision == null || SceneBuilder.Instance == null || SceneBuilder.Instance.project == null)
            {
                return false;
            }

            return isScene3dStateActual() && isClashRuleActual();
        }

        /// <summary>
        /// Simple automation wraps one stamp reference; advanced automation wraps the merged
        /// references, which may be multiple. Without automation the field is empty.
        /// </summary>
        private MultipleValuesField<IssueAutomationHelperShared.StampRef> GetStampRef()
        {
            {
                if (Data.Revision?.Customization?.IssueAutomation is var automation && automation != null)
                {
                    if (IssueAutomationHelperShared.IsSimpleAutomation(automation.Value))
                    {
                        return new MultipleValuesField<IssueAutomationHelperShared.StampRef>(IssueAutomationHelperShared
                            .GetSimpleAutomationStampRef(automation.Value));
                    }
                    else
                    {
                        return new MultipleValuesField<IssueAutomationHelperShared.StampRef>(IssueAutomationHelperShared
                            .GetAdvancedAutomationStampRefsMerged(automation.Value));
                    }
                }
            }

            return new MultipleValuesField<IssueAutomationHelperShared.StampRef>();
        }

        /// <summary>
        /// Unlike the stamp, deadline and custom type fields, the fallback here holds an empty
        /// string rather than no value.
        /// </summary>
        private MultipleValuesField<string> GetAssigneeCaption()
        {
            {
                if (Data.Revision?.Customization?.IssueAutomation is var automation && automation != null)
                {
                    if (IssueAutomationHelperShared.IsSimpleAutomation(automation.Value))
                    {
                        return new MultipleValuesField<string>(
                            IssueAutomationHelperShared.GetSimpleAutomationAssigneeEmail(automation.Value));
                    }
                    else
                    {
                        return new MultipleValuesField<string>(
                            IssueAutomationHelperShared.GetAdvancedAutomationAssigneeEmailsMerged(automation.Value));
                    }
                }
            }
            return new MultipleValuesField<string>(string.Empty);
        }

        private MultipleValuesField<DerivativeDateData> GetDeadline()
        {
            {
                if (Data.Revision?.Customization?.IssueAutomation is var automation && automation != null)
                {
                    if (IssueAutomationHelperShared.IsSimpleAutomation(automation.Value))
                    {
                        return new MultipleValuesField<DerivativeDateData>(
                            IssueAutomationHelperShared.GetSimpleAutomationDeadline(automation.Value));
                    }
                    else
                    {
                        return new MultipleValuesField<DerivativeDateData>(
                            IssueAutomationHelperShared.GetAdvancedAutomationDeadlinesMerged(automation.Value));
                    }
                }
            }
            return new MultipleValuesField<DerivativeDateData>();
        }

        /// <summary>
        /// Simple automation with no priority falls through to the None fallback below.
        /// </summary>
        private MultipleValuesField<Marker.PriorityEnum> GetPriority()
        {
            {
                if (Data.Revision?.Customization?.IssueAutomation is var automation && automation != null)
                {
                    if (IssueAutomationHelperShared.IsSimpleAutomation(automation.Value))
                    {
                        var prio = IssueAutomationHelperShared.GetSimpleAutomationPriority(automation.Value);
                        if (prio != null)
                        {
                            return new MultipleValuesField<Marker.PriorityEnum>(prio.Value);
                        }
                    }
                    else
                    {
                        // Unwraps each nullable priority to its value. A null list stays null
                        // instead of throwing.
                        List<Marker.PriorityEnum> refNullListToList(List<RefNullable<Marker.PriorityEnum>> list)
                        {
                            return list?.ConvertAll(p => p.Value);
                        }

                        return new MultipleValuesField<Marker.PriorityEnum>(
                            refNullListToList(IssueAutomationHelperShared.GetAdvancedAutomationPrioritiesMerged(
                                automation.Value)));
                    }
                }
            }
            // With no automation, or a simple one without a priority, the field holds None.
            return new MultipleValuesField<Marker.PriorityEnum>(Marker.PriorityEnum.None);
        }

        /// <summary>
        /// Export uses the cached counts and BlockedBy, and recomputes the clash-detection and sync
        /// statuses. Both statuses are written as 1 for current and 0 otherwise.
        /// </summary>
        public SClashesTestWrapper GetSerializable()
        {
            SClashesTestWrapper res = new SClashesTestWrapper()
            {
                Guid = GUID.ToString(),
                TestName = Name,
                AssigneeDefault = Stamps.GetUserNameForExport(GetDefaultAssingnee()),
                PriorityDefault = GetDefaultPriority(),
                DeadlineDefault = GetDefaultDeadline()?.GetCaption(),
                CreatedDate = Data.Created,
                CreatedBy = Stamps.GetUserNameForExport(Data.Autor),
                LastClashRunDate = Data.Revision?.ClashDetectionAt ?? default,
                LastClashRunBy = Stamps.GetUserNameForExport(Data.Revision?.ClashDetectionBy),
                LastIssueSyncDate = Data.Revision?.SyncITAt ?? default,
                LastIssueSyncBy = Stamps.GetUserNameForExport(Data.Revision?.SyncITBy),
                ClashDetectionStatus = GetCDStatus() ? 1 : 0,
                IssueTrackerSyncStatus = GetSyncWithITState() ? 1 : 0,
                LockedBy = Stamps.GetUserNameForExport(BlockedBy),
                ClashesCount = Clashes,
                GroupsCount = Groups,
                ClashingCount = Clashing,
                ResolvedCount = Resolved,
                NewCount = New,
                IssuesCount = Issues,
                StampDefault = ClashDetectionDataHelper.GetStampNameForExport(GetDefaultStamp()),
                NotReviewed = NotReviewed,
                Reviewed = Reviewed,
                OnHold = OnHold,
                Approved = Approved,
                Tags = Data.Tags?.ToList(),
            };

            // Multiple custom types export the shared multiple-values text. A single non-empty
            // type exports its localized name, but only if CustomStatusHelper finds it. Otherwise
            // CustomTypeDefault is left unset.
            if (IssueCustomType.IsMultiple)
            {
                res.CustomTypeDefault = aux.UserText.multiple;
            }
            else if (!string.IsNullOrEmpty(IssueCustomType.Value))
            {
                if (CustomStatusHelper.GetCustomTypeByName(IssueCustomType.Value) is var customTypeOptional && customTypeOptional != null)
                {
                    var customType = customTypeOptional.Value;
                    res.CustomTypeDefault = CustomStatusHelper.GetNameLocalizedIfNeeded(ref customType);
                }
            }

            return res;
        }

        /// <summary>
        /// Returns null when the revision or customization is missing.
        /// </summary>
        private string GetDefaultAssingnee()
        {
            return this.Data.Revision?.Customization?.IssueAutomation.Assignee ?? null;
        }

        private IssueAutomationHelperShared.StampRef GetDefaultStamp()
        {
            // Null when the revision, customization or automation is missing. Otherwise the
            // reference is built from the automation's stamp GUID and stamp via TryCreate.
            var defaultStamp = this.Data.Revision?.Customization?.IssueAutomation ?? null;
            if (defaultStamp == null)
            {
                return null;
            }
            
            return IssueAutomationHelperShared.StampRef.TryCreate((defaultStamp.Value.StampGUID), defaultStamp.Value.Stamp);
        }

        /// <summary>
        /// Falls back to 0 when the revision or customization is missing.
        /// </summary>
        private int GetDefaultPriority()
        {
            return this.Data.Revision?.Customization?.IssueAutomation.Prority ?? 0;
        }

        /// <summary>
        /// Reads the deadline with the simple-automation helper whether the automation is simple or
        /// advanced, and returns null when no automation exists.
        /// </summary>
        private DerivativeDateData GetDefaultDeadline()
        {
            var defaultStamp = this.Data.Revision?.Customization?.IssueAutomation ?? null;
            if (defaultStamp == null)
            {
                return null;
            }
            return IssueAutomationHelperShared.GetSimpleAutomationDeadline(defaultStamp.Value);
        }
        
        /// <summary>
        /// A value type, so each wrapper keeps its own copy of the settings. The pools and headers
        /// are reference types, however, so every wrapper built from the same context draws from
        /// the same pools and reads the same header list. The owner fills the internal pool fields,
        /// and wrappers only read them through the getters.
        /// </summary>
        public struct Context
        {
            public List<ClashTestHeaderPresenter> Headers;
            public MainRowElement MainRowPrefab;
            public ClashTestRowElement AddRowElementPrefab;
            public ButtonOpenElement ButtonRowPrefab;
            public Transform MainRowParent;
            public Transform AddRowParent;
            public Transform ButtonRowParent;
            internal ObjectPool<MainRowElement> mainRowElementPool;
            internal ObjectPool<ClashTestRowElement> clashTestRowElementPool;
            internal ObjectPool<ButtonOpenElement> buttonOpenElementPool;

            public readonly ObjectPool<MainRowElement> MainRowElementPool => mainRowElementPool;
            public readonly ObjectPool<ClashTestRowElement> ClashTestRowElementPool => clashTestRowElementPool;
            public readonly ObjectPool<ButtonOpenElement> ButtonOpenElementPool => buttonOpenElementPool;
        }
    }
}
