/*
 * Scene side of the waiting window: exposes the cancel area and shows or hides the window through
 * its transparency animation.
 */
using UnityEngine;
using ui.common;

public sealed class SimpleWaitingWindowUI : MonoBehaviour
{
    [SerializeField] public Area cancelElement;
    [SerializeField] Animatable transparencyAnimation;

    public void Toggle(bool visible)
    {
        transparencyAnimation.Visible = visible;
    }
}
