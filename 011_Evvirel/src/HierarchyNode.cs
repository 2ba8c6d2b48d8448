/*
 * Models a tree of drawing references in which each node links to its children and its father, and
 * builds vim.CadModelMergeData entries from that tree. Name lookups ignore case and whether a
 * ".dwg" extension is present. The merge path of a node lists the names from the top-level node
 * under the root down to the node itself, leaving the root out. Hashes are computed on demand from
 * stored last-write times.
 */
using System.Collections.Generic;
using System.Linq;

namespace Evvirel
{
	public class HierarchyNode
	{
		public List<HierarchyNode> childs;
		public string name;
		public string lastWriteTime;
		public string file_path;
		public ulong hash;
		public string relative_path;
		public HierarchyNode father;

		public HierarchyNode()
		{

		}

		/// <summary>
		/// The base version does nothing. CalculateHash calls it first so that a derived node can
		/// refresh lastWriteTime before hashing.
		/// </summary>
		public virtual void UpdateLastWriteTime()
		{
			
		}

		/// <summary>
		/// True when the names match ignoring case, or differ only by ext appended to either side,
		/// e.g. "Plan" and "plan.DWG".
		/// </summary>
		bool CompareNamesWithExtension(string name1, string name2, string ext)
		{
			name1 = name1.ToLower();
			name2 = name2.ToLower();
			if (name1 == name2 || name1 == name2 + ext || name1 + ext == name2)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// hPath holds the remaining names with the next one to match at the end, and this call
		/// consumes it in place. E.g. with root→A→B and the builder given ["B","A"]: node A matches
		/// "A" with ["B"] left and pops "B". Child B then matches with an empty list and returns
		/// the path [A, B].
		/// </summary>
		public vim.CadModelMergeData FindMergeDataForHierarchy(List<string> hPath, string rootName)
		{
			vim.CadModelMergeData dataToReturn = null;
			if (CompareNamesWithExtension(name, rootName, ".dwg") && hPath.Count == 0)
			{
				dataToReturn = new vim.CadModelMergeData
				{
					name = name,
					path = new List<string> { name },
					sourceFileName = file_path,
					hidden = false,
					cadModelId = null
				};

				if (father != null && father.father != null)
				{
					father.AddMergePath(dataToReturn.path);
				}
				return dataToReturn;
			}
			
			if (CompareNamesWithExtension(name, rootName, ".dwg") && hPath.Count > 0)
			{
				rootName = hPath.Last();
				hPath.Remove(rootName);

				foreach (var child in childs)
				{
					if (CompareNamesWithExtension(child.name, rootName, ".dwg"))
					{
						dataToReturn = child.FindMergeDataForHierarchy(hPath, rootName);
						if (dataToReturn != null)
						{
							break;
						}
					}
				}
			}

			return dataToReturn;
		}

		/// <summary>
		/// found tells whether a node named requiredName exists, so the caller can tell a leaf from
		/// an absent name. The search is depth-first and stops at the first match.
		/// </summary>
		public bool HasNodeChildren(string requiredName, out bool found)
		{
			found = false;
			if (CompareNamesWithExtension(requiredName, name, ".dwg"))
			{
				found = true;
				return childs.Count > 0;
			}

			foreach (var child in childs)
			{
				var childHasChildren = child.HasNodeChildren(requiredName, out found);
				if (found)
				{
					return childHasChildren;
				}
			}

			return false;
		}

		public bool IsParentsKeepRelativePath(string rel_path)
		{
			if (relative_path == rel_path)
			{
				return true;
			}
			if (father != null && father.IsParentsKeepRelativePath(rel_path))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// hPath lists ancestor names nearest first. The result is true only when they match the
		/// fathers exactly (case-sensitive) and the chain ends at the root. A copy is shortened at
		/// each level, so the caller's list is left unchanged.
		/// </summary>
		bool CheckFathers(List<string> hPath)
		{
			if (hPath.Count == 0 && father == null)
			{
				return true;
			}
			if (father == null || hPath.Count == 0)
			{
				return false;
			}
			string parent = hPath.First();
			List<string> newHPath = new List<string>(hPath);
			newHPath.Remove(parent);

			if (parent == father.name && father.CheckFathers(newHPath))
			{
				return true;
			}

			return false;
		}

		public vim.CadModelMergeData FindMergeDataForName(string requiredName)
		{
			vim.CadModelMergeData dataToReturn = null;
			if (CompareNamesWithExtension(requiredName, name, ".dwg"))
			{
				dataToReturn = new vim.CadModelMergeData
				{
					name = name,
					path = new List<string> { name },
					sourceFileName = file_path,
					hidden = false,
					cadModelId = null
				};
				if (father != null && father.father != null)
				{
					father.AddMergePath(dataToReturn.path);
				}
				return dataToReturn;
			}

			foreach (var child in childs)
			{
				dataToReturn = child.FindMergeDataForName(requiredName);
				if (dataToReturn != null)
				{
					break;
				}
			}

			return dataToReturn;
		}

		/// <summary>
		/// Prepends this node's name, then recurses only while a grandfather exists, so the root's
		/// name is never added.
		/// </summary>
		void AddMergePath(List<string> merge_path)
		{
			merge_path.Insert(0, name);
			if (father != null && father.father != null)
			{
				father.AddMergePath(merge_path);
			}
		}

		/// <summary>
		/// Adds this node and then its whole subtree in pre-order. A null file_path falls back to
		/// the node name as the source file.
		/// </summary>
		public void AddMergeData(List<vim.CadModelMergeData> lMergeData)
		{
			vim.CadModelMergeData Element = new vim.CadModelMergeData
			{
				name = name,
				path = new List<string> { name },
				sourceFileName = file_path == null ? name : file_path,
				hidden = false,
				cadModelId = null
			};

			if (father != null && father.father != null)
			{
				father.AddMergePath(Element.path);
			}

			lMergeData.Add(Element);

			foreach (var child in childs)
			{
				child.AddMergeData(lMergeData);
			}
			return;
		}

		/// <summary>
		/// Matches s exactly, without the case and extension tolerance of the name lookups. The
		/// hash is recomputed on each hit, and 0 serves as the not-found value.
		/// </summary>
		public ulong FindHashForFile(string s)
		{
			if (s == name)
			{
				CalculateHash();
				return hash;
			}

			foreach (var child in childs)
			{
				var childValue = child.FindHashForFile(s);
				if (childValue != 0)
				{
					return childValue;
				}
			}
			return 0;
		}

		public bool FindByRelativePath(string s)
		{
			if (s == relative_path)
			{
				return true;
			}

			foreach (var child in childs)
			{
				if (child.FindByRelativePath(s))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Concatenates the stored lastWriteTime of each direct child, then this node's own,
		/// reading null as empty, and hashes the result. The children's times are not refreshed
		/// here.
		/// </summary>
		public void CalculateHash()
		{
			string stringHash = "";
			UpdateLastWriteTime();

			foreach (var child in childs)
			{
				stringHash += child.lastWriteTime ?? "";
			}
			stringHash += lastWriteTime ?? ""; //to be sure that everything will be recalculated if any reference was changed
							
			hash = vim.Hash.Long(stringHash, 0ul);
		}

	}
}
