/*
 * Shows edge arrows on a VR canvas, with the canvas enabled only while the camera-share state is
 * SLAVE. UpdatePosition takes the reticle's screen position and forward direction and tests
 * whether the reticle lies inside a margin box. If it does not, it shows the arrow, fades it in by
 * how far the reticle has strayed, and rotates it by the reticle direction's projection onto the
 * camera plane. Outside VR the object deactivates itself in Awake, so nothing else runs.
 */
using amazon.lib;
using amazon.lib.Notifier;

using aux;

using static SceneBuilder;


using UnityEngine;

public class ArrowsSlaveVRCanves : MonoBehaviour
{
    [SerializeField]
    CanvasGroup canvasGroup;
    [SerializeField]
    Canvas canvas;
    [SerializeField]
    private RectTransform arrowRect;

    /// <summary>
    /// Cached in Awake only when VR is active; UpdatePosition relies on Awake having reached that
    /// point.
    /// </summary>
    private Camera cam;
    private Transform camTransform;

    private void Awake()
    {
        if (!VRManagerShared.Active)
        {
            gameObject.SetActive(false);
            return;
        }
        cam = UnityHelpersShared.Camera3d;
        camTransform = UnityHelpersShared.CameraTransform;

        NetworkControl.Instance.Client.CameraShare_LocalUser_State += HandleCameraShareStateChange;
    }

    private void OnDestroy()
    {
        if (NetworkControl.Instance != null && NetworkControl.Instance.Client != null)
            NetworkControl.Instance.Client.CameraShare_LocalUser_State -= HandleCameraShareStateChange;
    }

    /// <summary>
    /// Any state other than SLAVE disables the canvas, including a change away from SLAVE.
    /// </summary>
    private void HandleCameraShareStateChange(NetworkUser.CameraShareState state)
    {
        ToggleActiveForCameraShare(state == NetworkUser.CameraShareState.SLAVE);
    }
    void ToggleActiveForCameraShare(bool active)
    {
        canvas.enabled = active;
    }

    void ToggleArrowsVisible(bool visible)
    {
        arrowRect.gameObject.SetActive(visible);
    }


    public void UpdatePosition(Vector3 screenReticlePos, Vector3 reticleForward)
    {      
        // Example with a 1000x800 camera: the margin width is 800 and the height is 640, so
        // screenReticleRight is 100 and screenReticleTop is 80, and the reticle counts as inside
        // when x is 100..800 and y is 80..640.
        float marginPortion = 0.8f;
        // Preparing margin box
        float screenPercentMarginWidth = cam.pixelWidth * marginPortion;
        float screenPercentMarginHeight = cam.pixelHeight * marginPortion;
        float screenReticleRight = (cam.pixelWidth - screenPercentMarginWidth) * 0.5f;
        float screenReticleTop = (cam.pixelHeight - screenPercentMarginHeight) * 0.5f;

        // percentMarginBorderClamped keeps the largest overshoot over all four borders, as a
        // fraction of screen width or height; any overshoot marks the reticle as off-screen.
        bool isScreenReticleVisible = true;
        float percentMarginBorderClamped = 0.0f;
        float percentMarginBorder = 0.0f;
        // A non-positive z puts the reticle behind the camera, so the border tests are skipped and
        // the arrow is always shown at full alpha.
        bool zPos = screenReticlePos.z > 0;
        if (zPos)
        {
            if (screenReticlePos.x < screenReticleRight) // Left border
            {
                // Example: x = 50 gives (100 - 50) / 1000 = 0.05.
                percentMarginBorder = (screenReticleRight - screenReticlePos.x) / cam.pixelWidth;
                if (percentMarginBorder > percentMarginBorderClamped)
                {
                    percentMarginBorderClamped = percentMarginBorder;
                    isScreenReticleVisible = false;
                }
            }
            if (screenReticlePos.x > screenPercentMarginWidth) // Right border
            {
                percentMarginBorder = (screenReticlePos.x - screenPercentMarginWidth) / cam.pixelWidth;
                if (percentMarginBorder > percentMarginBorderClamped)
                {
                    percentMarginBorderClamped = percentMarginBorder;
                    isScreenReticleVisible = false;
                }
            }
            if (screenReticlePos.y < screenReticleTop) // Top border
            {
                percentMarginBorder = (screenReticleTop - screenReticlePos.y) / cam.pixelHeight;
                if (percentMarginBorder > percentMarginBorderClamped)
                {
                    percentMarginBorderClamped = percentMarginBorder;
                    isScreenReticleVisible = false;
                }
            }
            if (screenReticlePos.y > screenPercentMarginHeight) // Bottom border
            {
                percentMarginBorder = (screenReticlePos.y - screenPercentMarginHeight) / cam.pixelHeight;
                if (percentMarginBorder > percentMarginBorderClamped)
                {
                    percentMarginBorderClamped = percentMarginBorder;
                    isScreenReticleVisible = false;
                }
            }
        }

        bool viewableReticle = zPos && isScreenReticleVisible;
        ToggleArrowsVisible(!viewableReticle);

        if (!viewableReticle)
        {
            // Alpha multiplies the overshoot by 5 and clamps it to 0..1: an overshoot of 0.05
            // gives 0.25, and any overshoot of 0.2 or more gives full opacity.
            canvasGroup.alpha = zPos ? Mathf.Clamp01(percentMarginBorderClamped * 5f) : 1f; // we should get max oppacity when onScreen circle disappear from sight of view

            // Rotating arrow
            Vector3 arrowForward = reticleForward - camTransform.forward * Vector3.Dot(camTransform.forward, reticleForward);
            // Subtracting reticleForward's part along the camera's forward axis leaves its
            // in-view-plane part, which these dot products express in camera right and up
            // coordinates.
            float arrowX = Vector3.Dot(arrowForward, camTransform.right);
            float arrowY = Vector3.Dot(arrowForward, camTransform.up);
            Vector3 arrowVector2 = new Vector3(arrowX, arrowY, 0);

            // The arrow's local +X axis is rotated onto the negated in-plane vector.
            Quaternion arrowRotation = Quaternion.FromToRotation(new Vector3(1, 0, 0), -arrowVector2);

            arrowRect.localRotation = arrowRotation;
        }
    }
}
