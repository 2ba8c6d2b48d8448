/*
 * Rescales its object every frame so that it keeps a steady size on screen. OnEnable and
 * LateUpdate pass the object's position and the shared 3D camera to the static calculation. That
 * calculation takes the camera distance, or a distance derived from orthographic size, and turns
 * it into a uniform scale by square root or linearly.
 */
using UnityEngine;

namespace aux
{
    public sealed class CameraScaler : MonoBehaviour
    {
        /// <summary>
        /// An orthographic camera has no depth cue, so orthographicSize times this factor is used
        /// as the distance; an orthographic size of 4 counts as a distance of 7.
        /// </summary>
        public const float OrthoSizeToMagnitude = 1.75f;

        const float MinGizmoSize = 0.001f;
        const float DefaultGizmoSize = 2f;
        const float MaxGizmoSize = 10f;

        // just scale coeffs
        const float DivisionCoef = 10f;
        const float DivisionCoefLinear = 40f;

        [SerializeField] [Range(MinGizmoSize, MaxGizmoSize)]
        public float _gizmoSize = DefaultGizmoSize;

        [SerializeField]
        public bool linear;

        private void OnEnable()
        {
            RefreshScale();
        }

        private void LateUpdate()
        {
            // LateUpdate runs after every Update in the frame, so camera moves made there are
            // already included in the scale.
            RefreshScale();
        }

        private void RefreshScale()
        {
            transform.localScale = CalculateGizmoScale(transform.position, UnityHelpersShared.Camera3d, _gizmoSize, linear);
        }

        /// <summary>
        /// Calculate gizmo scale by camera position
        /// </summary>
        public static Vector3 CalculateGizmoScale(in Vector3 position, Camera camera, float gizmoSize, bool linearScale)
        {
            return CalculateGizmoFloatScale(position, camera, gizmoSize, linearScale) * Vector3.one;
        }

        public static float CalculateGizmoFloatScale(in Vector3 position, Camera camera, float gizmoSize, bool linearScale = false)
        {
            // Example: a perspective camera 50 units away with gizmoSize 2 gives sqrt(100)/10 =
            // 1.0, or 100/40 = 2.5 in linear mode.
            float magnitude = camera.orthographic
                ? OrthoSizeToMagnitude * camera.orthographicSize
                : (position - camera.transform.position).magnitude;
            return Calculate(magnitude, gizmoSize, linearScale);
        }

        /// <summary>
        /// Formula:
        /// SQRT( mag * gizmoScale) / 10
        /// </summary>
        private static float Calculate(float magnitude, float gizmoSize, bool linearScale)
        {
            // Scale in proportion to distance keeps apparent size constant under perspective,
            // while the square-root mode grows more slowly, so far objects still shrink somewhat
            // on screen.
            if (!linearScale)
                return Mathf.Sqrt(magnitude * gizmoSize) / DivisionCoef;

            return magnitude * gizmoSize / DivisionCoefLinear;
        }
    }
}
