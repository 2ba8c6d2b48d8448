/*
 * On tablets, this takes a scene screenshot for the camera preview, requests a memory reserve and
 * waits up to two seconds for it, then opens the platform webcam photo taker. It reports the
 * outcome through the caller's callback, waits 0.7 seconds and clears the screenshot. On other
 * platforms it goes straight to the camera with no screenshot or reserve. A flag rejects a tablet
 * call that overlaps a running one with (false, null). When no webcam device exists or useCamera
 * is false, the callback receives (false, null) at once.
 */
using System;
using System.Collections;
using UnityEngine;
using aux;

/// <summary>
/// Mainly to Show better camera preview.
/// Makes a screenshot of the scene, then reserves memory, waits up to WAIT_FOR_MEMORY_IN_SEC for memory reservation, then takes a photo using webcam.
/// The screenshot is used in the camera preview on the tablet.
/// </summary>
public class PhotoTaker : MonoBehaviour
{
    public static PhotoTaker Instance => Singleton<PhotoTaker>.Instance;
    /// <summary>
    /// Owns one memory reservation so that it is released when the using block in
    /// ReserveMemoryAndMakeScreenshot ends, or by the finalizer if Dispose is never reached;
    /// nulling the field makes a second Dispose call do nothing.
    /// </summary>
    public class PhotoMemoryHolder : IDisposable
    {
        public SceneBuilder.MemReserve memReserve { get; private set; }

        public PhotoMemoryHolder(SceneBuilder.MemReserve memReserve)
        {
            this.memReserve = memReserve;
        }

        public void Dispose()
        {
            if (memReserve != null)
            {
                memReserve.Dispose();
                memReserve = null;
            }
        }

        /// <summary>
        /// Backstop only: the reservation is released here if the holder was never disposed.
        /// </summary>
        ~PhotoMemoryHolder()
        {
            Dispose();
        }
    }

    /// <summary>
    /// The three timings are in seconds of frame time, counted down with Time.deltaTime rather than
    /// WaitForSeconds.
    /// </summary>
    private const float WAIT_FOR_MEMORY_IN_SEC = 2f;
    private const float WAIT_FOR_SCREENSHOT_IN_SEC = 0.5f;
    private const float WAIT_FOR_SCENE_TO_LOAD_IN_SEC = 0.7f;
    /// <summary>
    /// Set only inside ReserveMemoryAndMakeScreenshot and cleared when its outer using block ends,
    /// which happens before onFinish is called, so a TakePhoto call made from inside the callback
    /// is not rejected.
    /// </summary>
    private bool photoTakingWithMemoryReserveInProgress = false;
    private bool logging = false;
    private Coroutine takingPhotoRoutine = null;

    public void TakePhoto(Action<bool, Texture2D> onFinish, bool useCamera)
    {
        DebugLog("TakePhotoReserveMemory");

        if (photoTakingWithMemoryReserveInProgress)
        {
            DebugLog("photo routine is already running, return null");

            onFinish(false, null);

            return;
        }

        if (RuntimePropertiesShared.IsTablet.Value)
        {
            // Reached only when the flag is clear, for example during the 0.7 second wait after an
            // earlier callback; stopping that routine skips its ClearScreenShotTop, and the new
            // run makes its own screenshot.
            if (takingPhotoRoutine != null)
            {
                StopCoroutine(takingPhotoRoutine);
                takingPhotoRoutine = null;
            }

            takingPhotoRoutine = StartCoroutine(ReserveMemoryAndMakeScreenshot(onFinish, useCamera));
        }
        else
        {
            // This path runs with no in-progress guard, and the callback comes from whatever the
            // platform photo taker does.
            InnerTakePhoto((res, tex) => onFinish(res, tex), useCamera);
        }
    }

