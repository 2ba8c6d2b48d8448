/*
 * Shows a location filter as a header, chosen by whether the filter operation includes or
 * excludes, and a body listing the locations. The remove button is shown only when the base data
 * is editable. Its click passes the button's RectTransform to the handler from the last Refresh.
 * The base class's ConsumeBaseData runs after these fields are set.
 */
using ClashDetection.IssueAutomation.Advanced.FilterByLocationTags;
using info.components;
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace info
{
    public class LocationEditableInfo : BaseEditableInfoView
    {
        [SerializeField] private ZText headerText = default;
        [SerializeField] private ZText bodyText = default;
        [SerializeField] private Button removeBtn = default;
        [SerializeField] private RectTransform removeBtnHolder = default;

        private InfoFieldButtonClickDelegate removeHandler;

        protected override void Awake()
        {
            base.Awake();

            removeBtn.onClick.AddListener(RemoveBtn_OnClick);
        }

        public void Refresh(LocationFilterInfoData infoData)
        {
            var isInclude = LocationTagsHelper.IsIncludeFiltersSelected(infoData.operation);
            // The header text comes from the localized strings in the data, so no lookup happens
            // here.
            headerText.text = isInclude ? infoData.localizations.localizedInclude : infoData.localizations.localizedExclude;
            bodyText.text = ListUtil.FormStringWithSeparator(infoData.locations);

            removeHandler = infoData.removeHandler;
            removeBtnHolder.gameObject.SetActive(infoData.baseData.isEditable);

            ConsumeBaseData(infoData.baseData);
        }

        private void RemoveBtn_OnClick()
        {
            // Nothing happens if the last Refresh gave no remove handler.
            removeHandler?.Invoke(removeBtn.transform as RectTransform);
        }
    }
}
