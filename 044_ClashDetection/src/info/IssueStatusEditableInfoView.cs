/*
 * Shows an issue's status through the shared multi-mode field. On a language change, it redraws
 * the status view from the last stored name and auto-closed flag.
 */
using Localization;
using UnityEngine;

namespace info {
	
	public class IssueStatusEditableInfoView : BaseMultiModeEditableInfoView, IInfoFieldView<IssueInfoData.Status> {

		[Header("IssueStatusEditableInfo")]
		[SerializeField] private IssueStatusView statusView;

		private string lastStatusName;
		private bool lastIsAutoClosed;

		protected override void Awake() {
			base.Awake();
			// Unsubscribed in OnDestroy, so the handler never runs on a destroyed view.
			LocalizationImpl.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;
		}

		private void OnDestroy() {
			LocalizationImpl.Instance.OnLanguageWasChanged -= HandleOnLanguageWasChanged;
		}

		public void Refresh(IssueInfoData.Status data) {
			var customStatusName =  data.customStatusName;
			bool hasCustomName = customStatusName != null;
			Refresh(data.baseData, hasCustomName, data.isInherited, data.IsMultiple);
			InnerRefresh(customStatusName, data.isAutoClosed, data.IsMultiple);
		}

		private void InnerRefresh(string customStatusName, bool isAutoClosed, bool isMultiple) {
			lastStatusName = customStatusName;
			lastIsAutoClosed = isAutoClosed;
			// With multiple selection or no name, the status view is left untouched. The values
			// are still stored for the language handler.
			if (customStatusName != null && !isMultiple) {
				statusView.Refresh(ref customStatusName, isAutoClosed);
			}
		}

		private void HandleOnLanguageWasChanged() {
			if (lastStatusName != null) {
				// Passed by ref, so the status view may rewrite the stored name.
				statusView.Refresh(ref lastStatusName, lastIsAutoClosed);
			}
		}
	}
}
