/*
 * Adapts the generic header presenter to clash-test columns by looking up each column's caption
 * and tooltip in ClashTestsColumnsHelper, keyed by the header type passed to the constructor.
 */
using System;
using vim;
using ralveto;
using UnityEngine;
using ClashDetection.TestPanel;

namespace ClashDetection.TestPanel
{
	public class ClashTestHeaderPresenter : HeaderPresenter<eHeaderType>
	{
		public ClashTestHeaderPresenter(ClashTestsColumnsHelper.IColumnData data, eHeaderType type, ResultsPanel.Header prefab)
			: base(data, type, prefab) { }

		protected override string GetTooltipCaption()
		{
			return ClashTestsColumnsHelper.GetTooltipCaption(Type);
		}

		protected override string GetColumnName()
		{
			return ClashTestsColumnsHelper.GetCaption(Type);
		}
	}
}
