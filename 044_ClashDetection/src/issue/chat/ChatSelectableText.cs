/*
 * Shows chat text in a selectable input field, or in a plain text component when the app runs as a
 * tablet and the field is disabled.
 */
using UnityEngine;
using UnityEngine.UI;

namespace issue.chat
{
    public class ChatSelectableText : MonoBehaviour
    {
        [SerializeField] private InputField inputField;
        [SerializeField] private Text textComponent;

        private void Awake()
        {
            // Decided once in Awake; SetText then writes to whichever component matches the
            // field's enabled state.
            inputField.enabled = !((IHasValue<bool>)RuntimePropertiesShared.IsTablet).Value;
        }

        public void SetText(string value)
        {
            if (inputField.enabled)
            {
                inputField.text = value;
            }
            else
            {
                textComponent.text = value;
            }
        }
    }
}
