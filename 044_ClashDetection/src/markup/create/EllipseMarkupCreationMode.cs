/*
 * Ellipse tool: reuses the rect-based creation mode with an ellipse-typed MPRect dummy and answers
 * true for the ellipse-button override.
 */
using markup;
using UnityEngine;

namespace markup.create
{
    public class EllipseMarkupCreationMode : SimpleMarkupCreationMode<MPRect>
    {
        public EllipseMarkupCreationMode(IContext context) : base(context, context.toolbar.ellipse, true)
        {
        }

        protected override MPRect Constuctor()
        {
            return MPRect.CreateDummy(eRectType.ELLIPSE, context.GetAuxData());
        }

        public override bool OverrideEllipseModeClicked() => true;
    }
}
