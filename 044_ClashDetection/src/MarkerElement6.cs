/*
 * Item model for one marker row in a virtualized list. It keeps the selection, mode, highlight and
 * height while the pooled view is absent. `Create` spawns a view, wires its events and pushes the
 * stored state into it through `RefreshView`. `Release` unhooks the view and returns it to the
 * pool, so one model can be shown and hidden many times. The mode (`State`) decides, from the
 * marker's permissions, whether the row may be selected, and every height change raises
 * `OnHeightChanged` so the list can re-layout.
 */
using UnityEngine;

using aux;

public class MarkerElement6 : ui6.IDrawableCustomHeight, ui6.IFilterable, ui6.IHasToggleState
{
    /// <summary>
    /// Fixed part of the row height; the measured caption height is added to it.
    /// </summary>
    public const int HeightWithoutCaption = 100;

    public event System.Action<MarkerElement6> onAreaClicked;
    public event System.Action<MarkerElement6> onAreaSelectShiftClicked;
    public event System.Action<MarkerElement6> onAreaDoubleClicked;
    public event System.Action OnSelectedItemClicked;
    public event System.Action OnHeightChanged;
    public event System.Action OnCheckboxClicked;

    bool hasSavedAttaches;

    MarkerElementView6 view;
    MarkerElementView6 prefab;

    /// <summary>
    /// Numbering starts at 1, so `default(State)` (0) is not a named member.
    /// </summary>
    public enum State
    {
        NORMAL = 1,
        EXPORT,
        DELETE,
        MULTI_EDIT,
        METATAG,
        SELECT_OBJECTS,
        GENERATE_QR_CODES,
    }

    public MarkerComponent markerComponent { get; private set; }
    public bool isSelected { get; private set; }
    public bool IsToggled => isSelected;
    /// <summary>
    /// Inverted flag: it is true when the marker does not pass the filter.
    /// </summary>
    public bool isFiltered { get; set; }

    public float height { get; set; }
    public bool IsViewExist => view != null;
    public bool isClashGroupOpened { get; private set; }
    public bool IsHighlighted { get; private set; }

    public State curState = State.NORMAL;
    public bool canSelect = true;

    /// <summary>
    /// No view is created here. The saved-attachment flag comes from the stash by GUID, and the
    /// final `RefreshState` call resets the row to NORMAL with no selection.
    /// </summary>
    public MarkerElement6(MarkerComponent comp, MarkerElementView6 prefab)
    {
        this.prefab = prefab;

        var stash = LSingleton<MarkersStash>.Instance;
        SetHasSavedAttaches(stash.HasAttachment(comp.data.GUID));

        Refresh(comp);
        RefreshState(State.NORMAL, false);
    }

    /// <summary>
    /// Re-applies the current mode, so `canSelect` is computed again against the new marker data.
    /// </summary>
    public void Refresh(MarkerComponent comp)
    {
        markerComponent = comp;
        RefreshState(curState, isSelected);

        isFiltered = !comp.IsPassedFilter.Value;

        //высота
        RefreshHeight();

        RefreshView();
    }

    public void SetIsSelected(bool value)
    {
        // A row that is not selectable can never become selected.
        value &= canSelect;
        isSelected = value;
        if (this.IsViewExist)
        {
            view.RefreshSelectedState(curState, isSelected, canSelect);
        }
    }

    public void SetHasSavedAttaches(bool hasAttaches)
    {
        this.hasSavedAttaches = hasAttaches;
        if (this.IsViewExist)
        {
            view.SetHasSavedAttaches(hasAttaches);
        }
    }

    public void RefreshLocalization()
    {
        RefreshView();
    }

    public bool IsSelected() => isSelected;

    /// <summary>
    /// NORMAL always clears the selection. METATAG, DELETE and MULTI_EDIT derive `canSelect` from
    /// permissions, and every other mode allows selection. For example, DELETE with select=true but
    /// without the `DeleteMarker` permission leaves the row unselected.
    /// </summary>
    public void RefreshState(MarkerElement6.State t, bool select = false)
    {
        if (t == State.NORMAL)
        {
            select = false;
        }

        curState = t;
        isSelected = select;

        switch (t)
        {
            case State.METATAG:
                canSelect = CanСhangeMetadata();
                break;
            case State.DELETE:
                canSelect = CanDelete();
                break;
            case State.MULTI_EDIT:
                canSelect = CanMultiSelect();
                break;
            default:
                canSelect = true;
                break;
        }

        if (!canSelect)
        {
            isSelected = false;
        }

        if (view != null)
        {
            view.RefreshSelectedState(t, isSelected, canSelect);
        }
    }

    public void ToggleSelect(State state, bool selected)
    {
        RefreshState(state, selected);
    }

    /// <summary>
    /// Requires that change operations are not globally disabled and that at least one of the
    /// listed edit operations is permitted.
    /// </summary>
    bool CanMultiSelect()
    {
        var m = markerComponent.data;
        return 
            !LoadedProject.AllChangeOperationsDisabled() &&
            //менять приоритет, тип, статус, теги
            (
                MarkersHelperShared.IsEnabled(vim.Marker.OP.EditStatus, m) ||
                MarkersHelperShared.IsEnabled(vim.Marker.OP.EditCustomType, m) ||
                MarkersHelperShared.IsEnabled(vim.Marker.OP.export, m) ||
                MarkersHelperShared.IsEnabled(vim.Marker.OP.EditAssigned, m) ||
                MarkersHelperShared.CanChangeSomePriority(m) ||
                MarkersHelperShared.IsEnabled(vim.Marker.OP.change_milestone_or_points, m) ||
                MarkersHelperShared.IsEnabled(vim.Marker.OP.EditTags, m) ||
                MarkersHelperShared.IsEnabled(vim.Marker.OP.EditDeadline, m) 
            );

    }

