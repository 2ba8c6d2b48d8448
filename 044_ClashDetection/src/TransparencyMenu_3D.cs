/*
 * Shows a fixed four-item pop-up that picks a transparency level or resets it. Buttons are titled
 * and wired once in Awake. Show stores the caller's handler, makes the menu visible and places it
 * near the pointer. A click hides the menu, then passes the chosen level, or null for reset, to
 * that handler. While visible, the menu hides on any mouse press outside its panel, and Consume
 * swallows all input handed to it.
 */
using System;
using aux;
using contextMenu3D;
using input2;
using ui.common;
using UnityEngine;
using UnityEngine.UI;

public class TransparencyMenu_3D : MonoBehaviour, IToggleConsumer
{
	[SerializeField] iGUI.iGUIElement container = default;
	[SerializeField] iGUI.iGUIElement movableContainer = default;

	[SerializeField] private Element blocker = default;
    [SerializeField] private Area msgArea = default;
    
    [SerializeField] private Element Transparency25 = default;
    [SerializeField] private Element Transparency50 = default;
    [SerializeField] private Element Transparency75 = default;
    [SerializeField] private Element ResetTransparency = default;

    
    private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

    /// <summary>
    /// Set by Show and cleared by Hide, so a button press after hiding invokes nothing.
    /// </summary>
    private Action<TransparencyV5.Level?> handleTransparencyAction;

    public bool IsVisible => VisibleProp.Value;
	public bool IsActive => IsVisible;

	private void Awake()
	{
		blocker.clickCallback += () =>
		{};

		VisibleProp.OnChanged += VisibleProp_OnChanged;
		VisibleProp.RegisterIGUIMsg(true, this);
		
		InitButtons();
	}
	
	public void Show(Vector2 mousePosUI, Action<TransparencyV5.Level?> handleTransparency)
	{
		VisibleProp.Value = true;
		this.handleTransparencyAction = handleTransparency;
		RefreshMenu(mousePosUI);
	}
	
	public void Hide()
	{
		VisibleProp.Value = false;
		this.handleTransparencyAction = null;
	}

	void InitButtons()
	{
		InitButton(Transparency25, TransparencyV5.Level.T_25);
		InitButton(Transparency50, TransparencyV5.Level.T_50);
		InitButton(Transparency75, TransparencyV5.Level.T_75);
		InitButton(ResetTransparency, null);
	}
	
	/// <summary>
	/// A null level marks the reset button and selects the reset caption instead of a level
	/// caption.
	/// </summary>
	private void InitButton(Element btn, TransparencyV5.Level? level)
	{
		string title;
		if (level != null)
		{
			title = TransparencyV5.GetLocalizedTransparencyCaption((TransparencyV5.Level)level);
		}
		else
		{
			title = TransparencyV5.GetLocalizedResetTransparencyCaption();
		}
		btn.Title = title;
		
		// Each closure captures its own button's level.
		btn.clickCallback += () =>
		{
			HideAndRunAction(level);
		};
	}

	private void HideAndRunAction(TransparencyV5.Level? level)
	{
		// The handler is copied first because Hide clears the field.
		var tempAction = this.handleTransparencyAction;
		Hide();
		tempAction?.Invoke(level);
	}

	private void RefreshMenu(Vector2 mousePosUI)
	{
		// The height is fixed: four rows of 24 plus 5 of padding above and below, so 4*24+10 =
		// 106.
		var activeButtons = 4;
		movableContainer.setHeight(activeButtons * 24 + 5 + 5); 
		
		Vector2 mousePos = aux.UnityHelpersShared.screen2ui3(mousePosUI);

		var pos = mousePos;

		// Flips left or up by the full panel size near the right or bottom edge. With screen
		// height 1000, height 106 and pointer y 950, the menu moves to y 844.
		if (mousePos.x >= UnityHelpersShared.ui3ScreenWidth - movableContainer.positionAndSize.width)
		{
            pos.x -= movableContainer.positionAndSize.width;
        }

        if (mousePos.y >= UnityHelpersShared.ui3ScreenHeight - movableContainer.positionAndSize.height)
        {
            pos.y -= movableContainer.positionAndSize.height;
        }
        
        movableContainer.setPosition(pos);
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
    /// Acts only in the frame a mouse button goes down, and keeps the menu open for presses inside
    /// its panel.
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
      log.Add("TransparencyMenu_3D");
    }
}
