/*
 * Binds the generic sorting options picker factory to TumblerPrefab6 and SortingTypeView, passing
 * every constructor argument to the base unchanged.
 */
using ui6;

namespace issue.sorting
{
    public class SortingOptionsPickerFactory6 :
        SortingOptionsPickerFactoryBase<TumblerPrefab6, SortingTypeView>,
        ISortingOptionsPickerFactory
    {
        public SortingOptionsPickerFactory6(SortingOptionsPickerHeader6 headerPrefab, TumblerPrefab6 tumblerPrefab, SortingTypeView elementPrefab, float itemsPadding)
            : base(headerPrefab, tumblerPrefab, elementPrefab, itemsPadding)
        {
        }
    }
}
