/*
 * Draws an alert box whose icon sprite and icon, stroke and fill colors come from one of four
 * styles set in the inspector, chosen by eStyle. Refresh applies the style first and then the
 * captions, and hides the title row when the title is null or empty. OnValidate reapplies the
 * stored style so inspector edits show at once.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui6 {
    public class AlertComponent : MonoBehaviour {

        [SerializeField] Image icon;
        [SerializeField] GameObject titleContainer;
        [SerializeField] Text titleCaption;
        [SerializeField] Text contentCaption;
        [SerializeField] Image fill;
        [SerializeField] Image stroke;

        /// <summary>
        /// ApplyStyle overwrites this, so it always holds the style of the most recent Refresh.
        /// </summary>
        [SerializeField] eStyle style;
        [Space]
        [SerializeField]
        Style infoStyle;
        [SerializeField]
        Style warningStyle;
        [SerializeField]
        Style errorStyle;
        [SerializeField]
        Style successStyle;

        /// <summary>
        /// Needs icon, stroke and fill assigned, because ApplyStyle writes to all three.
        /// </summary>
        private void OnValidate() {
            ApplyStyle(style);
        }

        public void Refresh(eStyle style, string title, string content) {
            ApplyStyle(style);
            RefreshCaptions(title, content);
        }

        void RefreshCaptions(string title, string content) {
            if (string.IsNullOrEmpty(title)) {
                titleContainer.SetActive(false);
            } else {
                titleContainer.SetActive(true);
                titleCaption.text = title;
            }

            contentCaption.text = content;
        }

        void ApplyStyle(eStyle style) {
            this.style = style;

            Style s;
            switch (style) {
                case eStyle.Info:
                    s = infoStyle;
                    break;
                case eStyle.Warning:
                    s = warningStyle;
                    break;
                case eStyle.Error:
                    s = errorStyle;
                    break;
                case eStyle.Success:
                    s = successStyle;
                    break;
                // A value outside the four named members, such as an int 7 cast to eStyle, falls
                // back to the info style.
                default:
                    s = infoStyle;
                    break;
            }

            s.ApplyStyle(this);
        }

        public enum eStyle {
            Info,
            Warning,
            Error,
            Success
        }

        /// <summary>
        /// Each style is copied out of its field before use, so applying it reads the inspector
        /// values without changing them.
        /// </summary>
        [System.Serializable]
        struct Style {
            public Sprite Icon;
            public Color IconColor;
            public Color StrokeColor;
            public Color FillColor;

            public void ApplyStyle(AlertComponent comp) {
                comp.icon.sprite = Icon;
                comp.icon.color = IconColor;
                comp.stroke.color = StrokeColor;
                comp.fill.color = FillColor;
            }
        }

    }
}
