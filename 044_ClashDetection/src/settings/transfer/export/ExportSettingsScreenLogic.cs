/*
 * Keeps the export settings screen in step with the features controller's current screen, entering
 * or exiting the view on each state change. It also tells the controller whether a move should
 * update history. Message and modal boxes are ignored, so the screen stays as it is under an
 * overlay.
 */
using application.logic;
using aux;

namespace settings.transfer.export
{
    public class ExportSettingsScreenLogic
    {
		private const ScreensEnum thisScreenEnum = ScreensEnum.PROJECT_EXPORT_SETTINGS_SCREEN;

		private ExportSettingsScreen view => Singleton<ExportSettingsScreen>.Instance;
		private bool isViewExist => Singleton<ExportSettingsScreen>.IsInstantiated();

		public ExportSettingsScreenLogic()
		{
			Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
			Singleton<FeaturesController>.Instance.UpdateHistoryValidators += CheckNeedUpdateHistory;
		}

		private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{
			if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
			{
				return;
			}

			// The view counts as active when it exists and isn't minimized; nothing is done when
			// that already matches the target state.
			bool isActiveAccordingToScreen = this.isViewExist && !this.view.IsMinimized;
			bool needToBeActive = to == thisScreenEnum;

			if (needToBeActive == isActiveAccordingToScreen)
			{
				return;
			}

			if (needToBeActive) {
				this.view.Enter();
			} else {
				this.view.Exit();
			}
		}

        /// <summary>
        /// Returns false only when moving from the export screen to a screen whose enum value lies
        /// between the materials and members export screens, which depends on the enum's order;
        /// every other move returns true.
        /// </summary>
        private bool CheckNeedUpdateHistory(ScreensEnum from, ScreensEnum to)
        {
            if (from != ScreensEnum.PROJECT_EXPORT_SETTINGS_SCREEN)
            {
                return true;
            }

            if (to >= ScreensEnum.PROJECT_EXPORT_SETTINGS_MATERIALS && to <= ScreensEnum.PROJECT_EXPORT_SETTINGS_MEMBERS)
            {
                return false;
            }

            return true;
        }
    }
}
