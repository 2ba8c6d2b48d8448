using System;
using System.Collections.Generic;
using vim;
using static ralveto.Project;
using input2;
using ralveto;

/// <summary>
/// Contract for one sheet-view mode: which toolbars, overlays and pins it shows, plus its gesture
/// handlers and history/next-prev button refresh hooks.
/// </summary>
#if ISHEETMODE_REPEAT // repeat of ISheetMode in iControls.cs (the fuller copy; it takes GetMouseOverUiHandler from here)
public interface ISheetMode
{
    public void Exit();
    public bool CanCreateIssueFromThisMode { get; }
    public bool IsVisible => true;

    public IGetEventedProperty<bool> IsTopToolbarVisible { get; }
    public IGetEventedProperty<bool> IsSecondTopToolbarVisible { get; }
    public IGetEventedProperty<bool> IsBottomToolbarVisible { get; }
    public IGetEventedProperty<bool> IsCompareControlsCouldBeVisible { get; }
    public IGetEventedProperty<bool> IsGesturesActive { get; }
    public IGetEventedProperty<bool> IsViewportsVisible { get; }
    public IGetEventedProperty<bool> IsLinksVisible { get; }
    public IGetEventedProperty<bool> IsIssuesVisible { get; }
    public IGetEventedProperty<SheetIssuePins.Mode> IssuesShieldsMode { get; }

    public IGetEventedProperty<bool> Is3wayToggleVisible { get; }
    public IGetEventedProperty<bool> IsClusterRadiusSliderVisible { get; }
    public IGetEventedProperty<bool> IsHalftoneAllowed { get; }
    public IGetEventedProperty<bool> IsShowIssuesIdAllowed { get; }

    public IGetEventedProperty<bool> ShowUserPosition { get; }

    public void RefreshNextPrevState(bool nextInteractable, bool prevInteractable);
    public void RefreshHistoryBackForward(
        bool backInteractable,
        bool forwardInteractable,
        string backTitle,
        string forwardTitle,
        string backTooltip,
        string forwardTooltip);
    public List<IGestureHandler2> GetGestureHandlers();
    public IGestureHandler2 GetMouseOverUiHandler(params IGestureHandler2[] topLevelBlockers);
}
#endif

/// <summary>
/// Base for sheet view modes. Holds the shared sheet state, the evented visibility flags the view
/// listens to, and the margin math that keeps the sheet clear of toolbars.
/// </summary>
public abstract class SheetModeBase : ISheetMode, ISheetViewMargins, IConsumer
{
    public MarkupsData markupsData { get; private set; }
    /// <summary>
    /// Markups drawn over a texture (an issue comment preview) rather than over the sheet itself;
    /// never holds a null pack.
    /// </summary>
    public class IssueCommentMarkupsData
    {
        public bool IsVisible;
        public markup.IMarkupsPack markups = new markup.EmptyMarkupsPack();
        public MarkerComponent issue;
        public vim.Marker.Comment comment;
        public void Clear()
        {
            IsVisible = false;
            markups = new markup.EmptyMarkupsPack();
            comment = null;
            issue = null;
        }
        /// <summary>
        /// A null argument is stored as an empty pack, so readers never have to null-check markups.
        /// </summary>
        public void SetMarkups(markup.IMarkupsPack markups=null)
        {
            if (markups == null)
            {
                this.markups = new markup.EmptyMarkupsPack();
            }
            else
            {
                this.markups = markups;
            }
        }
    }
    public class MarkupsData
    {
        public SheetMarkupsData markupsOverSheet { get; private set; }
        public IssueCommentMarkupsData markupsOverTexture { get; private set; }
        public MarkupsData()
        {
            markupsOverSheet = new SheetMarkupsData();
            markupsOverTexture = new IssueCommentMarkupsData();
        }
        public void Clear()
        {
            markupsOverSheet.Clear();
            markupsOverTexture.Clear();
        }
    }
    public event Action OnBottomToolbarChanged;
    public event Action OnMarkupsChanged;
    protected void CallOnBottomToolbarChanged()
    {
        OnBottomToolbarChanged?.Invoke();
    }
    protected void CallOnMarkupsChanged()
    {
        OnMarkupsChanged?.Invoke();
    }

    protected SheetFullscreenLogic.SharedData shared;
    protected Markers2 markers2 { get { return Markers2.Instance; } }
    protected GUIMarkers guiMarkers { get { return IssueTrackerScreen.guiMarkers; } }
    protected GUIMarkersList6 markersList { get { return IssueTrackerScreen.markersList; } }
    protected ToggleIssueModes issueModes { get { return IssueTrackerScreen.issueModes; } }

    public virtual void Activate() { }
    public abstract void Exit();
    public abstract bool CanCreateIssueFromThisMode { get; }
    public virtual bool IsVisible => true;

