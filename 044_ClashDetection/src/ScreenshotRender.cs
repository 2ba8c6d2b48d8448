/*
 * Blits SceneBuilder's render texture to the camera output, and calls DisableScreenshot when the
 * texture exists but is not created.
 */
using UnityEngine;

public class ScreenshotRender : MonoBehaviour
{
    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        // With no builder or image, the destination is left untouched.
        if (SceneBuilder.Instance != null && SceneBuilder.Instance.RenderImage != null)
            if (SceneBuilder.Instance.RenderImage.IsCreated())
                Graphics.Blit(SceneBuilder.Instance.RenderImage, destination);
            else
                DisableScreenshot.Call();
    }
}
