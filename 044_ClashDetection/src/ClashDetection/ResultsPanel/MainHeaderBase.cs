/*
 * Base for the fixed first header of the row, which owns a multi-state selection toggle, a sort
 * click area and a right border reported to hit tests. Clicking the toggle raises a select-all or
 * unselect-all request, depending on the last state given to SetToggleState. Sort clicks surface
 * as OnSortClicked. Width handling is left to subclasses, and the main header reports no drop side
 * for any point.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using aux;
using ui6;

namespace ClashDetection.ResultsPanel
{
    public abstract class MainHeaderBase : MonoBehaviour, IHeader
    {
        /// <summary>
        /// Each member's integer value is the state index passed to the toggle button.
        /// </summary>
        public enum eToggleState
        {
            NoneSelected,
            AllSelected,
            SomeSelecte,
        }

        [SerializeField] protected  RectTransform RectTransform;
        [SerializeField] private MultiStateButton6 ToggleButton;
        [SerializeField] private RectTransform RightBorderRT;
        [SerializeField] private Button SortClickArea;
        private eToggleState currentToggleState;

        public event Action OnSortClicked;
        public abstract int MinWidth { get;  }
        public abstract float Width { get; }
        public abstract void SetWidth(float value);

        public bool IsMain => true;
        public bool IsEnabled { get;  set; } = true;
        public event System.Action OnSelectAllVisibleRequest;
        public event System.Action OnUnselectAllVisibleRequest;

        protected virtual void Awake()
        {
            ToggleButton.OnClick.AddListener(OnMainSelectionToggleClickHandler);
            SortClickArea.onClick.AddListener(() => { OnSortClicked?.Invoke(); });
        }


        public void SetPosition(float x)
        {
           
        }



        /// <summary>
        /// The border is tested before the body, so a point on the border counts as a resize
        /// target.
        /// </summary>
        public eHeaderGestureConsumer GetHoverHandler(Vector2 mousePos)
        {
            if (UnityHelpersShared.RectangleContainsUIPoint(RightBorderRT, mousePos))
                return eHeaderGestureConsumer.HeaderBorder;
            if (UnityHelpersShared.RectangleContainsUIPoint(RectTransform, mousePos))
                return eHeaderGestureConsumer.HeaderBody;

            return eHeaderGestureConsumer.None;
        }

        public eHeaderDropSide GetDropSide(Vector2 pos)
        {
            return eHeaderDropSide.None;
        }

        public void SetToggleState(eToggleState state)
        {
            currentToggleState = state;
            ToggleButton.SetState((int) state);
        }

        void OnMainSelectionToggleClickHandler()
        {
            // Only the AllSelected state leads to an unselect request; NoneSelected and the
            // partial state both request select-all.
            if (currentToggleState == eToggleState.AllSelected)
                OnUnselectAllVisibleRequest?.Invoke();
            else
                OnSelectAllVisibleRequest?.Invoke();
        }
    }
}
