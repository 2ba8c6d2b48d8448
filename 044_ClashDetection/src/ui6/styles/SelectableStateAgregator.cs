/*
 * Pushes the aggregated hover and interactable flags to every StyleController in its list, in list
 * order.
 */
namespace ui6.styles
{
    public class SelectableStateAgregator : SelectableStateAgregatorBase<StyleController>
    {
        protected override void RefreshStyles()
        {
            foreach (StyleController controller in styleControllers)
            {
                controller.Refresh(isHover, isInteractable);
            }
        }
    }
}
