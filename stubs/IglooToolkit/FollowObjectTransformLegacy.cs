// Stand-in for the Igloo Toolkit's FollowObjectTransformLegacy (the older follow script the -sublime
// portal rig is put on): each LateUpdate it copies the followed transform's position, rotation (all
// axes, or without the X tilt for YZ) and scale onto its own object, as far as its flags say.
using UnityEngine;

public class FollowObjectTransformLegacy : MonoBehaviour
{
    public enum RotationVector { XYZ, YZ }

    public Transform objectTransform;
    public bool followPosition, followRotation, followScale;
    public RotationVector rotationVector = RotationVector.XYZ;

    void LateUpdate()
    {
        if (objectTransform == null)
            return;
        if (followPosition)
            transform.position = objectTransform.position;
        if (followRotation)
        {
            var euler = objectTransform.eulerAngles;
            transform.eulerAngles = rotationVector == RotationVector.XYZ ? euler : new Vector3(0, euler.y, euler.z);
        }
        if (followScale)
            transform.localScale = objectTransform.localScale;
    }
}
