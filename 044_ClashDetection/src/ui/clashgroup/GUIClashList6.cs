/*
 * Keeps a scrollable list of clash models built from the issue data of the marker component being
 * shown, and a header view for that marker. Refresh rebuilds the list only when forced or when the
 * component's GUID differs from the one listed, then tries to restore the previous selection by
 * clash id. Filtering never removes models: it sets each model's isFiltered flag, so ClashesList
 * holds every clash of the issue and arrow navigation skips the filtered ones. Row and marker-area
 * clicks go out through events, and selection comes back in through SelectClash.
 */
namespace ui.clashgroup
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using aux;
    using ui6;
    using UnityEngine;
    using UnityEngine.UI;
    using vim;

    public class GUIClashList6 : MonoBehaviour
    {
        [SerializeField]
        private MarkerElementView6 markerView = default;
    
        [SerializeField]
        private LayoutElement markerViewLayoutElement = default;
    
        [SerializeField]
        private CustomHeightListBuilder5 listBuilder = default;
    
        [SerializeField]
        private ScrollRect scrollView = default;
    
        [SerializeField]
        private ClashView6 clashViewPrefab = default;
    
        [SerializeField]
        private SimpleFilterViewImpl6 filterImpl = default;
    
        public event Action OnListFilterChanged;
    
        public event Action<ClashModel6> OnClashClicked;
    
        public event Action<ClashModel6> OnClashDoubleClicked;
    
        public event Action<MarkerElement6> OnMarkerAreaClicked;
    
        public event Action<MarkerElement6> OnMarkerAreaDoubleClicked;
    
        /// <summary>
        /// The setter switches both the game object and the list builder, so the builder stays in
        /// step with visibility. The getter reads activeInHierarchy, so it returns false while a
        /// parent is inactive, even after being set to true.
        /// </summary>
        public bool IsVisible
        {
            get => gameObject.activeInHierarchy;
    
            set
            {
                gameObject.SetActive(value);
                listBuilder.IsActive = value;
            }
        }
    
        /// <summary>
        /// Null when nothing is selected, because Clear and SelectClash(null) store null.
        /// </summary>
        public ClashModel6 SelectedClash => selectedClash.current;
    
        /// <summary>
        /// Awake hands this same instance to the list builder, so it is only changed in place, and
        /// the builder is marked dirty after each change.
        /// </summary>
        public List<ClashModel6> ClashesList { get; } = new List<ClashModel6>();
    
        private FilterImpl<ClashModel6> filter = new FilterImpl<ClashModel6>();
    
        /// <summary>
        /// Set on every Refresh, even when the component passed is null, so marker-area events
        /// still report the latest marker.
        /// </summary>
        private MarkerElement6 currentMarker = null;
        /// <summary>
        /// The component whose clashes are listed. Clear sets it to null, which forces the next
        /// Refresh to rebuild.
        /// </summary>
        private MarkerComponent currentComp = null;
        /// <summary>
        /// The last component whose list was built. Clear leaves it alone, so refreshing the same
        /// component after a clear keeps the filter text.
        /// </summary>
        private MarkerComponent lastNotNullIssue = null;
    
        private ToggleHolder<ClashModel6> selectedClash = new ToggleHolder<ClashModel6>();
    
        private void Awake()
        {
            // The holder wraps ClashesList itself, so later Add and Clear calls on the list are
            // what the builder renders.
            var elemHolder = new ElementsHolderCustom<ClashModel6>(ClashesList);
            listBuilder.LinkList(elemHolder);
    
            // The filter request is built from the on-screen filter view. OnFilterChanged
            // recomputes the isFiltered flags whenever the filter changes.
            filter.ConnectRequest(new ClashFilterRequest6(filterImpl));
            filter.OnFilterChanged += OnFilterChanged;
    
            IGUIMsgWithScroll_VisibilityObserver.OnChangedS += HandleMessageBoxWithScroll;
    
            markerView.OnSelectedItemsClicked += ClashGroupClickHandler;
            markerView.onAreaClicked += OnAreaClickedHandler;
            markerView.onAreaDoubleClicked += OnAreaDoubleClickedHandler;
    
            // Redraws the header when the issue-type setting changes, but only while visible and
            // while a marker is shown.
            TypeHelperShared.SetHandlerAndCall<bool>(CustomStatusHelper.IssueTypeEnabled, value =>
            {
                if (IsVisible && currentMarker != null)
                {
                    markerView.Refresh(currentMarker.markerComponent.data);
                }
            });
        }
    
        /// <summary>
        /// Compares components by reference, so changes to markers other than the listed one are
        /// ignored.
        /// </summary>
        public void MarkerElementChangedHandler(MarkerElement6 element)
        {
            if (IsVisible && element.markerComponent == currentComp)
            {
                markerView.Refresh(element.markerComponent.data);
            }
        }
    
        /// <summary>
        /// Locks the list's vertical scrollbar while a message box with its own scroll is shown,
        /// and unlocks it when that box hides.
        /// </summary>
        private void HandleMessageBoxWithScroll(bool visible) =>
            scrollView.verticalScrollbar.interactable = !visible;
    
        /// <summary>
        /// Adds a request beyond the one built from the filter view in Awake.
        /// </summary>
        public void ConnectFilerRequest(FilterRequest<ClashModel6> request)
        {
            filter.ConnectRequest(request);
        }
    
        /// <summary>
        /// A null comp clears the list but still records the marker. With the same GUID and no
        /// force, nothing else happens. Note that the header is drawn from
        /// marker.markerComponent.data, not from comp.data.
        /// </summary>
        public void Refresh(MarkerElement6 marker, MarkerComponent comp, bool forceRefreshList)
        {
            currentMarker = marker;
    
            if (comp == null)
            {
                Clear();
                return;
            }
    
            if (forceRefreshList || currentComp == null || currentComp.data.GUID != comp.data.GUID)
            {
                markerView.Refresh(marker.markerComponent.data);
                markerView.RefreshStyle(false);
                markerViewLayoutElement.minHeight = marker.height;
    
                // Read before Clear, because Clear resets the selection to null.
                var lastModel = SelectedClash;
                Clear();
    
                currentComp = comp;
                // The handler is detached so that clearing the text raises neither OnFilterChanged
                // nor OnListFilterChanged; the new models below check the filter themselves. When
                // the same component comes back, the filter text is kept.
                if (lastNotNullIssue != comp)
                {
                    filter.OnFilterChanged -= OnFilterChanged;
                    filterImpl.Value = null;
                    filter.OnFilterChanged += OnFilterChanged;
                }
    
                var issue = currentComp.selectedData;
    
                // Builds one model per clash index, from 0 to count - 1. Each model's ids come
                // from the issue and that index.
                int count = MarkersHelperShared.GetClashesCount(issue);
    
                for (int i = 0; i < count; ++i)
                {
                    var ids = MarkersHelperShared.CreateClashIDs(issue, i);
                    var model = new ClashModel6(issue, ids, clashViewPrefab);
                    // model is declared inside the loop, so each lambda captures its own model and
                    // a click reports the row that was clicked.
                    model.onAreaClicked += () => HandleModelAreaClicked(model);
                    model.onAreaDoubleClicked += () => HandleModelAreaDoubleClicked(model);
                    // The flag is set at creation, so the rebuilt list already follows the current
                    // filter.
                    model.isFiltered = !filter.PassFilter(model);
    
                    ClashesList.Add(model);
                }
    
                listBuilder.SetDirty();
    
                // The previous clash is looked up by id in the new list. If it is not found,
                // newModel stays null and the selection is cleared. Nothing is restored when there
                // was no previous selection.
                if (lastModel != null)
                {
                    ClashModel6 newModel = null;
                    int index = GetClashIndex(lastModel.id);
                    if (index >= 0)
                    {
                        newModel = ClashesList[index];
                    }
    
                    SelectClashInternal(newModel);
                }
    
                lastNotNullIssue = comp;
            }
        }
    
        /// <summary>
        /// Releases each model before dropping it. currentMarker and lastNotNullIssue are kept.
        /// </summary>
        public void Clear()
        {
            currentComp = null;
            ClashesList.ForEach(c => c.Release());
            ClashesList.Clear();
    
            SelectClashInternal(null);
            listBuilder.SetDirty();
        }
    
        /// <summary>
        /// Returns true only when the id is found in the list. An id that is not found returns
        /// false and leaves the selection as it was. A null id clears the selection, and only in
        /// that case is RefreshStyle called with true.
        /// </summary>
        public bool SelectClash(ClashPair? id)
        {
            markerView.RefreshStyle(!id.HasValue);
            if (id.HasValue)
            {
                int index = GetClashIndex(id.Value);
                if (index >= 0)
                {
                    SelectClashInternal(ClashesList[index]);
                    markerView.RefreshView();
                    return true;
                }
    
                return false;
            }
    
            SelectClashInternal(null);
            markerView.RefreshView();
            return false;
        }
    
        /// <summary>
        /// Finds the next unfiltered model below or above the current selection, as down chooses,
        /// and returns its id, or null if there is none. It does not select the model; the caller
        /// passes the id to SelectClash.
        /// </summary>
        public ClashPair? HandleArrow(bool down)
        {
            var findPredicate = new Predicate<ClashModel6>(m => !m.isFiltered);
    
            return ListUtil
                .FindConsecutiveElem(ClashesList, SelectedClash, down, findPredicate, true)
                ?.id;
        }
    
        /// <summary>
        /// Re-evaluates every model. Only if at least one flag flips does it mark the list dirty,
        /// scroll toward the selection (without forcing) and raise OnListFilterChanged. A filter
        /// edit that hides and shows the same rows raises nothing.
        /// </summary>
        private void OnFilterChanged()
        {
            bool stateChanged = false;
    
            foreach (var clash in ClashesList)
            {
                var lastFiltered = clash.isFiltered;
                clash.isFiltered = !filter.PassFilter(clash);
    
                stateChanged |= lastFiltered != clash.isFiltered;
            }
    
            if (stateChanged)
            {
                listBuilder.SetDirty();
                listBuilder.FocusOnElem(SelectedClash, 0, fast: false, forceIfFound: false, false);
                OnListFilterChanged?.Invoke();
            }
        }
    
        /// <summary>
        /// The id's index is tried first as a hint and accepted if that row holds the same pair in
        /// either order. For example, index 3 holding (B, A) matches the id (3, A, B). Otherwise
        /// the whole list is searched, first in the same order and then swapped. Returns -1 when
        /// nothing matches.
        /// </summary>
        private int GetClashIndex(ClashPair id)
        {
            if (ClashesList.Count > 0 && id.index >= 0 && id.index < ClashesList.Count)
            {
                var item = ClashesList[id.index];
                if ((item.id.id1 == id.id1 && item.id.id2 == id.id2) || (item.id.id1 == id.id2 && item.id.id2 == id.id1))
                {
                    return id.index;
                }
            }
    
            int index = ClashesList.FindIndex(c => c.id.id1 == id.id1 && c.id.id2 == id.id2); ;
            if (index >= 0)
            {
                return index;
            }
            return ClashesList.FindIndex(c => c.id.id1 == id.id2 && c.id.id2 == id.id1);
        }
    
        /// <summary>
        /// The header refresh runs after the listeners, so it reflects any selection they made.
        /// </summary>
        private void HandleModelAreaClicked(ClashModel6 model)
        {
            OnClashClicked?.Invoke(model);
            this.markerView.RefreshView();
        }
    
        private void HandleModelAreaDoubleClicked(ClashModel6 model)
        {
            OnClashDoubleClicked?.Invoke(model);
            this.markerView.RefreshView();
        }
    
        /// <summary>
        /// Focuses with forceIfFound true, unlike the filter path, so an explicit selection always
        /// scrolls into view. A null model only clears the selection.
        /// </summary>
        private void SelectClashInternal(ClashModel6 model)
        {
            selectedClash.Set(model);
    
            if (model != null)
            {
                listBuilder.FocusOnElem(model, 0, fast: false, forceIfFound: true, false);
            }
        }
    
        /// <summary>
        /// Passes currentComp, which is null after Clear.
        /// </summary>
        private void ClashGroupClickHandler() => MarkersHelper.MarkerClashGroupIconClickedInGUI(currentComp, false);
    
        private void OnAreaClickedHandler()
        {
            OnMarkerAreaClicked?.Invoke(currentMarker);
            this.markerView.RefreshView();
        }
    
        /// <summary>
        /// Unlike a single click, a double click does not refresh the header view.
        /// </summary>
        private void OnAreaDoubleClickedHandler()
        {
            OnMarkerAreaDoubleClicked?.Invoke(currentMarker);
        }
    }
}
