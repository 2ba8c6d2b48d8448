/*
 * Implements a two-point ruler with three sub-modes. Regular measures straight between the
 * endpoints. Perpendicular and parallel measure against a cached surface normal and show extra
 * middle handles and dashed guide lines. The strategy object holds the handle appearances and the
 * static vector math, while each Instance holds the state of one session. Input comes in through
 * TryDragHandle, HandleDragStopped, HandleClick and HandleDoubleClick; the paths that change
 * geometry finish in SetCommonPoints or SetMiddlePoints, which rebuild the handles and lines
 * inside one editor scope and cache the normal.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using aux;
using UnityEngine;
using UnityEngine.Pool;

namespace RulerSystem
{
    public sealed class StandardRulerStrategy : RulerStrategy
    {
        /// <summary>
        /// REGULAR measures endpoint to endpoint; the other two need a normal and are entered
        /// through SwitchToNextMode, a Ctrl-click or a middle-handle drag.
        /// </summary>
        public enum SubMode
        {
            REGULAR,
            PERPENDICULAR,
            PARALLEL
        }
        
        public override string AnalyticName => "Points";
        public override bool IsClickOnlyStrategy => false;

        /// <summary>
        /// Endpoint appearance while a drag is in progress; RefreshEndpointStrategies applies it
        /// only to the endpoint moved last.
        /// </summary>
        [SerializeField] private RulerView.Handle.Strategy endpointDragStrategy;
        [SerializeField] private RulerView.Handle.Strategy endpointNoDragStrategy;
        [SerializeField] private RulerView.Handle.Strategy midpointStrategy;

        public static readonly Type InstanceType = typeof(Instance);

        public override Type GetInstanceType()
        {
            return InstanceType;
        }

        public override IInstance GetInstance()
        {
            return GetSpecificInstance();
        }

        public Instance GetSpecificInstance()
        {
            return new Instance(this);
        }

        #region Calculations
        
        /// <summary>
        /// This uses the same helper as the perpendicular case with the arguments swapped. With
        /// fromFirst, the result lies on second's normal line at first's height, so a main line
        /// from first runs across the normal. With the numbers from bCalculatePerpendicularPoint it
        /// gives (3,0,0) and a length of 3.
        /// </summary>
        private static (Vector3 projectedSecond, Vector3 direction) CalculateParallelPoint(in Vector3 first, in Vector3 second, in Vector3 normalizedDirection, bool fromFirst)
        {
            return fromFirst
                ? bCalculatePerpendicularPoint(second, first, normalizedDirection)
                : bCalculatePerpendicularPoint(first, second, normalizedDirection);
        }

        /// <summary>
        /// With fromFirst, the result lies on first's normal line at second's height, so a main
        /// line from first measures only the separation along the normal: 4 in the
        /// bCalculatePerpendicularPoint example.
        /// </summary>
        private static (Vector3 result, Vector3 direction) CalculatePerpendicularPoint(in Vector3 first, in Vector3 second, 
            in Vector3 normalizedDirection, bool fromFirst)
        {
            return fromFirst
                ? bCalculatePerpendicularPoint(first, second, normalizedDirection)
                : bCalculatePerpendicularPoint(second, first, normalizedDirection);
        }

        /// <summary>
        /// Moves first along the unit normal by the normal component of second minus first. For
        /// example, n=(0,1,0), first=(0,0,0) and second=(3,4,0) give a distance of 4, a result of
        /// (0,4,0) and a direction of (0,-1,0), pointing back toward first. A zero distance yields
        /// the normal itself, because Mathf.Sign(0) is 1.
        /// </summary>
        private static (Vector3 result, Vector3 direction) bCalculatePerpendicularPoint(in Vector3 first, in Vector3 second, 
            in Vector3 normalizedDirection)
        {
            var distance = Vector3.Dot(second - first, normalizedDirection);
            var result = first + normalizedDirection * distance;
            var direction = normalizedDirection * Mathf.Sign(-distance);
            return (result, direction);
        }

        /// <summary>
        /// Subtracts the signed distance along the plane normal; Plane normalizes its normal on
        /// construction, so the result lies on the plane.
        /// </summary>
        private static Vector3 ProjectPointToPlane(ref Plane plane, in Vector3 point)
        {
            return point - plane.normal * plane.GetDistanceToPoint(point);
        }

        #endregion
        
        public sealed class Instance : ModeInstance<StandardRulerStrategy, SubMode>
        {
            private bool isDragging;
            private RaycastSnapImprover sceneRaycastImprover;
            
            /// <summary>
            /// This flag also picks the endpoint the label follows, the endpoint that gets the drag
            /// appearance and, in SetCommonPoints calls that pass it, the endpoint the non-regular
            /// main line starts from.
            /// </summary>
            private bool lastInteractedWithFirstEndpoint; // tells whether first or second handle has been moved last
            /// <summary>
            /// Normal remembered by the non-regular modes; Prepare clears it, and FirstShow and
            /// SetPoints fall back to Vector3.up while it is null.
            /// </summary>
            private Vector3? lastNormalVector;
            /// <summary>
            /// World point where the distance label is shown instead of at an endpoint. A
            /// middle-handle drag sets it, an endpoint drag clears it, and AdjustCustomTextPos
            /// snaps it to the nearest visible handle.
            /// </summary>
            private Vector3? customTextPos;
            /// <summary>
            /// Text of the current snap target; it is put in front of the distance label and
            /// compared against new snaps to detect a change of grid intersection.
            /// </summary>
            private string snappedGridText;
            
            public override string LocalizedName => GetModeName(CurrentMode.Value);

            public bool HideMiddleHandlesInRegularMode { private get; set; }
            public bool IsMainLineDashed { private get; set; }
            public override SavedPosition? LastPosition
            {
                get
                {
                    var savedPos = base.LastPosition;
                    if (savedPos is not { } val)
                        return null;
                    // SwitchToNextMode passes this value back into FirstShow, which treats the
                    // last endpoint as the active one.
                    return lastInteractedWithFirstEndpoint ? savedPos : val.Inverted;
                }
            }

            public Instance(StandardRulerStrategy strategy) : base(strategy)
            {
            }

            protected override void Prepare()
            {
                base.Prepare();
                
                // The raycast helper is created once and reused across later sessions.
                sceneRaycastImprover ??= new RaycastSnapImprover();
                
                SetSnappedGrid(null);
                customTextPos = null;
                lastNormalVector = null;
                isDragging = false;
            }


            /// <summary>
            /// Endpoints start with the non-drag appearance; the two middle handles share one
            /// appearance.
            /// </summary>
            protected override RulerView.Handle[] BuildHandles()
            {
                return new[]
                {
                    new RulerView.Handle(Strategy.endpointNoDragStrategy), // first -> 0
                    new RulerView.Handle(Strategy.midpointStrategy), // MiddleHandle1 -> 1
                    new RulerView.Handle(Strategy.midpointStrategy), // MiddleHandle2 -> 2
                    new RulerView.Handle(Strategy.endpointNoDragStrategy) // last -> 3
                };
            }

            protected override RulerView.Line[] BuildLines()
            {
                return new[]
                {
                    new RulerView.Line(IsMainLineDashed), // main line -> 0
                    new RulerView.Line(true), // first -> 1
                    new RulerView.Line(true),  // last -> 2
                    new RulerView.Line(true) // third -> 3
                };
            }

            protected override void FirstShow(SavedPosition? startPosition)
            {
                var final = startPosition ??= RulerStartPositionModification.GetStartPos();
                    
                var first = final.First;
                var last = final.Last;
                
                var normal = lastNormalVector ?? Vector3.up;
                // The non-regular modes adjust the start points using the normal; regular mode
                // adjusts them without it.
                switch (CurrentMode.Value)
                {
                    case SubMode.REGULAR:
                        RulerStartPositionModification.AdjustStartPositions(ref first, ref last);
                        break;
                    case SubMode.PERPENDICULAR:
                    case SubMode.PARALLEL:
                        RulerStartPositionModification.AdjustStartPositions(ref first, ref last,  in normal);
                        break;
                }

                // The last endpoint becomes the active one, so the label, the drag appearance and
                // the non-regular main line start there.
                lastInteractedWithFirstEndpoint = false;
                SetCommonPoints(first, last, normal, lastInteractedWithFirstEndpoint);
            }

            public void SetPoints(in Vector3 first, in Vector3 second)
            {
                // showDistanceFromFirst is not passed, so the non-regular main line starts from
                // second whichever endpoint was moved last.
                SetCommonPoints(in first, in second, normal: lastNormalVector ?? Vector3.up);
            }

            public override bool TryDragHandle(in Ray ray, HandleType currentHandle)
            {
                // Set before dispatch, so this drag's layout uses the drag appearance and
                // ToggleHelper shows snap helpers.
                isDragging = true;
                switch (currentHandle)
                {
                    case HandleType.First:
                    case HandleType.Last:
                        DragCommonHandle(in ray, currentHandle == HandleType.First);
                        return true;
                    case HandleType.Middle:
                        DragMiddleHandle(in ray);
                        return true;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(currentHandle), currentHandle, null);
                }
            }

            public override void HandleDragStopped(in Ray ray)
            {
                // Clearing isDragging first lets the final rebuild restore the non-drag endpoint
                // appearance and pass false to HideOuterHandles.
                isDragging = false;
                SetSnappedGrid(null);
                HideHelper();
                var first = FirstHandlePos;
                var last = LastHandlePos;
                // Rebuilds from the current handle positions with the cached normal; a null cached
                // normal sends the non-regular modes to the default branch of SetCommonPoints.
                SetCommonPoints(in first, in last, lastNormalVector, lastInteractedWithFirstEndpoint);
            }

            public override void HandleDoubleClick(in Ray ray, GameObject rulerObject)
            {
                // A miss does nothing. A hit moves the endpoint that was not moved last and then
                // flips the flag, so repeated double-clicks alternate between the two endpoints.
                var hitData = sceneRaycastImprover.RaycastWithSnap(ray);
                if (hitData == null)
                    return;
                PositionPointAtPosition(firstPointMoved: !lastInteractedWithFirstEndpoint, hitData.Value);
                HideHelper();
            }

            public override bool HandleClick(in Ray ray)
            {
                // Returns false with no change unless left Control is held and the scene is hit.
                if (!Input.GetKey(KeyCode.LeftControl))
                    return false;

                var maskOnlyScene = Clicks3DHelperShared.maskOnlyScene;
                var farClipPlane = UnityHelpersShared.Camera3d.farClipPlane;
                var ignoreTransparentOnClick = SettingsServiceBase.ignoreTransparentOnClick;
                if (SceneBuilder.Instance.Raycast(ray, out var hitData, farClipPlane, maskOnlyScene, false,
                        ignoreTransparentOnClick) == false)
                    return false;

                var normal = hitData.normal;
                if (hitData.backface)
                {
                    // Backface hits have their normal negated.
                    normal = -normal;
                }

                // A normal only matters outside regular mode, so regular mode switches to
                // perpendicular before the points are rebuilt along the clicked normal.
                EnsureIsNotRegular();
                var first = FirstHandlePos;
                var last = LastHandlePos;
                SetCommonPoints(in first, in last, normal.normalized, lastInteractedWithFirstEndpoint);
                return true;
            }

            private void DragCommonHandle(in Ray ray, bool moveFirstPoint)
            {
                // Dragging an endpoint drops the custom label position, so the label returns to
                // the moved endpoint.
                customTextPos = null;
                var hitData = sceneRaycastImprover.RaycastWithSnap(ray);
                if (hitData != null)
                {
                    PositionPointAtPosition(firstPointMoved: moveFirstPoint, hitData.Value);
                    return;
                }
                
                // With no hit, the endpoint keeps its distance from the ray origin: an endpoint 5
                // units from the origin is placed 5 units along the new ray.
                PositionPointInEmptySpace(firstPoint: moveFirstPoint, in ray);
            }

            private void PositionPointInEmptySpace(bool firstPoint, in Ray data)
            {
                var distance = (data.origin - (firstPoint ? FirstHandlePos : LastHandlePos)).magnitude;
                var newPos = data.origin + data.direction * distance;
                // This hit has no normal and no snap, so during a drag ToggleHelper hides the
                // helper.
                PositionPointAtPosition(firstPointMoved: firstPoint, new RaycastSnapImprover.HitData(newPos, null, null));
            }
            
            private void PositionPointAtPosition(bool firstPointMoved, in RaycastSnapImprover.HitData hit)
            {
                lastInteractedWithFirstEndpoint = firstPointMoved;
                (Vector3 first, Vector3 last) positions;
                // The moved endpoint takes the hit point and the other endpoint keeps its
                // position.
                if (lastInteractedWithFirstEndpoint)
                    positions = (hit.result, LastHandlePos);
                else positions = (FirstHandlePos, hit.result);

                // Helpers are shown only during a drag, not when a double-click places a point.
                if (isDragging)
                {
                    ToggleHelper(hit);
                }
                SetCommonPoints(positions.first, positions.last, lastNormalVector, lastInteractedWithFirstEndpoint);
            }

            private void SetCommonPoints(in Vector3 first, in Vector3 second, Vector3? normal = null,
                bool showDistanceFromFirst = false)
            {
                using (var editor = GetEditor())
                {
                    editor.FirstHandle.Position = first;
                    editor.LastHandle.Position = second;
                    
                    editor.GetLine(2).Hide();
                    editor.GetLine(3).Hide();
                    
                    var middleHandle1 = editor.GetHandle(1);
                    var middleHandle2 = editor.GetHandle(2);
                    var middleLine = editor.GetLine(1);
                    var mainLine = editor.MainLine;
                    
                    switch (CurrentMode.Value)
                    {
                        case SubMode.REGULAR:
                            if (HideMiddleHandlesInRegularMode)
                            {
                                middleHandle1.Hide();
                                middleHandle2.Hide();
                            }
                            else
                            {
                                // Both middle handles share the midpoint, so (0,0,0) and (4,0,0)
                                // give (2,0,0), and they face opposite ways along the line.
                                var middlePoint = 0.5f * (first + second);
                                var forward = (second - first).normalized;
                                middleHandle1.Show(in middlePoint, forward, true);
                                middleHandle2.Show(in middlePoint, -forward, true);
                            }
                            
                            mainLine.ShowPoints(in first, in second);
                            middleLine.Hide();
                            break;
                        // These cases need a normal; without one, control falls to the default
                        // branch, which only logs and leaves the main line untouched.
                        case SubMode.PERPENDICULAR when normal.HasValue:
                        case SubMode.PARALLEL when normal.HasValue:
                            var val = normal.Value;
                            var result = CurrentMode.Value is SubMode.PERPENDICULAR
                                ? CalculatePerpendicularPoint(in first, in second, in val,
                                    fromFirst: showDistanceFromFirst).result
                                : CalculateParallelPoint(in first, in second, in val,
                                    fromFirst: showDistanceFromFirst).projectedSecond;
                            var lineStartPoint = showDistanceFromFirst ? first : second;
                            mainLine.ShowPoints(in lineStartPoint, in result);
                            
                            middleHandle1.Show(in result, direction: (lineStartPoint - result).normalized, true);
                            middleHandle2.Hide();
                            
                            var lastPoint = showDistanceFromFirst ? second : first;
                            middleLine.ShowPoints(in lastPoint, in result);
                            break;
                        default:
                            Debug.LogError("PERPENDICULAR and PARALLEL modes require normal!");
                            break;
                    }
                    
                    // Runs after the middle handles are shown or hidden, because it reads their
                    // visibility and positions.
                    AdjustCustomTextPos(in first, in second, middleHandle1: middleHandle1, middleHandle2: middleHandle2);
                    RefreshEndpointStrategies(editor.FirstHandle, editor.LastHandle);
                    editor.HideOuterHandles(isDragging);
                    
                    editor.SetVisible(true);
                    CacheNormal(normal);
                }
            }

            private void RefreshEndpointStrategies(RulerView.Handle firstHandle, RulerView.Handle secondHandle)
            {
                // Only the endpoint moved last changes appearance; the other endpoint keeps
                // whatever strategy it already had.
                var strategy = isDragging ? Strategy.endpointDragStrategy : Strategy.endpointNoDragStrategy;
                if (lastInteractedWithFirstEndpoint)
                {
                    firstHandle.SetHandleStrategy(strategy);
                }
                else
                {
                    secondHandle.SetHandleStrategy(strategy);
                }
            }

            /// <summary>
            /// Needs a real scene hit, and a miss leaves the ruler unchanged. The hit point becomes
            /// both the label anchor and the origin of the plane helper.
            /// </summary>
            private void DragMiddleHandle(in Ray ray)
            {
                var maskOnlyScene = Clicks3DHelperShared.maskOnlyScene;
                var farClipPlane = UnityHelpersShared.Camera3d.farClipPlane;
                var ignoreTransparentOnClick = SettingsServiceBase.ignoreTransparentOnClick;
                if (SceneBuilder.Instance.Raycast(ray, out var hitData, farClipPlane, maskOnlyScene, false,
                        ignoreTransparentOnClick) == false)
                    return;
                var normal = hitData.normal;
                if (hitData.backface)
                {
                    normal = -normal;
                }
                
                EnsureIsNotRegular();
                
                var hitPoint = hitData.point;
                customTextPos = hitPoint;
                ShowHelper(hitPoint, normal, RulerView.HelperType.Plane);
                SetMiddlePoints(hitPoint, normal.normalized);
            }

            /// <summary>
            /// Perpendicular mode projects the hit point onto the planes through each endpoint.
            /// Parallel mode projects both endpoints onto the plane through the hit point. For
            /// example, with n=(0,1,0), first=(0,0,0), last=(4,2,0) and hit=(1,5,1), perpendicular
            /// gives handles at (1,0,1) and (1,2,1), a main line of 2; parallel gives (0,5,0) and
            /// (4,5,0), a main line of 4.
            /// </summary>
            private void SetMiddlePoints(in Vector3 hitPoint, in Vector3 normal)
            {
                using (var editor = GetEditor())
                {
                    var first = editor.FirstHandle.Position;
                    var last = editor.LastHandle.Position;
                    var firstHandle = editor.GetHandle(1);
                    var lastHandle = editor.GetHandle(2);

                    Vector3 middleHandlePoint1, middleHandlePoint2;
                    switch (CurrentMode.Value)
                    {
                        case SubMode.PERPENDICULAR:
                            var plane1 = new Plane(normal, first);
                            var plane2 = new Plane(normal, last);
                            middleHandlePoint1 = ProjectPointToPlane(ref plane1, in hitPoint);
                            middleHandlePoint2 = ProjectPointToPlane(ref plane2, in hitPoint);
                            break;
                        case SubMode.PARALLEL:
                            var plane = new Plane(normal, hitPoint);
                            middleHandlePoint1 = ProjectPointToPlane(ref plane, in first);
                            middleHandlePoint2 = ProjectPointToPlane(ref plane, in last);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(CurrentMode.Value), CurrentMode.Value, null);
                    }
                    
                    
                    var middleHandle1Forward = (middleHandlePoint2 - middleHandlePoint1).normalized;
                    firstHandle.Show(in middleHandlePoint1, in middleHandle1Forward, true);
                    lastHandle.Show(in middleHandlePoint2, -middleHandle1Forward, true);
                    
                    var handle1Pos = firstHandle.Position;
                    var handle2Pos = lastHandle.Position;
                    editor.MainLine.ShowPoints(in handle1Pos, in handle2Pos);
                    // The endpoint that lies closer to its own middle handle, compared by squared
                    // distance, is marked as moved last.
                    lastInteractedWithFirstEndpoint = (first - handle1Pos).sqrMagnitude < (last - handle2Pos).sqrMagnitude;

                    editor.GetLine(1).ShowPoints(in first, handle1Pos, true);
                    editor.GetLine(2).ShowPoints(in last, handle2Pos, true);
                    var thirdLine = editor.GetLine(3);
                    var vec1 = handle1Pos - hitPoint;
                    var vec2 = handle2Pos - hitPoint;
                    // The third guide is drawn only in perpendicular mode when both handles lie on
                    // the same side of the hit point (dot product above 0.001). It joins the
                    // nearer handle to the hit point: in the example above, from (1,2,1) to
                    // (1,5,1).
                    if (CurrentMode.Value == SubMode.PERPENDICULAR && Vector3.Dot(vec1, vec2) > 0.001f)
                    {
                        var closerToHitPoint = vec1.sqrMagnitude > vec2.sqrMagnitude ? handle2Pos : handle1Pos;
                        thirdLine.ShowPoints(in closerToHitPoint, in hitPoint);
                    }
                    else
                    {
                        thirdLine.Hide();
                    }

                    AdjustCustomTextPos(in first, in last, firstHandle, lastHandle);
                    editor.HideOuterHandles(isDragging);
                    
                    editor.SetVisible(true);
                    CacheNormal(normal);
                }
            }

            /// <summary>
            /// Snap data takes priority over the surface normal. A line snap shows a line helper
            /// along its direction, any other snap shows a point helper, and without a snap a
            /// normal gives a plane helper; otherwise the helper is hidden.
            /// </summary>
            private void ToggleHelper(RaycastSnapImprover.HitData hit)
            {
                if (hit.snap is { } snapData)
                {
                    if (snapData.IsSnappedToLine)
                    {
                        ShowHelper(hit.result, snapData.snapLineDirectionNormalized!.Value, RulerView.HelperType.Line);
                    }
                    else
                    {
                        ShowHelper(hit.result, null, RulerView.HelperType.Point);
                    }
                    SetSnappedGrid(snapData);
                }
                else
                {
                    if (hit.normal is {} normal)
                    {
                        ShowHelper(hit.result, normal, RulerView.HelperType.Plane);
                    }
                    else
                    {
                        HideHelper();
                    }
                    SetSnappedGrid(null);
                }
            }

            private void SetSnappedGrid(SnappingTo3DHelper.SnapData? snapData)
            {
                if (snapData == null)
                {
                    snappedGridText = null;
                    return;
                }

                var text = snapData.Value.snapText;
                // Vibrates only when a non-empty grid-intersection text differs from the previous
                // one, so staying on one intersection across drag frames vibrates once.
                if (!string.IsNullOrEmpty(text) && 
                    snapData.Value.IsSnappedToGridIntersection && 
                    snappedGridText != text)
                    SingletonShared<IPlatformSpecific>.Instance.LightVibration();
                snappedGridText = text;
            }

            private void EnsureIsNotRegular()
            {
                if (CurrentMode.Value == SubMode.REGULAR)
                    CurrentMode.Value = SubMode.PERPENDICULAR;
            }

            private void CacheNormal(Vector3? normal)
            {
                // Ignores null and regular mode, so regular layouts never overwrite the normal
                // kept for the other modes.
                if (normal is not { } val) return;
                switch (CurrentMode.Value)
                {
                    case SubMode.PERPENDICULAR:
                    case SubMode.PARALLEL:
                        lastNormalVector = val;
                        break;
                }
            }
            
            /// <summary>
            /// Snaps the custom label position to the nearest of the endpoints and visible middle
            /// handles. With both middle handles hidden, the position is cleared so the label falls
            /// back to an endpoint.
            /// </summary>
            private void AdjustCustomTextPos(in Vector3 first, in Vector3 second, RulerView.Handle middleHandle1,
                RulerView.Handle middleHandle2)
            {
                if (customTextPos == null) return;
                
                if (middleHandle1.IsHidden && middleHandle2.IsHidden)
                {
                    customTextPos = null;
                    return;
                }
                
                // The pooled list goes back to the pool when the using scope ends.
                using var pointsPooled = CollectionPool<List<Vector3>, Vector3>.Get(out var points);

                points.Add(first);
                points.Add(second);
                if (!middleHandle1.IsHidden)
                    points.Add(middleHandle1.Position);
                if (!middleHandle2.IsHidden)
                    points.Add(middleHandle2.Position);

                Vector3? closestPoint = null;
                var minDistanceSqr = float.MaxValue;
                var pos = customTextPos.Value;
                
                foreach (var point in points)
                {
                    var sqrDistance = (pos - point).sqrMagnitude;
                    // Strict less-than keeps the earliest point on ties, so the first endpoint
                    // wins over the second.
                    if (sqrDistance < minDistanceSqr)
                    {
                        minDistanceSqr = sqrDistance;
                        closestPoint = point;
                    }
                }

                customTextPos = closestPoint;
            }

            public override bool TryGetTextResult(out Vector3 textPosition, out string resultText)
            {
                if (customTextPos.HasValue)
                {
                    textPosition = customTextPos.Value;
                }
                else
                {
                    // Without a custom position, the label follows the endpoint moved last.
                    textPosition = lastInteractedWithFirstEndpoint ? FirstHandlePos : LastHandlePos;
                }

                var distance = UnitsConverter.FormatLengthToString(MainLineDistance, true);
                // A snap text is placed before the distance inside a rich-text colour tag.
                resultText = string.IsNullOrEmpty(snappedGridText)
                    ? distance
                    : $"<color=#00E1FF>{snappedGridText}</color> {distance}";
                return true;
            }

            public override bool TryGetDelta(out string x, out string y, out string z)
            {
                // The delta goes through TypeHelperShared.ConvertToNative, and each axis is shown
                // as an absolute length, so the sign is dropped.
                var native = TypeHelperShared.ConvertToNative(MainLineDelta);
                x = UnitsConverter.FormatLengthToString(Mathf.Abs(native.x), true);
                y = UnitsConverter.FormatLengthToString(Mathf.Abs(native.y), true);
                z = UnitsConverter.FormatLengthToString(Mathf.Abs(native.z), true);
                return true;
            }

            public override void SwitchToNextMode()
            {
                // Cycles regular, perpendicular, parallel and back to regular.
                switch (CurrentMode.Value)
                {
                    case SubMode.REGULAR:
                        CurrentMode.Value = SubMode.PERPENDICULAR;
                        break;
                    case SubMode.PERPENDICULAR:
                        CurrentMode.Value = SubMode.PARALLEL;
                        break;
                    default:
                        CurrentMode.Value = SubMode.REGULAR;
                        break;
                }

                // Rebuilds the layout for the new mode from the saved position; without one it
                // logs an error and uses the current handles.
                if (LastPosition is { } val)
                {
                    FirstShow(val);
                }
                else
                {
                    Debug.LogError(
                        "Trying to SwitchToNextMode without LastPosition, it can lead to incorrect handle positions");
                    FirstShow((FirstHandlePos, LastHandlePos));
                }
            }

            public override string GetModeName(SubMode mode)
            {
                return mode switch
                {
                    SubMode.PERPENDICULAR => UserText.GetLocalizedString("Perpendicular"),
                    SubMode.PARALLEL => UserText.GetLocalizedString("Parallel"),
                    _ => UserText.GetLocalizedString("Regular")
                };
            }
        }
    }
}
