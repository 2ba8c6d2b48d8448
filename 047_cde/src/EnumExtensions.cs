using System;
using UnityEngine;
using vim;

public static class EnumExtensions
{
    public static bool HasFlagExt(this Marker.Field field, Marker.Field flag)
    {
        // A flag of zero always counts as present, since any value AND zero equals zero.
        return (field & flag) == flag;
    }

    /// <summary>
    /// Logs the error and returns a fixed marker string instead of throwing, so callers can still
    /// display something.
    /// </summary>
    public static string GetInvalidEnumVariantErrorMessage<TEnum>(this TEnum value) where TEnum : Enum
    {
        Debug.LogError($"Unexpected value {value} for enum {typeof(TEnum).FullName}");
        return "INVALID_VALUE";
    }
    
    /// <summary>
    /// Checks the given enum type or flag contains another value
    /// </summary>
    /// <typeparam name="T">stands for the enumarated type argument</typeparam>
    /// <param name="type">represents the flag filed</param>
    /// <param name="value">represents value to check in the filed</param>
    public static bool HasInt<T>(this Enum type, T value)
    {
        // The casts unbox the boxed values, so they only succeed when both underlying types are
        // exactly int; a long, byte or uint enum throws and lands in the catch.
        try
        {
            return (((int)(object)type & (int)(object)value) == (int)(object)value);
        }
        catch
        {
            // Any cast failure is reported as "not contained" rather than passed to the caller.
            Debug.LogErrorFormat("Could not check the value is contained in flags from enumerated type '{0}'.", typeof(T).Name);
            return false;
        }
    }

    /// <summary>
    /// Checks the given enum type is in particular state
    /// </summary>
    /// <typeparam name="T">stands for the enumarated type argument</typeparam>
    /// <param name="type">represents the flag filed</param>
    /// <param name="value">represents value</param>
    public static bool IsInt<T>(this Enum type, T value)
    {
        try
        {
            // Compares raw numbers, so two different enum types with equal values also count as
            // equal.
            return (int)(object)type == (int)(object)value;
        }
        catch
        {
            Debug.LogErrorFormat("Could not check the if the value is equal to another from enumerated type '{0}'.", typeof(T).Name);
            return false;
        }
    }

    /// <summary>
    /// Appends a value
    /// </summary>
    /// <typeparam name="T">stands for the enumarated type argument</typeparam>
    /// <param name="type">represents the flag filed</param>
    /// <param name="value">represents value</param>
    public static T AddInt<T>(this Enum type, T value)
    {
        try
        {
            // The result is boxed int cast to T, so T must itself be int for this to succeed; an
            // enum T throws and the original type is returned.
            return (T)(object)((int)(object)type | (int)(object)value);
        }
        catch (Exception)
        {
            Debug.LogErrorFormat("Could not append value from enumerated type '{0}'.", typeof(T).Name);
            // On failure the unchanged input is returned, which also throws if T is not the
            // input's own type.
            return (T)(object)type;
        }
    }

    /// <summary>
    /// Completely Removes a value
    /// </summary>
    /// <typeparam name="T">stands for the enumarated type argument</typeparam>
    /// <param name="type">represents the flag filed</param>
    /// <param name="value">represents value</param>
    public static T RemoveInt<T>(this Enum type, T value)
    {
        try
        {
            // ~value clears every bit of value; for example 0b0111 with value 0b0101 gives 0b0010.
            return (T)(object)((int)(object)type & ~(int)(object)value);
        }
        catch (Exception)
        {
            Debug.LogErrorFormat("Could not remove value from enumerated type '{0}'.", typeof(T).Name);
            return (T)(object)type;
        }
    }

    /// <summary>
    /// Checks if the given enum type or flag has a value
    /// </summary>
    /// <typeparam name="T">stands for the enumarated type argument</typeparam>
    /// <param name="type">represents the flag filed</param>
    /// <param name="value">represents value to check in the filed</param>
    public static bool HasLong<T>(this Enum type, T value)
    {
        try
        {
            // Same unboxing rule as the int version: only succeeds when the underlying type is
            // exactly long.
            return (((long)(object)type & (long)(object)value) == (long)(object)value);
        }
        catch
        {
            Debug.LogErrorFormat("Could not check the value is contained in flags from enumerated type '{0}'.", typeof(T).Name);
            return false;
        }
    }

