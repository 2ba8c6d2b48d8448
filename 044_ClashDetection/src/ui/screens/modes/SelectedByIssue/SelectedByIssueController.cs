/*
 * Runs the screen that lists the objects an issue selected. Refresh builds one presenter per
 * selection name of the issue. Clicks, ctrl or shift clicks and toggle clicks then become
 * selection of that presenter's entities in the scene tree model, with a pivot that anchors shift
 * ranges. Scene selection changes flow back through OnChangedVisualState and update each
 * presenter's selected flag. Marker changes re-render the issue card. The properties facade is
 * fetched lazily, and its search-set requests are passed on as events. SetIsActive(true) must come
 * before Refresh, and SetIsActive(false) unsubscribes and releases every presenter.
 */
using System.Collections.Generic;
using UnityEngine;
using aux;
using vim;
using static vim.Marker;
using static ralveto.Project.Props5;
using Vector2 = UnityEngine.Vector2;

namespace ui.screens.modes.SelectedByIssue
{
    using VIBProps = global::Properties;

    public class SelectedByIssueController
    {
        public event System.Action OnRefreshCameraRequested;
        public event System.Action<List<AttribValue>> OnCreateSearchSetRequested;
        public event System.Action<List<AttribValue>> OnAddToCurrentSearchSetRequested;
        public event System.Action<List<AttribValue>> OnFindSamePropRequested;

        /// <summary>
        /// Presenters in the order of the issue's selection names. ShiftSelection relies on this
        /// index order to pick ranges, and the list builder renders straight from this list.
        /// </summary>
        private List<IssueObjectMainPresenter> list = new List<IssueObjectMainPresenter>();

        private SelectedByIssueViewer viewer;
        /// <summary>
        /// Read on every use. It is null while no SceneBuilder instance exists.
        /// </summary>
        private static SceneBuilder.ITreeModel treeModel => SceneBuilder.Instance?.TreeModel;
        /// <summary>
        /// Anchor for shift ranges. It is set to the first presenter on refresh, and it moves when
        /// a plain click selects an item or when a ctrl or toggle click selects an unselected one.
        /// </summary>
        private IssueObjectMainPresenter selectionPivot;

        private HeightChangeObserver listBuilderContentObs;
        /// <summary>
        /// Set when a presenter's element is created, and consumed by the next Tick so the content
        /// width is refit once per frame at most.
        /// </summary>
        private bool isWidthDirty;

        private IPropertiesFacade _propsFacade;
        /// <summary>
        /// Stops a second SubscribePropViewerEvents call from adding every handler twice.
        /// </summary>
        private bool subscribed = false;

        private VIBProps.IPropertiesFacadeConnection propConnection;

        /// <summary>
        /// The facade for the SceneScreenMode location is fetched on first use and cached
        /// afterwards.
        /// </summary>
        private IPropertiesFacade propsFacade
        {
            get
            {
                if (_propsFacade == null)
                {
                    _propsFacade = VIBProps.PropertiesController.GetFacade(VIBProps.PropertiesFacadeLocationEnum.SceneScreenMode);
                }
                return _propsFacade;
            }
        }

        /// <summary>
        /// The controller takes the viewer from its singleton, links the presenter list to the list
        /// builder and hooks the viewer's properties button and per-frame tick. It also creates the
        /// properties connection once for the controller's lifetime.
        /// </summary>
        public SelectedByIssueController()
        {
            viewer = Singleton<SelectedByIssueViewer>.Instance;

            viewer.listBuilder.LinkList(new ui6.ElementsHolderCustom<IssueObjectMainPresenter>(list));
            viewer.OnPropertiesBtnClicked += TogglePropBtn_ClickHandler;
            viewer.OnTick += Tick;

            viewer.SearchInputField.onValueChanged.AddListener(SearchField_OnValueChanged);

            listBuilderContentObs = new HeightChangeObserver(viewer.listBuilder.scrollView.content);
            // Copies the main list's content height onto the toggle column's content, so both
            // columns have the same scrollable height.
            listBuilderContentObs.OnChanged += () =>
            {
                viewer.toggleScrollRect.content.sizeDelta = new Vector2(viewer.toggleScrollRect.content.sizeDelta.x, viewer.listBuilder.scrollView.content.rect.height);
            };

            propConnection = new SelectedByIssueConnection();
        }

