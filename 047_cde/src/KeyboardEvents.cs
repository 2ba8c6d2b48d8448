/*
 * Payload classes for keyboard and gamepad button events. Each derives from EventBase over itself,
 * so each type keeps its own subscribers, and the sender fills the buttons set.
 */
using System.Collections.Generic;
using UnityEngine;
using ralveto;

public class KeyboardButtonsDown : EventBase<KeyboardButtonsDown>
{
	public HashSet<KeyCode> buttons;

	/// <summary>
	/// Example: a set enumerating A then B gives "KeyboardButtonsDown, keys:  A, B,". buttons must
	/// not be null, since the foreach over it would throw.
	/// </summary>
	public override string ToString()
	{
		var keysPressed = "keys: ";
		foreach(var key in buttons)
			keysPressed += string.Format(" {0},", key);
		
		return string.Format("KeyboardButtonsDown, {0}", keysPressed);
	}
}
public class GamepadButtonsHolded : EventBase<GamepadButtonsHolded>
{
	public HashSet<GamepadButtons> buttons;
}
public class GamepadButtonsUp : EventBase<GamepadButtonsUp>
{
    public HashSet<GamepadButtons> buttons;
}

public class KeyboardButtonsHolded : EventBase<KeyboardButtonsHolded>
{
	public HashSet<KeyCode> buttons;

	public override string ToString()
	{
		var keysPressed = "keys: ";
		foreach(var key in buttons)
			keysPressed += string.Format(" {0},", key);
		
		return string.Format("KeyboardButtonsHolded, {0}", keysPressed);
	}
}
public class KeyboardButtonsUp : EventBase<KeyboardButtonsUp>
{
	public HashSet<KeyCode> buttons;

	public override string ToString()
	{
		var keysPressed = "keys: ";
		foreach(var key in buttons)
			keysPressed += string.Format(" {0},", key);
		
		return string.Format("KeyboardButtonsUp, {0}", keysPressed);
	}
}
