/*
 * Shows the common editable-field state for a stamp-template field, and hands the edit button's
 * inner transform rather than its holder to the edit callback.
 */
using UnityEngine;

namespace info {
    public sealed class ApplyStampTemplateMultiInfoView : BaseEditableInfoView, IInfoFieldView<IssueInfoData.SelectStampTemplate> {
        [SerializeField]
        private RectTransform editBtnInternalTransform;

        protected override RectTransform EditBtnTransform => editBtnInternalTransform;

        public void Refresh(IssueInfoData.SelectStampTemplate data) {
            IssueInfoData.BaseView baseData = data.baseData;
            ConsumeBaseData(in baseData);
        }
    }
}
