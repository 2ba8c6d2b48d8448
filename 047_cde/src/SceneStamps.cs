/*
 * Creates normal or clash stamp pins by passing the matching prefab and the shared container to
 * Markers2.CreateIssue.
 */
using UnityEngine;

public class SceneStamps : MonoBehaviour
{
    [SerializeField] Transform stampContainerTransform;
    [SerializeField] SceneStampGO stampPrefab;
    [SerializeField] SceneStampGO clashStampPrefab;

    public SceneStampGO CreateClashStamp()
    {
        return Markers2.CreateIssue(clashStampPrefab, stampContainerTransform);
    }

    public SceneStampGO CreateStamp()
    {
        return Markers2.CreateIssue(stampPrefab, stampContainerTransform);
    }
}
