/*
 * Shared base for section plane modes driven by a view of type T. The constructor makes the plane
 * interactable and subscribes. The new and clear buttons act on the plane model, while the
 * link-sheet control's visibility and state follow the plane's IsSheetExists and IsSheetLinked
 * properties. Activate places a cut control at the screen center only when no cut exists, and
 * Close unsubscribes and makes the plane non-interactable.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace section
{
	public abstract class PlaneModeSimple<T> : IMode where T : IPlaneUISimple
	{
		private EventedProperty<RectOffsetStruct> cameraConnection;
		
		public IGetEventedProperty<RectOffsetStruct> CameraConnection => cameraConnection;
		
		protected SectionCutContext context { get; private set; }
		protected SectionPlaneModel plane { get; private set; }
		protected T view { get; private set; }
		
		public event Action OnTogglePlaneCube = () => { };
		public event Action OnSomeoneSwitchedToBoxCut = () => {};

		public bool IsVisible => true;
		public bool AllowsSheetApartFromPlaneCut => false;
		public bool IsClearSectionVisible => true;

		protected PlaneModeSimple(SectionCutContext context, T view)
		{
			this.context = context;
			plane = context.plane;
			this.view = view;
			plane.ToggleInteractable(true);
			// Subscribe is virtual and runs here, before any derived constructor body.
			Subscribe();
			
			cameraConnection = new EventedProperty<RectOffsetStruct>();
			cameraConnection.Value = new RectOffsetStruct(0, 0, 81, 33);
		}
		
		public void HandleClippingModeChanged()
		{
			// Raised only when a box cut is present after the clipping change.
			if(SceneBuilder.IsBoxCutPresentProp.Value)
				OnSomeoneSwitchedToBoxCut();
		}

		public void Activate() => plane.ClearAndPositionCutControlAtScreenCenterIfNoCut();

		public void Close()
		{
			Unsubscribe();
			plane.ToggleInteractable(false);
		}

		public void ClearCut() => plane.Clear();

		protected virtual void Unsubscribe()
		{
			view.newButton.onClick.RemoveListener(HandleNew);
			view.clearButton.onClick.RemoveListener(HandleClear);
			view.togglePlaneCube.clickCallback -= HandleTogglePlaneCube;
			view.linkSheet.clickCallback -= HandleLinkSheetClick;
			plane.IsSheetExists.OnChanged -= HandleSheetExistsChanged;
			plane.IsSheetLinked.OnChanged -= HandleSheetLinkedChanged;
		}

		protected virtual void Subscribe()
		{
			// Removing first keeps a repeated Subscribe from attaching the same handlers twice.
			Unsubscribe();
			view.newButton.onClick.AddListener(HandleNew);
			view.clearButton.onClick.AddListener(HandleClear);
			view.togglePlaneCube.clickCallback += HandleTogglePlaneCube;
			view.linkSheet.clickCallback += HandleLinkSheetClick;
			plane.IsSheetExists.SetHandlerAndCall(HandleSheetExistsChanged);
			plane.IsSheetLinked.SetHandlerAndCall(HandleSheetLinkedChanged);
		}
		
		private void HandleTogglePlaneCube() => OnTogglePlaneCube();
		
		private void HandleSheetLinkedChanged(bool isLinked)
		{
			view.linkSheet.SetState(isLinked);
		}

		private void HandleSheetExistsChanged(bool exists)
		{
			view.linkSheet.gameObject.SetActive(exists);
		}

		private void HandleLinkSheetClick()
		{
			// The one button toggles the link: a linked sheet is unlinked, otherwise the scene cut
			// is positioned from the sheet's cut.
			if (plane.IsSheetLinked.Value)
				plane.UnlinkSheetFromCut();
			else
				plane.PositionSceneCutBySheetCut();
		}
		
		private void HandleNew() => plane.ClearAndPositionCutControlAtScreenCenter();
		private void HandleClear() => plane.Clear();
	}
}
