/*
 * Presents one row of the selection inspector for an entity: it keeps the row's data, ID,
 * selection and focus. While views exist, it drives a pooled main cell, an extra-cells container
 * and a remove button spawned from ColumnBuilder. Create must run before anything shows; until
 * then the setters only record state, and Release returns the views to ElementsPool. Clicks from
 * all three views are funnelled into the presenter's own events, and a ButtonStatesAggregator
 * linked to both cells' state controllers feeds its refreshed value to the extra cells as hover.
 */
using System;
using System.Collections.Generic;
using SelInspector;
using UnityEngine;
using static ralveto.Project.Props5;

public class SelectionInspectorRowPresenter
{
	private SelectionInspectorElementRowMainColumn mainView;
	private SelectionInspectorElementAddRowContainer addView;
	private SelectionInspectorElementBtnRemove removeBtnView;
	public int ID { get; private set; } = -1;
	public Properties.EntitiesProps Data { get; private set; }
	public bool IsViewExist => mainView != null && addView != null;
	public bool IsSelected => isSelected;

	public event Action RequestFocus;
	public event Action OnClick;
	public event Action RequestUnselect;
	public event Action OnRightClick;
	public event Action OnSelectBtnClick;
	
	#region TouchEventHandlers

	private Sprite objectIcon
	{
		get
		{
			if (cachedIcon == null)
			{
				// The icon is looked up once per presenter and reused afterwards.
				cachedIcon = HelperV5.GetIconForEntity(Data.entity, true);
			}
			
			return cachedIcon;
		}
	}
	
	private readonly ButtonStatesAggregator statesAggregator = null;
	private readonly ColumnBuilder columnBuilder = null;
	private bool isFocused = false;
	private readonly string Name;
	private bool isSelected = false;
	private Sprite cachedIcon = null;
	private readonly SelectionInspector.ColumnsWidthDict widthDict;

	public SelectionInspectorRowPresenter(Properties.EntitiesProps data, ColumnBuilder columnBuilder, SelectionInspector.ColumnsWidthDict wd, int ID, bool isFocused, bool isSelected)
	{
		// This runs before columnBuilder is assigned, which works only because no views exist yet:
		// RefreshViewData returns at once and UpdatePosY moves nothing.
		SetEntity(data);
		this.columnBuilder = columnBuilder;
		this.ID = ID;
		this.widthDict = wd;
		UpdatePosY();

		SetIsFocused(isFocused);
		SetIsSelected(isSelected);
		
		statesAggregator = new ButtonStatesAggregator();
		statesAggregator.OnRefreshEvent += StatesAggregator_OnRefreshed;
	}

	private void StatesAggregator_OnRefreshed(bool value)
	{
		if(IsViewExist)
		{
			addView.SetHover(value);
		}
	}
	#endregion
	
	public void Tick()
	{
		if (IsViewExist && statesAggregator != null)
		{
			statesAggregator.Tick();
		}
	}
	
	public void PropsOrderChangedHandler()
	{
		RefreshViewData();
	}

	public void SetIsFocused(bool value)
	{
		isFocused = value;
		if (IsViewExist)
		{
			mainView.SetIsFocused(value);
		}
	}

	#region Work with row data 
	
	private void SetEntity(Properties.EntitiesProps data)
	{
		Data = data;
		
		RefreshViewData();
	}

	public EntityID GetEntity()
	{
		return Data.entity;
	}
	
	#endregion
	
    public void Create()
    {
		// Order matters here. Both cells must exist before RefreshViewData passes its IsViewExist
		// check, the remove button must exist before UpdatePosY positions it, and Subscribe
		// dereferences all three views.
		CreateMainView();
		CreateAddView();
		RefreshViewData();
		SpawnRemoveBtn();
		UpdatePosY();
		Subscribe();

		// This needs both views, because their state controllers are fetched here.
		statesAggregator.LinkControllers(new List<IStateAggregatorElement>()
		{
			mainView.GetButtonStateController(),
			addView.GetButtonStateController()
		});
    }

    private void SpawnRemoveBtn()
    {
	    if (removeBtnView == null)
	    {
		    removeBtnView = columnBuilder.SpawnRemoveBtn();
	    }
    }

	private void CreateMainView()
	{
		if (mainView == null)
		{
			mainView = columnBuilder.SpawnMainColumn();
			mainView.gameObject.SetActive(true);
			
			// Selection recorded before spawning is applied to the fresh pooled view.
			mainView.SetSelected(isSelected);
			mainView.SetObjectIcon(this.objectIcon);
		}
	}

	private void CreateAddView()
	{
		if (addView == null)
		{
			addView = columnBuilder.SpawnAddColumn();
			addView.SetSelected(isSelected);
		}
	}

	private void RefreshViewData()
	{
		if(!IsViewExist)
			return;

		// Values are written before widths, because UpdateElement creates the extra cells and
		// addView.SetWidth skips indices that are not yet there.
		RefreshValues();
		var columns = columnBuilder.Columns;

		void PrepareColumns()
		{
			if (columns.Count == 0)
			{
				return;
			}
			// Column 0 sizes the main cell, and column i (i ≥ 1) sizes extra cell i − 1. With
			// three columns, the main cell takes column 0's width, and extra cells 0 and 1 take
			// columns 1 and 2.
			mainView.SetWidth(widthDict.GetWidth(columns[0].attrib));

			if (columns.Count <= 1)
			{
				return;
			}

			for (int i = 1; i < columns.Count; i++)
			{
				addView.SetWidth(i - 1, widthDict.GetWidth(columns[i].attrib));
			}
		}
		
		PrepareColumns();
		
		// Re-applying the cached flags brings spawned or recycled views in line with the
		// presenter's state.
		SetIsSelected(isSelected);
		SetIsFocused(isFocused);
	}

