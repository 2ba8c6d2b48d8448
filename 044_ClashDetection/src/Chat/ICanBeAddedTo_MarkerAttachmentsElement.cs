/*
 * Lets an item that carries a marker comment build its own view inside a marker attachments
 * element.
 */
using Chat;
using UnityEngine;
using UnityEngine.UI;
using vim;


namespace Chat
{
    public interface ICanBeAddedTo_MarkerAttachmentsElement
    {
        Marker.Comment Comment { get; }
        void CreateIn(IMarkerAttachmentsElement attaches);
    }

    
}
