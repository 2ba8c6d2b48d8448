/*
 * Builds a pop-up action menu at a pointer position. Show makes it visible, spawns one option view
 * per action with a delimiter between groups, sizes the panel to the widest option and moves it so
 * it stays on screen. Clicking an option hides the menu, which recycles every spawned view, and
 * then runs that option's action. While the menu is visible, Update hides it on any mouse press
 * outside the panel, and Consume swallows all input handed to it.
 */
using System;
using System.Collections.Generic;
using aux;
using contextMenu3D;
using input2;
using ui.common;
using UnityEngine;

public class ContextMenu_3D : MonoBehaviour, IToggleConsumer
{
	[SerializeField] iGUI.iGUIElement container = default;
	[SerializeField] iGUI.iGUIElement movableContainer = default;

	[SerializeField] private Element blocker = default;
    [SerializeField] private Area msgArea = default;

    [SerializeField] private iGUI.iGUIElement elementsContainer = default;
    [SerializeField] private iGUI.iGUIElement delimeterPrefab = default;
    [SerializeField] private ContextMenuOptionView buttonPrefab;

    [SerializeField] private float minWidth = 300;
    [SerializeField] private float maxWidth = 500;
    
    private const int LINE_DELIMETER_HEIGHT = 11;
    
    /// <summary>
    /// Visibility state behind IsVisible and IsActive; changing it toggles the container through
    /// VisibleProp_OnChanged.
    /// </summary>
    private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();
    
    public bool IsVisible => VisibleProp.Value;
	public bool IsActive => IsVisible;

    /// <summary>
    /// Spawned option views and delimiters are tracked here so Hide can recycle them; both lists
    /// are cleared afterwards.
    /// </summary>
    private readonly List<ContextMenuOptionView> buttons = new List<ContextMenuOptionView>();
    private readonly List<iGUI.iGUIElement> lines = new List<iGUI.iGUIElement>();

    /// <summary>
    /// One menu entry. Neighbouring entries with the same GroupID share a block, and each change of
    /// GroupID between neighbours inserts a delimiter, so groups 0, 1, 0 give two delimiters.
    /// </summary>
    public struct DropdownActon
    {
	    public readonly string Title;
	    public readonly string KeyTip;
	    public readonly Action Action;
	    public readonly int GroupID;

	    public DropdownActon(string name, Action action = null, int groupID = 0, string keyTip = null)
	    {
		    Title = name;
		    Action = action;
		    GroupID = groupID;
		    KeyTip = keyTip;
	    }
	    
	    public void Invoke()
	    {
		    Action?.Invoke();
	    }
    }
    
	private void Awake()
	{
		blocker.clickCallback += () =>
		{
		};

		VisibleProp.OnChanged += VisibleProp_OnChanged;
		VisibleProp.RegisterIGUIMsg(true, this);
		
	}
	
	/// <summary>
	/// Visibility is set before the rows are built; mousePosUI is converted to menu space in
	/// Position.
	/// </summary>
	public void Show(Vector2 mousePosUI, List<DropdownActon> actions)
	{
		VisibleProp.Value = true;
		RefreshMenu(mousePosUI, actions);
	}
	
	public void Hide()
	{
		VisibleProp.Value = false;
		RecycleUIElements();
	}

	/// <summary>
	/// Hides first, so the action runs with the menu closed and its views recycled; actionData is a
	/// struct copied into the click closure, so it outlives the recycled view.
	/// </summary>
	private void HideAndRunAction(DropdownActon actionData)
	{
		Hide();
		actionData.Action?.Invoke();
	}

	/// <summary>
	/// Sizing must come first because Position reads the container's new width and height to keep
	/// it on screen.
	/// </summary>
	private void RefreshMenu(Vector2 mousePosUI, List<DropdownActon> actions)
	{
		AddActionsAndRefreshSize(actions);
		Position(mousePosUI);
	}

	/// <summary>
	/// Lays rows top-down and returns nothing. With groups 0, 0, 1 and row height H, rows sit at y
	/// 0 and H, a delimiter adds 11, and the third row sits at 2H+11, for a total of 3H+11. An
	/// empty list gives height 0 plus padding and width minWidth.
	/// </summary>
	private void AddActionsAndRefreshSize(List<DropdownActon> actions)
	{
		float y = 0;
		float maxX = 0;
		// Null until the first entry, so no delimiter is drawn above the first row.
		int? groupID = null;
		foreach (var actionData in actions)
		{
			//add lines
			if (groupID == null)
			{
				groupID = actionData.GroupID;
			}else if (groupID != actionData.GroupID)
			{
				y += AddLine(y, LINE_DELIMETER_HEIGHT);
				groupID = actionData.GroupID;
			}
			
			var newBtnArea = AddAction(y, HelperV5.UIElementHeight, actionData);

			y += newBtnArea.y;
			maxX = Mathf.Max(maxX, newBtnArea.x);
		}
		
		// The widest option is clamped to the configured range, so a widest option of 250 with the
		// defaults yields 300.
		maxX = Mathf.Clamp(maxX, minWidth, maxWidth);
		SetContentHeight(y);
		SetContentWidth(maxX);
		
		// Options re-layout only after the container width is final.
		foreach (var b in buttons)
		{
			b.RefreshLayout(movableContainer);
		}
	}

