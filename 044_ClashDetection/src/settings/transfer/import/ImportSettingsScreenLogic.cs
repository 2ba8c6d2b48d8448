/*
 * Shows or hides the import-settings screen as the features controller changes state, and tells
 * that controller whether leaving this screen should update history. Both handlers are subscribed
 * in the constructor, so the object takes effect once it is built.
 */
using application.logic;
using aux;
using UnityEngine;

namespace settings.transfer.import
{
    public class ImportSettingsScreenLogic
    {
        private const ScreensEnum thisScreenEnum = ScreensEnum.PROJECT_IMPORT_SETTINGS_SCREEN;
        private ImportSettingsScreen view => Singleton<ImportSettingsScreen>.Instance;
        private bool isViewExist => Singleton<ImportSettingsScreen>.IsInstantiated();


        public ImportSettingsScreenLogic()
        {
            Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
            Singleton<FeaturesController>.Instance.UpdateHistoryValidators += CheckNeedUpdateHistory;
        }

        private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            // Moving to a message box or modal box leaves the screen as it is, so these overlays
            // do not close it.
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                return;

            bool isVisible = isViewExist && !view.IsMinimized;
            bool needBeShown = (to == thisScreenEnum);

            if (needBeShown == isVisible)return;
            
            if (needBeShown)
            {
                view.Enter();
            }
            else
            {
                view.Exit();
            }
        }
        
        private bool CheckNeedUpdateHistory(ScreensEnum from, ScreensEnum to)
        {
            if (from != thisScreenEnum)
                return true;
            // Leaving this screen for a target whose enum value is 19 to 26 inclusive is the only
            // case that returns false.
            if ((int)to >= 19 &&
                (int)to <= 26)
                return false;
            return true;
        }
    }
}
