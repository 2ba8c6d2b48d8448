/*
 * Builds and reads the checkbox tree used to select sheets. PopulateTree clears Sheets and mirrors
 * the SheetContainer hierarchy under one root node. CheckPrevious then restores a saved selection
 * by sheet id or guid and recomputes folder states from the bottom up. GetSelectedSheets walks the
 * tree back into a list of checked sheets.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using PellaTia;
using SharedGui.Cads.Sheets.Components;
using SharedGui.Cads.Sheets.Helpers;
using SharedGui.Cads.Sheets.Infrastructure.Interfaces;
using SharedGui.Cads.Sheets.ViewModels;

using vim;

namespace SharedGui.Cads.Sheets.Infrastructure
{
	public abstract class BaseSheetsProvider : IProvider
	{
		public ObservableCollection<SheetNode> Sheets { get; } = new ObservableCollection<SheetNode>();
		public VisualSettings VisualSettings { get; }
		public ExportParams ExportParams { get; }
		public SheetContainer SheetContainer { get; set; }
		/// <summary>
		/// Sheet ids or guids restored from ExportParams, or an empty list when none were saved.
		/// </summary>
		protected List<string> TreeSelection { get; set; }

		public BaseSheetsProvider(SheetContainer sheetContainer, ExportParams exportParams, HostApp.Id hostId)
		{
			SheetContainer = sheetContainer;
			ExportParams = exportParams;
			VisualSettings = VisualSettings.GetByHost(hostId);
		}

		/// <summary>
		/// Does nothing in this base class, and neither does UpdateSheets. The view model calls
		/// both.
		/// </summary>
		public virtual void SaveCurrentSelection()
		{
		}

		public virtual void UpdateSheets()
		{
		}

		/// <summary>
		/// isAllSelected starts true and is cleared by any node found unchecked, so an empty tree
		/// yields an empty list and true.
		/// </summary>
		public virtual List<SSheet> GetSelectedSheets(ref bool isAllSelected)
		{
			isAllSelected = true;
			List<SSheet> selection = new List<SSheet>();
			GetSelectedNodesRecursive(Sheets, ref selection, ref isAllSelected);
			return selection;
		}

		protected virtual void InitTreeSelection(ExportParams exportParams)
		{
			// The previous selection is read before PopulateTree clears and rebuilds Sheets. A
			// null list skips CheckPrevious entirely, while an empty list makes CheckPrevious
			// check every node.
			var prevSelectedSheets = GetPrevSelected(exportParams);
			PopulateTree();

			if (prevSelectedSheets is null)
			{
				TreeSelection = new List<string>();
				return;
			}

			TreeSelection = prevSelectedSheets;
			CheckPrevious(TreeSelection);
		}

		protected virtual List<string> GetPrevSelected(ExportParams exportParams)
		{
			return exportParams.string_sheets;
		}

		protected virtual void PopulateTree()
		{
			Sheets.Clear();

			SheetNode sheet = new SheetNode()
			{
				Text = Resources.Filter_All,
				IsExpanded = true
			};

			PopulateTreeRecursive(sheet, SheetContainer);

			Sheets.Add(sheet);
			ExpandTree(Sheets, true);
			// The root's text is replaced after the tree is built, with the container's sheet
			// count formatted into it.
			sheet.Text = GetFilterTextForAllSheets();
		}

		protected virtual string GetFilterTextForAllSheets()
		{
			int count = SheetContainer.GetSheetsCount();
			return string.Format(Resources.Filter_AllSheetsWithoutIgnored, count);
		}

		protected virtual void PopulateTreeRecursive(SheetNode sheet, SheetContainer sheetCont)
		{
			// Folder nodes are added first through CopyChildrenToSheetNode, which recurses back
			// here, so each level lists its subfolders above its sheets.
			CopyChildrenToSheetNode(sheet, sheetCont);

			foreach (SSheet item in sheetCont.Sheets)
			{
				SheetNode s = new SheetNode() { Text = item.name, SSheet = item, IsExpanded = true };
				s.Parent.Add(sheet);
				sheet.Children.Add(s);
			}
		}

		protected virtual void CopyChildrenToSheetNode(SheetNode sheet, SheetContainer sheetCont)
		{
			foreach (SheetContainer item in sheetCont.Children)
			{
				SheetNode s = new SheetNode() { Text = item.Name, IsExpanded = true };
				s.Parent.Add(sheet);
				sheet.Children.Add(s);
				PopulateTreeRecursive(s, item);
			}
		}

		protected virtual void CheckPrevious(List<string> prevSelected)
		{
			// With no saved selection, every node is checked. Otherwise all nodes are cleared
			// first, because SetChekedSheetById only ever sets a node to true.
			if (prevSelected is null || !prevSelected.Any())
			{
				CheckedTree(Sheets, true);
				return;
			}

			CheckedTree(Sheets, false);
			CheckRecursive(Sheets, prevSelected);

			if (Sheets?.Any() == true)
			{
				// Folder states come from their leaves, so they are fixed from the root only after
				// the leaves have been checked.
				FixTreeNodesStates(Sheets[0]);
			}
		}

		protected virtual void CheckedTree(ObservableCollection<SheetNode> items, bool isChecked)
		{
			foreach (var item in items)
			{
				item.IsChecked = isChecked;

				if (item.Children.Any())
				{
					CheckedTree(item.Children, isChecked);
				}
			}
		}

		protected virtual void CheckRecursive(ObservableCollection<SheetNode> items, List<string> prevSelected)
		{
			if (items is null)
			{
				return;
			}

			foreach (SheetNode node in items)
			{
				if (node?.Children?.Any() == true)
				{
					CheckRecursive(node.Children, prevSelected);
				}

				// Nodes are matched by the sheet they hold; folder nodes hold no sheet.
				var sheet = node?.SSheet;

				if (sheet != null)
				{
					SetChekedSheetById(prevSelected, sheet, node);
				}
			}
		}

		protected virtual void SetChekedSheetById(List<string> prevSelected, SSheet sheet, SheetNode item)
		{
			// An entry matches when it equals either the sheet's id as text or its guid.
			if (prevSelected.Exists(x => x == sheet.id.ToString() || x == sheet.guid))
			{
				item.IsChecked = true;
			}
		}

		/// <summary>
		/// Searches depth-first by name, looking at the sheets on each level before its subfolders,
		/// and returns the first match or null.
		/// </summary>
		protected virtual SSheet GetSheetByName(SheetContainer sheetCont, string name)
		{
			foreach (SSheet item in sheetCont.Sheets)
			{
				if (item != null && item.name == name)
				{
					return item;
				}
			}

			foreach (SheetContainer item in sheetCont.Children)
			{
				if (item != null)
				{
					var sheet = GetSheetByName(item, name);

					if (sheet != null)
					{
						return sheet;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Recomputes the node's tri-state from its children and returns it. A node whose text
		/// equals any sheet name in the container is treated as a leaf and keeps its own state.
		/// Here isFalse records a true child and isTrue records a false child. If every child is
		/// true, the result is true; any null child, or true mixed with false, gives null; anything
		/// else gives false, including a node with no children. For example, children true and
		/// false give null.
		/// </summary>
		protected virtual bool? FixTreeNodesStates(SheetNode curNode)
		{
			if (curNode is null)
			{
				return false;
			}

			if (GetSheetByName(SheetContainer, curNode.Text) != null)
			{
				return curNode.IsChecked;
			}

			bool isFalse = false;
			bool isIndeterminate = false;
			bool isTrue = false;

			foreach (SheetNode item in curNode.Children)
			{
				bool? nodeState = false;

				if (item != null)
				{
					nodeState = FixTreeNodesStates(item);
				}

				if (nodeState == true)
				{
					isFalse = true;
				}
				else if (nodeState is null)
				{
					isIndeterminate = true;
				}
				else
				{
					isTrue = true;
				}
			}

			if (isFalse && !isIndeterminate && !isTrue)
			{
				curNode.IsChecked = true;
				return true;
			}

			if (isIndeterminate || (isFalse && isTrue))
			{
				curNode.IsChecked = null;
				return null;
			}

			curNode.IsChecked = false;
			return false;
		}

		protected virtual void ExpandTree(ObservableCollection<SheetNode> items, bool isExpanded)
		{
			foreach (var item in items)
			{
				item.IsExpanded = isExpanded;

				if (item.Children.Count != 0)
				{
					ExpandTree(item.Children, isExpanded);
				}
			}
		}

		protected virtual void GetSelectedNodesRecursive(ObservableCollection<SheetNode> items, ref List<SSheet> selection, ref bool isAllSelected)
		{
			if (items is null)
			{
				return;
			}

			foreach (var child in items)
			{
				if (child != null && child.Children.Count != 0)
				{
					GetSelectedNodesRecursive(child.Children, ref selection, ref isAllSelected);
				}

				if (child != null)
				{
					// Only childless nodes that hold a sheet are collected. Folders are walked for
					// their children but never added themselves.
					if (child.Children.Count == 0 && child.IsChecked == true && child.SSheet != null)
					{
						selection.Add(child.SSheet);
					}

					// Any node with IsChecked false, folder or sheet, clears isAllSelected; an
					// indeterminate (null) node does not.
					if (child.IsChecked == false)
					{
						isAllSelected = false;
					}
				}
			}
		}
	}
}
