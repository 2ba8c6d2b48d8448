/*
 * Concrete tree view that uses the base row view and a plain Presenter with no extra state. A
 * context-menu test builds a two-root sample hierarchy and shows it through Refresh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ui6.treeView
{
    public class TreeViewBase : TreeView<TreeViewBase.Presenter, ElementView>
    {
        [ContextMenu("Tests/Default")]
        private void TestDefault()
        {
            var items = new List<Presenter>();
            
            var folder1 = new Presenter("Folder 1");
            items.Add(folder1);

            // Children are added without changeParent, so their Parent stays null.
            folder1.AddChild(new Presenter("Folder 231"));
            var folder = new Presenter("Folder 231");
            folder1.AddChild(folder);
            folder.AddChild(new Presenter("SubSubFolder"));
            
            folder1.AddChild(new Presenter("Folder 231"));

            items.Add(new Presenter("Folder 2"));
            
            // Refresh starts with Clear, which releases and empties presenters, so entries added
            // here are dropped before the tree is flattened again.
            presenters.Add(items[0]);
            presenters.AddRange(items);
            
            Refresh(items);
        }

        public class Presenter : PresenterBase
        {
            public Presenter(string name) : base(name)
            {
            }
        }
    }
}
