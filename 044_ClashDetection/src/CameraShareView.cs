/*
 * Holds the inspector references the camera-share controller uses and implements the window
 * interface by forwarding layout, size, drag and expand/close members to its Panel3D_UI_Simple
 * element. That element must be assigned before any of these members are used.
 */
using System;
using ui6;
using ui6.windows;
using ui6.windows.tree;
using UnityEngine;
using UnityEngine.UI;

public class CameraShareView : MonoBehaviour, IPanel3D_UI
{
    public Canvas Canvas;
    public CustomHeightListBuilder5 ListBuilder;
    public collaboration.CollaborationUserElement5View UserElementPrefab;
    public Text UsersOnlineCaption;
    public Button ButtonInviteAll;
    public SimpleFilterViewImpl5 FilterView;
    public GameObject NoUserCaptionContainer;
    public Text NoUserCaption;

    [Header("Panels3D")]
    public Panel3D_UI_Simple layoutElement;
    public WindowsNode Node { get; set; }
    public RectTransform RectTransform => layoutElement.rt;
    public RectTransform DragableArea => layoutElement.dragableArea;
    public Vector2 MinimumSize => layoutElement.minimumSize;
    public Vector2 PreferredSize => layoutElement.preferredSize;
    public string DevTitle => "Camera share";
    public WindowId Id => WindowId.CameraShare;

    /// <summary>
    /// Subscriptions go straight to the layout element's event, so handlers added here are raised
    /// by that element.
    /// </summary>
    public event Action OnExpand
    {
        add => layoutElement.OnExpand += value;
        remove => layoutElement.OnExpand -= value;
    }

    public event Action OnClose
    {
        add => layoutElement.OnClose += value;
        remove => layoutElement.OnClose -= value;
    }

    /// <summary>
    /// The size estimate is passed unchanged to the layout element, which does all of the resizing.
    /// </summary>
    public void HandleNodeSizeChanged(Vector2 nodeEstimateSize)
    {
        layoutElement.HandleNodeSizeChanged(nodeEstimateSize);
    }

    public void ShowAffectedByDrag(bool willBeCollapsedByDrag)
    {
        layoutElement.ShowAffectedByDrag(willBeCollapsedByDrag);
    }
}
