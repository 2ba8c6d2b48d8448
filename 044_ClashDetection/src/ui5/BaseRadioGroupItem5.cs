/*
 * List item that acts as one radio-group option. A click on the required ButtonToggle5 raises
 * OnAction with the item's Model. Repaint runs the base sibling and model repaint and then
 * switches the toggle on or off to match IsSelected. Height is read from the toggle's rect rather
 * than from the item's own transform.
 */
using System;
using UnityEngine;

namespace ui5
{
	[RequireComponent(typeof(ButtonToggle5))]
	public abstract class BaseRadioGroupItem5<DataType> : BaseItem5<DataType>
	{
		public event Action<DataType> OnAction;
		public readonly EventedProperty<bool> IsSelected = new();

		protected ButtonToggle5 holder { get; private set; }

		public override float Height
		{
			get
			{
				var buttonToggle = this.holder;
				return buttonToggle == null ? 0f : buttonToggle.Rect.rect.height;
			}
		}


		protected override void Awake()
		{
			base.Awake();
			this.holder = this.GetComponent<ButtonToggle5>();
			this.holder.clickCallback += this.FireAction;
		}

		protected override void Start()
		{
			base.Start();
			this.IsSelected.OnChanged += _ => { this.FireRepaintRequest(); };
			this.FireRepaintRequest();
		}

		public override void Release()
		{
			base.Release();
			// Clearing OnAction drops all subscribers, so a recycled view does not report its
			// clicks to handlers attached for its previous model.
			this.OnAction = null;
		}

		protected override void Repaint()
		{
			base.Repaint();
			this.Repaint(this.IsSelected.Value);
		}

		private void Repaint(bool isSelected)
		{
			if (isSelected)
				this.holder.On();
			else
				this.holder.Off();
		}

		protected virtual void FireAction()
		{
			this.OnAction?.Invoke(this.Model);
		}
	}
}
