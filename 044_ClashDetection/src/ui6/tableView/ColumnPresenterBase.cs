/*
 * Holds the layout state of one table column: default, current, minimum and maximum width, x
 * position, active flag, and pinned or movable placement. Every change is mirrored onto its
 * ColumnHeaderViewBase. The generic subclass adds the per-row work a concrete column must supply:
 * drawing row data into a view, returning the row's field, and comparing two rows for sorting.
 * Header clicks are re-raised as OnHeaderClicked and width changes as OnWidthChanged, and
 * Unsubscribe detaches from the header.
 */
using System;
using UnityEngine;
using ViewerData.GUI_5.Common.DragNDrop;

namespace ui6.tableView
{
public abstract class ColumnPresenterBase<DATA_PRESENTER, DATA_VIEW> : ColumnPresenterBase where DATA_PRESENTER : IDrawableCustomHeight
{
    public abstract void RefreshRowView(DATA_PRESENTER data, DATA_VIEW view);
    public abstract ITableViewRowField GetField(DATA_VIEW view);
    protected ColumnPresenterBase(string name, ColumnHeaderViewBase headerView, float defaultWidth, float minWidth) : base(name, headerView, defaultWidth, minWidth)
    {

    }

    /// <summary>
    /// The default returns 0 for every pair, so all rows compare as equal unless a column overrides
    /// this.
    /// </summary>
    public virtual int Compare(DATA_PRESENTER left, DATA_PRESENTER right, bool asc)
    {
        return 0;
    }
}

public abstract class ColumnPresenterBase : IDragNDropItem
{
    public int DefaultIndex { get; private set; }
    public float DefaultWidth { get; private set; }
    public float CurrentWidth { get; private set; }
    public float MinWidth { get; private set; }
    /// <summary>
    /// Stays 0 until SetMaxWidth is called, and HasMaxWidth treats 0 or less as no limit.
    /// </summary>
    public float MaxWidth { get; private set; }
    public float Position { get; private set; }
    public bool IsActive { get; private set; } = true;
    public bool CanDisable { get; private set; } = true;

    public ColumnHeaderViewBase Header { get; private set; }
    public string LocalizedColumnName => ColumnNameKey.LocalizeString();
    public string ColumnNameKey { get; private set; }

    bool canDrag;
    /// <summary>
    /// Dragging is allowed only for Middle columns. The stored flag is ANDed with the position, so
    /// a column pinned left or right reports false but keeps its setting for when it returns to
    /// Middle.
    /// </summary>
    public bool CanDrag { get { return canDrag && ColumnPosition == ColumnPositions.Middle; } set { canDrag = value; } }
    public bool CanResize { get; private set; }
    public ColumnPositions ColumnPosition { get; private set; } = ColumnPositions.Middle;

    public enum ColumnPositions
    {
        LeftStatic,
        Middle,
        RightStatic
    }

    public event Action OnWidthChanged;
    public event Action OnHeaderClicked;

    /// <summary>
    /// The header is sized to the default width and its right border is enabled right away. The
    /// header click subscription made here is what Unsubscribe removes.
    /// </summary>
    protected ColumnPresenterBase(string nameKey, ColumnHeaderViewBase headerView, float defaultWidth, float minWidth, bool canDrag = true, bool canResize = true)
    {
        ColumnNameKey = nameKey;
        DefaultWidth = defaultWidth;
        CurrentWidth = defaultWidth;
        MinWidth = minWidth;
        CanDrag = canDrag;
        CanResize = canResize;
        Header = headerView;
        Header.SetWidth(CurrentWidth);
        Header.SetIsRightBorderEnabled(true);

        headerView.OnClicked += HeaderClicked;
    }

    public void SetDefaultIndex(int index)
    {
        DefaultIndex = index;
    }

    public bool HasMaxWidth() => MaxWidth > 0;
    public void SetMaxWidth(float width)
    {
        MaxWidth = width;

        // A positive maximum below the current width shrinks the column at once and raises
        // OnWidthChanged. A maximum of 0 or less resizes nothing.
        if(HasMaxWidth() && CurrentWidth > MaxWidth)
        {
            SetWidth(MaxWidth, false);
        }
    }

    public void SetIsRightBorderEnabled(bool value)
    {
        Header.SetIsRightBorderEnabled(value);
    }

    public void SetClickAreaInteractable(bool value)
    {
        Header.SetClickAreaInteractable(value);
    }

    /// <summary>
    /// When the column becomes non-disableable, it is forced active. The flag is assigned directly
    /// rather than through SetIsActive, so no header call is made here.
    /// </summary>
    public void SetCanDisable(bool value)
    {
        CanDisable = value;

        if(!value)
        {
            IsActive = true;
        }
    }

    public void SetColumnPosition(ColumnPositions pos)
    {
        ColumnPosition = pos;
    }

    /// <summary>
    /// Mathf.Approximately filters out near-equal widths, which then neither touch the header nor
    /// raise OnWidthChanged. With silent set, the header is still resized but the event is skipped.
    /// No min or max clamping happens here.
    /// </summary>
    public void SetWidth(float w, bool silent = false)
    {
        if (!Mathf.Approximately(CurrentWidth, w))
        {
            CurrentWidth = w;
            Header.SetWidth(w);

            if(!silent)
                OnWidthChanged?.Invoke();
        }
    }

    /// <summary>
    /// Only shrinks. Example: with MinWidth 40, a width of 120 becomes 40, and a width of 30 stays
    /// 30.
    /// </summary>
    public void Collapse(bool silent = false)
    {
        if (CurrentWidth > MinWidth)
        {
            SetWidth(MinWidth, silent);
        }
    }

    /// <summary>
    /// Only real changes reach the header, so repeating the same value costs nothing.
    /// </summary>
    public void SetIsActive(bool value)
    {
        if(IsActive != value)
        {
            IsActive = value;
            Header.SetIsActive(value);
        }

    }

    public void SetPosition(float x)
    {
        Header.SetPosition(x);
        Position = x;
    }

    public void SetCanDrag(bool value)
    {
        CanDrag = value;
    }

    public void SetCanResize(bool value)
    {
        CanResize = value;
    }

    /// <summary>
    /// Removes the presenter's handler from the header's OnClicked event, so the header no longer
    /// holds a reference to this presenter.
    /// </summary>
    public void Unsubscribe()
    {
        Header.OnClicked -= HeaderClicked;
    }

    public ColumnHeaderViewBase.DragTarget GetDragTarget(Vector2 screenPos)
    {
        return Header.GetDragTarget(screenPos, CanDrag, CanResize);
    }
    public RectTransform GetActiveDragableRT()
    {
        return Header.GetActiveDragableRT();
    }

    public RectTransform GetActiveDropTargetRT()
    {
        return Header.GetActiveDropTargetRT();
    }

    public void OnLocalizationChanged()
    {
        Header.OnLocalizationChanged();
    }

    void HeaderClicked()
    {
        OnHeaderClicked?.Invoke();
    }
}
}
