/*
 * Holds a caption and a style for an alert. SetStyle stores the new style before raising
 * OnStyleChanged, so listeners read the updated Style. The caption Text must be assigned in the
 * inspector.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui7
{
    public class Alert7 : MonoBehaviour
    {
        [SerializeField]
        private Text caption;

        public AlertStyle Style { get; private set; }
        public event System.Action OnStyleChanged;

        public void SetCaption(string value)
        {
            caption.text = value;
        }

        public void SetStyle(AlertStyle style)
        {
            Style = style;
            OnStyleChanged?.Invoke();
        }
    }
}
