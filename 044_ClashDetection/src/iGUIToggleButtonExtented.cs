/*
 * A two-state extended button that switches between styleData and styleData2 when clicked and
 * reports a Toggle event. Awake takes a control id from a hash of the class name, hooks up the
 * click handler and applies the style. Setting CurrentState restyles only when the value actually
 * changes, and onToggle actions are initialised after base setup.
 */
using iGUI;
using UnityEngine;

public class iGUIToggleButtonExtented : iGUIButtonExtended
{
    public bool enableClickCallback = true;
	static int hash;
    public ButtonStyle styleData2;
	static iGUIToggleButtonExtented() {
		hash = ("iGUIToggleButtonExtented").GetHashCode();
	}

	protected override void Awake() {
        
        base.Awake();
		id = GUIUtility.GetControlID(hash, FocusType.Passive);
        clickCallback += clickCallbackImplemetation;
        UpdateStyle();
	}

    int _currentState = 0;
    public int CurrentState {
        get { return _currentState; }
        set {
            if (_currentState == value) { return; }
            _currentState = value;
            UpdateStyle();
        }
    }
    
    void clickCallbackImplemetation (iGUIElement caller) {
        triggerEvent("Toggle");
        if (!enableClickCallback) { return; }
        // Toggle fires even when toggling is off or the state is outside 0–1; only a state of 0 or
        // 1 is flipped, so 0 becomes 1 and 1 becomes 0.
        if (CurrentState < 0 || 1 < CurrentState) { return; }
        CurrentState = (CurrentState + 1) % 2;
    }
    
    protected override void UpdateStyle() {
        var s = CurrentState == 1 ? styleData2 : styleData;
        UpdateStyle(s);
    }
    
    public override System.Collections.Generic.List<string> getEventNames() {
        base.getEventNames();
        eventNames.Add("Toggle");
        return eventNames;
    }

    public iGUIAction[] onToggle = new iGUIAction[0];

    [System.NonSerialized, HideInInspector]
    public iGUIEventCallback toggleCallback;

    protected override void afterInit() { 
        base.initActions(onToggle);
    }
}
