/*
 * Base behaviour for a 2D issue bubble on a sheet: it places and scales a container RectTransform,
 * hit-tests screen clicks against a separate click area, reparents or recycles the container, and
 * sets the ID caption when those optional parts are assigned.
 */
using UnityEngine;

public abstract class Issue2DBase : MonoBehaviour, ISheetBubble {
  protected static readonly Color selectionColor = ColorsDef.HexToRGB(0x55FF);
  protected static readonly float backTransparency = 0.85f;

  [SerializeField] public UnityEngine.GameObject container;
  [SerializeField] protected UnityEngine.RectTransform containerRect;
  [SerializeField] protected UnityEngine.RectTransform clickArea;
  [SerializeField] IssueIdCaption textId;
  [SerializeField] UnityEngine.GameObject IdObject;

  public virtual bool IsSmall => false;

  public void SetPosition2D(Vector2 pos) {
    // Setting both anchors to pos pins the container to that normalized point of its parent, so
    // (0.5, 0.5) is the center; zeroing anchoredPosition then puts the pivot exactly there.
    containerRect.anchorMin = pos;
    containerRect.anchorMax = pos;
    containerRect.anchoredPosition = Vector2.zero;
  }

  public bool IsClicked(UnityEngine.Vector2 pos) {
    // A disabled component or a hidden container never counts as hit, whatever the rectangle test
    // would say.
    if (enabled && container.activeSelf && aux.UnityHelpersShared.RectangleContainsScreenPoint(clickArea, pos)) {
      return true;
    }
    return false;
  }

  public void SetScale(float scale) {
    containerRect.localScale = new Vector3(scale, scale, scale);
  }

  public Transform containerTransform => container.transform;

  public void CallRecycle(bool changeParent) {
    this.Recycle(changeParent);
  }

  public void EnsureParentIs(Transform targetParent) {
    if (container.transform.parent != targetParent) {
      container.transform.SetParent(targetParent, false);
    }
  }

  public void SetIsIDVisible(bool value) {
    if (IdObject != null) {
      IdObject.SetActive(value);
    }
  }

  public void SetMarkerID(long ID) {
    if (textId != null) {
      textId.SetCaption(ID.ToString());
    }
  }
}
