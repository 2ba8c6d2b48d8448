
/*
 * Identifies and models the Asite row of the home folder by double dispatch. The model's IsThis
 * hands itself to the id, so overload resolution picks the Asite overload. AsiteHomeId answers
 * true only from that overload, so any AsiteHomeId matches any Asite row.
 */
namespace cde.homefolder
{
    public class AsiteHomeId : IHomeFolderItemId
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
            return false;
        }

        public bool IsThis(HomeFolderAsiteItemModel model)
        {
            return true;
        }
        
        /// <summary>
        /// No instance data is compared, so two AsiteHomeId objects are always the same; only the
        /// runtime type matters.
        /// </summary>
        public bool IsSame(IHomeFolderItemId other)
        {
            return other is AsiteHomeId;
        }
    }
    
    public class HomeFolderAsiteItemModel : IHomeFolderItemModel
    {
        public HomeFolderAsiteItemModel(string title)
        {
            Title = title;
        }
        
        public string Title { get; }
        
        public string IntegrationTitle
        {
            get
            {
                // Read again on each access from the Asite integration's readable provider name;
                // the home view sorts rows by it first.
                return AsiteHelper.GetCde().nn.ProviderReadable();
            }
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
