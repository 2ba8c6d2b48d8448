/*
 * A cursor-following image: setting IsActive shows or hides it, and UpdatePositionByMouse moves it
 * to the mouse only while active.
 */
using UnityEngine;
using UnityEngine.UI;

public class SearchSetDropdownGhost : MonoBehaviour
{
    [SerializeField] Image view;

    bool isActive;
    public bool IsActive
    {
        get => isActive;
        set
        {
            isActive = value;
            view.enabled = value;
        }
    }

    public void SetSize(Vector2 size) => view.rectTransform.sizeDelta = size;
    public void UpdatePositionByMouse() { if (IsActive) transform.position = Input.mousePosition; }
}
