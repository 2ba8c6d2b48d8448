/*
 * A transform gizmo built from child Control components, each tied by index to one axis of a
 * TestFitAxes. Init must run before use: it hands the axes to every control, rotates the root to
 * face them, re-rotates it whenever they change, and sets the starting colors. The caller polls
 * TryMove each frame. It starts a drag when the mouse button goes down over a control while no UI
 * element is hovered. While the button is held it turns mouse rays into a delta through the active
 * control, and it ends the drag on release. RefreshRender rescales the container for the camera
 * and lets each control update its own look.
 */
using UnityEngine;

namespace TestFit
{
    /// <summary>
    /// Custom implementation of Gizmo for TestFitScene
    /// </summary>
    public sealed class TestFitGizmo : MonoBehaviour
    {
        /// <summary>
        /// Rotated to match the axes; its position is exposed as Position.
        /// </summary>
        [SerializeField] private Transform root;
        /// <summary>
        /// Only this transform is rescaled by RefreshRender, so root's own scale is left alone.
        /// </summary>
        [SerializeField] private Transform container;
        [Range(0.001f,   10)]
        [SerializeField] private float gizmoSize = 2;
        [SerializeField] private Control[] controls;
        [SerializeField] private Color activeAxisColor = Color.yellow;
        [SerializeField] private Color nonActiveAxisColor = Color.gray;
        /// <summary>
        /// Mouse button index passed to Input.GetMouseButton and GetMouseButtonDown.
        /// </summary>
        [SerializeField] private int mouseBtn;
        /// <summary>
        /// Supplies the nearest hit for the mouse ray; which control was hit is decided afterwards
        /// from that hit.
        /// </summary>
        [SerializeField] private aux.LayerRaycasterObjectProvider raycaster;

        public Vector3 Position
        {
            get => root.position;
            set => root.position = value;
        }

        /// <summary>
        /// The backing field starts false, so TryMove does nothing until IsVisible is set to true.
        /// Setting it forwards the value to every control.
        /// </summary>
        public bool IsVisible
        {
            get => isVisible;
            set
            {
                isVisible = value;
                foreach (var control in controls)
                    control.IsVisible = isVisible;
            }
        }

        /// <summary>
        /// A drag is in progress exactly when activeControl is non-null; StartDrag and FinishDrag
        /// are the only places that set it.
        /// </summary>
        public bool IsDragging => activeControl != null;
        public string ActiveControlName => IsDragging ? activeControl.ControlName : null;
        
        private bool isVisible;
        private Control activeControl;

        /// <summary>
        /// Moves every child renderer, inactive ones included, to the tools sorting layer at order
        /// -7. The pooled list goes back to the pool when the using scope ends.
        /// </summary>
        private void Awake()
        {
            using var temp = UnityEngine.Pool.ListPool<Renderer>.Get(out var renderers);
            GetComponentsInChildren(true, renderers);

            foreach (var renderer in renderers)
            {
                renderer.sortingLayerID = (int)aux.SortingLayersHelper.ToolsLayer;
                renderer.sortingOrder = -7;
            }
        }

        public void Init(TestFitAxes axes)
        {
            foreach (var control in controls)
                control.Init(axes);

            // The rotation is re-applied on each axes change, then applied once now so the root
            // matches the current axes straight away.
            axes.OnAxesChanged += () => TakeDirectionFromAxes(axes);
            TakeDirectionFromAxes(axes);

            RefreshControlColors();
        }

        private void TakeDirectionFromAxes(TestFitAxes axes)
        {
            root.rotation = Quaternion.LookRotation(axes.Forward, axes.Up);
        }

