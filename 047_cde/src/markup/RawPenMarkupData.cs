/*
 * Builds a pen stroke from a vim markup's point list, converted to Unity vectors, whenever the
 * list has at least one point; otherwise both getters return null. Every call makes a new shape,
 * so the drawable and editable forms never share one.
 */
using System.Collections.Generic;
using markup.create;
using UnityEngine;
using static vim.Marker;
using vim;
using aux;

namespace markup
{
    public class RawPenMarkupData : RawVimMarkupData
    {
        public RawPenMarkupData(Markup vimMarkup) : base(vimMarkup)
        {
        }
        
        private PenMarkupData TryGetPenMarkupData()
        {
            List<vim.Marker.Vector2> vertices = vimMarkup.points;
            if (vertices != null && vertices.Count > 0)
            {
                return new PenMarkupData(vertices.ConvertAll(v => TypeHelperShared.ToV2(v)), this);
            }
            return null;
        }

        public override IDrawbleMarkup GetDrawbleMarkup()
        {
            return TryGetPenMarkupData();
        }

        public override IEditableMarkup GetEditableMarkup(IUIData viewData)
        {
            var shapeData = TryGetPenMarkupData();
            if (shapeData == null) return null;
            return new markup.create.MPPen(shapeData, viewData);
        }
    }
}
