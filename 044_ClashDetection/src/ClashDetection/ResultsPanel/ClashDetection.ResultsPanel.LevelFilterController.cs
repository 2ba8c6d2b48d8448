/*
 * Loads the level filter with the single level chosen for the current clash test, then pushes the
 * core's level count and items to the presenter.
 */
using ClashDetection.TestPanel;
using project.settings;

namespace ClashDetection.ResultsPanel
{
    public class LevelFilterController : ClashPropFilterController<global::SceneBuilder.LevelMem, LevelCoreFilter, LevelFilterPresenter>
    {
        protected override FilterClashResultStatType StatType => FilterClashResultStatType.Level;


        public LevelFilterController(LevelCoreFilter coreFilter, LevelFilterPresenter presenter) : base(coreFilter, presenter)
        {
        }

        public void RefreshDataByCurrentTest(ClashTestDataWrapper clashTest)
        {
            ralveto.Project.Props5.EntityID levelId;
            // A test with a custom level model uses its linked level. Otherwise the project's
            // visual tab level is used, falling back to the default ID when that instance is null.
            if (ClashTestHelper.IsCustomLevelModel(clashTest))
            {
                levelId = clashTest.Data.Revision.Customization.LevelModel.LinkIdNamed.Value.EntityId;
            }
            else
            {
                levelId = VisualTabModelImpl.Instance?.Level.LinkIdNamed.EntityId ?? default;
            }

            coreFilter.RefreshAllDatas(levelId);
            presenter.RefreshAllLevelsCount(coreFilter.AllLevelsCount);
            presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
        }
        
        public void ResetData()
        {
            // Reset uses the empty entity ID, and the count is pushed before the items, as in
            // RefreshDataByCurrentTest.
            coreFilter.RefreshAllDatas(ralveto.Project.Props5.EntityID.Empty);
            presenter.RefreshAllLevelsCount(coreFilter.AllLevelsCount);
            presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
        }
    }
}