        /// <summary>
        /// Returns true on every frame of a drag and on the frame it ends. Example: press over a
        /// control gives justStarted = true, a zero delta and true; holding gives a delta and true;
        /// release gives justFinished = true, a zero delta and true; the next frame gives false. A
        /// press that misses every control returns false.
        /// </summary>
        public bool TryMove(out Vector3 delta, out bool justStarted, out bool justFinished)
        {
            delta = default;
            justStarted = false;
            justFinished = false;

            if (aux.UnityHelpersShared.Camera3d == null)
            {
                Debug.LogWarning($"There's no camera to drag");
                return false;
            }

            if (!isVisible)
                return false;

            if (IsDragging)
            {
                if (Input.GetMouseButton(mouseBtn))
                    ProcessDrag(out delta);
                else
                {
                    FinishDrag();
                    justFinished = true;
                }
            }
            else if (Input.GetMouseButtonDown(mouseBtn) && IsAbleToRaycast())
            {
                StartDrag();
                // StartDrag leaves activeControl null when no control is under the mouse, so
                // justStarted is only true if a control was actually picked up.
                justStarted = IsDragging;
            }

            return justFinished || IsDragging;
        }

        public void RefreshRender(Camera cam)
        {
            // The scale comes from the root position, the camera and gizmoSize, and is recomputed
            // on every call.
            container.localScale = aux.CameraScaler.CalculateGizmoScale(root.position, cam, gizmoSize, true);
            foreach (var control in controls)
            {
                control.RefreshRender(cam);
            }
        }

        /// <summary>
        /// Returns false while the platform reports any UI element hovered, so clicks on UI do not
        /// start a drag.
        /// </summary>
        private static bool IsAbleToRaycast()
        {
            return !aux.SingletonShared<IPlatformSpecific>.Instance.IsAnyElementHovered;
        }

        private void StartDrag()
        {
            // activeControl is written by the out parameter; on a miss it is reset to null
            // explicitly.
            if (TryGetControlUnderMouse(out var ray, out activeControl))
                activeControl.StartDrag(ray);
            else
                activeControl = null;

            RefreshControlColors();
        }

        private void ProcessDrag(out Vector3 delta)
        {
            var ray = aux.UnityHelpersShared.GetRayFromMouse();
            // Only reached while activeControl is non-null; the delta's meaning (move or rotation)
            // depends on the control type.
            delta = activeControl.CalculateDragDelta(ray);
        }

        /// <summary>
        /// Ends a drag without setting TryMove's justFinished flag; does nothing when no drag is in
        /// progress.
        /// </summary>
        public void ForceFinishDrag()
        {
            if (activeControl != null)
            {
                FinishDrag();
            }
        }

        private void FinishDrag()
        {
            activeControl.FinishDrag();
            activeControl = null;

            RefreshControlColors();
        }

        public bool IsUnderMouse()
        {
            return TryGetControlUnderMouse(out _, out _);
        }

        /// <summary>
        /// The ray is always filled, even when the result is false. A hit on a collider that
        /// belongs to no control also yields false.
        /// </summary>
        public bool TryGetControlUnderMouse(out Ray ray, out Control hitControl)
        {
            ray = aux.UnityHelpersShared.GetRayFromMouse();
            hitControl = null;

            return
                raycaster.TryGetNearestHitToRay(ray, out var hit)
                && TryGetControlFromHit(hit, out hitControl);
        }

        /// <summary>
        /// The first control in array order whose CheckHit accepts the hit wins.
        /// </summary>
        private bool TryGetControlFromHit(in RaycastHit hit, out Control hitControl)
        {
            foreach (var control in controls)
            {
                if (control.CheckHit(hit))
                {
                    hitControl = control;
                    return true;
                }
            }

            hitControl = null;
            return false;
        }

        /// <summary>
        /// With no control active, each control shows its axis color. Otherwise active controls get
        /// activeAxisColor and the rest get nonActiveAxisColor. Because IsActive also checks the
        /// linked axis's drag flag, a plane drag that flags the other two axes lights up their
        /// controls too.
        /// </summary>
        private void RefreshControlColors()
        {
            bool isAnyActive = false;
            foreach (var control in controls)
                isAnyActive |= control.IsActive;

            foreach (var control in controls)
            {
                Color32 color = 
                    !isAnyActive ? control.LinkedAxis.Color :
                    control.IsActive ? activeAxisColor :
                    nonActiveAxisColor;
                control.SetColor(color);
            }
        }

