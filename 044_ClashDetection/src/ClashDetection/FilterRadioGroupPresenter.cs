using System;
using System.Collections.Generic;
using input2;
using ui6;
using UnityEngine;

namespace ClashDetection
{
#if false // repeat of ClashResultsFilterInterfaces.cs
    public interface IFilterRadioGroupHolder
    {
        FilterRadioGroupView SpawnRadioGroupView(FilterRadioGroupView prefab);
    }
#endif
    
    /// <summary>
    /// Presenter for a single-choice option group shown inside a filter drop-down. It holds the
    /// option list and selection even when no view exists, so views can be spawned and recycled
    /// freely without losing state.
    /// </summary>
    public abstract class FilterRadioGroupPresenter<T> : IFilterRadioGroupPresenter, IHasHeight
    {
        public event Action<T> OnOptionClicked;

        /// <summary>
        /// Default of T when nothing is selected. For an enum such as ListFilterMode this is its
        /// zero value, which callers can't tell apart from a real selection of that value.
        /// </summary>
        public T Value => current.current != null ? current.current.Data : default;
        /// <summary>
        /// Height comes from the prefab, so it is known before any view is spawned.
        /// </summary>
        public float height => groupPrefab.height;

        private FilterRadioGroupView groupPrefab;
        private FilterRadioGroupItem itemPrefab;

        private List<ItemPresenter> allPresenters = new List<ItemPresenter>();

        private FilterRadioGroupView view;
        /// <summary>
        /// Holds at most one toggled item; setting a new one is how the single-choice rule is kept.
        /// </summary>
        private ToggleHolder<ItemPresenter> current = new ToggleHolder<ItemPresenter>();

        public FilterRadioGroupPresenter(FilterRadioGroupView groupPrefab, FilterRadioGroupItem itemPrefab)
        {
            this.groupPrefab = groupPrefab;
            this.itemPrefab = itemPrefab;
        }

        /// <summary>
        /// The title is set before items are spawned. Items are created in option order, so the
        /// spawn order under the holder matches the order of the options list.
        /// </summary>
        public void CreateView(IFilterRadioGroupHolder dropdown)
        {
            view = dropdown.SpawnRadioGroupView(groupPrefab);

            string titleCaption = GetTitleCaption();
            view.SetTitle(titleCaption);

            foreach (var presenter in allPresenters)
            {
                presenter.CreateView(itemPrefab, view);
            }
        }

        /// <summary>
        /// Item views are released before the group view is recycled, so no item keeps a listener
        /// on a view that has returned to the pool.
        /// </summary>
        public void ReleaseView()
        {
            if (view != null)
            {
                foreach (var presenter in allPresenters)
                {
                    presenter.ReleaseView();
                }

                view.Recycle();
                view = null;
            }
        }

        /// <summary>
        /// Replaces all options and clears the selection. The caller must call RefreshCurrentOption
        /// again to re-select. Item views are only spawned if the group view currently exists.
        /// </summary>
        public void RefreshOptions(List<T> options)
        {
            foreach (var presenter in allPresenters)
            {
                presenter.ReleaseView();
            }

            allPresenters.Clear();

            // Drops the old selection so no presenter outside the new list stays toggled.
            current.Set(null);

            foreach (var option in options)
            {
                string caption = GetOptionCaption(option);
                var presenter = new ItemPresenter(option, caption);
                // The lambda captures this loop's presenter. The handler is never removed, but the
                // presenter is discarded on the next refresh.
                presenter.OnClick += () => Presenter_OnClick(presenter);

                allPresenters.Add(presenter);

                if (view != null)
                {
                    presenter.CreateView(itemPrefab, view);
                }
            }
        }

        /// <summary>
        /// An option not in the list leaves the current selection unchanged and only logs an error.
        /// </summary>
        public void RefreshCurrentOption(T optionToSelect)
        {
            var presenter = allPresenters.Find((x)=>IsSameOption(x.Data, optionToSelect));
            if (presenter != null)
            {
                current.Set(presenter);
            }
            else
            {
                LogFailedToSetCurrent(optionToSelect);
            }
        }

        public void RefreshLocale()
        {
            string titleCaption = GetTitleCaption();
            view?.SetTitle(titleCaption);

            foreach (var presenter in allPresenters)
            {
                T option = presenter.Data;
                string caption = GetOptionCaption(option);
                presenter.SetCaption(caption);
            }
        }

        protected abstract bool IsSameOption(T option, T other);

        protected abstract string GetTitleCaption();

        protected abstract string GetOptionCaption(T option);

        private void Presenter_OnClick(ItemPresenter presenter)
        {
            OnOptionClicked?.Invoke(presenter.Data);
        }

        private void LogFailedToSetCurrent(T option)
        {
            string caption = GetOptionCaption(option);
            Debug.LogErrorFormat("Could not set current option - specified option {0} ({1}) is not present in radio group", caption, option);
        }

        /// <summary>
        /// Keeps IsToggled and the caption on the presenter so a view spawned later shows the right
        /// state.
        /// </summary>
        private class ItemPresenter : ITogglable, IHasToggleState
        {
            public event Action OnClick;

            public T Data { get; }
            public bool IsToggled { get; private set; }

            private string caption;
            private FilterRadioGroupItem view;

            public ItemPresenter (T data, string caption)
            {
                Data = data;
                this.caption = caption;
            }

            public void CreateView(FilterRadioGroupItem prefab, FilterRadioGroupView groupView)
            {
                view = groupView.SpawnItemView(prefab);

                // The listener is added on each CreateView and removed in ReleaseView, so each
                // spawn/release pair stays balanced.
                view.OnClick.AddListener(DispatchClick);
                view.SetState(IsToggled);
                view.SetCaption(caption);
            }

            public void ReleaseView()
            {
                if (view != null)
                {
                    view.OnClick.RemoveListener(DispatchClick);

                    view.Recycle();
                    view = null;
                }
            }

            public void Toggle(bool state)
            {
                IsToggled = state;

                view?.SetState(IsToggled);
            }

            public void SetCaption(string caption)
            {
                this.caption = caption;

                view?.SetCaption(caption);
            }

            private void DispatchClick()
            {
                OnClick?.Invoke();
            }
        }
    }
}
