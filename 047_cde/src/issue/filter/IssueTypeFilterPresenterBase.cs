/*
 * Base presenter for the issue type filter, fixed to the ByCustomType rule and the OR/NOT filter
 * set. Subscribe and Unsubscribe attach and detach the same three handlers, each of which
 * refreshes the list: on workflow sync, when markers are added, and when the loaded project
 * changes. The two private wrappers ignore the event arguments and call RefreshFromData. Because
 * they are method groups rather than lambdas, -= removes the same delegates that += added.
 */
using System.Collections.Generic;
using aux;
using vim;

namespace issue.filter
{
    public abstract class IssueTypeFilterPresenterBase<SPECIFIC_DATA> : BaseListFilterPresenter<SPECIFIC_DATA>
    {

        public IssueTypeFilterPresenterBase() : base(IssueFilterRuleType.ByCustomType, IssueFilterSet.OR_NOT)
        {
        }

        #region BasePresenter

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.IssuesFeatureSelectTypeFilter);
        }

        protected override void Subscribe()
        {
            base.Subscribe();
            
            Marker.api.OnWorkflowSynced += RefreshFromData;
            Singleton<Markers2>.Instance.OnMarkersAdded += MarkersAddedHandler;        
            Singleton<Markers2>.Instance.OnLoadedProjectChanged += MarkersLoadedHandler;
        }

        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            
            Marker.api.OnWorkflowSynced -= RefreshFromData;
            Singleton<Markers2>.Instance.OnMarkersAdded -= MarkersAddedHandler;
            Singleton<Markers2>.Instance.OnLoadedProjectChanged -= MarkersLoadedHandler;
        }

        private void MarkersAddedHandler(List<MarkerComponent> a) => RefreshFromData();
        private void MarkersLoadedHandler(ralveto.Project a) => RefreshFromData();

        #endregion
    }
}