        /// <summary>
        /// Unity editor callback that fills the references from this object and its children.
        /// </summary>
        private void Reset()
        {
            root = GetComponent<Transform>();
            controls = GetComponentsInChildren<Control>();
            raycaster = GetComponent<aux.LayerRaycasterObjectProvider>();
        }

        /// <summary>
        /// Base for a single gizmo part. Init must run before LinkedAxis is read, because it sets
        /// Axes and sets AxisIndex from the serialized direction.
        /// </summary>
        public abstract class Control : MonoBehaviour
        {
            [SerializeField] private TestFitAxes.AxisDirection direction;
            
            protected int AxisIndex;
            protected TestFitAxes Axes;
            
            protected bool IsDragging;

            public abstract string ControlName { get; }
            public abstract bool IsVisible { set; }
            /// <summary>
            /// Returned by reference, so writing LinkedAxis.IsDragging changes the axis held inside
            /// Axes rather than a copy.
            /// </summary>
            public ref TestFitAxes.Axis LinkedAxis => ref Axes[AxisIndex];
            /// <summary>
            /// True while this control drags or while anything else has flagged its axis as
            /// dragging.
            /// </summary>
            public virtual bool IsActive => IsDragging || LinkedAxis.IsDragging;

            public virtual void Init(TestFitAxes axes)
            {
                Axes = axes;
                AxisIndex = (int)direction;
            }

            public virtual void StartDrag(in Ray ray)
            {
                IsDragging = true;
            }

            public virtual void FinishDrag()
            {
                IsDragging = false;
            }

            public virtual void RefreshRender(Camera cam)
            {
                
            }

            public abstract bool CheckHit(RaycastHit hit);
           
            public abstract Vector3 CalculateDragDelta(in Ray ray);

            public abstract void SetColor(Color32 color);

            /// <summary>
            /// The rented array can be longer than vertexCount, so only the first vertCont entries
            /// are filled and passed to SetColors before the array goes back to the pool.
            /// </summary>
            protected static void SetMeshColor(Mesh mesh, Color32 color)
            {
                var colorsArrayPool = System.Buffers.ArrayPool<Color32>.Shared;
                var vertCont = mesh.vertexCount;
                var colors =  colorsArrayPool.Rent(vertCont);

                for (var i = 0; i < vertCont; i++) colors[i] = color;

                mesh.SetColors(colors, 0, vertCont);

                colorsArrayPool.Return(colors);
            }
        }

        /// <summary>
        /// Identifies hits by the collider's instance id, cached in Init. Hiding the control
        /// disables the collider so it cannot be hit, and Position follows the collider's
        /// transform.
        /// </summary>
        public abstract class SingleColliderControl : Control
        {
            [SerializeField] private Collider collider;

            private Transform root;
            private int colliderId;

            public override bool IsVisible
            {
                set => collider.enabled = value;
            }

            protected Vector3 Position => root.position;

            public override void Init(TestFitAxes axes)
            {
                base.Init(axes);
                
                root = collider.GetComponent<Transform>();
                colliderId = collider.GetInstanceID();
            }

            public override bool CheckHit(RaycastHit hit)
            {
                return hit.colliderInstanceID == colliderId;
            }

            private void Reset()
            {
                collider = GetComponent<Collider>();
            }
        }

        public abstract class SingleRendererColliderControl : SingleColliderControl
        {
            /// <summary>
            /// Hidden through forceRenderingOff, so the renderer component stays enabled.
            /// </summary>
            [SerializeField] private new Renderer renderer;
            
            protected Mesh Mesh;

            public override bool IsVisible
            {
                set
                {
                    base.IsVisible = value;
                    renderer.forceRenderingOff = !value;
                }
            }

            public override void Init(TestFitAxes axes)
            {
                base.Init(axes);

                // MeshFilter.mesh hands back the filter's own mesh instance, so color changes
                // affect only this control.
                Mesh = renderer.GetComponent<MeshFilter>().mesh;
            }

            public override void SetColor(Color32 color)
            {
                SetMeshColor(Mesh, color);
            }
        }
    }
}
