/*
 * Base row view for document nodes in a tree. It shows the node title in an input field that
 * doubles as an inline rename box, and it also draws a focus frame and lines marking a drop above
 * or below the row. Rename mode is never set directly: each Update reads whether the title field
 * has keyboard focus and switches the mode, and the mode setter restyles raycast targets and the
 * title background only on an actual change. Ending an edit raises OnTitleWasChanged with the node
 * and the new text, and Release clears subscribers and the mode.
 */
using System;
using documents;
using UnityEngine;
using UnityEngine.UI;
using aux;
using ui.common;
using ui5;

public abstract class DocumentNodeView : TreeNodeView
{
    private enum ViewModeEnum
    {
        Unknown,
        Normal,
        Rename
    }


    [Header("Document attributes")]
    [SerializeField]
    private UnityEngine.UI.InputField titleElement;
    public const int MAX_TITLE_LENGTH = 256;

    [SerializeField]
    private RectTransform titleBackgroundElement;

    [SerializeField]
    private RectTransform selectionFrameElement;

    [Header("Drag and drop")]
    [SerializeField]
    private ColorToggle5 dropAboveFrameElement;
    [SerializeField]
    private ColorToggle5 dropBelowFrameElement;

    private ViewModeEnum _viewMode;
    

    [ContextMenu("Print node")]
    protected void PrintNodeToLog()
    {
        if(!(Node is DocumentNode node))
        {
            return;
        }
        Debug.LogFormat("_____ node, '{0}':\n{1}", node.Title, node);
    }

    /// <summary>
    /// Setting the same value is a no-op, so Update can assign every frame without restyling each
    /// time.
    /// </summary>
    private ViewModeEnum ViewMode
    {
        get
        {
            return _viewMode;
        }
        set
        {
            if(_viewMode == value)
            {
                return;
            }

            _viewMode = value;
            RefreshViewMode();
        }
    }

    public event Action<INode, string> OnTitleWasChanged;

    protected void FireTitleWasChanged(string title)
    {
        OnTitleWasChanged?.Invoke(Node, title);
    }

    protected override void Awake()
    {
        base.Awake();
    }

    protected override void Start()
    {
        base.Start();

        titleElement.characterLimit = MAX_TITLE_LENGTH;

        titleElement.onEndEdit.AddListener(EndEditTitleHandler);
    }


    protected virtual void Update()
    {
        // Off-screen rows keep their last mode and are rechecked once they are visible again.
        if(!UIHelper.IsVisible(rect))
        {
            return;
        }
        var isFocused = titleElement.isFocused;
        ViewMode = isFocused ? ViewModeEnum.Rename : ViewModeEnum.Normal;
    }

    private void EndEditTitleHandler(string newTitle)
    {
        // Dropping focus first lets the next Update return the row to Normal mode.
        titleElement.DeactivateInputField();
        FireTitleWasChanged(newTitle);
    }

    public override void Release()
    {
        base.Release();
        OnTitleWasChanged = null;
        // This writes the backing field directly, so the setter's restyle is skipped; the next
        // Refresh(INode) reapplies the visuals.
        _viewMode = ViewModeEnum.Normal;
    }

    private void RefreshViewMode()
    {
        // In Rename mode the click area stops catching raycasts and the title text takes them, so
        // clicks reach the input field instead of selecting the row.
        titleBackgroundElement.gameObject.SetActive(ViewMode == ViewModeEnum.Rename);
        clickArea.GetComponent<Graphic>().raycastTarget = ViewMode == ViewModeEnum.Normal;
        titleElement.textComponent.raycastTarget = ViewMode == ViewModeEnum.Rename;
    }

    public override bool Refresh(INode node)
    {
        // Node is stored before the visibility check, so even an off-screen row tracks its node.
        // It then returns false, which tells subclasses to skip their own refresh.
        Node = node;

        if(!UIHelper.IsVisible(rect))
        {
            return false;
        }

        RefreshViewMode();

        if(!(node is DocumentNode docNode))
        {
            return true;
        }
        var title = docNode.Title;
        titleElement.text = title;
        UnityObjectName = title;
        return true;
    }

    public override void Refresh(float y, int siblingIndex, int contentOffsetX, bool isHighlighted)
    {
        base.Refresh(y, siblingIndex, contentOffsetX, isHighlighted);
    }

    public void Refresh(bool isFocused)
    {
        selectionFrameElement.gameObject.SetActive(isFocused);
    }

    public virtual void Refresh(bool isDropMarkerAboveNode, bool isDropMarkerBelowNode)
    {
        var t1 = dropAboveFrameElement.transform as RectTransform;
        var t2 = dropBelowFrameElement.transform as RectTransform;
        var size1 = t1.sizeDelta;
        var size2 = t2.sizeDelta;
        // Only a single marker thickens its line to 2 and turns it on. Both set (a drop into the
        // row) or neither set leaves both lines at 1 and off. Example: above=true and below=false
        // gives a thick, lit line above and a thin, unlit line below.
        size1.y = isDropMarkerAboveNode && !isDropMarkerBelowNode ? 2 : 1;
        size2.y = isDropMarkerBelowNode && !isDropMarkerAboveNode ? 2 : 1;
        t1.sizeDelta = size1;
        t2.sizeDelta = size2;
        dropAboveFrameElement.SetState(isDropMarkerAboveNode && !isDropMarkerBelowNode);
        dropBelowFrameElement.SetState(isDropMarkerBelowNode && !isDropMarkerAboveNode);
    }

    public void ActivateRenameMode()
    {
        // This only focuses the field; Update then sees the focus and switches to Rename mode.
        titleElement.ActivateInputField();
    }
}
