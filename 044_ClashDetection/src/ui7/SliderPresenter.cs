/*
 * Binds a Slider7 view to one ISliderConnection at a time. Connect drops the previous connection's
 * handlers, pushes the new connection's value type, value, limits and sections to the view, then
 * follows its visibility, interactability and value changes; value updates reach the view without
 * notifying the slider's own listeners.
 */
using System;
using aux;

namespace ui7
{
    public class SliderPresenter
    {
        private readonly Slider7 view;

        private ISliderConnection connection;

        public SliderPresenter(Slider7 view)
        {
            this.view = view;
        }

        public void Connect(ISliderConnection connection)
        {
            // Handlers come off the old connection first, otherwise its property changes would
            // keep driving this view.
            if (this.connection != null)
            {
                this.connection.VisibleProperty.OnChanged -= OnVisiblePropertyChangedHandler;
                this.connection.InteractbleProperty.OnChanged -= OnInteractablePropertyChangedHandler;
                this.connection.ValueProperty.OnChanged -= OnValuePropertyChangedHandler;
            }

            this.connection = connection;

            // A null connection hides the view and leaves nothing subscribed.
            if (connection == null)
            {
                OnVisiblePropertyChangedHandler(false);
                return;
            }

            view.RefreshSliderValues(
                connection.ValueType,
                connection.ValueProperty.Value,
                connection.Limits.MinValue,
                connection.Limits.MaxValue,
                connection.Sections
            );

            // The value is only subscribed, not applied, because RefreshSliderValues has just
            // passed the current value to the view.
            connection.VisibleProperty.SetHandlerAndCall(OnVisiblePropertyChangedHandler);
            connection.InteractbleProperty.SetHandlerAndCall(OnInteractablePropertyChangedHandler);
            connection.ValueProperty.OnChanged += OnValuePropertyChangedHandler;
        }

        private void OnValuePropertyChangedHandler(float value)
        {
            view.SetSliderValueWithoutNotify(value);
        }

        private void OnInteractablePropertyChangedHandler(bool isInteractable)
        {
            view.SetIsInteractable(isInteractable);
        }

        private void OnVisiblePropertyChangedHandler(bool isVisible)
        {
            view.gameObject.SetActive(isVisible);
        }
    }
}
