/*
 * Publishes the camera's world height every frame through an evented property whose comparer
 * treats heights within 0.01 of each other as equal, so smaller movements do not count as a change
 * of elevation.
 */
using System.Collections.Generic;
using UnityEngine;
using aux;

public class CameraPositionProvider : MonoBehaviour
{
    [SerializeField] private Transform cameraTransform;

    public static CameraPositionProvider Instance => Singleton<CameraPositionProvider>.Instance;

    private class FloatComparer : IEqualityComparer<float>
    {
        private readonly float epsilon;

        public FloatComparer(float epsilon)
        {
            this.epsilon = epsilon;
        }

        public bool Equals(float x, float y)
        {
            return Mathf.Abs(x - y) < epsilon;
        }

        public int GetHashCode(float value)
        {
            return value.GetHashCode();
        }
    }

    private readonly EventedProperty<float> elevation = new EventedProperty<float>(0, new FloatComparer(0.01f));
    public IGetEventedProperty<float> CameraElevation => elevation;

    private void Update()
    {
        // cameraTransform is a serialized field read every frame, so it must be assigned in the
        // inspector.
        elevation.Value = cameraTransform.position.y;
    }
}
