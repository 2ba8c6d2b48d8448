/*
 * Fixed-height empty spacer. Refreshing writes the height into the view's LayoutElement as both
 * its minimum and its preferred height.
 */
using ui6;

namespace DynamicDropdown
{
    public class SpacePresenter : DynamicElementPresenter<SpaceView>
    {
        public SpacePresenter(SpaceView prefab, float height) : base(prefab, height) { }

        protected override void RefreshView()
        {
            View.HeightElement.minHeight = height;
            View.HeightElement.preferredHeight = height;
        }
    }
}