        /// <summary>
        /// Deactivating also runs Dispose. This empties the list and forgets the issue, so later
        /// marker changes no longer re-render a stale card.
        /// </summary>
        public void SetIsActive(bool value)
        {
            viewer.SetIsActive(value);
            if (value)
            {
                SubscribePropViewerEvents(propsFacade);
            }
            else
            {
                UnsubscribePropViewerEvents(propsFacade);
                Dispose();
            }
        }

        private void Dispose()
        {
            RemovePrevData();
            issue = null;
        }


        /// <summary>
        /// The SceneBuilder and marker subscriptions live behind the same flag as the facade's, so
        /// all of them come and go together.
        /// </summary>
        public void SubscribePropViewerEvents(IPropertiesFacade facade)
        {
            if (!subscribed)
            {
                subscribed = true;
                SceneBuilder.OnChangedVisualState += SceneBuilder3_OnChangedVisualState;
                Singleton<Markers2>.Instance.OnMarkersChanged += HandleMarkersChanged;
                facade.OnClose += PropViewer_OnCloseBtnClicked;
                facade.CreateNewSearchSetRequested += PropViewer_CreateNewSearchSetRequested;
                facade.AddToCurrentSearchSetRequested += PropViewer_AddToCurrentSearchSetRequested;
                facade.FindSamePropRequested += PropViewer_FindSamePropRequested;
            }
        }
        public void UnsubscribePropViewerEvents(IPropertiesFacade facade)
        {
            subscribed = false;
            SceneBuilder.OnChangedVisualState -= SceneBuilder3_OnChangedVisualState;
            Singleton<Markers2>.Instance.OnMarkersChanged -= HandleMarkersChanged;
            facade.OnClose -= PropViewer_OnCloseBtnClicked;
            facade.CreateNewSearchSetRequested -= PropViewer_CreateNewSearchSetRequested;
            facade.AddToCurrentSearchSetRequested -= PropViewer_AddToCurrentSearchSetRequested;
            facade.FindSamePropRequested -= PropViewer_FindSamePropRequested;
        }

        public VIBProps.IPropertiesFacadeConnection GetConnection()
        {
            return propConnection;
        }

        /// <summary>
        /// A blank or whitespace query clears every filter. Otherwise each presenter is hidden
        /// unless its display name contains the query, ignoring case: "wall" keeps "Basic Wall".
        /// SetDirty makes the list builder redraw with the new filter flags.
        /// </summary>
        private void SearchField_OnValueChanged(string str)
        {
            if (string.IsNullOrWhiteSpace(str))
            {
                foreach (var element in list)
                {
                    element.isFiltered = false;
                }
            }
            else
            {
                foreach (var element in list)
                {
                    element.isFiltered = !IsFinded(element, str);
                }
            }
            viewer.listBuilder.SetDirty();
        }
        private bool IsFinded(IssueObjectMainPresenter elt, string searchValue)
        {
            return elt.DisplayName.ToLower().Contains(searchValue.ToLower());
        }

        private MarkerComponent issue;

        /// <summary>
        /// Re-renders the card only when the issue currently shown is among the changed ones.
        /// Without a current issue, nothing happens.
        /// </summary>
        private void HandleMarkersChanged(List<IssueChange> changedIssues, bool allIssuesPositionChanged)
        {
            if (issue != null)
            {
                bool is_current = changedIssues.Exists(change => change.issue == issue);
                if (is_current)
                {
                    viewer.SetIssue(issue);
                }
            }
        }

        private void PropViewer_CreateNewSearchSetRequested(List<AttribValue> obj)
        {
            OnCreateSearchSetRequested?.Invoke(obj);
        }
        private void PropViewer_AddToCurrentSearchSetRequested(List<AttribValue> obj)
        {
            OnAddToCurrentSearchSetRequested?.Invoke(obj);
        }
        private void PropViewer_FindSamePropRequested(List<AttribValue> obj)
        {
            OnFindSamePropRequested?.Invoke(obj);
        }

        private void PropViewer_OnCloseBtnClicked()
        {
            SetPropertiesIsShowed(false);
        }

        /// <summary>
        /// The new state is the opposite of what the viewer reports, so the button and the panel
        /// stay in step.
        /// </summary>
        private void TogglePropBtn_ClickHandler()
        {
            SetPropertiesIsShowed(!viewer.IsPropertiesActive);
        }


