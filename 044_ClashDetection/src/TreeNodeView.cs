/*
 * Tree row view that forwards pointer down, pointer up, click and double-click from its click area
 * as events carrying its INode.
 */
using UnityEngine.EventSystems;
using UnityEngine.UI;

public abstract class TreeNodeView : NodeView
{
    public INode Node { get; protected set; }

    public event System.Action<INode, PointerEventData> OnPointerDownWasOccurred;
    public event System.Action<INode, PointerEventData> OnPointerUpWasOccurred;
    public event System.Action<INode, PointerEventData.InputButton> OnWasClicked;
    public event System.Action<INode> OnWasDoubleClicked;

    public abstract bool Refresh(INode node);

    /// <summary>
    /// Pointer down and click focus the owning collection first; pointer up does not.
    /// </summary>
    protected void FireOnPointerDownWasOccurred(PointerEventData data)
    {
        FocusCollection();
        OnPointerDownWasOccurred?.Invoke(Node, data);
    }

    protected void FireOnPointerUpWasOccurred(PointerEventData data)
    {
        OnPointerUpWasOccurred?.Invoke(Node, data);
    }

    protected void FireWasClicked(PointerEventData data)
    {
        FocusCollection();
        OnWasClicked?.Invoke(Node, data.button);
    }

    /// <summary>
    /// Only left-button double clicks are reported.
    /// </summary>
    protected void FireWasDoubleClicked(PointerEventData data)
    {
        if (OnWasDoubleClicked != null && data.button == PointerEventData.InputButton.Left)
            OnWasDoubleClicked(Node);
    }

    /// <summary>
    /// Handlers are attached in Start, so click-area events before Start are not forwarded.
    /// </summary>
    protected override void Start()
    {
        base.Start();
        clickArea.onPointerDownWasOccurred += FireOnPointerDownWasOccurred;
        clickArea.onPointerUpWasOccurred += FireOnPointerUpWasOccurred;
        clickArea.onPointerClickWasOccurred += FireWasClicked;
        clickArea.onPointerDoubleClickWasOccurred += FireWasDoubleClicked;
    }

    /// <summary>
    /// Clears all subscribers so a pooled view reused for another node does not call handlers bound
    /// earlier.
    /// </summary>
    public override void Release()
    {
        base.Release();

        Controller = null;
        OnPointerDownWasOccurred = null;
        OnPointerUpWasOccurred = null;
        OnWasClicked = null;
        OnWasDoubleClicked = null;
    }
}
