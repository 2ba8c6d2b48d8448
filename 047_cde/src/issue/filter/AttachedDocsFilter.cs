/*
 * Base for an attached-documents list filter that offers AND, OR and NOT set modes. It logs a
 * usage stat when the filter is enabled, and it reloads its list whenever the document-issues
 * tracker reports a change.
 */
using cde;
using vim;

namespace issue.filter
{
	public abstract class AttachedDocsFilter : BaseListFilterPresenter<string>
	{
		public AttachedDocsFilter ()
			: base (IssueFilterRuleType.ByAttachedDocs, IssueFilterSet.AND_OR_NOT)
		{
		}

		public override void LogUsageStat ()
		{
			Statistics.AddStat (StatActionType.attacheddocs_filter_enabled, null);
		}

		protected override void Subscribe ()
		{
			base.Subscribe ();
			DocIssuesTracker.Instance.OnWasChanged += RefreshFromData;
		}

		protected override void Unsubscribe ()
		{
			base.Unsubscribe ();
			DocIssuesTracker.Instance.OnWasChanged -= RefreshFromData;
		}
	}
}
