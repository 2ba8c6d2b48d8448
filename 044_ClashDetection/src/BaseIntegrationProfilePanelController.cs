using aux;
using iGUI;
using UnityEngine;

/// <summary>
/// Represents base component for each iGUIElement, that should display information and
/// info about one Integration and change its visual state depending
/// on whether it is logged in or not.<br/>
/// Logged in cases are described in <see cref="IsLoggedInVisualState"/>.
/// </summary>
[RequireComponent(typeof(iGUIElement))]
public abstract class BaseIntegrationProfilePanelController : MonoBehaviour
{
    /// <summary>
    /// The holder's order as captured at Start. It is kept as the base, while Order can be changed
    /// later.
    /// </summary>
    private int _order;
    protected iGUIElement holder;

    public event System.Action OnChanged;

    protected void FireOnChanged()
    {
        OnChanged?.Invoke();
    }

    public int BaseOrder => _order;

    public int Order
    {
        // Order and Height read the holder, so they are valid only after Start has run.
        get => holder.order;
        set => holder.order = value;
    }

    public float Height => holder.rect.height;

    private void Start()
    {
        holder = GetComponent<iGUIElement>();
        _order = holder.order;

        // Init runs before Subscribe, so subclasses can set up state before any integration event
        // arrives.
        Init();
        Subscribe();
    }

    private void OnDestroy()
    {
        // Unsubscribe runs on destroy even if Start never ran, so overrides must not assume Init
        // happened.
        Unsubscribe();
    }
    
    protected virtual void Init()
    {
    }

    public abstract void Repaint();

    public abstract bool IsLoggedInVisualState { get; }

    /// <summary>
    /// Called on Start after initialization. Subscribe to integration events here.
    /// </summary>
    protected abstract void Subscribe();

    /// <summary>
    /// Called on Destroy. Unsubscribe from integration events here.
    /// </summary>
    protected abstract void Unsubscribe();

    public abstract void Fetch();
}
