/*
 * Keeps the preferences content and toolbars centred on wide screens by widening spacer
 * LayoutElements. The RectTransform's width, floored to an int, is held in an EventedProperty.
 * Each dimension change writes to it, and the handler centres at or above the threshold width and
 * zeroes the spacers below it.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
public sealed class PreferencesLayoutController : MonoBehaviour
{
    [Header("Centered Items")]
    [SerializeField]
    private LayoutElement leftContentSpace = default;

    [Space]
    [SerializeField]
    private LayoutElement leftToolbarSpace = default;

    [SerializeField]
    private LayoutElement rightToolbarSpace = default;

    [Header("Flexibility")]
    [SerializeField]
    private int centerPartWidth = 698;

    [SerializeField]
    private int widthAtWhichContentIsCentered = 1300;

    private RectTransform RectTransform
    {
        get
        {
            // Fetched lazily and cached, so it works even if called before Awake.
            if (_rectTransform == null)
            {
                _rectTransform = GetComponent<RectTransform>();
            }
            return _rectTransform;
        }
    }

    private EventedProperty<int> _currentWidth;
    private RectTransform _rectTransform;

    // ======== Unity Events

    private void Awake()
    {
        // The handler runs once straight away with the starting width, and after that whenever
        // the width changes.
        var initialWidth = Mathf.FloorToInt(RectTransform.rect.width);
        _currentWidth = new EventedProperty<int>(initialWidth);
        _currentWidth.
            Map(width => width).
            SetHandlerAndCall(width => CenterContent(width >= widthAtWhichContentIsCentered));
    }

    private void OnRectTransformDimensionsChange()
    {
        // Ignores resize notifications that arrive before Awake has created the property.
        if (_currentWidth != null)
        {
            var newWidth = Mathf.FloorToInt(RectTransform.rect.width);
            _currentWidth.Value = newWidth;
        }
    }

    // ======== Private Logic

    private void CenterContent(bool isCentered)
    {
        // Example: width 1400 with centerPartWidth 698 gives 351 per side, so the right toolbar
        // spacer gets 311 after the 40 offset; at 1200, below 1300, every spacer is 0.
        var spaceForOtherSide = (_currentWidth.Value - centerPartWidth) * 0.5f;
        const int toolbarOffset = 40;

        leftToolbarSpace.minWidth = isCentered ? spaceForOtherSide : 0;
        rightToolbarSpace.minWidth = isCentered ? spaceForOtherSide - toolbarOffset : 0;

        leftContentSpace.minWidth = isCentered ? spaceForOtherSide : 0;
    }
}