	//Логика возвращает AttribValue по хэшу, но виду нет доступа к ним
	public void RefreshValues()
	{
		if(!IsViewExist)
			return;

		var columns = columnBuilder.Columns;
		mainView.SetValue(GetAttCaption(0));
		for (int i = 1; i < columns.Count; i++)
		{ 
			addView.UpdateElement(GetAttCaption(i), i - 1);			
		}
	}

	private string GetAttCaption(int index)
	{
		// A missing column and an attribute the entity lacks both show as an empty caption.
		if (columnBuilder.Columns.Count <= index)
		{
			return "";
		}

		long hash = columnBuilder.Columns[index].attrib.Hash;
		AttribValue att = Data.GetAttrib(hash);
		if(att == null)
		{
			return "";
		}
		string res = GetValue(att);

		return res;
	}


	private static string GetValue(AttribValue att)
	{
		return UnitsConverter.FormatValueToString(att.Value);
	}
	
	public void Release()
	{
		if (IsViewExist)
		{
			statesAggregator.Clear();
			// Unsubscribe dereferences all three views, so it must run before they are released
			// and set to null.
			Unsubscribe();
			ReleaseMainView();
			ReleaseAddView();
			ReleaseDeselectBtn();
		}
	}

	private void ReleaseDeselectBtn()
	{
		if (removeBtnView != null)
		{
			ElementsPool.Release(removeBtnView, false);
			removeBtnView = null;
		}
	}

	private void ReleaseMainView()
	{
		if (mainView != null)
		{
			ElementsPool.Release(mainView, false);
			mainView = null;
		}
	}

	private void ReleaseAddView()
	{
		if (addView != null)
		{
			// Clearing first recycles the text cells to their own pool before the container itself
			// goes back.
			addView.Clear();
			ElementsPool.Release(addView, false);
			addView = null;
		}
	}

	private void Subscribe()
	{
		removeBtnView.OnClick += DeselectBtn_ClickHandler;
		removeBtnView.OnRightClick += OnRightClick_Handler;

		mainView.ShowBtn_Click += ShowBtn_ClickHandler;
		mainView.SelectBtn_Click += SelectBtn_ClickHandler;
		mainView.OnRightClick +=OnRightClick_Handler;
		mainView.OnClick +=  OnClickHandler;
		mainView.OnDoubleClick += OnDoubleClickHandler;
		
		addView.OnClick += OnClickHandler;
		addView.OnRightClick += OnRightClick_Handler;
		addView.OnDoubleClick += OnDoubleClickHandler;
	}

	private void Unsubscribe()
	{
		removeBtnView.OnClick -= DeselectBtn_ClickHandler;
		removeBtnView.OnRightClick -= OnRightClick_Handler;

		mainView.ShowBtn_Click -= ShowBtn_ClickHandler;
		mainView.SelectBtn_Click -= SelectBtn_ClickHandler;
		mainView.OnRightClick -= OnRightClick_Handler;
		mainView.OnClick -= OnClickHandler;
		mainView.OnDoubleClick -= OnDoubleClickHandler;

		addView.OnClick -= OnClickHandler;
		addView.OnRightClick -= OnRightClick_Handler;
		addView.OnDoubleClick -= OnDoubleClickHandler;
	}

	private void OnDoubleClickHandler()
	{
		// A double click and the focus button both raise RequestFocus.
		RequestFocus?.Invoke();
	}

	private void OnClickHandler()
	{
		OnClick?.Invoke();
	}

	private void ShowBtn_ClickHandler()
	{
		RequestFocus?.Invoke();
	}

	private void DeselectBtn_ClickHandler()
	{
		RequestUnselect?.Invoke();
	}

	private void UpdatePosY()
	{
		// Rows stack downward: the row with ID 4 sits at y = −4 × UIElementHeight.
		SetPosY(HelperV5.UIElementHeight * ID);
	}
    
	public void SetPosY(float y)
	{
		if (addView != null)
			addView.rectTransform.anchoredPosition = new Vector3(0, -y);
		if (mainView != null)
			mainView.rectTransform.anchoredPosition = new Vector3(0, -y);

		if (removeBtnView != null)
		{
			removeBtnView.rectTransform.anchoredPosition = new Vector3(0, -y);
		}
	}

	/// <summary>
	/// The index is in the extra-cell numbering, so it addresses column index + 1.
	/// </summary>
	public void SetColumnWidth(int index, float width)
	{
		if (addView != null)
			addView.SetWidth(index, width);
	}

	private void OnRightClick_Handler()
	{
		OnRightClick?.Invoke();
	}

	private void SelectBtn_ClickHandler()
	{
		OnSelectBtnClick?.Invoke();
	}

	public void SetIsSelected(bool value)
	{
		// The flag is stored even when there are no views, so Create can apply it later.
		isSelected = value;
		
		if (mainView != null) mainView.SetSelected(value);
		if (addView != null) addView.SetSelected(value);
	}
    
}
