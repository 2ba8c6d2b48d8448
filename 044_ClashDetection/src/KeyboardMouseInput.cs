/*
 * Forwards keyboard, mouse and gamepad events from the Events bus to advancedCamera's injection
 * methods. InputSubscribe and InputUnsubscribe, called by the base class, manage most handlers,
 * while the mouse wheel is subscribed once in Start. The handlers other than the wheel drop input
 * while IsActive is false, and most also drop it while a UI input field has focus. Keyboard
 * movement is scaled by a SmoothFloat that Update activates after a frame with movement input and
 * deactivates otherwise.
 */
using UnityEngine;
using aux;

public class KeyboardMouseInput : InteractiveCamera.StandalongPlatfornInput {

    /// <summary>
    /// Set by the keyboard movement handler, then read and cleared by Update.
    /// </summary>
    bool isMoved = false;
    /// <summary>
    /// Multiplies only the keyboard movement axis; gamepad movement is passed through unscaled.
    /// </summary>
    SmoothFloat keyboardButtonsPressValue = new SmoothFloat (0.4f, 0.25f);

    #region Subscribe/Unsubscribe
    protected override void InputSubscribe() 
    {
        Events.Subscribe<MouseMove>( OnMouseMove );
        Events.Subscribe<KeyboardButtonsHolded>( OnKeyboardButtonsHolded );
        Events.Subscribe<KeyboardButtonsUp>( OnKeyboardButtonsUp );
        Events.Subscribe<GamepadButtonsHolded>( OnGamepadButtonsHolded );
        Events.Subscribe<GamepadButtonsUp>( OnGamepadButtonsUp );
        Events.Subscribe<MovementAxis>( OnMovementAxisHolded );
        Events.Subscribe<LookAxis>( OnLookAxisHolded );
        Events.Subscribe<MovementAxisGamepad>( OnMovementAxisHolded );
        Events.Subscribe<LookAxisGamepad>( OnLookAxisHolded );
    }

    protected override void InputUnsubscribe() 
    {
        Events.Unsubscribe<MouseMove>( OnMouseMove );
        Events.Unsubscribe<KeyboardButtonsHolded>( OnKeyboardButtonsHolded );
        Events.Unsubscribe<KeyboardButtonsUp>( OnKeyboardButtonsUp );
        Events.Unsubscribe<GamepadButtonsHolded>( OnGamepadButtonsHolded );
        Events.Unsubscribe<GamepadButtonsUp>( OnGamepadButtonsUp );
        Events.Unsubscribe<MovementAxis>( OnMovementAxisHolded );
        Events.Unsubscribe<LookAxis>( OnLookAxisHolded );
        Events.Unsubscribe<MovementAxisGamepad>( OnMovementAxisHolded );
        Events.Unsubscribe<LookAxisGamepad>( OnLookAxisHolded );

        // Switching the factor off here stops it from staying active after input is detached.
        keyboardButtonsPressValue.SetIsActive(false);
    }

    #endregion

    protected override void Awake()
    {
        base.Awake();
    }

    protected override void Start()
    {
        base.Start();
        // The wheel handler sits outside InputSubscribe, so InputUnsubscribe does not remove it,
        // and it does not check IsActive.
        Events.Subscribe<MouseWheel>( OnMouseWheel );
    }

    private void Update()
    {
        // While movement events keep arriving the factor stays active; the first Update after they
        // stop deactivates it.
        if(isMoved)
        {
            keyboardButtonsPressValue.SetIsActive(true);
            isMoved = false;
        }
        else 
        {
            keyboardButtonsPressValue.SetIsActive(false);
        }
    }

    void OnMouseWheel( MouseWheel ev )
    {
        // In this navigation mode wheel input always passes; otherwise it needs a loaded scene
        // root, no focused or hovered UI element, and a compatible navigation state.
        if( !NavigationManager.IsThisNavigationMode ) {
            if( Scene.vimRoot == null || UIHelper.IsAnyElementFocusedOrHovered )
                return;
            if( !NavigationManager.IsThisNavigationCompatibleState ) {
                return;
            }
        }
        advancedCamera.InjectMouseWheel( ev.delta );
    }

    void OnMouseMove( MouseMove ev )
    {
        // Mouse movement is not blocked by a focused input field, unlike the button and axis
        // handlers.
        if(!IsActive)
            return;
        advancedCamera.InjectMouseMove( ev );
    }

    void OnGamepadButtonsUp( GamepadButtonsUp ev )
    {
        if(!IsActive)
            return;
        
        if(UIHelperShared.IsSomeInputFieldFocused)
            return;
        
        advancedCamera.InjectGamepadButtonsUp( ev.buttons );
    }

    void OnGamepadButtonsHolded( GamepadButtonsHolded ev )
    {
        if(!IsActive)
            return;
        
        if(UIHelperShared.IsSomeInputFieldFocused)
            return;
        
        advancedCamera.InjectGamepadButtonsHolded( ev.buttons );
    }

    void OnKeyboardButtonsHolded( KeyboardButtonsHolded ev )
    {   
        if(!IsActive)
            return;
        if(UIHelperShared.IsSomeInputFieldFocused)
            return;
        advancedCamera.InjectKeyboardButtonsHolded( ev );
    }

    void OnKeyboardButtonsUp( KeyboardButtonsUp ev )
    {
        if(!IsActive)
            return;

        if(UIHelperShared.IsSomeInputFieldFocused)
            return;

        advancedCamera.InjectKeyboardButtonsUp( ev );
    }

    void OnMovementAxisHolded( MovementAxis e ) 
    {
        if(!IsActive)
            return;
        if(UIHelperShared.IsSomeInputFieldFocused)
            return;
        // Marks this frame as moving so Update keeps the scale factor active.
        isMoved = true;
        advancedCamera.InjectMovementAxis( e.axis*keyboardButtonsPressValue.Value );
    }

    void OnLookAxisHolded( LookAxis e )
    {
        if(!IsActive)
            return;

        if(UIHelperShared.IsSomeInputFieldFocused)
            return;

        // Keyboard and mouse look is ignored while VR is active; the gamepad look handler below
        // has no such check.
        if (VRManagerShared.Active)
            return;

        advancedCamera.InjectLookAxis( e.axis );
    }

    /// <summary>
    /// Overload picked by event type; unlike the keyboard version it neither scales the axis nor
    /// sets isMoved.
    /// </summary>
    void OnMovementAxisHolded( MovementAxisGamepad e ) 
    {
        if(!IsActive)
            return;
        if(UIHelperShared.IsSomeInputFieldFocused)
            return;
        advancedCamera.InjectMovementAxis( e.axis );
    }

    void OnLookAxisHolded( LookAxisGamepad e ) 
    {
        if(!IsActive)
            return;
        if(UIHelperShared.IsSomeInputFieldFocused)
            return;
        advancedCamera.InjectLookAxisGamepad( e.axis );
    }
}
