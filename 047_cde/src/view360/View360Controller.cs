/*
 * Forwards 360-view requests to a camera controller. StartDrawing puts the source texture on the
 * cube's material and points the camera at a render target, and StopDrawing clears both and
 * disables the controller. The other methods pass rotation, field-of-view, reset and ray queries
 * straight through.
 */
using UnityEngine;

namespace view360
{
    public class View360Controller : MonoBehaviour
    {
        [SerializeField] private CameraController cameraController;
        [SerializeField] private MeshRenderer cubeMesh;

        public void StartDrawing(Texture sourceTexture, RenderTexture targetTexture)
        {
            // sharedMaterial is the material asset itself, so the texture change shows on every
            // renderer using that material, not only this cube.
            cubeMesh.sharedMaterial.mainTexture = sourceTexture;

            cameraController.SetCameraTargetTexture(targetTexture);
            cameraController.enabled = true;
        }

        public void StopDrawing()
        {
            cubeMesh.sharedMaterial.mainTexture = null;

            cameraController.SetCameraTargetTexture(null);
            cameraController.enabled = false;
        }

        public void ModifyRotation(Vector2 rotationDelta)
        {
            cameraController.ModifyRotation(rotationDelta);
        }

        public void ModifyFieldOfView(float fovDelta)
        {
            cameraController.ModifyFieldOfView(fovDelta);
        }

        public void ResetCamera()
        {
            cameraController.ResetRotationAndFov();
        }

        public Ray ScreenPointToRay(Vector3 point)
        {
            return cameraController.ScreenPointToRay(point);
        }
    }
}
