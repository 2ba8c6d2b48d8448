/*
 * Models one node of a two-level file tree: a root has no parent, and any node created with a
 * parent is a leaf. Leaves store their own existence and duplicate flags, while a root derives
 * both from its children. To keep that derived state current, the root subscribes to each added
 * child's PropertyChanged and re-raises Exists and Duplicated whenever a child changes.
 * MarkDuplicates flags the children of one root whose display names also appear under another
 * root.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using SharedGui.Data;
using SharedGui.ViewModels;

namespace SharedGui.Scheduler.ViewModels
{
    public class FileTreeNodeViewModel : BaseViewModel, ITreeNode, IComparable<ITreeNode>
    {
        private bool _exists;
        private bool _duplicated;
        private bool _isVisible = true;

        public ObservableCollection<ITreeNode> Children { get; } = new ObservableCollection<ITreeNode>();

        public FileTreeNodeViewModel(string displayName, string name, FileTreeNodeViewModel parent = null)
        {
            NodeType = parent is null ? TreeNodeType.Root : TreeNodeType.Leaf;
            DisplayName = displayName;
            NodeId = name;
            Parent = parent;
            // && binds tighter than ||, so a root exists if its path is a directory or a file, and
            // a leaf only if its path is a file; a root's getter ignores this stored value anyway.
            Exists = parent is null && Directory.Exists(name) || File.Exists(name);
            Children.CollectionChanged += Children_OnCollectionChanged;
        }

        public TreeNodeType NodeType { get; }

        public string DisplayName { get; }

        public string NodeId { get; }

        public ITreeNode Parent { get; }

        public bool IsVisible
        {
            get => _isVisible;
            set => SetField(ref _isVisible, value);
        }

        public bool Exists
        {
            // A root reports true only when every child exists; a root with no children reports
            // true, because All is true on an empty sequence.
            get => Parent is null ? Children.OfType<FileTreeNodeViewModel>().All(c => c.Exists) : _exists;
            set => SetField(ref _exists, value);
        }

        public bool Duplicated
        {
            // A root is duplicated when any child is; with no children it reports false.
            get => Parent is null ? Children.OfType<FileTreeNodeViewModel>().Any(c => c.Duplicated) : _duplicated;
            set => SetField(ref _duplicated, value);
        }

        public int CompareTo(ITreeNode other)
        {
            if (ReferenceEquals(this, other))
            {
                return 0;
            }

            if (other is null)
            {
                return 1;
            }

            // Ordinal comparison, so "B" sorts before "a"; ties fall through to NodeId and then to
            // the default comparer on the parents.
            var result = string.Compare(DisplayName, other.DisplayName, StringComparison.Ordinal);
            if (result != 0)
            {
                return result;
            }

            result = string.Compare(NodeId, other.NodeId, StringComparison.Ordinal);
            return result != 0
                ? result
                : Comparer<ITreeNode>.Default.Compare(Parent, other.Parent);
        }

        public void MarkDuplicates(FileTreeNodeViewModel otherParent)
        {
            // Only roots take part; called on a leaf this does nothing.
            if (Parent is not null)
            {
                return;
            }

            // Skips comparing a root with itself or with a root equal by name, id and parent.
            if (CompareTo(otherParent) == 0)
            {
                return;
            }

            foreach (var child in Children.OfType<FileTreeNodeViewModel>())
            {
                // Matches by DisplayName only, with ordinal equality; flags are set here but never
                // cleared, so a child stays marked after the other root loses its match.
                if (otherParent.Children.OfType<FileTreeNodeViewModel>().FirstOrDefault(c => c.DisplayName == child.DisplayName) is not null)
                {
                    child.Duplicated = true;
                }
            }
        }

        private void Children_OnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Only the first removed and the first added item of each change are unhooked or
            // hooked.
            if (e.OldItems?[0] is FileTreeNodeViewModel oldItem)
            {
                oldItem.PropertyChanged -= Child_OnPropertyChanged;
            }

            if (e.NewItems?[0] is FileTreeNodeViewModel newItem)
            {
                newItem.PropertyChanged += Child_OnPropertyChanged;
            }

            // Exists on a root depends on the set of children, so bindings are told to read it
            // again.
            OnPropertyChanged(nameof(Exists));
        }

        private void Child_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change to any property of a child re-raises both derived values on this node.
            OnPropertyChanged(nameof(Exists));
            OnPropertyChanged(nameof(Duplicated));
        }
    }
}
