/*
 * Stamp-creation 3D view contract: an Update event, the stamp prefab, a Cancel button and a
 * visibility toggle.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public interface ICreateStampsMode3DView
{
    event Action Update;
    SceneStampPositioningGO StampPrefab { get; }
    Button Cancel { get; }
    void ToggleVisible(bool visible);
}
