// Written from its callers: renders the 3D view's camera into textures for the scene's screenshot backup, the
// big screenshot, issue pictures, marker screenshots and clash snapshots (the rendering itself is the engine's).
using System;
using System.Collections;
using UnityEngine;
using aux;

public class ScreenshotMaker : MonoBehaviour
{
    public static ScreenshotMaker Instance => Singleton<ScreenshotMaker>.Instance;

    /// <summary> The camera screenshots are taken with: the 3D view's. </summary>
    public Camera TargetCamera() => UnityHelpersShared.Camera3d;

    /// <summary> Renders camera into target, then runs read with target active; the camera's target and the active one are put back. </summary>
    public static void RenderToTarget(Camera camera, RenderTexture target, Action read)
    {
        var previousTarget = camera.targetTexture;
        var previousActive = RenderTexture.active;
        camera.targetTexture = target;
        try
        {
            camera.Render();
            RenderTexture.active = target;
            read?.Invoke();
        }
        finally
        {
            camera.targetTexture = previousTarget;
            RenderTexture.active = previousActive;
        }
    }

    /// <summary> Renders the target camera into target; false when there is no camera. </summary>
    public bool RenderToTarget(RenderTexture target)
    {
        var camera = TargetCamera();
        if (camera == null)
            return false;
        RenderToTarget(camera, target, null);
        return true;
    }

    /// <summary> The 3D view's area of the screen in a new texture; null without a camera. </summary>
    public Texture2D ReadPixels() => ReadPixels(false);

    /// <summary> ReadPixels at the end of the frame, handed to callback; makeCameraFullscreen renders the camera over the whole screen. </summary>
    public void ReadPixelsAsync(bool makeCameraFullscreen, Action<Texture2D> callback)
    {
        StartCoroutine(readPixelsAtEndOfFrame(makeCameraFullscreen, callback));
    }

    private IEnumerator readPixelsAtEndOfFrame(bool makeCameraFullscreen, Action<Texture2D> callback)
    {
        yield return new WaitForEndOfFrame();
        callback?.Invoke(ReadPixels(makeCameraFullscreen));
    }

    private Texture2D ReadPixels(bool makeCameraFullscreen)
    {
        var camera = TargetCamera();
        if (camera == null)
            return null;
        var cameraRect = camera.rect;
        if (makeCameraFullscreen)
            camera.rect = new Rect(0f, 0f, 1f, 1f);
        var pixelRect = camera.pixelRect;
        var texture = TextureHelper.CreateEmpty("ScreenshotMaker texture", (int)pixelRect.width, (int)pixelRect.height, TextureFormat.RGB24, false);
        var rt = TextureHelper.GetRenderTexture("ScreenshotMaker render texture", true, Screen.width, Screen.height);
        try
        {
            RenderToTarget(camera, rt, () => texture.ReadPixels(pixelRect, 0, 0));
            texture.Apply();
        }
        finally
        {
            camera.rect = cameraRect;
            TextureHelper.ReleaseRenderTexture(rt);
        }
        return texture;
    }
}
