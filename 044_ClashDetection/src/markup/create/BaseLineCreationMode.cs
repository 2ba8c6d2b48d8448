/*
 * Shared base for the arrow and line creation modes; it passes its constructor arguments unchanged
 * to SimpleMarkupCreationMode for MPArrow.
 */
using ui.common;

namespace markup.create
{
    public abstract class BaseLineCreationMode : SimpleMarkupCreationMode<MPArrow>
    {
        public BaseLineCreationMode(IContext context, ToggleButton2 toolbarButton, bool selectShapeAfterCreation) : base(context, toolbarButton, selectShapeAfterCreation)
        {

        }
    }
}
