/*
 * Manages column headers inside a horizontal ScrollRect. Dragging a border resizes the main header
 * or an additional column. Dragging the body of an additional column moves it to a new index,
 * shown with a ghost and a drop line. LinkList must be called before any gesture, and while
 * active, Update re-lays out the columns when the viewport width or horizontal scroll changes.
 * RefreshAdditionalHeadersView creates the enabled presenters in the scroll content, places them
 * one after another and sizes the content to at least the viewport width. ColumnsListHolder wraps
 * a List<T> as the IColumnHolder, whose order a drop rewrites in place.
 */
using System;
using System.Collections.Generic;
using aux;
using ClashDetection.ResultsPanel;
using SelInspector;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ClashDetection
{
    public class ResizableDraggableColumnBuilder : MonoBehaviour
    {
        [SerializeField] private ScrollRect Scroll;

        /// <summary>
        /// Space kept free to the right of the main header; RefreshMainHeaderWidth subtracts it
        /// from the container width to get the main header's cap.
        /// </summary>
        [SerializeField] private float mainHeaderRightOffset = 100f;
        
        [SerializeField] private DragColumnGhost dragColumnGhost;

        [SerializeField] private RectTransform dropTopLine;
        
        [SerializeField] private RectTransform dropBotLine;

        [SerializeField] private RectTransform columnContainerRT;
        
        private IHeader mainHeader;
        private IColumnHolder holder;
        
        private IHeader lastDragConsumer;
        private Vector2 lastDragStartPosition;
        private eHeaderGestureConsumer lastConsumerType;
        private float consumerWidthOnDragStart;
        private DropLinePresenter dropLinePresenter;

        /// <summary>
        /// Insertion slot for a body drag, counted over holder positions before the dragged column
        /// is removed; -1 means no valid drop target.
        /// </summary>
        private int lastDropHandlerIndex = -1;
        /// <summary>
        /// Raw sum of the enabled column widths before it is stretched to the viewport, kept so a
        /// viewport resize can recompute the content width.
        /// </summary>
        private float additionalHeadersWidth;
        private WidthChangeObserver additionalColumnsWidthChangeObs;

        private bool isActive;

        public event Action OnMainHeaderWidthChanged;
        public event Action OnHeadersChangedOrder;
        public event Action OnAddHeadersContainerWidthChanged;

        private ScrollOnBorder scrollWhileDraggingHelper;

        private void Awake()
        {
            dropLinePresenter = new DropLinePresenter(dropTopLine, dropBotLine);
            additionalColumnsWidthChangeObs = new WidthChangeObserver(Scroll.viewport);
            additionalColumnsWidthChangeObs.OnChanged += OnViewportChangedWidthHandler;
            
            // Receives the pointer position on each body-drag step from DragHandle.
            scrollWhileDraggingHelper = new ScrollOnBorder(Scroll, Scroll.viewport, 0.1f, true, false, 40f, false, false);
        }

        private float prevHorizontalScrollPos;

        private void Update()
        {
            if (isActive)
            {
                additionalColumnsWidthChangeObs.Tick();
                float horPos =  Scroll.horizontalNormalizedPosition;
                
                // Re-lays out only when the normalized horizontal position has moved beyond float
                // tolerance, then stores the new value for the next frame.
                if (!Mathf.Approximately(horPos, prevHorizontalScrollPos))
                {
                    RefreshAdditionalHeadersView();
                    prevHorizontalScrollPos = horPos;
                }
            }
        }

        public void SetIsActive(bool value)
        {
            isActive = value;
        }

        public void LinkList(ResultsPanel.IHeader main, IColumnHolder holder)
        {
            mainHeader = main;
            this.holder = holder;
            RefreshAdditionalHeadersView();
        }

        /// <summary>
        /// The main header only takes hovers on its border; additional columns are tested only when
        /// the pointer is inside the viewport, and the first non-None result wins.
        /// </summary>
        public eHeaderGestureConsumer GetHoverConsumer(Vector2 mousePos)
        {
            var hoverTarget = eHeaderGestureConsumer.None;
            if (mainHeader.GetHoverHandler(mousePos) == eHeaderGestureConsumer.HeaderBorder)
            {
                hoverTarget = eHeaderGestureConsumer.HeaderBorder;
            }
            if (hoverTarget == eHeaderGestureConsumer.None)
            {
                hoverTarget = GetAdditionalHeaderHoverConsumer(mousePos);
            }
            return hoverTarget;
        }

        private eHeaderGestureConsumer GetAdditionalHeaderHoverConsumer(Vector2 mousePos)
        {
            var hoverTarget = eHeaderGestureConsumer.None;
            if (ConsumedByAddHeadersContainer(mousePos))
            {
                for (int i = 0; i < holder.Count; i++)
                {
                    hoverTarget = holder.Get(i).GetHoverHandler(mousePos);
                    if (hoverTarget != eHeaderGestureConsumer.None)
                    {
                        break;
                    }
                }
            }

            return hoverTarget;
        }
        
        public bool ConsumeDragStart(Vector2 pos)
        {
            eHeaderGestureConsumer consumerType = eHeaderGestureConsumer.None;
            
            // The main header can start only a resize. Additional columns can start either a
            // resize or a move, and a move also shows the ghost at that column's width.
            if (mainHeader.GetHoverHandler(pos) == eHeaderGestureConsumer.HeaderBorder)
            {
                consumerType = eHeaderGestureConsumer.HeaderBorder;
                StartDrag(mainHeader, consumerType, pos);
            }

            if (consumerType == eHeaderGestureConsumer.None && ConsumedByAddHeadersContainer(pos))
            {
                for (int i = 0; i < holder.Count; i++)
                {
                    var h = holder.Get(i);
                    consumerType = h.GetHoverHandler(pos);
                    if (consumerType != eHeaderGestureConsumer.None)
                    {
                        StartDrag(h, consumerType, pos);
                        if (consumerType == eHeaderGestureConsumer.HeaderBody)
                        {
                            EnableDragGhost(h.Width, pos);
                        }
                        break;
                    }
                }
            }
            
            // Once a header claims the gesture, the scroll rect gets an end-drag event so it does
            // not also pan its content with the same pointer movement.
            if (consumerType != eHeaderGestureConsumer.None && Scroll != null)
            {
                Scroll.OnEndDrag(new PointerEventData(EventSystem.current));
            }

            return consumerType != eHeaderGestureConsumer.None;
        }

        public void DragHandle(Vector2 pos)
        {
            if (lastDragConsumer != null)
            {
                if (lastConsumerType == eHeaderGestureConsumer.HeaderBorder)
                {
                    DragBorderHandler(pos);
                }
                else if (lastConsumerType == eHeaderGestureConsumer.HeaderBody && !lastDragConsumer.IsMain)
                {
                    DragBodyHandler(pos);
                    scrollWhileDraggingHelper.OnMouseHover(pos);
                }
            }
        }

        public void DragFinishHandle()
        {
            // The reorder runs only for a body drag released over a drop target. The slot counts
            // the dragged column itself, so slots after it shift down by one once it is removed.
            // Example: moving index 1 to slot 4 becomes RemoveAt(1) then Insert(3).
            if (lastDragConsumer != null && lastConsumerType == eHeaderGestureConsumer.HeaderBody && lastDropHandlerIndex >= 0)
            {
                IHeader h = lastDragConsumer;
                int i = holder.GetIndex(h);
                if (lastDropHandlerIndex > i)
                {
                    lastDropHandlerIndex--;
                }
                holder.ChangeHeaderPos(i, lastDropHandlerIndex);
                RefreshAdditionalHeadersView();
                OnHeadersChangedOrder?.Invoke();
            }
            dropLinePresenter.SetIsActive(false);
            dragColumnGhost.SetIsActive(false);
            if (Scroll != null)
            {
                Scroll.enabled = true;
            }
        }
        
        public void RefreshAdditionalHeadersView()
        {
            // Content scrolled right has a negative anchored x, so its absolute value is the left
            // edge of the visible range.
            float minDrawX = Mathf.Abs(Scroll.content.anchoredPosition.x);
            float maxBorderX = minDrawX + Scroll.viewport.rect.width;

            float contentWidth = 0f;
            
            for (int i = 0; i < holder.Count; i++)
            {
                var presenter = holder.Get(i);
                // Disabled presenters are released and take no width. Enabled ones are created
                // under the scroll content and placed at the running x.
                if (presenter.IsEnabled)
                {
                    presenter.Create(Scroll.content);
                    contentWidth = CheckHeader(presenter, contentWidth, minDrawX, maxBorderX);
                }
                else
                {
                    presenter.Release();
                }
            }
            additionalHeadersWidth = contentWidth;

            // Content is never narrower than the viewport; columns totalling 300 in a 500-wide
            // viewport give a content width of 500.
            contentWidth = Mathf.Max(contentWidth, Scroll.viewport.rect.width);
            
            if (Scroll.content.sizeDelta.x != contentWidth)
            {
                Scroll.content.sizeDelta = new Vector2(contentWidth, Scroll.content.sizeDelta.y);
            }
            
            // Raised on every refresh, even when the content size did not change.
            OnAddHeadersContainerWidthChanged?.Invoke();
        }
        
        
        /// <summary>
        /// Places the presenter at x and returns the x where the next column starts.
        /// </summary>
        private float CheckHeader(IHeaderPresenter presenter, float x, float minX, float maxX)
        {
            presenter.SetPosition(x);
            return x + presenter.Width;
        }
        
        void DragBorderHandler(Vector2 pos)
        {
            Vector2 delta = pos - lastDragStartPosition;
            // Width is the width at drag start plus the total horizontal offset. The main header
            // then goes through the container cap, while an additional column takes the value as
            // given and the layout is redone.
            float w = consumerWidthOnDragStart + delta.x;
            if (lastDragConsumer.IsMain)
            {
                RefreshMainHeaderWidth(w);
            }
            else
            {
                lastDragConsumer.SetWidth(w);
                RefreshAdditionalHeadersView();
            }
        }
        
        private void DragBodyHandler(Vector2 pos)
        {
            lastDropHandlerIndex = -1;
            // The converted position feeds the ghost and the drop-side tests, while the hover
            // checks use the raw position.
            Vector2 mousePos = pos.AdoptUIToScreen();
            
            // Dropping onto the main header's body targets slot 0, before the first additional
            // column.
            if (mainHeader.GetHoverHandler(pos) == eHeaderGestureConsumer.HeaderBody)
            {
                lastDropHandlerIndex = 0;
            }
            else if (ConsumedByAddHeadersContainer(pos))
            {
                float droplinePos;
                FindDropHandlerAndDroplinePosition(mousePos, out lastDropHandlerIndex, out droplinePos);
                dropLinePresenter.SetPosition(droplinePos);
            }

            dragColumnGhost.SetPosition(mousePos);
            dropLinePresenter.SetIsActive(lastDropHandlerIndex >= 0);
        }
        
        private  void FindDropHandlerAndDroplinePosition(Vector2 mouseScreenPos, out int dropHandlerIndex, out float dropLinePosition)
        {
            dropHandlerIndex = -1;
            dropLinePosition = 0f;
            for (int i = 0; i < holder.Count; i++)
            {
                IHeaderPresenter presenter = holder.Get(i);
                if (presenter.IsEnabled)
                {
                    eHeaderDropSide hoverCheckResult = presenter.GetDropSide(mouseScreenPos);
                    if (hoverCheckResult != eHeaderDropSide.None)
                    {
                        lastDropHandlerIndex = hoverCheckResult == eHeaderDropSide.Left ? i : i + 1;
                        if (hoverCheckResult == eHeaderDropSide.Right)
                        {
                            dropLinePosition += presenter.Width;
                        }
                        break;
                    }
                    dropLinePosition += presenter.Width;
                }
            }
        }

        /// <summary>
        /// Snapshot used by the drag handlers: the header, its gesture type, the pointer start and
        /// the width at the start.
        /// </summary>
        private void StartDrag(IHeader consumer, eHeaderGestureConsumer target, Vector2 pos)
        {
            lastDragConsumer = consumer;
            lastDragStartPosition = pos;
            lastConsumerType = target;
            consumerWidthOnDragStart = consumer.Width;
        }

        private bool ConsumedByAddHeadersContainer(Vector2 mousePos)
        {
            return Scroll.viewport.RectangleContainsUIPoint(mousePos);
        }
        
        /// <summary>
        /// On a viewport resize, the content width is recomputed from the stored column total, the
        /// main header is re-capped against the container, and the columns are laid out again.
        /// </summary>
        private void OnViewportChangedWidthHandler()
        {
            float width = Mathf.Max(additionalHeadersWidth, Scroll.viewport.rect.width);
            Scroll.content.sizeDelta = new Vector2(width, Scroll.content.sizeDelta.y);
            OnAddHeadersContainerWidthChanged?.Invoke();
            RefreshMainHeaderWidth(mainHeader.Width);
            RefreshAdditionalHeadersView();
        }
        
        private void RefreshMainHeaderWidth(float width)
        {
            // Example: a container 600 wide with an offset of 100 caps the main header at 500.
            // There is no lower bound here.
            float maxWidth = columnContainerRT.rect.width - mainHeaderRightOffset;
            mainHeader.SetWidth(Mathf.Min(maxWidth, width));
            OnMainHeaderWidthChanged?.Invoke();
        }

        private void EnableDragGhost(float width, Vector2 pos)
        {
            dragColumnGhost.SetPosition(pos.AdoptUIToScreen());
            dragColumnGhost.SetIsActive(true);
            // The ghost is as tall as the header row plus the viewport, so it covers the whole
            // column.
            Vector2 size = new Vector2(width, columnContainerRT.rect.height + Scroll.viewport.rect.height);
            dragColumnGhost.SetSize(size);
        }
    }
    
    /// <summary>
    /// Adapts a typed list of presenters to IColumnHolder; the list is shared, not copied, so
    /// reorders change the caller's list.
    /// </summary>
    public class ColumnsListHolder<T> : IColumnHolder where T : IHeaderPresenter
    {
        private List<T> headers;

        public int Count => headers.Count;

        public ColumnsListHolder(List<T> list)
        {
            headers = list;
        }
        
        public IHeaderPresenter Get(int i)
        {
            return headers[i];
        }
        
        /// <summary>
        /// Matches by reference and returns -1 when the header is not in the list.
        /// </summary>
        public int GetIndex(IHeader target)
        {
            for (int i = 0; i < headers.Count; i++)
            {
                if (Get(i) == target)
                {
                    return i;
                }
            }
            return -1;
        }
        
        /// <summary>
        /// Removes the item before inserting it, so to is an index into the list without the moved
        /// item.
        /// </summary>
        public void ChangeHeaderPos(int from, int to)
        {
            T tmp = headers[from];
            headers.RemoveAt(from);
            headers.Insert(to, tmp);
        }
    }
}
