/*
 * Shows a stamp, with its abbreviation, colour and clash flag, on top of the multi-mode base view.
 */
using Mobile.ui;
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace info
{
    public class StampInstanceInfoView : BaseMultiModeEditableInfoView, IInfoFieldView<IssueInfoData.StampInfo>
    {
        [Space]
        [SerializeField]
        private Mobile.ui.StampView stampView = default;

        public void Refresh(IssueInfoData.StampInfo data)
        {
            // A non-empty abbreviation means edit mode; the stamp is never treated as inherited.
            var isEdit = string.IsNullOrEmpty(data.Abr) is false;
            
            Refresh(data.baseData, isEdit, isInherited: false, data.IsMultiple);

            if (isEdit)
            {
                stampView.SetIsClashStamp(data.IsClash);
                // With an empty abbreviation the stamp view keeps what it showed before.
                stampView.Refresh(data.Abr, ColorsDef.ConvertToColor(data.Color));
            }
        }
    }
}
