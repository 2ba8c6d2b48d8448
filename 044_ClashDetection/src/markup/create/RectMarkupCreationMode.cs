/*
 * Rectangle creation mode built on SimpleMarkupCreationMode. It is tied to the toolbar's rectangle
 * button and creates each new shape as a dummy MPRect of type RECT from the context's aux data.
 */
namespace markup.create
{
    public class RectMarkupCreationMode : SimpleMarkupCreationMode<MPRect>
    {
        public RectMarkupCreationMode(IContext context) : base(context, context.toolbar.rectangle, true)
        {
        }

        protected override MPRect Constuctor()
        {
            return MPRect.CreateDummy(eRectType.RECT, this.context.GetAuxData());
        }

        /// <summary>
        /// Returns true when the rectangle button is clicked again while this mode is active.
        /// </summary>
        public override bool OverrideRectModeClicked()
        {
            return true;
        }
    }
}
