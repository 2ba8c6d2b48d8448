/*
 * Radio group for the A/B selection options. SetOptions spawns one RadioGroupButton per caption
 * and wires each click to Select with that button's index. Value stays -1 until the first Select,
 * and SetOptions must run before Select, which reads the button array.
 */
using System;
using UnityEngine;

namespace ClashDetection.GroupingPopupComponents.SelectionAB
{
    public class SelectionABRadioGroupController : MonoBehaviour
    {
        public event Action<int> OnValueChanged;
        public int Value => this.value;
        int value = -1;

        [SerializeField]
        private Transform buttonsParent;

        [SerializeField]
        private RadioGroupButton buttonPrefab;

        private RadioGroupButton[] radioButtons;

        public void SetOptions(params string[] captions)
        {
            radioButtons = new RadioGroupButton[captions.Length];

            for (int i = 0; i < captions.Length; i++)
            {
                // Copy of the loop variable so each listener keeps its own index rather than the
                // loop's final value.
                var index = i;

                var button = buttonPrefab.Spawn(buttonsParent);
                button.SetCaption(captions[i]);
                button.SetState(false);

                radioButtons[i] = button;

                button.OnClick.AddListener(() => OnToggleButtonClickedHandler(index));
            }
        }

        /// <summary>
        /// Selecting the current index does nothing. Otherwise the old button is switched off and
        /// the new index is stored, with an out-of-range index falling back to 0. OnValueChanged
        /// fires before the new button is turned on. Example: with four buttons, Select(7) from
        /// value 2 stores 0 and raises the event with 0.
        /// </summary>
        public void Select(int index)
        {
            if (this.value != index)
            {
                if(IsIndexInRange(this.value))
                {
                    radioButtons[this.value].SetState(false);
                }

                this.value = index;

                if(!IsIndexInRange(this.value))
                {
                    this.value = 0;
                }

                OnValueChanged?.Invoke(this.value);
                radioButtons[this.value].SetState(true);
            }
        }

        void OnToggleButtonClickedHandler(int index)
        {
            Select(index);
        }

        bool IsIndexInRange(int index)
        {
            return this.value > -1 && this.value < radioButtons.Length;
        }
    }
}
