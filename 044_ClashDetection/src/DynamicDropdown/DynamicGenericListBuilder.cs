/*
 * Holds at most one generic list presenter for the middle section of a dropdown. The list is
 * either handed in from outside or created through the factory with a default group, optionally
 * preceded by a recent group. Build just returns whatever was stored, which is null if nothing was
 * added.
 */
using System;
using aux;
using ui.groups_list;
using ui6;

namespace DynamicDropdown
{
    public class DynamicGenericListBuilder<TPresenter> where TPresenter : 
        class, IToggleablePresenterInGroup, info.IOrderInGroupSetter, IHoverable, ui6.ISelectable
    {
        private GenericListPresenter<TPresenter> presenter;
        
        private static DynamicElementPresenterFactory Factory => Singleton<DynamicElementPresenterFactory>.Instance;
        
        public GenericListPresenter<TPresenter> Build()
        {
            return presenter;
        }
        
        public DynamicGenericListBuilder<TPresenter> AddGenericListFromOutside(GenericListPresenter<TPresenter> presenter)
        {
            AddScrollPresenter(presenter);
            
            return this;
        }
        
        public DynamicGenericListBuilder<TPresenter> ListWithRecent(Func<TPresenter, bool> recentChecker, 
            Func<TPresenter, string> orderInRecentGroup)
        {
            // The recent group, its recentChecker and its orderInRecentGroup are handed to the
            // list's group collection. The default group is set right after.
            var groupRecent = new Group("!R", "Recent");
            
            var list = Factory.GenericListScrollView<TPresenter>();
            list.GroupCollection.AddGroup(groupRecent, recentChecker, orderInRecentGroup);
            list.GroupCollection.SetDefaultGroup(CreateDefaultGroup());
            
            // Only this recent variant turns multi operations off. AddGenericListScrollView leaves
            // the list's own setting untouched.
            list.ToggleMultiOperations(false);
            
            AddScrollPresenter(list);

            return this;
        }

        public DynamicGenericListBuilder<TPresenter> AddGenericListScrollView()
        {
            var list = Factory.GenericListScrollView<TPresenter>();
            list.GroupCollection.SetDefaultGroup(CreateDefaultGroup());
            
            AddScrollPresenter(list);
            return this;
        }
        
        private void AddScrollPresenter(GenericListPresenter<TPresenter>  listPresenter)
        {
            // A second list is rejected with an error log and discarded, and the first list stays
            // in place.
            if(presenter != null)
            {
                UnityEngine.Debug.LogError("We do not support more than one GenericListPresenter");
                return;
            }
            presenter = listPresenter;
        }
        
        private GroupInfo<TPresenter> CreateDefaultGroup()
        {
            var group = new Group("N");
            // The default group orders its items by each item's orderInGroup value.
            return GroupInfo<TPresenter>.CreateDefaultGroup(group, p => p.orderInGroup);
        }
    }
}
