/*
 * Base for virtualized list and tree views inside a scroll view: only nodes near the visible area
 * get views, and subclasses place them in RefreshNodes(minY, maxY). A doesNeedRefresh flag
 * triggers a refresh that lays out nodes, resizes the content and releases views not stamped this
 * frame. The flag is set by FireRefreshRequest, by periodic scroll sampling in LateUpdate, or by
 * size changes. Scrolling is expressed as TopOffset, in pixels from the content top, and an index
 * queued for top or center alignment is consumed by the next refresh. Keyboard input and focus
 * come through a UINavigationController wired in Start.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections;
using input2;
using aux;
using System;

/// <summary>
/// class is responsible for list/tree pagination and container-children manipulation
/// </summary>
[RequireComponent(typeof(RectTransform))]
[RequireComponent(typeof(Selectable))]
public abstract class CollectionController : UIBehaviour
{
    [NonSerialized]
    protected RectTransform holder;
    [NonSerialized]
    Selectable focusHandler;

    [SerializeField]
    float minScrollSensitivity = 35;

    [Header("Scroll settings")]
    [SerializeField]
    MyScroll scrollView;
    [SerializeField]
    RectTransformChangeNotifier dimentionsChangeNotifier;
    /// <summary>
    /// Counts down between scroll samples; see WasScrollChanged.
    /// </summary>
    float scrollCurrentTime;
    [Space]
    [SerializeField]
    protected int extraRowsCount = 2; //additional elements that will be rendered to prevent blinking, min count (is not equal) is 1
    [SerializeField]
    protected float updateInterval = 0.2f; //interval (in seconds) to improve scroll speed

    /// <summary>
    /// Last sampled normalized scroll position. -1 lies outside 0..1, so the first sample always
    /// counts as a change.
    /// </summary>
    float lastUpdatePosition = -1;
    /// <summary>
    /// Extra pixels rendered beyond the view. Start recomputes it as extraRowsCount * elemHeight,
    /// e.g. 2 * 48 = 96.
    /// </summary>
    float heightGap = 100;
    [Space]
    [SerializeField]
    protected float elemHeight = 48;

    [Header("Node prefab settings")]
    [SerializeField]
    protected NodeViewBuilder nodeViewBuilder;

    [Header("Keyboard navigation")]
    [SerializeField]
    protected KeyCode upKey = KeyCode.UpArrow;
    [SerializeField]
    protected KeyCode downKey = KeyCode.DownArrow;
    [SerializeField]
    protected KeyCode centerKey = KeyCode.Space;

    protected enum ScrollChangingDirectionEnum
    {
        None,
        Up,
        Down,
    }

    [Header("Model settings")]
    [SerializeField]
    bool doesNeedRefresh;

    /// <summary>
    /// refreshes the nodes in the displayable range and returns the content height
    /// </summary>
    /// <param name="minY">min displayable Y, extended by heightGap to hide a node in critical cases (resizing)</param>
    /// <param name="maxY">max displayable Y, extended by heightGap to hide a node in critical cases (resizing)</param>
    protected abstract float RefreshNodes(float minY, float maxY);

    readonly UINavigationController _navigationController = new UINavigationController();
    public UINavigationController NavigationController => _navigationController;

    public bool IsVisible
    {
        get { return UIHelper.IsVisible(holder); }
    }

    public virtual void ResetController()
    {
        ResetCaches();
        ResetView();
        ReleaseNodes();
    }

    protected virtual void ResetView()
    {
        ResetTopAndCenteredIndexes();
    }

    /// <summary>
    /// can be called from "Initialize"
    /// </summary>
    protected void ResetScroll()
    {
        TopOffset = 0;
        ContentHolder.anchoredPosition = Vector2.zero;
        ContentHolder.sizeDelta = Vector2.zero;
    }

    /// <summary>
    /// Puts the element's top at the view top, e.g. index 5 with 48-pixel rows gives TopOffset 240,
    /// then requests a refresh.
    /// </summary>
    public void ShowElement(int indx)
    {
        float Y = CalculateScrollPosition(indx);
        TopOffset = Y;

        FireRefreshRequest();
    }

    public void ShowElementWithDelay(int indx)
    {
        StartCoroutine(ShowElementCrt(indx));
    }

    IEnumerator ShowElementCrt(int indx)
    {
        yield return null;
        ShowElement(indx);
    }

    float CalculateScrollPosition(int indx)
    {
        return indx * elemHeight;
    }

    /// <summary>
    /// Runs when the view's dimensions change. If the content below TopOffset is shorter than the
    /// viewport, TopOffset is pulled back so the content bottom meets the viewport bottom. Example:
    /// content 1000, viewport 400, TopOffset 800 leaves 200 &lt; 400, so TopOffset becomes 600.
    /// </summary>
    void NormilizeTopOffset()
    {
        bool isCritical = ContentHolder.rect.height - TopOffset < Viewport.rect.height;
        if (isCritical)
        {
            TopOffset = ContentHolder.rect.height - Viewport.rect.height;
        }

        FireRefreshRequest();
    }

    public float TopOffset
    {
        get
        {
            return UIHelperShared.TopOffset(scrollView, Viewport);
        }
        set
        {
            if (Mathf.Approximately(TopOffset, value))
                return;

            UIHelperShared.SetTopOffset(scrollView, Viewport, value);
        }
    }

    protected RectTransform ContentHolder
    {
        get { return scrollView.content; }
    }

    protected RectTransform Viewport
    {
        get { return scrollView.viewport; }
    }

    public float ViewHeight
    {
        get { return Viewport.rect.height; }
    }

    /// <summary>
    /// Updates nodes view
    /// </summary>
    protected virtual void Refresh()
    {
        // Order matters: NodeView.Refresh stamps each placed view with the current frame, so
        // releasing after RefreshNodes removes exactly the views that were not placed this time.
        RefreshNodes();
        ReleaseObsoleteNodes();
    }

    /// <summary>
    /// Updates nodes view
    /// does not release cached nodes
    /// indexes depend on opened (and not filtered nodes) and "TopOffset" property
    /// should be used instead of "Refresh" method for fast modifications
    /// </summary>
    protected virtual void RefreshNodes()
    {
        if (!doesNeedRefresh)
            return; //noting to refresh

        doesNeedRefresh = false;
        // A queued top index wins over a center index; -1 means none is queued.
        int index = IndexOfElementThatWillBePlacedInTopNextRefresh != -1
            ? IndexOfElementThatWillBePlacedInTopNextRefresh
            : IndexOfElementThatWillBePlacedInCenterNextRefresh;

        //normalized scroll position in pixels during refresh
        float tgtPosition = index != -1 ? CalculateScrollPosition(index) : TopOffset;

        //max displayable Y
        float maxExtraY = index != -1 ? ViewHeight + heightGap : heightGap;

        //min displayable Y
        float minheightGapY = ViewHeight + heightGap;

        // Window of node Y to refresh. With a queued index it spans a full view plus gap on both
        // sides of the target; otherwise it runs from one gap above TopOffset to a view plus gap
        // below. Example: ViewHeight 400, gap 96, center index 10 with 48-pixel rows gives target
        // 480 and range -16..976, and TopOffset then becomes 480 - 200 = 280.
        float minY = tgtPosition - maxExtraY;
        float maxY = tgtPosition + minheightGapY;

        //refreshed Content height
        float locationY = RefreshNodes(minY, maxY); //in pixels
        ContentHolder.sizeDelta = new Vector2(ContentHolder.sizeDelta.x, locationY);

        // Consumes the queued index so the alignment is applied only once.
        if (index != -1)
        {
            TopOffset = IndexOfElementThatWillBePlacedInTopNextRefresh != -1
                ? tgtPosition
                : tgtPosition - ViewHeight * 0.5f;
            ResetTopAndCenteredIndexes();
        }

        // If the content is now shorter than the target position, scrolls to show the last
        // view-height of content and requests another refresh.
        if (ContentHolder.sizeDelta.y < tgtPosition)
        {
            TopOffset = locationY - ViewHeight;
            FireRefreshRequest();
        }
    }

    /// <summary>
    /// depends on TopOffset
    /// </summary>
    /// <param name="rect">the object's rectangle</param>
    /// <param name="offset">difference between view's edge and object upper or lower edge</param>
    /// <returns>is view completely in the rendered area</returns>
    protected static bool IsViewInRenderedArea(RectTransform rect, float topEdge, float bottomEdge, out float offset)
    {
        // Content Y grows downward while anchoredPosition.y is negative, hence the sign flip.
        // offset is negative when the view sticks out above and positive when it sticks out below.
        // Example: top 500, height 48, edges 0..400 gives offset 548 - 400 = 148. A view
        // overflowing both edges reports only its top overflow.
        offset = 0;
        if (rect == null)
            return false;

        float viewTop = -rect.anchoredPosition.y;
        float viewBottom = viewTop + rect.sizeDelta.y;
        bool isVisible = viewTop >= topEdge && viewBottom <= bottomEdge;
        if (!isVisible)
        {
            if (viewTop < topEdge)
            {
                offset = viewTop - topEdge;
                return isVisible;
            }
            if (viewBottom > bottomEdge)
                offset = viewBottom - bottomEdge;
        }

        return isVisible;
    }

    /// <summary>
    /// Scrolls by the overflow from IsViewInRenderedArea, so the node's overflowing edge lines up
    /// with the view edge; in the example there, TopOffset rises by 148.
    /// </summary>
    protected virtual void PlaceViewInVisibleArea(NodeView nodeView, bool isForwardScrolling)
    {
        if (nodeView == null)
            return;

        //where additional node renders
        float topDelta = 0;
        float botDelta = 0;

        float topEdge = TopOffset + topDelta;
        float bottomEdge = TopOffset + ViewHeight - botDelta;

        //distancte from the rendered area
        RectTransform rect = nodeView.rect;
        float offset = 0;
        bool isVisible = IsViewInRenderedArea(rect, topEdge, bottomEdge, out offset);
        if (!isVisible)
            TopOffset = TopOffset + offset;
    }

    public void FireRefreshRequest()
    {
        doesNeedRefresh = true;
    }

    public event Action OnFocused;
    protected override void Awake()
    {
        focusHandler = GetComponent<Selectable>();
        NavigationController.logName = this.FullName();
        holder = transform as RectTransform;
    }

    /// <summary>
    /// heightGap depends on serialized values, so it is set here. Dimension changes route to
    /// NormilizeTopOffset, and scroll-view activity focuses the collection.
    /// </summary>
    protected override void Start()
    {
        heightGap = extraRowsCount * elemHeight;

        scrollView.scrollSensitivity = minScrollSensitivity;
        scrollView.act += FocusCollection;
        NavigationController.IsActiveExternal = IsFocused;
        NavigationController.OnKeyWasPressed += OnKeyPressedHandler;
        NavigationController.OnUpDownArrowPressed += OnUpDownArrowPressedHandler;

        dimentionsChangeNotifier.OnDimensionsChanged += NormilizeTopOffset;
    }

    /// <summary>
    /// Does nothing while the holder is hidden, so hidden collections neither sample scrolling nor
    /// refresh.
    /// </summary>
    protected virtual void LateUpdate()
    {
        if (IsVisible == false)
            return;

        LateUpdateImpl();

        ScrollChangingDirectionEnum did = WasScrollChanged(Time.deltaTime);
        doesNeedRefresh |= did != ScrollChangingDirectionEnum.None;

        if (doesNeedRefresh)
            Refresh();
    }

    /// <summary>
    /// Samples at most once per updateInterval seconds. On a change it clamps the normalized
    /// position into 0..1 and records it; otherwise lastUpdatePosition is left as it was. Returns
    /// Down only when the position rose with a bottom-to-top scrollbar, and Up for any other
    /// change; LateUpdate checks only against None.
    /// </summary>
    ScrollChangingDirectionEnum WasScrollChanged(float delta)
    {
        scrollCurrentTime -= delta;
        if (scrollCurrentTime > 0)
            return ScrollChangingDirectionEnum.None;

        scrollCurrentTime = updateInterval;
        float location = scrollView.verticalNormalizedPosition;
        float locationDelta = lastUpdatePosition - location;

        //have not scrolled
        if (Mathf.Approximately(locationDelta, 0))
            return ScrollChangingDirectionEnum.None;

        scrollView.verticalNormalizedPosition = Mathf.Clamp01(location);
        lastUpdatePosition = scrollView.verticalNormalizedPosition;

        //scroll position changed
        Scrollbar.Direction dir = scrollView.verticalScrollbar.direction;
        return locationDelta < 0 && dir == Scrollbar.Direction.BottomToTop
            ? ScrollChangingDirectionEnum.Down
            : ScrollChangingDirectionEnum.Up;
    }

    protected abstract void LateUpdateImpl();

    public void FocusCollection()
    {
        FocusCollection(focusHandler);
    }

    /// <summary>
    /// Selects the handler's object unless the event system is already in the middle of a
    /// selection. OnFocused fires either way.
    /// </summary>
    protected void FocusCollection(Selectable focusHandler)
    {
        if (EventSystem.current != null && EventSystem.current.alreadySelecting == false)
            EventSystem.current.SetSelectedGameObject(focusHandler != null ? focusHandler.gameObject : null);

        OnFocused?.Invoke();
    }

    protected abstract int IndexOfElementThatWillBePlacedInTopNextRefresh { get; }
    protected abstract int IndexOfElementThatWillBePlacedInCenterNextRefresh { get; }
    protected abstract void ResetTopAndCenteredIndexes();

    protected abstract void ReleaseNodes();
    protected abstract void ReleaseObsoleteNodes();
    protected abstract void ResetCaches();

    protected virtual void OnKeyPressedHandler(IReusableData inputData) { }

    protected virtual void OnUpDownArrowPressedHandler(bool isDown, IReusableData inputData) { }

    /// <summary>
    /// Keys count only while the collection is visible, no input field has had focus in the last
    /// two frames, and focus is inside this holder.
    /// </summary>
    protected virtual bool IsFocused()
    {
        return IsVisible && UIHelperShared.IsSomeInputFieldFocusedLastTwoFrames==false && 
            UIHelper.IsElementInChildrenFocused(holder);
    }

    public virtual void OnViewDidAppear()
    {
        FocusCollection();
    }
}
