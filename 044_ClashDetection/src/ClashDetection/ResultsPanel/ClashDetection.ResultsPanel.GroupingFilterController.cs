/*
 * Binds the boolean-valued grouping core filter to its presenter and reports usage under the
 * grouping stat type, with no behavior of its own.
 */
namespace ClashDetection.ResultsPanel
{
    public class GroupingFilterController : BaseClashResultListFilterController<bool, GroupingCoreFilter, GroupingFilterPresenter>
    {
        protected override FilterClashResultStatType StatType => FilterClashResultStatType.Grouping;

        
        public GroupingFilterController(GroupingCoreFilter coreFilter, GroupingFilterPresenter presenter) : base(coreFilter, presenter)
        {
        }
    }
}
