/*
 * Lazily created singleton that ties the gallery controller's lifetime to the app's screen state.
 * Entering the projects gallery creates and shows a controller. Leaving it for any other screen
 * saves the sort order and filter, then disposes the controller. Message and modal boxes are
 * ignored, so a popup over the gallery keeps the controller alive.
 */
using application.logic;
using aux;
using ui.screens;
using Evvirel;

namespace CyteMex
{
    public sealed class ProjectGalleryScreenLogic
    {
        public static ProjectGalleryScreenLogic Instance
        {
            get { return LSingleton<ProjectGalleryScreenLogic>.Instance; }
        }

        /// <summary>
        /// Reading Instance forces construction, which attaches the screen-state handler.
        /// </summary>
        public static ProjectGalleryScreenLogic Initialize()
        {
            return Instance;
        }

        private static ProjectGalleryView GalleryView
        {
            get { return Singleton<ProjectGalleryView>.Instance; }
        }

        private ProjectGalleryController controller;

        /// <summary>
        /// Enum defaults on the first visit, then overwritten whenever the gallery is left.
        /// </summary>
        private ProjectGalleryControllerBase.SortingTypeEnum currentSortingType;
        private amazon.lib.ProjectsFilterType currentProjectFilter;

        public ProjectGalleryScreenLogic()
        {
            FeaturesController.Instance.CurrentStateChanged += ProcessStateChanging;
        }

        public void RebuildGalleryIfVisible()
        {
            // Does nothing while the gallery is not shown, because the controller is null then.
            controller?.ForceRebuildProjectList();
        }

        private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            bool skipScreens = to == ScreensEnum.MEASSAGE_BOX
                || to == ScreensEnum.MODAL_BOX;

            if (skipScreens)
            {
                return;
            }

            if (to == ScreensEnum.PROJECTS_GALLERY_SCREEN)
            {
                // The null check keeps a second transition into the gallery from building a
                // duplicate controller.
                if (controller == null)
                {
                    controller = new ProjectGalleryController(
                        GalleryView,
                        currentSortingType,
                        currentProjectFilter);
                    controller.Show();
                }
            }
            else
            {
                if (controller != null)
                {
                    // Read before Dispose so that the next constructor call restores the same
                    // sorting and filter.
                    currentSortingType = controller.SortingType.Value;
                    currentProjectFilter = controller.ProjectType.Value;

                    controller.Dispose();
                    controller = null;
                }
            }
        }
    }
}
