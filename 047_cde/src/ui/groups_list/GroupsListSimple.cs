/*
 * Fixes the generic groups list to IListItemPresenter items and passes both builders unchanged to
 * the base class.
 */
using System;
using ui6;

namespace ui.groups_list
{
    public class GroupsListSimple : GroupsListGeneric<IListItemPresenter>
    {
        public GroupsListSimple(IListBuilder listBuilder, Func<IDelimeterInGroup> delimeterBuilder)
            : base(listBuilder, delimeterBuilder)
        { }
    }
}
