/*
 * Turns a canvas's pixel-perfect mode off, then turns it back on after enough smooth frame time
 * has passed. Each call restarts a single coroutine. Only frames faster than lagThreshold count
 * toward restorePixelPerfectDelaySeconds, so slow frames push the restore later.
 */
using System.Collections;
using UnityEngine;

public class PixelPerfectDisabler: MonoBehaviour
{
    public bool IsActive { get; set; }
 
    [SerializeField] private Canvas canvas;
    [SerializeField] private float restorePixelPerfectDelaySeconds;
 
    [Range(0.0166f, 0.25f)]
    [Tooltip("lagThreshold (sec) | FPS.\nonly counts delay, when frame time less than lagThreshold\n" +
        "| 0.0166              | 60 FPS  |\n" +
        "| 0.0333              | 30 FPS  |\n" +
        "| 0.0500              | 20 FPS  |\n" +
        "| 0.1000              | 10 FPS  |\n" +
        "| 0.2500              | 4 FPS   |")]
    [SerializeField] private float lagThreshold = 0.05f;
 
    private Coroutine toggleCoroutine;
 
    public void DisablePixelPerfectTemporarily()
    {
        // Restarting throws away the time already counted, so repeated calls keep pushing the
        // restore back.
        if (toggleCoroutine != null) StopCoroutine(toggleCoroutine);
        toggleCoroutine = StartCoroutine(WaitForStableFramesAndEnable());
    }
 
    IEnumerator WaitForStableFramesAndEnable()
    {
        canvas.pixelPerfect = false;
        float accumulatedTime = 0;
        while (accumulatedTime < restorePixelPerfectDelaySeconds)
        {
            yield return null;
            // Example: with a threshold of 0.05, a 0.1 s frame adds nothing and a 0.016 s frame
            // adds 0.016.
            if (Time.deltaTime < lagThreshold) accumulatedTime += Time.deltaTime;
        }
        canvas.pixelPerfect = true;
        toggleCoroutine = null;
    }
}
