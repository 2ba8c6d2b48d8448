/*
 * Stands in for a catalog inside the catalog's own child list and stores that catalog's order in
 * its document, a Folder, under the "hierarchy.order" description key. Setting Order creates the
 * description data or the entry as needed and saves the folder. Assigning Document reloads the
 * order from that entry. The node has no children and its title is always ".".
 */
using static ralveto.Project;
using vim;

namespace documents
{
	public class FakeCatalogNode : DocumentNode
	{
		private const string hierarchyOrderKey = "hierarchy.order";
		
		private int _order; 
		
		public override int Order
		{
			get => _order;
			internal set
			{
				if (_order == value)
				{
					return;
				}
			
				_order = value;

				// The new order stays in memory even when the document is not a Folder; nothing is
				// saved in that case.
				var catalog = Document as Folder;
				if (catalog == null)
				{
					return;
				}

				if (catalog.desc == null)
				{
					catalog.desc = new ObjectDescripData();
				}
				if (catalog.desc.descriptions == null)
				{
					catalog.desc.descriptions = new System.Collections.Generic.List<EntryStringString>();
				}
				var entry = GetEntry(catalog.desc.descriptions, hierarchyOrderKey);
				if (entry != null)
				{
					// Only the first entry with the key is updated, the same one that GetEntry and
					// UpdateDataFromDocument find.
					entry.value = _order.ToString();
				}
				else
				{
					catalog.desc.descriptions.Add(new EntryStringString(){key = hierarchyOrderKey, value = _order.ToString()});
				}

				if (!catalog.SaveChanges())
				{
					UnityEngine.Debug.LogErrorFormat("couldn't save changes in db for node: {0} | {1}", Title, Id);
				}
			}
		}

		public override IDocument Document 
		{
			get => base.Document;
			protected internal set
			{
				if (base.Document == value)
				{
					return;
				}
				base.Document = value;
				// Reloads _order directly from the new document and resets the Id, bypassing the
				// Order setter so nothing is saved back.
				UpdateDataFromDocument();
			}
		}

		public bool IsOrderWasReasigned
		{
			get
			{
				var catalog = Document as Folder;
				// True whenever the order key entry exists, whatever its value.
				return catalog?.desc != null && catalog.desc.descriptions != null && GetEntry(catalog.desc.descriptions, hierarchyOrderKey) != null;
			}
		}
		
		public override string Title 
		{
			get => ".";
			// Assignments are discarded, so the title stays ".".
			set => _ = value;
		}
		
		public FakeCatalogNode(IDocument data) : base(DocumentNodeTypeEnum.FakeCatalog)
		{
			Document = data;
		}

		public override int ChildrenCount => 0;

		public override INode GetChild(int index)
		{
			return null;
		}

		public override int IndexOf(INode child)
		{
			return 0;
		}

		public override void UpdateDataFromDocument()
		{
			base.UpdateDataFromDocument();
			
			var catalog = Document as Folder;

			if (catalog?.desc == null || catalog.desc.descriptions == null)
			{
				return;
			}

			foreach (var entry in catalog.desc.descriptions)
			{
				if (hierarchyOrderKey != entry.key)
				{
					continue;
				}

				var value = -1;
				// Only the first matching entry is read; a value that does not parse, such as
				// "abc", leaves the previous order.
				if (int.TryParse(entry.value, out value))
				{
					_order = value;
				}
				return;
			}
		}

		EntryStringString GetEntry(System.Collections.Generic.List<EntryStringString> descriptions, string key)
		{
			foreach (var d in descriptions)
			{
				if (key == d.key)
				{
					return d;
				}
			}
			return null;
		}
	}
}
