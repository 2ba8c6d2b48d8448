/*
 * Generic sheet picker: it turns a sequence of DATA into Model presenters, lets a name filter and
 * a reusable list builder draw them, keeps one selection through a ToggleHolder, and loads a
 * preview image of the selected sheet. Init must run before Refresh, because Refresh relies on the
 * prefab, filter and list builder it sets up. A click selects, and a double click or the select
 * button reports the current selection through OnFinalChoise. Preview loads are numbered so only
 * the latest one reaches the image.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ralveto;
using aux;
using ui6;

namespace ui6
{
	public class SelectSheetList<DATA> : MonoBehaviour where DATA : class, ISelectSheetData
	{
		[SerializeField]
		private Image img;
		[SerializeField]
		private GameObject progressIndicator;
		[SerializeField]
		private Button selectBtn;

		[SerializeField]
		private ISelectSheetPrefab<DATA> prefab;
		[SerializeField]
		private ReusableItemController6 listBuilder;

		[SerializeField]
		private SimpleFilterViewImpl5 filterInput;

		[NonSerialized]
		protected List<Model> items = new List<Model>();

		private FilterListByNames<Model> filter;

		private ToggleHolder<Model> selected = new ToggleHolder<Model>();

		public Action<DATA> OnFinalChoise = null;

		public DATA Selected => this.selected.current.Data;

		public virtual void Init(ISelectSheetPrefab<DATA> prefab)
		{
			this.prefab = prefab;
			// Pools 10 instances of the row prefab up front.
			this.prefab.GAME_OBJ.CreatePool(10);

			// The builder gets this same items list, so changing items and then calling SetDirty
			// is how the drawn list is updated.
			this.listBuilder.LinkList(new DrawableElementsHolder<Model>(this.items));

			// The filter works on the same items list, and each change of the filter text marks
			// the builder dirty so it redraws.
			this.filter = new FilterListByNames<Model>(this.items, this.filterInput);
			this.filter.OnFilterInputChanged += () => { this.listBuilder.SetDirty(); };

			this.selectBtn.onClick.AddListener(Done);
		}

		public void Refresh(IEnumerable<DATA> names, DATA toSelect)
		{
			// Drops the old preview, views, items and filter text before new items are built.
			this.Clear();

			foreach (var d in names)
			{
				var newitem = new Model(this.prefab, d, false);
				// Each closure captures its own newitem, since a foreach variable is new on every
				// iteration.
				newitem.OnClick += () => { this.HandleClick(newitem, doubleClick: false); };
				newitem.OnDoubleClick += () => { this.HandleClick(newitem, doubleClick: true); };
				this.items.Add(newitem);
			}
			this.filter.RefilterAllItems();

			// Matched by reference, which the class constraint allows; if nothing matches, the
			// selection is cleared.
			var initialItem = this.items.Find(it => it.Data == toSelect);
			if (initialItem != null)
			{
				this.SelectModel(initialItem);
			}
			else
			{
				this.SelectModel(null);
			}
			this.listBuilder.SetDirty();
		}

		void SelectModel(Model model)
		{
			// The preview reloads only when Set returns true, and never for a cleared selection.
			if (this.selected.Set(model))
			{
				if (this.selected.current != null)
				{
					this.ShowPreview(this.selected.current.Data.Sheet);
				}
			}
		}

		void HandleClick(Model model, bool doubleClick)
		{
			this.SelectModel(model);
			if (doubleClick)
			{
				Done();
			}
		}

		public void Clear()
		{
			this.Unload();
			this.listBuilder.Release();
			this.items.Clear();
			this.filterInput.Clear();
		}

		void Done()
		{
			// Nothing is reported when no item is selected, for example after Refresh found no
			// match for toSelect.
			if (this.selected.current != null && this.OnFinalChoise != null)
			{
				this.OnFinalChoise(this.selected.current.Data);
			}
		}

		public void ToggleActive(bool value)
		{
			this.listBuilder.IsActive = value;
		}

		/// <summary>
		/// Number of the latest preview request; a callback whose id differs is stale.
		/// </summary>
		int loadId;

		void ShowPreview(Project.Document document)
		{
			this.Unload();
			if (this.progressIndicator != null)
			{
				this.progressIndicator.SetActive(true);
			}
			// Only the latest load is shown; an earlier one that arrives late is released.
			int id = ++this.loadId;
			ProjectHelperShared.CreateImage(document.Body, true, t =>
			{
				if (id == this.loadId)
					this.OnTextureLoaded(t);
				else if (t != null)
					t.UnUse();
			});
		}

		void OnTextureLoaded(Texture t)
		{
			if (this.progressIndicator != null)
			{
				this.progressIndicator.SetActive(false);
			}
			// Shows the loaded texture on img; the progress indicator is optional and checked for
			// null.
			TextureCache.RefreshOverrideSprite(this.img, t);
		}

		void Unload()
		{
			// Releases the texture now shown on img, both before a new preview and on Clear.
			TextureCache.UnuseOverrideSpriteTexture(this.img);
		}

		/// <summary>
		/// Presenter for one row: holds a DATA item and a highlight flag, pushes both to the view
		/// when one exists, and relays the view's clicks.
		/// </summary>
		public class Model : Presenter<ISelectSheetPrefab<DATA>>, IClickable, IStringFilterable, IFilterable, ITogglable, IHasToggleState, IDoubleClickable
		{
			public string filterString => this.data.nameStr;

			private DATA data;
			public DATA Data => this.data;

			private bool highlighted;
			public bool IsToggled => this.highlighted;

			public event Action OnClick;
			public event Action OnDoubleClick;

			public Model(ISelectSheetPrefab<DATA> prefab, DATA data, bool selected) : base(prefab)
			{
				this.data = data;
				this.highlighted = selected;
			}

			public void Toggle(bool state)
			{
				this.highlighted = state;
				this.RefreshView();
			}

			/// <summary>
			/// Public way to run the protected RefreshView.
			/// </summary>
			public void CallRefreshView()
			{
				this.RefreshView();
			}

			protected override void RefreshView()
			{
				if (this.IsViewExist)
				{
					this.View.Refresh(this.data, this.highlighted);
				}
			}

			protected override void SubscribeForView()
			{
				this.View.OnClick += this.View_OnClick;
				this.View.OnDoubleClick += this.View_OnDoubleClick;
			}

			protected override void UnsubscribeFromView()
			{
				this.View.OnClick -= this.View_OnClick;
				this.View.OnDoubleClick -= this.View_OnDoubleClick;
			}

			private void View_OnClick()
			{
				this.OnClick?.Invoke();
			}
			private void View_OnDoubleClick()
			{
				this.OnDoubleClick?.Invoke();
			}
		}
	}
}
