/*
 * While penabled is set and a SceneBuilder instance exists, each frame sets a clipping plane
 * through this object's position with its up axis as the normal, then calls
 * DisableScreenshot.Call.
 */
using UnityEngine;

public class ManualClippingPlane : MonoBehaviour
{
    private void Start()
    {
        this.lastEnabled = this.penabled;
    }

    private void Update()
    {
        if (SceneBuilder.Instance == null)
        {
            return;
        }
        this.lastEnabled = this.penabled;
        if (this.penabled)
        {
            Vector3 up = base.gameObject.transform.up;
            // With up (0,1,0) at y 3, the offset is -3.
            SceneBuilder.Instance.SetClippingPlane(up, -Vector3.Dot(base.gameObject.transform.position, up), false);
            DisableScreenshot.Call();
        }
    }

    [SerializeField]
    private bool penabled;

    private bool lastEnabled;
}
