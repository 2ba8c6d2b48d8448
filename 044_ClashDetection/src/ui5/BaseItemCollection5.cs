/*
 * Base for item collections. FireRepaintRequest only sets a flag, and LateUpdate calls the
 * subclass's Repaint at most once per frame while Holder is visible. Requests made while the
 * collection is hidden therefore wait until it is shown. Holder is the component's own
 * RectTransform, assigned in Awake.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ui5
{
	[RequireComponent(typeof(RectTransform))]
	public abstract class BaseItemCollection5<DataType, View>  : UIBehaviour
		where View : BaseItem5<DataType>
	{
		public RectTransform Holder { get; private set; }
		protected IReadOnlyList<DataType> models;
		// Properties
		public bool IsVisible => UIHelper.IsVisible(this.Holder);
		private bool doesNeedRepaint;

		// Methods
		protected abstract void Repaint();

		public void FireRepaintRequest()
		{
			this.doesNeedRepaint = true;
		}
		
		protected override void Awake()
		{
			this.Holder = this.GetComponent<RectTransform>();
		}

		protected override void Start()
		{
			this.FireRepaintRequest();
		}

		private void LateUpdate()
		{
			if (!this.IsVisible) return;
			this.LateUpdateImpl();
		}

		protected virtual void LateUpdateImpl()
		{
			if (this.doesNeedRepaint)
			{
				this.Repaint();
				this.doesNeedRepaint = false;
			}
		}

		protected virtual void InitializeItem(View item)
		{
			// Null items are ignored, and any other new item is released so it starts unstamped.
			if (item == null) return;
			item.Release();
		}
	}
}
