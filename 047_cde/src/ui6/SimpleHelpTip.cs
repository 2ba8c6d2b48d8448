/*
 * Shows a dismissable help panel and stores a "don't show again" choice in PlayerPrefs under a key
 * set in the inspector. The choice comes from either a toggle or a plain button. With the toggle,
 * OK stores the toggle's state. With the button, a press hides the panel and stores the choice at
 * once. TryToShow shows the panel only while no choice is stored, and it resets the toggle to off
 * each time. As an input consumer it is active while visible, and it maps Escape and Return to the
 * OK button.
 */
using input2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ui6 {

    /// <summary>
    /// A simple panel with a "don't show anymore". Grab it and slap it somewhere.
    /// </summary>
    public sealed class SimpleHelpTip : MonoBehaviour, IToggleConsumer {
        /// <summary>
        /// Stored int that means "don't show". Any other value, including the default 0, lets the
        /// panel show.
        /// </summary>
        private const int DontShowValue = 1;

        [SerializeField]
        private GameObject root;

        [SerializeField]
        private Button okBtn;

        [Header("Prefs")]
        [SerializeField]
        private string dontShowPrefsKey;
        [SerializeField]
        private bool resetPrefsKeyInEditor;

        [Header("Dont show implementations, assign one of")]
        [SerializeField]
        private Button dontNotifyBtn;
        [SerializeField]
        private ToggleButton6 dontNotifyToggle;
        private bool toggleMode;

        private bool isVisible;
        private bool IsVisible {
            set {
                isVisible = value;
                root.SetActive(isVisible);
            }
        }

        private bool DontShowState {
            get => PlayerPrefs.GetInt(dontShowPrefsKey, 0) == DontShowValue;
            set => PlayerPrefs.SetInt(dontShowPrefsKey, value ? DontShowValue : 0);
        }

        private void Awake() {
            // If both the toggle and the button are assigned, the toggle wins and the button gets
            // no listener.
            toggleMode = dontNotifyToggle != null;
            if (toggleMode) {
                // The toggle's click only flips its own state. Nothing is stored until OK is
                // pressed.
                dontNotifyToggle.OnClick.AddListener(() => { dontNotifyToggle.Toggle(); });
            } else if (dontNotifyBtn != null) {
                dontNotifyBtn.onClick.AddListener(DontNotifyBtnAction);
            }
            okBtn.onClick.AddListener(OkBtnAction);
            IsVisible = false;
        }

        public void TryToShow() {
            if (DontShowState) {
                IsVisible = false;
                return;
            }

            if (toggleMode) {
                dontNotifyToggle.SetState(false);
            }

            IsVisible = true;
        }

        public void Hide(bool dontShow = false) {
            // OR-ing means a stored "don't show" is never cleared by Hide(false). Each call still
            // writes the value back to PlayerPrefs.
            DontShowState |= dontShow;
            IsVisible = false;
        }

        private void DontNotifyBtnAction() {
            Hide(true);
        }
        private void OkBtnAction() {
            var dontShow = (toggleMode && dontNotifyToggle.IsOn);
            Hide(dontShow);
        }

        #region Input2.0

        bool IToggleConsumer.IsActive => isVisible;

        private List<TriggerData> triggers;
        /// <summary>
        /// The trigger list is built on first use and then reused.
        /// </summary>
        private List<TriggerData> Triggers => triggers ?? (triggers = CreateTriggers());

        private List<TriggerData> CreateTriggers() {
            var all = new List<TriggerData>();
            // Escape and Return are both bound to the OK button.
            all.Add(UIHelperShared.Generate(okBtn, new HotKeyConfig(KeyCode.Escape), new HotKeyConfig(KeyCode.Return)));
            return all;
        }

        public void Consume(IReusableData inputData) {
            Strategy.Consume(inputData, Triggers);
        }

        public void Fill(Input2Log log) {
            log.Add("SimpleHelpTip:" + root.name);
            UIHelperShared.Fill(log, Triggers, true);
        }

        #endregion

    }

}
