/*
 * Turns up and down input from keyboard arrows, an Xbox pad and VR into HandleArrow events,
 * repeating while the input is held. When any key goes down, it picks the first arrow input
 * pressed in this frame and remembers it. On later frames it polls only that input, and
 * ContiniousArrowHandler decides on which frames an event fires. The bool passed to HandleArrow is
 * true for down and false for up.
 */
using aux;
using input2;
using System;
using UnityEngine;

public class UpDownArrowsConsumer : input2.IConsumer
{
	private enum ARROW_INPUT
	{
		KEY_UP,
		KEY_DOWN,

		XBOX_UP,
		XBOX_DOWN,

		VR_UP,
		VR_DOWN,
	}

	private class ContiniousArrowHandler
	{
		/// <summary>
		/// Timing: the first event fires on the press itself, the next after about 0.3 s of
		/// holding, then one every 0.1 s.
		/// </summary>
		private const float firstDelay = 0.3f;
		private const float arrowsPerSecond = 10f;
		private const float consecutiveDelay = 1f / arrowsPerSecond;
		private float delayLeft = firstDelay;


		public ContiniousArrowHandler()
		{
			ResetDelay();
		}

		/// <summary>
		/// On press it fires and arms the first delay. While held, it fires only once the delay is
		/// below zero, then re-arms with 0.1 s; subtracting after the check means each firing comes
		/// one frame after the delay runs out. Release, or no state at all, resets the delay and
		/// returns false.
		/// </summary>
		public bool TakeAction(KeyPress data, float delta)
		{
			bool result = false;
			if (data.isDown)
			{
				result = true;
				delayLeft = firstDelay;
			}
			else if (data.isUp)
			{
				ResetDelay();
			}
			else if (data.isPressed)
			{
				if (delayLeft < 0f)
				{
					result = true;
					delayLeft = consecutiveDelay;
				}
				if (delayLeft >= 0f) delayLeft -= delta;
			}
			else
			{
				this.ResetDelay();
			}
			return result;
		}

		public void ResetDelay()
		{
			delayLeft = firstDelay;
		}
	}

	private System.Collections.Generic.IReadOnlyList<ARROW_INPUT> arrowKeys;
	/// <summary>
	/// Null means no arrow input is being tracked, and Consume then returns early until some key
	/// goes down.
	/// </summary>
	private ARROW_INPUT? currentInput;
	private ContiniousArrowHandler handler;

	public event Action<bool, IReusableData> HandleArrow;

	public UpDownArrowsConsumer()
	{
		this.arrowKeys = EnumUtil.GetValues<ARROW_INPUT>();
		this.currentInput = null;
		this.handler = new ContiniousArrowHandler();
	}

	/// <summary>
	/// isDown here gives the direction, true for the down inputs, and has nothing to do with
	/// whether the key is pressed. An unknown type gives a default KeyPress.
	/// </summary>
	private KeyPress ConsumePress(ARROW_INPUT type, IReusableData inputData, out bool isDown)
	{
		switch (type)
		{
			case ARROW_INPUT.KEY_UP:
				isDown = false;
				return inputData.ConsumeKey(KeyCode.UpArrow);
			case ARROW_INPUT.KEY_DOWN:
				isDown = true;
				return inputData.ConsumeKey(KeyCode.DownArrow);
			case ARROW_INPUT.XBOX_UP:
				isDown = false;
				return inputData.ConsumeXBoxUp();
			case ARROW_INPUT.XBOX_DOWN:
				isDown = true;
				return inputData.ConsumeXBoxDown();
			case ARROW_INPUT.VR_UP:
				isDown = false;
				return inputData.ConsumeVRUp();
			case ARROW_INPUT.VR_DOWN:
				isDown = true;
				return inputData.ConsumeVRDown();
		}
		isDown = false;
		return default(KeyPress);
	}
	/// <summary>
	/// On any key down, the tracking is cleared and the inputs are scanned in arrowKeys order. Only
	/// the first input found down is kept; if none is, currentInput stays null.
	/// </summary>
	public void Consume(IReusableData inputData)
	{
		float delta = inputData.deltaTime;
		if (inputData.anyKeyDown)
		{
			handler.ResetDelay();
			currentInput = null;
			foreach (ARROW_INPUT input in this.arrowKeys)
			{
				var press = this.ConsumePress(input, inputData, out var isDown);
				if (press.isDown)
				{
					currentInput = input;
					if (handler.TakeAction(press, delta))
					{
						HandleArrow?.Invoke(isDown, inputData);
					}
					break;
				}
			}
			return;
		}
		if (!currentInput.HasValue)
		{
			return;
		}
		// The tracked input stays set after release, so it keeps being polled, and TakeAction just
		// resets the delay until a new key down replaces it.
		var press2 = this.ConsumePress(currentInput.Value, inputData, out var isDown2);
		if (handler.TakeAction(press2, delta))
		{
			HandleArrow?.Invoke(isDown2, inputData);
		}
	}

	/// <summary>
	/// Writes the list of tracked arrow inputs into the log, indented by one tab.
	/// </summary>
	public void Fill(Input2Log log)
	{
		log.AddTab();
		log.Add(ListUtil.FormStringGeneric(this.arrowKeys, null));
		log.RemoveTab();
	}
}
