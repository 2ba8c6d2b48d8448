using System.Collections.Generic;
using System.Linq;
using SharedGui.Cads.Sheets.Components;
using SharedGui.Cads.Sheets.Infrastructure;
using SharedGui.Cads.Sheets.ViewModels;
using vim;
using Xunit;

namespace Program.Tests.Gui
{
    /// <summary>The sheet picker's tree, built from what a host provider offers, gives back the picked sheets.</summary>
    public class SheetPickerTests
    {
        /// <summary>A host provider as the plug-ins write it: the base tree, built at construction.</summary>
        private class HostSheets : BaseSheetsProvider
        {
            public HostSheets(SheetContainer sheets, ExportParams exportParams)
                : base(sheets, exportParams, HostApp.Id.Autocad)
            {
                SheetNode.NodeCheckedHandler = null; // a CAD provider of another test sets its own static handler
                InitTreeSelection(ExportParams);
            }
        }

        private static SheetContainer Drawing()
        {
            var root = new SheetContainer("Drawing");
            root.Add(new SSheet("A-101", 101) { guid = "g101" });
            var details = new SheetContainer("Details");
            details.Add(new SSheet("D-201", 201) { guid = "g201" });
            details.Add(new SSheet("D-202", 202) { guid = "g202" });
            root.Add(details);
            return root;
        }

        private static void Click(SheetNode node, bool isChecked)
        {
            CheckBoxId.Id = node.Id;   // what the tree's check box records before it sets the value
            node.IsChecked = isChecked;
        }

        [Fact]
        public void OfferedSheetsArePickedAndReturned()
        {
            var provider = new HostSheets(Drawing(), new ExportParams());

            var all = Assert.Single(provider.Sheets);
            Assert.Equal(string.Format(PellaTia.Resources.Filter_AllSheetsWithoutIgnored, 3), all.Text);
            var details = all.Children.Single(n => n.Text == "Details");
            var d201 = details.Children.Single(n => n.Text == "D-201");

            Click(d201, false);

            Assert.Null(details.IsChecked);
            Assert.Null(all.IsChecked);
            bool isAll = true;
            var picked = provider.GetSelectedSheets(ref isAll);
            Assert.Equal(new[] { 202, 101 }, picked.Select(s => s.id));
            Assert.False(isAll);
        }

        [Fact]
        public void EarlierSelectionIsRestoredByIdOrGuid()
        {
            var exportParams = new ExportParams { string_sheets = new List<string> { "g202", "101" } };
            var provider = new HostSheets(Drawing(), exportParams);

            bool isAll = true;
            var picked = provider.GetSelectedSheets(ref isAll);

            Assert.Equal(new[] { 202, 101 }, picked.Select(s => s.id));
            var details = provider.Sheets[0].Children.Single(n => n.Text == "Details");
            Assert.Null(details.IsChecked);
        }

        [Fact]
        public void EarlierSelectionOfASheetNamedLikeAnotherIsRestoredOnThatSheet()
        {
            var root = new SheetContainer("Drawing");
            var level1 = new SheetContainer("Level 1");
            level1.Add(new SSheet("Plan", 301) { guid = "g301" });
            var level2 = new SheetContainer("Level 2");
            level2.Add(new SSheet("Plan", 302) { guid = "g302" });
            root.Add(level1);
            root.Add(level2);
            var provider = new HostSheets(root, new ExportParams { string_sheets = new List<string> { "g302" } });

            bool isAll = true;
            Assert.Equal(new[] { 302 }, provider.GetSelectedSheets(ref isAll).Select(s => s.id));
        }

        [Fact]
        public void UncheckingAFolderUnchecksItsSheets()
        {
            var provider = new HostSheets(Drawing(), new ExportParams());
            var all = provider.Sheets[0];

            Click(all, false);

            bool isAll = true;
            Assert.Empty(provider.GetSelectedSheets(ref isAll));
            Assert.All(all.Children, n => Assert.False(n.IsChecked));
        }

        [Fact]
        public void UncheckingASheetUnderTwoFoldersSetsEachFolderFromItsOwnSheets()
        {
            SheetNode.NodeCheckedHandler = null;
            var shared = new SheetNode { Text = "A-101" };
            var other = new SheetNode { Text = "A-102" };
            var first = new SheetNode { Text = "Plans" };
            var second = new SheetNode { Text = "Issued" };
            first.Children.Add(shared);
            first.Children.Add(other);
            other.Parent.Add(first);
            second.Children.Add(shared);
            shared.Parent.Add(first);
            shared.Parent.Add(second);

            Click(shared, false);

            Assert.Null(first.IsChecked);
            Assert.False(second.IsChecked);
        }
    }
}
