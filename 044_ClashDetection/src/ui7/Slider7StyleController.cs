/*
 * Sets a slider's visual state to Disabled, Hover or Normal, in that priority, from its
 * interactable and hover behaviours, and applies it with the inherited RefreshStyle.
 */
using ui7.styles;
using ui6;

namespace ui7
{
    public class Slider7StyleController : UI7StyleControllerBase
    {
        [UnityEngine.SerializeField]
        private InteractableBehaviour interactableBehaviour = default;
        [UnityEngine.SerializeField]
        private SimpleHover hoverableBehaviour = default;

        private void Awake()
        {
            // Awake only subscribes; RefreshState runs when interactability or the hover value
            // changes.
            interactableBehaviour.InteractableChanged += _ => RefreshState();
            hoverableBehaviour.IsHover.OnChanged += _ => RefreshState();
        }

        protected override void RefreshState()
        {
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
