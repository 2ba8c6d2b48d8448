/*
 * Builds a HierarchyNode tree from the active drawing's xref graph inside one transaction: a
 * synthetic root node holds the host drawing, which holds its resolved xrefs recursively.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;

namespace Evvirel
{
	public class ACAD_Hierarchy_Builder : HierarchyBuilder
	{
		public ACAD_Hierarchy_Builder()
		{
			activeDoc = Application.DocumentManager.CurrentDocument.Name;
			Database database = Application.DocumentManager.MdiActiveDocument.Database;
			using Transaction transaction = database.TransactionManager.StartTransaction();
			XrefGraphNode xrefGraphNode = database.GetHostDwgXrefGraph(false).RootNode as XrefGraphNode;
			if (xrefGraphNode != null)
			{
				ACAD_HNode father = new ACAD_HNode();
				base.hNodes = father;
				BuildChildren(xrefGraphNode, transaction, father);
			}
		}

		private void BuildChildren(XrefGraphNode root, Transaction tr, ACAD_HNode father)
		{
			ACAD_HNode aCAD_HNode = new ACAD_HNode(root, tr, father);
			if (father != null)
			{
				father.childs.Add(aCAD_HNode);
			}
			else
			{
				base.hNodes = aCAD_HNode;
			}
			for (int i = 0; i < root.NumOut; i++)
			{
				// Unresolved xrefs, and everything below them, are left out of the tree.
				if (root.Out(i) is XrefGraphNode xrefGraphNode && xrefGraphNode.XrefStatus == XrefStatus.Resolved)
				{
					BuildChildren(xrefGraphNode, tr, aCAD_HNode);
				}
			}
			// The hash is computed only after all of this node's children are attached.
			aCAD_HNode.CalculateHash();
		}
	}
}
