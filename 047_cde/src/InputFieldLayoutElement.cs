/*
 * Reports layout sizes for an input field to Unity's layout system so the field grows with its
 * text. Edits mark the cached text size dirty and request a rebuild. The layout pass then calls
 * the horizontal and vertical calculations, which measure the text at most once per change and add
 * the padding of the listed layout groups. It also runs in edit mode, where OnValidate fills
 * missing references from the same object and its children.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteAlways]
public class InputFieldLayoutElement : MonoBehaviour, ILayoutElement, ILayoutIgnorer
{
    [SerializeField]
    private InputField inputField;
    [SerializeField]
    private Text textComponent;
    [SerializeField]
    private int minTextHeight = 17;
    [SerializeField]
    private bool useOnlyMinHeight;

    [SerializeField]
    private HorizontalOrVerticalLayoutGroup[] paddingLayouts;

    /// <summary>
    /// Starts true so the first layout pass measures the initial text.
    /// </summary>
    private bool isTextSizeDirty = true;
    private float textWidth;
    private float textHeight;

    public float minWidth { get; private set; }
    public float preferredWidth { get; private set; }
    [field: SerializeField]
    public float flexibleWidth { get; private set; } = -1;
    public float minHeight { get; private set; }
    public float preferredHeight { get; private set; }
    public float flexibleHeight => -1;
    /// <summary>
    /// Priority 2 makes these sizes win over layout elements on the same object that report a lower
    /// priority.
    /// </summary>
    public int layoutPriority => 2;
    public bool ignoreLayout => false;

    private void OnValidate()
    {
        if (inputField == null)
        {
            inputField = GetComponent<InputField>();
            // Reached only when inputField was missing, and a text component assigned by hand is
            // kept.
            if (textComponent == null)
            {
                textComponent = inputField.textComponent;
            }
        }
        if (paddingLayouts == null || paddingLayouts.Length == 0)
        {
            paddingLayouts = GetComponentsInChildren<HorizontalOrVerticalLayoutGroup>();
        }
        SetDirty();
    }

    private void Awake()
    {
        inputField.onValueChanged.AddListener(InputFieldValueChangedHandler);
        // Marks the size dirty for the starting text, since onValueChanged fires only on later
        // edits.
        InputFieldValueChangedHandler(inputField.text);
    }

    public void CalculateLayoutInputHorizontal()
    {
        RefreshTextPreferredSize();

        minWidth = GetPaddingWidth();
        preferredWidth = minWidth + textWidth;
    }

    public void CalculateLayoutInputVertical()
    {
        RefreshTextPreferredSize();

        if (useOnlyMinHeight)
        {
            // With useOnlyMinHeight, the text height counts toward the minimum, so the field
            // cannot shrink below its text. Otherwise the text height only adds to the preferred
            // height.
            minHeight = GetPaddingHeight() + textHeight;
            preferredHeight = minHeight;
        }
        else
        {
            minHeight = GetPaddingHeight();
            preferredHeight = minHeight + textHeight;
        }
    }

    private void InputFieldValueChangedHandler(string value)
    {
        isTextSizeDirty = true;
        SetDirty();
    }

    private void RefreshTextPreferredSize()
    {
        if (isTextSizeDirty)
        {
            isTextSizeDirty = false;
            textWidth = GetTextWidth();
            textHeight = GetTextHeight();
        }
    }

    [ContextMenu(nameof(SetDirty))]
    private void SetDirty()
    {
        // Inactive objects skip the rebuild request, but a set dirty flag still makes the next
        // layout pass re-measure.
        if (!isActiveAndEnabled)
        {
            return;
        }
        LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
    }

    private float GetPaddingWidth()
    {
        float width = 0;
        if (paddingLayouts != null)
        {
            foreach (var padding in paddingLayouts)
            {
                // RectOffset.horizontal is left plus right padding, and the paddings of all listed
                // groups are summed, so nested groups add up.
                width += padding.padding.horizontal;
            }
        }
        return width;
    }

    private float GetPaddingHeight()
    {
        float height = 0;
        if (paddingLayouts != null)
        {
            foreach (var padding in paddingLayouts)
            {
                height += padding.padding.vertical;
            }
        }
        return height;
    }

    private float GetTextWidth()
    {
        float width = 0;
        if (inputField != null && textComponent != null)
        {
            // A zero extent lets the text run unwrapped, so the result is the single-line width.
            var settings = textComponent.GetGenerationSettings(Vector2.zero);
            width = textComponent.cachedTextGeneratorForLayout.GetPreferredWidth(inputField.text, settings) / textComponent.pixelsPerUnit;
        }
        return width;
    }

    private float GetTextHeight()
    {
        float height = 0;
        if (inputField != null && textComponent != null)
        {
            // The width is fixed at the text rect's current width, so the height includes wrapping
            // at that width.
            var settings = textComponent.GetGenerationSettings(
                new Vector2(textComponent.rectTransform.rect.size.x, 0));
            // Dividing by pixelsPerUnit converts the generator's pixel size into layout units.
            height = textComponent.cachedTextGeneratorForLayout.GetPreferredHeight(inputField.text, settings) / textComponent.pixelsPerUnit;
        }
        // Empty or short text still yields at least minTextHeight, which is 17 by default.
        if (height < minTextHeight)
        {
            height = minTextHeight;
        }
        return height;
    }

    /// <summary>
    /// A parent change can alter the layout, so a rebuild is requested. The cached text size stays
    /// valid.
    /// </summary>
    private void OnTransformParentChanged()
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
}
