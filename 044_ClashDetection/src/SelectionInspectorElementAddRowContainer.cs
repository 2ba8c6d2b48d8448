/*
 * Holds the extra, non-main cells of one inspector row as a list of pooled text cells spawned from
 * a prefab under elementsParent. The list grows on demand as values are written by index. Clicks,
 * right clicks and double clicks from its hit areas are re-raised as its own events, and selection
 * and hover are pushed to every cell in the list.
 */
using System;
using System.Collections.Generic;
using SelInspector;
using UnityEngine;
using UnityEngine.UI;

public class SelectionInspectorElementAddRowContainer : ui6.BaseView5
{
	public RectTransform rectTransform = default;
	
	[SerializeField] private SelectionInspectorElementRowColumn dataPrefab;
	private List<SelectionInspectorElementRowColumn> elements = new List<SelectionInspectorElementRowColumn>();
	[SerializeField] private ui6.MultiStateButton6 clickArea;
	[SerializeField] private RightClickArea rightClickArea;
	[SerializeField] private ButtonStateController multiSelectedState;
	[SerializeField] private Transform elementsParent;
	[SerializeField] private DoubleClickButton doubleClickButton;
	
	public event Action OnClick;
	public event Action OnRightClick;
	public event Action OnDoubleClick;
	
	public void Clear()
	{
		// Hover is switched off before the loop, so each cell is recycled with hover off;
		// afterwards the list is empty and the next UpdateElement starts again from index 0.
		SetHover(false);
		foreach (var element in elements) 
		{
			element.Recycle(true);
		}
		elements.Clear();
	}
	
	private void Awake()
	{
		// The prefab's pool is prepared here, before any SpawnElement call can use it.
		dataPrefab.CreatePool();
		rectTransform = transform as RectTransform;
		thisContainer = rectTransform;
		clickArea.OnClick.AddListener(() => OnClick?.Invoke());
		rightClickArea.onRightClick += ()=> OnRightClick?.Invoke();
		doubleClickButton.onDoubleClick.AddListener(() => OnDoubleClick?.Invoke());
		
		var rect = rectTransform.sizeDelta;
		// The height is forced to HelperV5.UIElementHeight while the width from the layout is
		// kept.
		rectTransform.sizeDelta = new Vector2(rect.x, HelperV5.UIElementHeight);
	}
	
	private void AddElement(string data)
	{
		var element = SpawnElement();
		element.SetText(data);
		elements.Add(element);  
	}
	
	private SelectionInspectorElementRowColumn SpawnElement()
	{
		var v = dataPrefab.Spawn(elementsParent);
		return v;
	}

	public void UpdateElement(string data, int index)
	{
		// Past the end, the list is grown until index exists, and every cell added in that pass
		// gets the same text. For example, with 1 cell and index 3, three cells are appended, all
		// showing data.
		if(elements.Count <= index) 
		{
			while(elements.Count <= index)
			{
				AddElement(data);
			}
			return;	
		}
		elements[index].SetText(data);
	}
	public void RemoveElement(int index)
	{
		elements[index].Recycle(true);
		// Later cells shift down one index after removal.
		elements.RemoveAt(index);
	}
	
	public void SetWidth(int index, float width)
	{
		// Indices past the end are ignored, so widths only apply to cells that already exist.
		if(index < elements.Count)
		{
			elements[index].SetWidth(width);
		}
	}
	
	public void SetSelected(bool value) 
	{
		foreach (var element in elements) 
		{
			element.SetSelected(value);
		}
		
		clickArea.SetState(value ? 1 : 0);
	}

	public void SetHover(bool mouseOver)
	{
		foreach (var element in elements) 
		{
			element.SetHover(mouseOver);
		}
	}

	public ButtonStateController GetButtonStateController() => multiSelectedState;
	
}
