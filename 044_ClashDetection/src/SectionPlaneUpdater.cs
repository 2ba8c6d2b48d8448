/*
 * Feeds left-mouse input to the section plane model each frame while the model is interactable.
 * The model decides whether a drag may start, and it tracks whether one is in progress. Rays are
 * built from the 3D camera.
 */
using aux;
using UnityEngine;

public class SectionPlaneUpdater : MonoBehaviour {
    [SerializeField] private SectionPlaneModel model;

    private void Awake() {
        // Base movement of the cut is enabled once, when the component wakes.
        model.ToggleCutBaseMoveAllowed(true);
    }

    private void Update() {
        if (!model.IsInteractable())
            return;

        // mouse start
        if (Input.GetMouseButtonDown(0))
            if (!model.IsDragging())
                if (model.IsAllowForDragStart())
                    TryStartDragOnMousePosition();

        // mouse drag
        if (Input.GetMouseButton(0))
            if (model.IsDragging())
                DragByMousePosition();

        // mouse up
        if (Input.GetMouseButtonUp(0))
            if (model.IsDragging()) 
                model.FinishDrag(false);
    }

    private void TryStartDragOnMousePosition() {
        // With no 3D camera no ray is built, so the press is ignored.
        if (UnityHelpersShared.Camera3d != null) {
            var ray = UnityHelpersShared.GetRayFromMouse();
            model.TryStartDrag(ray);
        }
    }

    private void DragByMousePosition() {
        // Without a 3D camera this frame's drag step is skipped, but the drag itself stays active.
        if (UnityHelpersShared.Camera3d != null) {
            var ray = UnityHelpersShared.GetRayFromMouse();
            model.Drag(ray);
        }
    }
}
