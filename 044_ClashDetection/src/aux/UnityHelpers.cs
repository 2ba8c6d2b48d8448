/*
 * Gives static access to two Singleton canvas instances, caching each one in a static field on
 * first read so that later reads skip the Singleton lookup.
 */
namespace aux
{
    public static class UnityHelpers
    {
        private static CameraShareSlaveVRCanvas _cameraShareSlaveCanvas;
        private static ArrowsSlaveVRCanves _arrowsShareSlaveCanvas;
        
        public static CameraShareSlaveVRCanvas cameraShareSlaveCanvas
        {
            get
            {
                // Refetched whenever the cached field is null, so a null Singleton result is never
                // kept; the next read tries the lookup again.
                if (_cameraShareSlaveCanvas == null)
                {
                    _cameraShareSlaveCanvas = Singleton<CameraShareSlaveVRCanvas>.Instance;
                }
                return _cameraShareSlaveCanvas;
            }
        }

        public static ArrowsSlaveVRCanves arrowsShareSlaveCanvas
        {
            get
            {
                // Same lazy caching as the camera-share canvas above: a null field triggers a
                // fresh Singleton lookup.
                if (_arrowsShareSlaveCanvas == null)
                {
                    _arrowsShareSlaveCanvas = Singleton<ArrowsSlaveVRCanves>.Instance;
                }
                return _arrowsShareSlaveCanvas;
            }
        }
    }
}
