// Written for the build: the Also scope helper Project.Slices.cs calls (run an action on a value, then use the value).
using System;

namespace ralveto
{
    public static class ObjectExtensions
    {
        /// <summary>Runs action on value and returns value, so a new object can be set up inside one expression.</summary>
        public static T Also<T>(this T value, Action<T> action)
        {
            action?.Invoke(value);
            return value;
        }
    }
}
