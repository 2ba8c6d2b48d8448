/*
 * Lets the user pick one sheet from a filterable list and shows a preview image of the selected
 * sheet. Init must run once before Refresh, since it creates the pool, links the list and builds
 * the name filter. Refresh then rebuilds the models, applies the filter and preselects a sheet. A
 * double click or the select button passes the current choice to OnFinalChoise.
 */
using aux;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project;
using iGUI;

namespace ui6
{
	public class SelectSheetList : MonoBehaviour
	{	
		public class Model : ToggleNamePresenter<SheetFilterWrapper>
		{
			public Model(IViewToggleNameable prefab, SheetFilterWrapper data, bool selected)
				: base(prefab, data, selected) { }
		}
	
		[SerializeField] private Image img = default;
		[SerializeField] private GameObject progressIndicator = default;
		[SerializeField] private Button selectBtn = default;
		
		[SerializeField] private SelectDocumentElementView6 prefab = default;
		[SerializeField] private ReusableItemController6 listBuilder = default;
		
		[SerializeField] private SimpleFilterViewImpl5 filterInput = default;
		private FilterListByNames<Model> filter = default;

		[NonSerialized]
		private List<Model> items = new List<Model>();
		private ToggleHolder<Model> selected = new ToggleHolder<Model>();

		public Action<SheetFilterWrapper> OnFinalChoise = default;

		public void Init()
		{
			prefab.GAME_OBJ.CreatePool(10);
			listBuilder.LinkList(new DrawableElementsHolder<Model>(items));
			filter = new FilterListByNames<Model>(items, filterInput);
			filter.OnFilterInputChanged += () => listBuilder.SetDirty();
			selectBtn.onClick.AddListener(Done);
		}

		public void Refresh(IEnumerable<SheetFilterWrapper> names, SheetFilterWrapper toSelect)
		{
			// Clear also releases the preview texture and empties the filter input, so a refresh
			// starts from an unfiltered list.
			Clear();
			foreach (var item in names)
			{
				var newitem = new Model(prefab, item, false);
				newitem.OnClick += () => HandleClick(newitem, false);
				newitem.OnDoubleClick += () => HandleClick(newitem, true);
				items.Add(newitem);
			}

			// New items are filtered against the just cleared input before the list is redrawn.
			filter.RefilterAllItems();

			// The sheet to preselect is found by comparing each item's data with ==; when none
			// matches, the selection is set to null.
			var toSelectModel = items.Find(it => it.data == toSelect);
			if (toSelectModel != null)
			{
				SelectModel(toSelectModel);
			}
			else
			{
				SelectModel(null);
			}
			listBuilder.SetDirty();
		}

		private void SelectModel(Model model)
		{
			// The preview is loaded only when Set returns true and a model remains selected, so
			// setting null loads nothing.
			if (selected.Set(model) && selected.current != null)
			{
				ShowPreview(selected.current.data.sheet);
			}
		}

		private void HandleClick(Model model, bool doubleClick)
		{
			SelectModel(model);
			if (doubleClick)
			{
				Done();
			}
		}

		public void Clear()
		{
			Unload();
			listBuilder.Release();
			items.Clear();
			filterInput.Clear();
		}

		private void Done()
		{
			// Nothing is reported without a selection or a listener.
			if (selected.current != null && OnFinalChoise != null)
			{
				OnFinalChoise(selected.current.data);
			}
		}

		private int loadId;

		private void ShowPreview(Document document)
		{
			// The previous preview texture is released before a new load begins.
			Unload();
			if (progressIndicator != null)
			{
				progressIndicator.SetActive(true);
			}
			// Only the latest load is shown; an earlier one that arrives late is released.
			int id = ++loadId;
			ProjectHelperShared.CreateImage(document.Body, true, t =>
			{
				if (id == loadId)
					OnTextureLoaded(t);
				else if (t != null)
					t.UnUse();
			});
		}

		private void OnTextureLoaded(Texture t)
		{
			if (progressIndicator != null)
			{
				progressIndicator.SetActive(false);
			}
			TextureCache.RefreshOverrideSprite(img, t);
		}

		private void Unload()
		{
			TextureCache.UnuseOverrideSpriteTexture(img);
		}

		public void ToggleActive(bool value)
		{
			listBuilder.IsActive = value;
		}
	}
}
