/*
 * Forces a managed garbage collection when the heap has moved by at least 100 MB since the last
 * forced collection and the main camera has stayed still. It also passes an Android pause message
 * on to SceneBuilder.
 */
using System;
using aux;
using ralveto;


internal class GUIOptimizer : UnityEngine.MonoBehaviour
{
    private UnityEngine.Transform cameraTransform;
    private UnityEngine.Vector3 cameraLastPosition = new UnityEngine.Vector3();
    private UnityEngine.Quaternion cameraLastRotation = new UnityEngine.Quaternion();
    private long prevHeapUsed;

    private void Awake()
    {
        if (gameObject.name != "HUD")
        {
            UnityEngine.Debug.LogError(
                "GUIOptimizer game object has to be named \"HUD\" in order to receive iOS events");
        }
    }


    private void Update()
    {
        if (VRManagerShared.Active)
            return;

        DebugUsage();
        
        // Managed heap in whole megabytes; because prevHeapUsed starts at 0, a heap of 150 MB
        // passes the 100 MB check.
        var totalMemory = (int) (GC.GetTotalMemory(false) / 1024 / 1024); // to managed mem, we have VMP plugin for native mem
        const int heapRealocationCriteria = 100;
        if (Math.Abs(prevHeapUsed - totalMemory) >= heapRealocationCriteria &&
            UnityEngine.Camera.main != null)
        {
            // The first qualifying frame only caches the camera. Later ones collect when position
            // and rotation exactly equal those recorded on the previous qualifying frame, then
            // reset the baseline to the post-collection size; while the camera moves the baseline
            // is kept, so the check repeats.
            if (cameraTransform != null)
            {
                if (cameraLastPosition.Equals(cameraTransform.position) &&
                    cameraLastRotation.Equals(cameraTransform.rotation))
                {
                    GC.Collect();
                    totalMemory = (int) (GC.GetTotalMemory(false) / 1024 / 1024);
                    prevHeapUsed = totalMemory;
                }
                
                cameraLastPosition = cameraTransform.position;
                cameraLastRotation = cameraTransform.rotation;
            }
            else
                cameraTransform = UnityEngine.Camera.main.transform;
        }
    }


    public void OnAndroidBeforePause(string message)
    {
        SceneBuilder.Instance?.OnAndroidBeforePause();
    }


    private void DebugUsage()
    {
    }
}