    protected ralveto.Project.Sheet sheetDocument
    {
        get { return shared.SheetDoc; }
    }

    protected SheetFullViewScreen view { get { return shared.view; } }
    public SheetModeBase(SheetFullscreenLogic.SharedData shared)
    {
        this.shared = shared;
        markupsData = new SheetModeBase.MarkupsData();
    }

    /// <summary>
    /// Unsubscribes first so a repeated Subscribe never attaches a handler twice.
    /// </summary>
    protected virtual void Subscribe()
    {
        Unsubscribe();
        // Only the two top toolbars affect the top margin, so only they trigger a margin refresh.
        IsTopToolbarVisible.OnChanged += HandleSheetViewportMarginsChanged;
        IsSecondTopToolbarVisible.OnChanged += HandleSheetViewportMarginsChanged;
    }
    protected virtual void Unsubscribe()
    {
        IsTopToolbarVisible.OnChanged -= HandleSheetViewportMarginsChanged;
        IsSecondTopToolbarVisible.OnChanged -= HandleSheetViewportMarginsChanged;
    }

    public virtual void RefreshNextPrevState(bool nextInteractable, bool prevInteractable) { }
    public virtual void RefreshHistoryBackForward(bool backInteractable, bool forwardInteractable, string backTitle, string forwardTitle, string backTooltip, string forwardTooltip) { }

    public virtual bool Persistent => false;
    public virtual bool CloseIssueTrackerWhenEnteringThisMode => false;

    public virtual List<IGestureHandler2> GetGestureHandlers()
    {
        return new List<IGestureHandler2>();
    }

    public virtual IGestureHandler2 GetMouseOverUiHandler(params IGestureHandler2[] topLevelBlockers)
    {
        return null;
    }

    protected readonly EventedProperty<bool> isTopToolbarVisible = new EventedProperty<bool>();
    protected readonly EventedProperty<bool> isSecondTopToolbarVisible = new EventedProperty<bool>();
    protected readonly EventedProperty<bool> isBottomToolbarVisible = new EventedProperty<bool>();
    protected readonly EventedProperty<bool> isCompareControlsCouldBeVisible = new EventedProperty<bool>();
    protected readonly EventedProperty<bool> isGesturesActive = new EventedProperty<bool>();
    protected readonly EventedProperty<bool> isViewportsVisible = new EventedProperty<bool>();
    protected readonly EventedProperty<bool> isLinksVisible = new EventedProperty<bool>();
    protected readonly EventedProperty<bool> isIssuesVisible = new EventedProperty<bool>();
    protected EventedProperty<SheetIssuePins.Mode> issuesShieldsMode = new EventedProperty<SheetIssuePins.Mode>(SheetIssuePins.Mode.SHOW_ALL);

    protected EventedProperty<bool> is3WayToggleVisible = new EventedProperty<bool>();
    protected EventedProperty<bool> isClusterRadiusSliderVisible = new EventedProperty<bool>();
    protected EventedProperty<bool> isHalftoneAllowed = new EventedProperty<bool>();
    protected EventedProperty<bool> isShowIssueIdsAllowed = new EventedProperty<bool>();

    protected readonly EventedProperty<bool> showUserPosition = new EventedProperty<bool>();

    public IGetEventedProperty<bool> IsTopToolbarVisible => isTopToolbarVisible;
    public IGetEventedProperty<bool> IsSecondTopToolbarVisible => isSecondTopToolbarVisible;
    public IGetEventedProperty<bool> IsBottomToolbarVisible => isBottomToolbarVisible;
    public IGetEventedProperty<bool> IsCompareControlsCouldBeVisible => isCompareControlsCouldBeVisible;
    public IGetEventedProperty<bool> IsGesturesActive => isGesturesActive;
    public IGetEventedProperty<bool> IsViewportsVisible => isViewportsVisible;
    public IGetEventedProperty<bool> IsLinksVisible => isLinksVisible;
    public IGetEventedProperty<bool> IsIssuesVisible => isIssuesVisible;
    public IGetEventedProperty<SheetIssuePins.Mode> IssuesShieldsMode => issuesShieldsMode;

    public IGetEventedProperty<bool> Is3wayToggleVisible => is3WayToggleVisible;
    public IGetEventedProperty<bool> IsClusterRadiusSliderVisible => isClusterRadiusSliderVisible;
    public IGetEventedProperty<bool> IsHalftoneAllowed => isHalftoneAllowed;
    public IGetEventedProperty<bool> IsShowIssuesIdAllowed => isShowIssueIdsAllowed;

    IGetEventedProperty<bool> ISheetMode.ShowUserPosition => showUserPosition;

