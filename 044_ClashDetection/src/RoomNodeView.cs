/*
 * A row in the rooms list that shows a room's name and offers a details area. Refresh records the
 * node id, and when the row is visible it shows the name from the rooms controller's model, or an
 * empty string when no room is found. Clicking the details area raises OnDetailsWasClicked with
 * the row's node id.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ui5;
using Text = UnityEngine.UI.Text;

public sealed class RoomNodeView : ListNodeView
{
    #region serialized properties

    [Header("Attributes")]
    [SerializeField] private Text titleElement;
	[SerializeField] private Area5 detailElement;

    public event Action<int> OnDetailsWasClicked;
    #endregion //serialized properties

    #region IGUI
    protected override void Awake()
    {
        base.Awake();

        detailElement.onPointerClickWasOccurred += (PointerEventData eventData) => 
        {
            // Any mouse button focuses the collection, but only a left click raises
            // OnDetailsWasClicked.
            FocusCollection();

            if (eventData.button != PointerEventData.InputButton.Left)
                return; 
            OnDetailsWasClicked?.Invoke(NodeId);
        
        };
    }
    #endregion //IGUI
    public override bool Refresh(int nodeId)
    {
        NodeId = nodeId;
        if (!rect.IsVisible())
            return false;

        var room = (Controller as RoomsController)?.Model.GetRoom(NodeId);
        var title = room?.Name ?? string.Empty;
        titleElement.text = title;
        UnityObjectName = title;
        return true;
    }
}
