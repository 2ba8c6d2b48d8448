/*
 * Holds the node list for a table and replaces it entirely in SetNodes, leaving it empty on null
 * input. It then recomputes whether the list has folders and non-folder nodes and raises
 * OnChanged.
 */
using System;
using System.Collections.Generic;

namespace documents.v2 {
	public class TableViewModel {
		public List<DocumentNode> Nodes = new List<DocumentNode>();
		public event Action OnChanged;
		public bool HasFolders { get; private set; }
		public bool HasSheets { get; private set; }
		public bool IsFiltered { get; private set; }

		public void SetNodes(IEnumerable<DocumentNode> nodes, bool isFiltered) {
			Nodes.Clear();
			if (nodes != null) {
				Nodes.AddRange(nodes);
			}
			IsFiltered = isFiltered;
			RefreshData();
			OnChanged?.Invoke();
		}

		private void RefreshData() {
			HasFolders = false;
			HasSheets = false;
			foreach (var node in Nodes) {
				if (node.IsFolder) {
					HasFolders = true;
				} else {
					HasSheets = true;
				}
				// Stops scanning once both kinds are found; an empty list leaves both flags false.
				if (HasSheets && HasFolders) {
					break;
				}
			}
		}
	}
}
