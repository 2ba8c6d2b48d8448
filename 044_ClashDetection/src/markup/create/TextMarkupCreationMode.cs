/*
 * Creation mode for text markups. It builds dummy TEXT-type rectangles from the context's aux
 * data, uses the toolbar's text button and claims text-mode clicks.
 */
namespace markup.create {
    public class TextMarkupCreationMode : SimpleMarkupCreationMode<MPRect> {

        public TextMarkupCreationMode(IContext context) : base(context, context.toolbar.text, true) { }

        protected override MPRect Constuctor() {
            return MPRect.CreateDummy(eRectType.TEXT, context.GetAuxData());
        }
        public override bool OverrideTextModeClicked() => true;
    }
}
