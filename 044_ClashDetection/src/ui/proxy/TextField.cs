/*
 * Wraps a text control with its background panel, stroke and clear elements, so one call switches
 * the field between editable and disabled.
 */
using UnityEngine;
using ui.text;
using iGUI;
using ui.common;

namespace ui.proxy
{
    [System.Serializable]
    public class TextField : MonoBehaviour
    {

        [SerializeField]
        public iGUIPanel container;

        [SerializeField]
        public TextControl text;
        [SerializeField]
        public Element stroke;
        [SerializeField]
        public Element clear;

        [SerializeField]
        public Color disabledBackgroundColor;
        [SerializeField]
        public Color enabledBackgroundColor;

        public void Toggle(bool enabled) {
            container.backgroundColor = enabled ? enabledBackgroundColor : disabledBackgroundColor;
            // Disabling clears the text and makes it read-only, and the stroke element is shown
            // only while disabled.
            if (!enabled)
            {
                text.Value = string.Empty;
            }
            text.readOnly = !enabled;
            stroke.enabled = !enabled;
        }
    }
}
