/*
 * Drives two flags for derived windows from the scene operation queue. While an operation runs,
 * activeProp turns on after 0.35 seconds and messageVisibleProp after 1.5 seconds. When no
 * operation runs, both turn off and the deadlines reset.
 */
using UnityEngine;
using aux;

public class WindowWaitingForOperationsEndBase : MonoBehaviour
{
    [System.NonSerialized]
    readonly float delayClicksBlocker = 0.35f;
    [System.NonSerialized]
    readonly float delayShowUI = 1.5f;
    [System.NonSerialized]
    float? showUITime;
    [System.NonSerialized]
    float? showBlockerTime;

    protected EventedProperty<bool> activeProp = new EventedProperty<bool>();
    protected EventedProperty<bool> messageVisibleProp = new EventedProperty<bool>();

    protected SceneOperationsQueue queue { get { return LSingleton<SceneOperationsQueue>.Instance; } }

    void Update()
    {
        RefreshBlockerAndVisbility();
    }

    void RefreshBlockerAndVisbility()
    {
        if (queue.IsOperationInProgress())
        {
            // Deadlines are set once per busy period. An operation starting at 10 s raises the
            // blocker after 10.35 s and the message after 11.5 s, and if it ends at 11 s the
            // message never appears.
            if (!showUITime.HasValue)
            {
                showUITime = Time.time + delayShowUI;
            }

            if (!showBlockerTime.HasValue)
            {
                showBlockerTime = Time.time + delayClicksBlocker;
            }

            if (!activeProp.Value && Time.time > showBlockerTime.Value)
            {
                activeProp.Value = true;
            }

            if (!messageVisibleProp.Value && Time.time > showUITime.Value)
            {
                messageVisibleProp.Value = true;
            }
        }
        else
        {
            showUITime = showBlockerTime = null;

            if (activeProp.Value || messageVisibleProp.Value)
            {
                activeProp.Value = messageVisibleProp.Value = false;
            }
        }
    }
}
