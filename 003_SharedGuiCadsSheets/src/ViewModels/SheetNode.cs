/*
 * A node in a tree of sheets with a three-state check, where a user's check change spreads through
 * the tree. Setting IsChecked raises a change and then, only on the node whose Id equals the
 * shared CheckBoxId.Id, calls the static NodeCheckedHandler. It then pushes the value down to
 * every descendant and recomputes each ancestor from its children. The other nodes reached this
 * way pass through the same setter, but their UpdateTreeChecked returns at once because their Id
 * differs. Parent is a collection, so a node can have several parents, and each of them is
 * recomputed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;
using SharedGui.Cads.Sheets.Helpers;
using vim;

namespace SharedGui.Cads.Sheets.ViewModels
{
    public class SheetNode : BaseViewModel, IComparable<SheetNode>
    {
        /// <summary>
        /// Starts checked; null is the indeterminate state shown when only some children are
        /// checked.
        /// </summary>
        private bool? _isChecked = true;
        private bool? _isVector = true;
        private bool _isExpanded;
        private string _text;
        private Brush _brush;
        private int _hash;

        public SheetNode()
        {
            // A fresh GUID string; propagation runs only while CheckBoxId.Id holds this same
            // value.
            Id = Guid.NewGuid().ToString();
            _hash = 0;
        }

        public ObservableCollection<SheetNode> Children { get; } = new ObservableCollection<SheetNode>();

        public ObservableCollection<SheetNode> Parent { get; } = new ObservableCollection<SheetNode>();

        public SSheet SSheet { get; set; }

        public string SheetId { get; set; }

        public string SheetDocName { get; set; }

        public bool? IsCheckEnabled { get; set; } = true;

        public bool DisplayCheck { get; set; } = true;

        /// <summary>
        /// Shared by all nodes and called once per change that starts propagation, before any other
        /// node is touched.
        /// </summary>
        public static OnNodeCheckedHandler NodeCheckedHandler { get; set; }

        public string Id { get; set; }

        public bool? IsChecked
        {
            get => _isChecked;
            set
            {
                // SetField returns false when the value is unchanged, so setting the same state
                // again spreads nothing.
                if (SetField(ref _isChecked, value, nameof(IsChecked)))
                {
                    UpdateTreeChecked(n => n.IsChecked, (n, v) => n.IsChecked = v);
                }
            }
        }

        public string Text
        {
            get => _text;
            set => SetField(ref _text, value);
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set => SetField(ref _isExpanded, value);
        }

        public Brush BorderBrush
        {
            get => _brush;
            set => SetField(ref _brush, value);
        }

        public int Hash
        {
            get => _hash;
            set => SetField(ref _hash, value);
        }

        public string Tooltip => SheetDocName;

        /// <summary>
        /// Orders ordinally by SheetId, then SheetDocName, Id, IsCheckEnabled and DisplayCheck; for
        /// example SheetId "A1" sorts before "A2" whatever the other fields hold, and a null other
        /// sorts first.
        /// </summary>
        public int CompareTo(SheetNode other)
        {
            if (ReferenceEquals(this, other))
            {
                return 0;
            }

            if (ReferenceEquals(null, other))
            {
                return 1;
            }

            var sheetIdComparison = string.Compare(SheetId, other.SheetId, StringComparison.Ordinal);
            if (sheetIdComparison != 0)
            {
                return sheetIdComparison;
            }

            var sheetDocNameComparison = string.Compare(SheetDocName, other.SheetDocName, StringComparison.Ordinal);
            if (sheetDocNameComparison != 0)
            {
                return sheetDocNameComparison;
            }

            var idComparison = string.Compare(Id, other.Id, StringComparison.Ordinal);
            if (idComparison != 0)
            {
                return idComparison;
            }

            // Nullable.Compare ranks null below both false and true.
            var isCheckEnabledComparison = Nullable.Compare(IsCheckEnabled, other.IsCheckEnabled);
            if (isCheckEnabledComparison != 0)
            {
                return isCheckEnabledComparison;
            }

            return DisplayCheck.CompareTo(other.DisplayCheck);
        }

        /// <summary>
        /// getter and setter pick the property that gets spread, so the same walk can serve any
        /// nullable bool property.
        /// </summary>
        private void UpdateTreeChecked(Func<SheetNode, bool?> getter, Action<SheetNode, bool?> setter)
        {
            // Stops the nested setter calls on other nodes from starting their own propagation.
            if (Id != CheckBoxId.Id)
            {
                return;
            }

            if (NodeCheckedHandler != null)
            {
                NodeCheckedHandler(this);
            }

            // A root only pushes down, a middle node pushes down and then recomputes upward, and a
            // leaf only recomputes upward; a lone node does nothing here beyond the handler.
            if (Parent.Count == 0 && Children.Count != 0)
            {
                CheckedTreeParent(Children, getter(this), setter);
            }

            if (Parent.Count > 0 && Children.Count > 0)
            {
                CheckedTreeChildMiddle(Parent, Children, getter(this), getter, setter);
            }

            if (Parent.Count > 0 && Children.Count == 0)
            {
                CheckedTreeChild(Parent, getter, setter);
            }
        }

        private static void CheckedTreeChildMiddle(IEnumerable<SheetNode> itemsParent,
            IEnumerable<SheetNode> itemsChild,
            bool? isChecked, Func<SheetNode, bool?> getter, Action<SheetNode, bool?> setter)
        {
            // Children are set first, so the upward recount sees the new values below this node.
            CheckedTreeParent(itemsChild, isChecked, setter);
            CheckedTreeChild(itemsParent, getter, setter);
        }

        /// <summary>
        /// Depth-first walk that gives every descendant the same value, including null.
        /// </summary>
        private static void CheckedTreeParent(IEnumerable<SheetNode> items, bool? isChecked, Action<SheetNode, bool?> setter)
        {
            foreach (var item in items)
            {
                setter(item, isChecked);

                if (item.Children.Count != 0)
                {
                    CheckedTreeParent(item.Children, isChecked, setter);
                }
            }
        }

        /// <summary>
        /// Recomputes each parent from its direct children. Null means only some children are
        /// checked, or an indeterminate child exists, false means none are checked, and true means
        /// all are checked. For example, 3 children with states true, false and true give sum 2 of
        /// 3, so the parent becomes null. It then recurses upward. sum and nullFlag start afresh
        /// for each parent.
        /// </summary>
        private static void CheckedTreeChild(IEnumerable<SheetNode> items, Func<SheetNode, bool?> getter,
            Action<SheetNode, bool?> setter)
        {
            foreach (var item in items)
            {
                var nullFlag = false;
                var sum = 0;

                foreach (var itemChild in item.Children)
                {
                    // An indeterminate child counts toward sum, so it can never leave the parent
                    // false.
                    if (getter(itemChild) == true || getter(itemChild) == null)
                    {
                        sum++;
                    }

                    if (getter(itemChild) == null)
                    {
                        nullFlag = true;
                    }
                }

                if (sum != item.Children.Count && sum != 0)
                {
                    setter(item, null);
                }
                else if (sum == 0)
                {
                    setter(item, false);
                }
                else if (sum == item.Children.Count && nullFlag)
                {
                    setter(item, null);
                }
                else if (sum == item.Children.Count && !nullFlag)
                {
                    setter(item, true);
                }

                // Climbs through every parent of this parent, so a change reaches each root above
                // it.
                if (item.Parent.Count != 0)
                {
                    CheckedTreeChild(item.Parent, getter, setter);
                }
            }
        }

        /// <summary>
        /// Receives the node where the user's change began.
        /// </summary>
        public delegate void OnNodeCheckedHandler(SheetNode node);
    }

    /// <summary>
    /// Its static Id holds the Uid of the checkbox pressed last and is shared by the whole process.
    /// </summary>
    public struct CheckBoxId
    {
        public static string Id { get; set; }
    }
}