	/// <summary>
	/// Flips left when the panel would cross the right edge. It shifts up by any overflow past the
	/// screen height minus the bottom toolbar offset: with screen 1000, offset 50, pointer y 900
	/// and height 200, lowerEdge is 150 and the menu moves to y 750.
	/// </summary>
	private void Position(Vector2 mousePosUI)
	{
		Vector2 mousePos = aux.UnityHelpersShared.screen2ui3(mousePosUI);

		var pos = mousePos;

		if (mousePos.x >= UnityHelpersShared.ui3ScreenWidth - movableContainer.positionAndSize.width)
		{
            pos.x -= movableContainer.positionAndSize.width;
        }
        
        float lowerEdge = mousePos.y + movableContainer.positionAndSize.height - (UnityHelpersShared.ui3ScreenHeight - MainBottomToolbarExpanderer.Instance.BottomiPadOffsetHeight);
		if (lowerEdge >= 0)
		{
			pos.y -= lowerEdge;
		}
        
		movableContainer.setPosition(pos);
	}

	private void SetContentHeight(float height)
	{
		// Adds 5 units of padding above and below the rows.
		movableContainer.setHeight(height + 5f + 5f);
	}

	private void SetContentWidth(float width)
	{
		movableContainer.setWidth(width);
	}
	
	/// <summary>
	/// Returns the option's measured width and the given height; the caller advances y by the
	/// height and tracks the largest width.
	/// </summary>
	private Vector2 AddAction(float y, int height, DropdownActon actionData)
	{
		var obj = buttonPrefab.Spawn(elementsContainer.transform);

		obj.SetPosition(new Vector2(0, y));
		obj.SetHeight(height);
		obj.Refresh(actionData.Title, actionData.KeyTip);

		// This handler is removed by RemoveClickListeners before the view is recycled, so a reused
		// pooled view does not also fire an old action.
		obj.OnClicked += () =>
		{
			HideAndRunAction(actionData);
		};

		buttons.Add(obj);
		
		return new Vector2(obj.GetWidth(), height);
	}

	/// <summary>
	/// The delimiter's height comes from the argument, not the prefab; it is returned so the caller
	/// can advance y.
	/// </summary>
	private int AddLine(float y, int height)
	{
		var obj = delimeterPrefab.Spawn(elementsContainer.transform);

		obj.positionAndSize.position = new Vector2(0, y);

		lines.Add(obj);
		
		return height;
	}

	private void RecycleUIElements()
	{
		lines.ForEach(e => e.Recycle(true));
		lines.Clear();

		buttons.ForEach(e =>
		{	
			e.RemoveClickListeners();	
			e.Recycle(true);
        });
		buttons.Clear();
	}

    public void Consume(IReusableData inputData)
	{
		inputData.ConsumeAllData();
	}

	private void VisibleProp_OnChanged(bool value)
    {
    	container.enabled = value;
    }
    
    void Update()
    {
	    HideOnOutsideClick();
    }
    
    /// <summary>
    /// Acts only in the frame a left, right or middle button goes down; presses inside the panel
    /// are ignored so option clicks still reach their handlers.
    /// </summary>
    private void HideOnOutsideClick()
    {
	    if (!IsVisible) return;
	    
	    if (!Input.GetMouseButtonDown(0) &&
	        !Input.GetMouseButtonDown(1) && 
	        !Input.GetMouseButtonDown(2))
		        return;
	    
	    var mouseEventUI = ((Vector2)Input.mousePosition).AdoptScreenToUI();
	    bool contextAreaClick = IsMouseOver(mouseEventUI);
	    
	    if (contextAreaClick) return;
	    Hide();
    }
    
    private bool IsMouseOver(Vector2 mouse) 
    {
	    mouse = mouse.screen2ui3();
	    return movableContainer.getAbsoluteRectNonScaled().Contains(mouse);
    }

    public void Fill(Input2Log log)
    {
      log.Add("ContextMenu_3D");
    }
}
