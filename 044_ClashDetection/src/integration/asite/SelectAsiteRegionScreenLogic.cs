/*
 * Implements ISelectAsiteRegionScreen by forwarding calls and the OnCancel event to the singleton
 * SelectAsiteRegionScreen, and keeps that view's visibility in step with FeaturesController. On
 * each state change it enters the view for either region-selection state and exits it for other
 * states, ignoring message and modal boxes. It also tells FeaturesController not to record history
 * when leaving the login state for a modal screen.
 */
using System;
using application.logic;
using aux;

namespace integration.asite
{
    public class SelectAsiteRegionScreenLogic : ISelectAsiteRegionScreen
    {
        private static SelectAsiteRegionScreen View => Singleton<SelectAsiteRegionScreen>.Instance;
        private static bool IsViewExist => Singleton<SelectAsiteRegionScreen>.IsInstantiated();



        /// <summary>
        /// Subscribing or unsubscribing goes straight to the view, so the view instance must be
        /// available at that time.
        /// </summary>
        public event System.Action OnCancel
        {
            add => View.OnCancel += value;
            remove => View.OnCancel -= value;
        }



        public SelectAsiteRegionScreenLogic()
        {
            Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
            Singleton<FeaturesController>.Instance.UpdateHistoryValidators += IsNeedUpdateHistory;
        }



        public void TryLogIn()
        {
            View.TryLogIn();
        }

        public void TryConnectProject()
        {
            View.TryConnectProject();
        }



        /// <summary>
        /// Implements View's visibility on FeatureController state's change
        /// </summary>
        private void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
        {
            // filter states that should not interfere with the screen
            switch (to)
            {
                // A switch to a message or modal box leaves the screen as it is.
                case ScreensEnum.MEASSAGE_BOX:
                case ScreensEnum.MODAL_BOX:
                    return;
            }

            bool isVisible = IsViewExist && View.IsVisible.Value;
            bool shouldEnter = to == ScreensEnum.SELECT_ASITE_REGION_SCREEN_LOGIN || to == ScreensEnum.SELECT_ASITE_REGION_SCREEN_CONNECT;

            // Acts only on a mismatch. For example, a switch to the login state while hidden calls
            // Enter(to), and a switch to any other unfiltered state while visible calls Exit.
            if (shouldEnter != isVisible)
            {
                if (shouldEnter)
                {
                    View.Enter(to);
                }
                else
                {
                    View.Exit();
                }
            }
        }

        private bool IsNeedUpdateHistory(ScreensEnum from, ScreensEnum to)
        {
            switch (from)
            {
                case ScreensEnum.SELECT_ASITE_REGION_SCREEN_LOGIN:
                    switch (to)
                    {
                        case ScreensEnum.MODAL_SCREEN: // Do not need to Update history, because it's internal state. ReInit after this is crashing!
                            return false;
                    }
                    break;
            }

            return true;
        }
    }
}
