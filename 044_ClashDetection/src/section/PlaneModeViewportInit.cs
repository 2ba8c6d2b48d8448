/*
 * Lets the user place a section plane that starts a sheet viewport. The constructor makes the
 * plane interactable, subscribes and shows the view; Activate and the reset button both clear the
 * cut and recentre the cut control. Done is interactable only while a plane cut exists in the
 * scene and reports the scene builder's clipping plane. Cancel, or a box cut appearing, raises
 * OnCancel.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace section
{
	public class PlaneModeViewportInit : IMode
	{
		private EventedProperty<RectOffsetStruct> cameraConnection;
		
		public bool AllowsSheetApartFromPlaneCut => false;
		public bool IsClearSectionVisible => false;

		public IGetEventedProperty<RectOffsetStruct> CameraConnection => cameraConnection;
		
		
		protected SectionCutContext context { get; private set; }
		protected SectionPlaneModel plane { get; private set; }
		protected IPlaneUIViewportInit view { get; private set; }
		
		public bool IsVisible { get { return true; } }

		public event System.Action<Plane> OnDone = _ => { }; 
		public event System.Action OnCancel = () => { }; 

		public PlaneModeViewportInit(SectionCutContext context) 
		{
			this.context = context;
			plane = context.plane;
			this.view = context.view;
			plane.ToggleInteractable(true);
			
			Subscribe();
			view.Show();

			cameraConnection = new EventedProperty<RectOffsetStruct>();
			cameraConnection.Value = new RectOffsetStruct(0, 0, 48, 33);
		}

		public void Activate() => plane.ClearAndPositionCutControlAtScreenCenter();

		public void Close()
		{
			Unsubscribe();
			plane.ToggleInteractable(false);
		}

		public void HandleClippingModeChanged()
		{
			// A box cut replacing the plane cut ends this mode through the same event as the
			// cancel button.
			if (SceneBuilder.IsBoxCutPresentProp.Value)
				OnCancel();
		}

		private void Subscribe()
		{
			SceneBuilder.IsPlaneCutPresentProp.SetHandlerAndCall(HandleCutExistChanged);
			view.done.onClick.AddListener(HandleDone);
			view.cancel.onClick.AddListener(HandleCancel);
			view.reset.onClick.AddListener(HandleReset);
		}

		private void Unsubscribe()
		{
			// The handler is detached from OnChanged directly, since Subscribe attached it through
			// SetHandlerAndCall.
			SceneBuilder.IsPlaneCutPresentProp.OnChanged -= HandleCutExistChanged;
			view.done.onClick.RemoveListener(HandleDone);
			view.cancel.onClick.RemoveListener(HandleCancel);
			view.reset.onClick.RemoveListener(HandleReset);
		}

		private void HandleCutExistChanged(bool exist)
		{
			view.done.interactable = exist;
		}

		private void HandleReset() => plane.ClearAndPositionCutControlAtScreenCenter();

		private void HandleDone()
		{
			// Checked again on click, so OnDone fires only while a plane cut is present.
			if (SceneBuilder.IsPlaneCutPresentProp.Value)
				OnDone(SceneBuilder.Instance.ClippingPlane);
		}

		private void HandleCancel() => OnCancel();

		public void ClearCut() => plane.Clear();
	}
}
