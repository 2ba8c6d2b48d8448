/*
 * Turns a parsed NwExchange document into MarkerSearchSet nodes grouped by nesting depth. View
 * folders become Folder nodes, find specs become Node entries carrying a search prototype, and
 * each node links to its parent through parent_guid. The Process methods are lazy iterators whose
 * side effects, AddToResult and the depth counter, fill the shared result field, so nothing is
 * built until ToMarkerSearchSetTree enumerates them.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Linq;
namespace vim
{
	public partial class MarkerAPI
	{
		public partial class SearchSetsAPI
		{
			private partial class NwExchangeStream
			{
				public List<List<MarkerSearchSet>> ToMarkerSearchSetTree()
				{
					// Returns null for missing input or an empty item list. Each nesting depth
					// becomes one entry in the outer list.
					if (exchange?.Items == null)
						return null;
					result = new List<List<MarkerSearchSet>>();
					foreach (object item in exchange.Items) {
						IEnumerable<MarkerSearchSet> sets = null;
						// An item that is neither type leaves sets null and is skipped.
						if (item is NwExchange.findspec findspec)
							sets = ProcessFindspec(findspec, null, null);
						else if (item is NwExchange.selectionsets selectionSets)
							sets = ProcessSelectionSets(selectionSets, null);
						if (sets == null)
							continue;
						// ToList runs the lazy iterators. The fills of result and depth through
						// AddToResult happen only during this enumeration, which files each set
						// in its depth-level list.
						sets.ToList();
					}
					return result.Count > 0 ? result : null;
				}

				/// <summary>
				/// Pads result with empty lists until index depth exists. Example: at depth 2 with
				/// one list present, two lists are added and the set goes into result[2].
				/// </summary>
				private void AddToResult(MarkerSearchSet set)
				{
					while (result.Count < depth + 1)
						result.Add(new List<MarkerSearchSet>());
					result[depth].Add(set);
				}

				/// <summary>
				/// Builds a single Node whose prototype comes from Search.Set.create(true), with a
				/// fixed default name when none is given. The GUID is updated after the fields are
				/// set, and the node is recorded only when the iterator is enumerated.
				/// </summary>
				private IEnumerable<MarkerSearchSet> ProcessFindspec(NwExchange.findspec findspec, MarkerSearchSet parent, string name = null)
				{
					var searchSet = new ralveto.Project.Props5.Search.Set(findspec);
					var markerSearchSet = new MarkerSearchSet(MarkerSearchSet.NodeRole.Node, name ?? "Imported Conditions")
					{
						proto_set = searchSet.create(true),
						parent_guid = parent?.guid
					};
					markerSearchSet.update_GUID();
					AddToResult(markerSearchSet);
					yield return markerSearchSet;
				}

				/// <summary>
				/// Handles top-level selection sets: view folders recurse, and each selection set
				/// becomes a node named after it, attached to parent.
				/// </summary>
				private IEnumerable<MarkerSearchSet> ProcessSelectionSets(NwExchange.selectionsets selectionSets, MarkerSearchSet parent)
				{
					if (selectionSets?.Items == null)
						yield break;
					foreach (object selectionSetItem in selectionSets.Items) {
						IEnumerable<MarkerSearchSet> sets = null;
						if (selectionSetItem is NwExchange.viewfolder innerViewFolder)
							sets = ProcessViewFolder(innerViewFolder, parent);
						else if (selectionSetItem is NwExchange.selectionset innerSelectionSet)
							sets = ProcessFindspec(innerSelectionSet.findspec, parent, innerSelectionSet.name);
						foreach (var set in sets)
							yield return set;
					}
				}

				/// <summary>
				/// Wraps one selection set as a node under parent; a null set yields nothing.
				/// </summary>
				private IEnumerable<MarkerSearchSet> ProcessSelectionSet(NwExchange.selectionset selectionSet, MarkerSearchSet parent)
				{
					if (selectionSet == null)
						yield break;
					var sets = ProcessFindspec(selectionSet.findspec, parent, selectionSet.name);
					foreach (var set in sets)
						yield return set;
				}

				/// <summary>
				/// The folder is recorded at the current depth before depth is raised, so its
				/// children land one level deeper. Depth is restored on every exit, including when
				/// Items is null. Example: a root folder F holding set S puts F in result[0] and S
				/// in result[1] with parent_guid set to F's guid.
				/// </summary>
				private IEnumerable<MarkerSearchSet> ProcessViewFolder(NwExchange.viewfolder viewfolder, MarkerSearchSet parent)
				{
					if (viewfolder == null)
						yield break;
					var folder = new MarkerSearchSet(MarkerSearchSet.NodeRole.Folder, viewfolder.name)
					{
						parent_guid = parent?.guid
					};
					folder.update_GUID();
					AddToResult(folder);
					depth++;
					if (viewfolder.Items == null) {
						depth--;
						yield break;
					}
					foreach (object viewfolderItem in viewfolder.Items) {
						IEnumerable<MarkerSearchSet> sets = null;
						if (viewfolderItem is NwExchange.viewfolder innerViewFolder)
							sets = ProcessViewFolder(innerViewFolder, folder);
						else if (viewfolderItem is NwExchange.selectionset innerSelectionSet)
							sets = ProcessFindspec(innerSelectionSet.findspec, folder, innerSelectionSet.name);
						foreach (var set in sets)
							yield return set;
					}
					depth--;
				}
			}

			/// <summary>
			/// Pairs a ResultInfo with a Search.Set.
			/// </summary>
			public struct GetSetResult
			{
				public ResultInfo result;
				public ralveto.Project.Props5.Search.Set @set;
			}
		}
	}
}
