/*
 * Holds the state of one filter category row (name, expansion flags, count of selected values,
 * draw order) and creates its CategoryOfFilterView from the prefab under the scroll view the first
 * time Repaint is called. Release returns that view to the pool. Expand and clear clicks from the
 * view first change this model, then go out through clickCallback and clearCallback, so the owner
 * sees the state that is already updated.
 */
namespace ui.screens.gallery
{
	using System;
	using iGUI;
	using UnityEngine;

	public sealed class CategoryOfFilterModel : FilterElementModel
	{
		public string Name { get; private set; }

		public event Action clickCallback;

		public event Action clearCallback;

		private readonly iGUIScrollView holder;

		private readonly CategoryOfFilterView viewPrefab;

		public int Order { get; set; }
		public void Repaint(float y)
		{
			if (View == null)
				View = Spawn();
			View.Refresh(Name, Expanded, y, Order, NumberOfSelectedValues, DrawTopLine);
		}

		public void Release()
		{
			View = null;
		}

		public bool DrawTopLine { get; set; }
		public bool ExpandedByUser { get; set; }
		public bool ExpandedByValue { get; set; }
		/// <summary>
		/// Reads true when either flag is set. Assigning sets both flags, so Expanded = false also
		/// drops an expansion that came from selected values.
		/// </summary>
		public bool Expanded
		{
			get
			{
				return ExpandedByUser || ExpandedByValue;
			}
			set
			{
				ExpandedByValue = ExpandedByUser = value;
			}
		}

		public int NumberOfSelectedValues { get; set; }

		public CategoryOfFilterModel(string name, iGUIScrollView parent, CategoryOfFilterView prefab)
		{
			Name = name;
			holder = parent;
			viewPrefab = prefab;
		}

		private CategoryOfFilterView _view;
		public CategoryOfFilterView View
		{
			get
			{
				return _view;
			}
			private set
			{
				// Assigning null, as Release does, detaches the current view and recycles it.
				// Assigning a new view recycles the old one first.
				if (_view == value)
					return;
				if (_view != null)
				{
					_view.transform.parent = null;
					_view.Recycle(true);
				}
				_view = value;
			}
		}

		private CategoryOfFilterView Spawn()
		{
			var view = viewPrefab.Spawn(holder.transform);
			view.Reset(Expanded);
			view.name = Name;
			view.OnExpanded += (obj) =>
			{
				// The toggle is based on the combined Expanded value. For example, with
				// ExpandedByValue true and ExpandedByUser false, Expanded is true, so
				// ExpandedByUser becomes false; ExpandedByValue is cleared, and the row collapses.
				ExpandedByUser = !Expanded;
				ExpandedByValue = false;
				clickCallback?.Invoke();
			};
			view.OnClear += (obj) =>
			{
				NumberOfSelectedValues = 0;
				clearCallback?.Invoke();
			};
			return view;
		}
	}
}
