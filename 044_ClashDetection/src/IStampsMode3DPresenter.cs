/*
 * Defines what a host needs from a 3D stamps mode: screen margins it can observe, events for
 * requests the mode passes outward, and calls that start or cancel dragging a new stamp from a
 * list.
 */
using System;

public interface IStampsMode3DPresenter {
    IGetEventedProperty<RectOffsetStruct> Margins { get; }

    event Action OnManage;
    event Action OnCreateStampTemplate;
    event Action OnClose;

    event Action OnRequestOpenProperties;
    event Action OnRequestOpenMultiselectMode;
    event Action<MarkerComponent> OnEditMarkup;
    event Action<MarkerAttach> OnAttachClicked;
    event Action<GUIMarkerChatCdeAttachClick> OnCdeAttachClicked;
    event Action<ChatPastedTextureData, issue.ChatData> OnTexturePastedInChat;
    event Action<ChatPastedTextureData, issue.ChatData> OnEditTextureInChat;

    void StartDragFromList(IStampDataForCreation newStamp);
    void ProcessDragCancelled();
}
