/*
 * Sealed concrete slider that adds no behaviour to the extended float slider.
 */
namespace ui
{
    public sealed class FloatHorizontalSlider : FloatHorizontalSliderExtented
    {
        #region Unity Events

        protected override void Start() {
            base.Start();
        }
        #endregion Unity Events
    }
}
