/*
 * Ties the archived clash tests screen to the application's screen state. Open requests the
 * CLASH_TEST_ARCHIVED state, and the state-change handler shows the screen on entering that state
 * and hides it on leaving.
 */
using aux;
using input2;
using application.logic;
using UnityEngine;

namespace ClashDetection
{
    public class ShowArchivedClashTestsScreen
    {
        public static ShowArchivedClashTestsScreen Instance => LSingleton<ShowArchivedClashTestsScreen>.Instance;
        private ArchivedClashTestsScreen controller => Singleton<ArchivedClashTestsScreen>.Instance;

        ScreensEnum thisState = ScreensEnum.CLASH_TEST_ARCHIVED;

        public ShowArchivedClashTestsScreen()
        {
            Singleton<FeaturesController>.Instance.CurrentStateChanged
                += FeaturesController_CurrentStateChangedHandler;
        }
        
        public void Open()
        {
            Singleton<FeaturesController>.Instance.ChangeCurrentState(thisState);
        }

        private void FeaturesController_CurrentStateChangedHandler(ScreensEnum old, ScreensEnum now)
        {
            // Message and modal boxes are ignored, so the screen stays open beneath them.
            // Returning from one of them to this state calls Show, where the IsActive check skips
            // a second Open and reload.
            if (now == ScreensEnum.MEASSAGE_BOX
                || now == ScreensEnum.MODAL_BOX)
                return;

            if (now == thisState)
            {
                Show();
            }
            else if (old == thisState)
            {
                Hide();
            }
        }

        private void Show()
        {
            if (!controller.IsActive)
            {
                controller.Open(Hide);
            }
        }

        /// <summary>
        /// Also passed to Open as the close callback. When the screen closes itself while its state
        /// is still current, the state is reverted; a hide caused by a state change finds the state
        /// already changed.
        /// </summary>
        private void Hide()
        {
            controller.Close();
            
            if (Singleton<FeaturesController>.Instance.CurrentState == thisState)
            {
                Singleton<FeaturesController>.Instance.RevertState(true);
            }
        }
    }
}
