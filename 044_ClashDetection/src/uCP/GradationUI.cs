/*
 * Mesh effect that colors each UI vertex by blending four corner colors across the graphic's
 * rectangle. UpdateColors marks the vertices dirty so that the blend runs again.
 */
using UnityEngine;
using UnityEngine.UI;

namespace uCP
{
    [AddComponentMenu("uCP/Gradation UI")]
    public class GradationUI : BaseMeshEffect
    {
        public Color[] colors = new Color[] { Color.black, Color.white, Color.red, Color.black };

        public bool useAlpha;

        public override void ModifyMesh(VertexHelper help)
        {
            if (!this.IsActive() || help == null)
                return;

            Rect r = graphic.GetPixelAdjustedRect();
            UIVertex v = UIVertex.simpleVert;
            for (int i = 0; i < help.currentVertCount; i++)
            {
                help.PopulateUIVertex(ref v, i);
                var pos = Rect.PointToNormalized(r, v.position);
                // This is a bilinear blend on the normalized position. At the center (0.5, 0.5),
                // the vertex gets the average of all four colors.
                v.color = Color.Lerp(Color.Lerp(colors[0], colors[1], pos.y), Color.Lerp(colors[3], colors[2], pos.y), pos.x);
                // The vertex color is a Color32, so 255 makes the vertex fully opaque.
                if (!useAlpha) v.color.a = 255;
                help.SetUIVertex(v, i);
            }
        }

        public virtual void UpdateColors()
        {
            graphic.SetVerticesDirty();
        }
    }
}