        /// <summary>
        /// Only selection changes matter here. Other visual-state changes leave the presenters
        /// alone.
        /// </summary>
        private void SceneBuilder3_OnChangedVisualState(SceneBuilder.ChangedVisualState obj)
        {
            if (obj.Selection)
                RefreshElementsSelectedState();
        }

        /// <summary>
        /// A presenter shows as selected when any one of its entities is selected in the tree
        /// model. Broken presenters are skipped and keep whatever flag they had.
        /// </summary>
        private void RefreshElementsSelectedState()
        {
            foreach (var presenter in list)
            {
                if (!presenter.IsBroken)
                    presenter.SetIsSelected(GetIsSelectedAnyEntity(presenter.presenter));
            }
        }

        /// <summary>
        /// Driven by the viewer's Update while the viewer is active. The content width becomes the
        /// largest of the viewport width and every presenter's width. For example, with a viewport
        /// of 284 and presenters 250 and 310 wide, the content becomes 310 wide and scrolls
        /// horizontally.
        /// </summary>
        public void Tick()
        {
            listBuilderContentObs.Tick();

            if (isWidthDirty)
            {
                isWidthDirty = false;
                float width = viewer.listBuilder.scrollView.viewport.rect.width;

                foreach (var presenter in list)
                {
                    width = Mathf.Max(presenter.presenter.GetWidth(), width);
                }

                var v = viewer.listBuilder.scrollView.content.sizeDelta;
                v.x = width;
                viewer.listBuilder.scrollView.content.sizeDelta = v;
            }
        }

        /// <summary>
        /// The steps run in order: remember the issue, release the old presenters, render the card,
        /// spawn the new presenters, set the pivot, then sync selection from the scene. Releasing
        /// must come first, or old and new presenters would share the list.
        /// </summary>
        public void Refresh(MarkerComponent issue)
        {
            this.issue = issue;

            RemovePrevData();
            viewer.SetIssue(issue);

            var selectionNamesList = issue.selectedData.selectionNames?.Items;
            if (selectionNamesList != null)
            {
                // One presenter per selection name, added in the same order, which sets the index
                // order used by shift ranges.
                selectionNamesList.ForEach((selectionName) => { SpawnPresenter(selectionName); });
                if (selectionNamesList.Count > 0)
                {
                    selectionPivot = list[0];
                }
                else
                {
                    selectionPivot = null;
                }
            }

            RefreshElementsSelectedState();

            viewer.listBuilder.SetDirty();
            // Broken presenters are counted as absent. With 2 broken out of 7, the viewer shows 2
            // highlighted, followed by the label formatted with 7.
            int absentCount = 0;
            list.ForEach((IssueObjectMainPresenter elt) => { if (elt.IsBroken) absentCount++; });
            viewer.SetAbsentText(absentCount, list.Count);
        }

        /// <summary>
        /// Builds an element presenter for the main list and a toggle presenter for the toggle
        /// column. It wraps both in a main presenter parented under the two scroll contents. The
        /// closures capture that main presenter, so each click reaches the handlers with its own
        /// row.
        /// </summary>
        private void SpawnPresenter(SelectionName selectionName)
        {
            IssueObjectPresenter izer = new IssueObjectPresenter(viewer.elementPrefab, selectionName);
            IssueObjectTogglePresenter toggleizer = new IssueObjectTogglePresenter(viewer.togglePrefab);
            IssueObjectMainPresenter main = new IssueObjectMainPresenter(
                                                    izer,
                                                    toggleizer,
                                                    new List<Transform>() {
                                                        (Transform)viewer.listBuilder.scrollView.content,
                                                        (Transform)viewer.toggleScrollRect.content}
                                                    );
            izer.OnClick += () => { Presenter_OnClickHandler(main); };
            izer.OnDoubleClick += () => { Presenter_OnDoubleClickHandler(main); };
            toggleizer.OnClick += () => { Presenter_OnToggleClickHandler(main); };

            // A new element may be wider than the others, so the width is marked dirty and refit
            // on the next Tick.
            main.OnCreate += Presenter_OnCreateHandler;
            list.Add(main);
        }

