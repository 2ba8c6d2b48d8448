/*
 * List row view that reports left clicks, as its node id, to OnWasClicked subscribers, and focuses
 * the owning collection on any click. Release clears the subscribers so a pooled row keeps no old
 * listeners.
 */
using UnityEngine.EventSystems;

public abstract class ListNodeView : NodeView
{
    protected int NodeId { get; set; }

    public event System.Action<int> OnWasClicked;

    public abstract bool Refresh(int nodeId);

    protected void FireWasClicked(PointerEventData eventData)
    {
        FocusCollection();
        if (OnWasClicked != null && eventData.button == PointerEventData.InputButton.Left)
            OnWasClicked(NodeId);
    }

    protected override void Start()
    {
        base.Start();
        clickArea.onPointerClickWasOccurred += FireWasClicked;
    }

    public override void Release()
    {
        base.Release();

        OnWasClicked = null;
    }
}
