/*
 * Repaints a toggle button from its SelectableBehaviour: layer 1 when selected and 0 when not,
 * plus a Disabled, Hover or Normal state, applied through the inherited RefreshStyle. Awake
 * subscribes to selection, hover and interactable changes and runs RefreshState once.
 */
using ui7.styles;
using UnityEngine;
using ui6;

namespace ui7
{
    public class ToggleButton7StyleController : UI7StyleControllerBase
    {
        [SerializeField]
        private SimpleHover hoverableBehaviour = null;

        [SerializeField]
        private InteractableBehaviour interactableBehaviour = null;

        [SerializeField]
        private SelectableBehaviour selectableBehaviour = null;

        /// <summary>
        /// Copied from IsSelected at runtime; OnValidate uses it to preview the layer in the
        /// editor.
        /// </summary>
        [SerializeField]
        private bool isToggled = default;

        private void Awake()
        {
            selectableBehaviour.SelectedChanged += (_,_) => RefreshState();

            hoverableBehaviour.IsHover.OnChanged += _ => RefreshState();

            interactableBehaviour.InteractableChanged += _ => RefreshState();

            RefreshState();
        }

        protected override void OnValidate()
        {
            styleLayer = this.isToggled ? 1 : 0;

            base.OnValidate();
        }

        protected override void RefreshState()
        {
            this.isToggled = this.selectableBehaviour.IsSelected;
            this.styleLayer = this.isToggled ? 1 : 0;

            // Disabled wins over Hover, then Normal.
            if (!interactableBehaviour.IsInteractable)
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
