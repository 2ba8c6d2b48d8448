/*
 * Identifies and models the Procore row of the home folder, which holds only the project title.
 * HomeFolderProcoreItemModel.IsThis passes itself to the id, and overload resolution picks the
 * Procore overload. Only ProcoreHomeId answers true there, so one such id matches any Procore row.
 */
namespace cde.homefolder
{
    public class ProcoreHomeId : IHomeFolderItemId
    {
        public bool IsThis(HomeFolderBoxItemModel model)
        {
            return false;
        }

        public bool IsThis(HomeFolderProcoreItemModel model)
        {
            return true;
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
            return false;
        }
        
        public bool IsSame(IHomeFolderItemId other)
        {
            // The type alone decides sameness; the id holds no data.
            return other is ProcoreHomeId;

        }
    }
    
    public class HomeFolderProcoreItemModel : IHomeFolderItemModel
    {
        public string Title { get; private set; }
        
        public string IntegrationTitle
        {
            get
            {
                // Read fresh on each access from the Procore integration's readable provider name,
                // which is the first sort key in the home view.
                return ProcoreHelper.GetCde().nn.ProviderReadable();
            }
        }
        
        public HomeFolderProcoreItemModel(string procoreProjectTitle)
        {
            Title = procoreProjectTitle;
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
