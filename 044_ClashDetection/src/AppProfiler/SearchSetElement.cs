/*
 * A Unity view component for a search-set button that shows the set's name and a broken state, and
 * re-raises its two buttons' clicks as C# events. SetIsBroken shows or hides the warning icon,
 * switches the multi-state button between states 0 and 1, and moves the label's right edge.
 */
using System;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace AppProfiler {
    public class SearchSetElement : MonoBehaviour {
        [SerializeField] private Text mainButtonLabel;
        [SerializeField] private Button ButtonWarning;
        [SerializeField] private Image warningIcon;
        [SerializeField] private MultiStateButton6 multiStateButton;
        
        private string setName;
        private bool isBroken;

        public event Action OnClick;
        public event Action OnWarningButtonClick;

        private void Awake() {
            // Resets to the normal state before the listeners are wired.
            SetIsBroken(false);
            ButtonWarning.onClick.AddListener(() => OnWarningButtonClick?.Invoke());
            multiStateButton.OnClick.AddListener(() => OnClick?.Invoke());
        }

        public void SetSearchsetName(string name) {
            setName = name;
            RefreshName();
        }
        
        public void SetIsBroken(bool value) {
            isBroken = value;
            warningIcon.gameObject.SetActive(value);
            multiStateButton.SetState(value ? 1 : 0);
            // The right inset is 32 normally and 92 when broken, leaving room for the warning
            // icon.
            mainButtonLabel.rectTransform.SetRight(32 + (value ? 60 : 0)); 
            RefreshName();
        }

        private void RefreshName() {
            // A null name shows as an empty label.
            mainButtonLabel.text = setName ?? "";
        }
    }
}
