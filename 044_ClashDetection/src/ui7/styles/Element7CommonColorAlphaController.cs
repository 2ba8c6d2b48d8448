/*
 * Paints the Graphic with one semantic color whatever the state and replaces its alpha with a
 * fixed value. With no link set, the color stays as it was.
 */
using UnityEngine;

namespace ui7.styles
{
    public class Element7CommonColorAlphaController : BaseStyleController
    {
        [SerializeField, Range(0f, 1f)] private float alpha;
        [SerializeField] private SemanticLink color;

        protected override void RefreshColor()
        {
            if (color == null)
            {
                return;
            }
            
            Color c = color.GetColor();
            c.a = alpha;
            graphic.color = c;
        }
    }
}
