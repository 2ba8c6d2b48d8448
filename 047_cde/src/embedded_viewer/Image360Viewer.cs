/*
 * Runs the 360 image mode of the embedded viewer on top of BaseImageViewer. The constructor wires
 * the 360 toolbar (zoom, gyro toggle, switch to regular image, and refresh when the item supports
 * it), shows the mode container and subscribes. Loading hands the item to the presenter. The
 * presenter's HasContent property turns the gesture system on and off, and gyroState drives the
 * gyro control. Close undoes the container, presenter, gesture and gyro state.
 */
using System;
using System.Collections.Generic;
using aux;
using RevisionStory;
using ui5;
using UnityEngine;

namespace embedded_viewer
{
	public class Image360Viewer : BaseImageViewer
	{
		public event Action OnViewAsRegularImage;

		private readonly Image360Presenter presenter;
		private readonly ModeData modeData;
		private readonly GestureSystem2 gestureSystem;

		/// <summary>
		/// User-controlled gyro on/off state, flipped by the toolbar toggle and pushed to the
		/// presenter's gyro control.
		/// </summary>
		private EventedProperty<bool> gyroState;

		public Image360Viewer(InitData initData, IImageViewerItem item, bool tryOpenRevisionsPanel = false) : base(item, initData.revisions, tryOpenRevisionsPanel)
		{
			this.presenter = initData.presenter;
			this.modeData = initData.modeData;
			this.gestureSystem = initData.gestureSystem;

			this.gyroState = new EventedProperty<bool>();
			// Gyro availability is read once, when the viewer is constructed, and sets whether the
			// toggle is usable.
			EventedProperty<bool> isGyroAccessible = new EventedProperty<bool>(GyroscopeController.IsGyroscopeSupported);

			NN<ICanSelectMyLastVersion>? canSelectLast = GeneralHelper.CreateNN(item.CanSelectLastVersion());
			// The refresh button is only connected when CreateNN yields a value for the item.
			if (canSelectLast != null)
			{
				toolbarConnection.refresh = new IconButtonConnection(() => HandleRefresh(canSelectLast.Value));
			}

			ImageToolbar360Connection t360Connection = new ImageToolbar360Connection()
			{
				zoomIn = new IconButtonConnection(HandleZoomIn),
				zoomOut = new IconButtonConnection(HandleZoomOut),
				gyroToggle = new IconToggleButtonConnection(isGyroAccessible, gyroState, HandleGyroClick),
				viewAsRegularImage = new IconButtonConnection(ViewAsRegularImage),
			};

			toolbarConnection.imageToolbar360Connection = t360Connection;

			// Showing the container before subscribing means the immediate HasContent callback
			// runs with the mode visible. The final call pushes the current gyroState to the gyro
			// control, because the OnChanged subscription only reacts to later changes.
			Toggle(true);
			Subscribe();
			
			RefreshGyroState(gyroState.Value);
		}

		private void ViewAsRegularImage()
		{
			OnViewAsRegularImage?.Invoke();
		}
		
		private void HandleGyroClick()
		{
			gyroState.Value = !gyroState.Value;
		}

		protected override void Subscribe()
		{
			base.Subscribe();
			// SetHandlerAndCall also runs the handler at once with the current loaded state.
			presenter.HasContent.SetHandlerAndCall(HandleLoadedChanged);
			
			gyroState.OnChanged += RefreshGyroState;
		}

		protected override void Unsubscribe()
		{
			base.Unsubscribe();
			presenter.HasContent.OnChanged -= HandleLoadedChanged;
			
			gyroState.OnChanged -= RefreshGyroState;
		}

		private void RefreshGyroState(bool value)
		{
			presenter.gyroControl.SetActive(value);
		}

		private void HandleLoadedChanged(bool loaded)
		{
			if (loaded)
			{
				// The handler list is rebuilt on each load: the presenter's 360 gestures first,
				// then the mode's gesture target.
				gestureSystem.Refresh(new List<IGestureHandler2>() { presenter.GetGestureHandler(), modeData.gestureTarget });
			}
			gestureSystem.SetActive(loaded);
		}

		private void Toggle(bool modeActive)
		{
			modeData.container.SetState(modeActive);
		}

		private void HandleZoomOut()
		{
			// Zoom clicks are ignored while the gesture system is inactive, meaning no content is
			// loaded.
			if (gestureSystem.IsActive)
			{
				presenter.ZoomOut();
			}
		}

		private void HandleZoomIn()
		{
			if (gestureSystem.IsActive)
			{
				presenter.ZoomIn();
			}
		}
		protected override void Load(Operation op)
		{
			item.LoadIn(presenter);
		}

		public override void Close()
		{
			// Order of teardown: base close, hide the container, abort and clear the presenter,
			// then disable gestures and the gyro explicitly.
			base.Close();
			
			Toggle(false);
			presenter.AbortLoadingAndClear();
			HandleLoadedChanged(false);
			RefreshGyroState(false);
		}
		
		/// <summary>
		/// Bundles the dependencies the constructor takes apart: the presenter, the revision table
		/// passed to the base class, the scene references and the gesture system.
		/// </summary>
		public struct InitData
		{
			public Image360Presenter presenter;
			public IRevisionStoryTable revisions;
			public ModeData modeData;
			public GestureSystem2 gestureSystem;

			public InitData(Image360Presenter presenter, IRevisionStoryTable revisions, Image360Viewer.ModeData modeData, GestureSystem2 gestureSystem)
			{
				this.presenter = presenter;
				this.revisions = revisions;
				this.modeData = modeData;
				this.gestureSystem = gestureSystem;
			}
		}

		/// <summary>
		/// Scene references for this mode, set in the Unity inspector.
		/// </summary>
		[Serializable]
		public struct ModeData
		{
			[SerializeField]
			public ToggleActive5 container;
			[SerializeField]
			public GestureTargetHandler5 gestureTarget;
		}
	}
}
