using ui7;
using UnityEngine;
using ui6;

namespace ui7.styles
{
    /// <summary>
    /// <para>Layers:</para>
    /// <para>0 - Main background with 4 states controlled by SimpleHover, InteractableBehaviour and this
    /// component.</para>
    /// <para>1 - Dim panel with 4 states controlled by SimpleHover, InteractableBehaviour and this component.
    /// Even when panel is hidden by alpha it still capable to receive raycasts which should be disabled by
    /// InteractableBehaviour.</para>
    /// </summary>
    public class Button7StyleController : UI7StyleControllerBase
    {
        [SerializeField] private SimpleHover hoverableBehaviour;
        [SerializeField] private InteractableBehaviour interactableBehaviour;

        private void Awake()
        {
            hoverableBehaviour.HoverBegin += RefreshState;
            hoverableBehaviour.HoverEnd += RefreshState;
            interactableBehaviour.InteractableChanged += _ => RefreshState();
        }

        /// <summary>
        /// Disabled wins over hover, so a hovered button that is not interactable still shows the
        /// disabled colours.
        /// </summary>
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