        /// <summary>
        /// On a double click the camera focuses on the current scene selection and the properties
        /// panel opens. Rows whose presenter is broken are ignored.
        /// </summary>
        private void Presenter_OnDoubleClickHandler(IssueObjectMainPresenter obj)
        {
            if (!obj.presenter.IsBroken)
            {
                HelperV5.FocusOnCurrentSelection();
                SetPropertiesIsShowed(true);
            }
        }

        /// <summary>
        /// The viewer's flag is updated before OnRefreshCameraRequested fires. This matters because
        /// the mode's camera refresh reads viewer.IsPropertiesActive to reserve the panel's width.
        /// The connection is applied only when showing.
        /// </summary>
        public void SetPropertiesIsShowed(bool value)
        {
            viewer.SetPropertiesIsShowed(value);
            propsFacade.SetIsVisible(value);
            OnRefreshCameraRequested?.Invoke();
            if (value)
            {
                propsFacade.ApplyConnection(propConnection);
            }
        }

        private void Presenter_OnCreateHandler()
        {
            SetWidthIsDirty();
        }

        private void Presenter_OnClickHandler(IssueObjectMainPresenter presenter)
        {
            SelectPresenter(presenter);
        }

        private void SetWidthIsDirty()
        {
            isWidthDirty = true;
        }

        /// <summary>
        /// Unlike a plain row click, a toggle click never clears other selections. With shift held
        /// it selects the range from the pivot. Otherwise it flips this row, and if the row was
        /// unselected, the row also becomes the pivot and the last interacted entity.
        /// </summary>
        private void Presenter_OnToggleClickHandler(IssueObjectMainPresenter presenter)
        {
            var shift = InputHelper.IsAnyShiftPressed;
            using (var collector = new SceneBuilder.CollectChangedVisualState())
            {
                if (shift == true)
                {
                    ShiftSelection(collector, presenter);
                }
                else
                {
                    if (!presenter.IsSelected)
                    {
                        selectionPivot = presenter;
                        SetLastInteracted(presenter);
                    }
                    ToggleSelection(collector, presenter);
                }
            }
        }

        /// <summary>
        /// Each presenter is released before the list is cleared, so its spawned elements are freed
        /// rather than left orphaned.
        /// </summary>
        private void RemovePrevData()
        {
            foreach (var presenter in list)
            {
                presenter.Release();
            }
            list.Clear();
        }

        /// <summary>
        /// What happens depends on the keys held. Shift alone clears everything and selects the
        /// range from the pivot. Shift with ctrl adds that range to the current selection. Ctrl
        /// alone flips this row. A plain click clears everything and selects only this row, which
        /// then becomes the pivot. In the plain case, UnselectAll has just cleared the row's flag,
        /// so the following toggle always selects it.
        /// </summary>
        private void SelectPresenter(IssueObjectMainPresenter obj)
        {
            var shift = InputHelper.IsAnyShiftPressed;
            var ctrl = InputHelper.IsAnyControlPressed;

            using (var collector = new SceneBuilder.CollectChangedVisualState())
            {
                if (shift == true)
                {
                    if (ctrl == false)
                        UnselectAll(collector);
                    ShiftSelection(collector, obj);
                }
                else if (ctrl == true)
                {
                    if (!obj.IsSelected)
                    {
                        selectionPivot = obj;
                        SetLastInteracted(obj);
                    }
                    ToggleSelection(collector, obj);
                }
                else
                {
                    UnselectAll(collector);
                    ToggleSelection(collector, obj);
                    selectionPivot = obj;
                    SetLastInteracted(obj);
                }
            }
        }

        private void SetLastInteracted(IssueObjectMainPresenter obj)
        {
            if (!obj.IsBroken)
                SetEntitylastInteracted(obj.presenter);
        }

        /// <summary>
        /// The first entity of the selection name becomes the tree model's last interacted entity.
        /// A missing or empty entity list leaves it unchanged.
        /// </summary>
        private static void SetEntitylastInteracted(IssueObjectPresenter presenter)
        {
            var list = presenter.selectionName?.Entities;
            if (list != null && list.Count > 0)
            {
                treeModel?.SetLastInteracted(list[0]);
            }
        }

