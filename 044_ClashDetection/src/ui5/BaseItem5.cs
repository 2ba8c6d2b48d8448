/*
 * Base view for one list item. A repaint request sets a flag and stamps WasRenderedInFrame with
 * the current rendered-frame count. LateUpdate, while the item is visible, then applies
 * SiblingIndex to the transform, calls the subclass's Repaint for the model and renames the
 * object. Release marks the view as unused.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace ui5
{
	public abstract class BaseItem5<DataType> : UIBehaviour
	{
		public readonly EventedProperty<int> SiblingIndex = new();
		private bool doesNeedRepaint;

		// Properties
		public bool IsVisible => UIHelper.IsVisible(this);
		public RectTransform RectTransform => this.transform as RectTransform;

		public virtual float Height
		{
			get
			{
				var rect = this.RectTransform;
				return rect == null ? 0f : rect.rect.height;
			}
		}

		protected virtual string Name => "item";
		public int WasRenderedInFrame { get; private set; }
		public virtual DataType Model { get; set; }

		// Unity
		protected override void Awake()
		{
			// The index is seeded here, before Start subscribes to OnChanged, so this first value
			// does not queue a repaint of its own.
			this.SiblingIndex.Value = this.transform.GetSiblingIndex();
		}

		protected override void Start()
		{
			this.SiblingIndex.OnChanged += _ => { this.FireRepaintRequest(); };
			this.FireRepaintRequest();
		}

		// Methods
		protected abstract void Repaint(DataType model);

		public void FireRepaintRequest()
		{
			this.doesNeedRepaint = true;
			this.WasRenderedInFrame = Time.renderedFrameCount;
		}

		protected virtual void Repaint()
		{
			this.Repaint(this.SiblingIndex.Value);
			this.Repaint(this.Model);
			// For example, sibling index 7 with Name "item" produces the object name 0007.item.
			this.name = $"{this.SiblingIndex.Value:0000}.{this.Name}";
		}

		private void Repaint(int siblingIndex)
		{
			this.transform.SetSiblingIndex(siblingIndex);
		}

		public virtual void Release()
		{
			// int.MinValue is lower than any renderedFrameCount, so a released view counts as
			// stale until FireRepaintRequest stamps it again.
			this.WasRenderedInFrame = int.MinValue;
			this.name = "__free_to_use__";
		}

		protected virtual void LateUpdate()
		{
			if (!this.IsVisible) return;
			if (this.doesNeedRepaint)
			{
				this.doesNeedRepaint = false;
				this.Repaint();
			}
		}
	}
}
