/*
 * Creates a VideoGalleryController when the app enters the tracks gallery screen and disposes it
 * on any other screen. Message and modal boxes are ignored, so dialogs shown over the gallery,
 * such as the delete confirmation, keep it alive.
 */
using application.logic;
using aux;

namespace CyteMex
{
    public sealed class VideoGalleryScreenLogic
    {
        private VideoGalleryController controller;

        public static VideoGalleryScreenLogic Initialize()
        {
            return LSingleton<VideoGalleryScreenLogic>.Instance;
        }

        public VideoGalleryScreenLogic()
        {
            FeaturesController.Instance.CurrentStateChanged += ProcessStateChanging;
        }

        private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
            {
                return;
            }

            if (to == ScreensEnum.TRACKS_GALLERY_SCREEN)
            {
                // ??= reuses an existing controller, so re-entering the gallery only calls Show
                // again.
                controller ??= new VideoGalleryController();
                controller.Show();
            }
            else
            {
                controller?.Dispose();
                controller = null;
            }
        }
    }
}
