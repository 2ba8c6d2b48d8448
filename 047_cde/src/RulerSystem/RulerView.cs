/*
 * Builds and drives the scene views for a ruler. Connect turns a list of Handle and Line data
 * objects into instantiated views under root, wrapping each data object and its view in a
 * connection. Callers change the Handle and Line objects and then call Refresh, which pushes
 * positions, visibility and handle strategies into the views. LateUpdate rescales every view
 * against the 3D camera once per frame. Handles and line arrows share two colour blocks owned
 * here, while line colours follow BaseColor. A separate helper view shows guide lines or a plane
 * on request.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RulerSystem
{
    public sealed class RulerView : MonoBehaviour
    {
        /// <summary>
        /// Shared with the handle, line and helper views. Within a sorting layer a higher order
        /// draws on top, so the inner part draws over the outer part, which draws over the line.
        /// </summary>
        public const int LineSortingOrder = -7;
        public const int OuterSortingOrder = -6;
        public const int InnerSortingOrder = -5;

        [SerializeField]
        private Transform root;

        [SerializeField]
        private RulerHandleView handleViewPrefab;

        [SerializeField]
        private RulerLineView lineViewPrefab;

        [SerializeField]
        private RulerHelperView helperView;

        /// <summary>
        /// Holds only handles, in the order they were passed to Connect, so an index here is a
        /// handle's position in the ruler. The connections list holds those handles first, then all
        /// lines.
        /// </summary>
        private readonly List<ConnectedHandle> connectedHandles = new List<ConnectedHandle>(4);
        private readonly List<IConnection> connections = new List<IConnection>(8);

        private static readonly Color DefaultInnerColor = ColorsDef.FromInt(236, 207, 30);
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>
        /// Starts at the default inner colour and goes back to it on every Connect, which replaces
        /// any custom inner colour.
        /// </summary>
        private Color innerColor = DefaultInnerColor;
        private Color baseColor;

        private bool isVisible;

        private MaterialPropertyBlock InnerPropertyBlock => innerPropBlock ??(innerPropBlock = new MaterialPropertyBlock());
        private MaterialPropertyBlock OuterPropertyBlock => outerPropBlock ??(outerPropBlock = new MaterialPropertyBlock());

        private MaterialPropertyBlock? innerPropBlock;
        private MaterialPropertyBlock? outerPropBlock;

        public Color BaseColor
        {
            set
            {
                // Skips the work when the colour is unchanged. Otherwise it recolours the handles'
                // outer parts, which derive from the base colour, and every line.
                if (baseColor == value)
                {
                    return;
                }

                baseColor = value;

                RefreshHandleColors();

                SetLineColor(baseColor);
            }
        }

        /// <summary>
        /// The outer handle colour is derived from the base colour: darkened by 0.25 through
        /// Darker, then given alpha 0.5.
        /// </summary>
        private Color OuterHandleColor => aux.UnityHelpersShared.WithAlpha(aux.UnityHelpersShared.Darker(baseColor, 0.25f), 0.5f);

        public bool IsVisible { get => isVisible; set => root.gameObject.SetActive(isVisible = value); }

        /// <summary>
        /// Runs after the frame's Update calls, so the views are sized for the camera position of
        /// this frame.
        /// </summary>
        private void LateUpdate()
        {
            RefreshGizmoSize();
        }

        public void SetCustomInnerColor(in Color color)
        {
            innerColor = color;

            RefreshHandleColors();
        }

        public bool TryGetHandleByObject(GameObject pickedObject, out RulerStrategy.HandleType handle)
        {
            handle = RulerStrategy.HandleType.First;
            // With no match, handle keeps its First default and the method returns false. Callers
            // must check the result.
            if (pickedObject == null)
            {
                return false;
            }

            int i = -1;
            int count = connectedHandles.Count;
            for (int j = 0; j < count; j++)
            {
                if (connectedHandles[j].IsPickedObject(pickedObject))
                {
                    i = j;
                    break;
                }
            }

            if (i == -1)
            {
                return false;
            }

            // Index 0 is reported as First before the last index is tested, so a ruler with a
            // single handle yields First. With three handles, index 1 gives Middle and index 2
            // gives Last.
            if (i == 0)
            {
                handle = RulerStrategy.HandleType.First;
                return true;
            }

            handle = i == count - 1 ? RulerStrategy.HandleType.Last : RulerStrategy.HandleType.Middle;
            return true;
        }

        public void Connect(IReadOnlyList<Handle> handles, IReadOnlyList<Line> lines)
        {
            // Views from a previous Connect are destroyed first, so calling Connect again rebuilds
            // the ruler rather than adding to it.
            ClearConnections();

            // With no handles nothing is built, even if lines were passed, and the colours are not
            // applied.
            if (handles.Count < 1)
            {
                Debug.LogWarning("There are no any points to show!");
                return;
            }

            for (int i = 0, count = handles.Count; i < count; i++)
            {
                RulerHandleView view = UnityEngine.Object.Instantiate(handleViewPrefab, root);

                var connectedHandle = new ConnectedHandle(handles[i], view);

                connectedHandles.Add(connectedHandle);
                connections.Add(connectedHandle);
            }

            for (int i = 0, count = lines.Count; i < count; i++)
            {
                RulerLineView view = UnityEngine.Object.Instantiate(lineViewPrefab, root);

                connections.Add(new ConnectedLine(lines[i], view));
            }

            // Positions and visibility are set first, then both colour sets are applied to the
            // views just created.
            Refresh();

            this.innerColor = DefaultInnerColor;

            RefreshHandleColors();

            SetLineColor(baseColor);
        }

        public void Refresh()
        {
            foreach (var con in connections)
            {
                con.Refresh();
            }
        }

        public void RefreshGizmoSize()
        {
            // The helper and each connection are sized for the same 3D camera. The helper and line
            // views return early while hidden.
            Camera cam = aux.UnityHelpersShared.Camera3d;

            helperView.RefreshGizmoSize(cam);

            foreach (var handle in connections)
            {
                handle.RefreshGizmoSize(cam);
            }
        }

        public void ShowHelper(in Vector3 pos, in Vector3? direction, HelperType helperType)
        {
            helperView.Show(in pos, in direction, helperType);
        }

        public void HideHelper()
        {
            helperView.Hide();
        }

        /// <summary>
        /// Hides the helper and destroys every handle and line view. The Handle and Line data
        /// objects are left untouched.
        /// </summary>
        public void Cleanup()
        {
            HideHelper();
            ClearConnections();
        }

        private void RefreshHandleColors()
        {
            SetInnerOuterColors(innerColor, OuterHandleColor);
        }

        private void SetInnerOuterColors(in Color innerColor, in Color outerColor)
        {
            InnerPropertyBlock.SetColor(RulerView.ColorId, innerColor);
            OuterPropertyBlock.SetColor(RulerView.ColorId, outerColor);

            RefreshPropertyBlocks();
        }

        private void RefreshPropertyBlocks()
        {
            // Handles and lines receive the same two blocks. Lines use them to colour their arrow
            // heads.
            MaterialPropertyBlock innerBlock = InnerPropertyBlock;
            MaterialPropertyBlock outerBlock = OuterPropertyBlock;
            foreach (var handle in connections)
            {
                handle.ApplyInnerOuterPropertyBlocks(innerBlock, outerBlock);
            }
        }

        private void SetLineColor(in Color color)
        {
            foreach (var con in connections)
            {
                con.ApplyLineColor(color);
            }
        }

        /// <summary>
        /// Each view's GameObject is passed to Unity's Destroy. Both lists are then emptied so no
        /// destroyed view is refreshed again.
        /// </summary>
        private void ClearConnections()
        {
            foreach (var con in connections)
            {
                con.Destroy();
            }

            connectedHandles.Clear();
            connections.Clear();
        }

        /// <summary>
        /// Lets handles and lines sit in one list. Each connection carries out only the calls that
        /// apply to it.
        /// </summary>
        private interface IConnection
        {
            void ApplyInnerOuterPropertyBlocks(MaterialPropertyBlock innerBlock, MaterialPropertyBlock outerBlock);
            void ApplyLineColor(in Color color);
            void Refresh();
            void RefreshGizmoSize(Camera cam);
            void Destroy();
        }
        private class ConnectedHandle : IConnection
        {
            private readonly Handle handle;
            private readonly RulerHandleView handleView;

            public ConnectedHandle(Handle handle, RulerHandleView handleView)
            {
                this.handle = handle;
                this.handleView = handleView;
            }

            public bool IsPickedObject(GameObject pickedObject)
            {
                return handleView.IsPickedObject(pickedObject);
            }

            public void ApplyInnerOuterPropertyBlocks(MaterialPropertyBlock innerBlock, MaterialPropertyBlock outerBlock)
            {
                handleView.ApplyPropertyBlocks(innerBlock, outerBlock);
            }

            /// <summary>
            /// A hidden handle skips every other update, so its position and strategy are applied
            /// only once it is shown again.
            /// </summary>
            public void Refresh()
            {
                if (handle.IsHidden)
                {
                    handleView.IsVisible = false;
                    return;
                }

                // The strategy reaches the view only when it changed. Reading it clears the
                // pending flag, so the next Refresh does not apply it again.
                if (handle.TryGetChangedStrategy(out var strategy))
                {
                    handleView.SetHandleStrategy(strategy);
                }

                handleView.SetPoint(handle.Position, handle.Direction);
                handleView.ShowOuter = !handle.HideOuter;
                handleView.IsInteractable = !handle.HideColliders;
                handleView.IsVisible = true;
            }

            public void RefreshGizmoSize(Camera cam)
            {
                handleView.RefreshGizmoSize(cam);
            }

            public void Destroy()
            {
                UnityEngine.Object.Destroy(handleView.gameObject);
            }

            /// <summary>
            /// Handles have no line, so the line colour is ignored.
            /// </summary>
            void IConnection.ApplyLineColor(in Color color)
            {
            }
        }
        private class ConnectedLine : IConnection
        {
            private readonly Line line;
            private readonly RulerLineView lineView;

            public ConnectedLine(Line line, RulerLineView lineView)
            {
                this.line = line;
                this.lineView = lineView;
            }

            public void ApplyInnerOuterPropertyBlocks(MaterialPropertyBlock innerBlock, MaterialPropertyBlock outerBlock)
            {
                lineView.SetArrowPropertyBlocks(innerBlock, outerBlock);
            }
            public void ApplyLineColor(in Color color)
            {
                lineView.SetLineColor(color);
            }

            /// <summary>
            /// The dashed state is set before the geometry, and the custom colour is applied after
            /// it. A line without CustomColor keeps whatever colour it had before.
            /// </summary>
            public void Refresh()
            {
                if (line.IsHidden)
                {
                    lineView.IsVisible = false;
                    return;
                }

                lineView.IsDashedLine = line.IsDashed;
                if (line.IsDirection)
                {
                    // Only the normalized direction is passed on. The view draws its own fixed
                    // length, whatever the distance between the two points.
                    lineView.SetDirection(line.FirstPoint, line.Direction);
                }
                else
                {
                    lineView.SetPoints(line.FirstPoint, line.SecondPoint);
                }

                if (line.CustomColor is Color color)
                {
                    ApplyLineColor(color);
                }

                lineView.IsVisible = true;
            }

            public void RefreshGizmoSize(Camera cam)
            {
                lineView.RefreshGizmoSize(cam);
            }

            public void Destroy()
            {
                UnityEngine.Object.Destroy(lineView.gameObject);
            }
        }

        /// <summary>
        /// Plain data that a caller edits and RulerView reads on Refresh. It shows and hides the
        /// handle through IsHidden and tracks its strategy.
        /// </summary>
        public sealed class Handle
        {
            public Vector3 Position;
            public Vector3 Direction;
            public bool HideOuter;
            public bool HideColliders;
            public bool IsHidden;

            private Strategy strategy;
            /// <summary>
            /// Set when a different strategy arrives and cleared by TryGetChangedStrategy, so each
            /// change reaches the view once.
            /// </summary>
            private bool isDirty;

            public void SetHandleStrategy(Strategy strategy)
            {
                // Setting the same strategy again keeps a pending change that has not yet been
                // read.
                this.isDirty |= this.strategy != strategy;
                this.strategy = strategy;
            }

            public bool TryGetChangedStrategy(out Strategy strategy)
            {
                if (isDirty)
                {
                    strategy = this.strategy;
                    isDirty = false;
                    return true;
                }
                // Returns false with a null strategy when nothing changed since the last read.
                strategy = null;
                return false;
            }

            /// <summary>
            /// The stored strategy starts as null, so a non-null strategy passed here counts as
            /// changed and is applied on the first Refresh.
            /// </summary>
            public Handle(Strategy handleStrategy)
            {
                SetHandleStrategy(handleStrategy);
            }

            /// <summary>
            /// Without a direction, the handle faces Vector3.forward.
            /// </summary>
            public void Show(in Vector3 pos)
            {
                Show(pos, Vector3.forward);
            }

            public void Show(in Vector3 pos, in Vector3 direction, bool isVisible = true)
            {
                Position = pos;
                Direction = direction;
                IsHidden = !isVisible;
            }

            public void Hide()
            {
                IsHidden = true;
            }

            [Serializable]
            public sealed class Strategy
            {
                public Mesh mesh;
                public Vector3 offset;
                public Handle CreateHandle() => new Handle(this);
                public Vector3 meshScale = Vector3.one;
                public Vector3 innerObjScale = Vector3.one / 2;
                [Range(0.001f, 10f)]
                public float gizmoSize = 2f;
            }
        }
        /// <summary>
        /// Plain data for one ruler segment, read by RulerView on Refresh. Whether it is dashed is
        /// fixed when the line is constructed.
        /// </summary>
        public sealed class Line
        {
            public readonly bool IsDashed;
            public Vector3 FirstPoint;
            public Vector3 SecondPoint;
            public bool IsDirection;
            public bool IsHidden;
            public Color? CustomColor;

            /// <summary>
            /// Delta, Distance and Direction are derived from the two points on every read and
            /// never stored.
            /// </summary>
            public Vector3 Delta => SecondPoint - FirstPoint;
            public float Distance => Delta.magnitude;
            public Vector3 Direction => Delta.normalized;

            public Line(bool isDashed = false)
            {
                this.IsDashed = isDashed;
            }

            public void ShowPoints(in Vector3 first, in Vector3 second, bool isVisible = true)
            {
                FirstPoint = first;
                SecondPoint = second;
                IsDirection = false;
                IsHidden = !isVisible;
            }

            public void ShowDirection(in Vector3 pos, in Vector3 direction, bool isVisible = true)
            {
                FirstPoint = pos;
                // The direction is stored as the second point, so Direction returns it normalized.
                // For example, (0,0,5) from the origin gives Direction (0,0,1) and Distance 5.
                SecondPoint = pos + direction;
                IsDirection = true;
                IsHidden = !isVisible;
            }

            public void Hide()
            {
                IsHidden = true;
            }
        }
        /// <summary>
        /// Chooses which guide elements RulerHelperView shows, and whether it aligns root.right or
        /// root.forward with the direction.
        /// </summary>
        public enum HelperType
        {
            Line, Point, Plane
        }
    }
}
