/*
 * Captures a marker GUID, an attachment id and a go-back mode, and hands them to
 * MarkersHelper.ToMarkerFromGallery when Go runs. The constructor is private, so values come only
 * from the two Create factories. One builds a CdeAttachmentId from a chat attach click (marker,
 * diff and link), the other a VimAttachmentId from a marker attach (marker and comment).
 */
using aux;
using System;

public struct IssueChatState : IGoState {
    private Guid guid;
    private Chat.IAttachId attach;
    private MarkersHelper.eGoBackToChatModes mode;

    private IssueChatState(Guid guid, Chat.IAttachId attach, MarkersHelper.eGoBackToChatModes mode) {
        this.guid = guid;
        this.attach = attach;
        this.mode = mode;
    }

    void IGoState.Go() {
        MarkersHelper.ToMarkerFromGallery(guid, attach, mode);
    }

    public static IssueChatState Create(GUIMarkerChatCdeAttachClick data, MarkersHelper.eGoBackToChatModes mode) {
        var attachId = new Chat.CdeAttachmentId(data.marker.GUID, data.diff.GUID, data.cdeLink);
        return new IssueChatState(data.marker.GUID, attachId, mode);
    }

    public static IssueChatState Create(MarkerAttach data, MarkersHelper.eGoBackToChatModes mode) {
        var attachId = new Chat.VimAttachmentId(data.marker.GUID, data.comment.GUID);
        return new IssueChatState(data.marker.GUID, attachId, mode);
    }
}
