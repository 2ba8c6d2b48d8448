using UnityEngine;

namespace ui5
{
	/// <summary>
	/// Toggle that shows or hides its own GameObject by its state, inverted when reverseLogic is
	/// set.
	/// </summary>
	public class ToggleActive5 : Toggle5
	{
		[SerializeField] private bool reverseLogic;
		
		protected override void RefreshView()
		{
			if (!reverseLogic)
			{
				gameObject.SetActive(_state);
			}
			else
			{
				gameObject.SetActive(!_state);
			}
		}
	}
}
