/*
 * Drives the visual state of an expandable filter item. Expand changes and hover begin and end all
 * call RefreshState, which picks a state, swaps the up and down arrows and pushes the state to the
 * base class's style controllers.
 */
using ui7.styles;
using ui7.util;
using UnityEngine;
using ui6;

namespace ui7
{
    [HasHelper("States: Default, Hover, Focus")]
    public class FilterItem7StyleController : UI7StyleControllerBase
    {
        [SerializeField] private SimpleHover hoverableBehaviour;
        [SerializeField] private ExpandableBehaviour expandableBehaviour;
        [SerializeField] private GameObject arrowDown;
        [SerializeField] private GameObject arrowUp;

        private void Awake()
        {
            // The changed value is discarded because RefreshState rereads the current expand and
            // hover flags itself.
            expandableBehaviour.OnChanged += _ => RefreshState();
            hoverableBehaviour.HoverBegin += RefreshState;
            hoverableBehaviour.HoverEnd += RefreshState;

            // Only the arrows are set here, so they match the initial expand value before the
            // first event arrives.
            RefreshExpandView();
        }

        protected override void RefreshState()
        {
            // Expanded wins over hover, so an item that is both expanded and hovered shows Active.
            if (expandableBehaviour.Value)
            {
                state = StatesEnum.Active;
            }
            else if (hoverableBehaviour.IsHover.Value)
            {
                state = StatesEnum.Hover;
            }
            else
            {
                state = StatesEnum.Default;
            }
            
            RefreshExpandView();
            RefreshStyle();
        }

        private void RefreshExpandView()
        {
            arrowUp.SetActive(expandableBehaviour.Value);
            arrowDown.SetActive(!expandableBehaviour.Value);
        }
    }
}
