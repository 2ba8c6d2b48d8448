/*
 * Assembles a DynamicDropdownWithGenericListModel from three builders: top elements, the middle
 * generic list, and bottom elements. Build first builds the three parts and looks for a search
 * presenter among the built top and bottom elements. It then attaches custom or default search
 * logic to the list and, when a search presenter exists, installs a default Esc behaviour. Finally
 * it registers the list as a hotkey consumer and builds the hotkey model. One CloseEventProvider
 * is shared by the hotkey builder and the resulting model.
 */
using System;
using aux;
using ui.groups_list;
using input2;
using info;
using ui6;
using UnityEngine;

namespace DynamicDropdown
{
    public class DynamicDropdownWithGenericListModelBuilder<TPresenter> where TPresenter : 
        class, IToggleablePresenterInGroup, IOrderInGroupSetter, IHoverable, ui6.ISelectable
    {
        /// <summary>
        /// Signature for custom search logic. It receives the search text property and the list
        /// presenter the logic works on.
        /// </summary>
        public delegate BaseGenericListSearch<TPresenter> SearchPropertyConstruct(
            IEventedProperty<string> search, GenericListPresenter<TPresenter> genericListPresenter);

        public DynamicLayoutElementCollectionBuilder TopModelBuilder { get; } = new DynamicLayoutElementCollectionBuilder();
        public DynamicGenericListBuilder<TPresenter> MiddleGenericListBuilder { get; } = new DynamicGenericListBuilder<TPresenter>();
        public DynamicLayoutElementCollectionBuilder BottomModelBuilder { get; } = new DynamicLayoutElementCollectionBuilder();
        public CloseEventProvider CloseEventProvider { get; } = new CloseEventProvider();
        public HotkeyBuilder HotkeyBuilder { get; }
        private readonly float maxAllowedHeight;
        
        /// <summary>
        /// While this is null, Build uses the default search logic whenever a search presenter is
        /// found.
        /// </summary>
        private SearchPropertyConstruct searchPropertyConstruct;
        
        private static DynamicElementPresenterFactory Factory => Singleton<DynamicElementPresenterFactory>.Instance;
        
        public DynamicDropdownWithGenericListModelBuilder(float maxAllowedHeight, string consumerPrefix)
        {
            this.maxAllowedHeight = maxAllowedHeight;
            HotkeyBuilder = new HotkeyBuilder(consumerPrefix, CloseEventProvider);
        }

        #region named methods

        /// <summary>
        /// This only stores the factory, which Build invokes later. Calling this method again
        /// replaces the earlier factory.
        /// </summary>
        public DynamicDropdownWithGenericListModelBuilder<TPresenter> AddCustomSearchLogic(SearchPropertyConstruct customSearchLogicConstruct)
        {
            searchPropertyConstruct = customSearchLogicConstruct;
            return this;
        }
        
        #endregion

        public DynamicDropdownWithGenericListModel<TPresenter> Build()
        {
            #region compose
            
            var top = TopModelBuilder.Build();
            var list = MiddleGenericListBuilder.Build();
            var bottom = BottomModelBuilder.Build();

            // The search lookup runs on the builders after their parts are built. Top is checked
            // before bottom, so when both contain a search presenter the top one is used.
            var searchPresenter = TryFindSearch();
            // This yields null when there is no search presenter. It throws if custom search logic
            // was supplied without a search presenter.
            BaseGenericListSearch<TPresenter> search = TryCreateSearchLogic(searchPresenter, list);
            // This must run before HotkeyBuilder.Build below, since Build turns the Esc logic set
            // at that moment into the Esc trigger.
            TryAddDefaultEscLogic(searchPresenter, list);
            
            // Puts the list's ItemList into the consumer queue, which Consume feeds before the
            // triggers.
            HotkeyBuilder.RegisterConsumer(list.ItemList);
            #endregion
            var model = new DynamicDropdownWithGenericListModel<TPresenter>
            {
                Top = top,
                Presenter = list,
                Bottom = bottom,
                SearchLogic = search,
                SearchPresenter = searchPresenter,
                MaxAllowedHeight = maxAllowedHeight,
                HotkeyModel = HotkeyBuilder.Build(),
                CloseEventProvider = CloseEventProvider
            };
            
            return model;
        }
        
        private BaseGenericListSearch<TPresenter> TryCreateSearchLogic(
            ISearchPresenter searchPresenter, GenericListPresenter<TPresenter> genericListPresenter)
        {
            BaseGenericListSearch<TPresenter> search = null;
                    
            // With a search presenter, a custom factory takes precedence over the default. Without
            // one, a custom factory is an error, while having no factory simply leaves the search
            // logic null.
            var customSearchExist = searchPropertyConstruct != null;
            if (searchPresenter != null)
            {
                search = searchPropertyConstruct == null
                    ? CreateDefaultSearchLogic(searchPresenter.SearchValue, genericListPresenter)
                    : searchPropertyConstruct(searchPresenter.SearchValue, genericListPresenter);
            }
            else if (customSearchExist)
            {
                throw new Exception("Can't create search logic without 'ISearchPresenter'");
            }
                        
            return search;
        }

        private void TryAddDefaultEscLogic(ISearchPresenter searchPresenter, 
            GenericListPresenter<TPresenter> genericListPresenter)
        {
            // When the search field reports a Unity cancel, Esc clears the search and calls
            // SelectFirstPresenterPassive, leaving the dropdown open. In every other case Esc
            // fires the shared close event.
            void closeDropdownLogic(ISearchPresenter searchPresenter, GenericListPresenter<TPresenter> listPresenter)
            {
                if (searchPresenter.WasCanceledByUnity)
                {
                    searchPresenter.ResetSearch();
                    listPresenter.ItemList.SelectFirstPresenterPassive();
                    return;
                }
                CloseEventProvider.FireCloseFromHotKeysEvent();
            }
            
            // A caller's Esc logic is kept. With no search presenter nothing is added here, and
            // HotkeyBuilder.Build falls back to plain closing unless Esc was disabled.
            if (HotkeyBuilder.hasEscLogic == false && searchPresenter != null)
            {
                HotkeyBuilder.AddCustomEscLogic(() =>closeDropdownLogic(searchPresenter, genericListPresenter));
            }
        }
        
        private ISearchPresenter TryFindSearch()
        {
            // Because of the short-circuit, the bottom builder is searched only when the top
            // builder has no ISearchPresenter.
            if (TopModelBuilder.TryFindPresenter<ISearchPresenter>(out var searchPresenter)
             || BottomModelBuilder.TryFindPresenter<ISearchPresenter>(out searchPresenter))
            {
                return searchPresenter;
            }

            return null;
        }
        
        private BaseGenericListSearch<TPresenter> CreateDefaultSearchLogic(
            IEventedProperty<string> searchValue, GenericListPresenter<TPresenter> genericListPresenter)
        {
            return new DefaultGenericListSearchLogic<TPresenter>(genericListPresenter, searchValue);
        }
    }
}
