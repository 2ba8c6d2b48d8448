/*
 * Abstract gallery open request holding the item to select, the search, the path source and a
 * refresh flag. Subclasses add their folder identity, implement the clone-with-one-change methods
 * and route themselves to a loader.
 */
using UnityEngine;

namespace cde.maingallery
{
    public abstract class BaseOpenData
    {
        public IMainGalleryItemId ItemToSelect
        {
            get;
            private set;
        }

        public SearchParams SearchData
        {
            get;
            private set;
        }

        public PathSource PathSource
        {
            get;
            protected set;
        }

        public bool RefreshData
        {
            get;
            protected set;
        }

        protected BaseOpenData(IMainGalleryItemId itemToSelect = null, PathSource pathSource = null, SearchParams searchData = null, bool refreshData = false)
        {
            ItemToSelect = itemToSelect;
            PathSource = pathSource;
            SearchData = searchData;
            RefreshData = refreshData;
        }

        /// <summary>
        /// Compares search parameters only; the subclasses check type and folder first and then
        /// call this.
        /// </summary>
        virtual public bool IsSame(BaseOpenData otherData)
        {
            return SearchParams.IsSame(SearchData, otherData.SearchData);
        }

        /// <summary>
        /// Subclasses implement this as loader.LoadFrom(this), so overload resolution picks the
        /// loader method for the concrete type.
        /// </summary>
        public abstract void LoadIn(IMainGalleryItemsLoader loader);
        public abstract BaseOpenData CloneWithSearch(SearchParams searchData);
        public abstract BaseOpenData CloneWithSelection(IMainGalleryItemId selection);
        public abstract BaseOpenData CloneWithRefresh(bool refreshData);
    }
}
