/*
 * Builds a callout shape from a vim markup that must have both parts: a rect part giving centre,
 * size and rotation, and an arrow part giving the tail's start and end. The markup's border
 * setting is passed along too. If either part is missing, both getters return null; otherwise each
 * call creates a new shape.
 */
using aux;
using JetBrains.Annotations;
using markup.create;
using UnityEngine;
using static vim.Marker;
using vim;

namespace markup
{
    public class RawCalloutMarkupData : RawVimMarkupData
    {
        public RawCalloutMarkupData(Markup vimMarkup) : base(vimMarkup) { }

        private CalloutMarkupData TryGetCalloutShapeData()
        {
            MarkupRect sizeData = vimMarkup.rect;
            MarkupArrow tailData = vimMarkup.arrow;
            if (sizeData != null && tailData != null)
            {
                return new CalloutMarkupData(TypeHelperShared.ToV2(sizeData.center), TypeHelperShared.ToV2(sizeData.size), sizeData.rotation,
                    TypeHelperShared.ToV2(tailData.start), TypeHelperShared.ToV2(tailData.end), vimMarkup.calloutBorder, this);
            }
            return null;
        }

        public override IDrawbleMarkup GetDrawbleMarkup()
        {
            return TryGetCalloutShapeData();
        }

        public override IEditableMarkup GetEditableMarkup(IUIData viewData)
        {
            var shapeData = TryGetCalloutShapeData();
            if (shapeData == null) return null;
            return new MPCallout(shapeData, viewData);
        }
    }
}
