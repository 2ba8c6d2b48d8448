/*
 * Builds a polygon shape from a vim markup's point list; it needs at least two points and returns
 * null otherwise. The points become a fresh array on every call, so each drawable or editable
 * result owns separate vertex data.
 */
using System.Collections.Generic;
using markup.create;
using UnityEngine;
using static vim.Marker;
using vim;
using aux;

namespace markup
{
    public class RawPolygonMarkupData : RawVimMarkupData
    {
        public RawPolygonMarkupData(Markup vimMarkup) : base(vimMarkup)
        {
        }
        
        private PolygonMarkupData TryGetPolygonMarkupData()
        {
            List<vim.Marker.Vector2> vertices = vimMarkup.points;
            if (vertices != null && vertices.Count > 1)
            {
                return new PolygonMarkupData(vertices.ConvertAll(v => TypeHelperShared.ToV2(v)).ToArray(), this);
            }
            return null;
        }

        public override IDrawbleMarkup GetDrawbleMarkup()
        {
            return TryGetPolygonMarkupData();
        }

        public override IEditableMarkup GetEditableMarkup(IUIData viewData)
        {
            var shapeData = TryGetPolygonMarkupData();
            if (shapeData == null) return null;
            return new markup.create.MPPolygon(shapeData, viewData);
        }
    }
}
