/*
 * Identifies and models a Box home folder row backed by a shortcut. Several Box rows can exist, so
 * BoxHomeId keeps the shortcut id it was given. The model's IsThis passes itself to the id, where
 * overload resolution picks the Box overload. That overload compares the stored id with the
 * shortcut's path_id.
 */
using static vim.ProjectExternalLinks;

namespace cde.homefolder
{
    public class BoxHomeId : IHomeFolderItemId
    {
        private string shortcutId;
        public BoxHomeId(string shortcutId)
        {
            this.shortcutId = shortcutId;
        }
        
        public bool IsThis(HomeFolderBoxItemModel model)
        {
            // Expects the model's Shortcut to be set, since path_id is read from it; ids of other
            // integrations never reach this overload.
            return shortcutId == model.Shortcut.path_id;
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
            return false;
        }

        public bool IsSame(IHomeFolderItemId other)
        {
            // An id of any other type is never the same; two Box ids match when their shortcut ids
            // are equal, and two nulls also count as equal.
            var otherBox = other as BoxHomeId;
            if (otherBox == null)
            {
                return false;
            }
            
            return this.shortcutId == otherBox.shortcutId;
        }
    }
    
    public class HomeFolderBoxItemModel : IHomeFolderItemModel
    {
        /// <summary>
        /// Null when no shortcut is set, because of the null-conditional read.
        /// </summary>
        public string Title { get => Shortcut?.name; }
        
        public string IntegrationTitle
        {
            get
            {
                return BoxHelper.GetCde().nn.ProviderReadable();
            }
        }

        public Shortcut Shortcut { get; private set; }
        
        public HomeFolderBoxItemModel(vim.ProjectExternalLinks.Shortcut shortcut)
        {
            this.Shortcut = shortcut;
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
