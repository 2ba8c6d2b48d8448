/*
 * Lets a button clear an input field, and makes the button interactable only while the field's
 * text is not empty.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui
{
    public class ClearTextButton : MonoBehaviour
    {
        [SerializeField]
        private Button btn;

        [SerializeField]
        private InputField input;

        private void Awake()
        {
            btn.onClick.AddListener(ClearText);
            input.onValueChanged.AddListener(OnTextChange);
        }

        private void OnTextChange(string s)
        {
            btn.interactable = !string.IsNullOrEmpty(s);
        }

        private void ClearText()
        {
            // Assigning the text raises onValueChanged, so OnTextChange then makes the button
            // non-interactable.
            input.text = string.Empty;
        }
    }
}
