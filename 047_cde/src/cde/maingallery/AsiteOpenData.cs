/*
 * Describes which Asite folder the main gallery should open, together with the selection, path
 * source, search and refresh flag inherited from BaseOpenData. The static factories fill in a
 * default PathSource when the caller passes none, and the private constructor stores the folder
 * id. The Clone methods build a new instance that differs in one field. LoadIn hands the object to
 * a loader's LoadFrom overload, and IsSame compares the folder id plus the search parameters.
 */
using static amazon.lib.CDE.Asite;
using amazon.lib;
using UnityEngine;

namespace cde.maingallery
{
    public class AsiteOpenData : BaseOpenData
    {
        public ralveto.CDE.Asite.Id FolderId
        {
            get;
            private set;
        }

        /// <summary>
        /// Shortcut data has no folder id, and IsSame compares that null FolderId, so two shortcut
        /// instances with equal search parameters count as the same.
        /// </summary>
        static public AsiteOpenData GetForShortcut(IMainGalleryItemId itemToSelect = null, PathSource pathSource = null, SearchParams searchParams = null, bool refreshData = false)
        {
            if (null == pathSource)
            {
                pathSource = PathSource.CreateForAsiteShortcut();
            }

            return new AsiteOpenData(null, itemToSelect, pathSource, searchParams, refreshData);
        }

        /// <summary>
        /// folder.id is read unconditionally, so folder must not be null even when a pathSource is
        /// passed.
        /// </summary>
        static public AsiteOpenData GetForFolder(Folder folder, IMainGalleryItemId itemToSelect = null, PathSource pathSource = null, SearchParams searchData = null, bool refreshData = false)
        {
            if(null == pathSource)
            {
                pathSource = PathSource.CreateForAsite(folder);
            }

            return new AsiteOpenData(folder.id, itemToSelect, pathSource, searchData, refreshData);
        }

        static public AsiteOpenData GetForFolder(ralveto.CDE.Asite.Id folderId, IMainGalleryItemId itemToSelect = null, PathSource pathSource = null, SearchParams searchData = null, bool refreshData = false)
        {
            if (null == pathSource)
            {
                pathSource = PathSource.CreateForAsite(folderId);
            }

            return new AsiteOpenData(folderId, itemToSelect, pathSource, searchData, refreshData);
        }

        AsiteOpenData(ralveto.CDE.Asite.Id folderId, IMainGalleryItemId itemToSelect = null, PathSource pathSource = null, SearchParams searchData = null, bool refreshData = false)
            : base(itemToSelect, pathSource, searchData, refreshData)
        {
            FolderId = folderId;
        }

        public override void LoadIn(IMainGalleryItemsLoader loader)
        {
            loader.LoadFrom(this);
        }

        public override BaseOpenData CloneWithSearch(SearchParams searchData)
        {
            return new AsiteOpenData(FolderId, ItemToSelect, PathSource, searchData, RefreshData);
        }

        public override BaseOpenData CloneWithSelection(IMainGalleryItemId selection)
        {
            return new AsiteOpenData(FolderId, selection, PathSource, SearchData, RefreshData);
        }

        public override BaseOpenData CloneWithRefresh(bool refreshData)
        {
            return new AsiteOpenData(FolderId, ItemToSelect, PathSource, SearchData, refreshData);
        }

        /// <summary>
        /// Returns false for null or for any other BaseOpenData subclass; ItemToSelect, PathSource
        /// and RefreshData take no part in the comparison.
        /// </summary>
        public override bool IsSame(BaseOpenData otherData)
        {
            var asiteOpenData = otherData as AsiteOpenData;
            if (null == asiteOpenData)
            {
                return false;
            }

            return (FolderId == asiteOpenData.FolderId) && base.IsSame(otherData);
        }
    }
}
