/*
 * Drives a controller-mounted VR laser pointer. Update turns trigger presses into single clicks,
 * double clicks and hold-to-teleport, and LateUpdate draws the beam and reticle to the first UI or
 * 3D hit and colours them. The owner has to call both every frame. They share the press state: a
 * UI hit in LateUpdate cancels a pending teleport, and during a hold Update blends the colour that
 * LateUpdate last set. LazerEndpoint only holds the reticle references.
 */
using System;
using application.logic;
using MotionInput;
using input2;
using UnityEngine;
using UnityEngine.UI;
using aux;

public class LazerEndpoint : MonoBehaviour
{
    public Canvas canvas;
    public Image reticle;
    public Transform reticleTransform;
}

public class VRLazer
{
    LazerEndpoint reticleCanvas;
    private LineRenderer lineRenderer;

    Transform raycastControllerTransform;

    bool raycastEnabled;

    /// <summary>
    /// Times in seconds, each measured from the most recent press-down.
    /// </summary>
    private const float clickInterval = 0.3f;
    private const float doubleClickInterval = 0.4f;
    private const float holdForTeleportInterval = 0.6f;

    

    DateTime lastClick = DateTime.Today;

    bool waitingForDoubleClick;
    bool holdingTriggerForTeleport;

    /// <summary>
    /// Static; while set, 3D hits keep the default blue beam instead of the surface colour.
    /// </summary>
    public static bool BlockColorSet;

    Func<bool> isLazerTriggerPressed;

    private readonly UIRaycaster _raycasterUI;

    public VRLazer(LazerEndpoint reticleCanvas, LineRenderer lineRenderer,
        Transform raycastControllerTransform, Func<bool> isLazerTriggerPressed)
    {
        this.reticleCanvas = reticleCanvas;
        this.lineRenderer = lineRenderer;
        this.raycastControllerTransform = raycastControllerTransform;
        this.isLazerTriggerPressed = isLazerTriggerPressed;

        _raycasterUI = new UIRaycaster();
    }

    public void ToggleRaycast(bool enabled)
    {
        raycastEnabled = enabled;
    }

    private bool wasLazerPressed;
    /// <summary>
    /// Set by a double click, so the release that ends it does not also fire a single click.
    /// </summary>
    bool ignoreNextUp;
    
    /// <summary>
    /// Rays at the last two press-downs; a double click is sent with the earlier one, the first
    /// press's ray.
    /// </summary>
    Ray previousRayOnClickDown;
    Ray secondPreviousRayOnClickDown;

    public Ray GetRayFromController()
    {
        return new Ray(raycastControllerTransform.position, raycastControllerTransform.forward);
    }

