using System;
using ui.groups_list;
using ui6;
using UnityEngine;
using UnityEngine.UI;


namespace cde.maingallery
{
    // repeat of IMainGalleryPropertyPresenter in cde/cde_query.cs (the fuller copy, the one the gallery builds on)
#if CDE_QUERY_REPEAT
    public interface IMainGalleryPropertyPresenter : IClickable, IDoubleClickable, ISelectable, ITogglable, IFilterable, IHasWidth
    {
        PropTypeFlags Type { get; }

        event Action OnDoubleClick;
        event Action OnDoubleShiftClick;
    }
#endif

    /// <summary>
    /// Base for one non-name cell of a gallery row; each subclass supplies the cell text through
    /// GetPropertyValueString.
    /// </summary>
    public abstract class MainGalleryPropertyPresenter<DATA> : SelectableToggleablePresenter<MainGalleryPropertyItem, DATA>, IMainGalleryPropertyPresenter
    {
        public PropTypeFlags Type { get; }


        public event Action OnDoubleClick;
        public event Action OnDoubleShiftClick;


        public float width { get; }
        private TextAnchor textAnchor;


        public MainGalleryPropertyPresenter(
            PropTypeFlags type, DATA data, MainGalleryPropertyItem prefab, TextAnchor textAnchor = TextAnchor.MiddleLeft)
            : base(data, prefab, prefab.height)
        {
            Type = type;
            // Width is fixed for the presenter's lifetime; a type with no entry in
            // PropColumnsConfig gets 0 and takes no space when the row lays out its columns.
            width = PropColumnsConfig.TryGetWidthByPropType(type);
            this.textAnchor = textAnchor;
        }


        // ##  interface methods  ######################################################################################

        public void ForceRefresh()
        {
            RefreshView();
        }


        // ##  for super class  ########################################################################################

        protected override void RefreshView()
        {
            // The view can be absent while the row is not created, so a refresh before Create or
            // after Release does nothing.
            if (View != null)
            {
                View.Refresh(GetPropertyValueString(), IsSelected, width, textAnchor);
            }
        }

        protected override void SubscribeForView()
        {
            // Base subscription runs first, and the unsubscribe below mirrors it, so View must be
            // set whenever these two are called.
            base.SubscribeForView();

            View.OnDoubleClick += View_OnDoubleClick;
            View.OnDoubleShiftClick += View_OnDoubleShiftClick;
        }

        protected override void UnsubscribeFromView()
        {
            base.UnsubscribeFromView();

            View.OnDoubleClick -= View_OnDoubleClick;
            View.OnDoubleShiftClick -= View_OnDoubleShiftClick;
        }

        /// <summary>
        /// An empty string is a valid result and shows an empty cell.
        /// </summary>
        protected abstract string GetPropertyValueString();


        // ##  private  ################################################################################################

        private void View_OnDoubleClick()
        {
            OnDoubleClick?.Invoke();
        }

        private void View_OnDoubleShiftClick()
        {
            OnDoubleShiftClick?.Invoke();
        }
    }
}
