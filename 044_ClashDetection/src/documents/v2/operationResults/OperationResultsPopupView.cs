/*
 * Holds the popup's scene references. On Awake it measures the element prefab inside the list's
 * scroll content, so row heights are computed at the widths the list really uses.
 */
using ClashDetection.GroupingPopupComponents;
using ui6;
using UnityEngine.UI;

namespace documents.v2.operationResults
{
    public class OperationResultsPopupView : PopupBaseView
    {
        public Text ButtonOkCaption;
        public ui7.StyledButton StyledButtonCancel;
        public Text ButtonCancelCaption;
        public Text PopupTitle;
        public CustomHeightListBuilder5 ListBuilder;
        public ElementView ElementPrefab;
        public GroupView SuccessGroupView;
        public GroupView FailGroupView;

        public float BetweenGroupsSpace = 16;

        private void Awake()
        {
            ElementView.CacheSizes(ElementPrefab, ListBuilder.scrollView.content);
        }
    }
}
