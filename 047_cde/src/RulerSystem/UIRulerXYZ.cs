/*
 * Shows three per-axis value strings in a container and, when a button is wired, copies them to
 * the clipboard on click. SetXYZ stores the raw values for copying and writes them to the labels,
 * optionally prefixed with coloured axis letters.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace RulerSystem
{
    public sealed class UIRulerXYZ : MonoBehaviour
    {
        [SerializeField] private GameObject container;
        
        [SerializeField] private Text xValText;
        [SerializeField] private Text yValText;
        [SerializeField] private Text zValText;

        [SerializeField] private Button button;
        
        /// <summary>
        /// When true, each label is prefixed with its axis letter inside its own colour tag.
        /// </summary>
        public bool withAxisLiteral;
        
        public bool IsVisible
        {
            set =>  container.SetActive(value);
        }
        
        private string xAxisValue;  
        private string yAxisValue;
        private string zAxisValue;

        private void Awake()
        {
            // The button is optional; without it no copy action is registered.
            if (button != null) 
                button.onClick.AddListener(CopyData);
        }

        public void SetXYZ(string xStr, string yStr, string zStr)
        {
            xAxisValue = xStr;
            yAxisValue = yStr;
            zAxisValue = zStr;

            // When all three values are empty, each becomes a single space, so the labels and the
            // copied text hold blanks rather than empty strings.
            if (xAxisValue == string.Empty && yAxisValue == string.Empty && zAxisValue == string.Empty)
            {
                xAxisValue = " ";
                yAxisValue = " ";
                zAxisValue = " ";
            }

            if (withAxisLiteral)
            {
                xValText.text ="<color=#FF0000>X</color>   " + xAxisValue;
                yValText.text ="<color=#05EF05>Y</color>   " + yAxisValue;
                zValText.text ="<color=#0397F5>Z</color>   " + zAxisValue;
            }
            else
            {
                xValText.text = xAxisValue;
                yValText.text = yAxisValue;
                zValText.text = zAxisValue;
            }
        }

        public void Deactivate()
        {
            IsVisible = false;
        }

        private void CopyData()
        {
            // Values 1, 2 and 3 give "X: 1; Y: 2; Z: 3;". The button's world rectangle is passed
            // along with the request for a notification.
            var stringToCopy = "X: " + xAxisValue + "; Y: " + yAxisValue + "; Z: " + zAxisValue + ";";
            var rect = ((RectTransform) button.transform).ExtractWorldRect();
            ClipboardHelper.CopyTextToClipboard(stringToCopy, notification: true, rect);
        }
    }
}
