/*
 * Slides a container between three profile tabs: switch button i selects tab i. The setter starts
 * a 0.3 s coroutine that moves the incoming tab in from one side while the selection border glides
 * to that tab's fixed x. At the end, ResetOn snaps everything to the resting layout. The enum
 * order must match the indices of the tabs and switchButtons lists.
 */
using aux;
using iGUI;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(iGUIContainer))]
public sealed class ProfileAnimator : MonoBehaviour
{
    public enum Tabs
    {
        PROFILE,
        PASSWORD,
        INTEGRATIONS
    }

    private iGUIContainer container;
    [SerializeField] private List<iGUIContainer> tabs;
    [SerializeField] private List<iGUIElementController> switchButtons;
    [SerializeField] private iGUIElement selectionBorder;

    public event Action OnCurrentTabWasChanged;
    private int icurrent => (int)CurrentTab;
    private Tabs _currentTab;
    /// <summary>
    /// Guards the setter, so clicks during a slide are dropped instead of starting a second
    /// coroutine.
    /// </summary>
    private bool animationIsRunning = false;
    public Tabs CurrentTab
    {
        get => _currentTab;
        private set
        {
            if (animationIsRunning)
                return;

            if (_currentTab == value)
                return;

            Tabs oldTab = _currentTab;
            _currentTab = value;

            AnimateTo(oldTab, _currentTab);
            // Fires as soon as the value changes, before the slide finishes.
            OnCurrentTabWasChanged?.Invoke();
        }
    }

    void Start()
    {
        container = GetComponent<iGUIContainer>();
        ResetOn(CurrentTab);

        for (int i = 0; i < switchButtons.Count; i++)
        {
            // Copied into a per-iteration local so that each closure keeps its own tab rather than
            // the final loop index.
            Tabs targetTab = (Tabs)i;
            switchButtons[i].clickCallback += delegate { CurrentTab = targetTab; };
        }
    }

    private IEnumerator Animate(float time, float containerToX, float selectionBorderToX)
    {
        float containerFromX = container.positionAndSize.x, selectionBorderfromX = selectionBorder.positionAndSize.x;

        animationIsRunning = true;
        for (float timeLeft = time; timeLeft > 0f; timeLeft -= Time.deltaTime)
        {
            // lerpFactor climbs from 0 toward 1, but the loop ends before it reaches exactly 1,
            // which is why ResetOn snaps the final positions afterwards.
            float lerpFactor = 1 - timeLeft / time;

            container.setX(Mathf.Lerp(containerFromX, containerToX, lerpFactor));
            selectionBorder.setX(Mathf.Lerp(selectionBorderfromX, selectionBorderToX, lerpFactor));

            yield return null;
        }

        ResetOn(CurrentTab);
        animationIsRunning = false;
    }

    private void ResetOn(Tabs gui)
    {
        container.setX(0f);

        for (int i = 0; i < tabs.Count; i++)
        {
            tabs[i].setX(0f);

            tabs[i].enabled = (i == (int)gui);
        }

        selectionBorder.setX(GetBorderX(gui));
    }

    private float GetBorderX(Tabs gui)
    {
        switch (gui)
        {
            case Tabs.PROFILE:
                return 0.06f;

            case Tabs.PASSWORD:
                return 0.5f;

            case Tabs.INTEGRATIONS:
                return 0.94f;
        }

        // Reached only for values outside the three defined tabs.
        return float.MinValue;
    }

    private void AnimateTo(Tabs from, Tabs to)
    {
        int intFrom = (int)from, intTo = (int)to;
        // Example: going from PROFILE to INTEGRATIONS gives direction 1. INTEGRATIONS is placed
        // one screen width to the right, and the container slides from its current x to minus one
        // screen width, cancelling that offset. Moving back to the left mirrors this.
        int direction = intTo > intFrom ? 1 : -1;

        tabs[intTo].setX(direction * UnityHelpersShared.ui3ScreenWidth);
        tabs[intTo].enabled = true;

        const float animationTime = 0.3f;
        StartCoroutine(Animate(animationTime, -direction * UnityHelpersShared.ui3ScreenWidth, GetBorderX(_currentTab)));
    }
}
