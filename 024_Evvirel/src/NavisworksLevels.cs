/*
 * Matches models in the active document to grid systems by name and keeps each matched grid
 * system's levels for lookup by model instance hash. The constructor walks the model tree and
 * compares each node that has a model with the current grid system in enumeration order. It
 * advances to the next grid system only on a match, so models and grid systems pair up in the same
 * order. Candidate names come from the model's source file name, optionally suffixed with ancestor
 * display names or a counter, and a per-depth naming stack records which names are taken. Errors
 * are logged, and whatever was collected so far is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.DocumentParts;
using vim;
using vimexp;
using Log = amazon.lib.Log;

namespace Evvirel
{
	public class NavisworksLevels
	{
		private readonly Dictionary<int, string> _gridNameByModelHash;
		private readonly Dictionary<string, LevelDefCollection> _levelsByGridName;

		private NavisworksLevels(ProgressBar exportProgress, UnitInfo unitInfo)
		{
			_gridNameByModelHash = new Dictionary<int, string>();
			_levelsByGridName = new Dictionary<string, LevelDefCollection>();

			try
			{
				DocumentGrids dgs = Application.ActiveDocument.Grids;
				if (dgs == null)
				{
					return;
				}
				IEnumerator<GridSystem> gridEnumerator = dgs.Systems.GetEnumerator();
				bool gridsExist = gridEnumerator.MoveNext();
				// Holds one name-to-hash dictionary per tree depth: the root level is pushed
				// before traversal, another on each entered node, and one is popped on each leave.
				var namingStack = new Stack<Dictionary<string, int>>();
				namingStack.Push(new Dictionary<string, int>());
				double scale = unitInfo.Scale;

				var traverser = new ModelItemTreeTraverser(Application.ActiveDocument.Models.RootItems);

				traverser.OnNodeEnter += NodeEnterAction;
				bool NodeEnterAction(ModelItem modelItem)
				{
					if (!modelItem.HasModel)
					{
						return false;
					}

					GridSystem gs = gridEnumerator.Current;

					if (CompareModelItemAndGridSystem(modelItem, gs, namingStack))
					{
						_gridNameByModelHash[modelItem.InstanceHashCode] = gs.DisplayName;
						_levelsByGridName[gs.DisplayName] = GridSystemLevels(gs, scale);
						
						gridsExist = gridEnumerator.MoveNext();
					}

					namingStack.Push(new Dictionary<string, int>());
					return true;
				}

				traverser.OnNodeLeave += () => namingStack.Pop();
				
				// Stops once every grid system is matched or the export is canceled.
				traverser.Traverse(
					() => 
						!gridsExist ||
						exportProgress?.isCanceled is true);
			}
			catch (Exception e)
			{
				Log.WriteError("Getting levels ", e);
			}
		}

		/// <summary>
		/// Pairs naming-stack levels, deepest first, with the item and its ancestors, and records
		/// at each level the first candidate name not yet taken there against that level's item
		/// hash; the name enumerator only moves forward across levels.
		/// </summary>
		private void WriteToNamingStack(ModelItem modelItem, bool withExt, Stack<Dictionary<string, int>> namingStack)
		{
			var mItemIt = GetHierarchy(modelItem).GetEnumerator();
			var nameIt = SuggestedGridSystemName(modelItem, withExt, namingStack).GetEnumerator();
			nameIt.MoveNext();
			foreach (var level in namingStack)
			{
				if (!mItemIt.MoveNext())
					break;
				while (level.ContainsKey(nameIt.Current))
				{
					nameIt.MoveNext();
				}

				level[nameIt.Current] = mItemIt.Current.InstanceHashCode;
			}
		}
		
		private bool CompareModelItemAndGridSystem(ModelItem modelItem, GridSystem gs, Stack<Dictionary<string, int>> namingStack)
		{
			if (gs is null || modelItem is null || modelItem.Model is null)
			{
				return false;
			}

			// The false pass tries the file name with its extension, the true pass the name
			// without it.
			foreach (bool withExt in new[] { false, true })
			{
				foreach (string name in SuggestedGridSystemName(modelItem, withExt, namingStack))
				{
					if (name == gs.DisplayName)
					{
						WriteToNamingStack(modelItem, withExt, namingStack);
						return true;
					}
					else if (!_levelsByGridName.ContainsKey(name))
					{
						// Suffixed names only arise when the plain name is already a grid system
						// name, so a candidate that is not yet used ends this pass; this also ends
						// the endless candidate sequence.
						break; 
					}
				}
			}

			return false;
		}

		List<ModelItem> GetHierarchy(ModelItem modelItem)
		{
			var result = new List<ModelItem> { modelItem, };
			for (var it = modelItem.Parent; it != null; it = it.Parent)
			{
				result.Add(it);
			}

			return result;
		}

		/// <summary>
		/// Yields the file name, then a name with an ancestor's display name appended for each
		/// naming-stack level where the current name maps to a different item, then endless
		/// numbered variants, for example A.nwd, A.nwd (Site), A.nwd (Site) (1); callers must stop
		/// enumerating on their own.
		/// </summary>
		IEnumerable<string> SuggestedGridSystemName(ModelItem modelItem, bool withExt, Stack<Dictionary<string, int>> namingStack)
		{
			string sourceFileName = modelItem.Model.SourceFileName;
			string fileName = withExt ? System.IO.Path.GetFileNameWithoutExtension(sourceFileName) : System.IO.Path.GetFileName(sourceFileName);
			yield return fileName;

			string appendix = "";
			var hierarchy = GetHierarchy(modelItem);
			var stack = namingStack.ToList();

			var hIt = hierarchy.GetEnumerator();
			foreach (var level in stack)
			{
				if(!hIt.MoveNext())
					break;
				if (level.TryGetValue(fileName + appendix, out int existingHashCode) && existingHashCode != hIt.Current.InstanceHashCode)
				{
					appendix += $" ({hIt.Current.DisplayName})";
					yield return fileName + appendix;
				}
			}

			for (int i = 1;; i++)
			{
				yield return fileName + appendix + $" ({i})";
			}
		}

		/// <summary>
		/// Elevations are divided by the unit scale, so 3000 with scale 1000 gives 3.0, and each
		/// level's id and name are both its display name.
		/// </summary>
		private LevelDefCollection GridSystemLevels(GridSystem gs, double scale)
		{
			var levels = new List<LevelDef>();

			GridLevelCollection gls = gs.Levels;
			int count = gls.Count;
			for (int i = 0; i < count; i++)
			{
				var gl = gls[i];
				string gl_name = gl.DisplayName;
				levels.Add(new LevelDef
				{
					id = gl_name,
					name = gl_name,
					elevation = (float)(gl.Elevation / scale)
				});
			}

			return new LevelDefCollection
			{
				levels = levels
			};
		}

		/// <summary>
		/// Returns null, with a null name, when the model hash was not matched to a grid system.
		/// </summary>
		public LevelDefCollection GetLevelsByModelId(int modelId, out string gridSystemName)
		{
			_gridNameByModelHash.TryGetValue(modelId, out gridSystemName);
			if (gridSystemName != null && _levelsByGridName.TryGetValue(gridSystemName, out var levels))
			{
				return levels;
			}

			return null;
		}

		public static NavisworksLevels Export(ProgressBar exportProgress, UnitInfo unitInfo)
		{
			return new NavisworksLevels(exportProgress, unitInfo);
		}
	}
}
