using System;
using System.Collections.Generic;
using System.Linq;

namespace aux
{
    public static class EnumUtil
    {
        // Get all enum values
        public static IReadOnlyList<T> GetValues<T>() where T : Enum
        {
            return EnumUtilHelper<T>.Values;
        }
        /// <summary>  /// Returns an int to enum type  /// </summary>  /// <typeparam name="T"></typeparam>  /// <param name="id">Should always be int</param>  /// <param name="defaultV">Default value if not found</param>  /// <returns></returns>
        public static T FromInt<T>(ulong id, T defaultV = default) where T : Enum
        {
            // The cast keeps only the low 32 bits, so large values wrap and may hit an unrelated
            // member instead of the default.
            return FromInt<T>((int)id, defaultV);
        }

        public static T FromInt<T>(long id, T defaultV) where T : Enum
        {
            return FromInt<T>((int)id, defaultV);
        }

        public static T FromInt<T>(this int id, T defaultV = default) where T : Enum
        {
            TryFromInt(id, defaultV, out T val);
            return val;
        }
        /// <summary>  /// Returns the val, which corresponds with <see cref="id"/> enum.  /// In case not found, you may prefer to use enum with 'Unknown' value first instead of <see cref="defaultV"/>.  /// </summary>  /// <typeparam name="T">Enum with undelying TUnderlying type</typeparam>  /// <param name="id">Should always be same as TUnderlying type</param>  /// <param name="defaultV"></param>  /// <param name="value"></param>  /// <returns>If found return true else returns false</returns>
        public static bool TryFromInt<T>(this int id, T defaultV, out T value) where T : Enum
        {
            // A miss, including an undefined id, gives defaultV and false.
            if (EnumUtilHelper<T>.ValuesByInt.TryGetValue(id, out value))
            {
                return true;
            }

            value = defaultV;
            return false;
        }
        /// <summary>  /// Returns the index of the enum in the Enum.GetValues  /// </summary>  /// <typeparam name="T"></typeparam>  /// <param name="value"></param>  /// <returns></returns>
        public static int IndexOf<T>(T value) where T : Enum
        {
            // Gives -1 for a value that is not a declared member, for example a combined flags
            // value.
            return Array.IndexOf(EnumUtilHelper<T>.Values, value);
        }
        /// <summary>  /// Returns the lenght of all the values in the given enum type  /// </summary>  /// <typeparam name="T"></typeparam>  /// <returns></returns>
        public static int Count<T>() where T : Enum
        {
            return EnumUtilHelper<T>.Values.Length;
        }
        
        private static class EnumUtilHelper<T> where T : Enum
        {
            public static T[] Values { get; }
            public static Dictionary<int, T> ValuesByInt { get; }

            static EnumUtilHelper()
            {
                ValuesByInt = new Dictionary<int, T>();
                Values = Enum.GetValues(typeof(T)).Cast<T>().ToArray();
                foreach (var value in Values)
                {
                    // Enums with duplicate underlying values keep the last member listed.
                    // Convert.ToInt32 throws for underlying values outside int range.
                    ValuesByInt[Convert.ToInt32(value)] = value;
                }
            }
        }
    }
}
