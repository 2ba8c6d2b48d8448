/*
 * Moves the selection and its gizmo together, and chooses where the gizmo sits. Applying a delta
 * shifts the gizmo and the selected objects by the same vector. When a hit point is given, the
 * gizmo goes there and its offset is saved in the local space of the last interacted entity.
 * Without a hit, that saved offset is replayed through the entity's current delta, so the gizmo
 * follows the entity. Otherwise the gizmo falls back to the selection center or a ruler start
 * point, and the offset is cleared.
 */
using System;
using UnityEngine;
using static ralveto.Project.Props5;


namespace TestFit
{
    /// <summary>
    /// Placing the gizmo and move the objects.
    /// </summary>
    public sealed class TestFitMovementMode : TestFitScreen.Mode
    {
        EntityID gizmoOffsetTarget;
        /// <summary>
        /// Null means no offset is saved; when set, it is expressed before gizmoOffsetTarget's
        /// delta is applied.
        /// </summary>
        Vector3? gizmoOffset;

        //--- Mode overrides --------------------------------------------------------------------------------------------

        protected override void Activate() { }
        
        protected override void ApplyDelta(in Vector3 delta)
        {
            // The gizmo and the selection take the same delta, so their relative placement is
            // kept.
            Gizmo.Position += delta;
            Container.MoveSelected(delta);
        }

        //--- Public methods --------------------------------------------------------------------------------------------

        /// <summary>
        /// Place the gizmo in the given point.
        /// </summary>
        /// <param name="hit">The point hit by the windows mouse position.</param>
        public override void PlaceGizmo(Hit3D hit)
        {
            if (Gizmo == null || !Gizmo.IsVisible)
                return;

            if (hit != null)
            {
                Gizmo.Position = hit.position;
                SaveGizmoOffset();
                return;
            }
            
            if (TryRestoreGizmoOffset(out var restoredGizmoPosition))
            {
                Gizmo.Position = restoredGizmoPosition;
                return;
            }
            
            Gizmo.Position = Container.GetCenterOfSelected() ?? RulerSystem.RulerStartPositionModification.GetOnePointStartPos();
            // Clearing the offset here stops a stale one from being restored on a later call
            // without a hit.
            ResetGizmoOffset();
        }

        void SaveGizmoOffset()
        {
            var lastInteractedEntity = SceneBuilder.Instance.TreeModel.LastInteracted;
            if (lastInteractedEntity.HasValue 
                && Container.TryGetCenterAndDeltaFromSelected(lastInteractedEntity.Value, out var entityCenter, out var entityDelta))
            {
                gizmoOffsetTarget = lastInteractedEntity.Value;
                // MultiplyVector with the inverse delta drops translation and undoes rotation or
                // scale. With a pure translation delta, the stored offset is simply GizmoPosition
                // - entityCenter.
                gizmoOffset = entityDelta.inverse.MultiplyVector(GizmoPosition - entityCenter);
            }
            else
            {
                ResetGizmoOffset();
            }
        }

        bool TryRestoreGizmoOffset(out Vector3 restoredPosition)
        {
            restoredPosition = default;
            if (gizmoOffset == null)
                return false;

            var lastInteractedEntity = SceneBuilder.Instance.TreeModel.LastInteracted;
            // A saved offset is only valid for the entity it was recorded against.
            if (!lastInteractedEntity.HasValue || !gizmoOffsetTarget.Equals(lastInteractedEntity.Value))
                return false;
            
            if (Container.TryGetCenterAndDeltaFromSelected(lastInteractedEntity.Value, out var entityCenter, out var entityCurrentDelta))
            {
                // Applies the entity's current rotation or scale to the stored offset, so the
                // gizmo turns with the entity.
                restoredPosition = entityCenter + entityCurrentDelta.MultiplyVector(gizmoOffset.Value);
                return true;
            }

            return false;
        }

        void ResetGizmoOffset()
        {
            gizmoOffsetTarget = default;
            gizmoOffset = null;
        }
    }
}
