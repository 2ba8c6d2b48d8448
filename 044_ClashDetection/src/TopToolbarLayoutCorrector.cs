/*
 * Keeps the main layout clear of the top toolbar. At start, and whenever the toolbar reports a
 * possible visibility change, it sets the top inset of both the iGUI layout root and the ui5
 * RectTransform. The inset is 33 when the toolbar is visible and 0 otherwise, and it is only
 * reapplied when it changes.
 */
using iGUI;
using ui.common;
using UnityEngine;

[RequireComponent(typeof(SuperTopToolbar))]
public sealed class TopToolbarLayoutCorrector : MonoBehaviour
{
    private int TopMargin
    {
        get => _top;
        set
        {
            if (_top == value) return;
            _top = value;
            RectOffset margin = iGUILayoutRoot.margin;
            margin.top = _top;
            iGUILayoutRoot.setMargin(margin);
            // A negative offsetMax.y lowers the top edge by the same amount as the iGUI margin.
            ui5LayoutRoot.offsetMax = new Vector2(0, -_top);
        }
    }

    [SerializeField] private iGUIElement iGUILayoutRoot;
    [SerializeField] private RectTransform ui5LayoutRoot;

    /// <summary>
    /// Starts at -1, which matches neither 33 nor 0, so the first Refresh always applies the
    /// margin.
    /// </summary>
    private int _top = -1;
    private SuperTopToolbar topToolBar;

    private void Awake()
    {
        topToolBar = GetComponent<SuperTopToolbar>();
    }

    private void TopToolBar_OnVisibilityCouldOfChanged()
    {
        Refresh();
    }

    private void Start()
    {
        topToolBar.OnVisibilityCouldOfChanged += TopToolBar_OnVisibilityCouldOfChanged;
        Refresh();
    }

    private void Refresh(iGUIElement e)
    {
        Refresh();
    }

    private void Refresh()
    {
        TopMargin = topToolBar.IsVisible ? 33 : 0;
    }
}
