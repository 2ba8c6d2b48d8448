/*
 * Ties the multi-test revision screen to the app's screen state: Open stores the tests and
 * switches the current state to this screen. The handler subscribed in the constructor then opens
 * the controller, or hides it once the state leaves this screen.
 */
using application.logic;
using ClashDetection.TestPanel;
using iGUI;
using System.Collections.Generic;

namespace ClashDetection
{
    public class ShowMultiClashTestRevision
    {
        public static ShowMultiClashTestRevision Instance => aux.LSingleton<ShowMultiClashTestRevision>.Instance;
        private List<ClashDetection.TestPanel.ClashTestDataWrapper> clashTest;

        private ClashTestsRevisionsMultiController controller => aux.Singleton<ClashTestsRevisionsMultiController>.Instance;

        private  ScreensEnum thisState = ScreensEnum.CLASH_TEST_REVISION_MULTI;

        public ShowMultiClashTestRevision()
        {
            FeaturesController.Instance.CurrentStateChanged += FeaturesController_CurrentStateChangedHandler;
        }

        public void Open(List<ClashDetection.TestPanel.ClashTestDataWrapper> clashTest)
        {
            this.clashTest = clashTest;
            FeaturesController.Instance.ChangeCurrentState(thisState);
        }

        private void FeaturesController_CurrentStateChangedHandler(ScreensEnum old, ScreensEnum now)
        {
            // Switching to a message or modal box leaves this screen as it is.
            if (now == ScreensEnum.MEASSAGE_BOX || now == ScreensEnum.MODAL_BOX) { return; }

            if (now == thisState)
            {
                Show();
                return;
            }

            if (old == thisState)
            {
                Hide();
                return;
            }
        }

        private void Show()
        {
            // The IsActive check stops a repeated switch to this state from reopening the
            // controller; Hide is passed as its close callback.
            if (!controller.IsActive)
            {
                controller.Open(clashTest, Hide);
            }
        }

        private void Hide()
        {
            controller.Close();

            // When Hide runs from the state-change handler the state has already moved on, so this
            // check stops a second revert.
            if (aux.Singleton<FeaturesController>.Instance.CurrentState == thisState)
            {
                FeaturesController.Instance.RevertState();
            }
        }
    }
}
