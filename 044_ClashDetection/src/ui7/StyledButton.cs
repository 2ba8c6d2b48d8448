/*
 * Colours a button's child elements from a named style and keeps their look in step with hover and
 * interactable state. RefreshStyle looks up the style in the container and gives each element the
 * config for its element type; RefreshState then picks Disabled, Hover or Normal and ApplyState
 * passes it to every element. Awake wires the click to OnClicked and subscribes to hover and
 * interactable changes, and Update copies Button.interactable into the InteractableBehaviour
 * whenever the two differ.
 */
using ui7.styles;
using UnityEngine;
using UnityEngine.UI;
using ui6;

namespace ui7
{
    public class StyledButton : MonoBehaviour
    {
        [SerializeField] private Button button = null;
        [SerializeField] private StyledButtonStyle style = default;

        [Space]
        [SerializeField] private StyledButtonStylesContainerSO stylesContainer = default;
        [SerializeField] private StyledButtonElement[] buttonElements = default;

        [Space]
        [SerializeField] private SimpleHover hoverableBehaviour = default;
        [SerializeField] private InteractableBehaviour interactableBehaviour = default;
        /// <summary>
        /// Serialized so the inspector can preview a state; at runtime RefreshState overwrites it.
        /// </summary>
        [SerializeField] private StatesEnum currentState = StatesEnum.Normal;

        public bool IsInteractable
        {
            get => interactableBehaviour.IsInteractable;
            set
            {
                // RefreshState is called here directly as well as through the InteractableChanged
                // subscription.
                interactableBehaviour.SetInteractable(value);
                RefreshState();
            }
        }

        public event System.Action OnClicked;

        private void OnValidate()
        {
            if (stylesContainer == null)
            {
                return;
            }

            // RefreshStyle ends by recomputing the state, so the inspector's choice is saved here
            // and restored before ApplyState, letting the chosen state be previewed.
            var state = currentState;

            // Style refresh only runs for objects in a named scene; a prefab edited as an asset
            // has an empty scene name.
            if (!string.IsNullOrEmpty(gameObject.scene.name))
            {
                RefreshStyle(style);
            }

            currentState = state;
            ApplyState();
        }

        private void Awake()
        {
            button.onClick.AddListener(() => OnClicked?.Invoke());

            hoverableBehaviour.HoverBegin += RefreshState;
            hoverableBehaviour.HoverEnd += RefreshState;

            interactableBehaviour.InteractableChanged += _ => RefreshState();
            RefreshStyle(style);
        }

        private void Update()
        {
            // Polling lets code that sets Button.interactable directly also update the styling.
            if (button.interactable != IsInteractable)
            {
                IsInteractable = button.interactable;
            }
        }

        public void RefreshStyle(StyledButtonStyle styleType)
        {
            if (buttonElements == null)
            {
                return;
            }

            var style = stylesContainer.GetStyle(styleType);
            // The container returns null only when it holds no styles; unknown style types fall
            // back to its first entry.
            if (style == null)
            {
                return;
            }

            foreach (var element in buttonElements)
            {
                // An element type missing from the style gets the default Config.
                var styleCfg = style.GetStyle(element.Type);
                element.ApplyStyle(styleCfg);
            }

            RefreshState();
        }

        private void RefreshState()
        {
            if (buttonElements == null)
            {
                return;
            }

            // Disabled wins over Hover, and Hover over Normal.
            if (!interactableBehaviour.IsInteractable)
            {
                currentState = StatesEnum.Disabled;
            }
            else if (hoverableBehaviour.IsHover.Value)
            {
                currentState = StatesEnum.Hover;
            }
            else
            {
                currentState = StatesEnum.Normal;
            }

            ApplyState();
        }

        private void ApplyState()
        {
            foreach (var element in buttonElements)
            {
                element.Refresh(currentState);
            }
        }

        [ContextMenu("Rebuild elements list")]
        private void RebuildElementsList()
        {
            // Collects active StyledButtonElement components on this object and its children, then
            // restyles them.
            this.buttonElements = GetComponentsInChildren<StyledButtonElement>();
            RefreshStyle(style);
        }
    }
}
