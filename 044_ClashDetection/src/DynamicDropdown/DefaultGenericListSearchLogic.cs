/*
 * Filters a grouped presenter list as the user types into an evented search string. The base class
 * subscribes Search to the property's OnChanged in its constructor, so every change of the text
 * runs the derived Search. The default logic trims the text. Non-empty text moves all items into
 * the default group once and marks each captioned presenter filtered when its caption fails the
 * wildcard pattern. Empty text restores the regular groups and clears every filter. Each run ends
 * by reordering the list and passively selecting its first presenter.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ui.groups_list;
using info;
using ui6;
using aux;

namespace DynamicDropdown
{
    public abstract class BaseGenericListSearch<TPresenter> where TPresenter : class, IToggleablePresenterInGroup, IOrderInGroupSetter, IHoverable, ui6.ISelectable
    {
        protected IEventedProperty<string> searchValue { get; }
        protected GenericListPresenter<TPresenter> listPresenter { get; }
        protected abstract void Search(string search);

        /// <summary>
        /// Reads ItemList without a null check, so callers test HasItemList first, as Search does.
        /// </summary>
        protected IReadOnlyList<PresenterWrapper<TPresenter>> ListGeneric => listPresenter.ItemList.Wrappers;
        protected bool HasItemList => listPresenter.ItemList != null;

        public BaseGenericListSearch(GenericListPresenter<TPresenter> listPresenter, IEventedProperty<string> searchValue)
        {
            this.searchValue = searchValue;
            this.listPresenter = listPresenter;
            searchValue.OnChanged += Search;
        }
    }

    public class DefaultGenericListSearchLogic<TPresenter> : BaseGenericListSearch<TPresenter>
        where TPresenter : class, IToggleablePresenterInGroup, IOrderInGroupSetter, IHoverable, ui6.ISelectable
    {
        /// <summary>
        /// Records whether SetAllItemInDefaultGroup is in effect, so a run of searches with text
        /// regroups only once and clearing the text regroups back only once.
        /// </summary>
        private bool inDefaultGroup;

        public DefaultGenericListSearchLogic(GenericListPresenter<TPresenter> listPresenter,
                                             IEventedProperty<string> searchValue) : base(listPresenter, searchValue)
        {
        }

        protected override void Search(string searchStr)
        {
            if (!HasItemList)
            {
                return;
            }

            // Null stays null after the trim, so null and whitespace-only text both count as
            // empty; for example "  " becomes "" and clears every filter.
            searchStr = searchStr?.Trim();

            bool searchValueNotEmpty = !string.IsNullOrEmpty(searchStr);

            if (searchValueNotEmpty)
            {
                MoveToDefaultGroup();
            }
            else
            {
                RefreshGroup();
            }

            Regex reg = null;
            foreach (var item in ListGeneric)
            {
                var presenter = item.presenter;
                if (!searchValueNotEmpty)
                {
                    if (presenter != null)
                    {
                        presenter.isFiltered = false;
                    }

                    continue;
                }

                // A presenter without a caption keeps its previous isFiltered value during a
                // non-empty search.
                if (!(presenter is IHasCaption hasCaption))
                {
                    continue;
                }

                // The regex is built at most once per call, and only when a captioned presenter is
                // reached.
                if (reg == null)
                {
                    reg = TypeHelperShared.WildcardToRegex(searchStr, RegexOptions.IgnoreCase);
                }

                bool filter = !reg.IsMatch(hasCaption.Caption);
                presenter.isFiltered = filter;
            }

            // Runs after all flags are set, for empty and non-empty searches alike.
            listPresenter.ItemList.ReOrder();
            listPresenter.ItemList.SelectFirstPresenterPassive();
        }

        private void MoveToDefaultGroup()
        {
            if (inDefaultGroup)
            {
                return;
            }

            inDefaultGroup = true;
            listPresenter.SetAllItemInDefaultGroup();
        }

        private void RefreshGroup()
        {
            if (!inDefaultGroup)
            {
                return;
            }

            inDefaultGroup = false;
            listPresenter.RefreshGroups();
        }
    }
}
