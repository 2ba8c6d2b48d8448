/*
 * Holds the root of a HierarchyNode tree and the name of the document it was built for. It answers
 * merge-data, child and hash queries by delegating to that root, and returns null, false or 0 when
 * no tree is set.
 */
using System.Collections.Generic;
using System.Linq;

namespace Evvirel
{
	public class HierarchyBuilder
	{
		public HierarchyNode hNodes;
		public string activeDoc;

		public bool IsActiveTheSameDoc()
		{
			return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.CurrentDocument.Name == activeDoc;
		}
		
		public void FillMergeData(List<vim.CadModelMergeData> lMergeData)
		{
			if (hNodes != null)
			{
				foreach (HierarchyNode node in hNodes.childs)
				{
					node.AddMergeData(lMergeData);
				}
			}
		}

		public vim.CadModelMergeData GetMergeDataForName(string dName)
		{
			if (hNodes != null)
			{
				return hNodes.FindMergeDataForName(dName);
			}
			return null;
		}

		public bool HasNodeChildren(string nodeName)
		{
			bool found;
			// The found flag is discarded, so an absent name and a name with no children both give
			// false.
			return hNodes != null && hNodes.HasNodeChildren(nodeName, out found);
		}

		public vim.CadModelMergeData GetMergeDataForHierarchy(List<string> hPath)
		{
			if (hNodes != null && hPath.Count > 0)
			{
				// The last path entry names a top-level node. The first entry equal to it is
				// removed from the caller's list, so the list is changed in place and the nodes
				// then consume it further.
				string rootName = hPath.Last();
				hPath.Remove(rootName);
				foreach (var node in hNodes.childs)
				{
					vim.CadModelMergeData mData = node.FindMergeDataForHierarchy(hPath, rootName);
					if (mData != null)
					{
						return mData;
					}
				}
				return null;

			}
			else
			{
				return null;
			}
		}

		public ulong FindHashForFile(string file_name)
		{
			if (hNodes != null)
			{
				return hNodes.FindHashForFile(file_name);
			}
			return 0;
		}
	}
}
