/*
 * Connects the grid filter's core to its presenter. It fills the core with grid entity IDs chosen
 * for the current clash test, mirrors the core's items and selection into the presenter, and turns
 * scope clicks from the presenter into core changes. After every core change the presenter is
 * refreshed from the core's own state rather than from the input, so the view shows whatever the
 * core settled on. Scope changes raise the shared selection-changed dispatch so the results list
 * can re-filter.
 */
using System.Collections.Generic;
using ClashDetection.TestPanel;
using static Evvirel.Clashes.ClashesAPI;
using services;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    public class GridFilterController : BaseClashResultListFilterController<global::SceneBuilder.GridMem, GridCoreFilter, GridFilterPresenter>
    {
        protected override FilterClashResultStatType StatType => FilterClashResultStatType.Grid;
        
        
        public GridFilterController(GridCoreFilter coreFilter, GridFilterPresenter presenter) : base(coreFilter, presenter)
        {
            presenter.OnScopeClicked += Presenter_OnScopeClicked;
        }

        public void RefreshDataByCurrentTest(ClashTestDataWrapper clashTest)
        {
            var gridsIDs = new List<ralveto.Project.Props5.EntityID>();

            // A test with its own grid models takes its IDs from its revision customization.
            // Otherwise the project-wide visual tab grids are used, and if that instance is null
            // the list stays empty.
            if (ClashTestHelper.IsCustomGridModels(clashTest))
            {
                ClashesTestGridModels customGridModels = clashTest.Data.Revision.Customization.GridModels;

                foreach (var idName in customGridModels.LinkIdNameds)
                {
                    gridsIDs.Add(idName.EntityId);
                }
            }
            else
            {
                var globalGridModels = project.settings.VisualTabModelImpl.Instance?.Grids.LinkIdNameds;
                if (globalGridModels != null)
                {
                    foreach (var idName in globalGridModels)
                    {
                        gridsIDs.Add(idName.EntityId);
                    }
                }
            }
            
            coreFilter.RefreshAllDatas(gridsIDs);
            presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
        }
        
        public void ResetData()
        {
            coreFilter.RefreshAllDatas(null);
            presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
        }
        
        public override void Activate(RectTransform headerHolder, RectTransform dropdownHolder)
        {
            base.Activate(headerHolder, dropdownHolder);
            
            presenter.RefreshScope(coreFilter.Scope);
        }
        
        public override void Reset()
        {
            base.Reset();
            
            presenter.RefreshScope(coreFilter.Scope);
        }

        private void Presenter_OnScopeClicked(ClashResultFilterScope scope)
        {
            coreFilter.SetScope(scope);
            presenter.RefreshScope(coreFilter.Scope);
            
            DispatchSelectionChanged();
            
            // Only non-default states are logged, so switching back to the default scope records
            // no usage stat.
            if (!coreFilter.IsDefaultState)
            {
                LogUsageStat();
            }
        }
    }
}
