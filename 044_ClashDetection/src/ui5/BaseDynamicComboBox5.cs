/*
 * Drives a drop-down whose items live in an abstract radio-group controller. UpdateData hands the
 * list and the selected value to that controller, and clicks on the expand area toggle IsExpanded.
 * Changes only set a dirty flag, and Update repaints once per frame while the expand area is
 * visible. A repaint enables the interactive element only when the box is interactable and has at
 * least one model, and shows the items canvas only while the box is interactable and expanded.
 * Start makes item clicks raise OnItemClicked and collapse the list, and LateUpdate collapses it
 * when a click lands outside both the items holder and the expand element.
 */
using aux;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ui5
{
	public abstract class BaseDynamicComboBox5<DataType, View> : UIBehaviour
		where View : BaseRadioGroupItem5<DataType>
	{
		// Events
		public event Action<DataType> OnItemClicked;
		protected abstract bool IsInteractable { get; }
		protected abstract DynamicRadioGroupBase5<DataType, View> ItemsController { get; }

		// Properties
		public virtual bool IsExpanded
		{
			get => this._isExpanded;
			set
			{
				if (this._isExpanded == value)
					return;
				this._isExpanded = value;
				this.FireRepaintRequest();
			}
		}

		protected RectTransform ExpandRectTransform =>
			this.expandElement.Area.transform as RectTransform;

		// Methods
		protected virtual void Repaint()
		{
			var isInteractable = this.IsInteractable;
			this.interactiveElement.interactable =
				isInteractable && this.ItemsController.Models?.Count > 0;
			var toggleExpanded = isInteractable && this.IsExpanded;
			this.expandElement.State = toggleExpanded ? 1 : 0;
			this.itemsHolder.enabled = toggleExpanded;
		}

		public void FireRepaintRequest()
		{
			// The request is also forwarded to the items controller, so the header and the list
			// are both marked for repainting.
			this._doesNeedRepaint = true;
			this.ItemsController.FireRepaintRequest();
		}

		public virtual void ResetView()
		{
			this.interactiveElement.interactable = false;
			// This writes the backing field, not IsExpanded, so a reset does not queue another
			// repaint.
			this._isExpanded = false;
			this.expandElement.State = 0;
			this.itemsHolder.enabled = false;
		}

		public virtual void ResetModel()
		{
			// Models and SelectedItem are cleared before the view is reset, leaving the box
			// collapsed and non-interactive with no items.
			this.ItemsController.Models = null;
			this.ItemsController.SelectedItem = default;
			this.ResetView();
		}

		// Unity
		private RectTransform[] ClickRects =>
			this.clickRects ?? (this.clickRects = new RectTransform[]
			{
				this.ItemsController.Holder, this.expandElement.transform as RectTransform
			});

		protected override void Start()
		{
			this.ItemsController.OnItemWasClicked += (model) =>
			{
				this.OnItemClicked?.Invoke(model);
				this.IsExpanded = false;
			};
			this.ItemsController.OnSelectedItemWasChanged += this.FireRepaintRequest;
			this.expandElement.Area.onPointerClickWasOccurred += _ => { this.IsExpanded = !this.IsExpanded; };
		}

		public virtual void UpdateData(IReadOnlyList<DataType> items, DataType descriptor)
		{
			this.ItemsController.Models = items;
			this.ItemsController.SelectedItem = descriptor;
			this.FireRepaintRequest();
		}

		// Fields
		[Header("Expand element")] [SerializeField]
		private MultistateArea5 expandElement;

		[SerializeField] private Selectable interactiveElement;
		[Header("Items")] [SerializeField] private Canvas itemsHolder;

		private bool _doesNeedRepaint;
		private RectTransform[] clickRects;
		private bool _isExpanded;

		// Unity
		private void Update()
		{
			if (!UIHelper.IsVisible(this.expandElement.Area)) return;

			if (this._doesNeedRepaint)
			{
				this.Repaint();
				this._doesNeedRepaint = false;
			}
		}

		private void LateUpdate()
		{
			if (!UIHelper.IsVisible(this.expandElement.Area)) return;
			if (this.IsExpanded && UnityHelpersShared.CheckExternalClick(this.ClickRects))
				this.IsExpanded = false;
		}
	}
}
