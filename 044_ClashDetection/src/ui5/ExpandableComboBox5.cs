/*
 * Extends ComboBox5 with a title text. The title shows the selected item's Title when its view is
 * a RadioGroupTextItem5, and UnselecteLocalizedTitle otherwise. Selection changes, language
 * changes and title assignments set a dirty flag, which Update handles once per frame while the
 * expand button is visible. Expanding or collapsing also sets the optional SpriteToggle5.
 */
using UnityEngine;
using UnityEngine.UI;
using Localization;

namespace ui5
{
	public class ExpandableComboBox5 : ComboBox5
	{
		public bool Interactable
		{
			get => this.expandButton.interactable;
			set => this.expandButton.interactable = value;
		}

		public string UnselecteLocalizedTitle
		{
			get => this._unselecteLocalizedTitle;
			set
			{
				if (this._unselecteLocalizedTitle == value)
					return;
				this._unselecteLocalizedTitle = value;
				this.FireRepaintRequest();
			}
		}

		protected override void Start()
		{
			base.Start();
			this.OnExpandedChanged += expanded =>
			{
				if (this.toggle != null)
					this.toggle.SetState(expanded);
			};

			this.Items.OnSelectedItemWasChanged += this.FireRepaintRequest;
			LocalizationImpl.Instance.OnLanguageWasChanged += this.FireRepaintRequest;
			this.FireRepaintRequest();
		}

		// Fields
		[SerializeField] private SpriteToggle5 toggle;
		[SerializeField] private Text title;
		private string _unselecteLocalizedTitle;

		private bool _doesNeedRepaint;

		// Methods
		private void RepaintExpandButton()
		{
			// Any result that is not a RadioGroupTextItem5, null included, falls back to the
			// unselected title.
			this.title.text = this.Items.GetView(this.Items.SelectedItem) is RadioGroupTextItem5 item
				? item.Title
				: this.UnselecteLocalizedTitle;
		}

		// Unity
		private void OnDestroy()
		{
			// Removes the handler added in Start, so language changes stop calling into this
			// destroyed component.
			LocalizationImpl.Instance.OnLanguageWasChanged -= this.FireRepaintRequest;
		}

		private void Update()
		{
			if (!UIHelper.IsVisible(this.expandButton)) return;
			if (this._doesNeedRepaint)
			{
				this.Repaint();
				this._doesNeedRepaint = false;
			}
		}
		public void FireRepaintRequest()
		{
			this._doesNeedRepaint = true;
		}

		private void Repaint()
		{
			this.RepaintExpandButton();
		}
	}
}
