/*
 * Turns the keyboard up/down arrows, an Xbox D-pad axis and, when enabled, the VR right pad into
 * repeated up/down callbacks. Init must run first to supply the handler (true for down, false for
 * up) and an activity check; until then Update does nothing. Each direction keeps its own
 * countdown: a press fires at once, holding fires again after 0.4 s and then every 0.125 s.
 * Keyboard and VR share that per-direction countdown. Inactivity or a recently focused input field
 * resets both countdowns.
 */
using System;
using UnityEngine;

public class ArrowsHotkey : MonoBehaviour
{
    private const float arrowsPerSecond = 8f;

    private float continiousDelayLeft_UP;
    private float continiousDelayLeft_Down;
    private float countiniousDelayFirst = 0.4f;
    private float countiniousDelay = 0.125f;
    private float xboxDelay = 0.4f;
    private bool isInitialized;
    private Action<bool> HandleArrow;
    private Func<bool> isActive;
    private BaseVRControllersInput vrInput;
    /// <summary>
    /// Time left before a held D-pad may fire again; zero lets the next tilt fire at once.
    /// </summary>
    private float xboxDelayLeft;

    public void Init(Action<bool> HandleArrow, Func<bool> isActive)
    {
        this.HandleArrow = HandleArrow;
        this.isActive = isActive;
        this.isInitialized = true;
    }

    private void Start()
    {
        this.vrInput = VRManagerShared.Instance.Controllers;
    }

    private void Update()
    {
        if (!this.isInitialized)
            return;
        if (!this.CanUseHotkeys())
        {
            this.continiousDelayLeft_Down = this.countiniousDelayFirst;
            this.continiousDelayLeft_UP = this.countiniousDelayFirst;
        }
        else
        {
            this.UpdArrowKeys(ref this.continiousDelayLeft_Down, KeyCode.DownArrow, () => this.HandleArrow(true));
            this.UpdArrowKeys(ref this.continiousDelayLeft_UP, KeyCode.UpArrow, () => this.HandleArrow(false));
            this.UpdateXboxArrows();
            // The VR pad is polled only when a controller input exists and is set to scroll the
            // GUI with the right pad; otherwise Update returns here.
            if (this.vrInput == null || !this.vrInput.UseRightPadForGuiScroll)
                return;
            this.UpdVRKeysDown(ref this.continiousDelayLeft_Down, () => this.HandleArrow(true));
            this.UpdVRKeysUp(ref this.continiousDelayLeft_UP, () => this.HandleArrow(false));
        }
    }

    private bool CanUseHotkeys()
    {
        if (this.isInitialized && !UIHelperShared.IsSomeInputFieldFocusedLastTwoFrames)
            return this.isActive();
        return false;
    }

    private void UpdArrowKeys(ref float continiousDelayLeft, KeyCode arrowKey, Action act)
    {
        this.UpdKeys(ref continiousDelayLeft, () => Input.GetKeyDown(arrowKey), () => Input.GetKey(arrowKey), () => Input.GetKeyUp(arrowKey), act);
    }

    private void UpdVRKeysDown(ref float continiousDelayLeft, Action act)
    {
        this.UpdKeys(ref continiousDelayLeft, new Func<bool>(this.vrInput.IsRightPadBottom_Down), new Func<bool>(this.vrInput.IsRightPadBottom_Pressed), new Func<bool>(this.vrInput.IsRightPad_Up), act);
    }

    private void UpdVRKeysUp(ref float continiousDelayLeft, Action act)
    {
        this.UpdKeys(ref continiousDelayLeft, new Func<bool>(this.vrInput.IsRightPadTop_Down), new Func<bool>(this.vrInput.IsRightPadTop_Pressed), new Func<bool>(this.vrInput.IsRightPad_Up), act);
    }

    /// <summary>
    /// Example of holding a key: the press frame fires and sets 0.4; each frame subtracts
    /// deltaTime; once the countdown is below zero, the next held frame fires and sets 0.125,
    /// giving about eight repeats per second. Release resets it to 0.4. The subtraction stops once
    /// the value is negative, so it never drifts far below zero.
    /// </summary>
    private void UpdKeys(ref float continiousDelayLeft, Func<bool> keyDown, Func<bool> keyPressed, Func<bool> keyUp, Action act)
    {
        if (keyDown())
        {
            act();
            continiousDelayLeft = this.countiniousDelayFirst;
        }
        if (keyPressed() && continiousDelayLeft < 0f)
        {
            act();
            continiousDelayLeft = this.countiniousDelay;
        }
        if (keyUp())
            continiousDelayLeft = this.countiniousDelayFirst;
        if (continiousDelayLeft < 0f)
            return;
        continiousDelayLeft -= Time.deltaTime;
    }

    private void UpdateXboxArrows()
    {
        float axis = Input.GetAxis("360DpadY");
        // A magnitude below 0.01 counts as released and clears the delay. A held tilt fires on the
        // first frame and then every 0.4 s. A negative axis passes true, the same value the down
        // arrow uses.
        if (Mathf.Abs(axis) < 0.01f)
        {
            this.xboxDelayLeft = 0.0f;
        }
        else
        {
            if (this.xboxDelayLeft <= 0f)
            {
                this.HandleArrow(axis < 0f);
                this.xboxDelayLeft = this.xboxDelay;
            }
            this.xboxDelayLeft -= Time.deltaTime;
        }
    }
}
