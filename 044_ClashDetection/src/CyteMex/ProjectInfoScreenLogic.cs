/*
 * Singleton that owns the project info popup controller. ShowPopup creates and shows one. The
 * controller's hide callback, or any move to a screen other than the gallery, disposes it. Message
 * and modal boxes are ignored, so the popup survives dialogs shown over it.
 */
using application.logic;
using aux;

using static amazon.lib.RevisionControl;

namespace CyteMex
{
    public sealed class ProjectInfoScreenLogic
    {
        public static ProjectInfoScreenLogic Instance
        {
            get { return LSingleton<ProjectInfoScreenLogic>.Instance; }
        }

        private ProjectInfoController controller;

        public ProjectInfoScreenLogic()
        {
            FeaturesController.Instance.CurrentStateChanged += ProcessStateChanging;
        }

        public void ShowPopup(ProjectItem item)
        {
            // HandleHideRequest is passed as the hide action, so the controller's own close path
            // clears this field.
            controller = new ProjectInfoController(item, HandleHideRequest);
            controller.Show();
        }

        private void HandleHideRequest()
        {
            controller?.Dispose();
            controller = null;
        }

        private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            bool skipScreens = to == ScreensEnum.MEASSAGE_BOX
                || to == ScreensEnum.MODAL_BOX;

            if (skipScreens)
            {
                return;
            }

            // The popup stays alive only while the gallery remains the target screen.
            if (to != ScreensEnum.PROJECTS_GALLERY_SCREEN)
            {
                HandleHideRequest();
            }
        }
    }
}
