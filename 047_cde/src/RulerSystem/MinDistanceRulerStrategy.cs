/*
 * Measures the shortest distance between two scene objects, picked with one click each. Each click
 * casts a ray into the scene and resolves the hit to a geometry entity. SetObjects stores it as
 * the first or second pick and updates the selection to match. When both picks are set,
 * StartCalculating starts a coroutine with them and clears both slots. The coroutine steps through
 * TrianglesHelper.MeasureDistance, reporting progress to the attached progress GUI and checking a
 * cancel flag each frame, then puts the two handles and the line on the closest points from the
 * last output. AttachProgressGui has to be called before activation, because Prepare only
 * subscribes to cancel events from a GUI that is already attached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using aux;
using vim;
using Vector3 = UnityEngine.Vector3;

namespace RulerSystem
{
    public sealed class MinDistanceRulerStrategy : RulerStrategy
    {
        /// <summary>
        /// Cached type of the nested Instance, returned by GetInstanceType.
        /// </summary>
        public static readonly Type InstanceType = typeof(Instance);
        /// <summary>
        /// One shared yield instruction, reused by every frame wait in CalculateDistanceCoroutine.
        /// </summary>
        private static readonly WaitForEndOfFrame WaitForEndOfFrame = new WaitForEndOfFrame();

        /// <summary>
        /// Assigned in the asset, and passed to both handles that BuildHandles creates.
        /// </summary>
        [SerializeField] private RulerView.Handle.Strategy handleStrategy;


        public override string AnalyticName => "Objects";
        /// <summary>
        /// Clicks are the only input this ruler uses: TryDragHandle always returns false and the
        /// drag and double-click handlers do nothing.
        /// </summary>
        public override bool IsClickOnlyStrategy => true;


        public override Type GetInstanceType()
        {
            return InstanceType;
        }

        public override IInstance GetInstance()
        {
            return GetSpecificInstance();
        }

        /// <summary>
        /// Each call creates a new Instance bound to this strategy. Nothing is cached.
        /// </summary>
        public Instance GetSpecificInstance()
        {
            return new Instance(this);
        }

        /// <summary>
        /// Returns null when there is no SceneBuilder, when the raycast misses, when CreateNN
        /// yields null, or when the hit object maps to an empty geometry entity. The ray length is
        /// the 3D camera's far clip plane, or 10000 when there is no 3D camera.
        /// </summary>
        private static MeasureObject GetGeometryEntityByRay(in Ray ray)
        {
            if (SceneBuilder.Instance == null)
            {
                return null;
            }

            var mask = Clicks3DHelperShared.maskOnlyScene;
            var maxDist = UnityHelpersShared.Camera3d?.farClipPlane ?? 10000f;
            var isIgnoreTransparent = SettingsServiceBase.ignoreTransparentOnClick;
            
            if (!SceneBuilder.Instance.Raycast(ray, out var rayHit, maxDist, mask, true, isIgnoreTransparent))
            {
                return null;
            }
            
            var obj = GeneralHelper.CreateNN(rayHit.obj as SceneBuilder.Obj);
            if (obj == null)
            {
                return null;
            }

            var entity = SceneBuilder.Instance.TreeModel.EntityIDbyObj(obj.Value.nn, SelectionResolver.SelectionResolutionType.Geometry);
            if (entity.IsEmpty)
            {
                return null;
            }

            return new MeasureObject(obj.Value, entity);
        }

        /// <summary>
        /// Clears the whole selection inside a CollectChangedVisualState scope. It does nothing
        /// when no SceneBuilder exists.
        /// </summary>
        private static void CleanSelection()
        {
            using (new SceneBuilder.CollectChangedVisualState(onlyBlockUpdateAndEvents: true))
            {
                var sceneBuilder = SceneBuilder.Instance;
                if (sceneBuilder == null)
                {
                    return;
                }
                sceneBuilder.TreeModel.UnSelectedAll();
            }
        }
        
        public sealed class Instance : BaseInstance<MinDistanceRulerStrategy>
        {
            /// <summary>
            /// Pending picks between clicks. At most one is set while waiting for the second click,
            /// and both are cleared as soon as a calculation starts.
            /// </summary>
            private MeasureObject firstObject;
            private MeasureObject secondObject;
            private IProgressGui progressGui;

            /// <summary>
            /// True from the start of the coroutine until it finishes or is cancelled. HandleClick
            /// ignores clicks while it is true.
            /// </summary>
            private bool isCalculating;
            /// <summary>
            /// Set by HandleCancelProgress, and read once per output inside the coroutine.
            /// </summary>
            private bool cancel;
            /// <summary>
            /// Controls whether TryGetTextResult and TryGetDelta report anything. It is reset on
            /// Prepare and set when a calculation ends.
            /// </summary>
            private bool hasResult;


            public override string LocalizedName => UserText.GetLocalizedString("Two objects minimal distance");


            public Instance(MinDistanceRulerStrategy strategy) : base(strategy)
            {
            }

            public void AttachProgressGui(IProgressGui progressGui)
            {
                this.progressGui = progressGui;
            }
            
            /// <summary>
            /// Runs inside Activate, so a GUI attached after activation is not subscribed until the
            /// next activation. Resetting the picks and the result here starts each activation from
            /// nothing selected.
            /// </summary>
            protected override void Prepare()
            {
                base.Prepare();
                
                if (progressGui != null)
                {
                    progressGui.OnCancelEvent += HandleCancelProgress;
                }
                else
                {
                    Debug.LogError("Progress GUI was not attached, use AttachProgressGui method");
                }
                
                firstObject = null;
                secondObject = null;
                hasResult = false;
            }

            /// <summary>
            /// Unsubscribes first, then sets cancel directly, so a running coroutine still stops at
            /// its next step. Selection is cleared and the picks are dropped.
            /// </summary>
            public override void Deactivate()
            {
                if (progressGui != null)
                {
                    progressGui.OnCancelEvent -= HandleCancelProgress;
                }
                
                base.Deactivate();
                HandleCancelProgress();
                CleanSelection();
                secondObject = null;
                firstObject = null;
            }

            /// <summary>
            /// Two handles mark the two closest points; BaseInstance uses the first and last of
            /// them.
            /// </summary>
            protected override RulerView.Handle[] BuildHandles()
            {
                return new[]
                {
                    new RulerView.Handle(Strategy.handleStrategy),
                    new RulerView.Handle(Strategy.handleStrategy)
                };
            }

            protected override RulerView.Line[] BuildLines()
            {
                return new[] { new RulerView.Line(false) };
            }
            
            /// <summary>
            /// Nothing is shown at activation; the view stays hidden until a calculation yields a
            /// result.
            /// </summary>
            protected override void FirstShow(SavedPosition? startPosition) { }
            
            public override void HandleDoubleClick(in Ray ray, GameObject rulerObject) { }
            public override bool TryDragHandle(in Ray ray, HandleType currentHandle) => false;

            public override void HandleDragStopped(in Ray ray) { }

            /// <summary>
            /// Returns false while a calculation is running. Otherwise it returns whether the click
            /// hit a measurable object.
            /// </summary>
            public override bool HandleClick(in Ray ray)
            {
                if (isCalculating)
                {
                    return false;
                }

                return StartCalculating(in ray);
            }
            
            /// <summary>
            /// Places the formatted distance at the last handle's position.
            /// </summary>
            public override bool TryGetTextResult(out Vector3 textPosition, out string resultText)
            {
                if (hasResult)
                {
                    resultText = UnitsConverter.FormatLengthToString(MainLineDistance, true);
                    textPosition = LastHandlePos;

                    return true;
                }

                textPosition = default;
                resultText = null;
                
                return false;
            }

            /// <summary>
            /// Converts the delta with ConvertToNative and shows absolute values, so the axis
            /// lengths do not depend on which object was picked first.
            /// </summary>
            public override bool TryGetDelta(out string x, out string y, out string z)
            {
                if (hasResult)
                {
                    var delta = MainLineDelta.ConvertToNative();
                                    
                    x = UnitsConverter.FormatLengthToString(Mathf.Abs(delta.x), true);
                    y = UnitsConverter.FormatLengthToString(Mathf.Abs(delta.y), true);
                    z = UnitsConverter.FormatLengthToString(Mathf.Abs(delta.z), true);
                    return true;
                }
                x = null;
                y = null;
                z = null;
                return false;
            }
            
            /// <summary>
            /// Picking and selection changes happen inside one visual-state scope. A click on the
            /// already picked object still returns true, even though SetObjects clears both picks.
            /// </summary>
            private bool StartCalculating(in Ray ray)
            {
                bool result;
                using (new SceneBuilder.CollectChangedVisualState(onlyBlockUpdateAndEvents: true))
                {
                    var measureObject = GetGeometryEntityByRay(in ray);
                    result = measureObject != null;
                    if (result)
                    {
                        SetObjects(measureObject, SceneBuilder.Instance?.TreeModel);
                    }
                }
                
                // Only true after a second, different object was picked. The slots are cleared
                // right away, so the next click starts a new pair.
                if (firstObject != null && secondObject != null)
                {
                    var first = GeneralHelper.CreateNN(firstObject).Value;
                    var second = GeneralHelper.CreateNN(secondObject).Value;
                    DelayedCallHost.RunCoroutine(CalculateDistanceCoroutine(first, second));
                    firstObject = null;
                    secondObject = null;
                }

                return result;
            }

            /// <summary>
            /// With no pick yet, the object becomes the first pick and replaces the selection. With
            /// one pick, clicking the same entity again clears both picks and the selection; a
            /// different entity is added to the selection and fills whichever slot is empty. With
            /// both picks set, an error is logged and both are reset without storing the new
            /// object.
            /// </summary>
            private void SetObjects(MeasureObject selectedObject, SceneBuilder.ITreeModel treeModel)
            {
                if (firstObject == null && secondObject == null)
                {
                    firstObject = selectedObject;
                    treeModel?.UnSelectedAll();
                    treeModel?.SetIsSelected(selectedObject.Entity, true);
                }
                else if (firstObject != null && secondObject != null)
                {
                    Debug.LogError("unexpected");
                    firstObject = null;
                    secondObject = null;
                }
                else
                {
                    // Exactly one slot is set in this branch, so the null-coalescing operator
                    // returns it.
                    var notNullObject = firstObject ?? secondObject;
                    if (notNullObject != null)
                    {
                        if (notNullObject.Entity.Equals(selectedObject.Entity))
                        {
                            firstObject = null;
                            secondObject = null;
                            treeModel?.UnSelectedAll();
                        }
                        else
                        {
                            treeModel?.SetIsSelected(selectedObject.Entity, true);
                            if (secondObject == null)
                            {
                                secondObject = selectedObject;
                            }
                            else
                            {
                                firstObject = selectedObject;
                            }
                        }
                    }
                    else
                    {
                        Debug.LogError("unexpected");
                    }
                }
            }

            /// <summary>
            /// Two frame waits come first. After that, each output from MeasureDistance costs one
            /// frame, and the cancel flag is checked after each wait. For example, outputs with
            /// progress 0.3, 0.7 and 1.0 take three frames, and only the last one's points are
            /// used.
            /// </summary>
            private IEnumerator CalculateDistanceCoroutine(NN<MeasureObject> first, NN<MeasureObject> second)
            {
                isCalculating = true;
                yield return WaitForEndOfFrame;
                yield return WaitForEndOfFrame;
                // Reset after the initial waits, so a cancel raised during those two frames is
                // discarded.
                cancel = false;
                progressGui?.SetProgress(0f);
                progressGui?.Show();
                var enumerable = TrianglesHelper.MeasureDistance(first, second);

                TrianglesHelper.TotalOutput lastOut = default;
                var foundValidSolution = false;
                
                foreach (var totalOutput in enumerable)
                {
                    yield return WaitForEndOfFrame;
                    if (cancel)
                    {
                        // On cancel, the selection is cleared, TrianglesHelper.Dispose is called
                        // and the GUI is hidden. The coroutine exits without touching the view or
                        // LastPosition.
                        CleanSelection();
                        TrianglesHelper.Dispose();
                        progressGui?.Hide();
                        isCalculating = false;
                        yield break;
                    }
                    
                    lastOut = totalOutput;
                    foundValidSolution = true;
                    
                    progressGui?.SetProgress(lastOut.progress);
                }

                // No output at all means no result: a warning is logged and the selection is
                // cleared.
                if (!foundValidSolution)
                {
                    Debug.LogWarning("Cannot measure distance. Most likely one of the object is Point Cloud");
                    SceneBuilder.Instance?.TreeModel.UnSelectedAll();
                }

                // Disposing the editor at the end saves LastPosition from the handle positions,
                // refreshes the view and raises OnChanged. This also happens when there is no
                // result.
                using var editor = GetEditor();
                hasResult = foundValidSolution;
                if (hasResult)
                {
                    editor.FirstHandle.Position = lastOut.minPoint1;
                    editor.LastHandle.Position = lastOut.minPoint2;
                    editor.MainLine.ShowPoints(lastOut.minPoint1, lastOut.minPoint2, true);
                }

                // The view is visible only when a distance was found.
                editor.SetVisible(isVisible: hasResult);

                progressGui?.Hide();
                isCalculating = false;
            }

            private void HandleCancelProgress()
            {
                cancel = true;
            }
        }
        
        /// <summary>
        /// Progress display the coroutine drives: Show, then repeated SetProgress with values from
        /// 0 upward, then Hide. OnCancelEvent stops a running calculation.
        /// </summary>
        public interface IProgressGui
        {
            event Action OnCancelEvent;
            void Show();
            void SetProgress(float progress);
            void Hide();
        }
    }
}
