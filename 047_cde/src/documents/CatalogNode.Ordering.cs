/*
 * Renumbers a catalog's children so that each stored order matches its list position, then saves
 * and logs what changed; it also sorts the child list by that order. A catalog child keeps its
 * order through its fake node, so the private ReasignOrder may ask the caller's builder to create
 * one before writing. The public overload then saves each changed node's document and gathers the
 * titles of successful saves into one log message.
 */
using UnityEngine;

namespace documents
{
	public partial class CatalogNode : DocumentNode
	{
		public void ReasignOrder(System.Func<CatalogNode, DocumentNode> fakeCatalogBuilder)
		{
			var changedNodes = new System.Collections.Generic.List<DocumentNode>();
			// Fills changedNodes only with nodes whose Order was rewritten; for catalog children
			// these are their fake nodes, not the catalogs themselves.
			ReasignOrder(changedNodes, fakeCatalogBuilder);
			var message = string.Empty;
			foreach (var node in changedNodes)
			{
				if (node.Document != null)
				{
					if (node.Document.SaveChanges())
					{
						// Example: saving nodes titled A and B builds "was reassigned:\nA\nB".
						message = string.IsNullOrEmpty(message) ? "was reassigned:\n" + node.Title : message + "\n" + node.Title;
					}
					else
					{
						UnityEngine.Debug.LogErrorFormat("can't save changes in DB for viewpoint: {0})", node.Id);
					}
				}
			}
			if (!string.IsNullOrEmpty(message))
			{
				UnityEngine.Debug.Log(message);
			}
		}
		

		private void ReasignOrder(System.Collections.Generic.IList<DocumentNode> changedNodes, System.Func<CatalogNode, DocumentNode> fakeCatalogBuilder)
		{
			if (children == null) {  return;  }
			
			for (int i = 0; i < children.Count; i++)
			{
				var childNode = children[i];
				// Fake nodes are not renumbered here; a child at index 2 with Order 5 gets Order
				// 2.
				if (childNode.Order != i && childNode.NodeType != DocumentNodeTypeEnum.FakeCatalog)
				{
					if (childNode.NodeType == DocumentNodeTypeEnum.Catalog)
					{
						var catalogNode = childNode as CatalogNode;
						if (catalogNode.FakeNode == null)
						{
							if (fakeCatalogBuilder != null)
							{
								// The builder's return value is not used; only the FakeNode read
								// afterwards matters.
								fakeCatalogBuilder(catalogNode);
							}
						}
						// The fake node gets the new order and goes into changedNodes, because its
						// document is what gets saved.
						childNode = catalogNode.FakeNode;

						if (childNode == null)
						{
							UnityEngine.Debug.LogErrorFormat("can't create fake folder for: {0}", catalogNode.Id);
							continue;
						}
					}
					
					childNode.Order = i;
					changedNodes.Add(childNode);
				}
			}
		}

		public void ReorderChildrenContainer()
		{
			// Sorts with Compare: fake nodes first, then ascending Order, with equal orders broken
			// by Title.
			children.Sort(Compare);
		}
		
		private int Compare(DocumentNode x, DocumentNode y)
		{
			// приводим к универсаьлному виду
			if (y is FakeCatalogNode && !(x is FakeCatalogNode)) {  return 1;  }
			if (x is FakeCatalogNode && !(y is FakeCatalogNode)) {  return -1;  }
			// если в коллекции довлняются некорректные значения - оставляем как есть
			if (x == null && y == null)  {  return 0;  }
			if (x == null) {  return -1;  }
			if (y == null) { return 1;  }

			var Xo = x.Order;
			var Yo = y.Order;
			// если порядок в коллекции одинаковый - сравниваем по ключам, иначе обычно (не, ну а как ты сам не догадался?))
			if (Xo != Yo)
			{
				// Example: orders 1 and 3 give -1, so the lower order sorts first.
				return Xo <= Yo ? -1 : 1;
			}
			else
			{
				return string.Compare(x.Title, y.Title);
			}
		}
	}
}
