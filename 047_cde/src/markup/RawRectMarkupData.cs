/*
 * Holds a vim-format markup together with a text style and a margin factor, and turns it into
 * RectMarkupData on demand for drawing or for editing. The shape type comes from the vim markup
 * type. A markup that has no rect geometry yields null from both accessors.
 */
using Shared;
using UnityEngine;
using static VectorDocumentProcessor;
using aux;
using markup.create;

namespace markup
{
    /// <summary>
    /// Contains data to create RectMarkupData
    /// </summary>
    public class RawRectMarkupData : RawVimMarkupData
    {
        public TextStyleEnum eTextStyle { get; private set; }
        public float margins { get; private set; }



        public RawRectMarkupData(vim.Marker.Markup vimMarkup, TextStyleEnum eTextStyle, float margins) : base(vimMarkup)
        {
            this.eTextStyle = eTextStyle;
            this.margins = margins;
        }

        /// <summary>
        /// Builds a new RectMarkupData on each call from the stored vim rect. Ellipse and Text map
        /// to their own types, and any other markup type falls back to RECT. Rounding is passed as
        /// zero, and this object is handed in so the new data takes its eTextStyle and margins.
        /// </summary>
        private RectMarkupData TryGetRectMarkupData()
        {
            vim.Marker.MarkupRect vimRect = vimMarkup.rect;
            if (vimRect == null) return null;

            eRectType type;

            if (vimMarkup.type == vim.Marker.MarkupType.Ellipse)
            {
                type = eRectType.ELLIPSE;
            }
            else if (vimMarkup.type == vim.Marker.MarkupType.Text)
            {
                type = eRectType.TEXT;
            }
            else
            {
                type = eRectType.RECT;
            }

            return new RectMarkupData(
                type, 
                TypeHelperShared.ToV2(vimRect.center), 
                TypeHelperShared.ToV2(vimRect.size), 
                vimRect.rotation, 
                0f, 
                this);
        }

        public override IDrawbleMarkup GetDrawbleMarkup()
        {
            return TryGetRectMarkupData();
        }

        public override IEditableMarkup GetEditableMarkup(IUIData viewData)
        {
            RectMarkupData rectData = TryGetRectMarkupData();
            // Without this check MPRect would be built with null data whenever the vim markup has
            // no rect.
            if (rectData == null) return null;

            return new MPRect(rectData, viewData);
        }
    }

}
