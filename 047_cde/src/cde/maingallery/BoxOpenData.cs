/*
 * Describes which Box folder the main gallery should open, identified by a string id, together
 * with the state inherited from BaseOpenData. Four factories accept a shortcut, a folder, a short
 * item or a raw id. Each creates a default PathSource from that input only when the caller passes
 * none, then calls the private constructor. The Clone methods copy every field except the one
 * being replaced, and IsSame matches by type, folder id and search parameters.
 */
using amazon.lib;
using UnityEngine;
using vim;

namespace cde.maingallery
{
    public class BoxOpenData : BaseOpenData
    {
        public string FolderId
        {
            get;
            private set;
        }

        /// <summary>
        /// Unlike the Asite and Forge shortcuts, a Box shortcut carries a folder: its path_id
        /// becomes FolderId.
        /// </summary>
        static public BoxOpenData GetForShortcut(ProjectExternalLinks.Shortcut shortcut, IMainGalleryItemId itemToSelect = null, PathSource pathSource = null, SearchParams searchData = null, bool refreshData = false)
        {
            if (null == pathSource)
            {
                pathSource = PathSource.CreateForBoxShortcut(shortcut);
            }

            return new BoxOpenData(shortcut.path_id, itemToSelect, pathSource, searchData, refreshData);
        }
        static public BoxOpenData GetForFolder(amazon.lib.Box.Folder folder, IMainGalleryItemId itemToSelect = null, PathSource pathSource = null, SearchParams searchData = null, bool refreshData = false)
        {
            if (null == pathSource)
            {
                pathSource = PathSource.CreateForBox(folder);
            }

            return new BoxOpenData(folder.id, itemToSelect, pathSource, searchData, refreshData);
        }
        /// <summary>
        /// Only itemShort.id is used, both for the default path source and as FolderId.
        /// </summary>
        static public BoxOpenData GetForFolder(amazon.lib.Box.ItemShort itemShort, IMainGalleryItemId itemToSelect = null, PathSource pathSource = null, SearchParams searchData = null, bool refreshData = false)
        {
            if (null == pathSource)
            {
                pathSource = PathSource.CreateForBox(itemShort.id);
            }

            return new BoxOpenData(itemShort.id, itemToSelect, pathSource, searchData, refreshData);
        }

        static public BoxOpenData GetForFolder(string folderId, IMainGalleryItemId itemToSelect = null, PathSource pathSource = null, SearchParams searchData = null, bool refreshData = false)
        {
            if (null == pathSource)
            {
                pathSource = PathSource.CreateForBox(folderId);
            }
            return new BoxOpenData(folderId, itemToSelect, pathSource, searchData, refreshData);
        }

        private BoxOpenData(string folderId, IMainGalleryItemId itemToSelect = null, PathSource pathSource = null, SearchParams searchData = null, bool refreshData = false)
            : base(itemToSelect, pathSource, searchData, refreshData)
        {
            FolderId = folderId;
        }
        /// <summary>
        /// Passes this as BoxOpenData, so the loader's Box-specific LoadFrom overload is chosen.
        /// </summary>
        public override void LoadIn(IMainGalleryItemsLoader loader)
        {
            loader.LoadFrom(this);
        }

        public override BaseOpenData CloneWithSearch(SearchParams searchData)
        {
            return new BoxOpenData(FolderId, ItemToSelect, PathSource, searchData, RefreshData);
        }

        public override BaseOpenData CloneWithSelection(IMainGalleryItemId selection)
        {
            return new BoxOpenData(FolderId, selection, PathSource, SearchData, RefreshData);
        }

        public override BaseOpenData CloneWithRefresh(bool refreshData)
        {
            return new BoxOpenData(FolderId, ItemToSelect, PathSource, SearchData, refreshData);
        }

        /// <summary>
        /// String == compares by value, so instances built from different factories for the same id
        /// match when their search parameters match too; two null FolderId values also compare
        /// equal.
        /// </summary>
        public override bool IsSame(BaseOpenData otherData)
        {
            var boxOpenData = otherData as BoxOpenData;
            if (null == boxOpenData)
            {
                return false;
            }

            return (FolderId == boxOpenData.FolderId) && base.IsSame(otherData);
        }
    }
}
