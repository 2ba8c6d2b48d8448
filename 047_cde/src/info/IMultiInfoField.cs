/*
 * Declares contracts around issue info fields. A multi-edit field reports an apply order and
 * pending changes, can test and apply itself to a MarkerComponent, and saves or refreshes its
 * state through a MultiEditIssuesOpenData container. Other interfaces cover warning export,
 * asynchronous custom status mapping, and reactions to issue field, comment, read and Procore
 * attach events.
 */
namespace info {
	public interface IIssueWarningsExporter {
		void Export (System.Collections.Generic.ICollection<vim.Marker> issuesToExport);
	}

	public interface IMapCustomStatusesHandler {
		/// <summary>
		/// Returns a Task, so the ResultInfo is only available once the task completes.
		/// </summary>
		System.Threading.Tasks.Task<amazon.lib.ResultInfo> TryMapCustomStatuses (
			System.Collections.Generic.IEnumerable<MarkerComponent> filteredIssues);
	}

	public interface IMultiEditIssueOpenDataHandler {
		void SaveDataToContainer (MultiEditIssuesOpenData dataContainer);
		void RefreshDataFromContainer (MultiEditIssuesOpenData dataContainer);
	}

	/// <summary>
	/// Members take implicit values from 0 in declaration order, ABBREVIATION being 0 and
	/// DEFAULT_SHEET 13, so inserting a member shifts every later value.
	/// </summary>
	public enum InfoFieldsApplyOrder {
		ABBREVIATION,
		СOLOR,
		WATCHERS,
		ASSIGNEE,
		REPORTER,
		TITLE,
		CUSTOM_TYPE,
		STATUS,
		PRIORITY,
		TAGS,
		DEADLINE,
		MY_WATCH,
		VISIBILITY,
		DEFAULT_SHEET
	}

	public interface IMultiInfoField : ICommonInfoField, IMultiEditIssueOpenDataHandler {
		int ApplyOrder { get; }
		bool HasChanges { get; }

		bool CanApplyChangesTo (MarkerComponent issue);
		bool IssueHasField (MarkerComponent issue);

		void ApplyTo (MarkerComponent issue);
		void ClearChanges ();
	}

	public delegate void WarningButtonClickDelegate ();

	public delegate void InfoFieldButtonClickDelegate (UnityEngine.RectTransform sourceTransform);

	public interface IOrderInGroupSetter {
		void SetOrderInGroup (string order);
	}

	/// <summary>
	/// TData is contravariant, so a refresher by object can stand where one by a narrower type is
	/// expected.
	/// </summary>
	public interface IRefreshableBy<in TData> {
		void Refresh (TData data);
	}

	public interface IRespondToIssueFieldChange {
		void HandleFieldChanged (System.Collections.Generic.List<IssueChange> changes);
	}

	public interface IRespondToIssueProcoreChangeRequest {
		void HandleProcoreAttachStateRequestedToChange (MarkerComponent marker);
		void HandleProcoreAttachStateFailedToChange (MarkerComponent marker, amazon.lib.ResultInfo result);
	}

	/// <summary>
	/// Inherits HandleFieldChanged, so implementers also receive field change lists.
	/// </summary>
	public interface IRespondToIssueTagsTeamChanges : IRespondToIssueFieldChange {
		void HandleMarkerCommentsAdded (MarkerComponent marker);
		void HandleCommentsReaded (MarkerComponent comp);
		void HandleMarkerReaded (MarkerComponent comp);
	}

	public interface ITemporaryDataHolder {
		void ClearTemporaryData ();
	}
	
	public enum IssueLocationPropType {
		Level,
		Room,
		Space,
		Area,
		Zone
	}
}
