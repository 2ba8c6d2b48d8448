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

    /// <summary> The loaded project's preview from the 3D view, stored as its thumbnail (JPEG). </summary>
    public void UpdatePreview()
    {
        var project = LoadedProject.Instance;
        var texture = project == null ? null : ReadPixels();
        if (texture == null)
            return;
        try
        {
            var result = project.Prj4_UpdateTrumb(new System.IO.MemoryStream(texture.EncodeToJPG()), "image/jpeg");
            if (!result.IsOk)
                Debug.LogError($"project preview: {result.res}");
        }
        finally
        {
            TextureHelper.DestroyTexture(texture);
        }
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

// Written from its callers (the issue screens, the ruler toolbar, markup and stamp shots): the picture an issue starts from,
// taken at the end of the frame and handed to the callback.
public class ScreenBaker : MonoBehaviour
{
    /// <summary> The 3D view's area; makeCameraFullscreen renders the camera over the whole screen. </summary>
    public void CreateScreenShot(bool makeCameraFullscreen, Action<Texture2D> callback) =>
        ScreenshotMaker.Instance.ReadPixelsAsync(makeCameraFullscreen, callback);

    /// <summary> The 3D view's area as it stands on screen. </summary>
    public void CreateScreenOfCurrentCameraArea(Action<Texture2D> callback) =>
        ScreenshotMaker.Instance.ReadPixelsAsync(false, callback);

    /// <summary> The whole screen with its UI; skipFrame waits a frame more, so UI hidden just before is gone. </summary>
    public void CreateGUIScreenShot(bool skipFrame, Action<Texture2D> callback) =>
        StartCoroutine(captureScreen(skipFrame, callback));

    private IEnumerator captureScreen(bool skipFrame, Action<Texture2D> callback)
    {
        if (skipFrame)
            yield return null;
        yield return new WaitForEndOfFrame();
        callback?.Invoke(ScreenCapture.CaptureScreenshotAsTexture());
    }
}
