/*
 * Holds a catalog's child list and keeps it consistent with parent links and an optional fake
 * node, which stores the catalog's own order. AddChild sends fake nodes to FakeNode, which inserts
 * them at index 0; Order reads and writes through the fake node. The DeleteChild overloads detach
 * a child, recursively empty a removed catalog, and then call OptimizeTree. OptimizeTree deletes
 * this catalog from its parent once it is empty, so removals can cascade upward, and every removed
 * node is returned.
 */
using System.Collections.Generic;
using UnityEngine;

namespace documents
{
	public partial class CatalogNode : DocumentNode
	{
		private FakeCatalogNode _fakeNode;
		
		public  FakeCatalogNode FakeNode { 
			get => _fakeNode;
			private set
			{
				// Replacing a fake node detaches the old one, removes its document and takes it
				// out of the list before the new one goes in at index 0.
				if (_fakeNode == value)
				{
					return;
				}

				if (_fakeNode != null)
				{
					_fakeNode.Parent = null;
					_fakeNode.Document?.Remove();
					children.Remove(_fakeNode);
				}

				_fakeNode = value;
				if (_fakeNode != null)
				{
					children.Insert(0, _fakeNode);
				}
			} }
		
		private int _order; 
		public override int Order 
		{
			get
			{
				// Without a fake node the local _order is returned; with one, the fake node's
				// stored order wins.
				return FakeNode == null ? _order : FakeNode.Order;
			}
			internal set
			{
				// Compares against the getter, so when a fake node exists the check is against the
				// fake node's order.
				if (Order == value)
				{
					return;
				}
				
				var prev = _order;
				_order = value;
				if (FakeNode != null)
				{
					FakeNode.Order = value;
				}
				else
				{
					// Without a fake node the value is kept only in _order in memory, and an error
					// is logged.
					UnityEngine.Debug.LogErrorFormat("_____________ fakeNode == null and order will not saved: {0} => {1}\nfor: {2} | {3}", prev, _order, Title, Id);
				}
			}
		}

		private readonly List<DocumentNode> children = new List<DocumentNode>();

		public CatalogNode(string title) : base(DocumentNodeTypeEnum.Catalog)
		{
			Title = title;
		}

		protected CatalogNode(DocumentNodeTypeEnum type) : base(type)
		{
		}

		public override int ChildrenCount => children.Count;


		public override INode GetChild(int index)
		{
			// An out-of-range index returns null instead of throwing.
			if (index < 0 || index >= children.Count)
			{
				return null;
			}
			return children[index];
		}

		public override int IndexOf(INode child)
		{
			if (child == null)
			{
				return -1;
			}
			return children.FindIndex(el => el == child);
		}


		public virtual void AddChild(DocumentNode child, int index = -1)
		{
			// A child that is already present is ignored, so adding it twice neither duplicates it
			// nor sets its parent again.
			if (children.Contains(child)) {  return;  }

			if (child.NodeType == DocumentNodeTypeEnum.FakeCatalog)
			{
				// Fake nodes ignore index and go through FakeNode, which drops any previous fake
				// node.
				FakeNode = child as FakeCatalogNode;
			}
			else
			{
				// An index at or past Count appends; with 3 children, index 3 and index -1 both
				// append.
				if (index != -1 && children.Count > index)
				{
					children.Insert(index, child);
				}
				else
				{
					children.Add(child);
				}
			}

			child.Parent = this;
		}
		
		public virtual void RemoveChild(DocumentNode child)
		{
			// Parent is cleared only if it points here, so a node already moved elsewhere keeps
			// its new parent.
			if (child.Parent == this)
			{
				child.Parent = null;
			}
			children.Remove(child);
		}
		
		// remove children branch end optimize children collecitons
		public virtual List<DocumentNode> DeleteChild(int index)
		{
			// An out-of-range index throws here, unlike GetChild.
			var removedNode = children[index];
			if (removedNode.Parent == this)
			{
				removedNode.Parent = null;
			}
			
			children.RemoveAt(index);

			var removedNode_toReturn = new List<DocumentNode>() { removedNode };
			
			if (removedNode == FakeNode)
			{
				// Setting FakeNode to null also removes the fake node's document.
				FakeNode = null;
			}
			else 
			if (removedNode is CatalogNode)
			{
				var c = removedNode as CatalogNode;
				// Empties the removed catalog by deleting its first child until none are left;
				// each call returns that child's subtree. The removed catalog has no parent by
				// then, so its own OptimizeTree returns null.
				while (c.ChildrenCount > 0)
				{
					removedNode_toReturn.AddRange(c.DeleteChild(0));
				}
			}

			// If this removal left this catalog empty, the catalog deletes itself from its parent,
			// and the nodes removed up the chain are added.
			var removedNode_fromOptimizetion = OptimizeTree();
			if (removedNode_fromOptimizetion != null)
			{
				removedNode_toReturn.AddRange(removedNode_fromOptimizetion);
			}
			
			return removedNode_toReturn;
		}
		public virtual List<DocumentNode> DeleteChild(DocumentNode child)
		{
			if (child.Parent == this)
			{
				child.Parent = null;
			}
			
			children.Remove(child);

			var removedNode_toReturn = new List<DocumentNode>() { child };
			
			if (child == FakeNode)
			{
				FakeNode = null;
			}
			else
			if (child is CatalogNode)
			{
				var c = child as CatalogNode;
				while (c.ChildrenCount > 0)
				{
					removedNode_toReturn.AddRange(c.DeleteChild(0));
				}
			}
			
			var removedNde_fromOptimize = OptimizeTree();
			if (removedNde_fromOptimize != null)
			{
				removedNode_toReturn.AddRange(removedNde_fromOptimize);
			}
			
			return removedNode_toReturn;
		}

		public List<DocumentNode> OptimizeTree()
		{
			// A fake node counts as a child, so a catalog holding only its fake node is not
			// removed. An empty root with no catalog parent returns null.
			if (ChildrenCount != 0) {  return null;  }

			var catalogNode = Parent as CatalogNode;
			return catalogNode?.DeleteChild(this);
		}
	}
}
