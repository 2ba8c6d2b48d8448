/*
 * Places a VR canvas at a fixed distance along a given view ray and shows it only while the
 * camera-share state is SLAVE; outside VR it deactivates itself in Awake without subscribing.
 */
using amazon.lib.Notifier;
using aux;
using UnityEngine;

public class CameraShareSlaveVRCanvas : MonoBehaviour
{
  [SerializeField] private Canvas canvas;

  float reticleDist = 10;
  private Transform trns;
  /// <summary>
  /// Set only after subscribing, so OnDestroy detaches only when Awake subscribed.
  /// </summary>
  private bool subscribed;

  private void Awake()
  {
    if (!VRManagerShared.Active)
    {
      gameObject.SetActive(false);
      return;
    }

    // Subscribing to state changes
    NetworkControl.Instance.Client.CameraShare_LocalUser_State += HandleCameraShareStateChange;
    subscribed = true;

    trns = gameObject.transform;
  }

  private void OnDestroy()
  {
    if (subscribed)
    {
      NetworkControl.Instance.Client.CameraShare_LocalUser_State -= HandleCameraShareStateChange;
      subscribed = false;
    }
  }

  private void HandleCameraShareStateChange(NetworkUser.CameraShareState state)
  {
    ToggleActiveForCameraShare(state == NetworkUser.CameraShareState.SLAVE);
  }

  void ToggleActiveForCameraShare(bool active)
  {
    canvas.enabled = active;
  }
  

  public Vector3 UpdatePos(Vector3 position, Vector3 forward)
  {
    // Example: a position at the origin with forward (0,0,1) places the canvas at (0,0,10); LookAt
    // at a point one unit farther makes it face along forward. The new position is returned.
    trns.position = position + forward * reticleDist;
    trns.LookAt(position + forward * (reticleDist+ 1f));

    return trns.position;
  }
}
