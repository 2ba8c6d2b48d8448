/*
 * Base for add-marker buttons: Start first lets the subclass attach its click handler, then
 * registers SetSate with the create-issue interactable flags. AddMarker passes onCreateMarker to a
 * shared marker helper instead of invoking it directly.
 */
using System;
using UnityEngine;

public abstract class AddMarkerButtonBase : MonoBehaviour
{
    public event Action onCreateMarker;

    void Start()
    {
        Subscribe();
        aux.TypeHelperShared.SetHandlerAndCall(RuntimeProperties.Instance.CreateIssueInteractableFlags, SetSate);
    }

    protected void AddMarker()
    {
        MarkersHelperShared.CallActionOrShowUnavaliableMessage(onCreateMarker);
    }

    protected abstract void SetSate(bool state);
    protected abstract void Subscribe();
    public abstract void ToggleVisible(bool enabled);
}
