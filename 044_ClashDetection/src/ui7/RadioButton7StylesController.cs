/*
 * Repaints a radio button: style layer 1 when checked and 0 when not, plus a Disabled, Hover or
 * Normal state from the interactable and hover behaviours. RefreshState reads the button each time
 * and hands off to the inherited RefreshStyle; it runs on hover begin and end, on interactable
 * changes, on the button's ViewRefreshed, and once in both Awake and OnEnable.
 */
using ui7.styles;
using UnityEngine;
using UnityEngine.UI;
using ui6;

namespace ui7
{
    public class RadioButton7StylesController : UI7StyleControllerBase
    {
        [SerializeField]
        private SimpleHover hoverableBehaviour = null;

        [SerializeField]
        private InteractableBehaviour interactibleBehaviour = null;

        [SerializeField]
        private RadioButton7 radioButton = null;

        /// <summary>
        /// Copied from the radio button at runtime; in the editor OnValidate uses it to preview the
        /// checked layer.
        /// </summary>
        [SerializeField]
        private bool isChecked = default;

        private void Awake()
        {
            hoverableBehaviour.HoverBegin += RefreshState;
            hoverableBehaviour.HoverEnd += RefreshState;

            interactibleBehaviour.InteractableChanged += _ => RefreshState();

            radioButton.ViewRefreshed += RefreshState;

            RefreshState();
        }

        private void OnEnable()
        {
            RefreshState();
        }

        protected override void OnValidate()
        {
            styleLayer = this.isChecked ? 1 : 0;

            base.OnValidate();
        }

        protected override void RefreshState()
        {
            this.isChecked = radioButton.IsChecked;
            this.styleLayer = this.isChecked ? 1 : 0;

            // Disabled takes priority over Hover, then Normal.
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
    }
}
