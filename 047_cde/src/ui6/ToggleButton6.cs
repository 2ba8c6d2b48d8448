/*
 * Turns a Button into an on/off control whose state lives in the observable IsOn property. A click
 * does not change the state by itself, so callers must connect OnClick. AttachTo does this: a
 * click toggles an external property, and that property's value is fed into SetState.
 */
using aux;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ui6 {
    [RequireComponent(typeof(Button))]
    public class ToggleButton6 : MonoBehaviour {

        [SerializeField]
        protected Button button;
        public EventedProperty<bool> IsOn { get; } = new EventedProperty<bool>();

        public Button.ButtonClickedEvent OnClick => button.onClick;

        public bool IsInteractable => button.interactable;

        protected ToggleButton6() {
        }

        public virtual void SetState(bool isOn) {
            IsOn.Value = isOn;
        }

        public void Toggle() {
            SetState(!IsOn);
        }

        public virtual void SetInteractable(bool isInteractable) {
            button.interactable = isInteractable;
        }

        public Button GetAreaForHotKey() {
            return button;
        }

        public void AttachTo(IEventedProperty<bool> property) {
            // Each call adds another click listener, so attaching twice toggles the property twice
            // per click.
            OnClick.AddListener(() => property.Toggle());
            property.SetHandlerAndCall(SetState);
        }
    }

}
