/*
 * Binds the tag core filter, whose items are strings, to its presenter with a list mode choice.
 * The tag list is redrawn whenever the markers report a tag change.
 */
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    public class TagsFilterController : BaseClashResultListFilterController<string, TagsCoreFilter, TagsFilterPresenter>
    {
        protected override FilterClashResultStatType StatType => FilterClashResultStatType.Tags;
        

        public TagsFilterController(TagsCoreFilter coreFilter, TagsFilterPresenter presenter) : base(coreFilter, presenter)
        {
            aux.Singleton<Markers2>.Instance.OnTagsChanged += Markers_OnTagsChanged;
            presenter.OnModeClicked += Presenter_OnModeClicked;
        }

        private void Markers_OnTagsChanged()
        {
            // Only the presenter is refreshed; the items and selection are read from the core as
            // they stand.
            presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
        }
        
        public override void Activate(RectTransform headerHolder, RectTransform dropdownHolder)
        {
            base.Activate(headerHolder, dropdownHolder);
            
            presenter.RefreshMode(coreFilter.Mode);
        }
        
        public override void Reset()
        {
            base.Reset();
            
            presenter.RefreshMode(coreFilter.Mode);
        }
        
        /// <summary>
        /// Mode changes are always dispatched, but a usage stat is logged only outside the default
        /// state.
        /// </summary>
        private void Presenter_OnModeClicked(ListFilterMode mode)
        {
            coreFilter.SetMode(mode);
            presenter.RefreshMode(coreFilter.Mode);
            
            DispatchSelectionChanged();
            
            if (!coreFilter.IsDefaultState)
            {
                LogUsageStat();
            }
        }
    }
}
