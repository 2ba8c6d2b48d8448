/*
 * Presents the list of sheets as a filter and keeps it in step with sheet and project events. The
 * constructor attaches the project and sheet-collection handlers once, and they stay attached.
 * While IsShown is false or no project is loaded, those handlers only mark the data dirty, so the
 * next RefreshFromData rebuilds from the provider. When the filter is shown, small batches update
 * the data provider and the row presenters one item at a time, and large batches fall back to a
 * full rebuild. A sheet-mode tumbler exists only while the view's extra controls are active, and
 * it reports the user's choice through OnUserChangedSheetFilterMode.
 */
using System;
using System.Linq;
using aux;
using aux.Extensions;

namespace issue.filter.sheet
{
    public abstract class SheetFilter : BaseListFilterPresenter<SheetData>, ISheetFilterPresenter
    {
        /// <summary>
        /// Above this many presenters, new or changed rows are inserted at their sorted position;
        /// at or below it, they are appended or refreshed in place.
        /// </summary>
        public const int Optimization_PreferInsertOverAdd_Threshold = 16;
        
        private ISheetFilterDataProvider dataProvider;
        private SheetFilterMode currentSheetFilterMode;
        private ITumblerValueAccessor<SheetFilterMode> sheetModeControl;
        /// <summary>
        /// Set by the constructor and by every sheet or project event that cannot update the rows
        /// directly. Cleared only after RefreshFromData has run the base rebuild.
        /// </summary>
        private bool isDataDirty;

        public event Action<SheetFilterMode> OnUserChangedSheetFilterMode;
        
        public SheetFilter() : base(IssueFilterRuleType.BySheets, IssueFilterSet.OR_NOT)
        {
            SubscribePersistent();
            isDataDirty = true;
        }

        /// <summary>
        /// Must run before RefreshSelection, RefreshSheetMode or any shown-state sheet event,
        /// because all of these read dataProvider.
        /// </summary>
        public void InitSheetSpecifics(ISheetFilterDataProvider dataProvider)
        {
            this.dataProvider = dataProvider;
            currentSheetFilterMode = dataProvider.sheetFilterMode;
            // The control exists only while the view's extra controls are active. Until then,
            // ActivateSheetModeControl picks up currentSheetFilterMode instead.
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
            Statistics.AddStat(vim.StatActionType.Bcf_Drawing_By_Name_Checked);
        }

        private void SubscribePersistent()
        {
            // Subscribing to dispatchers is okay since they are never destroyed
            Singleton<Markers2>.Instance.OnLoadedProjectChanged += HandleLoadedProjectChanged;
            SheetsEventDispatcher.Instance.OnAddedSheets += HandleAddedSheets;
            SheetsEventDispatcher.Instance.OnChangedSheets += HandleChangedSheets;
            SheetsEventDispatcher.Instance.OnRemovedSheets += HandleRemovedSheets;
        }

        protected override void Subscribe() {
            base.Subscribe();
            LSingleton<IssueFilteringHost>.Instance.OnCurrentSheetChanged += RefreshCurrentSheet;
        }

        protected override void Unsubscribe() {
            base.Unsubscribe();
            LSingleton<IssueFilteringHost>.Instance.OnCurrentSheetChanged -= RefreshCurrentSheet;
        }

        /// <summary>
        /// Refreshes only the first row whose id equals the current sheet's id. If no row matches,
        /// nothing changes.
        /// </summary>
        private void RefreshCurrentSheet() {
            var currentSheet = dataProvider.GetCurrentSheetData();
            foreach (var presenter in presenters)
            {
                if (presenter.data.id != currentSheet.id)
                {
                    continue;
                }
                
                presenter.RefreshFromData(currentSheet);
                break;
            }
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
            // Builds one tumbler entry per mode in SheetCoreFilter.Modes, with the initial
            // selection at the list position of currentSheetFilterMode.
            var tumblerData = modes.ConvertAll(x => new ui6.TumblerRefreshData<SheetFilterMode>
            {
                localizableCaption = x.GetLocalizationKey(),
                localizableTooltip = x.GetTooltipLocalizationKey(),
                value = x
            });
            sheetModeControl = view.ActivateTumblerFor(tumblerData, modes.IndexOf(currentSheetFilterMode));
            sheetModeControl.SelectedValueChanged += HandleSheetModeChanged;
        }
        
        private void ReleaseSheetModeControl()
        {
            sheetModeControl.SelectedValueChanged -= HandleSheetModeChanged;
            sheetModeControl = null;
        }

