using System;
using aux;
using UnityEngine;

namespace section
{
	/// <summary>
	/// Shared box-mode wiring: clear, new, plane/cube toggle, axis mode and backface move mode.
	/// </summary>
	public abstract class BoxModeSimple<T> : IMode where T : IBoxUISimple
	{
		protected SectionCutContext context { get; private set; }
		protected SectionBoxModel box { get; private set; }
		protected T view { get; private set; }
		
		private EventedProperty<RectOffsetStruct> cameraConnection;
		
		public abstract void Activate();
		public event Action OnTogglePlaneCube = () => { };
		public event Action OnSomeoneSwitchedToPlaneCut = () => { };

		public IGetEventedProperty<RectOffsetStruct> CameraConnection => cameraConnection;
		
		public bool IsVisible => true;
		public bool AllowsSheetApartFromPlaneCut => false;
		public bool IsClearSectionVisible => true;

		public BoxModeSimple(SectionCutContext context, T view)
		{
			this.context = context;
			box = context.box;
			this.view = view;
			// Order matters: the box is made interactable and set to Z mode before the handlers
			// are attached, so the first Refresh call comes through the handlers.
			box.ToggleInteractable(true);
			SetMode(SectionBoxModel.Mode.Z);
			// Subscribe is virtual and runs before the derived constructor bodies, so overrides
			// must not depend on fields that those constructors set.
			Subscribe();

			cameraConnection = new EventedProperty<RectOffsetStruct>();
			// Same camera offsets as the other normal modes; the viewport modes use 48 instead of
			// 81.
			cameraConnection.Value = new RectOffsetStruct(0, 0, 81, 33);
		}

		public void Close()
		{
			Unsubscribe();
			box.ToggleInteractable(false);
		}

		public void HandleClippingModeChanged()
		{
			// Raised only when a plane cut now exists, so the owner can switch over to plane mode.
			if(SceneBuilder.IsPlaneCutPresentProp.Value)
				OnSomeoneSwitchedToPlaneCut();
		}

		protected virtual void Subscribe()
		{
			// Removing first keeps a repeated Subscribe from adding the handlers twice.
			Unsubscribe();
			view.clearButton.onClick.AddListener(HandleClear);
			view.newButton.onClick.AddListener(HandleNew);
			view.togglePlaneCube.clickCallback += HandleTogglePlaneCube;
			view.OnModeClicked += SetMode;
			view.OnMoveBackfaceClicked += View_OnMoveBackfaceClicked;

			box.OnMoveModeChanged += Box_OnMoveModeChanged;
		}

		protected virtual void Unsubscribe()
		{
			view.clearButton.onClick.RemoveListener(HandleClear);
			view.newButton.onClick.RemoveListener(HandleNew);
			view.togglePlaneCube.clickCallback -= HandleTogglePlaneCube;
			view.OnModeClicked -= SetMode;
			view.OnMoveBackfaceClicked -= View_OnMoveBackfaceClicked;

			box.OnMoveModeChanged -= Box_OnMoveModeChanged;
		}

		public void ClearCut() => box.Clear();

		private void Box_OnMoveModeChanged()
		{
			view.Refresh(box.CurrentMode, box.CurrentMoveMode);
		}

		private void View_OnMoveBackfaceClicked()
		{
			// Toggles between the normal and backface move modes; any other move mode is left as
			// it is, and the view is refreshed either way.
			if (box.CurrentMoveMode == SectionBoxModel.MoveMode.NORMAL)
				box.ActivateBackfaceMoveMode(false);
			else if (box.CurrentMoveMode == SectionBoxModel.MoveMode.BACKFACES)
				box.ActivateNormalMoveMode(false);
			
			view.Refresh(box.CurrentMode, box.CurrentMoveMode);
		}

		private void HandleTogglePlaneCube() => OnTogglePlaneCube();
		private void HandleNew() => box.CreateNewBoxAtScreenCenter();
		private void HandleClear() => box.Clear();

		private void SetMode(SectionBoxModel.Mode mode)
		{
			box.SetMode(mode);
			view.Refresh(box.CurrentMode, box.CurrentMoveMode);
		}
	}
}
