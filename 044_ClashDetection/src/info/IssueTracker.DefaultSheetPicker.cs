// Written from its caller (GUIMarkerEditDefaultSheet) and the sheet list it is given
// (IssueInfoData.DefaultSheetEdit): the picker of an issue's default sheet.
using System;
using aux;
using ui.groups_list;
using ui6;
using SheetWrapper = info.IssueInfoData.DefaultSheetEdit.SheetWrapper;

namespace info
{
    /// <summary>
    /// Single choice of a default sheet. "None" and the sheets the issue can open on form the first
    /// group, the project's other sheets the second, below a delimiter.
    /// </summary>
    public sealed class DefaultSheetSinglePickerPresenter : ListInfoSinglePickerPresenter<DropdownItemSimple, SheetWrapper, DefaultSheetSelectablePresenter>
    {
        private readonly Func<IDelimeterInGroup> delimeterBuilder;

        public DefaultSheetSinglePickerPresenter(Func<IDelimeterInGroup> delimeterBuilder)
        {
            this.delimeterBuilder = delimeterBuilder;
        }

        protected override GroupsListGeneric<DefaultSheetSelectablePresenter> CreateItemsList()
        {
            var comparer = NaturalOrderComparer.Instance;
            var list = new GroupsListGeneric<DefaultSheetSelectablePresenter>(dropdown.ListBuilder, delimeterBuilder, comparer, comparer, false);
            list.ToggleMultiOpertaions(false);
            // SheetWrapper's group ids: 0 for "none" and the possible sheets, 1 for the others.
            list.SetGroup("0", new Group("0"), false, false);
            list.SetGroup("1", new Group("1", string.Empty), false, false);
            return list;
        }

        protected override DefaultSheetSelectablePresenter CreatePresenterFor(SheetWrapper item)
        {
            return new DefaultSheetSelectablePresenter(itemPrefab, item);
        }

        /// <summary>
        /// A null selection matches no entry, so it clears the highlight.
        /// </summary>
        protected override bool IsSameData(SheetWrapper a, SheetWrapper b)
        {
            return a != null && b != null && a.Sheet == b.Sheet;
        }
    }

    /// <summary>
    /// One entry of the default sheet picker; "None" sorts first in its group.
    /// </summary>
    public sealed class DefaultSheetSelectablePresenter : ListItemPresenter6<DropdownItemSimple, SheetWrapper>
    {
        public DefaultSheetSelectablePresenter(DropdownItemSimple prefab, SheetWrapper data)
            : base(prefab, data, data.IsNone ? string.Empty : data.Caption)
        {
            groupId = data.GroupID.ToString();
        }

        protected override string GetCaption()
        {
            return data.Caption;
        }

        protected override void RefreshView()
        {
            if (View != null)
            {
                View.Refresh(Caption, IsSelected, IsToggled);
            }
        }
    }
}
