/*
 * Holds a value that subclasses set, and raises OnChanged only when the comparer finds the new
 * value different from the old one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace aux
{
	public class EventedPropertyGet<T> : IGetEventedProperty<T>, IDisposable
	{
		private T _prop;

		protected readonly IEqualityComparer<T> _comparer;

		public T Value
		{
			get => _prop;
			protected set
			{
				T oldVal = _prop;
				_prop = value;

				if (!_comparer.Equals(oldVal, _prop))
				{
					OnChanged?.Invoke(_prop);
				}
			}
		}

		public event Action<T> OnChanged;

		public EventedPropertyGet(T defaultVal = default(T), IEqualityComparer<T> comparer = null)
		{
			_comparer = comparer ?? EqualityComparer<T>.Default;
			_prop = defaultVal;
		}

		public virtual void Dispose()
		{
			OnChanged = null;
		}

		/// <summary>
		/// Stores without comparing or raising OnChanged, so listeners are not told of this value.
		/// </summary>
		protected void SetSilentInternal(T val)
		{
			_prop = val;
		}
	}
}
