/*
 * Keeps one resizable header column whose width is stored in its layout element's minWidth; it
 * never goes below 120 and starts at StartWidth on Awake.
 */
using UnityEngine;
using UnityEngine.UI;


public class ManageCustomPropertiesColumn : MonoBehaviour
{
    [SerializeField]
    private float StartWidth = 178;
    public float Width => layoutElement.minWidth;
    private float minWidth = 120;

    public RectTransform rightBorder;
    public LayoutElement layoutElement;

    private void Awake()
    {
        SetWidth(StartWidth);
    }

    public void SetWidth(float w)
    {
        layoutElement.minWidth = Mathf.Max(w, minWidth);
    }
}
