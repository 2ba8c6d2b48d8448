/*
 * List filter presenter for the ByGridX rule with the AND_OR_NOT set. It follows the refresh
 * pattern of the property presenters without being bound to a single property: it rebuilds its
 * items when either grid line property changes, when clash existence changes or when the loaded
 * project changes.
 */
using vim;

namespace issue.filter.property
{
    public abstract class GridXFilter : BaseListFilterPresenter<LocalizableData>
    {
        public GridXFilter() : base(IssueFilterRuleType.ByGridX, IssueFilterSet.AND_OR_NOT)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.IssuesFilterGridX);
        }

        protected override void Subscribe()
        {
            base.Subscribe();
            Marker.api.OnPropChanged += HandlePropChanged;
            Marker.api.OnClashesExistChanged += RefreshFromData;
            Markers2.Instance.OnLoadedProjectChanged += HandleLoadedProjectChanged;
        }

        /// <summary>
        /// Detaches exactly the three handlers Subscribe attached.
        /// </summary>
        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            Marker.api.OnPropChanged -= HandlePropChanged;
            Marker.api.OnClashesExistChanged -= RefreshFromData;
            Markers2.Instance.OnLoadedProjectChanged -= HandleLoadedProjectChanged;
        }

        /// <summary>
        /// Either grid line property triggers a refresh; changes to any other property are ignored.
        /// </summary>
        private void HandlePropChanged(Marker.PropEnum prop)
        {
            if (prop == Marker.PropEnum.GridLine1 || prop == Marker.PropEnum.GridLine2)
            {
                RefreshFromData();
            }
        }

        private void HandleLoadedProjectChanged(ralveto.Project p)
        {
            RefreshFromData();
        }
    }
}
