/*
 * Shows a colour field. The base state and mode panels come from the multi-mode base, and a swatch
 * with a localized colour name is drawn when exactly one colour is set.
 */
using UnityEngine;

namespace info {
    public class ColorEditableInfoView : BaseMultiModeEditableInfoView, IInfoFieldView<IssueInfoData.ColorInfo> {
        [Header("ColorEditableInfo")]
        [SerializeField] private ColorView colorView;
        [SerializeField] private ZText colorText;


        public void Refresh(IssueInfoData.ColorInfo data) {
            var isValueExist = data.valueEnum != null;
            Refresh(data.baseData, isValueExist, data.isInherited, data.IsMultiple);

            InnerRefresh(data.valueEnum, data.IsMultiple);
        }

        private void InnerRefresh(RefNullable<vim.ColorTypeEnum> enumValue, bool isMultiple) {
            // Example: a value with IsMultiple true hides the swatch and leaves the multiple panel
            // to represent it. The name text is written only when the swatch is visible.
            bool visible = enumValue != null && !isMultiple;

            if (visible) {
                var colorType = enumValue.Value;
                colorView.Refresh(ColorsDef.ConvertToColor(colorType));
                colorText.text = MarkersHelperShared.GetLocalizedColorName(colorType);
            }

            colorView.Visible = visible;
        }
    }
}
