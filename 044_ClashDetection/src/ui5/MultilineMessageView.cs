/*
 * Shows one line of a multiline message, placed by sibling index, with its text and the external
 * links its hyperlink component should handle.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    public sealed class MultilineMessageView: MonoBehaviour
    {
        [SerializeField]
        private ZText messageElement;

        [SerializeField]
        private Hyperlink hyperlink;

        public void Refresh(string value, int siblingIndex, IList<UIHelperShared.Link> links)
        {
            transform.SetSiblingIndex(siblingIndex);
            messageElement.text = value;
            hyperlink.ExternalLinks = links;
        }
    }
}
