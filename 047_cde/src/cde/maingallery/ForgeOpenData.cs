/*
 * Describes which Forge folder the main gallery should open, keeping a string folder id and a
 * display title next to the state inherited from BaseOpenData. The shortcut factory leaves the id
 * null and uses ForgeHelper.ForgeProjectTitle as the title. The FolderInfo factory takes the title
 * from ForgeHelper.GetName, and the string-id factory uses whatever title the caller passes, null
 * by default. Clones carry the title along, but IsSame ignores it.
 */
using amazon.lib;
using UnityEngine;
using static amazon.lib.Forge;

namespace cde.maingallery
{
    public class ForgeOpenData : BaseOpenData
    {
        public string FolderId
        {
            get;
            private set;
        }

        /// <summary>
        /// Display text only; it is null when GetForFolder(string) is called without a title.
        /// </summary>
        public string FolderTitle
        {
            get;
            private set;
        }

        static public ForgeOpenData GetForShortcut(IMainGalleryItemId itemToSelect = null, PathSource pathSource = null, SearchParams searchData = null, bool refreshData = false)
        {
            if (null == pathSource)
            {
                pathSource = PathSource.CreateForForgeShortcut();
            }

            return new ForgeOpenData(null, ForgeHelper.ForgeProjectTitle, itemToSelect, pathSource, searchData, refreshData);
        }

        /// <summary>
        /// folder.id is read unconditionally, so folder must not be null.
        /// </summary>
        static public ForgeOpenData GetForFolder(FolderInfo folder, IMainGalleryItemId itemToSelect = null, PathSource pathSource = null, SearchParams searchData = null, bool refreshData = false)
        {
            if (null == pathSource)
            {
                pathSource = PathSource.CreateForForge(folder);
            }

            return new ForgeOpenData(folder.id, ForgeHelper.GetName(folder), itemToSelect, pathSource, searchData, refreshData);
        }

        /// <summary>
        /// folderTitle comes before itemToSelect, so a caller passing a selection positionally must
        /// also pass a title or use a named argument.
        /// </summary>
        static public ForgeOpenData GetForFolder(string folderId, string folderTitle = null, IMainGalleryItemId itemToSelect = null, PathSource pathSource = null, SearchParams searchData = null, bool refreshData = false)
        {
            if (null == pathSource)
            {
                pathSource = PathSource.CreateForForge(folderId);
            }

            return new ForgeOpenData(folderId, folderTitle, itemToSelect, pathSource, searchData, refreshData);
        }

        ForgeOpenData(string folderId, string folderTitle, IMainGalleryItemId itemToSelect = null, PathSource pathSource = null, SearchParams searchData = null, bool refreshData = false) 
            : base(itemToSelect, pathSource, searchData, refreshData)
        {
            FolderId = folderId;
            FolderTitle = folderTitle;
        }

        public override void LoadIn(IMainGalleryItemsLoader loader)
        {
            loader.LoadFrom(this);
        }

        public override BaseOpenData CloneWithSelection(IMainGalleryItemId selection)
        {
            return new ForgeOpenData(FolderId, FolderTitle, selection, PathSource, SearchData, RefreshData);
        }

        public override BaseOpenData CloneWithSearch(SearchParams searchData)
        {
            return new ForgeOpenData(FolderId, FolderTitle, ItemToSelect, PathSource, searchData, RefreshData);
        }

        public override BaseOpenData CloneWithRefresh(bool refreshData)
        {
            return new ForgeOpenData(FolderId, FolderTitle, ItemToSelect, PathSource, SearchData, refreshData);
        }

        /// <summary>
        /// Example: two instances with FolderId "a" but titles "X" and "Y" and equal search
        /// parameters return true, since the title is not compared.
        /// </summary>
        public override bool IsSame(BaseOpenData otherData)
        {
            var forgeOpenData = otherData as ForgeOpenData;
            if (null == forgeOpenData)
            {
                return false;
            }

            return (FolderId == forgeOpenData.FolderId) && base.IsSame(otherData);
        }
    }
}
