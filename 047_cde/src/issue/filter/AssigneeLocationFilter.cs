/*
 * Base for an assignee-location list filter that offers OR and NOT set modes. It logs a usage stat
 * when the filter is enabled, and it reloads its data whenever the shared locations tracker
 * reports a change.
 */
using vim;
using services;
using aux;

namespace issue.filter
{
	public abstract class AssigneeLocationFilter : BaseListFilterPresenter<LocalizableData>
	{
		public AssigneeLocationFilter ()
			: base (IssueFilterRuleType.ByAssigneeLocation, IssueFilterSet.OR_NOT)
		{
		}

		public override void LogUsageStat ()
		{
			Statistics.AddStat (StatActionType.location_filter_enabled, null);
		}

		protected override void Subscribe ()
		{
			base.Subscribe ();
			LSingleton<LocationsTracker>.Instance.OnLocationsChanged += RefreshFromData;
		}

		protected override void Unsubscribe ()
		{
			base.Unsubscribe ();
			LSingleton<LocationsTracker>.Instance.OnLocationsChanged -= RefreshFromData;
		}
	}
}
