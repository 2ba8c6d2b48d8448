/*
 * Creation mode for callouts, bound to the toolbar's callout button, with the new shape selected
 * after creation.
 */
namespace markup.create
{
    public class CalloutMarkupCreationMode : SimpleMarkupCreationMode<MPCallout>
    {

        public CalloutMarkupCreationMode(IContext context) : base(context, context.toolbar.callout, true)
        {

        }
        protected override MPCallout Constuctor()
        {
            // Each callout starts from dummy callout data plus the context's aux data.
            return new MPCallout(CalloutMarkupData.CreateDummy(), context.GetAuxData());
        }


        public override bool OverrideCalloutModeClicked()
        {
            return true;//disable
        }
    }
}
