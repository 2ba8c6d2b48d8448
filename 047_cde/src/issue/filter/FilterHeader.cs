/*
 * Presenter for one clickable filter header row. It shows a localized caption, the selected-value
 * count read from its data provider, and a toggled state, and it re-raises the view's select and
 * clear clicks as its own events. Redraws happen only while a view is bound. Count and toggle
 * updates redraw only when the value actually changes.
 */
using System;
using aux;
using Localization;
using ui6;
using vim;

namespace issue.filter
{
	public class FilterHeader :
		Presenter<IFilterHeaderView>,
		IFilterHeaderPresenter,
		IDrawableCustomHeight,
		ITogglable
	{
		private IFilterDataProvider countProvider;
		private string caption;
		private int selectedCount;

		public event Action OnClick;
		public event Action OnClearClick;

		public IssueFilterRuleType data { get; }
		public bool IsToggled { get; private set; }

		public float height
		{
			get
			{
				// Fixed row height that the custom-height list uses for every header.
				return 32f;
			}
		}

		public string Caption
		{
			get
			{
				return this.caption;
			}
		}

		public FilterHeader (IssueFilterRuleType ruleType, IFilterDataProvider dataProvider, IFilterHeaderView prefab)
			: base (prefab)
		{
			this.data = ruleType;
			this.countProvider = dataProvider;
			// The caption is filled at construction, so it exists before the first draw of any
			// view.
			this.RefreshLocale ();
		}

		protected override void RefreshView ()
		{
			if (this.IsViewExist)
			{
				this.View.Refresh (caption, selectedCount, IsToggled);
			}
		}

		protected override void SubscribeForView ()
		{
			this.View.OnSelectClick += HandleSelectClicked;
			this.View.OnClearClick += HandleClearClicked;
		}

		protected override void UnsubscribeFromView ()
		{
			this.View.OnSelectClick -= HandleSelectClicked;
			this.View.OnClearClick -= HandleClearClicked;
		}

		private void HandleSelectClicked ()
		{
			this.OnClick?.Invoke ();
		}

		private void HandleClearClicked ()
		{
			this.OnClearClick?.Invoke ();
		}

		public void RefreshLocale ()
		{
			var localization = IssueFiltersHelper.GetLocalizationString (data);
			this.caption = UserText.GetLocalizedString (localization);
			this.RefreshView ();
		}

		public void RefreshSelectedCount ()
		{
			int newCount = this.countProvider.GetSelectedCount ();
			// For example, a provider count of 2 after a stored 2 causes no redraw, while a change
			// from 2 to 3 stores 3 and redraws.
			if (this.selectedCount != newCount)
			{
				this.selectedCount = newCount;
				this.RefreshView ();
			}
		}

		public void Toggle (bool on)
		{
			if (on != this.IsToggled)
			{
				IsToggled = on;
				RefreshView ();
			}
		}
	}
}
