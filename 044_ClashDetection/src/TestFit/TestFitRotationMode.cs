using System.Collections.Generic;
using UnityEngine;
using static ralveto.Project.Props5;

namespace TestFit
{
    /// <summary>
    /// Placing the gizmo and rotate the objects.
    /// </summary>
    public sealed class TestFitRotationMode : TestFitScreen.Mode
    {
        Vector3? pivot;
        
        //--- Mode overrides --------------------------------------------------------------------------------------------

        protected override void Activate()
        {
            // The pivot is fixed when the mode starts or the entities change, so consecutive
            // rotation steps all turn about the same centre.
            RefreshPivot();
        }

        public override void Prepare(IReadOnlyList<EntityID> entities)
        {
            base.Prepare(entities);
            RefreshPivot();
        }

        protected override void ApplyDelta(in Vector3 delta)
        {
            // With no selected centre there is no pivot, and rotation input is ignored.
            if (pivot.HasValue)
                Container.RotateSelected(delta, pivot.Value);
        }
        
        //--- Public methods --------------------------------------------------------------------------------------------

        /// <summary>
        /// Place the gizmo in the given point.
        /// </summary>
        /// <param name="hit">The point hit by the windows mouse position.</param>
        public override void PlaceGizmo(Hit3D hit)
        {
            // The hit point is ignored; in this mode the gizmo always sits on the pivot.
            if(pivot != null)
                Gizmo.Position = pivot.Value;
        }

        void RefreshPivot()
        {
            pivot = Container.GetCenterOfSelected();
        }
    }
}
