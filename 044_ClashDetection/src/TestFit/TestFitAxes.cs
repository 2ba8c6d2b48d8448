/*
 * Keeps a right, up and forward axis frame for a Unity component and turns drag transforms into
 * offsets along those axes. Awake resets the frame to forward -Z and up +Y.
 * SetCustomAxesFromNormal turns the whole frame so that the axis nearest a given normal, in either
 * sign, lines up with it. DecomposeMovementDelta applies a delta matrix to a center point and
 * projects the resulting move onto each axis.
 */
using System;
using UnityEngine;

namespace TestFit
{
    public sealed partial class TestFitAxes : MonoBehaviour
    {
        public struct Axis
        {
            public readonly Vector3 Direction, Perpendicular;
            public readonly Color32 Color;
            public bool IsDragging;
            
            public Axis(Vector3 direction, Vector3 perpendicular, Color32 color)
            {
                // Both vectors are normalized here so that the dot product in ExtractAxisDelta
                // gives the signed length along the axis.
                Direction = direction.normalized;
                Perpendicular = perpendicular.normalized;
                Color = color;
                IsDragging = false;
            }

            public Plane GetAxisPlane(Vector3 point = default)
            {
                return new Plane(Direction, point);
            }
            
            /// <summary>
            /// For example, direction (1,0,0) and delta (2,3,0) give 2, the part of the move along
            /// this axis.
            /// </summary>
            public float ExtractAxisDelta(in Vector3 movementDelta)
            {
                return Vector3.Dot(Direction, movementDelta);
            }
            
            public static implicit operator Vector3(Axis axis) => axis.Direction;
        }
        
        public enum AxisDirection
        {
            Right = 0,
            Up = 1,
            Forward = 2,
        }
        
        public const float Epsilon = 0.0016404199f;
        public const int Count = 3;
        
        /// <summary>
        /// Returns by ref because Axis is a struct: setting IsDragging on a copy would not change
        /// the stored element.
        /// </summary>
        public ref Axis this[AxisDirection axisDirection] => ref axes[(int)axisDirection];
        public ref Axis this[int index] => ref axes[index];

        public ref Axis Forward => ref axes[ForwardIndex];
        public ref Axis Up => ref axes[UpIndex];
        public ref Axis Right => ref axes[RightIndex];

        public bool HasDraggingAxis
        {
            get
            {
                for (var a = 0; a < Count; a++)
                    if (axes[a].IsDragging)
                        return true;

                return false;
            }
        }
        
        public bool IsUsingCustomAxis { get; private set; }
        
        public event Action OnAxesChanged;
        
        private const int ForwardIndex = 2;
        private const int UpIndex = 1;
        private const int RightIndex = 0;
        
        [SerializeField] private Color forwardColor, upColor, rightColor;
        
        private readonly Axis[] axes = new Axis[Count];
        
        private static readonly Vector3 DefaultForward = -Vector3.forward;
        private static readonly Vector3 DefaultUp = Vector3.up;

        private void Awake()
        {
            ResetAxes();
        }
        
        public void SetCustomAxesFromNormal(Vector3 normal)
        {
            var bestAngle = float.MaxValue;
            var bestAxis = Vector3.zero;

            // Each axis is tried in both signs, and a tie keeps the earlier candidate. For
            // example, with the default forward of -Z and a normal of +Z, the negated forward
            // gives an angle of 0 and becomes bestAxis.
            for (var a = 0; a < Count; a++)
            {
                var axis = axes[a].Direction;
                
                var positiveAngle = Vector3.Angle(axis, normal);
                if (positiveAngle < bestAngle)
                {
                    bestAngle = positiveAngle;
                    bestAxis = axis;
                }
                
                var negativeAngle = Vector3.Angle(-axis, normal);
                if (negativeAngle < bestAngle)
                {
                    bestAngle = negativeAngle;
                    bestAxis = -axis;
                }
            }
 
            // Leaves the axes unchanged when no candidate was picked.
            if(bestAxis.sqrMagnitude <= 0f)
            {
                Debug.LogError("Must not happen");
                return;
            }
            
            // Rotating forward and up by this one rotation moves the frame as a rigid whole, so
            // the chosen axis ends up matching the normal.
            var rotation = Quaternion.FromToRotation(bestAxis, normal);

            var forward = rotation * Forward.Direction;
            var up = rotation * Up.Direction;

            IsUsingCustomAxis = true;
            SetAxes(forward, up);
        }

        public void ResetAxes()
        {
            IsUsingCustomAxis = false;
            SetAxes(DefaultForward, DefaultUp);
        }

        public Vector3 ExtractMovementDelta(Matrix4x4 deltaMatrix, in Vector3 center)
        {
            // MultiplyPoint applies both rotation and translation. A pure translation of (1,0,0)
            // gives (1,0,0) for any center.
            return deltaMatrix.MultiplyPoint(center) - center;
        }

        public Quaternion ExtractRotationDelta(Matrix4x4 deltaMatrix)
        {
            return deltaMatrix.rotation;
        }

        public Vector3 DecomposeMovementDelta(in Matrix4x4 deltaMatrix, in Vector3 center)
        {
            var deltaPosition = ExtractMovementDelta(deltaMatrix, center);
            // The components come in Right, Up, Forward order, which matches AxisDirection indices
            // 0, 1 and 2.
            return new Vector3(Right.ExtractAxisDelta(deltaPosition),
                Up.ExtractAxisDelta(deltaPosition), Forward.ExtractAxisDelta(deltaPosition));
        }
    }
}
