/*
 * A text-box markup that renders with no text margins: the base class fills the render data, and
 * the margin is then forced to zero.
 */
using static VectorDocumentProcessor;
using UnityEngine;
using markup;

namespace link
{
    public class TextBoxZeroMarginsData : RectMarkupData
    {
        public TextBoxZeroMarginsData(Vector2 positionCenter, Vector2 pSize, float pRotation = 0)
            : base(eRectType.TEXT, positionCenter, pSize, pRotation)
        {
        }

        public override void UpdateRenderData(ref MarkupData data)
        {
            base.UpdateRenderData(ref data);
            data.textMargins = 0;
        }
    }
}
