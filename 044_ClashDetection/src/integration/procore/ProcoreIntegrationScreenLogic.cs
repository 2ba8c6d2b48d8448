/*
 * Keeps the screen's visibility in step with FeaturesController. On each state change, except to
 * the message box or modal box, it enters the screen when the new state is the integration screen
 * and exits it otherwise. It acts only when that differs from the screen's current visibility.
 */
using aux;

using application.logic;

using UnityEngine;

namespace integration.procore
{
    public class ProcoreIntegrationScreenLogic
    {
        #region Properties

        private ProcoreIntegrationScreen view => Singleton<ProcoreIntegrationScreen>.Instance;

        private bool isViewExist => Singleton<ProcoreIntegrationScreen>.IsInstantiated();

        #endregion

        public ProcoreIntegrationScreenLogic()
        {
            Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
        }

        private void ProcessStateChanging( ScreensEnum from, ScreensEnum to )
        {
            // Message and modal boxes leave the screen as it is, so a confirmation dialog raised
            // by a mode does not minimize it.
            if ( to is ScreensEnum.MEASSAGE_BOX or ScreensEnum.MODAL_BOX )
                return;

            // A view that does not exist yet counts as not visible, so only switching to the
            // integration state makes this code touch it.
            bool isVisible     = isViewExist                                  && view.IsMinimized == false;
            bool shouldBeShown = to == ScreensEnum.PROCORE_INTEGRATION_SCREEN;

            if ( shouldBeShown != isVisible )
            {
                if ( shouldBeShown )
                    view.Enter();
                else
                    view.Exit();
            }
        }
    }
}
