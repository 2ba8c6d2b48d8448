/*
 * One tumbler button: it wraps a toggle button, label and tooltip and forwards toggle clicks to a
 * single handler. Subscribe replaces any earlier handler rather than adding to it, Unsubscribe
 * drops it, and clicks with no handler are ignored. SetState changes the toggle's shown state.
 */
using UnityEngine;
using UnityEngine.Events;

namespace ui6
{
    public class TumblerButton6 : MonoBehaviour, ITumblerButton
    {
        [SerializeField] private ToggleButton6 toggle;
        [SerializeField] private ZText label;
        [SerializeField] private StaticTooltip tooltipComponent;


        private System.Action clickHandler;


        private void Awake()
        {
            toggle.OnClick.AddListener(DispatchClick);
        }


        public void Subscribe(System.Action clickHandler)
        {
            this.clickHandler = clickHandler;
        }

        public void Unsubscribe()
        {
            clickHandler = null;
        }


        public void SetText(string caption)
        {
            label.text = caption;
        }

        public void SetTooltip(string tooltip)
        {
            tooltipComponent.SetText(tooltip);
        }

        public void SetState(bool isOn)
        {
            toggle.SetState(isOn);
        }


        private void DispatchClick()
        {
            clickHandler?.Invoke();
        }
    }
}
