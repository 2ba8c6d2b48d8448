/*
 * Draws transform annotations for objects being moved and rotated. For each annotation, a dashed
 * axis-by-axis path with distance labels shows the translation, and two angle sectors show the
 * rotation, split into a twist about the up axis and the remaining swing. TestFitAnnotations hands
 * out Annotation objects from a pool and tracks the ones in use, so RefreshRender can update the
 * labels of every active annotation against a camera. Each Annotation owns one Movement and one
 * Rotation and feeds them the translation and rotation that TestFitAxes extracts from a delta
 * matrix. Callers get an annotation, call Show when the delta changes, set IsVisible, and hand it
 * back with ReturnToParent; Clear disposes everything at once.
 */
using System;
using System.Collections.Generic;
using RulerSystem;
using UnityEngine;
using UnityEngine.Pool;
using vim;
using Vector3 = UnityEngine.Vector3;
using Color = UnityEngine.Color;

namespace TestFit
{

    public sealed class TestFitAnnotations : MonoBehaviour
    {
        [SerializeField] TestFitAxes axes;
        [SerializeField] RulerView viewPrefab;
        [SerializeField] TestFitLabel rulerLabelPrefab;
        [SerializeField] TestFitSector sectorPrefab;
        [SerializeField] RulerView.Handle.Strategy handleStrategy;

        /// <summary>
        /// Read by every Annotation at Show time. When true, lines and sectors use their per-axis
        /// colors even for groups that are not selected.
        /// </summary>
        [NonSerialized] public bool AlwaysUseAxisColor;
        /// <summary>
        /// Read at Show time. When set, the label of an axis being dragged on a selected annotation
        /// is placed near the end point instead of at the middle of its line.
        /// </summary>
        [NonSerialized] public bool MoveActiveLabelToGizmo;

        /// <summary>
        /// Pooled annotations keep their ruler views, labels and sectors alive between uses.
        /// Releasing only hides them; they are disposed when the pool destroys them or on Clear.
        /// </summary>
        private ObjectPool<Annotation> annotationPool;
        /// <summary>
        /// Annotations currently handed out. Only these are refreshed by RefreshRender and disposed
        /// directly by Clear.
        /// </summary>
        private HashSet<Annotation> activeAnnotations;

        private void Awake()
        {
            // Collection checks are off, so the pool does not catch an annotation released twice;
            // each GetAnnotation should be matched by one ReturnToParent. There is no get action,
            // so RefreshRender skips a fresh or reused annotation until the caller sets IsVisible
            // to true.
            annotationPool = new ObjectPool<Annotation>(
                createFunc: () => new Annotation(this),
                actionOnRelease: annotation => annotation.IsVisible = false,
                actionOnDestroy: annotation => annotation.Dispose(),
                collectionCheck: false,
                defaultCapacity: 4);
            activeAnnotations = new HashSet<Annotation>(4);
        }

        /// <summary>
        /// Unity does not run constructors on a MonoBehaviour that is added as a component. Fields
        /// set here stay unset on scene instances. Objects built this way get no Awake from the
        /// engine, so it is called here.
        /// </summary>
        public TestFitAnnotations(RulerView viewPrefab, RulerView.Handle.Strategy handleStrategy, TestFitLabel rulerLabelPrefab, TestFitAxes axes, TestFitSector sectorPrefab)
        {
            this.viewPrefab = viewPrefab;
            this.handleStrategy = handleStrategy;
            this.rulerLabelPrefab = rulerLabelPrefab;
            this.axes = axes;
            this.sectorPrefab = sectorPrefab;
            Awake();
        }

        /// <summary>
        /// Label positions stored by Show take effect only when this runs, so call it with the
        /// rendering camera after showing or moving annotations.
        /// </summary>
        public void RefreshRender(Camera cam)
        {
            foreach (Annotation annotation in activeAnnotations)
            {
                annotation.RefreshRender(cam);
            }
        }

        /// <summary>
        /// Pool Get either reuses a released annotation or builds a new one, with a fresh ruler
        /// view, labels and sectors.
        /// </summary>
        public Annotation GetAnnotation()
        {
            Annotation annotation = annotationPool.Get();
            activeAnnotations.Add(annotation);
            return annotation;
        }

        /// <summary>
        /// Active annotations are disposed directly instead of being released, then pool.Clear
        /// disposes the idle ones through actionOnDestroy. Afterwards no view objects remain, later
        /// GetAnnotation calls build new annotations, and references still held by callers point at
        /// disposed annotations.
        /// </summary>
        public void Clear()
        {
            foreach (Annotation annotation in activeAnnotations)
            {
                annotation.Dispose();
            }
            activeAnnotations.Clear();
            annotationPool.Clear();
        }

