/*
 * Derives a value from two evented properties through a combine function. Value runs the function
 * on both current values at each read, and an event from either input raises OnChanged with the
 * function applied to that event's value and the other input's current value. The four
 * constructors differ only in which inputs reach the base as parent subscriptions, so inputs given
 * as operators are disposed together with this one.
 */
using System;
using UnityEngine;

namespace aux
{
	public class CombinePropertyOperator<TFirst, TSecond, TResult> : EventedPropertyOperator, IGetEventedPropertyOperator<TResult>
	{ 
		private readonly IGetEventedProperty<TFirst> _first;
		private readonly IGetEventedProperty<TSecond> _second;
		private readonly Func<TFirst, TSecond, TResult> _combine;

		public TResult Value => _combine(_first.Value, _second.Value);
		
		public event Action<TResult> OnChanged;

		public CombinePropertyOperator(IGetEventedPropertyOperator<TFirst> first, IGetEventedProperty<TSecond> second,
			Func<TFirst, TSecond, TResult> combine) : base(first)
		{
			_first = first;
			_second = second;
			_combine = combine;
			_first.OnChanged += OnFirstChanged;
			_second.OnChanged += OnSecondChanged;
		}

		public CombinePropertyOperator(IGetEventedPropertyOperator<TFirst> first, IGetEventedPropertyOperator<TSecond> second,
			Func<TFirst, TSecond, TResult> combine) : base(first, second)
		{
			_first = first;
			_second = second;
			_combine = combine;
			_first.OnChanged += OnFirstChanged;
			_second.OnChanged += OnSecondChanged;
		}

		public CombinePropertyOperator(IGetEventedProperty<TFirst> first, IGetEventedPropertyOperator<TSecond> second,
			Func<TFirst, TSecond, TResult> combine) : base(second)
		{
			_first = first;
			_second = second;
			_combine = combine;
			_first.OnChanged += OnFirstChanged;
			_second.OnChanged += OnSecondChanged;
		}
		
		public CombinePropertyOperator(IGetEventedProperty<TFirst> first, IGetEventedProperty<TSecond> second,
			Func<TFirst, TSecond, TResult> combine) : base()
		{
			_first = first;
			_second = second;
			_combine = combine;
			_first.OnChanged += OnFirstChanged;
			_second.OnChanged += OnSecondChanged;
		}
		
		protected override void OnDispose()
		{
			_first.OnChanged -= OnFirstChanged;
			_second.OnChanged -= OnSecondChanged;
		}

		/// <summary>
		/// OnChanged fires on every input event, even when the combined result equals the previous
		/// one.
		/// </summary>
		private void OnFirstChanged(TFirst firstValue)
		{
			OnChanged?.Invoke(_combine(firstValue, _second.Value));
		}
		
		private void OnSecondChanged(TSecond secondValue)
		{
			OnChanged?.Invoke(_combine(_first.Value, secondValue));
		}
	}
}
