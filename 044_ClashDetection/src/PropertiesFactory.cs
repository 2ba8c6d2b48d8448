/*
 * Creates category and property presenters and hands out the views they draw with. The prefabs,
 * parent transform, favorite element and category dropdown all come from a PropertiesViewer at
 * construction. Each presenter is announced through OnCreateNewCategory or OnCreateNewProperty
 * before it is returned. The favorite category reuses one fixed element that is only activated and
 * deactivated, while other category views are spawned from and recycled to ElementsPool.
 * Presenters call CreateCategoryElement and RecycleCategory from their Create and Release.
 */
using Properties;
using System;
using UnityEngine;
using static ralveto.Project.Props5.Search;

public class PropertiesFactory
{
	private PropertiesElementCategory favoriteCategoryElement;

	private PropertiesElementCategory categoryPrefab;

	private PropertiesElementProps propertyPrefab;

	private RectTransform propertiesParentRectTransform;

	private AppProfiler.Dropdown categoryContextDropdown;

	public event Action<PropertiesCategoryPresenter> OnCreateNewCategory;

	public event Action<PropertiesPropertyPresenter> OnCreateNewProperty;

	public PropertiesFactory(PropertiesViewer viewer)
	{
		favoriteCategoryElement = viewer.FavoriteCategoryViewer;
		categoryPrefab = viewer.prefabCategory;
		propertyPrefab = viewer.prefabProps;
		propertiesParentRectTransform = viewer.PropertiesParentRT;
		categoryContextDropdown = viewer.CategoryDropDown;
	}

	public PropertiesCategoryPresenter CreateFavoriteCategory()
	{
		// The favorite category gets a fixed name type and a localized display name, and is
		// flagged favorite so its view comes from the shared element.
		PropertiesCategoryPresenter propertiesCategoryPresenter = new PropertiesCategoryPresenter(aux.UserText.Properties_Favorite, this, categoryContextDropdown, new PropertyCondition.NameType("Favorite", "Favorite"))
		{
			IsFavorite = true
		};
		this.OnCreateNewCategory?.Invoke(propertiesCategoryPresenter);
		return propertiesCategoryPresenter;
	}

	public PropertiesCategoryPresenter CreateCategoryPresenter(PropertyCondition.NameType categoryNameType)
	{
		// The display name is taken from the name type's Value.
		PropertiesCategoryPresenter propertiesCategoryPresenter = new PropertiesCategoryPresenter(categoryNameType.Value, this, categoryContextDropdown, categoryNameType);
		this.OnCreateNewCategory?.Invoke(propertiesCategoryPresenter);
		return propertiesCategoryPresenter;
	}

	public PropertiesElementCategory CreateCategoryElement(PropertiesCategoryPresenter category, Transform parent)
	{
		// Favorite categories get the single pre-placed element, and the parent argument is
		// ignored.
		if (category.IsFavorite)
		{
			PropertiesElementCategory propertiesElementCategory = favoriteCategoryElement;
			propertiesElementCategory.gameObject.SetActive(value: true);
			return propertiesElementCategory;
		}
		return ElementsPool.Spawn(categoryPrefab, parent);
	}

	public void RecycleCategory(PropertiesElementCategory cat, bool isFavorite)
	{
		// isFavorite must match how the element was obtained: the shared favorite element never
		// came from the pool, so it is only deactivated.
		if (isFavorite)
		{
			cat.gameObject.SetActive(value: false);
		}
		else
		{
			cat.CallRecycle();
		}
	}

	public PropertiesPropertyPresenter CreateProperty(Properties.PropertyData propData, bool IsEditable)
	{
		PropertiesPropertyPresenter propertiesPropertyPresenter = new PropertiesPropertyPresenter(propData, propertyPrefab, this, propertiesParentRectTransform, IsEditable);
		this.OnCreateNewProperty?.Invoke(propertiesPropertyPresenter);
		return propertiesPropertyPresenter;
	}

	public PropertiesPropertyPresenter CreateFavoriteProperty(Properties.PropertyData propData, string categoryName, string propName, bool IsEditable)
	{
		PropertiesPropertyPresenter propertiesPropertyPresenter = new PropertiesPropertyPresenter(propData, propertyPrefab, this, propertiesParentRectTransform, IsEditable);
		// Favorite rows combine the category and property names through the localized format, so
		// the row shows which category it came from.
		propertiesPropertyPresenter.SetName(string.Format(aux.UserText.FavoritePropNameFormat, categoryName, propName));
		this.OnCreateNewProperty?.Invoke(propertiesPropertyPresenter);
		return propertiesPropertyPresenter;
	}
}
