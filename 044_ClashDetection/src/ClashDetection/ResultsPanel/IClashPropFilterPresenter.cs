// Written from its callers (ClashPropFilterController, ClashPropFilterPresenter): a results-panel list
// filter presenter that also shows the filter's scope (groups or sub-clashes) and mode, and reports
// clicks on them.
using System;

namespace ClashDetection.ResultsPanel
{
    public interface IClashPropFilterPresenter<DATA> : IListFilterPresenter<DATA>
    {
        event Action<ClashResultFilterScope> OnScopeClicked;
        event Action<ListFilterMode> OnModeClicked;
        void RefreshScope(ClashResultFilterScope scope);
        void RefreshMode(ListFilterMode mode);
    }
}
