/*
 * Builds and matches merge data for the models loaded in the active Navisworks document.
 * GetMergeData walks the document's root items with a nested collector. A tree traverser raises
 * enter, leave and children callbacks, and the collector keeps two parallel stacks for the current
 * node: its display-name path and its inherited hidden flag. When the children callback meets a
 * leaf model, it records a CadModelMergeData entry and stops descent below it. The merger then
 * uses these path lists, not bare names, to find earlier merge entries and to build model names.
 */
using amazon.lib;
using Autodesk.Navisworks.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using ralveto;
using vim;
using vimexp;

namespace Evvirel
{
    public sealed class NavisworksLinkMerger : LinkMergerBase
    {
        public NavisworksLinkMerger(CadMergeData data)
            : base(data)
        {
        }

        /// <summary>
        /// A null model tag means the link is not tied to a collected model, so its id comes from
        /// the link's scene source id; otherwise the base class resolves it.
        /// </summary>
        public override void UpdateLink(vim.CadModelMergeData modelTag, vim.VimedTreeNode link, out ulong evvirelId)
        {
            if (modelTag == null)
            {
                evvirelId = vimexp.Project.GetEvvirelIdFromSceneId(link.source_id);
            }
            else
            {
                base.UpdateLink(modelTag, link, out evvirelId);
            }
        }

        protected override string GetModelName(CadModelMergeData md)
        {
            // The model name is the joined path of display names, so two models with the same
            // display name in different branches get different names.
            return md.path.ToPathString();
        }

        protected override CadModelMergeData FindMergeDataByTag(CadModelMergeData modelTag)
        {
            // Paths are compared element by element, so ["A","B"] matches only another ["A","B"].
            // Returns the first match, or null when MergeData is null or nothing matches.
            return MergeData?.models.Find(link => link.path.SequenceEqual(modelTag.path));
        }

        protected override void UpdateLinkImpl(CadModelMergeData modelMergeData, VimedTreeNode link)
        {

        }

        public static CadMergeData GetMergeData()
        {
            // Reads the roots of the currently active document, so a document must be open when
            // this is called.
            var mergeDataCollector = new MergeDataCollector(Autodesk.Navisworks.Api.Application.ActiveDocument.Models.RootItems);
            return mergeDataCollector.Collect();
        }

        private class MergeDataCollector
        {
            private readonly ModelTraverser _modelTraverser;
            private readonly CadMergeData _mergeData;
            /// <summary>
            /// Display names from the traversal root down to the current node, with the innermost
            /// on top. OnNodeEnter pushes to this stack and to _hidden together, and OnNodeLeave
            /// pops both together.
            /// </summary>
            private readonly Stack<string> _path;
            /// <summary>
            /// Effective hidden flag per level: a node counts as hidden if it or any ancestor is
            /// hidden.
            /// </summary>
            private readonly Stack<bool> _hidden;

            public MergeDataCollector(IEnumerable<ModelItem> roots)
            {
                _mergeData = new CadMergeData() { models = new List<CadModelMergeData>() };
                _path = new Stack<string>(32);
                _hidden = new Stack<bool>(32);

                _modelTraverser = new ModelTraverser(roots);
                _modelTraverser.OnNodeEnter += OnNodeEnter;
                _modelTraverser.OnNodeLeave += OnNodeLeave;
                _modelTraverser.OnGetModelChildren += OnGetModelChildren;
            }

            public CadMergeData Collect()
            {
                _modelTraverser.Traverse();
                return _mergeData;
            }

            private bool OnNodeEnter(ModelItem modelItem)
            {
                _path.Push(GetNameForPath(modelItem));

                // Example: if the parent's entry is true and the item itself is not hidden, true
                // is still pushed, so hiding carries down the whole subtree.
                var hidden = _hidden.Count > 0 && _hidden.Peek() || modelItem.IsHidden;
                _hidden.Push(hidden);

                return true;
            }

            private void OnNodeLeave()
            {
                _path.Pop();
                _hidden.Pop();
            }

            private bool OnGetModelChildren(ModelItem modelItem)
            {
                // The path stack has the innermost name on top; GetModelMergeData reverses it into
                // root-first order.
                var mergeData = GetLeafModelMergeData(modelItem, _path, _hidden.Peek());

                if (mergeData != null)
                {
                    _mergeData.models.Add(mergeData);
                }

                // Returning false for a leaf model makes GetChildren yield nothing, so the items
                // nested inside a recorded model are not scanned.
                return mergeData == null;
            }

            private class ModelTraverser : TreeTraverser<ModelItem>
            {
                public event Func<ModelItem, bool> OnGetModelChildren;

                public ModelTraverser(IEnumerable<ModelItem> roots) : base(roots)
                {
                }

                protected override IEnumerable<ModelItem> GetChildren(ModelItem modelItem)
                {
                    // With no subscriber, the null-coalescing default of true enumerates the
                    // children as usual.
                    if (OnGetModelChildren?.Invoke(modelItem) ?? true)
                    {
                        foreach (var child in modelItem.Children)
                        {
                            yield return child;
                        }
                    }
                }
            }
        }

        private static vim.CadModelMergeData GetModelMergeData(ModelItem modelItem, IEnumerable<string> path, bool hidden)
        {
            // Enumerating a Stack yields its top first, so the path is reversed into a new
            // root-first list; cadModelId is left null.
            return new CadModelMergeData()
            {
                name = GetNameForPath(modelItem),
                path = new List<string>(path.Reverse()),
                sourceFileName = modelItem.Model.SourceFileName,
                hidden = hidden,
                cadModelId = null,
            };
        }

        public static CadModelMergeData GetLeafModelMergeData(ModelItem modelItem, IEnumerable<string> path, bool hidden)
        {
            // Non-leaf items produce null, which the collector reads as a signal to keep
            // descending.
            if (!Utils.IsModelItemALeafModel(modelItem))
            {
                return null;
            }

            return GetModelMergeData(modelItem, path, hidden);
        }

        public static string GetNameForPath(ModelItem modelItem)
        {
            // The display name is used both for path segments and for the name of a collected
            // model.
            return modelItem.DisplayName;
        }

    }
}
