/*
 * Lays out a table of row presenters under three header bands: a left static band, a horizontally
 * scrolling middle band and a right static band. RefreshContentWidthAndColumnsPosition sums active
 * column widths per band to place headers and size the containers. It then raises the shared
 * context's event, which subscribed presenters use to re-lay their row fields. Init must run
 * before SetColumns or any gesture, because it builds the shared TableViewContext, the sort info
 * and the linked scrolls. A nested gesture handler turns header drags into column moves or
 * resizes, and column order, visibility and width are stored as JSON in PlayerPrefs under the key
 * given to SetupColumnStateHolder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using Localization;
using input2;
using Newtonsoft.Json;
using SelInspector;
using ui6;
using ui7;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.UI;

namespace ui6.tableView
{
    /// <summary>
    /// DATA_PRESENTER must implement the nested ITableViewPresenter so each presenter can be handed
    /// the shared context; DATA_VIEW is the row view whose fields RefreshRowView moves between band
    /// parents.
    /// </summary>
    public class TableView<DATA_PRESENTER, DATA_VIEW> : MonoBehaviour where DATA_PRESENTER : TableView<DATA_PRESENTER, DATA_VIEW>.ITableViewPresenter where DATA_VIEW : ITableViewRowView
    {
        /// <summary>
        /// Fraction of the header container width that the middle band must keep when side columns
        /// grow or the view shrinks; with a 1000-unit container the middle band keeps at least 100.
        /// The gesture handler also passes it to ScrollOnBorder.
        /// </summary>
        private const float minMiddleContainerRelativeWidth = 0.1f;

        [SerializeField]
        protected RectTransform componentContainer;

        [Header("Headers")]
        [SerializeField]
        protected RectTransform headersContainer;
        [SerializeField]
        protected RectTransform headersMiddleParent;

        [SerializeField]
        protected StaticContent leftStaticContent;

        [SerializeField]
        protected StaticContent rightStaticContent;

        /// <summary>
        /// Optional border object. It is shown only when the first right-static column in the
        /// SetColumns argument list can resize, and it is hidden when no right-static column is
        /// given.
        /// </summary>
        [SerializeField]
        protected RectTransform rightStatisContentLeftBorder;

        [Space]
        [SerializeField]
        protected ColumnSwitcher columnSwitcher;

        [Space]
        [SerializeField]
        protected CustomHeightListBuilder5 listBuilder;

        [SerializeField]
        private TableViewGesturesHandler gestureHandler;
        /// <summary>
        /// Mirrored into the list builder by the IsActive setter and in Awake; while false, Update
        /// and LateUpdate return at once, so width changes, gesture ticks and scroll syncing are
        /// not processed.
        /// </summary>
        private bool isActive;

        public CustomHeightListBuilder5 ListBuilder => listBuilder;

        public RectTransform Container => componentContainer;

        /// <summary>
        /// Sum of active column widths over all three bands, set on each layout pass; it excludes
        /// the column switcher and any stretch of the middle band to fill the container.
        /// </summary>
        public IGetEventedProperty<float> ColumnsWidth => columnsWidth;
        public bool IsActive
        {
            get => isActive;
            set
            {
                isActive = value;
                listBuilder.IsActive = value;
            }
        }

        /// <summary>
        /// Shared with every presenter and the gesture handler; the order of its Columns list is
        /// the display order used for positioning, drag indices and saving.
        /// </summary>
        protected TableViewContext ctx;

        private LinkedScrolls linkedScrolls;
        /// <summary>
        /// Starts at 0, so the first active Update sees a change, treats it as growth and runs a
        /// full layout pass.
        /// </summary>
        private float lastHeaderContainerWidth;
        /// <summary>
        /// Middle content height last copied onto the side scroll contents by LateUpdate.
        /// </summary>
        private float lastMiddleContentHeight;
        /// <summary>
        /// PlayerPrefs key for column state; while null or empty, loading and saving do nothing and
        /// HasColumnStateSaveData returns false.
        /// </summary>
        private string saveHolderKey;

        public SortInfo<ColumnPresenterBase<DATA_PRESENTER, DATA_VIEW>> SortInfo { get; private set; }

        public IReadOnlyList<DATA_PRESENTER> Presenters => presenters;

        private EventedProperty<float> columnsWidth = new EventedProperty<float>();

        private List<DATA_PRESENTER> presenters = new List<DATA_PRESENTER>();
        /// <summary>
        /// Raised when a click on the column already sorted descending clears the sort; no reorder
        /// happens in that case, so listeners are expected to restore the default row order.
        /// </summary>
        public event Action OnResetSortingToDefaultRequested;

        /// <summary>
        /// Creates the sort info, linked scrolls and context, then gives the gesture handler this
        /// context and SetColumnWidth as its width setter. The gesture handler keeps this context
        /// instance, so replacing ctx later without initializing the handler again would leave the
        /// two out of step.
        /// </summary>
        public void Init()
        {
            SortInfo = new SortInfo<ColumnPresenterBase<DATA_PRESENTER, DATA_VIEW>>();

            // The middle list scroll is linked with both side scrolls, so vertical scrolling in
            // any band moves the other two.
            linkedScrolls = new LinkedScrolls(leftStaticContent.ScrollRect, listBuilder.scrollView, rightStaticContent.ScrollRect);

            ctx = BuildContext();
            // Subscribed after the context exists because SortInfoChanged walks ctx.Columns.
            SortInfo.OnChanged += SortInfoChanged;

            // The header area returned by GetHeaderGestureHandlerArea bounds where presses, hovers
            // and drags are accepted.
            gestureHandler.Init(ctx, listBuilder.scrollView, componentContainer, leftStaticContent.HeadersParent,
                headersContainer, rightStaticContent.HeadersParent,
                GetHeaderGestureHandlerArea(), SetColumnWidth);
          
        }

        /// <summary>
        /// Hooks up the list builder, the middle header sync, the gesture reorder event, the column
        /// switcher and localization; none of these need the context until their events actually
        /// fire.
        /// </summary>
        protected virtual void Awake()
        {
            listBuilder.IsActive = isActive;
            // The list builder is linked to the presenters list itself, so RefreshPresenters and
            // Reorder change what it draws once it is marked dirty.
            listBuilder.LinkList(new ElementsHolderCustom<DATA_PRESENTER>(presenters));
            // Copies the middle rows' horizontal content offset onto the middle header parent,
            // keeping headers aligned with their cells while the header's own y is preserved.
            listBuilder.scrollView.onValueChanged
                .AddListener(value => headersMiddleParent.anchoredPosition =
                        new Vector2(listBuilder.scrollView.content.anchoredPosition.x, headersMiddleParent.anchoredPosition.y));

            // Drag-reorder requests from the body drag handler end up in ChangeColumnPosition.
            gestureHandler.OnChangeColumnPosRequested += ChangeColumnPosition;

            columnSwitcher.ToggleButtonCheckedChanged += ColumnSwitchToggleCheckedChangedHandler;
            // Toggling a column in the dropdown changes active flags, so a fresh layout pass is
            // needed.
            columnSwitcher.Dropdown.OnAnyColumnStateChanged += OnColumnStateChangedHandler;
            columnSwitcher.Init();

            // Paired with the removal in OnDestroy so a destroyed view is not called back on
            // language change.
            LocalizationImpl.Instance.OnLanguageWasChanged += LocalizationChangedHandler;
        }

        private void OnApplicationQuit()
        {
            // Column state is written when the application quits; subclasses can also call
            // SaveColumnsState themselves.
            SaveColumnsState();
        }

        private void OnDestroy()
        {
            LocalizationImpl.Instance.OnLanguageWasChanged -= LocalizationChangedHandler;
        }

        protected void Update()
        {
            if (!IsActive)
            {
                return;
            }

            // The 0.01 tolerance avoids relayout from float noise. The previous width is passed
            // along so the handler can tell growth from shrinking and compute a scale ratio.
            if (Math.Abs(lastHeaderContainerWidth - headersContainer.rect.width) > 0.01f)
            {
                var prevWidth = lastHeaderContainerWidth;
                lastHeaderContainerWidth = headersContainer.rect.width;
                ContentWidthChangeHandler(prevWidth, lastHeaderContainerWidth);
            }

            // Lets the drag-and-drop helper advance its state once per frame.
            gestureHandler.Tick();

            // Keeps only one of the linked scroll rects coasting with inertia at a time.
            linkedScrolls.Update();
        }

        
        /// <summary>
        /// LateUpdate runs after every Update of the frame, so height changes made by the list
        /// builder during Update are picked up before the side bands are matched to them.
        /// </summary>
        private void LateUpdate()
        {
            if (!IsActive)
            {
                return;
            }

            if (Math.Abs(lastMiddleContentHeight - listBuilder.scrollView.content.rect.height) > 0.01f)
            {
                lastMiddleContentHeight = listBuilder.scrollView.content.rect.height;

                // Only the height comes from the middle content; the width keeps the side
                // RectTransform's own sizeDelta.x.
                leftStaticContent.ScrollRect.content.sizeDelta = leftStaticContent.RectTransform.sizeDelta.SetY(lastMiddleContentHeight);
                rightStaticContent.ScrollRect.content.sizeDelta = rightStaticContent.RectTransform.sizeDelta.SetY(lastMiddleContentHeight);

                // Normalized positions only line up across rects whose contents have the same
                // height, which is why the heights are matched first.
                var verticalPos = listBuilder.scrollView.verticalNormalizedPosition;
                leftStaticContent.ScrollRect.verticalNormalizedPosition = verticalPos;
                rightStaticContent.ScrollRect.verticalNormalizedPosition = verticalPos;
            }
        }

        public void SetIsSortingEnabled(bool value)
        {
            // While disabled, header clicks are ignored and SetSortInfoAndReorder only logs an
            // error.
            SortInfo.Enabled = value;
        }

        public virtual List<IGestureHandler2> GetGestureHandlers()
        {
            return new List<IGestureHandler2>()
            {
                gestureHandler
            };
        }

        /// <summary>
        /// After the list builder scrolls the middle list to the presenter, the resulting
        /// normalized position is pushed through the linked scrolls so the side bands follow at
        /// once.
        /// </summary>
        public void FocusOnElement(DATA_PRESENTER presenter)
        {
            listBuilder.FocusOnElem(presenter, 0, false, true);
            linkedScrolls.SetPosition(listBuilder.scrollView.verticalNormalizedPosition);
        }

        public void ScrollToTop()
        {
            // 1 is the top in Unity's verticalNormalizedPosition; setting the shared value moves
            // all three rects.
            linkedScrolls.SetPosition(1);
        }

        /// <summary>
        /// Replaces the column set. Old columns are unhooked and their headers recycled. New
        /// columns are sorted by band, parented under their band's header container and subscribed.
        /// Layout is then computed, every presenter gets the context, and saved state is applied
        /// last so it can reorder, toggle and resize the fresh columns.
        /// </summary>
        public void SetColumns<T>(List<T> columns) where T : ColumnPresenterBase<DATA_PRESENTER, DATA_VIEW>
        {
            // On the first call ctx.Columns is still empty, so there is nothing to undo; ctx
            // itself must already exist from Init.
            ClearPrevContext();

            ctx.Columns.Clear();
            ctx.Columns.AddRange(columns);
            // Orders by the integer value of ColumnPosition. List.Sort is not stable, so within
            // one band the order is not guaranteed to follow the argument list.
            ctx.Columns.Sort((c1, c2) => ((int)c1.ColumnPosition).CompareTo((int)c2.ColumnPosition));
            int defaultIndex = 0;
            var isRightStaticSetted = false;
            // Iterates the argument list rather than the sorted ctx.Columns, so DefaultIndex
            // follows argument order; RestoreDefaultColumnsWidthAndPosition sorts by that index.
            foreach (var column in columns)
            {
                column.Header.transform.SetParent(GetHeaderParent(column.ColumnPosition));
                column.OnWidthChanged += RefreshContentWidthAndColumnsPosition;
                // The lambda captures the foreach variable, which is a fresh variable per
                // iteration in C# 5 and later, so each header reports its own column.
                column.OnHeaderClicked += () => ColumnHeaderClickHandler(column);
                column.SetDefaultIndex(defaultIndex++);

                // Only the first right-static column decides whether the right band's left border
                // is shown.
                if (column.ColumnPosition == ColumnPresenterBase.ColumnPositions.RightStatic && !isRightStaticSetted)
                {
                    isRightStaticSetted = true;
                    if (rightStatisContentLeftBorder != null)
                    {
                        rightStatisContentLeftBorder.gameObject.SetActive(column.CanResize);
                    }
                }
            }

            if (!isRightStaticSetted)
            {
                if (rightStatisContentLeftBorder != null)
                {
                    rightStatisContentLeftBorder.gameObject.SetActive(false);
                }
            }

            // Layout runs before presenters receive the context, so the positions and widths they
            // read are already current.
            RefreshContentWidthAndColumnsPosition();

            
            foreach (var pres in presenters)
            {
                pres.RefreshTableViewContext(ctx);
            }

            listBuilder.SetDirty();

            // May move, toggle and resize columns, and runs another layout pass if saved data is
            // found.
            LoadColumnsState();
        }


        /// <summary>
        /// Releases every current presenter before adding the new ones. If the context already
        /// exists, each new presenter receives it now; otherwise the presenters get it from
        /// SetColumns later. The parameter shadows the field, hence this.presenters.
        /// </summary>
        public void RefreshPresenters(List<DATA_PRESENTER>presenters)
        {
            Clear();

            this.presenters.AddRange(presenters);
            if (ctx != null)
            {
                foreach (var presenter in presenters)
                {
                    presenter.RefreshTableViewContext(ctx);
                }
            }

            listBuilder.SetDirty();
        }
        
        /// <summary>
        /// With a null column, the sort info is still set but the rows keep their current order.
        /// Calling this while sorting is disabled only logs an error.
        /// </summary>
        public void SetSortInfoAndReorder(ColumnPresenterBase<DATA_PRESENTER, DATA_VIEW> column, bool sortedAsc)
        {
            if (SortInfo.Enabled)
            {
                this.SortInfo.SetInfo(column, sortedAsc);
                if (column != null)
                {
                    Reorder(column.Compare, sortedAsc);
                }
            }
            else
            {
                Debug.LogError("Try to set sort info, but it's disabled");
            }
        }
        
        /// <summary>
        /// Reapplies the stored sort, for example after RefreshPresenters, which does not sort on
        /// its own; it does nothing when no column is sorted.
        /// </summary>
        public void RunSortByCurrentSortInfo()
        {
            if (SortInfo.SortedByColumn != null)
            {
                Reorder(SortInfo.SortedByColumn.Compare, SortInfo.SortedAsc);
            }
        }

        /// <summary>
        /// Sorts the presenters list in place and passes asc into the comparer, so the comparer
        /// itself decides the direction; the list builder is then marked dirty to redraw.
        /// </summary>
        public void Reorder(Func<DATA_PRESENTER, DATA_PRESENTER, bool, int> comparer, bool asc)
        {
            presenters.Sort((x, y) => comparer.Invoke(x, y, asc));
            listBuilder.SetDirty();
        }
        
        /// <summary>
        /// Each presenter is released before the list is emptied, so views are freed and context
        /// events are dropped before the presenters are forgotten.
        /// </summary>
        private void Clear()
        {
            foreach(var pres in presenters)
            {
                pres.Release();
            }

            presenters.Clear();
        }

        public IReadOnlyList<DATA_PRESENTER> GetPresenters()
        {
            return presenters;
        }

        /// <summary>
        /// Removes the width handler and recycles the headers of the current columns before
        /// SetColumns clears the list.
        /// </summary>
        private void ClearPrevContext()
        {
            foreach (var column in ctx.Columns)
            {
                column.OnWidthChanged -= RefreshContentWidthAndColumnsPosition;
                column.Header.Recycle();
                column.Unsubscribe();
            }
        }

        private void OnColumnStateChangedHandler()
        {
            RefreshContentWidthAndColumnsPosition();
        }

        /// <summary>
        /// Clicks cycle the sort state: a new column sorts ascending, the same ascending column
        /// flips to descending, and a descending column clears the sort and raises
        /// OnResetSortingToDefaultRequested. For example, three clicks on column A give ascending,
        /// descending, then unsorted.
        /// </summary>
        private void ColumnHeaderClickHandler(ColumnPresenterBase<DATA_PRESENTER, DATA_VIEW> column)
        {
            if (!SortInfo.Enabled)
                return;

            if (SortInfo.SortedByColumn != column)
            {
                this.SortInfo.SetInfo(column, true);
                this.Reorder(column.Compare, true);
            }
            else if (SortInfo.SortedByColumn == column && SortInfo.SortedAsc)
            {
                this.SortInfo.SetInfo(column, false);
                this.Reorder(column.Compare, false);
            }
            else if (SortInfo.SortedByColumn == column && !SortInfo.SortedAsc)
            {
                this.SortInfo.Clear();
                OnResetSortingToDefaultRequested?.Invoke();
            }
        }

        /// <summary>
        /// Пересчитывает ширину столбцов и позицию, пересчитывает позиции хеадеров для хеадеров и ячеек в AdvancedRowView
        /// </summary>
        protected virtual void RefreshContentWidthAndColumnsPosition()
        {
            // Each band keeps its own running x offset starting at 0, so positions are relative to
            // the band. With active left columns 80 and 60 and middle columns 100 and 120, the
            // positions are 0 and 80 on the left and 0 and 100 in the middle, and the left width
            // is 140.
            var leftStaticContentWidth = 0f;
            var rightStaticContentWidth = 0f;
            var middleWidth = 0f;

            for (int i = 0; i < ctx.Columns.Count; i++)
            {
                var column = ctx.Columns[i];
                // Inactive columns take no space and keep the position they had before.
                if (!column.IsActive)
                {
                    continue;
                }

                var columnPosition = column.ColumnPosition;
                if (columnPosition == ColumnPresenterBase.ColumnPositions.LeftStatic)
                {
                    column.SetPosition(leftStaticContentWidth);
                    leftStaticContentWidth += column.CurrentWidth;
                }
                else if (columnPosition == ColumnPresenterBase.ColumnPositions.RightStatic)
                {
                    column.SetPosition(rightStaticContentWidth);
                    rightStaticContentWidth += column.CurrentWidth;
                }
                else
                {
                    column.SetPosition(middleWidth);
                    middleWidth += column.CurrentWidth;
                }
            }

            columnsWidth.Value = leftStaticContentWidth + middleWidth + rightStaticContentWidth;
            // Width the middle band can occupy once both side bands are taken out of the header
            // container.
            var remainingSpace = headersContainer.rect.width - leftStaticContentWidth - rightStaticContentWidth;
            // When the switcher may move, it sits in the right band if any right column is active;
            // otherwise it goes into the middle band and its width is added so the last middle
            // column is not covered by it.
            if (columnSwitcher.CanChangeParent)
            {
                if (rightStaticContentWidth > 0)
                {
                    columnSwitcher.SetPosition(ColumnSwitcher.Position.Right);
                }
                else
                {
                    columnSwitcher.SetPosition(ColumnSwitcher.Position.Middle);
                    middleWidth += columnSwitcher.MiddleContainer.rect.width;
                }
            }

            // The middle content is at least as wide as the remaining space, so a few narrow
            // columns still fill the container. With a container of 1000, sides of 140 and 0 and a
            // middle of 220, the middle becomes 860.
            middleWidth = Mathf.Max(remainingSpace, middleWidth);
            leftStaticContent.SetWidth(leftStaticContentWidth);
            headersMiddleParent.sizeDelta = new Vector2(middleWidth, headersMiddleParent.sizeDelta.y);
            listBuilder.scrollView.content.sizeDelta = new Vector2(middleWidth, listBuilder.scrollView.content.sizeDelta.y);
            rightStaticContent.SetWidth(rightStaticContentWidth);

            // The stored widths feed HasLeftStatic and HasRightStatic, which RefreshRowView reads.
            // The event then makes subscribed presenters re-lay their rows with the new positions.
            ctx.RefreshWidth(leftStaticContentWidth, rightStaticContentWidth);
            ctx.FireColumnWidthOrOrderChangedEvent();
        }

        /// <summary>
        /// The drop index is an insertion point counted before the dragged column is removed, so
        /// moving right subtracts one. Moving index 1 to drop point 4 lands at index 3. A drop
        /// point of 2 becomes 1, which equals the column's own index, so nothing moves. Bands are
        /// unaffected because layout always groups by ColumnPosition.
        /// </summary>
        private void ChangeColumnPosition(int columnIndex, int newPosition)
        {
            if (newPosition > columnIndex)
            {
                newPosition--;
            }

            if (newPosition == columnIndex)
            {
                return;
            }

            var column = ctx.Columns[columnIndex];
            ctx.Columns.RemoveAt(columnIndex);

            ctx.Columns.Insert(newPosition, column);

            RefreshContentWidthAndColumnsPosition();
        }

        /// <summary>
        /// Returns null for a position it does not handle, which SetParent treats as the scene
        /// root.
        /// </summary>
        protected Transform GetHeaderParent(ColumnPresenterBase.ColumnPositions columnPos)
        {
            switch (columnPos)
            {
                case ColumnPresenterBase.ColumnPositions.Middle:
                    return headersMiddleParent;

                case ColumnPresenterBase.ColumnPositions.LeftStatic:
                    return leftStaticContent.HeadersParent;

                case ColumnPresenterBase.ColumnPositions.RightStatic:
                    return rightStaticContent.HeadersParent;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Passes the side bands' content transforms so presenters can parent the left and right
        /// parts of their rows there in InitView.
        /// </summary>
        protected TableViewContext BuildContext() => new TableViewContext(leftStaticContent.RectTransform, rightStaticContent.RectTransform);

        private void ColumnSwitchToggleCheckedChangedHandler(bool isToggled)
        {
            if (isToggled)
            {
                // The list is pooled and returned when the using scope ends, so RefreshList should
                // copy what it needs instead of keeping the list.
                using var disposable = CollectionPool<List<ColumnPresenterBase>, ColumnPresenterBase>.Get(out var columns);
                // Only columns that can be disabled are offered in the dropdown.
                foreach (var column in ctx.Columns)
                {
                    if (column.CanDisable)
                    {
                        columns.Add(column);
                    }
                }
                columnSwitcher.Dropdown.RefreshList(columns);
                columnSwitcher.Dropdown.Expanded = true;
                // Places the opened dropdown relative to the switcher's container.
                DropdownOpener.UpdatePositionBySquareButton(columnSwitcher.Dropdown.container, columnSwitcher.Container);
            }
            else
            {
                columnSwitcher.Dropdown.Expanded = false;
            }
        }

        private void LocalizationChangedHandler()
        {
            foreach (var column in ctx.Columns)
            {
                column.OnLocalizationChanged();
            }
        }

        /// <summary>
        /// Width setter used by border drags. The request is first capped at MaxWidth. A side
        /// column may only grow if the middle band keeps its minimum; otherwise the request is
        /// dropped and the width stays as it was. With a container of 1000, sides of 400 and 450,
        /// and growth of 60, 1000 − 910 = 90 is below 100, so the growth is refused.
        /// </summary>
        private void SetColumnWidth(ColumnPresenterBase column, float width)
        {
            if (column.HasMaxWidth() && column.MaxWidth < width)
            {
                width = column.MaxWidth;
            }

            // Shrinking side columns and every middle column are applied without the space check,
            // since they never take space from the middle band's minimum.
            if (column.ColumnPosition != ColumnPresenterBase.ColumnPositions.Middle && column.CurrentWidth < width)
            {
                var widthDifference = width - column.CurrentWidth;
                if (CanIncreaseSideContainerWidth(widthDifference))
                {
                    column.SetWidth(width);
                }
            }
            else
            {
                column.SetWidth(width);
            }
        }

        /// <summary>
        /// Uses the side bands' current layout min widths, which the last layout pass set to the
        /// active column totals.
        /// </summary>
        private bool CanIncreaseSideContainerWidth(float increaseBy)
        {
            var leftStaticWidth = leftStaticContent.Width;
            var rightStaticWidth = rightStaticContent.Width;
            var midContainerMinWidth = GetMidContainerMinWidth();
            return headersContainer.rect.width - (leftStaticWidth + rightStaticWidth + increaseBy) >= midContainerMinWidth;
        }

        /// <summary>
        /// Growth always triggers a plain relayout. When shrinking, it first relayouts if the
        /// middle minimum still fits. If not, it scales resizable side columns by new/old width and
        /// relayouts if that fits. Failing both, it collapses every resizable side column and
        /// relayouts. For example, going from 1000 to 800 with sides of 500 leaves 300, which is at
        /// least 80, so only a relayout happens.
        /// </summary>
        private void ContentWidthChangeHandler(float wasWidth, float nowWidth)
        {
            if (nowWidth > wasWidth)
            {
                RefreshContentWidthAndColumnsPosition();
                return;
            }

            var midContainerMinWidth = GetMidContainerMinWidth();
            if (nowWidth - (leftStaticContent.Width + rightStaticContent.Width) >= midContainerMinWidth)
            {
                RefreshContentWidthAndColumnsPosition();
                return;
            }
            else
            {
                // wasWidth is larger than nowWidth here, so it is positive and the ratio is below
                // 1. The scaled widths stay applied even when the check below fails; the collapse
                // step then runs on top of them.
                var ratio = nowWidth / wasWidth;
                var (leftWidth, rightWidth) = RefreshColumnWidthByRatioAndCalcContentsWidth(ratio);

                // проверяем сможем ли обновленным методом сохранить минимальный размер middle поля
                if ((nowWidth - (leftWidth + rightWidth) >= GetMidContainerMinWidth()))
                {
                    RefreshContentWidthAndColumnsPosition();
                    return;
                }
            }

            foreach (var column in ctx.Columns)
            {
                if (column.ColumnPosition != ColumnPresenterBase.ColumnPositions.Middle && column.CanResize)
                {
                    column.Collapse(true);
                }
            }
            RefreshContentWidthAndColumnsPosition();
        }

        /// <summary>
        /// Меняет ширину колонок с учетом нового соотношения,
        /// возвращает ширину статических контейнеров
        /// </summary>
        /// <param name="ratio"> = (новая ширина контента) / (предыдущей ширине) </param>
        private (float leftStatic, float rightStatic) RefreshColumnWidthByRatioAndCalcContentsWidth(float ratio)
        {
            float leftWidth = 0f;
            float rightWidth = 0f;

            foreach (var column in ctx.Columns)
            {
                if (column.ColumnPosition == ColumnPresenterBase.ColumnPositions.Middle)
                {
                    continue;
                }

                // Non-resizable columns keep their width but still count toward their band total.
                // Each scaled width is floored at MinWidth, so scaling by 0.5 a column of 100 with
                // MinWidth 60 gives 60.
                var newWidth = column.CurrentWidth;
                if (column.CanResize)
                {
                    newWidth = Mathf.Max(column.CurrentWidth * ratio, column.MinWidth);
                    column.SetWidth(newWidth, true);
                }

                // Inactive columns are scaled as well, but they are not counted in the band
                // widths.
                if (!column.IsActive)
                {
                    continue;
                }

                if (column.ColumnPosition == ColumnPresenterBase.ColumnPositions.LeftStatic)
                {
                    leftWidth += newWidth;
                }
                else
                {
                    rightWidth += newWidth;
                }

            }

            return (leftWidth, rightWidth);
        }

        /// <summary>
        /// For example, an 800-wide header container gives a middle minimum of 80.
        /// </summary>
        private float GetMidContainerMinWidth()
        {
            return headersContainer.rect.width * minMiddleContainerRelativeWidth;
        }

        /// <summary>
        /// Must be called before SetColumns so the load step inside SetColumns finds the key.
        /// </summary>
        protected void SetupColumnStateHolder(string saveKey)
        {
            saveHolderKey = saveKey;
        }

        /// <summary>
        /// Applies saved entries in their saved order. Each matched column is moved to the end of
        /// ctx.Columns, so unmatched columns keep their relative order at the front and matched
        /// ones follow in saved order. Saved keys with no matching column are ignored. If columns
        /// share a key, only the first one gets the entry. Any exception is logged, and whatever
        /// was applied before it stays.
        /// </summary>
        protected void LoadColumnsState()
        {
            if(saveHolderKey.IsNullOrEmpty())
            {
                return;
            }

            // With a null default, a missing key also ends here.
            var json = PlayerPrefs.GetString(saveHolderKey, null);
            if(json.IsNullOrEmpty())
            {
                return;
            }

            try
            {
                var saveDataList = JsonConvert.DeserializeObject<List<ColumnStateSaveData>>(json);
                var leftWidth = 0f;
                var rightWidth = 0f;

                foreach (var data in saveDataList)
                {
                    var columnByKey = ctx.Columns.FirstOrDefault(c => c.ColumnNameKey == data.Key);

                    if(columnByKey != null)
                    {
                        ctx.Columns.Remove(columnByKey);
                        ctx.Columns.Add(columnByKey);

                        // Columns that cannot be disabled keep their current active state whatever
                        // was saved.
                        if (columnByKey.CanDisable)
                        {
                            columnByKey.SetIsActive(data.Enabled);
                        }

                        ApplyColumnSavedWidth(columnByKey, data.Width);

                        // Only active side columns count toward the space check below; middle
                        // columns never do.
                        if(columnByKey.IsActive)
                        {
                            if (columnByKey.ColumnPosition == ColumnPresenterBase.ColumnPositions.LeftStatic)
                            {
                                leftWidth += columnByKey.CurrentWidth;
                            }
                            else if (columnByKey.ColumnPosition == ColumnPresenterBase.ColumnPositions.RightStatic)
                            {
                                rightWidth += columnByKey.CurrentWidth;
                            }
                        }
                    }
                }

                // если левая и правая область заполняет пространство, то сворачиваем
                if (leftWidth + rightWidth + GetMidContainerMinWidth() > headersContainer.rect.width)
                {
                    CollapseColumns();
                }

                // Relayout runs whether or not columns were collapsed, so the restored order and
                // widths take effect.
                RefreshContentWidthAndColumnsPosition();
            }
            catch(Exception exc)
            {
                Debug.LogError($"Can't load columns state: {exc}");
            }
        }

        /// <summary>
        /// Collapses the same set the shrink path in ContentWidthChangeHandler does: resizable
        /// columns outside the middle band, whatever their active state.
        /// </summary>
        private void CollapseColumns()
        {
            foreach (var column in ctx.Columns.Where(c=>c.ColumnPosition != ColumnPresenterBase.ColumnPositions.Middle && c.CanResize))
            {
                column.Collapse(true);
            }
        }

        /// <summary>
        /// A saved width is capped at MaxWidth when the column has one, and it is applied only to
        /// resizable columns; the others keep their current width.
        /// </summary>
        private static void ApplyColumnSavedWidth(ColumnPresenterBase<DATA_PRESENTER, DATA_VIEW> column, float width)
        {
            if (column.HasMaxWidth())
            {
                width = Mathf.Min(width, column.MaxWidth);
            }

            if (column.CanResize)
            {
                column.SetWidth(width, true);
            }
        }

        /// <summary>
        /// Writes one entry per column in current ctx.Columns order, inactive ones included, keyed
        /// by ColumnNameKey, which LoadColumnsState matches on. PlayerPrefs.Save flushes to disk at
        /// once instead of waiting for Unity's own save.
        /// </summary>
        protected void SaveColumnsState()
        {
            if(saveHolderKey.IsNullOrEmpty())
            {
                return;
            }

            var saveData = new List<ColumnStateSaveData>();
            foreach(var column in ctx.Columns)
            {
                saveData.Add(new ColumnStateSaveData(column.ColumnNameKey, column.IsActive, column.CurrentWidth));
            }

            var json = JsonConvert.SerializeObject(saveData);
            PlayerPrefs.SetString(saveHolderKey, json);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Sorting by DefaultIndex restores the SetColumns argument order and every column gets its
        /// DefaultWidth; active flags are left as they are. Layout still groups columns by band,
        /// because positions are summed per band.
        /// </summary>
        protected void RestoreDefaultColumnsWidthAndPosition()
        {
            ctx.Columns.Sort(ColumnByDefaultPositionComparer);
            foreach (var column in ctx.Columns)
            {
                column.SetWidth(column.DefaultWidth, true);
            }
            RefreshContentWidthAndColumnsPosition();
        }

        private static int ColumnByDefaultPositionComparer(ColumnPresenterBase first, ColumnPresenterBase second)
        {
            return first.DefaultIndex.CompareTo(second.DefaultIndex);
        }

        /// <summary>
        /// True only when a key is set and PlayerPrefs holds an entry for it, whether or not that
        /// entry is valid JSON.
        /// </summary>
        protected bool HasColumnStateSaveData()
        {
            if (saveHolderKey.IsNullOrEmpty())
            {
                return false;
            }
            return PlayerPrefs.HasKey(saveHolderKey);
        }

        /// <summary>
        /// Virtual so subclasses can choose the area where header gestures are accepted.
        /// </summary>
        protected virtual RectTransform GetHeaderGestureHandlerArea() => headersContainer;

        /// <summary>
        /// Refreshes every header: the sorted column shows its direction and all others are reset
        /// to unsorted.
        /// </summary>
        private void SortInfoChanged()
        {
            foreach (var c in ctx.Columns)
            {
                if (SortInfo.SortedByColumn == c)
                {
                    c.Header.RefreshSortedView(true, SortInfo.SortedAsc);
                }
                else
                {
                    c.Header.RefreshSortedView(false, true);
                }
            }
        }

        /// <summary>
        /// Serialized settings for the column switcher. SetPosition moves its container between the
        /// middle and right header bands when canChangeParent allows it.
        /// </summary>
        [Serializable]
        protected class ColumnSwitcher
        {
            public enum Position
            {
                Middle,
                Right,
            }

            [SerializeField]
            private bool isEnabled = true;
            [SerializeField]
            private bool canChangeParent = true;

            public RectTransform Container;
            public ToggleButton7 Toggle;
            public ColumnSwitcherDropdown Dropdown;
            public RectTransform MiddleContainer;
            public Transform RightStaticContainer;

            public bool IsEnabled => isEnabled;

            public bool CanChangeParent => canChangeParent;

            public event Action<bool> ToggleButtonCheckedChanged;

            public void Init()
            {
                Dropdown.SetDropdownButtonRT(Toggle.transform as RectTransform);
                // Keeps the toggle state in step with the dropdown whenever it is expanded or
                // collapsed.
                Dropdown.OnExpandedChanged += () => { Toggle.SetIsToggled(Dropdown.Expanded); };
                Toggle.OnIsToggledChanged += ToggleStateChangedHandler;
                Container.gameObject.SetActive(isEnabled);
            }

            public void SetIsEnabled(bool value)
            {
                isEnabled = value;
                Container.gameObject.SetActive(isEnabled);
            }

            public void SetPosition(Position pos)
            {
                Transform newParent;
                switch (pos)
                {
                    case Position.Middle:
                        newParent = MiddleContainer;
                        break;
                    case Position.Right:
                        newParent = RightStaticContainer;
                        break;
                    default:
                        newParent = MiddleContainer;
                        break;
                }
                // worldPositionStays is false, so the container keeps its local layout values and
                // fits into the new parent.
                Container.SetParent(newParent, false);
            }

            private void ToggleStateChangedHandler(bool value)
            {
                ToggleButtonCheckedChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// Shared layout state holding the ordered columns, the side band widths from the last
        /// layout pass and the side content parents; presenters subscribe to its event to re-lay
        /// their rows.
        /// </summary>
        public class TableViewContext
        {
            private float leftStaticWidth;
            private float rightStaticWidth;

            /// <summary>
            /// When both side bands have zero width, RefreshRowView puts every field into the
            /// middle parent, whatever band its column belongs to.
            /// </summary>
            public bool HasLeftStatic => leftStaticWidth > 0;
            public bool HasRightStatic => rightStaticWidth > 0;

            public event Action OnColumnWidthOrOrderChanged;

            public readonly List<ColumnPresenterBase<DATA_PRESENTER, DATA_VIEW>> Columns = new List<ColumnPresenterBase<DATA_PRESENTER, DATA_VIEW>>();

            public readonly Transform LeftStaticSideContent;
            public readonly Transform RightStaticSideContent;

            public TableViewContext(Transform leftContent, Transform rightContent)
            {
                LeftStaticSideContent = leftContent;
                RightStaticSideContent = rightContent;
            }

            /// <summary>
            /// For each column in display order, refreshes the cell. For active columns it then
            /// reparents, sizes and places the field using the band-relative position from the
            /// layout pass. Inactive fields are only hidden and keep their last parent.
            /// </summary>
            public virtual void RefreshRowView(DATA_PRESENTER presenter, DATA_VIEW view)
            {
                foreach (var column in Columns)
                {
                    column.RefreshRowView(presenter, view);

                    var rowField = column.GetField(view);

                    if (column.IsActive)
                    {
                        var parent = (!HasLeftStatic && !HasRightStatic) ? view.GetFieldParent(ColumnPresenterBase.ColumnPositions.Middle)
                            : view.GetFieldParent(column.ColumnPosition);

                        rowField.SetParent(parent);
                        rowField.SetWidth(column.CurrentWidth);
                        rowField.SetPosition(column.Position);
                    }

                    rowField.SetIsVisible(column.IsActive);
                }
            }

            public void RefreshWidth(float leftWidth, float rightWidth)
            {
                leftStaticWidth = leftWidth;
                rightStaticWidth = rightWidth;
            }

            public void FireColumnWidthOrOrderChangedEvent()
            {
                OnColumnWidthOrOrderChanged?.Invoke();
            }
        }

        /// <summary>
        /// Base for row presenters. The context must be set through RefreshTableViewContext before
        /// Create, since Create reads its side parents when a view exists and subscribes to its
        /// event. Release unsubscribes before releasing the view, so no relayout reaches a released
        /// view.
        /// </summary>
        public abstract class TableViewBasePresenter : ITableViewPresenter
        {
            public abstract bool IsViewExist { get; }

            protected TableViewContext tableViewContext;

            public bool isFiltered { get; set; }

            public abstract float height { get; }

            public abstract void SetPosition(float x, float y);

            public void Create(Transform parent)
            {
                CreateView(parent);

                if (IsViewExist)
                {
                    InitView(tableViewContext.LeftStaticSideContent, tableViewContext.RightStaticSideContent);
                }

                RefreshColumnsView();
                SubscribeForContextEvents();
            }

            protected abstract void CreateView(Transform parent);

            public void Release()
            {
                UnsubscribeFromContextEvents();
                ReleaseView();
            }

            protected abstract void ReleaseView();

            /// <summary>
            /// Setting a new context does not move the event subscription: a presenter created
            /// under an older context stays subscribed to that one until Release.
            /// </summary>
            public void RefreshTableViewContext(TableViewContext ctx)
            {
                tableViewContext = ctx;
                RefreshColumnsView();
            }

            protected abstract void RefreshColumnsView();

            private void SubscribeForContextEvents()
            {
                if (tableViewContext != null)
                {
                    tableViewContext.OnColumnWidthOrOrderChanged += RefreshColumnsView;
                }
            }

            private void UnsubscribeFromContextEvents()
            {
                if (tableViewContext != null)
                {
                    tableViewContext.OnColumnWidthOrOrderChanged -= RefreshColumnsView;
                }
            }

            protected abstract void InitView(Transform leftParent, Transform rightParent);
        }

        /// <summary>
        /// Width reads back the header LayoutElement's minWidth, which SetWidth keeps equal to the
        /// content LayoutElement's, so headers and rows of a side band share one width.
        /// </summary>
        [Serializable]
        protected struct StaticContent
        {
            public LayoutElement HeaderParentLayoutElement;
            public RectTransform HeadersParent;

            public LayoutElement ContentLayoutElement;
            public RectTransform RectTransform;
            public ScrollRect ScrollRect;

            public float Width => HeaderParentLayoutElement.minWidth;

            public void SetWidth(float width)
            {
                HeaderParentLayoutElement.minWidth = width;
                ContentLayoutElement.minWidth = width;
            }
        }

        /// <summary>
        /// Lets the table push the shared context into every presenter, in RefreshPresenters and in
        /// SetColumns.
        /// </summary>
        public interface ITableViewPresenter : IDrawableCustomHeight, IFilterable
        {
            void RefreshTableViewContext(TableViewContext ctx);
        }

        /// <summary>
        /// Keeps several ScrollRects at one vertical normalized position through a shared evented
        /// value: a change in any rect is written to the value, and its handlers write it back to
        /// every rect.
        /// </summary>
        private class LinkedScrolls
        {
            private readonly EventedProperty<float> verticalPosition;
            private readonly ScrollRect[] scrollRects;

            private ScrollRect scrollWithVelocity;

            public LinkedScrolls(params ScrollRect[] scrollRects)
            {
                this.scrollRects = scrollRects;
                // Starts from the first rect's position, and SetHandlerAndCall applies it to each
                // rect at once, so all of them start aligned.
                this.verticalPosition = new EventedProperty<float>(scrollRects[0].verticalNormalizedPosition);

                foreach (var scrollRect in scrollRects)
                {
                    verticalPosition.SetHandlerAndCall(value => scrollRect.verticalNormalizedPosition = value);
                    scrollRect.onValueChanged.AddListener(value => { verticalPosition.Value = value.y; });
                }
            }

            public void SetPosition(float y)
            {
                verticalPosition.Value = y;
            }

            /// <summary>
            /// Finds the first moving rect that is not already tracked and makes it the tracked
            /// one, zeroing the velocity of the previously tracked rect. When no rect moves at all,
            /// tracking is cleared the same way.
            /// </summary>
            public void Update()
            {
                var activeVelocity = false;
                foreach (var scroll in scrollRects)
                {
                    var velocityIsAddictive = !Mathf.Approximately(scroll.velocity.sqrMagnitude, 0f);
                    if (velocityIsAddictive)
                    {
                        activeVelocity = velocityIsAddictive;
                        if (scrollWithVelocity != scroll)
                        {
                            SetScrollWithVelocity(scroll);
                            break;
                        }
                    }
                }

                if (!activeVelocity)
                {
                    SetScrollWithVelocity(null);
                }
            }

            private void SetScrollWithVelocity(ScrollRect scroll)
            {
                if (scrollWithVelocity != null)
                {
                    scrollWithVelocity.velocity = Vector2.zero;
                }
                scrollWithVelocity = scroll;
            }
        }

        /// <summary>
        /// The field names are the JSON property names stored in PlayerPrefs; after a rename,
        /// existing saved entries would load default values for that field.
        /// </summary>
        [Serializable]
        private struct ColumnStateSaveData
        {
            public string Key;
            public bool Enabled;
            public float Width;

            public ColumnStateSaveData(string key, bool enabled, float width)
            {
                Key = key;
                Enabled = enabled;
                Width = width;
            }
        }

        /// <summary>
        /// Input handler for the header area. On press it tells the drag helper whether a column
        /// border was hit. When a drag starts, it picks the body handler to move a column or the
        /// border handler to resize it. Gestures routed to HandleUnhandledGestures are declined.
        /// </summary>
        [Serializable]
        private class TableViewGesturesHandler : IGestureHandler2
        {
            public delegate void ChangeColumnPositionDelegate(int columnIndex, int dropIndex);
            public event ChangeColumnPositionDelegate OnChangeColumnPosRequested;

            [Serializable]
            private class ColumnBodyDragHandler : IDragHandler
            {
                /// <summary>
                /// None means the pointer is outside the target; Blocked means it is over a column
                /// that cannot be dragged, which ends the search for a target.
                /// </summary>
                private enum DropSide
                {
                    None,
                    Left,
                    Right,
                    Blocked
                }

                [SerializeField]
                private DragPhantom dragPhantom;
                [SerializeField]
                private RectTransform dropPhantom;

                public event ChangeColumnPositionDelegate ChangeColumnPosition;

                private TableViewContext context;

                private int dragHandlerIndex;
                private DropSide dropSide;
                private int dropHandlerIndex;
                private ColumnPresenterBase draggedColumn;

                public void Init(TableViewContext context)
                {
                    this.context = context;
                }

                /// <summary>
                /// The column's click area is disabled for the drag and re-enabled in Drop. The
                /// index is into context.Columns, the same list ChangeColumnPosition edits.
                /// </summary>
                public void StartDrag(ColumnPresenterBase column)
                {
                    draggedColumn = column;
                    column.SetClickAreaInteractable(false);
                    dragHandlerIndex = context.Columns.IndexOf(column);
                    dragPhantom.HandleStartDrag(column);
                }

                /// <summary>
                /// Keeps the current drop target while the pointer stays over it and only updates
                /// the side. Once the pointer leaves, it scans active columns other than the
                /// dragged one and takes the first whose drop rect holds the pointer. A
                /// non-draggable column under the pointer clears the target.
                /// </summary>
                public void Drag(Vector2 mousePos, Vector2 delta)
                {
                    if (dragHandlerIndex == -1)
                    {
                        return;
                    }

                    var screenPos = UnityHelpersShared.AdoptUIToScreen(mousePos);
                    dragPhantom.HandleDrag(delta);

                    if (dropHandlerIndex != -1)
                    {
                        var side = GetDropSide(context.Columns[dropHandlerIndex], screenPos);
                        if (side == DropSide.None)
                        {
                            dropHandlerIndex = -1;
                        }
                        else
                        {
                            dropSide = side;
                            RefreshDropPhantom();
                        }
                    }

                    if (dropHandlerIndex != -1)
                    {
                        return;
                    }

                    for (int i = 0; i < context.Columns.Count; i++)
                    {
                        // The dragged column and hidden columns can never be drop targets.
                        if (i == dragHandlerIndex || !context.Columns[i].IsActive)
                        {
                            continue;
                        }

                        var column = context.Columns[i];
                        var side = GetDropSide(column, screenPos);
                        if (side == DropSide.Blocked)
                        {
                            dropHandlerIndex = -1;
                            break;
                        }
                        else if (side != DropSide.None)
                        {
                            dropHandlerIndex = i;
                            dropSide = side;
                            break;
                        }

                    }
                    RefreshDropPhantom();
                }

                /// <summary>
                /// A drag without a target counts as canceled. A Right side means dropping after
                /// the target, so the index goes up by one and ChangeColumnPosition then corrects
                /// for the removal. Dragging index 0 onto the right half of index 2 sends 3, which
                /// becomes 2.
                /// </summary>
                public void Drop(bool canceled)
                {
                    canceled |= dropHandlerIndex == -1;

                    if (!canceled)
                    {
                        var dropIndex = dropHandlerIndex;

                        if (dropSide == DropSide.Right)
                        {
                            dropIndex++;
                        }

                        ChangeColumnPosition?.Invoke(dragHandlerIndex, dropIndex);
                    }

                    draggedColumn.SetClickAreaInteractable(true);
                    this.dropPhantom.gameObject.SetActive(false);
                    dragPhantom.HandleStopDrag();

                    // -1 marks no drag and no drop target, which Drag and RefreshDropPhantom check
                    // for.
                    dropHandlerIndex = -1;
                    dragHandlerIndex = -1;
                }

                /// <summary>
                /// Places the marker on the target rect's left or right edge. Rect edges are local
                /// units, so they are scaled by the UI DPI factor before being added to the rect's
                /// position x.
                /// </summary>
                private void RefreshDropPhantom()
                {
                    if (dropHandlerIndex == -1)
                    {
                        dropPhantom.gameObject.SetActive(false);
                        return;
                    }

                    dropPhantom.gameObject.SetActive(true);
                    var dropTarget = context.Columns[dropHandlerIndex].GetActiveDropTargetRT();

                    if (dropSide == DropSide.Left)
                    {
                        dropPhantom.position = new Vector2(dropTarget.position.x + dropTarget.rect.min.x * RetinaSupport.uiDPIScale,
                            dropPhantom.position.y);
                    }
                    else
                    {
                        dropPhantom.position = new Vector2(dropTarget.position.x + dropTarget.rect.max.x * RetinaSupport.uiDPIScale,
                            dropPhantom.position.y);
                    }
                }

                private DropSide GetDropSide(ColumnPresenterBase column, Vector2 screenPos)
                {
                    var dropTarget = column.GetActiveDropTargetRT();
                    if (!RectTransformUtility.RectangleContainsScreenPoint(dropTarget, screenPos))
                    {
                        return DropSide.None;
                    }   // выносим проверку в самое начало из-за необходимости отдравить дроп фантом

                    if(!column.CanDrag)
                    {
                        return DropSide.Blocked;
                    }

                    // The center is computed with the same DPI scaling as the marker edges, so
                    // Left and Right split exactly where the marker would jump.
                    var rectCenterX = dropTarget.position.x + dropTarget.rect.center.x * RetinaSupport.uiDPIScale;
                    return screenPos.x > rectCenterX ? DropSide.Right : DropSide.Left;
                }
            }

            /// <summary>
            /// Resizes from the start width plus the accumulated horizontal delta, floored at
            /// MinWidth, through the table's SetColumnWidth, so the max width and middle space
            /// checks apply. Canceling restores the start width.
            /// </summary>
            private class ColumnBorderDragHandler : IDragHandler
            {
                private Action<ColumnPresenterBase, float> columnWidthSetter;
                private ColumnPresenterBase column;

                private float startWidth;
                private float delta;

                public ColumnBorderDragHandler(Action<ColumnPresenterBase, float> columnWidthSetter)
                {
                    this.columnWidthSetter = columnWidthSetter;
                }

                public void StartDrag(ColumnPresenterBase column)
                {
                    this.column = column;
                    column.SetClickAreaInteractable(false);
                    startWidth = column.CurrentWidth;
                    delta = 0;
                }

                public void Drag(Vector2 mousePos, Vector2 delta)
                {
                    if (column == null)
                    {
                        return;
                    }

                    this.delta += delta.x;
                    // For example, a start width of 120, deltas of −30 and −50 and a MinWidth of
                    // 60 give 120 − 80 = 40, so 60 is sent.
                    var newWidth = Mathf.Max(column.MinWidth, startWidth + this.delta);
                    columnWidthSetter?.Invoke(column, newWidth);
                }

                public void Drop(bool canceled)
                {
                    if (canceled)
                    {
                        column.SetWidth(startWidth);
                    }

                    column.SetClickAreaInteractable(true);
                    column = null;
                }
            }

            /// <summary>
            /// Width grows as the pointer moves left, since the delta is subtracted, and the width
            /// is set on the column directly instead of through a setter with limits.
            /// </summary>
            private class RightStaticSideBorderDragHandler : IDragHandler
            {
                private ColumnPresenterBase column;

                private float startWidth;
                private float delta;

                public void StartDrag(ColumnPresenterBase column)
                {
                    this.column = column;
                    startWidth = column.CurrentWidth;
                    delta = 0;
                }

                public void Drag(Vector2 mousePos, Vector2 delta)
                {
                    if (column == null)
                    {
                        return;
                    }

                    this.delta += delta.x;
                    var newWidth = Mathf.Max(column.MinWidth, startWidth - this.delta);
                    column.SetWidth(newWidth, false);
                }

                public void Drop(bool canceled)
                {
                    if (canceled)
                    {
                        column.SetWidth(startWidth);
                    }

                    column = null;
                }
            }

            private interface IDragHandler
            {
                void StartDrag(ColumnPresenterBase column);
                void Drag(Vector2 mousePos, Vector2 delta);
                void Drop(bool canceled);
            }

            /// <summary>
            /// Set by DragStartHandler and cleared by DropHandler; Drag forwards movement only
            /// while a handler is set.
            /// </summary>
            private IDragHandler currentHandler;

            private TableViewContext context;
            [SerializeField]
            private ColumnBodyDragHandler bodyDragHandler;
            private ColumnBorderDragHandler borderDragHandler;

            private ScrollOnBorder scrollOnBorder;
            private RectTransform leftHeaderContainer;
            private RectTransform middleHeaderContainer;
            private RectTransform rightHeaderContainer;

            private DragAndDropHelper dragAndDropHelper;

            private RectTransform dragGestureArea;

            private List<TriggerData> hotKeys;

            public bool IsActive => true;

            /// <summary>
            /// Stores the header containers used to find which band is under the pointer and builds
            /// the drag helper with this handler's start and drop callbacks. ScrollOnBorder
            /// receives the same fraction used for the middle band minimum.
            /// </summary>
            public void Init(TableViewContext context, ScrollRect contentScroll, RectTransform componentContainer, 
                RectTransform leftHeaderContainer, RectTransform middleHeaderContainer,
                RectTransform rightHeaderContainer, RectTransform dragGestureArea, Action<ColumnPresenterBase, float> columnWidthSetter)
            {
                this.context = context;
                this.dragGestureArea = dragGestureArea;

                borderDragHandler = new ColumnBorderDragHandler(columnWidthSetter);
                bodyDragHandler.Init(context);
                // Raises the body handler's reorder request again on this handler's own event,
                // which the table subscribes to in Awake.
                bodyDragHandler.ChangeColumnPosition += (columnIndex, dropIndex) => OnChangeColumnPosRequested?.Invoke(columnIndex, dropIndex);

                scrollOnBorder = new ScrollOnBorder(contentScroll, componentContainer, minMiddleContainerRelativeWidth, true, false);
                this.leftHeaderContainer = leftHeaderContainer;
                this.middleHeaderContainer = middleHeaderContainer;
                this.rightHeaderContainer = rightHeaderContainer;

                dragAndDropHelper = new DragAndDropHelper(DragStartHandler, DropHandler);
            }

            public void Tick()
            {
                dragAndDropHelper.Tick();
            }


            /// <summary>
            /// Shows a move cursor over a header body, a horizontal resize cursor over a border and
            /// an arrow over a blocked column, claiming the hover in all three cases; anywhere else
            /// it sets the arrow and declines.
            /// </summary>
            public bool Hover(Vector2 mouse)
            {
                if(!CheckIsGestureInAllowedArea(mouse))
                {
                    return false;
                }

                var (dragTarget, column) = GetGestureHandler(mouse);
                if (column != null)
                {
                    if (dragTarget == ColumnHeaderViewBase.DragTarget.Body)
                    {
                        CursorManager.SetCursor(CursorManager.CURSOR.MOVE);
                        return true;
                    }
                    else if (dragTarget == ColumnHeaderViewBase.DragTarget.Border)
                    {
                        CursorManager.SetCursor(CursorManager.CURSOR.RESIZEH);
                        return true;
                    }
                    else if (dragTarget == ColumnHeaderViewBase.DragTarget.Blocked)
                    {
                        CursorManager.SetCursor(CursorManager.CURSOR.ARROW);
                        return true;
                    }
                }
                CursorManager.SetCursor(CursorManager.CURSOR.ARROW);
                return false;
            }

            /// <summary>
            /// Only inside the allowed area; the helper, built with DragStartHandler as its start
            /// callback, decides whether a drag really begins.
            /// </summary>
            public bool DragStart(Vector2 mouseFrom, Vector2 delta)
            {
                if (!CheckIsGestureInAllowedArea(mouseFrom))
                    return false;

                return dragAndDropHelper.OnDragStart(mouseFrom);
            }

            /// <summary>
            /// A zoom cancels any drag in progress and is never claimed.
            /// </summary>
            public bool ZoomGesture(Vector2 center, float value)
            {
                if (dragAndDropHelper.State != default)
                {
                    dragAndDropHelper.Cancel();
                }
                return false;
            }

            public void Drag(Vector2 mouseFrom, Vector2 delta)
            {
                if (currentHandler != null)
                {
                    currentHandler.Drag(mouseFrom, delta);

                    // Only column moves auto-scroll the middle band near its edges; resizes do
                    // not.
                    if (currentHandler == bodyDragHandler)
                    {
                        scrollOnBorder.OnMouseHover(mouseFrom);
                    }
                }
            }

            public void FinishDrag(bool canceled)
            {
                dragAndDropHelper.OnFinishDrag(canceled);
            }

            /// <summary>
            /// Cancels any leftover drag state, then claims the press only over a column header,
            /// telling the helper whether the press hit a border.
            /// </summary>
            public bool PressPrimary(Vector2 mouse)
            {
                if(!CheckIsGestureInAllowedArea(mouse))
                {
                    return false;
                }

                if (dragAndDropHelper.State != default)
                {
                    dragAndDropHelper.Cancel();
                }

                var (dragTarget, column) = GetGestureHandler(mouse);
                if (column != null)
                {
                    dragAndDropHelper.OnPress(mouse, dragTarget == ColumnHeaderViewBase.DragTarget.Border);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Returns the first active column in display order whose header reports a drag target
            /// under the pointer, but only when the pointer is over one of the three header
            /// containers.
            /// </summary>
            private (ColumnHeaderViewBase.DragTarget, ColumnPresenterBase<DATA_PRESENTER, DATA_VIEW>) GetGestureHandler(Vector2 mousePos)
            {
                var uiMousePos = mousePos.AdoptUIToScreen();

                // The band found is used only as a gate; columns of every band are then tested.
                if (GetContentUnderMouse(uiMousePos) == null)
                {
                    return (ColumnHeaderViewBase.DragTarget.None, null);
                }

                foreach (var column in context.Columns)
                {
                    if (column.IsActive)
                    {
                        var target = column.GetDragTarget(uiMousePos);
                        if (target != ColumnHeaderViewBase.DragTarget.None)
                        {
                            return (target, column);
                        }
                    }
                }

                return (ColumnHeaderViewBase.DragTarget.None, null);
            }

            /// <summary>
            /// Left is tested before right and right before middle, so where containers overlap the
            /// side bands win.
            /// </summary>
            private ColumnPresenterBase.ColumnPositions? GetContentUnderMouse(Vector2 screenPos)
            {
                bool isPositionOverContainer(RectTransform container)
                {
                    if (container == null)
                    {
                        return false;
                    }

                    return RectTransformUtility.RectangleContainsScreenPoint(container, screenPos);
                }

                if (isPositionOverContainer(leftHeaderContainer))
                {
                    return ColumnPresenterBase.ColumnPositions.LeftStatic;
                }

                if (isPositionOverContainer(rightHeaderContainer))
                {
                    return ColumnPresenterBase.ColumnPositions.RightStatic;
                }

                if (isPositionOverContainer(middleHeaderContainer))
                {
                    return ColumnPresenterBase.ColumnPositions.Middle;
                }

                return null;
            }

            public void PressUpPrimary()
            {
                dragAndDropHelper.OnPressUp();
            }

            /// <summary>
            /// Picks the body or border handler from the target under the drag start point; a
            /// Blocked target gets no handler, so the drag is refused.
            /// </summary>
            private bool DragStartHandler(Vector2 mousePos)
            {
                if (dragAndDropHelper.State != default)
                {
                    dragAndDropHelper.Cancel();
                }

                var (dragTarget, column) = GetGestureHandler(mousePos);
                if(column == null)
                {
                    return false;
                }

                currentHandler = dragTarget switch
                {
                    ColumnHeaderViewBase.DragTarget.Body => bodyDragHandler,
                    ColumnHeaderViewBase.DragTarget.Border => borderDragHandler,
                    _ => null,
                };

                currentHandler?.StartDrag(column);
                return currentHandler != null;
            }

            private void DropHandler(bool canceled)
            {
                // The handler is cleared after Drop, so movement arriving later is ignored.
                currentHandler?.Drop(canceled);
                currentHandler = null;
            }

            private void InitHotkeys()
            {
            }

            public void Consume(IReusableData inputData)
            {
            }

            public void Fill(Input2Log log) { }

            /// <summary>
            /// The area is the table's headers container unless a subclass overrides
            /// GetHeaderGestureHandlerArea.
            /// </summary>
            private bool CheckIsGestureInAllowedArea(Vector2 mouse)
            {
                return UnityHelpersShared.RectangleContainsUIPoint(dragGestureArea, mouse);
            }

            /// <summary>
            /// Every gesture routed through HandleUnhandledGestures is declined, so input falls
            /// through to other handlers.
            /// </summary>
            public bool BlockMouseDown(Vector2 lastMouseDownPos)
            {
                return HandleUnhandledGestures();
            }

            public bool Click(Vector2 mouse)
            {
                return HandleUnhandledGestures();
            }

            public bool RightClick(Vector2 mouse)
            {
                return HandleUnhandledGestures();
            }

            public bool DoubleClick(Vector2 mouse)
            {
                return HandleUnhandledGestures();
            }

            public bool PanStart(Vector2 mouseFrom, Vector2 delta)
            {
                return HandleUnhandledGestures();
            }

            public void Pan(Vector2 mouseFrom, Vector2 delta)
            {
            }

            public void FinishPan()
            {
            }

            public bool DragStartSecondary(Vector2 mouseFrom, Vector2 delta)
            {
                return HandleUnhandledGestures();
            }

            public void DragSecondary(Vector2 mouseFrom, Vector2 delta)
            {
            }

            public void FinishDragSecondary(bool canceled)
            {
            }

            public bool Wheel(Vector2 center, float value)
            {
                return HandleUnhandledGestures();
            }

            private bool HandleUnhandledGestures()
            {
                return false;
            }
        }
    }
}