    public void Update()
    {
        Ray controllerRay = GetRayFromController();

        bool currentLazerPressed = isLazerTriggerPressed.Invoke();

        if (wasLazerPressed && !currentLazerPressed && !ignoreNextUp)
        {
            // A single click fires on release within 0.3 s of the press, using the press-down ray
            // rather than the current one; e.g. a release after 0.2 s clicks, one after 0.5 s does
            // not.
            if ((DateTime.Now - lastClick).TotalSeconds < clickInterval)
            {
                Clicks3D.Instance?.VR_Click(previousRayOnClickDown);
            }
        }

        if (waitingForDoubleClick)
        {
            if ((DateTime.Now - lastClick).TotalSeconds > doubleClickInterval)
            {
                waitingForDoubleClick = false;
            }
        }

        if (currentLazerPressed && !wasLazerPressed)
        {
            secondPreviousRayOnClickDown = previousRayOnClickDown;
            previousRayOnClickDown = controllerRay;

            // A second press within 0.4 s of the first press counts as a double click.
            if (waitingForDoubleClick && (DateTime.Now - lastClick).TotalSeconds < doubleClickInterval)
            {
                Clicks3D.Instance?.VR_SecondClick(secondPreviousRayOnClickDown);
                ignoreNextUp = true;
            }
            else
            {
                waitingForDoubleClick = true;
                ignoreNextUp = false;
            }

            lastClick = DateTime.Now;
            holdingTriggerForTeleport = true;
        }

        // Holding does nothing while the ray hits the ruler layer or the user is a camera-share
        // observer, and letting go clears the pending teleport.
        if (isLazerTriggerPressed.Invoke() && !IsRayBlocked(controllerRay) && !FeaturesController.IsCameraShareObserver())
        {
            if (holdingTriggerForTeleport)
            {
                float pressedInterval = (float)(DateTime.Now - lastClick).TotalSeconds;
                // Clearing the flag means a teleport happens at most once per press.
                if (pressedInterval >= holdForTeleportInterval)
                {
                    holdingTriggerForTeleport = false;
                    Clicks3DHelperShared.TeleportByRay(controllerRay);
                    V50.UndoRedo3D.Instance.NotifyCameraChanged(false);
                }
                else
                {
                    // Quadratic ramp: at 0.3 s of 0.6 s the factor is 0.25. Because it lerps from
                    // the current colour, the shift toward cyan builds up over frames.
                    float colorFactor = pressedInterval / holdForTeleportInterval;
                    colorFactor *= colorFactor;
                    SetRayColor(Color.Lerp(lineRenderer.material.color, Color.cyan, colorFactor));
                }

            }
        }
        else
        {
            holdingTriggerForTeleport = false;
        }

        wasLazerPressed = currentLazerPressed;
    }

    public void LateUpdate()
    {
        lineRenderer.enabled = raycastEnabled;
        reticleCanvas.reticle.enabled = raycastEnabled;

        if (!raycastEnabled)
        {
            return;
        }

        if (!lineRenderer.enabled)
        {
            return;
        }

        var controllerRay = GetRayFromController();

        if (_raycasterUI.Raycast(controllerRay, out var hitInfoUI))
        {
            lineRenderer.SetPosition(0, raycastControllerTransform.position);
            lineRenderer.SetPosition(1, hitInfoUI.point);

            SetRayColor(Color.blue);
            // Pointing at UI cancels a hold-to-teleport in progress.
            holdingTriggerForTeleport = false;
        }
        else
        {
            Clicks3DHelperShared.GetHitByRay(controllerRay, out Hit3D hit);

            // With no 3D hit the beam is drawn 300 units along the ray.
            float dist = 300;
            Color color = Color.blue;
            Vector3 normal = Vector3.zero;

            if (hit != null)
            {
                dist = hit.distance;
                if (!BlockColorSet) color = hit.color;
                normal = hit.normal;
            }

            Vector3 hitPos = raycastControllerTransform.position + controllerRay.direction * dist;

            lineRenderer.SetPosition(0, raycastControllerTransform.position);
            lineRenderer.SetPosition(1, hitPos);

            reticleCanvas.reticleTransform.position = hitPos;
            // Turns the reticle so its forward axis lies along the surface normal; with no normal
            // it is reset.
            if (normal != Vector3.zero) reticleCanvas.reticleTransform.rotation = Quaternion.FromToRotation(Vector3.forward, normal);
            else reticleCanvas.reticleTransform.rotation = Quaternion.identity;

            // During a hold the colour is left to Update's cyan ramp.
            if (!holdingTriggerForTeleport)
            {
                SetRayColor(color);
            }
        }
    }

    private bool IsRayBlocked(Ray ray)
    {
        // Tests only the ruler layer, out to the 3D camera's far clip plane.
        int layerMask = (1 << Clicks3DHelperShared.layerRulerS);
        float far = UnityHelpersShared.Camera3d.farClipPlane;
        return Physics.Raycast(ray, out var hit, far, layerMask);
    }

    private void SetRayColor(Color color)
    {
        reticleCanvas.reticle.color = color;
        lineRenderer.material.color = color;
    }
}
