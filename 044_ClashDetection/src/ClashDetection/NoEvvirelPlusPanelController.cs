/*
 * Sets the caption once in Awake, and again after each language change while marked active. Local
 * and non-local projects use different localized formats, and both insert the product name as a
 * red rich-text span.
 */
using aux;
using Localization;
using UnityEngine;

namespace ClashDetection
{
    /// <summary>
    /// Shows the caption explaining that clash detection needs Evvirel+, with a separate message
    /// for local projects.
    /// </summary>
    public class NoEvvirelPlusPanelController : MonoBehaviour
    {
        [SerializeField] private NoEvvirelPlusPanelView view;
        
        /// <summary>
        /// Set from outside through SetIsActive. It gates only the refresh on language change, not
        /// RefreshCaption itself.
        /// </summary>
        private bool isActive;

        private void Awake()
        {
            LocalizationImpl.Instance.OnLanguageWasChanged += RefreshLocalization;
            RefreshCaption();
        }

        public void SetIsActive(bool value)
        {
            isActive = value;
        }
        public void RefreshCaption()
        {
            string caption = null;
            if (LoadedProject.Instance.IsLocal)
            {
                // The local-project format takes the coloured product name as its only argument.
                caption = string.Format(UserText.ClashDetection_NotAvailableOnLocalProjects, "<color=#ED1C24>Evvirel+</color>");
            }
            else
            {
                // The non-local format takes a line break as argument 0 and the coloured name as
                // argument 1.
                caption = string.Format(UserText.ClashDetection_NoEvvirelPlusCaption, "\r\n", "<color=#ED1C24>Evvirel+</color>");
            }
            view.Caption.text = caption;
        }
        private void RefreshLocalization()
        {
            // While inactive, a language change is skipped, and the caption keeps its old language
            // until RefreshCaption is called again.
            if (isActive)
            {
                RefreshCaption();
            }
        }
    }
}
