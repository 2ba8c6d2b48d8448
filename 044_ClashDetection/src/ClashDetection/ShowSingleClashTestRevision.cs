/*
 * Runs a single clash test revision as its own screen state. Open stores the test and switches the
 * features controller to that state; the handler subscribed in the constructor then opens the
 * revision controller on entering the state and closes it on leaving. Message and modal box states
 * are ignored, so the view stays open beneath them. Reverting happens only while this screen is
 * still current.
 */
#nullable enable

using application.logic;
using aux;
using ClashDetection.TestPanel;

namespace ClashDetection
{
    public class ShowSingleClashTestRevision
    {
        public static ShowSingleClashTestRevision Instance => LSingleton<ShowSingleClashTestRevision>.Instance;
        ClashTestRevisionSingleController controller => Singleton<ClashTestRevisionSingleController>.Instance;
        ScreensEnum thisState = ScreensEnum.CLASH_TEST_REVISION_SINGLE;

        private ClashTestDataWrapper clashTest;

        public ShowSingleClashTestRevision()
        {
            Singleton<FeaturesController>.Instance.CurrentStateChanged += FeaturesController_CurrentStateChangedHandler;
        }

        public void Open(ClashTestDataWrapper clashTest)
        {
            this.clashTest = clashTest;
            Singleton<FeaturesController>.Instance.ChangeCurrentState(thisState);
        }

        void FeaturesController_CurrentStateChangedHandler(ScreensEnum old, ScreensEnum now)
        {
            if ((now == ScreensEnum.MEASSAGE_BOX || now == ScreensEnum.MODAL_BOX) == false)
            {
                if (now == thisState)
                {
                    Show();
                }
                else if (old == thisState)
                {
                    Hide();
                }
            }
        }

        void Show()
        {
            // Returning from a message or modal box re-enters this state and calls Show again;
            // this check keeps an active controller from being reopened.
            if (!controller.IsActive)
            {
                controller.Open(clashTest, ControllerCloseRequestHandler);
            }
        }

        private void ControllerCloseRequestHandler()
        {
            if (Singleton<FeaturesController>.Instance.CurrentState == thisState)
            {
                Singleton<FeaturesController>.Instance.RevertState(true);
            }
        }

        void Hide()
        {
            controller.Close();
            if (Singleton<FeaturesController>.Instance.CurrentState == thisState)
            {
                Singleton<FeaturesController>.Instance.RevertState(true);
            }
        }
    }
}
