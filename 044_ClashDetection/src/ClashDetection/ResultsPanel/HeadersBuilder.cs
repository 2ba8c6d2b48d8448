/*
 * Base MonoBehaviour for a header row made of one main header plus a list of column presenters.
 * Awake re-raises the main header's sort, select-all and unselect-all clicks, and the column
 * builder's order, main-width and container-width changes, as this class's own events. Pointer
 * input arrives through Press, ConsumeDragStart, DragHandle and PressUp. A DragAndDropHelper,
 * ticked in Update, decides when a press becomes a drag and calls back into the resizable column
 * builder to start and finish it. Subclasses supply the main header width.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace ClashDetection.ResultsPanel
{
    public abstract class HeadersBuilder<T, MAIN_HEADER> : MonoBehaviour, IDragHandler where T:IHeaderPresenter where  MAIN_HEADER: MainHeaderBase
    {
        public Header HeaderPrefab;
        public RectTransform HeadersParent;
        [SerializeField] private RectTransform AddHeadersContainerRT;
        [SerializeField] private MAIN_HEADER MainHeader;
        [SerializeField] private ScrollRect headerScroll;
        [SerializeField] private ResizableDraggableColumnBuilder resizableColumnBuilder;


        public event Action OnSortByNameRequested;
        public event Action OnHeadersChangedOrder;
        public event Action OnHeaderIsEnableChanged;
        public event Action OnMainHeaderWidthChanged; 
        public event Action OnAddHeadersContainerWidthChanged;
        public event System.Action OnSelectAllVisibleRequest;
        public event System.Action OnUnselectAllVisibleRequest;
        
        
        
        /// <summary>
        /// The caller's list object itself is stored, not a copy, so later changes the caller makes
        /// to it are visible here.
        /// </summary>
        private System.Collections.Generic.List<T> presenters;
        private DragAndDropHelper dragAndDropHelper;
        private bool isActive;
        public float MainHeaderWidth => MainHeader.Width;
        protected abstract float GetMainHeaderWidth();
        /// <summary>
        /// Width of the additional-columns content: the larger of the container's width and the
        /// headers parent's width.
        /// </summary>
        public float AddHeaderContentWidth => Mathf.Max(AddHeadersContainerRT.rect.width, HeadersParent.rect.width);
        
        
        protected virtual void Awake()
        {
            MainHeader.OnSortClicked += () => { OnSortByNameRequested?.Invoke();};
            MainHeader.OnSelectAllVisibleRequest += ()=> { OnSelectAllVisibleRequest?.Invoke();};
            MainHeader.OnUnselectAllVisibleRequest += ()=> {OnUnselectAllVisibleRequest?.Invoke();};
            resizableColumnBuilder.OnAddHeadersContainerWidthChanged += ()=>OnAddHeadersContainerWidthChanged?.Invoke();
            resizableColumnBuilder.OnHeadersChangedOrder += ()=> OnHeadersChangedOrder?.Invoke();
            resizableColumnBuilder.OnMainHeaderWidthChanged += ()=>OnMainHeaderWidthChanged?.Invoke();
            // The drag-start callback asks the column builder whether it accepts the drag; the end
            // callback ignores its argument and finishes the builder's drag.
            dragAndDropHelper = new(DragStartHandler, _=> EndDragHandler() );
        }

        private void Update()
        {
            dragAndDropHelper.Tick();    
        }
        public void SetIsActive(bool value)
        {
            isActive = value;
            resizableColumnBuilder.SetIsActive(value);
        }

        public void SetMainSelectionToggleState(MainHeaderBase.eToggleState state)
        {
            MainHeader.SetToggleState(state);
        }
        public void SetAddHeaderContentPosition(float x)
        {
            // Only x changes, moving the headers parent horizontally; y keeps its current value.
            HeadersParent.anchoredPosition = new Vector2(x, HeadersParent.anchoredPosition.y);
        }

        public void LinkHeadersList(System.Collections.Generic.List<T> list)
        {
            presenters = list;
            resizableColumnBuilder.LinkList(MainHeader, new ColumnsListHolder<T>(presenters) );
        }
        
        public void RebuildHeaders()
        {
            // The main header is sized first, from the subclass's value, and then the builder
            // refreshes the additional headers.
            RefreshMainHeader();

            resizableColumnBuilder.RefreshAdditionalHeadersView();
        }

        protected void OnColumnIsEnabledStateChanged()
        {
            OnHeaderIsEnableChanged?.Invoke();
        }

        private void RefreshMainHeader()
        {
            MainHeader.SetWidth(GetMainHeaderWidth());
        }

 

        /// <summary>
        /// Returns true when the pointer is over any header, so the caller can treat the press as
        /// handled. A border press reaches the helper with true, a body press with false, and a
        /// press elsewhere does not reach it at all.
        /// </summary>
        public bool Press(Vector2 pos)
        {
            var result = GetHoverConsumer(pos);
            switch (result)
            {
                case eHeaderGestureConsumer.HeaderBody:
                    dragAndDropHelper.OnPress(pos, false);
                    break;
                case eHeaderGestureConsumer.HeaderBorder:
                    dragAndDropHelper.OnPress(pos, true);
                    break;
            }
            return result != eHeaderGestureConsumer.None;

        }

        public  void PressUp()
        {
            dragAndDropHelper.OnPressUp();
        }

        public eHeaderGestureConsumer GetHoverConsumer(Vector2 mousePos)
        {
            return resizableColumnBuilder.GetHoverConsumer(mousePos);
        }


        /// <summary>
        /// Once the helper has entered the dragging state, the header ScrollRect's own drag is
        /// ended, so moving a column does not also scroll the row.
        /// </summary>
        public bool ConsumeDragStart(Vector2 pos)
        {
            var validStart = dragAndDropHelper.OnDragStart(pos);
            if (dragAndDropHelper.State == DragAndDropHelper.States.Dragging) {
                StopScrolling();
            }
            
            return validStart;
        }

        private bool DragStartHandler(Vector2 pos)
        {
            return resizableColumnBuilder.ConsumeDragStart(pos);
        }

        public  void DragHandle(Vector2 pos, Vector2 delta)
        {
            resizableColumnBuilder.DragHandle(pos);
        }

        public  void DragFinishHandle()
        {
        }

        private void EndDragHandler()
        {
            resizableColumnBuilder.DragFinishHandle();
        }

        private void StopScrolling()
        {
            // ScrollRect.OnEndDrag ignores events from buttons other than the left one, so the
            // button is set to Left for the call to take effect.
            headerScroll.OnEndDrag(new (UnityEngine.EventSystems.EventSystem.current)
            {
                button = UnityEngine.EventSystems.PointerEventData.InputButton.Left
            });
        }


    }
}
