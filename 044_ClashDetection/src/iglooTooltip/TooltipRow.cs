/*
 * One tooltip row with a title Text and a value Text. The caller fixes their widths, and each
 * text's wrapped line count is estimated from its preferred width. Lines reports the taller of the
 * two so the caller can size the row, for example through SetHeight.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace iglooTooltip
{
    public class TooltipRow : MonoBehaviour
    {
        [field: SerializeField] public Text Title { get; private set; } = null;
        [field: SerializeField] public Text Value { get; private set; } = null;
        [field: SerializeField] public HorizontalLayoutGroup LayoutGroup { get; private set; } = null;

        int titleLines = 0;
        int valueLines = 0;

        public int Lines { get { return Mathf.Max(titleLines, valueLines); } }

        public float GetPrefWidth(Text textComp)
        {
            return HelperV5.CalculateCaptionWidth(textComp, textComp.text);
        }

        public void SetHeight(float height)
        {
            // Needs a LayoutElement on the row; min and preferred height are both set so the row
            // is laid out at exactly this height.
            LayoutElement le = GetComponent<LayoutElement>();
            le.minHeight = height;
            le.preferredHeight = height;
        }

        public void RefreshTitleSize(float w, int maxLines)
        {
            LayoutElement le = Title.GetComponent<LayoutElement>();
            le.minWidth = w;
            le.preferredWidth = w;
            float titlePrefWidth = GetPrefWidth(Title);
            // A caption 250 wide in w = 100 needs ceil(2.5) = 3 lines, reduced to maxLines when
            // that is smaller.
            titleLines = Mathf.Min(Mathf.CeilToInt(titlePrefWidth / w), maxLines);
        }

        public void RefreshValueSize(float w, int maxLines)
        {
            LayoutElement le = Value.GetComponent<LayoutElement>();
            le.minWidth = w;
            le.preferredWidth = w;
            float valPrefWidth = GetPrefWidth(Value);
            valueLines = Mathf.Min(Mathf.CeilToInt(valPrefWidth / w), maxLines);
        }
    }
}
