/*
 * Labels filter controller that adds mode switching to the shared list-filter controller. It keeps
 * the presenter's items and mode display in step with LabelsCoreFilter. Changing the mode raises
 * the selection-changed event so filtering reruns.
 */
using UnityEngine;

namespace ClashDetection.TestPanel
{
	public class LabelsFilterController : BaseListFilterController<string, LabelsCoreFilter, LabelsFilterPresenter>
	{
		public LabelsFilterController(LabelsCoreFilter coreFilter, LabelsFilterPresenter presenter) : base(coreFilter, presenter)
		{
			presenter.OnModeClicked += Presenter_OnModeClicked;
		}

		public void RefreshLabelsData()
		{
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

		private void Presenter_OnModeClicked(ListFilterMode mode)
		{
			coreFilter.SetMode(mode);
			presenter.RefreshMode(coreFilter.Mode);
			// The event is raised even with no labels selected. The usage statistic is logged only
			// when a selection makes the mode matter.
			DispatchSelectionChanged();
			if (!coreFilter.IsDefaultState)
			{
				LogUsageStat();
			}
		}

		protected override void LogUsageStat()
		{
			FilterStatUtil.LogClashTestUsageStat(FilterClashTestStatType.Labels);
		}
	}
}
