/*
 * Displays a catalog entry in the viewpoints tree as a folder-like row. It extends the document
 * row with an expand toggle, a folder icon that reacts to single and double clicks, and a
 * highlight for dropping into the row. Refresh(INode) lets the base apply the title and visibility
 * first, and only then syncs the toggle with the tree controller's opened state. Start wires the
 * expand button and the folder double-click to the same expand event.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using documents;
using ui.common;
using ui5;
using UnityEngine.EventSystems;
using UnityEngine.Events;

public sealed class CatalogViewpointNodeView : DocumentNodeView
{
    [Header("Catalog")]
    
    
    [SerializeField]
    private Button expandElement;

    [SerializeField]
    private SpriteToggle5 expandToggle;

    [SerializeField]
    private DoubleClickButton folderElement;

    [SerializeField]
    private Text titleTextElement;

    [SerializeField]
    private Image hoveredFolderElement;


    [SerializeField]
    private Color normalColor = Color.black;

    [SerializeField]
    private Color dropInColor = Color.blue;

    public event Action<INode> OnExpandElementWasClicked;

    private void FireExpandElementWasClicked()
    {
        FocusCollection();
        OnExpandElementWasClicked?.Invoke(Node);
    }

    public override bool Refresh(INode node)
    {
        if(!base.Refresh(node))
        {
            return false;
        }
        
        // Non-catalog nodes still count as refreshed; only the toggle sync is skipped.
        if(!(node is CatalogNode catalogNode))
        {
            return true;
        }

        RefreshCatalogElement(catalogNode);
        return true;
    }

    public override void Refresh(bool isDropMarkerAboveNode, bool isDropMarkerBelowNode)
    {
        base.Refresh(isDropMarkerAboveNode, isDropMarkerBelowNode);
        // Both markers at once means a drop into this node rather than between rows. The base then
        // draws neither line, so the title colour and the folder hover image mark the drop
        // instead.
        var isDropMarkerInNode = isDropMarkerAboveNode && isDropMarkerBelowNode;
        titleTextElement.color = isDropMarkerInNode ? dropInColor : normalColor;
        hoveredFolderElement.enabled = isDropMarkerInNode;
    }

    private void RefreshCatalogElement(CatalogNode node)
    {
        // Any other controller type, or no controller at all, leaves the toggle off.
        var viewpointsTreeController = Controller as ViewpointsTreeController;
        if(viewpointsTreeController != null && viewpointsTreeController.IsNodeOpened(node))
        {
            expandToggle.On();
        }
        else
        {
            expandToggle.Off();
        }
    }

    protected override void Start()
    {
        base.Start();
        // A click on the expand button and a double-click on the folder raise the same event,
        // while a single folder click goes to the base click handler.
        expandElement.onClick.AddListener(FireExpandElementWasClicked);
        folderElement.OnPointerClickWasOccurred += FireWasClicked;
        folderElement.onDoubleClick.AddListener(FireExpandElementWasClicked);
    }

    public override void Release()
    {
        base.Release();
        // Clearing subscribers means a released view no longer notifies its former listeners.
        OnExpandElementWasClicked = null;
    }
}
