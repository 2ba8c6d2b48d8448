// Written from its callers (SceneAndSchedulerViewer, AppearanceTemplatesViewer,
// SelectionInspectorViewer and their controllers): the ghost row shown while a row is dragged; it is
// sized to the list and follows the pointer.
using UnityEngine;

public class SceneAndSchedulerGhost : MonoBehaviour
{
    [SerializeField] private RectTransform rectTransform;

    private RectTransform Rect => rectTransform != null ? rectTransform : (rectTransform = transform as RectTransform);

    public void SetWidth(float width)
    {
        if (Rect != null)
            Rect.sizeDelta = new Vector2(width, Rect.sizeDelta.y);
    }

    public void SetHeight(float height)
    {
        if (Rect != null)
            Rect.sizeDelta = new Vector2(Rect.sizeDelta.x, height);
    }

    public void UpdatePositionByMousePosition()
    {
        transform.position = Input.mousePosition;
    }
}
