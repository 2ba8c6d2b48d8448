/*
 * Identifies and models the Forge row of the home folder, which holds only a project title. The
 * model's IsThis passes itself to the id's overload for HomeFolderForgeItemModel. ForgeHomeId
 * returns true only from that overload, so any ForgeHomeId matches any Forge row, and two
 * ForgeHomeId instances are always the same.
 */
namespace cde.homefolder
{
    public class ForgeHomeId : IHomeFolderItemId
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
            return true;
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
            return other is ForgeHomeId;
        }
    }
    
    public class HomeFolderForgeItemModel : IHomeFolderItemModel
    {
        public string Title { get; private set; }
        
        public string IntegrationTitle
        {
            get
            {
                // Read anew on each access from the Forge integration's readable provider name;
                // the home view groups and sorts rows by this value.
                return ForgeHelper.GetCde().nn.ProviderReadable();
            }
        }
        
        public HomeFolderForgeItemModel(string projectTitle)
        {
            Title = projectTitle;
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
