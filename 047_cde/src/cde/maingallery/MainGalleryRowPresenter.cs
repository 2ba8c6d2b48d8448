using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;


namespace cde.maingallery
{
    // repeat of IMainGalleryRowPresenter in cde/cde_query.cs (the fuller copy, the one the gallery builds on)
#if CDE_QUERY_REPEAT
    public interface IMainGalleryRowPresenter : IClickable, IDoubleClickable, ISelectable, ITogglable, IFilterable
    {
        event Action OnMultiselectClick;
        event Action OnMultiselectShiftClick;

        bool IsViewExist { get; }
        bool isFiltered { get; set; }

        MultiSelectData MultiSelectData { get; }
        float height { get; }

        void SetPosition(float x, float y);
        void SetAvailableWidth(float width); // width of all presenters when rows are aligned columns by columns
        void SetMultiSelectData(MultiSelectData multiSelect);
        void Create(Transform parent);
        void Release();
    }
#endif


    /// <summary>
    /// One table row: a name cell on the left plus property cells aligned to the right, all acting
    /// as one unit for clicks, selection and toggling.
    /// </summary>
    public abstract class MainGalleryRowPresenter<T> : IMainGalleryRowPresenter where T : IMainGalleryItemModel
    {
        protected MainGalleryPropertyItem propPrefab;

        private Vector2 selfPosition;
        private float selfAvailableWidth;

        private MainGalleryNamePresenter namePresenter;
        private List<IMainGalleryPropertyPresenter> propertyPresenters;


        public bool IsViewExist => namePresenter.IsViewExist;

        public float height => namePresenter.height;

        /// <summary>
        /// Select and Toggle always push the same state to every cell, so the name cell stands for
        /// the whole row.
        /// </summary>
        public bool IsSelected => namePresenter.IsSelected;  // others already has same state
        public bool IsToggled => namePresenter.IsToggled;  // others already has same state

        public bool isFiltered
        {
            get => namePresenter.isFiltered;
            set => namePresenter.isFiltered = value;
        }

        public T Data { get; }
        public MultiSelectData MultiSelectData => namePresenter.MultiSelectData;


        public event Action OnClick;
        public event Action OnDoubleClick;
        public event Action OnDoubleShiftClick;
        public event Action OnMultiselectClick;
        public event Action OnMultiselectShiftClick;


        // ##  life cycle public  ######################################################################################

        public MainGalleryRowPresenter(
            T model,
            MainGalleryNameItem namePrefab,
            MainGalleryPropertyItem propPrefab)
        {
            Data = model;
            this.propPrefab = propPrefab;

            // Property presenters are built before the name presenter, so CreatePropertyPresenters
            // must not use namePresenter; it can use Data and propPrefab, which are set just
            // above.
            propertyPresenters = CreatePropertyPresenters();
            foreach (var propertyPresenter in propertyPresenters)
            {
                propertyPresenter.OnClick += HandleClick;
                propertyPresenter.OnDoubleClick += HandleDoubleClick;
                propertyPresenter.OnDoubleShiftClick += HandleDoubleShiftClick;
            }

            // Only the name cell raises multiselect events; property cells forward plain and
            // double clicks only.
            namePresenter = new(model, namePrefab);
            namePresenter.OnClick += HandleClick;
            namePresenter.OnDoubleClick += HandleDoubleClick;
            namePresenter.OnDoubleShiftClick += HandleDoubleShiftClick;
            namePresenter.OnMultiselectClick += HandleMultiSelectClick;
            namePresenter.OnMultiselectShiftClick += HandleMultiSelectShiftClick;
        }

        public void SetMultiSelectData(MultiSelectData multiSelect)
        {
            namePresenter.SetMultiSelectData(multiSelect);
        }


        // ##  life cycle interface methods  ###########################################################################

        public void ForceRefresh()
        {
            namePresenter.ForceRefresh();
            foreach (var propertyPresenter in propertyPresenters)
            {
                propertyPresenter.ForceRefresh();
            }
        }

        public void SetAvailableWidth(float width)
        {
            // Skips the layout pass when the width is unchanged; the initial width is 0, so
            // setting 0 first does not lay anything out.
            if (width != selfAvailableWidth)
            {
                selfAvailableWidth = width;
                RepositionChildren();
            }
        }

        public void Select(bool state)
        {
            namePresenter.Select(state);
            foreach (var propertyPresenter in propertyPresenters)
            {
                propertyPresenter.Select(state);
            }
        }

        public void Toggle(bool state)
        {
            namePresenter.Toggle(state);
            foreach (var propertyPresenter in propertyPresenters)
            {
                propertyPresenter.Toggle(state);
            }
        }

        public void Create(Transform parent)
        {
            // All cells are parented to the same transform, and positions are set separately
            // through SetPosition.
            namePresenter.Create(parent);
            foreach (var propertyPresenter in propertyPresenters)
            {
                propertyPresenter.Create(parent);
            }
        }

        public void SetPosition(float x, float y)
        {
            selfPosition = new Vector2(x, y);
            RepositionChildren();
        }

        public void Release()
        {
            namePresenter.Release();
            foreach (var propertyPresenter in propertyPresenters)
            {
                propertyPresenter.Release();
            }
        }


        // ##  init  ###################################################################################################

        protected abstract List<IMainGalleryPropertyPresenter> CreatePropertyPresenters();


        // ##  private  ################################################################################################

        private void RepositionChildren()
        {
            // Cells are placed from the right edge leftwards, and whatever width remains goes to
            // the name cell. Example: available 500 with widths 190 and 87 puts size at x+413,
            // date at x+223, and leaves the name 223 wide.
            var widthRight = selfAvailableWidth;
            for (var index = propertyPresenters.Count - 1; index >= 0; index--)
            {
                var propertyPresenter = propertyPresenters[index];
                var x = selfPosition.x + widthRight - propertyPresenter.width;
                propertyPresenter.SetPosition(x, selfPosition.y);
                widthRight -= propertyPresenter.width;
            }

            namePresenter.SetPosition(selfPosition.x, selfPosition.y);
            // The name cell never goes below 165, so on narrow rows it can overlap the property
            // cells instead of shrinking further.
            namePresenter.SetWidth(widthRight > 165 ? widthRight : 165); // min column width
        }

        private void HandleClick()
        {
            OnClick?.Invoke();
        }

        private void HandleDoubleClick()
        {
            OnDoubleClick?.Invoke();
        }

        private void HandleDoubleShiftClick()
        {
            OnDoubleShiftClick?.Invoke();
        }

        private void HandleMultiSelectClick()
        {
            OnMultiselectClick?.Invoke();
        }

        private void HandleMultiSelectShiftClick()
        {
            OnMultiselectShiftClick?.Invoke();
        }
    }
}
