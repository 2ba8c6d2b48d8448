/*
 * Holds one filter value row: its name, its selected flag, its order and the category it belongs
 * to. Repaint creates the view from the prefab on first use; Release recycles it. Clicks from the
 * view are forwarded with their key modifiers through clickCallback.
 */
namespace ui.screens.gallery
{
	using System;
	using UnityEngine;
	using iGUI;
	using aux;

	public sealed class ValueOfFilterModel : FilterElementModel
	{
		public string Name { get; private set; }

		public event Action<EventModifiers> clickCallback;

		private readonly iGUIScrollView holder;

		private readonly ValueOfFilterView viewPrefab;

		public int Order { get; set; }

		public void Repaint(float y)
		{
			if (View == null)
				View = Spawn();
			View.Refresh(Name, Selected, y, Order);
		}

		public void Release()
		{
			View = null;
		}

		public bool Selected { get; set; }

		/// <summary>
		/// GalleryFiltersSearchRequest reads this category's ExpandedByUser to decide whether the
		/// value is listed when no search is active.
		/// </summary>
		public CategoryOfFilterModel Category { get; private set; }

		public ValueOfFilterModel(string name, CategoryOfFilterModel category, iGUIScrollView parent, ValueOfFilterView prefab)
		{
			Name = name;
			Category = category;
			holder = parent;
			viewPrefab = prefab;
		}

		private ValueOfFilterView _view;

		public ValueOfFilterView View
		{
			get
			{
				return _view;
			}
			private set
			{
				// Assigning null, as Release does, detaches and recycles the current view.
				// Assigning another view recycles the previous one first.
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

		private ValueOfFilterView Spawn()
		{
			var view = viewPrefab.Spawn(holder.transform);
			view.Reset(Selected);
			view.name = Name;
			view.OnSelected += (modifiers) => clickCallback?.Invoke(modifiers);
			return view;
		}
	}
}
