/*
 * Sizes its own RectTransform to the bounding box of its children's rects, acting as both layout
 * element and layout group for Unity's UI layout rebuild. In a rebuild, the CalculateLayoutInput
 * calls recompute preferredSize from the children. The SetLayout calls then apply preferredWidth
 * and preferredHeight, clamped by _preferredSizeLimit, to this rect. Unity messages for enabling,
 * reparenting, child changes, resizing and animation mark the layout for rebuild so the size
 * follows its children.
 */
using UnityEngine;
using UnityEngine.UI;
using ReadOnlyAttribute = System.ComponentModel.ReadOnlyAttribute;

[RequireComponent(typeof(RectTransform))]
[ExecuteInEditMode]
public class BoundingBoxLayoutElement : MonoBehaviour, ILayoutElement, ILayoutGroup
{
    public float minWidth => _minSize.x;
    public float minHeight => _minSize.y;
    public int layoutPriority => _layoutPriority;

    public float flexibleWidth => -1;
    public float flexibleHeight => -1;

    [SerializeField] private int _layoutPriority = 1;

    [SerializeField] private Vector2 _minSize = new Vector2(-1f, -1f);
    /// <summary>
    /// A negative component turns off the clamp on that axis; a non-negative one caps the preferred
    /// size on that axis.
    /// </summary>
    [SerializeField] private Vector2 _preferredSizeLimit = new Vector2(-1f, -1f);

    [Header("ReadOnly")] 
    [SerializeField, ReadOnly(true)]
    private Vector2 preferredSize;

    private RectTransform rectTransform;

    void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
    }

    public void CalculateLayoutInputHorizontal()
    {
        preferredSize = GetChildrenBoundingBoxSize();
    }

    public void CalculateLayoutInputVertical()
    {
        preferredSize = GetChildrenBoundingBoxSize();
    }

    private Vector2 GetChildrenBoundingBoxSize()
    {
        // The bounds start at the origin with zero size, so the origin is always inside them;
        // children spanning x 20..80 give a width of 80, not 60.
        var bounds = new Bounds(Vector3.zero, Vector3.zero);

        for (int i = 0; i < rectTransform.childCount; i++)
        {
            // Assumes every child has a RectTransform, since the cast throws for a plain
            // Transform.
            var rectChild = (RectTransform)rectTransform.GetChild(i);

            // Each rect is in its child's own space, relative to its pivot, so the child's
            // position inside this parent is not added.
            bounds.Encapsulate(rectChild.rect.position);
            bounds.Encapsulate(rectChild.rect.position + rectChild.rect.size);
        }

        return bounds.size;
    }

    private void OnEnable()
    {
        SetDirty();
    }

    private void OnTransformParentChanged()
    {
        SetDirty();
    }

    private void OnDisable()
    {
        SetDirty();
    }

    private void OnDidApplyAnimationProperties()
    {
        SetDirty();
    }

    private void OnBeforeTransformParentChanged()
    {
        SetDirty();
    }

    private void OnRectTransformDimensionsChange()
    {
        SetDirty();
    }

    private void OnTransformChildrenChanged()
    {
        SetDirty();
    }

    private void SetDirty()
    {
        if (!enabled)
            return;

        LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
    }

    public void SetLayoutHorizontal()
    {
        rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, preferredWidth);
    }

    public void SetLayoutVertical()
    {
        rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, preferredHeight);
    }

    public float preferredWidth
    {
        get
        {
            // With a limit of 200 and a bounding width of 250 this returns 200; with a limit of -1
            // it returns 250.
            if (_preferredSizeLimit.x >= 0 && preferredSize.x > _preferredSizeLimit.x)
                return _preferredSizeLimit.x;
            return preferredSize.x;
        }
    }

    public float preferredHeight
    {
        get
        {
            if (_preferredSizeLimit.y >= 0 && preferredSize.y > _preferredSizeLimit.y)
                return _preferredSizeLimit.y;
            return preferredSize.y;
        }
    }
}
