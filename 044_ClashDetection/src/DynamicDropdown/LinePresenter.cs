/*
 * Presents a thin separator line whose visibility follows an optional bool property. When hidden,
 * the line also reports zero height so that dropdown height sums shrink.
 */
using aux;
using ui6;

namespace DynamicDropdown
{
    public class LinePresenter : DynamicElementPresenter<LineView>
    {
        private const int ACTIVE_HEIGHT = 1; 
        private readonly IGetEventedProperty<bool> isActive;

        public LinePresenter(LineView prefab, IGetEventedProperty<bool> isActive = null) : base(prefab, ACTIVE_HEIGHT)
        {
            // A null property becomes a constant true, so the line stays visible.
            this.isActive = isActive ?? new EventedProperty<bool>(true);
        }

        protected override void RefreshView(){}

        protected override void SubscribeForView()
        {
            TypeHelperShared.SetHandlerAndCall (isActive, SetActive);
        }

        protected override void UnsubscribeFromView()
        {
            isActive.OnChanged -= SetActive;
        }

        private void SetActive(bool newValue)
        {
            View.GAME_OBJ.SetActive(newValue);
            // The height is 1 while visible and 0 while hidden.
            height = newValue ? ACTIVE_HEIGHT : 0;
        }
    }
}
