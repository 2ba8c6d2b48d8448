/*
 * Turns a stored vim markup into an arrow shape built from the markup's arrow start and end. A new
 * shape is created on each call, and both getters return null when the markup has no arrow part.
 */
using markup.create;
using UnityEngine;
using static vim.Marker;
using vim;
using aux;

namespace markup
{
    public class RawArrowMarkupData : RawVimMarkupData
    {
        public RawArrowMarkupData(Markup vimMarkup) : base(vimMarkup) { }

        private ArrowMarkupData TryGetArrowShapeData()
        {
            MarkupArrow arrow = vimMarkup.arrow;
            if (arrow != null)
            {
                // Passing this links the shape back to its raw source.
                return new ArrowMarkupData(TypeHelperShared.ToV2(arrow.start), TypeHelperShared.ToV2(arrow.end), this);
            }
            return null;
        }

        public override IDrawbleMarkup GetDrawbleMarkup()
        {
            return TryGetArrowShapeData();
        }
        public override IEditableMarkup GetEditableMarkup(IUIData viewData)
        {
            var shapeData = TryGetArrowShapeData();
            if (shapeData == null) return null;
            return new markup.create.MPArrow(shapeData, viewData, false);
        }
    }
}
