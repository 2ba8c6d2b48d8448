/*
 * Turns any binding value into a bool. Null and DependencyProperty.UnsetValue give false, and
 * values Convert.ToBoolean accepts use its result. Anything that makes it throw is true only if
 * its lowercased text contains "true".
 */
using System;
using System.Linq;
using System.Windows;

namespace SharedGui.Converters;
internal static class Conversions
{
    internal static bool ToBoolean(object? input)
    {
        if (input == null)
            return false;

        if (input.Equals(DependencyProperty.UnsetValue))
            return false;

        try
        {
            return Convert.ToBoolean(input);
        }
        catch (System.Exception)
        {
            return input.ToString()?.ToLower().Contains("true") ?? false;
        }
    }
}
