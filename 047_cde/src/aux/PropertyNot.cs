/*
 * Exposes the negation of a boolean property, computed at each read and announced again on each of
 * the source's events.
 */
using System;
using UnityEngine;

namespace aux
{
	public class PropertyNot : IGetEventedProperty<bool>
	{
		private IGetEventedProperty<bool> toReverse;
		public bool Value => !toReverse.Value;

		public event Action<bool> OnChanged;

		public PropertyNot(IGetEventedProperty<bool> toReverse)
		{
			this.toReverse = toReverse;
			toReverse.OnChanged += ToReverse_OnChanged;
		}

		private void ToReverse_OnChanged(bool valueToReverse)
		{
			OnChanged?.Invoke(Value);
		}
	}
}
