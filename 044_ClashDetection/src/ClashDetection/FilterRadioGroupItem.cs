/*
 * Holds a caption label and a toggle button for one radio option, and exposes the toggle's click
 * event so the owner can react to clicks.
 */
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
    public class FilterRadioGroupItem : MonoBehaviour
    {
        [SerializeField] 
        private ZText titleLabel;
        [SerializeField] 
        private ToggleButton6 toggle;
        
        public Button.ButtonClickedEvent OnClick => toggle.OnClick;
        
        public void SetCaption(string caption)
        {
            titleLabel.text = caption;
        }

        public void SetState(bool isOn)
        {
            toggle.SetState(isOn);
        }
    }
}
