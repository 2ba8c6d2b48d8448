/*
 * Works out a dropdown element's visual state from interactability, selection and hover, then
 * sends that state with the current style to each child color controller. Awake subscribes to
 * interactable and hover changes and computes the first state; OnEnable recomputes it. SetSelected
 * and SetDropdownStyle update their inputs and refresh. The state field and the base RefreshStyle
 * come from UI7StyleControllerBase.
 */
using AppProfiler;
using aux;
using ui7.styles;
using UnityEngine;
using UnityEngine.UI;
using ui6;

namespace ui7.dropdown
{
    public class DropdownElementStyleController : UI7StyleControllerBase, IDropdownStyleGetter
    {
        [SerializeField]
        private InteractableBehaviour interactableBehaviour;

        [SerializeField]
        private SimpleHover hoverableBehaviour;

        [SerializeField]
        private DropdownElement7ColorController[] elementStyleControllers;

        [SerializeField]
        private DropdownOptions.StyleEnum style;

        private bool isSelected;

        private void Awake()
        {
            interactableBehaviour.InteractableChanged += _ => RefreshState();
            hoverableBehaviour.IsHover.OnChanged += _ => RefreshState();

            RefreshState();
        }

        /// <summary>
        /// Reapplies the serialized style whenever it is edited in the inspector.
        /// </summary>
        protected override void OnValidate()
        {
            base.OnValidate();

            SetDropdownStyle(style);
        }

        private void OnEnable()
        {
            RefreshState();
        }

        protected override void RefreshState()
        {
            // Priority is Disabled, then Selected, then Hover, then Normal. Example: a selected,
            // hovered, interactable element gets Selected.
            if (!interactableBehaviour.IsInteractable)
            {
                state = StatesEnum.Disabled;
            }
            else if (isSelected)
            {
                // DropdownElement7ColorController has no Selected link, so its controllers color
                // this state with NormalColor.
                state = StatesEnum.Selected;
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

        public void SetDropdownStyle(DropdownOptions.StyleEnum style)
        {
            this.style = style;

            // With no child controllers, the style is stored but nothing is refreshed.
            if (elementStyleControllers.IsNullOrEmpty())
            {
                return;
            }

            RefreshStyle();
        }

        public void SetSelected(bool isSelected)
        {
            this.isSelected = isSelected;
            // With no child controllers the state is not recomputed either, so the base styling
            // keeps the old state until the next hover or interactable change.
            if (elementStyleControllers.IsNullOrEmpty())
            {
                return;
            }

            RefreshState();
        }

        protected override void RefreshStyle()
        {
            base.RefreshStyle();

            foreach (DropdownElement7ColorController controller in elementStyleControllers)
            {
                controller.RefreshStyle(state, style);
            }
        }

        /// <summary>
        /// Editor context-menu helper. It fills the array from this GameObject and its children,
        /// replacing what was there.
        /// </summary>
        [ContextMenu("Collect dropdown style controllers")]
        private void CollectStyleControllers()
        {
            elementStyleControllers = GetComponentsInChildren<DropdownElement7ColorController>();
        }
    }
}
