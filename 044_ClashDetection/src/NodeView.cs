/*
 * Pooled row view positioned by its collection controller. Refresh sets order, highlight, indent
 * and Y, and stamps the rendered frame; controllers compare that stamp with the current frame to
 * release views that were not placed. Release recycles the object and detaches it from its
 * controller.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ui5;

/// <summary>
/// base class for "Tree Element" or "List Element" to imporve performance
/// </summary>
[RequireComponent(typeof(RectTransform))]
public abstract class NodeView : MonoBehaviour
{
    public RectTransform rect { get; protected set; }

    [SerializeField]
    LayoutGroup contentElement;
    [SerializeField]
    protected ui5.ColorToggle5 backgroundColorToggle;
    [SerializeField]
    protected Area5 clickArea;
    /// <summary>
    /// Vector2 is a struct, so it is copied, changed and written back.
    /// </summary>
    void RefreshY(float y)
    {
        Vector2 anchoredPosition = rect.anchoredPosition;
        anchoredPosition.y = y;
        rect.anchoredPosition = anchoredPosition;
    }

    /// <summary>
    /// Writes the padding back and calls SetLayoutHorizontal, so children move to the new left
    /// inset at once.
    /// </summary>
    void RefreshPadding(int left)
    {
        RectOffset padding = contentElement.padding;
        padding.left = left;
        contentElement.padding = padding;
        contentElement.SetLayoutHorizontal();
    }

    void RefreshHighlighting(bool isHighlighted)
    {
        if (isHighlighted)
            backgroundColorToggle.On();
        else
            backgroundColorToggle.Off();
    }

    public virtual void Refresh(float y, int siblingIndex, int contentOffsetX, bool isHighlighted)
    {
        rect.SetSiblingIndex(siblingIndex);
        RefreshHighlighting(isHighlighted);
        RefreshPadding(contentOffsetX);
        RefreshY(y);

        WasRenderedInFrame = Time.renderedFrameCount;
    }

    public CollectionController Controller { get; set; }
    public int WasRenderedInFrame { get; private set; }

    protected virtual void Awake()
    {
        rect = transform as RectTransform;
    }
    protected virtual void Start()
    {

    }

    public virtual void Release()
    {
        this.Recycle(true);
        UnityObjectName = "TreeNodeView pool object";
        Controller = null;
    }

    /// <summary>
    /// The setter prefixes the sibling index as three digits, e.g. index 7 gives "007: TreeNodeView
    /// pool object".
    /// </summary>
    protected string UnityObjectName
    {
        get { return name; }
        set { name = string.Format("{0:000}: {1}", rect.GetSiblingIndex(), value); }
    }

    protected void FocusCollection()
    {
        Controller?.FocusCollection();
    }
}
