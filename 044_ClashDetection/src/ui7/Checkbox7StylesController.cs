/*
 * Repaints a checkbox by mapping its three-way state to a style layer and its hover and
 * interactable flags to a visual state, then calling the inherited RefreshStyle. Awake subscribes
 * RefreshState to hover begin and end, interactable changes and the checkbox's ViewRefreshed, and
 * OnEnable runs it once so the look is correct whenever the object turns on.
 */
using ui7.styles;
using UnityEngine;
using ui6;
namespace ui7
{
    public class Checkbox7StylesController : UI7StyleControllerBase
    {
        [SerializeField]
        private SimpleHover hoverableBehaviour = null;

        [SerializeField]
        private InteractableBehaviour interactibleBehaviour = null;

        [SerializeField]
        private Checkbox7 checkbox7 = null;

        /// <summary>
        /// Mirrors checkbox7.State at runtime; in the editor OnValidate reads this field instead,
        /// so setting it by hand previews a layer.
        /// </summary>
        [SerializeField]
        private CheckboxStatesEnum checkboxState = default;

        private void Awake()
        {
            hoverableBehaviour.HoverBegin += RefreshState;
            hoverableBehaviour.HoverEnd += RefreshState;

            interactibleBehaviour.InteractableChanged += _ => RefreshState();

            checkbox7.ViewRefreshed += RefreshState;
        }

        private void OnEnable()
        {
            RefreshState();
        }

        protected override void OnValidate()
        {
            styleLayer = CheckboxStateToStyleLayer(checkboxState);

            base.OnValidate();
        }

        protected override void RefreshState()
        {
            checkboxState = checkbox7.State;
            styleLayer = CheckboxStateToStyleLayer(checkboxState);

            // Disabled wins over Hover and Hover over Normal, so a hovered but non-interactable
            // checkbox shows as Disabled.
            if (!interactibleBehaviour.IsInteractable)
            {
                state = StatesEnum.Disabled;
            }
            else if (hoverableBehaviour.IsHover.Value)
            {
                state = StatesEnum.Hover;
            }
            else
            {
                state = StatesEnum.Normal;
            }

            RefreshStyle();
        }

        private int CheckboxStateToStyleLayer(CheckboxStatesEnum state)
        {
            // Layer order is None 0, Checked 1, Mixed 2; unknown values use layer 0.
            switch (state)
            {
                case CheckboxStatesEnum.None:
                    return 0;
                case CheckboxStatesEnum.Checked:
                    return 1;
                case CheckboxStatesEnum.Mixed:
                    return 2;
                default:
                    return 0;
            }
        }
    }
}
