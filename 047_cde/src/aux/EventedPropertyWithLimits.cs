/*
 * Clamps each assigned value into the range minValue to maxValue before storing it in the base
 * property.
 */
using System.Collections.Generic;

namespace aux
{
	public class EventedPropertyWithLimits<T> : EventedProperty<T>
	{
		public readonly T minValue;
		public readonly T maxValue;
		public new T Value
		{
			get => base.Value;
			set
			{
				// For min 0 and max 10, 15 is stored as 10 and -3 as 0. This setter hides the base
				// one, so writes through a base-typed reference are not clamped.
				value = comparer.Compare(value, minValue) < 0 ? minValue : value;
				value = comparer.Compare(maxValue, value) < 0 ? maxValue : value;

				base.Value = value;
			}
		}

		private readonly IComparer<T> comparer = Comparer<T>.Default;

		public EventedPropertyWithLimits(){}
		public EventedPropertyWithLimits(T value, T minValue, T maxValue) : base(value)
		{
			this.minValue = minValue;
			this.maxValue = maxValue;
		}
	}
}
