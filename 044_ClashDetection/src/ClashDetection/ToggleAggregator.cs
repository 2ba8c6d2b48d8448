/*
 * Links a main toggle to a set of child toggles. The main toggle is on exactly when every
 * interactable child is on, and clicking it sets every interactable child to its new state. Child
 * changes while inactive only mark the state dirty, and the next SetIsActive(true) applies them.
 * OnToggleChangedValue fires after each applied refresh.
 */
using System;
using aux;
using ui6;

namespace ClashDetection
{
    public class ToggleAggregator
    {
        private ToggleButton6 mainToggle;
        private ToggleButton6[] toggles;
        private bool isToggled;
        private bool refreshDisabled;
        private bool isActive;
        private bool isStateDirty;

        public event Action OnToggleChangedValue;
        public ToggleAggregator(ToggleButton6 main, params ToggleButton6[] toggles)
        {
            mainToggle = main;
            main.OnClick.AddListener(MainToggleClickHandler);

            this.toggles = toggles;
            foreach (ToggleButton6 toggle in toggles)
            {
                // Only children that are interactable at construction get a change handler.
                if (toggle.IsInteractable)
                {
                    toggle.IsOn.SetHandlerAndCall(value => ToggleValueChangedHandler());
                }
            }
        }

        public void SetIsActive(bool value)
        {
            isActive = value;
            // Catches up on child changes that arrived while inactive, with one deferred refresh.
            if (value && isStateDirty)
            {
                isStateDirty = false;
                Refresh();
            }
        }

        public void SetIsInteractable(bool value)
        {
            mainToggle.SetInteractable(value);
            foreach (ToggleButton6 t in toggles)
            {
                t.SetInteractable(value);
            }
        }

        public void RefreshMainToggleState()
        {
            // Non-interactable children are ignored. With no children, or none interactable, the
            // main toggle ends up on.
            bool tempIsToggled = true;
            foreach (ToggleButton6 childToggle in toggles)
            {
                if (childToggle.IsInteractable && !childToggle.IsOn.Value)
                {
                    tempIsToggled = false;
                    break;
                }
            }
            isToggled = tempIsToggled;
            mainToggle.SetState(isToggled);
        }

        private void ToggleValueChangedHandler()
        {
            if (isActive)
            {
                Refresh();
            }
            else
            {
                isStateDirty = true;
            }
        }
        private void Refresh()
        {
            if (refreshDisabled || !isActive)
            {
                return;
            }
            RefreshMainToggleState();
            OnToggleChangedValue?.Invoke();
        }

        private void MainToggleClickHandler()
        {
            // Flips the cached state rather than reading the main toggle, so isToggled must stay
            // in sync through RefreshMainToggleState.
            isToggled = !isToggled;
            // Suppresses refreshes while the children are being set, so change handlers fired by
            // SetState return early, and one Refresh runs at the end.
            refreshDisabled = true;
            foreach (var t in toggles)
            {
                if (t.IsInteractable)
                {
                    t.SetState(isToggled);
                }
            }
            refreshDisabled = false;
            Refresh();
        }
    }
}
