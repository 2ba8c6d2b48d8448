/*
 * One selectable microphone entry in MicrophoneList: a toggle button that reports clicks through
 * OnSelect, together with its device name.
 */
using System;
using ui.common;
using UnityEngine;

public class MicrophoneItem : MonoBehaviour {

    ToggleButton mainButton;

    public Action<MicrophoneItem, string>  OnSelect = (a, b) => { };
    bool selected;

    string microName;

    ToggleStyleController styleController;

    void Awake() {
        mainButton = GetComponent<ToggleButton>();
        styleController = GetComponent<ToggleStyleController>();
        if (mainButton) {
            mainButton.clickCallback += OnClick;
        }
        selected = false;
    }

    /// <summary>
    /// A click on an item that is already selected does not untoggle it; it only reports again, so
    /// the list can close. A click on an unselected item toggles it on and then reports.
    /// </summary>
    void OnClick() {
        if (selected) {
            OnSelect(this, microName);
            return;
        }
        mainButton.Toggle();        
        selected = !selected;
        if (selected) {
            OnSelect(this, microName);
        }
    }

    public void SetName(string name) {
        microName = name;
        if (styleController) {
            styleController.SetTitle(name);
        }
    }

    /// <summary>
    /// Selection from code flips the button only when the state changes, and it never fires
    /// OnSelect.
    /// </summary>
    public void Select(bool state) {
        if (selected != state) {
            selected = state;
            mainButton.Toggle();
        }
    }


    
}
