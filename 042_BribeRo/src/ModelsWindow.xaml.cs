/*
 * A dialog that lists CAD models as a checkable tree and returns the checked ones as LinkState
 * entries. The constructor takes the earlier selection from the export parameters and builds
 * top-level nodes from the models. It unchecks any node whose source file was not in that earlier
 * selection. On OK, the checked leaves are collected into selectedModels. The OK, Cancel and
 * window-closing paths all go through makeResult, so DialogResult is set only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using vim;

namespace BribeRo
{
	/// <summary>
	///     Logic for ModelsWindow.
	/// </summary>
	public partial class ModelsWindow
	{
		/// <summary>
		/// Comes from exportParams.linkStates. While it is null or empty, PopulateTree leaves every
		/// node in the check state that Node gives it by default.
		/// </summary>
		private List<LinkState> previousSelect;

		#region NATIVE WINDOW HELPERS AND SIZING

		/// <summary>
		/// Set by the first makeResult call. Later calls return early, so the first outcome stands.
		/// </summary>
		private bool _makeResult;
		/// <summary>
		/// Set to true only by the Cancel button.
		/// </summary>
		public bool prev;

		[DllImport(@"user32.dll", EntryPoint = @"GetWindowLong")]
		private static extern uint GetWindowLong(IntPtr hwnd, int index);

		[DllImport(@"user32.dll", EntryPoint = @"SetWindowLong")]
		private static extern int SetWindowLong(
			IntPtr hwnd, int index,
			uint   newStyle
		);

		[DllImport(@"user32.dll", EntryPoint = @"SetWindowPos")]
		private static extern bool SetWindowPos(
			IntPtr hwnd,
			IntPtr hwndInsertAfter,
			int    x,
			int    y,
			int    width,
			int    height,
			uint   flags
		);

		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
		}

		private void Window_ContentRendered(object sender, EventArgs e)
		{
			// Turns off auto-sizing after the first render, so the limits below are not undone.
			// For example, on a 1920-wide work area a 1900-wide window is cut to 1860, and a
			// window with negative Top is moved to 20.
			SizeToContent = SizeToContent.Manual;
			if (Width > SystemParameters.WorkArea.Width - 60)
			{
				Width = SystemParameters.WorkArea.Width - 60;
			}
			if (Height > SystemParameters.WorkArea.Height - 60)
			{
				Height = SystemParameters.WorkArea.Height - 60;
			}
			if (Top < 0)
			{
				Top = 20;
			}
		}

		#endregion

		public ModelsWindow(CadMergeData cadMergeData, ExportParams exportParams)
		{
			InitializeComponent();

			// With no data the method returns before Nodes is created. GetSelectedModels then
			// returns an empty list, because the recursive walk ignores a null collection.
			if (cadMergeData == null)
			{
				return;
			}

			if (exportParams.linkStates != null)
			{
				previousSelect = exportParams.linkStates;
			}

			Nodes = new ObservableCollection<Node>();
			// The tree is bound before it is filled, and the ObservableCollection shows the nodes
			// as PopulateTree adds them.
			treeView.ItemsSource = Nodes;
			PopulateTree(cadMergeData.models);
		}

		private List<int> treeSelection { get; set; }

		public ObservableCollection<Node> Nodes { get; private set; }
		public List<LinkState> selectedModels { get; set; }

		/// <summary>
		/// The first call wins. After OK sets true, Close raises OnClosing, whose makeResult(false)
		/// is ignored, so the true result is kept.
		/// </summary>
		private void makeResult(bool res)
		{
			if (_makeResult)
				return;
			_makeResult  = true;
			DialogResult = res;
		}

		private void buttonOk_Click(object sender, RoutedEventArgs e)
		{
			// The selection is read before Close, while the tree still holds its check states.
			selectedModels = GetSelectedModels();
			makeResult(true);
			Close();
		}

		private void buttonCancel_Click(object sender, RoutedEventArgs e)
		{
			prev = true;
			makeResult(false);
			Close();
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			makeResult(false);
			base.OnClosing(e);
		}

		/// <summary>
		/// Only models with a one-segment path become nodes, sorted by name. Each node shows
		/// path[0] and keeps sourceFileName in ToolTip, and GetSelectedModels later returns that
		/// ToolTip as LinkState.Name.
		/// </summary>
		private void PopulateTree(List<CadModelMergeData> models)
		{
			var grouppedModels = new Dictionary<string, List<string>>();

			Nodes.Clear();

			//
			// FILL FIRST LEAVES
			//

			foreach (CadModelMergeData model in models.Where(m => m.path.Count == 1).OrderBy(s => s.name))
			{
				var node = new Node
				{
					Text    = model.path[ 0 ],
					ToolTip = model.sourceFileName
				};

				// With earlier selection [a.dwg] and models a.dwg and b.dwg, only b.dwg is
				// unchecked.
				if (previousSelect != null && previousSelect.Count > 0 && !IsInPreviousSelection(model.sourceFileName))
				{
					node.IsChecked = false;
				}

				Nodes.Add(node);
			}

			ExpandTree(Nodes, true);
		}

		/// <summary>
		/// A linear scan using string ==, which is ordinal and case-sensitive, so "A.dwg" does not
		/// match "a.dwg".
		/// </summary>
		private bool IsInPreviousSelection(string fileName)
		{
			foreach (LinkState model in previousSelect)
			{
				if (fileName == model.Name)
				{
					return true;
				}
			}
			return false;
		}

		private bool IsModelinLiksExist(CadModelMergeData model, IEnumerable<CadModelMergeData> models)
		{
			foreach (CadModelMergeData m in models)
			{
				for (int ii = 2; ii < m.path.Count; ii++)
				{
					if (m.path[ ii ] == model.path[ 1 ])
					{
						return true;
					}
				}
			}
			return false;
		}

		public List<LinkState> GetSelectedModels()
		{
			var res = new List<LinkState>();
			GetSelectedNodesRecursive(Nodes, res);
			return res;
		}

		/// <summary>
		/// Depth-first in tree order. Nodes with children only recurse, and only leaves whose
		/// IsChecked is exactly true are added. Null entries are skipped.
		/// </summary>
		private void GetSelectedNodesRecursive(ObservableCollection<Node> items, List<LinkState> selModels)
		{
			if (items == null)
				return;
			foreach (Node item in items)
			{
				if (item != null && item.Children.Count != 0)
				{
					GetSelectedNodesRecursive(item.Children, selModels);
				}
				if (item != null && item.Children.Count == 0)
				{
					if (item.IsChecked == true)
						selModels.Add(new LinkState
						{
							Name = item.ToolTip
						});
				}
			}
		}

		/// <summary>
		/// Sets the given check state on every node in the subtree, parents and children alike.
		/// </summary>
		private void CheckedTree(ObservableCollection<Node> items, bool isChecked)
		{
			foreach (Node item in items)
			{
				item.IsChecked = isChecked;
				if (item.Children.Count != 0)
				{
					CheckedTree(item.Children, isChecked);
				}
			}
		}

		private void ExpandTree(ObservableCollection<Node> items, bool isExpanded)
		{
			foreach (Node item in items)
			{
				item.IsExpanded = isExpanded;
				if (item.Children.Count != 0)
				{
					ExpandTree(item.Children, isExpanded);
				}
			}
		}

		private void CheckBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// The preview event fires before the checkbox toggles, so the clicked box's Uid is
			// stored in the static field ahead of the check change.
			CheckBoxId.checkBoxId = ((System.Windows.Controls.CheckBox)sender).Uid;
		}

		private void treeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			UpdatePreview();
		}

		private void UpdatePreview()
		{
		}

		private void bPreview_Checked(object sender, RoutedEventArgs e)
		{
			UpdatePreview();
		}

		private void CanHelpExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// Help is available at all times.
			e.CanExecute = true;
		}

		private void HelpExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			ShowHelp();
		}

		private void ShowHelp()
		{
			// UseShellExecute passes the address to the shell, which opens it in the default
			// handler.
			System.Diagnostics.Process.Start(
				new System.Diagnostics.ProcessStartInfo("http://help.example/editor/exporting-from-autocad")
				{
					UseShellExecute = true
				}
			);
		}
	}
}
