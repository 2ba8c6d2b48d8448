/*
 * Each frame, shows SceneBuilder's render texture in the RawImage while that texture exists and is
 * created; otherwise clears the image to fully transparent.
 */
using UnityEngine;
using UnityEngine.UI;

public class ScreenshotRenderUI5 : MonoBehaviour {
    
    [SerializeField] private RawImage image;

    void Update()
    {
        bool screenshotActive = false;
        if (SceneBuilder.Instance != null && SceneBuilder.Instance.RenderImage != null)
        {
            if (SceneBuilder.Instance.RenderImage.IsCreated())
            {
                screenshotActive = true;
                image.texture = SceneBuilder.Instance.RenderImage;
                image.color = Color.white;
            }
            else
            {
                // A render texture that exists but isn't created triggers DisableScreenshot.Call,
                // and the image is still cleared below in the same frame.
                DisableScreenshot.Call();
            }
        }

        if (!screenshotActive)
        {
            image.texture = null;
            image.color = new Color(0, 0 ,0, 0);
        }
    }
}
