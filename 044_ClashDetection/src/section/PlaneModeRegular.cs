/*
 * Default section plane mode: the constructor shows the regular plane view. Besides the shared
 * PlaneModeSimple listeners, it forwards the close button and the marker control's create request
 * as OnClose and OnCreateMarker events.
 */
using System;
using UnityEngine;

namespace section
{
	public class PlaneModeRegular : PlaneModeSimple<IPlaneUIRegular>
	{
		public event Action OnCreateMarker = () => {};
		public event Action OnClose = () => {}; 
		
		public PlaneModeRegular(SectionCutContext context) : base(context, context.view)
		{
			view.Show();
		}

		protected override void Unsubscribe()
		{
			base.Unsubscribe();
			view.close.onClick.RemoveListener(HandleClose);
			view.addMarker.onCreateMarker -= AddMarker_onCreateMarker;
		}

		protected override void Subscribe()
		{
			base.Subscribe();
			view.close.onClick.AddListener(HandleClose);
			view.addMarker.onCreateMarker += AddMarker_onCreateMarker;
		}

		private void AddMarker_onCreateMarker() => OnCreateMarker();
		private void HandleClose() => OnClose();
	}
}
