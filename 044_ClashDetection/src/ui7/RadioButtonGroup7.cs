/*
 * On a click, sets each listed button checked only if it is the clicked one; clicking the checked
 * button leaves it checked.
 */
using UnityEngine;

namespace ui7
{
    public class RadioButtonGroup7 : MonoBehaviour
    {
        [SerializeField]
        private RadioButton7[] radioButtons = default;

        public void OnClick(RadioButton7 clickedRadioButton)
        {
            foreach (var radioButton in radioButtons)
            {
                radioButton.SetIsChecked(radioButton == clickedRadioButton);
            }
        }
    }
}
