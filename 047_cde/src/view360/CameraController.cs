/*
 * Drives a camera's pitch, yaw and field of view within serialized limits, and switches the camera
 * on and off with the component.
 */
using UnityEngine;

namespace view360
{
    public class CameraController : MonoBehaviour
    {
        [SerializeField] private Camera camera = null;
        [SerializeField] private float minimumVertAngle = -80f;
        [SerializeField] private float maximumVertAngle = 80f;
        [SerializeField] private float minimumFieldOfView = 20f;
        [SerializeField] private float maximumFieldOfView = 90f;
        private Vector2 rotation = Vector2.zero;

        private void Start() {
            // DeltaAngle maps the stored pitch into the range -180 to 180, so 350 becomes -10 and
            // the clamp in ModifyRotation works on it.
            rotation = transform.localEulerAngles;
            rotation.x = Mathf.DeltaAngle( 0f, rotation.x );
        }

        public void ModifyRotation( Vector2 rotationDelta ) {
            rotation += rotationDelta;
            // Only pitch is clamped and yaw accumulates without bound. Assigning the Vector2 sets
            // roll to zero.
            rotation.x = Mathf.Clamp( rotation.x, minimumVertAngle, maximumVertAngle );
            transform.localEulerAngles = rotation;
        }

        public void ModifyFieldOfView( float fovDelta ) {
            float fov = camera.fieldOfView + fovDelta;
            camera.fieldOfView = Mathf.Clamp( fov, minimumFieldOfView, maximumFieldOfView );
        }

        public void SetCameraTargetTexture( RenderTexture rt ) {
            camera.targetTexture = rt;
        }

        public void ResetRotationAndFov() {
            rotation = new Vector2( 0, 0 );
            transform.localEulerAngles = rotation;
            // Resetting uses the widest allowed field of view, which is 90 by default.
            camera.fieldOfView = maximumFieldOfView;
        }

        public Ray ScreenPointToRay( Vector3 point ) {
            return camera.ScreenPointToRay( point );
        }

        /// <summary>
        /// The camera follows the component's enabled state.
        /// </summary>
        private void OnEnable() {
            camera.enabled = true;
        }

        private void OnDisable() {
            camera.enabled = false;
        }
    }
}
