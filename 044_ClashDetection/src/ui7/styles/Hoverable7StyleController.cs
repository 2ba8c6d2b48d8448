using UnityEngine;
using UnityEngine.Serialization;
using ui6;

namespace ui7.styles
{
    /// <summary>
    /// <para>Layers:</para>
    /// <para>0 - Main background with 2 states controlled by SimpleHover.</para>
    /// <para>1 - Dim panel with 2 states controlled by SimpleHover. Even when panel is hidden by alpha it still
    /// capable to receive raycasts which should be disabled by InteractableBehaviour.</para>
    /// </summary>
    public class Hoverable7StyleController : UI7StyleControllerBase
    {
        [SerializeField] private SimpleHover hoverableBehaviour;

        private void Awake()
        {
            // Listens to the hover property itself and refreshes once straight away, so the first
            // colour is right before any hover event.
            hoverableBehaviour.IsHover.OnChanged += _ => RefreshState();
            RefreshState();
        }

        protected override void RefreshState()
        {
            state = IsHover() ? StatesEnum.Hover : StatesEnum.Normal;
            RefreshStyle();
        }

        private bool IsHover()
        {
            return hoverableBehaviour.IsHover.Value;
        }
    }
}
