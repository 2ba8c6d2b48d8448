/*
 * Places the label one unit above the point along the camera's up axis, facing away from the
 * camera.
 */
using aux;
using UnityEngine;

namespace RulerSystem
{
    public class RulerTextVR : RulerText
    {
        protected override void UpdatePos(Vector3 point)
        {
            var cameraTransform = UnityHelpersShared.Camera3d.transform;
            _rTransform.position = point + cameraTransform.up;
            _rTransform.forward = _rTransform.position - cameraTransform.position;
        }
    }
}
