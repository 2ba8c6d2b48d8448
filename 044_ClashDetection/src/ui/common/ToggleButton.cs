namespace ui.common
{
	using UnityEngine;

	/// <summary>
	/// Two-state MultistateButton where state 1 means on and every other state counts as off.
	/// </summary>
	public class ToggleButton : MultistateButton
	{
		public void On()
		{
			CurrentState = 1;
		}

		public void Off()
		{
			CurrentState = 0;
		}

		public void Toggle()
		{
			if (IsOn)
			{
				Off();
			}
			else
			{
				On();
			}
		}

		public bool IsOn
		{
			get { return CurrentState == 1; }
		}

		public bool IsOff
		{
			get { return !IsOn; }
		}

		/// <summary>
		/// The expand button's states (description rows and groups): off is collapsed, on is expanded.
		/// </summary>
		public new static class State
		{
			public const int Collapsed = 0;
			public const int Expanded = 1;
		}
	}
}
