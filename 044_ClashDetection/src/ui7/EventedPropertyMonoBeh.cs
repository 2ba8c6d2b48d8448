/*
 * Wraps an EventedProperty in a component so the value and its change event can be shared through
 * serialized references, with every member forwarding to the inner property. ExpandableBehaviour
 * is the bool form and serves as FilterItem7's expanded flag.
 */
using System;
using aux;
using UnityEngine;

namespace ui7
{
	public class EventedPropertyMonoBeh<PROPERTY> : MonoBehaviour, IEventedProperty<PROPERTY>
	{
		private EventedProperty<PROPERTY> property = new EventedProperty<PROPERTY>();

		public PROPERTY Value
		{
			get => property.Value;
			set => property.Value = value;
		}

		public event Action<PROPERTY> OnChanged
		{
			add => property.OnChanged += value;
			remove => property.OnChanged -= value;
		}

		public void SetHandlerAndCall (Action<PROPERTY> callback)
		{
			property.SetHandlerAndCall(callback);
		}
	}

	public class ExpandableBehaviour : EventedPropertyMonoBeh<bool>
	{

	}
}
