/*
 * An input consumer that does nothing while an input field has focus. Otherwise up and down arrows
 * go to a nested consumer and raise OnUpDownArrowPressed, and any other key press raises
 * OnKeyWasPressed.
 */
using System;
using input2;
using UnityEngine;

public sealed class UINavigationController : IToggleConsumer
{
	private readonly UpDownArrowsConsumer upDownArrowsConusumer = new UpDownArrowsConsumer();

	public event Action<IReusableData> OnKeyWasPressed;
	public event Action<bool, IReusableData> OnUpDownArrowPressed;
	public Func<bool> IsActiveExternal;

	public UINavigationController()
	{
		upDownArrowsConusumer.HandleArrow += (down, inputData) =>
		{
			OnUpDownArrowPressed?.Invoke(down, inputData);
		};
	}

	private void ProcessKeyboard(IReusableData inputData)
	{
		if (!inputData.anyKeyDown)
			return;

		// Any frame with an arrow held is left to the arrow consumer, even if another key went
		// down too.
		if (Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.DownArrow))
			return;

		OnKeyWasPressed?.Invoke(inputData);
	}

	#region [IEnumeratedConsumer implementation]
	public string logName { get; set; }			
	#endregion

	#region [IConsumer implementation]
	public void Consume(IReusableData inputData)
	{
		if (inputData.anyInputFocused)
			return;

		upDownArrowsConusumer.Consume(inputData); 
		ProcessKeyboard(inputData);
	}

	public void Fill(Input2Log log)
	{
		log.Add(logName);
		upDownArrowsConusumer.Fill(log);
	}
	#endregion

	public bool IsActive
	{
		get
		{
			// False when no external check is set.
			return IsActiveExternal?.Invoke() ?? false;
		}
	}
}
