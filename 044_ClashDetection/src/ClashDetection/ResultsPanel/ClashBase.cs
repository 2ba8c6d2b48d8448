using aux;
using static ClashHelperShared;
using static Evvirel.Clashes.ClashesAPI;
using static SceneBuilder;
using System;
using System.Collections.Generic;
using UnityEngine;
using vim;
using static ralveto.Project.Props5;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Color = UnityEngine.Color;
using Camera = Evvirel.Clashes.ClashesAPI.Camera;

namespace ClashDetection.ResultsPanel
{
    /// <summary>
    /// Represents the main data structure for a "Clash" or "Clash Group" that contains clash information.
    /// It stores state of the view, and provides an easy interface with the view. Unity view is loaded from the pool when needed.
    /// </summary>
	public abstract class ClashBase : IHighClash<ClashBase>, ILowClash, IClashData, IAutomatedClash
    {
        #region Clash data properties
        public bool matchFound = false;
        public abstract bool IsGroup { get; }

        /// <summary>
        /// Clash data if this is an individual clash, otherwise null
        /// </summary>
        public IClash ClashData;

        /// <summary>
        /// Group data if this is a clash group, otherwise null
        /// </summary>
        public IClashGroup ClashGroupData;

        /// <summary>
        /// Common data of the clash or the group
        /// </summary>
        public IClashBase ClashBaseData;

        /// <summary>
        /// GUID abstraction for ClashBaseData
        /// </summary>
        public Guid GUID => ClashBaseData.GUID;

        public IEnumerable<RAutomatedClashItemLocation> ItemsLocations { get; protected set; }

        /// <summary>
        /// Name abstraction for ClashBaseData
        /// </summary>
        public string Name => ClashBaseData.Name;

        /// <summary>
        /// Parent group if exists, otherwise null
        /// </summary>
        public ClashDetectionGroupDataWrapper Parent { get; protected set; }

        /// <summary>
        /// Tells if children of this clash/group must be hidden because of filtering 
        /// </summary>
        public bool IsFiltered { get; protected set; }

        /// <summary>
        /// State of the clash
        /// </summary>
        public eClashState ClashingState { get; protected set; }

        /// <summary>
        /// Number of clashes in this group. For an individual clash always equal to 1
        /// </summary>
		public int ClashesCount { get; protected set; }

        /// <summary>
        /// Is this clash/group approved
        /// </summary>
		public bool IsApproved { get; protected set; }

        /// <summary>
        /// User who approved this clash
        /// </summary>
		public string ApprovedBy { get; protected set; }

        /// <summary>
        /// When this clash was approved
        /// </summary>
		public DateTime ApprovedAt { get; protected set; }

        /// <summary>
        /// Is this clash new
        /// </summary>
		public bool IsNew { get; protected set; }

        /// <summary>
        /// New clashes count in this group. For an individual clash always equal to 1 or 0
        /// </summary>
		public int IsNewCount { get; protected set; }

        /// <summary>
        /// Is this clash approved but still clashing
        /// </summary>
		public bool IsStillClashing { get; protected set; }

        /// <summary>
        /// Clash/Group number abstraction for ClashBaseData
        /// </summary>
		public long Number => ClashBaseData.Number;

        /// <summary>
        /// Is this clash/group group automatically closed
        /// </summary>
		public bool IsAutoClosed { get; protected set; }

        /// <summary>
        /// GUID of the linked marker id exists, EmptyGuid otherwise
        /// </summary>
		public Guid TargetMarkerGUID { get; protected set; }

        /// <summary>
        /// Instance of the linked marker. Generally null!
        /// NEVER EVER store it somewhere permanently!
        /// </summary>
		public vim.Marker TargetMarker { get; protected set; }

        /// <summary>
        /// Review status
        /// </summary>
		public eReviewStatus ReviewStatus { get; protected set; }

        /// <summary>
        /// State of the marker
        /// </summary>
		public eMarkerState MarkerState { get; protected set; }

        /// <summary>
        /// Is this group a manual group
        /// </summary>
		public bool IsManual { get; protected set; }

        /// <summary>
        /// Date/time when the clash/group was found
        /// </summary>
		public DateTime FoundAt { get; protected set; }

        /// <summary>
        /// Tells whether the FoundAt value must be shown. Hides in case of group with multiple children
        /// </summary>
		public eHasValue FoundAtValueState { get; protected set; }

        /// <summary>
        /// Children of this clash group
        /// </summary>
		public List<ClashBase> Children { get; protected set; }

        /// <summary>
        /// Level name of a clash/group. Unique for a group with children
        /// </summary>
		public virtual string LevelCaption { get; protected set; }

        /// <summary>
        /// Ordered list of unique levels in this group. Empty for individual clashes
        /// </summary>
		public List<string> OrderedLevels { get; protected set; }

        /// <summary>
        /// Room name of a clash/group. Unique for a group with children
        /// </summary>
		public virtual string RoomCaption { get; protected set; }

        /// <summary>
        /// Ordered list of unique rooms in this group. Empty for individual clashes
        /// </summary>
		public List<string> OrderedRooms { get; protected set; }

        /// <summary>
        /// Zone name of a clash/group. Unique for a group with children
        /// </summary>
		public virtual string ZoneCaption { get; protected set; }

        /// <summary>
        /// Ordered list of unique zones in this group. Empty for individual clashes
        /// </summary>
		public List<string> OrderedZones { get; protected set; }

        /// <summary>
        /// Area name of a clash/group. Unique for a group with children
        /// </summary>
		public virtual string AreaCaption { get; protected set; }

        /// <summary>
        /// Ordered list of unique areas in this group. Empty for individual clashes
        /// </summary>
		public List<string> OrderedAreas { get; protected set; }

        /// <summary>
        /// Space name of a clash/group. Unique for a group with children
        /// </summary>
		public virtual string SpaceCaption { get; protected set; }

        /// <summary>
        /// Ordered list of unique spaces in this group. Empty for individual clashes
        /// </summary>
		public List<string> OrderedSpaces { get; protected set; }

        /// <summary>
        /// Grid name of a clash/group. Unique for a group with children
        /// </summary>
		public virtual string GridsCaption { get; protected set; }

        /// <summary>
        /// Ordered list of unique grids in this group. Empty for individual clashes
        /// </summary>
		public List<SGridPair> OrderedGrids;

