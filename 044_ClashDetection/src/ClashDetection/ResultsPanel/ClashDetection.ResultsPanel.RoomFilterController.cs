/*
 * Binds the room core filter to its presenter. TryRefreshSceneBasedData re-pushes the core's items
 * and selection only while the filter is active and does nothing otherwise.
 */
namespace ClashDetection.ResultsPanel
{
    public class RoomFilterController : ClashPropFilterController<global::SceneBuilder.RoomData, RoomCoreFilter, RoomFilterPresenter>
    {
        protected override FilterClashResultStatType StatType => FilterClashResultStatType.Room;


        public RoomFilterController(RoomCoreFilter coreFilter, RoomFilterPresenter presenter) : base(coreFilter, presenter)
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
