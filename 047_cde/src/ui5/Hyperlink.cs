/*
 * Makes links inside a ZText clickable. Start scans the text for links, and the text is rescanned
 * on every change. Each click on the required Button maps the mouse position to a character index
 * and looks for a link whose range contains it, first among the scanned links and then in
 * ExternalLinks. Web links open as URLs, and file links open in the document preview.
 */
using System;
using System.Collections.Generic;
using aux;
using ui5;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [RequireComponent(typeof(ZText))]
    [RequireComponent(typeof(Button))]
    public sealed class Hyperlink : MonoBehaviour
    {
        private ZText textElement;
        private Button interactiveElement;
        private IList<UIHelperShared.Link> internalLinks;

        private void Start()
        {
            textElement = GetComponent<ZText>();
            interactiveElement = GetComponent<Button>();

            textElement.OnTextWasChanged += Rescan;
            interactiveElement.onClick.AddListener(ScanForLinkClick);
            
            Rescan();
        }

        /// <summary>
        /// Links supplied from outside, searched only when no scanned link contains the clicked
        /// character.
        /// </summary>
        public IList<UIHelperShared.Link> ExternalLinks { get; set; }

        private void Rescan()
        {
            internalLinks = UIHelperShared.GetHyperlinks(textElement.text);
        }

        private void ScanForLinkClick()
        {
            if (!ScanForLinkClick(internalLinks))
                ScanForLinkClick(ExternalLinks);
        }

        private bool ScanForLinkClick(IList<UIHelperShared.Link> links)
        {
            if (links == null || links.Count == 0)
                return false;

            // The current mouse position is used, not a click event's position. Ranges include
            // both ends: a link spanning 10 to 14 matches indices 10 and 14.
            var cursorPositionIndex = UIHelperShared.GetCharacterIndexFromPosition(textElement, Input.mousePosition);
            UIHelperShared.Link foundLink = null;
            for (var index = 0; index < links.Count; index++)
            {
                var link = links[index];
                if (cursorPositionIndex >= link.startIndex && cursorPositionIndex <= link.endIndex)
                {
                    foundLink = link;
                    break;
                }

                foundLink = null;
            }

            if (foundLink == null)
                return false;
            
            Debug.LogFormat("hyperlink was clicked:\n{0}", foundLink);
            // Errors while opening are logged and swallowed. The click still counts as handled, so
            // ExternalLinks are not searched afterwards.
            try
            {
                if (foundLink.linkType == UIHelperShared.LinkTypeEnum.Web)
                {
                    UnityHelpersShared.OpenURL(foundLink.url);
                }
                else if (foundLink.linkType == UIHelperShared.LinkTypeEnum.File)
                {
                    DocumentHelperShared.Preview(foundLink.url, null);
                }
                else
                {
                    Debug.LogErrorFormat("No one handler exist for:\n{0}", foundLink);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

            // True is also returned for an unknown link type, which likewise stops the fallback
            // search.
            return true;
        }
    }
}