    bool CanDelete()
    {
        return MarkersHelperShared.IsEnabled(vim.Marker.OP.DeleteMarker, markerComponent.data);
    }

    /// <summary>
    /// Both the location-tag change and the camera change must be allowed.
    /// </summary>
    bool CanСhangeMetadata()
    {
        return 
            MarkersHelperShared.CanChangeLocationTagOnIssue(markerComponent.data) &&
            MarkersHelperShared.IsEnabled(vim.Marker.OP.ChangeCamera, markerComponent.data);
    }

    public void SetIsHighlighted(bool value)
    {
        IsHighlighted = value;

        if (value)
        {
            ReadMarker();
        }

        RefreshStyle();
    }

    /// <summary>
    /// Only unread markers are marked as read, and a full `Refresh` follows so the row is rebuilt
    /// from the updated data.
    /// </summary>
    void ReadMarker()
    {
        if (markerComponent.data.Unread)
        {
            bool unread = markerComponent.data.Unread;
            Markers2.Instance.ReadMarker(markerComponent);

            //просмотренный маркер теряет текущее состояние UI
            if (unread)
            {
                Refresh(this.markerComponent);
            }
        }
    }

    void SelectClicked()
    {
        OnCheckboxClicked?.Invoke();
    }

    void AreaShiftClicked()
    {
        onAreaSelectShiftClicked?.Invoke(this);
    }

    /// <summary>
    /// A plain click, or any click in NORMAL mode, marks the marker read and raises
    /// `onAreaClicked`. A shift-click in any other mode only goes to the shift-select path.
    /// </summary>
    void AreaClicked()
    {
        if (!InputHelper.IsAnyShiftPressed || curState == State.NORMAL)
        {
            ReadMarker();
            onAreaClicked?.Invoke(this);
        }
        else
        {
            AreaShiftClicked();
        }
    }

    void AreaDoubleClicked()
    {
        ReadMarker();
        onAreaDoubleClicked?.Invoke(this);
    }

    void SelectedItemsClickHandler()
    {
        OnSelectedItemClicked?.Invoke();
    }

    /// <summary>
    /// Calling it again while a view exists does nothing, which prevents double subscriptions.
    /// </summary>
    public void Create(Transform parent)
    {
        if (!this.IsViewExist)
        {
            view = ElementsPool.Spawn(prefab, parent);


            Subscribe();
            RefreshView();
        }
    }

    /// <summary>
    /// Does nothing without a view. Otherwise it copies every stored value into the view, so state
    /// changed while hidden is not lost.
    /// </summary>
    void RefreshView()
    {
        if (IsViewExist)
        {
            view.Refresh(markerComponent.data);
            
            view.SetHasSavedAttaches(this.hasSavedAttaches);
            RefreshStyle();
            view.SetHeight(height);
            view.RefreshSelectedState(curState, isSelected, canSelect);
            view.RefreshIconsLayout();
        }
    }

    public void RefreshCustomTypeView()
    {
        if (!IsViewExist)
        {
            return;
        }

        bool typesEnabled = CustomStatusHelper.IssueTypeEnabled.Value;

        if (typesEnabled)
        {
            var (sprite, color) = CustomStatusHelper.GetIssueTypeIconAndColor(CustomStatusHelper.GetCustomTypeName(markerComponent.data));

            view.RefreshCustomTypeIcon(sprite, color);
        }
        else
        {
            view.HideCustomTypeIcon();
        }
    }

    /// <summary>
    /// Only y is applied; x is ignored.
    /// </summary>
    public void SetPosition(float x, float y)
    {
        if (this.IsViewExist)
        {
            view.SetY(y);
        }
    }

    /// <summary>
    /// Handlers are removed before the view returns to the pool, so a recycled view cannot call
    /// back into this element.
    /// </summary>
    public void Release()
    {
        if (this.IsViewExist)
        {
            Unsubscribe();
            ElementsPool.Release(view);
            view = null;
        }
    }

    void RefreshStyle()
    {
        view?.RefreshStyle(this.IsHighlighted);
    }

    void Subscribe()
    {
        view.onAreaClicked += AreaClicked;
        view.onAreaDoubleClicked += AreaDoubleClicked;
        view.onAreaSelectShiftClicked += AreaShiftClicked;

        view.onSelectClick += SelectClicked;
        view.OnSelectedItemsClicked += SelectedItemsClickHandler;
    }

    void Unsubscribe()
    {
        view.onAreaClicked -= AreaClicked;
        view.onAreaDoubleClicked -= AreaDoubleClicked;
        view.onAreaSelectShiftClicked -= AreaShiftClicked;

        view.onSelectClick -= SelectClicked;
        view.OnSelectedItemsClicked -= SelectedItemsClickHandler;
    }

    /// <summary>
    /// The caption is measured with the prefab's text component, so no spawned view is needed. For
    /// example, a caption of 40 gives a height of 140. `OnHeightChanged` fires only when the value
    /// differs from the stored one, including the first measurement from 0.
    /// </summary>
    public void RefreshHeight()
    {
        float
            captionHeight = MarkersHelperShared.GetMarkerCaptionHeight(markerComponent.data, prefab.BodyTextComponent, 228f);
        var newHeight = captionHeight + HeightWithoutCaption;

        if (newHeight != this.height)
        {
            this.height = newHeight;
            if (this.IsViewExist)
            {
                view.SetHeight(this.height);
            }

            OnHeightChanged?.Invoke();
        }
    }
}
