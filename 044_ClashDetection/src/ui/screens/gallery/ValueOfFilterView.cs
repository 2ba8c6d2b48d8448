/*
 * Renders one filter value as a toggle button and reports selection clicks as EventModifiers. On
 * touch platforms, a single tap is reported as Control and a double tap as None. Elsewhere, the
 * modifiers come from the click event when it has details.
 */
namespace ui.screens.gallery
{
	using System;
	using UnityEngine;
	using aux;
	using ui.common;

	[RequireComponent(typeof(ToggleButton))]
	public sealed class ValueOfFilterView : MonoBehaviour
	{
		public const float Height = 48;

		public event Action<EventModifiers> OnSelected;

		private ToggleButton Holder;

		private void Awake()
		{
			Holder = GetComponent<ToggleButton>();
			if (UnityHelpersShared.TouchablePlatform)
			{
				Holder.clickCallback += () => FireOnSelected(EventModifiers.Control);
				// Binds to the parameterless overload, so a double tap reports
				// EventModifiers.None.
				Holder.doubleClickCallback += FireOnSelected;
			}
			else
			{
				Holder.clickCallback += FireOnSelected;
				Holder.clickCallbackWithDetails += FireOnSelected;
			}
		}

		public void Refresh(string value, bool selected, float y, int order)
		{
			Holder.Title = value;
			Holder.positionAndSize.y = y;
			Holder.order = order;
			if (selected)
				Holder.On();
			else
				Holder.Off();
		}

		public void Reset(bool selected)
		{
			// Clears subscribers so a pooled view does not reach the previous model.
			// ValueOfFilterModel.Spawn calls this before it subscribes.
			OnSelected = null;
			if (selected)
				Holder.On();
			else
				Holder.Off();
		}

		private void FireOnSelected()
		{
			FireOnSelected(null);
		}

		private void FireOnSelected(ui.common.EventWrapper e)
		{
			// A missing event means no modifiers.
			var modifiers = e != null ? e.Modifiers : EventModifiers.None;
			FireOnSelected(modifiers);
		}

		private void FireOnSelected(EventModifiers modifiers)
		{
			OnSelected?.Invoke(modifiers);
		}
	}
}