        /// <summary>
        /// Removing from the active set before Release keeps RefreshRender and Clear away from an
        /// annotation that now sits hidden in the pool.
        /// </summary>
        private void RecycleAnnotation(Annotation annotation)
        {
            activeAnnotations.Remove(annotation);
            annotationPool.Release(annotation);
        }

        /// <summary>
        /// One translation-and-rotation readout, obtained from GetAnnotation and returned with
        /// ReturnToParent.
        /// </summary>
        public sealed class Annotation
        {
            private readonly TestFitAnnotations parent;
            private readonly Movement movement;
            private readonly Rotation rotation;
            private bool isVisible;

            /// <summary>
            /// Write-only. The stored flag also gates RefreshRender, so hidden annotations do no
            /// per-camera label work.
            /// </summary>
            public bool IsVisible
            {
                set
                {
                    isVisible = value;
                    movement.IsVisible = isVisible;
                    rotation.IsVisible = isVisible;
                }
            }

            public Annotation(TestFitAnnotations parent)
            {
                this.parent = parent;
                movement = new Movement(this.parent.viewPrefab, this.parent.handleStrategy, this.parent.rulerLabelPrefab);
                rotation = new Rotation(this.parent.axes, this.parent.sectorPrefab);
            }

            /// <summary>
            /// The movement path starts at center plus offset, and the rotation sectors are placed
            /// at the end of that path, so the angle readout sits where the object ends up after
            /// translating. Example: center (0,0,0), offset (0,1,0) and movement delta (2,0,0) put
            /// the path from (0,1,0) to (2,1,0), with the sectors at (2,1,0).
            /// </summary>
            public void Show(in Vector3 center, in Vector3 offset, in Matrix4x4 delta, Color32 groupColor, bool isSelected)
            {
                Vector3 movementDelta = parent.axes.ExtractMovementDelta(delta, center);
                Quaternion rotationDelta = parent.axes.ExtractRotationDelta(delta);
                movement.Show(parent.axes, center + offset, movementDelta, groupColor, isSelected, parent.AlwaysUseAxisColor, parent.MoveActiveLabelToGizmo);
                rotation.Show(parent.axes, center + offset + movementDelta, rotationDelta, groupColor, isSelected, parent.AlwaysUseAxisColor);
            }

            public void RefreshRender(Camera cam)
            {
                if (!isVisible)
                {
                    return;
                }

                movement.RefreshRender(cam);
                rotation.RefreshRender(cam);
            }

            public void ReturnToParent()
            {
                parent.RecycleAnnotation(this);
            }

            /// <summary>
            /// Releases the ruler view, labels and sectors for good. It is used by Clear and by the
            /// pool's destroy action, and the annotation must not be shown again afterwards.
            /// </summary>
            public void Dispose()
            {
                movement.Dispose();
                rotation.Dispose();
            }
        }

        /// <summary>
        /// Translation readout. A ruler view is joined by up to three dashed segments, one per axis
        /// that moved, each with a distance label, running from the start point to the end point.
        /// </summary>
        private class Movement
        {
            /// <summary>
            /// Four handles serve three lines: handle i marks the start of line i, and the handle
            /// after the last shown line marks the end point.
            /// </summary>
            private readonly RulerView.Handle[] handles;
            private readonly RulerView.Line[] lines;
            private readonly TestFitLabel[] labels;
            
            private RulerView rulerView;

            public bool IsVisible
            {
                set => rulerView.IsVisible = value;
            }

            public Movement(RulerView viewPrefab, RulerView.Handle.Strategy handleStrategy, TestFitLabel labelPrefab)
            {
                handles = new RulerView.Handle[4];
                lines = new RulerView.Line[3];
                labels = new TestFitLabel[3];

                rulerView = viewPrefab.Spawn();

                for (int i = 0; i < 3; i++)
                {
                    handles[i] = handleStrategy.CreateHandle();
                    lines[i] = new RulerView.Line(isDashed: true);
                    labels[i] = labelPrefab.Spawn(rulerView.transform);
                }
                // The fourth handle has no line of its own; it is used only as the end marker when
                // all three axes moved.
                handles[^1] = handleStrategy.CreateHandle();

                foreach (RulerView.Handle handle in handles)
                {
                    handle.HideColliders = true;
                }

                rulerView.Connect(handles, lines);
                rulerView.SetCustomInnerColor(Color.grey);
            }

