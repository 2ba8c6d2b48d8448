/*
 * Small extension helpers that count the decimal digits of an int and flip a boolean, held either
 * in a ref field or in an IEventedProperty.
 */
using System;

namespace aux
{
    public static class CommonTypesExtensions
    {
        public static int GetNumberOfDigits(this int i)
        {
            if (i < 0) i = -i;
            else if (i == 0) return 1;
            // A negative value counts like its magnitude: -345 becomes 345, floor(log10 345) = 2,
            // and the result is 3.
            return (int)Math.Floor(Math.Log10(i)) + 1;
        }

        public static void Toggle(this ref bool field)
        {
            field = !field;
        }

        public static void Toggle(this IEventedProperty<bool> property)
        {
            property.Value = !property.Value;
        }
    }
}
