/*
 * Assigns each presenter to a group and gives it a sort key within that group. GroupInfo pairs a
 * Group with a membership test and a key function. The collection keeps an ordered list of these
 * plus one default group. RefreshPresenterGroup takes the first group whose test accepts the
 * presenter and falls back to the default group. The chosen group's order becomes the presenter's
 * groupId, and its key function sets the order in group. Enumeration yields the listed groups in
 * insertion order and then the default group, so SetDefaultGroup should be called before the
 * collection is used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using info;
using ui.groups_list;

namespace DynamicDropdown
{
    public class GroupInfo<TPresenter>
    {
        public readonly Group Group;
        public readonly Func<TPresenter, bool> CheckAvailableForGroup;
        public readonly Func<TPresenter, string> GetOrderInGroup;

        public GroupInfo(Group group, 
                         Func<TPresenter, bool> checkAvailableForGroup, 
                         Func<TPresenter, string> getOrderInGroup)
        {
            CheckAvailableForGroup = checkAvailableForGroup;
            GetOrderInGroup = getOrderInGroup;
            Group = group;
        }

        /// <summary>
        /// The default group's test accepts every presenter.
        /// </summary>
        public static GroupInfo<TPresenter> CreateDefaultGroup(Group group, Func<TPresenter, string> getOrderInGroup) => new GroupInfo<TPresenter>(
            group, _ => true, getOrderInGroup);
    }
    
    public class GroupInfoCollection<TPresenter> : IEnumerable<GroupInfo<TPresenter>> where TPresenter : class, IToggleablePresenterInGroup, IOrderInGroupSetter
    {
        private readonly List<GroupInfo<TPresenter>> groupInfos = new List<GroupInfo<TPresenter>>();
        private GroupInfo<TPresenter> defaultGroup;

        public void SetDefaultGroup(GroupInfo<TPresenter> group)
        {
            defaultGroup = group;
        }

        public void AddGroup(GroupInfo<TPresenter> groupInfo)
        {
            groupInfos.Add(groupInfo);
        }
        
        public void AddGroup(Group group, Func<TPresenter, bool> checkAvailableForGroup, Func<TPresenter, string> getOrderInGroup)
        {
            AddGroup(new GroupInfo<TPresenter>(group, checkAvailableForGroup, getOrderInGroup));
        }

        public void RefreshPresenterGroup(TPresenter presenter)
        {
            var res = false;
            // The first match wins: if groups A and B both accept a presenter, the break means
            // only A is applied.
            foreach (var groupInfo in groupInfos)
            {
                if (!groupInfo.CheckAvailableForGroup(presenter))
                {
                    continue;
                }

                ApplyGroup(presenter, groupInfo);
                res = true;
                break;
            }
            
            if (!res)
            {
                SetItemInDefaultGroup(presenter);
            }
        }
        
        public void SetItemInDefaultGroup(TPresenter presenter)
        {
            ApplyGroup(presenter, defaultGroup);
        }

        private void ApplyGroup(TPresenter presenter, GroupInfo<TPresenter> groupInfo)
        {
            // GenericListPresenter registers each group with the list under this same Group.order
            // value.
            presenter.groupId = groupInfo.Group.order;
            presenter.SetOrderInGroup(groupInfo.GetOrderInGroup(presenter));
        }

        public IEnumerator<GroupInfo<TPresenter>> GetEnumerator()
        {
            foreach (var groupInfo in groupInfos)
            {
                yield return groupInfo;
            }
            
            yield return defaultGroup;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
