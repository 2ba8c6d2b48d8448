/*
 * Shows the chosen recording device and opens the device list. Start fills the label from the
 * settings and keeps it current through SoundDeviceChanged. It also wires the expand button, links
 * the MicrophoneList back to this controller, and picks the first device when none is stored.
 * MicrophoneList.Show hides this control while the list is open.
 */
using aux;
using ui;
using ui.common;
using ui.text;
using UnityEngine;
using System.Linq;
using iGUI;

public class MicrophoneController : MonoBehaviour {

    public TextControl soundDeviceLabel;
    public Element expandButton;

    public MicrophoneList MicrophoneList;

    private iGUIContainer holder;

    void Start() {
        holder = GetComponent<iGUIContainer>();
        if (soundDeviceLabel) {
            soundDeviceLabel.Value = Singleton<SettingsService>.Instance.CurrentSettings.SoundDevice;
        }
        Singleton<SettingsService>.Instance.CurrentSettings.SoundDeviceChanged += OnMicrophoneChanged;

        if (expandButton) {
            expandButton.clickCallback += OnExpand;
        }
        if (MicrophoneList) {
            MicrophoneList.micController = this;
        }

        Activate();

        if (string.IsNullOrEmpty(Singleton<SettingsService>.Instance.CurrentSettings.SoundDevice)
            && UnityEngine.Microphone.devices.Count() > 0) {
            Singleton<SettingsService>.Instance.CurrentSettings.SoundDevice = UnityEngine.Microphone.devices[0];
        }
    }

    

    public void Show(bool state) {
        holder.setEnabled(state);
    }

    /// <summary>
    /// The control is enabled only when more than one microphone exists; with zero or one device it
    /// stays hidden.
    /// </summary>
    public void Activate() {
        if (holder) {
            holder.setEnabled(UnityEngine.Microphone.devices.Count() > 1);
        }
    }

    

    /// <summary>
    /// Passive is changed only while the holder is enabled.
    /// </summary>
    public void SetPassive(bool state) {
        if (holder != null && holder.enabled) {
            holder.passive = state;
        }
    }

    private void OnExpand() {
        if (MicrophoneList) {
            MicrophoneList.Show(true);
        }
    }

    private void OnMicrophoneChanged(string newSoundDevice) {
        if (soundDeviceLabel) {
            soundDeviceLabel.Value = newSoundDevice;
        }
    }    
}
