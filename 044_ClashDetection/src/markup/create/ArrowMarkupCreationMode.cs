/*
 * Creation modes for arrows and plain lines. Both build an MPArrow from dummy arrow data and the
 * context's aux data. They differ in their toolbar button, whether the new shape is selected after
 * creation, the flag passed to MPArrow, and how arrowheads are set up.
 */
namespace markup.create
{
    public class ArrowMarkupCreationMode : BaseLineCreationMode
    {
        public ArrowMarkupCreationMode(IContext context) : base(context, context.toolbar.arrow, true)
        {

        }
        protected override MPArrow Constuctor()
        {
            // Passing false builds the arrow variant; the line mode passes true.
            return new MPArrow(ArrowMarkupData.CreateDummy(), context.GetAuxData(), false);
        }
        protected override void LoadShapeProps(MPArrow arrow)
        {
            arrow.LoadArrowProps();
            // If the loaded props leave neither end with an arrowhead, the end gets Type1, so a
            // new arrow always shows at least one head.
            if(arrow.eArrowEnd == ArrowheadTypeEnum.None && arrow.eArrowStart == ArrowheadTypeEnum.None)
                arrow.eArrowEnd = ArrowheadTypeEnum.Type1;
        }
        public override bool OverrideArrowModeClicked()
        {
            return true;//disable
        }
    }
    public class LineMarkupCreationMode : BaseLineCreationMode
    {
        /// <summary>
        /// Passes false, so a new line is not selected after creation, unlike an arrow.
        /// </summary>
        public LineMarkupCreationMode(IContext context) : base(context, context.toolbar.line, false)
        {

        }

        protected override MPArrow Constuctor()
        {
            return new MPArrow(ArrowMarkupData.CreateDummy(), context.GetAuxData(), true);
        }
        protected override void LoadShapeProps(MPArrow arrow)
        {
            arrow.LoadLineProps();
            // Both heads are cleared whatever the loaded line props hold.
            arrow.eArrowEnd = ArrowheadTypeEnum.None;
            arrow.eArrowStart = ArrowheadTypeEnum.None;
        }
        public override bool OverrideLineModeClicked()
        {
            return true;//disable
        }
    }
}
