/*
 * Provides a laser-range ruler. The user points at a surface, a second point is found by casting
 * from that spot along the surface normal, and the distance between the two points is reported.
 * Each Instance holds two handles and one line. Drags and double-clicks on empty space go through
 * DragByRay. When the normal cast hits something, it shows both handles and the line; otherwise it
 * shows only the first handle and a direction line. The hasResult field records which state is
 * shown, and text and delta results are given only in the two-point state.
 */
using System;
using aux;

using UnityEngine;
using UnityEngine.Events;

namespace RulerSystem {
    [Serializable]
    public sealed class LaserRulerStrategy : RulerStrategy {
        /// <summary>
        /// Distance the normal cast starts off the surface, so it does not hit the surface it
        /// leaves from.
        /// </summary>
        private const float IgnoreHitOffset = 0.01f;

        [SerializeField] private RulerView.Handle.Strategy handleStrategy;

        private static bool IgnoreTransparentOnClick => SettingsServiceBase.ignoreTransparentOnClick;

        public static readonly Type InstanceType = typeof(Instance);
        public override string AnalyticName => "Laser";
        public override bool IsClickOnlyStrategy => false;
        public override Type GetInstanceType() => InstanceType;
        public override IInstance GetInstance() => GetSpecificInstance();
        public Instance GetSpecificInstance() => new Instance(this);

        /// <summary>
        /// On a miss the returned point is one unit along the direction from the start, and false
        /// is returned.
        /// </summary>
        private static bool CalculateSecondPoint(in Vector3 startPoint, in Vector3 direction, out Vector3 hitPoint) {
            var hasResult = Clicks3DHelperShared.RaycastScene(new Ray(startPoint + direction * IgnoreHitOffset, direction), out var hit,
                IgnoreTransparentOnClick);

            hitPoint = hasResult ? hit.point : startPoint + direction;
            return hasResult;
        }

        #region SpecificInstance
        public sealed class Instance : BaseInstance<LaserRulerStrategy> {
            private bool hasResult = false;

            public override string LocalizedName => UserText.GetLocalizedString("Laser ranger");

            public Instance(LaserRulerStrategy strategy) : base(strategy) { }

            protected override RulerView.Handle[] BuildHandles() => new[] {
                new RulerView.Handle(Strategy.handleStrategy),
                new RulerView.Handle(Strategy.handleStrategy),
            };

            protected override RulerView.Line[] BuildLines() => new[] {new RulerView.Line()};

            protected override void FirstShow(SavedPosition? startPosition) {
                // Without a saved position, the shared two-point start position is used. Both
                // points then go through AdjustStartPositions before being shown.
                startPosition ??= RulerStartPositionModification.GetStartPos();
                var first = startPosition.Value.First;
                var last = startPosition.Value.Last;
                RulerStartPositionModification.AdjustStartPositions(ref first, ref last);
                SetTwoPoints(in first, in last);
            }

            public override bool HandleClick(in Ray ray) => false;

            public override void HandleDragStopped(in Ray ray) { }

            public override void HandleDoubleClick(in Ray ray, GameObject rulerObject) {
                // Double-clicks on a ruler object are ignored; only double-clicks elsewhere move
                // the ruler.
                if (rulerObject == null)
                    DragByRay(in ray);
            }

            public override bool TryDragHandle(in Ray ray, HandleType currentHandle) => DragByRay(in ray);

            private bool DragByRay(in Ray ray) {
                var hasResult = Clicks3DHelperShared.RaycastScene(ray, out var firstPoint, IgnoreTransparentOnClick);

                // Returns false when the camera ray misses or lands exactly on the current first
                // handle, which leaves the ruler unchanged.
                if (!hasResult || firstPoint.point.Equals(FirstHandlePos))
                    return false;

                var point = firstPoint.point;
                var normal = firstPoint.normal;
                // The hit normal serves as the laser direction, so the second point is the first
                // surface met straight out from the clicked face.
                var hasFinalHit = LaserRulerStrategy.CalculateSecondPoint(in point, in normal, out var lastPoint);
                
                if(hasFinalHit)
                    SetTwoPoints(firstPoint.point, lastPoint);
                else
                    SetOnePoint(in firstPoint);
                return true;
            }

            /// <summary>
            /// Clearing hasResult means no distance is reported while only the direction line is
            /// visible.
            /// </summary>
            private void SetOnePoint(in RaycastHit rayHit) {
                using (var editor = GetEditor()) {
                    editor.FirstHandle.Show(rayHit.point, rayHit.normal);
                    editor.LastHandle.Hide();
                    editor.MainLine.ShowDirection(rayHit.point, rayHit.normal);
                    editor.SetVisible(true);
                    hasResult = false;
                }
            }
            
            private void SetTwoPoints(in Vector3 first, in Vector3 second) {
                // The first handle faces the second, and the last handle faces back along the
                // negated direction.
                Vector3 direction = (second - first).normalized;

                using (var editor = GetEditor()) {
                    editor.FirstHandle.Show(in first, in direction);
                    editor.LastHandle.Show(in second, -direction);
                    editor.MainLine.ShowPoints(in first, in second);
                    editor.SetVisible(true);
                    hasResult = true;
                }
            }

            /// <summary>
            /// Reports the line length at the first handle only in the two-point state. Otherwise
            /// it gives null text and returns false.
            /// </summary>
            public override bool TryGetTextResult(out Vector3 textPosition, out string resultText) {
                if (hasResult) {
                    resultText = UnitsConverter.FormatLengthToString(MainLineDistance);
                    textPosition = FirstHandlePos;
                    return true;
                }

                textPosition = default;
                resultText = null;
                return false;
            }

            public override bool TryGetDelta(out string x, out string y, out string z) {
                if (hasResult) {
                    // Components are made non-negative, so each delta is a size along its axis
                    // whichever point has the larger coordinate.
                    var delta = MainLineDelta.ConvertToNative();
                    x = UnitsConverter.FormatLengthToString(Mathf.Abs(delta.x));
                    y = UnitsConverter.FormatLengthToString(Mathf.Abs(delta.y));
                    z = UnitsConverter.FormatLengthToString(Mathf.Abs(delta.z));
                    return true;
                }

                x = null;
                y = null;
                z = null;
                return false;
            }
        }
        #endregion
    }
}
