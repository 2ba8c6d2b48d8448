/*
 * Extends the editable field with four alternative panels: regular, multiple, none and inherited.
 * Callers pass either flags, which are turned into a view mode, or the mode itself. Both paths
 * apply the base data first and then switch the panels.
 */
using UnityEngine;

namespace info {
    public abstract class BaseMultiModeEditableInfoView : BaseEditableInfoView {
        [Header("BaseMultiModeEditableInfo")]
        [SerializeField] private GameObject regularView;
        [SerializeField] private GameObject multipleView;
        [SerializeField] private GameObject noneView;
        [SerializeField] private GameObject inheritedView;


        protected void Refresh(IssueInfoData.BaseView baseData, bool isValueExist, bool isInherited, bool isMultiple) {
            ConsumeBaseData(in baseData);

            var mode = GetModeFor(isValueExist, isMultiple);
            RefreshMode(mode, isInherited);
        }

        protected void Refresh(IssueInfoData.BaseView baseData, IssueInfoData.ViewMode mode, bool isInherited) {
            ConsumeBaseData(in baseData);
            RefreshMode(mode, isInherited);
        }

        private void RefreshMode(IssueInfoData.ViewMode mode, bool isInherited) {
            regularView.SetActive(mode == IssueInfoData.ViewMode.NORMAL);
            multipleView.SetActive(mode == IssueInfoData.ViewMode.MULTIPLE);
            noneView.SetActive(mode == IssueInfoData.ViewMode.NONE);
            // The inherited marker overlays the regular or none panel but is suppressed in
            // MULTIPLE mode, so inherited=true with MULTIPLE shows only the multiple panel.
            inheritedView.SetActive(isInherited && mode != IssueInfoData.ViewMode.MULTIPLE);
        }

        public static IssueInfoData.ViewMode GetModeFor(bool isValueExist, bool isMultiple) {
            return IssueInfoData.CommonInfo.GetModeFor(isValueExist, isMultiple);
        }
    }
}
