/*
 * Lets the user drag their avatar marker on a 2D sheet to move the 3D camera. When the press is
 * over the marker, DragStart records the mouse-to-marker offset and the vector from the marker's
 * scene point to the camera. Each Drag maps the offset-corrected mouse to a sheet point and then
 * to a scene point. It places the camera at that point minus the recorded vector, lightly
 * smoothed. FinishDrag snaps the camera to the last unsmoothed target and raises OnDragFinished,
 * while Hover handles the cursor and the marker highlight.
 */
using aux;
using JetBrains.Annotations;
using UnityEngine;

namespace Split.SheetViewer {
	public class SplitModeUserPositionDragHandler : EmptyGestureHandler2 {
		public event System.Action OnDragFinished;
		
		public bool IsDraggingUserMarker { get; private set; }

		readonly SheetViewerComponent view;
		readonly IGetEventedProperty<vim.SViewPort> fixedViewport;
		readonly SheetViewerComponentLogic.SharedData shared;
		readonly SheetUserAvatar2DDragBehaviour userAvatarDragBehaviour;

		Vector3 initialPerpendicularFromSheetToCamera;
		Vector2 initialDistanceFromMouseToUserIcon;
		Vector3 unsmoothedCameraPos;

		public SplitModeUserPositionDragHandler(
			SheetViewerComponent view, 
			IGetEventedProperty<vim.SViewPort> fixedViewport, 
			SheetViewerComponentLogic.SharedData shared
		) {
			this.view = view;
			this.fixedViewport = fixedViewport;
			this.shared = shared;
			userAvatarDragBehaviour = view.UserAvatarDragBehaviour;
		}

		bool IsMouseOverMarker(Vector2 mouse) => userAvatarDragBehaviour.IsMouseInDragZone(mouse);

		public override bool Hover(Vector2 mouse) {
			bool handled = false;
			if (IsMouseOverMarker(mouse)) {
				CursorManager.SetCursor(CursorManager.CURSOR.HAND_OPEN);
				handled = true;
			}
			// The highlight also stays on while a drag is running, even after the mouse leaves the
			// marker.
			userAvatarDragBehaviour.SetIsHovered(handled || IsDraggingUserMarker);
			
			return handled;
		}

		public override bool DragStart(Vector2 mouseFrom, Vector2 delta) {
			if (IsMouseOverMarker(mouseFrom)) {
				IsDraggingUserMarker = true;
				unsmoothedCameraPos = UnityHelpersShared.Camera3d.transform.position;
				
				var viewerInstance = view.GetView();
				// Dividing by ui3Scale converts the marker's world position into the same
				// coordinates as mouse positions.
				var userMarkerPosInMouseCoordSystem = userAvatarDragBehaviour.transform.position / UnityHelpersShared.ui3Scale;
				var userMarkerSheetPos = view.TransformMouseToSheet((Vector2)userMarkerPosInMouseCoordSystem);
				if (viewerInstance != null && TransformSheetPosition2Scene(userMarkerSheetPos, out var sceneData)) {
					// This vector stays constant for the whole drag, so the camera keeps the same
					// offset from the scene point under the marker.
					initialPerpendicularFromSheetToCamera = sceneData.scenePos - UnityHelpersShared.Camera3d.transform.position;
					initialDistanceFromMouseToUserIcon = mouseFrom - userMarkerPosInMouseCoordSystem.XY(); 
					
					return true;
				}
			}

			return false;
		}

		public override void Drag(Vector2 mouseFrom, Vector2 delta) {
			if (IsDraggingUserMarker && fixedViewport.Value != null) {
				// Subtracting the grab offset gives where the marker itself should sit, so the
				// marker does not jump to the cursor.
				var mouseInCameraSpace = mouseFrom + delta - initialDistanceFromMouseToUserIcon;
				if (GetSheetPosFromMousePos(mouseInCameraSpace, out var mousePosSceneData)) {
					SetFlyModeIfNeeded(mousePosSceneData.portNormal);
					unsmoothedCameraPos = mousePosSceneData.scenePos - initialPerpendicularFromSheetToCamera;
					var smoothedCameraPos = GetSmoothedCameraPos(unsmoothedCameraPos);
					SetCameraPos(smoothedCameraPos);
				}
			}
		}

		Vector3 GetSmoothedCameraPos(Vector3 targetPosition) {
			// Targets closer than the threshold are blended toward the current camera position.
			// For example, camera (0,0,0), target (1,0,0) and smoothing 0.5 give (0.5,0,0).
			// Farther targets are used unchanged.
			if ((targetPosition - UnityHelpersShared.Camera3d.transform.position).magnitude < view.UserIconDragSmoothingDistThreshold) {
				targetPosition = Vector3.Lerp(targetPosition, UnityHelpersShared.Camera3d.transform.position, view.UserIconDragSmoothing);
			}

			return targetPosition;
		}
		
		/// <summary>
		/// Only the position changes; the camera's current forward and up are passed through.
		/// </summary>
		static void SetCameraPos(Vector3 targetPosition) 
			=> LSingleton<FlyCameraShared>.Instance.FlyCamera(targetPosition, UnityHelpersShared.CameraTransform.forward, UnityHelpersShared.CameraTransform.up);

		static void SetFlyModeIfNeeded(Vector3 portNormal) {
			if (Scene3DHelperShared.ShouldForceFlyModeAfterJumpFrom2D(portNormal)) {
				RuntimePropertiesShared.Instance.flyAndCollisions.FlyMode = true;
			}
		}

		bool GetSheetPosFromMousePos(Vector2 mousePos, out SheetsHelper.Transfrom2SceneData mousePosSceneData) {
			var sheetPos = view.TransformMouseToSheet(mousePos);
			return TransformSheetPosition2Scene(sheetPos, out mousePosSceneData);
		}

		public override void FinishDrag(bool canceled) {
			if (IsDraggingUserMarker && fixedViewport.Value != null) {
				// Applying the unsmoothed target places the camera exactly where the last drag
				// step aimed.
				SetCameraPos(unsmoothedCameraPos);
				OnDragFinished?.Invoke();
			}
			
			userAvatarDragBehaviour.SetIsHovered(false);
			IsDraggingUserMarker = false;
		}

		bool TransformSheetPosition2Scene(Vector2? sheetPos, out SheetsHelper.Transfrom2SceneData sceneData) {
			// No sheet position means no scene data, so this returns false with sceneData null.
			if (!sheetPos.HasValue) {
				sceneData = null;
				return false;
			}

			var transformSheetPosition2Scene =
				SheetsHelper.TransformSheetPosition2Scene(shared.SheetDoc,fixedViewport.Value, sheetPos.Value, out sceneData);

			return transformSheetPosition2Scene;
		}
	}
}
