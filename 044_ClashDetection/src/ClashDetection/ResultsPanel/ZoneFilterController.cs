/*
 * Connects the zone core filter to its presenter. Zone names are gathered from the loaded clashes,
 * or loaded from the project when the presenter is interacted with, and go into the core filter.
 * The presenter is then redrawn from the core filter's full and selected lists.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace ClashDetection.ResultsPanel
{
    /// <summary>
    /// Controller is the protocol between Presenter and Model (CoreFilter)
    /// </summary>
    public class ZoneFilterController : ClashPropFilterController<string, ZoneCoreFilter, ZoneFilterPresenter>
    {
        protected override FilterClashResultStatType StatType => FilterClashResultStatType.Zone;

        public ZoneFilterController(
            ZoneCoreFilter coreFilter,
            ZoneFilterPresenter presenter) : base(coreFilter, presenter)
        {
            presenter.OnInteracted += Presenter_OnInteracted;
        }

        public void RefreshDataFromClashes(IEnumerable<IClashData> clashes)
        {
            // A set, so a zone shared by many clashes is listed once; null or empty captions are
            // skipped.
            var nameList = new HashSet<string>();

            foreach (var clash in clashes)
            {
                // For a group, only the children's zones are read, not the group's own caption.
                if (clash is IClashGroupData gd)
                {
                    foreach (var child in gd.Children)
                    {
                        if (!string.IsNullOrEmpty(child.ZoneCaption))
                        {
                            nameList.Add(child.ZoneCaption);
                        }
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(clash.ZoneCaption))
                    {
                        nameList.Add(clash.ZoneCaption);
                    }
                }
            }

            coreFilter.RefreshDataFromClashes(nameList);

            presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
        }

        async void Presenter_OnInteracted()
        {
            presenter.RefreshLoadingState(true);
            // The loading state wraps the await, so the presenter shows loading until the project
            // data arrives.
            await coreFilter.RefreshDataFromProject();
            presenter.RefreshLoadingState(false);

            presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
        }
    }
}