            public void Show(TestFitAxes axes, in Vector3 startPosition, in Vector3 movementDelta, Color32 groupColor, bool isSelected, bool useAxisColor, bool moveDraggingLabel)
            {
                int nextLineIndex = 0;

                Vector3 currentPointPos = startPosition;
                Vector3 finalPointPos = startPosition + movementDelta;

                for (int axisIndex = 0; axisIndex < 3; axisIndex++)
                {
                    TestFitLabel label = labels[axisIndex];
                    ref TestFitAxes.Axis axis = ref axes[axisIndex];
                    float axisDelta = axis.ExtractAxisDelta(movementDelta);

                    // The test uses the absolute value, so a negative move along an axis is shown
                    // the same way as a positive one.
                    if (Mathf.Abs(axisDelta) < 0.0016404199f)
                    {
                        label.Hide();
                        continue;
                    }

                    Color32 color = useAxisColor || isSelected ? axis.Color : groupColor;
                    Vector3 previousPointPos = currentPointPos;
                    currentPointPos += axisDelta * axis.Direction;

                    RulerView.Line line = lines[nextLineIndex];
                    RulerView.Handle handle = handles[nextLineIndex];
                    nextLineIndex++;

                    handle.Show(previousPointPos);
                    line.ShowPoints(previousPointPos, currentPointPos);
                    line.CustomColor = color;

                    // Formats the signed axis delta with the shared unit converter.
                    string distanceText = UnitsConverter.FormatLengthToString(axisDelta);

                    // If selected dragging show label inside gizmo
                    if (moveDraggingLabel && isSelected && axis.IsDragging)
                    {
                        // The label is pushed out from the end point along this axis by an amount
                        // that CalculateGizmoFloatScale gives for that point and camera, with base
                        // size 4.
                        var camera = aux.UnityHelpersShared.Camera3d;
                        Vector3 point = finalPointPos +
                                        aux.CameraScaler.CalculateGizmoFloatScale(finalPointPos, camera, 4f) 
                                        * axis.Direction;
                        label.Show(distanceText, point, axis.Direction, color);
                    }

                    else label.Show(distanceText, line, color);
                }
                // nextLineIndex now equals the number of shown segments, which is also the index
                // of the end handle.
                FinishMovementShow(nextLineIndex, finalPointPos, groupColor);
            }

            public void RefreshRender(Camera cam)
            {
                foreach (TestFitLabel label in labels)
                {
                    label.RefreshRender(cam);
                }
            }

            /// <summary>
            /// With lastLineIndex 0, when nothing moved, handle 0 alone marks the end point, and
            /// all lines and handles 1 to 3 are hidden. The ruler view is recolored and refreshed
            /// only after every handle and line is set, so the refresh sees the final layout.
            /// </summary>
            private void FinishMovementShow(int lastLineIndex, in Vector3 finalPointPos, Color32 groupColor)
            {
                handles[lastLineIndex].Show(finalPointPos);
                for (int i = lastLineIndex; i < 3; i++)
                {
                    lines[i].Hide();
                    handles[i + 1].Hide();
                }
                rulerView.BaseColor = groupColor;
                rulerView.Refresh();
                rulerView.RefreshGizmoSize();
            }

            /// <summary>
            /// Labels are recycled and cleared from the array, then the ruler view is cleaned up
            /// and recycled; the Movement cannot be shown afterwards.
            /// </summary>
            public void Dispose()
            {
                for (int i = 0; i < labels.Length; i++)
                {
                    labels[i].Recycle(true);
                    labels[i] = null;
                }

                rulerView.Cleanup();
                rulerView.Recycle(false);
                rulerView = null;
            }
        }

        /// <summary>
        /// Rotation readout. It splits the rotation delta into a twist about the up axis and the
        /// remaining swing, and draws each as an angle sector under one container placed at the
        /// given position.
        /// </summary>
        private class Rotation
        {
            /// <summary>
            /// Angles at or below this size, in the degrees that ToAngleAxis returns, hide their
            /// sector. A swing at or below it also makes the twist start from the up axis's
            /// perpendicular.
            /// </summary>
            private const float AngleEpsilon = 0.0001f;

            private readonly Transform sectorContainer;
            private readonly Sector[] sectors;
            private Sector TwistSector => sectors[0];
            private Sector SwingSector => sectors[1];

            public bool IsVisible
            {
                set
                {
                    foreach (Sector sector in sectors)
                    {
                        sector.View.IsVisible = value;
                    }
                }
            }

