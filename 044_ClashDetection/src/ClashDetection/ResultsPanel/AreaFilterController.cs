/*
 * Area filter controller: it reuses the mode and scope handling of ClashPropFilterController and
 * adds a scene-driven item refresh.
 */
using aux;

namespace ClashDetection.ResultsPanel
{
    public class AreaFilterController : ClashPropFilterController<SceneBuilder.RoomData, AreaCoreFilter, AreaFilterPresenter>
    {
        protected override FilterClashResultStatType StatType => FilterClashResultStatType.Area;

        public AreaFilterController(AreaCoreFilter coreFilter, AreaFilterPresenter presenter)
                : base(coreFilter, presenter)
        {
        }

        /// <summary>
        /// Does nothing while the filter is inactive.
        /// </summary>
        public void TryRefreshSceneBasedData()
        {
            if (isActive)
                presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
        }
    }
}
