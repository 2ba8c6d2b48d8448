/*
 * Builds a popup title from a localization key and, when the name is visible, inserts a coloured
 * clash test name through a wizard-mode template. Each setter stores its value and rebuilds the
 * text right away.
 */
using UnityEngine;
using UnityEngine.UI;
using Localization;

namespace ClashDetection
{
    public class WizardWindowTitle : MonoBehaviour
    {
        private const string WIZARDMODE_TITLE_KEY = "ClashDetection.WizardPopups.Title";
        [SerializeField] private Text title;
        [SerializeField] private Color testNameColor;

        private string commonTitleKey;

        private bool clashTitleVisible;
        private string clashTestName;
        private string nameColorHexCode;

        public void Init(string commonKey)
        {
            commonTitleKey = commonKey;
            // The colour is converted once to an RGB hex string with a leading '#'; for example,
            // pure red becomes #FF0000.
            nameColorHexCode = $"#{ColorUtility.ToHtmlStringRGB(testNameColor)}";

            RefreshCaption();
        }

        public void SetTitleKey(string value)
        {
            commonTitleKey = value;

            RefreshCaption();
        }

        /// <summary>
        /// Both values are stored, so later SetTitleKey calls keep the same name visibility and
        /// name.
        /// </summary>
        public void Refresh(bool clashTitleVisible, string clashTestName)
        {
            this.clashTitleVisible = clashTitleVisible;
            this.clashTestName = clashTestName;

            RefreshCaption();
        }

        private void RefreshCaption()
        {
            if (clashTitleVisible)
            {
                // The template receives three arguments: the localized common title, the colour
                // code and the test name.
                title.text = WIZARDMODE_TITLE_KEY.LocalizeString().FormatString(commonTitleKey.LocalizeString(), nameColorHexCode, clashTestName);
            }
            else
            {
                title.text = commonTitleKey.LocalizeString();
            }
        }
    }
}
