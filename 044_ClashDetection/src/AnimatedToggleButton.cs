/*
 * Mirrors a toggle button's hover, toggled and interactable state into Animator bools, and keeps
 * the button's rect refreshed while the animator plays a transition after a toggle. Awake seeds
 * the bools and subscribes the handlers. A state change arms a short frame countdown that
 * LateUpdate uses up, and the countdown restarts for as long as the visible button is still
 * transitioning.
 */
using System;
using iGUI;
using ui.common;
using UnityEngine;

public class AnimatedToggleButton : ToggleButton
{
    private const uint RefreshFrameCount = 2;

    [Header("AnimatedToggleButton")]
    [SerializeField]
    private Animator animator;

    /// <summary>
    /// Frames left in which LateUpdate calls refreshRect; zero means nothing to refresh.
    /// </summary>
    private uint currentRefreshFrameCount;

    protected override void Awake()
    {
        base.Awake();
        currentRefreshFrameCount = 0;
        animator.SetBool("hovered", false);
        animator.SetBool("toggled", IsOn);
        animator.SetBool("passive", !Interactable);
        // Keeps the animator's current state when the object is disabled, so the bools set here
        // survive hiding and showing.
        animator.keepAnimatorStateOnDisable = true;

        CurrentStateChanged += OnCurrentStateChanged;
        changeAccessibilityCallback += OnAccessibilityChanged;

        mouseOverCallback += OnMouseMoved;
        mouseOutCallback += OnMouseMoved;

        onHot += RefreshHovered;
        onMouseUp += RefreshHovered;
    }

    private void OnCurrentStateChanged(Int32 state)
    {
        animator.SetBool("toggled", IsOn);
        if (Visible)
        {
            currentRefreshFrameCount = RefreshFrameCount;
        }
    }

    private void OnAccessibilityChanged(bool value)
    {
        animator.SetBool("passive", !value);
    }

    private void OnMouseMoved(iGUIElement caller)
    {
        RefreshHovered();
    }

    private void RefreshHovered()
    {
        animator.SetBool("hovered", isMouseOver);
    }

    void LateUpdate()
    {
        if (currentRefreshFrameCount != 0)
        {
            refreshRect();
            // While the button is visible and layer 0 is in a transition, the countdown is reset
            // to 2. Refreshing therefore lasts the whole transition plus two more frames.
            if (Visible && animator.IsInTransition(0))
            {
                currentRefreshFrameCount = RefreshFrameCount;
            }
            else
            {
                currentRefreshFrameCount--;
            }
        }
    }
}
