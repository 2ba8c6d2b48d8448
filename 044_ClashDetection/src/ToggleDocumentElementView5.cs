/*
 * A list row view with a highlighted or white background toggle, a selected flag that only records
 * state, and click and double-click events forwarded from its button.
 */
using ui6;
using UnityEngine;
using UnityEngine.UI;

public class ToggleDocumentElementView5 : BaseView5, IClickable, ISelectable, IHasSelectedState
{
    [SerializeField] private Image       background;
    [SerializeField] private DoubleClickButton btn;
    [SerializeField] private Text        label;
    [SerializeField] private Color       highlightedColor;
    [SerializeField] private float _height;

    private bool     state;

    public event System.Action OnClick;
    public event System.Action OnDoubleClick;

    public float height => _height;
    
    public bool IsSelected { get; private set; }

    private void Awake()
    {
        btn.onClick.AddListener(HandleClick);
        btn.onDoubleClick.AddListener(HandleDClick);
    }

    public void SetText(string text)
    {
        label.text = text;
    }
    
    /// <summary>
    /// The background shows highlightedColor when on and plain white when off; Toggle() without an
    /// argument flips the stored state.
    /// </summary>
    public void Toggle(bool state)
    {
        this.state = state;
        background.color = state ? highlightedColor : Color.white;
    }
    
    public void Toggle()
    {
        Toggle(!state);
    }

    public bool IsOn()
    {
        return state;
    }

    /// <summary>
    /// Only IsSelected is stored here; the background is not changed.
    /// </summary>
    public void Select(bool state)
    {
        IsSelected = state;
    }

    private void HandleDClick()
    {
        OnDoubleClick?.Invoke();
    }

    private void HandleClick()
    {
        OnClick?.Invoke();
    }
}
