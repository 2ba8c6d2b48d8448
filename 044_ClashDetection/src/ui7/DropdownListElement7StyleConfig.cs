/*
 * A serializable pair of background and text colors for a dropdown list element, exposed
 * read-only.
 */
using System;
using UnityEngine;

namespace ui7
{
    [Serializable]
    public class DropdownListElement7StyleConfig
    {
        [SerializeField] private Color backgroundColor;
        [SerializeField] private Color textColor;

        public Color BackgroundColor => backgroundColor;
        public Color TextColor => textColor;
    }
}
