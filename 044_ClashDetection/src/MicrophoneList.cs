/*
 * A popup that lists every microphone as a MicrophoneItem, with the stored sound device
 * preselected. Choosing a different item unselects the previous one, writes the new device to the
 * settings and closes the popup. Show swaps visibility with MicrophoneController, which must have
 * set micController beforehand.
 */
using UnityEngine;
using aux;
using iGUI;
using ui.common;
using ui.text;
using System.Linq;

public class MicrophoneList : MonoBehaviour {

    public GameObject microphoneItem;
    public Element leaveDialogBtn;
    public MicrophoneController micController;
    public iGUIContainer itemHolder;

    iGUIPanel holder;

    MicrophoneItem selectedItem;

    private void OnLeave() {
        Show(false);
    }

    void Awake() {
        holder = GetComponent<iGUIPanel>();
        if (leaveDialogBtn) {
            leaveDialogBtn.clickCallback += OnLeave;
        }
    }

    void Start() {
        AddMicrophones(UnityEngine.Microphone.devices);
        var itemCount = UnityEngine.Microphone.devices.Count();
        var itemHeight = 30;
        if (itemHolder) {
            // Each item takes 42 units, 30 for its height plus 12 of spacing, so 3 devices give
            // 126.
            itemHolder.setHeight((itemHeight + 12) * itemCount);//init
        }
    }

    private void AddMicrophones(string[] devices) {
            string selectedDevice = Singleton<SettingsService>.Instance.CurrentSettings.SoundDevice;
            foreach (var device in devices) {
            Debug.Log(device);

            var item = Instantiate<GameObject>(microphoneItem);
            if (item) {
                // New items are parented under itemHolder, which must be assigned for this to
                // work.
                item.transform.parent = itemHolder.transform;//another solution to be placed inside curtain || holder of menu
                var micIte = item.GetComponent<MicrophoneItem>();
                micIte.SetName(device);
                micIte.OnSelect += (microItem, selectedName) => OnSelectionChange(microItem, selectedName);
                // The item matching the stored device is selected without firing OnSelect, and it
                // is remembered so a later choice can unselect it.
                if (device == selectedDevice) {
                    micIte.Select(true);
                    selectedItem = micIte;
                }
            }
        }        
    }

    private void OnSelectionChange(MicrophoneItem item, string selectedName) {
        // Choosing the current item again only closes the popup and leaves the settings unchanged.
        if (selectedItem == item) {
            Show(false);
            return;
        }
        if (selectedItem != null) {
            selectedItem.Select(false);
        }
        selectedItem = item;
        Singleton<SettingsService>.Instance.CurrentSettings.SoundDevice = selectedName;
        Show(false);
    }



    public void Show(bool state) {
        if (holder) {
            holder.setEnabled(state);
        }
        if (leaveDialogBtn) {
            leaveDialogBtn.setEnabled(state);
        }
        // The controller is hidden while the list is open and shown again when it closes.
        micController.Show(!state);
    }    
}
