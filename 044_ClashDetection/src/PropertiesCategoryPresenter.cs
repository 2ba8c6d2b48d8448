/*
 * Holds the state of one category row and its list of property presenters, whether or not a pooled
 * view is attached. That state is the name, open flag, selection state and the favorite and
 * user-created flags. Create asks the factory for a view and pushes all stored state into it, and
 * Release unsubscribes and hands the view back. Each setter touches the view only when one exists,
 * so the state survives recycling. Opening or closing marks child props unfiltered or filtered,
 * and RefreshSelectedState derives ALL, NONE or PARTIALLY from the props.
 */
using Properties;
using System;
using System.Collections.Generic;
using UnityEngine;
using ui6;
using static ralveto.Project.Props5.Search;

public class PropertiesCategoryPresenter : IDrawableCustomHeight, IDrawable, IFilterable, IHasHeight
{
	private string name;

	private PropertiesElementCategory viewer;

	public bool IsFavorite;

	public bool SelectionChanged;

	public bool CreatedByUser;

	public bool canAssignOrManageCustomProps;

	public SelectionState selectionState;

	private PropertiesFactory factory;

	public PropertyCondition.NameType CategoryNameType;

	private AppProfiler.Dropdown contextDropdown;

	public List<PropertiesPropertyPresenter> props = new List<PropertiesPropertyPresenter>();

	public string Name
	{
		get
		{
			return name;
		}
		set
		{
			name = value;
			if (IsViewExist)
			{
				viewer.SetName(name);
			}
		}
	}

	public bool IsViewExist => viewer != null;

	public bool isFiltered { get; set; }

	/// <summary>
	/// Favorite categories use their own row height constant; all others use the property row
	/// height.
	/// </summary>
	public float height
	{
		get
		{
			if (!IsFavorite)
			{
				return PropertiesFacade.PROP_HEIGHT;
			}
			return PropertiesFacade.FAVORITE_CAT_HEIGHT;
		}
	}

	public bool IsOpen { get; set; }

	public event Action OnClick;

	public event Action OnToggleClick;

	public event Action BeforeOpenUserCatContextMenu;

	public PropertiesCategoryPresenter(string Name, PropertiesFactory factory, AppProfiler.Dropdown contextMenuDropdown, PropertyCondition.NameType categoryNameType)
	{
		this.Name = Name;
		this.factory = factory;
		contextDropdown = contextMenuDropdown;
		CategoryNameType = categoryNameType;
	}

	/// <summary>
	/// Does nothing while a view already exists, so a second call cannot spawn a second view.
	/// </summary>
	public void Create(Transform parent)
	{
		if (!IsViewExist)
		{
			viewer = factory.CreateCategoryElement(this, parent);
			viewer.SetName(Name);
			viewer.SetIsOpen(IsOpen);
			viewer.SetSelectedState(selectionState);
			viewer.SetIsUserCategory(CreatedByUser);
			viewer.SetIsCustomPropsContextMenuBtnVisible(canAssignOrManageCustomProps);
			viewer.ApplyContextDropdown(contextDropdown);
			SubscribeToEvents();
		}
	}

	/// <summary>
	/// The favorite flag tells the factory whether to deactivate the shared favorite element or
	/// recycle a pooled one.
	/// </summary>
	public void Release()
	{
		if (IsViewExist)
		{
			UnsubscribeFromEvents();
			factory.RecycleCategory(viewer, IsFavorite);
			viewer = null;
		}
	}

	private void SubscribeToEvents()
	{
		viewer.OnToggleClicked += SelectBtn_ClickHandler;
		viewer.OnClick += View_OnClick;
		viewer.BeforeOpenUserCatContextMenu += Viewer_BeforeOpenContextMenu;
	}

	private void UnsubscribeFromEvents()
	{
		viewer.OnToggleClicked -= SelectBtn_ClickHandler;
		viewer.OnClick -= View_OnClick;
		viewer.BeforeOpenUserCatContextMenu -= Viewer_BeforeOpenContextMenu;
	}

	private void Viewer_BeforeOpenContextMenu()
	{
		this.BeforeOpenUserCatContextMenu?.Invoke();
	}

	/// <summary>
	/// Example: three props with two selected gives PARTIALLY, all three selected gives ALL, none
	/// selected gives NONE. An empty list also gives NONE.
	/// </summary>
	public void RefreshSelectedState()
	{
		if (props.Count == 0)
		{
			SetIsSelectedState(SelectionState.NONE);
			return;
		}
		// The first flag records that some prop is unselected; the second records that some prop
		// is selected.
		bool flag = false;
		bool flag2 = false;
		foreach (PropertiesPropertyPresenter prop in props)
		{
			if (prop.IsSelected)
			{
				flag2 = true;
			}
			else
			{
				flag = true;
			}
			// Once both kinds are seen the answer is PARTIALLY, so the remaining props need not be
			// scanned.
			if (flag && flag2)
			{
				break;
			}
		}
		if (!flag)
		{
			SetIsSelectedState(SelectionState.ALL);
		}
		else if (!flag2)
		{
			SetIsSelectedState(SelectionState.NONE);
		}
		else
		{
			SetIsSelectedState(SelectionState.PARTIALLY);
		}
	}

	public void SetCanAssignOrManagerCustomProp(bool value)
	{
		canAssignOrManageCustomProps = value;
		if (IsViewExist)
		{
			viewer.SetIsCustomPropsContextMenuBtnVisible(canAssignOrManageCustomProps);
		}
	}

	public void SetIsSelectedState(SelectionState state)
	{
		selectionState = state;
		if (IsViewExist)
		{
			viewer.SetSelectedState(state);
		}
	}

	/// <summary>
	/// Closing marks every child prop filtered and opening clears the flag, so the props'
	/// visibility follows the category.
	/// </summary>
	public void SetIsOpen(bool value)
	{
		IsOpen = value;
		foreach (PropertiesPropertyPresenter prop in props)
		{
			prop.isFiltered = !value;
		}
		if (IsViewExist)
		{
			viewer.SetIsOpen(value);
		}
	}

	private void View_OnClick()
	{
		this.OnClick?.Invoke();
	}

	private void SelectBtn_ClickHandler()
	{
		this.OnToggleClick?.Invoke();
	}

	public void SetPosition(float x, float y)
	{
		if (IsViewExist)
		{
			viewer.SetPosition(x, y);
		}
	}

	public int PropsCount => props.Count;

	public void AddProp(PropertiesPropertyPresenter prop)
	{
		props.Add(prop);
		// New props inherit the open state: a prop added to a closed category starts filtered.
		prop.isFiltered = !IsOpen;
	}

	public void RemoveProp(PropertiesPropertyPresenter prop)
	{
		// Leaves the prop's filtered flag and its view untouched.
		props.Remove(prop);
	}

	public void ForEachProp(Action<PropertiesPropertyPresenter> action)
	{
		if (action == null)
		{
			return;
		}
		foreach (PropertiesPropertyPresenter prop in props)
		{
			action(prop);
		}
	}

	public void ClearPropertiesList()
	{
		// Only empties the list; the presenters' views are not released here.
		props.Clear();
	}

	public void Update()
	{
		foreach (PropertiesPropertyPresenter prop in props)
		{
			prop.Update();
		}
	}
}