    private IEnumerator ReserveMemoryAndMakeScreenshot(Action<bool, Texture2D> onInnerFinish, bool useCamera)
    {
        var result = false;
        Texture2D photo = null;

        // The disposer clears the in-progress flag when this block is left, after the reserve
        // below has already been disposed.
        using (new ActionDisposer(() => photoTakingWithMemoryReserveInProgress = false))
        {
            photoTakingWithMemoryReserveInProgress = true;

            // WITHOUT THIS METHOD PHOTO TAKING FAILS OVERTIME 
            // WE ARE NOT SURE EXACTLY WHY IT HAPPENS BUT WE ARE PRETTY SURE ABOUT A SOURCE OF THIS HARDCODE - HARDWARE FAILURE
            yield return MakeSceneScreenshot();

            // The reserve is requested only after the screenshot step. It is held until the photo
            // callback has fired plus 0.2 seconds.
            using (var photoProcess = new PhotoMemoryHolder(SceneBuilder.MemReserve.RequestAll()))
            {
                // Returns after the timeout even if the reserve never became ready, so the photo
                // is still attempted.
                yield return WaitForMemoryReserve(photoProcess);

                var waitingForPhoto = true;

                // Captures locals so the coroutine can poll for completion; if the callback runs
                // synchronously, waitingForPhoto is already false and the loop below is skipped.
                Action<bool, Texture2D> tmpOnFinish = (res, tex) =>
                {
                    waitingForPhoto = false;
                    result = res;
                    photo = tex;
                };

                InnerTakePhoto(tmpOnFinish, useCamera);

                // There is no timeout here: the routine stays in this loop, one frame per pass,
                // until the platform invokes the callback.
                while (waitingForPhoto)
                {
                    yield return null;
                }

                yield return new WaitForSeconds(0.2f);
            }
        }
        
        yield return null;

        // The caller is notified only after the reserve is released and the flag is cleared, one
        // frame after the using blocks close.
        onInnerFinish(result, photo);
        
        yield return new WaitForSeconds(WAIT_FOR_SCENE_TO_LOAD_IN_SEC);

        // The screenshot stays up for WAIT_FOR_SCENE_TO_LOAD_IN_SEC after the callback; the
        // null-conditional covers a scene builder that was destroyed meanwhile.
        SceneBuilder.Instance?.ClearScreenShotTop();

        DebugLog("clear screenshot");
    }

    private IEnumerator MakeSceneScreenshot()
    {
        if (SceneBuilder.Instance != null)
        {
            if (SceneBuilder.Instance.MakeScreenshotTop())
            {
                yield return null;

                // The frame spent on the first yield is already counted: at 60 fps, 0.5 - 0.0167
                // leaves about 0.483 seconds, roughly 29 more frames of polling.
                var timeLeft = WAIT_FOR_SCREENSHOT_IN_SEC - Time.deltaTime;

                // Polling ends on timeout, when the scene builder disappears, or when the
                // screenshot exists, whichever comes first.
                while (timeLeft >= 0 && SceneBuilder.Instance != null && !SceneBuilder.Instance.IsScreenShotExist())
                {
                    timeLeft -= Time.deltaTime;

                    yield return null;
                }

                if (SceneBuilder.Instance != null)
                {
                    if (!SceneBuilder.Instance.IsScreenShotExist())
                    {
                        DebugLog(string.Format("waited for {0:F} seconds, screenshot still not ready", WAIT_FOR_SCREENSHOT_IN_SEC));
                    }
                    else
                    {
                        // Elapsed time is the budget minus what remains, e.g. 0.5 - 0.3 = 0.2
                        // seconds.
                        DebugLog(string.Format("waited for {0:F} seconds, screenshot taken", WAIT_FOR_SCREENSHOT_IN_SEC - timeLeft));
                    }
                }
                else
                {
                    DebugLog("scene unloaded");
                }
            }
            else
            {
                // When MakeScreenshotTop refuses, there is no wait and the photo flow continues
                // without a preview screenshot.
                DebugLog("screenshot not avaliable");
            }
        }
    }

    private IEnumerator WaitForMemoryReserve(PhotoMemoryHolder photoProcess)
    {
        var timeLeft = WAIT_FOR_MEMORY_IN_SEC;

        // At 30 fps this is about 60 frames; the loop exits once timeLeft drops below zero or the
        // reserve reports Ready.
        while (timeLeft >= 0 && !photoProcess.memReserve.Ready)
        {
            timeLeft -= Time.deltaTime;

            yield return null;
        }

        // The outcome is only logged; the caller takes the photo either way.
        if (!photoProcess.memReserve.Ready)
        {
            DebugLog(string.Format("waited for {0:F} seconds, taking photo anyway", WAIT_FOR_MEMORY_IN_SEC));
        }
        else
        {
            DebugLog(string.Format("waited for {0:F} seconds, memory reserved", WAIT_FOR_MEMORY_IN_SEC - timeLeft));
        }
    }

    /// <summary>
    /// Messages are written, as warnings, only when logging is true.
    /// </summary>
    private void DebugLog(string str)
    {
        if (logging)
        {
            Debug.LogWarning(str);
        }
    }

    private void InnerTakePhoto(Action<bool, Texture2D> onFinish, bool useCamera)
    {
        Debug.Log("TakePhoto");
        // The non-short-circuit & evaluates HasCamera, and so enumerates webcam devices, even when
        // useCamera is false.
        if (HasCamera() & useCamera)
        {
            // The platform photo taker now owns the callback; nothing here calls it on this path.
            SingletonShared<IPlatformSpecific>.Instance.OpenWebCameraPhotoTaker(onFinish);
            return;
        }
        onFinish(false, null);
    }

    /// <summary>
    /// True when Unity reports at least one webcam device.
    /// </summary>
    public static bool HasCamera()
    {
        return WebCamTexture.devices.Length > 0;
    }
}
