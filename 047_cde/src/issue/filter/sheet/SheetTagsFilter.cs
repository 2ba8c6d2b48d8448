/*
 * Presents sheet tags as a list filter with AND, OR and NOT combinations and a sheet-mode tumbler.
 * While subscribed, it listens to the tag collector and rebuilds the whole list from data whenever
 * tags are added or the collector finishes a full refresh. The tumbler exists only while the
 * view's extra controls are active. A user's mode change is stored locally and raised through
 * OnUserChangedSheetFilterMode, and RefreshSheetMode later resets it from the provider.
 */
using System;
using System.Collections.Generic;
using aux;

namespace issue.filter.sheet
{
    public abstract class SheetTagsFilter : BaseListFilterPresenter<LocalizableData>, ISheetTagsFilterPresenter
    {
        private ITumblerValueAccessor<SheetFilterMode> sheetModeControl;
        private SheetFilterMode currentSheetFilterMode;
        private ISheetTagsFilterDataProvider dataProvider;

        public event Action<SheetFilterMode> OnUserChangedSheetFilterMode;
        
        public SheetTagsFilter() : base(IssueFilterRuleType.BySheetTags, IssueFilterSet.AND_OR_NOT) { }

        /// <summary>
        /// Must be called before RefreshSelection or RefreshSheetMode, both of which read the
        /// provider's sheetFilterMode.
        /// </summary>
        public void InitSheetTagsSpecifics(ISheetTagsFilterDataProvider provider)
        {
            dataProvider = provider;
            currentSheetFilterMode = provider.sheetFilterMode;
            // The control is null until the view activates its extra controls;
            // ActivateSheetModeControl then selects currentSheetFilterMode.
            sheetModeControl?.SetSelectedValue(dataProvider.sheetFilterMode);
        }

        public override void RefreshSelection()
        {
            base.RefreshSelection();
            RefreshSheetMode();
        }

        public void RefreshSheetMode()
        {
            currentSheetFilterMode = dataProvider.sheetFilterMode;
            sheetModeControl?.SetSelectedValue(dataProvider.sheetFilterMode);
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(vim.StatActionType.Bcf_Folder_Drawing_By_Name_Checked);
        }

        /// <summary>
        /// Unlike SheetFilter's sheet events, these collector handlers are attached only between
        /// the base class's Subscribe and Unsubscribe, so collector changes outside that period do
        /// not reach this presenter.
        /// </summary>
        protected override void Subscribe() {
            base.Subscribe();
            LSingleton<SheetsTagsCollector>.Instance.OnAdded += CollectorsDataChangedHandler;
            LSingleton<SheetsTagsCollector>.Instance.OnFullRefreshed += RefreshFromData;
        }

        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            LSingleton<SheetsTagsCollector>.Instance.OnAdded -= CollectorsDataChangedHandler;
            LSingleton<SheetsTagsCollector>.Instance.OnFullRefreshed -= RefreshFromData;
        }

        protected override void ActivateExtraControlsInView()
        {
            base.ActivateExtraControlsInView();
            ActivateSheetModeControl();
        }

        protected override void ReleaseExtraControlsInView()
        {
            base.ReleaseExtraControlsInView();
            ReleaseSheetModeControl();
        }
        
        private void ActivateSheetModeControl()
        {
            var modes = SheetCoreFilter.Modes;
            var tumblerData = modes.ConvertAll(x => new ui6.TumblerRefreshData<SheetFilterMode>
            {
                localizableCaption = x.GetLocalizationKey(),
                localizableTooltip = x.GetTooltipLocalizationKey(),
                value = x
            });
            // The initial selection is the position of currentSheetFilterMode in
            // SheetCoreFilter.Modes.
            sheetModeControl = view.ActivateTumblerFor(tumblerData, modes.IndexOf(currentSheetFilterMode));
            sheetModeControl.SelectedValueChanged += HandleSheetModeChanged;
        }
        
        private void ReleaseSheetModeControl()
        {
            // Unsubscribes before dropping the reference, so the released control no longer drives
            // this presenter.
            sheetModeControl.SelectedValueChanged -= HandleSheetModeChanged;
            sheetModeControl = null;
        }
        
        private void HandleSheetModeChanged(SheetFilterMode mode)
        {
            currentSheetFilterMode = mode;
            OnUserChangedSheetFilterMode?.Invoke(currentSheetFilterMode);
        }
        
        void CollectorsDataChangedHandler(IReadOnlyCollection<string> addedTags)
        {
            // The added tag names are not used; any addition triggers a full rebuild.
            RefreshFromData();
        }
    }
}
