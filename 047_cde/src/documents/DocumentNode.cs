/*
 * Base for nodes in the document tree, giving each a type, title, order, parent and optional
 * document. Each also has a path-like Id that stays cached until the title changes or ResetId is
 * called. Subclasses supply the children and order; ToString writes the indented subtree into one
 * static buffer shared by all nodes.
 */
using System.Text;
using aux;
using UnityEngine;
using static ralveto.Project;

namespace documents
{
	public abstract class DocumentNode : INode
	{
		private string _id;
		
		protected const char indentSymbol = ' ';
		protected const int indentMultiplyer = 4;
		
		public abstract int ChildrenCount { get; }
		public abstract INode GetChild(int index);
		public abstract int IndexOf(INode child);
		
		public abstract int Order { get; internal set; }
		public virtual INode Parent { get; protected internal set; }

		public DocumentNodeTypeEnum NodeType { get; protected set; }
		public virtual string Title 
		{ 
			get => _title;
			set
			{
				if (_title == value)
				{
					return;
				}
				_title = value;
				ResetId();
			}
		}

		public void ResetId()
		{
			_id = null;
		}
			
		public virtual string Id
		{
			get
			{
				if (_id == null)
				{
					if (Document != null)
					{
						_id = Document.FullPath();
					}
					else
					{
						// Without a document the Id is the parent's Id, a slash and Title; parent
						// "a" with title "b" gives "a/b". A root with an empty title gets an empty
						// string, while a root with a title gets null, which is never cached and
						// is recomputed on every read.
						_id = Parent is DocumentNode node ? string.Format("{0}/{1}",  node.Id, Title) : (string.IsNullOrEmpty(Title) ? string.Empty : null);
					}
				}
				return _id;
			}
		}

		public virtual IDocument Document { get; protected internal set; }

		
		private string _title = string.Empty;
		

		protected DocumentNode(DocumentNodeTypeEnum nodeType)
		{
			NodeType = nodeType;
		}
		
		static StringBuilder toStringBuffer = new StringBuilder();
		public override string ToString()
		{
			// The buffer is shared by all instances, so it is cleared here and then each recursive
			// call appends to it.
			toStringBuffer.Length = 0;
			ToString(0);
			return toStringBuffer.ToString();
		}

		public virtual void ToString(int indent)
		{
			// Each level indents by 4 spaces; depth 2 gives 8 spaces.
			var offset = indent > 0 ? new string(indentSymbol, indent * indentMultiplyer) : string.Empty;
			toStringBuffer.AppendFormat("{0}{1}: #{2} - '{3}'\n", offset, NodeType, Order, Id);
			// Each child is cast to DocumentNode and called with indent + 1, so the whole subtree
			// is written.
			for (int i = 0; i < ChildrenCount; i++)
			{
				(GetChild(i) as DocumentNode).ToString(indent + 1);
			}
		}

		public virtual void UpdateDataFromDocument()
		{
			ResetId();
		}
		
		public bool IsThatARelative(INode node)
		{
			if (node == null)
			{
				return false;
			}

			// Walks from this node up through its parents, so the node itself and its ancestors
			// match, but descendants and siblings do not.
			for (var test = (INode)this; test != null; test = test.Parent)
			{
				if (test == node)
				{
					return true;
				}
			}

			return false;
		}
	}
}
