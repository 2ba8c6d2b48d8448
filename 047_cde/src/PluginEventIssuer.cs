using UnityEngine;

// Wrap vectorprocessor plugin into MonoBehaviour. Vectorprocessor is a static class,
// so can't trigger plugin eventloop directly
class PluginEventIssuer : MonoBehaviour
{
    public event System.Action OnLateUpdate;

    void LateUpdate() {
        // Runs every frame after all Update calls, with subscribers before the plugin event is
        // issued.
        OnLateUpdate?.Invoke();
        VectorDocumentProcessor.IssuePluginEvent();
    }
};