        /// <summary>
        /// Closest to clash grid
        /// </summary>
		public virtual SGrid ClosestGrid => null;

        /// <summary>
        /// Grids that are included in the proximity area around the clash
        /// </summary>
		public virtual List<SGridPair> GridsInProximity => null;

        public virtual Box Box => ClashBaseData?.Box;
        public virtual Camera Camera => ClashBaseData?.Camera;

        public Color32 colorA { get; set; }
        public Color32 colorB { get; set; }

        public Vector3 Center => ClashData.Center;
        public List<Vector3> OtherContacts => ClashData.Contacts;

        /// <summary>
        /// Row count shown in the Clashes column: a group counts its children (0 when it has none),
        /// a standalone clash counts 1, and a clash inside a group counts 0 so the group total is
        /// not counted twice. Example: a group with 3 children shows 3 and each child shows
        /// nothing.
        /// </summary>
        public int Count
        {
            get
            {
                if (IsGroup)
                {
                    if (Children != null && Children.Count > 0)
                    {
                        return Children.Count;
                    }
                    else
                    {
                        return 0;
                    }
                }
                else
                {
                    if (Parent == null)
                    {
                        return 1;
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
        }

        public bool IsCollideAsFirstObject => ClashData.IsCollideAsFirstObject;
        #endregion

        #region Visual
        public float Height => HelperV5.UIElementHeight;

        /// <summary>
        /// Tells whether this element must be visible to user. If any of the parents in hierarchy aren't expanded or are filtered, the element must be hidden
        /// </summary>
        public bool IsVisible => !IsFiltered && (Parent == null || !Parent.IsFiltered && Parent.IsExpanded);

        /// <summary>
        /// This action is called when the review status dropdown menu is requested
        /// </summary>
		public event Action OnDropdownMenuClicked;

        /// <summary>
        /// This action is called when user clicks on the row element (not left part)
        /// </summary>
		public event Action OnClicked;

        /// <summary>
        /// This action is called when user clicks on toggle
        /// </summary>
		public event Action OnToggleClicked;

        /// <summary>
        /// This action is called when user clicks on expand/dropdown button
        /// </summary>
		public event Action OnExpandClicked;

        /// <summary>
        /// This action is called when this element's filter status has changed
        /// </summary>
		public event Action OnIsFilteredChanged;

        /// <summary>
        /// This action is called when user clicks with right mouse button on the MainRowElement
        /// </summary>
		public event Action OnRightClicked;

        /// <summary>
        /// This action is called when user clicks on the issue link
        /// </summary>
		public event Action OnIssueLinkClicked;

        /// <summary>
        /// This action is called when Review Status dropdown wants to change review status
        /// </summary>
		public event Action<eReviewStatus> OnChangeClashReviewStatusRequested;

        /// <summary>
        /// This action is called when Review Status dropdown wants to change approved status of a subclash
        /// </summary>
		public event Action<bool> OnChangeSubClashIgnoreStateRequested;

        /// <summary>
        /// Called when user clicks on Create Issues in dropdown menu
        /// </summary>
		public event Action OnIssuesCreateRequested;

        protected SelInspector.ButtonStatesAggregator buttonStatesAggregator = new SelInspector.ButtonStatesAggregator() { RefreshOnTick = false };
        private static List<SelInspector.IStateAggregatorElement> agregatorsControllerList = new List<SelInspector.IStateAggregatorElement>();

        /// <summary>
        /// Removes all OnXXX events
        /// </summary>
		private void ClearEvents()
        {
            OnDropdownMenuClicked = null;
            OnClicked = null;
            OnToggleClicked = null;
            OnExpandClicked = null;
            OnIsFilteredChanged = null;
            OnRightClicked = null;
            OnIssueLinkClicked = null;
            OnChangeClashReviewStatusRequested = null;
            OnChangeSubClashIgnoreStateRequested = null;
            OnIssuesCreateRequested = null;
        }

        /// <summary>
        /// Tells whether this element is selected or not
        /// </summary>
		public bool IsSelected { get; private set; }

        /// <summary>
        /// Tells whether the children are visible or not
        /// </summary>
		public bool IsExpanded { get; private set; }

        protected ResultPanelController.ClashContext context;

        /// <summary>
        /// Left view of a row
        /// </summary>
		protected MainRowElement mainView;

        /// <summary>
        /// Right view of a row
        /// </summary>
		protected RowElement addView;

        /// <summary>
        /// Tells whether this clash or group of clashes can have children
        /// </summary>
		private bool isExpandable;

        /// <summary>
        /// Tells what was the state of expand/collapse before 
        /// </summary>
		private bool lastIsExpandedByUserStatus;

        /// <summary>
        /// Tells whether this element positioned at Y coordinane
        /// </summary>
		public float LastPositionY;

        public bool IsViewExist => mainView != null && addView != null;

        public bool BoldLineEnabled;

        public bool randomColorsCalculated { get; set; }

        private bool isViewOnlyMode;

        public RectTransform MainViewRT
        {
            get
            {
                return mainView ? mainView.Rt : null;
            }
        }
        #endregion

        public void SetClash(IClash clash, ResultPanelController.ClashContext context)
        {
            ClashGroupData = null;
            ClashData = clash;
            ClashBaseData = clash;
            this.context = context;
            ClashesCount = 1;
            IsApproved = clash.IsApproved;
            IsStillClashing = clash.IsClashing;
            ApprovedBy = Stamps.GetUserNameFromEMail(clash.ApprovedBy);
            ApprovedAt = clash.ApprovedAt;
            IsNew = clash.IsNew;
            // A single clash counts as 1 or 0 new clashes, which matches what a group sums over
            // its children.
            IsNewCount = IsNew ? 1 : 0;
            IsManual = false;
            // LoadMarker runs before ReviewStatus and FoundAt are assigned, so a callback that
            // fires synchronously can refresh the Status column while ReviewStatus still holds the
            // previous clash's value.
            LoadMarker(clash.IssueGUID);
            ReviewStatus = ClashDetectionDataHelper.GetReviewStatus(clash.ReviewStatus);
            FoundAt = clash.FoundAt;
            RefreshClashingState();
            RefreshGrids();
        }

        public void SetClashGroup(IClashGroup group, ResultPanelController.ClashContext context)
        {
            ClashData = null;
            ClashGroupData = group;
            ClashBaseData = group;
            this.context = context;
            // A group starts with an empty children list instead of null, so the count and icon
            // code can read Children.Count on IsGroup rows.
            Children = new List<ClashBase>();
            IsManual = group.IsManual;
            ReviewStatus = ClashDetectionDataHelper.GetReviewStatus(group.ReviewStatus);
            LoadMarker(group.IssueGUID);
        }

        public void LoadMarker(Guid guid)
        {
            TargetMarkerGUID = guid;
            // The callback may run later than this call returns. A result is ignored when
            // LoadMarker was called again with a different GUID in the meantime.
            ClashDetectionDataHelper.TryLoadMarker(guid, new Action<ClashDetectionDataHelper.LoadMarkerResult>((ClashDetectionDataHelper.LoadMarkerResult result) =>
            {
                if (TargetMarkerGUID != guid)
                {
                    return;
                }
                TargetMarker = result.Marker;
                SetMarkerState(result.State);
                // SetMarkerState already refreshes the Status column, so this second refresh
                // repeats that work; it is harmless because RefreshColumnContent returns early
                // when no view exists.
                RefreshColumnContent(eHeaderType.Status);
            }));
        }

        public void EnableLoadMarkerAnimation()
        {
            SetMarkerState(eMarkerState.Loading);
            RefreshColumnContent(eHeaderType.Status);
        }

        public void SetCameraAndBox(IEnumerable<IClash> children, Camera camera, Box box)
        {
            // For a group only; ClashGroupData is null for an individual clash, so calling this
            // overload on one throws.
            ClashGroupData.SetCameraAndBox(children, camera, box);
            ClashGroupData.IsUserDefinedView = true;
            RefreshColumnContent(eHeaderType.Viewpoint);
            if (Children != null)
            {
                foreach (ClashBase clash in Children)
                {
                    clash.RefreshColumnContent(eHeaderType.Viewpoint);
                }
            }
        }

        public void SetCameraAndBox(Camera camera, Box box)
        {
            // For an individual clash only; ClashData is null on a group.
            ClashData.Camera = camera;
            ClashData.Box = box;
            ClashData.IsUserDefinedView = true;
            RefreshColumnContent(eHeaderType.Viewpoint);
        }

        public void ClearCameraAndBox()
        {
            ClashBaseData.Camera = null;
            ClashBaseData.Box = null;
            ClashBaseData.IsUserDefinedView = false;
            RefreshColumnContent(eHeaderType.Viewpoint);
        }

        /// <summary>
        /// Releases all pooled elements and recycles all members
        /// </summary>
		public virtual void Recycle()
        {
            // Events are cleared first so that a pooled instance reused for another clash never
            // fires listeners that were attached for the previous one.
            ClearEvents();

            // members recycle
            IsExpanded = false;
            IsSelected = false;
            IsFiltered = false;
            Parent = null;
            lastIsExpandedByUserStatus = false;
            isExpandable = false;
            BoldLineEnabled = false;
            LastPositionY = 0f;
            OrderedLevels = null;
            OrderedGrids = null;
            OrderedRooms = null;
            OrderedZones = null;
            OrderedSpaces = null;
            OrderedAreas = null;
            RoomCaption = null;
            LevelCaption = null;
            ZoneCaption = null;
            AreaCaption = null;
            SpaceCaption = null;
            GridsCaption = null;
            FoundAtValueState = eHasValue.NoValue;
            isViewOnlyMode = false;
            ItemsLocations = null;
            // Recycling is recursive: every child is recycled before the list is dropped, so a
            // group hands its whole subtree back to the pool.
            if (Children != null)
            {
                foreach (ClashBase clash in Children)
                {
                    clash.Recycle();
                }
            }
            Children = null;

            // Release runs after Children is set to null, so it releases only this element's own
            // views; the children were already recycled (and therefore released) in the loop
            // above.
            Release(true);
        }

        #region Actions from RowElements
        /// <summary>
        /// Removes Guid property of the ClashBaseData and TargetMarker property
        /// </summary>
		public void RemoveLinkedIssue()
        {
            // TargetMarker is cleared first, so the refresh run by the marker state change shows
            // no data from the old marker.
            TargetMarker = null;
            SetMarkerState(eMarkerState.None);
            TargetMarkerGUID = Guid.Empty;
            ClashBaseData.IssueGUID = Guid.Empty;
        }

        public void SetIsFiltered(bool value)
        {
            if (IsFiltered != value)
            {
                IsFiltered = value;
                OnIsFilteredChanged?.Invoke();
            }
        }

        public void SetMarkerAsDeleted()
        {
            TargetMarker = null;
            SetMarkerState(eMarkerState.Deleted);
        }

        /// <summary>
        /// Changes marker state and refreshes some row columns
        /// </summary>
		private void SetMarkerState(eMarkerState value)
        {
            // Every column that reads from the linked marker is refreshed together, so Status,
            // Priority, Stamp, Deadline and Assignee never show data from different markers.
            MarkerState = value;
            RefreshColumnContent(eHeaderType.Status);
            RefreshColumnContent(eHeaderType.Priority);
            RefreshColumnContent(eHeaderType.Stamp);
            RefreshColumnContent(eHeaderType.Deadline);
            RefreshColumnContent(eHeaderType.Assignee);
        }

        /// <summary>
        /// Enumerates through this clash if it's not group, or through the children if it is
        /// </summary>
		public IEnumerable<ClashBase> GetEnumerationOfClashes()
        {
            if (IsGroup)
            {
                // A group with a null children list yields an empty sequence rather than null.
                return Children ?? new List<ClashBase>();
            }
            else
            {
                return IEnumerableExt.Yield(this);
            }
        }

        /// <summary>
        /// Sorts children using a provided comparer function
        /// </summary>
		public void SortChildren(Func<ClashBase, ClashBase, int> comparer)
        {
            // Children must not be null; an individual clash keeps it null, and sorting one
            // throws.
            Children.Sort(delegate (ClashBase a, ClashBase b)
            {
                return comparer(a, b);
            });
        }
        #endregion

        /// <summary>
        /// Recalculates levels lists. Called on creating new clashes 
        /// </summary>
		public virtual void RefreshLevelsList()
        {
        }

        /// <summary>
        /// Compares all grids in the ClosestGrid and GridsInProximity properties, they are added to the OrderedGrids list that is sorted afterwards. Also sets the Grid display string
        /// </summary>
		public virtual void RefreshGrids()
        {
            // The list is reused when it already exists, so a refresh after SetClash allocates
            // nothing; Recycle sets it to null.
            if (OrderedGrids == null)
            {
                OrderedGrids = new List<SGridPair>();
            }
            OrderedGrids.Clear();
            // The HashSet removes a closest grid that also appears among the proximity grids, so
            // each pair is listed once before sorting.
            HashSet<SGridPair> addedGrids = new HashSet<SGridPair>();
            if (ClosestGrid != null)
            {
                addedGrids.Add(ClosestGrid.GridPair);
            }

            if (GridsInProximity != null)
            {
                foreach (SGridPair gridPair in GridsInProximity)
                {
                    addedGrids.Add(gridPair);
                }
            }
            OrderedGrids.AddRange(addedGrids);
            OrderedGrids.Sort(new Comparison<SGridPair>(ColumnSortComparer.GridComparer));
            GridsCaption = ClashDetectionDataHelper.ConvertGridsListToString(OrderedGrids);
        }

        /// <summary>
        /// Recalculates locations of the clashing items
        /// </summary>
        public abstract void RefreshItemsLocations();

        /// <summary>
        /// Recalculates the clashing state of the clash/group
        /// </summary>
        public abstract void RefreshClashingState();

        /// <summary>
        /// Fills the list with the clashing items of the first or second side
        /// </summary>
        public abstract void GetClashingItems(bool second, List<EntityID> auxList);

        /// <summary>
        /// Fills the list with the clashing item of the first or second side
        /// </summary>
        public abstract void GetClashingItem(bool second, List<EntityID> auxList);

        /// <summary>
        /// Fills the list with the clashing item of the first or second side
        /// </summary>
        public abstract void GetClashingItem(bool second, List<ClashV70Item> auxList);

        /// <summary>
        /// Changes name of the clash
        /// </summary>
		public abstract void SetName(string value);

        /// <summary>
        /// Refreshes isIgnored property (approved) of the clash/group and all children 
        /// </summary>
		public abstract void SetIsIgnored(bool value);

        /// <summary>
        /// Changes parent from clash to clash or clash to group or group to clash or group to group or null to clash or null to group
        /// </summary>
		public abstract void SetParent(ClashDetectionGroupDataWrapper parent);

        /// <summary>
        /// Changes review status of the clash/group and all children
        /// </summary>
		public abstract void SetReviewStatus(eReviewStatus value);

        /// <summary>
        /// Releases pooled columns, but keeps the state of the clash. After release, the view isn't visible anymore and can't be used
        /// </summary>
        public void Release(bool releaseChildren)
        {
            // Uses the non-short-circuit '&', so releaseChildren is evaluated even when Children
            // is null; the result is the same as '&&' because both operands are plain bools.
            // Children are released with false, so only one level below this element is walked
            // here.
            if (Children != null & releaseChildren)
            {
                for (int i = 0; i < Children.Count; i++)
                {
                    Children[i].Release(false);
                }
            }

            // Unsubscribe must run before the views are cleared, because it only detaches handlers
            // while IsViewExist is true; once mainView and addView are null the pooled views would
            // keep pointing at this element's handlers.
            Unsubscribe();

            if (mainView != null)
            {
                ElementsPool.Release<MainRowElement>(mainView, false);
                mainView = null;
            }

            if (addView != null)
            {
                ElementsPool.Release<RowElement>(addView, false);
                addView = null;
            }
        }

        /// <summary>
        /// Loads elements from the pool for the main row and add row
        /// </summary>
		public void Create(Transform mainParent, Transform addParent)
        {
            // Guard so that calling Create twice does not spawn a second pair of pooled views and
            // leak the first pair.
            if (!IsViewExist)
            {
                mainView = ElementsPool.Spawn(context.MainRowPrefab, mainParent);
                addView = ElementsPool.Spawn(context.RowPrefab, addParent);
                // The dropdown must be attached before RefreshVisual, because RefreshVisual
                // rebuilds the Status column, which writes into the StatusColumn dropdown.
                addView.StatusColumn.SetDropdown(context.ClashStatusDropdown);
                RefreshVisual();
                // Subscribe is called last; it only attaches when both views exist, so it would do
                // nothing if placed before the spawns.
                Subscribe();
            }
        }

        protected virtual void Subscribe()
        {
            if (IsViewExist)
            {
                mainView.OnClicked += View_ClickedHandler;
                mainView.OnToggleClicked += View_ToggleClickHandler;
                mainView.OnExpandClicked += View_ExpandButtonClickHandler;
                mainView.OnRightClicked += View_RightClickedHandler;
                addView.OnClicked += View_ClickedHandler;
                addView.OnRightClicked += View_RightClickedHandler;
                addView.OnIssueLinkClicked += View_OnIssueLinkClickedHandler;
                addView.BuildReviewStatusDropdownMenuRequested += ReviewStatusDropdownOpenedHandler;
            }
        }

        protected virtual void Unsubscribe()
        {
            if (IsViewExist)
            {
                mainView.OnClicked -= View_ClickedHandler;
                mainView.OnToggleClicked -= View_ToggleClickHandler;
                mainView.OnExpandClicked -= View_ExpandButtonClickHandler;
                mainView.OnRightClicked -= View_RightClickedHandler;
                addView.OnClicked -= View_ClickedHandler;
                addView.OnRightClicked -= View_RightClickedHandler;
                addView.OnIssueLinkClicked -= View_OnIssueLinkClickedHandler;
                addView.BuildReviewStatusDropdownMenuRequested -= ReviewStatusDropdownOpenedHandler;
            }
        }

        /// <summary>
        /// Refreshes visual state of a the main row and add row with enable/disable operation with a row's columns
        /// </summary>
		protected virtual void RefreshVisual()
        {
            if (IsViewExist)
            {
                mainView.SetCanBeExpanded(isExpandable);
                mainView.SetIsExpanded(IsExpanded);
                mainView.SetIsSelected(IsSelected);
                mainView.SetIsHierarchyFlexEnalbed(Parent != null);
                mainView.SetIsBoldLineEnabled(BoldLineEnabled);
                addView.SetIsSelected(IsSelected);
                addView.SetIsBoldLineEnabled(BoldLineEnabled);
                addView.SetIsViewOnlyMode(isViewOnlyMode);
                RebuildColumns();
            }
        }

        public void RebuildColumns()
        {
            if (IsViewExist)
            {
                mainView.SetName(Name);
                for (int i = 0; i < context.Headers.Count; i++)
                {
                    RefreshColumnContent(context.Headers[i].Type);
                }
                RefreshAddColumnView();
                RebuildAggregator();
            }
        }

        private void RebuildAggregator()
        {
            if (IsViewExist)
            {
                // The list is static and shared by every instance, so it is cleared before and
                // after use; keeping it empty between calls stops one row's controllers from being
                // linked into another row's aggregator.
                agregatorsControllerList.Clear();
                agregatorsControllerList.Add(mainView.ButtonStateController);
                addView.FillButtonStateControllersList(agregatorsControllerList);
                // The aggregator is rebuilt each time the views are spawned, because pooled views
                // differ between spawns and the previous controllers may now belong to another
                // row.
                buttonStatesAggregator.LinkControllers(agregatorsControllerList);
                agregatorsControllerList.Clear();
            }
        }

        protected void RefreshClashName(string name)
        {
            if (IsViewExist)
            {
                mainView.SetName(name);
            }
        }

        public void RefreshColumnContent(eHeaderType type)
        {
            if (!IsViewExist)
            {
                return;
            }
            switch (type)
            {
                case eHeaderType.FoundAt:
                    RefreshFoundAtColumn();
                    break;
                case eHeaderType.Level:
                    addView.LevelColumn.Refresh(LevelCaption);
                    break;
                case eHeaderType.Room:
                    addView.RoomColumn.Refresh(RoomCaption);
                    break;
                case eHeaderType.Zone:
                    addView.ZoneColumn.Refresh(ZoneCaption);
                    break;
                case eHeaderType.Area:
                    addView.AreaColumn.Refresh(AreaCaption);
                    break;
                case eHeaderType.Space:
                    addView.SpaceColumn.Refresh(SpaceCaption);
                    break;
                case eHeaderType.Grid:
                    addView.GridColumn.Refresh(GridsCaption);
                    break;
                case eHeaderType.Viewpoint:
                    // The viewpoint counts as user-defined only when the flag is set and both
                    // camera and box are present.
                    addView.ViewpointColumn.Refresh(ClashBaseData.IsUserDefinedView && ClashBaseData.Camera != null && ClashBaseData.Box != null, IsGroup);
                    break;
                case eHeaderType.Number:
                    addView.NumberColumn.Refresh(Number.ToString());
                    break;
                case eHeaderType.Clashing:
                    Sprite icon;
                    string value;
                    bool visible = GetClashingStateIconAndCaption(out icon, out value);
                    string tip = null;
                    // Children is accessed without a null check here; this holds because IsGroup
                    // is true only after SetClashGroup has created the list, and Recycle clears it
                    // only while tearing the element down.
                    if (IsGroup && Children.Count > 0)
                    {                        
                        tip = string.Format(UserText.ClashDetection_ResultPanel_Headers_Clashing_Group_Tip, value);
                    }
                    else if (!IsGroup)
                    {
                        // An individual clash in any other state gets no tip.
                        switch (ClashingState)
                        {
                            case eClashState.Clashing:
                                tip = UserText.ClashDetection_ResultPanel_Headers_Clashing_ClashingSubclash_Tip;
                                break;

                            case eClashState.Approved:
                                tip = string.Format(UserText.ClashDetection_ResultPanel_Headers_Clashing_ApprovedSubclash_Tip, MarkersHelperShared.GetUserName(ApprovedBy), ClashDetectionDataHelper.DateTimeToString(ApprovedAt));
                                break;

                            case eClashState.Resolved:
                                tip = UserText.ClashDetection_ResultPanel_Headers_Clashing_ResolvedSubclash_Tip;
                                break;
                        }
                    }
                    addView.ClashingStateColumn.Refresh(value, visible, SerializedDataHolder.Instance.CDSquareFrameSprite, icon, Color.white, tip);
                    break;
                case eHeaderType.New:
                    RefreshIsNewColumn();
                    break;
                case eHeaderType.Priority:
                    // Without a linked marker the default priority is passed together with false,
                    // so the column shows nothing.
                    Marker.PriorityEnum priority = default(Marker.PriorityEnum);
                    if (TargetMarker != null)
                    {
                        priority = TargetMarker.Priority;
                    }
                    addView.PriorityColumn.Refresh(priority, TargetMarker != null);
                    break;
                case eHeaderType.Status:
                    RefreshStatusColumn();
                    break;
                case eHeaderType.Stamp:
                    if (TargetMarker == null)
                    {
                        addView.StampColumn.Refresh(string.Empty, Color.white, string.Empty);
                    }
                    else
                    {
                        string tooltip = null;
                        // A stamp lookup is skipped when there is no abbreviation, and the tooltip
                        // stays null when the lookup finds no stamp.
                        StampType stamp = string.IsNullOrEmpty(TargetMarker.StampAbbr) ? null : LSingleton<Stamps>.Instance.GetStampByABR(TargetMarker.StampAbbr);
                        if (stamp != null)
                        {
                            tooltip = stamp.vimStampData.Title;
                        }
                        addView.StampColumn.Refresh(TargetMarker.StampAbbr, StampsHelperShared.GetStampColor(TargetMarker), tooltip);
                    }
                    break;
                case eHeaderType.ApprovedAt:
                    RefreshApproveAtColumn();
                    break;
                case eHeaderType.ApprovedBy:
                    RefreshApprovedByColumn();
                    break;
                case eHeaderType.Group:
                    RefreshIsManualColumn();
                    break;
                case eHeaderType.Clashes:
                    RefreshCountColumn();
                    break;
                case eHeaderType.Assignee:
                    if (TargetMarker != null)
                    {
                        addView.AssigneeColumn.Refresh(MarkersHelperShared.GetUserName(TargetMarker.Assigned));
                    }
                    else
                    {
                        addView.AssigneeColumn.Refresh(string.Empty);
                    }
                    break;
                case eHeaderType.Deadline:
                    if (TargetMarker != null)
                    {
                        addView.DeadlineColumn.Refresh(MarkersHelperShared.GetDeadlineString(TargetMarker.Deadline));
                    }
                    else
                    {
                        addView.DeadlineColumn.Refresh(string.Empty);
                    }
                    break;
            }
        }

        /// <summary>
        /// Gets sprite and caption of the clashin state/clash count column
        /// </summary>
        private bool GetClashingStateIconAndCaption(out Sprite sprite, out string caption)
        {
            if (IsGroup)
            {
                sprite = SerializedDataHolder.Instance.CDClashingSprite;
                // An empty group returns false so the column is hidden, although the sprite is
                // still set for the out parameter.
                if (Children == null || Children.Count == 0)
                {
                    caption = string.Empty;
                    return false;
                }
                else
                {
                    GetClashingStateGroupIconAndCaption(out sprite, out caption);
                }
            }
            else
            {
                // A standalone clash shows "1" so it lines up with group totals; a child of a
                // group shows no number.
                caption = (Parent == null ? "1" : string.Empty);
                // Approved takes priority over still clashing, so an approved clash that still
                // clashes shows the approved icon.
                if (IsApproved)
                {
                    sprite = SerializedDataHolder.Instance.CDApprovedSprite;
                }
                else if (IsStillClashing)
                {
                    sprite = SerializedDataHolder.Instance.CDClashingSprite;
                }
                else
                {
                    sprite = SerializedDataHolder.Instance.CDNotClashingSprite;
                }
            }

            return true;
        }

        /// <summary>
        /// Counts children the same way as the single-clash branch: an approved child is never
        /// counted as still clashing. Example: 5 children, 2 approved and 1 still clashing, gives
        /// the clashing icon with caption "1"; if no child is still clashing the caption is "0" and
        /// the icon shows approved when any child is approved.
        /// </summary>
        private void GetClashingStateGroupIconAndCaption(out Sprite sprite, out string caption)
        {
            int approvedCount = 0;
            int stillClashingCount = 0;
            for (int i = 0; i < Children.Count; i++)
            {
                if (Children[i].IsApproved)
                {
                    approvedCount++;
                }
                else if (Children[i].IsStillClashing)
                {
                    stillClashingCount++;
                }
            }
            if (stillClashingCount > 0)
            {
                sprite = SerializedDataHolder.Instance.CDClashingSprite;
                caption = stillClashingCount.ToString();
            }
            else
            {
                caption = "0";
                if (approvedCount > 0)
                {
                    sprite = SerializedDataHolder.Instance.CDApprovedSprite;
                }
                else
                {
                    sprite = SerializedDataHolder.Instance.CDNotClashingSprite;
                }
            }
        }

        private void RefreshIsNewColumn()
        {
            if (addView != null && addView.IsNewColumn != null)
            {
                bool active = GetIsNewColumnCaption(out string value);
                string tip = null;
                if (active)
                {
                    if (IsGroup)
                    {
                        tip = string.Format(UserText.ClashDetection_ResultPanel_Headers_New_Group_Tip, value);
                    }
                    else
                    {
                        tip = UserText.ClashDetection_ResultPanel_Headers_New_Clash_Tip;
                    }
                }
                addView.IsNewColumn.Refresh(value, active, SerializedDataHolder.Instance.CDRoundFrameSprite, SerializedDataHolder.Instance.CDNewClashSprite, SerializedDataHolder.Instance.CDColorGreen, tip);
            }
        }

        /// <summary>
        /// Caption rules for the New column: a group shows the number of new children and is hidden
        /// when there are none; a standalone new clash shows "1"; a new child of a group shows only
        /// the icon with an empty caption so the group total is not repeated.
        /// </summary>
        private bool GetIsNewColumnCaption(out string caption)
        {
            caption = string.Empty;
            if (IsGroup)
            {
                if (Children == null || Children.Count == 0)
                {
                    return false;
                }
                else
                {
                    int newCount = 0;
                    for (int i = 0; i < Children.Count; i++)
                    {
                        if (Children[i].IsNew)
                        {
                            newCount++;
                        }
                    }
                    if (newCount == 0)
                    {
                        caption = string.Empty;
                        return false;
                    }
                    else
                    {
                        caption = newCount.ToString();
                        return true;
                    }
                }
            }
            else
            {
                if (Parent != null)
                {
                    if (IsNew)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    if (IsNew)
                    {
                        caption = "1";
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
        }

        private void RefreshStatusColumn()
        {
            if (addView != null && addView.StatusColumn != null)
            {
                if (IsGroup)
                {
                    // An empty group hides the whole Status column, whatever the marker state is.
                    if (Children == null || Children.Count == 0)
                    {
                        addView.StatusColumn.HideAllView();
                        return;
                    }
                }
                switch (MarkerState)
                {
                    case eMarkerState.Deleted:
                        addView.StatusColumn.EnableDropdownMode(global::StringExtensions.LocalizeString("ClashDetection.IssueNotFound"), DropdownColumnElement.eStyle.Closed, UserText.ClashDetection_ResultPanel_Headers_Status_DeletedIssue_Tip);
                        return;

                    case eMarkerState.Loading:
                        addView.StatusColumn.EnableLoadingMode();
                        return;

                    case eMarkerState.Loaded:
                        // In the Loaded state TargetMarker is used without a null check;
                        // LoadMarker sets TargetMarker from the same result that reports the
                        // state.
                        Marker.CustomStatus? prevStatus = TargetMarker.GetCustomStatus();

                        if (prevStatus.HasValue)
                        {
                            addView.StatusColumn.EnableIssueStatusMode(TargetMarker.Id.ToString(), prevStatus.Value, TargetMarker.CustomStatusIsAuto);
                            return;
                        }
                        // A loaded marker without a custom status shows the review status.
                        RefreshReviewStatucColumn();
                        break;

                    case eMarkerState.None:
                        RefreshReviewStatucColumn();
                        break;
                }
            }
        }

        private void RefreshReviewStatucColumn()
        {
            // A clash inside a group has only approved or blank status; the review statuses below
            // apply only to top-level clashes and groups.
            if (Parent != null)
            {
                if (IsApproved)
                {
                    string dateTime = ClashDetectionDataHelper.DateTimeToString(ApprovedAt);
                    string user = Stamps.GetUserNameFromEMail(ApprovedBy);
                    string tooltip = string.Format(UserText.ClashDetection_ResultPanel_Headers_Status_Subclash_Approved_Tip, user, dateTime);
                    addView.StatusColumn.EnableDropdownMode(UserText.GetLocalizedString("Approved.Clash.Caps"), DropdownColumnElement.eStyle.Ignored, tooltip);
                    return;
                }
                else
                {
                    addView.StatusColumn.EnableDropdownMode(string.Empty, DropdownColumnElement.eStyle.Normal, string.Empty);
                    return;
                }
            }

            string statusCaption = null;
            DropdownColumnElement.eStyle style = DropdownColumnElement.eStyle.Normal;
            string tip = null;
            switch (ReviewStatus)
            {
                case eReviewStatus.Approved:
                    statusCaption = UserText.GetLocalizedString("Approved.Clash.Caps");
                    style = DropdownColumnElement.eStyle.Ignored;
                    // ApprovedBy is stored already converted from an e-mail address in SetClash,
                    // so it is passed here as it is.
                    tip = string.Format(UserText.ClashDetection_ResultPanel_Headers_Status_Approved_Tip, ApprovedBy, ClashDetectionDataHelper.DateTimeToString(ApprovedAt));
                    break;

                case eReviewStatus.NotReviewed:
                    statusCaption = UserText.GetLocalizedString("NotReviewed.Clash.Caps");
                    tip = UserText.ClashDetection_ResultPanel_Headers_Status_NotReviewed_Tip;
                    break;

                case eReviewStatus.Reviewed:
                    statusCaption = UserText.GetLocalizedString("Reviewed.Clash.Caps");
                    tip = UserText.ClashDetection_ResultPanel_Headers_Status_Reviewed_Tip;
                    break;

                case eReviewStatus.OnHold:
                    statusCaption = UserText.ClashDetection_ResultPanel_OnHoldCaps;
                    tip = UserText.ClashDetection_ResultPanel_OnHoldTooltip;
                    break;
            }
            addView.StatusColumn.EnableDropdownMode(statusCaption, style, tip);
        }

        private void ReviewStatusDropdownOpenedHandler()
        {
            OnDropdownMenuClicked?.Invoke();
        }

        /// <summary>
        /// The option set follows the same split as the Status column: children of a group get
        /// approve and clear, while top-level rows get the four review statuses plus, when allowed,
        /// issue creation at depth 1.
        /// </summary>
        public void ShowDropdown(bool canCreateIssues)
        {
            List<AppProfiler.DropdownOptions> options = new List<AppProfiler.DropdownOptions>();
            if (Parent != null)
            {
                options.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_ResultPanel_Approve, null, null, SetSubClashAsApprove, 0, true, "", UserText.ClashDetection_ResultPanel_Headers_Status_Subclash_Approved_ContextMenu_Tip));
                options.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_ResultPanel_Clear, null, null, SetSubClashNotApproved, 0, true, "", UserText.ClashDetection_ResultPanel_Headers_Status_Subclash_Clear_ContextMenu_Tip));
            }
            else
            {
                int depth = 0;
                options.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_ResultPanel_NotReviewed, null, null, SetClashNotReviewed, depth, true, "", UserText.ClashDetection_ResultPanel_Headers_Status_NotReviewed_ContextMenu_Tip));
                options.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_ResultPanel_OnHold, null, null, SetClashOnHold, depth, true, "", UserText.ClashDetection_ResultPanel_OnHold_ContextMenuTooltip));
                options.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_ResultPanel_Reviewed, null, null, SetClashReviewed, depth, true, "", UserText.ClashDetection_ResultPanel_Headers_Status_Reviewed_ContextMenu_Tip));
                options.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_ResultPanel_Approved, null, null, SetClashApproved, depth, true, "", UserText.ClashDetection_ResultPanel_Headers_Status_Approved_ContextMenu_Tip));
                depth++;
                if (canCreateIssues)
                {
                    options.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_CreateNewIssuesFromClash, null, null, CreateIssues, depth, true, "", ""));
                }
            }
            context.ClashStatusDropdown.SetOptions(options);
        }

        private void CreateIssues()
        {
            OnIssuesCreateRequested?.Invoke();
        }

        private void SetSubClashAsApprove()
        {
            OnChangeSubClashIgnoreStateRequested?.Invoke(true);
        }

        private void SetSubClashNotApproved()
        {
            OnChangeSubClashIgnoreStateRequested?.Invoke(false);
        }

        private void SetClashNotReviewed()
        {
            OnChangeClashReviewStatusRequested?.Invoke(eReviewStatus.NotReviewed);
        }

        private void SetClashReviewed()
        {
            OnChangeClashReviewStatusRequested?.Invoke(eReviewStatus.Reviewed);
        }

        private void SetClashApproved()
        {
            OnChangeClashReviewStatusRequested?.Invoke(eReviewStatus.Approved);
        }

        private void SetClashOnHold()
        {
            OnChangeClashReviewStatusRequested?.Invoke(eReviewStatus.OnHold);
        }

        private void RefreshApproveAtColumn()
        {
            if (addView != null && addView.ApproveAtColumn != null)
            {
                if (IsApproved)
                {
                    addView.ApproveAtColumn.Refresh(ClashDetectionDataHelper.DateTimeToString(ApprovedAt));
                }
                else
                {
                    addView.ApproveAtColumn.Refresh(null);
                }
            }
        }

        private void RefreshApprovedByColumn()
        {
            if (addView != null && addView.ApproveByColumn != null)
            {
                if (IsApproved)
                {
                    addView.ApproveByColumn.Refresh(ApprovedBy);
                }
                else
                {
                    addView.ApproveByColumn.Refresh(null);
                }
            }
        }

        private void RefreshFoundAtColumn()
        {
            if (addView != null && addView.FoundAtColumn != null)
            {
                // The FoundAt value is marked as multiple only on group rows.
                addView.FoundAtColumn.Refresh(GetFoundAtCaption(), IsGroup && FoundAtValueState == eHasValue.Multiple);
            }
        }

        private string GetFoundAtCaption()
        {
            return ClashDetectionDataHelper.DateTimeToString(FoundAt);
        }

        private void RefreshCountColumn()
        {
            if (IsViewExist)
            {
                string value = string.Empty;
                // A zero count is left blank rather than shown as "0", so children of a group have
                // an empty cell.
                if (Count > 0)
                {
                    value = Count.ToString();
                }
                addView.CountColumn.Refresh(value);
            }
        }

        private void RefreshIsManualColumn()
        {
            if (addView != null && addView.IsManualColumn != null)
            {
                Sprite icon = null;
                Color color = Color.white;
                string tooltip = null;
                if (IsGroup)
                {
                    // Individual clashes pass a null icon and false, so the group-type column
                    // shows nothing for them.
                    icon = IsManual ? SerializedDataHolder.Instance.CDManualGroupSprite : SerializedDataHolder.Instance.CDAutomaticGroupSprite;
                    color = IsManual ? SerializedDataHolder.Instance.CDColorOrange : SerializedDataHolder.Instance.CDAutomaticGroupSpriteColor;
                    string tip = IsManual ? UserText.ClashDetection_ResultPanel_Headers_AutoManualGroup_Manual_Tip : UserText.ClashDetection_ResultPanel_Headers_AutoManualGroup_Auto_Tip;
                    tooltip = tip;
                }
                addView.IsManualColumn.Refresh(IsGroup, SerializedDataHolder.Instance.CDRoundFrameSprite, icon, color, tooltip);
            }
        }

        /// <summary>
        /// Refreshes visual of both rows to see the changes
        /// </summary>
		public void SetIsSelected(bool value)
        {
            IsSelected = value;
            if (IsViewExist)
            {
                mainView.SetIsSelected(value);
                addView.SetIsSelected(value);
            }
        }

        /// <summary>
        /// Positions main row and add row by X and Y coordinates
        /// </summary>
		public void SetPosition(float x, float y)
        {
            if (IsViewExist)
            {
                mainView.SetPosition(x, y);
                addView.SetPosition(x, y);
                // LastPositionY is updated only while views exist, so it holds the last position
                // at which the row was actually placed.
                LastPositionY = y;
            }
        }

        /// <summary>
        /// Refreshes visual state of a main row and releases pooled children if collapsed or returns if expanded  
        /// </summary>
        public void SetIsExpanded(bool value, bool byUser = false)
        {
            // Only user-driven changes are remembered, so RestoreExpandedByUserStatus can undo
            // automatic expands or collapses, for example expanding a group when a child row is
            // clicked.
            if (byUser)
            {
                lastIsExpandedByUserStatus = value;
            }

            IsExpanded = value;
            if (mainView != null)
            {
                mainView.SetIsExpanded(value);
            }

            // Collapsing returns the children's pooled views at once, since hidden rows need none;
            // their state is kept and Create spawns new views later.
            if (!value && Children != null)
            {
                for (int i = 0; i < Children.Count; i++)
                {
                    Children[i].Release(false);
                }
            }
        }

        /// <summary>
        /// Restores expanded state when was expanded by user
        /// </summary>
		public void RestoreExpandedByUserStatus()
        {
            SetIsExpanded(lastIsExpandedByUserStatus, false);
        }

        public void SetIsBoldBorderLineEnabled(bool value)
        {
            BoldLineEnabled = value;
            if (IsViewExist)
            {
                mainView.SetIsBoldLineEnabled(value);
                addView.SetIsBoldLineEnabled(value);
            }
        }

        /// <summary>
        /// Checks if number of children is greater than 0 and refersh expand button state
        /// </summary>
		protected void RefreshIsExpandable()
        {
            // A group with no children cannot be expanded, so its expand button is disabled.
            if (Children == null || Children.Count == 0)
            {
                isExpandable = false;
            }
            else
            {
                isExpandable = true;
            }

            if (IsViewExist)
            {
                mainView.SetCanBeExpanded(isExpandable);
            }
        }

        /// <summary>
        /// Looks throug headers and positions every column of the add row
        /// </summary>
		public void RefreshAddColumnView()
        {
            if (addView != null)
            {
                float x = 0;
                foreach (ResultsPanelHeaderPresenter item in this.context.Headers)
                {
                    x = RefreshColumnView(x, item);
                }
            }
        }

        /// <summary>
        /// Returns the x offset for the next column. The offset grows by the header width whenever
        /// the header is enabled, even if its view is not shown, so later columns keep their place.
        /// Example: enabled widths 80 and 120 place the third column at x = 200.
        /// </summary>
        private float RefreshColumnView(float x, ResultsPanelHeaderPresenter header)
        {
            ColumnElement view = addView.GetColumnView(header.Type);
            if (view != null)
            {
                if (header.IsEnabled)
                {
                    if (header.IsViewExist)
                    {
                        view.SetMinWidth(header.MinWidth);
                        view.SetWidth(header.Width);
                        view.SetPosition(x);
                        view.SetIsActive(true);
                    }
                    else
                    {
                        view.SetIsActive(false);
                    }
                    x += header.Width;
                }
                else
                {
                    view.SetIsActive(false);
                }
            }
            return x;
        }
        #region Action handlers
        private void View_ClickedHandler()
        {
            OnClicked?.Invoke();
            if (Parent != null)
            {
                // Clicking a child row expands its parent and records it as a user expansion.
                Parent.SetIsExpanded(true, true);
            }
        }

        private void View_ToggleClickHandler()
        {
            OnToggleClicked?.Invoke();
        }

        private void View_ExpandButtonClickHandler()
        {
            OnExpandClicked?.Invoke();
        }

        private void View_RightClickedHandler()
        {
            OnRightClicked?.Invoke();
        }

        private void View_OnIssueLinkClickedHandler()
        {
            OnIssueLinkClicked?.Invoke();
        }
        #endregion

        public bool IsMouseHover(Vector2 mousePos)
        {
            return IsViewExist && (mainView.IsMouseHover(mousePos) || addView.IsMouseHover(mousePos));
        }

        public void SetIsViewOnlyMode(bool value)
        {
            isViewOnlyMode = value;
            if (IsViewExist)
            {
                addView.SetIsViewOnlyMode(value);
            }
        }
    }
}
