/*
 * Provides a one-handle ruler that marks a point in the scene and reports its height. The strategy
 * holds the serialized handle look and creates Instance objects. Each Instance places its handle
 * at a start position on first show. After that it moves the handle to wherever a drag or
 * double-click ray hits a polygon, snapping to a nearby triangle corner. Reported values are the
 * handle position converted from viewer to world coordinates.
 */
using System;
using aux;
using UnityEngine;

namespace RulerSystem {
    [Serializable]
    public sealed class ElevationRulerStrategy : RulerStrategy {
        private const float CeilSlopeThreshold = -0.1f;

        [SerializeField] private RulerView.Handle.Strategy handleStrategy;

        public static readonly Type InstanceType = typeof(Instance);
        public override string AnalyticName => "Elevation";
        public override bool IsClickOnlyStrategy => false;

        public override Type GetInstanceType() => InstanceType;
        public override IInstance GetInstance() => GetSpecificInstance();
        
        public Instance GetSpecificInstance() => new Instance(this);

        /// <summary>
        /// Casts the ray against scene polygons and returns either the hit point or the hit
        /// triangle's closest corner, when that corner is near enough. When nothing is hit it
        /// returns false, a zero result and a downward gizmo.
        /// </summary>
        private static bool GetNearestPosition(in Ray ray, out Vector3 result, out bool snapped, out Vector3 gizmoForward) {
            var ignoreTransparentOnClick = SettingsServiceBase.ignoreTransparentOnClick;
            if (Clicks3DHelperShared.RaycastPolygon(ray, ignoreTransparentOnClick, out var obj, out var aPos, out var bPos, out var cPos)) {
                var raycastHit = obj.Convert();
                var pos = aPos;
                var sqrDist = (raycastHit.point - aPos).sqrMagnitude;
                var current = (raycastHit.point - bPos).sqrMagnitude;

                if (current < sqrDist) {
                    sqrDist = current;
                    pos = bPos;
                }

                current = (raycastHit.point - cPos).sqrMagnitude;

                if (current < sqrDist) {
                    sqrDist = current;
                    pos = cPos;
                }

                // The snap tolerance grows with hit distance. At a distance of 10 the squared
                // corner distance must be at most 0.13, so a corner about 0.36 away still snaps.
                snapped = sqrDist <= raycastHit.distance * 0.013f;
                result = snapped ? pos : raycastHit.point;
                // A floor with normal up gives dot 1 and a downward gizmo. A ceiling with normal
                // down gives dot -1, which is below CeilSlopeThreshold, so the gizmo points up.
                gizmoForward = Vector3.Dot(raycastHit.normal, Vector3.up) > CeilSlopeThreshold ? Vector3.down : Vector3.up;
                return true;
            }

            snapped = false;
            result = Vector3.zero;
            gizmoForward = Vector3.down;
            return false;
        }

        #region SpecificInstance
        public sealed class Instance : BaseInstance<ElevationRulerStrategy> {
            public override string LocalizedName => UserText.GetLocalizedString("Elevation");

            public Instance(ElevationRulerStrategy strategy) : base(strategy) { }

            protected override RulerView.Handle[] BuildHandles() {
                return new[] {new RulerView.Handle(Strategy.handleStrategy)};
            }

            protected override RulerView.Line[] BuildLines() => Array.Empty<RulerView.Line>();

            protected override void FirstShow(SavedPosition? startPosition) {
                // Only the first point of a saved position is used. Without one, the shared
                // one-point start position is taken, and the handle initially faces down.
                var startPos = startPosition?.First ?? RulerStartPositionModification.GetOnePointStartPos();
                var direction = Vector3.down;
                SetPoint(in startPos, in direction);
            }

            /// <summary>
            /// Clicks are not consumed; the handle moves only through dragging or double-clicking.
            /// </summary>
            public override bool HandleClick(in Ray ray) => false;

            public override void HandleDragStopped(in Ray ray) { }

            public override void HandleDoubleClick(in Ray ray, GameObject rulerObject) {
                TryDragHandle(in ray, HandleType.First);
            }

            /// <summary>
            /// A ray that misses every polygon leaves the handle where it was and reports false.
            /// The snapped flag is not used here.
            /// </summary>
            public override bool TryDragHandle(in Ray ray, HandleType currentHandle) {
                var hasResult = GetNearestPosition(in ray, out var position, out var snapped, out var direction);

                if (!hasResult) return false;

                SetPoint(in position, in direction);
                return true;
            }

            private void SetPoint(in Vector3 position, in Vector3 direction) {
                using var editor = GetEditor();
                editor.FirstHandle.Show(in position, in direction);
                editor.SetVisible(true);
            }

            /// <summary>
            /// The label shows only the world y component of the handle position, placed at the
            /// handle.
            /// </summary>
            public override bool TryGetTextResult(out Vector3 textPosition, out string resultText) {
                textPosition = FirstHandlePos;
                resultText = UnitsConverter.FormatLengthToString(CalculateValue().y);
                return true;
            }

            public override bool TryGetDelta(out string x, out string y, out string z) {
                var delta = vim.Vector3d.ConvertToNavis(CalculateValue());
                x = UnitsConverter.FormatLengthToString(delta.x);
                y = UnitsConverter.FormatLengthToString(delta.y);
                z = UnitsConverter.FormatLengthToString(delta.z);
                return true;
            }

            /// <summary>
            /// Falls back to the raw viewer position when there is no SceneBuilder instance.
            /// </summary>
            private vim.Vector3d CalculateValue() {
                var pointInViewer = FirstHandlePos.ToVimVector3d();
                return SceneBuilder.Instance?.project.bind3D.ConvertViewerToWorld(pointInViewer) ?? pointInViewer;
            }
        }
        #endregion
    }
}
