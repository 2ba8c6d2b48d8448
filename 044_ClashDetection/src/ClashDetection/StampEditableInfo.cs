/*
 * Shows a stamp value inside a multi-mode info view. Refresh takes a RefreshData bundle and passes
 * its base data, mode and inheritance flag to the base view. In normal mode it also resolves the
 * stamp reference into a caption and colour for the swatch and a text for the label. The swatch
 * and label fields are serialized, so they are assigned in the Unity inspector.
 */
using ClashDetection.IssueAutomation;
using UnityEngine;
using UnityEngine.UI;
using info;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace ClashDetection
{
    public class StampEditableInfo : info.BaseMultiModeEditableInfoView, info.IInfoFieldView<StampEditableInfo.RefreshData>, info.IRefreshableBy<StampEditableInfo.RefreshData>
    {
        /// <summary>
        /// Base refresh runs for every mode; the stamp swatch and label are filled only in
        /// normal mode (one value shown).
        /// </summary>
        public void Refresh(StampEditableInfo.RefreshData refreshData)
        {
            base.Refresh(refreshData.baseData, refreshData.mode, refreshData.isInherited);
            var mode = refreshData.mode;
            // In any other mode the swatch and label keep whatever they last showed.
            if (mode == info.IssueInfoData.ViewMode.NORMAL)
            {
                var stampRef = refreshData.stampRef;
                var stampTypeData = IssueAutomationHelperShared.FindStamp(stampRef);
                IssueAutomationHelperShared.ResolveCaptions(stampRef, stampTypeData, out var name, out var vimStampName);
                // An unresolved stamp (FindStamp gives null) falls back to ColorsDef.wb_def.
                // Otherwise the colour comes from the stamp's own data together with its category
                // data.
                var color = stampTypeData == null ? ColorsDef.wb_def : ColorsDef.ConvertToColor(StampsHelperShared.GetColorOrDefault(stampTypeData.vimStampData, stampTypeData.vimCategoryData));
                this.stampView.Refresh(name, color);
                // Prefers vimStampName and uses name only when it is null or empty. For example,
                // vimStampName "" shows name.
                this.stampLabel.text = string.IsNullOrEmpty(vimStampName) ? name : vimStampName;
            }
        }

        public struct RefreshData
        {
            /// <summary>
            /// Parameter order differs from field order: the stamp reference comes second, after
            /// the base data.
            /// </summary>
            public RefreshData(info.IssueInfoData.BaseView baseData, IssueAutomationHelperShared.StampRef stampRef, info.IssueInfoData.ViewMode mode, bool isInherited)
            {
                this.stampRef = stampRef;
                this.mode = mode;
                this.isInherited = isInherited;
                this.baseData = baseData;
            }

            public IssueAutomationHelperShared.StampRef stampRef;
            public info.IssueInfoData.ViewMode mode;
            public bool isInherited;
            public info.IssueInfoData.BaseView baseData;
        }

        [Header("StampEditableInfo")]
        [SerializeField]
        private StampViewBase stampView;

        [SerializeField]
        private ZText stampLabel;
    }
}
