/*
 * Toggle that also holds an interactable flag, passing changes to linked toggles and redrawing;
 * Passive is the inverse of that flag.
 */
using UnityEngine;

namespace ui5
{
	public class ToggleInteractable5 : Toggle5
	{
		[SerializeField] protected bool _interactable = true;

		public override bool IsInteractable => _interactable;

		protected override void OnValidate()
		{
			base.OnValidate();
			// Unlike the state sync in the base, this runs in play mode too.
			foreach (var toggle in linked)
			{
				toggle.SetInteractable(IsInteractable);
			}
			RefreshView();
		}
		
		public override void SetInteractable(bool interactable)
		{
			// Only a real change is passed on, so linked toggles that point back do not loop.
			if (_interactable != interactable)
			{
				_interactable = interactable;
				foreach (var toggle in linked)
				{
					toggle.SetInteractable(_interactable);
				}
				RefreshView();
			}
		}

		public bool Passive
		{
			get => !_interactable;
			set => SetInteractable(!value);
		}
	}
}
