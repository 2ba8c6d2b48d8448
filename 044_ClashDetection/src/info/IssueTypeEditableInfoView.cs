/*
 * Shows an issue's custom type through the shared multi-mode field. When the language changes, it
 * redraws the type view from the last stored name.
 */
using Localization;
using UnityEngine;

namespace info {
	
	public class IssueTypeEditableInfoView : BaseMultiModeEditableInfoView, IInfoFieldView<IssueInfoData.CustomType> {

		[Header("IssueTypeEditableInfo")]
		[SerializeField] private IssueTypeView typeView;

		private string lastTypeName;

		protected override void Awake() {
			base.Awake();
			LocalizationImpl.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;
		}

		private void OnDestroy() {
			LocalizationImpl.Instance.OnLanguageWasChanged -= HandleOnLanguageWasChanged;
		}
		
		public void Refresh(IssueInfoData.CustomType data) {
			var customStatusName =  data.customTypeName;
			bool hasCustomName = customStatusName != null;
			Refresh(data.baseData, hasCustomName, data.isInherited, data.IsMultiple);
			InnerRefresh(customStatusName, data.IsMultiple);
		}

		private void InnerRefresh(string customTypeName, bool isMultiple) {
			lastTypeName = customTypeName;
			// For a single selection the name is passed even when null. Only the language handler
			// skips a null name.
			if (!isMultiple) {
				typeView.Refresh(customTypeName);
			}
		}
		
		private void HandleOnLanguageWasChanged() {
			if (lastTypeName != null) {
				typeView.Refresh(lastTypeName);
			}
		}
	}
}