        /// <summary>
        /// This clears the whole tree model selection, not only the entities of this list, and then
        /// clears every presenter's flag.
        /// </summary>
        private void UnselectAll(SceneBuilder.CollectChangedVisualState collector)
        {
            treeModel.UnSelectedAll();

            list.ForEach((e) =>
            {
                e.SetIsSelected(false);
            });
        }

        /// <summary>
        /// The range is inclusive and only ever selects. Filtered rows are skipped, and the pivot
        /// does not move. With no pivot the range starts at index 0. For example, with the pivot at
        /// 2 and a click on 5, rows 2 to 5 are selected.
        /// </summary>
        private void ShiftSelection(SceneBuilder.CollectChangedVisualState collector, IssueObjectMainPresenter obj)
        {
            int pivotInd = selectionPivot == null ? 0 : list.IndexOf(selectionPivot);
            int targetInd = list.IndexOf(obj);
            int min = Mathf.Min(pivotInd, targetInd);
            int max = Mathf.Max(pivotInd, targetInd);
            for (int i = min; i <= max; i++)
            {
                if (!list[i].isFiltered)
                {
                    ToggleSelection(collector, list[i], true);
                }
            }
        }

        private void ToggleSelection(SceneBuilder.CollectChangedVisualState collector, IssueObjectMainPresenter obj)
        {
            ToggleSelection(collector, obj, !obj.IsSelected);
        }
        /// <summary>
        /// The presenter's flag always follows select. A broken presenter has no entities to change
        /// in the tree model.
        /// </summary>
        private void ToggleSelection(SceneBuilder.CollectChangedVisualState collector, IssueObjectMainPresenter obj, bool select)
        {
            obj.SetIsSelected(select);
            if (!obj.IsBroken)
                SetEntitiesSelected(obj.presenter, select);
        }

