/*
 * Turns a Box folder's item listing into loadable subfolder entries for the shared subfolder
 * loader base. Each child folder can then be named by Title and opened through its own
 * BoxFolderLoader.
 */
using static amazon.lib.Box;
using amazon.lib;
using System.Collections.Generic;

namespace cde.util
{
    public class BoxSubfoldersLoader : SubfoldersLoader<string, Folder, BoxFolderLoader>
    {
        public BoxSubfoldersLoader(Folder sourceFolder) : base(sourceFolder) { }

        protected override List<Loadable> GetLoadableSubfolders(Folder folder)
        {
            List<Loadable> folders = new List<Loadable>();

            // A null folder, item_collection or entries list gives an empty list rather than an
            // error.
            List<ItemShort> items = folder?.item_collection?.entries;
            if (items != null)
            {
                // Entries that BoxHelper does not report as folders are dropped, so files never
                // become loadable entries.
                folders.AddRange(items.FindAll(x => BoxHelper.CheckIsFolder(x)).ConvertAll(
                    x => new BoxLoadable(x)
                ));
            }

            return folders;
        }

        protected class BoxLoadable : Loadable
        {
            ItemShort item;

            public override string Title { get { return item.name; } }

            public BoxLoadable(ItemShort item)
            {
                this.item = item;
            }

            public override BoxFolderLoader ToLoader()
            {
                return new BoxFolderLoader(item);
            }
        }
    }
}
