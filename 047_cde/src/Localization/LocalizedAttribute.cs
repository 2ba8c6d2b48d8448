/*
 * Declares a parameterless marker attribute that can be placed on fields.
 */
using System;

namespace Localization
{
	[AttributeUsage(AttributeTargets.Field)]
	public class LocalizedAttribute : Attribute
	{
		public LocalizedAttribute()
		{
		}
	}
}