        private static void SetEntitiesSelected(IssueObjectPresenter presenter, bool select)
        {
            var list = presenter.selectionName?.Entities;
            if (list != null)
            {
                foreach (var e in list)
                {
                    treeModel.SetIsSelected(e, select);
                }
            }
        }
        /// <summary>
        /// Stops at the first selected entity. Having no entities counts as not selected.
        /// </summary>
        private static bool GetIsSelectedAnyEntity(IssueObjectPresenter presenter)
        {
            var list = presenter.selectionName?.Entities;
            if (list != null)
            {
                foreach (var e in list)
                {
                    var isSelected = treeModel.GetIsSelected(e);
                    if (isSelected)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Input goes to the properties panel only while it is active.
        /// </summary>
        public void Consume(input2.IReusableData inputData)
        {
            if (propsFacade.IsActive)
                propsFacade.Consume(inputData);
        }

        public void Fill(input2.Input2Log log)
        {
            propsFacade.Fill(log);
        }

        /// <summary>
        /// Properties panel layout for this screen: 400 wide, which becomes the camera's right
        /// inset, with a top offset of 48, the same as the viewer's TopToolbarHeight.
        /// </summary>
        public class SelectedByIssueConnection : VIBProps.IPropertiesFacadeConnection
        {
            public int width => 400;
            public int offsetTop => 48;
            public int offsetBot => 0;
            public bool hideLastInteractedButton => false;
            public bool isManagerCustomPropertiesDisabled => false;

            public bool disableFindObjectsButton => false;
        }
    }
}

namespace ui.screens
{
    using modes.SelectedByIssue;

    /// <summary>
    /// The scene beside the list of the objects an issue selected (SelectedByIssueViewer): the list's
    /// back button closes the mode, the properties panel's search-set requests go on to the screen, and
    /// the 3D clicks open the properties or, from the context menu, the multiselect mode. The camera
    /// keeps clear of the list, the top toolbar and, while shown, the properties panel.
    /// </summary>
    public class ModeShowSelectedByIssueObjects : IMode, input2.IConsumer
    {
        public event System.Action OnRequestCloseMode;
        public event System.Action<List<AttribValue>> OnAddToCurrentSearchSetRequested;
        public event System.Action<List<AttribValue>> OnCreateNewSearchSetRequested;
        public event System.Action OnRequestOpenMultiselectMode;

        public bool IsVisible => true;
        /// <summary>
        /// Tells the camera how much of the screen the list, the toolbar and the properties panel
        /// cover. RefreshCameraArea rewrites it whenever properties are shown or hidden.
        /// </summary>
        private readonly EventedProperty<RectOffsetStruct> cameraConnection = new EventedProperty<RectOffsetStruct>();
        IGetEventedProperty<RectOffsetStruct> IMode.cameraConnection => cameraConnection;
        private readonly EventedProperty<bool> allows3dToolbar = new EventedProperty<bool>(true);
        IGetEventedProperty<bool> IMode.Allows3dToolbar => allows3dToolbar;
        private readonly EventedProperty<bool> allows3dWalk = new EventedProperty<bool>(true);
        IGetEventedProperty<bool> IMode.Allows3dWalk => allows3dWalk;
        public IClicks3DConnection clicks3DHandler { get; }

        /// <summary>
        /// The controller and viewer are shared singletons, so every mode instance wires to the
        /// same objects and must unwire them in Close.
        /// </summary>
        private SelectedByIssueController controller => LSingleton<SelectedByIssueController>.Instance;
        private SelectedByIssueViewer viewer => Singleton<SelectedByIssueViewer>.Instance;

        /// <summary>
        /// The mode subscribes to the controller before activating it, so no request raised while
        /// activating or refreshing is missed. The camera area is computed last, once the viewer's
        /// state is set.
        /// </summary>
        public ModeShowSelectedByIssueObjects(MarkerComponent issue)
        {
            var handler = new Clicks3DConnectionDefault();
            // A second click in 3D opens the properties panel, through the shared second-click
            // strategy.
            handler.OnSecondClick += () => Clicks3DHelper.SecondClickStrategy(() => controller.SetPropertiesIsShowed(true));
            handler.OnContextMenu += position => ContextMenuHelper.ClickAndShowContextMenu(position, hit =>
                ContextMenuHelper.Get3DMenuActions(hit, () => controller.SetPropertiesIsShowed(true), () => OnRequestOpenMultiselectMode?.Invoke()));
            clicks3DHandler = handler;

            viewer.OnRequestExit += Viewer_OnRequestExit;
            controller.OnRefreshCameraRequested += RefreshCameraArea;
            controller.OnCreateSearchSetRequested += Controller_OnCreateSearchSetRequested;
            controller.OnAddToCurrentSearchSetRequested += Controller_OnAddToCurrentSearchSetRequested;
            controller.SetIsActive(true);
            controller.Refresh(issue);
            RefreshCameraArea();
        }

        public bool IgnoresStateShageTo(application.logic.ScreensEnum to) => false;
        public bool IsAllowsNavigation() => true;
        public void FinishInit() { }
        public void Tick() { }

        /// <summary>
        /// The mode unsubscribes first, so hiding properties here does not recompute this mode's
        /// camera area. SetIsActive(false) then releases the presenters and forgets the issue.
        /// </summary>
        public void Close()
        {
            viewer.OnRequestExit -= Viewer_OnRequestExit;
            controller.OnRefreshCameraRequested -= RefreshCameraArea;
            controller.OnCreateSearchSetRequested -= Controller_OnCreateSearchSetRequested;
            controller.OnAddToCurrentSearchSetRequested -= Controller_OnAddToCurrentSearchSetRequested;
            controller.SetPropertiesIsShowed(false);
            controller.SetIsActive(false);
        }

        private void RefreshCameraArea()
        {
            // For example, on a non-tablet with properties shown, the offset gets 284 for the
            // list, 400 for the panel, 48 for the toolbar and 0. With properties hidden, the 400
            // becomes 0.
            var right = viewer.IsPropertiesActive ? controller.GetConnection().width : 0;
            cameraConnection.Value = new RectOffsetStruct(SelectedByIssueViewer.ObjectListWidth, right, SelectedByIssueViewer.TopToolbarHeight, 0);
        }

        private void Viewer_OnRequestExit() => OnRequestCloseMode?.Invoke();
        private void Controller_OnCreateSearchSetRequested(List<AttribValue> list) => OnCreateNewSearchSetRequested?.Invoke(list);
        private void Controller_OnAddToCurrentSearchSetRequested(List<AttribValue> list) => OnAddToCurrentSearchSetRequested?.Invoke(list);

        void input2.IConsumer.Consume(input2.IReusableData inputData) => controller.Consume(inputData);
        void input2.IConsumer.Fill(input2.Input2Log log) => controller.Fill(log);
    }
}