    /// <summary>
    /// Checks if the given enum type is in particular state
    /// </summary>
    /// <typeparam name="T">stands for the enumarated type argument</typeparam>
    /// <param name="type">represents the flag filed</param>
    /// <param name="value">represents value</param>
    public static bool IsLong<T>(this Enum type, T value)
    {
        try
        {
            return (long)(object)type == (long)(object)value;
        }
        catch
        {
            Debug.LogErrorFormat("Could not check the if the value is equal to another from enumerated type '{0}'.", typeof(T).Name);
            return false;
        }
    }

    /// <summary>
    /// Appends a value for the given flag type
    /// </summary>
    /// <typeparam name="T">stands for the enumarated type argument</typeparam>
    /// <param name="type">represents the flag filed</param>
    /// <param name="value">represents value</param>
    public static T AddLong<T>(this Enum type, T value)
    {
        try
        {
            // The result is boxed long cast to T, so T must be long for this to succeed.
            return (T)(object)((long)(object)type | (long)(object)value);
        }
        catch (Exception)
        {
            Debug.LogErrorFormat("Could not append value from enumerated type '{0}'.", typeof(T).Name);
            return (T)(object)type;
        }
    }

    /// <summary>
    /// Completely Removes a value from given flag type
    /// </summary>
    /// <typeparam name="T">stands for the enumarated type argument</typeparam>
    /// <param name="type">represents the flag filed</param>
    /// <param name="value">represents value</param>
    public static T RemoveLong<T>(this Enum type, T value)
    {
        try
        {
            // Clears every bit set in value and keeps the rest.
            return (T)(object)((long)(object)type & ~(long)(object)value);
        }
        catch (Exception)
        {
            Debug.LogErrorFormat("Could not remove value from enumerated type '{0}'.", typeof(T).Name);
            return (T)(object)type;
        }
    }
    
    /// <summary>
    /// Checks the given enum type or flag contains another value
    /// </summary>
    /// <typeparam name="T">stands for the enumarated type argument</typeparam>
    /// <param name="type">represents the flag filed</param>
    /// <param name="value">represents value to check in the filed</param>
    public static bool HasUlong<T>(this Enum type, T value)
    {
        try
        {
            // Only succeeds for enums whose underlying type is exactly ulong.
            return (((ulong)(object)type & (ulong)(object)value) == (ulong)(object)value);
        }
        catch
        {
            Debug.LogErrorFormat("Could not check the value is contained in flags from enumerated type '{0}'.", typeof(T).Name);
            return false;
        }
    }

    /// <summary>
    /// Checks the given enum type is in particular state
    /// </summary>
    /// <typeparam name="T">stands for the enumarated type argument</typeparam>
    /// <param name="type">represents the flag filed</param>
    /// <param name="value">represents value</param>
    public static bool IsUlong<T>(this Enum type, T value)
    {
        try
        {
            return (ulong)(object)type == (ulong)(object)value;
        }
        catch
        {
            Debug.LogErrorFormat("Could not check the if the value is equal to another from enumerated type '{0}'.", typeof(T).Name);
            return false;
        }
    }

    /// <summary>
    /// Appends a value
    /// </summary>
    /// <typeparam name="T">stands for the enumarated type argument</typeparam>
    /// <param name="type">represents the flag filed</param>
    /// <param name="value">represents value</param>
    public static T AddUlong<T>(this Enum type, T value)
    {
        try
        {
            // The result is boxed ulong cast to T, so T must be ulong for this to succeed.
            return (T)(object)((ulong)(object)type | (ulong)(object)value);
        }
        catch (Exception)
        {
            Debug.LogErrorFormat("Could not append value from enumerated type '{0}'.", typeof(T).Name);
            return (T)(object)type;
        }
    }

    /// <summary>
    /// Completely Removes a value
    /// </summary>
    /// <typeparam name="T">stands for the enumarated type argument</typeparam>
    /// <param name="type">represents the flag filed</param>
    /// <param name="value">represents value</param>
    public static T RemoveUlong<T>(this Enum type, T value)
    {
        try
        {
            // Clears every bit set in value and keeps the rest.
            return (T)(object)((ulong)(object)type & ~(ulong)(object)value);
        }
        catch (Exception)
        {
            Debug.LogErrorFormat("Could not remove value from enumerated type '{0}'.", typeof(T).Name);
            return (T)(object)type;
        }
    }
}
