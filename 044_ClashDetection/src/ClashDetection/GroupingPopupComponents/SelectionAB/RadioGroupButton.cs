/*
 * Wraps a toggle button and a caption for one option of a radio group. It only passes on
 * interactability, on/off state and clicks; the controller that spawns it handles which option is
 * on.
 */
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.GroupingPopupComponents.SelectionAB
{
    public class RadioGroupButton : MonoBehaviour
    {
        [SerializeField]
        private ZText titleCaption;

        [SerializeField]
        private ToggleButton6 toggleButton;

        public Button.ButtonClickedEvent OnClick => toggleButton.OnClick;


        public void SetInteractable(bool value)
        {
            toggleButton.SetInteractable(value);
        }

        public void SetCaption(string str)
        {
            this.titleCaption.text = str;
        }

        public void SetState(bool isOn)
        {
            this.toggleButton.SetState(isOn);
        }
    }
}
