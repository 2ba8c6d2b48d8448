/*
 * Keeps every gallery model keyed by Id, tracks which ones pass the current filter, and sorts
 * those into a draw list laid out as a grid in an iGUIScrollViewExtented. Only elements
 * overlapping the viewport are repainted; all others are released. Models enter through
 * AddItem2Gallery and leave through RemoveElement. Filter, sort and Kind changes clear or rebuild
 * elementsToDraw, and OrderBy refills it lazily when a refresh or index lookup finds it empty.
 * Most changes only queue a refresh, which Update runs after a short delay; Update also
 * re-arranges after scrolling and can trigger periodic rebuilds through the RebuildItems event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using aux;
using Debug = UnityEngine.Debug;

namespace ui.screens.gallery.mvc
{
[RequireComponent(typeof(iGUIScrollViewExtented))]
public class GalleryScrollView : MonoBehaviour
{
  #region fields
  /// <summary>
  /// Base period in seconds for automatic rebuilds; ResetRebuildTiming multiplies it by
  /// rebuildIntervalMultiplyer.
  /// </summary>
  [SerializeField]
  private float rebuildInterval = 2 * 60;
  [NonSerialized]
  private String _emptyGalleryMessage;
  [NonSerialized]
  private iGUIScrollViewExtented scrollView;
  [SerializeField]
  private bool rebuildOverTime = false;

  /// <summary>
  /// Every registered model, including those the filter hides; the key is the model Id.
  /// </summary>
  private IDictionary<String, GalleryElementModel> allElements
    = new Dictionary<String, GalleryElementModel>();
  private Filter<GalleryElementModel> _filter;
  /// <summary>
  /// Ids of the models that currently pass the filter; changes to its count are exposed through
  /// OnNumberOfFilterPassedElementsChanged.
  /// </summary>
  private NotifyingHashSet<String> filteredElements = new NotifyingHashSet<String>();
  /// <summary>
  /// Models that passed the filter, in sort order. An empty list while filteredElements is
  /// non-empty means the order must be rebuilt.
  /// </summary>
  private IList<GalleryElementModel> elementsToDraw = new List<GalleryElementModel>();
  private GalleryElementModel _focusedItem = null;
  private NotifyingHashSet<String> selectedItems = new NotifyingHashSet<String>();
  private SortingTypeEnum _sortingType = SortingTypeEnum.ByDate;
  #endregion // fields
  /// <summary>
  /// Countdown in seconds to the next automatic rebuild; it is consumed only when rebuildOverTime
  /// is set.
  /// </summary>
  float rebuildCurrentTime = 0;

  #region properties
  public String EmptyGalleryMessage
  {
    get
    { return _emptyGalleryMessage; }
    set
    {
      // The scroll view's message is updated only on a real change, and it goes through
      // NoElementsMessage so an active filter's message still takes priority.
      if (_emptyGalleryMessage == value)
        return;
      _emptyGalleryMessage = value;
      scrollView.NoElementsMessage = this.NoElementsMessage;
    }
  }

  String NoElementsMessage
  {
    get
    {
      // An active filter's no-match text wins over the plain empty-gallery text.
      if(this.Filter != null && this.Filter.IsActive)
        return this.Filter.NoMatchesFoundMessage;
      return this.EmptyGalleryMessage;
    }
  }
  public bool IsVisible
  {
    get { return scrollView.IsVisible(); }
  }
  #endregion // properties

  private void Awake()
  {
    scrollView = GetComponent<iGUIScrollViewExtented>();
    // The scroll container stays passive while a message box with its own scroll is visible.
    IGUIMsgWithScroll_VisibilityObserver.OnChangedS += HandleMessageBoxWithScroll;
  }

  private void HandleMessageBoxWithScroll(bool visible)
  {
    scrollView.SetScrollsContainerPassive(visible);
  }

  #region unity event functions
  void Start()
  {
    Events.Subscribe<ResolutionChange>(HandlerResolutionWasChanged);
    scrollView.NoElementsMessage = this.NoElementsMessage;
    this.ResetRebuildTiming();
    IGUIMsgWithScroll_VisibilityObserver.OnChangedS += _ => scrollView.passive = _;
  }

  void Update()
  {
    // Nothing runs while hidden, so scroll checks, queued refreshes and the rebuild countdown all
    // pause.
    if (!IsVisible)
      return;
    if (this.AreFilteredElementsPresent)
      CheckScrollPosition();
    CheckRefreshRequest();
    if (rebuildOverTime)
      RebuildOverTime();
  }

  private void HandlerResolutionWasChanged(ResolutionChange e)
  {
    if (!this.IsVisible)
      return;
    this.ReorderElements();
  }

  #endregion // unity event functions

  #region Filter
  public Filter<GalleryElementModel> Filter
  {
    get
    {
      return this._filter;
    }
    set
    {
      // Only the OnFilterChanged subscription moves to the new filter; existing elements are not
      // re-filtered until that filter raises the event or new elements are added.
      if (this._filter == value)
        return;

      if (this._filter != null)
        this._filter.OnFilterChanged -= this.OnFilterChanged;

      this._filter = value;

      if (this._filter != null)
        this._filter.OnFilterChanged += this.OnFilterChanged;
    }
  }
  #endregion // Filter

  #region elements passed the filter
  public Int32 NumberOfFilterPassedElements
  {
    get
    {
      return this.filteredElements.Count;
    }
  }

  public event Action<Int32> OnNumberOfFilterPassedElementsChanged
  {
    add { this.filteredElements.OnCountWasChanged += value; }
    remove { this.filteredElements.OnCountWasChanged -= value; }
  }

  public Boolean HasBeenPassedFilter(GalleryElementModel item)
  {
    if (item == null)
      return false;

    return this.filteredElements.Contains(item.Id);
  }
  #endregion // elements passed the filter

  #region filter managed
  private Boolean DoesPassFilter(GalleryElementModel model)
  {
    if (model == null)
      return false;

    // With no filter, every non-null model passes.
    if (this.Filter == null)
      return true; // Do not filter - show everything

    var result = this.Filter.PassFilter(model);
    return result;
  }

  /// <summary>
  /// Apply filter for one model
  /// </summary>
  /// <returns>true if model passes the filter</returns>
  private Boolean ApplyFilter(GalleryElementModel model)
  {
    if (model == null)
      return false;

    var result = this.DoesPassFilter(model);

    // Models that fail the filter are hidden at once (released and removed from the draw list);
    // models that pass are marked shown.
    if(!result)
    {
      this.HideElement(model);      
      return result;
    }
      
    this.ShowElement(model);

    return result;
  }

  /// <summary>
  /// Apply new filter for all elements
  /// </summary>
  private void OnFilterChanged()
  {
    // The message is updated first so that a filter that now matches nothing shows its no-match
    // text.
    this.scrollView.NoElementsMessage = this.NoElementsMessage;

    foreach (var pair in this.allElements)
      this.ApplyFilter(pair.Value);
  }
  #endregion // filter managed

  #region filtered elements satisfing the filter
  public Int32 FilteredElementsCount
  {
    get
    {
      return this.filteredElements.Count;
    }
  }

  public Boolean AreFilteredElementsPresent
  {
    get
    {
      return this.FilteredElementsCount > 0;
    }
  }

  public Boolean WasFilterApplied
  {
    // True whenever some registered models are hidden; for example, 10 elements with 7 passing
    // gives true, and an empty gallery gives false.
    get { return !(this.FilteredElementsCount == this.allElements.Count); }
  }
  #endregion // filtered elements satisfing the filter

  #region event
  public event Action<GalleryElementModel> OnElementWasAdded;

  public event Action<GalleryElementModel> OnElementWasChanged;

  public event Action<GalleryElementModel> OnElementWillRemoved;
  #endregion // event

  #region public interface
  public void ForEach(Action<GalleryElementModel> action)
  {
    if (action == null)
      return;

    foreach (var pair in this.allElements)
    {
      action(pair.Value);
    }
  }

  public GalleryElementModel Find(String id)
  {
    // Returns null for an empty gallery or an empty id without touching the dictionary.
    if (this.allElements.Count <= 0
      || String.IsNullOrEmpty(id))
      return null;

    GalleryElementModel result = null;
    this.allElements.TryGetValue(id, out result);

    return result;
  }

  public List<GalleryElementModel> FindAll(Predicate<GalleryElementModel> match)
  {
    // Returns null, not an empty list, when the gallery is empty or no predicate is given.
    if (this.allElements.Count <= 0
      || match == null)
      return null;

    var result = new List<GalleryElementModel>();

    foreach (var pair in this.allElements)
    {
      if (match(pair.Value))
        result.Add(pair.Value);
    }

    return result;
  }

  public Boolean AddItem2Gallery(GalleryElementModel model)
  {
    if (model == null)
      return false;

    // A duplicate Id is logged and rejected; the first model stays registered.
    if (this.allElements.ContainsKey(model.Id))
    {
      UnityEngine.Debug.Log("Registered trying to add model twice, id: " + model.Id + ", title: " + model.Title);
      return false;
    }

    // Provisional order is the insertion position (the third model added gets 2) until OrderBy
    // renumbers all models.
    model.Order = this.allElements.Count;
    model.OnDataWasChanged += changes => 
    {
      OnElementWasChanged?.Invoke(model);

      // Only a Kind change can change filter membership and sort position, so only then are the
      // model re-filtered and the draw order rebuilt.
      if (changes.HasInt(GalleryElementModel.ChangesEnum.Kind))
      {
        this.ApplyFilter(model);
        this.ReorderElements();
      }
    };

    this.allElements.Add(model.Id, model);
    // The result reports filter membership, so false is also returned for a model that was
    // registered but is currently hidden.
    var isModelPasseFilter = this.ApplyFilter(model);

    OnElementWasAdded?.Invoke(model);

    return isModelPasseFilter;
  }

  protected void Release()
  {
    foreach (var pair in this.allElements)
      pair.Value.Release();
  }

  public void Clear()
  {
    Debug.Log($"----------------------------------\n clear GalleryScrollView for: {scrollView.FullName()}");
    // The view is cleared while the models still exist so their views can be released, and only
    // then are all collections emptied.
    this.ClearView();
    this.FocusedItem = null;
    allElements.Clear();
    filteredElements.Clear();
    elementsToDraw.Clear();
    selectedItems.Clear();
  }
  
  public void ClearView()
  {
    // Stops any building in progress, releases every model's view and resets the scroll area, but
    // keeps models, filter state and selection.
    this.CancelBuilding?.Invoke();
    this.Release();
    scrollView.scrollPosition.y = 0;
    scrollView.areaHeight = 0;
  }

  public void ShowElement(GalleryElementModel model)
  {
    var id = model.Id;
    if (!this.filteredElements.Contains(id))
      this.filteredElements.Add(id);

    // The refresh is queued and elementsToDraw is cleared, so the next Refresh re-sorts with this
    // model included.
    this.Refresh(true);
    this.elementsToDraw.Clear();

    if (this.FocusedItem == model && this.OnFocusedItemWillShow != null)
      this.OnFocusedItemWillShow(model);
  }

  public void HideElement(GalleryElementModel model)
  {
    this.HideElement(model, true, null);
  }

  public void HideElement(GalleryElementModel model, Boolean deosHideImmediately, Action<Boolean> finishAction)
  {
    // The action given to ActionDisposer reports false to finishAction when there is no model or
    // no view.
    using (var endOfExecutionAction = new ActionDisposer(() =>
    {
      if (model == null
        || model.View == null)
      {
        if (finishAction != null)
          finishAction(false);
      }
    }))
    {

      if (model == null)
        return;

      var id = model.Id;
      if (this.filteredElements.Contains(id))
      {
        this.filteredElements.Remove(id);
        this.elementsToDraw.Remove(model);
      }

      // A hidden element cannot stay selected.
      this.UnSelectItem(model);

      if (this.FocusedItem == model && this.OnFocusedItemWillHide != null)
        this.OnFocusedItemWillHide(model);

      // Elements that are visible on screen can be removed with an animation through View.Delete;
      // off-screen ones are simply released.
      if (this.DoesPresentOnScreen(model))
      {
        if (deosHideImmediately)
        {
          model.Release();
          this.Refresh(queueReqest: true);
        }
        else
        {
          // Release and refresh are chained after the caller's finishAction, so they run when
          // View.Delete invokes the combined callback.
          finishAction += state =>
          {
            model.Release();
            this.Refresh(true);
          };
          model.View.Delete(finishAction);
        }
      }
      else
      {
        model.Release();
      }
    }
  }

  public Boolean RemoveElement(String id)
  {
    var model = this.Find(id);

    return this.RemoveElement(model, false, null);
  }

  public Boolean RemoveElement(GalleryElementModel model)
  {
    return this.RemoveElement(model, false, null);
  }

  public Boolean RemoveElement(GalleryElementModel model, Boolean deosHideImmediately, Action<Boolean> finishAction)
  {
    if (model == null || String.IsNullOrEmpty(model.Id))
      return false;

    // Listeners are notified while the model can still be found with Find.
    this.OnElementWillRemoved?.Invoke(model);
    if (!this.allElements.Remove(model.Id))
      return false;
    
    this.HideElement(model, deosHideImmediately, finishAction);
    return true;
  }


  #endregion
  #region order
  public Int32 Index(String id)
  {
    // Only elements that passed the filter have an index; for any other id the result is -1.
    if (String.IsNullOrEmpty(id)
        || !this.filteredElements.Contains(id))
    {
      return -1;
    }

    Predicate<GalleryElementModel> match = model =>
    {
      return model.Id == id;
    };

    var result = this.Index(match);
    return result;
  }

  public Int32 Index(Predicate<GalleryElementModel> match)
  {
    if (match == null
      || this.filteredElements.Count == 0)
    {
      return -1;
    }

    // Rebuilds the draw order on demand because ShowElement empties it.
    if (this.elementsToDraw.Count == 0)
      this.OrderBy(this.GetComparison(this.SortingType));

    for (Int32 i = 0; i < this.elementsToDraw.Count; ++i)
    {
      if (match(this.elementsToDraw[i]))
        return i;
    }

    return -1;
  }

  public String Id(Int32 index)
  {
    var count = this.elementsToDraw.Count;

    if (index >= 0 && index < count)
      return this.elementsToDraw[index].Id;

    // An index outside the draw list yields String.Empty, not an exception.
    return String.Empty;
  }

  /// <summary>
  /// find id previous to element according to sorting type in qurrent scroll view
  /// with parameter match, could be found a concrete type of element with concrete propetries and behavior
  /// </summary>
  public String PreviuosId(String id, Predicate<GalleryElementModel> match = null)
  {
    if (String.IsNullOrEmpty(id)
        || !this.filteredElements.Contains(id))
    {
      return String.Empty;
    }

    if (this.elementsToDraw.Count == 0)
      this.OrderBy(this.GetComparison(this.SortingType));

    var result = String.Empty;
    var found = false;
    // Walks the draw list backwards: the first hit marks the id, and the next entry that satisfies
    // match is the answer. For order A,B,C,D, PreviuosId("C") gives B, or A if match rejects B;
    // for A it gives String.Empty.
    for (Int32 i = this.elementsToDraw.Count - 1; i >= 0; --i)
    {
      var current = this.elementsToDraw[i];
      if (current.Id != id
        && !found)
        continue;

      if (!found)
      {
        found = true;
        continue;
      }

      if (match == null
        || match(current))
      {
        result = current.Id;
        break;
      }
    }
    
    return result;
  }

  /// <summary>
  /// find id next to element according to sorting type in qurrent scroll view
  /// with parameter match, could be found a concrete type of element with concrete propetries and behavior
  /// </summary>
  public String NextId(String id, Predicate<GalleryElementModel> match = null)
  {
    if (String.IsNullOrEmpty(id)
        || !this.filteredElements.Contains(id))
    {
      return String.Empty;
    }

    if (this.elementsToDraw.Count == 0)
      this.OrderBy(this.GetComparison(this.SortingType));

    var result = String.Empty;
    var found = false;
    // Mirror of PreviuosId scanning forward: for order A,B,C,D, NextId("B") gives C, and
    // NextId("D") gives String.Empty.
    for (Int32 i = 0; i < this.elementsToDraw.Count; ++i)
    {
      var current = this.elementsToDraw[i];
      if (current.Id != id
        && !found)
        continue;

      if (!found)
      {
        found = true;
        continue;
      }

      if (match == null
        || match(current))
      {
        result = current.Id;
        break;
      }
    }

    return result;
  }
  #endregion // order

  #region focus
  public GalleryElementModel FocusedItem
  {
    get
    {
      return _focusedItem;
    }
    set
    {
      // Highlight moves from the old item to the new one, and the change event fires only on a
      // real change; null clears focus.
      if (_focusedItem == value)
        return;

      _focusedItem?.Unhighlight();
      _focusedItem = value;
      _focusedItem?.Highlight();

      this.OnFocusedItemWasChanged?.Invoke(_focusedItem);
    }
  }

  public event Action<GalleryElementModel> OnFocusedItemWasChanged;

  public event Action<GalleryElementModel> OnFocusedItemWillShow;

  public event Action<GalleryElementModel> OnFocusedItemWillHide;

  public Boolean FocusElement(GalleryElementModel model)
  {
    // Focus is set even for a filtered-out model, but centering skips it; the result only reports
    // whether anything is now focused.
    this.FocusedItem = model;
    CenterTheElement(model);
    return this.FocusedItem != null;
  }

  public Boolean FocusElement(String id)
  {
    var result = this.Find(id);
    return FocusElement(result);
  }
  #endregion // focus

  #region  selection
  public NotifyingHashSet<String> SelectedItems
  {
    get
    {
      return selectedItems;
    }
  }


  public void SelectItem(GalleryElementModel item)
  {
    if (item == null)
      return;

    // Non-selectable items are ignored, so selectedItems holds only selectable ids.
    if (!item.IsSelectable)
      return;

    item.Select();
    this.selectedItems.Add(item.Id);
  }

  public void UnSelectItem(GalleryElementModel item)
  {
    if (item == null)
      return;

    if (!item.IsSelectable)
      return;

    item.Unselect();
    this.selectedItems.Remove(item.Id);
  }
  #endregion // selection

  #region sort
  public SortingTypeEnum SortingType
  {
    get
    {
      return _sortingType;
    }
    set
    {
      if (_sortingType == value)
        return;

      _sortingType = value;

      // Re-sorting keeps the current scroll position, then scrolls the focused item back to the
      // centre before listeners hear of the change.
      this.ReorderElements();
      this.CenterTheFocusedItem();

      SortingTypeChanged?.Invoke(_sortingType);
    }
  }

  public event Action<SortingTypeEnum> SortingTypeChanged;

  class NameComparer : IComparer<GalleryElementModel>
  {
    private static NameComparer _instance = null;
    public static NameComparer Instance 
    {
      get 
      {
        if(_instance == null)
        {
          _instance = new NameComparer();
        }
        return _instance;
      }
    }

    public override string ToString()
    {
      return "NameComparer";
    }


    public Int32 Compare(GalleryElementModel x, GalleryElementModel y)
    {
      // Culture-sensitive comparison of Title, so ByName is ascending by title.
      return x.Title.CompareTo(y.Title);
    }
  }

  class DateComparer : IComparer<GalleryElementModel>
  {
    private static DateComparer _instance = null;
    public static DateComparer Instance
    {
      get
      {
        if (_instance == null)
        {
          _instance = new DateComparer();
        }
        return _instance;
      }
    }

    public override string ToString()
    {
      return "DateComparer";
    }


    public Int32 Compare(GalleryElementModel x, GalleryElementModel y)
    {
      // Arguments are reversed, so ByDate puts the newest ModificationDate first.
      return y.ModificationDate.CompareTo(x.ModificationDate);
    }
  }

  private IComparer<GalleryElementModel> GetComparison(SortingTypeEnum sortingType)
  {
    switch (sortingType)
    {
      case SortingTypeEnum.ByName:
        return NameComparer.Instance;

      case SortingTypeEnum.ByDate:
        return DateComparer.Instance;
    }

    // None and any other value fall back to name order.
    return NameComparer.Instance;
  }

  public void ReorderElements()
  {
    this.ReorderElements(scrollView.scrollPosition.y);
  }

  public void ReorderElements(Single scroll)
  {
    this.Sort(this.SortingType);
    this.Refresh(scroll);
  }

  private void Sort(SortingTypeEnum sortingType)
  {
    var comparison = this.GetComparison(sortingType);
    if (comparison == null)
      return;

    // OrderBy appends to elementsToDraw, so the list is emptied first; every other caller only
    // calls OrderBy when the list is already empty.
    elementsToDraw.Clear();
    OrderBy(comparison);
  }

  private void OrderBy(IComparer<GalleryElementModel> comparer)
  {
    if (comparer == null)
      return;

    // Every model gets a fresh Order in sorted position, including hidden ones, but only models
    // that passed the filter enter the draw list.
    var ordered = allElements.Values.ToArray().OrderBy(model => model, comparer);

    Int32 index = 0;
    foreach (var item in ordered)
    {
      item.Order = index++;

      if (this.HasBeenPassedFilter(item))
        elementsToDraw.Add(item);
    }
  }
  #endregion // sort

  #region build & refresh
  public enum SortingTypeEnum
  {
    /// <summary>
    /// Values match the sort combo box item ids used by the screen.
    /// </summary>
    None = -1,
    ByName = 0,
    ByDate = 1
  }

  public event Action RebuildItems;

  public event Action CancelBuilding;

  /// <summary>
  /// Restarts the automatic-rebuild countdown, lets RebuildItems subscribers repopulate the
  /// gallery, then queues a redraw if the view is visible.
  /// </summary>
  public void Rebuild()
  {
    this.ResetRebuildTiming();
    this.RebuildItems?.Invoke();
    if (IsVisible)
      Refresh(true);
  }

  private void ResetRebuildTiming() 
  {
    // With the default interval of 120 the countdown is 240 seconds.
    rebuildCurrentTime = rebuildInterval * rebuildIntervalMultiplyer;
  }

  float rebuildIntervalMultiplyer = 2;


  void RebuildOverTime()
  {
    if (rebuildCurrentTime < 0)
    {
      // Once the countdown is below zero, an inactive application leaves it there, so the rebuild
      // happens on the first frame the application is active again.
      if (!SingletonShared<IUserActivityMonitor>.Instance.IsApplicationActive)
        return;

      Debug.LogFormat("---------------------------------\nrebuild gallery {0}", scrollView.FullName());
      Rebuild();
    }
    else
      rebuildCurrentTime -= Time.deltaTime;
  }

  const float checkScrollInterval = .1f;
  float scrollCurrentTime = 0;
  float previousScrollPosition = -1;
  void CheckScrollPosition()
  {
    // Polls every 0.1 s and re-arranges only when the scroll position has moved at least 2 pixels
    // since the last arrangement, so small jitter does not repaint.
    scrollCurrentTime -= Time.deltaTime;

    if (scrollCurrentTime <= 0)
    {
      scrollCurrentTime = checkScrollInterval;

      if (Math.Abs(previousScrollPosition - scrollView.scrollPosition.y) < 2)
        return;

      previousScrollPosition = scrollView.scrollPosition.y;
      Refresh(false);
    }
  }

  public void CenterTheFocusedItem()
  {
    this.CenterTheElement(this.FocusedItem);
  }

  public void CenterTheElement(GalleryElementModel element)
  {
    // HasBeenPassedFilter returns false for null, so null and hidden elements are ignored.
    if (!this.HasBeenPassedFilter(element))
      return;

    Debug.LogWarning($"center element: -------------------------------\n  {element.Title}");

    var width = (int)this.scrollView.rect.width;
    var spaceBetweenColumn = 0;
    var spaceBetweenRow = HorisontalSpacing;

    // spaceBetweenColumn receives the column count, and dividing the element's index by it gives
    // its row.
    CalculateSpaces(width, out spaceBetweenColumn);

    var numberOfElementsInRow = this.Index(element.Id) / spaceBetweenColumn;

    // Puts the row centre at the viewport centre. For example, index 7 with 3 columns is row 2:
    // 224·2.5 + 12·3 − 600/2 = 296 for a 600-pixel-high view, and negative values clamp to 0.
    var scrollPosition = ItemHeight * (numberOfElementsInRow + .5f) + spaceBetweenRow * (numberOfElementsInRow + 1) -
      this.scrollView.rect.height * .5f;

    scrollPosition = Mathf.Max(scrollPosition, 0);
    this.scrollView.scrollToVertical(scrollPosition);
  }

  bool doesRefreshRequestExist = false;
  float refreshRequestCurrentTime = 0;


  float refreshRequestInterval = .1f;
  /// <summary>
  /// Each call restarts the 0.1 s delay, so a burst of calls (for example, re-filtering many
  /// elements) collapses into one Refresh after the burst ends.
  /// </summary>
  void QueueRefreshRequest()
  {
    if (!this.IsVisible)
      return;

    doesRefreshRequestExist = true;
    refreshRequestCurrentTime = refreshRequestInterval;
  }

  void CheckRefreshRequest()
  {
    if (doesRefreshRequestExist)
    {
      refreshRequestCurrentTime -= Time.deltaTime;
      if (refreshRequestCurrentTime > 0)
        return;

      refreshRequestCurrentTime = refreshRequestInterval;
      Refresh(false);
    }
  }

  public void Refresh(Single scrollPosition)
  {
    // Any direct refresh also cancels a pending queued one.
    doesRefreshRequestExist = false;

    if (!IsVisible)
      return;

    // Refills the draw order if filtering or ShowElement emptied it while models still pass.
    if (this.filteredElements.Count != 0
        && this.elementsToDraw.Count == 0)
    {
      this.OrderBy(this.GetComparison(this.SortingType));
    }

    // Lays out the elements, sizes the scroll area to the grid height, and restores the requested
    // scroll position.
    var heigth = ArrangeElements(scrollPosition, scrollView.rect, this.elementsToDraw);
    scrollView.areaHeight = heigth;

    scrollView.scrollPosition.y = scrollPosition;
    scrollView.refreshRect();
  }

  public void Refresh(Boolean queueReqest = false)
  {
    // false redraws immediately at the current scroll position; true only queues a delayed redraw.
    if(!queueReqest)
    {
      this.Refresh(scrollView.scrollPosition.y);
      return;
    }

    this.QueueRefreshRequest();
  }

  #region arrange
  /// <summary>
  /// Grid layout in pixels: each cell is 241 by 224, with a 12-pixel gap between rows and at the
  /// top.
  /// </summary>
  private const int minHorizontalSpace = 12;
  private const int HorisontalSpacing = 12;
  private const int ItemWidth = 241;
  private const int ItemHeight = 224;

  public Boolean DoesPresentOnScreen(GalleryElementModel model)
  {
    // Elements without a visible view never count as present.
    if (model == null || model.View == null
      || !model.View.IsVisible)
      return false;

    var top = scrollView.scrollPosition.y;
    var bottom = top + scrollView.rect.height;

    var start = model.View.Y;
    var end = start + model.View.Height;

    // Any vertical overlap with the viewport counts, including touching an edge. With the scroll
    // at 100 and a 500-pixel-high view, a view starting at 590 is present.
    var result = !(start > bottom || end < top);
    return result;
  }

  /// <summary>
  /// Returns n+1 horizontal gaps (left margin, gaps between columns, right margin) for n columns,
  /// and n is at least 1. For a width of 1005: n = 993/253 = 3, the remainder 234 adds 234/4 = 58
  /// to each gap for 70, the sum is 723 + 280 = 1003, and the 2 spare pixels go to the outer gaps,
  /// giving [71,70,70,71].
  /// </summary>
  static int[] CalculateSpaces(int width, out int n)
  {
    var minHorizontalSpace = 12;
    var itemWidth = ItemWidth + minHorizontalSpace;

    n = Math.Max(1, (width - minHorizontalSpace) / itemWidth);

    var extraSpace = (width - minHorizontalSpace) % itemWidth;
    if (extraSpace > 0)
      minHorizontalSpace += extraSpace / (n + 1);

    var spaces = new Int32[n + 1];

    for (Int32 i = 0; i < n + 1; ++i)
      spaces[i] = minHorizontalSpace;

    var sumWitdh = ItemWidth * n + minHorizontalSpace * (n + 1);

    var extraSceeneSpace = width - sumWitdh;
    var middle = spaces.Length / 2;
    var idx = middle + spaces.Length % 2;
    var isEven = spaces.Length % 2 == 0;

    // Spare pixels are spread symmetrically from the outer gaps inward, one pair at a time. With
    // an odd number of gaps, the middle gap takes single pixels; the spare count equals the
    // leftover remainder modulo n+1.
    for (Int32 i = 0; extraSceeneSpace >= 2; )
    {
      if (i == idx - 1 && !isEven)
      {
        spaces[i]++;
        extraSceeneSpace--;
      }
      else
      {
        spaces[i]++;
        spaces[spaces.Length - i - 1]++;
        extraSceeneSpace -= 2;
      }

      ++i;
      if (i > idx - 1)
        i = 0;
    }

    // A final odd pixel goes to the gap just left of centre.
    if (extraSceeneSpace != 0)
    {
      spaces[idx - 1]++;
    }

    return spaces;
  }

  /// <summary>
  /// Places elements row-major in draw order, repaints those overlapping the viewport, releases the
  /// rest, and returns the total content height.
  /// </summary>
  private static float ArrangeElements(float scrollPosition, Rect rect, ICollection<GalleryElementModel> elements)
  {
    if (elements == null
      || elements.Count == 0)
      return 0;

    var width = (Int32)rect.width;

    int spaceBetweenRow = HorisontalSpacing;
    var itemHeight = ItemHeight;
    var spaces = CalculateSpaces(width, out int spaceBetweenColumn);

    // Rows are rounded up; for example, 7 elements in 3 columns give 3 rows and a height of 224·3
    // + 12·4 = 720.
    var numberOfItemRows = elements.Count / spaceBetweenColumn;

    if (elements.Count % spaceBetweenColumn > 0) numberOfItemRows++;

    var areaHeight = itemHeight * numberOfItemRows + spaceBetweenRow * (numberOfItemRows + 1);

    var viewPotrTop = scrollPosition;
    var viewPotrBott = scrollPosition + rect.height;

    var delta = viewPotrBott - areaHeight;
    // When the viewport reaches more than a pixel past the content, its bottom is clamped to the
    // content height.
    if (delta > 1)
      viewPotrBott -= delta;

    var index = 0;
    foreach (var element in elements)
    {
      int row = index / spaceBetweenColumn;

      var x = xOfColumn(index % spaceBetweenColumn, spaces);
      var y = yOfRow(row);

      var modelTop = y;
      var modelBott = modelTop + ItemHeight;

      // Elements entirely above or below the viewport are released so their views are not kept
      // around.
      if (modelBott < viewPotrTop || modelTop > viewPotrBott)
        element.Release();
      else
      {
        element.Repaint(x, y);
      }

      index++;
    }

    return areaHeight;
  }

  private static Single xOfColumn(Int32 column, int[] spaces)
  {
    // The left margin is added in as well. With gaps [69,70,69,69], column 0 is at 69, column 1 at
    // 241 + 139 = 380, and column 2 at 482 + 208 = 690.
    var x = column * ItemWidth;

    for (Int32 i = 0; i <= column; ++i)
    {
      x += spaces[i];
    }

    return x;
  }

  private static Single yOfRow(Int32 row)
  {
    // Each row starts after a 12-pixel top gap, so row 0 is at 12 and row 1 at 248.
    return row * (ItemHeight + HorisontalSpacing) + HorisontalSpacing;
  }
  #endregion // arrange
  #endregion // build & refresh
}
}