            public Rotation(TestFitAxes axes, TestFitSector sectorPrefab)
            {
                // A new scene object holds both sectors, so setting its position in Show moves
                // them together; Dispose destroys it.
                sectorContainer = new GameObject("Sector container").transform;

                // Index 0 is the twist sector in blue and index 1 the swing sector in red,
                // matching TwistSector and SwingSector.
                sectors = new[]
                {
                    new Sector(sectorPrefab.Spawn(sectorContainer), Color.blue),
                    new Sector(sectorPrefab.Spawn(sectorContainer), Color.red),
                };
            }

            public void Show(TestFitAxes axes, in Vector3 position, in Quaternion rotationDelta, Color32 groupColor, bool isSelected, bool useAxisColor)
            {
                sectorContainer.position = position;

                // Only the text color follows selection; the sector fill color is fixed in the
                // Sector constructor.
                foreach (Sector sector in sectors)
                {
                    Color32 color = isSelected || useAxisColor ? sector.Color : groupColor;
                    sector.View.SetTextColor(color);
                }

                ref TestFitAxes.Axis axis = ref axes.Up;
                // Decompose yields rotationDelta = swing * twist, with the twist about the up
                // axis.
                Decompose(rotationDelta, axis, out Quaternion twist, out Quaternion swing);
                twist.ToAngleAxis(out float twistAngle, out Vector3 twistAxis);
                swing.ToAngleAxis(out float swingAngle, out Vector3 swingAxis);

                // The swing sector starts perpendicular to both the up axis and the swing axis.
                Vector3 swingDirection = Vector3.Cross(axis, swingAxis);
                // The twist sector's start direction is the swing start direction rotated back by
                // the twist. With no meaningful swing there is no swing direction, so the axis's
                // perpendicular is used instead.
                Vector3 twistDirection = swingAngle > AngleEpsilon ? Quaternion.Inverse(twist) * swingDirection :axis.Perpendicular;

                // ToAngleAxis gives angles from 0 to 360, and DeltaAngle maps them to -180..180 so
                // small turns in the negative sense read as small negative angles. Example: 350
                // becomes -10.
                twistAngle = Mathf.DeltaAngle(0f, twistAngle);
                swingAngle = Mathf.DeltaAngle(0f, swingAngle);

                TwistSector.ShowAngle(twistAxis, twistAngle, twistDirection);
                SwingSector.ShowAngle(swingAxis, swingAngle, swingDirection);
            }

            public void RefreshRender(Camera cam)
            {
                foreach (Sector sector in sectors)
                {
                    sector.View.RefreshRender(cam);
                }
            }

            /// <summary>
            /// Sectors are recycled and replaced by default values, then the container is
            /// destroyed; the Rotation cannot be shown afterwards.
            /// </summary>
            public void Dispose()
            {
                for (int i = 0; i < sectors.Length; i++)
                {
                    sectors[i].View.Recycle(true);
                    sectors[i] = default;
                }

                Destroy(sectorContainer.gameObject);
            }

            /// <summary>
            /// Swing-twist split. The quaternion's vector part projected onto direction, combined
            /// with the original w and normalized, is the twist about that direction, and removing
            /// it on the right leaves the swing. Example: for a pure turn about direction, the
            /// projection keeps the whole vector part, so the twist equals the input and the swing
            /// is identity.
            /// </summary>
            private static void Decompose(Quaternion quaternion, Vector3 direction, out Quaternion twist, out Quaternion swing)
            {
                Vector3 p = Vector3.Project(new Vector3(quaternion.x, quaternion.y, quaternion.z), direction);
                twist = new Quaternion(p.x, p.y, p.z, quaternion.w).normalized;
                swing = quaternion * Quaternion.Inverse(twist);
            }
            
            private readonly struct Sector
            {
                public readonly TestFitSector View;
                public readonly Color32 Color;
                
                public Sector(TestFitSector view, Color32 color)
                {
                    View = view;
                    Color = color;
                    View.SetSectorColor(Color);
                }

                /// <summary>
                /// An angle with magnitude at or below AngleEpsilon hides the view instead of
                /// drawing a near-empty sector.
                /// </summary>
                public void ShowAngle(in Vector3 axis, float angle, in Vector3 startDirection)
                {
                    if (Mathf.Abs(angle) > AngleEpsilon)
                    {
                        View.ShowAngle(axis, angle, startDirection);
                    }
                    else
                    {
                        View.Hide();
                    }
                }
            }
        }
    }
}
