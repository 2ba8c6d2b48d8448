using System;
using System.Threading;
using System.Threading.Tasks;
using application.logic;
using aux;
using config;
using UnityEngine;
using vim.AppOp;

namespace ViewerData.GUI_5.NavigationMode
{
    /// <summary>
    /// Shows the navigation mode chooser once on desktop and waits until a mode is picked or the
    /// token is cancelled.
    /// </summary>
    public class NavigationModeScreenController
    {
        private readonly FeaturesController controller = Singleton<FeaturesController>.Instance;
        private readonly SettingsServiceBase settings = Singleton<SettingsServiceBase>.Instance;

        private TaskCompletionSource<bool> context;

        public async Task ShowIfNeededAsync(CancellationToken externalToken)
        {
            // Continues on the UI thread, since screens and settings are touched below.
            await AsyncUtil.SynchronizationContextUI;

            // Skipped after a mode was chosen, on mobile, in VR, or unless interactivity is manual
            // on start.
            if (this.settings.CurrentSettings.ShowNavigationModeOn3D == false
                || Application.isMobilePlatform
                || VRManagerShared.Active
                || StartupSettings.InteractivityMode != StartupSettings.InteractivityModeEnum.ManualOnStart) return;

            using var screenViewModel = new SelectNavigationModeScreenViewModel(this.controller, this.settings);

            var screen = Singleton<SelectNavigationModeScreen>.Instance;
            screen.BindModel(screenViewModel);
            this.controller.CurrentState = ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN;
            this.context = new TaskCompletionSource<bool>();

            try
            {
                // Disposing the registration when the try block ends stops a late cancellation
                // from touching a cleared context.
                using var registration = externalToken.Register(() =>
                {
                    this.context.TrySetCanceled();
                });

                screenViewModel.OnModeSelected += () =>
                {
                    this.context.TrySetResult(true);
                    // Turning the setting off makes later calls return early, so the chooser
                    // appears only once.
                    this.settings.CurrentSettings.ShowNavigationModeOn3D = false;
                };

                await this.context.Task;
            }
            catch (TaskCanceledException e)
            {
                Debug.LogError($"Select navigation mode screen cancelled {e}");
            }
            finally
            {
                // The state is reverted only if nothing else has changed it meanwhile.
                if (this.controller.CurrentState == ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN)
                    this.controller.RevertState(true);

                screen.Unbind();

                this.context = null;
            }
        }
    }
}
