/*
 * Wraps linked-model tree nodes and CAD merge records in one read-only item type, so both sources
 * can be shown and mapped the same way. EvvirelLinkItem.Group bundles items under a name as an
 * IMergeEvvirelItem. CadGroup2EvvirelGroupItem pairs a list of CadModelMergeData with one such
 * group and takes its display names from the first CAD record.
 */
using System.Collections.Generic;
using System.Linq;
using ralveto;

namespace vim
{
    /// <summary>
    /// Класс представляет элемент дерева связанных объектов из ветки Ревизто
    /// </summary>
    public sealed class EvvirelLinkItem
    {
        public IReadOnlyList<string> Path { get; }
        public string Name { get; }
        public string UserName { get; }
        /// <summary>
        /// Puts the user name first and the node name in parentheses, so UserName "Main" and Name
        /// "Walls" give "Main (Walls)"; with no user name only Name is shown.
        /// </summary>
        public string UiName => UserName != null ? $"{UserName} ({Name})" : Name;
        public string CadModelId { get; }
        public ulong UniqueId { get; }
        public ulong EvvirelId { get; }

        /// <summary>
        /// Name falls back to an empty string when display_name is null, UserName is set only for
        /// MergeLinkNode links, and path is turned into a new list.
        /// </summary>
        public EvvirelLinkItem(VimedTreeNode link, IEnumerable<string> path)
        {
            Name = link.display_name ?? string.Empty;
            UserName = (link as MergeLinkNode)?.UserName;
            CadModelId = link.cad_model_id;
            UniqueId = link.unique_id;
            EvvirelId = link.EvvirelId;
            Path = path.ToList();
        }

        public class Group : List<EvvirelLinkItem>, IMergeEvvirelItem
        {
            public string Name { get; }

            public Group(string name, IEnumerable<EvvirelLinkItem> links) : base(links)
            {
                Name = name;
            }

            public Group(string name, EvvirelLinkItem link) : base(new[] { link })
            {
                Name = name;
            }
        }

        public EvvirelLinkItem(CadModelMergeData link)
        {
            Name = link.name;
            UserName = link.userName;
            CadModelId = link.cadModelId;
            UniqueId = link.uniqueId;
            Path = link.path;
            EvvirelId = link.evvirelId;
        }
    }

    public sealed class CadGroup2EvvirelGroupItem : IMergeCadItem
    {
        public List<CadModelMergeData> cadGroup { get; set; }
        public EvvirelLinkItem.Group evvirelGroup { get; set; }
        /// <summary>
        /// First() throws on an empty cadGroup, so both name properties need at least one record.
        /// </summary>
        public string CadModelShortName => cadGroup.First().name;
        public string CadModelPathName => cadGroup.First().path.ToPathString();
        /// <summary>
        /// The cast throws InvalidCastException for any IMergeEvvirelItem that is not a
        /// EvvirelLinkItem.Group.
        /// </summary>
        public void SetMappedEvvirelItem(IMergeEvvirelItem evvirelItem) => evvirelGroup = (EvvirelLinkItem.Group)evvirelItem;
    }
}