        private void HandleSheetModeChanged(SheetFilterMode mode)
        {
            // The choice is only stored locally and raised as an event; the next RefreshSheetMode
            // overwrites it with the provider's value.
            currentSheetFilterMode = mode;
            OnUserChangedSheetFilterMode?.Invoke(currentSheetFilterMode);
        }

        private void HandleAddedSheets(PooledReadonlySheetCollection sheets)
        {
            if (!IsShown || LoadedProject.Instance == null)
            {
                isDataDirty = true;
                return;
            }

            // Batches of at least Optimization_MaxGranularRefreshElementCount sheets skip the
            // item-by-item work: the data is marked dirty and rebuilt in full.
            var removePrecheck = sheets.list.Count < Optimization_MaxGranularRefreshElementCount;
            if (!removePrecheck)
            {
                isDataDirty = true;
                RefreshFromData();
                return;
            }
            
            // A null result from the provider means there is nothing to update, so
            // HandlePostRefresh is not called.
            var newDatas = dataProvider.AddDatas(sheets.list);
            if (newDatas == null)
            {
                return;
            }

            // Example: with 10 rows, each new sheet is appended and HandlePostRefresh gets true.
            // With 20 rows, each is inserted in order and it gets false.
            var preTestRebuild = presenters.Count > Optimization_PreferInsertOverAdd_Threshold;
            if (preTestRebuild == false)
            {
                foreach (var newData in newDatas)
                {
                    AddPresenterFor(newData);
                }
            }
            else
            {
                foreach (var newData in newDatas)
                {
                    InsertPresenterInOrderFor(newData);
                }
            }
            HandlePostRefresh(!preTestRebuild);
        }
        
        private void HandleChangedSheets(PooledReadonlySheetCollection sheets)
        {
            if (!IsShown || LoadedProject.Instance == null)
            {
                isDataDirty = true;
                return;
            }

            var removePrecheck = sheets.list.Count < Optimization_MaxGranularRefreshElementCount;
            if (!removePrecheck)
            {
                isDataDirty = true;
                RefreshFromData();
                return;
            }
            
            var newDatas = dataProvider.ChangeDatas(sheets.list);
            if (newDatas == null)
            {
                return;
            }

            var preTestRebuild = presenters.Count > Optimization_PreferInsertOverAdd_Threshold;
            if (preTestRebuild == false)
            {
                // On this path, each existing row takes the first changed item that IsSameValue
                // pairs with it. Changed items with no matching row are not added.
                foreach (var filterData in presenters)
                {
                    foreach (var newData in newDatas)
                    {
                        if (IsSameValue(filterData, newData))
                        {
                            filterData.RefreshFromData(newData);
                            break;
                        }
                    }
                }
            }
            else
            {
                // On this path, the rows for the changed ids are removed and recreated through
                // ordered insertion, which places each one at its sorted position.
                var oldAndNewIds = newDatas.SelectToHashSet(x => x.id);
                RemovePresentersFor(oldAndNewIds);
                foreach (var newData in newDatas)
                {
                    InsertPresenterInOrderFor(newData);
                }
            }
            HandlePostRefresh(!preTestRebuild);
        }
        
        private void HandleRemovedSheets(PooledReadonlySheetCollection sheets)
        {
            if (!IsShown || LoadedProject.Instance == null)
            {
                isDataDirty = true;
                return;
            }

            var removePrecheck = sheets.list.Count < Optimization_MaxGranularRefreshElementCount;
            if (!removePrecheck)
            {
                isDataDirty = true;
                RefreshFromData();
                return;
            }
            
            var idsToRemove = dataProvider.RemoveDatas(sheets.list);
            if (idsToRemove == null)
            {
                return;
            }

            // Passes false to HandlePostRefresh, as the insertion paths do.
            RemovePresentersFor(idsToRemove);
            HandlePostRefresh(false);
        }

        private void HandleLoadedProjectChanged(ralveto.Project proj)
        {
            // Marked dirty even when shown, so the RefreshFromData call below performs the full
            // rebuild.
            isDataDirty = true;
            if (!IsShown)
            {
                return;
            }

            RefreshFromData();
        }
        
        protected override void RefreshFromData() {
            
            // NOTE: IMPORTANT - need to fix data first before call the actual rebuilding
            if (isDataDirty)
            {
                // The flag is cleared only after the base rebuild, and the current-sheet row is
                // refreshed afterwards so that it works on the rebuilt presenters.
                base.RefreshFromData();
                isDataDirty = false;
            }
            
            RefreshCurrentSheet();
        }    
    }
}
