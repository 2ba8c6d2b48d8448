/*
 * A view prefab that also exposes the tumbler it carries.
 */
namespace ui6
{
    public interface ITumblerPrefab: IViewPrefab
    {
        public ITumbler Tumbler
        {
            get;
        }
    }
}
