/*
 * Copies the position and rotation of the gaze transform each frame; with none set, or a destroyed
 * one, the pointer stays where it is.
 */
using UnityEngine;

public sealed class VRPointer : MonoBehaviour
{
    private Transform _currentProxy;

    private void Update()
    {
        if (!_currentProxy)
        {
            return;
        }

        var proxyTransform = _currentProxy.transform;
        transform.position = proxyTransform.position;
        transform.rotation = proxyTransform.rotation;
    }

    public void SetGazeTransform(Transform gazePointer)
    {
        _currentProxy = gazePointer;
    }
}
