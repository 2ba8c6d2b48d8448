/*
 * Wires one serialized Unity Button into the base marker flow: a click calls AddMarker, SetSate
 * sets the button's interactable flag, and ToggleVisible shows or hides its GameObject.
 */
using UnityEngine;
using UnityEngine.UI;

public class AddMarkerButton5 : AddMarkerButtonBase
{
    [SerializeField]
    private Button addMarker;

    public Button GetAreaForHotKey()
    {
        return addMarker;
    }

    protected override void SetSate(bool state)
    {
        addMarker.interactable = state;
    }

    protected override void Subscribe()
    {
        addMarker.onClick.AddListener(AddMarker);
    }

    public override void ToggleVisible(bool enabled)
    {
        addMarker.gameObject.SetActive(enabled);
    }
}
