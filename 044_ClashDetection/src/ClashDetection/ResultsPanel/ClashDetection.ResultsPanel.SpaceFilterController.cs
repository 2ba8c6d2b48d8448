/*
 * Binds the space core filter to its presenter. TryRefreshSceneBasedData re-pushes the core's
 * items and selection only while the filter is active and does nothing otherwise.
 */
namespace ClashDetection.ResultsPanel
{
    public class SpaceFilterController : ClashPropFilterController<global::SceneBuilder.RoomData, SpaceCoreFilter, SpaceFilterPresenter>
    {
        protected override FilterClashResultStatType StatType => FilterClashResultStatType.Space;


        public SpaceFilterController(SpaceCoreFilter coreFilter, SpaceFilterPresenter presenter) : base(coreFilter, presenter)
        {
        }
        
        public void TryRefreshSceneBasedData()
        {
            if (isActive)
            {
                presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
            }
        }
    }
}
