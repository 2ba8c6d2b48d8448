/*
 * Presents a scrollable, grouped list of presenters inside a pooled scroll view. The constructor
 * builds a group collection, a list-builder proxy and a GroupsListGeneric that draws through that
 * proxy. The proxy receives the view's real builder in SubscribeForView and releases it in
 * UnsubscribeFromView. SetListItems has to run before the view appears, because SubscribeForView,
 * RefreshView and both group methods iterate the stored presenter list. Hovering an item passively
 * selects it, and Enter turns on the toggled presenter if it is off.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ui.groups_list;
using info;
using ui6;

namespace DynamicDropdown
{
    public class GenericListPresenter<TPresenter> : DynamicElementPresenter<GenericListScrollView>
        where TPresenter : class, IToggleablePresenterInGroup, IOrderInGroupSetter, IHoverable, ui6.ISelectable
    {
        public GroupInfoCollection<TPresenter> GroupCollection { get; }
        public GroupsListGeneric<TPresenter> ItemList { get; }

        private readonly CustomHeightListBuilderProxy listBuilderProxy;
        private List<TPresenter> presenters;
        /// <summary>
        /// Kept until SubscribeForView passes it to ItemList, so a value set while no view exists
        /// still takes effect when the view appears.
        /// </summary>
        private bool isToggleMultiOperations;

        public GenericListPresenter(GenericListScrollView prefab, Func<IDelimeterInGroup> delimeter, IComparer<string> groupComparer, IComparer<string> orderInGroup)
        : base(prefab)
        {
            GroupCollection = new GroupInfoCollection<TPresenter>();
            listBuilderProxy = new CustomHeightListBuilderProxy();
            ItemList = new GroupsListGeneric<TPresenter>(listBuilderProxy, delimeter, groupComparer, orderInGroup);
        }

        public void RefreshGroups()
        {
            foreach (var presenter in presenters) GroupCollection.RefreshPresenterGroup(presenter);
        }

        public void SetAllItemInDefaultGroup()
        {
            foreach (var presenter in presenters) GroupCollection.SetItemInDefaultGroup(presenter);
        }

        public void ToggleMultiOperations(bool value)
        {
            isToggleMultiOperations = value;
        }

        public void SetListItems(List<TPresenter> data)
        {
            presenters = data;
            // Sums every item's height whether filtered or not; for example, three items of 40
            // give 120. RefreshHeight later counts only unfiltered wrappers.
            height = 0;
            foreach (var presenter in presenters)
            {
                // Each lambda captures its own presenter, so the hover handlers know which item to
                // select or deselect.
                presenter.OnBeginHover += () => Presenter_OnBeginHover(presenter);
                presenter.OnEndHover += () => Presenter_OnEndHover(presenter);
                height += presenter.height;
            }
        }

        public void RefreshHeight()
        {
            height = 0;
            foreach (var item in ItemList.Wrappers)
            {
                if (item.isFiltered)
                {
                    continue;
                }

                height += item.height;
            }


            if (IsViewExist)
            {
                var rawImage = View.GetComponent<RectTransform>();
                var rect = rawImage.rect;
                rect.Set(rawImage.rect.x, rawImage.rect.y, rawImage.rect.width, rawImage.rect.height);
            }
        }

        protected override void RefreshView()
        {
            ItemList.FullRefresh(presenters);
        }

        protected override void SubscribeForView()
        {
            listBuilderProxy.SetListBuilder(View.CustomHeightListBuilder);

            // Enumerating GroupCollection yields the added groups and then the default group, and
            // each is registered under its order.
            foreach (var groupInfo in GroupCollection)
            {
                ItemList.SetGroup(groupInfo.Group.order, groupInfo.Group);
            }

            // The multi-operation flag and the groups are applied before FullRefresh, so the first
            // fill uses them. The builder is then scrolled to the top and marked dirty before the
            // proxy and the list become active.
            ItemList.ToggleMultiOpertaions(isToggleMultiOperations);
            ItemList.FullRefresh(presenters);
            ItemList.OnItemsSelectedByEnterWithFirstItem += EnterHandler;
            View.CustomHeightListBuilder.ScrollToTop();
            View.CustomHeightListBuilder.SetDirty();
            listBuilderProxy.IsActive = true;
            ItemList.IsActive = true;
        }

        protected override void UnsubscribeFromView()
        {
            // Mirrors SubscribeForView in reverse. Groups are removed and both parts are
            // deactivated before the builder is released, so the next subscription registers the
            // groups again.
            ItemList.RemoveAllGroups();
            listBuilderProxy.IsActive = false;
            ItemList.IsActive = false;
            ItemList.OnItemsSelectedByEnterWithFirstItem -= EnterHandler;
            listBuilderProxy.ReleaseListBuilder();
        }

        private void EnterHandler(List<ToggleDataStruct<TPresenter>> selectedItems, TPresenter toggledPresenter)
        {
            // Only switches on: an already toggled presenter is left as is, so Enter does not
            // untoggle it here.
            if (toggledPresenter.IsToggled == false) toggledPresenter.Toggle(true);
        }

        private void Presenter_OnBeginHover(TPresenter presenter)
        {
            ItemList.SelectSpecificPresenterPassive(presenter);
        }

        private void Presenter_OnEndHover(TPresenter presenter)
        {
            ItemList.DeselectSpecificPresenterPassive(presenter);
        }
    }
}
