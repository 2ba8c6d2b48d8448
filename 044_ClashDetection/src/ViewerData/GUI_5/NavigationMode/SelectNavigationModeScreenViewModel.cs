/*
 * Holds the state of the navigation-mode screen. It is visible only while the feature controller
 * is on that screen, and it keeps the chosen mode, which starts as HYBRID. ApplySelectedMode
 * writes the mode into the current settings and raises OnModeSelected. Dispose detaches it from
 * the controller's state events.
 */
using System;
using application.logic;
using settings;
using ScreensEnum = application.logic.ScreensEnum;

namespace ViewerData.GUI_5.NavigationMode
{
    public sealed class SelectNavigationModeScreenViewModel : IDisposable
    {
        private const ScreensEnum CURRENT_SCREEN = ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN;
        private const NavigationModeEnum DEFAULT_MODE = NavigationModeEnum.HYBRID;

        private readonly FeaturesController controller;
        private readonly SettingsServiceBase settings;
        /// <summary>
        /// Set internally and exposed to the view only through the read interface IsVisible.
        /// </summary>
        private readonly EventedProperty<bool> visible = new();

        public IGetEventedProperty<bool> IsVisible => visible;

        public IEventedProperty<NavigationModeEnum> SelectedMode { get; }

        public event Action? OnModeSelected;

        public SelectNavigationModeScreenViewModel(FeaturesController controller, SettingsServiceBase settings)
        {
            this.controller = controller;
            this.settings = settings;
            SelectedMode = new EventedProperty<NavigationModeEnum>(DEFAULT_MODE);

            // Taken from the current state at construction, so the screen is right even if no
            // state change ever fires.
            visible.Value = controller.CurrentState == CURRENT_SCREEN;

            controller.CurrentStateChanged += HandleStateChanged;
        }

        public void Dispose()
        {
            controller.CurrentStateChanged -= HandleStateChanged;
        }

        public void ApplySelectedMode()
        {
            settings.CurrentSettings.NavigationMode = SelectedMode.Value;
            // Listeners run only after the mode is already stored in the settings.
            OnModeSelected?.Invoke();
        }

        private void HandleStateChanged(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
        {
            // Message and modal boxes open over this screen, so the visibility is left unchanged
            // while one is shown.
            if (to is ScreensEnum.MEASSAGE_BOX or ScreensEnum.MODAL_BOX)
            {
                return;
            }

            visible.Value = to == CURRENT_SCREEN;
        }
    }
}
