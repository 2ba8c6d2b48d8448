/*
 * List filter presenter over nullable custom statuses for the ByCustomStatus rule with the OR_NOT
 * set. Besides the base subscriptions, it rebuilds its items when OnWorkflowSynced fires, when the
 * loaded project changes or when markers are added.
 */
using System.Collections.Generic;
using vim;
using static vim.Marker;

namespace issue.filter
{
    public abstract class StatusFilter : BaseListFilterPresenter<CustomStatus?>
    {
        public StatusFilter() : base(IssueFilterRuleType.ByCustomStatus, IssueFilterSet.OR_NOT)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.IssuesFilterStatus);
        }

        protected override void Subscribe()
        {
            base.Subscribe();
            api.OnWorkflowSynced += RefreshFromData;
            Markers2.Instance.OnLoadedProjectChanged += MarkersLoadedHandler;
            Markers2.Instance.OnMarkersAdded += MarkersAddedHandler;
        }

        /// <summary>
        /// Must detach the same three handlers Subscribe attached, or the presenter keeps getting
        /// these events after it unsubscribes.
        /// </summary>
        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            api.OnWorkflowSynced -= RefreshFromData;
            Markers2.Instance.OnLoadedProjectChanged -= MarkersLoadedHandler;
            Markers2.Instance.OnMarkersAdded -= MarkersAddedHandler;
        }

        /// <summary>
        /// Both marker handlers discard their argument and only trigger a full refresh from data.
        /// </summary>
        private void MarkersAddedHandler(List<MarkerComponent> _)
        {
            RefreshFromData();
        }

        private void MarkersLoadedHandler(ralveto.Project _)
        {
            RefreshFromData();
        }
    }
}
