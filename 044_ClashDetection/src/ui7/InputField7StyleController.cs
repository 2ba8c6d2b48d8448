/*
 * Keeps an InputField7's visual state in line with its focus, text, interactable, hover and error
 * flags. Each of these events calls RefreshState, which picks one state by fixed priority and
 * passes it to the style controllers through GotoState. Awake also sets the caret color from a
 * semantic color link when one is assigned.
 */
using ui7.styles;
using UnityEngine;
using UnityEngine.UI;
using ui6;

namespace ui7
{
    public class InputField7StyleController : UI7StyleControllerBase
    {
        [SerializeField] private InputField7 inputField7;
        [SerializeField] private InteractableBehaviour interactableBehaviour;
        [SerializeField] private SimpleHover hoverableBehaviour;
        [SerializeField] private ErrorBehaviour errorBehaviour;
        [SerializeField] private InputField inputField;
        [SerializeField] private SemanticLink caretColorLink;

        private void Awake()
        {
            // Event arguments are ignored; RefreshState rereads every flag, so the order in which
            // events arrive does not change the result.
            inputField7.FocusChanged += _ => RefreshState();
            inputField7.ViewRefreshed += RefreshState;
            inputField7.ValueChanged += _ => RefreshState();

            interactableBehaviour.InteractableChanged += _ => RefreshState();

            hoverableBehaviour.HoverBegin += RefreshState;
            hoverableBehaviour.HoverEnd += RefreshState;

            errorBehaviour.IsErrorChanged += _ => RefreshState();

            if (caretColorLink != null)
            {
                inputField.caretColor = SemanticHelper.GetColorWithFallback(caretColorLink);
            }
        }

        /// <summary>
        /// Re-evaluates on enable so the style matches the current flags whenever the object is
        /// shown.
        /// </summary>
        private void OnEnable()
        {
            RefreshState();
        }

        protected override void RefreshState()
        {
            // Priority is disabled with error, disabled, error, focused, hovered, then default.
            // For example, a disabled field with an error shows Error_Disabled, and an enabled,
            // focused field with an error shows Error rather than Active.
            if (!interactableBehaviour.IsInteractable && errorBehaviour.IsError)
            {
                GotoState(StatesEnum.Error_Disabled);
                return;
            }

            if (!interactableBehaviour.IsInteractable)
            {
                GotoState(StatesEnum.Disabled);
                return;
            }

            if (errorBehaviour.IsError)
            {
                GotoState(StatesEnum.Error);
                return;
            }

            if (inputField7.IsFocused)
            {
                GotoState(StatesEnum.Active);
                return;
            }

            if (hoverableBehaviour.IsHover.Value)
            {
                GotoState(StatesEnum.Hover);
                return;
            }

            GotoState(StatesEnum.Default);
        }

        private void GotoState(StatesEnum state)
        {
            this.state = state;

            RefreshStyle();
        }
    }
}
