/*
 * Adapts a marker attachment to IViewerItem so the embedded viewer can show it without revision,
 * gallery or offline features. The constructor takes the display name from the attachment
 * comment's filename. Every other member here returns a fixed value or null, and subclasses supply
 * export through GetExportConnection.
 */
using UnityEngine;
using aux;

namespace embedded_viewer
{
    public abstract class AttachmentViewerItemBase : IViewerItem
    {
        protected readonly MarkerAttach attach;

        /// <summary>
        /// Starts true and is never changed in this class, so an attachment always reports itself
        /// as the latest version.
        /// </summary>
        private readonly EventedProperty<bool?> IsLatestRevisionProp = new EventedProperty<bool?>(true);

        protected readonly EventedProperty<string> nameProp;

        /// <summary>
        /// Never assigned here, and HistoryID and HistoryIDAux both expose this same property.
        /// </summary>
        private readonly EventedProperty<string> nulId = new EventedProperty<string>();

        public AttachmentViewerItemBase(MarkerAttach attach)
        {
            this.attach = attach;

            nameProp = new EventedProperty<string>(attach.comment.Filename);

        }

        IGetEventedProperty<string> IViewerItem.HistoryID => nulId;

        IGetEventedProperty<string> IViewerItem.HistoryIDAux => nulId;

        void IViewerItem.Close()
        {

        }

        bool IViewerItem.SupportsRevisions => false;

        RevisionStory.IRevisionsHolder IViewerItem.CreateNewRevisionsHolder()
        {
            return null;
        }

        IGetEventedProperty<string> IViewerItem.GetNameProp()
        {
            return nameProp;
        }

        IGetEventedProperty<bool?> IViewerItem.IsLatestVersionProp()
        {
            return IsLatestRevisionProp;
        }

        IconButtonConnection IViewerItem.GetShowInCdeGalleryConnection()
        {
            return null;
        }

        /// <summary>
        /// The only abstract member, so each subclass decides how an attachment is exported.
        /// </summary>
        abstract public IIconButtonConnection GetExportConnection();
        IGetEventedProperty<bool> IViewerItem.IsOfflineProp()
        {
            return null;
        }

        IGetEventedProperty<System.DateTime?> IViewerItem.OfflineSyncDateProp()
        {
            return null;
        }

        IconToggleButtonConnection IViewerItem.makeAvaliableOfflineConnection()
        {
            return null;
        }
    }
}
