/*
 * Identifies and models the SharePoint row of the home folder, which holds only a site title. The
 * model's IsThis passes itself to the id, so overload resolution selects the SharePoint overload.
 * SharepointHomeId returns true only from that overload, so any SharepointHomeId matches any
 * SharePoint row.
 */
namespace cde.homefolder
{
    public class SharepointHomeId : IHomeFolderItemId
    {
        public bool IsThis(HomeFolderBoxItemModel model)
        {
            return false;
        }

        public bool IsThis(HomeFolderProcoreItemModel model)
        {
            return false;
        }

        public bool IsThis(HomeFolderForgeItemModel model)
        {
            return false;
        }

        public bool IsThis(HomeFolderSharepointItemModel model)
        {
            return true;
        }

        public bool IsThis(HomeFolderAsiteItemModel model)
        {
            return false;
        }

        public bool IsSame(IHomeFolderItemId other)
        {
            // Sameness depends only on the runtime type.
            return other is SharepointHomeId;
        }
    }

    public class HomeFolderSharepointItemModel : IHomeFolderItemModel
    {
        public string IntegrationTitle
        {
            // Recomputed on each read from the SharePoint integration's readable provider name,
            // which orders rows in the home view.
            get { return SharepointHelper.GetCde().nn.ProviderReadable(); }
        }

        public string Title { get; }

        public HomeFolderSharepointItemModel(string sharepointSiteTitle)
        {
            Title = sharepointSiteTitle;
        }

        public void Open(HomeFolderItemOpener opener)
        {
            opener.Open(this);
        }

        public void Detach(HomeFolderItemDetacher detacher)
        {
            detacher.Detach(this);
        }

        public void ShowIn(HomeFolderItem view)
        {
            view.Show(this);
        }

        public bool IsThis(IHomeFolderItemId id)
        {
            if (id == null)
            {
                return false;
            }
            // A null id never matches.
            return id.IsThis(this);
        }
    }
}
