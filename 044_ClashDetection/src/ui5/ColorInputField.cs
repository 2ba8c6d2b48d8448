/*
 * Binds a Unity InputField to one axis of the color held by the ColorPropertyController base. It
 * writes that color as text and parses edited text back into a color. Refresh shows six hex digits
 * when the axis is None and a 0–255 channel number otherwise. While it writes, it marks the field
 * so the field's change events are ignored. Typed text is applied on every change and again when
 * editing ends, each time through endEditHandler into ChangeModel.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

namespace ui5 {

    [RequireComponent(typeof(InputField))]
    public sealed class ColorInputField : ColorPropertyController {

        [NonSerialized]
        private InputField inputField;

        /// <summary>
        /// True only while Refresh writes inputField.text. Assigning text raises onValueChanged,
        /// and without this guard the program's own write would be parsed and sent back to
        /// ChangeModel.
        /// </summary>
        private bool isIputFieldChangedInRefresh;

        /// <summary>
        /// Shows the full color as six hex digits (RGB only), or one channel scaled to 0–255 and
        /// rounded by the "F0" format, so a red of 0.2 reads "51". Axes not listed here, such as
        /// Hue, show "unsupported".
        /// </summary>
        void Refresh(Color c) {
            switch (property) {

                case uCP.ColorAxis.None:
                    inputField.text = ColorUtility.ToHtmlStringRGB(c);
                    break;

                case uCP.ColorAxis.Red:
                    inputField.text = (c.r * 255).ToString("F0");
                    break;

                case uCP.ColorAxis.Green:
                    inputField.text = (c.g * 255).ToString("F0");
                    break;

                case uCP.ColorAxis.Blue:
                    inputField.text = (c.b * 255).ToString("F0");
                    break;

                case uCP.ColorAxis.Alpha:
                    inputField.text = (c.a * 255).ToString("F0");
                    break;

                case uCP.ColorAxis.Value:
                    uCP.HSV hsv = c;
                    inputField.text = (hsv.v * 255).ToString("F0");
                    break;

                default:
                    inputField.text = "unsupported";
                    break;
            }
        }

        /// <summary>
        /// Channel axes show the base color's channel multiplied by brightness, so red 0.5 at
        /// brightness 0.8 reads "102". The Value axis shows the brightness itself on the same 0–255
        /// scale.
        /// </summary>
        void Refresh(float brightness, Color c) {
            switch (property) {
                case uCP.ColorAxis.Red:
                    inputField.text = (c.r * brightness * 255).ToString("F0");
                    break;

                case uCP.ColorAxis.Green:
                    inputField.text = (c.g * brightness * 255).ToString("F0");
                    break;

                case uCP.ColorAxis.Blue:
                    inputField.text = (c.b * brightness * 255).ToString("F0");
                    break;

                case uCP.ColorAxis.Alpha:
                    inputField.text = (c.a * brightness * 255).ToString("F0");
                    break;

                case uCP.ColorAxis.Value:
                    inputField.text = (brightness * 255).ToString("F0");
                    break;

                default:
                    inputField.text = "unsupported";
                    break;
            }
        }

        /// <summary>
        /// The hex view reads the combined Color, while the single-axis views read Brightness and
        /// BaseColor separately.
        /// </summary>
        protected override void Refresh() {
            isIputFieldChangedInRefresh = true;
            if (property == uCP.ColorAxis.None) {
                Refresh(Color);
            }
            else {
                Refresh(Brightness, BaseColor);
            }
            isIputFieldChangedInRefresh = false;
        }

        private void Awake() {
            inputField = GetComponent<InputField>();
            inputField.onValueChanged.AddListener(valueChangedHandler);
            inputField.onEndEdit.AddListener(endEditHandler);
        }

        /// <summary>
        /// Applies each keystroke at once, unless the change came from Refresh.
        /// </summary>
        private void valueChangedHandler(string s){
            if (isIputFieldChangedInRefresh) {
                return;
            }
            endEditHandler(s);
        }

        private void endEditHandler(string s) {
            if (String.IsNullOrEmpty(s)) {
                return;
            }

            Color tc = Color;

            if (property == uCP.ColorAxis.None) {

                s = s.Trim();

                // Normalizes to exactly six characters: "F0" becomes "0000F0", and "#FF8800" keeps
                // its last six characters, "FF8800". A single "#" is then put back for parsing.
                if (s.Length < 6) {
                    s = s.PadLeft(6, '0');
                }
                else if (s.Length > 6) {
                    s = s.Substring(s.Length - 6, 6);
                }

                if (!s.StartsWith("#")) {
                    s = "#" + s;
                }
                // Text that does not parse makes Refresh rewrite the field from the current color,
                // so invalid input is replaced right away.
                if (!ColorUtility.TryParseHtmlString(s, out tc)) {
                    Refresh();
                    return;
                }            
            }
            else {
                // Text that is not a number yet, such as a lone "-" or "12a", leaves the model
                // unchanged, as an empty field does.
                if (!float.TryParse(s, out float a)) {
                    return;
                }

                // Taken before the switch so the Value axis changes only the value of the current
                // color, keeping its hue and saturation through the HSV round trip.
                uCP.HSV hsv = tc;

                if (property == uCP.ColorAxis.Hue) {
                    a /= 359f;
                }
                else {
                    // Typed numbers are on a 0–255 scale (0–359 for Hue) and are clamped to 0–1,
                    // so "300" gives 1 and "-5" gives 0.
                    a /= 255f;
                }
                a = Mathf.Clamp01(a);

                switch (property) {
                    case uCP.ColorAxis.Red:
                        tc.r = a;
                        break;

                    case uCP.ColorAxis.Green:
                        tc.g = a;
                        break;

                    case uCP.ColorAxis.Blue:
                        tc.b = a;
                        break;

                    case uCP.ColorAxis.Alpha:
                        tc.a = a;
                        break;

                    case uCP.ColorAxis.Value:
                        hsv.v = a;
                        tc = hsv;
                        break;
                }
            }

            // A channel edit passes the current Color with only that one channel replaced.
            ChangeModel(tc);
        }
    }

}
