/*
 * Builds a polyline shape from a vim markup's points; it needs at least two, so the line has an
 * edge, and both getters return null otherwise. Each call converts the points into a new array and
 * a new shape.
 */
using System.Collections.Generic;
using UnityEngine;
using static vim.Marker;
using vim;
using aux;
using markup.create;

namespace markup
{
    public class RawPolylineMarkupData : RawVimMarkupData
    {
        public RawPolylineMarkupData(Markup vimMarkup) : base(vimMarkup)
        {
        }

        public override IDrawbleMarkup GetDrawbleMarkup()
        {
            return TryGetMarkupData();
        }

        public override IEditableMarkup GetEditableMarkup(IUIData viewData)
        {
            var shapeData = TryGetMarkupData();
            if (shapeData == null) return null;
            return new MPPolyline(shapeData, viewData);
        }

        private PolylineMarkupData TryGetMarkupData()
        {
            List<vim.Marker.Vector2> vertices = vimMarkup.points;
            if (vertices != null && vertices.Count > 1)
            {
                return new PolylineMarkupData(vertices.ConvertAll(v => TypeHelperShared.ToV2(v)).ToArray(), this);
            }
            return null;
        }
    }
}