    /// <summary>
    /// Normal-mode rule: links and issue pins are shown whenever the filter is anything but All,
    /// and viewports follow the overlays setting.
    /// </summary>
    protected void RefreshVisibilityAsNormalMode()
    {
        var markupsVisible = shared.Pyre2dModeProp.Value != MarkupsFilterMode.All;
        
        var issueShieldsMode = SheetIssuePins.GetIssuesShieldsModeInNormalSheetMode(shared.Pyre2dModeProp.Value);

        isViewportsVisible.Value = shared.SettingsOverlaysVisibleProp.Value;
        isLinksVisible.Value = markupsVisible;
        isIssuesVisible.Value = markupsVisible;
        issuesShieldsMode.Value = issueShieldsMode;
    }

    /// <summary>
    /// Issue-tracker rule: links and pins only in the INDIVIDUAL issue mode; viewports hide while a
    /// comment's texture markups are visible.
    /// </summary>
    protected void RefreshVisibilityAsIssueTrackerMode()
    {
        var itmIsVisible = issueModes.current == eToggleIssueMode.INDIVIDUAL;
        bool showViewports = !markupsData.markupsOverTexture.IsVisible && shared.SettingsOverlaysVisibleProp.Value;
        bool showLinks = itmIsVisible;
        bool showIssuePins = itmIsVisible;
        var issuePinMode = shared.ShowIssueBubblesIn2DProp.Value ? SheetIssuePins.Mode.ONLY_NON_OVERDAW : SheetIssuePins.Mode.SHOW_ALL;

        isViewportsVisible.Value = showViewports;
        isLinksVisible.Value = showLinks;
        isIssuesVisible.Value = showIssuePins;
        issuesShieldsMode.Value = issuePinMode;
    }

    /// <summary>
    /// While the large marker preview is open, zoom and fit act on the preview instead of the
    /// sheet.
    /// </summary>
    public void ZoomInHandler()
    {
        if (view.markerLargePreview.Visible)
        {
            view.markerLargePreview.ZoomIn();
            return;
        }
        view.ZoomIn();
    }
    public void ZoomOutHandler()
    {
        if (view.markerLargePreview.Visible)
        {
            view.markerLargePreview.ZoomOut();
            return;
        }
        view.ZoomOut();
    }
    public void FitHandler()
    {
        if (view.markerLargePreview.Visible)
        {
            view.markerLargePreview.Fit(GetFitRect());
            return;
        }
        view.Fit();
    }

    /// <summary>
    /// The bottom margin is zero when the bottom toolbar is hidden, otherwise the current bottom
    /// toolbar height.
    /// </summary>
    private int bottomViewOffset
    {
        get 
        {
            if (!IsBottomToolbarVisible.Value)
                return 0;

            return MainBottomToolbarExpanderer.Instance.BottomToolbarHeight;
        }
    }
    public virtual int rightViewOffset
    {
        get { return 0; }
    }

    /// <summary>
    /// A base 33 px, plus 48 px for each visible top toolbar; for example, both toolbars shown
    /// gives 33 + 48 + 48 = 129.
    /// </summary>
    public virtual int topViewOffset
    {
        get
        {
            int offset = 33;
            if (IsTopToolbarVisible.Value)
                offset += 48;
            if (IsSecondTopToolbarVisible.Value)
                offset += 48;
            return offset;
        }
    }

    public virtual UnityEngine.Rect GetFitRect()
    {
        return aux.UnityHelpersShared.GetScreenWithMarginsApplied(GetMargins());
    }

    /// <summary>
    /// RectOffset order is left, right, top, bottom; the left margin is always 0 here.
    /// </summary>
    public virtual UnityEngine.RectOffset GetMargins()
    {
        return new UnityEngine.RectOffset(0, rightViewOffset, topViewOffset, bottomViewOffset);
    }

    /// <summary>
    /// The bool argument is ignored; margins are recomputed from all current flags.
    /// </summary>
    protected void HandleSheetViewportMarginsChanged(bool value)
    {
        view.SetSheetViewMargins(GetMargins());
    }

    protected IssueTrackerScreen issueTracker { get { return IssueTrackerScreen.Instance; } }

    public virtual void SetImageRect(UnityEngine.Rect rect) { }

    public virtual void RefreshMarkupsOnVisibleMarkersChanged() { }
    public virtual void Consume(IReusableData inputData){}
    public virtual void Fill(Input2Log log){}

    public virtual bool OverrideGoToIssueTrackerMode(eToggleIssueMode? issueMode)
    {
        return false;
    }

    /// <summary>
    /// Returns false with NORMAL as a placeholder; only modes that map to an open-data mode return
    /// true.
    /// </summary>
    public virtual bool HasModeType(out SheetOpenData.Mode mode)
    {
        mode = SheetOpenData.Mode.NORMAL;
        return false;
    }
    
    
    public virtual void HandlePermissionsChanged()
    {
    }

    public virtual void HandleSheetReload()
    {
    }
    
    public virtual bool IsOverridingChangeBehaviour()
    {
        return false;
    }
}
