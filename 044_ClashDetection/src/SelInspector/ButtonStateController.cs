/*
 * Restyles a button through its base controller, stores the last hover and interactable flags, and
 * raises OnRefresh after each styled refresh.
 */
using System;
using UnityEngine;
using ui6.styles;

namespace SelInspector {
	public class ButtonStateController : MultiStateButtonStyleController6, IStateAggregatorElement
	{
		public event Action OnRefresh;
		public bool isHover { get; private set; }
		private bool isInteractable;

		/// <summary>
		/// Calls the base styling directly, so the stored flags stay unchanged and OnRefresh does
		/// not fire.
		/// </summary>
		public void PassiveRefresh(bool isHover) => base.Refresh(isHover, isInteractable);

		protected override void Refresh(bool isHover, bool isInteractable) {
			base.Refresh(isHover, isInteractable);
			this.isInteractable = isInteractable;
			this.isHover = isHover;
			
			this.OnRefresh?.Invoke();
		}
	}
}
