// Written from its callers: an issue bubble drawn over a sheet (Issue2DBase; IssueCluster re-parents pooled ones by their container).
using UnityEngine;

public interface ISheetBubble
{
    bool IsSmall { get; }
    Transform containerTransform { get; }
    void SetScale(float scale);
    void SetIsIDVisible(bool value);
    void SetPosition2D(Vector2 pos);
    void SetMarkerID(long ID);
    bool IsClicked(Vector2 pos);
    void EnsureParentIs(Transform targetParent);
    void CallRecycle(bool changeParent);
}
