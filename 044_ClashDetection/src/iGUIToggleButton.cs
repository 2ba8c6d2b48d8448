/*
 * A button that cycles through an array of states, each with its own background textures, label
 * text and optional action. A click advances to the next state, wrapping to the first, applies its
 * look and starts its action; Start applies the initial state the same way. Setting CurrentState
 * from code changes only the look and does not run the action.
 */
using System;
using iGUI;
using UnityEngine;


public class iGUIToggleButton : iGUIButton
{
    int _currentState = 0;

    [Serializable]
	public class ToggleState
	{
		public Texture2D normalBackground;
        public Texture2D hoverBackground;
        public Texture2D activeBackground;
        
		public string text;
		
        public iGUIAction onClick;
	}

	public ToggleState[] toggleStates;

	public int CurrentState {
		get {
			return _currentState;
		}
		set {
			_currentState = value;

			if (_currentState >= 0 && toggleStates != null && toggleStates.Length > _currentState) {
				Set (toggleStates[_currentState]);
			}
		}
	}

	void Start ()
	{
		this.clickCallback += clickCallbackImplemetation;

		if (_currentState >= 0 && toggleStates != null && toggleStates.Length > _currentState) {
			Apply (toggleStates[_currentState]);
		}
	}

	void clickCallbackImplemetation (iGUIElement caller)
	{
		if (_currentState < 0 || toggleStates == null || toggleStates.Length <= _currentState) {
			return;
		}

		// With three states, state 2 becomes (2+1) % 3 = 0; an out-of-range state makes the guard
		// above ignore the click.
		_currentState = ++_currentState % toggleStates.Length;

		Apply (toggleStates[_currentState]);
	}

	void Apply (ToggleState state)
	{
	    Set(state);
        if (state == null) {
            return;
        }
        
        iGUIAction action = state.onClick;
        if (action == null) {
            return;
        }
        
        action.startActRoutine (this);
	}

	void Set (ToggleState state)
	{
	    if (state == null) {
	        return;
	    }
        style.normal.background = state.normalBackground;
	    style.hover.background = state.hoverBackground;
        style.active.background = state.activeBackground;

		label.text = state.text;
	}
}
