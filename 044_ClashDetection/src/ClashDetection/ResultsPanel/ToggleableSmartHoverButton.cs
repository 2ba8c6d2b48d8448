/*
 * A hover text button that also tracks a toggled state, which is kept in State and mirrored onto
 * the toggle. Its tooltip is turned off whenever its caption is null or empty.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ResultsPanel {
    public class ToggleableSmartHoverButton : SmartHoverTextButton {
        [SerializeField] private ui5.Toggle5 toggle;
        [SerializeField] private StaticTooltip tooltip;

        public bool State;

        public void SetIsToggled(bool value) {
            State = value;
            toggle.SetState(value);
        }

        public void RefreshTooltip(string caption) {
            tooltip.Text = caption;
            tooltip.enabled = !string.IsNullOrEmpty(caption);
        }
    }
}
